/*
 * Samples the current process's memory, CPU, handle count, GDI and USER object counts and uptime
 * into one snapshot, and reports any metric that cannot be read as null. CPU use is a delta
 * between successive Read calls, so the sampler keeps the previous processor time and timestamp.
 * The first call, and any call after a failed CPU read, gives no CPU value.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace GameMonitor.Services;

internal sealed class ProcessResourceSampler : IDisposable
{
    private const uint guiGdiObjects = 0;
    private const uint guiUserObjects = 1;

    private readonly Process _process = Process.GetCurrentProcess();
    private (TimeSpan Cpu, long Timestamp)? _lastCpu;

    [DllImport("user32.dll", EntryPoint = "GetGuiResources", SetLastError = true)]
    private static extern uint GetGuiResources(nint process, uint flag);

    public ProcessResourceSnapshot Read()
    {
        // Refresh drops the cached process data so that the properties read below reflect the
        // current state.
        _process.Refresh();
        var cpuTime = TryRead(() => _process.TotalProcessorTime);
        var now = Stopwatch.GetTimestamp();
        var cpu = cpuTime is { } current && _lastCpu is { } previous
            ? CpuPercent(current - previous.Cpu, Stopwatch.GetElapsedTime(previous.Timestamp, now), Environment.ProcessorCount)
            : null;
        _lastCpu = cpuTime is null ? null : (cpuTime.Value, now);
        var started = TryRead(() => _process.StartTime.ToUniversalTime());
        var uptime = started is null ? (TimeSpan?)null : DateTime.UtcNow - started.Value;
        return new(
            TryRead(() => _process.WorkingSet64),
            TryRead(() => _process.PrivateMemorySize64),
            cpu,
            TryRead(() => _process.HandleCount),
            ReadGuiResources(_process, guiGdiObjects),
            ReadGuiResources(_process, guiUserObjects),
            uptime >= TimeSpan.Zero ? uptime : null);
    }

    /// <summary>
    /// Averages utilisation across all cores. For example, 2 s of CPU over 1 s elapsed on 4 cores
    /// gives 100*2/1/4 = 50. Results are clamped to 0–100, and invalid inputs give null.
    /// </summary>
    internal static double? CpuPercent(TimeSpan processorTime, TimeSpan elapsed, int processors) =>
        elapsed <= TimeSpan.Zero || processorTime < TimeSpan.Zero || processors <= 0
            ? null
            : Math.Clamp(100d * processorTime.Ticks / elapsed.Ticks / processors, 0d, 100d);

    internal static T? TryRead<T>(Func<T> metric) where T : struct
    {
        try
        {
            return metric();
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or NotSupportedException
            or UnauthorizedAccessException or EntryPointNotFoundException or DllNotFoundException)
        {
            return null;
        }
    }

    internal static uint? ReadGuiResources(Process process, uint flag)
    {
        // Non-Windows platforms report no GUI object counts.
        if (!OperatingSystem.IsWindows()) return null;
        return TryRead(() =>
        {
            var count = GetGuiResources(process.Handle, flag);
            var error = Marshal.GetLastPInvokeError();
            // GetGuiResources returns 0 on failure, but 0 is also a valid count, so only a nonzero
            // last error marks a failure.
            if (count == 0 && error != 0)
            {
                throw new Win32Exception(error);
            }
            return count;
        });
    }

    public void Dispose() => _process.Dispose();
}

internal readonly record struct ProcessResourceSnapshot(
    long? WorkingSet,
    long? PrivateBytes,
    double? CpuPercent,
    int? Handles,
    uint? Gdi,
    uint? User,
    TimeSpan? Uptime);
