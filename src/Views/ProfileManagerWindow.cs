/*
 * Lists the profiles of the AppConfig passed in and lets the user add, rename, enable or disable
 * and delete them, and export or import one profile as a JSON file. Edits change _config.Profiles
 * in place, set Changed and call Refresh, which rebuilds the rows shown in ProfilesList. Export
 * and import run asynchronously through ProfileTransfer and through delegates the caller sets at
 * creation. While either runs, _transferBusy and the disabled ProfileActions block another
 * transfer, rename by double-click and closing the window.
 */
using GameMonitor.Models;
using GameMonitor.Services;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows;
namespace GameMonitor.Views;

public partial class ProfileManagerWindow : Window
{
    /// <summary>
    /// One display row per profile; CharacterCount is the profile's Windows count and EnabledText
    /// is the localized state label.
    /// </summary>
    private sealed record ProfileRow(GameProfile Profile, string Name, int CharacterCount, string EnabledText, bool Enabled);
    private bool _transferBusy;
    /// <summary>
    /// Caller-supplied hooks: AddImportedProfileAsync returns null on success or a message to show,
    /// and TransferDiagnostic receives the operation and an error name; with the first two unset,
    /// export and import return at once.
    /// </summary>
    internal Func<GameProfile, ProfileTransferDocument>? ExportProfile { get; init; }
    internal Func<ProfileTransferDocument, string, Task<string?>>? AddImportedProfileAsync { get; init; }
    internal Action<string, string>? TransferDiagnostic { get; init; }
    private static string T(string text) => LocalizationService.T(text);

    /// <summary>
    /// Export needs a selected row; the ?. assignment skips this while ExportProfileButton is still
    /// null.
    /// </summary>
    private void ProfilesList_SelectionChanged(object sender, SelectionChangedEventArgs e) => ExportProfileButton?.IsEnabled = ProfilesList.SelectedItem is ProfileRow;
    private async void ExportProfile_Click(object sender, RoutedEventArgs e)
    {
        if (_transferBusy || ExportProfile is null || ProfilesList.SelectedItem is not ProfileRow row) return;
        string title = T("Экспорт профиля");
        if (!Confirm(title, T("Файл содержит имена и настройки выбранного профиля. Ссылки на игровые окна и секреты в файл не входят. Продолжить?"))) return;
        // The dialog does not ask before replacing an existing file.
        var dialog = new SaveFileDialog
        {
            Title = title,
            Filter = T("Профили Game Monitor (*.json)|*.json"),
            FileName = "GameMonitor-profile",
            DefaultExt = ".json",
            AddExtension = true,
            OverwritePrompt = false
        };
        if (dialog.ShowDialog(this) != true) return;
        // Busy is set only after the dialog returns, and the finally block clears it whatever the
        // write outcome.
        SetTransferBusy(true);
        // Transfer errors keep their own code, IO and access failures are reported as
        // ProfileTransferError.Write, and other exceptions are not caught here.
        try { await WriteProfileAsync(row.Profile, dialog.FileName); Notify("Профиль экспортирован.", title); }
        catch (ProfileTransferException exception) { ReportTransferError("Export", exception.Error, title); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { ReportTransferError("Export", ProfileTransferError.Write, title); }
        finally { SetTransferBusy(false); }
    }

    private async void ImportProfile_Click(object sender, RoutedEventArgs e)
    {
        if (_transferBusy || AddImportedProfileAsync is null) return;
        string title = T("Импорт профиля");
        var dialog = new OpenFileDialog { Title = title, Filter = T("Профили Game Monitor (*.json)|*.json"), CheckFileExists = true, Multiselect = false };
        if (dialog.ShowDialog(this) != true) return;
        SetTransferBusy(true);
        // A ProfileTransferException, a JsonException and an IO or access failure each log through
        // TransferDiagnostic and show a warning, while OperationCanceledException is swallowed
        // with neither.
        try
        {
            // The name returned comes from ProfileTransfer.AvailableName for the document's first
            // profile, so the summary shows the name the profile will be added under; only
            // Profiles[0] is used.
            var (document, name) = await ReadImportAsync(dialog.FileName);
            var profile = document.Profiles[0];
            // The indicator count sums Indicators over all characters; two characters with 3 and 4
            // indicators show 7.
            string summary = string.Format(T("Будет добавлен профиль «{0}». Персонажей: {1}. Индикаторов: {2}."), name, profile.Characters.Length, profile.Characters.Sum(character => character.Indicators.Length));
            string barSummary = string.Format(T("BAR: подтверждения тревоги — {0}, восстановления — {1}, гистерезис — {2:G} п. п."), profile.BarConfirmation.AlarmChecks, profile.BarConfirmation.RecoveryChecks, profile.BarConfirmation.Hysteresis);
            // Declining returns from inside try, so the finally block still clears the busy state.
            if (!Confirm(title, summary + "\n" + barSummary + "\n\n" + T("Профиль и персонажи будут выключены. Привяжите игровые окна и включите нужных персонажей после импорта."))) return;
            string? failure = await AddImportedProfileAsync(document, name);
            // On success Changed is reset to false before the list is rebuilt; a non-null result
            // is shown as a warning and the list is not refreshed.
            if (failure is null) { Changed = false; Refresh(); Notify("Профиль добавлен.", title); } else Notify(failure, title, MessageBoxImage.Warning);
        }
        catch (ProfileTransferException exception) { ReportTransferError("Import", exception.Error, title); }
        catch (JsonException) { TransferDiagnostic?.Invoke("Import", nameof(JsonException)); Notify("JSON-файл повреждён или не соответствует схеме профиля.", title, MessageBoxImage.Warning); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { TransferDiagnostic?.Invoke("Import", exception.GetType().Name); Notify("Не удалось прочитать файл профиля. Проверьте доступ к файлу.", title, MessageBoxImage.Warning); }
        catch (OperationCanceledException) { }
        finally { SetTransferBusy(false); }
    }

    /// <summary>
    /// Requires ExportProfile to be set; ExportProfile_Click checks it before this runs.
    /// </summary>
    internal Task WriteProfileAsync(GameProfile profile, string path) => ProfileTransfer.WriteAsync(path, ExportProfile!(profile));
    internal async Task<(ProfileTransferDocument Document, string Name)> ReadImportAsync(string path)
    {
        var document = await ProfileTransfer.ReadAsync(path);
        return (document, ProfileTransfer.AvailableName(_config, document.Profiles[0].Name));
    }

    /// <summary>
    /// Returns true only for Yes; No is the default button.
    /// </summary>
    private bool Confirm(string title, string message) => MessageBox.Show(this, message, title, MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.Yes;
    /// <summary>
    /// The message is translated here through T, so callers pass the untranslated text, as
    /// TransferError returns it.
    /// </summary>
    private void Notify(string message, string title, MessageBoxImage image = MessageBoxImage.Information) => MessageBox.Show(this, T(message), title, MessageBoxButton.OK, image);
    private void ReportTransferError(string operation, ProfileTransferError error, string title)
    {
        // The diagnostic gets the enum name, not the text shown to the user.
        TransferDiagnostic?.Invoke(operation, error.ToString());
        Notify(TransferError(error), title, MessageBoxImage.Warning);
    }
    /// <summary>
    /// Any value without its own arm gets the generic message about invalid settings or duplicate
    /// identifiers.
    /// </summary>
    private static string TransferError(ProfileTransferError error) => error switch
    {
        ProfileTransferError.Format => "Файл не является профилем Game Monitor.",
        ProfileTransferError.Version => "Версия схемы файла профиля не поддерживается.",
        ProfileTransferError.Size => "Файл или коллекции профиля превышают допустимый размер.",
        ProfileTransferError.DuplicateCharacter => "В профиле повторяется идентификатор персонажа.",
        ProfileTransferError.DuplicateIndicator => "В профиле повторяется идентификатор индикатора.",
        ProfileTransferError.IndicatorSettings => "В профиле есть индикатор с недопустимыми настройками.",
        ProfileTransferError.TemplateLink => "В профиле есть некорректная ссылка на эталонное изображение.",
        ProfileTransferError.TemplateMissing => "Не найден PNG эталонного изображения. Восстановите файл эталона из резервной копии.",
        ProfileTransferError.TemplateCorrupt => "PNG эталонного изображения повреждён или имеет неподдерживаемый формат.",
        ProfileTransferError.TemplateAccess => "Нет доступа к хранилищу эталонных изображений.",
        ProfileTransferError.Serialization => "Не удалось сформировать JSON профиля.",
        ProfileTransferError.Write => "Не удалось создать файл. Проверьте доступ и свободное место, затем выберите новое имя файла.",
        _ => "Файл содержит недопустимые настройки или повторяющиеся идентификаторы."
    };
    /// <summary>
    /// Disabling ProfileActions blocks the controls it contains for the duration of a transfer.
    /// </summary>
    private void SetTransferBusy(bool busy) { _transferBusy = busy; ProfileActions.IsEnabled = !busy; }
    /// <summary>
    /// Closing is cancelled while a transfer runs; the user can close again after it ends.
    /// </summary>
    protected override void OnClosing(CancelEventArgs e) { if (_transferBusy) e.Cancel = true; base.OnClosing(e); }
    /// <summary>
    /// Set true by add, rename, toggle and delete; a successful import sets it back to false.
    /// </summary>
    public bool Changed { get; private set; }
    private readonly AppConfig _config;
    private readonly List<ProfileRow> _rows = [];

    public ProfileManagerWindow(AppConfig config)
    {
        // InitializeComponent must run before ApplyWindow and Refresh, which use the window's
        // controls, and _config is assigned before Refresh reads it.
        InitializeComponent(); LocalizationService.ApplyWindow(this); _config = config; Refresh();
    }
    private void Refresh()
    {
        _rows.Clear();
        foreach (GameProfile profile in _config.Profiles) _rows.Add(new(profile, profile.Name, profile.Windows.Count, LocalizationService.T(profile.Enabled ? "Включён" : "Отключён"), profile.Enabled));
        // Clearing ItemsSource first makes the list pick up the rebuilt _rows, since the same List
        // instance is assigned again and raises no change notifications.
        ProfilesList.ItemsSource = null; ProfilesList.ItemsSource = _rows;
    }
    private void Add_Click(object s, RoutedEventArgs e)
    {
        string? name = Prompt(LocalizationService.T("Новый профиль"), LocalizationService.T("Название профиля:"), "Game");
        if (string.IsNullOrWhiteSpace(name)) return;
        name = name.Trim();
        // Names are compared trimmed and case-insensitively, so " game " is rejected when "Game"
        // exists.
        if (_config.Profiles.Any(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase)))
        { LocalizationService.Show("Профиль с таким названием уже существует.", "Game Monitor", MessageBoxButton.OK, MessageBoxImage.None); return; }
        // A new profile gets a fresh id from ConfigIdentity and starts enabled.
        _config.Profiles.Add(new GameProfile { Id = ConfigIdentity.NewId(), Name = name, Enabled = true });
        Changed = true; Refresh();
    }
    private void Rename_Click(object s, RoutedEventArgs e)
    {
        if (ProfilesList.SelectedItem is not ProfileRow row) return;
        string? name = Prompt(LocalizationService.T("Переименование профиля"), LocalizationService.T("Новое название:"), row.Profile.Name);
        if (string.IsNullOrWhiteSpace(name)) return;
        name = name.Trim();
        // The renamed profile is excluded by reference, so changing only the case of its own name,
        // such as game to Game, is allowed.
        if (_config.Profiles.Any(p => !ReferenceEquals(p, row.Profile) && p.Name.Equals(name, StringComparison.OrdinalIgnoreCase)))
        { LocalizationService.Show("Профиль с таким названием уже существует.", "Game Monitor", MessageBoxButton.OK, MessageBoxImage.None); return; }
        row.Profile.Name = name; Changed = true; Refresh();
    }
    private void Toggle_Click(object s, RoutedEventArgs e)
    {
        if (ProfilesList.SelectedItem is not ProfileRow row) return;
        row.Profile.Enabled = !row.Profile.Enabled; Changed = true; Refresh();
    }
    private void Delete_Click(object s, RoutedEventArgs e)
    {
        if (ProfilesList.SelectedItem is not ProfileRow row) return;
        // A profile that still has entries in Windows cannot be deleted; the count shown is that
        // Windows count.
        if (row.Profile.Windows.Count > 0)
        {
            LocalizationService.Show($"В профиле «{row.Profile.Name}» есть персонажи ({row.Profile.Windows.Count}).\n\n"
                + "Сначала перенесите или удалите персонажей из этого профиля.",
                "Профиль нельзя удалить", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        if (LocalizationService.Show($"Удалить профиль «{row.Profile.Name}»?", "Удаление профиля",
               MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        _config.Profiles.Remove(row.Profile); Changed = true; Refresh();
    }
    /// <summary>
    /// Double-click rename checks _transferBusy directly so it is blocked during a transfer.
    /// </summary>
    private void ProfilesList_DoubleClick(object s, System.Windows.Input.MouseButtonEventArgs e) { if (!_transferBusy) Rename_Click(s, e); }
    private void Close_Click(object s, RoutedEventArgs e) => Close();
    /// <summary>
    /// Builds a modal text prompt in code with the editor theme and returns the entered text only
    /// when OK is clicked; Cancel or closing the window returns null, which callers treat like
    /// blank input.
    /// </summary>
    private string? Prompt(string title, string label, string initial)
    {
        var w = new Window { Title = title, Width = 450, Height = 205, MinWidth = 450, MinHeight = 205, ResizeMode = ResizeMode.NoResize, Owner = this,
            WindowStartupLocation = WindowStartupLocation.CenterOwner };
        // Theme resources are merged into the dialog so the resource references below and the
        // EditorPrimaryButton style resolve.
        w.Resources.MergedDictionaries.Add(new() { Source = new("/GameMonitor;component/Views/EditorTheme.xaml", UriKind.Relative) });
        w.SetResourceReference(Control.BackgroundProperty, "EditorSurfaceBrush"); w.SetResourceReference(Control.ForegroundProperty, "EditorTextBrush");
        w.FontFamily = new("Segoe UI"); w.FontSize = 13;
        var g = new Grid { Margin = new Thickness(18) };
        g.RowDefinitions.Add(new() { Height = GridLength.Auto });
        g.RowDefinitions.Add(new() { Height = GridLength.Auto });
        g.RowDefinitions.Add(new() { Height = GridLength.Auto });
        var l = new TextBlock { Text = label, Margin = new Thickness(0, 0, 0, 6) };
        var box = new TextBox { Text = initial, Margin = new Thickness(0, 0, 0, 10) };
        var p = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        var ok = new Button { Content = "OK", IsDefault = true, Padding = new Thickness(14, 5, 14, 5), Margin = new Thickness(3) };
        ok.SetResourceReference(FrameworkElement.StyleProperty, "EditorPrimaryButton");
        var cancel = new Button { Content = LocalizationService.T("Отмена"), IsCancel = true, Padding = new Thickness(14, 5, 14, 5), Margin = new Thickness(3) };
        string? result = null;
        // result is set only here, so the text comes back untrimmed and callers trim it.
        ok.Click += (_, _) => { result = box.Text; w.DialogResult = true; };
        p.Children.Add(ok); p.Children.Add(cancel);
        Grid.SetRow(l, 0); Grid.SetRow(box, 1); Grid.SetRow(p, 2);
        g.Children.Add(l); g.Children.Add(box); g.Children.Add(p);
        w.Content = g;
        box.SelectAll(); box.Focus(); LocalizationService.ApplyWindow(w);
        w.ShowDialog();
        return result;
    }
}
