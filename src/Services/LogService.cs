using System.Collections.Concurrent;
using System.IO;
using System.Threading.Channels;

namespace GameMonitor.Services;

/// <summary>In-memory log plus a background disk writer fed by a bounded
/// channel. Write() never touches the disk — it formats the line,
/// raises LineAdded, and enqueues for the background task, so a slow
/// drive can no longer stall a monitoring cycle. When the channel
/// is full the oldest pending line is dropped: a momentary write storm loses
/// some on-disk log lines.
///
/// <see cref="Write"/> normalises the text through
/// <see cref="LocalizationService.F"/> so any caller that passes a key
/// is translated to the current language at the source
/// of truth — not per-call-site. The in-memory snapshot therefore holds the
/// human-readable form.</summary>
public sealed class LogService : IAsyncDisposable
{
    private readonly ConfigService _cfg;
    private readonly Task _writer;
    private long _writeFailures; // warn once per failure run, not every line
    private int _loggingEnabled;
    private const long MaxLogBytes = 5 * 1024 * 1024L; // rotate at 5 MB

    /// <summary>Fires for every formatted
    /// log line (after F()-localisation).</summary>
    public event Action<string>? LineAdded;
    public event Action<bool>? DiskLoggingChanged;
    public bool DiskLoggingEnabled => Volatile.Read(ref _loggingEnabled) != 0;
    public void Configure(bool enabled)
    {
        int next = enabled ? 1 : 0;
        // Exchange returns the previous value, so the event fires only on a real change. Setting
        // the same value again raises nothing.
        if (Interlocked.Exchange(ref _loggingEnabled, next) != next)
            DiskLoggingChanged?.Invoke(enabled);
    }
    private readonly ConcurrentQueue<string> _lines = new();
    private readonly Channel<string> _pending = Channel.CreateBounded<string>(
        new BoundedChannelOptions(2048)
        {
            SingleReader = true,
            SingleWriter = false,
            FullMode = BoundedChannelFullMode.DropOldest,
        });

    public LogService(ConfigService cfg)
    {
        _cfg = cfg;
        _writer = Task.Run(WriterLoop);
    }
    public IReadOnlyCollection<string> Snapshot => _lines.ToArray();

        public void Write(string text)
    {
                text = LocalizationService.F(text);
                // Truncate abnormally large inputs.
        if (text.Length > 8 * 1024) text = text.Substring(0, 8 * 1024) + " [truncated]";
        var line = $"[{DateTime.Now:dd.MM.yyyy HH:mm:ss}] {text}";
        _lines.Enqueue(line);
        // Trims the oldest lines to keep about 5000. Concurrent writers can briefly push the count
        // past that.
        while (_lines.Count > 5000 && _lines.TryDequeue(out _)) { }
        try
        {
            // A throwing subscriber must not stop the line from reaching the disk queue.
            LineAdded?.Invoke(line);
        }
        catch (Exception ex)
        {
            CrashDiagnostics.Write("LogService.LineAdded", ex);
        }
        // After disposal TryWrite fails, and the line stays in memory only.
        if (DiskLoggingEnabled) _pending.Writer.TryWrite(line);
    }

    /// <summary>API-compatible awaitable form. The formatted line is enqueued
    /// to the background writer and never waits for disk I/O.</summary>
    public Task WriteAsync(string text)
    {
        Write(text);
        return Task.CompletedTask;
    }

    private async Task WriterLoop()
    {
        try
        {
            await foreach (var line in _pending.Reader.ReadAllAsync())
            {
                if (!DiskLoggingEnabled) continue;
                try
                {
                    // The size is checked before each append, so the file can pass 5 MB by one
                    // line. Rotation replaces any earlier .old file, which caps disk use at about
                    // two files.
                    if (File.Exists(_cfg.LogPath)
                        && new FileInfo(_cfg.LogPath).Length >= MaxLogBytes)
                        File.Move(_cfg.LogPath, _cfg.LogPath + ".old", overwrite: true);
                    // Logging may be switched off while a rotation runs, so check again before
                    // appending. Lines already queued when it is switched off are dropped, not
                    // written.
                    if (!DiskLoggingEnabled) continue;
                    await File.AppendAllTextAsync(_cfg.LogPath, line + Environment.NewLine);
                    // A success ends the failure run, so the next failure is reported at once.
                    Interlocked.Exchange(ref _writeFailures, 0);
                }
                catch (Exception ex)
                {
                    // A failed disk log must not take the monitor down,
                    // but a permanent failure (disk full, permissions) must
                    // not vanish silently either: report the first
                    // failure of a run and then rate-limit, since this line
                    // itself comes from the thing that is failing.
                    long n = Interlocked.Increment(ref _writeFailures);
                    // Reports failures 1, 100, 200 and so on within one run.
                    if (n == 1 || n % 100 == 0) CrashDiagnostics.Write("LogService.WriterLoop", ex);
                }
            }
        }
        catch (Exception ex)
        {
            CrashDiagnostics.Write("LogService.WriterLoop", ex);
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Completing the channel lets ReadAllAsync drain the queued lines and end, so awaiting the
        // writer flushes them.
        _pending.Writer.TryComplete();
        try { await _writer; }
        catch (Exception ex) { CrashDiagnostics.Write("LogService.DisposeAsync", ex); }
    }
}
