/*
 * Runs a Telegram connectivity diagnostic in a window and shows each step's progress, a summary
 * and timings. When the window is first rendered, Start launches RunAsync, which takes a fresh
 * session from the capture delegate, lists every named step as Pending and awaits the session's
 * Run. Run reports step updates back through ShowStep, which replaces the matching step and
 * re-renders. If the session stops being current, the run is cancelled and the remaining steps are
 * closed out with a stale note. Shared fields hold the latest result, note, duration and step
 * list, so Render and BuildReport read the same state.
 */
using System.Windows;
using System.Windows.Controls;
using GameMonitor.Services;

namespace GameMonitor.Views;

public partial class TelegramDiagnosticsWindow : Window
{
    /// <summary>
    /// Called once per run to get a new session, so Repeat diagnoses the settings as they are at
    /// that moment.
    /// </summary>
    private readonly Func<TelegramDiagnosticSession> _capture;
    private readonly CancellationToken _shutdown;
    private readonly List<ProbeStep> _steps = [];
    private TelegramDiagnosticSession? _session;
    /// <summary>
    /// Non-null only while a run is in progress; Render treats it as the running flag, and
    /// CancelAsync cancels through it.
    /// </summary>
    private CancellationTokenSource? _active;
    /// <summary>
    /// Starts out completed so that the first Start is allowed; Start refuses while this task is
    /// unfinished, so only one run exists at a time.
    /// </summary>
    private Task _completion = Task.CompletedTask;
    private ProbeState _result;
    private DateTimeOffset _date;
    private TimeSpan _duration;
    private string _note = "";
    /// <summary>
    /// Stopwatch timestamp of the most recent step that reported Running; FinishSteps uses it to
    /// give an interrupted step its elapsed time.
    /// </summary>
    private long _stageStarted;
    private bool _closed;

    internal TelegramDiagnosticsWindow(
        Func<TelegramDiagnosticSession> capture,
        CancellationToken shutdown)
    {
        _capture = capture;
        _shutdown = shutdown;
        InitializeComponent();
        LocalizationService.ApplyWindow(this);
        Render();
        // The first run waits until the content is shown, so the window appears before probing
        // begins.
        ContentRendered += FirstRender;
    }

    private void FirstRender(object? sender, EventArgs args)
    {
        // Unsubscribing stops later ContentRendered events from starting extra runs.
        ContentRendered -= FirstRender;
        Start();
    }

    private void Start()
    {
        if (!_completion.IsCompleted || _closed || _shutdown.IsCancellationRequested) return;
        _completion = RunAsync();
    }

    private async Task RunAsync()
    {
        // Linked to the shutdown token, so either the Cancel button or application shutdown
        // cancels the run.
        using (var active = CancellationTokenSource.CreateLinkedTokenSource(_shutdown))
        {
            _active = active;
            _session = _capture();
            _date = DateTimeOffset.Now;
            var started = System.Diagnostics.Stopwatch.GetTimestamp();
            _duration = TimeSpan.Zero;
            _note = "";
            _result = ProbeState.Running;
            _steps.Clear();
            _steps.AddRange(_session.Steps.Select(name => new ProbeStep(name, ProbeState.Pending)));
            Render();
            try
            {
                _result = await _session.Run(ShowStep, active.Token);
            }
            catch (OperationCanceledException)
            {
                _result = ProbeState.Cancelled;
            }
            catch (Exception)
            {
                _result = ProbeState.Failed;
                _note = "Не удалось завершить диагностику.";
            }
            finally
            {
                _active = null;
                _duration = System.Diagnostics.Stopwatch.GetElapsedTime(started);
                // If the settings changed during the run, the result becomes Cancelled with the
                // stale note, whatever Run returned; otherwise any leftover Running or Pending
                // steps are closed out against the actual result.
                if (!_session.IsCurrent()) MarkStale();
                else FinishSteps();
                if (!_closed) Render();
            }
        }
    }

    private void ShowStep(ProbeStep step)
    {
        // Updates that arrive after the window has closed, or that come from an outdated session,
        // are dropped; an update whose name is not in the list still re-renders but is not added.
        if (_closed || _session?.IsCurrent() != true) return;
        var index = _steps.FindIndex(item => item.Name == step.Name);
        if (step.State == ProbeState.Running) _stageStarted = System.Diagnostics.Stopwatch.GetTimestamp();
        if (index >= 0) _steps[index] = step;
        Render();
    }

    internal void CheckSnapshot()
    {
        // Acts only when a session exists and reports itself not current; with no session, or a
        // current one, it returns here.
        if (_session?.IsCurrent() != false) return;
        // Not awaited; RunAsync's finally block will also see the stale session and mark it again.
        _ = CancelAsync();
        MarkStale();
        Render();
    }

    private void MarkStale()
    {
        _result = ProbeState.Cancelled;
        _note = "Настройки изменились. Повторите диагностику.";
        FinishSteps();
    }

    private void FinishSteps()
    {
        // Example: with result Cancelled, a Running step becomes Cancelled, with its time since
        // _stageStarted, and Pending steps become Skipped; with result Failed, the Running step
        // becomes Failed instead. Finished steps are left alone.
        for (var index = 0; index < _steps.Count; ++index) switch (_steps[index].State)
        {
            case ProbeState.Running:
                _steps[index] = _steps[index] with {
                    State = _result == ProbeState.Cancelled ? ProbeState.Cancelled : ProbeState.Failed,
                    Duration = System.Diagnostics.Stopwatch.GetElapsedTime(_stageStarted)
                };
                break;
            case ProbeState.Pending:
                _steps[index] = _steps[index] with { State = ProbeState.Skipped };
                break;
        }
    }
    private void Render()
    {
        var running = _active is not null;
        Summary.Text = State(_result);
        var current = _steps.FirstOrDefault(item => item.State == ProbeState.Running);
        // With no step running, this shows the note and the total duration joined by " · ",
        // dropping empty parts; for example, an empty note and 1234.6 ms give only the rounded
        // duration.
        CurrentStage.Text = current is null
            ? string.Join(" · ", new[] {T(_note), _duration > TimeSpan.Zero ? Duration(_duration) : ""}.Where(s => s.Length > 0))
            : T(current.Name);
        Progress.IsIndeterminate = running;
        // The bar fills only for a finished Success or Warning; while running it is indeterminate,
        // and failures and cancellations show zero.
        Progress.Value = !running && _result is ProbeState.Success or ProbeState.Warning ? Progress.Maximum : 0;
        StepsList.ItemsSource = _steps.Select(item => new
        {
            Name = T(item.Name) + " · " + State(item.State),
            Detail = string.Join(" · ", new[] {
                T(item.Detail),
                item.Duration > TimeSpan.Zero ? Duration(item.Duration) : "",
                item.HttpStatus is { } status ? $"HTTP {status}" : ""
            }.Where(s => s.Length > 0))
        }).ToArray();
        RepeatButton.IsEnabled = !running;
        CancelButton.IsEnabled = running;
        CopyButton.IsEnabled = !running && _session is not null;
    }

    internal string BuildReport()
    {
        if (_session is not { } session) return "";
        // Rechecks staleness first, so a report made after the settings changed says the run is
        // outdated instead of showing the old result.
        CheckSnapshot();
        var lines = new List<string>
        {
            $"Game Monitor {AppVersion.Current} · {T("Диагностика Telegram")}",
            _date.ToString("O"),
            $"{State(_result)} · {Duration(_duration)}",
            $"{T("Режим подключения")} — {session.Mode}",
            T(session.UsesProxy
                ? "В плане проверки есть маршрут через прокси."
                : "В плане проверки нет маршрутов через прокси."),
            T("Отправка сообщений этой проверкой не проверяется.")
        };
        if (_note.Length > 0) lines.Add(T(_note));
        lines.AddRange(_steps.Select(step => string.Join(" · ", new[] {
            T(step.Name), State(step.State), Duration(step.Duration),
            step.HttpStatus is { } status ? $"HTTP {status}" : "", T(step.Detail)
        }.Where(s => s.Length > 0))));
        return string.Join(Environment.NewLine, lines);
    }

    private static string Duration(TimeSpan time)
    {
        // F0 rounds to whole milliseconds, so 12.6 ms becomes "13".
        return $"{time.TotalMilliseconds:F0} {T("мс")}";
    }

    private static string T(string text)
    {
        return LocalizationService.T(text);
    }

    private static string State(ProbeState state)
    {
        return T(state switch {
            ProbeState.Running => "Выполняется",
            ProbeState.Success => "Успешно",
            ProbeState.Warning => "Предупреждение",
            ProbeState.Failed => "Ошибка",
            ProbeState.Skipped => "Пропущено",
            ProbeState.Cancelled => "Отменено",
            _ => "Ожидает"
        });
    }

    internal async Task CancelAsync()
    {
        try
        {
            // Does nothing when no run is active; an AggregateException from cancellation
            // callbacks is swallowed so that it does not escape into the async void button
            // handler.
            if (_active is { } active) await active.CancelAsync();
        }
        catch (AggregateException)
        {
        }
    }

    internal async Task StopAsync()
    {
        await CancelAsync();
        // Waits for RunAsync's finally block to finish, so the result and steps are settled when
        // this returns.
        await _completion;
    }

    private void RepeatClick(object sender, RoutedEventArgs args) { Start(); }
    private async void CancelClick(object sender, RoutedEventArgs args) { await CancelAsync(); }
    private void CloseClick(object sender, RoutedEventArgs args) { Close(); }
    private void CopyClick(object sender, RoutedEventArgs args)
    {
        try
        {
            Clipboard.SetText(BuildReport());
        }
        catch (System.Runtime.InteropServices.ExternalException)
        {
            // A clipboard failure is shown in the stage line instead of being thrown; the next
            // Render overwrites it.
            CurrentStage.Text = T("Не удалось скопировать отчёт.");
        }
    }
    protected override void OnClosed(EventArgs e)
    {
        // Set before cancelling so that ShowStep and RunAsync's finally block skip rendering into
        // the closed window.
        _closed = true;
        _ = CancelAsync();
        base.OnClosed(e);
    }

}
