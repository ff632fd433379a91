/*
 * Asks a remote release endpoint for the newest stable version, compares it with the running
 * version, and publishes the outcome as an immutable snapshot followed by the Changed event.
 * CheckAsync hands out tasks under a lock, so at most one CheckCoreAsync runs at a time and
 * concurrent callers share it. A check loads the persisted cache once, honours retry and throttle
 * windows, sends one size-bounded GET, classifies the outcome, publishes it, and saves the cache
 * through a temporary file. DisposeAsync cancels the shared shutdown token and waits for the
 * running check before releasing the client.
 */
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;

namespace GameMonitor.Services;

internal sealed class GitHubUpdateChecker : IAsyncDisposable
{
    private const string Api = "https://api.github.com/repos/welrivia/GameMonitor/releases/latest";
    internal const string ReleasePage = "https://github.com/welrivia/GameMonitor/releases/latest";
    /// <summary>
    /// Body bytes are capped at 128 KiB, and release notes at 4096 characters including the
    /// ellipsis added by BoundNotes.
    /// </summary>
    private const int ResponseLimit = 128 * 1024, NotesLimit = 4096;
    // User-initiated requests have a shorter quota; automatic inspection preserves unauthenticated API headroom.
    private static readonly TimeSpan AutoInterval = TimeSpan.FromDays(1), ManualInterval = TimeSpan.FromSeconds(10);

    private readonly HttpClient _client;
    private readonly TimeProvider _clock;
    private readonly TimeSpan _timeout;
    private readonly string _cachePath, _current;
    private readonly object _gate = new();
    private readonly CancellationTokenSource _shutdown = new();
    /// <summary>
    /// _flight is the running or last check. A non-null _dispose means disposal has begun and new
    /// checks are refused.
    /// </summary>
    private Task? _flight, _dispose;
    /// <summary>
    /// Only one check runs at a time, so _cache and _cacheLoaded are changed by a single
    /// CheckCoreAsync at once. Publish reads _cache to build each snapshot.
    /// </summary>
    private Cache? _cache;
    private bool _cacheLoaded;
    private UpdateCheckSnapshot _snapshot = new(UpdateCheckStatus.NotChecked, null, null, null, false);
    /// <summary>
    /// Publish writes the snapshot from a thread-pool thread, so readers use a volatile read to see
    /// the latest instance.
    /// </summary>
    internal UpdateCheckSnapshot Snapshot => System.Threading.Volatile.Read(ref _snapshot);
    internal event Action? Changed;

    /// <summary>
    /// The default handler does not follow redirects and sends no cookies. Each request is allowed
    /// 8 seconds.
    /// </summary>
    internal GitHubUpdateChecker(string current, string cachePath) : this(current, cachePath,
        new SocketsHttpHandler { AllowAutoRedirect = false, UseCookies = false,
            AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate | DecompressionMethods.Brotli }, TimeProvider.System, TimeSpan.FromSeconds(8))
    { }

    internal GitHubUpdateChecker(string current, string cachePath, HttpMessageHandler handler, TimeProvider clock, TimeSpan timeout)
    {
        _current = current; _cachePath = cachePath; _clock = clock; _timeout = timeout;
        // The client itself never times out. CheckCoreAsync enforces the per-request timeout with
        // a token driven by the supplied TimeProvider.
        _client = new(handler) { Timeout = Timeout.InfiniteTimeSpan };
    }

    /// <summary>Checks GitHub, while retaining only the newest stable remote version.</summary>
    internal Task CheckAsync(bool automatic = false, bool startupEnabled = true)
    {
        lock (_gate)
        {
            // Returns a completed task after disposal has started, or for an automatic check when
            // startup checks are disabled.
            if (_dispose is not null || automatic && !startupEnabled) return Task.CompletedTask;
            // A check that is still running is returned as is, so repeated clicks produce no
            // second request.
            if (_flight is { IsCompleted: false }) return _flight;
            return _flight = Task.Run(() => CheckCoreAsync(automatic, _shutdown.Token));
        }
    }

    private async Task CheckCoreAsync(bool automatic, CancellationToken stop)
    {
        // The cache file is read once per instance. An unreadable file yields null but still
        // counts as loaded.
        try { if (_cacheLoaded is false) { _cache = await LoadCacheAsync(stop).ConfigureAwait(false); _cacheLoaded = true; } stop.ThrowIfCancellationRequested();
            DateTimeOffset now = _clock.GetUtcNow();
            // An unparsable running version publishes InvalidResponse without any request.
            if (!UpdateVersion.TryParse(_current, out _)) { Publish(UpdateCheckStatus.InvalidResponse); return; }
            // A stored retry deadline is honoured only if it lies at most one day ahead, which is
            // the most ClassifyError ever sets. The next throttle skips requests within 1 day
            // (automatic) or 10 s (manual) of the last one; on a first publish it reports the
            // cached release, or Unavailable when none is cached.
            if (_cache?.RetryAt is { } retry && retry > now && retry <= now + AutoInterval) { Publish(_cache.RateLimited ? UpdateCheckStatus.RateLimited : UpdateCheckStatus.Unavailable); return; }
            // Successful attempts remain throttled even when the remote version is unavailable or invalid.
            if (_cache is { } attempt && now >= attempt.LastRequest && now - attempt.LastRequest < (automatic ? AutoInterval : ManualInterval))
            { if (Snapshot.Status is UpdateCheckStatus.NotChecked) Publish(attempt.Version is null ? UpdateCheckStatus.Unavailable : null); return; }
            // Records this attempt and clears the retry state before sending, keeping the last
            // good version, notes and check time so a failed request still reports the earlier
            // release.
            _cache = new(now, null, false, _cache?.Version, _cache?.Notes, _cache?.CheckedAt);
            Publish(UpdateCheckStatus.Checking);
            using CancellationTokenSource timeout = new(_timeout, _clock), linked = CancellationTokenSource.CreateLinkedTokenSource(stop, timeout.Token);
            CancellationToken token = linked.Token; UpdateCheckStatus? result;
            try
            {
                using HttpRequestMessage request = new(HttpMethod.Get, Api);
                request.Headers.UserAgent.ParseAdd("GameMonitor");
                request.Headers.Accept.ParseAdd("application/vnd.github+json");
                using HttpResponseMessage response = await _client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false);
                token.ThrowIfCancellationRequested();
                // On 200 the parsed version replaces the cached one and a null result lets Publish
                // derive UpToDate or UpdateAvailable. Any other status, including an unfollowed
                // redirect, goes to ClassifyError.
                if (response.StatusCode == HttpStatusCode.OK) { (string latest, string notes) = await ReadReleaseAsync(response.Content, token).ConfigureAwait(false); _cache = _cache with { Version = latest, Notes = notes, CheckedAt = _clock.GetUtcNow() }; result = null; }
                else { result = ClassifyError(response, out DateTimeOffset? wait); _cache = _cache with { RetryAt = wait, RateLimited = result is UpdateCheckStatus.RateLimited }; }
            }
            catch (Exception ex) when (ex is JsonException or InvalidDataException) { result = UpdateCheckStatus.InvalidResponse; }
            catch (Exception ex) when (ex is HttpRequestException or IOException or OperationCanceledException) { result = UpdateCheckStatus.Unavailable; }
            // On shutdown nothing is published or saved. A timeout alone falls through as
            // Unavailable.
            if (stop.IsCancellationRequested) return;
            Publish(result);
            // The cache is saved after failures too, so throttle and retry windows survive a
            // restart.
            await SaveCacheAsync(_cache, stop).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (stop.IsCancellationRequested) { }
    }

    private void Publish(UpdateCheckStatus? status)
    {
        Cache? cache = _cache;
        // A newer version requires both versions to parse, the cached one to be stable, and the
        // running one to be older.
        bool newer = UpdateVersion.TryParse(_current, out UpdateVersion current)
            && UpdateVersion.TryParse(cache?.Version, out UpdateVersion latest)
            && !latest.Prerelease
            && current.IsOlderThanStable(latest);
        // An explicit status wins. Release notes are exposed only when an update is available.
        Volatile.Write(ref _snapshot, new(status ?? (newer ? UpdateCheckStatus.UpdateAvailable : UpdateCheckStatus.UpToDate),
            cache?.Version, newer ? cache?.Notes : null, cache?.CheckedAt, newer));
        Changed?.Invoke();
    }

    private UpdateCheckStatus ClassifyError(HttpResponseMessage response, out DateTimeOffset? wait)
    {
        DateTimeOffset now = _clock.GetUtcNow();
        System.Net.Http.Headers.RetryConditionHeaderValue? retry = response.Headers.RetryAfter;
        string? remaining = Header(response, "X-RateLimit-Remaining");
        // A 429 always counts as rate limiting. A 403 counts only when the remaining quota header
        // is "0" or Retry-After is present.
        bool rateLimited = response.StatusCode == HttpStatusCode.TooManyRequests
            || response.StatusCode == HttpStatusCode.Forbidden && (remaining is "0" || retry is not null);
        // Retry-After may hold a delta or an absolute date. A date gives its distance from now.
        TimeSpan? delay = retry?.Delta ?? (retry?.Date - now);
        // Without Retry-After, the epoch-seconds reset header is used. NumberStyles.None rejects
        // signs and spaces, and the range check keeps FromUnixTimeSeconds from throwing.
        if (delay is null && rateLimited && remaining == "0" && long.TryParse(Header(response, "X-RateLimit-Reset"), NumberStyles.None,
            CultureInfo.InvariantCulture, out long reset) && reset >= 0 && reset <= DateTimeOffset.MaxValue.ToUnixTimeSeconds())
            delay = DateTimeOffset.FromUnixTimeSeconds(reset) - now;
        // An unexplained rate limit waits one minute. Other errors set no retry deadline.
        delay ??= rateLimited ? TimeSpan.FromMinutes(1) : null;
        // The delay is clamped to 10 s through 1 day. For example, Retry-After 3 gives now + 10 s,
        // a reset two days away gives now + 1 day, and a past date gives now + 10 s.
        wait = delay is null ? null : now + TimeSpan.FromTicks(Math.Clamp(delay.Value.Ticks, ManualInterval.Ticks, AutoInterval.Ticks));
        return rateLimited ? UpdateCheckStatus.RateLimited : UpdateCheckStatus.Unavailable;
    }

    private static string? Header(HttpResponseMessage response, string name)
        => response.Headers.TryGetValues(name, out IEnumerable<string>? values) ? values.FirstOrDefault() : null;

    private static async Task<(string Version, string Notes)> ReadReleaseAsync(HttpContent content, CancellationToken ct)
    {
        // A declared oversized body is rejected before reading. ReadBoundedAsync also catches
        // undeclared ones.
        if (content.Headers.ContentLength is > ResponseLimit) throw new InvalidDataException();
        await using Stream stream = await content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        using JsonDocument document = JsonDocument.Parse(await ReadBoundedAsync(stream, ResponseLimit, ct).ConfigureAwait(false));
        JsonElement root = document.RootElement;
        // Only a published stable release with a string tag that parses as a non-prerelease
        // version is accepted. Anything else becomes InvalidResponse.
        if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("draft", out JsonElement draft) || draft.ValueKind != JsonValueKind.False
            || !root.TryGetProperty("prerelease", out JsonElement prerelease) || prerelease.ValueKind != JsonValueKind.False
            || !root.TryGetProperty("tag_name", out JsonElement tag) || tag.ValueKind != JsonValueKind.String
            || !UpdateVersion.TryParse(tag.GetString(), out UpdateVersion version) || version.Prerelease) throw new InvalidDataException();
        // The parsed number's string form is stored rather than the raw tag. A missing or null
        // body gives empty notes.
        if (!root.TryGetProperty("body", out JsonElement bodyElement) || bodyElement.ValueKind == JsonValueKind.Null) return (version.Number.ToString(), "");
        if (bodyElement.ValueKind != JsonValueKind.String) throw new InvalidDataException();
        return (version.Number.ToString(), BoundNotes(bodyElement.GetString()!));
    }

    private static string BoundNotes(string notes)
    {
        if (notes.Length <= NotesLimit) return notes;
        // Keeps 4095 characters plus "…" to make 4096. If the last kept character is a high
        // surrogate it is dropped as well, so a pair is never split and the result is 4095
        // characters.
        int length = char.IsHighSurrogate(notes[NotesLimit - 2]) ? NotesLimit - 2 : NotesLimit - 1;
        return notes[..length] + "…";
    }

    private async Task<Cache?> LoadCacheAsync(CancellationToken ct)
    {
        try
        {
            await using FileStream stream = System.IO.File.OpenRead(_cachePath);
            // The cache file is capped at 32 KiB. An oversized, unreadable or malformed file
            // yields null, meaning no cache.
            Cache? loaded = System.Text.Json.JsonSerializer.Deserialize<Cache>((await ReadBoundedAsync(stream, 32 * 1024, ct).ConfigureAwait(false)).Span);
            // A record without a version keeps its throttle fields but drops notes and check time.
            // A record whose version is prerelease, unparsable or lacks a check time is discarded
            // entirely.
            if (loaded?.Version is null) return loaded is null ? null : loaded with { Notes = null, CheckedAt = null };
            // One cache contains exactly one remote version; invalid persisted data is ignored.
            return UpdateVersion.TryParse(loaded.Version, out UpdateVersion version) && !version.Prerelease && loaded.CheckedAt is not null
                ? loaded with { Version = version.Number.ToString(), Notes = BoundNotes(loaded.Notes ?? "") } : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or InvalidDataException) { return null; }
    }

    private async Task SaveCacheAsync(Cache data, CancellationToken ct)
    {
        // A unique temporary name opened with CreateNew means a concurrent writer never shares the
        // file. The overwriting move replaces the cache in one step.
        string temporary = $"{_cachePath}.{Guid.NewGuid():N}.tmp";
        try { await using (FileStream stream = new(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.Asynchronous))
                await stream.WriteAsync(System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(data), ct).ConfigureAwait(false);
            // Cancellation after writing leaves the previous cache untouched. The finally block
            // removes the temporary file, which no longer exists after a successful move.
            ct.ThrowIfCancellationRequested(); System.IO.File.Move(temporary, _cachePath, overwrite: true); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { /* check result remains in memory */ }
        finally { try { System.IO.File.Delete(temporary); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { } }
    }

    private static async Task<ReadOnlyMemory<byte>> ReadBoundedAsync(Stream stream, int limit, CancellationToken ct)
    {
        // One byte beyond the limit is allocated, so a source longer than the limit fills it and
        // is rejected. ReadAtLeastAsync stops at the end of stream without throwing.
        byte[] bytes = new byte[limit + 1];
        int count = await stream.ReadAtLeastAsync(bytes, bytes.Length, false, ct).ConfigureAwait(false);
        if (count > limit) throw new InvalidDataException();
        return bytes.AsMemory(0, count);
    }

    public ValueTask DisposeAsync()
    {
        // Repeated calls return the same disposal task. Capturing _flight under the lock means no
        // new check can start afterwards.
        lock (_gate) return new(_dispose ??= DisposeCoreAsync(_flight));
    }

    private async Task DisposeCoreAsync(Task? flight)
    {
        // Cancelling first makes the running check stop early; it swallows its own cancellation.
        // The client and token source are disposed even if that check faults.
        try { await _shutdown.CancelAsync().ConfigureAwait(false);
            if (flight is not null) await flight.ConfigureAwait(false); }
        finally { _client.Dispose(); _shutdown.Dispose(); }
    }

    /// <summary>
    /// Persisted state: time of the last request, retry deadline and its kind, and the last valid
    /// stable release with its notes and success time.
    /// </summary>
    private sealed record Cache(DateTimeOffset LastRequest, DateTimeOffset? RetryAt, bool RateLimited, string? Version, string? Notes, DateTimeOffset? CheckedAt);
}

internal enum UpdateCheckStatus
{
    /// <summary>
    /// Zero is the default, matching the initial snapshot.
    /// </summary>
    NotChecked = 0,
    Checking,
    UpToDate,
    UpdateAvailable,
    RateLimited,
    Unavailable,
    InvalidResponse,
}

/// <summary>
/// UpdateAvailable comes from the cached release, not from Status: a failed re-check can still
/// report a newer version found before.
/// </summary>
internal sealed record UpdateCheckSnapshot(
    UpdateCheckStatus Status,
    string? LatestVersion,
    string? ReleaseNotes,
    DateTimeOffset? LastSuccessfulCheck,
    bool UpdateAvailable);
