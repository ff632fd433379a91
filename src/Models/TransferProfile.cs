/*
 * Plain records map the JSON shape of an exported profile: a profile holds a bar policy and
 * characters, each character holds freeze settings and indicators, and each indicator holds a
 * region, levels and an optional image trigger. Image templates travel beside it as PNG bytes.
 * Every property has a fixed JSON key, so renaming a C# member leaves the file format unchanged.
 * Properties marked WhenWritingNull are left out of the output when null and come back null when
 * absent.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GameMonitor.Models;

/// <summary>
/// System.Text.Json writes the Png byte array as a Base64 string and reads it back the same way.
/// </summary>
internal sealed record TransferTemplate(
    [property: JsonPropertyName("id")] Guid Id,
    [property: JsonPropertyName("png")] byte[] Png,
    [property: JsonPropertyName("name"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? DisplayName = null,
    [property: JsonPropertyName("createdAt"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] DateTimeOffset? CreatedAt = null);

/// <summary>
/// Record equality compares the Characters array by reference, so two profiles with identical
/// characters are not equal unless they share the same array instance.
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

/// <summary>
/// Nothing in the type fixes the length of Color or limits Type and Comparison to certain strings,
/// so any such check has to happen after deserialization.
/// </summary>
internal sealed record TransferIndicator(
    [property: JsonPropertyName("id")] Guid Id,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("type")] string Type,
    [property: JsonPropertyName("enabled")] bool Enabled,
    [property: JsonPropertyName("color")] int[] Color,
    [property: JsonPropertyName("tolerance")] double Tolerance,
    [property: JsonPropertyName("region")] TransferRegion Region,
    [property: JsonPropertyName("levels")] TransferLevel[] Levels,
    [property: JsonPropertyName("triggerPercent")] double TriggerPercent,
    [property: JsonPropertyName("comparison")] string Comparison,
    [property: JsonPropertyName("imageTrigger"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] ImageTriggerConfig? ImageTrigger = null);

/// <summary>
/// The rectangle is stored as its top-left corner plus a width and height, not as two corners.
/// </summary>
internal sealed record TransferRegion(
    [property: JsonPropertyName("left")] int Left,
    [property: JsonPropertyName("top")] int Top,
    [property: JsonPropertyName("width")] int Width,
    [property: JsonPropertyName("height")] int Height);

internal sealed record TransferLevel(
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("emoji")] string Emoji,
    [property: JsonPropertyName("threshold")] double Threshold,
    [property: JsonPropertyName("photo")] bool Photo);

/// <summary>
/// Why an export or import failed; the name is what the transfer diagnostic shows.
/// </summary>
internal enum ProfileTransferError
{
    /// <summary>
    /// Data is the first member, so it has the value 0 and is what default(ProfileTransferError)
    /// returns.
    /// </summary>
    Data,
    Format,
    Version,
    Size,
    DuplicateCharacter,
    DuplicateIndicator,
    IndicatorSettings,
    TemplateLink,
    TemplateMissing,
    TemplateCorrupt,
    TemplateAccess,
    Serialization,
    Write,
}
