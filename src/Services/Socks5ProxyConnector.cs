/*
 * Opens a TCP connection to a SOCKS5 proxy and completes the handshake so that an HTTP handler can
 * send its request over the returned stream. ConnectAsync runs the steps in a fixed order: the
 * method greeting, the optional username/password subnegotiation, the CONNECT request for the
 * context's destination, and then reading and discarding the proxy's reply. ReadExact backs every
 * read so that each field arrives whole, and ReadLength reads the one length-prefixed reply field.
 * On any exception the TCP client is disposed and the exception is rethrown; on success the caller
 * takes ownership of the stream.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;

namespace GameMonitor.Services;

// SOCKS5 connector for SocketsHttpHandler.ConnectCallback.
// Supports username/password auth (RFC 1929) and proxies DNS by default (ATYP=0x03).
internal sealed class Socks5ProxyConnector
{
    private readonly string _host;
    private readonly string _user;
    private readonly string _pass;
    private readonly int _port;
    private readonly bool _proxyDns;

    public Socks5ProxyConnector(string host, int port, string user = "", string pass = "", bool proxyDns = true)
    {
        _host = host; _port = port; _user = user; _pass = pass; _proxyDns = proxyDns;
    }

    public async ValueTask<Stream> ConnectAsync(SocketsHttpConnectionContext c, CancellationToken ct)
    {
        var tcp = new TcpClient();
        try
        {
            await tcp.ConnectAsync(_host, _port, ct).ConfigureAwait(false);
            var ns = tcp.GetStream();

            // 1) Greeting: VER=5, NMETHODS=2, METHODS=[0x00 no-auth, 0x02 user/pass]
            bool wantAuth = _user.Length > 0 || _pass.Length > 0;
            await ns.WriteAsync(wantAuth ? new byte[] { 0x05, 0x02, 0x00, 0x02 } : new byte[] { 0x05, 0x01, 0x00 }, ct).ConfigureAwait(false);
            var greet = new byte[2];
            await ReadExact(ns, greet, ct).ConfigureAwait(false);
            if (greet[0] != 0x05) throw new IOException("Invalid SOCKS5 greeting");
            if (greet[1] == 0xFF) throw new Socks5AuthenticationException("SOCKS5 auth method rejected");

            // 2) Username/password subnegotiation (RFC 1929) if server picked it.
            if (greet[1] == 0x02)
            {
                var u = Encoding.UTF8.GetBytes(_user);
                var p = Encoding.UTF8.GetBytes(_pass);
                // Each length must fit in the single length byte of the RFC 1929 request.
                if (u.Length > 255 || p.Length > 255) throw new IOException("SOCKS credentials too long");
                // The layout is version 1, ULEN, UNAME, PLEN, PASSWD. For example, user "ab" and
                // password "xyz" give 3 + 2 + 3 = 8 bytes.
                var auth = new byte[3 + u.Length + p.Length];
                auth[0] = 0x01; auth[1] = (byte)u.Length;
                Buffer.BlockCopy(u, 0, auth, 2, u.Length);
                auth[2 + u.Length] = (byte)p.Length;
                Buffer.BlockCopy(p, 0, auth, 3 + u.Length, p.Length);
                await ns.WriteAsync(auth, ct).ConfigureAwait(false);
                var ar = new byte[2];
                await ReadExact(ns, ar, ct).ConfigureAwait(false);
                // Only the status byte is checked, and zero means the credentials were accepted.
                if (ar[1] != 0x00) throw new Socks5AuthenticationException("SOCKS5 authentication failed");
            }

            // 3) Destination. ProxyDns keeps hostnames inside SOCKS5 (ATYP=0x03).
            string destHost = c.DnsEndPoint.Host;
            int destPort = c.DnsEndPoint.Port;
            byte atyp;
            byte[] addr;
            // IP literals are sent as raw address bytes only when DNS proxying is off. Otherwise
            // the host text, even an IP literal, is sent as a domain name and the proxy resolves
            // it.
            if (!_proxyDns && IPAddress.TryParse(destHost, out var ip))
            {
                addr = ip.GetAddressBytes();
                // Any address that is not IPv4 is sent with ATYP 0x04, the IPv6 type.
                atyp = ip.AddressFamily == AddressFamily.InterNetwork ? (byte)0x01 : (byte)0x04;
            }
            else
            {
                addr = Encoding.ASCII.GetBytes(destHost);
                if (addr.Length > 255) throw new IOException("SOCKS hostname too long");
                atyp = 0x03;
            }

            var req = new List<byte> { 0x05, 0x01, 0x00, atyp };
            // Only the domain form carries a length prefix before the address.
            if (atyp == 0x03) req.Add((byte)addr.Length);
            req.AddRange(addr);
            // The port is written in network byte order, so 443 (0x01BB) becomes 0x01 followed by
            // 0xBB.
            req.Add((byte)(destPort >> 8));
            req.Add((byte)(destPort & 0xFF));
            await ns.WriteAsync(req.ToArray(), ct).ConfigureAwait(false);

            // Reply: VER|REP|RSV|ATYP|BND.ADDR|BND.PORT
            var head = new byte[4];
            await ReadExact(ns, head, ct).ConfigureAwait(false);
            // REP 0 means success; any other reply code appears in the message as a decimal
            // number.
            if (head[0] != 0x05 || head[1] != 0x00) throw new IOException($"SOCKS5 connect failed: {head[1]}");
            // The length of the bound address depends on its type, and for the domain type one
            // extra byte carries the length.
            int bndAddrLen = head[3] switch
            {
                0x01 => 4,
                0x04 => 16,
                0x03 => await ReadLength(ns, ct).ConfigureAwait(false),
                _ => throw new IOException("SOCKS invalid address type")
            };
            // The bound address and its two port bytes are read and dropped, which leaves the
            // stream at the first byte of tunnelled data.
            var sink = new byte[bndAddrLen + 2];
            await ReadExact(ns, sink, ct).ConfigureAwait(false);
            return ns;
        }
        catch
        {
            // The client is disposed here only on failure; on success the open connection stays
            // alive behind the returned stream.
            tcp.Dispose();
            throw;
        }
    }

    private static async Task<int> ReadLength(Stream s, CancellationToken ct)
    {
        var b = new byte[1];
        await ReadExact(s, b, ct).ConfigureAwait(false);
        return b[0];
    }

    /// <summary>
    /// The loop is needed because ReadAsync may return fewer bytes than requested. A zero-byte read
    /// means the peer closed the connection before the field was complete.
    /// </summary>
    private static async Task ReadExact(Stream s, byte[] b, CancellationToken ct)
    {
        int off = 0;
        while (off < b.Length)
        {
            int r = await s.ReadAsync(b.AsMemory(off, b.Length - off), ct).ConfigureAwait(false);
            if (r <= 0) throw new EndOfStreamException();
            off += r;
        }
    }
}

/// <summary>
/// The proxy refused the offered methods or the credentials. An IOException, so the HTTP
/// handler passes it on as the inner exception of its request failure.
/// </summary>
internal sealed class Socks5AuthenticationException(string message) : IOException(message);
