using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace GameMonitor.Tests;

/// <summary>
/// A real proxy from Debian's packages, started on a free loopback port and stopped on Dispose:
/// microsocks for SOCKS5, tinyproxy for an HTTP proxy. .ci/run installs both.
/// </summary>
internal sealed class LocalProxy : IDisposable
{
    private readonly Process _process;
    private readonly StringBuilder _output = new();
    private readonly string? _configFile;

    public int Port { get; }

    /// <param name="arguments">Given the port and the configuration file, if any.</param>
    private LocalProxy(string program, Func<int, string?, string> arguments, Func<int, string>? config = null)
    {
        Port = FreePort();
        if (config is not null) File.WriteAllText(_configFile = Path.GetTempFileName(), config(Port));
        var start = new ProcessStartInfo(program, arguments(Port, _configFile))
        {
            RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false,
        };
        _process = Process.Start(start)!;
        _process.OutputDataReceived += (_, line) => { lock (_output) _output.AppendLine(line.Data); };
        _process.ErrorDataReceived += (_, line) => { lock (_output) _output.AppendLine(line.Data); };
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();
        for (var waited = Stopwatch.StartNew(); ; Thread.Sleep(50))
        {
            try
            {
                using var probe = new TcpClient();
                probe.Connect(IPAddress.Loopback, Port);
                return;
            }
            catch (SocketException) when (!_process.HasExited && waited.Elapsed < TimeSpan.FromSeconds(10)) { }
        }
    }

    /// <summary>microsocks; with a user, it accepts only that user and password (RFC 1929).</summary>
    public static LocalProxy Socks5(string user = "", string password = "")
        => new("microsocks", (port, _) => $"-i 127.0.0.1 -p {port}" + (user.Length > 0 ? $" -u {user} -P {password}" : ""));

    /// <summary>tinyproxy in the foreground, with Basic authentication.</summary>
    public static LocalProxy Http(string user, string password)
        => new("tinyproxy", (_, file) => "-d -c " + file, port => $"Port {port}\nListen 127.0.0.1\nAllow 127.0.0.1\nBasicAuth {user} {password}\n");

    /// <summary>Whether the proxy's log names <paramref name="text"/> within a few seconds.</summary>
    public bool Logged(string text)
    {
        for (var waited = Stopwatch.StartNew(); waited.Elapsed < TimeSpan.FromSeconds(5); Thread.Sleep(50))
            lock (_output)
                if (_output.ToString().Contains(text, StringComparison.Ordinal)) return true;
        return false;
    }

    public void Dispose()
    {
        _process.Kill();
        _process.WaitForExit();
        _process.Dispose();
        if (_configFile is not null) File.Delete(_configFile);
    }

    private static int FreePort()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }
}
