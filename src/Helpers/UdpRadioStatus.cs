/*
 * Sends a small XML snapshot of the rig's frequency and mode, plus station fields, by UDP to a
 * fixed list of host and port destinations on a timer. Start seeds the frequency and mode from the
 * HamlibClient's last values, subscribes to its change event and launches a background loop. The
 * event handler and UpdateStation write fields that the loop reads, using Interlocked for the
 * 64-bit frequency and volatile strings for the rest. Stop unsubscribes, cancels the loop, waits
 * up to two seconds for it and disposes the socket. Dispose runs Stop only once.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace ShackAssistant.Helpers;

/// <summary>
/// Broadcasts the structured <c>RadioInfo</c> state XML (freq, mode, calls, locator) piggybacked
/// on the rig controller. It subscribes to <see cref="HamlibClient.FrequencyModeChanged"/>
/// (no extra polling) to track the state, and sends it periodically (1–30 s) while running.
/// Frequency is reported in tens of Hz. Messages are self-contained snapshots; loss/reorder is
/// harmless.
/// </summary>
public sealed class UdpRadioStatus : IDisposable
{
    private readonly IReadOnlyList<(string Host, int Port)> _destinations;
    private readonly int _intervalMs;

    private volatile string _mode = "", _myCall = "", _opCall = "", _radioName = "",
                              _locator = "", _location = "", _lastWorked = "", _contest = "";

    private HamlibClient _hamlib;
    private Action<double, string> _handler;
    private UdpClient _udp;
    private CancellationTokenSource _cts;
    private Task _task;
    private long _lastFreqHz;
    private bool _disposed;

    public UdpRadioStatus(IReadOnlyList<(string Host, int Port)> destinations, int intervalSeconds)
    {
        _destinations = destinations ?? Array.Empty<(string, int)>();
        // Clamps the interval to between 1 and 30 seconds, so 0 becomes 1000 ms and 45 becomes
        // 30000 ms.
        _intervalMs = Math.Clamp(intervalSeconds, 1, 30) * 1000;
    }

    /// <summary>Set the station fields included in each status message.</summary>
    public void UpdateStation(string myCall, string opCall, string radioName,
                              string locator = "", string location = "", string lastWorked = "",
                              string contest = "")
    {
        _myCall = myCall ?? ""; _opCall = opCall ?? ""; _radioName = radioName ?? "";
        _locator = locator ?? ""; _location = location ?? ""; _lastWorked = lastWorked ?? "";
        _contest = contest ?? "";
    }

    /// <summary>Starts sending every interval. <paramref name="hamlib"/> stays
    /// subscribed until <see cref="Stop"/>, whether or not the loop is running.</summary>
    public void Start(HamlibClient hamlib)
    {
        _hamlib = hamlib;
        _udp = new UdpClient();
        // Lets the destinations include broadcast addresses.
        _udp.EnableBroadcast = true;
        Interlocked.Exchange(ref _lastFreqHz, hamlib.LastFrequencyHz);
        _mode = hamlib.LastMode ?? "";
        _handler = (mhz, mode) =>
        {
            // The event reports MHz, so 14.074 is stored as 14,074,000 Hz. Interlocked keeps the
            // 64-bit write atomic against the loop's read.
            Interlocked.Exchange(ref _lastFreqHz, (long)(mhz * 1_000_000));
            // An empty mode leaves the previous mode in place.
            if (!string.IsNullOrEmpty(mode)) _mode = mode;
        };
        hamlib.FrequencyModeChanged += _handler;

        _cts = new CancellationTokenSource();
        _task = Task.Run(() => PeriodicLoop(_cts.Token));
    }

    public void Stop()
    {
        if (_handler != null && _hamlib != null) _hamlib.FrequencyModeChanged -= _handler;
        _handler = null;
        _hamlib = null;
        _cts?.Cancel();
        // The wait is bounded so Stop can't hang, and any exception from the finished task is
        // swallowed.
        try { _task?.Wait(2000); } catch { }
        _cts = null;
        _task = null;
        _udp?.Dispose();
        _udp = null;
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        Stop();
    }

    // ---------------------------------------------------------------- internals

    private void PeriodicLoop(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested) {
            // The loop waits before each send, so the first message goes out one interval after
            // Start. Cancelling makes Wait throw, which ends the loop.
            try { Task.Delay(_intervalMs, ct).Wait(); } catch { break; }
            long f = Interlocked.Read(ref _lastFreqHz);
            // Nothing is sent until a nonzero frequency is known.
            if (f > 0) Send(f);
        }
    }

    /// <summary>Build the <c>RadioInfo</c> XML for a frequency in Hz.</summary>
    public string BuildXml(long freqHz)
    {
        // Freq is written in tens of Hz: 14,074,000 Hz becomes 1407400. Integer division drops the
        // last digit.
        long tenthsHz = freqHz / 10;
        return "<RadioInfo>\r\n" +
               "    <App>ShackAssistant</App>\r\n" +
               $"    <Freq>{tenthsHz}</Freq>\r\n" +
               "    <Mode>" + Esc(_mode) + "</Mode>\r\n" +
               "    <MyCall>" + Esc(_myCall) + "</MyCall>\r\n" +
               "    <OpCall>" + Esc(_opCall) + "</OpCall>\r\n" +
               "    <RadioName>" + Esc(_radioName) + "</RadioName>\r\n" +
               "    <MyLocator>" + Esc(_locator) + "</MyLocator>\r\n" +
               "    <MyLocation>" + Esc(_location) + "</MyLocation>\r\n" +
               (string.IsNullOrEmpty(_lastWorked) ? "" : "    <Call>" + Esc(_lastWorked) + "</Call>\r\n") +
               "    <contestname>" + Esc(_contest) + "</contestname>\r\n" +
               "</RadioInfo>\r\n";
    }

    private void Send(long freqHz)
    {
        if (_destinations.Count == 0) return;
        // The payload is built once per tick and shared by all destinations.
        byte[] payload = Encoding.UTF8.GetBytes(BuildXml(freqHz));
        foreach (var (host, port) in _destinations) {
            // A failed send to one destination doesn't stop the rest. The null check covers Stop
            // clearing the client while a tick is still finishing.
            try { _udp?.Send(payload, payload.Length, host, port); }
            catch { /* drop */ }
        }
    }

    /// <summary>
    /// The ampersand is replaced first so the entities added afterwards aren't escaped again.
    /// Quotes are left alone, which is valid in element text.
    /// </summary>
    private static string Esc(string s) =>
        s.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");
}
