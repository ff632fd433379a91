/*
 * Builds, from the app configuration, the routes used to reach the Telegram Bot API. A fixed
 * transport mode yields just that one route. The "auto" mode yields each enabled transport from
 * the fallback order and can put the last successful one first. Each Route carries a factory that
 * creates a fresh HTTP handler on each call: direct, through a SOCKS5 connector, through Tor as a
 * SOCKS5 endpoint, or through an HTTP proxy. The remembered route name is static, so all instances
 * share it under one lock.
 */
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using GameMonitor.Models;

namespace GameMonitor.Services;

/// <summary>Transport engine shared by Telegram Bot API exchanges.</summary>
public sealed class TelegramTransportManager {
    internal const string SocksDisabled = "SOCKS5 отключён. Включите SOCKS5 или выберите другой маршрут Telegram.";
    public sealed record Route(string Name, string Label, string BaseUrl, Func<HttpMessageHandler> HandlerFactory);
    /// <summary>
    /// Guards the static Last, which all manager instances share.
    /// </summary>
    static readonly object Gate = new();

    static string? Last;
    readonly AppConfig _cfg;
    public TelegramTransportManager(AppConfig cfg) => _cfg = cfg;
    public IEnumerable<Route> GetRoutes() {
        var tg = _cfg.Telegram;
        // A fixed mode is built without checking its Enabled flag. Because this method is an
        // iterator, any exception from CreateRoute only surfaces when the caller enumerates the
        // result.
        if (!tg.TransportMode.Equals("auto", StringComparison.OrdinalIgnoreCase)) {
            yield return CreateRoute(tg.TransportMode);
            yield break;
        }
        // Names are lowercased before filtering, because Enabled only matches lowercase names.
        // Example: ["Direct","tor","TOR","socks5"] with SOCKS5 disabled becomes ["direct","tor"].
        var order = tg.FallbackOrder.Select(n => n.ToLowerInvariant()).Where(AllowedInAuto).Distinct().ToList();
        lock (Gate) {
            // The remembered route moves to the front only if it is still in the filtered list.
            // With Last set to "tor", the example becomes ["tor","direct"].
            if (tg.RememberLastSuccess && Last is { } n && order.Remove(n)) order.Insert(0, n);
        }
        if (order.Count == 0) throw new InvalidOperationException(LocalizationService.T("В Auto не включён ни один Telegram transport."));
        foreach (var n in order) yield return CreateRoute(n);
    }
    public Route CreateRoute(string name) {
        // Rejects SOCKS5, or a custom API routed through SOCKS5, when SOCKS5 itself is disabled.
        if (!SocksDependencyAllowed(name)) throw new SocksDisabledException();
        return name.ToLowerInvariant() switch {
            "direct" => new("direct", "Direct", "https://api.telegram.org", Direct),
            "socks5" => new("socks5", "SOCKS5", "https://api.telegram.org", () => Socks(_cfg.Telegram.Network.Socks5)),
            "http_proxy" => new("http_proxy", "HTTP/HTTPS Proxy", "https://api.telegram.org", () => HttpProxy(_cfg.Telegram.Network.HttpProxy)),
            "tor" => new("tor", "Tor", "https://api.telegram.org", () => Tor(_cfg.Telegram.Network.Tor)),
            "custom_api" => Custom(),
            _ => throw new InvalidOperationException("Unknown transport: " + name)
        };
    }
    internal bool UsesSocks5(string name) =>
        name.Equals("socks5", StringComparison.OrdinalIgnoreCase)
        || (name.Equals("custom_api", StringComparison.OrdinalIgnoreCase) && _cfg.Telegram.Network.CustomApi.Via == "socks5");
    internal bool SocksDependencyAllowed(string name) => _cfg.Telegram.Network.Socks5.Enabled || !UsesSocks5(name);
    public void RememberSuccess(string n) {
        if (_cfg.Telegram.RememberLastSuccess) lock (Gate) { Last = n; }
    }
    internal string StatusText(Route route) => _cfg.Telegram.TransportMode.Equals("auto", StringComparison.OrdinalIgnoreCase)
        ? "Auto → " + route.Label
        : route.Label;
    bool AllowedInAuto(string name) => Enabled(name) && SocksDependencyAllowed(name);
    bool Enabled(string n) => n switch {
        "direct" => _cfg.Telegram.Network.Direct.Enabled,
        "socks5" => _cfg.Telegram.Network.Socks5.Enabled,
        "http_proxy" => _cfg.Telegram.Network.HttpProxy.Enabled,
        "tor" => _cfg.Telegram.Network.Tor.Enabled,
        "custom_api" => _cfg.Telegram.Network.CustomApi.Enabled,
        _ => false
    };
    Route Custom() {
        var c = _cfg.Telegram.Network.CustomApi;
        // An empty base URL falls back to the official endpoint, and trailing slashes are trimmed.
        var baseUrl = string.IsNullOrWhiteSpace(c.BaseUrl) ? "https://api.telegram.org" : c.BaseUrl.TrimEnd('/');
        // Any Via value other than the three listed goes direct, including null or a value in
        // different casing.
        Func<HttpMessageHandler> handler = c.Via switch { "socks5" => () => Socks(_cfg.Telegram.Network.Socks5), "http_proxy" => () => HttpProxy(_cfg.Telegram.Network.HttpProxy), "tor" => () => Tor(_cfg.Telegram.Network.Tor), _ => Direct };
        return new("custom_api", "Custom API URL", baseUrl, handler);
    }
    static HttpMessageHandler Direct() => new SocketsHttpHandler { UseProxy = false, ConnectTimeout = TimeSpan.FromSeconds(12) };
    static HttpMessageHandler Socks(Socks5TransportConfig c) {
        // This check runs when the handler factory is invoked, not when the route is created.
        if (string.IsNullOrWhiteSpace(c.Host) || c.Port <= 0) throw new InvalidOperationException("SOCKS5 host/port not configured");
        var connector = new Socks5ProxyConnector(c.Host, c.Port, c.Username, c.Password, c.ProxyDns);
        return new SocketsHttpHandler { UseProxy = false, ConnectTimeout = TimeSpan.FromSeconds(12), ConnectCallback = connector.ConnectAsync };
    }
    static HttpMessageHandler Tor(TorTransportConfig c) {
        // Tor is reached as a SOCKS5 proxy with no credentials and with DNS resolved on the proxy
        // side. The SOCKS5 Enabled flag does not gate it.
        var port = c.Preset switch { "browser" => 9150, "custom" => c.CustomPort, _ => 9050 };
        var connector = new Socks5ProxyConnector(string.IsNullOrWhiteSpace(c.Host) ? "127.0.0.1" : c.Host, port, "", "", true);
        return new SocketsHttpHandler { UseProxy = false, ConnectTimeout = TimeSpan.FromSeconds(12), ConnectCallback = connector.ConnectAsync };
    }
    static HttpMessageHandler HttpProxy(HttpProxyTransportConfig c) {
        if (string.IsNullOrWhiteSpace(c.Host) || c.Port <= 0) throw new InvalidOperationException("HTTP proxy host/port not configured");
        var proxy = new WebProxy(new Uri($"{c.Scheme}://{c.Host}:{c.Port}"));
        // Credentials are attached only when a username or a password is given.
        if (c.Username.Length > 0 || c.Password.Length > 0) proxy.Credentials = new NetworkCredential(c.Username, c.Password);
        return new SocketsHttpHandler { UseProxy = true, Proxy = proxy, ConnectTimeout = TimeSpan.FromSeconds(12) };
    }
}

internal sealed class SocksDisabledException : InvalidOperationException {
    public SocksDisabledException() : base(LocalizationService.T(TelegramTransportManager.SocksDisabled)) { }
}
