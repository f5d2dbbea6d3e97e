// Stand-in for a Yaesu radio behind an SCU-LAN10 (neither can be had here), on 127.0.0.1 only,
// written from the project's own packets (ScuSession, ScuCodec, ScuRemote): the four UDP channels
// (control, CAT, audio, scope), the login (silence unless the user and password match, as the unit
// does), channel set-up answers and keepalives; CAT reads and sets kept per command (FA, FB, MD0,
// SS05...); and scope packets with the span and centre block while the scope channel is open.
using System.Net;
using System.Net.Sockets;
using System.Text;
using ShackAssistant.Helpers.YaesuLan;

namespace ShackAssistant.Stubs;

public sealed class ScuRadioStandIn : IDisposable
{
    private static readonly byte[] Channels = [252, 253, 254, 250];
    private readonly UdpClient[] _sock = new UdpClient[4];
    private readonly IPEndPoint?[] _peer = new IPEndPoint?[4];
    private readonly byte[] _seq = new byte[4];
    private readonly string _user, _password;
    private readonly byte _sid = (byte)Random.Shared.Next(1, 255);
    private readonly object _lock = new();
    private volatile bool _stop, _scopeOpen;

    /// <summary>What each CAT command reads back, without the command and the semicolon.</summary>
    private readonly Dictionary<string, string> _cat = new()
    {
        ["ID"] = "0761", ["AI"] = "0", ["PS"] = "1", ["FT"] = "0", ["SH0"] = "00", ["FA"] = "014074000", ["FB"] = "007074000", ["MD0"] = "2", ["VS"] = "0",
        ["SS05"] = "70000", ["SS06"] = "00000", ["RG0"] = "255", ["SQ0"] = "000", ["RA0"] = "0", ["PA0"] = "0",
        ["SM0"] = "000", ["RF0"] = "0",
    };

    public int BasePort => Port(0);
    public int CatPort => Port(1);
    public int AudioPort => Port(2);
    public int ScopePort => Port(3);
    public bool LoggedIn { get; private set; }

    private int Port(int i) => ((IPEndPoint)_sock[i].Client.LocalEndPoint!).Port;

    /// <param name="basePort">0 for free ports; else the four channels take it and the next three.</param>
    public ScuRadioStandIn(string user, string password, int basePort = 0)
    {
        _user = user; _password = password;
        for (var i = 0; i < 4; i++)
        {
            _sock[i] = new UdpClient(new IPEndPoint(IPAddress.Loopback, basePort > 0 ? basePort + i : 0));
            var port = i;
            new Thread(() => Receive(port)) { IsBackground = true, Name = $"SCU stand-in {port}" }.Start();
        }
        new Thread(ScopeLoop) { IsBackground = true, Name = "SCU stand-in scope" }.Start();
    }

    /// <summary>The frequency of VFO A, as the radio holds it.</summary>
    public long FrequencyHz { get { lock (_lock) return long.Parse(_cat["FA"]); } }

    private void Send(int port, byte type, byte[] body)
    {
        var to = _peer[port];
        if (to == null) return;
        byte[] f;
        lock (_lock) f = ScuCodec.Frame(++_seq[port], Channels[port], type, body, (byte)Random.Shared.Next(256));
        try { _sock[port].Send(f, f.Length, to); } catch (Exception ex) when (ex is SocketException or ObjectDisposedException) { }
    }

    private void Receive(int port)
    {
        var from = new IPEndPoint(IPAddress.Any, 0);
        while (!_stop)
        {
            byte[] d;
            try { d = _sock[port].Receive(ref from); }
            catch (Exception ex) when (ex is SocketException or ObjectDisposedException) { if (_stop) return; continue; }
            if (!ScuCodec.TryOpen(d, out _, out _, out var type, out var body)) continue;   // the fixed init packets
            _peer[port] = from;
            byte[] sid = [_sid, 0, 0, 0];
            switch (type)
            {
                case ScuCodec.Auth when port == 0:
                    // A wrong user or password gets no answer at all.
                    if (!body.SequenceEqual(ScuCodec.AuthBody(_user, _password))) break;
                    LoggedIn = true;
                    Send(0, ScuCodec.Reply | ScuCodec.Auth, [_sid, 0, 0, 0, 0, 0, 0, 0, 0, 0x01, 0x02, 0x03, 0x04, 0x05]);
                    break;
                case ScuCodec.Setup when port == 0 && LoggedIn: Send(0, ScuCodec.Reply | ScuCodec.Setup, sid); break;
                case ScuCodec.PortInit when LoggedIn:
                    if (port == 1) Send(1, ScuCodec.Reply | ScuCodec.PortInit, sid);
                    if (port == 3) _scopeOpen = true;
                    break;
                case ScuCodec.Keepalive when LoggedIn: Send(port, ScuCodec.Keepalive, new byte[4]); break;
                case ScuCodec.Data when port == 1 && LoggedIn && body.Length > 8:
                    foreach (var cmd in Encoding.ASCII.GetString(body, 8, body.Length - 8).Split(';'))
                        if (cmd.Length >= 2 && Cat(cmd) is { } answer)
                            Send(1, ScuCodec.Reply | ScuCodec.Data, [body[4], 0, 0, 0, .. Encoding.ASCII.GetBytes(answer)]);
                    break;
            }
        }
    }

    /// <summary>One CAT command: a read is answered with what the command holds, a set is kept
    /// and not answered, a command the radio does not know answers "?;".</summary>
    private string? Cat(string cmd)
    {
        lock (_lock)
        {
            if (cmd == "IF") return $"IF000{_cat["FA"]}+000000{_cat["MD0"]}0000;";
            if (cmd.StartsWith("RM", StringComparison.Ordinal) && cmd.Length == 3) return cmd + "000;";
            if (_cat.TryGetValue(cmd, out var v)) return cmd + v + ";";
            var key = _cat.Keys.Where(k => cmd.StartsWith(k, StringComparison.Ordinal)).OrderByDescending(k => k.Length).FirstOrDefault()
                      ?? (cmd.Length > 3 && char.IsDigit(cmd[2]) ? cmd.Substring(0, 3) : null);
            if (key == null) return "?;";
            _cat[key] = cmd.Substring(key.Length);
            return null;
        }
    }

    /// <summary>While the scope channel is open, a packet every 200 ms: the sweep (inverted, a
    /// carrier at the centre), the span digit in CENTER mode at 3030 and the shown centre at 3042.</summary>
    private void ScopeLoop()
    {
        while (!_stop)
        {
            Thread.Sleep(200);
            if (!_scopeOpen) continue;
            var body = new byte[0xC40];
            for (var k = 0; k < ScuRemote.Shown; k++)
                body[ScuRemote.Hidden + k] = (byte)(255 - (20 + Random.Shared.Next(20) + Math.Max(0, 200 - 4 * Math.Abs(k - ScuRemote.Shown / 2))));
            string span;
            lock (_lock) span = _cat["SS05"];
            body[ScuRemote.MetaSpanMode] = (byte)Convert.ToInt32(span.Substring(0, 1), 16);
            var hz = FrequencyHz;
            for (var i = 0; i < 4; i++) body[ScuRemote.MetaShown + i] = (byte)(hz >> (24 - 8 * i));
            Send(3, ScuCodec.Reply | ScuCodec.Data, body);
        }
    }

    public void Dispose()
    {
        _stop = true;
        foreach (var s in _sock) { try { s.Close(); } catch (SocketException) { } }
    }
}
