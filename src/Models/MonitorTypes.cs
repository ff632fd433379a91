/*
 * Shared data shapes for the monitor: an integer rectangle with clamped size and array conversion,
 * a window description, an event that carries notification text plus internal delivery and
 * cancellation state, a JSON-serialized history row, and records holding configuration pairs and
 * their backups as raw byte images. These types hold data only and keep no shared state.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;

namespace GameMonitor.Models;

public readonly record struct RectI(int Left, int Top, int Right, int Bottom)
{
    /// <summary>
    /// Width and Height clamp negative spans to zero, so a rectangle with Left 10 and Right 4
    /// reports Width 0 rather than -6.
    /// </summary>
    public int Width => Math.Max(0, Right - Left);
    public int Height => Math.Max(0, Bottom - Top);
    public int[] ToArray() => new[] { Left, Top, Right, Bottom };
    /// <summary>
    /// Reads the first four entries in the same order ToArray writes them and ignores any extras; a
    /// null array or one with fewer than four items gives null, so {1, 2, 3} yields no rectangle.
    /// </summary>
    public static RectI? FromArray(int[]? v) => v is { Length: >= 4 } ? new RectI(v[0], v[1], v[2], v[3]) : null;
}

public sealed record WindowInfo(nint Hwnd, string Title, int Pid, string ClassName, RectI ClientRect);

public sealed class MonitorEvent
{
    public string Title { get; init; } = "";
    public string Body { get; init; } = "";
    public string? PhotoPath { get; init; }
    public string? Nickname { get; init; }
    internal GameMonitor.Services.ScreenshotAttachment? Attachment { get; init; }
    internal string? ArchivedScreenshot { get; init; }
    /// <summary>
    /// Three separate token scopes; a token left at its default can never be cancelled.
    /// </summary>
    internal CancellationToken CharacterLifetime { get; init; }
    internal CancellationToken DeliveryLifetime { get; init; }
    internal CancellationToken RunLifetime { get; init; }
    internal bool ManualTelegram { get; init; }
    internal bool TelegramOnly { get; init; }
    internal bool HistoryOnly { get; init; }
    internal long? NotificationEpoch { get; init; }
    internal GameMonitor.Services.TelegramAlertDelivery? AlertDelivery { get; init; }
    internal GameMonitor.Services.TelegramAlertReplay? AlertReplay { get; init; }
    internal GameMonitor.Services.TelegramNotice? TelegramDetails { get; init; }
    public bool SendAsDocument { get; init; }
    /// <summary>
    /// Stamped from the local clock when the object is built unless an initializer supplies a time.
    /// </summary>
    public DateTime Created { get; init; } = DateTime.Now;
}

public sealed class HistoryItem
{
    /// <summary>
    /// Defaults to local construction time; a deserialized row that contains a Time value takes
    /// that value instead.
    /// </summary>
    public DateTime Time { get; set; } = DateTime.Now;
    public string Title { get; set; } = "";
    public string Body { get; set; } = "";
    public string? Nickname { get; set; }
    // Optional fields; null values are not written, so older rows stay
    // unchanged on disk.
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? EventKind { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? IndicatorValue { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? CharacterId { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? IndicatorId { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? UserText { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ArchivedScreenshot { get; set; }
}

/// <summary>
/// In-memory snapshot of the public-config/secrets pair as raw byte images.
/// </summary>
internal sealed record ConfigPairSnapshot(
    byte[] Config,
    byte[] Secrets,
    bool ProtectedConfig = false)
{
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public byte[]? BackupRollback { get; init; }
}

/// <summary>
/// Versioned configuration payload together with its digest.
/// </summary>
internal sealed record ConfigPairEnvelope(int Version, byte[] Payload, byte[] Digest);

/// <summary>
/// In-memory backup rollback data: prior byte images of the pair and its
/// mirror, and whether a clear receipt existed.
/// </summary>
internal sealed record ConfigPairBackupRollback(
    byte[] Pair,
    byte[] Mirror,
    bool HadClearReceipt);
