using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace ShackAssistant.Helpers;

/// <summary>
/// Looks like a local rigctld to other programs (WSJT-X, JS8Call... with Hamlib's "NET rigctl"
/// rig), so they can borrow the rig ShackAssistant is connected to: the rigctld text protocol on
/// 127.0.0.1, one command a line, answered through <see cref="Hamlib"/>. Frequencies are the
/// dial's, so a transverter in line is translated for them too.
/// </summary>
public sealed class RigctldServer : IDisposable
{
    private readonly int _port;
    private readonly object _lock = new();
    private readonly List<TcpClient> _clients = [];
    private TcpListener? _listener;

    /// <summary>The rig the commands go to; null while none is connected.</summary>
    public HamlibClient? Hamlib { get; set; }

    public int ClientCount { get { lock (_lock) return _clients.Count; } }

    /// <summary>A program came or went, with the number now connected.</summary>
    public event Action<int>? ClientCountChanged;

    /// <summary>A program keyed (true) or unkeyed the rig.</summary>
    public event Action<bool>? PttRequested;

    // Hamlib's error codes as rigctld reports them.
    private const int Ok = 0, EInval = -1, EIo = -6, ERejected = -9, ENotAvailable = -11;

    public RigctldServer(int port) => _port = port;

    /// <summary>Serves <paramref name="hamlib"/>; listening starts on the first call.</summary>
    public void Start(HamlibClient? hamlib)
    {
        Hamlib = hamlib;
        lock (_lock)
        {
            if (_listener != null) return;
            var l = new TcpListener(IPAddress.Loopback, _port);
            l.Start();
            _listener = l;
            Task.Run(() => AcceptLoop(l));
        }
        AppLogger.Hamlib.Info($"rigctld server listening on 127.0.0.1:{_port}");
    }

    public void Stop()
    {
        TcpClient[] open;
        lock (_lock)
        {
            try { _listener?.Stop(); } catch { }
            _listener = null;
            open = [.. _clients];
        }
        foreach (var c in open) try { c.Close(); } catch { }
    }

    public void Dispose() => Stop();

    private void AcceptLoop(TcpListener listener)
    {
        while (true)
        {
            TcpClient client;
            try { client = listener.AcceptTcpClient(); }
            catch { return; }
            Task.Run(() => Serve(client));
        }
    }

    private void Serve(TcpClient client)
    {
        int n;
        lock (_lock) { _clients.Add(client); n = _clients.Count; }
        ClientCountChanged?.Invoke(n);
        string who = client.Client.RemoteEndPoint?.ToString() ?? "?";
        RigctldTrace.Write(who, "connected");
        try
        {
            using var stream = client.GetStream();
            var reader = new StreamReader(stream, Encoding.ASCII);
            string? line;
            while ((line = reader.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.Length == 0) continue;
                if (line is "q" or "Q" or "\\quit") break;
                string answer = Answer(line);
                RigctldTrace.Write(who, line + " -> " + answer.TrimEnd('\n').Replace("\n", " | "));
                var bytes = Encoding.ASCII.GetBytes(answer);
                stream.Write(bytes, 0, bytes.Length);
            }
        }
        catch { /* the program went away */ }
        finally
        {
            try { client.Close(); } catch { }
            lock (_lock) { _clients.Remove(client); n = _clients.Count; }
            RigctldTrace.Write(who, "disconnected");
            ClientCountChanged?.Invoke(n);
        }
    }

    private static string Rprt(int code) => $"RPRT {code}\n";

    /// <summary>The answer to one command line, ending in a newline.</summary>
    internal string Answer(string line)
    {
        string[] p = line.Split([' ', '\t'], StringSplitOptions.RemoveEmptyEntries);
        string cmd = p[0];
        string Arg(int i) => i < p.Length ? p[i] : "";
        switch (cmd)
        {
            case "\\chk_vfo": return "0\n";
            case "\\dump_state": return DumpState();
            case "\\get_powerstat": return "1\n";
            case "\\set_cache": return Rprt(Ok);
            case "\\get_lock_mode": return "0\n"; // mode changes from clients are never locked
        }
        var rig = Hamlib;
        if (rig is not { IsConnected: true }) return Rprt(EIo);
        switch (cmd)
        {
            case "f" or "\\get_freq":
                return rig.LastFrequencyHz.ToString(CultureInfo.InvariantCulture) + "\n";
            case "F" or "\\set_freq":
                if (!double.TryParse(Arg(1), NumberStyles.Float, CultureInfo.InvariantCulture, out double hz) || hz <= 0)
                    return Rprt(EInval);
                return Rprt(rig.SetFrequency((long)Math.Round(hz)) ? Ok : ERejected);
            case "m" or "\\get_mode":
                return rig.LastMode + "\n0\n";
            case "M" or "\\set_mode":
                if (Arg(1).Length == 0) return Rprt(EInval);
                int.TryParse(Arg(2), NumberStyles.Integer, CultureInfo.InvariantCulture, out int passband);
                return Rprt(rig.SetMode(Arg(1), passband) ? Ok : ERejected);
            case "t" or "\\get_ptt":
                return (rig.GetPtt() ? "1" : "0") + "\n";
            case "T" or "\\set_ptt":
                if (!int.TryParse(Arg(1), out int ptt)) return Rprt(EInval);
                rig.SetPtt(ptt != 0);
                PttRequested?.Invoke(ptt != 0);
                return Rprt(Ok);
            case "v" or "\\get_vfo":
                return "VFOA\n";
            case "V" or "\\set_vfo":
                return Rprt(Ok);
            case "s" or "\\get_split_vfo":
                return rig.GetSplit() is { } split ? (split.On ? "1\n" : "0\n") + split.TxVfo + "\n" : Rprt(EIo);
            case "S" or "\\set_split_vfo":
                return Rprt(rig.SetSplit(Arg(1) == "1", 0) == null ? Ok : ERejected);
            case "I" or "\\set_split_freq":
                if (!double.TryParse(Arg(1), NumberStyles.Float, CultureInfo.InvariantCulture, out double tx) || tx <= 0)
                    return Rprt(EInval);
                return Rprt(rig.SetSplit(true, (long)Math.Round(tx)) == null ? Ok : ERejected);
            default:
                return Rprt(ENotAvailable);
        }
    }

    /// <summary>What Hamlib's NET rigctl reads when it opens: protocol 1, a rig covering
    /// 100 kHz to 10 GHz in the common modes, no levels or functions beyond frequency, mode,
    /// VFO, split and PTT by CAT.</summary>
    private static string DumpState()
    {
        const string modes = "0x1ff"; // AM CW USB LSB RTTY FM WFM CWR RTTYR
        var sb = new StringBuilder();
        sb.Append("1\n2\n0\n");
        sb.Append($"100000.000000 10000000000.000000 {modes} -1 -1 0x3 0x0\n0 0 0 0 0 0 0\n");
        sb.Append($"100000.000000 10000000000.000000 {modes} 1000 100000 0x3 0x0\n0 0 0 0 0 0 0\n");
        sb.Append($"{modes} 1\n0 0\n");
        sb.Append("0xc 2400\n0x2 500\n0x1 6000\n0x20 15000\n0 0\n");
        sb.Append("0\n0\n0\n0\n\n\n0x0\n0x0\n0x0\n0x0\n0x0\n0x0\n");
        sb.Append("vfo_ops=0x0\nptt_type=0x1\ntargetable_vfo=0x0\nhas_set_vfo=1\nhas_get_vfo=1\n");
        sb.Append("has_set_freq=1\nhas_get_freq=1\nhas_set_conf=0\nhas_get_conf=0\nhas_power2mW=0\nhas_mW2power=0\n");
        sb.Append("timeout=0\nrig_model=2\ndone\n");
        return sb.ToString();
    }
}

/// <summary>The rigctld server's conversation, line by line, in a log file while switched on
/// (Settings, rigctld server, trace).</summary>
public static class RigctldTrace
{
    public static volatile bool Enabled;

    private static readonly object Gate = new();

    public static string LogFile => Path.Combine(AppSettings.LogFolder, "rigctld_trace.log");

    internal static void Write(string who, string text)
    {
        if (!Enabled) return;
        try
        {
            lock (Gate)
            {
                Directory.CreateDirectory(AppSettings.LogFolder);
                File.AppendAllText(LogFile, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {who} {text}{Environment.NewLine}");
            }
        }
        catch { /* a trace must never stop the server */ }
    }
}
