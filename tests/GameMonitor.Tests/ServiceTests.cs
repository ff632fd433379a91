/*
 * Exercises four services on their own: the log service's in-memory snapshot, its subscribers and
 * its optional disk file with rotation; the resource telemetry CSV writer; the diagnostic report
 * writer; and the GitHub update checker, which runs through a counting HTTP handler and a manual
 * clock. The log and telemetry tests share the data folder through a collection and reset it for
 * each test, so they run one after another. The update tests build a fresh checker for each case,
 * each with its own temporary cache file, so no cached result or throttle carries over between
 * cases.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using GameMonitor.Models;
using GameMonitor.Services;

namespace GameMonitor.Tests;

/// <summary>
/// Joining the data folder collection keeps these tests from running in parallel with others that
/// reset or write the same AppPaths files.
/// </summary>
[Collection(DataFolderCollection.Name)]
public sealed class LogAndTelemetryTests
{
    /// <summary>
    /// xUnit creates a new instance for each test, so every test starts from a freshly reset data
    /// folder.
    /// </summary>
    public LogAndTelemetryTests() => DataFolder.Reset();

    [Fact]
    public async Task LinesReachTheSnapshotTheSubscribersAndWithDiskLoggingTheFile()
    {
        var log = new LogService(new ConfigService());
        var seen = new List<string>();
        // The handler is subscribed before any Write, so both lines are collected.
        log.LineAdded += seen.Add;
        // Russian text that holds an English Map value ("Windows:") stays as it is in Russian mode.
        log.Write("Автозапуск Windows: only in memory");
        // Disk logging is switched on only after the first Write, and the asserts below rely on
        // that line reaching memory and subscribers but not the file.
        log.Configure(true);
        log.Write("also on disk");
        // The file is read only after disposal, and the test depends on that to see the disk line.
        await log.DisposeAsync();

        Assert.Equal(2, seen.Count);
        // Snapshot entries carry a bracketed prefix before the text, so only the suffix is
        // compared.
        Assert.EndsWith("] Автозапуск Windows: only in memory", log.Snapshot.First());
        // Subscribers receive the same formatted lines, in the same order, as the snapshot holds.
        Assert.Equal(seen, log.Snapshot);
        var file = File.ReadAllText(AppPaths.LogPath);
        Assert.Contains("also on disk", file);
        Assert.DoesNotContain("only in memory", file);
    }

    [Fact]
    public async Task LogPastItsLimitIsRotatedToOld()
    {
        // A log of 5 * 1024 * 1024 = 5,242,880 bytes already exists before the service starts,
        // which puts it at the rotation limit.
        File.WriteAllBytes(AppPaths.LogPath, new byte[5 * 1024 * 1024]);
        var log = new LogService(new ConfigService());
        log.Configure(true);
        log.Write("after rotation");
        await log.DisposeAsync();

        // The .old file keeps exactly the pre-written byte count, so the old log was moved aside
        // rather than appended to, and the new line lands in a fresh log file.
        Assert.Equal(5 * 1024 * 1024, new FileInfo(AppPaths.LogPath + ".old").Length);
        Assert.Contains("after rotation", File.ReadAllText(AppPaths.LogPath));
    }

    [Fact]
    public async Task EnabledTelemetryWritesTheHeaderAndAFirstSampleAtStart()
    {
        // The CSV file name is spelled out here, so renaming the telemetry file breaks this test.
        var path = Path.Combine(AppPaths.LogsDirectory, "resource_metrics_v2.csv");
        var telemetry = new ResourceTelemetryService();
        telemetry.SetEnabled(true);
        telemetry.Start();
        // Polls up to 100 times at 50 ms intervals, about five seconds in all, for the first
        // sample to create the file, and stops early once it exists.
        for (var i = 0; i < 100 && !File.Exists(path); i++) await Task.Delay(50);
        await telemetry.DisposeAsync();

        var lines = File.ReadAllLines(path);
        // The header names eleven columns, and pid is the third one (index 2), which the next
        // assert reads.
        Assert.Equal("timestamp,process,pid,handles,gdi,user,private_mb,threads,managed_mb,heap_mb,working_set_mb", lines[0]);
        // At least one sample row describes the test process itself, matched by its process id.
        Assert.Contains(lines.Skip(1), line => line.Split(',')[2] == Environment.ProcessId.ToString());
    }
}

public sealed class DiagnosticReportTests
{
    [Fact]
    public async Task ReportIsWrittenToANewFileOnlyAndReadsBack()
    {
        // Every section of the report is filled in, so the round trip checks each nested record.
        var report = new DiagnosticReport(1, new DateTimeOffset(2026, 12, 1, 8, 0, 0, TimeSpan.Zero),
            new DiagnosticApplication("Game Monitor", "2.5.0", "Release", "X64", "10.0.22631"),
            new DiagnosticProcess(100, 200, 1.5, 300, 40, 50, 3600),
            new DiagnosticMonitor(true, 1, 2, 2, 0, 3, 1, 42, 12.5),
            new DiagnosticTelegram(true, 0, 128, 0, true, true),
            new DiagnosticErrors(0, false));
        // A fresh temp subdirectory ensures the report path does not exist before the first write.
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "report.json");

        await DiagnosticReportService.WriteAsync(path, report, CancellationToken.None);
        var written = File.ReadAllText(path);

        // Record equality compares every positional field, nested records included, so this single
        // assert checks the whole round trip.
        Assert.Equal(report, JsonSerializer.Deserialize<DiagnosticReport>(written));
        // No property name or value in the written JSON contains the word connection.
        Assert.DoesNotContain("connection", written);
        // Writing to a path that already exists throws IOException; the with expression changes
        // only SchemaVersion, so the second report differs from the stored one.
        await Assert.ThrowsAsync<IOException>(() => DiagnosticReportService.WriteAsync(path, report with { SchemaVersion = 2 }, CancellationToken.None));
        // The failed second write leaves the first file's content untouched.
        Assert.Equal(written, File.ReadAllText(path));
    }
}

public sealed class UpdateCheckTests
{
    /// <summary>
    /// Counts every request and answers each one with a new response from the delegate, so tests
    /// can assert how many calls reached the network layer.
    /// </summary>
    private sealed class Releases(Func<HttpResponseMessage> respond) : HttpMessageHandler
    {
        public int Requests { get; private set; }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Requests++;
            return Task.FromResult(respond());
        }
    }

    /// <summary>
    /// The $$ raw string uses double braces for interpolation and keeps single braces as literal
    /// JSON; for example, Release("v2.6.1") gives tag_name v2.6.1, draft and prerelease false, and
    /// body Notes.
    /// </summary>
    private static HttpResponseMessage Release(string tag, bool prerelease = false, bool draft = false) =>
        Json($$"""{"tag_name":"{{tag}}","draft":{{(draft ? "true" : "false")}},"prerelease":{{(prerelease ? "true" : "false")}},"body":"Notes"}""");

    private static HttpResponseMessage Json(string body) =>
        new(HttpStatusCode.OK) { Content = new StringContent(body, Encoding.UTF8, "application/json") };

    /// <summary>
    /// Each call gets its own handler, manual clock and temp cache file, and all three are returned
    /// so a test can advance time and count requests.
    /// </summary>
    private static (GitHubUpdateChecker Checker, Releases Handler, ManualClock Clock) Checker(Func<HttpResponseMessage> respond, string current = "2.5.0")
    {
        var handler = new Releases(respond);
        var clock = new ManualClock();
        var cache = Path.Combine(Directory.CreateTempSubdirectory().FullName, "update-check.json");
        return (new GitHubUpdateChecker(current, cache, handler, clock, TimeSpan.FromSeconds(30)), handler, clock);
    }

    /// <summary>
    /// Runs a single check on a fresh checker whose current version is 2.5.0 and returns the
    /// resulting snapshot.
    /// </summary>
    private static async Task<UpdateCheckSnapshot> CheckOnce(Func<HttpResponseMessage> respond)
    {
        var (checker, _, _) = Checker(respond);
        await checker.CheckAsync();
        return checker.Snapshot;
    }

    [Fact]
    public async Task NewerStableReleaseIsAnUpdateAndTheSameOrOlderIsNot()
    {
        // A leading v is accepted: v2.6.1 is reported as 2.6.1, which is newer than 2.5.0.
        var newer = await CheckOnce(() => Release("v2.6.1"));
        Assert.Equal((UpdateCheckStatus.UpdateAvailable, "2.6.1", "Notes"), (newer.Status, newer.LatestVersion, newer.ReleaseNotes));
        // An equal version and an older one both count as up to date.
        Assert.Equal(UpdateCheckStatus.UpToDate, (await CheckOnce(() => Release("2.5.0"))).Status);
        Assert.Equal(UpdateCheckStatus.UpToDate, (await CheckOnce(() => Release("2.4.9"))).Status);
    }

    [Fact]
    public async Task PrereleaseDraftMalformedOrOversizedReleaseIsInvalid()
    {
        // A prerelease flag or a draft flag each turns an otherwise newer release into an invalid
        // response.
        Assert.Equal(UpdateCheckStatus.InvalidResponse, (await CheckOnce(() => Release("3.0.0", prerelease: true))).Status);
        Assert.Equal(UpdateCheckStatus.InvalidResponse, (await CheckOnce(() => Release("3.0.0", draft: true))).Status);
        // Truncated JSON is reported as invalid.
        Assert.Equal(UpdateCheckStatus.InvalidResponse, (await CheckOnce(() => Json("{\"tag_name\":"))).Status);
        // 200 KiB of spaces (204,800 bytes) before a valid {} is rejected, so the checker refuses
        // bodies of that size.
        Assert.Equal(UpdateCheckStatus.InvalidResponse, (await CheckOnce(() => Json(new string(' ', 200 * 1024) + "{}"))).Status);
    }

    [Fact]
    public async Task RateLimitHoldsEveryRequestUntilTheReset()
    {
        // Every response is a 403 with zero requests remaining and a reset time given in Unix
        // seconds.
        var (checker, handler, clock) = Checker(() =>
        {
            var response = new HttpResponseMessage(HttpStatusCode.Forbidden);
            response.Headers.Add("X-RateLimit-Remaining", "0");
            response.Headers.Add("X-RateLimit-Reset", new DateTimeOffset(2026, 12, 1, 9, 0, 0, TimeSpan.Zero).ToUnixTimeSeconds().ToString());
            return response;
        });
        await checker.CheckAsync();
        Assert.Equal(UpdateCheckStatus.RateLimited, checker.Snapshot.Status);

        // Thirty minutes later the reset has not yet passed, so the second check stays rate
        // limited and the handler has still counted only one request.
        clock.Advance(TimeSpan.FromMinutes(30));
        await checker.CheckAsync();
        Assert.Equal((UpdateCheckStatus.RateLimited, 1), (checker.Snapshot.Status, handler.Requests));

        // After 61 minutes in total the reset time has passed, and the next check reaches the
        // handler again.
        clock.Advance(TimeSpan.FromMinutes(31));
        await checker.CheckAsync();
        Assert.Equal(2, handler.Requests);
    }

    [Fact]
    public async Task SecondManualCheckWithinTenSecondsSendsNothing()
    {
        var (checker, handler, clock) = Checker(() => Release("2.6.0"));
        await checker.CheckAsync();
        // Nine seconds after the first check, a second check returns the stored UpdateAvailable
        // without sending a request.
        clock.Advance(TimeSpan.FromSeconds(9));
        await checker.CheckAsync();
        Assert.Equal((UpdateCheckStatus.UpdateAvailable, 1), (checker.Snapshot.Status, handler.Requests));

        // At eleven seconds the ten-second window is over, and a new request goes out.
        clock.Advance(TimeSpan.FromSeconds(2));
        await checker.CheckAsync();
        Assert.Equal(2, handler.Requests);
    }
}
