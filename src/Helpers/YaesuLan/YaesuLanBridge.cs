using System.Net;
using System.Net.Sockets;

namespace ShackAssistant.Helpers.YaesuLan;

/// <summary>
/// A TCP server on 127.0.0.1 that relays CAT commands between a local client and a Yaesu radio
/// reached through the SCU-LAN10 LAN remote.
/// </summary>
public sealed partial class YaesuLanBridge : IDisposable
{
    private readonly ScuConfig _cfg;
    private readonly TcpListener _listener;
    private TcpClient? _client;
    private volatile ScuSession? _session;
    private volatile bool _stop;
    // The frequency the radio last pushed, kept so reading it costs no LAN round trip.
    private long _operatingHz;
    private ScuRemote? _remote;
    private ScuAudio? _audio;

    /// <summary>The operating frequency the radio last reported over the LAN, in Hz, or zero.</summary>
    public long OperatingHz => Interlocked.Read(ref _operatingHz);

    private volatile bool _vfoB;

    /// <summary>The selected VFO is VFO B (<c>VS1</c>).</summary>
    internal bool VfoB => _vfoB;

    private int _unasked;

    /// <summary>Lines written to the trace this session.</summary>
    private int _traceLines;

    /// <summary>The trace stops here and says so, exactly once, so a long session does not
    /// grow the log without end.</summary>
    private const int TraceMax = 3000;

    private void Trace(string line)
    {
        if (++_traceLines > TraceMax)
            return;
        AppLogger.Hamlib.Info($"SCU-LAN10 CAT {line}"
            + (_traceLines == TraceMax ? "   [trace full, no more lines this session]" : ""));
    }

    /// <summary>How long a command sent to the radio waits for its answer, in milliseconds.</summary>
    public const int AskMs = 2000;
    private readonly ManualResetEventSlim _up = new(false);
    private readonly CancellationTokenSource _cts = new();
    private readonly object _lock = new();
    private readonly List<(string CatKey, string Cmd, long At, bool Swapped, Action<string>? Answer)> _asked = [];
    private readonly HashSet<string> _tracedCmd = new HashSet<string>();
    private readonly Dictionary<string, string> _lastAnswer = new();
    private readonly Dictionary<string, long> _lastNoisy = new();
    /// <summary>Why the last attempt to reach the radio did not get there, exactly as the radio or
    /// the OS phrased it; cleared once it is up.</summary>
    public string LastError { get; private set; } = "";

    public YaesuLanBridge(ScuConfig cfg)
    {
        _cfg = cfg;
        // Port 0 lets the OS pick a free port, and only this machine can connect.
        _listener = new TcpListener(IPAddress.Loopback, 0);
        // A backlog of one pending connection is enough, because every new client replaces the
        // previous one.
        _listener.Start(1);
        // The chosen port is known only once Start has bound the socket.
        Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        new Thread(AcceptLoop) { IsBackground = true, Name = "SCU-LAN10 bridge" }.Start();
        _ = Task.Run(SessionLoop);
    }

    /// <summary>The loopback port the bridge listens on.</summary>
    public int Port { get; }
    public string Path => $"127.0.0.1:{Port}";
    public bool WaitUp(TimeSpan timeout)
    {
        try
        {
            // Returns false on timeout, and also once Dispose cancels the token.
            return _up.Wait(timeout, _cts.Token);
        }
        catch (OperationCanceledException)
        {
            return false;
        }
    }


    private async Task SessionLoop()
    {
        string lastSaid = "";
        while (!_stop)
        {
            var s = new ScuSession(_cfg);
            // Continuations run asynchronously, so the teardown below never runs on the thread
            // that raised Lost. TrySetResult ignores any later Lost.
            var lost = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            s.Lost += why => lost.TrySetResult(why);
            s.CatReceived += FromRadio;
            AppLogger.Hamlib.Info($"SCU-LAN10: logging in to {_cfg}");
            string? err = await s.OpenAsync().ConfigureAwait(false);
            // Dispose may have run during the login. Nobody else holds this session, so it is
            // disposed here.
            if (_stop)
            {
                s.Dispose();
                break;
            }
            if (err != null)
            {
                s.Dispose();
                LastError = err;
                // A repeated failure is logged once. Retries continue every 3 s without logging.
                if (err != lastSaid)
                    AppLogger.Hamlib.Warn($"SCU-LAN10: {err}");
                lastSaid = err;
                // Say so once and then let it be.
                try { await Task.Delay(3000, _cts.Token).ConfigureAwait(false); }
                catch (OperationCanceledException) { break; }
                continue;
            }
            lastSaid = "";
            LastError = "";
            // The session is published before _up is set, so a WaitUp caller finds it non-null.
            _session = s;
            _up.Set();
            var remote = new ScuRemote(this, _cfg);
            s.ScopeReceived += remote.OnScope;
            _remote = remote;
            var audio = new ScuAudio(s, _cfg);
            _audio = audio;
            // Teardown undoes setup in reverse: audio and remote go before the session they were
            // built on.
            string why = await lost.Task.ConfigureAwait(false);
            _audio = null;
            audio.Dispose();
            _remote = null;
            remote.Dispose();
            _up.Reset();
            _session = null;
            s.Dispose();
            if (_stop)
                break;
            LastError = why;
            AppLogger.Hamlib.Warn($"SCU-LAN10: {why} - logging in again");
            try { await Task.Delay(1000, _cts.Token).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
        }
    }

    private void AcceptLoop()
    {
        while (!_stop)
        {
            TcpClient c;
            // This call blocks. Dispose stops the listener to break it, and _stop then ends the
            // loop. Any other failure just accepts again.
            try { c = _listener.AcceptTcpClient(); }
            catch (Exception ex) when (ex is SocketException or ObjectDisposedException or InvalidOperationException)
            {
                if (_stop)
                    break;
                continue;
            }
            c.NoDelay = true;
            // One rig bridge: a new arrival replaces whoever was there.
            var old = Interlocked.Exchange(ref _client, c);
            try { old?.Close(); } catch { }
            new Thread(() => ReadLoop(c)) { IsBackground = true, Name = "SCU-LAN10 bridge read" }.Start();
        }
    }

    /// <summary>A frequency arriving from the radio, kept without a round trip. Only the VFO that
    /// is selected is the operating frequency: VFO B answers <c>FB</c>.</summary>
    private void TakeFrequency(string m)
    {
        // Only FA or FB followed by a digit is accepted, at least 5 characters long.
        if (m.Length < 5 || m[0] != 'F' || m[1] != 'A' && m[1] != 'B' || !char.IsDigit(m[2]))
            return;
        // A frequency for the VFO that is not selected leaves OperatingHz alone.
        if (m[1] == 'B' != _vfoB)
            return;
        // The final character, the terminator, is dropped: "FA014074000;" gives 14074000 Hz. Zero
        // is never stored.
        if (long.TryParse(m.AsSpan(2, m.Length - 3), out long hz) && hz > 0)
            Interlocked.Exchange(ref _operatingHz, hz);
    }

    /// <summary>Sends a CAT query to the radio and remembers it, so that its answer can be handed
    /// to <paramref name="answer"/>.</summary>
    internal void Ask(string cat, Action<string> answer)
    {
        var s = _session;
        // With no live session the query is dropped, and answer is never called.
        if (s == null || !s.IsUp || cat.Length < 3)
            return;
        lock (_lock)
            _asked.Add((cat.TrimEnd(';'), cat, Environment.TickCount64, false, answer));
        s.SendCat(cat);
    }

    /// <summary>The application telling the radio something, such as a change of the selected VFO.
    /// Written straight out and not waited on for an answer.</summary>
    internal void Tell(string cat)
    {
        var s = _session;
        if (s == null || !s.IsUp)
            return;
        lock (_lock)
        {
            // Tracks "VS0;" or "VS1;" so TakeFrequency and the MD swap follow the selected VFO.
            if (cat.Length == 4 && cat.StartsWith("VS", StringComparison.Ordinal) && cat[2] is '0' or '1')
                _vfoB = cat[2] == '1';
            Trace($">> {cat}  (panel)");
        }
        s.SendCat(cat);
    }

    /// <summary>Cadence: the metering fields and the main dial. These are traced once each, not on
    /// every line.</summary>
    private static readonly string[] Noisy = { "FA", "FB", "IF", "OI", "RM", "SM" };

    /// <summary>Swaps <c>MD0</c> and <c>MD1</c>, leaving every other command as it is.</summary>
    public static string SwapMd(string s) =>
        s.Length >= 3 && s.StartsWith("MD", StringComparison.Ordinal) && s[2] is '0' or '1'
            ? "MD" + (s[2] == '0' ? '1' : '0') + s[3..]
            : s;

    private void ToRadio(string cat)
    {
        var s = _session;
        if (s == null || !s.IsUp)
            return;
        if (cat.Length >= 3)
        {
            // The key is the two-letter command name.
            string key = cat.Substring(0, 2);
            lock (_lock)
            {
                if (cat.Length == 4 && key == "VS" && cat[2] is '0' or '1')
                    _vfoB = cat[2] == '1';
                // With VFO B selected in relative mode, a mode command is meant for the selected VFO,
                // so MD0 and MD1 are swapped before they go out.
                bool swapped = _cfg.RelativeMode && _vfoB && key == "MD"
                    && cat.Length >= 4 && cat[2] is '0' or '1';
                if (swapped)
                {
                    string was = cat;
                    cat = SwapMd(cat);
                    // Each swap is traced the first time it happens. A longer command, one that
                    // carries a value, is traced every time.
                    if (_tracedCmd.Add("swap " + was) || cat.Length > 4)
                        Trace($">> {was} sent as {cat} (VFO-B selected: MD0 is the selected VFO)");
                }
                // Records the command as the client sent it, with the swapped flag.
                _asked.Add((key, swapped ? SwapMd(cat) : cat, Environment.TickCount64, swapped, null));
                // An outgoing set such as "FA014074000;" updates OperatingHz at once. A bare query
                // like "FA;" is too short to count.
                TakeFrequency(cat);
                // Every command traced once, then again only if it is not one of the cadence fields.
                bool notice = cat.Length > 4 && !Noisy.Contains(key);
                if (_tracedCmd.Add(cat) || notice)
                    Trace($">> {cat}");
            }
        }
        s.SendCat(cat);
    }

    public void Dispose()
    {
        if (_stop)
            return;
        _stop = true;
        // Cancelling ends SessionLoop's delays and any WaitUp in progress.
        _cts.Cancel();
        // Stopping the listener unblocks AcceptTcpClient.
        try { _listener.Stop(); } catch { }
        try { _client?.Close(); } catch { }
        _audio?.Dispose();
        _audio = null;
        _remote?.Dispose();
        _remote = null;
        _session?.Dispose();
        _up.Reset();
    }

}
