using System.Buffers;
using GameMonitor.Models;
using GameMonitor.Services;

namespace GameMonitor.Tests;

/// <summary>
/// Runs the engine's cycle through its internal constructor on frames that a test paints. Every
/// capture is a new pooled BGRX frame, which the engine disposes. Telegram stays disabled, so no
/// screenshot (WPF JPEG) is ever taken.
/// </summary>
internal sealed class EngineHarness : IAsyncDisposable
{
    internal const int Width = 160, Height = 60;
    private readonly LogService _log = new(new ConfigService());
    private readonly List<MonitorEvent> _events = [];

    internal EngineHarness(AppConfig config, ImageTemplateCache? templates = null)
    {
        ConfigIdentity.EnsureUniqueIds(config);
        Config = config;
        Engine = new MonitorEngine(() => Config, new ScreenshotAttachmentStore(Path.Combine(AppPaths.RootDirectory, "attachments")), _log,
            new ScreenCaptureService(), new IndicatorDetector(),
            c => Visible(c) ? new WindowInfo(1, c.Nickname, 42, "Game", new RectI(0, 0, Width, Height)) : null,
            _ => new CaptureResult(CaptureStatus.Valid, Capture()),
            () => false)
        { TelegramEventClock = Clock, ImageTemplates = templates };
        Engine.EventRaised += e => { lock (_events) _events.Add(e); };
    }

    internal AppConfig Config { get; set; }
    internal MonitorEngine Engine { get; }
    internal ManualClock Clock { get; } = new();
    internal Func<GameCharacter, bool> Visible { get; set; } = _ => true;
    /// <summary>Paints the frame, which starts black.</summary>
    internal Action<byte[]> Paint { get; set; } = _ => { };

    internal static AppConfig With(params GameCharacter[] characters) =>
        new() { Profiles = [new GameProfile { Name = "Main", Windows = [.. characters] }] };

    internal Task CheckAsync() => Engine.CheckNowAsync();

    /// <summary>The interval is long enough that the loop runs only its first cycle, which this awaits.</summary>
    internal async Task StartAsync()
    {
        Config.Monitor.CheckInterval = 3600;
        var first = new TaskCompletionSource();
        Engine.RuntimeUpdated += () => first.TrySetResult();
        await Engine.StartAsync();
        await first.Task.WaitAsync(TimeSpan.FromSeconds(10));
    }

    /// <summary>The events raised since the last call.</summary>
    internal MonitorEvent[] TakeEvents()
    {
        lock (_events)
        {
            var taken = _events.ToArray();
            _events.Clear();
            return taken;
        }
    }

    internal static void Fill(byte[] frame, int left, int top, int width, int height, byte red, byte green, byte blue)
    {
        for (var y = top; y < top + height; y++)
            for (var x = left; x < left + width; x++)
            {
                var at = (y * Width + x) * 4;
                (frame[at], frame[at + 1], frame[at + 2]) = (blue, green, red);
            }
    }

    public async ValueTask DisposeAsync()
    {
        await Engine.DisposeAsync();
        await _log.DisposeAsync();
    }

    private CapturedFrame Capture()
    {
        var pixels = ArrayPool<byte>.Shared.Rent(Width * Height * 4);
        Array.Clear(pixels);
        Paint(pixels);
        return new CapturedFrame(pixels, Width, Height);
    }
}

/// <summary>A clock that moves only when a test advances it; it starts at 2026-12-01 08:00 UTC.</summary>
internal sealed class ManualClock : TimeProvider
{
    private static readonly DateTimeOffset Start = new(2026, 12, 1, 8, 0, 0, TimeSpan.Zero);
    private long _ticks = TimeSpan.TicksPerDay;
    public override long TimestampFrequency => TimeSpan.TicksPerSecond;
    public override long GetTimestamp() => _ticks;
    public override DateTimeOffset GetUtcNow() => Start + TimeSpan.FromTicks(_ticks - TimeSpan.TicksPerDay);
    internal void Advance(TimeSpan by) => _ticks += by.Ticks;
}
