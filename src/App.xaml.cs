using System.Windows;
using GameMonitor.Models;
using GameMonitor.Services;

namespace GameMonitor;

public partial class App : Application
{
    /// <summary>Held open until exit: it is what keeps a second instance off this data folder.</summary>
    private FileStream? _lease;
    private ConfigService _configService = null!;
    private AppConfig _config = new();

    protected override void OnStartup(StartupEventArgs e)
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
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _lease?.Dispose();
        base.OnExit(e);
    }
}
