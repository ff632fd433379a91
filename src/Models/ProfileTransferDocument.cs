using System.Text.Json.Serialization;

namespace GameMonitor.Models;

/// <summary>Self-contained JSON document produced by profile export (and consumed by the matching import), with camelCase keys. Templates are written only when they are exported together with the profiles.</summary>
internal sealed record ProfileTransferDocument(
    [property: JsonPropertyName("format")] string Format,
    [property: JsonPropertyName("schemaVersion")] int SchemaVersion,
    [property: JsonPropertyName("appVersion")] string AppVersion,
    [property: JsonPropertyName("profiles")] TransferProfile[] Profiles,
    [property: JsonPropertyName("templates")]
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    TransferTemplate[]? Templates = null);
