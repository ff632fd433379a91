/*
 * Tests the Telegram request layer against a local Bot API server. It covers delivery over direct,
 * SOCKS5, HTTP proxy and Tor routes, SOCKS5 authentication failure, automatic fallback between
 * routes, waiting out a 429 retry-after, and the connection diagnostic's steps. Every route
 * reaches the server by pointing the custom API address at it and choosing the path through Via,
 * with local proxies whose ports go into the config. The static Config builder, Token and Wait are
 * shared with the bot tests.
 */
using System.Net.Sockets;
using GameMonitor.Models;
using GameMonitor.Services;
using GameMonitor.Stubs;

namespace GameMonitor.Tests;

/// <summary>
/// The request layer against the Bot API stand-in: every route, the automatic fallback, the rate
/// limit and the connection diagnostic. The four named routes have api.telegram.org built in, so
/// the stand-in is reached through the custom API address and its Via setting.
/// </summary>
[Collection(DataFolderCollection.Name)]
public sealed class TelegramTransportTests : IAsyncLifetime
{
    /// <summary>
    /// Shared with the bot tests so both servers accept the same token.
    /// </summary>
    internal const string Token = "123456:stub-secret";
    /// <summary>
    /// Upper bound for each wait on a recorded call.
    /// </summary>
    internal static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);
    private readonly BotApiServer _server = BotApiServer.Start(Token, 42);
    private readonly LogService _log;
    private readonly TelegramService _telegram;

    public TelegramTransportTests()
    {
        DataFolder.Reset();
        _log = new LogService(new ConfigService());
        _telegram = new TelegramService(_log);
    }

    /// <summary>
    /// Every proxy kind gets the same loopback host, port and credentials, so one builder serves
    /// all routes and only Via chooses which one the custom API route uses; polling is off, so only
    /// the tests' own sends reach the server.
    /// </summary>
    internal static AppConfig Config(string baseUrl, string via = "direct", int proxyPort = 0, string password = "secret") => new()
    {
        Telegram = new TelegramConfig
        {
            Enabled = true, BotToken = Token, ChatId = "42", TransportMode = "custom_api", PollingEnabled = false,
            Network = new TelegramNetworkConfig
            {
                CustomApi = new CustomApiTransportConfig { Enabled = true, BaseUrl = baseUrl, Via = via },
                Socks5 = new Socks5TransportConfig { Enabled = true, Host = "127.0.0.1", Port = proxyPort, Username = "gm", Password = password },
                HttpProxy = new HttpProxyTransportConfig { Host = "127.0.0.1", Port = proxyPort, Username = "gm", Password = password },
                Tor = new TorTransportConfig { Preset = "custom", CustomPort = proxyPort },
            },
        },
    };

    [Theory]
    [InlineData("direct")]
    [InlineData("socks5")]
    [InlineData("http_proxy")]
    [InlineData("tor")]
    public async Task TheSettingsTestMessageArrivesOverEveryRoute(string via)
    {
        // Tor uses a SOCKS5 proxy without credentials and direct uses none; using var accepts null
        // and then disposes nothing.
        using var proxy = via switch
        {
            "socks5" => LocalProxy.Socks5("gm", "secret"),
            "http_proxy" => LocalProxy.Http("gm", "secret"),
            "tor" => LocalProxy.Socks5(),
            _ => null,
        };

        // With no proxy the port stays 0.
        await _telegram.SendTestMessageAsync("Telegram работает.", Config(_server.BaseUrl, via, proxy?.Port ?? 0));

        Assert.Equal("Telegram работает.", (await _server.WaitForAsync(call => call.Method == "sendMessage", Wait)).Text);
        if (proxy is not null) Assert.True(proxy.Logged(_server.BaseUrl["http://".Length..]));
    }

    [Fact]
    public async Task AWrongSocksPasswordFailsWithSocks5AuthenticationException()
    {
        using var proxy = LocalProxy.Socks5("gm", "secret");
        // Builds the route straight from the transport manager, bypassing TelegramService, with a
        // wrong proxy password.
        var route = new TelegramTransportManager(Config(_server.BaseUrl, "socks5", proxy.Port, "wrong")).CreateRoute("custom_api");
        using var client = new HttpClient(route.HandlerFactory());

        // The authentication failure surfaces as an HttpRequestException that wraps it.
        var error = await Assert.ThrowsAsync<HttpRequestException>(() => client.GetAsync($"{route.BaseUrl}/bot{Token}/getMe"));

        Assert.IsType<Socks5AuthenticationException>(error.InnerException);
        // No call reached the server.
        Assert.Empty(_server.Calls);
    }

    [Fact]
    public async Task AutoFallsBackToTheNextRouteWhenTheFirstFails()
    {
        // Binding to port 0 gets a free port from the OS, and stopping the listener leaves that
        // port closed, so connecting there fails.
        using var closed = new TcpListener(System.Net.IPAddress.Loopback, 0);
        closed.Start();
        int closedPort = ((System.Net.IPEndPoint)closed.LocalEndpoint).Port;
        closed.Stop();
        // The SOCKS5 route leads to a port nobody listens on, so it fails before leaving the machine.
        var config = Config(_server.BaseUrl, proxyPort: closedPort);
        config.Telegram.TransportMode = "auto";
        // Auto mode tries SOCKS5 first and then the custom API; remembering the last success is
        // off, so a stored route cannot skip the first attempt.
        config.Telegram.FallbackOrder = ["socks5", "custom_api"];
        config.Telegram.RememberLastSuccess = false;
        _telegram.Configure(config);

        await _telegram.SendMessageAsync("через запасной маршрут");

        Assert.Equal("через запасной маршрут", (await _server.WaitForAsync(call => call.Method == "sendMessage", Wait)).Text);
        var connection = _telegram.ReadConnection();
        // One failure on SOCKS5 and one retry leads to delivery over custom_api.
        Assert.Equal((1, 1, "custom_api"), (connection.Failures, connection.Retries, connection.LastRoute));
    }

    [Fact]
    public async Task A429DelaysTheNextSendByItsRetryAfter()
    {
        _telegram.Configure(Config(_server.BaseUrl));
        // The server answers the next sendMessage with 429 and a retry-after of 1 second.
        _server.RateLimitNext("sendMessage", 1);

        await _telegram.SendMessageAsync("после паузы");

        var calls = _server.Calls.Where(call => call.Method == "sendMessage").ToArray();
        Assert.Equal([429, 200], calls.Select(call => call.Status));
        // The second attempt came at least one second after the first.
        Assert.True(calls[1].At - calls[0].At >= TimeSpan.FromSeconds(1));
    }

    [Fact]
    public async Task TheConnectionDiagnosticPassesAndARejectedTokenFailsAtGetMe()
    {
        // Collects every reported step by name, and a step reported twice keeps its last state.
        async Task<(ProbeState Result, Dictionary<string, ProbeStep> Steps)> Run(AppConfig config)
        {
            _telegram.Configure(config);
            var steps = new Dictionary<string, ProbeStep>();
            var result = await _telegram.CreateConnectionDiagnostic().Run(step => steps[step.Name] = step, CancellationToken.None);
            return (result, steps);
        }

        var (result, steps) = await Run(Config(_server.BaseUrl));
        Assert.Equal(ProbeState.Success, result);
        // A passing run reports three steps in this order.
        Assert.Equal(["Настройки подключения", "Custom API URL · getMe", "Получатель (getChat)"], steps.Keys);
        Assert.All(steps.Values, step => Assert.Equal(ProbeState.Success, step.State));

        var rejected = Config(_server.BaseUrl);
        rejected.Telegram.BotToken = "123456:revoked";
        (result, steps) = await Run(rejected);
        Assert.Equal(ProbeState.Failed, result);
        // A rejected token stops the run at getMe with status 401, so the recipient check never
        // runs.
        Assert.Equal(("Токен отклонён Telegram API.", 401), (steps["Custom API URL · getMe"].Detail, steps["Custom API URL · getMe"].HttpStatus));
        Assert.False(steps.ContainsKey("Получатель (getChat)"));
    }

    public Task InitializeAsync() => Task.CompletedTask;

    public async Task DisposeAsync()
    {
        // Disposes the service first, then the server, then the log the service was given.
        await _telegram.DisposeAsync();
        await _server.DisposeAsync();
        await _log.DisposeAsync();
    }
}
