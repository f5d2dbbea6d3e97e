using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Newtonsoft.Json.Linq;
using ShackAssistant.Models;

namespace ShackAssistant.Helpers.Net;

/// <summary>
/// Talk between copies of this program on the local network.
///
/// Each copy broadcasts a small datagram on UDP every few seconds saying who it is, what it is
/// logging and how many QSOs it holds. A datagram is remembered for a little longer than the
/// beacon period, so a lost packet is ridden over rather than showing as a station leaving and
/// rejoining. There is no handshake.
/// </summary>
public sealed class PeerLink : IDisposable
{
    /// <summary>Default UDP port. Override per install for testing and multi-operator rigs.</summary>
    public const int DefaultPort = 47730;

    /// <summary>Bump whenever the advertisement changes shape. Copies that disagree say so plainly
    /// instead of quietly mislabelling each other in the station list.</summary>
    public const int ProtocolVersion = 1;

    /// <summary>How many seconds between advertisements. Faster than this the network is being
    /// chatty for no benefit - an operator does not change stations in less than this.</summary>
    public const int BeaconSeconds = 5;

    /// <summary>How long a silent copy is remembered before it is taken off the list. Long enough
    /// to ride over an advertisement lost in transit, short enough that a copy that quit without
    /// saying so stops being offered as a station to pair with inside about a minute.</summary>
    public const int ForgetSeconds = 60;

    /// <summary>What one copy says about itself. Everything the other end needs to know is here,
    /// because there is no other channel once the datagram has gone.</summary>
    public sealed record Advert(string LogbookId = "", string Machine = "", string Callsign = "",
                                string Operator = "", string Band = "", string Mode = "",
                                string Contest = "", string Class = "", string Version = "",
                                string FpSerial = "", string FpRules = "", string Definition = "",
                                string Ctd = "",
                                string Holding = "",
                                string Transmitter = "",
                                long Top = 0, int TcpPort = 0, int Qsos = 0, string Utc = "",
                                IReadOnlyDictionary<string, long>? Have = null,
                                bool Bye = false, int Protocol = PeerLink.ProtocolVersion,
                                // The machine its clock is set from, and the sequence number of the
                                // last tick it is known to have made.
                                string ClusterMaster = "", long MasterSeq = 0, string MasterBy = "",
                                // The address of the machine serving the logbook.
                                string ClusterHost = "");

    /// <summary>A copy of this program on another machine, heard on the local network.</summary>
    /// <param name="Says">What that copy said about itself.</param>
    /// <param name="Address">Where the advertisement came from - so they can be reached.</param>
    /// <param name="HeardUtc">When the last advertisement arrived.</param>
    /// <param name="Pairs">Whether it is keeping the same logbook - and so worth pairing with.</param>
    /// <param name="Skew">How far its clock is from this one, in seconds.</param>
    public sealed record Peer(Advert Says, string Address, DateTime HeardUtc, bool Pairs,
                              double Skew = 0)
    {
        /// <summary>Gone quiet - its last word is older than the station timeout.</summary>
        public bool Stale => (DateTime.UtcNow - HeardUtc).TotalSeconds > PeerLink.ForgetSeconds;
    }

    /// <summary>Where a machine stands, for the sub-log indicator: not heard, keeping the same
    /// logbook, or keeping a different one.</summary>
    public Standing Where(string machine)
    {
        // An empty name is never a key in _heard, because Heard drops advertisements with no
        // machine.
        if (machine.Length == 0) return Standing.Unknown;
        lock (_gate)
            return !_heard.TryGetValue(machine, out var p) || p.Stale ? Standing.Unknown
                 : p.Pairs ? Standing.InLogbook : Standing.Apart;
    }

    /// <summary>Why a copy on the network is not level with this one - for the record book,
    /// which otherwise knows only that two callsigns differ. Empty for one that is level or
    /// not heard.</summary>
    public string WhyApartFrom(string machine)
    {
        // Not level and not heard both give "", so the caller cannot tell them apart from the text
        // alone.
        lock (_gate)
            return _heard.TryGetValue(machine, out var p) && !p.Stale && !p.Pairs
                ? WhyApart(_me, p.Says) : "";
    }

    /// <summary>The Net sub-log indicator and push button know three things about a machine, and only
    /// one of those is that it is keeping the same logbook.</summary>
    public enum Standing
    {
        /// <summary>Not heard - or gone long enough that nothing is known either way.</summary>
        Unknown,
        /// <summary>Heard and keeping the same logbook: the green lamp.</summary>
        InLogbook,
        /// <summary>Heard, but keeping a different logbook: the amber lamp. Still reachable - the
        /// push button sends to it - and still shown in the roster. Not pairing is an account of a
        /// logbook's contents, nothing an operator can do, so it may not strand them.</summary>
        Apart,
    }

    /// <summary>Copies heard recently and keeping the same logbook - the ones that may be paired
    /// with.</summary>
    public IReadOnlyList<Peer> Peers()
    {
        // Stale entries are filtered on read rather than removed, so they stay in _heard until the
        // same machine is heard again or says goodbye.
        lock (_gate) return [.. _heard.Values.Where(p => !p.Stale && p.Pairs)];
    }

    /// <summary>Every recently heard copy, paired with this one or not - the basis of the Net
    /// window's roster.</summary>
    public IReadOnlyList<Peer> Everyone()
    {
        lock (_gate) return [.. _heard.Values.Where(p => !p.Stale)];
    }

    /// <summary>Copies heard recently but keeping a different logbook. Kept apart from
    /// Peers() so that a contact is never acted on by a copy logging into another
    /// logbook.</summary>
    public IReadOnlyList<Peer> Strangers()
    {
        lock (_gate) return [.. _heard.Values.Where(p => !p.Stale && !p.Pairs)];
    }

    /// <summary>Every copy heard recently, as the record the log keeps - this one foremost,
    /// then those keeping the same logbook, then the rest, each group by machine name.</summary>
    public IReadOnlyList<NetworkLogStore.Seen> Stations()
    {
        Advert me;
        // Taken under the lock once, so the own row and every WhyApart call below use the same
        // state.
        lock (_gate) me = _me;

        var own = new NetworkLogStore.Seen(me.Machine, me.Callsign, me.Operator, me.Band, me.Mode,
            me.Contest, me.Version, DateTime.UtcNow, me.Holding, me.FpSerial, me.FpRules, me.Definition, LocalAddress(), 0, "", me.Transmitter);

        // OrderByDescending on a bool puts the copies that pair (true) before those that do not.
        return [own, .. Everyone()
            .OrderByDescending(p => p.Pairs).ThenBy(p => p.Says.Machine, StringComparer.OrdinalIgnoreCase)
            .Select(p => new NetworkLogStore.Seen(p.Says.Machine, p.Says.Callsign, p.Says.Operator, p.Says.Band,
                                                  p.Says.Mode, p.Says.Contest, p.Says.Version, p.HeardUtc, p.Says.Holding,
                                                  p.Says.FpSerial, p.Says.FpRules, p.Says.Definition, p.Address, p.Skew,
                                                  p.Pairs ? "" : WhyApart(me, p.Says), p.Says.Transmitter))];
    }

    /// <summary>The address this machine reaches the network from, worked out once. Connecting a
    /// datagram socket sends nothing; it only makes the system choose the outgoing interface.</summary>
    private string LocalAddress()
    {
        if (_local is not null) return _local;
        try {
            using var probe = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            // When beacons are broadcast, the socket is connected toward a routable address
            // instead, because a broadcast target would not pick the interface the network is
            // reached by. The port number plays no part in the choice.
            probe.Connect(new IPEndPoint(Equals(_to, IPAddress.Broadcast) ? new IPAddress(new byte[] { 8, 8, 8, 8 }) : _to, _port));
            // An empty string is cached on failure too, so the probe is never repeated for the
            // life of this object.
            _local = (probe.LocalEndPoint as IPEndPoint)?.Address.ToString() ?? "";
        } catch {
            _local = "";
        }
        return _local;
    }

    /// <summary>This machine as the other copies see it.</summary>
    public Advert Me
    {
        get { lock (_gate) return _me; }
    }

    public int Port => _port;
    private readonly int _port;

    /// <summary>Told when someone joins or leaves, or a copy runs something different.</summary>
    public event Action<string>? Note;

    private readonly object _gate = new();
    private readonly Dictionary<string, Peer> _heard = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// The starting advertisement names only this machine. With no contest it pairs with nobody
    /// until Announce is called.
    /// </summary>
    private Advert _me = new("", LogIdentity.ThisMachine, "", "", "", "", "", "", "", "", "", "", "", "", "", 0, 0, 0, "", null, false);
    /// <summary>
    /// The keys are tags such as "send", "recv", "proto:", "contest:" and "ver:" followed by a
    /// machine name, and each message is given once per key.
    /// </summary>
    private readonly HashSet<string> _said = new(StringComparer.OrdinalIgnoreCase);   // what has been said once already
    private UdpClient? _sock;
    private CancellationTokenSource? _stop;
    private readonly IPAddress _to;
    private IPAddress[]? _targets;       // every place a beacon is sent to, worked out once
    private IPAddress[]? _only;          // the same, when the command line named a host
    private string? _local;

    /// <param name="sendTo">Where beacons go. Broadcast on the local network by default;
    /// «127.0.0.1» for a test, since loopback is safe on every platform.</param>
    public PeerLink(int port = DefaultPort, IPAddress? sendTo = null)
    {
        _port = port;
        _to = sendTo ?? IPAddress.Broadcast;
    }

    /// <summary>Listen for copies and begin advertising this one. Returns false if the port
    /// could not be taken. The port is opened for sharing, so several copies on one host
    /// can bind it.</summary>
    public bool Start()
    {
        lock (_gate) {
            // Starting twice is harmless and reports success.
            if (_sock is not null) return true;
            try {
                var sock = new UdpClient { ExclusiveAddressUse = false, EnableBroadcast = true };
                // ReuseAddress with ExclusiveAddressUse off lets several copies on one host bind
                // the same port. It must be set before Bind.
                sock.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                sock.Client.Bind(new IPEndPoint(IPAddress.Any, _port));
                _sock = sock;
            } catch (Exception e) {
                // It is usually somebody else's copy holding the port.
                AppLogger.App.Exception("Contest network could not start", e);
                Note?.Invoke("The contest network could not open its port: " + e.Message);
                return false;
            }
            // Created only once the bind has worked, so a failed Start leaves nothing to cancel.
            _stop = new CancellationTokenSource();
        }
        _ = Task.Run(() => Listen(_stop.Token));
        _ = Task.Run(() => BeaconLoop(_stop.Token));
        return true;
    }

    /// <summary>Set what goes out in the next advertisement - call again whenever the log the
    /// station is logging into changes, or the band and mode do.</summary>
    public void Announce(Advert a) { lock (_gate) _me = a with { Machine = a.Machine is not "" ? a.Machine : LogIdentity.ThisMachine }; }

    /// <summary>Send an advertisement now, rather than waiting for the next scheduled beacon.</summary>
    public void Beacon()
    {
        Advert a;
        lock (_gate) a = _me with { Utc = UtcNow() };
        Send(a);
    }

    /// <summary>Say goodbye, so the other copies stop listing this one now rather than after the
    /// timeout. The datagram rides on UDP, so a lost goodbye is possible - the timeout is the backstop.</summary>
    public void Leave()
    {
        Advert a;
        lock (_gate) {
            if (_sock is null) return;
            a = _me with { Bye = true, Utc = UtcNow() };
        }
        Send(a);
    }

    /// <summary>Say something to every copy on the network - a QSO just logged, say, so each
    /// station on the intercom writes the same record on its own screen.
    /// Rides the same port as the beacon, because every copy is already listening there;
    /// «x» marks it as a shout, which is what Heard looks for before reading a datagram as an
    /// advertisement.</summary>
    public void Shout(string kind, string body)
    {
        string me;
        lock (_gate) {
            // Before Start or after Dispose there is no socket, so nothing is sent.
            if (_sock is null) return;   // asleep, the same way a beacon is, until the port is open again
            me = _me.Machine;
        }
        var jo = new JObject { ["p"] = ProtocolVersion, ["m"] = me, ["x"] = kind, ["bd"] = body };
        SendRaw(jo.ToString(Newtonsoft.Json.Formatting.None));
    }

    /// <summary>A shout arrived from another copy: kind, its own body, who sent it.</summary>
    public event Action<string, string, string>? Shouted;

    private void Send(Advert say) => SendRaw(Pack(say));

    /// <summary>An advertisement as the datagram carries it.</summary>
    public static string Pack(Advert a)
    {
        var jo = new JObject {
            ["p"] = a.Protocol, ["id"] = a.LogbookId, ["m"] = a.Machine, ["c"] = a.Callsign, ["o"] = a.Operator,
            ["b"] = a.Band, ["d"] = a.Mode, ["t"] = a.Contest, ["k"] = a.Class, ["v"] = a.Version,
            ["fs"] = a.FpSerial, ["fr"] = a.FpRules, ["df"] = a.Definition, ["ud"] = a.Ctd, ["h"] = a.Holding,
            ["st"] = a.Top, ["tp"] = a.TcpPort, ["n"] = a.Qsos, ["u"] = a.Utc.Length > 0 ? a.Utc : UtcNow(),
        };
        if (a.Transmitter.Length > 0) jo["tx"] = a.Transmitter;
        if (a.Bye) jo["bye"] = true;
        // The master fields go out only alongside a sequence above zero. At zero, the receiver's
        // Num gives 0 and Str gives "", which read the same as sent.
        if (a.MasterSeq > 0) {
            jo["cm"] = a.ClusterMaster;
            jo["cq"] = a.MasterSeq;
            jo["cb"] = a.MasterBy;
        }
        if (a.ClusterHost.Length > 0) jo["ch"] = a.ClusterHost;
        if (a.Have is { Count: > 0 } have) {
            var hv = new JObject();
            foreach (var (key, value) in have) hv[key] = value;
            jo["hv"] = hv;
        }
        return jo.ToString(Newtonsoft.Json.Formatting.None);
    }

    /// <summary>Read a shout: true with its kind, body and sender when the datagram is one.</summary>
    private static bool Shout_(string json, out string kind, out string body, out string from)
    {
        kind = body = from = "";
        try {
            var jo = JObject.Parse(json);
            var x = jo["x"]?.ToString();
            if (string.IsNullOrEmpty(x)) return false;
            // The version is compared as text, so a "p" sent as a string still matches the same
            // number.
            if (jo["p"]?.ToString() != ProtocolVersion.ToString(CultureInfo.InvariantCulture)) return false;
            kind = x;
            body = jo["bd"]?.ToString() ?? "";
            from = jo["m"]?.ToString() ?? "";
            // A shout naming no sender is not treated as one. Unpack then sees it, and because it
            // carries "m" and "p", it is read as an advertisement with an empty machine and
            // dropped there.
            return from.Length > 0;
        } catch {
            return false;
        }
    }

    /// <summary>An advertisement read back from a datagram; null when it is not one.</summary>
    public static Advert? Unpack(string json)
    {
        try {
            var jo = JObject.Parse(json);
            // "m" and "p" are the only keys required. Every other field falls back to "" or 0
            // through Str and Num, so an older or sparser sender still reads.
            if (jo["m"] is null || jo["p"] is null) return null;

            Dictionary<string, long>? have = null;
            if (jo["hv"] is JObject hv) {
                have = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
                // Entries whose value is not an integer are skipped rather than failing the whole
                // advertisement.
                foreach (var prop in hv.Properties())
                    if (long.TryParse(prop.Value?.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var n))
                        have[prop.Name] = n;
            }

            var bye = jo["bye"];
            return new Advert(Str(jo, "id"), Str(jo, "m"), Str(jo, "c"), Str(jo, "o"), Str(jo, "b"), Str(jo, "d"),
                              Str(jo, "t"), Str(jo, "k"), Str(jo, "v"), Str(jo, "fs"), Str(jo, "fr"), Str(jo, "df"),
                              Str(jo, "ud"), Str(jo, "h"), Str(jo, "tx"), Num(jo, "st"), (int)Num(jo, "tp"),
                              (int)Num(jo, "n"), Str(jo, "u"), have,
                              bye is not null && bye.Type == JTokenType.Boolean && bye.Value<bool>(),
                              (int)Num(jo, "p"), Str(jo, "cm"), Num(jo, "cq"), Str(jo, "cb"), Str(jo, "ch"));
        } catch {
            return null;
        }
    }

    private static string Str(JObject o, string k) => o[k]?.ToString() ?? "";

    private static long Num(JObject o, string k) =>
        long.TryParse(o[k]?.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : 0;

    private static string UtcNow() => DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);

    /// <summary>How far the other copy's clock is from this one, in seconds; 0 when it did not say.</summary>
    private static double SkewOf(Advert a)
    {
        if (a.Utc.Length == 0) return 0;
        // AssumeUniversal with AdjustToUniversal keeps the parsed time as UTC, to compare with
        // DateTime.UtcNow.
        if (!DateTime.TryParseExact(a.Utc, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture,
                                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var then))
            return 0;
        // A positive skew means the other clock is ahead. The figure includes the transit and the
        // one-second truncation of the format, so small values mean nothing.
        return (then - DateTime.UtcNow).TotalSeconds;
    }

    /// <summary>Broadcast goes to the LAN, but some operators run a managed switch or VPN
    /// that drops it while passing directed packets. So the advertisement goes out as
    /// broadcast and as a directed send on each local network - a copy cannot tell which one
    /// reached it, and does not need to.</summary>
    private void SendRaw(string json)
    {
        try {
            var data = Encoding.UTF8.GetBytes(json);
            lock (_gate) {
                // Sending under _gate keeps Dispose from closing the socket during the loop. Once
                // the socket is gone, _sock? turns the sends into nothing.
                foreach (var target in Targets())
                    _sock?.Send(data, data.Length, new IPEndPoint(target, _port));
            }
        } catch (Exception e) {
            // Logged and noted only on the first failure, so a beacon failing every five seconds
            // does not flood the log.
            if (_said.Add("send")) { AppLogger.App.Exception("Contest network beacon", e); Note?.Invoke("Beacon could not be sent: " + e.Message); }
        }
    }

    private IPAddress[] Targets()
    {
        // If the command line said where beacons go, they go there - and nowhere else. A host named
        // by hand on a managed switch wants exactly that host; sending it the broadcast as well only
        // obliges that switch to drop the datagram a second time. Nor does a named host get this
        // machine's own netmask addresses added, since those are where broadcast travels on, which
        // is just the problem again in another shape.
        if (!Equals(_to, IPAddress.Broadcast))
            return _only ??= [_to];

        if (_targets is not null) return _targets;
        // 255.255.255.255 only reaches the local segment as managed, so besides that the
        // directed broadcast of every IPv4 network this machine is sitting on.
        var addrs = new List<IPAddress> { IPAddress.Broadcast };
        try {
            foreach (var nic in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces()) {
                if (nic.OperationalStatus != System.Net.NetworkInformation.OperationalStatus.Up) continue;
                foreach (var ua in nic.GetIPProperties().UnicastAddresses) {
                    if (ua.Address.AddressFamily != AddressFamily.InterNetwork || ua.IPv4Mask is null) continue;
                    var ip = ua.Address.GetAddressBytes();
                    var mask = ua.IPv4Mask.GetAddressBytes();
                    if (mask.Length != 4) continue;
                    var directed = new byte[4];
                    for (var i = 0; i < 4; i++) directed[i] = (byte)(ip[i] | ~mask[i]);
                    var candidate = new IPAddress(directed);
                    // Two adapters on one network would otherwise give the same target twice and
                    // double every datagram sent there.
                    if (!addrs.Contains(candidate)) addrs.Add(candidate);
                }
            }
        } catch (Exception e) { AppLogger.App.Exception("Contest network addresses", e); }
        // Worked out once and cached, so an adapter that comes up later is not added until a new
        // PeerLink is made.
        return _targets = [.. addrs];
    }

    private async Task BeaconLoop(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested) {
            Beacon();
            try { await Task.Delay(TimeSpan.FromSeconds(BeaconSeconds), ct); }
            catch { break; }
        }
    }

    private async Task Listen(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested) {
            UdpReceiveResult got;
            try { got = await _sock!.ReceiveAsync(ct); }
            catch (OperationCanceledException) { break; }
            catch (ObjectDisposedException) { break; }
            catch (Exception e) {
                // A plain return here would let any transient "ICMP port unreachable" surfaced by
                // Windows silently stop receiving. Log the first error and back off briefly so a
                // hot error loop does not spam.
                if (_said.Add("recv")) AppLogger.App.Exception("Contest network listen", e);
                // Waits one second between receive errors. The cancellation token still ends the
                // wait, so Dispose is not held up.
                try { await Task.Delay(1000, ct); }
                catch { break; }
                continue;
            }
            // The sender's address comes from the datagram, not from anything it says about
            // itself.
            try { Heard(Encoding.UTF8.GetString(got.Buffer), got.RemoteEndPoint.Address.ToString()); }
            catch { /* a malformed datagram is nobody's business */ }
        }
    }

    /// <summary>Hand one datagram to its handler.</summary>
    public void Heard(string json, string address)
    {
        // Shouts are checked first because they carry "p" and "m" like an advertisement, and
        // Unpack would otherwise accept them as one.
        if (Shout_(json, out var kind, out var body, out var from)) {
            // One's own shout arrives back, for the same reason one's own beacon does.
            bool paired;
            string self;
            lock (_gate) {
                self = _me.Machine;
                // Whether the sender pairs is read from what was last heard, so a shout from a
                // copy not yet beaconed, or gone stale, is dropped.
                paired = _heard.TryGetValue(from, out var h) && !h.Stale && h.Pairs;
            }
            // A shout comes back on the broadcast like one's own beacon does. The comparison is
            // case-insensitive, like the machine keys in _heard.
            if (Eq(from, self)) return;

            // Only a copy heard recently and keeping the same logbook is listened to.
            if (paired) Shouted?.Invoke(kind, body, from);
            return;
        }

        var says = Unpack(json);
        if (says is null || says.Machine.Length == 0) return;

        Advert me;
        lock (_gate) me = _me;
        if (Eq(says.Machine, me.Machine)) return;   // one's own beacon, arriving by way of the broadcast

        // Checked before SameLogbook, which also compares protocols, so a mismatch gets its own
        // message and is never stored as a stranger.
        if (says.Protocol != ProtocolVersion) {
            // Apples and oranges - but said once, not every five seconds for ever.
            if (_said.Add("proto:" + says.Machine)) Note?.Invoke($"{says.Machine} speaks contest-network version {says.Protocol}, this one speaks {ProtocolVersion} - they cannot work together.");
            return;
        }

        var together = SameLogbook(me, says);

        lock (_gate) {
            if (says.Bye) {
                // The single & makes sure Remove runs even when the logbooks differ, so a
                // stranger's goodbye still clears it. Only a copy keeping the same logbook is
                // announced as leaving.
                if (_heard.Remove(says.Machine) & together) Note?.Invoke(says.Machine + " left the contest network.");
                // The version note is forgotten on leaving, so a copy that rejoins on a different
                // version is reported again.
                _said.Remove("ver:" + says.Machine);
                return;
            }

            // Heard is remembered even when the logbooks differ, but not offered as a station to
            // pair with - see Peers() and Strangers().
            var fresh = !_heard.ContainsKey(says.Machine) || _heard[says.Machine].Stale;
            // Each advertisement replaces the whole entry, so Pairs and Skew always reflect the
            // latest word and the latest own state.
            _heard[says.Machine] = new(says, address, DateTime.UtcNow, together, SkewOf(says));
            if (fresh && together) Note?.Invoke($"{says.Machine} joined the contest network ({says.Callsign}, {says.Contest}).");
        }

        // Two copies under the same callsign but with a different contest or definition: said
        // once, naming both, and neither as the culprit.
        var measure = me.Contest.Length > 0 ? me : null;
        // Only copies under the same callsign are reported. A different call is a different
        // station, not a mistake to warn about.
        if (!together && measure is not null && says.Contest.Length > 0 && Eq(measure.Callsign, says.Callsign)) {
            if (!Eq(measure.Contest, says.Contest) || !SameCtd(measure, says)) {
                if (_said.Add("contest:" + says.Machine))
                    Note?.Invoke($"Your contest is {Label(measure)}, but station {says.Machine} is logging " +
                                 $"using {Label(says)} - so nothing travels between them. Open the same contest " +
                                 "logbook on both machines, with the same definition loaded.");
            }
        }

        // The version difference is reported only between copies keeping the same logbook, once
        // per machine until that machine leaves.
        if (together && says.Version.Length > 0 && me.Version.Length > 0 && !Eq(says.Version, me.Version) && _said.Add("ver:" + says.Machine))
            Note?.Invoke($"{says.Machine} runs {says.Version} where this machine runs {me.Version}.");
    }

    // --- The agreement check -------------------------------------------------
    //
    // «Are our machines keeping the same logbook» must mean «the logbook», not
    // «the logbook AND every program state that happens to travel with it». A
    // Band or Mode difference is not a different logbook: the contact being
    // logged travels by PUSH, not via this beacon, so comparing them could
    // only ever hide an unspent push behind the wrong arrows.

    /// <summary>Two copies keep the same logbook when they speak the same protocol and are alike
    /// in the sense of Likeness.</summary>
    public static bool SameLogbook(Advert mine, Advert his) => mine.Protocol == his.Protocol && Likeness(mine, his);

    /// <summary>Would the two copies keep the same logbook - the identity the Net question asks about,
    /// deliberately NOT Band and Mode: those travel with each contact by push, so a difference in
    /// them is the knowledge being in transit, not two separate logbooks.</summary>
    public static bool Likeness(Advert mine, Advert his) =>
        mine.Contest.Length > 0 && Eq(mine.Contest, his.Contest)
        && Eq(mine.Callsign, his.Callsign)
        && SameCtd(mine, his);

    /// <summary>Definitions differ only when both copies name one: a copy that has not said which
    /// definition it loaded is taken to agree.</summary>
    private static bool SameCtd(Advert mine, Advert his) =>
        mine.Ctd.Length == 0 || his.Ctd.Length == 0 || Eq(mine.Ctd, his.Ctd);

    // Case-insensitive throughout: a case difference is never a different logbook.
    private static bool Eq(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    /// <summary>What a station has holding no callsign logs under ("", or "none"), spelt one way.</summary>
    private static string Named(string s) => s.Length > 0 ? s : "none";

    /// <summary>A station's event written with its definition's file name, where the two differ - a
    /// definition installed as one name and entered under another is one definition, and the record
    /// book should not say otherwise.</summary>
    private static string Label(Advert a) => a.Ctd.Length > 0 && !Eq(a.Ctd, a.Contest) ? $"{a.Contest} ({a.Ctd})" : a.Contest;

    /// <summary>Why two copies whose logbooks are apart are apart - read in what they said about
    /// themselves, the only place the record has.</summary>
    public static string WhyApart(Advert mine, Advert his)
    {
        // The order of the checks follows Likeness, so the first difference found is the reason
        // given. "Another program version" is left when all three agree, which means only the
        // protocol differs.
        if (his.Contest.Length == 0) return "no contest";
        return Eq(mine.Contest, his.Contest)
            ? Eq(mine.Callsign, his.Callsign)
                ? SameCtd(mine, his) ? "another program version" : $"another definition ({his.Ctd})"
                : $"another station call ({Named(his.Callsign)})"
            : $"another contest ({his.Contest})";
    }

    /// <summary>Say goodbye, stop listening and advertising, and let the port go.</summary>
    public void Dispose()
    {
        // Leave returns early when there is no socket, so disposing a link that never started
        // sends nothing.
        try { Leave(); } catch { /* leaving is a courtesy */ }

        CancellationTokenSource? stop;
        UdpClient? sock;
        // The fields are cleared under the lock, so a second Dispose finds nothing left to close.
        lock (_gate) {
            stop = _stop;
            sock = _sock;
            _stop = null;
            _sock = null;
        }
        try {
            // Cancelling ends both loops. Disposing the socket also ends a pending receive through
            // ObjectDisposedException.
            stop?.Cancel();
            stop?.Dispose();
        } catch { /* already stopping */ }
        try { sock?.Dispose(); } catch { /* already closed */ }
    }
}
