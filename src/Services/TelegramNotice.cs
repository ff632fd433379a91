using System;
using System.Net.Http;
using System.Net.Security;
using System.Text.Json;
using GameMonitor.ViewModels;

namespace GameMonitor.Services;

/// <summary>
/// Value has no default, so callers must pass it, even as null.
/// </summary>
internal sealed record TelegramNotice(
    TelegramNoticeKind Kind,
    Guid Character,
    string Nickname,
    string Profile,
    string Indicator,
    double? Value,
    string? Level = null,
    string? Comparison = null,
    double? Threshold = null,
    TimeSpan? UnavailableFor = null,
    string? IndicatorId = null,
    string? UserText = null);

/// <summary>
/// Record equality compares Characters by array reference, so snapshots holding equal but separate
/// arrays are unequal.
/// </summary>
internal sealed record TelegramStatusView(
    bool Running,
    DateTimeOffset? LastCheck,
    TelegramCharacterView[] Characters,
    Guid PauseScope = default,
    string? ProfileName = null,
    TelegramNotificationState Notifications = default);

/// <summary>
/// The name is also what the history keeps as the event kind.
/// </summary>
internal enum TelegramNoticeKind
{
    BarAlarm,
    BarRecovery,
    ColorAlarm,
    ColorRecovery,
    CaptureLost,
    CaptureRestored,
    AlarmRepeat,
    ImageAlarm,
    /// <summary>A confirmed image disappeared.</summary>
    ImageDisappearance,
    /// <summary>The image is absent with no confirmed presence before.</summary>
    ImageAbsence,
    ImagePresenceRepeat,
    ImageAbsenceRepeat,
}
