using System.Diagnostics;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using GameMonitor.Models;
using GameMonitor.Services;

namespace GameMonitor.Views;

/// <summary>
/// Edits the settings the services read. Tests and diagnostics run on the values in the form;
/// Save stores them (with the published profiles) and has the App apply them at once.
/// </summary>
public partial class SettingsWindow : Window
{
    /// <summary>
    /// The only names accepted in the Auto fallback order, and the routes TestRoutes tries in Auto
    /// mode; "auto" itself is not among them.
    /// </summary>
    private static readonly string[] Routes = ["direct", "socks5", "http_proxy", "tor", "custom_api"];
    private readonly App _app;
    private bool _clearSecrets;
    private bool _showingPause;

    internal SettingsWindow(App app)
    {
        InitializeComponent();
        _app = app;
        var c = app.Config;
        var telegram = c.Telegram;
        var network = telegram.Network;
        TelegramEnabled.IsChecked = telegram.Enabled;
        PollingEnabled.IsChecked = telegram.PollingEnabled;
        CaptureNotices.IsChecked = telegram.CaptureAvailabilityNotifications;
        // The alarm repeat tags are integers in invariant form; a stored value that matches no tag
        // shows as the first item and is saved as that item.
        Select(AlarmRepeat, telegram.AlarmRepeatMinutes.ToString(CultureInfo.InvariantCulture));
        BotToken.Password = telegram.BotToken;
        ChatId.Text = telegram.ChatId;
        ClearSecretsButton.IsEnabled = app.ConfigService.HasSavedSecrets;
        Select(TransportMode, telegram.TransportMode);
        RememberLastSuccess.IsChecked = telegram.RememberLastSuccess;
        FallbackOrder.Text = string.Join(", ", telegram.FallbackOrder);
        DirectEnabled.IsChecked = network.Direct.Enabled;
        SocksEnabled.IsChecked = network.Socks5.Enabled;
        SocksHost.Text = network.Socks5.Host;
        SocksPort.Text = network.Socks5.Port.ToString(CultureInfo.InvariantCulture);
        SocksUser.Text = network.Socks5.Username;
        SocksPassword.Password = network.Socks5.Password;
        SocksDns.IsChecked = network.Socks5.ProxyDns;
        HttpEnabled.IsChecked = network.HttpProxy.Enabled;
        Select(HttpScheme, network.HttpProxy.Scheme);
        HttpHost.Text = network.HttpProxy.Host;
        HttpPort.Text = network.HttpProxy.Port.ToString(CultureInfo.InvariantCulture);
        HttpUser.Text = network.HttpProxy.Username;
        HttpPassword.Password = network.HttpProxy.Password;
        TorEnabled.IsChecked = network.Tor.Enabled;
        TorHost.Text = network.Tor.Host;
        Select(TorPreset, network.Tor.Preset);
        TorPort.Text = network.Tor.CustomPort.ToString(CultureInfo.InvariantCulture);
        CustomEnabled.IsChecked = network.CustomApi.Enabled;
        CustomUrl.Text = network.CustomApi.BaseUrl;
        Select(CustomVia, network.CustomApi.Via);
        // Monitor values are shown in the current culture, but Number reads a comma as the decimal
        // point, so "2,5" written under a decimal-comma culture reads back as 2.5.
        CheckInterval.Text = c.Monitor.CheckInterval.ToString(CultureInfo.CurrentCulture);
        LowChecks.Text = c.Monitor.RequiredLowChecks.ToString(CultureInfo.CurrentCulture);
        RecoveryChecks.Text = c.Monitor.RequiredRecoveryChecks.ToString(CultureInfo.CurrentCulture);
        Hysteresis.Text = c.Monitor.RecoveryHysteresisPercent.ToString(CultureInfo.CurrentCulture);
        MissingSeconds.Text = c.Monitor.WindowMissingSeconds.ToString(CultureInfo.CurrentCulture);
        LockSeconds.Text = c.Monitor.ScreenLockSeconds.ToString(CultureInfo.CurrentCulture);
        HistoryLimit.Text = c.Monitor.HistoryLimit.ToString(CultureInfo.CurrentCulture);
        LogLines.Text = c.Monitor.GuiLogLines.ToString(CultureInfo.CurrentCulture);
        DiskLogging.IsChecked = c.Ui.DiskLogging;
        DeleteSent.IsChecked = c.Monitor.DeleteSentScreenshots;
        Select(LanguageChoice, c.Ui.Language);
        StartWithWindows.IsChecked = c.Ui.StartWithWindows;
        CheckUpdatesOnStartup.IsChecked = c.Ui.CheckUpdatesOnStartup;
        // The option index is the value handed to SetDesktopNotificationPause: 0 is off and 6 is
        // paused until re-enabled, as ShowPause maps them back.
        for (var option = 0; option <= 6; option++) NotificationPause.Items.Add(TelegramUiRenderer.NotificationOption(option, LocalizationService.IsEnglish));
        // Filled before the events are subscribed, so the first state comes from a direct read.
        ShowPause();
        ShowUpdates();
        // Both are raised on worker threads; the handlers are dropped with the window.
        app.Telegram.NotificationPauseChanged += OnPauseChanged;
        app.Updates.Changed += OnUpdatesChanged;
        LocalizationService.ApplyWindow(this);
    }

    private static string T(string text) => LocalizationService.T(text);

    /// <summary>
    /// Matching ignores case; with no match the first item is selected, so Chosen never meets a
    /// null selection. This requires every combo to have at least one item.
    /// </summary>
    private static void Select(ComboBox combo, string tag) =>
        combo.SelectedItem = combo.Items.OfType<ComboBoxItem>().FirstOrDefault(i => string.Equals((string)i.Tag, tag, StringComparison.OrdinalIgnoreCase)) ?? combo.Items[0];

    /// <summary>
    /// Every item must be a ComboBoxItem with a string Tag, or the casts throw.
    /// </summary>
    private static string Chosen(ComboBox combo) => (string)((ComboBoxItem)combo.SelectedItem).Tag;

    /// <summary>
    /// The events come from worker threads, so the controls are updated on the UI thread.
    /// </summary>
    private void OnPauseChanged() => Dispatcher.BeginInvoke(ShowPause);
    private void OnUpdatesChanged() => Dispatcher.BeginInvoke(ShowUpdates);

    /// <summary>
    /// Off, and paused until re-enabled, are shown as their options; a timed pause cannot tell
    /// which option started it, so nothing is selected then.
    /// </summary>
    private void ShowPause()
    {
        var state = _app.Telegram.ReadNotificationState();
        // The flag stops the programmatic selection from being sent back as a new pause request.
        _showingPause = true;
        // For example, a pause with time left gives -1, and the handler below ignores that index.
        NotificationPause.SelectedIndex = !state.Muted ? 0 : state.Remaining is null ? 6 : -1;
        _showingPause = false;
    }

    private void NotificationPause_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!_showingPause && NotificationPause.SelectedIndex >= 0) _app.Telegram.SetDesktopNotificationPause(NotificationPause.SelectedIndex);
    }

    private void ShowUpdates()
    {
        var snapshot = _app.Updates.Snapshot;
        UpdateInfo.Text = $"{T("Установленная версия")}: {AppVersion.Display}\n"
            + $"{T("Последняя стабильная версия")}: {snapshot.LatestVersion ?? "—"}\n"
            + $"{T("Последняя успешная проверка")}: {snapshot.LastSuccessfulCheck?.ToLocalTime().ToString("g") ?? "—"}"
            + (snapshot.UpdateAvailable ? "\n" + T("Доступно обновление") : "");
    }

    private async void CheckUpdates_Click(object sender, RoutedEventArgs e)
    {
        // Disabled while the check runs, so a second click cannot start an overlapping check.
        CheckUpdatesButton.IsEnabled = false;
        await _app.Updates.CheckAsync();
        CheckUpdatesButton.IsEnabled = true;
        ShowUpdates();
    }

    private void OpenRelease_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // UseShellExecute lets the shell open the page in the default browser; the returned
            // Process is disposed at once because it is not needed.
            using var _ = Process.Start(new ProcessStartInfo(GitHubUpdateChecker.ReleasePage) { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            LocalizationService.Show("Не удалось открыть страницу релиза.", image: MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// The settings in the form as a configuration with the published profiles, or null after
    /// showing the first field that is out of range.
    /// </summary>
    private AppConfig? Candidate()
    {
        string? error = null;
        // "??=" keeps the first problem; later fields still run but do not replace the message.
        void Invalid(string label, string allowed) => error ??= string.Format(T("Проверьте поле «{0}». Допустимое значение: {1}."), T(label), allowed);
        double Number(TextBox box, string label, double min, double max)
        {
            // Both "0,5" and "0.5" give 0.5; a value outside min..max counts as invalid.
            if (double.TryParse(box.Text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var value) && value >= min && value <= max) return value;
            Invalid(label, $"{min:G}–{max:G}");
            // Returning min lets the initializer finish; the candidate is dropped anyway once an
            // error is set.
            return min;
        }
        int Whole(TextBox box, string label, int min, int max)
        {
            if (int.TryParse(box.Text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) && value >= min && value <= max) return value;
            Invalid(label, $"{min}–{max}");
            return min;
        }
        // For example, "Tor, ,direct" becomes ["tor", "direct"]. Duplicates are kept, and an empty
        // field gives an empty order, which passes the check.
        var order = FallbackOrder.Text.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Select(n => n.ToLowerInvariant()).ToList();
        // This is checked first, so a bad order is reported ahead of any bad number field.
        if (order.Except(Routes).Any()) Invalid("Порядок маршрутов в Auto", string.Join(", ", Routes));
        // The bot token, chat id and hosts are trimmed, but usernames and passwords are kept as
        // typed. Profiles and the template library are carried over unchanged, because this form
        // does not edit them.
        var current = _app.Config;
        var candidate = new AppConfig
        {
            Telegram = new TelegramConfig
            {
                Enabled = TelegramEnabled.IsChecked == true,
                BotToken = BotToken.Password.Trim(),
                ChatId = ChatId.Text.Trim(),
                PollingEnabled = PollingEnabled.IsChecked == true,
                TransportMode = Chosen(TransportMode),
                RememberLastSuccess = RememberLastSuccess.IsChecked == true,
                FallbackOrder = order,
                AlarmRepeatMinutes = int.Parse(Chosen(AlarmRepeat), CultureInfo.InvariantCulture),
                CaptureAvailabilityNotifications = CaptureNotices.IsChecked == true,
                Network = new TelegramNetworkConfig
                {
                    Direct = new DirectTransportConfig { Enabled = DirectEnabled.IsChecked == true },
                    Socks5 = new Socks5TransportConfig
                    {
                        Enabled = SocksEnabled.IsChecked == true, Host = SocksHost.Text.Trim(), Port = Whole(SocksPort, "Порт SOCKS5", 1, 65535),
                        Username = SocksUser.Text, Password = SocksPassword.Password, ProxyDns = SocksDns.IsChecked == true,
                    },
                    HttpProxy = new HttpProxyTransportConfig
                    {
                        Enabled = HttpEnabled.IsChecked == true, Scheme = Chosen(HttpScheme), Host = HttpHost.Text.Trim(), Port = Whole(HttpPort, "Порт HTTP proxy", 1, 65535),
                        Username = HttpUser.Text, Password = HttpPassword.Password,
                    },
                    Tor = new TorTransportConfig
                    {
                        Enabled = TorEnabled.IsChecked == true, Host = TorHost.Text.Trim(), Preset = Chosen(TorPreset), CustomPort = Whole(TorPort, "Порт Tor", 1, 65535),
                    },
                    CustomApi = new CustomApiTransportConfig { Enabled = CustomEnabled.IsChecked == true, BaseUrl = CustomUrl.Text.Trim(), Via = Chosen(CustomVia) },
                },
            },
            Monitor = new MonitorConfig
            {
                CheckInterval = Number(CheckInterval, "Интервал проверки, сек.", 1, 3600),
                RequiredLowChecks = Whole(LowChecks, "Низких проверок подряд", 1, 10000),
                RequiredRecoveryChecks = Whole(RecoveryChecks, "Проверок восстановления подряд", 1, 10000),
                RecoveryHysteresisPercent = Number(Hysteresis, "Гистерезис восстановления, %", 0, 100),
                WindowMissingSeconds = Number(MissingSeconds, "Окно отсутствует, сек.", 1, 86400),
                ScreenLockSeconds = Number(LockSeconds, "Экран заблокирован, сек.", 1, 86400),
                HistoryLimit = Whole(HistoryLimit, "История, записей", 10, 2000),
                GuiLogLines = Whole(LogLines, "Строк журнала", 100, 3000),
                DeleteSentScreenshots = DeleteSent.IsChecked == true,
            },
            Ui = new UiConfig
            {
                Language = Chosen(LanguageChoice),
                DiskLogging = DiskLogging.IsChecked == true,
                CheckUpdatesOnStartup = CheckUpdatesOnStartup.IsChecked == true,
                StartWithWindows = StartWithWindows.IsChecked == true,
            },
            Profiles = current.Profiles,
            ImageTemplateLibrary = current.ImageTemplateLibrary,
        };
        if (error is null) return candidate;
        LocalizationService.Show(error, "Настройки", image: MessageBoxImage.Warning);
        return null;
    }

    private async void TestMessage_Click(object sender, RoutedEventArgs e)
    {
        // Tests use the values in the form and store nothing.
        if (Candidate() is not { } candidate) return;
        try
        {
            await _app.Telegram.SendTestMessageAsync(T("Telegram работает."), candidate);
            LocalizationService.Show("Тест отправлен.", "Telegram", image: MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            LocalizationService.Show("Ошибка: " + ex.Message, "Telegram", image: MessageBoxImage.Warning);
        }
    }

    /// <summary>Tries the chosen route, or in Auto each route of the order.</summary>
    private async void TestRoutes_Click(object sender, RoutedEventArgs e)
    {
        if (Candidate() is not { } candidate) return;
        var mode = candidate.Telegram.TransportMode;
        RouteResult.Text = T("Проверка выполняется…");
        var lines = new List<string>();
        // Routes are tried one after another, and the results appear only when all have finished.
        // An empty Auto order leaves the result text empty.
        foreach (var route in mode == "auto" ? candidate.Telegram.FallbackOrder : [mode])
        {
            var (_, text) = await _app.Telegram.TestRouteAsync(route, candidate);
            lines.Add(text);
        }
        RouteResult.Text = string.Join("\n", lines);
    }

    private void RouteDiagnostics_Click(object sender, RoutedEventArgs e)
    {
        if (Candidate() is not { } candidate) return;
        // The candidate is captured at this click, so later edits in the form do not reach the
        // open diagnostics window.
        new TelegramDiagnosticsWindow(() => _app.Telegram.CreateDraftDiagnostic(candidate), _app.ShutdownToken) { Owner = this }.Show();
    }

    /// <summary>Empties the secret fields; the saved ones are removed when the settings are saved.</summary>
    private void ClearSecrets_Click(object sender, RoutedEventArgs e)
    {
        // Only the token and proxy credentials are emptied; the chat id and hosts stay. The saved
        // values go only when Save runs with the flag set.
        if (LocalizationService.Show("Очистить Bot Token и учётные данные прокси? После сохранения восстановление настроек не вернёт очищенные значения. Отдельные архивные копии могут сохраниться.",
                "Очистить секреты", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        BotToken.Clear();
        SocksUser.Clear();
        SocksPassword.Clear();
        HttpUser.Clear();
        HttpPassword.Clear();
        _clearSecrets = true;
    }

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        if (Candidate() is not { } candidate) return;
        // Disabled against a double save, and enabled again only when saving fails.
        SaveButton.IsEnabled = false;
        try
        {
            await _app.ConfigService.SaveSettingsAsync(candidate, _clearSecrets, _app.Config.Profiles);
        }
        catch (Exception ex)
        {
            CrashDiagnostics.Write("SettingsWindow.Save", ex);
            LocalizationService.Show("Не удалось сохранить настройки. Проверьте доступ к файлам приложения и повторите попытку.", "Game Monitor - ошибка сохранения",
                image: MessageBoxImage.Error);
            SaveButton.IsEnabled = true;
            return;
        }
        // The settings are applied only after they have been stored.
        _app.ApplySettings(candidate);
        if (_clearSecrets) LocalizationService.Show("Сохранённые секреты удалены.", "Очистить секреты", image: MessageBoxImage.Information);
        // Setting DialogResult closes the dialog.
        DialogResult = true;
    }

    protected override void OnClosed(EventArgs e)
    {
        // Unsubscribing keeps the services from holding, or marshalling into, a closed window.
        _app.Telegram.NotificationPauseChanged -= OnPauseChanged;
        _app.Updates.Changed -= OnUpdatesChanged;
        base.OnClosed(e);
    }
}
