// Stand-in for a DX cluster node (telnet), on 127.0.0.1 only: asks "login:", takes a call, then
// sends the "DX de" lines it was given (or read from a file) and answers each "DX <kHz> <call>
// <comment>" posted by the client with its own "DX de" line. Every line the client sends is kept
// in Received, so a test can read what was posted.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace ShackAssistant.Stubs;

public sealed class ClusterStandIn : IDisposable
{
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    private readonly IReadOnlyList<string> _spots;

    public int Port { get; }
    public ConcurrentQueue<string> Received { get; } = new();
    public string? Login { get; private set; }

    /// <param name="spots">"DX de" lines to send after the login; a path reads them from that file.</param>
    public ClusterStandIn(IEnumerable<string> spots)
    {
        _spots = spots.ToList();
        _listener.Start();
        Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        new Thread(Serve) { IsBackground = true, Name = "cluster stand-in" }.Start();
    }

    public ClusterStandIn(string spotFile) : this(File.ReadAllLines(spotFile)) { }

    private void Serve()
    {
        try
        {
            while (true)
            {
                var client = _listener.AcceptTcpClient();
                new Thread(() => Session(client)) { IsBackground = true }.Start();
            }
        }
        catch (Exception e) when (e is SocketException or ObjectDisposedException) { }
    }

    private void Session(TcpClient client)
    {
        using (client)
        try
        {
            var stream = client.GetStream();
            var reader = new StreamReader(stream, Encoding.ASCII);
            void Send(string text) { var b = Encoding.ASCII.GetBytes(text); stream.Write(b, 0, b.Length); }
            Send("Welcome to the stand-in cluster node\r\nlogin: ");
            Login = reader.ReadLine()?.Trim().ToUpperInvariant() ?? "";
            Send($"Hello {Login}\r\n{Login} de STANDIN >\r\n");
            foreach (var line in _spots) Send(line + "\r\n");
            string? got;
            while ((got = reader.ReadLine()) != null)
            {
                Received.Enqueue(got);
                var w = got.Split(new[] { ' ' }, 4, StringSplitOptions.RemoveEmptyEntries);
                if (w.Length >= 3 && w[0].Equals("DX", StringComparison.OrdinalIgnoreCase))
                    Send($"DX de {Login}:".PadRight(16) + w[1].PadLeft(9) + "  " + w[2].ToUpperInvariant().PadRight(13)
                         + (w.Length > 3 ? w[3] : "").PadRight(30) + DateTime.UtcNow.ToString("HHmm") + "Z\r\n");
                else Send($"{Login} de STANDIN >\r\n");
            }
        }
        catch (Exception e) when (e is IOException or SocketException or ObjectDisposedException) { }
    }

    public void Dispose() => _listener.Stop();
}
