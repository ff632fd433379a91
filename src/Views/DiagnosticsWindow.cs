/*
 * Shows live process resource, monitoring and Telegram queue figures, which the supplied callbacks
 * refresh every two seconds once content has rendered. It also saves a diagnostic JSON report
 * built from the latest resource sample. Only one report write runs at a time, tracked by
 * _reportWrite and _reportCancellation. Closing during a write cancels the write and defers the
 * close until the finally block of SaveReportAsync calls Close again. CancelReportAsync lets a
 * caller stop and await a pending write without closing the window.
 */
namespace GameMonitor.Views;

using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Threading;

using Microsoft.Win32;

using Services;

public partial class DiagnosticsWindow : Window
{
    private readonly DispatcherTimer _timer;
    private readonly ProcessResourceSampler _resources = new();
    private readonly Func<MonitoringSnapshot> _monitor;
    private readonly Func<TelegramQueueSnapshot> _telegram;
    private readonly Func<ProcessResourceSnapshot, TelegramQueueSnapshot, Models.DiagnosticReport> _report;
    private CancellationTokenSource? _reportCancellation;
    private Task? _reportWrite;
    /// <summary>
    /// Once set, no new report starts and the status text and button are no longer updated.
    /// </summary>
    private bool _reportClosing;
    /// <summary>
    /// Set by OnClosing when a write was in flight, so the save's finally block reissues Close.
    /// </summary>
    private bool _closeAfterReport;
    /// <summary>
    /// The last sample taken by Refresh, reused for reports so saving does not read the sampler
    /// again; it holds default values until the first Refresh.
    /// </summary>
    private ProcessResourceSnapshot _latestResources;

    private async void SaveReport_Click(object sender, RoutedEventArgs e)
    {
        if (_reportClosing || _reportWrite is not null)
        {
            return;
        }

        var save = new SaveFileDialog
        {
            Title = LocalizationService.T("Сохранить отчёт"),
            Filter = LocalizationService.T("Диагностический отчёт (*.json)|*.json"),
            FileName = $"GameMonitor-diagnostic-{DateTime.UtcNow:yyyyMMdd-HHmmss}.json",
            DefaultExt = ".json",
            AddExtension = true,
            OverwritePrompt = false
        };

        // A cancelled dialog gives null, which SaveReportAsync treats as nothing to do, returning
        // false without touching the status.
        string? path = save.ShowDialog(this) == true ? save.FileName : null;
        try
        {
            if (await SaveReportAsync(path) && !_reportClosing)
            {
                ReportStatus.Text = LocalizationService.T("Диагностический отчёт сохранён.");
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception error) when (IsReportFileError(error))
        {
            // File errors are shown in the status unless the window is closing; other exception
            // types are not caught here.
            if (!_reportClosing)
            {
                ReportStatus.Text = LocalizationService.T("Не удалось сохранить отчёт. Проверьте доступ и свободное место, затем выберите новое имя файла JSON.");
            }
        }
    }

    internal async Task<bool> SaveReportAsync(string? destination)
    {
        // The state fields are read and written without locking, so every call must come from the
        // window's dispatcher thread.
        Dispatcher.VerifyAccess();
        if (destination is null || _reportClosing || _reportWrite is not null)
        {
            return false;
        }

        // The report is built before the write starts, from the last refreshed resource sample and
        // a fresh Telegram snapshot.
        var report = _report(_latestResources, _telegram());
        // The source is disposed only after the finally block has cleared _reportCancellation, so
        // no other method can cancel it once disposed.
        using var cancellation = new CancellationTokenSource();
        _reportCancellation = cancellation;
        SaveReportButton.IsEnabled = false;
        try
        {
            // The task is stored before it is awaited so OnClosing and CancelReportAsync can see
            // the in-flight write and cancel it.
            _reportWrite = DiagnosticReportService.WriteAsync(destination, report, cancellation.Token);
            await _reportWrite;
            return true;
        }
        finally
        {
            _reportWrite = null;
            _reportCancellation = null;
            if (!_reportClosing)
            {
                SaveReportButton.IsEnabled = true;
            }

            // By now _reportWrite is null, so this second Close passes through OnClosing.
            if (_closeAfterReport)
            {
                Close();
            }
        }
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        base.OnClosing(e);
        _reportClosing = true;
        var write = _reportWrite;
        // Without a pending write the close goes ahead at once.
        if (write is null || write.IsCompleted)
        {
            return;
        }

        // The close is held back until the cancelled write finishes and SaveReportAsync closes the
        // window.
        e.Cancel = true;
        _closeAfterReport = true;
        _reportCancellation?.Cancel();
    }

    internal async Task CancelReportAsync()
    {
        // Setting the flag first stops a new write from starting after this cancellation.
        _reportClosing = true;
        _reportCancellation?.Cancel();
        Task? write = _reportWrite;
        if (write is null)
        {
            return;
        }

        // Cancellation and file errors end the wait quietly; any other exception reaches the
        // caller.
        try
        {
            await write;
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception error) when (IsReportFileError(error))
        {
        }
    }

    /// <summary>
    /// The exception types treated as a failed report file; anything else passes through the save
    /// handlers.
    /// </summary>
    private static bool IsReportFileError(Exception error) =>
        error is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException;

    internal DiagnosticsWindow(
        Func<MonitoringSnapshot> monitor,
        Func<TelegramQueueSnapshot> telegram,
        Func<ProcessResourceSnapshot, TelegramQueueSnapshot, Models.DiagnosticReport> report)
    {
        InitializeComponent();
        _monitor = monitor;
        _telegram = telegram;
        _report = report;
        LocalizationService.ApplyWindow(this);
        // The timer ticks on this window's dispatcher and is started only after the first render.
        _timer = new DispatcherTimer(DispatcherPriority.Normal, Dispatcher)
        {
            Interval = TimeSpan.FromSeconds(2)
        };
    }

    protected override void OnContentRendered(EventArgs e)
    {
        base.OnContentRendered(e);
        // Guards against a second start that would subscribe RefreshOnTick twice.
        if (_timer.IsEnabled)
        {
            return;
        }

        Refresh();
        _timer.Tick += RefreshOnTick;
        _timer.Start();
    }

    protected override void OnClosed(EventArgs e)
    {
        // The timer stops and unsubscribes before the sampler is disposed, so no tick reads a
        // disposed sampler.
        _timer.Stop();
        _timer.Tick -= RefreshOnTick;
        _resources.Dispose();
        base.OnClosed(e);
    }

    private void RefreshOnTick(object? sender, EventArgs e) => Refresh();

    private void Refresh()
    {
        var formatting = new DiagnosticFormatting(LocalizationService.IsEnglish);
        // The sample is kept for reports as well as shown.
        ProcessResourceSnapshot resources = _latestResources = _resources.Read();
        WorkingSet.Text = formatting.Memory(resources.WorkingSet);
        PrivateMemory.Text = formatting.Memory(resources.PrivateBytes);
        Cpu.Text = formatting.Percent(resources.CpuPercent);
        Handles.Text = formatting.Number(resources.Handles);
        Gdi.Text = formatting.Number(resources.Gdi);
        User.Text = formatting.Number(resources.User);
        Uptime.Text = formatting.Uptime(resources.Uptime);

        var monitor = _monitor();
        MonitorState.Text = State(monitor.Running);
        Characters.Text = formatting.Number(monitor.Characters);
        Indicators.Text = formatting.Number(monitor.Indicators);
        LastCycle.Text = formatting.Duration(monitor.Cycles.LastDuration);
        Checks.Text = formatting.Number(monitor.Cycles.Completed);
        Errors.Text = formatting.Number(monitor.Cycles.Errors);
        var images = monitor.Images;
        ImageMetrics.Text = $"IMAGE_TRIGGER: {monitor.ActiveImages} {Word("активных", "active")}\n" +
            $"{Word("Кэш", "Cache")}: {images.Cached} / {formatting.Memory(images.CacheBytes)}\n" +
            $"{Word("Поиск (среднее / максимум)", "Search (average / max)")}: {formatting.Duration(images.Average)} / {formatting.Duration(images.Maximum)}\n" +
            $"{Word("Ошибки: кадр / шаблон / поиск", "Errors: capture / template / search")}: {images.CaptureErrors} / {images.TemplateErrors} / {images.RecognitionErrors}\n" +
            $"{Word("Пропуски / отказ очереди", "Skipped / queue rejected")}: {images.Skips} / {images.QueueRejections}\n" +
            $"{Word("Пауза тревог: появление / повтор", "Cooldown: appearance / repeat")}: {images.AppearanceCooldown} / {images.RepeatCooldown}\n" +
            $"{Word("Повторы при отключённых тревогах", "Eligible repeats while muted")}: {images.RepeatMuted}\n" +
            $"{Word("Тревоги / отсутствие в cooldown", "Alerts / absence in cooldown")}: {images.Alarms} / {images.AbsenceCooldown}";

        var telegram = _telegram();
        Pending.Text = formatting.Number(telegram.Pending);
        Capacity.Text = formatting.Number(telegram.Capacity);
        Dropped.Text = formatting.Number(telegram.Dropped);
        Sender.Text = State(telegram.SenderRunning);
        Poller.Text = State(telegram.PollerRunning);
    }

    private static string State(bool running)
        => LocalizationService.T(running ? "Запущен" : "Остановлен");

    /// <summary>
    /// Picks between two literal texts by the current language at each call, for labels built
    /// inline rather than passed through T.
    /// </summary>
    internal static string Word(string ru, string en)
        => LocalizationService.IsEnglish ? en : ru;
}
