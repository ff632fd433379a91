/*
 * Edits one indicator configuration for a game character. The three kinds are bar indicators with
 * ordered alert levels, color triggers, and image triggers that look for a stored template inside
 * a search region. The constructor works on a JSON clone of the incoming config, so edits stay in
 * that clone and in window fields (the search region, template pixels, the image draft) until Save
 * builds a candidate, checks it against the live game window, optionally passes it to a commit
 * callback and publishes it through Result. Image jobs such as loading, capturing and matching all
 * go through RunImageWork, which admits one job at a time; bar and color previews use a separate
 * cancellation source. Any draft edit cancels both kinds of work. Each screen capture briefly
 * makes every visible application window transparent so the editor does not appear in the
 * snapshot.
 */
using System;using System.Collections.Generic;using System.Globalization;using System.IO;using System.Linq;using System.Runtime.InteropServices;using System.Text.Json;using System.Threading;
using System.Threading.Tasks;using System.Windows;using System.Windows.Controls;using System.Windows.Controls.Primitives;using System.Windows.Input;using System.Windows.Media;using System.Windows.Media.Imaging;using System.Windows.Threading;using GameMonitor.Models;using GameMonitor.Services;using Microsoft.Win32;
namespace GameMonitor.Views;
public partial class IndicatorEditorWindow:Window{public IndicatorEditorWindow(GameCharacter ch,IndicatorConfig i,Win32WindowService windows,ScreenCaptureService capture,IndicatorDetector detector):this(ch,i,windows,capture,detector,new MonitorConfig()){}

    /// <summary>
    /// Image-editing state. _thresholdSync stops the slider and the text box from feeding each
    /// other's change handlers in a loop. _cancelByButton marks a cancellation the user asked for,
    /// so only that kind shows a "cancelled" message.
    /// </summary>
    ImageTriggerDraft _imageDraft;MatchPixels _templatePixels;BitmapSource _templateBitmap;string _templateName;TemplateError _templateError;CancellationTokenSource _imageWork;bool _thresholdSync;bool _cancelByButton;
    /// <summary>
    /// The check counts and hysteresis come from the monitor config and are only shown in the bar
    /// preview text. The constructor clamps them: counts to at least 1, hysteresis to at least 0.
    /// </summary>
    readonly IndicatorPreviewService _preview;readonly int _confirmationChecks;readonly int _recoveryChecks;readonly double _hysteresis;CancellationTokenSource _previewCancellation;bool _closed;
    /// <summary>
    /// While _saving is true, closing, image work, previews and a second save are all refused.
    /// </summary>
    readonly GameCharacter _ch;readonly Win32WindowService _windows;readonly ScreenCaptureService _capture;readonly IndicatorDetector _detector;readonly IndicatorConfig _i;bool _saving;
    const string InvalidRegionMessage=TemplateCatalog.InvalidRegionMessage;
    /// <summary>
    /// DwmFlush blocks until the desktop compositor has presented a frame. It runs after the
    /// windows are made transparent, so the capture does not still contain them.
    /// </summary>
    [DllImport("dwmapi.dll",EntryPoint="DwmFlush")]static extern int DwmFlush();

    internal ImageTemplateStore TemplateStore{get;init;}
    internal AppConfig LibraryConfig{get;init;}
    internal ImageTemplateAsset SeedTemplate{get;init;}
    internal ImageTemplateAsset ResultTemplate{get;private set;}
    /// <summary>
    /// When set, this supplies capture results in place of the real window capture. It receives the
    /// requested region relative to the client area, or null for the whole client area.
    /// </summary>
    internal Func<RectI?,BitmapSource> CaptureImageFixture{get;init;}
    public IndicatorConfig Result{get;private set;}
    /// <summary>
    /// A commit callback returns an error message, or null on success. When both callbacks are set,
    /// CommitWithTemplateAsync is used.
    /// </summary>
    internal Func<IndicatorConfig,Task<string>> CommitAsync{get;init;}
    internal Func<IndicatorConfig,ImageTemplateAsset,Task<string>> CommitWithTemplateAsync{get;init;}
    /// <summary>
    /// Reads the type combo box each time, so the value follows the user's current type selection.
    /// </summary>
    bool IsImageType=>Type()=="image_trigger";
    /// <summary>
    /// The template asset staged in the draft, if there is one. When it is null, the template name
    /// box is read-only.
    /// </summary>
    ImageTemplateAsset CurrentStagedTemplate=>_imageDraft?.Replacement;

    /// <summary>
    /// The threshold argument is a percentage (0–100), not the 0–1 fraction stored in the config.
    /// </summary>
    internal Func<MatchPixels,MatchRegion,ImageTemplateMatcher.Template,double,CancellationToken,TemplateMatchResult> MatchImage{get;init;}=ImageTemplateMatcher.Match;

    /// <summary>
    /// A zero-sized region means "no search region chosen yet". Region() shows that state whenever
    /// the width or height is not positive.
    /// </summary>
    RegionConfig _imageRegion=new RegionConfig{Width=0,Height=0};
    /// <summary>
    /// Prepared matcher templates are cached per comparison mode and cleared whenever the template
    /// pixels change. _initializing stays true while the constructor fills the controls, so their
    /// change handlers do nothing during that time.
    /// </summary>
    readonly Dictionary<ImageComparisonMode,ImageTemplateMatcher.Template> _prepared=new();bool _initializing=true;
    /// <summary>
    /// The caller's config is cloned (or a new one is created), so edits never touch the original
    /// object before Save. A missing preview service is built from the detector plus window lookup
    /// and capture functions. The check counts are clamped to at least 1 and the hysteresis to at
    /// least 0.
    /// </summary>
    internal IndicatorEditorWindow(GameCharacter ch,IndicatorConfig i,Win32WindowService windows,ScreenCaptureService capture,IndicatorDetector detector,MonitorConfig monitor,IndicatorPreviewService preview=null){InitializeComponent();LocalizationService.ApplyWindow(this);_ch=ch;_windows=windows;_capture=capture;_detector=detector;_preview=preview??new IndicatorPreviewService(detector,windows.FindWindow,(window,bounds)=>capture.CaptureWindow(window,bounds,windows));_confirmationChecks=Math.Max(1,monitor.RequiredLowChecks);_recoveryChecks=Math.Max(1,monitor.RequiredRecoveryChecks);_hysteresis=Math.Max(0,monitor.RecoveryHysteresisPercent);_i=i==null?new IndicatorConfig():Clone(i);
 // The comparison is normalized for the stored type before it is selected. _initializing is
 // cleared before the region, level and type UI are refreshed. The draft-change handlers are
 // attached last, so filling the text boxes here does not cancel or clear anything. The
 // window-level TextChanged handler catches every text box in the window.
 InitializeImageSettings();_i.Comparison=IndicatorComparison.Normalize(_i.Comparison,_i.Type);IndicatorName.Text=_i.Name;SelectType(_i.Type);SelectComparison(_i.Comparison);IndicatorEnabled.IsChecked=_i.Enabled;ColorR.Text=_i.Color.ElementAtOrDefault(0).ToString();ColorG.Text=_i.Color.ElementAtOrDefault(1).ToString();ColorB.Text=_i.Color.ElementAtOrDefault(2).ToString();Tolerance.Text=_i.Tolerance.ToString();TriggerPercent.Text=_i.TriggerPercent.ToString();_initializing=false;UpdateTypeSpecificUi();Region();RefreshLevelEditor();AddHandler(TextBoxBase.TextChangedEvent,new TextChangedEventHandler(DraftTextChanged));IndicatorEnabled.Checked+=DraftInputChanged;IndicatorEnabled.Unchecked+=DraftInputChanged;Loaded+=OnImageEditorLoaded;}

 /// <summary>
 /// A missing or unreadable image config falls back to defaults. The search region is copied only
 /// when the indicator already is an image trigger, so a bar or color region is never reused as a
 /// search region.
 /// </summary>
 void InitializeImageSettings(){ImageTriggerConfig settings=_i.ImageTrigger!=null&&_i.ImageTrigger.Unreadable==null?_i.ImageTrigger:new ImageTriggerConfig();if(ImageTriggerValidation.IsImage(_i))_imageRegion=Clone(_i.Region);
  SetChoice(ImageComparison,settings.ComparisonMode,0);SetChoice(ImageTriggerMode,settings.TriggerMode,0);RequireInitialPresence.IsChecked=settings.RequireInitialPresence;UpdateInitialPresenceVisibility();
  // AttachScreenshot has three states mapped to combo indexes: null gives 0, true gives 1, false
  // gives 2. The stored threshold is a fraction shown as a percent, so 0.85 is shown as "85".
  ImageScreenshot.SelectedIndex=settings.AttachScreenshot is bool attach?(attach?1:2):0;MatchThresholdText.Text=(100*settings.MatchThreshold).ToString("0.##",CultureInfo.CurrentCulture);
  // The slider only accepts values from 50 to 100 percent. A stored 0.3 shows "30" in the text
  // box, but the slider falls back to 85.
  MatchThresholdSlider.Value=settings.MatchThreshold>=0.5&&settings.MatchThreshold<=1?settings.MatchThreshold*100:85;ImageNotification.Text=settings.NotificationText??"";
  ImageCooldown.Text=settings.CooldownSeconds.ToString(CultureInfo.CurrentCulture);ImageMatches.Text=settings.RequiredMatches.ToString(CultureInfo.CurrentCulture);ImageMisses.Text=settings.RequiredMisses.ToString(CultureInfo.CurrentCulture);SetImageHint();}
 /// <summary>
 /// Once a draft exists, or when no template store was supplied, this only refreshes the template
 /// UI.
 /// </summary>
 async void OnImageEditorLoaded(object sender,RoutedEventArgs args){ImageTemplateStore store=TemplateStore;if(_imageDraft!=null||store==null){RefreshTemplate();return;}
  // The draft starts from the indicator only if it already is an image trigger. A seed template
  // then replaces whatever template the draft held.
  _imageDraft=new ImageTriggerDraft(ImageTriggerValidation.IsImage(_i)?_i:null,store);if(SeedTemplate is ImageTemplateAsset seed)_imageDraft.Replace(seed);RefreshTemplate();
  if(!ImageTriggerValidation.TryId(_imageDraft.Indicator.ImageTrigger?.TemplateId,out Guid id))return;
  // Pixels are loaded on a pool thread. Any error is remembered so that validation and the details
  // text can report it later.
  await RunImageWork(async token=>{var loaded=await Task.Run(()=>store.LoadPixels(id,CurrentStagedTemplate),token);token.ThrowIfCancellationRequested();_templateError=loaded.Error;
   // The display name prefers the seed template's library name, then the library entry whose id
   // matches.
   if(loaded.Error==TemplateError.None)SetTemplatePixels(loaded.Pixels,SeedTemplate?.LibraryName??LibraryConfig?.ImageTemplateLibrary?.FirstOrDefault(e=>Guid.Parse(e.TemplateId)==id)?.DisplayName);RefreshTemplate();});}
 static string Choice(ComboBox combo)=>(combo.SelectedItem as ComboBoxItem)?.Tag as string??"";
 /// <summary>
 /// Selects the item whose Tag equals the key. If none matches, including a null key, it falls back
 /// to the given index.
 /// </summary>
 static void SetChoice(ComboBox combo,string key,int fallback){combo.SelectedItem=combo.Items.OfType<ComboBoxItem>().FirstOrDefault(item=>object.Equals(item.Tag,key));if(combo.SelectedItem==null)combo.SelectedIndex=fallback;}
 /// <summary>
 /// Only the "color" tag selects color matching; any other tag, including none, means grayscale.
 /// </summary>
 ImageComparisonMode SelectedImageMode=>Choice(ImageComparison)=="color"?ImageComparisonMode.Color:ImageComparisonMode.Grayscale;
 static string T(string text)=>LocalizationService.T(text);
 /// <summary>
 /// Starts from a clone of the edited config, so fields that the image page does not show are kept.
 /// The id is kept if present, otherwise taken from the draft, otherwise newly generated.
 /// </summary>
 IndicatorConfig MakeImageCandidate(){IndicatorConfig candidate=Clone(_i);if(string.IsNullOrEmpty(candidate.Id))candidate.Id=_imageDraft?.Indicator.Id??ConfigIdentity.NewId();
  candidate.Name=IndicatorName.Text.Trim();candidate.Type="image_trigger";candidate.Enabled=IndicatorEnabled.IsChecked==true;candidate.Region=Clone(_imageRegion);
  // A threshold that cannot be parsed becomes NaN, so validation rejects it instead of saving a
  // default. Unparseable counts and cooldown become 0. Outside the reverse trigger modes, initial
  // presence is forced to true.
  candidate.ImageTrigger=new ImageTriggerConfig{TemplateId=_imageDraft?.Indicator.ImageTrigger?.TemplateId,ComparisonMode=Choice(ImageComparison),MatchThreshold=D(MatchThresholdText.Text,double.NaN)/100,NotificationText=ImageNotification.Text,TriggerMode=Choice(ImageTriggerMode),
   RequireInitialPresence=ImageTriggerConfig.IsReverseMode(Choice(ImageTriggerMode))?RequireInitialPresence.IsChecked==true:true,CooldownSeconds=I(ImageCooldown.Text,0),RequiredMatches=I(ImageMatches.Text,0),RequiredMisses=I(ImageMisses.Text,0),
   AttachScreenshot=ImageScreenshot.SelectedIndex switch{1=>true,2=>false,_=>null}};return candidate;}
 /// <summary>
 /// Checks run in a fixed order, and only the first failure is shown: the settings themselves, then
 /// an earlier template load error, then missing pixels, then the region against the search limits
 /// and the window, then whether the template fits inside the region.
 /// </summary>
 bool ValidateImageCandidate(IndicatorConfig candidate){TemplateError error=ImageTriggerValidation.Settings(candidate,out Guid _,out ImageComparisonMode _);
  if(error==TemplateError.None){if(_templateError!=TemplateError.None)error=_templateError;else if(!_templatePixels.IsValid)error=TemplateError.Missing;else if(!ImageRegionFits(candidate.Region))error=TemplateError.InvalidRegion;else error=ImageTriggerValidation.Fit(candidate.Region,_templatePixels.Width,_templatePixels.Height);}
  if(error!=TemplateError.None)ShowValidation(Explain(error));return error==TemplateError.None;}
 /// <summary>
 /// A region larger than the matcher's search limits is rejected at once. If the game window is not
 /// found, only the matcher limits and the region rules are checked, with no client-area bound.
 /// </summary>
 bool ImageRegionFits(RegionConfig region){if(region.Width>ImageTemplateMatcher.MaxSearchWidth||region.Height>ImageTemplateMatcher.MaxSearchHeight)return false;WindowInfo window=_windows.FindWindow(_ch);return ValidRegion(region,"image_trigger",window?.ClientRect);}
 void ImageOptionChanged(object sender,SelectionChangedEventArgs args){if(_initializing)return;SetImageHint();UpdateInitialPresenceVisibility();DraftChanged();}
 void UpdateInitialPresenceVisibility()=>InitialPresenceOptions.Visibility=ImageTriggerConfig.IsReverseMode(Choice(ImageTriggerMode))?Visibility.Visible:Visibility.Collapsed;
 void InitialPresenceChanged(object sender,RoutedEventArgs args){if(!_initializing)DraftChanged();}
 void SetImageHint()=>ImageComparisonHint.Text=T(SelectedImageMode==ImageComparisonMode.Color?"Сравнение по цветовым каналам. Некоторые изменения оттенка могут остаться незаметны.":"Сравнение структуры и яркости без учёта цвета.");
 /// <summary>
 /// Syncs text to slider only for values from 50 to 100. Written as !(x&gt;=50) so that NaN from
 /// bad input is also skipped.
 /// </summary>
 void ImageThresholdTextChanged(object sender,TextChangedEventArgs args){if(_initializing||_thresholdSync)return;double threshold=D(MatchThresholdText.Text,double.NaN);if(!(threshold>=50)||!(threshold<=100))return;_thresholdSync=true;MatchThresholdSlider.Value=D(MatchThresholdText.Text,85);_thresholdSync=false;}
 void ImageThresholdSliderChanged(object sender,RoutedPropertyChangedEventArgs<double> args){if(_initializing||_thresholdSync)return;_thresholdSync=true;MatchThresholdText.Text=args.NewValue.ToString("0.##",CultureInfo.CurrentCulture);_thresholdSync=false;}
 async void LoadTemplate_Click(object sender,RoutedEventArgs args){if(_imageWork!=null||TemplateStore==null)return;OpenFileDialog dialog=new OpenFileDialog{Title=T("Загрузить изображение"),Filter=T("Изображения PNG, JPEG и BMP")+"|*.png;*.jpg;*.jpeg;*.bmp",CheckFileExists=true};
  if(dialog.ShowDialog(this)==true)await LoadTemplateFileAsync(dialog.FileName);}
 /// <summary>
 /// The comparison mode is read here on the UI thread, because the import itself runs on a pool
 /// thread.
 /// </summary>
 internal Task LoadTemplateFileAsync(string path){ImageComparisonMode mode=SelectedImageMode;return ReplaceTemplateAsync((store,token)=>store.ImportFile(path,mode,token),Path.GetFileName(path));}
 /// <summary>
 /// Captures the whole client area (null region), lets the user cut out the template, and imports
 /// that selection.
 /// </summary>
 async void CaptureTemplate_Click(object sender,RoutedEventArgs args){if(_imageWork!=null)return;await RunImageWork(async token=>{BitmapSource screenshot=await CaptureWithoutEditor(null,token);token.ThrowIfCancellationRequested();
  RegionPickerWindow picker=new RegionPickerWindow(screenshot,new RegionConfig{Width=0,Height=0},"Выберите эталон на снимке окна",false){Owner=this};if(picker.ShowDialog()!=true||picker.Result is not RegionConfig selection)return;
  await ImportSelection(screenshot,selection,T("Снимок игрового окна"),token);});}
 /// <summary>
 /// A selection that fails ImageRegionFits is rejected and the old region is kept. On success the
 /// preview is cleared and the fit warning is recomputed.
 /// </summary>
 Task PickImageRegion()=>RunImageWork(async token=>{BitmapSource screenshot=await CaptureWithoutEditor(null,token);token.ThrowIfCancellationRequested();
  RegionPickerWindow picker=new RegionPickerWindow(screenshot,_imageRegion,"Выберите область поиска",false){Owner=this};if(picker.ShowDialog()!=true||picker.Result is not RegionConfig selection)return;
  if(!ImageRegionFits(selection)){ShowValidation(InvalidRegionMessage);return;}_imageRegion=selection;ClearPreview();Region();RefreshTemplate();});
 void ViewTemplate_Click(object sender,RoutedEventArgs args){BitmapSource image=_templateBitmap;if(image==null||_imageWork!=null)return;
  Window view=new Window{Owner=this,WindowStartupLocation=WindowStartupLocation.CenterOwner,Title=T("Эталонное изображение"),Width=430,Height=385,MinWidth=300,MinHeight=255,Background=Background,Foreground=Foreground,Icon=Icon};
  TextBlock size=new TextBlock{Text=$"{image.PixelWidth} × {image.PixelHeight} px",Margin=new Thickness(10)};
  Image picture=new Image{Source=image,Stretch=Stretch.Uniform,Width=image.PixelWidth,Height=image.PixelHeight};
  Slider zoom=new Slider{Minimum=1,Maximum=8,Value=1,Margin=new Thickness(10),ToolTip=T("Масштаб просмотра")};
  // The zoom scales the displayed size from 1× to 8× the pixel size. For example, a 40×20 template
  // at zoom 3 is shown at 120×60.
  zoom.ValueChanged+=(_,e)=>{picture.Width=image.PixelWidth*e.NewValue;picture.Height=image.PixelHeight*e.NewValue;};
  DockPanel panel=new DockPanel();DockPanel.SetDock(size,Dock.Top);DockPanel.SetDock(zoom,Dock.Bottom);panel.Children.Add(size);panel.Children.Add(zoom);panel.Children.Add(new ScrollViewer{Content=picture,HorizontalScrollBarVisibility=ScrollBarVisibility.Auto});
  view.Content=panel;view.PreviewKeyDown+=(_,e)=>{if(e.Key==Key.Escape)view.Close();};view.ShowDialog();}
 async void CropTemplate_Click(object sender,RoutedEventArgs args){BitmapSource image=_templateBitmap;if(image==null||_imageWork!=null)return;
  RegionPickerWindow picker=new RegionPickerWindow(image,new RegionConfig{Width=image.PixelWidth,Height=image.PixelHeight},"Обрезка эталона",true){Owner=this};if(picker.ShowDialog()!=true||picker.Result is not RegionConfig selection)return;
  // Picking the whole image is not a crop, so nothing is imported.
  if(selection.Left==0&&selection.Top==0&&selection.Width==image.PixelWidth&&selection.Height==image.PixelHeight)return;
  await RunImageWork(token=>ImportSelection(image,selection,TemplateNameInput.Text,token));}
 /// <summary>
 /// The size is checked first and reported as TooLarge before any pixels are copied.
 /// </summary>
 Task ImportSelection(BitmapSource image,RegionConfig r,string name,CancellationToken token){ImageComparisonMode mode=SelectedImageMode;return ImportCore((store,cancellation)=>{if(!ImageTemplateStore.ValidSize(r.Width,r.Height))return new TemplateImport(TemplateError.TooLarge,null);
  // The source is converted to 24-bit BGR so the rows pack as width×3 bytes with no padding. A
  // 10×4 selection gives stride 30 and a 120-byte buffer.
  BitmapSource source=image.Format==PixelFormats.Bgr24?image:new FormatConvertedBitmap(image,PixelFormats.Bgr24,null,0);int stride=r.Width*3;byte[] buffer=new byte[stride*r.Height];source.CopyPixels(new Int32Rect(r.Left,r.Top,r.Width,r.Height),buffer,stride,0);
  return store.ImportPixels(new MatchPixels(buffer,r.Width,r.Height,stride,MatchPixelFormat.Bgr24),mode,cancellation);},name,token);}
 Task ReplaceTemplateAsync(Func<ImageTemplateStore,CancellationToken,TemplateImport> import,string name)=>RunImageWork(token=>ImportCore(import,name,token));
 async Task ImportCore(Func<ImageTemplateStore,CancellationToken,TemplateImport> import,string name,CancellationToken token){ImageTemplateStore store=TemplateStore;if(store==null||_imageDraft==null)return;
  // The import and the reload of the imported asset's pixels run in one background task. A failed
  // import returns its own error with no asset.
  var loaded=await Task.Run<(TemplateError Error,ImageTemplateAsset Asset,MatchPixels Pixels)>(()=>{TemplateImport imported=import(store,token);ImageTemplateAsset asset=imported.Asset;if(asset==null)return (imported.Error,null,default);var pixels=store.LoadPixels(asset.Id,asset);return (pixels.Error,asset,pixels.Pixels);},token);
  token.ThrowIfCancellationRequested();if(loaded.Error!=TemplateError.None||loaded.Asset==null){ShowValidation(Explain(loaded.Error));return;}
  // SetTemplatePixels puts the name into the name box, and the next step empties it again. The
  // name therefore stays only in _templateName for the details text.
  _imageDraft.Replace(loaded.Asset);SetTemplatePixels(loaded.Pixels,name);TemplateNameInput.Text="";RefreshTemplate();ClearPreview();}
 /// <summary>
 /// Clears the template from the draft and resets every derived value: the error, bitmap, pixels,
 /// prepared cache and name.
 /// </summary>
 void RemoveTemplate_Click(object sender,RoutedEventArgs args){if(_imageWork!=null||_imageDraft==null)return;_imageDraft.ClearTemplate();_templateError=TemplateError.None;_templateBitmap=null;_templatePixels=default;_prepared.Clear();_templateName=null;TemplateNameInput.Clear();RefreshTemplate();DraftChanged();}
 /// <summary>
 /// The pixels are copied into a frozen 96-dpi BGR24 bitmap, so it can be shown and read across
 /// threads. The prepared-template cache is dropped because it belonged to the previous pixels.
 /// </summary>
 void SetTemplatePixels(MatchPixels pixels,string name){_templatePixels=pixels;_templateBitmap=BitmapSource.Create(pixels.Width,pixels.Height,96,96,PixelFormats.Bgr24,null,pixels.Data.ToArray(),pixels.Stride);_templateBitmap.Freeze();
  _templateName=name;TemplateNameInput.Text=name??"";_templateError=TemplateError.None;_prepared.Clear();}
 void RefreshTemplate(){TemplateThumbnail.Source=_templateBitmap;ViewTemplateButton.IsEnabled=CropTemplateButton.IsEnabled=_templateBitmap!=null;ChooseTemplateButton.IsEnabled=LibraryConfig!=null&&TemplateStore!=null;SaveTemplatePngButton.IsEnabled=_templateBitmap!=null;
  // Remove is enabled by a template id in the draft, not by loaded pixels. So a template that
  // failed to load can still be removed.
  TemplateNameInput.IsReadOnly=CurrentStagedTemplate==null;RemoveTemplateButton.IsEnabled=_imageDraft?.Indicator.ImageTrigger?.TemplateId!=null;LoadTemplateButton.Content=T(_templateBitmap==null?"Загрузить изображение":"Заменить изображение");
  // A "does not fit" line is added only when a search region has been chosen and the template
  // exceeds it.
  BitmapSource bitmap=_templateBitmap;TemplateDetails.Text=bitmap==null?T(_templateError==TemplateError.None?"Загрузите изображение или захватите его с экрана.":Explain(_templateError))
   :$"{_templateName??T("Эталон готов.")}\n{bitmap.PixelWidth} × {bitmap.PixelHeight} px"+(_imageRegion.Width>0&&ImageTriggerValidation.Fit(_imageRegion,bitmap.PixelWidth,bitmap.PixelHeight)!=TemplateError.None?"\n"+T(Explain(TemplateError.DoesNotFit)):"");}
 async void ChooseTemplate_Click(object sender,RoutedEventArgs args){if(_imageWork!=null||LibraryConfig is not AppConfig config||TemplateStore is not ImageTemplateStore store||_imageDraft==null)return;
  ImageTemplateLibraryWindow library=new ImageTemplateLibraryWindow(config,store,null,null){Owner=this};if(library.ShowDialog()!=true||library.SelectedEntry is not ImageTemplateEntry entry)return;await SelectLibraryTemplateAsync(entry);}
 /// <summary>
 /// The handle from store.Hold is kept for the whole load and released when this lambda ends.
 /// Selecting the library id replaces any staged template in the draft.
 /// </summary>
 internal Task SelectLibraryTemplateAsync(ImageTemplateEntry entry)=>RunImageWork(async token=>{ImageTemplateStore store=TemplateStore;if(store==null||_imageDraft==null)return;Guid id=Guid.Parse(entry.TemplateId);
  using IDisposable hold=store.Hold(id);var loaded=await Task.Run(()=>store.LoadPixels(id,null),token);token.ThrowIfCancellationRequested();if(loaded.Error!=TemplateError.None){ShowValidation(Explain(loaded.Error));return;}
  _imageDraft.Select(id);SetTemplatePixels(loaded.Pixels,entry.DisplayName);RefreshTemplate();ClearPreview();DraftChanged();});
 /// <summary>
 /// Export is possible only when the draft holds a parseable template id. The file name comes from
 /// the template name box, or from the indicator name when that box is blank.
 /// </summary>
 async void SaveTemplatePng_Click(object sender,RoutedEventArgs args){if(_imageWork!=null||TemplateStore is not ImageTemplateStore store||!ImageTriggerValidation.TryId(_imageDraft?.Indicator.ImageTrigger?.TemplateId,out Guid id))return;
  await ImageTemplateLibraryWindow.ExportAsync(this,store,id,string.IsNullOrWhiteSpace(TemplateNameInput.Text)?IndicatorName.Text:TemplateNameInput.Text,CurrentStagedTemplate);}
 /// <summary>
 /// While image work is running, the test button acts as a cancel button. Flagging _cancelByButton
 /// makes RunImageWork report the cancellation.
 /// </summary>
 Task TestImageAsync(){if(_imageWork!=null){_cancelByButton=true;_imageWork.Cancel();return Task.CompletedTask;}IndicatorConfig draft=MakeImageCandidate();if(_saving||_previewCancellation!=null||!ValidateImageCandidate(draft))return Task.CompletedTask;
  // The settings, mode and pixels are taken before the work starts, so edits made during the run
  // do not change it. A template prepared earlier for this mode is reused.
  ImageTriggerConfig settings=draft.ImageTrigger;ImageComparisonMode mode=SelectedImageMode;MatchPixels pixels=_templatePixels;_prepared.TryGetValue(mode,out ImageTemplateMatcher.Template cached);
  return RunImageWork(async token=>{ClearPreview();TestResult.Text=T("Проверка выполняется…");PreviewSection.BringIntoView();
   // Prepare returning null is reported as a template with too little information.
   ImageTemplateMatcher.Template template=cached??await Task.Run(()=>ImageTemplateMatcher.Prepare(pixels,mode,token),token);token.ThrowIfCancellationRequested();
   if(template==null){TestResult.Text=T(Explain(TemplateError.LowInformation));return;}_prepared[mode]=template;RegionConfig region=draft.Region;
   // RectI takes left, top, right and bottom. Region (10,20) with size 100×50 becomes
   // RectI(10,20,110,70).
   BitmapSource screenshot=await CaptureWithoutEditor(new RectI(region.Left,region.Top,region.Left+region.Width,region.Top+region.Height),token);
   TemplateMatchResult result=await Task.Run(()=>{int stride=screenshot.PixelWidth*4;byte[] buffer=new byte[stride*screenshot.PixelHeight];screenshot.CopyPixels(buffer,stride,0);
    // The capture is already cropped to the search region, so the whole screenshot is searched.
    // The stored fraction is passed on as a percentage.
    return MatchImage(new MatchPixels(buffer,screenshot.PixelWidth,screenshot.PixelHeight,stride,MatchPixelFormat.Bgr32),new MatchRegion(0,0,screenshot.PixelWidth,screenshot.PixelHeight),template,settings.MatchThreshold*100,token);},token);
   token.ThrowIfCancellationRequested();RenderImageResult(screenshot,result,settings);});}
 void RenderImageResult(BitmapSource screenshot,TemplateMatchResult result,ImageTriggerConfig settings){DrawingGroup drawing=new DrawingGroup();
  using(DrawingContext context=drawing.Open()){context.DrawImage(screenshot,new Rect(0,0,screenshot.PixelWidth,screenshot.PixelHeight));
   // The pen is at most 2 px, and thinner for a match under 2 px wide or tall. Green marks a found
   // match, tomato anything else.
   if(result.Best is MatchRegion best){int thickness=Math.Min(2,Math.Min(best.Width,best.Height));Pen pen=new Pen(result.Status==TemplateMatchStatus.Found?Brushes.LimeGreen:Brushes.Tomato,thickness);
    // The rectangle is inset by half the pen width so the stroke stays inside the matched area.
    context.DrawRectangle(null,pen,new Rect(best.X+thickness/2d,best.Y+thickness/2d,best.Width-thickness,best.Height-thickness));}}
  drawing.Freeze();PreviewImage.Source=new DrawingImage(drawing);
  string status=result.Status switch{TemplateMatchStatus.Found=>"Изображение найдено.",TemplateMatchStatus.NotFound or TemplateMatchStatus.BelowThreshold=>result.Best.HasValue?"Лучшее совпадение ниже порога.":"Изображение не найдено.",_=>"Ошибка распознавания изображения."};
  string position=result.Best is MatchRegion found?$"\nX={found.X} Y={found.Y} · {found.Width} × {found.Height} px":"";
  TestResult.Text=T(status)+$"\n{T("Сходство")} {result.Similarity?.ToString("F2")??"—"}% · "+$"{T("Порог")} {settings.MatchThreshold*100:0.##}% · {result.Elapsed.TotalMilliseconds:F1} {T("мс")}"+position;
  // Reverse (absence) mode counts as met only when similarity is more than 3 points below the
  // threshold. With threshold 0.85, 83% gives 0.83 < 0.82, which is false, but 81% is met.
  // Presence mode follows the Found status.
  if(result.Status is TemplateMatchStatus.Found or TemplateMatchStatus.NotFound or TemplateMatchStatus.BelowThreshold&&result.Similarity is double similarity){bool reverse=ImageTriggerConfig.IsReverseMode(settings.TriggerMode);bool met=reverse?similarity/100<settings.MatchThreshold-0.03:result.Status==TemplateMatchStatus.Found;
   TestResult.Text+="\n"+T(result.Status==TemplateMatchStatus.Found?"Изображение обнаружено":"Изображение не обнаружено")+"\n"+T(reverse?(met?"Условие отсутствия выполнено на этом кадре.":"Условие отсутствия не выполнено на этом кадре."):(met?"Условие присутствия выполнено на этом кадре.":"Условие присутствия не выполнено на этом кадре."));}
  TestResult.BringIntoView();}
 /// <summary>
 /// Stores each visible application window with its opacity, so the finally block can restore them.
 /// </summary>
 async Task<BitmapSource> CaptureWithoutEditor(RectI? relative,CancellationToken token){var windows=Application.Current.Windows.OfType<Window>().Where(w=>w.IsVisible).Select(w=>(Window:w,w.Opacity)).ToArray();
  // Waiting for ApplicationIdle lets WPF render the transparent state before the compositor flush
  // and the capture.
  try{foreach(var item in windows)item.Window.Opacity=0;await Dispatcher.InvokeAsync(()=>{},DispatcherPriority.ApplicationIdle,token);
   return await Task.Run(()=>{DwmFlush();token.ThrowIfCancellationRequested();if(CaptureImageFixture is Func<RectI?,BitmapSource> fixture)return fixture(relative);
    WindowInfo window=_windows.FindWindow(_ch)??throw new IndicatorPreviewException(IndicatorPreviewError.WindowUnavailable);RectI client=window.ClientRect,bounds=client;
    // The requested area must lie inside the client size. It is then moved into screen coordinates
    // by adding the client origin.
    if(relative is RectI area){if(!ScreenCaptureService.TryGetDimensions(client,out int width,out int height)||area.Left<0||area.Top<0||area.Right>width||area.Bottom>height)throw new IndicatorPreviewException(IndicatorPreviewError.InvalidRegion);
     bounds=new RectI(client.Left+area.Left,client.Top+area.Top,client.Left+area.Right,client.Top+area.Bottom);}
    // The frame is disposed when the lambda ends, after it has been converted to a bitmap. An
    // invalid status or a missing frame is reported as a capture failure.
    CaptureResult capture=_capture.CaptureWindow(window,bounds,_windows);using CapturedFrame frame=capture.Frame;if(capture.Status!=CaptureStatus.Valid||frame==null)throw new IndicatorPreviewException(IndicatorPreviewError.CaptureFailed);
    token.ThrowIfCancellationRequested();return frame.ToBitmapSource();},token);}
  finally{foreach(var item in windows)item.Window.Opacity=item.Opacity;}}
 /// <summary>
 /// Refuses to start while image work, a preview, a save or closing is in progress. The source is
 /// disposed after the work ends.
 /// </summary>
 async Task RunImageWork(Func<CancellationToken,Task> action){if(_imageWork!=null||_previewCancellation!=null||_saving||_closed)return;using CancellationTokenSource operation=new CancellationTokenSource();
  _imageWork=operation;_cancelByButton=false;ValidationText.Visibility=Visibility.Collapsed;SaveButton.IsEnabled=false;if(IsImageType)TestButton.Content=T("Отменить операцию");
  // A cancellation is reported only when the user pressed the button. Other errors are shown only
  // if the window is still open and the work was not cancelled, so stale failures do not appear
  // after an edit.
  try{await action(operation.Token);}
  catch(OperationCanceledException)when(operation.IsCancellationRequested){if(!_closed&&_cancelByButton)TestResult.Text=T("Операция отменена.");}
  catch(IndicatorPreviewException x){if(!_closed&&!operation.IsCancellationRequested)ShowValidation(x.Error switch{IndicatorPreviewError.WindowUnavailable=>"Игровое окно не найдено.",IndicatorPreviewError.InvalidRegion=>InvalidRegionMessage,_=>"Не удалось захватить изображение игрового окна."});}
  catch(Exception x)when(x is IOException or ArgumentException or InvalidOperationException or COMException){if(!_closed&&!operation.IsCancellationRequested)ShowValidation("Не удалось обработать изображение.");}
  finally{_imageWork=null;if(!_closed){SaveButton.IsEnabled=!_saving;TestButton.Content=T(IsImageType?"Проверить совпадение":"Проверить индикатор");}}}
 /// <summary>
 /// Cancels running work, disposes the draft and drops every cached bitmap and pixel buffer.
 /// </summary>
 void CloseImageEditor(){_imageWork?.Cancel();_imageDraft?.Dispose();_prepared.Clear();_templateBitmap=null;_templatePixels=default;TemplateThumbnail.Source=null;}
 static string Explain(TemplateError error)=>TemplateCatalog.Description(error);
 /// <summary>
 /// Image indicators use the matcher test. Other types need a valid first alert threshold, and
 /// nothing may be saving or running.
 /// </summary>
 async void TestIndicator_Click(object sender,RoutedEventArgs e){if(IsImageType){await TestImageAsync();return;}if(_saving||_imageWork!=null||_previewCancellation!=null||!ValidateFirstThreshold())return;
  using CancellationTokenSource cancellation=new CancellationTokenSource();_previewCancellation=cancellation;TestButton.IsEnabled=false;ClearPreview();TestResult.Text=LocalizationService.T("Проверка выполняется…");PreviewSection.BringIntoView();
  // The preview runs against a clone carrying the current editor values. The cancellation check
  // after the await covers a DraftChanged that happened meanwhile.
  try{IndicatorConfig draft=Clone(_i);ApplyEditorValues(draft);CancellationToken token=cancellation.Token;IndicatorPreviewResult result=await Task.Run(()=>_preview.Check(_ch,draft,token),token);if(cancellation.IsCancellationRequested)return;
   // The swatch reads the draft color, whose channels ApplyEditorValues has already clamped to
   // 0–255.
   PreviewImage.Source=result.Image;ReferenceSwatch.Background=new SolidColorBrush(Color.FromRgb((byte)draft.Color[0],(byte)draft.Color[1],(byte)draft.Color[2]));ReferenceSwatch.Visibility=Visibility.Visible;TestResult.Text=Describe(result,draft);}
  catch(OperationCanceledException)when(cancellation.IsCancellationRequested){}
  catch(IndicatorPreviewException x){if(!cancellation.IsCancellationRequested)TestResult.Text=LocalizationService.T(x.Error switch{IndicatorPreviewError.WindowUnavailable=>"Игровое окно не найдено.",IndicatorPreviewError.InvalidRegion=>InvalidRegionMessage,
   IndicatorPreviewError.CaptureFailed=>"Не удалось получить или проанализировать снимок области.",_=>"Предыдущая проверка ещё завершает работу."});}
  catch(Exception){if(!cancellation.IsCancellationRequested)TestResult.Text=LocalizationService.T("Не удалось получить или проанализировать снимок области.");}
  finally{_previewCancellation=null;if(!_closed){TestButton.IsEnabled=!_saving;TestButton.Content=LocalizationService.T(IsImageType?"Проверить совпадение":"Повторить проверку");}}}
 /// <summary>
 /// _closed is set first, so the catch and finally blocks of still-pending work skip their UI
 /// updates.
 /// </summary>
 protected override void OnClosed(EventArgs e){_closed=true;CloseImageEditor();_previewCancellation?.Cancel();ClearPreview();base.OnClosed(e);}
 void ClearPreview(){PreviewImage.Source=null;ReferenceSwatch.Visibility=Visibility.Collapsed;TestResult.Text="";}
 /// <summary>
 /// Builds a multi-line, single-frame report. It reads only the preview result and the draft and
 /// changes no alarm state.
 /// </summary>
 string Describe(IndicatorPreviewResult result,IndicatorConfig draft){IndicatorReading reading=result.Reading;RectI region=result.Region;string symbol=IndicatorComparison.Symbol(reading.Comparison);List<string> lines=new List<string>();
  if(draft.Type.Equals("color_trigger",StringComparison.OrdinalIgnoreCase)){lines.Add($"{T("Доля совпавших пикселей")}  {reading.Percent:F1}%");lines.Add($"{T("Условие по кадру")}  {symbol} {draft.TriggerPercent:G}% — "+T(reading.TriggerActive?"выполнено":"не выполнено"));
   lines.Add(T("Движок отправляет тревогу при переходе триггера в активное состояние."));}
  else{lines.Add($"{T("Заполнение BAR")}  {reading.Percent:F1}%");AlertLevel level=reading.BarLevel;
   lines.Add(level!=null?$"{T("Уровень по кадру")}  {LocalizationService.F(level.Name)} ({symbol} {level.Threshold:G}%)":T(draft.Levels.Count==0?"Уровни тревоги не заданы.":"Ни один порог тревоги на этом кадре не достигнут."));lines.Add(T("Условие по кадру")+"  "+symbol);
   // Levels are listed in the order the analysis rules sort them. The recovery boundary uses the
   // opposite comparison symbol and is shifted by the hysteresis.
   foreach(AlertLevel item in IndicatorAnalysisRules.OrderLevels(draft.Levels,reading.Comparison)){bool met=IndicatorComparison.Matches(reading.Percent,item.Threshold,reading.Comparison);double recovery=IndicatorAnalysisRules.RecoveryBoundary(item.Threshold,reading.Comparison,_hysteresis);string recoverySymbol=symbol=="≥"?"≤":"≥";
    lines.Add($"• {LocalizationService.F(item.Name)}  {symbol} {item.Threshold:G}% — {T(met?"выполнено":"не выполнено")} · {T("восстановление")} {recoverySymbol} {recovery:G}%");}
   lines.Add($"{T("Проверок подряд для тревоги")}  {_confirmationChecks} · {T("для восстановления")}  {_recoveryChecks} · {T("Гистерезис")}  {_hysteresis:G} {T("п. п.")}");lines.Add(T("Гистерезис применяется к активному уровню, когда ни один порог тревоги не достигнут."));}
  if(!draft.Enabled)lines.Add(T("Индикатор выключен в черновике."));lines.Add($"{T("Снимок области")}  {region.Width} × {region.Height} px · X={region.Left}, Y={region.Top}");
  lines.Add($"{T("Эталонный цвет")}  RGB({string.Join(", ",draft.Color)}) · {T("Допуск")} {draft.Tolerance:G}");lines.Add(T("Это анализ одного кадра. Рабочее состояние тревоги не учитывается и не меняется."));return string.Join(Environment.NewLine,lines);}

 /// <summary>
 /// Throws when the game window is missing. The message is shown by the catch blocks of the
 /// callers.
 /// </summary>
 WindowInfo W()=>_windows.FindWindow(_ch)??throw new InvalidOperationException("Игровое окно не найдено.");
 async void PickRegion_Click(object s,RoutedEventArgs e){if(IsImageType){await PickImageRegion();return;}try{RegionPickerWindow w=new RegionPickerWindow(W(),_capture,_i.Region){Owner=this};
  // The picked region is written into the edited config, and the draft is marked as changed.
  if(w.ShowDialog()==true && w.Result!=null){_i.Region=w.Result;Region();DraftChanged();}}catch(Exception x){LocalizationService.Show(x.Message,"Game Monitor",MessageBoxButton.OK,MessageBoxImage.None);}}
 void PickColor_Click(object s,RoutedEventArgs e){try{ColorPickerWindow w=new ColorPickerWindow(W(),_capture){Owner=this};if(w.ShowDialog()==true){(byte r,byte g,byte b)=w.Result;ColorR.Text=r.ToString();ColorG.Text=g.ToString();ColorB.Text=b.ToString();}}catch(Exception x){LocalizationService.Show(x.Message,"Game Monitor",MessageBoxButton.OK,MessageBoxImage.None);}}
 /// <summary>
 /// The region is checked against the client size before the full client area is captured and
 /// cropped.
 /// </summary>
 void CenterColor_Click(object s,RoutedEventArgs e){try{RectI bounds=W().ClientRect;if(!ValidRegion(_i.Region,Type(),bounds)){ShowValidation(InvalidRegionMessage);return;}var full=_capture.Capture(bounds);(byte r,byte g,byte b)=_detector.CenterColor(_capture.Crop(full,_i.Region));ColorR.Text=r.ToString();ColorG.Text=g.ToString();ColorB.Text=b.ToString();}catch(Exception x){LocalizationService.Show(x.Message,"Game Monitor",MessageBoxButton.OK,MessageBoxImage.None);}}
 void ApplyEditorValues(IndicatorConfig target){target.Name=string.IsNullOrWhiteSpace(IndicatorName.Text)?"Indicator":IndicatorName.Text.Trim();
  target.Type=Type();target.Comparison=Comparison();target.Enabled=IndicatorEnabled.IsChecked==true;
  // Unparseable channels fall back to 255, 0 and 0, and every value is clamped, so "300" becomes
  // 255.
  target.Color=new List<int>{Math.Clamp(I(ColorR.Text,255),0,255),Math.Clamp(I(ColorG.Text,0),0,255),Math.Clamp(I(ColorB.Text,0),0,255)};
  // An unparseable tolerance defaults to 55 and is kept at 0 or above. The trigger percent
  // defaults to 5 and is clamped to 0–100.
  target.Tolerance=Math.Max(0,D(Tolerance.Text,55));target.TriggerPercent=Math.Clamp(D(TriggerPercent.Text,5),0,100);}
 void AddLevel_Click(object s,RoutedEventArgs e){var w=new AlertLevelEditorWindow(null){Owner=this};if(w.ShowDialog()==true && w.Result!=null){_i.Levels.Add(w.Result);RefreshLevelEditor();DraftChanged();}}
 /// <summary>
 /// The edited level is replaced in place at its list index, so the order of the levels does not
 /// change.
 /// </summary>
 void EditLevel_Click(object s,RoutedEventArgs e){if(!(LevelList.SelectedItem is LevelChoice c))return;var w=new AlertLevelEditorWindow(c.Level){Owner=this};if(w.ShowDialog()==true && w.Result!=null){ _i.Levels[_i.Levels.IndexOf(c.Level)]=w.Result;RefreshLevelEditor();DraftChanged();}}
 void DeleteLevel_Click(object s,RoutedEventArgs e){if(LevelList.SelectedItem is LevelChoice c){_i.Levels.Remove(c.Level);RefreshLevelEditor();DraftChanged();}}
 async void Save_Click(object s,RoutedEventArgs e){if(_saving||_imageWork!=null)return;if(string.IsNullOrWhiteSpace(IndicatorName.Text)){ShowValidation("Введите название.");return;}if(!ValidateFirstThreshold())return;
  // Image drafts come from MakeImageCandidate; other types come from editor values with the image
  // settings removed.
  IndicatorConfig draft=IsImageType?MakeImageCandidate():Clone(_i);if(!IsImageType){ApplyEditorValues(draft);draft.ImageTrigger=null;}if(IsImageType && !ValidateImageCandidate(draft))return;
  // If the game window is not found, the region is checked without a client-area bound.
  if(!IsImageType){RectI? client=_windows.FindWindow(_ch)?.ClientRect;if(!ValidRegion(draft.Region,draft.Type,client)){ShowValidation(InvalidRegionMessage);return;}}
  // The staged template's library name comes from the name box, or from the indicator name when
  // that box is blank.
  ImageTemplateAsset template=IsImageType?CurrentStagedTemplate:null;if(template!=null)template.LibraryName=string.IsNullOrWhiteSpace(TemplateNameInput.Text)?draft.Name:TemplateNameInput.Text;
  // While the commit runs, inputs and buttons are disabled and closing is blocked. An error string
  // keeps the dialog open with the message shown.
  if(CommitAsync!=null || CommitWithTemplateAsync!=null){_saving=true;EditorInputs.IsEnabled=TestButton.IsEnabled=SaveButton.IsEnabled=CancelButton.IsEnabled=false;try{
   string error=CommitWithTemplateAsync!=null?await CommitWithTemplateAsync(draft,template):await CommitAsync(draft);if(error!=null) {ShowValidation(error);return;}}
   catch(OperationCanceledException){return;}finally{_saving=false;EditorInputs.IsEnabled=SaveButton.IsEnabled=CancelButton.IsEnabled=true;TestButton.IsEnabled=_previewCancellation==null;}}
  // Result is published, and the dialog closed, only after any commit has succeeded.
  Result=draft;ResultTemplate=template;DialogResult=true;}
 protected override void OnClosing(System.ComponentModel.CancelEventArgs e){if(_saving)e.Cancel=true;base.OnClosing(e);}
 void Cancel_Click(object s,RoutedEventArgs e){if(!_saving)DialogResult=false;}
 /// <summary>
 /// With no client rectangle the size bound is int.MaxValue, so only the region rules themselves
 /// apply. The last argument tells TryGetRegion whether the indicator is a color trigger.
 /// </summary>
 static bool ValidRegion(RegionConfig region,string type,RectI? client){int cw=int.MaxValue,ch=int.MaxValue;if(client is RectI rect && !ScreenCaptureService.TryGetDimensions(rect,out cw,out ch))return false;return IndicatorAnalysisRules.TryGetRegion(cw,ch,region,type=="color_trigger",out _);}
 void ShowValidation(string message){ValidationText.Text=LocalizationService.T(message);ValidationText.Visibility=Visibility.Visible;}
 /// <summary>
 /// Any edit cancels a running preview or image job and clears the shown results. _cancelByButton
 /// is reset, so that cancellation shows no message.
 /// </summary>
 void DraftTextChanged(object sender,TextChangedEventArgs e)=>DraftChanged();void DraftInputChanged(object sender,RoutedEventArgs e)=>DraftChanged();void DraftChanged(){_previewCancellation?.Cancel();_cancelByButton=false;_imageWork?.Cancel();ClearPreview();ValidationText.Visibility=Visibility.Collapsed;}
 /// <summary>
 /// Only bar indicators with at least one level need a finite threshold from 0 to 100.
 /// </summary>
 bool ValidateFirstThreshold(){if(Type()!="bar"||_i.Levels.Count==0)return true;double threshold=D(FirstLevelThreshold.Text,double.NaN);if(double.IsFinite(threshold)&&threshold>=0&&threshold<=100)return true;ShowValidation("Введите порог тревоги от 0 до 100%.");return false;}
 void RefreshLevelEditor(){var first=_i.Levels.FirstOrDefault();FirstLevelThreshold.IsEnabled=first!=null;FirstLevelThreshold.Text=first?.Threshold.ToString()??"";FirstLevelLabel.Text=first==null?LocalizationService.T("Уровни тревоги не заданы."):$"{LocalizationService.F(first.Name)} · {LocalizationService.T("Количество уровней")}: {_i.Levels.Count}";Levels();}
 /// <summary>
 /// Writes a valid, changed value straight into the first level in list order, which need not be
 /// the first in display order.
 /// </summary>
 void FirstLevelThreshold_Changed(object sender,TextChangedEventArgs e){if(_initializing)return;if(_i.Levels.FirstOrDefault() is not AlertLevel level)return;double threshold=D(FirstLevelThreshold.Text,double.NaN);if(!double.IsFinite(threshold)||threshold<0||threshold>100||threshold==level.Threshold)return;level.Threshold=threshold;Levels();}
 /// <summary>
 /// For image triggers, the region text also reports whether the region currently fits the window
 /// and the search limits.
 /// </summary>
 void Region(){RegionConfig region=IsImageType?_imageRegion:_i.Region;string text=$"X={region.Left} Y={region.Top} · {region.Width} × {region.Height} px";RegionText.Text=IsImageType?(region.Width<=0 || region.Height<=0?LocalizationService.T("Область поиска не выбрана."):text+" · "+LocalizationService.T(ImageRegionFits(region)?"Область допустима.":"Проверьте область поиска.")):text;}
 /// <summary>
 /// During construction the stored comparison is used, because the combo boxes are not settled yet.
 /// </summary>
 void Levels(){string comparison=_initializing?_i.Comparison:Comparison();string symbol=IndicatorComparison.Symbol(comparison);LevelList.ItemsSource=IndicatorAnalysisRules.OrderLevels(_i.Levels,comparison).Select(x=>new LevelChoice(x,LocalizationService.F($"{x.Emoji} {x.Name} {symbol} {x.Threshold:G}% | фото: {(x.Photo?"да":"нет")}"))).ToArray();}
 /// <summary>
 /// Switching between bar and color resets the comparison to that type's default. Switching to or
 /// from image type keeps the current selection.
 /// </summary>
 void IndicatorType_SelectionChanged(object s,SelectionChangedEventArgs e){if(_initializing)return;string defaultComparison=Type().Equals("color_trigger",StringComparison.OrdinalIgnoreCase)?"greater_or_equal":"less_or_equal";if(!IsImageType && (e.RemovedItems.OfType<ComboBoxItem>().FirstOrDefault()?.Tag as string)!="image_trigger")SelectComparison(defaultComparison);UpdateTypeSpecificUi();Region();Levels();DraftChanged();}
 void ComparisonMode_SelectionChanged(object s,SelectionChangedEventArgs e){if(_initializing)return;Levels();DraftChanged();}
 void SelectType(string t){foreach(ComboBoxItem item in IndicatorType.Items.OfType<ComboBoxItem>())if(string.Equals(item.Tag?.ToString(),t,StringComparison.OrdinalIgnoreCase)){IndicatorType.SelectedItem=item;return;}IndicatorType.SelectedIndex=0;}

 void UpdateTypeSpecificUi(){bool color=Type().Equals("color_trigger",StringComparison.OrdinalIgnoreCase),image=IsImageType;
  BarSettingsGroup.Visibility=BarLevelsSettings.Visibility=color||image?Visibility.Collapsed:Visibility.Visible;
  ColorTriggerSettingsGroup.Visibility=color?Visibility.Visible:Visibility.Collapsed;ColorGroup.Visibility=AdvancedSettings.Visibility=image?Visibility.Collapsed:Visibility.Visible;
  ImageInputs.Visibility=image?Visibility.Visible:Visibility.Collapsed;RegionGroup.Header=LocalizationService.T(image?"Область поиска":"Область");
  // The window height is set only before the window is loaded, so later type changes keep the
  // user's size.
  PreviewFrame.Height=image?174:92;TestButton.Content=LocalizationService.T(image?"Проверить совпадение":"Проверить индикатор");if(!IsLoaded)Height=color?590:690;}
 ComboBox ActiveComparisonBox()=>Type().Equals("color_trigger",StringComparison.OrdinalIgnoreCase)?TriggerComparisonMode:BarComparisonMode;
 /// <summary>
 /// The comparison is applied to both combo boxes. A value not offered in a box selects that box's
 /// first item.
 /// </summary>
 void SelectComparison(string comparison){comparison=IndicatorComparison.Normalize(comparison,Type());foreach(var combo in new[]{BarComparisonMode,TriggerComparisonMode}){foreach(ComboBoxItem item in combo.Items.OfType<ComboBoxItem>())if(string.Equals(item.Tag?.ToString(),comparison,StringComparison.OrdinalIgnoreCase)){combo.SelectedItem=item;break;}if(combo.SelectedItem==null)combo.SelectedIndex=0;}}
 string Type()=>(IndicatorType.SelectedItem as ComboBoxItem)?.Tag?.ToString()??"bar";
 string Comparison()=>IndicatorComparison.Normalize((ActiveComparisonBox().SelectedItem as ComboBoxItem)?.Tag?.ToString(),Type());
 static int I(string t,int f)=>int.TryParse(t,out int v)?v:f;
 /// <summary>
 /// D accepts a comma or a dot as the decimal mark and treats infinity as invalid. Clone makes a
 /// deep copy through a JSON round trip, so only serialized properties survive.
 /// </summary>
 static double D(string t,double f)=>double.TryParse(t.Replace(',','.'),NumberStyles.Float,CultureInfo.InvariantCulture,out double v)&&double.IsFinite(v)?v:f;static T Clone<T>(T x)=>JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(x));private sealed record LevelChoice(AlertLevel Level,string Display){public override string ToString()=>Display;}}
