using System.Globalization;
using System.Text.Json;
using GameMonitor.Models;

namespace GameMonitor.Services;

internal static class DiagnosticReportService
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    /// <summary>
    /// Writes the report to a new file only; an existing file is left as it is and the call fails
    /// with an IOException. A failed or cancelled write leaves no partial file.
    /// </summary>
    public static async Task WriteAsync(string destination, DiagnosticReport report, CancellationToken cancellationToken)
    {
        var created = false;
        try
        {
            await using var stream = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.Asynchronous);
            created = true;
            await JsonSerializer.SerializeAsync(stream, report, Json, cancellationToken);
            await stream.FlushAsync(cancellationToken);
            created = false;
        }
        finally
        {
            if (created) File.Delete(destination);
        }
    }
}

/// <summary>The figures of the diagnostics window, in the interface language; "—" when unknown.</summary>
internal sealed class DiagnosticFormatting(bool english)
{
    private const string Unknown = "—";
    private readonly CultureInfo _culture = CultureInfo.GetCultureInfo(english ? "en-US" : "ru-RU");

    public string Memory(long? bytes) => bytes is { } value ? (value / 1_048_576.0).ToString("0.0", _culture) + " MiB" : Unknown;

    public string Percent(double? value) => value is { } percent ? percent.ToString("0.#", _culture) + "%" : Unknown;

    public string Number(long? value) => value?.ToString("N0", _culture) ?? Unknown;

    public string Uptime(TimeSpan? value) => value is { } uptime ? uptime.ToString(@"d\.hh\:mm\:ss", _culture) : Unknown;

    public string Duration(TimeSpan? value) =>
        value is { } duration ? duration.TotalMilliseconds.ToString("0.#", _culture) + (english ? " ms" : " мс") : Unknown;
}
