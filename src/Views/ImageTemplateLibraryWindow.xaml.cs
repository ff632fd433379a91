/*
 * Shows the image template library stored in the config as a searchable list whose rows load their
 * thumbnails only while they are on screen. The window has two modes. With a change callback it
 * manages the library: rename, delete and optional quarantine go through the callbacks. Without
 * one it acts as a picker that sets SelectedEntry and closes with DialogResult true. Thumbnail
 * loads run one at a time on a worker thread, and each can be cancelled on its own or by closing
 * the window. The _busy flag blocks overlapping changes and closing, and UpdateButtons recomputes
 * every enabled state after each step.
 */
using System.Buffers;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using GameMonitor.Models;
using GameMonitor.Services;

namespace GameMonitor.Views;

public partial class ImageTemplateLibraryWindow : Window
{
    private readonly AppConfig _config;
    private readonly ImageTemplateStore _store;
    /// <summary>
    /// Called with an id and a name; DeleteClick passes a null name. A non-null result is shown as
    /// a localized warning, while null triggers a reload of the list.
    /// </summary>
    private readonly Func<Guid, string?, Task<string?>>? _change;
    /// <summary>
    /// A null Report produces the moved-count message; any other Report produces the postponed
    /// message instead.
    /// </summary>
    private readonly Func<Task<(int Count, string? Report)>>? _quarantine;
    /// <summary>
    /// Parent of every per-row load ticket, so cancelling it on close stops all pending thumbnail
    /// loads.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// One slot, so thumbnails decode one at a time rather than all rows decoding together.
    /// </summary>
    private readonly SemaphoreSlim _thumbnailGate = new(1);
    /// <summary>
    /// Maps each realized row element to the ticket of its load. It also makes a repeated Loaded
    /// event on the same element a no-op while that load is pending.
    /// </summary>
    private readonly Dictionary<FrameworkElement, CancellationTokenSource> _visible = [];
    /// <summary>
    /// Full sorted list; Filter only narrows it for display.
    /// </summary>
    private Row[] _rows = [];
    private bool _busy;
    internal Models.ImageTemplateEntry? SelectedEntry { get; private set; }

    internal ImageTemplateLibraryWindow(
        AppConfig config,
        ImageTemplateStore store,
        Func<Guid, string?, Task<string?>>? change = null,
        Func<Task<(int Count, string? Report)>>? quarantine = null)
    {
        _config = config;
        _store = store;
        _change = change;
        _quarantine = quarantine;
        InitializeComponent();
        Background = (Brush)FindResource("EditorSurfaceBrush");
        LocalizationService.ApplyWindow(this);
        // The mode is chosen once here: rename and delete exist only with a change callback, and
        // Choose exists only without one.
        RenameRow.Visibility = DeleteButton.Visibility = change == null ? Visibility.Collapsed : Visibility.Visible;
        ChooseButton.Visibility = change == null ? Visibility.Visible : Visibility.Collapsed;
        QuarantineButton.Visibility = quarantine == null ? Visibility.Collapsed : Visibility.Visible;
        LoadEntries();
        Loaded += (_, _) => SearchInput.Focus();
    }

    private static string T(string text) => LocalizationService.T(text);
    private Row? Selected => TemplateList.SelectedItem as Row;

    private void LoadEntries()
    {
        // Templates missing from the use counts get 0 from GetValueOrDefault, which makes them
        // deletable.
        var uses = ConfigService.CountTemplateUses(_config);
        // Sorting by name and then by Id keeps the order stable when display names repeat.
        _rows = (_config.ImageTemplateLibrary ?? [])
            .Select(e => new Row(e, uses.GetValueOrDefault(Guid.Parse(e.TemplateId))))
            .OrderBy(r => r.Entry.DisplayName, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(r => r.Id)
            .ToArray();
        Filter();
    }

    private void Filter()
    {
        // An empty query matches every row, because Contains("") is true.
        var query = SearchInput.Text.Trim();
        var rows = _rows.Where(row => row.Entry.DisplayName.Contains(query, StringComparison.CurrentCultureIgnoreCase)).ToArray();
        // The id is read before the item source is replaced, because afterwards Selected refers to
        // the new list. If the selected row is filtered out, the selection becomes null.
        var id = Selected?.Id;
        TemplateList.ItemsSource = rows;
        TemplateList.SelectedItem = rows.FirstOrDefault(row => row.Id == id);
        EmptyText.Text = rows.Length > 0 ? "" : T(query.Length > 0 ? "Эталоны не найдены." : "В библиотеке пока нет эталонов.");
        UpdateButtons();
    }

    /// <summary>
    /// The null check skips calls that arrive before the named list element exists.
    /// </summary>
    private void SearchChanged(object sender, TextChangedEventArgs e) { if (TemplateList != null) Filter(); }

    private void SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (RenameInput == null) return;
        RenameInput.Text = Selected?.Entry.DisplayName ?? "";
        UpdateButtons();
    }

    private void UpdateButtons()
    {
        var row = Selected;
        // View, export and choose need a decoded thumbnail, so they stay disabled for rows that
        // failed to load or are not on screen.
        ViewButton.IsEnabled = ExportButton.IsEnabled = ChooseButton.IsEnabled = !_busy && row?.Thumbnail != null;
        RenameInput.IsEnabled = RenameButton.IsEnabled = !_busy && row != null;
        // Only unused templates can be deleted. The tooltip gives the use count and stays visible
        // while the button is disabled.
        DeleteButton.IsEnabled = !_busy && row is { Uses: 0 };
        QuarantineButton.IsEnabled = !_busy;
        DeleteButton.ToolTip = row is { Uses: > 0 } ? string.Format(T("Количество использований: {0}"), row.Uses) : null;
        ToolTipService.SetShowOnDisabled(DeleteButton, true);
    }

    private async void LoadRow(object sender, RoutedEventArgs e)
    {
        // Returns early if this element already has a load pending.
        if (sender is not FrameworkElement element || element.DataContext is not Row row || _visible.ContainsKey(element)) return;
        // Linked to _lifetime, so both UnloadRow and closing the window cancel this load.
        var ticket = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        try
        {
            _visible.Add(element, ticket);
            var token = ticket.Token;
            try
            {
                await _thumbnailGate.WaitAsync(token);
                try
                {
                    var loaded = await Task.Run(() =>
                    {
                        // The failure status comes from result.Error. The size is passed along
                        // even on failure, but SetPreview applies it only when a bitmap exists.
                        var result = _store.LoadPixels(row.Id);
                        token.ThrowIfCancellationRequested();
                        return (result.Error, Image: result.Error == TemplateError.None ? Thumbnail(result.Pixels) : null,
                            result.Pixels.Width, result.Pixels.Height);
                    }, token);
                    // Checked again after the await, so a row unloaded during decoding does not
                    // receive a stale preview.
                    token.ThrowIfCancellationRequested();
                    row.SetPreview(loaded.Error, loaded.Image, loaded.Width, loaded.Height);
                    UpdateButtons();
                }
                finally { _thumbnailGate.Release(); }
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { }
            finally { if (_visible.TryGetValue(element, out var current) && current == ticket) _visible.Remove(element); }
        }
        finally { ticket?.Dispose(); }
    }

    private void UnloadRow(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement element) return;
        // Cancels any pending load. Clearing the thumbnail releases the bitmap while the row is
        // off screen.
        if (_visible.Remove(element, out var ticket)) ticket.Cancel();
        if (element.DataContext is Row row) row.ClearThumbnail();
        UpdateButtons();
    }

    private static BitmapSource Thumbnail(MatchPixels pixels)
    {
        // Copies the pixel data into a full-size 96 dpi Bgr24 bitmap. Freezing it lets the worker
        // thread hand it to the UI thread.
        var bitmap = BitmapSource.Create(pixels.Width, pixels.Height, 96, 96, PixelFormats.Bgr24, null, pixels.Data.ToArray(), pixels.Stride);
        bitmap.Freeze();
        return bitmap;
    }

    private void Choose()
    {
        // Works in picker mode only, and only for a row with a loaded thumbnail.
        if (_change != null || _busy || Selected is not { Thumbnail: not null } row) return;
        SelectedEntry = row.Entry;
        DialogResult = true;
    }

    private void ChooseClick(object sender, RoutedEventArgs e) => Choose();
    private void ChooseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Only double-clicks that land inside a list item count, not clicks on empty space or the
        // scrollbar.
        if (ItemsControl.ContainerFromElement(TemplateList, e.OriginalSource as DependencyObject) is ListBoxItem) Choose();
    }

    private void ViewClick(object sender, RoutedEventArgs e)
    {
        if (Selected is not { Thumbnail: { } image } row) return;
        var window = new Window { Title = row.Entry.DisplayName, Width = 400, Height = 360, Owner = this,
            WindowStartupLocation = WindowStartupLocation.CenterOwner, Icon = Icon, Background = Background, ShowInTaskbar = false,
            Content = new Image { Source = image, Stretch = Stretch.Uniform, Margin = new Thickness(12) } };
        // Nearest-neighbour scaling keeps the template's pixels sharp when the image is enlarged.
        RenderOptions.SetBitmapScalingMode((Image)window.Content, BitmapScalingMode.NearestNeighbor);
        window.PreviewKeyDown += (_, args) => { if (args.Key == Key.Escape) window.Close(); };
        window.ShowDialog();
    }

    private async void ExportClick(object sender, RoutedEventArgs e)
    {
        if (Selected is { Thumbnail: not null } row) await ExportAsync(this, _store, row.Id, row.Entry.DisplayName);
    }

    /// <summary>
    /// Static, so other windows can export as well; draft is passed through to the store unchanged.
    /// </summary>
    internal static async Task ExportAsync(Window owner, ImageTemplateStore store, Guid id, string? name, ImageTemplateAsset? draft = null)
    {
        var invalid = Path.GetInvalidFileNameChars();
        // Invalid characters become '_' and trailing dots are dropped. For example "a/b." becomes
        // "a_b", giving "template-a_b". An empty result falls back to the id as 32 hex digits.
        var safe = new string((name ?? "").Select(c => invalid.Contains(c) ? '_' : c).ToArray()).Trim().TrimEnd('.');
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = T("Сохранить PNG…"),
            FileName = safe.Length == 0 ? $"template-{id:N}" : "template-" + safe,
            Filter = "PNG (*.png)|*.png",
            DefaultExt = ".png",
            AddExtension = true,
            OverwritePrompt = false,
        };
        if (dialog.ShowDialog(owner) != true) return;
        var path = dialog.FileName;
        var overwrite = File.Exists(path);
        if (overwrite && MessageBox.Show(owner, T("Заменить существующий PNG?"), owner.Title, MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes) return;
        try { await Task.Run(() => store.ExportPng(id, draft, path, overwrite)); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            // The error is only shown if the owner is still visible, since it may have closed
            // during the export.
            if (owner.IsVisible) MessageBox.Show(owner, T("Не удалось сохранить PNG эталона."), owner.Title, MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private async void RenameClick(object sender, RoutedEventArgs e)
    {
        if (Selected is { } row) await ChangeAsync(row.Id, RenameInput.Text);
    }

    private async void DeleteClick(object sender, RoutedEventArgs e)
    {
        if (Selected is not { Uses: 0 } row) return;
        // The confirmation defaults to No.
        if (MessageBox.Show(this, T("Удалить эталон из библиотеки? PNG может быть нужен резервным копиям."), Title,
            MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) == MessageBoxResult.Yes)
            await ChangeAsync(row.Id, null);
    }

    private async void QuarantineClick(object sender, RoutedEventArgs e)
    {
        if (_busy || _quarantine == null) return;
        if (MessageBox.Show(this, T("Переместить старые PNG без ссылок в карантин?"), Title,
            MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes) return;
        // Setting _busy disables every button and blocks closing until the quarantine finishes.
        _busy = true;
        UpdateButtons();
        try
        {
            var result = await _quarantine();
            var message = result.Report == null
                ? string.Format(T("Перемещено в карантин: {0}"), result.Count)
                : T("Карантин отложен. Проверьте резервные копии и доступность эталонов.");
            MessageBox.Show(this, message, Title, MessageBoxButton.OK, MessageBoxImage.Information);
        }
        finally
        {
            _busy = false;
            UpdateButtons();
        }
    }

    private async Task ChangeAsync(Guid id, string? name)
    {
        // Ignored while another change runs, and in picker mode.
        if (_busy || _change == null) return;
        _busy = true;
        UpdateButtons();
        try
        {
            var error = await _change(id, name);
            // After a successful change, LoadEntries rebuilds the rows so that use counts and
            // names are current.
            if (error != null) MessageBox.Show(this, T(error), Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            else LoadEntries();
        }
        catch (OperationCanceledException) { }
        finally { _busy = false; UpdateButtons(); }
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        // Closing is refused while a change or quarantine is running, so its result still has a
        // window to report to.
        if (_busy) e.Cancel = true;
        base.OnClosing(e);
    }

    protected override void OnClosed(EventArgs e)
    {
        // Cancels every pending thumbnail load before the list is detached.
        _lifetime.Cancel();
        _lifetime.Dispose();
        _visible.Clear();
        TemplateList.ItemsSource = null;
        _rows = [];
        base.OnClosed(e);
    }

    private sealed class Row : INotifyPropertyChanged
    {
        /// <summary>
        /// Shown until a load sets a real status.
        /// </summary>
        private string _status = "Проверка ожидается";
        private int _width;
        private int _height;

        public Row(ImageTemplateEntry entry, int uses)
        {
            Entry = entry;
            Uses = uses;
            // Parsed once here so that filtering and load matching compare Guids.
            Id = Guid.Parse(entry.TemplateId);
            _width = entry.Width;
            _height = entry.Height;
        }

        public ImageTemplateEntry Entry { get; }
        public int Uses { get; }
        public Guid Id { get; }
        public BitmapSource? Thumbnail { get; private set; }
        /// <summary>
        /// A zero width shows a dash. For example, a 64 × 32 template with 3 uses gives "64 × 32 px
        /// · …3 · status".
        /// </summary>
        public string Details => $"{(_width > 0 ? $"{_width} × {_height} px" : "—")} · {string.Format(T("Количество использований: {0}"), Uses)} · {T(_status)}";
        public event PropertyChangedEventHandler? PropertyChanged;

        public void SetPreview(TemplateError error, BitmapSource? bitmap, int width, int height)
        {
            Thumbnail = bitmap;
            // On failure the size from the library entry is kept, because the pixel size is
            // applied only with a bitmap.
            if (bitmap != null) { _width = width; _height = height; }
            _status = error switch
            {
                TemplateError.None => "Эталон доступен",
                TemplateError.Missing => "PNG отсутствует",
                TemplateError.Access => "Нет доступа к PNG",
                _ => "PNG повреждён или не поддерживается"
            };
            // Both notifications are needed, because Details depends on the size and status that
            // this method changes.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Thumbnail)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Details)));
        }

        public void ClearThumbnail()
        {
            Thumbnail = null;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Thumbnail)));
        }
    }
}
