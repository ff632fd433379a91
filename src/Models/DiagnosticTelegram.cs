/*
 * Immutable records form a diagnostic snapshot for JSON output. DiagnosticTelegram nests an
 * optional DiagnosticTelegramConnection, which in turn nests three DiagnosticLatency values. Each
 * property's JSON key is fixed by its JsonPropertyName attribute rather than by the serializer's
 * naming policy.
 */
using System;
using System.Text.Json.Serialization;

namespace GameMonitor.Models;

/// <summary>
/// Connection defaults to null, and its WhenWritingNull condition then drops the "connection" key
/// entirely, whereas a null Pending is still written as null.
/// </summary>
internal sealed record DiagnosticTelegram(
    [property: JsonPropertyName("enabled")] bool Enabled,
    [property: JsonPropertyName("pending")] int? Pending,
    [property: JsonPropertyName("capacity")] int Capacity,
    [property: JsonPropertyName("droppedOnOverflow")] long DroppedOnOverflow,
    [property: JsonPropertyName("senderRunning")] bool SenderRunning,
    [property: JsonPropertyName("pollerRunning")] bool PollerRunning,
    [property: JsonPropertyName("connection"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    DiagnosticTelegramConnection? Connection = null);

/// <summary>
/// Every nullable member here, such as LastRetryAfterSeconds, LastSuccessUtc and LastRoute, carries
/// no ignore condition and is written as JSON null when unset.
/// </summary>
internal sealed record DiagnosticTelegramConnection(
    [property: JsonPropertyName("httpSuccesses")] long HttpSuccesses,
    [property: JsonPropertyName("httpFailures")] long HttpFailures,
    [property: JsonPropertyName("http429")] long Http429,
    [property: JsonPropertyName("retries")] long Retries,
    [property: JsonPropertyName("pollRetries")] long PollRetries,
    [property: JsonPropertyName("lastRetryAfterSeconds")] double? LastRetryAfterSeconds,
    [property: JsonPropertyName("commandOverflows")] long CommandOverflows,
    [property: JsonPropertyName("lastSuccessUtc")] DateTimeOffset? LastSuccessUtc,
    [property: JsonPropertyName("lastRoute")] string? LastRoute,
    [property: JsonPropertyName("fastQueueLocal")] DiagnosticLatency FastQueueLocal,
    [property: JsonPropertyName("callbackAcknowledgement")]
    DiagnosticLatency CallbackAcknowledgement,
    [property: JsonPropertyName("notificationSend")] DiagnosticLatency NotificationSend);

/// <summary>
/// SampleCount is a plain int, while the average and maximum are nullable.
/// </summary>
internal sealed record DiagnosticLatency(
    [property: JsonPropertyName("sampleCount")] int SampleCount,
    [property: JsonPropertyName("averageMilliseconds")] double? AverageMilliseconds,
    [property: JsonPropertyName("maximumMilliseconds")] double? MaximumMilliseconds);

/// <summary>
/// None of the other records here references this one.
/// </summary>
internal sealed record DiagnosticErrors(
    [property: JsonPropertyName("monitorCycleFailures")] long MonitorCycleFailures,
    [property: JsonPropertyName("detailedCategoriesAvailable")] bool DetailedCategoriesAvailable);
