namespace GameMonitor.Services;

/// <summary>
/// Appends critical errors to the crash log, whatever the disk-logging setting. It is called from
/// catch blocks and from the log writer itself, so it never throws and never logs through
/// LogService.
/// </summary>
internal static class CrashDiagnostics
{
    private const long MaxBytes = 2 * 1024 * 1024;
    private static readonly object Sync = new();

    public static void Write(string source, Exception error) => Write(source, error.ToString());

    public static void Write(string source, string message)
    {
        try
        {
            lock (Sync)
            {
                Directory.CreateDirectory(AppPaths.LogsDirectory);
                var path = AppPaths.CrashLogPath;
                if (File.Exists(path) && new FileInfo(path).Length >= MaxBytes)
                    File.Move(path, path + ".old", overwrite: true);
                File.AppendAllText(path, $"[{DateTime.Now:dd.MM.yyyy HH:mm:ss}] {source}: {message}{Environment.NewLine}");
            }
        }
        catch
        {
        }
    }
}
