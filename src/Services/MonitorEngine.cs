/*
 * Periodically locates each configured game window, captures its client area and turns the frame
 * into freeze, bar, color-trigger and image-template readings, raising a MonitorEvent whenever one
 * of them changes state. The background Loop and CheckNowAsync both enter Cycle, which holds
 * _cycleGate so at most one CycleCore runs at a time. CycleCore reads a configuration and roster
 * snapshot under _configurationSync, pauses while the workstation is locked or free memory is low,
 * walks the characters from a rotating offset, then publishes aggregated window events and a
 * status frame. Image searches share a per-cycle time budget, and the first position skipped for
 * lack of budget becomes the next cycle's starting point. StartAsync, StopAsync and DisposeAsync
 * are ordered through _lifecycleGate and _workSync.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using GameMonitor.Models;

namespace GameMonitor.Services;

public sealed class MonitorEngine : IAsyncDisposable
{
    /// <summary>
    /// Total time all image checks of one cycle may use; once it is spent, later image indicators
    /// are marked BudgetSkipped and the first skipped position is remembered for the next cycle.
    /// </summary>
    private static readonly TimeSpan ImageCycleBudget = TimeSpan.FromMilliseconds(500);
    /// <summary>
    /// Cap for a single template search; the actual cancel delay is the smaller of this and the
    /// remaining cycle budget, so with 120 ms left a search is cancelled after 120 ms, not 180.
    /// </summary>
    private static readonly TimeSpan ImageSearchBudget = TimeSpan.FromMilliseconds(180);
    /// <summary>
    /// Configuration provider; read for the roster, for character synchronization and again on
    /// every loop delay so a changed CheckInterval takes effect.
    /// </summary>
    private readonly Func<AppConfig> _get;
    private readonly CharacterSessions _sessions = new();
    private readonly ScreenshotAttachmentStore _attachments;
    private readonly LogService _log;
    /// <summary>
    /// Guards _notificationsDuringApply and the roster read, so a cycle sees either the state
    /// before a configuration apply or the published one, each with its matching notification
    /// state.
    /// </summary>
    private readonly object _configurationSync = new();
    private readonly ScreenCaptureService _capture;
    private readonly IndicatorDetector _detector;
    private readonly Func<GameCharacter, WindowInfo?> _findWindow;
    private readonly Func<WindowInfo, CaptureResult> _captureWindow;
    private readonly Func<bool> _isLocked;
    /// <summary>
    /// Injected seams for window lookup, capture, lock detection and region analysis; analysis
    /// falls back to IndicatorDetector.Analyze when none is given.
    /// </summary>
    private readonly Func<CapturedFrame, RegionConfig, IndicatorConfig, IndicatorReading?> _analyze;
    /// <summary>
    /// Allows one cycle at a time across the loop and manual checks; StartAsync also takes it so
    /// Reset cannot run in the middle of a manual cycle.
    /// </summary>
    private readonly SemaphoreSlim _cycleGate = new(1, 1);
    /// <summary>
    /// Serializes StartAsync with StopCoreAsync so a start and a stop never interleave.
    /// </summary>
    private readonly SemaphoreSlim _lifecycleGate = new(1, 1);
    /// <summary>
    /// When set, aggregated window events are handed to this dispatcher instead of being raised on
    /// the cycle thread.
    /// </summary>
    internal Action<Action>? DispatchWindowEvents { get; set; }

    /// <summary>
    /// Notification state captured just before a Telegram reconfiguration; ReadCycleRoster prefers
    /// it, so a cycle running during the apply keeps the old state until the new configuration is
    /// published.
    /// </summary>
    private TelegramNotificationState? _notificationsDuringApply;
    private readonly object _workSync = new();
    /// <summary>
    /// Cancelled by StopCoreAsync to end manual checks and abort a pending StartAsync; replaced
    /// with a fresh source after each stop unless the engine is disposed.
    /// </summary>
    private CancellationTokenSource _manualLifetime = new();
    private readonly MonitorCycleStatistics _cycleStatistics = new();
    /// <summary>
    /// Binary signal (maximum count 1) that wakes the loop's delay when the check interval changes.
    /// </summary>
    private readonly SemaphoreSlim _intervalChanged = new(0, 1);
    /// <summary>
    /// Clock shared by image observation, capture-availability tracking, alert deliveries and
    /// repeat reminders.
    /// </summary>
    internal TimeProvider TelegramEventClock { get; set; } = TimeProvider.System;
    /// <summary>
    /// Configuration snapshot of the running cycle; the helpers called from CycleCore dereference
    /// it with the null-forgiving operator, so it is assigned before CheckLock.
    /// </summary>
    private AppConfig? _cycleConfig;
    private bool _lowMemoryPaused;
    private DateTime? _lockSince;
    private bool _lockNotified;
    private bool _wasLockedLastCycle;
    /// <summary>
    /// Written with Volatile.Write at the end of each cycle and read from other threads through
    /// ReadStatusFrame; null after Reset until the first cycle completes.
    /// </summary>
    private MonitorStatusFrame? _statusFrame;
    /// <summary>
    /// Time already spent on image checks in the current cycle, compared against ImageCycleBudget.
    /// </summary>
    private TimeSpan _imageCycleSpent;
    /// <summary>
    /// Character index at which the next cycle starts; taken from the first budget-skipped image
    /// position, or 0 when nothing was skipped.
    /// </summary>
    private int _imageCycleOffset;
    /// <summary>
    /// First character/indicator position skipped because the cycle budget ran out; cleared at the
    /// start of each cycle and set once by ImageInterrupted.
    /// </summary>
    private (int Character, int Indicator)? _firstSkippedImage;
    /// <summary>
    /// Position currently being checked: index into the cycle's character array and index into that
    /// character's enabled image indicators.
    /// </summary>
    private (int Character, int Indicator) _imagePosition;
    /// <summary>
    /// Indicator index at which image checks resume for the character at _imageCycleOffset.
    /// </summary>
    private int _imageIndicatorOffset;
    /// <summary>
    /// Image counters are updated with Interlocked operations and read together by
    /// ReadImageStatistics.
    /// </summary>
    private long _imageSearches;
    private long _imageTicks;
    private long _imageMaxTicks;
    private long _imageSkips;
    private long _imageCaptureErrors;
    private long _imageTemplateErrors;
    private long _imageRecognitionErrors;
    private long _imageQueueRejections;
    private long _imageAppearanceCooldown;
    private long _imageRepeatCooldown;
    private long _imageRepeatMuted;
    private long _imageAbsenceCooldown;
    private long _imageAlarms;
    /// <summary>
    /// Timestamp of the last repeat reminder sent by any indicator; used to keep consecutive
    /// repeats at least two seconds apart.
    /// </summary>
    private long? _lastRepeat;
    /// <summary>
    /// The run's check count is a long; it is clamped so the property never overflows int.
    /// </summary>
    public int CheckCount => (int)Math.Min(int.MaxValue, _cycleStatistics.CurrentRunChecks);
    public DateTime? LastCheckTime { get; private set; }
    internal MonitorStatusFrame? ReadStatusFrame() => Volatile.Read(ref _statusFrame);
    public event Action? RuntimeUpdated;
    public event Action<MonitorEvent>? EventRaised;
    /// <summary>
    /// Wires the Win32 window service: lookup by character, capture of the window's client
    /// rectangle and the workstation-lock query.
    /// </summary>
    internal MonitorEngine(Func<AppConfig> get, ScreenshotAttachmentStore attachments, LogService log, Win32WindowService windows, ScreenCaptureService capture, IndicatorDetector detector) : this(get, attachments, log, capture, detector, windows.FindWindow, window => capture.CaptureWindow(window, window.ClientRect, windows), windows.IsWorkstationLocked) { }
    internal MonitorEngine(Func<AppConfig> get, ScreenshotAttachmentStore attachments, LogService log, ScreenCaptureService capture, IndicatorDetector detector, Func<GameCharacter, WindowInfo?> findWindow, Func<WindowInfo, CaptureResult> captureWindow, Func<bool> isLocked, Func<CapturedFrame, RegionConfig, IndicatorConfig, IndicatorReading?>? analyze = null)
    {
        // Sessions are synchronized at construction so the configured characters have checks
        // before the first cycle.
        _get = get; _attachments = attachments; _log = log; _capture = capture; _detector = detector; _findWindow = findWindow; _captureWindow = captureWindow; _isLocked = isLocked; _analyze = analyze ?? detector.Analyze; SynchronizeCharacters();
    }
    /// <summary>
    /// Returns null when the character has no current check or the indicator has no state yet.
    /// </summary>
    public IndicatorState? GetState(GameProfile p, GameCharacter c, IndicatorConfig i)
        => CurrentCheck(c.Id)?.Indicators.GetValueOrDefault(Key(p, c, i));
    internal CharacterCheck? CurrentCheck(string id) => _sessions.Current(id);
    internal bool IsCharacterPaused(string id) => _sessions.IsPaused(id);
    internal GameCharacter CopyWindowBinding(GameCharacter character) => _sessions.CopyWindowBinding(character);
    internal bool SetCharacterPaused(string id, bool paused) => _sessions.SetPaused(id, paused);
    internal void ClearCharacterPauses() => _sessions.ClearPauses();
    internal void RemoveCharacter(string id) => _sessions.Remove(id);
    private void RetireConfiguration() => _sessions.RetireAll();

    /// <summary>
    /// Passes every character id of every profile so sessions can match the current configuration.
    /// </summary>
    internal void SynchronizeCharacters() => _sessions.Synchronize(_get().Profiles.SelectMany(profile => profile.Windows.Select(character => character.Id)));

    /// <summary>
    /// When configureTelegram is supplied, the notification state is captured before it runs so
    /// concurrent cycles keep using the old state; publishing the configuration and clearing that
    /// capture happen under the same lock, and the finally block clears it even if reconfiguration
    /// throws.
    /// </summary>
    internal void PublishConfiguration(AppConfig previous, AppConfig next, Action publish, Action? configureTelegram = null)
    {
        if (configureTelegram is not null)
            lock (_configurationSync)
                _notificationsDuringApply = ReadTelegramNotifications?.Invoke() ?? default;
        try
        {
            configureTelegram?.Invoke();
            lock (_configurationSync)
            {
                _sessions.Publish(publish, previous, next);
                _notificationsDuringApply = null;
                // A changed interval wakes the loop so the new delay is applied without waiting
                // out the old one.
                if (previous.Monitor.CheckInterval != next.Monitor.CheckInterval)
                    SignalIntervalChanged();
            }
        }
        finally
        {
            if (configureTelegram is not null)
                lock (_configurationSync)
                    _notificationsDuringApply = null;
        }
    }
    private static string Key(GameProfile p, GameCharacter c, IndicatorConfig i) => ConfigIdentity.IndicatorKey(p, c, i);

    /// <summary>
    /// Called by StartAsync before a new loop: drops per-character indicator, visual,
    /// missing-window and screenshot-throttle state, the lock and low-memory flags, run statistics
    /// and the published status frame.
    /// </summary>
    private void Reset()
    {
        _sessions.ResetImages();
        foreach (var check in _sessions.Active())
            {
                check.Indicators.Clear(); check.ResetVisual(); check.MissingSince = null; check.MissingNotified = false;
                // Setting the last attempt to default removes the 15-second screenshot throttle
                // for the new run.
                check.Media.LastAttempt = default;
            }
        _lockSince = null; _lowMemoryPaused = false; _lockNotified = false; _wasLockedLastCycle = false;
        _cycleStatistics.ResetRun(); LastCheckTime = null;
        Volatile.Write(ref _statusFrame, null);
    }
    /// <summary>
    /// One pass over the roster: read snapshot, handle lock or low memory, check each window,
    /// publish window aggregates, then complete the cycle with per-character status.
    /// </summary>
    private async Task CycleCore(CancellationToken ct)
    {
        (var cfg, var notifications, var rosterLifetime, var activeCharacters) = ReadCycleRoster();
        _cycleConfig = cfg;
        _cycleNotifications = notifications;
        // The first locked cycle resets pending progress and automatic events; _wasLockedLastCycle
        // keeps later locked cycles from repeating that, and the cycle still completes with an
        // empty status frame.
        if (CheckLock())
        {
            if (!_wasLockedLastCycle) { ResetPendingIndicators(); ResetAutomaticMonitoringEvents(); }
            _wasLockedLastCycle = true;
            CompleteCycle();
            return;
        }
        // After unlocking, freeze and missing timers restart so time spent locked is not counted
        // as a frozen or missing window.
        if (_wasLockedLastCycle) { ResetVisualTimersAfterUnlock(); _wasLockedLastCycle = false; }

        // The pause is logged once on entry and once on recovery; every cycle in between only
        // completes without capturing.
        if (MemoryIsCritical())
        {
            if (!_lowMemoryPaused)
            {
                ResetPendingIndicators();
                ResetAutomaticMonitoringEvents();
                _lowMemoryPaused = true;
                _log.Write("Недостаточно свободной ОЗУ: захват экрана временно приостановлен.");
            }
            CompleteCycle();
            return;
        }
        if (_lowMemoryPaused)
        {
            _lowMemoryPaused = false;
            _log.Write("ОЗУ восстановилась: захват экрана возобновлён.");
            ResetVisualTimersAfterUnlock();
        }
        var missingEvents = new List<WindowEventItem>();
        var recoveredEvents = new List<WindowEventItem>();
        _imageCycleSpent = TimeSpan.Zero;
        _firstSkippedImage = null;
        // The offset is reduced modulo the roster length because the roster may have shrunk: an
        // offset of 5 with 3 characters starts at index 2; an empty roster uses 0 and avoids
        // division by zero.
        var offset = activeCharacters.Length == 0 ? 0 : _imageCycleOffset % activeCharacters.Length;
        List<CharacterCheck>? missingNow = null; // ленивая инициализация: на рабочей станции почти всегда пуст
        var status = new Dictionary<string, CharacterMonitorStatus>(activeCharacters.Length, StringComparer.Ordinal);
        for (var step = 0; step < activeCharacters.Length; step++)
        {
            var item = activeCharacters[(offset + step) % activeCharacters.Length];
            // Records the array index (not the step) so a budget skip can be resumed from the same
            // character next cycle.
            _imagePosition = ((offset + step) % activeCharacters.Length, 0);
            ct.ThrowIfCancellationRequested();
            var check = item.Check;
            // Окно могло исчезнуть уже после запуска цикла: проверять
            // такой снимок нельзя (записи истории и метрики остались бы привязаны к нему).
            if (check.Token.IsCancellationRequested) continue;
            // Null when CheckWindow threw, false when the window was not found, true for every
            // other outcome; values are reported only when it is true.
            bool? found = null;
            try
            {
                found = CheckWindow(item.Profile, item.Character, missingEvents, recoveredEvents, check, ct);
                // Collected lazily; used later to count how many active windows are missing right
                // now.
                if (found == false) (missingNow ??= new()).Add(check);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception ex)
            {
                // A character removed during its own check is skipped without recording an error.
                if (check.Token.IsCancellationRequested) continue;
                // On failure, sampling is interrupted as a capture error, repeat timers are reset,
                // the error is counted and logged.
                InterruptWindowSampling(check, item.Profile, item.Character);
                foreach (var state in check.Indicators.Values)
                    state.Repeat?.Reset();
                _cycleStatistics.RecordError();
                _log.Write(item.Character.Nickname + ": ошибка проверки окна: " + ex.Message);
            }
            if (check.Token.IsCancellationRequested) continue;
            // Status per enabled indicator, keyed by indicator id: image indicators report
            // similarity times 100 (0.9 shows as 90) and their alarm flag, other indicators their
            // last value and whether a trigger or level is active.
            var values = item.Character.Indicators.Where(i => i.Enabled)
                    .ToDictionary(i => i.Id, i =>
                    {
                        var key = Key(item.Profile, item.Character, i);
                        if (ImageTriggerValidation.IsImage(i))
                        {
                            var reading = check.Images.GetValueOrDefault(key)?.Reading;
                            return new IndicatorMonitorStatus(found == true ? reading?.Similarity * 100 : null, reading?.Alarm == true);
                        }
                        var indicatorState = check.Indicators.GetValueOrDefault(key);
                        return new IndicatorMonitorStatus(found == true ? indicatorState?.LastValue : null,
                            indicatorState is not null && (indicatorState.TriggerActive || indicatorState.ActiveLevel is not null));
                    }, StringComparer.Ordinal);
            // The timestamp advances only when at least one indicator produced a value this cycle;
            // otherwise the earlier time is kept.
            if (values.Values.Any(i => i.Value.HasValue))
                check.LastSuccessfulReading = DateTimeOffset.Now;
            status[item.Character.Id] = new(check, found, check.LastSuccessfulReading, values);
        }
        ct.ThrowIfCancellationRequested();
        // Next cycle resumes at the first budget-skipped image; when nothing was skipped, both
        // offsets return to 0.
        _imageCycleOffset = _firstSkippedImage?.Character ?? 0;
        _imageIndicatorOffset = _firstSkippedImage?.Indicator ?? 0;
        if (missingEvents.Count > 0 || recoveredEvents.Count > 0)
        {
            // Epoch is captured now so a deferred dispatch still tags events with this cycle's
            // notification epoch.
            var epoch = _cycleNotifications.Epoch;
            // Window aggregates are marked history-only while capture-availability notifications
            // are enabled and the engine is running.
            var legacyHistoryOnly = _cycleConfig!.Telegram.CaptureAvailabilityNotifications && IsRunning;
            // May run later through the dispatcher, so it re-checks cancellation and drops items
            // and counts for characters removed in the meantime.
            void Publish()
            {
                if (ct.IsCancellationRequested) return;
                // Суммарное событие окон должно соответствовать тем же
                // индивидуальным уведомлениям, которые цикл только что отбросил.
                missingEvents.RemoveAll(static item => item.CharacterLifetime.IsCancellationRequested);
                recoveredEvents.RemoveAll(static item => item.CharacterLifetime.IsCancellationRequested);
                RaiseWindowAggregates(missingEvents, recoveredEvents, missingNow?.Count(check => !check.Token.IsCancellationRequested) ?? 0,
                    activeCharacters.Count(item => !item.Check.Token.IsCancellationRequested), legacyHistoryOnly, epoch, rosterLifetime);
            }
            // Reads the property once so the null check and the call use the same delegate.
            var dispatchWindowEvents = DispatchWindowEvents;
            if (dispatchWindowEvents is null) Publish();
            else dispatchWindowEvents(Publish);
        }
        CompleteCycle(status);
        // All work above is synchronous; this await completes immediately.
        await Task.CompletedTask;
    }
    /// <summary>
    /// Returns, under the configuration lock, the config snapshot, the notification state
    /// (apply-time capture first, then the live reader, then default), the roster lifetime token
    /// and the cycle's targets.
    /// </summary>
    private (AppConfig Config, TelegramNotificationState Notifications, CancellationToken RosterLifetime, (GameProfile Profile, GameCharacter Character, CharacterCheck Check)[] Characters) ReadCycleRoster()
    {
        lock (_configurationSync)
        {
            var notifications = _notificationsDuringApply ?? ReadTelegramNotifications?.Invoke() ?? default;
            var roster = _sessions.ReadRoster(_get);
            return (roster.Snapshot, notifications, roster.Lifetime, roster.Targets);
        }
    }
    /// <summary>
    /// Records the elapsed time since _cycleStarted, which Cycle sets before calling CycleCore,
    /// then publishes the status frame (null status for locked or low-memory cycles) and notifies
    /// RuntimeUpdated.
    /// </summary>
    private void CompleteCycle(IReadOnlyDictionary<string, CharacterMonitorStatus>? status = null)
    {
        _cycleStatistics.Complete(Stopwatch.GetElapsedTime(_cycleStarted));
        var now = DateTimeOffset.Now;
        LastCheckTime = now.LocalDateTime;
        Volatile.Write(ref _statusFrame, new(now, status));
        RuntimeUpdated?.Invoke();
    }
    /// <summary>
    /// Returns false when the memory query fails, so monitoring continues. With 16 GiB total, 5% is
    /// about 819 MiB and becomes the reserve; with 8 GiB, 5% is about 410 MiB, so the 512 MiB floor
    /// applies.
    /// </summary>
    private static bool MemoryIsCritical()
    {
        // dwMemoryLoad здесь не используется: его выражение в процентах
        // не различает обычное и критическое состояние памяти.
        var status = new NativeMethods.MEMORYSTATUSEX { dwLength = (uint)Marshal.SizeOf<NativeMethods.MEMORYSTATUSEX>() };
        if (!NativeMethods.GlobalMemoryStatusEx(ref status)) return false;
        var reserve = Math.Max(512UL * 1024 * 1024, status.ullTotalPhys / 20); // не менее 512 МБ или 5% ОЗУ
        return status.ullAvailPhys < reserve;
    }

    /// <summary>
    /// Remembers when the lock began, raises the lock notice once after ScreenLockSeconds, and
    /// raises the unlock notice only if the lock notice was sent: with a 60-second limit, a
    /// 30-second lock produces neither.
    /// </summary>
    private bool CheckLock()
    {
        var isLocked = _isLocked();
        var now = DateTime.Now;
        var m = _cycleConfig!.Monitor;
        if (isLocked)
        {
            _lockSince ??= now;
            if (!_lockNotified && (now - _lockSince.Value).TotalSeconds >= m.ScreenLockSeconds)
            {
                _lockNotified = true;
                        Raise("🔒 Экран Windows заблокирован", "Визуальный мониторинг игровых окон приостановлен до разблокировки.");
            }
            return true;
        }
        if (_lockSince is not null)
        {
            if (_lockNotified) Raise("🔓 Экран Windows разблокирован", "Визуальный мониторинг игровых окон возобновлён.");
            _lockSince = null; _lockNotified = false;
        }
        return false;
    }

    /// <summary>
    /// A window already missing but not yet reported restarts its missing timer, so one missing for
    /// 20 s before a lock is not reported instantly after unlock. Also called when memory recovers.
    /// </summary>
    private void ResetVisualTimersAfterUnlock()
    {
        var now = DateTime.Now;
        foreach (var check in _sessions.Active())
        {
            check.ResetVisual();
            if (check.MissingSince is not null && !check.MissingNotified)
                check.MissingSince = now;
        }
        _log.Write("Windows разблокирована: визуальные таймеры мониторинга перезапущены.");
    }

    /// <summary>
    /// Drops pending bar and color progress on every active character and marks every image state
    /// as interrupted by a capture error.
    /// </summary>
    private void ResetPendingIndicators()
    {
        foreach (var check in _sessions.Active())
        {
            foreach (var state in check.Indicators.Values)
                ResetPendingIndicator(state);
            foreach (var state in check.Images.Values)
                ImageInterrupted(state, ImageReadingStatus.CaptureError);
        }
    }
    /// <summary>
    /// Clears counters and the last value but keeps TriggerActive and ActiveLevel, so an alarm
    /// already raised stays active; only its replay is invalidated.
    /// </summary>
    private static void ResetPendingIndicator(IndicatorState state)
    {
        // Пропавшее или приостановленное окно не должно «дозревать» до будильника.
        state.Alert?.InvalidateReplay();
        state.LastValue = null;
        state.LowChecks = 0;
        state.RecoveryChecks = 0;
    }

    /// <summary>
    /// Drops the freeze baseline so the next frame starts a new one. With captureError, every
    /// enabled image indicator gets a state (created if absent) counted as a capture error;
    /// otherwise existing image states are set to Waiting without being counted.
    /// </summary>
    private void InterruptWindowSampling(CharacterCheck check, GameProfile profile, GameCharacter character, bool captureError = true)
    {
        check.PreviousSample = null;
        check.LastChange = default;
        foreach (var state in check.Indicators.Values)
            ResetPendingIndicator(state);
        if (captureError)
        {
            foreach (var indicator in character.Indicators.Where(i => i.Enabled && ImageTriggerValidation.IsImage(i)))
                ImageInterrupted(check.Images.GetOrAdd(Key(profile, character, indicator), _ => new()), ImageReadingStatus.CaptureError);
            return;
        }
        foreach (var state in check.Images.Values)
            state.Interrupt(ImageReadingStatus.Waiting);
    }

    /// <summary>
    /// Returns false only when the window is not found; cancellation, a rejected window update, a
    /// skipped or failed capture and a completed check all return true.
    /// </summary>
    private bool CheckWindow(GameProfile p, GameCharacter c, List<WindowEventItem> missingEvents, List<WindowEventItem> recoveredEvents, CharacterCheck check, CancellationToken ct)
    {
        var w = _findWindow(c);
        var token = check.Token;
        // A removed character counts as found so it is never added to the missing list.
        if (token.IsCancellationRequested) return true;
        if (w == null)
        {
            // Последние логические кадры больше не соответствуют проверяемой поверхности.
            InterruptWindowSampling(check, p, c, captureError: true);
            ObserveCapture(p, c, check, false);
            check.FreezeNotified = false;
            Missing(p, c, check, missingEvents); return false;
        }
        // A different HWND or PID makes every earlier image reading meaningless, so image states
        // are discarded.
        if (c.Hwnd != w.Hwnd || c.Pid != w.Pid)
            check.Images.Clear();
        // Sizes are compared in long so subtracting extreme coordinates cannot overflow. Moving a
        // window from (0,0,800,600) to (100,100,900,700) keeps sampling; resizing its width to
        // 1024 interrupts it.
        if (c.Hwnd != w.Hwnd || c.Pid != w.Pid
            || RectI.FromArray(c.LastClientRect) is { } last
            && ((long)last.Right - last.Left != (long)w.ClientRect.Right - w.ClientRect.Left
                || (long)last.Bottom - last.Top != (long)w.ClientRect.Bottom - w.ClientRect.Top))
        {
            // Координаты регионов принадлежат предыдущему HWND/PID или
            // габаритам. Сброс до любого захвата не позволяет вновь назначенному окну
            // наследовать незавершённое воспроизведение старого.
                    InterruptWindowSampling(check, p, c, captureError: false);
        }
        // When the session rejects the window update the character is treated as found and not
        // captured.
        if (!_sessions.TryUpdateWindow(c, check, w)) return true;
        // Recovery is reported only after a missing notice was sent; a disappearance shorter than
        // WindowMissingSeconds produces no event.
        if (check.MissingNotified)
        {
            check.MissingNotified = false;
            recoveredEvents.Add(new(p.Name, c.Nickname, w.Title, check.Token));
        }
        check.MissingSince = null;
        // Capture availability is independent from screen-change analysis.
        if (check.Token.IsCancellationRequested || !c.FreezeDetection.Enabled
                && !_cycleConfig!.Telegram.CaptureAvailabilityNotifications
                && !c.Indicators.Any(static i => i.Enabled)) return true;
        CaptureResult captured;
        // Capture exceptions become a Failed result so they go through the same path as an invalid
        // capture; cancellation still propagates.
        try { captured = _captureWindow(w); } catch (Exception ex) when (ex is not OperationCanceledException) { captured = new(CaptureStatus.Failed, null, ex); }
        var frame = captured.Frame;
        try
        {
            ct.ThrowIfCancellationRequested();
            if (check.Token.IsCancellationRequested) return true;
            // Every invalid capture interrupts sampling and reports unavailability, but only a
            // Failed status is counted and logged.
            if (captured.Status != CaptureStatus.Valid || frame is null)
            {
                InterruptWindowSampling(check, p, c, captureError: true);
                ObserveCapture(p, c, check, false);
                if (captured.Status == CaptureStatus.Failed)
                {
                    _cycleStatistics.RecordCaptureError();
                    _log.Write($"{c.Nickname}: ошибка проверки окна: {captured.Error?.Message}");
                }
                return true;
            }
            ObserveCapture(p, c, check, true);
            Freeze(p, c, frame, check);
            // Non-image indicators run first; image indicators follow and consume the cycle's
            // image budget.
            foreach (var i in c.Indicators.Where(x => x.Enabled && !ImageTriggerValidation.IsImage(x)))
            { ct.ThrowIfCancellationRequested(); if (check.Token.IsCancellationRequested) break; Indicator(p, c, i, frame, check); }
            if (c.Indicators.Any(i => i.Enabled && ImageTriggerValidation.IsImage(i)))
            {
                var images = c.Indicators.Where(i => i.Enabled && ImageTriggerValidation.IsImage(i)).ToArray();
                // Only the character where the previous cycle stopped resumes at the saved
                // indicator: with 4 image indicators and a saved offset of 2 the order is 2, 3, 0,
                // 1.
                int start = _imagePosition.Character == _imageCycleOffset ? _imageIndicatorOffset % images.Length : 0;
                for (int step = 0; step < images.Length; step++)
                {
                    ct.ThrowIfCancellationRequested();
                    if (check.Token.IsCancellationRequested) break;
                    _imagePosition.Indicator = (start + step) % images.Length;
                    CheckImage(p, c, images[_imagePosition.Indicator], frame, check, ct);
                }
            }
            return true;
        }
        finally { frame?.Dispose(); }
    }

    /// <summary>
    /// MissingSince is set on the first miss and an event is queued once the window has been
    /// missing for WindowMissingSeconds; "неизвестно" replaces an empty title.
    /// </summary>
    private void Missing(GameProfile p, GameCharacter c, CharacterCheck check, List<WindowEventItem> missingEvents)
    {
        var now = DateTime.Now;
        var since = check.MissingSince ??= now;
        var m = _cycleConfig!.Monitor;
        if ((now - since).TotalSeconds >= m.WindowMissingSeconds && !check.MissingNotified)
        {
            check.MissingNotified = true;
            missingEvents.Add(new(p.Name, c.Nickname, string.IsNullOrWhiteSpace(c.Title) ? "неизвестно" : c.Title, check.Token));
        }
    }
    /// <summary>
    /// With more than one active window and all of them missing, one summary event is raised
    /// listing the newly reported ones; otherwise one missing window gets a detailed event and
    /// several get a list. Recoveries follow the same single or list split.
    /// </summary>
    private void RaiseWindowAggregates(List<WindowEventItem> missingEvents, List<WindowEventItem> recoveredEvents, int missingNowCount, int totalActive, bool historyOnly, long epoch, CancellationToken rosterLifetime)
    {
        if (missingEvents.Count > 0)
        {
            if (totalActive > 1 && missingNowCount == totalActive)
            {
                var names = FormatWindowList(missingEvents);
                var body = $"Недоступны все контролируемые игровые окна: {missingNowCount} из {totalActive}.\n\n{names}\n\nВозможные причины: игры закрыты, завершились с ошибкой или изменилось состояние Windows-сеанса.";
                        Raise("🪟 Недоступны все игровые окна", body, characterLifetime: rosterLifetime, historyOnly: historyOnly, epoch: epoch);
            }
            else if (missingEvents.Count == 1)
            {
                var w = missingEvents[0];
                var body = $"Профиль: {w.Profile}\nНик: {w.Nickname}\nОкно: {w.WindowTitle}\nНе найдено уже: {(int)_cycleConfig!.Monitor.WindowMissingSeconds} сек.";
                        Raise("🪟 Игровое окно пропало", body, w.Nickname, characterLifetime: w.CharacterLifetime, historyOnly: historyOnly, epoch: epoch);
            }
            else
            {
                var names = FormatWindowList(missingEvents);
                Raise($"🪟 Недоступны игровые окна: {missingEvents.Count}", names, characterLifetime: rosterLifetime, historyOnly: historyOnly, epoch: epoch);
            }
        }

        if (recoveredEvents.Count > 0)
        {
            if (recoveredEvents.Count == 1)
            {
                var w = recoveredEvents[0];
                var body = $"Профиль: {w.Profile}\nНик: {w.Nickname}\nОкно: {w.WindowTitle}";
                        Raise("🟢 Игровое окно снова найдено", body, w.Nickname, characterLifetime: w.CharacterLifetime, historyOnly: historyOnly, epoch: epoch);
            }
            else
            {
                var names = FormatWindowList(recoveredEvents);
                Raise($"🟢 Игровые окна восстановлены: {recoveredEvents.Count}", names, characterLifetime: rosterLifetime, historyOnly: historyOnly, epoch: epoch);
            }
        }
    }
    /// <summary>
    /// One bullet line per item with profile and nickname.
    /// </summary>
    private static string FormatWindowList(IEnumerable<WindowEventItem> items)
        => string.Join("\n", items.Select(x => $"• {x.Profile} — {x.Nickname}"));

    /// <summary>
    /// Compares each sampled frame with the previous one: a difference at or above
    /// MinimumChangePercent marks a change and, after a freeze notice, raises recovery; no change
    /// for f.Seconds raises a single freeze notice with a screenshot.
    /// </summary>
    private void Freeze(GameProfile p, GameCharacter c, CapturedFrame cur, CharacterCheck check)
    {
        var f = c.FreezeDetection;
        var now = DateTime.Now;
        if (!f.Enabled) { check.ResetVisual(); return; }
        var sample = _detector.SampleFrame(cur);
        var prev = check.PreviousSample;
        // The first frame only sets the baseline and the change time.
        if (prev is null) { check.PreviousSample = sample; check.LastChange = now; return; }
        var diff = IndicatorDetector.DifferencePercentSamples(prev, sample);
        if (diff >= f.MinimumChangePercent)
        {
            check.LastChange = now;
            if (check.FreezeNotified)
            {
                check.FreezeNotified = false;
                Raise("🟢 Изображение снова меняется", $"Профиль: {p.Name}\nНик: {c.Nickname}\nИзменение кадра: {diff:F3}%", c.Nickname, characterLifetime: check.Token);
            }
        }
        else if ((now - (check.LastChange == default ? now : check.LastChange)).TotalSeconds >= f.Seconds && !check.FreezeNotified)
        {
            check.FreezeNotified = true;
            using var freezeAttachment = TrySaveScreenshot(cur, check);
            Raise("⚠️ Возможно, игра зависла",
                $"Профиль: {p.Name}\nНик: {c.Nickname}\nИзображение почти не меняется уже {(int)f.Seconds} сек.", c.Nickname, freezeAttachment, check.Token);
        }
        // The baseline moves every frame, so slow drift that stays below the threshold per frame
        // still counts as frozen.
        check.PreviousSample = sample;
    }

    /// <summary>
    /// A null analysis clears pending progress and the repeat timer but keeps an already active
    /// trigger or level.
    /// </summary>
    private void Indicator(GameProfile p, GameCharacter c, IndicatorConfig i, CapturedFrame full, CharacterCheck check)
    {
        var analyzed = _analyze(full, i.Region, i);
        var token = check.Token;
        if (token.IsCancellationRequested) return;
        var key = Key(p, c, i);
        if (analyzed is not { } r)
        {
            if (check.Indicators.GetValueOrDefault(key) is { } missing)
            { ResetPendingIndicator(missing); missing.Repeat?.Reset(); }
            return;
        }
        var st = check.Indicators.GetOrAdd(key, _ => new());
        st.LastValue = r.Percent;
        // Color triggers alarm on the rising edge and recover on the falling edge without
        // confirmation counts.
        if (i.Type.Equals("color_trigger", StringComparison.OrdinalIgnoreCase))
        {
            var value = r.Percent;
            var active = r.TriggerActive;
            var changed = active != st.TriggerActive;
            if (active && !st.TriggerActive)
            {
                st.TriggerActive = true;
                st.Alert = NewAlert(st.Alert);
                using var attachment = TrySaveScreenshot(full, check);
                Raise("🎨 Цветовой триггер сработал",
                    $"Профиль: {p.Name}\nНик: {c.Nickname}\nТриггер: {i.Name}\nСовпадение цвета: {value:F1}%\nУсловие: {IndicatorComparison.Symbol(i.Comparison)} {i.TriggerPercent:G}%", c.Nickname, attachment, check.Token,
                    Notice(TelegramNoticeKind.ColorAlarm, p, c, i, value, comparison: IndicatorComparison.Symbol(i.Comparison), threshold: i.TriggerPercent), alertDelivery: st.Alert);
            }
            else if (!active && st.TriggerActive)
            {
                st.TriggerActive = false;
                st.Alert?.InvalidateReplay(); st.Alert = null;
                Raise("🟢 Цветовой триггер сброшен",
                    $"Профиль: {p.Name}\nНик: {c.Nickname}\nТриггер: {i.Name}", c.Nickname, characterLifetime: check.Token,
                    telegramDetails: Notice(TelegramNoticeKind.ColorRecovery, p, c, i, value));
            }
            // While the trigger stays active, a replayable alert is re-sent to Telegram, and a
            // successful replay restarts the repeat timer like a change.
            var reconciled = !changed && active
                && st.Alert?.CanReplay(_cycleNotifications) == true
                && ReconcileAlert(check, st.Alert, Notice(TelegramNoticeKind.ColorAlarm, p, c, i, value, comparison: IndicatorComparison.Symbol(i.Comparison), threshold: i.TriggerPercent));
            ObserveAlarmRepeat(p, c, i, check, st, changed || reconciled);
            return;
        }
        var v = r.Percent;
        var comparison = r.Comparison;
        var barLevel = r.BarLevel;
        var policy = p.BarConfirmation;
        var monitor = _cycleConfig!.Monitor;
        // A non-null level means the reading crosses a configured level. LowChecks grows on each
        // such reading; with AlarmChecks 3 the third reading raises the alarm, and a later switch
        // to another level raises immediately because LowChecks is already at least 3.
        if (barLevel is not null)
        {
            var alarmChanged = false;
            st.RecoveryChecks = 0;
            st.LowChecks++;
            // Profile confirmation counts override the monitor defaults, and the maximum with 1
            // keeps zero or negative settings from disabling confirmation.
            if (st.LowChecks >= Math.Max(1, policy?.AlarmChecks ?? monitor.RequiredLowChecks)
                && (st.ActiveLevel != barLevel.Name || st.ActiveThreshold != barLevel.Threshold))
            {
                alarmChanged = true;
                st.ActiveLevel = barLevel.Name;
                st.ActiveThreshold = barLevel.Threshold;
                st.ActiveComparison = comparison;
                st.Alert = NewAlert(st.Alert);
                using var attachment = barLevel.Photo ? TrySaveScreenshot(full, check) : null;
                Raise($"{barLevel.Emoji} {i.Name} — {barLevel.Name}",
                            $"Профиль: {p.Name}\nНик: {c.Nickname}\n{i.Name}: {v:F1}%\nПорог: {IndicatorComparison.Symbol(comparison)} {barLevel.Threshold:G}%", c.Nickname, attachment, check.Token,
                            Notice(TelegramNoticeKind.BarAlarm, p, c, i, v, barLevel.Name, IndicatorComparison.Symbol(comparison), barLevel.Threshold),
                            alertDelivery: st.Alert);
            }
            // When the active level differs from the current reading, any pending replay of the
            // old alert is dropped.
            var active = st.ActiveLevel == barLevel.Name && st.ActiveThreshold == barLevel.Threshold;
            if (!active)
            {
                st.Alert?.InvalidateReplay();
            }
            var reconciled = !alarmChanged && active && ReconcileBar(p, c, i, check, st, v);
            ObserveAlarmRepeat(p, c, i, check, st, alarmChanged || reconciled);
        }
        else
        {
            // No level is crossed: recovery is confirmed only once the value passes the hysteresis
            // boundary computed from the stored threshold and comparison.
            st.LowChecks = 0;
            var recoveryChanged = false;
            if (!string.IsNullOrWhiteSpace(st.ActiveLevel))
            {
                var storedComparison = IndicatorComparison.Normalize(st.ActiveComparison, i.Type);
                var recoveryBoundary = IndicatorAnalysisRules.RecoveryBoundary(
                    st.ActiveThreshold.GetValueOrDefault(), storedComparison,
                    policy?.Hysteresis ?? monitor.RecoveryHysteresisPercent);
                // For a greater_or_equal alarm, readings at or below the boundary count toward
                // recovery; for the opposite comparison, readings at or above it do.
                var holding = storedComparison == "greater_or_equal" ? v <= recoveryBoundary : v >= recoveryBoundary;
                if (holding)
                {
                    st.Alert?.InvalidateReplay();
                    st.RecoveryChecks++;
                }
                else
                {
                    // A reading back on the alarm side restarts recovery counting and may replay
                    // the stored alert.
                    st.RecoveryChecks = 0;
                    recoveryChanged = ReconcileBar(p, c, i, check, st, v);
                }

                // After enough recovery readings the active level is cleared and recovery is
                // raised with the previous level name.
                if (st.RecoveryChecks >= Math.Max(1, policy?.RecoveryChecks ?? monitor.RequiredRecoveryChecks))
                {
                    var previous = st.ActiveLevel;
                    st.ActiveLevel = null; st.ActiveThreshold = null; st.ActiveComparison = null;
                    st.Alert?.InvalidateReplay(); st.Alert = null; st.RecoveryChecks = 0;
                            Raise($"🟢 {i.Name} восстановлен", $"Профиль: {p.Name}\nНик: {c.Nickname}\n{i.Name}: {v:F1}%\nПредыдущее состояние: {previous}", c.Nickname,
                                characterLifetime: check.Token, telegramDetails: Notice(TelegramNoticeKind.BarRecovery, p, c, i, v));
                }
            }
            ObserveAlarmRepeat(p, c, i, check, st, recoveryChanged);
        }
    }

    /// <summary>
    /// Returns null when the character was removed, notifications are muted, attachments cannot be
    /// sent, or this character tried within the last 15 seconds; the attempt time is stored before
    /// saving so failures are throttled too.
    /// </summary>
    private ScreenshotAttachment? TrySaveScreenshot(CapturedFrame frame, CharacterCheck check)
    {
        var now = DateTime.UtcNow;
        if (check.Token.IsCancellationRequested || _cycleNotifications.Muted
            || !TelegramService.CanSendAttachments(_cycleConfig!) || now - check.Media.LastAttempt < TimeSpan.FromSeconds(15)) return null;
        try
        {
            check.Media.LastAttempt = now;
            return _capture.SaveAttachment(frame, _attachments, 82);
        }
        catch (Exception ex)
        {
            _log.Write(ScreenCaptureService.ScreenshotError(ex));
            return null;
        }
    }

    /// <summary>
    /// Character ids that are not GUIDs are reported as Guid.Empty.
    /// </summary>
    private static TelegramNotice Notice(TelegramNoticeKind kind, GameProfile profile, GameCharacter character,
        IndicatorConfig indicator, double value, string? level = null, string? comparison = null, double? threshold = null)
        => new(kind, Guid.TryParse(character.Id, out var id) ? id : Guid.Empty, character.Nickname,
            profile.Name, indicator.Name, value, level, comparison, threshold);

    /// <summary>
    /// Every event goes through here; events of a character already removed are dropped, and any
    /// replay they carried is completed so it does not stay pending.
    /// </summary>
    private void Raise(string title, string body, string? nickname = null, ScreenshotAttachment? attachment = null,
        CancellationToken characterLifetime = default, TelegramNotice? telegramDetails = null, bool telegramOnly = false,
        CancellationToken deliveryLifetime = default, bool historyOnly = false, long? epoch = null, CancellationToken runLifetime = default,
        TelegramAlertDelivery? alertDelivery = null, TelegramAlertReplay? alertReplay = null, string? archivedScreenshot = null)
    {
        // Событие снятого с контроля окна подписчикам не сообщается.
        if (characterLifetime.IsCancellationRequested)
        {
            alertReplay?.Complete();
            return;
        }
        // Without a notification reader the epoch is passed as given; otherwise a missing epoch
        // falls back to the current cycle's epoch.
        EventRaised?.Invoke(new MonitorEvent { Title = title, Body = body, Attachment = attachment, ArchivedScreenshot = archivedScreenshot, CharacterLifetime = characterLifetime, DeliveryLifetime = deliveryLifetime, RunLifetime = runLifetime, NotificationEpoch = ReadTelegramNotifications is null ? epoch : epoch ?? _cycleNotifications.Epoch, AlertDelivery = alertDelivery, AlertReplay = alertReplay, TelegramDetails = telegramDetails, TelegramOnly = telegramOnly, HistoryOnly = historyOnly, Nickname = nickname, Created = DateTime.Now });
    }

    internal string? ImageArchiveDirectory { get; set; }
    internal ImageTemplateCache? ImageTemplates { get; set; }
    /// <summary>Monotonic timing hook: the callback receives elapsed time, never screen content.</summary>
    internal Action<ImagePhase, TimeSpan>? MeasureImagePhase { get; set; }
    /// <summary>
    /// Validates settings, template and region, runs a time-limited template search, updates the
    /// image state and raises or replays an alarm; every exit adds its elapsed time to the cycle
    /// budget.
    /// </summary>
    private void CheckImage(GameProfile profile, GameCharacter character, IndicatorConfig indicator, CapturedFrame frame, CharacterCheck check, CancellationToken cycleToken)
    {
        var key = Key(profile, character, indicator);
        var state = check.Images.GetOrAdd(key, _ => new());
        var sampleStarted = Stopwatch.GetTimestamp();
        var measure = MeasureImagePhase;
        var phaseStarted = sampleStarted;
        // Reports the time since the previous phase mark and moves the mark, so each phase is
        // measured separately.
        void Measure(ImagePhase phase)
        {
            if (measure is null) return;
            var now = Stopwatch.GetTimestamp();
            measure(phase, Stopwatch.GetElapsedTime(phaseStarted, now));
            phaseStarted = now;
        }
        var remainingCycle = ImageCycleBudget - _imageCycleSpent;
        try
        {
        // With the budget already spent the indicator is skipped and its position saved for the
        // next cycle.
        if (remainingCycle <= TimeSpan.Zero)
        {
            ImageInterrupted(state, ImageReadingStatus.BudgetSkipped, true);
            return;
        }
        var templateError = ImageTriggerValidation.Settings(indicator, out var templateId, out var comparison);
        if (templateError != TemplateError.None)
        { ImageInterrupted(state, templateError == TemplateError.InvalidRegion ? ImageReadingStatus.CaptureError : ImageReadingStatus.TemplateError); return; }
        if (!IndicatorAnalysisRules.TryGetRegion(frame.Width, frame.Height, indicator.Region, true, out var bounds))
        { ImageInterrupted(state, ImageReadingStatus.CaptureError); return; }
        Measure(ImagePhase.Region);
        // After a template failure, the template is not requested again for 5 seconds.
        if (state.FailedTemplateAt is { } failedAt && Stopwatch.GetElapsedTime(failedAt) < TimeSpan.FromSeconds(5))
        { ImageInterrupted(state, ImageReadingStatus.TemplateError); return; }
        cycleToken.ThrowIfCancellationRequested();
        var readTemplate = ImageTemplates?.Get(templateId, comparison, check.Token).Template;
        // A missing template or one larger than the region cannot be searched.
        if (readTemplate is null || readTemplate.Width > bounds.Width || readTemplate.Height > bounds.Height)
        {
            // Отсутствующий или не помещающийся в регион шаблон — ошибка шаблона.
            // Повтор идёт не раньше чем через пять секунд.
            state.FailedTemplateAt = Stopwatch.GetTimestamp();
            ImageInterrupted(state, ImageReadingStatus.TemplateError);
            return;
        }
        state.FailedTemplateAt = null;
        Measure(ImagePhase.Template);
        // Time already spent on this indicator is charged before the search limit is chosen.
        remainingCycle -= Stopwatch.GetElapsedTime(sampleStarted);
        if (remainingCycle <= TimeSpan.Zero) { ImageInterrupted(state, ImageReadingStatus.BudgetSkipped, true); return; }
        // The search stops on cycle cancellation, removal of the character or the time limit.
        using var search = CancellationTokenSource.CreateLinkedTokenSource(cycleToken, check.Token);
        search.CancelAfter(remainingCycle < ImageSearchBudget ? remainingCycle : ImageSearchBudget);
        ImageTriggerConfig options = indicator.ImageTrigger;
        TemplateMatchResult result;
        try
        {
            result = ImageTemplateMatcher.Match(new MatchPixels(frame.Pixels, frame.Width, frame.Height, frame.Stride, MatchPixelFormat.Bgr32), new MatchRegion(bounds.Left, bounds.Top, bounds.Width, bounds.Height), readTemplate, options.MatchThreshold * 100, search.Token);
        }
        catch (OperationCanceledException) when (!cycleToken.IsCancellationRequested)
        {
            Measure(ImagePhase.Match);
            if (!check.Token.IsCancellationRequested)
                ImageInterrupted(state, ImageReadingStatus.BudgetSkipped, remainingCycle < ImageSearchBudget);
            return;
        }
        Measure(ImagePhase.Match);
        // Totals and maximum feed the average and peak search times in ReadImageStatistics.
        Interlocked.Add(ref _imageTicks, result.Elapsed.Ticks);
        if (result.Elapsed.Ticks > _imageMaxTicks) Interlocked.Exchange(ref _imageMaxTicks, result.Elapsed.Ticks);
        Interlocked.Increment(ref _imageSearches);
        cycleToken.ThrowIfCancellationRequested();
        // Any status other than found, below threshold or not found, or a missing similarity, is a
        // recognition error.
        if (result.Status is not (TemplateMatchStatus.Found or TemplateMatchStatus.BelowThreshold or TemplateMatchStatus.NotFound)
            || result.Similarity is not double score) { ImageInterrupted(state, ImageReadingStatus.RecognitionError); return; }
        var alarm = false;
        var existingDelivery = state.CurrentDelivery;
        // Reconciliation is decided before observation; when it applies, Observe is told not to
        // allow a repeat.
        var reconcile = IsRunning && existingDelivery?.CanReplay(_cycleNotifications) == true;
        var running = IsRunning;
        // The state update runs through ApplyIfCurrent; when that returns false the method stops
        // without raising anything.
        if (!_sessions.ApplyIfCurrent(character.Id, check, () =>
        {
        // Similarity arrives as a percentage and is passed to Observe divided by 100.
        alarm = state.Observe(
            score / 100, options, TelegramEventClock, running,
            allowRepeat: !reconcile, _cycleNotifications.Muted);
        switch (state.LastSuppression)
        {
            case ImageAlertSuppression.AppearanceCooldown:
                Interlocked.Increment(ref _imageAppearanceCooldown);
                break;
            case ImageAlertSuppression.RepeatCooldown:
                Interlocked.Increment(ref _imageRepeatCooldown);
                break;
            case ImageAlertSuppression.RepeatMuted:
                Interlocked.Increment(ref _imageRepeatMuted);
                break;
            case ImageAlertSuppression.AbsenceCooldown:
                Interlocked.Increment(ref _imageAbsenceCooldown);
                break;
        }
        state.SetSearchDetails(result.Best, result.Elapsed);
        })) return;
        Measure(ImagePhase.State);
        // Continues only while running and for an active character, and only for a new alarm or a
        // reconciliation that the state reports ready.
        if (!IsRunning || check.Token.IsCancellationRequested
            || !alarm && !(reconcile && state.ReadyToReconcile(options, score / 100)))
            return;
        var notice = Notice(state.LastAlarmKind, profile, character, indicator, score) with { IndicatorId = indicator.Id, UserText = options.NotificationText };
        // Without a new alarm, the existing delivery is replayed, and the state is marked
        // reconciled only if the replay was raised.
        if (!alarm)
        {
            if (ReconcileAlert(check, existingDelivery, notice))
                state.MarkReconciled(TelegramEventClock);
            return;
        }
        // A new alarm invalidates the old delivery; the new one counts queue rejections, and the
        // stored delivery is only replaced when NewAlert returns one.
        existingDelivery?.InvalidateReplay();
        var newDelivery = NewAlert(null, () => Interlocked.Increment(ref _imageQueueRejections));
        if (newDelivery is not null) state.SetDelivery(newDelivery);
        Measure(ImagePhase.Alert);
        // A screenshot is attached unless AttachScreenshot is explicitly false.
        using var attachment = options.AttachScreenshot == false ? null : TrySaveScreenshot(frame, check);
        // Archive only an actual alarm capture; each archived file gets a unique name.
        var archivedScreenshot = attachment is not null
            && !_cycleConfig!.Monitor.DeleteSentScreenshots
            && !check.Token.IsCancellationRequested
            ? ArchiveImageAlert(attachment)
            : null;
        Measure(ImagePhase.Screenshot);
        _log.Write("IMAGE_TRIGGER: сформирована тревога.");
        Interlocked.Increment(ref _imageAlarms);
        // The image alarm carries an empty body; its title comes from the notice kind.
        Raise(TelegramUiRenderer.ImageTitle(notice.Kind, false), "", character.Nickname, attachment, check.Token,
            notice,
            alertDelivery: newDelivery, runLifetime: _cts?.Token ?? default,
            archivedScreenshot: archivedScreenshot);
        Measure(ImagePhase.Publication);
        }
        finally
        {
            // Runs on every exit, including early returns and exceptions, so budget accounting
            // includes failed checks.
            _imageCycleSpent += Stopwatch.GetElapsedTime(sampleStarted);
        }
    }

    /// <summary>
    /// Counts the status, logs it only when it differs from the previous reading status (budget
    /// skips are never logged), and stores it; a cycle-budget skip also saves the position if none
    /// is saved yet.
    /// </summary>
    private void ImageInterrupted(ImageTriggerState state, ImageReadingStatus status, bool cycleBudget = false)
    {
        if (cycleBudget) _firstSkippedImage ??= _imagePosition;
        switch (status)
        {
            case ImageReadingStatus.BudgetSkipped:
                Interlocked.Increment(ref _imageSkips);
                break;
            case ImageReadingStatus.CaptureError:
                Interlocked.Increment(ref _imageCaptureErrors);
                break;
            case ImageReadingStatus.TemplateError:
                Interlocked.Increment(ref _imageTemplateErrors);
                break;
            case ImageReadingStatus.RecognitionError:
                Interlocked.Increment(ref _imageRecognitionErrors);
                break;
        }
        if (status != ImageReadingStatus.BudgetSkipped && state.Reading.Status != status)
            _log.Write($"IMAGE_TRIGGER: {status}.");
        state.Interrupt(status);
    }

    /// <summary>
    /// Copies the attachment to a .part file and then moves it to its final name, so the final name
    /// never refers to a partial file; a leftover .part is deleted and I/O or permission errors are
    /// logged and return null.
    /// </summary>
    private string? ArchiveImageAlert(ScreenshotAttachment attachment)
    {
        var directory = ImageArchiveDirectory;
        if (directory is null) return null;
        var fileName = $"image_alarm_{Guid.NewGuid():N}.jpg";
        var path = Path.Combine(directory, fileName);
        var temporary = path + ".part";
        try
        {
            using var scope = new ScreenshotFiles.DirectoryScope(Path.GetDirectoryName(directory)!, directory);
            try
            {
                File.Copy(attachment.Path, temporary);
                File.Move(temporary, path);
            }
            finally
            {
                if (File.Exists(temporary) && !ScreenshotFiles.TryDelete(temporary)) _log.Write("IMAGE_TRIGGER: не удалось очистить временный JPEG.");
            }
            return fileName;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _log.Write(ScreenCaptureService.ScreenshotError(ex));
            return null;
        }
    }

    /// <summary>
    /// Average search time is total ticks divided by searches, so 3 searches totalling 300 ms give
    /// 100 ms; it is null before the first search.
    /// </summary>
    internal ImageMonitoringStatistics ReadImageStatistics()
    {
        var template = ImageTemplates?.Size ?? (0, 0);
        var searches = Interlocked.Read(in _imageSearches);
        return new(template.Count, template.Bytes, searches == 0 ? null : TimeSpan.FromTicks(Interlocked.Read(in _imageTicks) / searches), TimeSpan.FromTicks(Interlocked.Read(in _imageMaxTicks)),
            Interlocked.Read(in _imageSkips), Interlocked.Read(in _imageCaptureErrors), Interlocked.Read(in _imageTemplateErrors), Interlocked.Read(in _imageRecognitionErrors),
            Interlocked.Read(in _imageQueueRejections),
            Interlocked.Read(in _imageAppearanceCooldown), Interlocked.Read(in _imageRepeatCooldown),
            Interlocked.Read(in _imageRepeatMuted), Interlocked.Read(in _imageAbsenceCooldown), Interlocked.Read(in _imageAlarms));
    }

    private void ClearImageReadings()
    {
        _sessions.ResetImages();
    }

    internal ImageReading? ReadImage(GameProfile profile, GameCharacter character, IndicatorConfig indicator)
        => CurrentCheck(character.Id)?.Images.GetValueOrDefault(Key(profile, character, indicator))?.Reading;
    public bool IsRunning => _running;
    /// <summary>
    /// Volatile because IsRunning is read from other threads and from within cycles.
    /// </summary>
    private volatile bool _running;
    /// <summary>
    /// Incremented each time a loop actually starts.
    /// </summary>
    private long _runId;
    internal long RunId => Volatile.Read(in _runId);
    private CancellationTokenSource? _cts;
    private Task? _loop;
    internal CycleStatistics ReadCycleStatistics()
    {
        return _cycleStatistics.Read();
    }
    private long _cycleStarted;
    private Task? _manualCheck, _stopTask, _disposeTask;
    private bool _disposed;
    private TelegramNotificationState _cycleNotifications;

    /// <summary>
    /// Does nothing when disposed, already running or while a stop is in progress. It waits for the
    /// cycle gate so a running manual cycle finishes before Reset; a cancellation caused by a stop
    /// returns quietly, while the caller's own cancellation throws.
    /// </summary>
    public async Task StartAsync(CancellationToken ct = default)
    {
        await _lifecycleGate.WaitAsync(ct);
        try
        {
        CancellationTokenSource start;
        lock (_workSync)
        {
            if (_disposed || IsRunning || _manualLifetime.IsCancellationRequested) return;
            start = CancellationTokenSource.CreateLinkedTokenSource(ct, _manualLifetime.Token);
        }
        using (start)
        {
        try { await _cycleGate.WaitAsync(start.Token); }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested && start.IsCancellationRequested) { return; }
        try
        {
        lock (_workSync)
        {
            ct.ThrowIfCancellationRequested();
            if (_disposed || start.IsCancellationRequested) return;
            Reset();
            var scope = new CancellationTokenSource();
            var token = scope.Token;
            try
            {
                // The loop is started before _cts is published; if Task.Run throws, the new source
                // is disposed.
                _loop = Task.Run(() => Loop(token));
            }
            catch { scope.Dispose(); throw; }
            _cts = scope;
            Interlocked.Increment(ref _runId);
            _running = true;
        }
        }
        finally { _cycleGate.Release(); }
        }
        }
        finally { _lifecycleGate.Release(); }
    }

    /// <summary>
    /// Once disposal has begun, the dispose task is returned; otherwise callers share the current
    /// stop task.
    /// </summary>
    public Task StopAsync()
    {
        lock (_workSync)
            return _disposeTask ?? BeginStop();
    }

    private Task BeginStop()
    {
        // A new stop starts only when there is none or the previous one has finished.
        if (_stopTask?.IsCompleted != false) _stopTask = StopCoreAsync();
        return _stopTask;
    }

    /// <summary>
    /// Cancels the manual lifetime before waiting for the lifecycle gate, so a StartAsync blocked
    /// on the cycle gate aborts and releases that gate. Then it stops the loop, waits for the
    /// cancellations, the loop and the manual check, clears automatic events and image readings,
    /// and finally installs a fresh manual lifetime unless disposed.
    /// </summary>
    private async Task StopCoreAsync()
    {
        CancellationTokenSource manualLifetime = _manualLifetime;
        Task? manual = _manualCheck;
        Task cancelManual = manualLifetime.CancelAsync();
        await _lifecycleGate.WaitAsync();
        try
        {
            _running = false;
            CancellationTokenSource? source = _cts;
            Task? loop = _loop;
            Task? cancelLoop = source?.CancelAsync();
            await WaitForWorkAsync(cancelManual);
            await WaitForWorkAsync(cancelLoop);
            await WaitForWorkAsync(loop);
            await WaitForWorkAsync(manual);
            ResetAutomaticMonitoringEvents();
            ClearImageReadings();
            source?.Dispose();
            _cts = null;
            _loop = null;
        }
        finally
        {
            lock (_workSync)
            {
                manualLifetime.Dispose();
                _manualCheck = null;
                if (!_disposed) _manualLifetime = new();
            }
            _lifecycleGate.Release();
        }
    }

    /// <summary>
    /// Cancellation is expected during shutdown and ignored; other failures are logged by type name
    /// only.
    /// </summary>
    private async Task WaitForWorkAsync(Task? work)
    {
        if (work is null) return;
        try { await work.ConfigureAwait(false); }
        catch (OperationCanceledException) { }
        catch (Exception ex) { _log.Write("Ошибка завершения проверки: " + ex.GetType().Name); }
    }

    /// <summary>
    /// Runs one cycle outside the loop, even when not started. A second call while one is running
    /// waits on that same task with its own token, and the new cycle queues on the cycle gate
    /// behind any loop cycle.
    /// </summary>
    public Task CheckNowAsync(CancellationToken ct = default)
    {
        CancellationTokenSource req; Task task;
        lock (_workSync)
        {
            if (_disposed || _manualLifetime.IsCancellationRequested) return Task.CompletedTask;
            ct.ThrowIfCancellationRequested();
            if (_manualCheck is { IsCompleted: false }) return _manualCheck.WaitAsync(ct);
            req = CancellationTokenSource.CreateLinkedTokenSource(_manualLifetime.Token, ct);
            _manualCheck = task = Task.Run(async () => { using (req) await Cycle(req.Token); });
        }
        return task;
    }

    private void SignalIntervalChanged()
    {
        // Releasing only at count 0 keeps the semaphore within its maximum of 1; several interval
        // changes collapse into one wake-up.
        if (_intervalChanged.CurrentCount == 0) _intervalChanged.Release();
    }

    /// <summary>
    /// The delay is measured from cycle start with at least 1 second: with a 10-second interval and
    /// a 3-second cycle it waits 7 seconds. A signal recomputes the delay, so shortening the
    /// interval to 5 seconds after 6 seconds starts the next cycle at once.
    /// </summary>
    private async Task Loop(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            var started = Stopwatch.GetTimestamp();
            try { await Cycle(ct); }
            catch (OperationCanceledException) { break; }
            catch (Exception ex) { _log.Write($"Критическая ошибка цикла: {ex}"); }
            while (!ct.IsCancellationRequested)
            {
                var delay = TimeSpan.FromSeconds(Math.Max(1, _get().Monitor.CheckInterval)) - Stopwatch.GetElapsedTime(started);
                // Cancellation during this wait ends the loop with OperationCanceledException,
                // which StopCoreAsync's wait absorbs.
                if (delay <= TimeSpan.Zero || !await _intervalChanged.WaitAsync(delay, ct)) break;
            }
        }
    }

    /// <summary>
    /// Holds the cycle gate for the whole cycle and stamps the start time that CompleteCycle uses;
    /// failures other than requested cancellation are counted as errors and rethrown.
    /// </summary>
    private async Task Cycle(CancellationToken ct)
    {
        await _cycleGate.WaitAsync(ct);
        try
        {
            ct.ThrowIfCancellationRequested();
            _cycleStarted = Stopwatch.GetTimestamp();
            await CycleCore(ct);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch { _cycleStatistics.RecordError(); throw; }
        finally { _cycleGate.Release(); }
    }

    /// <summary>
    /// Marks the engine disposed and starts a stop; repeated calls get the same dispose task.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        lock (_workSync)
        {
            _disposed = true;
            return new(_disposeTask ??= DisposeAfterStopAsync(BeginStop()));
        }
    }

    /// <summary>
    /// Configuration is retired and the interval semaphore disposed only after the stop has
    /// finished.
    /// </summary>
    private async Task DisposeAfterStopAsync(Task stop)
    {
        await stop.ConfigureAwait(false);
        RetireConfiguration();
        _intervalChanged.Dispose();
    }

    /// <summary>
    /// When null, NewAlert returns no delivery and Raise passes the epoch unchanged.
    /// </summary>
    internal Func<TelegramNotificationState>? ReadTelegramNotifications { get; set; }
    /// <summary>
    /// Invalidates the previous delivery's replay and creates a new delivery bound to the current
    /// cycle's notification state.
    /// </summary>
    private TelegramAlertDelivery? NewAlert(TelegramAlertDelivery? previous, Action? queueRejected = null)
    {
        previous?.InvalidateReplay();
        return ReadTelegramNotifications is null ? null : new(_cycleNotifications, TelegramEventClock, queueRejected);
    }

    /// <summary>
    /// Rebuilds the bar alarm notice from the stored level, comparison and threshold, falling back
    /// to the indicator's comparison.
    /// </summary>
    private bool ReconcileBar(GameProfile profile, GameCharacter character, IndicatorConfig indicator, CharacterCheck check, IndicatorState state, double value)
    {
        if (state.Alert?.CanReplay(_cycleNotifications) != true) return false;
        return ReconcileAlert(check, state.Alert, Notice(TelegramNoticeKind.BarAlarm, profile, character, indicator, value,
            state.ActiveLevel, IndicatorComparison.Symbol(state.ActiveComparison ?? indicator.Comparison),
            state.ActiveThreshold));
    }
    /// <summary>
    /// Raises a Telegram-only replay whose delivery lifetime is the replay token; returns false
    /// when not running, the character was removed or no replay is available.
    /// </summary>
    private bool ReconcileAlert(CharacterCheck check, TelegramAlertDelivery? delivery, TelegramNotice notice)
    {
        if (!IsRunning || check.Token.IsCancellationRequested || delivery?.TryReplay(_cycleNotifications) is not { } replay) return false;
        Raise("", "", notice.Nickname, characterLifetime: check.Token, telegramDetails: notice,
            telegramOnly: true, deliveryLifetime: replay.Token, runLifetime: _cts?.Token ?? default, alertDelivery: delivery, alertReplay: replay);
        return true;
    }

    /// <summary>
    /// A failed capture resets every repeat timer. Availability is tracked only while running with
    /// capture-availability notifications enabled; otherwise its state and replay are dropped.
    /// </summary>
    private void ObserveCapture(GameProfile profile, GameCharacter character, CharacterCheck check, bool success)
    {
        if (!success) foreach (var state in check.Indicators.Values) state.Repeat?.Reset();
        if (!IsRunning || !_cycleConfig!.Telegram.CaptureAvailabilityNotifications)
        { check.CaptureAvailability?.Alert?.InvalidateReplay(); check.CaptureAvailability = null; return; }
        var availability = check.CaptureAvailability ??= new();
        if (success) availability.Alert?.InvalidateReplay();
        var id = Guid.TryParse(character.Id, out var parsed) ? parsed : Guid.Empty;
        if (availability.Observe(success, TelegramEventClock) is not { } observed)
        {
            // Without a transition, a still-lost capture replays its alert when possible.
            if (!success && availability.IsLost && availability.Alert?.CanReplay(_cycleNotifications) == true)
                ReconcileAlert(check, availability.Alert, new(TelegramNoticeKind.CaptureLost, id, character.Nickname, profile.Name, "", null));
            return;
        }
        var (kind, duration) = observed;
        var recovery = kind == TelegramNoticeKind.CaptureRestored;
        // Recovery clears the stored alert; a loss creates a new one.
        availability.Alert = recovery ? null : NewAlert(availability.Alert);
        // The unavailable duration, when present, is appended as hh:mm:ss.
        Raise(recovery ? "✅ Захват игрового окна восстановлен" : "⚠️ Захват игрового окна недоступен",
            $"{profile.Name} · {character.Nickname}" + (duration is { } d ? $" · {d:hh\\:mm\\:ss}" : ""),
            character.Nickname, characterLifetime: check.Token,
            telegramDetails: new(kind, id, character.Nickname, profile.Name, "", null, UnavailableFor: duration),
            deliveryLifetime: _cts?.Token ?? default, alertDelivery: availability.Alert);
    }

    /// <summary>
    /// Sends a Telegram-only reminder for an active trigger or level when the repeat is due, no
    /// replay is pending, at least AlarmRepeatMinutes have passed since the alert was accepted, and
    /// 2 seconds have passed since any reminder: with 5 minutes, an alert accepted at t repeats no
    /// earlier than t plus 5 minutes.
    /// </summary>
    private void ObserveAlarmRepeat(GameProfile profile, GameCharacter character, IndicatorConfig indicator, CharacterCheck check, IndicatorState state, bool changed)
    {
        var minutes = _cycleConfig!.Telegram.AlarmRepeatMinutes;
        if (!IsRunning || minutes == 0 || state.LastValue is not { } value || state is not { TriggerActive: true } and not { ActiveLevel: not null })
        { state.Repeat?.Reset(); return; }
        // One captured clock is used for both phase transition and send decision.
        var clock = TelegramEventClock;
        var repeat = state.Repeat ??= new();
        // A state change restarts the repeat timer.
        if (changed) repeat.Reset();
        if (repeat.IsDue(_cycleNotifications, minutes, clock)
            // Provisional replay and a fresh alert must both complete before the repeat timer starts.
            && (state.Alert?.ReplayPending != true
                && (state.Alert?.AcceptedAt is not { } accepted || clock.GetElapsedTime(accepted) >= TimeSpan.FromMinutes(minutes))
                && (_lastRepeat is not { } last || clock.GetElapsedTime(last) >= TimeSpan.FromSeconds(2))))
        {
            _lastRepeat = clock.GetTimestamp();
            Raise("🔁 Тревога продолжается", "", character.Nickname, characterLifetime: check.Token,
                telegramDetails: Notice(TelegramNoticeKind.AlarmRepeat, profile, character, indicator, value,
                    state.ActiveLevel),
                telegramOnly: true, deliveryLifetime: repeat.MarkSent(clock),
                runLifetime: _cts?.Token ?? default, alertDelivery: state.Alert);
        }
    }
    /// <summary>
    /// Invalidates capture-availability and indicator replays and resets repeat timers on every
    /// active character, and clears the global reminder spacing.
    /// </summary>
    private void ResetAutomaticMonitoringEvents()
    {
        foreach (var check in _sessions.Active())
        {
            check.CaptureAvailability?.Alert?.InvalidateReplay();
            check.CaptureAvailability = null;
            foreach (var indicator in check.Indicators.Values) { indicator.Alert?.InvalidateReplay(); indicator.Repeat?.Reset(); }
        }
        _lastRepeat = null;
    }

    /// <summary>
    /// Carries the character lifetime so deferred publication can drop characters removed before
    /// dispatch.
    /// </summary>
    private sealed record WindowEventItem(string Profile, string Nickname, string WindowTitle, CancellationToken CharacterLifetime);
}
