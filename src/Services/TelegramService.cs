using System.Collections;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;
using GameMonitor.Models;

namespace GameMonitor.Services;

public sealed class TelegramService : IAsyncDisposable
{
    /// <summary>
    /// Sent in place of a command that found its own lane full; the dispatcher recognises that case
    /// as a CommandWork with Text null and no Click.
    /// </summary>
    const string BusyText = "Telegram: слишком много команд. Повторите запрос позже.";
    /// <summary>
    /// SettingsStep and RecipientStep appear both in the label list built by BuildDiagnostic and as
    /// the stage names of published ProbeSteps, so a step is matched to its label by this exact
    /// text.
    /// </summary>
    const string SettingsStep = "Настройки подключения";
    const string RecipientStep = "Получатель (getChat)";
    /// <summary>
    /// Besides being shown to the user, this text is compared by RunDiagnosticAsync to stop trying
    /// further routes once getMe reports 401.
    /// </summary>
    const string TokenRejected = "Токен отклонён Telegram API.";
    /// <summary>
    /// Looked up through LocalizationService when a live route test fails after the configuration
    /// was replaced.
    /// </summary>
    const string RouteChanged = "Маршрут Telegram изменён. Повторите запрос.";

    // performance is the measured property of the service: every queue,
    // dispatcher and transport operation that can affect an operator.
    long _admittedCommands, _completedCommands, _coalescedCommands, _overloadedCommands;
    /// <summary>
    /// Poll retries count failed getUpdates iterations other than rate limits; _rateLimited counts
    /// 429 responses seen by live requests.
    /// </summary>
    long _pollRetries, _rateLimited;
    /// <summary>
    /// Totals and maxima in TimeSpan ticks, maintained by RecordTime; queue wait runs from
    /// admission to dequeue, handler time from dequeue to completion.
    /// </summary>
    long _queueWaitTicks, _longestQueueWait, _handlerTicks, _longestHandler;
    /// <summary>
    /// Incremented only for requests made with rememberRoute, so test sends and detached
    /// diagnostics do not appear here.
    /// </summary>
    long _httpAttempts, _httpTicks;
    /// <summary>
    /// _retryAfterTicks holds the latest Retry-After delay, overwritten rather than summed;
    /// ReadConnection reports it in seconds.
    /// </summary>
    long _httpSuccesses, _httpFailures, _httpRetries, _retryAfterTicks;
    /// <summary>
    /// Written under _lifecycleSync after a live request succeeds and cleared by Configure, so they
    /// describe the current configuration.
    /// </summary>
    DateTimeOffset? _lastOperation;
    string? _lastSuccessfulRoute;

    /// <summary>
    /// Injected so pause expiry can be driven by a test TimeProvider; it also measures how much of
    /// a pause remains.
    /// </summary>
    readonly TimeProvider _notificationClock;
    /// <summary>
    /// Created lazily on the first bounded pause and then re-armed or disarmed with Change rather
    /// than recreated.
    /// </summary>
    ITimer? _notificationTimer;
    /// <summary>
    /// Incremented on every pause change, expiry and recipient change; Enqueue refuses automatic
    /// events stamped with a different epoch, so an event prepared before a pause cannot slip
    /// through after it.
    /// </summary>
    long _notificationEpoch;
    /// <summary>
    /// The epoch at which delivery was last re-enabled; null while muted and after a recipient
    /// change.
    /// </summary>
    long? _notificationResumeEpoch;
    /// <summary>
    /// Timestamp from _notificationClock, paired with _muteDuration to compute how much of the
    /// pause remains.
    /// </summary>
    long _muteStarted;
    /// <summary>
    /// Null both when not muted and for the indefinite pause option 6; options 1 to 5 set it.
    /// </summary>
    TimeSpan? _muteDuration;
    bool _muted;
    /// <summary>
    /// Set when a timed pause expires; stays set until the resume notice fits in the queue or
    /// delivery becomes impossible.
    /// </summary>
    bool _resumeNoticePending;

    /// <summary>
    /// Each counter is read atomically on its own without a lock, so the fields may come from
    /// slightly different moments.
    /// </summary>
    internal TelegramPerformanceSnapshot ReadPerformance() => new(
        Interlocked.Read(ref _admittedCommands), Interlocked.Read(ref _completedCommands),
        Interlocked.Read(ref _coalescedCommands), Interlocked.Read(ref _overloadedCommands),
        Interlocked.Read(ref _pollRetries), Interlocked.Read(ref _rateLimited),
        Interlocked.Read(ref _queueWaitTicks), Interlocked.Read(ref _longestQueueWait),
        Interlocked.Read(ref _handlerTicks), Interlocked.Read(ref _longestHandler),
        Interlocked.Read(ref _httpAttempts), Interlocked.Read(ref _httpTicks));

    /// <summary>
    /// Adds the time elapsed since a Stopwatch timestamp to total and raises maximum without a
    /// lock.
    /// </summary>
    static void RecordTime(long started, ref long total, ref long maximum)
    {
        long ticks = Stopwatch.GetElapsedTime(started).Ticks;
        Interlocked.Add(ref total, ticks);
        long observed;
        // Compare-exchange loop: if maximum is 500 and this sample is 800, it stores 800; if
        // another thread stored 900 meanwhile, the exchange fails, the loop rereads 900 and stops
        // because 800 is not larger.
        do observed = Volatile.Read(ref maximum);
        while (ticks > observed && Interlocked.CompareExchange(ref maximum, ticks, observed) != observed);
    }

    /// <summary>
    /// Decides what one getUpdates entry means and returns the offset the poller should use next,
    /// updateId + 1 once the update is consumed; it suspends only while waiting for room in the
    /// fast lane.
    /// </summary>
    async Task<long> AcceptUpdate(GameMonitor.Models.AppConfig config,
        CommandDispatcher commands, JsonElement update, long nextOffset,
        CancellationToken ct)
    {
        // One accepted update has one meaning. Updates that are unknown,
        // persistently rejected by validation, or intentionally ignored are
        // acknowledged by the caller; transient errors resume at the earliest
        // update that was not committed.
        if (update.TryGetProperty("callback_query", out var query))
            return await AcceptCallback(config, commands, query, nextOffset, ct).ConfigureAwait(false);
        // text stays null for another chat, a non-text message, or when neither command event has
        // a subscriber; such updates are consumed at the empty-text branch below without queuing
        // anything.
        string? text = null;
        if (update.TryGetProperty("message", out var msg)
            && msg.ValueKind == JsonValueKind.Object
            && msg.TryGetProperty("chat", out var chat)
            && chat.ValueKind == JsonValueKind.Object
            && chat.TryGetProperty("id", out var id)
            && id.ToString() == config.Telegram.ChatId
            && msg.TryGetProperty("text", out var textElement)
            && textElement.ValueKind == JsonValueKind.String
            && (CommandReceived != null || TextUiReceived != null))
            text = TelegramCommandText.Normalize(textElement.GetString());
        string command = text ?? "";
        TelegramCommandLane lane = TelegramCommandText.Lane(command);
        // Taken once before the loop, so queue-wait statistics also include time spent waiting for
        // a fast slot.
        long queuedAt = Stopwatch.GetTimestamp();
        CommandWork work = new(text, queuedAt);
        // Each pass re-runs the whole admission under the lock; it waits and tries again only when
        // both the command's lane and the fast lane are full.
        while (true)
        {
            lock (_lifecycleSync)
            {
                // Checked under the lock, so a Configure that lands between passes ends acceptance
                // for the old configuration.
                ct.ThrowIfCancellationRequested();
                // Thrown out to the poll loop, which treats it as a failed iteration; _lastOffset
                // is not advanced for this update.
                if (_disposed || !ReferenceEquals(_cfg, config)) throw new RouteChangedException();
                // An identical screenshot command is still queued or running, so this one is
                // dropped and counted as coalesced while the offset still advances.
                if (text != null && commands.HasScreenshot(text))
                {
                    Interlocked.Increment(ref _coalescedCommands);
                    _lastOffset = nextOffset;
                    return nextOffset;
                }
                TelegramMenuTicket? ticket = null;
                // A ticket is built only when a text-UI handler exists; it lets that handler
                // publish a menu in order with other commands.
                if (!string.IsNullOrEmpty(text) && TextUiReceived != null)
                {
                    var action = TelegramCommandText.TextAction(text);
                    // Navigation to a view other than Home or the desktop screenshot, or a text
                    // with the person-emoji prefix, gets a live ticket; other text gets sequence
                    // 0, which ShowMenuAsync ignores.
                    bool viewNavigation = action != TelegramUiAction.None && action != TelegramUiAction.Home
                        && action != TelegramUiAction.DesktopShot;
                    bool live = viewNavigation || text.StartsWith("👤 ", StringComparison.Ordinal);
                    // The sequence is proposed as _uiRequested + 1 but committed only after the
                    // write succeeds: with _uiRequested at 7 the ticket carries 8, and a rejected
                    // write leaves 7 in place.
                    ticket = new TelegramMenuTicket(_recipientGeneration, live ? _uiRequested + 1 : 0, live);
                }
                // Empty text is consumed without queuing; otherwise the work is copied with its
                // ticket into the lane chosen for the command.
                if (string.IsNullOrEmpty(text) || commands.TryWrite(lane, work with { TextTicket = ticket }))
                {
                    // Admit the sequence in the same critical section that
                    // accepts the command, before the UI queue can observe
                    // another update. A rejected write leaves an older loaded
                    // view authoritative.
                    if (ticket != null && ticket.Value.Sequence > 0) _uiRequested = ticket.Value.Sequence;
                    if (!string.IsNullOrEmpty(text)) Interlocked.Increment(ref _admittedCommands);
                    _lastOffset = nextOffset;
                    return nextOffset;
                }
                // A command outside the fast lane is downgraded here: a work item with Text null
                // goes to the fast lane, where a reader sends the busy message to the same
                // generation.
                if (!string.IsNullOrEmpty(text) && lane != TelegramCommandLane.Fast
                    && commands.TryWrite(TelegramCommandLane.Fast, work with { Text = null }))
                {
                    // The command is out of scope once it cannot enter its own
                    // lane. This fast business acknowledgement is scoped to the
                    // requesting recipient and does not advance that recipient's
                    // UI sequence, so an older message stays authoritative.
                    Interlocked.Increment(ref _overloadedCommands);
                    _lastOffset = nextOffset;
                    return nextOffset;
                }
            }
            // Waits outside the lock for space in the fast lane, then repeats admission from the
            // start, re-checking the config and the screenshot set.
            await commands.WaitForFastSlot(ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Checks the running configuration with the default per-step timeout of 12 seconds.
    /// </summary>
    internal TelegramDiagnosticSession CreateConnectionDiagnostic()
        => CreateConnectionDiagnostic(DiagnosticTimeout);

    internal TelegramDiagnosticSession CreateConnectionDiagnostic(TimeSpan timeout)
        => BuildDiagnostic(_cfg, timeout, live: true);

    /// <summary>
    /// Checks unsaved settings on a private snapshot; with live false it neither joins the SOCKS
    /// lifetime nor stops when the running configuration changes.
    /// </summary>
    internal TelegramDiagnosticSession CreateDraftDiagnostic(GameMonitor.Models.AppConfig proposed)
        => BuildDiagnostic(Snapshot(proposed), DiagnosticTimeout, live: false);

    /// <summary>
    /// Prepares a diagnostic session without sending anything: it resolves the routes now, builds
    /// one label per step and hands the session a delegate that runs RunDiagnosticAsync on demand.
    /// </summary>
    private TelegramDiagnosticSession BuildDiagnostic(GameMonitor.Models.AppConfig config, TimeSpan timeout, bool live)
    {
        var settings = config?.Telegram;
        TelegramTransportManager? manager = config == null ? null : new TelegramTransportManager(config);
        var routes = Array.Empty<TelegramTransportManager.Route>();
        // A route list that cannot be built leaves routes empty; RunDiagnosticAsync then fails at
        // the settings step with the no-route message.
        try { if (manager != null) routes = manager.GetRoutes().ToArray(); }
        catch (InvalidOperationException) { }
        // One getMe stage per route: with two routes the labels are the settings step, two route
        // stages and the recipient step.
        var names = routes.Select(route => $"{route.Label} · getMe").ToArray();
        // Display name of the configured transport mode; a null or unrecognised mode is shown as
        // Auto.
        string mode = settings?.TransportMode switch
        {
            "direct" => "Direct",
            "socks5" => "SOCKS5",
            "http_proxy" => "HTTP/HTTPS Proxy",
            "tor" => "Tor",
            "custom_api" => "Custom API",
            _ => "Auto"
        };
        // True when at least one route goes through a proxy, as decided by UsesProxy.
        bool canDryRun = routes.Any(route => UsesProxy(settings, route));
        string[] labels = [SettingsStep, .. names, RecipientStep];
        // A live session stops counting as current when _cfg is replaced; both kinds stop at
        // service shutdown.
        Func<bool> current = () => (!live || ReferenceEquals(_cfg, config)) && !_shutdown.IsCancellationRequested;
        // manager is null only when config is null, and then RunDiagnosticAsync returns at the
        // settings step before reaching the routes.
        return new TelegramDiagnosticSession(mode, canDryRun, labels, current,
            (publish, caller) => RunDiagnosticAsync(config, routes, names, manager!, timeout, live, current, publish, caller));
    }

    /// <summary>
    /// custom_api counts as a proxy route only when it goes via socks5, http_proxy or tor; every
    /// other route name except direct counts as one.
    /// </summary>
    static bool UsesProxy(TelegramConfig? settings, TelegramTransportManager.Route route)
        => route.Name == "custom_api"
            ? settings?.Network.CustomApi.Via is "socks5" or "http_proxy" or "tor"
            : route.Name != "direct";

    /// <summary>
    /// Publishes the settings step, then tries routes in order until one answers getMe, and checks
    /// the recipient with getChat on that same route and client. The result is that getChat state,
    /// turned from Success into Warning when an earlier route had failed; a failing getChat ends
    /// the run without trying other routes.
    /// </summary>
    async Task<ProbeState> RunDiagnosticAsync(GameMonitor.Models.AppConfig config,
        TelegramTransportManager.Route[] routes, string[] names, TelegramTransportManager manager,
        TimeSpan timeout, bool live, Func<bool> current, Action<ProbeStep> publish, CancellationToken caller)
    {
        // Linked to _shutdown so disposing the service cancels a diagnostic still in progress.
        using var lifetime = CancellationTokenSource.CreateLinkedTokenSource(caller, _shutdown.Token);
        var ct = lifetime.Token;
        var stageStarted = Stopwatch.GetTimestamp();
        publish(new ProbeStep(SettingsStep, ProbeState.Running, "", default, null));
        var settings = config?.Telegram;
        // Checks run in this order: missing settings, both fields empty, token empty, chat empty,
        // then no route.
        string? configurationProblem = settings == null
            ? "Настройки Telegram недоступны."
            : string.IsNullOrWhiteSpace(settings.BotToken) && string.IsNullOrWhiteSpace(settings.ChatId)
                ? "Заполните Bot Token и Chat ID."
                : string.IsNullOrWhiteSpace(settings.BotToken)
                    ? "Заполните Bot Token."
                    : string.IsNullOrWhiteSpace(settings.ChatId)
                        ? "Заполните Chat ID."
                        : routes.Length == 0 ? "Доступный маршрут Telegram не настроен." : null;
        publish(new ProbeStep(SettingsStep, configurationProblem == null ? ProbeState.Success : ProbeState.Failed,
            configurationProblem ?? "", Stopwatch.GetElapsedTime(stageStarted), null));
        if (configurationProblem != null) return ProbeState.Failed;

        bool earlierRouteFailed = false;
        for (int i = 0; i < routes.Length; i++)
        {
            ct.ThrowIfCancellationRequested();
            // current() is re-checked before each route so a stale session stops publishing steps.
            if (!current()) return ProbeState.Cancelled;
            var route = routes[i];
            var stage = names[i];
            stageStarted = Stopwatch.GetTimestamp();
            publish(new ProbeStep(stage, ProbeState.Running, "", default, null));
            // BeginRoute runs outside the try, so a replaced configuration surfaces as
            // RouteChangedException to the caller instead of a failed step. For a SOCKS route the
            // returned source also ends when the SOCKS settings change.
            using var attempt = live ? BeginRoute(config!, manager, route, ct) : null;
            var token = attempt?.Token ?? ct;
            HttpClient? client = null;
            ProbeStep identity;
            try
            {
                // A fresh client per route rather than a leased one, so diagnostics do not share
                // connections or cooldown with normal traffic.
                client = Client(_createHandler(route));
                identity = await RunDiagnosticStep(client, route, stage, "getMe", stageStarted, token);
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                client?.Dispose();
                throw;
            }
            catch (Exception ex)
            {
                identity = Failure(stage, ex, UsesProxy(settings, route), stageStarted);
            }

            // using on a null client is allowed; past this point the client is disposed when the
            // block exits, including on the early returns.
            using (client)
            {
                // Checked again after the await so a result that arrives after the session went
                // stale is not published.
                if (!current()) return ProbeState.Cancelled;
                publish(identity);
                if (identity.State != ProbeState.Success)
                {
                    // A rejected token ends the route loop, which then returns Failed.
                    if (identity.Detail == TokenRejected) break;
                    earlierRouteFailed = true;
                    continue;
                }

                stageStarted = Stopwatch.GetTimestamp();
                publish(new ProbeStep(RecipientStep, ProbeState.Running, "", default, null));
                var recipient = await RunDiagnosticStep(client!, route, RecipientStep, "getChat", stageStarted, token);
                if (!current()) return ProbeState.Cancelled;
                publish(recipient);
                // Example: the first route fails getMe and the second passes both getMe and
                // getChat, so the run reports Warning.
                return recipient.State == ProbeState.Success && earlierRouteFailed ? ProbeState.Warning : recipient.State;
            }
        }
        // Reached when every route failed getMe or the token was rejected.
        return ProbeState.Failed;

        // Runs one Bot API method under its own timeout budget and turns the response into a
        // ProbeStep; only caller cancellation escapes as an exception.
        async Task<ProbeStep> RunDiagnosticStep(HttpClient client, TelegramTransportManager.Route route,
            string stage, string method, long started, CancellationToken ct)
        {
            using var budget = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The budget is linked to the route token, so whichever ends first stops the request.
            budget.CancelAfter(timeout);
            var token = budget.Token;
            try
            {
                // getMe is sent as GET; getChat is sent as POST with a JSON body holding chat_id.
                using var request = new HttpRequestMessage(
                    method == "getMe" ? HttpMethod.Get : HttpMethod.Post,
                    Url(config!, route, method));
                if (method == "getChat") request.Content = JsonContent.Create(new { chat_id = settings!.ChatId });
                // Headers are awaited first so the 407 check does not read the body and the body
                // can be buffered with a size cap.
                using var response = await client.SendAsync(request,
                    HttpCompletionOption.ResponseHeadersRead, token);
                int status = (int)response.StatusCode;
                if (response.StatusCode == HttpStatusCode.ProxyAuthenticationRequired)
                    return new(stage, ProbeState.Failed, "Прокси требует авторизацию.",
                        Stopwatch.GetElapsedTime(started), status);
                try
                {
                    // The body is buffered up to 64 KiB; a larger body makes this call throw, and
                    // the outer catch reports it through Failure.
                    await response.Content.LoadIntoBufferAsync(64 * 1024, token);
                    using var document = JsonDocument.Parse(await response.Content.ReadAsStreamAsync(token));
                    var root = document.RootElement;
                    // Only an object with an ok field is interpreted; anything else falls through
                    // to the generic message below.
                    if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("ok", out var ok))
                    {
                        // Success needs a 2xx status, ok true and a result object whose id is an
                        // integer, for both getMe and getChat.
                        if (response.IsSuccessStatusCode && ok.ValueKind == JsonValueKind.True
                            && root.TryGetProperty("result", out var result)
                            && result.ValueKind == JsonValueKind.Object
                            && result.TryGetProperty("id", out var id)
                            && id.ValueKind == JsonValueKind.Number
                            && id.TryGetInt64(out _))
                            return new(stage, ProbeState.Success,
                                method == "getMe" ? "Telegram API подтвердил токен и вернул сведения о боте." : "Telegram API вернул сведения о получателе.",
                                Stopwatch.GetElapsedTime(started), status);

                        // An error needs ok false and an integer error_code; the code is then
                        // mapped per method, with 401 on getMe producing TokenRejected.
                        if (ok.ValueKind == JsonValueKind.False
                            && root.TryGetProperty("error_code", out var codeElement)
                            && codeElement.ValueKind == JsonValueKind.Number
                            && codeElement.TryGetInt32(out int telegramCode))
                        {
                            if (method == "getMe" && telegramCode == 401)
                                return new(stage, ProbeState.Failed, TokenRejected,
                                    Stopwatch.GetElapsedTime(started), status);
                            if (method == "getMe" && telegramCode == 404)
                                return new(stage, ProbeState.Failed, "Проверьте токен и адрес Telegram API.",
                                    Stopwatch.GetElapsedTime(started), status);
                            // Parsed as method equal to getChat and a code of 400, 403 or 404,
                            // since the pattern binds tighter than &&.
                            if (method == "getChat" && telegramCode is 400 or 403 or 404)
                                return new(stage, ProbeState.Failed, "Telegram API отклонил запрос получателя.",
                                    Stopwatch.GetElapsedTime(started), status);
                            return new(stage, ProbeState.Failed, "Telegram API вернул ошибку.",
                                Stopwatch.GetElapsedTime(started), status);
                        }
                    }
                }
                catch (JsonException) { /* reported below as an invalid response */ }
                // Covers a body without an ok field or one that matched neither branch; the
                // message depends on the HTTP status.
                return new(stage, ProbeState.Failed,
                    response.IsSuccessStatusCode ? "Получен неожиданный ответ API." : "Сервер вернул ошибку HTTP.",
                    Stopwatch.GetElapsedTime(started), status);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception ex)
            {
                // Includes the budget's own timeout, which Failure reports as a wait timeout.
                return Failure(stage, ex, UsesProxy(settings, route), started);
            }
        }
    }

    /// <summary>
    /// Maps an exception to a user-facing failure step; the switch arms are tried in order, so a
    /// timeout wins first and a SOCKS authentication failure anywhere in the chain wins over the
    /// HTTP error kinds.
    /// </summary>
    static ProbeStep Failure(string stage, Exception exception, bool proxy, long started)
    {
        string kind = exception switch
        {
            OperationCanceledException or TimeoutException => "Истекло время ожидания ответа.",
            _ when HasSocksAuthenticationFailure(exception) => "Прокси отклонил авторизацию.",
            HttpRequestException { StatusCode: HttpStatusCode.ProxyAuthenticationRequired }
                => "Прокси требует авторизацию.",
            HttpRequestException { HttpRequestError: HttpRequestError.NameResolutionError }
                => "Ошибка DNS.",
            HttpRequestException { HttpRequestError: HttpRequestError.SecureConnectionError }
                => "Ошибка TLS.",
            HttpRequestException when proxy => "Сбой соединения на маршруте через прокси.",
            HttpRequestException => "Не удалось подключиться к Telegram API.",
            _ => "Не удалось выполнить проверку маршрута."
        };
        // The HTTP status is attached only when the exception is an HttpRequestException that
        // carries one.
        return new ProbeStep(stage, ProbeState.Failed, kind, Stopwatch.GetElapsedTime(started),
            (exception as HttpRequestException)?.StatusCode is { } status ? (int)status : null);
    }

    /// <summary>
    /// Walks the InnerException chain, so a SOCKS authentication failure wrapped inside an
    /// HttpRequestException is still found.
    /// </summary>
    static bool HasSocksAuthenticationFailure(Exception exception)
    {
        for (var current = exception; current != null; current = current.InnerException)
            if (current is Socks5AuthenticationException)
                return true;
        return false;
    }

    /// <summary>
    /// Taken under _lifecycleSync so the last operation time and route match each other; the
    /// counters themselves are read atomically.
    /// </summary>
    internal TelegramConnectionSnapshot ReadConnection()
    {
        lock (_lifecycleSync)
        {
            long ticks = Interlocked.Read(ref _retryAfterTicks);
            long success = Interlocked.Read(ref _httpSuccesses);
            long failure = Interlocked.Read(ref _httpFailures);
            long retries = Interlocked.Read(ref _httpRetries);
            // A stored delay of zero or less is reported as no retry delay.
            return new(success, failure, retries,
                ticks <= 0 ? null : TimeSpan.FromTicks(ticks).TotalSeconds,
                _lastOperation, _lastSuccessfulRoute,
                _fastQueueTimes.Read(), _callbackTimes.Read(), _notificationSendTimes.Read());
        }
    }

    internal TelegramQueueSnapshot ReadDiagnostics()
    {
        // Queue depth is null when the channel cannot count; sender and poller are reported
        // running only while the service is not disposed.
        lock (_lifecycleSync)
            return new(_q.Reader.CanCount ? _q.Reader.Count : (int?)null, QueueCapacity,
                Interlocked.Read(ref _droppedNotifications),
                !_disposed && !_sender.IsCompleted,
                !_disposed && _poller is { IsCompleted: false },
                !_disposed && _cfg?.Telegram.Enabled == true);
    }

    // Event announcements may run outside the lifecycle lock, so the UI always
    // reads through this copied snapshot rather than serializing Telegram state.
    internal event Action? NotificationPauseChanged;

    /// <summary>
    /// Pause options 1 to 5 map to 15, 30, 60, 180 and 480 minutes; 0, 6 and anything else map to
    /// 0.
    /// </summary>
    internal static int NotificationMinutes(int option) => option switch
    {
        1 => 15,
        2 => 30,
        3 => 60,
        4 => 180,
        5 => 480,
        _ => 0
    };

    /// <summary>
    /// Returns a copy of the pause state for the UI; remaining time comes from the clock and is
    /// clamped at zero, so a 15-minute pause read after 16 minutes, before the timer callback runs,
    /// shows zero.
    /// </summary>
    internal TelegramNotificationState ReadNotificationState()
    {
        lock (_lifecycleSync)
        {
            // Delivery is possible only while enabled with both a token and a chat id.
            bool canDeliver = !_disposed && _cfg is { Telegram.Enabled: true } cfg && CanSendAttachments(cfg);
            var wallRemaining = _muteDuration is { } duration
                ? (TimeSpan?)TimeSpan.FromTicks(Math.Max(0, (duration - _notificationClock.GetElapsedTime(_muteStarted)).Ticks))
                : null;
            return new(_notificationEpoch, _muted, wallRemaining, canDeliver, _notificationResumeEpoch,
                _recipientGeneration);
        }
    }

    // Option 0 enables delivery. A bounded option suppresses Telegram
    // notifications until the timeout; 6 means disabled until re-enabled.
    internal void SetNotificationPause(int option, long generation)
    {
        // The generation ties the request to one recipient; a stale generation is ignored.
        SetNotificationPauseCore(option, generation);
    }

    internal void SetDesktopNotificationPause(int option)
    {
        // No generation is passed, so this request is not tied to a recipient.
        SetNotificationPauseCore(option, null);
    }

    /// <summary>
    /// Applies pause option 0 to 6 under the lock, then releases discarded attachments and raises
    /// NotificationPauseChanged after the lock. Enabling while already enabled, a stale generation
    /// or a disposed service changes nothing.
    /// </summary>
    void SetNotificationPauseCore(int option, long? generation)
    {
        if (option is < 0 or > 6) throw new ArgumentOutOfRangeException(nameof(option));
        List<ScreenshotAttachment>? discarded = null;
        lock (_lifecycleSync)
        {
            if (_disposed || (generation is { } selected && selected != _recipientGeneration)
                || (!_muted && option == 0)) return;
            _muted = option != 0;
            // The start is reset on each accepted call, so choosing a bounded option again
            // restarts its full duration.
            _muteStarted = _notificationClock.GetTimestamp();
            // Options 1 to 5 get a duration; options 0 and 6 leave it null, so option 6 lasts
            // until re-enabled.
            _muteDuration = option is > 0 and < 6 ? TimeSpan.FromMinutes(NotificationMinutes(option)) : null;
            // Events stamped with the previous epoch are now refused by Enqueue.
            _notificationEpoch++;
            // A new response belongs to the new pause/enabled state.
            _notificationResumeEpoch = _muted ? null : _notificationEpoch;
            // A resume notice still waiting from an earlier expiry is dropped by an explicit
            // change.
            _resumeNoticePending = false;
            if (_muted)
            {
                // Cancelling the old automatic lifetime stops automatic sends already running in
                // Sender, which link that token, while DiscardPending removes queued automatic
                // ones; manual messages stay queued.
                var retiring = _automaticLifetime;
                _automaticLifetime = new CancellationTokenSource();
                _ = RetireRecipientAsync(retiring);
                discarded = DiscardPending(out _, automaticOnly: true);
            }
            if (_muteDuration is { } delay)
            {
                // One-shot timer: infinite period, armed with Change for the pause length.
                _notificationTimer ??= _notificationClock.CreateTimer(
                    _ => ExpireNotificationPause(), null, Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
                _notificationTimer.Change(delay, Timeout.InfiniteTimeSpan);
            }
            else _notificationTimer?.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
        }
        // Disposal and the event happen after the lock is released.
        if (discarded != null) ReleaseAttachments(discarded);
        NotificationPauseChanged?.Invoke();
    }

    /// <summary>
    /// Timer callback that ends a timed pause. State is re-checked under the lock because the pause
    /// may have been changed or cleared after the timer was armed.
    /// </summary>
    void ExpireNotificationPause()
    {
        lock (_lifecycleSync)
        {
            if (_disposed || !_muted || _muteDuration is not { } duration) return;
            var remaining = duration - _notificationClock.GetElapsedTime(_muteStarted);
            // If the callback runs before the full duration has passed on the clock, the timer is
            // re-armed for the remainder instead of ending the pause.
            if (remaining > TimeSpan.Zero)
            {
                _notificationTimer!.Change(remaining, Timeout.InfiniteTimeSpan);
                return;
            }
            // Ending the pause bumps the epoch and records it as the resume epoch, so events
            // prepared during the pause stay refused.
            _muted = false;
            _muteDuration = null;
            _notificationEpoch++;
            _notificationResumeEpoch = _notificationEpoch;
            // The notice is attempted now; if the queue is full it stays pending and Sender
            // retries it when it next takes an item.
            _resumeNoticePending = true;
            TryQueueResumeNotice();
        }
        NotificationPauseChanged?.Invoke();
    }

    /// <summary>
    /// Caller holds _lifecycleSync. Queues the resume notice at most once; when the current config
    /// cannot deliver, the pending flag is just cleared.
    /// </summary>
    void TryQueueResumeNotice()
    {
        if (!_resumeNoticePending) return;
        var config = _cfg;
        if (config == null || !CanSendAttachments(config)) { _resumeNoticePending = false; return; }
        var text = TelegramUiRenderer.Word(config.Ui.Language == "en",
            "🔔 Уведомления возобновлены.", "🔔 Notifications resumed.");
        var evt = new GameMonitor.Models.MonitorEvent { Title = text };
        // A full queue keeps the notice pending rather than dropping it.
        if (_q.Writer.TryWrite(new QueuedNotification(evt, null))) _resumeNoticePending = false;
    }

    // The lifecycle lock makes routing state atomic with the transport client.
    ClientLease AcquireClient(GameMonitor.Models.AppConfig config,
        TelegramTransportManager.Route route, bool live)
    {
        // Detached diagnostics never join the lifecycle's request target.
        if (!live) return new ClientLease(this, Client(_createHandler(route)), null);
        // Live requests share the current ClientSet: the route's client is created on first use
        // and the lease count rises, so a set retired meanwhile keeps its clients until its last
        // lease is disposed.
        lock (_lifecycleSync)
        {
            // A replaced or disposed configuration is refused before a client is handed out.
            if (_disposed || !ReferenceEquals(config, _cfg)) throw new RouteChangedException();
            var set = _requestClients;
            if (!set.Routes.TryGetValue(route.Name, out var client))
                set.Routes.Add(route.Name, client = Client(_createHandler(route)));
            set.Leases++;
            return new ClientLease(this, client, set);
        }
    }

    // Requests that already hold the old set retain the old cooldown. Only the
    // exact same Bot API token inherits future cooldown.
    void ReplaceRequestClients(GameMonitor.Models.AppConfig next)
    {
        // Caller holds _lifecycleSync and has not yet replaced _cfg, so the token comparison is
        // between the outgoing and incoming settings.
        var previous = _requestClients;
        _requestClients = new ClientSet(_cfg?.Telegram.BotToken == next.Telegram.BotToken
            ? previous.Cooldown : new BotCooldown());
        // Clients of the old set are disposed now if no request holds them, otherwise by the last
        // lease.
        RetireClientSet(previous);
    }

    /// <summary>
    /// Caller holds _lifecycleSync, as for every change to Leases and Retired.
    /// </summary>
    static void RetireClientSet(ClientSet set)
    {
        set.Retired = true;
        if (set.Leases == 0) DisposeClients(set);
    }

    /// <summary>
    /// Disposing a client also disposes its handler, since Client creates it with disposeHandler
    /// true.
    /// </summary>
    static void DisposeClients(ClientSet set)
    {
        foreach (var client in set.Routes.Values) client.Dispose();
        set.Routes.Clear();
    }

    /// <summary>
    /// Per-configuration cache of one HttpClient per route name, plus the rate-limit state for the
    /// bot token.
    /// </summary>
    sealed class ClientSet(BotCooldown cooldown)
    {
        internal readonly Dictionary<string, HttpClient> Routes = new(StringComparer.Ordinal);
        internal int Leases;
        internal bool Retired;
        internal BotCooldown Cooldown { get; } = cooldown;
    }

    /// <summary>
    /// Handle on a client for one request; a null set marks a detached client owned by the lease
    /// itself.
    /// </summary>
    sealed class ClientLease(TelegramService owner, HttpClient client, ClientSet? set) : IDisposable
    {
        internal HttpClient Client { get; } = client;
        /// <summary>
        /// Detached leases neither wait for nor extend any cooldown.
        /// </summary>
        internal Task WaitUntilAllowed(CancellationToken ct) => set?.Cooldown.Wait(ct) ?? Task.CompletedTask;
        internal void RecordRateLimit(TimeSpan delay) => set?.Cooldown.Extend(delay);

        public void Dispose()
        {
            // A detached client is disposed directly without taking the lock.
            if (set == null) { Client.Dispose(); return; }
            lock (owner._lifecycleSync)
            {
                set.Leases--;
                // The last lease of a retired set disposes its clients.
                if (set.Leases == 0 && set.Retired) DisposeClients(set);
            }
        }
    }

    /// <summary>
    /// Carries the delay from a 429 status or an error_code 429 body; ExecuteRoutes records it in
    /// the cooldown and rethrows it instead of trying another route.
    /// </summary>
    sealed class TelegramRateLimitException : Exception
    {
        public TelegramRateLimitException(TimeSpan delay) : base("Telegram HTTP 429") => Delay = delay;
        internal TimeSpan Delay { get; }
    }

    /// <summary>
    /// Derives from InvalidOperationException, so handlers written for that base type also catch
    /// it.
    /// </summary>
    sealed class RouteChangedException : InvalidOperationException
    {
        public RouteChangedException() : base(LocalizationService.T("Маршрут Telegram изменён. Повторите запрос.")) { }
    }

    // The bounded capacity is the back-pressure and memory contract of the
    // service. A queued notification owns its own attachment reference.
    sealed record QueuedNotification(GameMonitor.Models.MonitorEvent Event, ScreenshotAttachment? Attachment);

    /// <summary>
    /// Also used by ReadCallback as the upper bound on a callback id's length.
    /// </summary>
    const int QueueCapacity = 128;
    /// <summary>
    /// Latency windows for fast-lane queue time, callback acknowledgement and notification sending,
    /// read by ReadConnection.
    /// </summary>
    readonly TelegramLatencyWindow _fastQueueTimes = new();
    readonly TelegramLatencyWindow _callbackTimes = new();
    readonly TelegramLatencyWindow _notificationSendTimes = new();
    readonly LogService _log;
    // Automatic notifications share this lifetime; a pause cancels it and
    // starts a new one.
    CancellationTokenSource _automaticLifetime = new();
    /// <summary>
    /// Producers use TryWrite, so with Wait mode a full queue makes the write return false
    /// immediately instead of blocking.
    /// </summary>
    readonly Channel<QueuedNotification> _q = Channel.CreateBounded<QueuedNotification>(
        new BoundedChannelOptions(QueueCapacity)
        {
            // The general queue has multiple producers. The dispatcher lanes
            // below have the narrower ownership flags.
            SingleReader = false, SingleWriter = false,
            FullMode = BoundedChannelFullMode.Wait
        });
    /// <summary>
    /// Started by the constructor and stopped through _shutdown or queue completion.
    /// </summary>
    readonly Task _sender;
    readonly CancellationTokenSource _shutdown = new();
    readonly object _lifecycleSync = new();
    /// <summary>
    /// Builds the HTTP handler for a route; injectable for tests.
    /// </summary>
    readonly Func<TelegramTransportManager.Route, HttpMessageHandler> _createHandler;
    /// <summary>
    /// Replaced by Configure; holds live clients and the token's cooldown.
    /// </summary>
    ClientSet _requestClients = new(new BotCooldown());

    /// <summary>
    /// Increments when the token or chat changes or sending is disabled; dispatchers, menu tickets
    /// and acknowledgements carry it so work for an older recipient is ignored.
    /// </summary>
    long _recipientGeneration;
    /// <summary>
    /// Source for the running poller, linked to _shutdown; swapped out by RestartPollerAsync.
    /// </summary>
    CancellationTokenSource? _pollerCts;
    /// <summary>
    /// Cancelled and replaced on each recipient change; linked into send requests and used as the
    /// dispatcher's lifetime.
    /// </summary>
    CancellationTokenSource _recipientLifetime = new();
    /// <summary>
    /// Cancelled and replaced when SOCKS settings change; BeginRoute links it into attempts on
    /// SOCKS routes.
    /// </summary>
    CancellationTokenSource _socksLifetime = new();
    Task? _poller;
    /// <summary>
    /// Each restart awaits the previous one, so restarts run one after another in Configure order.
    /// </summary>
    Task _restartTask = Task.CompletedTask;
    /// <summary>
    /// Reused while the generation is unchanged; RestartPollerAsync detaches it once the generation
    /// moves on.
    /// </summary>
    CommandDispatcher? _commands;
    /// <summary>
    /// volatile because several ReferenceEquals checks read it without the lock.
    /// </summary>
    volatile GameMonitor.Models.AppConfig? _cfg;
    bool _disposed;
    /// <summary>
    /// Embedded in callback data; ResetUi replaces it so buttons from the old recipient no longer
    /// decode.
    /// </summary>
    private string _uiNonce = TelegramUiProtocol.Nonce();
    /// <summary>
    /// Message id of the active menu, 0 when there is none; a callback must come from this message
    /// unless its revision is 0.
    /// </summary>
    private long _uiMessage;
    /// <summary>
    /// Revision of the active menu's keyboard; only callbacks carrying this revision, or revision
    /// 0, are routed as menu clicks.
    /// </summary>
    private uint _uiRevision;
    /// <summary>
    /// Highest menu sequence admitted; ShowMenuAsync publishes only for a ticket equal to it, so an
    /// older ticket loses to a newer one.
    /// </summary>
    private long _uiRequested;
    /// <summary>
    /// Serialises menu publication so edits and replacement messages do not interleave.
    /// </summary>
    private readonly SemaphoreSlim _uiWriter = new(1, 1);

    /// <summary>
    /// Offset after the last consumed update, kept across poller restarts while it belongs to the
    /// same token and chat.
    /// </summary>
    long? _lastOffset;
    /// <summary>
    /// Owner of _lastOffset; a different token or chat in Configure resets the offset to null.
    /// </summary>
    string? _offsetBotToken;
    string? _offsetChatId;
    long _droppedNotifications;
    // Asynchronous disposal is idempotent. Its first caller owns ordered
    // retirement, task observation and leaf cleanup.
    Task? _disposeTask;

    /// <summary>
    /// Called under the lock on recipient change; a new nonce makes earlier buttons undecodable,
    /// and the zero values mean no active menu.
    /// </summary>
    void ResetUi()
    {
        _uiNonce = TelegramUiProtocol.Nonce();
        _uiMessage = 0;
        _uiRevision = 0;
        _uiRequested = 0;
    }

    // A response for an earlier command must not imply ownership of the active
    // message. Every menu publication consumes the sequence returned here.
    internal TelegramMenuTicket BeginMenu(long generation, bool newMessage = false)
    {
        // A stale generation or a disposed service yields the default ticket, whose sequence 0
        // ShowMenuAsync ignores; otherwise the sequence is pre-incremented, so with _uiRequested
        // at 4 the ticket gets 5 and any older ticket stops being current.
        lock (_lifecycleSync)
            return _disposed || generation != _recipientGeneration
                ? default : new(generation, ++_uiRequested, newMessage);
    }

    /// <summary>
    /// Sends text already in the recipient's language; it is dropped silently when the generation
    /// is stale, Telegram is disabled or the service is disposed.
    /// </summary>
    internal async Task SendLocalizedMessageAsync(string text, long generation,
        CancellationToken ct, bool restoreKeyboard = false)
    {
        GameMonitor.Models.AppConfig config;
        lock (_lifecycleSync)
        {
            if (_disposed || generation != _recipientGeneration || _cfg is not { Telegram.Enabled: true } snapshot)
                return;
            config = snapshot;
        }
        var markup = restoreKeyboard
            ? TelegramUiProtocol.ReplyKeyboard(config.Ui.Language == "en")
            : null;
        // Limited to 4096 characters, the Bot API's message text limit; restoreKeyboard attaches
        // the reply keyboard in the configured language.
        await SendMessageCoreAsync(config, TelegramUiRenderer.Limit(text, 4096), markup,
            ct, rememberRoute: true, localized: true).ConfigureAwait(false);
    }

    /// <summary>
    /// Publishes a menu view for a ticket, editing the active menu message where possible and
    /// sending a new one otherwise; _uiWriter keeps one publication at a time.
    /// </summary>
    internal async Task ShowMenuAsync(TelegramMenuTicket ticket, TelegramUiView view, CancellationToken ct)
    {
        await _uiWriter.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            string nonce;
            GameMonitor.Models.AppConfig config;
            long message;
            uint revision;
            lock (_lifecycleSync)
            {
                // The ticket must be current for both generation and sequence, and when it names
                // an expected message that message must still be the active menu; otherwise the
                // view is dropped.
                if (_disposed || _cfg is not { Telegram.Enabled: true } snapshot
                    || ticket.Sequence == 0 || ticket.Generation != _recipientGeneration
                    || ticket.Sequence != _uiRequested
                    || (ticket.ExpectedMessage != 0 && ticket.ExpectedMessage != _uiMessage)) return;
                config = snapshot;
                // A ticket asking for a new message skips the edit entirely.
                message = ticket.NewMessage ? 0 : _uiMessage;
                revision = _uiRevision + 1;
                // Revision 0 is reserved for buttons that work on any menu, so a wrap from
                // uint.MaxValue to 0 is moved to 1.
                if (revision == 0) revision = 1;
                nonce = _uiNonce;
            }
            var payload = new Dictionary<string, object?>
            {
                ["chat_id"] = config.Telegram.ChatId,
                ["text"] = view.Text,
                ["reply_markup"] = TelegramUiProtocol.Keyboard(nonce, revision, view.Buttons, true)
            };
            bool edited = false;
            if (message != 0)
            {
                payload["message_id"] = message;
                // Only TelegramEditUnavailableException falls back to a new message; other
                // failures propagate to the caller.
                try { await CallUi(config, "editMessageText", payload, ct).ConfigureAwait(false); edited = true; }
                // The UI task owns reply ordering, so no earlier command can still
                // arrive after the compensating message below is published.
                catch (TelegramEditUnavailableException) { }
                // Removed so the fallback sendMessage does not carry the edited message id.
                payload.Remove("message_id");
            }
            if (!edited)
            {
                message = await CallUi(config, "sendMessage", payload, ct).ConfigureAwait(false);
                // A sendMessage answer without a message id cannot become the active menu.
                if (message == 0) throw new InvalidOperationException("Telegram menu did not return a message ID.");
            }
            // The new message and revision become active only if the recipient has not changed
            // during the calls.
            lock (_lifecycleSync)
            {
                if (ticket.Generation != _recipientGeneration || _disposed) return;
                _uiMessage = message;
                _uiRevision = revision;
            }
        }
        finally { _uiWriter.Release(); }
    }

    /// <summary>
    /// Posts one UI request through Execute and returns the message_id from the result, or 0 when
    /// the answer has none.
    /// </summary>
    async Task<long> CallUi(GameMonitor.Models.AppConfig config, string method, object payload, CancellationToken ct)
    {
        long message = 0;
        await Execute(config, async (client, route, token) =>
        {
            using var response = await client.PostAsJsonAsync(Url(config, route, method), payload, token).ConfigureAwait(false);
            // For edits, a 400 body is inspected first: "not modified" counts as success, and the
            // phrases for a missing or uneditable message throw TelegramEditUnavailableException,
            // which ExecuteRoutes rethrows without trying another route. Any other 400 reaches
            // Doc, whose status check throws.
            if (method.StartsWith("editMessage", StringComparison.Ordinal)
                && response.StatusCode == HttpStatusCode.BadRequest)
            {
                string detail = await response.Content.ReadAsStringAsync(token).ConfigureAwait(false);
                if (detail.Contains("message is not modified", StringComparison.OrdinalIgnoreCase)) return;
                if (detail.Contains("message to edit not found", StringComparison.OrdinalIgnoreCase)
                    || detail.Contains("message can't be edited", StringComparison.OrdinalIgnoreCase)
                    || detail.Contains("message can not be edited", StringComparison.OrdinalIgnoreCase)
                    || detail.Contains("MESSAGE_ID_INVALID", StringComparison.OrdinalIgnoreCase))
                    throw new TelegramEditUnavailableException();
            }
            using var doc = await Doc(response, token).ConfigureAwait(false);
            // A reply without ok true is refused even when the HTTP status was a success.
            if (!Field(doc.RootElement, "ok", out var ok) || ok.ValueKind != JsonValueKind.True)
                throw new InvalidOperationException("Telegram rejected the UI request.");
            if (Field(doc.RootElement, "result", out var result)) Number(result, "message_id", out message);
        }, ct).ConfigureAwait(false);
        return message;
    }

    /// <summary>
    /// False for anything that is not a JSON object, so callers can chain lookups on uncertain
    /// shapes.
    /// </summary>
    static bool Field(JsonElement obj, string name, out JsonElement field)
    {
        field = default;
        return obj.ValueKind == JsonValueKind.Object && obj.TryGetProperty(name, out field);
    }

    /// <summary>
    /// Accepts only JSON numbers that fit in a long; result is 0 otherwise.
    /// </summary>
    static bool Number(JsonElement obj, string name, out long result)
    {
        result = 0;
        return Field(obj, name, out var value) && value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out result);
    }

    static string? String(JsonElement obj, string name)
        => Field(obj, name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

    /// <summary>
    /// Accessible is false when the button's message date is 0; such callbacks carry no data and
    /// are only answered.
    /// </summary>
    sealed record CallbackEnvelope(string Id, long Message, string? Data, bool Accessible);

    /// <summary>
    /// Validates a callback_query and returns null when a check fails, which AcceptCallback
    /// consumes without answering. The id must be 1 to 128 characters, the presser a non-bot with a
    /// positive id, and the message a positive-id message in the configured chat.
    /// </summary>
    static CallbackEnvelope? ReadCallback(GameMonitor.Models.AppConfig config, JsonElement query)
    {
        var id = String(query, "id");
        if (id is not { Length: > 0 and <= QueueCapacity }) return null;
        if (!Field(query, "from", out var sender) || !Number(sender, "id", out var senderId)
            || senderId <= 0
            || !Field(sender, "is_bot", out var bot)
            || bot.ValueKind != JsonValueKind.False)
            return null;
        if (!Field(query, "message", out var message) || !Number(message, "message_id", out var messageId)
            || messageId <= 0 || !Field(message, "chat", out var chat)
            || !Number(chat, "id", out var chatId)
            || chatId.ToString(CultureInfo.InvariantCulture) != config.Telegram.ChatId)
            return null;
        var type = String(chat, "type");
        // && binds tighter than ||: a private chat is refused when the presser is not the chat
        // itself, and a type other than private, group or supergroup is refused.
        if (type == "private" && senderId != chatId || type != "group" && type != "supergroup" && type != "private")
            return null;

        // Callback date 0 identifies an inaccessible message.
        if (Number(message, "date", out var date) && date == 0)
            return new CallbackEnvelope(id, messageId, null, false);

        // The bot's own id is the digits before the first colon of the token; for a token
        // "123:abc" that is 123, and NumberStyles.None refuses signs and spaces.
        var token = config.Telegram.BotToken.AsSpan();
        int separator = token.IndexOf(':');
        // An accessible message must have been written by this bot, so buttons on other bots'
        // messages are refused.
        if (separator <= 0 || !long.TryParse(token[..separator], NumberStyles.None,
                CultureInfo.InvariantCulture, out var botId)
            || !Field(message, "from", out var author) || !Number(author, "id", out var authorId)
            || authorId != botId || !Field(author, "is_bot", out var authorBot)
            || authorBot.ValueKind != JsonValueKind.True)
            return null;
        return new CallbackEnvelope(id, messageId, String(query, "data"), true);
    }

    /// <summary>
    /// Consumes one callback: null or recently seen ids only advance the offset; otherwise an
    /// answer is queued for acknowledgement and, for a valid current button, a click is queued in
    /// its lane. While the acknowledgement channel is full the offset stays put and the method
    /// waits, so the same callback id is processed again.
    /// </summary>
    async Task<long> AcceptCallback(GameMonitor.Models.AppConfig config, CommandDispatcher commands,
        JsonElement query, long nextOffset, CancellationToken ct)
    {
        var callback = ReadCallback(config, query);
        while (true)
        {
            lock (_lifecycleSync)
            {
                ct.ThrowIfCancellationRequested();
                if (_disposed || !ReferenceEquals(_cfg, config))
                    throw new RouteChangedException();

                if (callback is null || commands.KnowsCallback(callback.Id))
                {
                    _lastOffset = nextOffset;
                    return nextOffset;
                }
                // Fixed acknowledgement slots must be possible even when this
                // recipient's command lanes are occupied. Keep the offset
                // unchanged while full; the exact callback ID is resent.
                if (commands.HasAckSlot)
                {
                    bool english = config.Ui.Language == "en";
                    // Default answer for a button that does not decode with the current nonce or
                    // does not match the active menu.
                    string? text = TelegramUiRenderer.Word(english,
                        "Кнопка устарела. Откройте /menu.", "This button expired. Open /menu.");
                    TaskCompletionSource<bool>? delivered = null;
                    // Revision 0 buttons are accepted only for Home and the character screenshot;
                    // other buttons must carry the active revision and come from the active menu
                    // message.
                    if (UiReceived != null && callback.Accessible
                        && TelegramUiProtocol.TryDecode(callback.Data, _uiNonce, out var revision,
                            out var target)
                        && (revision == 0
                            ? target.Action is TelegramUiAction.Home or TelegramUiAction.CharacterShot
                            : revision == _uiRevision && callback.Message == _uiMessage))
                    {
                        // Non-screenshot, non-Home clicks get a live ticket bound to the pressed
                        // message, so ShowMenuAsync edits that message only if it is still the
                        // active menu.
                        bool live = !target.IsScreenshot && target.Action != TelegramUiAction.Home;
                        var ticket = new TelegramMenuTicket(
                            _recipientGeneration, live ? _uiRequested + 1 : 0, false,
                            live ? callback.Message : 0);
                        var click = new TelegramUiClick(target, ticket);
                        // A screenshot of the same target already pending is answered without
                        // queuing another.
                        if (target.IsScreenshot && commands.HasScreenshot(target))
                            text = TelegramUiRenderer.Word(english,
                                "Скриншот уже готовится…", "The screenshot is already being prepared…");
                        else
                        {
                            // The reader awaits this task, so the click runs only after the answer
                            // to Telegram was attempted and only if it succeeded.
                            delivered = new TaskCompletionSource<bool>(
                                TaskCreationOptions.RunContinuationsAsynchronously);
                            if (commands.TryWrite(target.Lane, new CommandWork(null,
                                Stopwatch.GetTimestamp(), click, delivered.Task)))
                            {
                                // The sequence is committed only when the click was admitted.
                                if (live) _uiRequested = ticket.Sequence;
                                Interlocked.Increment(ref _admittedCommands);
                                // A null answer text dismisses the button's pending state without
                                // a notice; screenshots get a preparing notice.
                                text = target.IsScreenshot
                                    ? TelegramUiRenderer.Word(english,
                                        "Готовлю скриншот…", "Preparing the screenshot…")
                                    : null;
                            }
                            else
                            {
                                // No click was queued, so nothing waits for delivery.
                                delivered = null;
                                Interlocked.Increment(ref _overloadedCommands);
                                text = TelegramUiRenderer.Word(english,
                                    "Много запросов. Попробуйте позже.", "Too many requests. Try again shortly.");
                            }
                        }
                    }
                    // Written under the lock, which keeps the channel's single-writer rule and
                    // records the id before the next update is examined.
                    commands.WriteAck(new CallbackAck(callback.Id, text, delivered));
                    _lastOffset = nextOffset;
                    return nextOffset;
                }
            }
            // Waits outside the lock for space in the acknowledgement channel.
            await commands.WaitForAckSlot(ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Answers one callback query for the given generation; returns false when the recipient
    /// changed, Telegram was disabled, the call was cancelled or it failed, and the result becomes
    /// the click's Delivered value.
    /// </summary>
    async Task<bool> AcknowledgeCallback(CallbackAck callback, long generation, CancellationToken ct)
    {
        GameMonitor.Models.AppConfig config;
        lock (_lifecycleSync)
        {
            if (_disposed || generation != _recipientGeneration
                || _cfg is not { Telegram.Enabled: true } snapshot)
                return false;
            config = snapshot;
        }
        try
        {
            var payload = new Dictionary<string, object?> { ["callback_query_id"] = callback.Id };
            // Without text, answerCallbackQuery only clears the button's pending state.
            if (callback.Text != null) payload["text"] = callback.Text;
            await CallUi(config, "answerCallbackQuery", payload, ct).ConfigureAwait(false);
            return true;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { return false; }
        catch (Exception) { _log.Write("Telegram: не удалось подтвердить нажатие."); return false; }
    }

    /// <summary>
    /// Public constructor: each route creates its own handler and the system clock drives pauses.
    /// </summary>
    public TelegramService(LogService log)
        : this(log, route => route.HandlerFactory()) { }
    internal TelegramService(LogService log, Func<TelegramTransportManager.Route, HttpMessageHandler> createHandler)
        : this(log, createHandler, TimeProvider.System) { }
    internal TelegramService(LogService log, Func<TelegramTransportManager.Route, HttpMessageHandler> createHandler,
        TimeProvider notificationClock)
    {
        _log = log;
        _createHandler = createHandler;
        _notificationClock = notificationClock;
        // The sender starts immediately; it idles until Enqueue admits an event, which requires a
        // configuration with sending enabled.
        _sender = Task.Run(() => Sender(_shutdown.Token));
    }

    /// <summary>
    /// Applies new settings: it snapshots them, returns early if nothing relevant changed, and
    /// otherwise updates recipient, offset, SOCKS and client state under one lock before publishing
    /// the snapshot and chaining a poller restart. Attachment release, logging and status updates
    /// follow outside the lock.
    /// </summary>
    public void Configure(GameMonitor.Models.AppConfig cfg)
    {
        var next = Snapshot(cfg);
        List<ScreenshotAttachment>? discarded = null;
        bool pendingDiscarded = false;
        bool stopDelivery = false;
        lock (_lifecycleSync)
        {
            if (_disposed) return;
            var previous = _cfg;
            // Credentials and language are compared directly and the whole Telegram section is
            // also compared through its JSON form; a difference in either counts as a change.
            if (previous != null && previous.Ui.Language == next.Ui.Language
                && previous.Telegram.BotToken == next.Telegram.BotToken
                && !SocksSettingsChanged(previous.Telegram.Network.Socks5, next.Telegram.Network.Socks5)
                && previous.Telegram.Network.HttpProxy.Username == next.Telegram.Network.HttpProxy.Username
                && previous.Telegram.Network.HttpProxy.Password == next.Telegram.Network.HttpProxy.Password
                && JsonSerializer.Serialize(previous.Telegram) == JsonSerializer.Serialize(next.Telegram))
                return;

            // A new token or chat, or turning sending off, is a recipient change; turning it on is
            // not.
            if (previous != null && (previous.Telegram.BotToken != next.Telegram.BotToken
                || previous.Telegram.ChatId != next.Telegram.ChatId
                || previous.Telegram.Enabled && !next.Telegram.Enabled))
            {
                // The new lifetime and generation exist before the old lifetime is cancelled, so
                // the chained restart sees the generation change and replaces the dispatcher.
                var retiring = _recipientLifetime;
                _recipientLifetime = new CancellationTokenSource();
                _recipientGeneration++;
                _notificationEpoch++;
                _notificationResumeEpoch = null;
                _resumeNoticePending = false;
                ResetUi();
                // Every queued notification, manual or automatic, belongs to the old recipient and
                // is discarded.
                discarded = DiscardPending(out pendingDiscarded);
                _ = RetireRecipientAsync(retiring);
            }

            // The poll offset is kept only for the same token and chat; returning to earlier
            // settings starts from no offset, because the owner fields were overwritten when
            // leaving them.
            if (_offsetBotToken != next.Telegram.BotToken || _offsetChatId != next.Telegram.ChatId)
            {
                _lastOffset = null;
                _offsetBotToken = next.Telegram.BotToken;
                _offsetChatId = next.Telegram.ChatId;
            }
            // A SOCKS change cancels requests on SOCKS routes through their linked attempt
            // sources.
            if (previous != null && SocksSettingsChanged(previous.Telegram.Network.Socks5,
                next.Telegram.Network.Socks5))
            {
                var retiring = _socksLifetime;
                _socksLifetime = new CancellationTokenSource();
                stopDelivery = true;
                _ = RetireRecipientAsync(retiring);
            }
            // Called before _cfg is replaced, so it compares the old token with the new.
            ReplaceRequestClients(next);
            _lastSuccessfulRoute = null;
            _lastOperation = null;
            _cfg = next;
            // The restart waits for any previous restart before touching the poller.
            _restartTask = RestartPollerAsync(_restartTask, next);
        }
        if (discarded != null) ReleaseAttachments(discarded);
        if (pendingDiscarded)
        {
            _log.Write("Telegram: ожидающие уведомления отброшены после изменения получателя или отключения отправки.");
        }
        // Skipped when another Configure has already replaced this snapshot.
        if (next.Telegram.Enabled && ReferenceEquals(_cfg, next))
        {
            var manager = new TelegramTransportManager(next);
            // When SOCKS5 is refused for the selected mode, that status is shown instead of the
            // ready status.
            if (!manager.SocksDependencyAllowed(next.Telegram.TransportMode))
            {
                ReportStatus(LocalizationService.T("SOCKS5 отключён. Включите SOCKS5 или выберите другой маршрут Telegram."));
                return;
            }
            if (stopDelivery) ReportStatus(LocalizationService.T("Готов"));
        }
    }

    /// <summary>
    /// Field-by-field comparison of the SOCKS5 settings that affect an established route.
    /// </summary>
    static bool SocksSettingsChanged(Socks5TransportConfig previous, Socks5TransportConfig next)
        => previous.Enabled != next.Enabled
           || previous.Host != next.Host || previous.Port != next.Port
           || previous.Username != next.Username || previous.Password != next.Password
           || previous.ProxyDns != next.ProxyDns;

    // Caller holds _lifecycleSync. Queue order is preserved for every event
    // that remains in its current generation, including resume notices.
    List<ScreenshotAttachment> DiscardPending(out bool discarded, bool automaticOnly = false,
        bool retiredOnly = false)
    {
        // Drains exactly the items present on entry and writes kept ones back at the tail, so kept
        // items keep their relative order. Example: with manual A, automatic B and manual C queued
        // and automaticOnly set, three items are read, A and C are written back and B is
        // discarded. Write-backs fit because an item was just taken, and producers also write
        // under the lock.
        var released = new List<ScreenshotAttachment>();
        discarded = false;
        int count = _q.Reader.Count;
        for (int i = 0; i < count && _q.Reader.TryRead(out var notification); i++)
        {
            // A manual request outlives notification pause and attached preview
            // replacement. It is discarded only by explicit disable or shutdown.
            // A preview-replacement call discards retired character records but
            // preserves notification-pause ownership of automatic records.
            if (automaticOnly && notification.Event.ManualTelegram
                || retiredOnly && !notification.Event.CharacterLifetime.IsCancellationRequested)
            {
                _q.Writer.TryWrite(notification);
                continue;
            }
            // Discarded items give up their queue-held attachment reference and are marked unsent;
            // the returned attachments are disposed by the caller after it leaves the lock.
            if (notification.Attachment is { } held) released.Add(held);
            notification.Event.AlertDelivery?.Mark(TelegramDeliveryStage.Unsent);
            notification.Event.AlertReplay?.Complete();
            discarded = true;
        }
        return released;
    }

    // Character removal must not wait for monitor shutdown. This removes only
    // event-owned records; replies and manual messages remain.
    internal void DiscardRetiredCharacters()
    {
        // Removes only queued items whose character lifetime is already cancelled, releasing their
        // attachments after the lock.
        List<ScreenshotAttachment> discarded;
        lock (_lifecycleSync) discarded = DiscardPending(out _, retiredOnly: true);
        ReleaseAttachments(discarded);
    }

    /// <summary>
    /// Cancels a retired lifetime and disposes it; exceptions from cancellation callbacks arrive as
    /// an AggregateException and are swallowed so disposal still happens. Configure starts it
    /// without awaiting.
    /// </summary>
    static async Task RetireRecipientAsync(CancellationTokenSource lifetime)
    {
        try { await lifetime.CancelAsync().ConfigureAwait(false); }
        catch (AggregateException) { /* the source is still released below */ }
        finally { lifetime.Dispose(); }
    }

    static void ReleaseAttachments(IEnumerable<ScreenshotAttachment> pending)
    {
        foreach (var attachment in pending) attachment.Dispose();
    }

    /// <summary>
    /// Used for resume notices and pause state; both token and chat must be non-blank.
    /// </summary>
    internal static bool CanSendAttachments(GameMonitor.Models.AppConfig config)
        => config.Telegram.Enabled
            && !string.IsNullOrWhiteSpace(config.Telegram.BotToken)
            && !string.IsNullOrWhiteSpace(config.Telegram.ChatId);

    /// <summary>
    /// Deep copy of the parts this service reads, so later edits to the caller's object cannot
    /// change a snapshot and each snapshot is a new identity. ChatId is trimmed and a null chat
    /// becomes an empty string; a null fallback order takes TelegramConfig's default.
    /// </summary>
    static GameMonitor.Models.AppConfig Snapshot(GameMonitor.Models.AppConfig source)
    {
        var telegram = source.Telegram;
        var network = telegram.Network;
        return new GameMonitor.Models.AppConfig
        {
            Ui = new UiConfig { Language = LocalizationService.NormalizeLanguage(source.Ui.Language) },
            Telegram = new TelegramConfig
            {
            Enabled = telegram.Enabled,
            BotToken = telegram.BotToken,
            ChatId = telegram.ChatId?.Trim() ?? "",
            PollingEnabled = telegram.PollingEnabled,
            TransportMode = telegram.TransportMode,
            RememberLastSuccess = telegram.RememberLastSuccess,
            FallbackOrder = telegram.FallbackOrder?.ToList() ?? new TelegramConfig().FallbackOrder,
            Network = new TelegramNetworkConfig
            {
                Direct = new DirectTransportConfig { Enabled = network.Direct.Enabled },
                Socks5 = new Socks5TransportConfig
                {
                    Enabled = network.Socks5.Enabled, Host = network.Socks5.Host,
                    Port = network.Socks5.Port, Username = network.Socks5.Username,
                    Password = network.Socks5.Password, ProxyDns = network.Socks5.ProxyDns
                },
                HttpProxy = new HttpProxyTransportConfig
                {
                    Enabled = network.HttpProxy.Enabled, Host = network.HttpProxy.Host,
                    Port = network.HttpProxy.Port, Username = network.HttpProxy.Username,
                    Password = network.HttpProxy.Password, Scheme = network.HttpProxy.Scheme
                },
                Tor = new TorTransportConfig
                {
                    Enabled = network.Tor.Enabled, Host = network.Tor.Host,
                    Preset = network.Tor.Preset, CustomPort = network.Tor.CustomPort
                },
                CustomApi = new CustomApiTransportConfig
                {
                    Enabled = network.CustomApi.Enabled, BaseUrl = network.CustomApi.BaseUrl,
                    Via = network.CustomApi.Via
                }
            }
            }
        };
    }

    // Only one poller may remain active at a time.
    async Task RestartPollerAsync(Task predecessor, GameMonitor.Models.AppConfig requested)
    {
        // Waits for the previous restart first; its failure is logged and does not block this one.
        try { await predecessor.ConfigureAwait(false); }
        catch (Exception) { _log.Write("Telegram: предыдущий перезапуск завершился ошибкой."); }
        Task? oldWorker;
        CancellationTokenSource? oldSource;
        lock (_lifecycleSync)
        {
            // The poller is detached under the lock and stopped outside it; awaiting the worker
            // ensures it no longer accepts updates before the dispatcher is checked.
            oldWorker = _poller;
            oldSource = _pollerCts;
            _poller = null;
            _pollerCts = null;
        }
        try { if (oldSource != null) await oldSource.CancelAsync().ConfigureAwait(false); }
        catch (AggregateException) { }
        try { if (oldWorker != null) await oldWorker.ConfigureAwait(false); }
        catch (OperationCanceledException) { }
        catch (Exception) { _log.Write("Telegram: ошибка завершения polling."); }
        finally { oldSource?.Dispose(); }

        // The old poller may still have an accepted handler in progress. Retire
        // its owner only after polling has stopped, without holding either lock
        // across the handler drain, then request a new generation.
        CommandDispatcher? retiring = null;
        // A dispatcher from an older generation is detached and drained; its loops end because
        // Configure cancelled the recipient lifetime they use when it advanced the generation.
        lock (_lifecycleSync)
            if (_commands is { } current && current.Generation != _recipientGeneration)
            {
                retiring = current;
                _commands = null;
            }
        if (retiring != null) await retiring.Completion.ConfigureAwait(false);

        lock (_lifecycleSync)
        {
            // Gives up when a newer Configure or disposal happened while stopping the old poller.
            if (_disposed || !ReferenceEquals(_cfg, requested)) return;
            var telegram = requested.Telegram;
            // Polling needs sending enabled, polling enabled, a token and a chat id.
            if (!telegram.Enabled || !telegram.PollingEnabled
                || string.IsNullOrWhiteSpace(telegram.BotToken)
                || string.IsNullOrWhiteSpace(telegram.ChatId)) return;
            if (!new TelegramTransportManager(requested).SocksDependencyAllowed(telegram.TransportMode)) return;

            var source = CancellationTokenSource.CreateLinkedTokenSource(_shutdown.Token);
            // The dispatcher is reused when it already belongs to the current generation.
            var commands = _commands ??= new CommandDispatcher(this, _recipientGeneration, _recipientLifetime.Token);
            _pollerCts = source;
            // Passes the same snapshot the check above accepted, so the poller's ReferenceEquals
            // checks detect any later Configure.
            _poller = Task.Run(() => Poller(requested, commands, source.Token));
        }
    }

    /// <summary>
    /// Queues one event for sending; the event's delivery tracker records Queued, Unsent or
    /// QueueRejected. A full queue releases the retained reference, defers the replay and counts
    /// the drop.
    /// </summary>
    public void Enqueue(GameMonitor.Models.MonitorEvent e, long? recipientGeneration = null)
    {
        ScreenshotAttachment? reference;
        long dropped;
        lock (_lifecycleSync)
        {
            // Admission: service alive, none of the event's three lifetimes cancelled, sending
            // enabled, the generation matching when given, and either a manual event or an unmuted
            // state with a matching or absent epoch.
            if (!_disposed && !e.CharacterLifetime.IsCancellationRequested
                && !e.DeliveryLifetime.IsCancellationRequested
                && !e.RunLifetime.IsCancellationRequested && _cfg?.Telegram.Enabled == true
                && (e.ManualTelegram || !_muted && (e.NotificationEpoch is not { } eventEpoch
                    || eventEpoch == _notificationEpoch))
                && (recipientGeneration is not { } generation || generation == _recipientGeneration))
            {
                // The queue owns an independent reference. Producers may dispose
                // their preview reference immediately after this write succeeds.
                reference = e.Attachment?.Retain();
                // The queue retains its own attachment reference before writing and keeps it only
                // if the write succeeds.
                if (_q.Writer.TryWrite(new QueuedNotification(e, reference)))
                {
                    e.AlertDelivery?.Mark(TelegramDeliveryStage.Queued);
                    return;
                }
                e.AlertDelivery?.QueueRejected();
            }
            else
            {
                // Refused events are marked unsent and their replay completed, unlike a full
                // queue, which defers it.
                e.AlertDelivery?.Mark(TelegramDeliveryStage.Unsent);
                e.AlertReplay?.Complete();
                return;
            }
        }
        reference?.Dispose();
        e.AlertReplay?.DeferAdmission();
        dropped = Interlocked.Increment(ref _droppedNotifications);
        // Logs the first drop and then every 50th, for example drops 1, 50, 100 and 150.
        if (dropped == 1 || dropped % 50 == 0) _log.Write($"Telegram: очередь уведомлений заполнена ({QueueCapacity}), пропущено: {dropped}.");
    }

    /// <summary>
    /// Per-step budget for diagnostics, shorter than the 35-second client timeout.
    /// </summary>
    static readonly TimeSpan DiagnosticTimeout = TimeSpan.FromSeconds(12);

    /// <summary>
    /// Sends plain text for the current recipient, optionally only for a given generation. The
    /// request is linked to the recipient lifetime: a recipient change cancels it silently, while
    /// cancellation through ct propagates.
    /// </summary>
    public async Task SendMessageAsync(string text, object? replyMarkup = null,
        CancellationToken ct = default, long? recipientGeneration = null)
    {
        CancellationTokenSource request;
        GameMonitor.Models.AppConfig config;
        lock (_lifecycleSync)
        {
            if (_disposed || _cfg is not { Telegram.Enabled: true } snapshot
                || (recipientGeneration is { } selected && selected != _recipientGeneration)) return;
            config = snapshot;
            request = CancellationTokenSource.CreateLinkedTokenSource(ct, _recipientLifetime.Token);
        }
        using var _ = request;
        // Non-localized text is passed through LocalizationService.F by SendMessageCoreAsync.
        try { await SendMessageCoreAsync(config, text, replyMarkup, request.Token); }
        catch (OperationCanceledException) when (request.IsCancellationRequested && !ct.IsCancellationRequested) { }
    }

    /// <summary>
    /// Sends to unsaved settings with rememberRoute false: no route is remembered, counters and
    /// cooldown are untouched, and a rate limit is not retried.
    /// </summary>
    public Task SendTestMessageAsync(string text, GameMonitor.Models.AppConfig proposed,
        CancellationToken ct = default)
        => SendMessageCoreAsync(Snapshot(proposed), text, null, ct, rememberRoute: false);

    /// <summary>
    /// A work item with Text null and no Click stands for the busy reply; Acknowledged lets a click
    /// wait for its callback answer.
    /// </summary>
    readonly record struct CommandWork(string? Text, long QueuedAt, TelegramUiClick? Click = null,
        Task<bool>? Acknowledged = null, TelegramMenuTicket? TextTicket = null);
    sealed record CallbackAck(string Id, string? Text, TaskCompletionSource<bool>? Delivered);

    // A bounded acknowledgement slot is never shared with normal commands:
    // callbacks remain confirmable while every command lane is full.
    sealed class CommandDispatcher
    {
        /// <summary>
        /// One dispatcher serves one recipient generation: AcceptUpdate and AcceptCallback write to
        /// it under the owner's _lifecycleSync, and loops started by the constructor run the work.
        /// Up to 24 callback answers can be pending.
        /// </summary>
        const int AcknowledgementCapacity = 24;
        const int RecentCallbackCapacity = 256;
        /// <summary>
        /// Screenshot commands and targets that are queued or running, used to coalesce duplicates;
        /// entries are removed when the work finishes.
        /// </summary>
        readonly HashSet<string> _screenshots = new(StringComparer.Ordinal);
        readonly HashSet<TelegramUiTarget> _uiScreenshots = [];
        /// <summary>
        /// Remembers the last 256 callback ids in arrival order so a redelivered callback is
        /// consumed without a second answer.
        /// </summary>
        readonly HashSet<string> _recentCallbacks = new(StringComparer.Ordinal);
        readonly Queue<string> _callbackOrder = new();
        readonly Channel<CallbackAck> _acks = Channel.CreateBounded<CallbackAck>(
            new BoundedChannelOptions(AcknowledgementCapacity)
            {
                SingleWriter = true,
                FullMode = BoundedChannelFullMode.Wait
            });

        /// <summary>
        /// The fast lane has four readers, so its commands run concurrently; State and Long have
        /// one reader each and run in order.
        /// </summary>
        readonly Channel<CommandWork> _fast = NewLane(16, singleReader: false);
        readonly Channel<CommandWork> _state = NewLane(8, singleReader: true);
        readonly Channel<CommandWork> _long = NewLane(4, singleReader: true);
        /// <summary>
        /// The recipient generation this dispatcher serves, passed to handlers and
        /// acknowledgements.
        /// </summary>
        internal long Generation { get; }
        internal Task Completion { get; }

        internal CommandDispatcher(TelegramService owner, long generation, CancellationToken lifetime)
        {
            Generation = generation;
            // Completion covers all eight loops; nothing in this code completes these channels, so
            // the loops end through cancellation of lifetime.
            Completion = Task.WhenAll(
                Reader(_fast.Reader), Reader(_fast.Reader), Reader(_fast.Reader), Reader(_fast.Reader),
                Reader(_state.Reader), Reader(_long.Reader), Acknowledge(), Acknowledge());

            // Two loops answer callbacks concurrently; each result resolves the Delivered task the
            // matching click waits on.
            async Task Acknowledge()
            {
                try
                {
                    await foreach (var ack in _acks.Reader.ReadAllAsync(lifetime).ConfigureAwait(false))
                    {
                        lifetime.ThrowIfCancellationRequested();
                        var started = Stopwatch.GetTimestamp();
                        bool delivered = await owner.AcknowledgeCallback(
                            ack, generation, lifetime).ConfigureAwait(false);
                        // Only delivered answers contribute to callback latency.
                        if (delivered) owner._callbackTimes.Record(started);
                        ack.Delivered?.TrySetResult(delivered);
                    }
                }
                catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { }
            }

            // Runs work from one lane until lifetime is cancelled; a failing handler is logged and
            // the loop continues with the next item.
            async Task Reader(ChannelReader<CommandWork> reader)
            {
                try
                {
                    await foreach (var work in reader.ReadAllAsync(lifetime).ConfigureAwait(false))
                    {
                        lifetime.ThrowIfCancellationRequested();

                        // Queue time is measured independently from the
                        // command-specific timeout. Lane percentiles therefore
                        // expose both backlog and completion latency.
                        RecordTime(work.QueuedAt, ref owner._queueWaitTicks, ref owner._longestQueueWait);
                        if (ReferenceEquals(reader, _fast.Reader))
                            owner._fastQueueTimes.Record(work.QueuedAt);
                        long started = Stopwatch.GetTimestamp();
                        try
                        {
                            // Dispatch order: a click runs after its answer was delivered; Text
                            // null sends the busy message; text with a ticket goes to the text-UI
                            // handler; other text goes to the command handlers. A false or failed
                            // acknowledgement skips the click.
                            if (work.Click is { } click)
                            {
                                // Preparation work requires its prior plain
                                // message to be visible first.
                                if (work.Acknowledged != null
                                    && await work.Acknowledged.WaitAsync(lifetime).ConfigureAwait(false)
                                    && owner.UiReceived != null)
                                    await owner.UiReceived(click, lifetime).ConfigureAwait(false);
                            }
                            else if (work.Text is null)
                                await owner.SendMessageAsync(TelegramService.BusyText, null, lifetime,
                                    recipientGeneration: generation).ConfigureAwait(false);
                            else if (work.TextTicket is { } ticket && owner.TextUiReceived != null)
                                await owner.TextUiReceived(work.Text, ticket, lifetime).ConfigureAwait(false);
                            else if (owner.CommandReceived is { } received)
                            {
                                // Subscribers run one after another, each awaited; if one throws,
                                // the rest do not run for this command and the error is logged
                                // below.
                                foreach (var handler in received.GetInvocationList())
                                    await ((Func<string, long, CancellationToken, Task>)handler)(
                                        work.Text, generation, lifetime).ConfigureAwait(false);
                            }
                            // Counted even when no handler was subscribed for the item.
                            Interlocked.Increment(ref owner._completedCommands);
                        }
                        catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { return; }
                        catch (Exception) { owner._log.Write("Telegram: ошибка обработки команды."); }
                        finally
                        {
                            RecordTime(started, ref owner._handlerTicks, ref owner._longestHandler);
                            // Removed under the owner's lock so the next identical screenshot
                            // request is admitted instead of coalesced; this also runs on
                            // cancellation.
                            if (work.Text is { } screenshot && TelegramCommandText.IsScreenshot(screenshot))
                            {
                                lock (owner._lifecycleSync)
                                    _screenshots.Remove(screenshot);
                            }
                            if (work.Click is { Target.IsScreenshot: true } click)
                                lock (owner._lifecycleSync) _uiScreenshots.Remove(click.Target);
                        }
                    }
                }
                catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { }
            }
        }

        /// <summary>
        /// These reads happen under the owner's _lifecycleSync, like the writes in TryWrite and
        /// WriteAck.
        /// </summary>
        internal bool HasScreenshot(string text) => _screenshots.Contains(text);
        internal bool HasScreenshot(TelegramUiTarget target) => _uiScreenshots.Contains(target);
        internal bool KnowsCallback(string id) => _recentCallbacks.Contains(id);
        /// <summary>
        /// Counts items not yet taken by the acknowledgement loops.
        /// </summary>
        internal bool HasAckSlot => _acks.Reader.Count < AcknowledgementCapacity;
        /// <summary>
        /// Called after HasAckSlot under the same lock; the id is remembered once written, and the
        /// 257th remembered id evicts the oldest.
        /// </summary>
        internal void WriteAck(CallbackAck ack)
        {
            if (!_acks.Writer.TryWrite(ack))
                throw new InvalidOperationException("Telegram callback queue is full.");
            _recentCallbacks.Add(ack.Id);
            _callbackOrder.Enqueue(ack.Id);
            if (_callbackOrder.Count > RecentCallbackCapacity)
                _recentCallbacks.Remove(_callbackOrder.Dequeue());
        }
        internal ValueTask<bool> WaitForAckSlot(CancellationToken ct)
            => _acks.Writer.WaitToWriteAsync(ct);

        /// <summary>
        /// Lanes other than Fast and State map to Long. Screenshot markers are added only after the
        /// write succeeds, so a rejected command does not block a later duplicate.
        /// </summary>
        internal bool TryWrite(TelegramCommandLane lane, CommandWork work)
        {
            var channel = lane switch
            {
                TelegramCommandLane.Fast => _fast.Writer,
                TelegramCommandLane.State => _state.Writer,
                _ => _long.Writer
            };
            if (!channel.TryWrite(work)) return false;
            if (work.Text is { } text && TelegramCommandText.IsScreenshot(text)) _screenshots.Add(text);
            if (work.Click is { Target.IsScreenshot: true } click) _uiScreenshots.Add(click.Target);
            return true;
        }
        /// <summary>
        /// Completes when the fast lane has room again, letting AcceptUpdate retry its admission.
        /// </summary>
        internal ValueTask<bool> WaitForFastSlot(CancellationToken ct) => _fast.Writer.WaitToWriteAsync(ct);

        /// <summary>
        /// SingleWriter holds because writes go through the owner's lock.
        /// </summary>
        static Channel<CommandWork> NewLane(int capacity, bool singleReader) =>
            Channel.CreateBounded<CommandWork>(new BoundedChannelOptions(capacity)
            {
                SingleReader = singleReader,
                SingleWriter = true,
                FullMode = BoundedChannelFullMode.Wait
            });
    }

    /// <summary>
    /// Rate-limit state for one bot token, carried across client sets while the token stays the
    /// same. After a Retry-After, requests wait for its end and then, for one more second, are
    /// spaced at most 20 per second.
    /// </summary>
    sealed class BotCooldown
    {
        readonly object _sync = new();
        /// <summary>
        /// _until ends the Retry-After, _spacingUntil ends the one-second spacing window after it,
        /// _nextSlot is the earliest start of the next paced request; all are Stopwatch timestamps.
        /// </summary>
        long _until;
        long _spacingUntil;
        long _nextSlot;

        /// <summary>
        /// Moves the deadline forward only, saturating at long.MaxValue instead of overflowing.
        /// </summary>
        internal void Extend(TimeSpan delay)
        {
            long now = Stopwatch.GetTimestamp();
            // Converts seconds to Stopwatch ticks; for a 3-second delay at a frequency of
            // 10,000,000 that is 30,000,000 ticks.
            double ticksRounded = Math.Ceiling(delay.TotalSeconds * Stopwatch.Frequency);
            long candidate = ticksRounded >= long.MaxValue - now
                ? long.MaxValue
                : now + (long)ticksRounded;
            lock (_sync)
            {
                _until = Math.Max(_until, candidate);
                // The spacing window lasts one Stopwatch.Frequency, that is one second, after the
                // deadline.
                _spacingUntil = _until <= long.MaxValue - Stopwatch.Frequency
                    ? _until + Stopwatch.Frequency
                    : long.MaxValue;
            }
        }

        /// <summary>
        /// Returns at once outside a spacing window; inside it, waits in steps of 1 ms to 60 s
        /// until both the deadline and the next slot have passed, then claims the slot.
        /// </summary>
        internal async Task Wait(CancellationToken ct)
        {
            while (true)
            {
                TimeSpan delay;
                lock (_sync)
                {
                    long now = Stopwatch.GetTimestamp();
                    // Requests are paced only while a rate limit and its
                    // following spacing window are in effect.
                    if (now >= _spacingUntil) break;
                    // Example: with the deadline passed and the previous slot claimed 20 ms ago,
                    // the next caller waits about 30 ms, because a slot is Frequency / 20, or 50
                    // ms.
                    long target = Math.Max(_until, _nextSlot);
                    long wait = target - now;
                    if (wait <= 0)
                    {
                        // At most 20 messages per second for this bot.
                        _nextSlot = now + Stopwatch.Frequency / 20;
                        break;
                    }
                    // The wait is rounded up to whole milliseconds and clamped, and the loop
                    // rechecks because another caller may have claimed the slot meanwhile.
                    delay = TimeSpan.FromMilliseconds(Math.Clamp(
                        Math.Ceiling(wait * 1000.0 / Stopwatch.Frequency), 1, 60000));
                }
                await Task.Delay(delay, ct).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Long-polls getUpdates for one snapshot and dispatcher until cancelled, feeding updates to
    /// AcceptUpdate in id order; the starting offset is the last one consumed.
    /// </summary>
    async Task Poller(GameMonitor.Models.AppConfig config, CommandDispatcher commands, CancellationToken ct)
    {
        long? offset;
        lock (_lifecycleSync) offset = _lastOffset;
        // fails counts consecutive failed iterations; reported makes the outage and recovery
        // messages appear once each.
        int fails = 0; bool reported = false;
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // A route change or other failure inside AcceptUpdate lands in the generic catch,
                // so offset keeps the last value AcceptUpdate returned.
                var updates = await Updates(config, offset, ct);
                if (fails > 0)
                {
                    if (reported) _log.Write($"Telegram polling восстановлен после {fails} неудачных попыток.");
                    fails = 0; reported = false;
                }
                long? initialOffset = offset;
                foreach (var update in updates)
                {
                    ct.ThrowIfCancellationRequested();
                    // Updates with no integer id, a negative id, long.MaxValue (whose successor
                    // would overflow) or an id below the current offset are skipped.
                    if (update.TryGetProperty("update_id", out var value)
                        && value.ValueKind == JsonValueKind.Number
                        && value.TryGetInt64(out var updateId)
                        && updateId >= 0 && updateId != long.MaxValue
                        && (!offset.HasValue || updateId >= offset.Value))
                        offset = await AcceptUpdate(config, commands, update, updateId + 1, ct);
                }
                if (updates.Length > 0 && offset == initialOffset)
                    await Task.Delay(100, ct); // Prevent a malformed update from spinning the long-poll loop.
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
            // The request layer owns the actual wait. Do not stack the generic
            // poller-failure delay on top of an aggregate Retry-After.
            catch (TelegramRateLimitException) { }
            catch (Exception)
            {
                // Backoff is 1 + 1.5 × fails seconds capped at 15: 2.5 s after the first failure,
                // 4 s after the second, and 15 s from the tenth.
                Interlocked.Increment(ref _pollRetries);
                fails++;
                // The outage is logged once, at the third consecutive failure.
                if (fails >= 3 && !reported)
                {
                    reported = true;
                    _log.Write($"Telegram polling временно недоступен ({fails} ошибки подряд).");
                }
                try { await Task.Delay(TimeSpan.FromSeconds(Math.Min(15.0, 1.0 + fails * 1.5)), ct); }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
            }
        }
    }

    /// <summary>
    /// One long-poll request: up to a 20-second server-side wait, at most 32 updates, only message
    /// and callback_query types, with the offset when one is known.
    /// </summary>
    async Task<JsonElement[]> Updates(GameMonitor.Models.AppConfig config, long? offset, CancellationToken ct)
    {
        JsonElement[]? result = null;
        await Execute(config, async (c, r, token) =>
        {
            string u = Url(config, r, "getUpdates")
                + "?timeout=20&limit=32&allowed_updates=%5B%22message%22%2C%22callback_query%22%5D"
                + (offset is null ? "" : $"&offset={offset.Value}");
            using var resp = await c.GetAsync(u, token);
            using var doc = await Doc(resp, token);
            var element = doc.RootElement;
            // A missing result property throws inside the action, which ExecuteRoutes treats as a
            // route failure. Entries are limited to 32 objects, sorted by update_id with
            // unreadable ids last, and cloned so they outlive the disposed document.
            result = element.GetProperty("result").EnumerateArray().Take(32)
                .Where(x => x.ValueKind == JsonValueKind.Object)
                .OrderBy(x => x.TryGetProperty("update_id", out var id) && id.ValueKind == JsonValueKind.Number
                    && id.TryGetInt64(out var updateId) ? updateId : long.MaxValue)
                .Select(x => x.Clone()).ToArray();
        }, ct);
        return result ?? Array.Empty<JsonElement>();
    }

    /// <summary>
    /// Runs a request through the routes and, for live requests, retries once after a rate limit;
    /// the retry waits on the recorded cooldown first.
    /// </summary>
    async Task Execute(GameMonitor.Models.AppConfig config, Func<HttpClient, TelegramTransportManager.Route, CancellationToken, Task> action,
        CancellationToken ct, bool rememberRoute = true)
    {
        try { await ExecuteRoutes(config, action, ct, rememberRoute); }
        catch (TelegramRateLimitException) when (rememberRoute)
        {
            // A rate-limited request retries once, never unbounded.
            Interlocked.Increment(ref _httpRetries);
            await ExecuteRoutes(config, action, ct, rememberRoute);
        }
    }

    /// <summary>
    /// Tries each route in the manager's order until one action succeeds. Per route it links the
    /// SOCKS lifetime, leases a client, waits for the cooldown, re-checks that the config is
    /// current and runs the action. Ordinary failures move on to the next route; rate limits, edit
    /// refusals, route changes and caller cancellation stop the loop.
    /// </summary>
    async Task ExecuteRoutes(GameMonitor.Models.AppConfig config, Func<HttpClient, TelegramTransportManager.Route, CancellationToken, Task> action,
        CancellationToken ct, bool rememberRoute = true)
    {
        if (string.IsNullOrWhiteSpace(config.Telegram.BotToken)) throw new InvalidOperationException(LocalizationService.T("Telegram Bot Token не задан."));
        var manager = new TelegramTransportManager(config);
        var errors = new List<string>();
        foreach (var r in manager.GetRoutes())
        {
            ct.ThrowIfCancellationRequested();
            using var attempt = rememberRoute ? BeginRoute(config, manager, r, ct) : null;
            var token = attempt?.Token ?? ct;
            try
            {
                token.ThrowIfCancellationRequested();
                // The lease is held for the whole attempt, keeping the client alive even if
                // Configure retires its set meanwhile.
                using var lease = AcquireClient(config, r, rememberRoute);
                await lease.WaitUntilAllowed(token);
                token.ThrowIfCancellationRequested();
                // Re-checked after the cooldown wait, which can last as long as the Retry-After.
                if (rememberRoute && !ReferenceEquals(_cfg, config))
                    throw new RouteChangedException();
                long started = Stopwatch.GetTimestamp();
                if (rememberRoute)
                {
                    Interlocked.Increment(ref _httpAttempts);
                    // An attempt after an earlier route failed counts as a retry.
                    if (errors.Count != 0) Interlocked.Increment(ref _httpRetries);
                }
                try
                {
                    await action(lease.Client, r, token);
                    if (rememberRoute) Interlocked.Increment(ref _httpSuccesses);
                }
                catch (TelegramRateLimitException rateLimited)
                {
                    if (rememberRoute)
                    {
                        // The delay is recorded in the shared cooldown, so later requests for the
                        // same token wait as well.
                        lease.RecordRateLimit(rateLimited.Delay);
                        Interlocked.Increment(ref _rateLimited);
                        Interlocked.Exchange(ref _retryAfterTicks, rateLimited.Delay.Ticks);
                        Interlocked.Increment(ref _httpFailures);
                    }
                    throw;
                }
                catch
                {
                    // Failures caused by cancellation are not counted.
                    if (rememberRoute && !token.IsCancellationRequested)
                        Interlocked.Increment(ref _httpFailures);
                    throw;
                }
                finally
                {
                    // Time is added whether the action succeeded or failed.
                    if (rememberRoute) Interlocked.Add(ref _httpTicks,
                        Stopwatch.GetElapsedTime(started).Ticks);
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Caller cancellation is propagated as-is; the next filter turns any other failure
                // after the attempt source was cancelled by a SOCKS change into
                // RouteChangedException.
                throw;
            }
            catch (Exception) when (attempt?.IsCancellationRequested == true)
            {
                // No outage route or replay is started after an operator change.
                throw new RouteChangedException();
            }
            catch (TelegramRateLimitException)
            {
                // Never switch routes while Telegram says wait. Falling back
                // would turn one chat's rate limit into a transport fan-out.
                throw;
            }
            catch (TelegramEditUnavailableException)
            {
                // Do not turn a menu-replacement decision into a replayed POST.
                throw;
            }
            catch (RouteChangedException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // Records the route label with an HTTP status or exception type, then tries the
                // next route.
                errors.Add(r.Label + ": " + FailureKind(ex));
                continue;
            }
            ct.ThrowIfCancellationRequested();
            if (rememberRoute)
            {
                lock (_lifecycleSync)
                {
                    // A success for a replaced config is not remembered; the action itself has
                    // already run.
                    if (!ReferenceEquals(_cfg, config) || _disposed) return;
                    manager.RememberSuccess(r.Name);
                    _lastOperation = DateTimeOffset.UtcNow;
                    // A custom_api route that runs over SOCKS5 is reported as socks5.
                    _lastSuccessfulRoute = r.Name == "custom_api" && manager.UsesSocks5(r.Name)
                        ? "socks5"
                        : r.Name;
                }
                // Status is reported outside the lock.
                ReportStatus(manager.StatusText(r));
            }
            return;
        }
        ct.ThrowIfCancellationRequested();
        // Reached when every route failed; the message lists each route's failure separated by " |
        // ".
        throw new InvalidOperationException(LocalizationService.T("Не удалось подключиться к Telegram. ") + string.Join(" | ", errors));
    }

    /// <summary>
    /// Checks under the lock that config is still current, then returns a source linked to the
    /// SOCKS lifetime for a SOCKS route, or null for others; the caller disposes it.
    /// </summary>
    CancellationTokenSource? BeginRoute(GameMonitor.Models.AppConfig config,
        TelegramTransportManager manager, TelegramTransportManager.Route route, CancellationToken ct)
    {
        lock (_lifecycleSync)
        {
            ct.ThrowIfCancellationRequested();
            if (_disposed || !ReferenceEquals(_cfg, config)) throw new RouteChangedException();
            return manager.UsesSocks5(route.Name)
                ? CancellationTokenSource.CreateLinkedTokenSource(ct, _socksLifetime.Token) : null;
        }
    }

    /// <summary>
    /// Gives "HTTP 502" for an HttpRequestException with that status, otherwise the exception type
    /// name.
    /// </summary>
    static string FailureKind(Exception ex) => ex is HttpRequestException { StatusCode: { } status }
        ? $"HTTP {(int)status}" : ex.GetType().Name;

    /// <summary>
    /// A throwing StatusChanged subscriber is logged instead of failing the request that reported
    /// the status.
    /// </summary>
    void ReportStatus(string text)
    {
        try { StatusChanged?.Invoke(text); }
        catch (Exception) { _log.Write("Telegram: не удалось обновить статус."); }
    }
    /// <summary>
    /// Handlers receive the command text, the dispatcher generation and its lifetime token; the
    /// generation lets replies target the same recipient.
    /// </summary>
    public event Func<string, long, CancellationToken, Task>? CommandReceived;
    /// <summary>
    /// UiReceived gets inline-button clicks; TextUiReceived gets text together with a menu ticket.
    /// </summary>
    internal event Func<TelegramUiClick, CancellationToken, Task>? UiReceived;
    internal event Func<string, TelegramMenuTicket, CancellationToken, Task>? TextUiReceived;
    public event Action<string>? StatusChanged;

    public ValueTask DisposeAsync()
    {
        // The first caller creates the disposal task under the lock; later callers get the same
        // task.
        lock (_lifecycleSync)
            return new ValueTask(_disposeTask ??= DisposeCoreAsync());
    }

    /// <summary>
    /// Shutdown order: everything that can accept new work is retired under the lock before the
    /// first await, then tasks are awaited from producers to consumers, and sources and the timer
    /// are disposed last.
    /// </summary>
    async Task DisposeCoreAsync()
    {
        Task pending;
        CancellationTokenSource? pollerSource;
        Task? worker;
        CommandDispatcher? commands;
        Task retiring;
        Task retiringSocks;
        Task retiringAutomatic;
        ITimer? notificationTimer;
        List<ScreenshotAttachment> discarded;
        lock (_lifecycleSync)
        {
            // Setting _disposed makes Enqueue, AcceptUpdate, ShowMenuAsync and the other guarded
            // entry points refuse work.
            _disposed = true;
            pending = _restartTask;
            pollerSource = _pollerCts;

            // Retire ownership before the first suspension.
            _q.Writer.TryComplete();
            // Completing the queue and discarding its items in the same critical section leaves
            // nothing for Sender to pick up.
            discarded = DiscardPending(out _);
            // Clients held by in-flight requests are disposed when their leases end.
            RetireClientSet(_requestClients);
            // Cancellation of the three lifetimes starts now and is awaited later.
            retiring = RetireRecipientAsync(_recipientLifetime);
            retiringSocks = RetireRecipientAsync(_socksLifetime);
            retiringAutomatic = RetireRecipientAsync(_automaticLifetime);
            notificationTimer = _notificationTimer;
        }
        ReleaseAttachments(discarded);
        // Cancels the sender, poller and diagnostics linked to _shutdown.
        try { await _shutdown.CancelAsync().ConfigureAwait(false); }
        catch (AggregateException) { /* shutdown remains idempotent below */ }
        // Awaited before reading _poller; a restart still running sees _disposed and starts no new
        // poller.
        try { await pending.ConfigureAwait(false); }
        catch { /* The coordinator already logged actionable failures. */ }
        lock (_lifecycleSync)
        {
            worker = _poller;
            _poller = null;
            _pollerCts = null;
        }
        try { if (worker != null) await worker.ConfigureAwait(false); }
        catch { /* Telegram is best-effort; cancellation is expected. */ }
        try { await _sender.ConfigureAwait(false); }
        catch { }
        await retiring.ConfigureAwait(false);
        // Read after the recipient lifetime is cancelled; the dispatcher's loops end on that
        // cancellation.
        commands = _commands;
        if (commands != null) await commands.Completion.ConfigureAwait(false);
        await retiringSocks.ConfigureAwait(false);
        await retiringAutomatic.ConfigureAwait(false);
        // Disposed after the pause state can no longer change; a callback that still runs finds
        // _disposed set.
        if (notificationTimer != null) await notificationTimer.DisposeAsync().ConfigureAwait(false);
        pollerSource?.Dispose();
        _shutdown.Dispose();
    }

    /// <summary>
    /// Drains the notification queue one item at a time until shutdown or completion, sending each
    /// with the snapshot current when the item is taken.
    /// </summary>
    async Task Sender(CancellationToken ct)
    {
        try
        {
        while (await _q.Reader.WaitToReadAsync(ct))
        {
            QueuedNotification notification;
            GameMonitor.Models.AppConfig config;
            CancellationTokenSource request;
            string uiNonce;
            lock (_lifecycleSync)
            {
                if (_disposed) return;
                // Another reader may have taken the item after the wait; the loop then waits
                // again.
                if (!_q.Reader.TryRead(out notification!)) continue;
                // An item has just left the queue, so a pending resume notice may now fit.
                TryQueueResumeNotice();
                config = _cfg!;
                uiNonce = _uiNonce;
                var queued = notification.Event;
                // Automatic notifications retire on app retirement, monitor pause
                // and character removal; manual responses retire only on exact
                // replacement, cancellation or app retirement.
                request = CancellationTokenSource.CreateLinkedTokenSource(ct, _recipientLifetime.Token,
                    queued.ManualTelegram ? CancellationToken.None : _automaticLifetime.Token,
                    queued.CharacterLifetime, queued.DeliveryLifetime, queued.RunLifetime);
            }

            using var _ = request;
            // The queue holds its own reference. The event still owns its
            // producer reference and may release it independently.
            using var attachment = notification.Attachment;
            var evt = notification.Event;
            // The queue's retained attachment is preferred over the event's own photo path.
            string photo = attachment?.Path ?? evt.PhotoPath;
            long started = Stopwatch.GetTimestamp();
            try
            {
                request.Token.ThrowIfCancellationRequested();
                // An alert replay whose delivery was already accepted is skipped; the finally
                // block still marks and completes it.
                if (evt.AlertReplay != null && evt.AlertDelivery?.AcceptedAt is not null) continue;
                // Checked at send time; a missing file turns the alert into a text message.
                bool hasPhoto = photo != null && File.Exists(photo);
                bool english = config.Ui.Language == "en";
                string text = TelegramUiRenderer.Notification(evt, english, hasPhoto);
                object? markup = null;
                // Events for a character get revision-0 buttons, which AcceptCallback accepts
                // regardless of the active menu's revision, provided the nonce still matches.
                if (evt.TelegramDetails is { } details && details.Character != Guid.Empty)
                    markup = TelegramUiProtocol.Keyboard(uiNonce, 0,
                        [[new(TelegramUiRenderer.Word(english, "📷 Скриншот", "📷 Screenshot"),
                            new TelegramUiTarget(TelegramUiAction.CharacterShot, details.Character)),
                          new(TelegramUiRenderer.Word(english, "📊 Статус", "📊 Status"),
                              new TelegramUiTarget(TelegramUiAction.Home))]], true);
                if (hasPhoto)
                {
                    // SendAsDocument sends the image through sendDocument instead of sendPhoto.
                    if (evt.SendAsDocument) await SendDocumentAsync(config, photo!, text, markup, request.Token, evt.AlertDelivery);
                    else await SendPhotoAsync(config, photo!, text, markup, request.Token, evt.AlertDelivery);
                }
                else await SendMessageCoreAsync(config, text, markup, request.Token,
                    localized: true, delivery: evt.AlertDelivery);
            }
            catch (Exception) when (request.IsCancellationRequested) { /* normal interruption */ }
            catch (SocksDisabledException ex)
            {
                // Reached only for requests that were not cancelled, because the cancellation
                // filter comes first; the status is shown only for the config that was used.
                if (ReferenceEquals(_cfg, config))
                    ReportStatus(ex.Message);
            }
            catch (RouteChangedException)
            {
                _log.Write(LocalizationService.T("Маршрут Telegram изменён. Повторите запрос."));
            }
            catch (Exception)
            {
                _log.Write("Telegram: ошибка отправки уведомления.");
                ReportStatus(LocalizationService.T("Ошибка"));
            }
            finally
            {
                // Cancelled requests are marked Discarded; everything else, including failures, is
                // marked Resolved.
                evt.AlertDelivery?.Mark(request.IsCancellationRequested
                    ? TelegramDeliveryStage.Discarded : TelegramDeliveryStage.Resolved);
                evt.AlertReplay?.Complete();
                // Latency is recorded for completed and failed sends, not cancelled ones.
                if (!request.IsCancellationRequested)
                    _notificationSendTimes.Record(started);
            }
        }
        }
        catch (OperationCanceledException) { }
    }
    /// <summary>
    /// Sends one text message through Execute; non-localized text is looked up through
    /// LocalizationService.F, and delivery is accepted only after the reply's ok is true.
    /// </summary>
    async Task SendMessageCoreAsync(GameMonitor.Models.AppConfig config, string text, object? replyMarkup,
        CancellationToken ct, bool rememberRoute = true, bool localized = false,
        TelegramAlertDelivery? delivery = null)
    {
        await Execute(config, async (c, r, token) =>
        {
            var payload = new Dictionary<string, object?> { ["chat_id"] = config.Telegram.ChatId,
                ["text"] = localized ? text : LocalizationService.F(text) };
            if (replyMarkup != null) payload["reply_markup"] = replyMarkup;
            using var resp = await c.PostAsJsonAsync(Url(config, r, "sendMessage"), payload, token);
            await EnsureOk(resp, token);
            delivery?.Accept();
        }, ct, rememberRoute);
    }
    /// <summary>
    /// The file is opened inside the action, so each route attempt and the rate-limit retry get a
    /// fresh stream.
    /// </summary>
    async Task SendPhotoAsync(GameMonitor.Models.AppConfig config, string path, string caption, object? markup,
        CancellationToken ct, TelegramAlertDelivery? delivery)
    {
        await Execute(config, async (c, r, token) =>
        {
            await using var stream = File.OpenRead(path);
            using var content = new MultipartFormDataContent();
            content.Add(new StringContent(config.Telegram.ChatId), "chat_id");
            content.Add(new StringContent(caption, Encoding.UTF8), "caption");
            if (markup != null) content.Add(new StringContent(JsonSerializer.Serialize(markup), Encoding.UTF8), "reply_markup");
            content.Add(new StreamContent(stream), "photo", Path.GetFileName(path));
            using var resp = await c.PostAsync(Url(config, r, "sendPhoto"), content, token);
            await EnsureOk(resp, token);
            delivery?.Accept();
        }, ct);
    }

    /// <summary>
    /// Like SendPhotoAsync but through sendDocument, with a 64 KiB sequential read buffer and the
    /// part typed as image/jpeg.
    /// </summary>
    async Task SendDocumentAsync(GameMonitor.Models.AppConfig config, string path, string caption, object? markup,
        CancellationToken ct, TelegramAlertDelivery? delivery)
    {
        await Execute(config, async (c, r, token) =>
        {
            await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read,
                bufferSize: 64 * 1024, FileOptions.SequentialScan | FileOptions.Asynchronous);
            using var content = new MultipartFormDataContent();
            var documentContent = new StreamContent(stream);
            documentContent.Headers.ContentType = new MediaTypeHeaderValue("image/jpeg");
            content.Add(new StringContent(config.Telegram.ChatId), "chat_id");
            content.Add(new StringContent(caption, Encoding.UTF8), "caption");
            if (markup != null) content.Add(new StringContent(JsonSerializer.Serialize(markup), Encoding.UTF8), "reply_markup");
            content.Add(documentContent, "document", Path.GetFileName(path));
            using var resp = await c.PostAsync(Url(config, r, "sendDocument"), content, token);
            await EnsureOk(resp, token);
            delivery?.Accept();
        }, ct);
    }

    /// <summary>
    /// Tests a route against the running config; with live true it is cancelled by a SOCKS change
    /// and refused when the config was replaced.
    /// </summary>
    public Task<(bool Ok, string Text)> TestRouteAsync(string name, CancellationToken ct = default)
        => _cfg is { } cfg ? TestRouteCoreAsync(name, cfg, ct, true) : Task.FromResult((false, "Not configured"));

    // Route tests are transient operations. Replacing the recipient can revoke
    // an old route without converting a late completion into current state.
    public Task<(bool Ok, string Text)> TestRouteAsync(string name, GameMonitor.Models.AppConfig proposed, CancellationToken ct = default)
        => TestRouteCoreAsync(name, Snapshot(proposed), ct);

    /// <summary>
    /// Sends one getMe over a fresh client for the named route and reports the elapsed
    /// milliseconds; failures are returned as text, and only caller cancellation is thrown.
    /// </summary>
    async Task<(bool Ok, string Text)> TestRouteCoreAsync(string name, GameMonitor.Models.AppConfig config, CancellationToken ct,
        bool live = false)
    {
        try
        {
            var manager = new TelegramTransportManager(config);
            var route = manager.CreateRoute(name);
            using var attempt = live ? BeginRoute(config, manager, route, ct) : null;
            var token = attempt?.Token ?? ct;
            token.ThrowIfCancellationRequested();
            using var client = Client(_createHandler(route));
            var start = Environment.TickCount64;
            using var response = await client.GetAsync(Url(config, route, "getMe"), token);
            await EnsureOk(response, token);
            // Example result: the route label followed by ": OK, 180 ms".
            return (true, $"{route.Label}: OK, {Environment.TickCount64 - start} ms");
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (SocksDisabledException ex) { return (false, $"{name}: {ex.Message}"); }
        catch (RouteChangedException ex) { return (false, $"{name}: {ex.Message}"); }
        catch (Exception) when (live && !ReferenceEquals(_cfg, config))
            { return (false, name + ": " + LocalizationService.T(RouteChanged)); }
        catch (Exception ex) { return (false, name + ": " + FailureKind(ex)); }
    }

    /// <summary>
    /// 35 seconds leaves room above the 20-second getUpdates wait; the client owns and disposes its
    /// handler.
    /// </summary>
    HttpClient Client(HttpMessageHandler h) => new(h, disposeHandler: true) { Timeout = TimeSpan.FromSeconds(35) };

    /// <summary>
    /// A trailing slash on the base URL is trimmed, so the method path has one separator; the token
    /// is part of the path.
    /// </summary>
    static string Url(GameMonitor.Models.AppConfig config, TelegramTransportManager.Route r, string method)
        => $"{r.BaseUrl.TrimEnd('/')}/bot{config.Telegram.BotToken}/{method}";

    static async Task EnsureOk(HttpResponseMessage r, CancellationToken ct)
    {
        using var doc = await Doc(r, ct);
        // GetBoolean throws when ok is present but not a boolean.
        if (!doc.RootElement.TryGetProperty("ok", out var ok) || !ok.GetBoolean()) throw new InvalidOperationException("Telegram API error");
    }

    /// <summary>
    /// Turns a response into a parsed document, throwing TelegramRateLimitException for a 429
    /// status or a 429 error_code in the body, and HttpRequestException for other non-success
    /// statuses. The caller disposes the returned document.
    /// </summary>
    static async Task<JsonDocument> Doc(HttpResponseMessage response, CancellationToken ct)
    {
        // Retry-After can be expressed as a delay or a date, and an API hint may
        // further extend it. Respect the larger value.
        if (response.StatusCode == HttpStatusCode.TooManyRequests)
        {
            // Retry-After as a delta is used directly; as a date it becomes the time left until
            // then; when absent it is zero.
            TimeSpan delay = response.Headers.RetryAfter?.Delta
                ?? (response.Headers.RetryAfter?.Date is { } retryAt
                    ? retryAt - DateTimeOffset.UtcNow
                    : TimeSpan.Zero);
            try
            {
                await using var stream = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
                using var body = await JsonDocument.ParseAsync(stream, cancellationToken: ct).ConfigureAwait(false);
                // The larger of header and body wins: a header of 5 seconds and a body retry_after
                // of 8 give 8 seconds.
                delay = TimeSpan.FromTicks(Math.Max(delay.Ticks, ReadDelay(body.RootElement).Ticks));
            }
            catch (JsonException) { /* The standard header remains authoritative. */ }
            // With no positive delay, 2.5 seconds is used.
            throw new TelegramRateLimitException(delay > TimeSpan.Zero ? delay : TimeSpan.FromSeconds(2.5));
        }

        response.EnsureSuccessStatusCode();
        var doc = await JsonDocument.ParseAsync(
            await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false), cancellationToken: ct).ConfigureAwait(false);
        // A success status can still carry error_code 429 in the body; that is treated as a rate
        // limit too.
        if (doc.RootElement.ValueKind == JsonValueKind.Object
            && doc.RootElement.TryGetProperty("error_code", out var code)
            && code.ValueKind == JsonValueKind.Number
            && code.TryGetInt32(out int telegramCode) && telegramCode == 429)
        {
            var detailed = ReadDelay(doc.RootElement);
            // Disposed here because the document is not returned on this path.
            doc.Dispose();
            throw new TelegramRateLimitException(detailed > TimeSpan.Zero ? detailed : TimeSpan.FromSeconds(2.5));
        }
        return doc;
    }

    /// <summary>
    /// Reads parameters.retry_after as whole positive seconds; anything else gives zero, which
    /// callers replace with their fallback.
    /// </summary>
    static TimeSpan ReadDelay(JsonElement element)
        => element.ValueKind == JsonValueKind.Object
           && element.TryGetProperty("parameters", out var parameters)
           && parameters.ValueKind == JsonValueKind.Object
           && parameters.TryGetProperty("retry_after", out var retryAfter)
           && retryAfter.ValueKind == JsonValueKind.Number
           && retryAfter.TryGetInt32(out int seconds) && seconds > 0
            ? TimeSpan.FromSeconds(seconds)
            : TimeSpan.Zero;
    /// <summary>
    /// Signals that the menu message cannot be edited; ShowMenuAsync answers it by sending a new
    /// message.
    /// </summary>
    sealed class TelegramEditUnavailableException : Exception;
}
