/*
 * Decides when a repeated alarm is due again. IsDue restarts the interval whenever the minute
 * setting or the notification epoch changes, then reports due once the interval has elapsed while
 * notifications are enabled and unmuted. MarkSent restamps the time and hands out one shared
 * cancellation token, which Reset cancels and disposes in the background.
 */
using System.Threading;

namespace GameMonitor.Services;

internal sealed class AlarmRepeat {
    private long _epoch, _last;
    private int _minutes;
    private CancellationTokenSource? _pending;

    internal bool IsDue(TelegramNotificationState notifications, int minutes, TimeProvider clock) {
        if (minutes != _minutes || notifications.Epoch != _epoch) {
            Reset(); _epoch = notifications.Epoch; _minutes = minutes; _last = clock.GetTimestamp();
        }
        // A minute setting of zero or less turns repeating off.
        return minutes > 0 && notifications.Enabled && !notifications.Muted && clock.GetElapsedTime(_last) >= TimeSpan.FromMinutes(minutes);
    }
    internal CancellationToken MarkSent(TimeProvider clock) {
        _last = clock.GetTimestamp();
        return (_pending ??= new()).Token;
    }
    internal void Reset() {
        _minutes = 0;
        if (_pending is { } pending) {
            _pending = null; _ = Retire(pending);
        }
    }
    private static async Task Retire(CancellationTokenSource pending) {
        try { await pending.CancelAsync().ConfigureAwait(false); }
        catch (AggregateException) { /* callback cancellation is expected */ }
        finally { pending.Dispose(); }
    }
}
