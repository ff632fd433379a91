/*
 * Immutable records that form a versioned diagnostic snapshot, serialized to JSON with fixed
 * camelCase names set by JsonPropertyName. The top record nests one record per section, and each
 * section record's fields become that JSON object's properties. Renaming a C# property leaves the
 * JSON key unchanged.
 */
using System;
using System.Text.Json.Serialization;

namespace GameMonitor.Models;

/// <summary>
/// Privacy-oriented snapshot for user diagnosis and support.
/// Process identifiers, character names, windows, and executable paths are intentionally omitted.
/// </summary>
internal sealed record DiagnosticReport(
    [property: JsonPropertyName("schemaVersion")] int SchemaVersion,
    [property: JsonPropertyName("createdUtc")] DateTimeOffset CreatedUtc,
    [property: JsonPropertyName("application")] DiagnosticApplication Application,
    [property: JsonPropertyName("process")] DiagnosticProcess Process,
    [property: JsonPropertyName("monitor")] DiagnosticMonitor Monitor,
    [property: JsonPropertyName("telegram")] DiagnosticTelegram Telegram,
    [property: JsonPropertyName("errors")] DiagnosticErrors Errors);

/// <summary>
/// Every field is a non-nullable string, so each application detail is always written as a JSON
/// string value.
/// </summary>
internal sealed record DiagnosticApplication(
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("version")] string Version,
    [property: JsonPropertyName("buildConfiguration")] string BuildConfiguration,
    [property: JsonPropertyName("processArchitecture")] string ProcessArchitecture,
    [property: JsonPropertyName("windowsVersion")] string WindowsVersion);

/// <summary>
/// Every metric is nullable, so any single value can be absent without dropping the section; with
/// default serializer options an absent value is written as JSON null.
/// </summary>
internal sealed record DiagnosticProcess(
    [property: JsonPropertyName("workingSetBytes")] long? WorkingSetBytes,
    [property: JsonPropertyName("privateBytes")] long? PrivateBytes,
    [property: JsonPropertyName("cpuPercent")] double? CpuPercent,
    [property: JsonPropertyName("handles")] int? Handles,
    [property: JsonPropertyName("gdiObjects")] uint? GdiObjects,
    [property: JsonPropertyName("userObjects")] uint? UserObjects,
    [property: JsonPropertyName("uptimeSeconds")] double? UptimeSeconds);

/// <summary>
/// Only the last cycle duration is nullable. The counters are plain numbers and always serialize as
/// values, so a zero count is written as 0 rather than null.
/// </summary>
internal sealed record DiagnosticMonitor(
    [property: JsonPropertyName("running")] bool Running,
    [property: JsonPropertyName("profiles")] int Profiles,
    [property: JsonPropertyName("characters")] long Characters,
    [property: JsonPropertyName("enabledCharacters")] long EnabledCharacters,
    [property: JsonPropertyName("pausedCharacters")] long PausedCharacters,
    [property: JsonPropertyName("barIndicators")] long BarIndicators,
    [property: JsonPropertyName("colorTriggerIndicators")] long ColorTriggerIndicators,
    [property: JsonPropertyName("completedCycles")] long CompletedCycles,
    [property: JsonPropertyName("lastCycleMilliseconds")] double? LastCycleMilliseconds);
