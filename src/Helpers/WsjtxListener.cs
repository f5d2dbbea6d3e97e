using System.Net;
using System.Net.Sockets;

namespace ShackAssistant.Helpers;

public sealed class WsjtxListener : IDisposable
{
    UdpClient? _client;
    volatile bool _running;
    string? _id;
    // Other clients' ids, each reported once through OtherHeard.
    readonly HashSet<string> _others = new(StringComparer.Ordinal);

    /// <summary>Part of the id to prefer when more than one client talks;
    /// empty takes whichever speaks first.</summary>
    public string Prefer { get; set; } = "";

    /// <summary>True when datagrams from this id should be handled; each other
    /// id is reported once through <see cref="OtherHeard"/>.</summary>
    public bool Keep(string id, IPEndPoint from)
    {
        // An empty id is always handled and never becomes the kept id.
        if (id.Length == 0) return true;
        bool wanted = Prefer.Length > 0
                      && id.Contains(Prefer, StringComparison.OrdinalIgnoreCase);
        // Takes the first id heard, or switches to a preferred id when the kept one doesn't
        // contain Prefer. The id given up is reported once as an other.
        if (_id == null || (wanted && !_id.Contains(Prefer, StringComparison.OrdinalIgnoreCase)))
        {
            if (_id != null && _others.Add(_id))
                OtherHeard?.Invoke(_id, from, id);
            _id = id;
            // Removed so it can be reported again if it is later given up.
            _others.Remove(id);
            return true;
        }
        if (id == _id) return true;
        if (_others.Add(id))
            OtherHeard?.Invoke(id, from, _id);
        return false;
    }

    public event Action<WsjtxStatus>? StatusReceived;
    public event Action<string>? DecodeReceived;                       // new message of the period
    public event Action<WsjtxDecode, IPEndPoint>? DecodeFull;           // every decode, with the sender
    public event Action<string>? Cleared;                              // Clear (type 3); arg is the id
    public event Action<string, IPEndPoint, string>? OtherHeard;

    /// <summary>Where the last WSJT-X datagram came from, so replies go to the
    /// instance that is talking rather than to every client at once.</summary>
    public IPEndPoint? LastSender { get; private set; }

    public string? KeptId => _id;

    public bool Send(byte[] data, IPEndPoint to)
    {
        // A send failure returns false instead of throwing.
        try { _client?.Send(data, data.Length, to); return true; }
        catch (Exception e) when (e is SocketException or ObjectDisposedException) { return false; }
    }

    public void Start(int port)
    {
        // Bound to loopback, so only datagrams from this machine arrive.
        var client = new UdpClient(new IPEndPoint(IPAddress.Loopback, port));
        _client = client;
        _running = true;
        // Events are raised on this thread, not the UI thread.
        new Thread(() =>
        {
            var any = new IPEndPoint(IPAddress.Any, 0);
            while (_running)
            {
                try
                {
                    var data = client.Receive(ref any);
                    // Receive overwrites any, so each sender gets its own copy.
                    var sender = new IPEndPoint(any.Address, any.Port);
                    // Each parser checks the message type, so at most one of them matches.
                    var st = Wsjtx.ParseStatus(data);
                    if (st != null) { if (!Keep(st.Id, sender)) continue; LastSender = sender; StatusReceived?.Invoke(st); continue; }
                    var dec = Wsjtx.ParseDecodeFull(data);
                    if (dec != null) { if (!Keep(dec.Id, sender)) continue; LastSender = sender; DecodeFull?.Invoke(dec, LastSender);
                        if (dec.New && dec.Message.Length > 0) DecodeReceived?.Invoke(dec.Message); continue; }
                    var win = Wsjtx.ParseClear(data);
                    if (win != null) { if (!Keep(win, sender)) continue; LastSender = sender; Cleared?.Invoke(win); continue; }
                }
                catch (SocketException) { if (!_running) break; } // closed during Stop, or port taken
                catch (ObjectDisposedException) { break; }
            }
        }) { IsBackground = true, Name = "WSJT-X listener" }.Start();
    }

    public void Stop()
    {
        // The flag is cleared before Close, so the SocketException from the blocked Receive ends
        // the loop.
        _running = false;
        try { _client?.Close(); } catch { /* best effort */ }
        _client = null;
    }

    public void Dispose() => Stop();
}
