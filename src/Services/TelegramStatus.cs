/*
 * Tracks Telegram delivery health. TelegramLatencyWindow keeps recent timings for averages and
 * maxima, CaptureAvailability turns capture check results into lost and restored notices with
 * hysteresis, and TelegramAlertDelivery records one alert's stage and acceptance time and decides
 * when it may be replayed. The TelegramAlertReplay it hands out carries a token for the replay
 * attempt and is completed, deferred or cancelled.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace GameMonitor.Services;

internal readonly record struct TelegramLatency(
    int Count,
    double? AverageMilliseconds,
    double? MaximumMilliseconds);

internal readonly record struct TelegramConnectionSnapshot(
    long Successes,
    long Failures,
    long Retries,
    double? LastRetryAfterSeconds,
    DateTimeOffset? LastSuccess,
    string LastRoute,
    TelegramLatency FastQueue,
    TelegramLatency CallbackAcknowledgement,
    TelegramLatency NotificationSend);

internal sealed class TelegramLatencyWindow
{
    /// <summary>
    /// Ring buffer of elapsed Stopwatch ticks: _next is the slot to overwrite, and _count stops at
    /// 32, so later records replace the oldest.
    /// </summary>
    private readonly long[] _ticks = new long[32];
    private int _next;
    private int _count;

    /// <summary>
    /// started must be a Stopwatch.GetTimestamp value, and the elapsed time is measured before the
    /// lock is taken.
    /// </summary>
    public void Record(long started)
    {
        var elapsed = Stopwatch.GetElapsedTime(started).Ticks;
        lock (_ticks)
        {
            _ticks[_next] = elapsed;
            _next = (_next + 1) % _ticks.Length;
            _count = Math.Min(_count + 1, _ticks.Length);
        }
    }

    public TelegramLatency Read()
    {
        lock (_ticks)
        {
            // An empty window returns Count 0 with null average and maximum.
            if (_count == 0)
                return default;
            var sum = 0L;
            var maximum = 0L;
            // Sum and maximum do not depend on order, so reading the first _count slots is correct
            // even after wrap-around.
            for (var timing = 0; timing < _count; timing++)
            {
                sum += _ticks[timing];
                maximum = Math.Max(maximum, _ticks[timing]);
            }
            // Example: ticks 20000 and 40000 give an average of 30000 / 10000 = 3 ms and a maximum
            // of 4 ms.
            return new(_count, (double)sum / _count / TimeSpan.TicksPerMillisecond,
                TimeSpan.FromTicks(maximum).TotalMilliseconds);
        }
    }
}

/// <summary>Hysteresis prevents checker timeouts from changing into notification spam.</summary>
internal sealed class CaptureAvailability
{
    private int _failures;
    private int _successes;
    private bool _lost;
    private long _firstFailure;

    internal TelegramAlertDelivery? Alert { get; set; }
    internal bool IsLost => _lost;

    /// <summary>
    /// Returns null unless the state changes. Three failures in a row mark capture lost. While
    /// lost, two successes in a row restore it and report the outage measured from the first
    /// failure. A failure resets the success run and a success resets the failure run.
    /// </summary>
    public (TelegramNoticeKind Kind, TimeSpan? Outage)? Observe(bool success, TimeProvider clock)
    {
        if (success)
        {
            _failures = 0;
            if (!_lost || ++_successes < 2)
                return null;
            _lost = false;
            _successes = 0;
            return (TelegramNoticeKind.CaptureRestored, clock.GetElapsedTime(_firstFailure));
        }
        _successes = 0;
        if (_lost)
            return null;
        // Post-increment means the timestamp is taken only for the first failure of a run.
        if (_failures++ == 0)
            _firstFailure = clock.GetTimestamp();
        if (_failures < 3)
            return null;
        _lost = true;
        return (TelegramNoticeKind.CaptureLost, null);
    }
}

internal sealed class TelegramAlertDelivery(TelegramNotificationState initial, TimeProvider clock,
    Action? queueRejected = null)
{
    /// <summary>
    /// long.MinValue means not accepted yet.
    /// </summary>
    private long _acceptedAt = long.MinValue;
    /// <summary>
    /// Epoch of the latest attempt. CanReplay needs the current epoch to differ from it unless
    /// admission was deferred.
    /// </summary>
    private long _attemptEpoch = initial.Epoch;
    private TelegramAlertReplay? _replay;
    private int _stage;

    internal long? AcceptedAt
    {
        get
        {
            var value = Volatile.Read(ref _acceptedAt);
            return value == long.MinValue ? null : value;
        }
    }

    /// <summary>Advertises durable replay ownership to the capture worker.</summary>
    internal bool ReplayPending => _replay?.Pending ?? false;

    internal void QueueRejected()
    {
        Mark(TelegramDeliveryStage.Failed);
        queueRejected?.Invoke();
    }
    internal TelegramDeliveryStage Stage => (TelegramDeliveryStage)Volatile.Read(ref _stage);

    internal void Mark(TelegramDeliveryStage stage)
    {
        // After acceptance, later marks are ignored so a late failure cannot hide it. The exchange
        // fails when Accept wrote the stage since it was read, so a racing mark never replaces it.
        int current;
        do
        {
            current = Volatile.Read(ref _stage);
            if (AcceptedAt is not null || current == (int)TelegramDeliveryStage.Accepted)
                return;
        } while (Interlocked.CompareExchange(ref _stage, (int)stage, current) != current);
    }

    internal void Accept()
    {
        // Only the first Accept stores a time. The stage is written after it, so a racing Mark
        // sees acceptance through one of its two checks.
        Interlocked.CompareExchange(ref _acceptedAt, clock.GetTimestamp(), long.MinValue);
        Volatile.Write(ref _stage, (int)TelegramDeliveryStage.Accepted);
    }

    /// <summary>
    /// Replay needs several conditions at once: notifications enabled, not muted and resumed in
    /// this epoch; the same recipient as at creation; no acceptance yet; and either a new epoch
    /// since the last attempt or a deferred admission.
    /// </summary>
    internal bool CanReplay(TelegramNotificationState current) =>
        current.Enabled && !current.Muted && current.ResumeEpoch == current.Epoch
        && current.Recipient == initial.Recipient
        && (_attemptEpoch != current.Epoch || (_replay?.AdmissionDeferred ?? false)) && AcceptedAt is null;

    internal TelegramAlertReplay? TryReplay(TelegramNotificationState current)
    {
        if (!CanReplay(current))
            return null;
        // Any earlier replay is cancelled first, so this delivery holds at most one.
        InvalidateReplay();
        _attemptEpoch = current.Epoch;
        return _replay = new();
    }

    internal void InvalidateReplay()
    {
        var replay = _replay;
        // If the old replay was still pending or had deferred admission, its attempt no longer
        // counts as made.
        if (replay?.Cancel() == true || replay?.AdmissionDeferred == true)
            _attemptEpoch = initial.Epoch;
        _replay = null;
    }
}

internal sealed class TelegramAlertReplay
{
    private int _admissionDeferred;
    /// <summary>
    /// Set to null once the replay finishes. Complete and Cancel each swap it out atomically, so
    /// only one of them disposes it.
    /// </summary>
    private CancellationTokenSource? _source = new();

    internal TelegramAlertReplay() => Token = _source!.Token;

    internal CancellationToken Token { get; }
    internal bool Pending => Volatile.Read(ref _source) is not null;
    internal bool AdmissionDeferred => Volatile.Read(ref _admissionDeferred) != 0;
    internal void Complete()
    {
        var source = Interlocked.Exchange(ref _source, null);
        source?.Dispose();
    }
    /// <summary>
    /// A deferred admission lets CanReplay allow another replay within the same epoch.
    /// </summary>
    internal void DeferAdmission()
    {
        Volatile.Write(ref _admissionDeferred, 1);
        Complete();
    }
    internal bool Cancel()
    {
        var source = Interlocked.Exchange(ref _source, null);
        if (source is null)
            return false;
        // Cancellation is not awaited here. The source is disposed after its callbacks run, and an
        // AggregateException from them is swallowed.
        _ = CancelAndDispose(source);
        return true;
    }

    private static async Task CancelAndDispose(CancellationTokenSource source)
    {
        try { await source.CancelAsync().ConfigureAwait(false); }
        catch (AggregateException) { }
        finally { source.Dispose(); }
    }
}

/// <summary>
/// Stored as an int; Generated is 0, the stage of a new delivery.
/// </summary>
internal enum TelegramDeliveryStage
{
    Generated = 0,
    Queued,
    Accepted,
    Failed,
    Unsent,
    Discarded,
    Resolved,
}
