using System.Net;
using System.Net.Sockets;
using System.Text;
using ShackAssistant.Models;

namespace ShackAssistant.Helpers;

/// <summary>Takes QSOs that other programs log over UDP: plain ADIF text (one or more records) or
/// WSJT-X's Logged ADIF datagram (type 12). Each record gets its country and zones from the DXCC
/// table and this station's call and locator where the sender left them out, and is handed to
/// <see cref="QsoReceived"/> on the owner's thread.</summary>
public sealed class UdpAdifListener : IDisposable
{
    private const uint WsjtxMagic = 0xADBCCBDA;

    private readonly DxccHelper? _dxcc;
    private readonly AppSettings _settings;
    private readonly Control _owner;
    private UdpClient? _client;
    private volatile bool _running;

    public event Action<QsoRecord>? QsoReceived;

    public UdpAdifListener(DxccHelper? dxcc, AppSettings settings, Control owner)
    {
        _dxcc = dxcc;
        _settings = settings;
        _owner = owner;
    }

    public void Start(int port)
    {
        var client = new UdpClient(new IPEndPoint(IPAddress.Any, port));
        _client = client;
        _running = true;
        new Thread(() =>
        {
            var any = new IPEndPoint(IPAddress.Any, 0);
            while (_running)
            {
                try
                {
                    foreach (var rec in Records(client.Receive(ref any)))
                        _owner.BeginInvoke(new Action(() => QsoReceived?.Invoke(rec)));
                }
                catch (SocketException) { if (!_running) break; }
                catch (ObjectDisposedException) { break; }
                catch (InvalidOperationException) { /* owner closed */ }
            }
        }) { IsBackground = true, Name = "UDP ADIF listener" }.Start();
    }

    /// <summary>The QSOs in one datagram, completed from the DXCC table and the station settings.</summary>
    internal List<QsoRecord> Records(byte[] data)
    {
        string? text = AdifText(data);
        if (text == null) return new List<QsoRecord>();
        var list = AdifHelper.Import(text);
        foreach (var rec in list)
        {
            rec.Callsign = rec.Callsign.Trim().ToUpperInvariant();
            var info = _dxcc?.Lookup(rec.Callsign);
            if (info != null)
            {
                if (rec.Country.Length == 0) rec.Country = info.Country ?? "";
                if (rec.Dxcc.Length == 0) rec.Dxcc = info.EntityCode ?? "";
                if (rec.CqZone.Length == 0 && info.CqZone > 0) rec.CqZone = info.CqZone.ToString();
                if (rec.ItuZone.Length == 0 && info.ItuZone > 0) rec.ItuZone = info.ItuZone.ToString();
            }
            if (rec.MyCallsign.Length == 0) rec.MyCallsign = _settings.StationCallsign;
            if (rec.MyLocator.Length == 0) rec.MyLocator = _settings.StationLocator;
        }
        return list;
    }

    /// <summary>The ADIF of a WSJT-X Logged ADIF datagram, the text of any other datagram that holds
    /// a record end, else null (WSJT-X's other messages).</summary>
    private static string? AdifText(byte[] d)
    {
        if (d.Length >= 12 && ReadU32(d, 0) == WsjtxMagic)
        {
            if (ReadU32(d, 8) != 12) return null;
            int p = 12;
            uint idLen = ReadU32(d, p); p += 4;
            if (idLen != 0xFFFFFFFF) p += (int)idLen;
            uint n = ReadU32(d, p); p += 4;
            return n == 0xFFFFFFFF ? null : Encoding.UTF8.GetString(d, p, (int)n);
        }
        string text = Encoding.UTF8.GetString(d);
        return text.IndexOf("<eor>", StringComparison.OrdinalIgnoreCase) >= 0 ? text : null;
    }

    private static uint ReadU32(byte[] d, int at) =>
        ((uint)d[at] << 24) | ((uint)d[at + 1] << 16) | ((uint)d[at + 2] << 8) | d[at + 3];

    public void Stop()
    {
        _running = false;
        try { _client?.Close(); } catch { /* best effort */ }
        _client = null;
    }

    public void Dispose() => Stop();
}
