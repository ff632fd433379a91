/*
 * Samples handle counts and memory figures for a subset of running processes and appends them as
 * CSV rows to a log file, once right after start and then once a minute. Start launches one
 * background loop, and SetEnabled toggles a shared flag. The loop reads that flag before each
 * sample, and Collect reads it again before writing, so switching it off mid-sample drops that
 * batch. Each sample writes at most 24 rows. The file is renamed to ".old" once it passes 20 MiB.
 * DisposeAsync cancels the loop and waits for it to finish.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;

namespace GameMonitor.Services;

public sealed class ResourceTelemetryService : IAsyncDisposable
{
    private readonly CancellationTokenSource _cts = new();
    private Task? _worker;
    private readonly string _path = Path.Combine(AppPaths.LogsDirectory, "resource_metrics_v2.csv");
    /// <summary>
    /// Stored as an int so it can go through Volatile.Read/Write: 1 means enabled, 0 disabled.
    /// </summary>
    private int _enabled;
    /// <summary>
    /// 20 MiB. It is checked only before each append, so the file can grow past it by one batch.
    /// </summary>
    private const long MaxFileSize = 20 * 1024 * 1024;
    public void SetEnabled(bool enabled)
    {
        Volatile.Write(ref _enabled, enabled ? 1 : 0);
    }

    public bool Enabled => Volatile.Read(ref _enabled) != 0;

    public void Start()
    {
        // Later calls return without starting a second loop.
        if (_worker is not null)
        {
            return;
        }

        _worker = Task.Run(() => RunAsync(_cts.Token));
    }

    private async Task RunAsync(CancellationToken ct)
    {
        try
        {
            // Samples once immediately so the first row does not wait a full minute.
            if (Enabled)
            {
                Collect();
            }

            using var timer = new PeriodicTimer(TimeSpan.FromMinutes(1));
            // The timer throws OperationCanceledException on cancellation, and the filter below
            // swallows only that case.
            while (await timer.WaitForNextTickAsync(ct))
            {
                if (Enabled)
                {
                    Collect();
                }
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
        }
        catch (Exception error)
        {
            // Any other failure is logged and ends the loop, so no further samples are taken.
            CrashDiagnostics.Write("ResourceTelemetry", error);
        }
    }

    private void Collect()
    {
        if (!Enabled)
        {
            return;
        }

        try
        {
            AppPaths.EnsureDirectories();
            if (File.Exists(_path) && new FileInfo(_path).Length > MaxFileSize)
            {
                // Overwrites any existing ".old" file, so only one previous generation is kept.
                File.Move(_path, _path + ".old", true);
            }
            // Checked after rotation so the new file gets the header row.
            bool exists = File.Exists(_path);
            var lines = new List<string>();
            if (!exists)
            {
                lines.Add("timestamp,process,pid,handles,gdi,user,private_mb,threads,managed_mb,heap_mb,working_set_mb");
            }

            string timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            var processes = new List<(Process Process, int Handles)>();
            int myId = Environment.ProcessId;
            // Processes whose HandleCount throws (exited or inaccessible) are disposed at once and
            // left out. Every process added to the list is disposed in the finally block below.
            foreach (Process process in Process.GetProcesses())
            {
                try
                {
                    processes.Add((process, process.HandleCount));
                }
                catch
                {
                    process.Dispose();
                }
            }
            try
            {
                // Takes always-tracked processes plus the 8 with the most handles, drops duplicate
                // PIDs by keeping the first entry, sorts by handle count and keeps 24. Because the
                // cap comes last, an always-tracked process with few handles can still be dropped
                // when more than 24 candidates exist.
                foreach (var item in processes
                    .Where(x => ShouldAlwaysTrack(x.Process, myId))
                    .Concat(processes.OrderByDescending(x => x.Handles).Take(8))
                    .GroupBy(x => x.Process.Id)
                    .Select(x => x.First())
                    .OrderByDescending(x => x.Handles)
                    .Take(24))
                {
                    Process p = item.Process;
                    int handleCount = item.Handles;
                    try
                    {
                        // The CSV has no quoting, so commas and quotes are replaced to keep the
                        // field count fixed.
                        string process = p.ProcessName.Replace(',', '_').Replace('"', '_');
                        uint? gdi = ProcessResourceSampler.ReadGuiResources(p, 0);
                        uint? user = ProcessResourceSampler.ReadGuiResources(p, 1);
                        // Bytes to MiB with one decimal, for example 157286400 bytes gives
                        // "150.0".
                        string privateMb = (p.PrivateMemorySize64 / 1048576.0).ToString("F1", CultureInfo.InvariantCulture);
                        int threads = p.Threads.Count;
                        string managedMb = "";
                        string heapMb = "";
                        // Managed and GC heap sizes are only available for this process, so other
                        // rows leave these two fields empty.
                        if (p.Id == myId)
                        {
                            managedMb = (GC.GetTotalMemory(false) / 1048576.0).ToString("F1", CultureInfo.InvariantCulture);
                            var gc = GC.GetGCMemoryInfo();
                            heapMb = (gc.HeapSizeBytes / 1048576.0).ToString("F1", CultureInfo.InvariantCulture);
                        }
                        string working = (p.WorkingSet64 / 1048576.0).ToString("F1", CultureInfo.InvariantCulture);
                        // A null gdi or user value is written as an empty field.
                        lines.Add($"{timestamp},{process},{p.Id},{handleCount},{gdi},{user},{privateMb},{threads},{managedMb},{heapMb},{working}");
                    }
                    catch
                    {
                        // Exited process or insufficient privileges; never disturb monitoring.
                    }
                }
            }
            finally
            {
                foreach (var item in processes)
                {
                    item.Process.Dispose();
                }
            }
            // Rechecked so that disabling during a sample discards the batch instead of writing
            // it.
            if (Enabled)
            {
                File.AppendAllLines(_path, lines, Encoding.UTF8);
            }
        }
        catch (Exception error)
        {
            // The error is logged and the loop continues with the next tick.
            CrashDiagnostics.Write("ResourceTelemetry.Collect", error);
        }
    }

    /// <summary>
    /// Matches this process by PID and other processes by a fixed list of name checks. ProcessName
    /// throws for exited processes, which then count as not tracked.
    /// </summary>
    private static bool ShouldAlwaysTrack(Process process, int ownPid)
    {
        try
        {
            if (process.Id == ownPid)
            {
                return true;
            }
            string name = process.ProcessName;
            return name.Equals("explorer", StringComparison.OrdinalIgnoreCase) ||
                   name.Contains("4game", StringComparison.OrdinalIgnoreCase) ||
                   name.Contains("lineage", StringComparison.OrdinalIgnoreCase) ||
                   name.Contains("parsec", StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    public async ValueTask DisposeAsync()
    {
        _cts.Cancel();
        if (_worker is not null)
        {
            // RunAsync catches its own exceptions; the catch here only covers cancellation
            // surfacing.
            try { await _worker; }
            catch (OperationCanceledException) { }
        }

        // Disposed only after the worker has finished, so the loop never touches a disposed token
        // source.
        _cts.Dispose();
    }
}
