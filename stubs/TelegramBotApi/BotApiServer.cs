// Local stand-in for the Telegram Bot API server, used by the tests and for manual runs.
// It serves only the methods GameMonitor's TelegramService calls, on 127.0.0.1, and answers
// from what it has recorded: sent messages, queued updates and injected faults.
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace GameMonitor.Stubs;

/// <summary>
/// One request the stand-in answered. Index is the position in <see cref="BotApiServer.Calls"/>,
/// At the arrival time, Status the HTTP status sent back. Text holds the text or the caption;
/// ReplyMarkup is re-serialized JSON with non-ASCII left readable.
/// </summary>
public sealed record BotCall(int Index, DateTimeOffset At, string Method, int Status, string? ChatId, string? Text,
    string? ReplyMarkup, long MessageId, string? FileName, long FileLength, string? CallbackQueryId);

/// <summary>Latest state of a message the bot sent; Text is the caption for photos and documents.</summary>
public sealed record BotMessage(long MessageId, long Date, string? Text, string? ReplyMarkup);

public sealed class BotApiServer : IAsyncDisposable
{
    static readonly JsonSerializerOptions Readable = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    readonly object _sync = new();
    readonly HttpListener _listener;
    readonly CancellationTokenSource _stop = new();
    readonly string _token;
    readonly Task _acceptLoop;
    readonly List<BotCall> _calls = [];
    readonly List<(Func<BotCall, bool> Match, int FromIndex, TaskCompletionSource<BotCall> Done)> _waiters = [];
    readonly List<(long Id, string Json)> _updates = [];
    readonly Dictionary<long, BotMessage> _messages = [];
    readonly List<long> _recent = [];
    readonly HashSet<string> _openQueries = [];
    readonly HashSet<Task> _handlers = [];
    readonly Dictionary<string, Queue<int>> _rateLimits = [];
    TaskCompletionSource _updateSignal = new(TaskCreationOptions.RunContinuationsAsynchronously);
    long _lastUpdateId;
    long _lastMessageId;

    BotApiServer(string token, long chatId, long botId, HttpListener listener, int port)
    {
        _token = token;
        ChatId = chatId;
        BotId = botId;
        _listener = listener;
        BaseUrl = $"http://127.0.0.1:{port}";
        _acceptLoop = Task.Run(AcceptLoopAsync);
    }

    public long ChatId { get; }
    /// <summary>The digits of the token before ':'.</summary>
    public long BotId { get; }
    /// <summary>For example http://127.0.0.1:40123, without a trailing slash.</summary>
    public string BaseUrl { get; }
    /// <summary>Raised after each call is recorded, outside the server's lock.</summary>
    public event Action<BotCall>? CallRecorded;
    public IReadOnlyList<BotCall> Calls { get { lock (_sync) return _calls.ToArray(); } }
    public IReadOnlyDictionary<long, BotMessage> Messages { get { lock (_sync) return new Dictionary<long, BotMessage>(_messages); } }

    /// <summary>Binds 127.0.0.1 on the given port, or on a free one when port is 0.</summary>
    public static BotApiServer Start(string token, long chatId, int port = 0)
    {
        int colon = token.IndexOf(':');
        if (colon <= 0 || !long.TryParse(token.AsSpan(0, colon), NumberStyles.None, CultureInfo.InvariantCulture, out long botId))
            throw new ArgumentException("A bot token looks like 123456:ABC.", nameof(token));
        for (int attempt = 1; ; attempt++)
        {
            int chosen = port != 0 ? port : FreePort();
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{chosen}/");
            try { listener.Start(); }
            catch (HttpListenerException) when (port == 0 && attempt < 10) { listener.Close(); continue; }
            return new BotApiServer(token, chatId, botId, listener, chosen);
        }
    }

    /// <summary>Queues a text message from the user in the configured chat; returns its update_id.</summary>
    public long PushText(string text)
    {
        lock (_sync)
            return Enqueue("message", new JsonObject
            {
                ["message_id"] = ++_lastMessageId, ["date"] = Now(), ["chat"] = Chat(), ["from"] = User(), ["text"] = text
            });
    }

    /// <summary>
    /// Queues a press of a button carrying callbackData and returns the callback query id. Without
    /// messageId the query points at the latest message whose keyboard has that data, or else at
    /// the latest message the bot sent or edited.
    /// </summary>
    public string PressButton(string callbackData, long? messageId = null)
    {
        lock (_sync)
        {
            long target = messageId ?? FindButton("callback_data", callbackData)?.Message.MessageId
                ?? (_recent.Count > 0 ? _recent[^1] : 0);
            if (!_messages.TryGetValue(target, out var message))
                throw new InvalidOperationException($"The bot has not sent message {target}.");
            return Press(message, callbackData);
        }
    }

    /// <summary>Presses the inline button with this text, searching the most recently sent or edited messages first.</summary>
    public string PressButtonByText(string buttonText)
    {
        lock (_sync)
            return FindButton("text", buttonText) is { } found ? Press(found.Message, found.Data)
                : throw new InvalidOperationException($"No inline button \"{buttonText}\" in the bot's messages.");
    }

    /// <summary>The next <paramref name="method"/> call gets HTTP 429 with this Retry-After; calls queue up.</summary>
    public void RateLimitNext(string method, int retryAfterSeconds)
    {
        lock (_sync)
        {
            if (!_rateLimits.TryGetValue(method, out var queue)) _rateLimits[method] = queue = new();
            queue.Enqueue(retryAfterSeconds);
        }
    }

    /// <summary>
    /// Returns the first recorded call with Index &gt;= fromIndex that matches, waiting for it if
    /// needed. Pass <c>Calls.Count</c> taken before an action, or a previous call's Index + 1, to
    /// see only later calls. Throws <see cref="TimeoutException"/>.
    /// </summary>
    public async Task<BotCall> WaitForAsync(Func<BotCall, bool> match, TimeSpan timeout, int fromIndex = 0)
    {
        var waiter = (match, fromIndex, new TaskCompletionSource<BotCall>(TaskCreationOptions.RunContinuationsAsynchronously));
        lock (_sync)
        {
            for (int i = Math.Max(0, fromIndex); i < _calls.Count; i++)
                if (match(_calls[i])) return _calls[i];
            _waiters.Add(waiter);
        }
        try { return await waiter.Item3.Task.WaitAsync(timeout).ConfigureAwait(false); }
        catch (TimeoutException)
        {
            lock (_sync) _waiters.Remove(waiter);
            var seen = Calls.TakeLast(20).Select(c => $"{c.Method}:{c.Status}");
            throw new TimeoutException($"No matching Bot API call within {timeout}. Latest calls: {string.Join(", ", seen)}");
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Held polls answer [] once cancelled; closing the listener first would leave them an empty 200.
        _stop.Cancel();
        Task[] handlers;
        lock (_sync) handlers = [.. _handlers];
        try { await Task.WhenAll(handlers).WaitAsync(TimeSpan.FromSeconds(2)).ConfigureAwait(false); } catch (Exception) { }
        _listener.Close();
        try { await _acceptLoop.ConfigureAwait(false); } catch (Exception) { }
    }

    async Task AcceptLoopAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync().ConfigureAwait(false); }
            catch (Exception e) when (e is HttpListenerException or ObjectDisposedException) { continue; }
            var handler = Task.Run(() => HandleAsync(context));
            lock (_sync) _handlers.Add(handler);
            _ = handler.ContinueWith(done => { lock (_sync) _handlers.Remove(done); }, TaskScheduler.Default);
        }
    }

    async Task HandleAsync(HttpListenerContext context)
    {
        string path = context.Request.Url?.AbsolutePath ?? "/";
        int slash = path.LastIndexOf('/');
        var x = new Exchange(path[(slash + 1)..]);
        try
        {
            if (!path.StartsWith("/bot", StringComparison.Ordinal) || slash < 4) Fail(x, 404, "Not Found");
            else if (path[4..slash] != _token) Fail(x, 401, "Unauthorized");
            else if (TakeRateLimit(x.Call.Method) is int wait and > 0) Fail(x, 429, $"Too Many Requests: retry after {wait}", wait);
            else
            {
                await ReadArgsAsync(context.Request, x).ConfigureAwait(false);
                await DispatchAsync(x).ConfigureAwait(false);
            }
        }
        catch (JsonException) { Fail(x, 400, "Bad Request: can't parse JSON"); }
        catch (Exception e) when (e is HttpListenerException or IOException) { return; }
        Record(x.Call);
        try
        {
            var response = context.Response;
            byte[] body = Encoding.UTF8.GetBytes(x.Body);
            response.StatusCode = x.Call.Status;
            response.ContentType = "application/json";
            if (x.RetryAfter > 0) response.AddHeader("Retry-After", x.RetryAfter.ToString(CultureInfo.InvariantCulture));
            response.ContentLength64 = body.Length;
            await response.OutputStream.WriteAsync(body).ConfigureAwait(false);
            response.Close();
        }
        catch (Exception e) when (e is HttpListenerException or IOException or ObjectDisposedException) { }
    }

    async Task DispatchAsync(Exchange x)
    {
        // Method names are matched here with exact case, so a differently cased name gets 404,
        // while the Bot API treats method names case-insensitively.
        string method = x.Call.Method;
        string? chat = x.Arg("chat_id");
        x.Call = x.Call with { ChatId = chat, Text = x.Arg(method is "sendPhoto" or "sendDocument" ? "caption" : "text") };
        // Here the chat must be this server's numeric id. The Bot API also accepts a channel
        // @username, and for editMessageText an inline_message_id without chat_id. Both of those
        // fail here with "chat not found".
        if (method is "getChat" or "sendMessage" or "sendPhoto" or "sendDocument" or "editMessageText"
            && chat != ChatId.ToString(CultureInfo.InvariantCulture))
            Fail(x, 400, "Bad Request: chat not found");
        else if (method == "getMe") Ok(x, Bot());
        else if (method == "getChat") Ok(x, Chat());
        else if (method == "getUpdates") x.Body = $$"""{"ok":true,"result":{{await PollAsync(x).ConfigureAwait(false)}}}""";
        else if (method is "sendMessage" or "sendPhoto" or "sendDocument") Send(x);
        else if (method == "editMessageText") Edit(x);
        else if (method == "answerCallbackQuery")
        {
            string? id = x.Arg("callback_query_id");
            x.Call = x.Call with { CallbackQueryId = id };
            bool open;
            lock (_sync) open = id != null && _openQueries.Remove(id);
            if (open) Ok(x, true);
            else Fail(x, 400, "Bad Request: query is too old and response timeout expired or query ID is invalid");
        }
        else Fail(x, 404, "Not Found");
    }

    /// <summary>Holds the request until an update is queued, the timeout passes or the server stops.</summary>
    async Task<string> PollAsync(Exchange x)
    {
        long offset = long.TryParse(x.Arg("offset"), out long o) ? o : 0;
        int limit = int.TryParse(x.Arg("limit"), out int l) ? Math.Clamp(l, 1, 100) : 100;
        var deadline = DateTime.UtcNow.AddSeconds(int.TryParse(x.Arg("timeout"), out int t) ? Math.Clamp(t, 0, 60) : 0);
        while (true)
        {
            Task signal;
            lock (_sync)
            {
                // Only a positive offset drops updates here, and a negative offset is treated like
                // none. The Bot API uses a negative offset to read from the end of the queue and
                // forget the earlier updates. allowed_updates is never read, so every queued kind
                // of update is returned.
                if (offset > 0) _updates.RemoveAll(u => u.Id < offset);
                if (_updates.Count > 0 || DateTime.UtcNow >= deadline || _stop.IsCancellationRequested)
                    return "[" + string.Join(",", _updates.Take(limit).Select(u => u.Json)) + "]";
                signal = _updateSignal.Task;
            }
            var left = TimeSpan.FromTicks(Math.Max(0, (deadline - DateTime.UtcNow).Ticks));
            try { await signal.WaitAsync(left, _stop.Token).ConfigureAwait(false); }
            catch (Exception e) when (e is TimeoutException or OperationCanceledException) { }
        }
    }

    void Send(Exchange x)
    {
        string method = x.Call.Method, field = method == "sendPhoto" ? "photo" : "document";
        x.Call = x.Call with { ReplyMarkup = Normalize(x.Arg("reply_markup")) };
        // Text length is not checked, so text over 4096 characters or a caption over 1024 is
        // accepted, which the Bot API rejects. parse_mode and entities are ignored and the text is
        // stored as sent. For photos and documents only an uploaded multipart file counts; a
        // file_id or URL string, which the Bot API accepts, fails here.
        if (method == "sendMessage" && string.IsNullOrEmpty(x.Call.Text)) Fail(x, 400, "Bad Request: message text is empty");
        else if (method != "sendMessage" && (x.Call.FileName is null || x.Call.FileLength == 0 || x.Arg(field) != x.Call.FileName))
            Fail(x, 400, $"Bad Request: there is no {field} in the request");
        else
        {
            BotMessage message;
            lock (_sync) Store(message = new BotMessage(++_lastMessageId, Now(), x.Call.Text, x.Call.ReplyMarkup));
            x.Call = x.Call with { MessageId = message.MessageId };
            // The returned message carries only the text or caption and the markup, with no photo
            // or document object as the Bot API includes.
            Ok(x, MessageJson(message, method == "sendMessage" ? "text" : "caption"));
        }
    }

    void Edit(Exchange x)
    {
        x.Call = x.Call with
        {
            ReplyMarkup = Normalize(x.Arg("reply_markup")), MessageId = long.TryParse(x.Arg("message_id"), out long id) ? id : 0
        };
        BotMessage? message;
        string? error = null;
        lock (_sync)
        {
            if (!_messages.TryGetValue(id, out message)) error = "message to edit not found";
            else if (string.IsNullOrEmpty(x.Call.Text)) error = "message text is empty";
            else if (message.Text == x.Call.Text && message.ReplyMarkup == x.Call.ReplyMarkup) error = "message is not modified";
            else Store(message = message with { Text = x.Call.Text, ReplyMarkup = x.Call.ReplyMarkup });
        }
        if (error != null) Fail(x, 400, "Bad Request: " + error);
        else Ok(x, MessageJson(message!, "text"));
    }

    void Store(BotMessage message)
    {
        _messages[message.MessageId] = message;
        _recent.Remove(message.MessageId);
        _recent.Add(message.MessageId);
    }

    (BotMessage Message, string Data)? FindButton(string key, string value)
    {
        for (int i = _recent.Count - 1; i >= 0; i--)
        {
            var message = _messages[_recent[i]];
            if (message.ReplyMarkup == null || JsonNode.Parse(message.ReplyMarkup)?["inline_keyboard"] is not JsonArray rows) continue;
            foreach (var button in rows.OfType<JsonArray>().SelectMany(row => row.OfType<JsonObject>()))
                if (Str(button[key]) == value && Str(button["callback_data"]) is { } data) return (message, data);
        }
        return null;
    }

    string Press(BotMessage message, string data)
    {
        string id = Guid.NewGuid().ToString("N");
        _openQueries.Add(id);
        // The message inside the callback query carries only its id, date, chat and sender. It
        // lacks the text and reply_markup that the Bot API includes.
        var origin = new JsonObject { ["message_id"] = message.MessageId, ["date"] = message.Date, ["chat"] = Chat(), ["from"] = Bot() };
        Enqueue("callback_query", new JsonObject
        {
            ["id"] = id, ["from"] = User(), ["message"] = origin,
            ["chat_instance"] = ChatId.ToString(CultureInfo.InvariantCulture), ["data"] = data
        });
        return id;
    }

    long Enqueue(string kind, JsonObject body)
    {
        long id = ++_lastUpdateId;
        _updates.Add((id, new JsonObject { ["update_id"] = id, [kind] = body }.ToJsonString()));
        var signal = _updateSignal;
        _updateSignal = new(TaskCreationOptions.RunContinuationsAsynchronously);
        signal.SetResult();
        return id;
    }

    int TakeRateLimit(string method)
    {
        lock (_sync) return _rateLimits.TryGetValue(method, out var queue) && queue.TryDequeue(out int wait) ? wait : 0;
    }

    void Record(BotCall call)
    {
        lock (_sync)
        {
            _calls.Add(call = call with { Index = _calls.Count });
            foreach (var waiter in _waiters.Where(w => call.Index >= w.FromIndex && w.Match(call)).ToList())
            {
                _waiters.Remove(waiter);
                waiter.Done.TrySetResult(call);
            }
        }
        CallRecorded?.Invoke(call);
    }

    static async Task ReadArgsAsync(HttpListenerRequest request, Exchange x)
    {
        foreach (string? key in request.QueryString.AllKeys)
            if (key != null) x.Args[key] = request.QueryString[key];
        using var buffer = new MemoryStream();
        await request.InputStream.CopyToAsync(buffer).ConfigureAwait(false);
        string type = request.ContentType ?? "";
        // Only the query string, JSON and multipart bodies are read. A body sent as
        // application/x-www-form-urlencoded yields no arguments here, although the Bot API accepts
        // that encoding.
        if (type.StartsWith("application/json", StringComparison.OrdinalIgnoreCase) && buffer.Length > 0)
        {
            using var doc = JsonDocument.Parse(buffer.ToArray());
            foreach (var p in doc.RootElement.EnumerateObject())
                x.Args[p.Name] = p.Value.ValueKind switch
                {
                    JsonValueKind.String => p.Value.GetString(), JsonValueKind.Null => null, _ => p.Value.GetRawText()
                };
        }
        else if (type.StartsWith("multipart/form-data", StringComparison.OrdinalIgnoreCase)
            && Param(type, "boundary") is { Length: > 0 } boundary)
            ReadMultipart(buffer.ToArray(), boundary, x);
    }

    /// <summary>Text parts become arguments; a file part maps its field to the file name and is only measured.</summary>
    static void ReadMultipart(byte[] body, string boundary, Exchange x)
    {
        ReadOnlySpan<byte> span = body;
        byte[] delimiter = Encoding.ASCII.GetBytes("\r\n--" + boundary);
        int pos = span.IndexOf(delimiter.AsSpan(2));
        if (pos < 0) return;
        pos += delimiter.Length - 2;
        while (pos + 2 <= span.Length && !span[pos..].StartsWith("--"u8))
        {
            pos += 2;
            int headerEnd = span[pos..].IndexOf("\r\n\r\n"u8), start = pos + headerEnd + 4;
            int length = headerEnd < 0 ? -1 : span[start..].IndexOf(delimiter);
            if (length < 0) return;
            string disposition = Encoding.UTF8.GetString(span.Slice(pos, headerEnd)).Split("\r\n")
                .FirstOrDefault(h => h.StartsWith("Content-Disposition:", StringComparison.OrdinalIgnoreCase)) ?? "";
            string name = Param(disposition, "name") ?? "";
            string? fileName = Param(disposition, "filename*") is { } encoded
                && encoded.IndexOf("''", StringComparison.Ordinal) is int q and >= 0
                    ? Uri.UnescapeDataString(encoded[(q + 2)..]) : Param(disposition, "filename");
            x.Args[name] = fileName ?? Encoding.UTF8.GetString(span.Slice(start, length));
            if (fileName != null) x.Call = x.Call with { FileName = fileName, FileLength = length };
            pos = start + length + delimiter.Length;
        }
    }

    static string? Param(string header, string name) => header.Split(';').Skip(1).Select(part => part.Split('=', 2))
        .Where(kv => kv.Length == 2 && kv[0].Trim().Equals(name, StringComparison.OrdinalIgnoreCase))
        .Select(kv => kv[1].Trim().Trim('"')).FirstOrDefault();

    static string? Normalize(string? markup)
    {
        if (string.IsNullOrWhiteSpace(markup)) return null;
        using var doc = JsonDocument.Parse(markup);
        return JsonSerializer.Serialize(doc.RootElement, Readable);
    }

    JsonObject MessageJson(BotMessage message, string textKey)
    {
        var json = new JsonObject { ["message_id"] = message.MessageId, ["date"] = message.Date, ["chat"] = Chat(), ["from"] = Bot() };
        if (message.Text != null) json[textKey] = message.Text;
        if (message.ReplyMarkup != null) json["reply_markup"] = JsonNode.Parse(message.ReplyMarkup);
        return json;
    }

    static void Ok(Exchange x, JsonNode? result) => x.Body = new JsonObject { ["ok"] = true, ["result"] = result }.ToJsonString();

    static void Fail(Exchange x, int code, string description, int retryAfter = 0)
    {
        x.Call = x.Call with { Status = code };
        x.RetryAfter = retryAfter;
        var json = new JsonObject { ["ok"] = false, ["error_code"] = code, ["description"] = description };
        if (retryAfter > 0) json["parameters"] = new JsonObject { ["retry_after"] = retryAfter };
        x.Body = json.ToJsonString();
    }

    JsonObject Chat() => new() { ["id"] = ChatId, ["type"] = "private" };
    JsonObject User() => new() { ["id"] = ChatId, ["is_bot"] = false, ["first_name"] = "Tester" };
    /// <summary>
    /// getMe always answers with these fixed names whatever the token, unlike the Bot API, which
    /// returns the real bot's profile.
    /// </summary>
    JsonObject Bot()
        => new() { ["id"] = BotId, ["is_bot"] = true, ["first_name"] = "GameMonitor Stub", ["username"] = "gamemonitor_stub_bot" };
    static long Now() => DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    static string? Str(JsonNode? node) => node is JsonValue v && v.TryGetValue(out string? s) ? s : null;

    static int FreePort()
    {
        using var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        return ((IPEndPoint)probe.LocalEndpoint).Port;
    }

    /// <summary>One request in progress: its arguments, the call being recorded and the JSON answer.</summary>
    sealed class Exchange(string method)
    {
        public Dictionary<string, string?> Args { get; } = [];
        public BotCall Call { get; set; } = new(0, DateTimeOffset.UtcNow, method, 200, null, null, null, 0, null, 0, null);
        public string Body { get; set; } = "";
        public int RetryAfter { get; set; }
        public string? Arg(string key) => Args.GetValueOrDefault(key);
    }
}
