using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GameMonitor.Models;

/// <summary>Per-trigger state for the "image appears in monitored area" feature:
/// which template counts as a hit, how it is compared and what to do about it.</summary>
/// <remarks>
/// Stored as the nested ``image_trigger`` sub-object with snake_case keys.
/// A sub-object that cannot be read into this shape is kept verbatim in
/// <see cref="Unreadable"/> and written back unchanged.
/// </remarks>
[JsonConverter(typeof(Converter))]
public sealed record ImageTriggerConfig
{
    public string? TemplateId { get; init; }
    /// <summary>
    /// This must stay equal to the Fields default, or a missing key and a new trigger will
    /// disagree.
    /// </summary>
    public string? ComparisonMode { get; init; } = "grayscale";
    public double MatchThreshold { get; init; } = 0.85;

    public string? TriggerMode { get; init; } = "on_appear";

    /// <summary>Whether <paramref name="mode"/> is one of the two reverse modes
    /// (``on_disappear`` / ``while_absent``).</summary>
    internal static bool IsReverseMode(string mode) =>
        mode == "on_disappear" || mode == "while_absent";

    /// <summary>Per-trigger switch for the boot/re-arm gate.</summary>
    /// <remarks>
    /// ``True`` is the default, and what every trigger without the key loads as.
    ///
    /// ``False`` is stored explicitly only when the option is turned off,
    /// so an unchanged trigger is saved without the key.
    /// </remarks>
    public bool RequireInitialPresence { get; init; } = true;

    public int CooldownSeconds { get; init; } = 30;
    public int RequiredMatches { get; init; } = 1;
    public int RequiredMisses { get; init; } = 2;

    public string NotificationText { get; init; } = "";

    /// <summary>Kept as loaded, including ``null``.</summary>
    public bool? AttachScreenshot { get; init; }

    /// <summary>The raw nested ``image_trigger`` sub-object when it cannot be
    /// parsed into the proper shape. Emitted verbatim by the converter.</summary>
    internal JsonElement? Unreadable { get; init; }

    /// <summary>Strict reader/writer for the nested sub-object: duplicate and
    /// unknown properties are rejected, and any failure preserves the whole
    /// sub-object verbatim. A successful parse returns the proper shape.</summary>
    internal sealed class Converter : JsonConverter<ImageTriggerConfig>
    {
        /// <summary>
        /// The strict settings below are used instead of the caller's options. A duplicate key, an
        /// unknown key or a wrongly typed value throws JsonException, which makes Read keep the
        /// whole sub-object verbatim.
        /// </summary>
        private static readonly JsonSerializerOptions Options = new()
        {
            AllowDuplicateProperties = false,
            UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        };

        /// <summary>
        /// These defaults are what missing keys load as. They mirror the property defaults on
        /// ImageTriggerConfig, so a change to one needs the same change to the other.
        /// </summary>
        private sealed record Fields(
            [property: JsonPropertyName("template_id")] string? TemplateId = null,
            [property: JsonPropertyName("comparison_mode")] string? ComparisonMode = "grayscale",
            [property: JsonPropertyName("match_threshold")] double MatchThreshold = 0.85,
            [property: JsonPropertyName("trigger_mode")] string? TriggerMode = "on_appear",
            [property: JsonPropertyName("cooldown_seconds")] int CooldownSeconds = 30,
            [property: JsonPropertyName("required_matches")] int RequiredMatches = 1,
            [property: JsonPropertyName("required_misses")] int RequiredMisses = 2,
            [property: JsonPropertyName("notification_text")] string? NotificationText = "",
            [property: JsonPropertyName("attach_screenshot")] bool? AttachScreenshot = null,
            [property: JsonPropertyName("require_initial_presence")]
            [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
            bool? RequireInitialPresence = null);

        public override ImageTriggerConfig Read(ref Utf8JsonReader reader, Type type, JsonSerializerOptions options)
        {
            // The document is disposed when Read returns, so the preserved element must be cloned
            // before it is stored. Otherwise it would point into freed memory.
            using var doc = JsonDocument.ParseValue(ref reader);
            // Only JsonException is caught. Any other exception escapes to the caller.
            try
            {
                // A JSON null deserializes to null rather than throwing, so it also falls through
                // and is kept verbatim as Unreadable.
                if (JsonSerializer.Deserialize<Fields>(doc.RootElement, Options) is { } f)
                    return new ImageTriggerConfig
                    {
                        TemplateId = f.TemplateId,
                        ComparisonMode = f.ComparisonMode,
                        MatchThreshold = f.MatchThreshold,
                        TriggerMode = f.TriggerMode,
                        CooldownSeconds = f.CooldownSeconds,
                        RequiredMatches = f.RequiredMatches,
                        RequiredMisses = f.RequiredMisses,
                        NotificationText = f.NotificationText,
                        AttachScreenshot = f.AttachScreenshot,
                        // Defaults on when the key is absent.
                        RequireInitialPresence = f.RequireInitialPresence ?? true,
                    };
            }
            catch (JsonException) { /* this nested object is not valid image_trigger shape */ }

            // Preserve verbatim: the sub-object is not a valid image_trigger shape.
            return new ImageTriggerConfig { Unreadable = doc.RootElement.Clone() };
        }

        public override void Write(Utf8JsonWriter writer, ImageTriggerConfig value, JsonSerializerOptions options)
        {
            // A preserved sub-object takes precedence over every other property. Any values set on
            // the record alongside it are never written.
            if (value.Unreadable is { } raw)
            {
                raw.WriteTo(writer);
                return;
            }
            // The snake_case keys come from the attributes on Fields, because the caller's naming
            // policy is not passed through.
            JsonSerializer.Serialize(writer, new Fields(
                TemplateId: value.TemplateId,
                ComparisonMode: value.ComparisonMode,
                MatchThreshold: value.MatchThreshold,
                TriggerMode: value.TriggerMode,
                CooldownSeconds: value.CooldownSeconds,
                RequiredMatches: value.RequiredMatches,
                RequiredMisses: value.RequiredMisses,
                NotificationText: value.NotificationText,
                AttachScreenshot: value.AttachScreenshot,
                // Omit the flag while it still has its default value, so an
                // untouched trigger is written without the key.
                RequireInitialPresence: value.RequireInitialPresence ? null : false), Options);
        }
    }
}
