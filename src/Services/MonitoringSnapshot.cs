using System;
using System.Linq;
using System.Threading;
using GameMonitor.Models;

namespace GameMonitor.Services;

// Monitoring cycle statistics fed by each automatic loop; Read() returns a consistent point-in-time copy.
internal sealed class MonitorCycleStatistics
{
    private readonly object _sync = new();
    private long _complete;
    private long _sinceStart;
    private long _errors;
    private long _captureErrors;
    private TimeSpan? _lastDuration;

    public long CurrentRunChecks
    {
        // Cycles completed since the last ResetRun; e.g. 120 completed against a baseline of 100
        // gives 20.
        get { lock (_sync) return _complete - _sinceStart; }
    }

    /// <summary>
    /// Moves the baseline instead of clearing _complete, so the lifetime Completed total keeps
    /// growing.
    /// </summary>
    public void ResetRun() { lock (_sync) _sinceStart = _complete; }

    public void Complete(TimeSpan duration)
    {
        lock (_sync)
        {
            _complete++;
            _lastDuration = duration;
        }
    }

    public void RecordError() => Interlocked.Increment(ref _errors);

    // Counted both at its source class and toward the generic error roll-up so the two status counters never drift apart.
    public void RecordCaptureError()
    {
        Interlocked.Increment(ref _captureErrors);
        RecordError();
    }

    /// <summary>
    /// Error counters are bumped without the lock, so they are copied with Interlocked.Read; only
    /// the completed count and last duration are taken together under the lock.
    /// </summary>
    public CycleStatistics Read()
    {
        lock (_sync)
            return new CycleStatistics(_complete, _lastDuration,
                Interlocked.Read(in _errors), Interlocked.Read(in _captureErrors));
    }
}

internal readonly record struct CycleStatistics(
    long Completed,
    TimeSpan? LastDuration,
    long Errors,
    long CaptureErrors = 0);

// In-process image-trigger counters for the status page.
internal readonly record struct ImageMonitoringStatistics(
    int Cached,
    int CacheBytes,
    TimeSpan? Average,
    TimeSpan Maximum,
    long Skips,
    long CaptureErrors,
    long TemplateErrors,
    long RecognitionErrors,
    long QueueRejections,
    long AppearanceCooldown,
    long RepeatCooldown,
    long RepeatMuted,
    long AbsenceCooldown,
    long Alarms)
{
    /// <summary>
    /// Skips, queue rejections and cooldowns stay out of this sum.
    /// </summary>
    public long Errors => CaptureErrors + TemplateErrors + RecognitionErrors;
}

// Immutable point-in-time view of monitoring state.
internal readonly record struct MonitoringSnapshot(
    bool Running,
    int Characters,
    int Indicators,
    CycleStatistics Cycles)
{
    public int ActiveImages { get; init; }

    public ImageMonitoringStatistics Images { get; init; }

    // Counts from the given config; windows reported as paused are skipped.
    public static MonitoringSnapshot Capture(AppConfig config, bool running, CycleStatistics cycles,
        Func<string, bool>? isPaused = null)
    {
        int characters = 0, indicators = 0, images = 0;
        // When stopped, every count stays zero whatever the config holds.
        if (running)
        {
            foreach (var profile in config.Profiles.Where(p => p.Enabled))
            foreach (var win in profile.Windows.Where(c => c.Enabled))
            {
                // A null callback treats no window as paused; a paused window's indicators are
                // left out too.
                if (isPaused?.Invoke(win.Id) == true) continue;
                characters++;
                foreach (var ind in win.Indicators.Where(i => i.Enabled))
                {
                    indicators++;
                    // Matched case-insensitively, so "Image_Trigger" counts too.
                    if (ind.Type.Equals("image_trigger", StringComparison.OrdinalIgnoreCase)) images++;
                }
            }
        }

        return new MonitoringSnapshot(running, characters, indicators, cycles) { ActiveImages = images };
    }
}

// Latest value and alarm flag of a monitored indicator.
internal readonly record struct IndicatorMonitorStatus(double? Value, bool Alarm);
