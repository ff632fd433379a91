/*
 * Edits a working copy of a game character in a dialog: which window it is bound to, its
 * indicators and its freeze-detection settings. The constructor deep-copies the incoming
 * character, so the caller's object is untouched until a copy is returned on save. Indicators are
 * edited in child dialogs, and any new image templates they produce are staged here by id until
 * the character is committed. While the dialog is open, every template id referenced by an
 * indicator is held in the template store. The held set is re-synced after each indicator change
 * and released when the window closes.
 */
using GameMonitor.Models;
using GameMonitor.Services;
using System.Windows;
using System.Windows.Controls;
namespace GameMonitor.Views;
public partial class CharacterEditorWindow:Window{
    private readonly Win32WindowService _windows;private readonly ScreenCaptureService _capture;private readonly IndicatorDetector _detector;private readonly GameCharacter _character;private readonly List<WindowChoice> _choices=[];
    private readonly List<IndicatorChoice> _ind=[];
    /// <summary>
    /// Set only while the commit callback is awaited; it blocks a second save, cancel and closing
    /// until the callback finishes.
    /// </summary>
    private bool _saving;
    /// <summary>
    /// The cloning flag locks the profile combo and makes a zero HWND fail validation at save time.
    /// </summary>
    private readonly MonitorConfig _monitor;private readonly bool _cloning;
    /// <summary>
    /// Profile names are trimmed of blanks, deduplicated case-insensitively and sorted; the combo
    /// text falls back to the given profile, then the first name, then "Game". The holds are also
    /// taken on Loaded because init-only properties such as TemplateStore are assigned after the
    /// constructor returns, so the RefreshIndicators call here still sees a null store.
    /// </summary>
    public CharacterEditorWindow(AppConfig cfg,GameProfile profile,GameCharacter ch,Win32WindowService windows,ScreenCaptureService capture,IndicatorDetector detector,bool cloning=false){InitializeComponent();LocalizationService.ApplyWindow(this);_windows=windows;_capture=capture;_detector=detector;_character=ch==null?new GameCharacter():Clone(ch);_cloning=cloning;_monitor=profile?.IndicatorPreviewPolicy(cfg.Monitor)??cfg.Monitor;var names=cfg.Profiles.Select(p=>p.Name).Where(n=>!string.IsNullOrWhiteSpace(n)).Distinct(StringComparer.CurrentCultureIgnoreCase).OrderBy(n=>n,StringComparer.CurrentCultureIgnoreCase).ToList();ProfileCombo.ItemsSource=names;ProfileCombo.Text=profile?.Name??names.FirstOrDefault()??"Game";if(cloning)ProfileCombo.IsEnabled=false;Nickname.Text=_character.Nickname;CharacterEnabled.IsChecked=_character.Enabled;FreezeEnabled.IsChecked=_character.FreezeDetection.Enabled;FreezeSeconds.Text=_character.FreezeDetection.Seconds.ToString();FreezeChange.Text=_character.FreezeDetection.MinimumChangePercent.ToString();RefreshWindows();RefreshIndicators();Loaded+=(_,_)=>HoldTemplateReferences(TemplateReferences().ToHashSet());UpdateWindow();}
    public GameCharacter? ResultCharacter{get;private set;}
    public string ResultProfileName{get;private set;}="Game";
    internal ImageTemplateStore? TemplateStore{get;init;}
    internal AppConfig? LibraryConfig{get;init;}
    /// <summary>
    /// Receives the saved copy, the profile name and the staged templates; a non-null string is an
    /// error message that keeps the dialog open.
    /// </summary>
    internal Func<GameCharacter,string,IReadOnlyList<ImageTemplateAsset>,Task<string?>>? CommitCharacterAsync{get;init;}
    /// <summary>
    /// Templates returned by indicator editors and not yet committed; an entry is dropped once no
    /// indicator references its id.
    /// </summary>
    private readonly Dictionary<Guid,ImageTemplateAsset> _stagedTemplates=[];
    /// <summary>
    /// One disposable hold per referenced template id.
    /// </summary>
    private readonly Dictionary<Guid,IDisposable> _templateHolds=[];
    /// <summary>
    /// Clearing ItemsSource first makes the combo re-read the same list instance. Reselecting by
    /// HWND raises SelectionChanged, which reapplies the fresh window info to the character.
    /// </summary>
    private void RefreshWindows(){_choices.Clear();foreach(var w in _windows.EnumerateWindows())_choices.Add(new(w,$"{w.Title} | {w.ClientRect.Width}×{w.ClientRect.Height} | HWND {w.Hwnd}"));WindowCombo.ItemsSource=null;WindowCombo.ItemsSource=_choices;var selected=_choices.FirstOrDefault(x=>x.Info.Hwnd==_character.Hwnd);if(selected!=null)WindowCombo.SelectedItem=selected;}
    private void RefreshIndicators(){_ind.Clear();foreach(var i in _character.Indicators)_ind.Add(new(i,i.Name+" · "+LocalizationService.IndicatorType(i.Type)));
        var used=TemplateReferences().ToHashSet();
        HoldTemplateReferences(used);
        // Deleting or retargeting an indicator can orphan a staged template; it is discarded here
        // so it is not committed.
        foreach(var id in _stagedTemplates.Keys.Where(id=>!used.Contains(id)).ToArray())_stagedTemplates.Remove(id);
        IndicatorList.ItemsSource=null;IndicatorList.ItemsSource=_ind;}
    /// <summary>
    /// Computes a diff: ids in the set that are not yet held gain a hold, and held ids missing from
    /// the set are disposed. It does nothing when no store was supplied.
    /// </summary>
    private void HoldTemplateReferences(HashSet<Guid> used)
    {
        var store=TemplateStore;
        if(store==null)return;
        foreach(var id in used)
            if(!_templateHolds.ContainsKey(id))_templateHolds.Add(id,store.Hold(id));
        foreach(var id in _templateHolds.Keys.Where(id=>!used.Contains(id)).ToArray())
        {
            _templateHolds[id].Dispose();
            _templateHolds.Remove(id);
        }
    }
    /// <summary>
    /// Yields only ids that TryId accepts and may yield duplicates, so callers turn the result into
    /// a HashSet.
    /// </summary>
    private IEnumerable<Guid> TemplateReferences()
    {
        foreach(var indicator in _character.Indicators)
            if(ImageTriggerValidation.TryId(indicator.ImageTrigger?.TemplateId,out var id))yield return id;
    }
    /// <summary>
    /// Copies the window's identity and client rect onto the working character.
    /// </summary>
    private void ApplyWindow(WindowInfo w){_character.Hwnd=w.Hwnd;_character.Pid=w.Pid;_character.Title=w.Title;_character.ClassName=w.ClassName;_character.LastClientRect=w.ClientRect.ToArray();UpdateWindow();}
    private void UpdateWindow()=>WindowInfoText.Text=string.IsNullOrWhiteSpace(_character.Title)?LocalizationService.T("Окно не выбрано."):$"{LocalizationService.F("Выбрано: ")}{_character.Title}\nHWND: {_character.Hwnd}";
    private void RefreshWindows_Click(object s,RoutedEventArgs e)=>RefreshWindows();private void WindowCombo_SelectionChanged(object s,SelectionChangedEventArgs e){if(WindowCombo.SelectedItem is WindowChoice c)ApplyWindow(c.Info);}
    private void PickWindow_Click(object s,RoutedEventArgs e)
    {
        try
        {
            var picker=new WindowPickerOverlay{Owner=this};
            // A cancelled picker or one without a point leaves the current window choice
            // unchanged.
            if(picker.ShowDialog()!=true||picker.SelectedPoint==null)return;
            var point=picker.SelectedPoint.Value;
            var w=_windows.GetWindowAtScreenPoint(point.X,point.Y);
            if(w==null)
            {
                LocalizationService.Show("Не удалось определить игровое окно под выбранной точкой.\n\nПопробуйте кликнуть по заголовку окна или по центральной части игры.","Выбор окна",image:System.Windows.MessageBoxImage.Warning);
                return;
            }
            ApplyWindow(w);
            // The refresh comes after ApplyWindow so that the picked window is listed and selected
            // by its new HWND.
            RefreshWindows();
            Activate();
            Focus();
        }
        catch(Exception ex)
        {
            LocalizationService.Show("Ошибка выбора окна:\n\n"+ex.Message,"Выбор окна",image:System.Windows.MessageBoxImage.Error);
        }
    }
    private void AddIndicator_Click(object s,RoutedEventArgs e){if(string.IsNullOrWhiteSpace(_character.Title)){LocalizationService.Show("Сначала выберите окно.","Game Monitor",image:System.Windows.MessageBoxImage.None);return;}EditIndicator(null);}private void EditIndicator_Click(object s,RoutedEventArgs e){if(IndicatorList.SelectedItem is IndicatorChoice c)EditIndicator(c.Indicator);}
    private void EditIndicator(IndicatorConfig? indicator)
    {
        // When the indicator points at a template that is staged but not yet committed, it is
        // passed as a seed so the child editor can find it.
        var staged=ImageTriggerValidation.TryId(indicator?.ImageTrigger?.TemplateId,out var staleId)&&_stagedTemplates.TryGetValue(staleId,out var template)?template:null;
        var d=new IndicatorEditorWindow(_character,indicator,_windows,_capture,_detector,_monitor){Owner=this,TemplateStore=TemplateStore,SeedTemplate=staged,LibraryConfig=LibraryConfig};
        if(d.ShowDialog()!=true||d.Result is not {}r)return;
        // A re-edited template with the same id replaces the earlier staged version.
        if(d.ResultTemplate is var saved and not null)_stagedTemplates[saved.Id]=saved;
        // Replacing at the existing index keeps the indicator order.
        if(indicator==null)_character.Indicators.Add(r);else _character.Indicators[_character.Indicators.IndexOf(indicator)]=r;RefreshIndicators();
    }
    /// <summary>
    /// The copy gets a new id but keeps the same template id, so both indicators share one template
    /// hold.
    /// </summary>
    private void CopyIndicator_Click(object s,RoutedEventArgs e){if(IndicatorList.SelectedItem is not IndicatorChoice c)return;var i=Clone(c.Indicator);i.Id=ConfigIdentity.NewId();i.Name+=LocalizationService.IsEnglish?" copy":" копия";_character.Indicators.Add(i);RefreshIndicators();}
    private void DeleteIndicator_Click(object s,RoutedEventArgs e){if(IndicatorList.SelectedItem is IndicatorChoice c){_character.Indicators.Remove(c.Indicator);RefreshIndicators();}}
    private void IndicatorList_MouseDoubleClick(object s,System.Windows.Input.MouseButtonEventArgs e)=>EditIndicator_Click(s,e);
    private async void Save_Click(object s,RoutedEventArgs e)
    {
        if(_saving)return;
        try
        {
            var profile=ProfileCombo.Text?.Trim()??"";var nick=Nickname.Text?.Trim()??"";
            if(string.IsNullOrWhiteSpace(profile)||string.IsNullOrWhiteSpace(nick)){LocalizationService.Show("Укажите профиль и ник персонажа.","Персонаж",image:System.Windows.MessageBoxImage.Information);return;}
            // When cloning, a window has to be picked again, because a zero HWND is rejected even
            // if a title is present.
            if(string.IsNullOrWhiteSpace(_character.Title)||(_cloning&&_character.Hwnd==0)){LocalizationService.Show("Выберите игровое окно.","Персонаж",image:System.Windows.MessageBoxImage.Information);return;}
            // Seconds defaults to 300 and is clamped to at least 1; the change percent defaults to
            // 0.05 and is clamped to at least 0.
            _character.Nickname=nick;_character.Enabled=CharacterEnabled.IsChecked==true;_character.FreezeDetection.Enabled=FreezeEnabled.IsChecked==true;_character.FreezeDetection.Seconds=Math.Max(1.0,D(FreezeSeconds.Text,300));_character.FreezeDetection.MinimumChangePercent=Math.Max(0,D(FreezeChange.Text,0.05));
            ResultProfileName=profile;
            // A second deep copy gives the caller a snapshot that later edits in this dialog
            // cannot alter.
            var result=Clone(_character);
            if(CommitCharacterAsync!=null)
            {
                _saving=true;
                // Disabling the whole content stops further edits while the commit is awaited.
                if(Content is UIElement host)host.IsEnabled=false;
                try
                {
                    var error=await CommitCharacterAsync(result,profile,_stagedTemplates.Values.ToArray());
                    // Returning here skips DialogResult, so the dialog stays open; the finally
                    // block re-enables the content.
                    if(error!=null){LocalizationService.Show(error,"Ошибка сохранения",image:System.Windows.MessageBoxImage.Error);return;}
                }
                finally
                {
                    _saving=false;
                    if(Content is UIElement restore)restore.IsEnabled=true;
                }
            }
            // Without a commit callback, the result is returned directly to the caller.
            ResultCharacter=result;DialogResult=true;
        }
        catch(Exception ex){ResultCharacter=null;LocalizationService.Show($"Не удалось сохранить персонажа:\n\n{ex}","Ошибка сохранения",image:System.Windows.MessageBoxImage.Error);}
    }private void Cancel_Click(object s,RoutedEventArgs e){if(_saving)return;ResultCharacter=null;DialogResult=false;}
    /// <summary>
    /// This prevents the window from being closed while the commit is still running.
    /// </summary>
    protected override void OnClosing(System.ComponentModel.CancelEventArgs e){if(_saving)e.Cancel=true;base.OnClosing(e);}
    protected override void OnClosed(EventArgs e)
    {
        // Releases every template hold and forgets the staged templates, whether the dialog was
        // saved or cancelled.
        foreach(var hold in _templateHolds.Values)hold.Dispose();
        _templateHolds.Clear();_stagedTemplates.Clear();
        base.OnClosed(e);
    }
    /// <summary>
    /// Commas become dots before the invariant parse, so "0,5" gives 0.5, but "1,000" becomes
    /// "1.000" and parses as 1. Text that does not parse, such as "abc", returns the fallback.
    /// </summary>
    private static double D(string t,double f)=>double.TryParse(t.Replace(',','.'),System.Globalization.NumberStyles.Float,System.Globalization.CultureInfo.InvariantCulture,out var v)?v:f;
    /// <summary>
    /// Deep copy by a System.Text.Json round trip; it copies only what the serializer writes and
    /// reads back.
    /// </summary>
    private static T Clone<T>(T x)=>System.Text.Json.JsonSerializer.Deserialize<T>(System.Text.Json.JsonSerializer.Serialize(x))!;
    private sealed record WindowChoice(WindowInfo Info,string Display);
    private sealed record IndicatorChoice(IndicatorConfig Indicator,string Display);
}
