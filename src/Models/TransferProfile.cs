using System.Text.Json;
using System.Text.Json.Serialization;

namespace GameMonitor.Models;

/// <summary>
/// The byte[] image is written as a Base64 string. Name and creation time are omitted when null,
/// and files lacking them read back as null.
/// </summary>
internal sealed record TransferTemplate(
    [property: JsonPropertyName("id")] Guid Id,
    [property: JsonPropertyName("png")] byte[] Png,
    [property: JsonPropertyName("name"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? DisplayName = null,
    [property: JsonPropertyName("createdAt"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] DateTimeOffset? CreatedAt = null);

/// <summary>
/// JSON names are fixed by attribute, so C# members can be renamed freely; changing a JSON name
/// stops existing exports from reading.
/// </summary>
internal sealed record TransferProfile(
    [property: JsonPropertyName("id")] Guid Id,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("enabled")] bool Enabled,
    [property: JsonPropertyName("barConfirmation")] TransferBarPolicy BarConfirmation,
    [property: JsonPropertyName("characters")] TransferCharacter[] Characters);

internal sealed record TransferBarPolicy(
    [property: JsonPropertyName("alarmChecks")] int AlarmChecks,
    [property: JsonPropertyName("recoveryChecks")] int RecoveryChecks,
    [property: JsonPropertyName("hysteresis")] double Hysteresis);

internal sealed record TransferCharacter(
    [property: JsonPropertyName("id")] Guid Id,
    [property: JsonPropertyName("nickname")] string Nickname,
    [property: JsonPropertyName("enabled")] bool Enabled,
    [property: JsonPropertyName("freeze")] TransferFreeze Freeze,
    [property: JsonPropertyName("indicators")] TransferIndicator[] Indicators);

internal sealed record TransferFreeze(
    [property: JsonPropertyName("enabled")] bool Enabled,
    [property: JsonPropertyName("seconds")] double Seconds,
    [property: JsonPropertyName("minimumChangePercent")] double MinimumChangePercent);
