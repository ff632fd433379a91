/*
 * Supplies the app's on-disk locations under the roaming AppData folder, a display version string
 * derived from assembly attributes, and a per-user Windows Run-key autostart switch. It also holds
 * the runtime data types the monitor works with. CapturedFrame owns a pixel buffer that Dispose
 * returns to the shared ArrayPool, and can turn it into a frozen WPF bitmap. CardOrderStore keeps
 * card order in memory and on disk, and callers are expected to call Load before Synchronize, Sort
 * or Swap. CharacterCheck and IndicatorState carry mutable per-character and per-indicator
 * tracking, and each CharacterCheck owns a cancellation lifetime that Retire ends.
 */
using GameMonitor.Models;
using System.Buffers;
using System.Collections.Concurrent;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Media.Imaging;
using Microsoft.Win32;

namespace GameMonitor.Services;

public static class AppPaths
{
    /// <summary>
    /// Computed once at type initialization, while the derived paths below are rebuilt on each
    /// access, for example RootDirectory\logs\game_monitor.log.
    /// </summary>
    public static string RootDirectory { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "GameMonitor");

    public static string ConfigPath => Path.Combine(RootDirectory, "config.json");
    public static string SecretsPath => Path.Combine(RootDirectory, "secrets.dat");
    public static string HistoryPath => Path.Combine(RootDirectory, "history.json");
    public static string LogsDirectory => Path.Combine(RootDirectory, "logs");
    public static string LogPath => Path.Combine(LogsDirectory, "game_monitor.log");
    public static string CrashLogPath => Path.Combine(LogsDirectory, "game_monitor_crash.log");
    public static string ScreenshotDirectory => Path.Combine(RootDirectory, "screenshots");

    /// <summary>
    /// Directory.CreateDirectory does nothing for folders that already exist, so this can run on
    /// every start.
    /// </summary>
    public static void EnsureDirectories()
    {
        Directory.CreateDirectory(RootDirectory);
        Directory.CreateDirectory(LogsDirectory);
        Directory.CreateDirectory(ScreenshotDirectory);
    }
}

public static class AppVersion
{
    /// <summary>
    /// Turns a prerelease suffix into readable text, for example "1.2.0-rc.3" becomes "1.2.0 RC3"
    /// (index 5, tail "3"); versions without "-rc." pass through unchanged.
    /// </summary>
    public static string Display
    {
        get
        {
            var current = Current;
            var index = current.IndexOf("-rc.", StringComparison.Ordinal);
            return index < 0 ? current : current[..index] + " RC" + current[(index + 4)..];
        }
    }

    public static string Current
    {
        get
        {
            // Build metadata after '+' is dropped, so "1.2.0-rc.3+abc" becomes "1.2.0-rc.3".
            var informational = typeof(AppVersion).Assembly
                .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
                ?.Split('+', StringSplitOptions.None)[0];
            var assembly = typeof(AppVersion).Assembly.GetName().Version;
            if (assembly is null) return "unknown";
            var stable = $"{assembly.Major}.{assembly.Minor}.{assembly.Build}";
            // The informational version is used only when it is a prerelease of the same
            // Major.Minor.Build; otherwise the three-part stable version is returned and the
            // revision is dropped.
            return informational?.StartsWith(stable + "-", StringComparison.Ordinal) == true
                ? informational
                : stable;
        }
    }
}

public sealed class AutoStartService
{
    public void Apply(bool enabled)
    {
        const string runKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        const string valueName = "mivitec.GameMonitor";
        // Opens the current user's Run key for writing and creates it if it is missing, so no
        // administrator rights are involved.
        using var key = Registry.CurrentUser.OpenSubKey(runKey, true) ?? Registry.CurrentUser.CreateSubKey(runKey, true);
        if (enabled)
        {
            var executablePath = Environment.ProcessPath
                ?? throw new InvalidOperationException(LocalizationService.T("Не удалось определить путь Game Monitor."));
            // The path is quoted so that an install folder containing spaces is read as a single
            // command.
            key.SetValue(valueName, $"\"{executablePath}\"");
        }
        else
        {
            // Passing false makes removal a no-op when the value is already absent.
            key.DeleteValue(valueName, false);
        }
    }
}

/// <summary>
/// Wraps a 32-bit BGR frame, 4 bytes per pixel. Dispose hands the array to
/// ArrayPool&lt;byte&gt;.Shared, so callers must not use Pixels afterwards; it then throws
/// ObjectDisposedException.
/// </summary>
public sealed class CapturedFrame : IDisposable
{
    private byte[]? _pixels;

    public int Width { get; }
    public int Height { get; }
    public int Stride { get; }
    public byte[] Pixels => _pixels ?? throw new ObjectDisposedException(nameof(CapturedFrame));

    internal CapturedFrame(byte[] pixels, int width, int height)
    {
        _pixels = pixels;
        Width = width;
        Height = height;
        // checked makes an oversized width throw OverflowException instead of wrapping to a bad
        // stride.
        Stride = checked(width * 4);
    }

    public BitmapSource ToBitmapSource()
    {
        // For a 1920x1080 frame the stride is 7680 and frameBytes is 8,294,400.
        var frameBytes = checked(Stride * Height);
        var pixels = Pixels;
        if (pixels.Length != frameBytes)
        {
            // Rent often returns a larger shared array. Copy only the completed frame so a later
            // frame cannot change preview bytes now owned by WPF's immutable bitmap.
            var exactPixels = new byte[frameBytes];
            Buffer.BlockCopy(pixels, 0, exactPixels, 0, frameBytes);
            pixels = exactPixels;
        }

        var bitmap = BitmapSource.Create(Width, Height, 96, 96,
            System.Windows.Media.PixelFormats.Bgr32, null, pixels, Stride);
        // Freezing makes the bitmap immutable, which lets it be used from threads other than the
        // one that created it.
        bitmap.Freeze();
        return bitmap;
    }

    public void Dispose()
    {
        // The exchange lets only one caller receive the array, so repeated or concurrent Dispose
        // calls return it to the pool once.
        var pixels = Interlocked.Exchange(ref _pixels, null);
        if (pixels is not null) ArrayPool<byte>.Shared.Return(pixels);
    }
}

// Persists the drag-and-drop order of character cards inside each profile.
internal sealed class CardOrderStore
{
    private readonly string _path;
    /// <summary>
    /// _order is the live order, and _saved is the last order written successfully; comparing the
    /// two avoids needless writes.
    /// </summary>
    private Guid[] _order;
    private Guid[] _saved;

    public CardOrderStore(string path)
    {
        _path = path;
        _order = [];
        _saved = [];
    }

    /// <summary>
    /// The file holds one "D"-format GUID per line. Files over 1 MiB and any unparsable, empty or
    /// duplicate line throw InvalidDataException, and a missing file leaves the order empty. The
    /// fields are assigned only after the whole file parses.
    /// </summary>
    public void Load()
    {
        var values = new List<Guid>();
        var seen = new HashSet<Guid>();
        try
        {
            using var stream = File.OpenRead(_path);
            if (stream.Length > 1024 * 1024) throw new InvalidDataException("The card order file is too large.");
            using var reader = new StreamReader(stream);
            string? line;
            while ((line = reader.ReadLine()) is not null)
            {
                if (!Guid.TryParseExact(line, "D", out var id) || id == Guid.Empty || !seen.Add(id))
                    throw new InvalidDataException("The card order file contains an invalid ID.");
                values.Add(id);
            }
        }
        catch (FileNotFoundException) { return; }
        // Sharing one array is possible because the arrays are later replaced, never changed in
        // place (Swap clones first).
        _saved = _order = values.ToArray();
    }

    /// <summary>
    /// Example: _order [A,B,C], configured [C,A,D,E], insertAfter A, added E. B is dropped, giving
    /// [A,C], then E is inserted after A to give [A,E,C], then the remaining D is appended to give
    /// [A,E,C,D].
    /// </summary>
    public void Synchronize(IEnumerable<Guid> configured, Guid insertAfter = default, Guid added = default)
    {
        var current = configured.Where(id => id != Guid.Empty).Distinct().ToArray();
        var available = current.ToHashSet();
        // Remove both filters and consumes, so whatever stays in available is configured but not
        // yet ordered.
        var order = _order.Where(available.Remove).ToList();

        // Preserve the position of an explicitly added card right after the given card.
        var insert = insertAfter == Guid.Empty ? -1 : order.IndexOf(insertAfter);
        // If insertAfter is not ordered, or added was already placed, the added card simply joins
        // the appended tail.
        if (insert >= 0 && available.Remove(added)) order.Insert(insert + 1, added);

        order.AddRange(current.Where(available.Contains));
        _order = order.ToArray();
        // _order is updated before writing, so a failed write leaves _saved stale and a later
        // Synchronize writes again.
        if (!_order.AsSpan().SequenceEqual(_saved)) Persist(_order);
    }

    public IEnumerable<T> Sort<T>(IEnumerable<T> items, Func<T, Guid> id)
    {
        var positions = _order.Select((key, index) => (key, index)).ToDictionary(
            pair => pair.key, pair => pair.index);
        // Unknown ids sort last with int.MaxValue, and OrderBy is stable, so they keep their input
        // order.
        return items.OrderBy(item => positions.GetValueOrDefault(id(item), int.MaxValue));
    }

    public bool Swap(Guid first, Guid second)
    {
        if (first == second) return false;
        var firstIndex = Array.IndexOf(_order, first);
        var secondIndex = Array.IndexOf(_order, second);
        if (firstIndex < 0 || secondIndex < 0) return false;
        // The clone is written first and _order replaced only afterwards, so a failed write leaves
        // the in-memory order untouched.
        var updated = (Guid[])_order.Clone();
        (updated[firstIndex], updated[secondIndex]) = (updated[secondIndex], updated[firstIndex]);
        Persist(updated);
        _order = updated;
        return true;
    }

    private void Persist(Guid[] order)
    {
        var temporary = _path + ".tmp";
        try
        {
            // The order is written to a temporary file and moved over the target, so readers see
            // either the old file or the complete new one.
            using (var stream = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None))
            using (var writer = new StreamWriter(stream, Encoding.ASCII, -1, true))
            {
                foreach (var id in order) writer.WriteLine(id.ToString("D"));
                writer.Flush();
                // Flush(true) pushes data to storage before the rename.
                stream.Flush(true);
            }
            File.Move(temporary, _path, true);
            _saved = order;
        }
        finally { try { File.Delete(temporary); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { } }
    }
}

public sealed class IndicatorState
{
    public double? LastValue { get; set; }
    public int LowChecks { get; set; }
    public int RecoveryChecks { get; set; }
    public string? ActiveLevel { get; set; }
    public double? ActiveThreshold { get; set; }
    public string? ActiveComparison { get; set; }
    public bool TriggerActive { get; set; }
    internal AlarmRepeat? Repeat { get; set; }
    internal TelegramAlertDelivery? Alert { get; set; }
}

internal sealed class ScreenshotCooldown
{
    public DateTime LastAttempt { get; set; }
}

/// <summary>
/// Per-character monitoring state, with a private CancellationTokenSource whose token marks this
/// check's lifetime.
/// </summary>
internal sealed class CharacterCheck
{
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// Concurrency level 1, initial capacity 4, ordinal keys.
    /// </summary>
    public ConcurrentDictionary<string, IndicatorState> Indicators { get; } = new(1, 4, StringComparer.Ordinal);
    internal ConcurrentDictionary<string, ImageTriggerState> Images { get; init; } = new(StringComparer.Ordinal);
    public byte[]? PreviousSample;
    public DateTime LastChange;
    public bool FreezeNotified;

    public CharacterCheck(ScreenshotCooldown media)
    {
        Media = media;
        // The token is copied here because reading Token from a disposed source throws, while this
        // copy stays usable after Retire disposes it.
        Token = _lifetime.Token;
    }

    public CancellationToken Token { get; }
    public ScreenshotCooldown Media { get; }
    internal DateTimeOffset? LastSuccessfulReading { get; set; }
    public DateTime? MissingSince { get; set; }
    public bool MissingNotified { get; set; }
    internal CaptureAvailability? CaptureAvailability { get; set; }

    /// <summary>
    /// Clears the frozen-frame tracking fields together.
    /// </summary>
    public void ResetVisual()
    {
        PreviousSample = null;
        LastChange = default;
        FreezeNotified = false;
    }

    // Capture only the generation object. An edit between this call and asynchronous delivery can
    // therefore retire the exactly captured old generation, never the current successor.
    public void Retire() => Retire(_lifetime);

    /// <summary>
    /// The task is discarded, so callbacks run without blocking the caller; AggregateException from
    /// them is ignored and the source is always disposed.
    /// </summary>
    internal static void Retire(CancellationTokenSource lifetime) => _ = CancelAsync(lifetime);

    private static async Task CancelAsync(CancellationTokenSource lifetime)
    {
        try { await lifetime.CancelAsync().ConfigureAwait(false); }
        catch (AggregateException) { }
        finally { lifetime.Dispose(); }
    }
}
