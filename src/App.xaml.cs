using System.Collections.ObjectModel;
using System.Windows;
using GameMonitor.Models;
using GameMonitor.Services;
using GameMonitor.Views;

namespace GameMonitor;

public partial class App : Application
{
    /// <summary>Held open until exit: it is what keeps a second instance off this data folder.</summary>
    private FileStream? _lease;
    private ConfigService _configService = null!;
    private AppConfig _config = new();
    private LogService _log = null!;
    private ResourceTelemetryService _telemetry = null!;
    private GitHubUpdateChecker _updates = null!;
    private TelegramService _telegram = null!;
    private MonitorEngine _engine = null!;
    private Win32WindowService _windowService = null!;
    private ScreenCaptureService _capture = null!;
    private IndicatorDetector _detector = null!;
    private ScreenshotAttachmentStore _attachments = null!;
    private readonly ObservableCollection<HistoryItem> _history = [];
    private MainWindow? _main;
    private TrayService? _tray;
    /// <summary>Cancelled first on exit; open Telegram diagnostics stop on it.</summary>
    private readonly CancellationTokenSource _shutdown = new();
    private volatile string _pauseScope = "";

    // What the windows reach through the App. Config is replaced, never changed, by each publish.
    internal AppConfig Config => _config;
    internal ConfigService ConfigService => _configService;
    internal LogService Log => _log;
    internal ResourceTelemetryService Telemetry => _telemetry;
    internal GitHubUpdateChecker Updates => _updates;
    internal TelegramService Telegram => _telegram;
    internal MonitorEngine Engine => _engine;
    internal Win32WindowService WindowService => _windowService;
    internal ScreenCaptureService Capture => _capture;
    internal IndicatorDetector Detector => _detector;
    internal ScreenshotAttachmentStore Attachments => _attachments;
    internal ObservableCollection<HistoryItem> History => _history;
    internal TrayService? Tray => _tray;
    internal CancellationToken ShutdownToken => _shutdown.Token;

    /// <summary>
    /// The main window's profile filter, Guid.Empty for all profiles; also the scope of Telegram's
    /// pause-all and resume-all. Set on the UI thread, read from any thread.
    /// </summary>
    internal Guid PauseScope
    {
        get => Guid.TryParse(_pauseScope, out var id) ? id : Guid.Empty;
        set => _pauseScope = value.ToString("N");
    }

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        try
        {
            _lease = UserDataLease.TryAcquire(AppPaths.RootDirectory);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            CrashDiagnostics.Write("App.Lease", ex);
            LocalizationService.Show("Не удалось получить доступ к каталогу данных Game Monitor.", image: MessageBoxImage.Error);
            Shutdown();
            return;
        }
        if (_lease is null)
        {
            LocalizationService.Show("Game Monitor уже запущен для этого каталога данных.", image: MessageBoxImage.Information);
            Shutdown();
            return;
        }

        DispatcherUnhandledException += (_, args) =>
        {
            CrashDiagnostics.Write("App.Dispatcher", args.Exception);
            args.Handled = true;
            LocalizationService.Show("Game Monitor перехватил ошибку интерфейса.\nПодробности записаны в game_monitor_crash.log.",
                "Game Monitor - ошибка", image: MessageBoxImage.Error);
        };
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
            CrashDiagnostics.Write("App.AppDomain", args.ExceptionObject.ToString() ?? "");
        TaskScheduler.UnobservedTaskException += (_, args) =>
        {
            CrashDiagnostics.Write("App.UnobservedTask", args.Exception);
            args.SetObserved();
        };

        _configService = new ConfigService(null, new WpfImageTemplateCodec());
        try
        {
            _config = _configService.Load();
        }
        catch (ConfigRecoveryException)
        {
            // The program goes on with defaults; ConfigService refuses every save.
            LocalizationService.Show("Не удалось безопасно восстановить настройки и секреты. Запись отключена. Сохраните копию каталога данных и проверьте файлы восстановления.",
                image: MessageBoxImage.Warning);
        }
        LocalizationService.SetLanguage(_config.Ui.Language);

        _log = new LogService(_configService);
        _telemetry = new ResourceTelemetryService();
        _log.DiskLoggingChanged += _telemetry.SetEnabled;
        _log.Configure(_config.Ui.DiskLogging);
        _telemetry.Start();
        _updates = new GitHubUpdateChecker(AppVersion.Current, Path.Combine(AppPaths.RootDirectory, "update-check.json"));
        _ = _updates.CheckAsync(automatic: true, startupEnabled: _config.Ui.CheckUpdatesOnStartup);

        _telegram = new TelegramService(_log);
        _windowService = new Win32WindowService();
        _capture = new ScreenCaptureService();
        _detector = new IndicatorDetector();
        _attachments = new ScreenshotAttachmentStore(Path.Combine(AppPaths.RootDirectory, "attachments"));
        _engine = new MonitorEngine(() => _config, _attachments, _log, _windowService, _capture, _detector)
        {
            ImageTemplates = _configService.TemplateCache,
            ImageArchiveDirectory = AppPaths.ScreenshotDirectory,
            ReadTelegramNotifications = _telegram.ReadNotificationState,
        };
        _engine.EventRaised += OnMonitorEvent;

        // The bot's answers to its buttons and commands, subscribed before Configure starts polling.
        // The service's events keep the controller alive.
        new TelegramBotController(_telegram, _engine, () => _config, () => Dispatcher.Invoke(() => _history.ToArray()),
            () => PauseScope, _log, _windowService, _capture, _attachments);

        try
        {
            foreach (var item in await _configService.LoadHistoryAsync()) _history.Add(item);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or System.Text.Json.JsonException)
        {
            CrashDiagnostics.Write("App.History", ex);
        }
        if (!_configService.CanSaveHistory)
            LocalizationService.Show("Не удалось безопасно загрузить или восстановить историю. Новые события будут видны в текущем сеансе, но не сохранятся. Восстановите доступ к history.json или его резервной копии и перезапустите приложение.",
                image: MessageBoxImage.Warning);
        ShowMainWindow();
        // After the main window has subscribed, so the header and the tray show the first status.
        _telegram.Configure(_config);
    }

    /// <summary>
    /// The main window and, once it exists, the tray icon. Closing the main window exits the
    /// program.
    /// </summary>
    private void ShowMainWindow()
    {
        _main = new MainWindow(this);
        MainWindow = _main;
        _main.Show();
        _tray = new TrayService(ActivateMainWindow, _main.StartAsync, _main.StopAsync, _main.ScreenshotAsync, () => _ = ExitAsync());
        _main.RefreshRuntime();
    }

    private void ActivateMainWindow()
    {
        if (_main is null) return;
        _main.Show();
        if (_main.WindowState == WindowState.Minimized) _main.WindowState = WindowState.Normal;
        _main.Activate();
    }

    /// <summary>
    /// Gives ids to new profiles, characters and indicators, saves the profiles (with the staged
    /// templates) and publishes the result. Unchanged character objects keep their sessions, so
    /// callers replace, never change, what they edit. False when the save failed.
    /// </summary>
    internal async Task<bool> SaveProfilesAsync(List<GameProfile> profiles, IReadOnlyList<ImageTemplateAsset>? templates = null,
        IReadOnlyList<ImageTemplateEntry>? imported = null)
    {
        var previous = _config;
        var next = new AppConfig { Telegram = previous.Telegram, Monitor = previous.Monitor, Ui = previous.Ui, Profiles = profiles };
        ConfigIdentity.EnsureUniqueIds(next);
        try
        {
            next.ImageTemplateLibrary = await _configService.SaveProfilesAsync(previous, profiles, templates, imported);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            CrashDiagnostics.Write("App.SaveProfiles", ex);
            return false;
        }
        _engine.PublishConfiguration(previous, next, () => _config = next);
        return true;
    }

    /// <summary>
    /// Publishes saved settings (Telegram reconfigures with them; the profiles stay as they are)
    /// and applies the language, the disk log (telemetry follows it) and the autostart at once.
    /// </summary>
    internal void ApplySettings(AppConfig saved)
    {
        var previous = _config;
        var next = new AppConfig
        {
            Telegram = saved.Telegram, Monitor = saved.Monitor, Ui = saved.Ui,
            Profiles = previous.Profiles, ImageTemplateLibrary = previous.ImageTemplateLibrary,
        };
        _engine.PublishConfiguration(previous, next, () => _config = next, () => _telegram.Configure(next));
        LocalizationService.SetLanguage(next.Ui.Language);
        LocalizationService.ApplyAllWindows();
        _tray?.RefreshLanguage();
        _log.Configure(next.Ui.DiskLogging);
        try
        {
            new AutoStartService().Apply(next.Ui.StartWithWindows);
        }
        catch (Exception ex)
        {
            _log.Write("Автозапуск Windows: " + ex.Message);
        }
        foreach (var window in Windows.OfType<TelegramDiagnosticsWindow>()) window.CheckSnapshot();
        _main?.Rebuild();
        _log.Write("Настройки сохранены.");
    }

    /// <summary>
    /// Runs on the engine's thread. Telegram takes its own reference to the screenshot here, before
    /// the engine releases its one when this returns.
    /// </summary>
    private void OnMonitorEvent(MonitorEvent e)
    {
        if (!e.HistoryOnly) _telegram.Enqueue(e);
        _log.Write($"{e.Title} {e.Body}".Replace('\n', ' '));
        if (e.TelegramOnly) return;
        var item = new HistoryItem
        {
            Time = e.Created,
            Title = e.Title,
            Body = e.Body,
            Nickname = e.Nickname,
            EventKind = e.TelegramDetails?.Kind.ToString(),
            IndicatorValue = e.TelegramDetails?.Value,
            CharacterId = e.TelegramDetails is { Character: var id } && id != Guid.Empty ? id.ToString("N") : null,
            IndicatorId = e.TelegramDetails?.IndicatorId,
            UserText = e.TelegramDetails?.UserText,
            ArchivedScreenshot = e.ArchivedScreenshot,
        };
        Dispatcher.BeginInvoke(async () =>
        {
            _history.Add(item);
            while (_history.Count > _config.Monitor.HistoryLimit) _history.RemoveAt(0);
            await SaveHistoryAsync();
        });
    }

    private async Task SaveHistoryAsync()
    {
        if (!_configService.CanSaveHistory) return;
        try
        {
            await _configService.SaveHistoryAsync(_history.ToArray());
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            CrashDiagnostics.Write("App.SaveHistory", ex);
        }
    }

    /// <summary>The ordered shutdown: services stop before the history is saved and the lease released.</summary>
    internal async Task ExitAsync()
    {
        if (_shutdown.IsCancellationRequested) return;
        _shutdown.Cancel();
        foreach (var window in Windows.OfType<TelegramDiagnosticsWindow>().ToArray()) await window.StopAsync();
        foreach (var window in Windows.OfType<DiagnosticsWindow>().ToArray()) await window.CancelReportAsync();
        _tray?.Dispose();
        await _engine.DisposeAsync();
        await _telegram.DisposeAsync();
        await _updates.DisposeAsync();
        await _telemetry.DisposeAsync();
        await _log.DisposeAsync();
        await SaveHistoryAsync();
        Shutdown();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _lease?.Dispose();
        base.OnExit(e);
    }
}
