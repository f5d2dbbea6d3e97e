using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using ShackAssistant.Forms;
using ShackAssistant.Helpers;
using ShackAssistant.Helpers.Net;
using ShackAssistant.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using static ShackAssistant.Helpers.Net.PeerSync;

namespace ShackAssistant;

public partial class MainForm
{
    /// <summary>
    /// Keep this machine's place in the network logbook up to date. It joins while a contest
    /// logbook is in use and leaves when one is not. Safe to call at any time.
    /// </summary>
    private void UpdateContestNetworkNow()
    {
        bool want = _logbook.IsContestLog && Contest.On;
        if (want && _peers == null)
        {
            var link = new PeerLink(47730, null);
            link.Note += line => { AppLogger.App.Info("Contest network: " + line); _notes.Say(line, false); };
            // If Start fails, the link is disposed and _peers stays null, so the next call tries
            // again.
            if (link.Start())
            {
                _peers = link;
                _sync = new PeerSync(AnswerPeer);
                _sync.Note += line => { AppLogger.App.Info("Contest network: " + line); _notes.Say(line, false); };
                _sync.Start();
                StartClusterMaster(link);
                link.Shouted += (kind, body, from) =>
                {
                    if (kind == ShoutMaster || kind == ShoutWhoMaster)
                    {
                        // BeginInvoke needs a window handle. Without one, the shout is dropped
                        // rather than handled here.
                        if (!IsHandleCreated) return;
                        try { BeginInvoke(new Action(() => HeardMasterShout(kind, body))); }
                        catch { /* closing */ }
                        return;
                    }
                    if (kind == ShoutSpot)
                    {
                        // The dispatcher: this is what moves a master's spots onto a slave's form.
                        if (!IsHandleCreated) return;
                        try { BeginInvoke(new Action(() => HeardSpot(body, from))); }
                        catch { /* closing */ }
                        return;
                    }
                    if (kind != ShoutChange) return;
                    // The change body is unpacked here, before reaching the screen's thread. Empty
                    // or unreadable bodies go no further.
                    var shared = UnpackAnswer(body);
                    var heard = shared?.Changes;
                    if (heard == null || heard.Count == 0 || !IsHandleCreated) return;
                    // On the screen's own thread, the one that owns it.
                    try { BeginInvoke(new Action(() => TakeFromElsewhere(heard, from, true))); }
                    catch { /* closing */ }
                };
                // Start from this machine's own highest sequence already in the logbook, so only
                // changes made after joining are shouted. It is zero when the logbook holds none
                // of this machine's changes.
                _shouted = LogSync.Have(_logbook).TryGetValue(LogIdentity.ThisMachine, out var mine) ? mine : 0;
                NoteSerialTop();
                PushPeerAdvert();
                _peerTick ??= new System.Windows.Forms.Timer { Interval = PeerTickMs };
                // The timer is kept across leaving and rejoining. Removing the handler before
                // adding it stops a rejoin from attaching it twice, which would run every tick
                // twice.
                _peerTick.Tick -= PeerTick_Tick;
                _peerTick.Tick += PeerTick_Tick;
                _peerTick.Start();
                // This restarts the fifteen-second grace that ClusterRoleLine gives an unheard
                // master. It also clears the flags for reporting silence.
                _netUpAt = DateTime.UtcNow;
                _heardSomeone = false;
                _saidDeaf = false;
                AppLogger.App.Info("Contest network on, port " + link.Port);
            }
            else link.Dispose();
        }
        else if (!want && _peers != null)
        {
            // The order matters. _peers is cleared first, so the tick and the shout handlers find
            // no link from here on. _cluster is cleared before ApplyClusterRole, so the spot
            // window shows Free at once.
            var leaving = _peers;
            _peers = null;
            // A master is a master only where there is a network to be master of - and the
            // colours say so as soon as the network stops.
            _cluster = null;
            ApplyClusterRole();
            var leavingSync = _sync;
            _sync = null;
            _shared = null;
            _asked.Clear();
            _shouted = 0;
            _peerTick?.Stop();
            try { leavingSync?.Dispose(); } catch { }
            // The link is disposed on a worker, and the screen's thread does not wait for it.
            Task.Run(() => leaving.Dispose());
            AppLogger.App.Info("Contest network off");
        }
    }

    /// <summary>Announce what the network shows about transmitters - the same text every time it
    /// is checked; and silence when there is nothing new, because two seconds is a long time to
    /// be telling somebody something they already know.</summary>
    private void NoteTransmitterClash(PeerLink peers)
    {
        string now = TransmitterRule.ClashNote(
            TransmitterRule.Clash(from r in peers.Stations() where r.Sharing select (r.Machine, r.Transmitter)));
        // Comparing against the last text said keeps an unchanged clash from being announced every
        // two seconds.
        if (now == _saidClash) return;
        _saidClash = now;
        if (now.Length > 0) Say(now, true);
        else Say("Transmitter numbers are unique again.", false);
    }

    private void PeerTick_Tick(object sender, EventArgs e)
    {
        var peers = _peers;
        if (peers != null)
        {
            foreach (var p in peers.Peers())
            {
                // A Holding that is not an integer counts as 0.
                _serials.Heard(p.Says.Machine, long.TryParse(p.Says.Holding, System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out var n) ? n : 0);
                _serials.HeardTop(p.Says.Machine, p.Says.Top);
            }
            // Machines no longer listed among the peers are dropped from the serial tracker.
            _serials.OnlyThese(peers.Peers().Select(p => p.Says.Machine));
            NoteIfNobodyIsHeard(peers);
            NoteTransmitterClash(peers);
            var cm = _cluster;
            if (cm != null)
            {
                // A MasterSeq of 0 means that peer reports no choice, so only positive ones are
                // passed on.
                foreach (var p in peers.Peers())
                    if (p.Says.MasterSeq > 0) cm.Heard(p.Says.ClusterMaster, p.Says.MasterSeq, p.Says.MasterBy);
                cm.Present(peers.Peers().Select(p => p.Says.Machine));
            }
            ApplyClusterRole();
            if (Contest.On && !Contest.HasReservation)
            {
                // A fresh start has not yet asked the station with the log. Put some serial on
                // the dialog at once - the question will correct it the moment the answer comes.
                Contest.ProvisionalFromLog();
                RefreshSentExchange();
            }
        }
        // These four run on every tick, whether or not the network is up.
        ShareLogbook();
        PushPeerAdvert();
        AskWhoeverIsAhead();
        JoinIfAsked();
    }

    private void ShoutMyChanges()
    {
        NoteSerialTop();
        var peers = _peers;
        // Without a logbook id, nothing is shouted and _shouted does not move.
        if (peers == null || !_logbook.IsContestLog || _logbook.LogbookId.Length == 0) return;
        // Each change is shouted on its own. _shouted only ever moves up, so a change with a lower
        // sequence cannot pull it back and cause repeats.
        var fresh = LogSync.Since(_logbook, LogIdentity.ThisMachine, _shouted);
        if (fresh.Count == 0) return;
        foreach (var change in fresh)
        {
            peers.Shout(ShoutChange, Pack(new Answer(new[] { change })));
            if (change.Seq > _shouted) _shouted = change.Seq;
        }
        PushPeerAdvert();
        // Beaconing right after the advert carries the new top now instead of at the next tick.
        peers.Beacon();
    }

    /// <summary>
    /// What names the log behind a station - the part of a file's name before its
    /// extension. This is what the cluster names its log by.
    /// </summary>
    internal static string CtdKey(string sourceFile) =>
        !string.IsNullOrEmpty(sourceFile) ? Path.GetFileNameWithoutExtension(sourceFile) : "";

    /// <summary>
    /// Remember the highest serial on this computer's logbook. Safe to call at any time.
    /// </summary>
    private void NoteSerialTop()
    {
        if (!Contest.On || Contest.Current is not { } cur) return;
        long top = 0;
        // If the logbook holds no serial, top stays 0 and nothing is recorded.
        foreach (var s in SerialsInLog(cur.SendTemplate)) if (s > top) top = s;
        if (top > 0) _serials.KnownTop(top);
    }

    // ---- Cluster master (one station hears the other sites and shares them around) ---

    /// <summary>
    /// Which key in the cluster master section names the log this machine is looking at - the
    /// log and the contest together, so switching contests picks the last master chosen for that one.
    /// </summary>
    private string ClusterMasterKey()
    {
        // Example: contest "ab-1", call "x9y", file "c:\d\e.f" gives "ab-1|x9y|e", which becomes
        // "AB_1_X9Y_E". Names differing only in case or punctuation share a key.
        string raw = $"{Contest.Name}|{_settings.StationCallsign}|{CtdKey(Contest.Current?.SourceFile)}";
        var key = new System.Text.StringBuilder(raw.Length);
        foreach (char ch in raw.ToUpperInvariant())
            key.Append(char.IsLetterOrDigit(ch) ? ch : '_');
        return key.ToString();
    }

    private void StartClusterMaster(PeerLink link)
    {
        var cm = new ClusterMaster(LogIdentity.ThisMachine);
        cm.Note += (text, loud) => Say(text, loud);
        cm.Changed += () =>
        {
            // The answer to "who is the cluster master" has to survive being restarted - the taker
            // chose that one, and nobody should have to choose it again tomorrow morning.
            string key = ClusterMasterKey();
            // The sequence is stored only while this machine is master. Any other outcome removes
            // the key, so a restart does not claim a master it no longer is.
            if (cm.IAmMaster) _settings.Set(ClusterMasterSection, key, cm.Seq.ToString(System.Globalization.CultureInfo.InvariantCulture));
            else _settings.RemoveKey(ClusterMasterSection, key);
            try { _settings.Save(); }
            catch (Exception ex) { AppLogger.App.Exception("cluster master save", ex); }
            PushPeerAdvert();
            try { _peers?.Beacon(); } catch { /* closing */ }     // otherwise the others would not hear until the next tick
            ApplyClusterRole();
        };
        _cluster = cm;
        // The choice made last time is read BEFORE asking - the network's answer is the one
        // an agreement has to come from, and it sets the sequence number the first choice after
        // this one needs to be above.
        if (long.TryParse(_settings.Get(ClusterMasterSection, ClusterMasterKey(), ""),
                System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out long heldSeq))
            cm.Restore(heldSeq);
        // Any master on the network answers this through HeardMasterShout.
        try { link.Shout(ShoutWhoMaster, "{}"); } catch { /* not on a network */ }
    }

    private void HeardMasterShout(string kind, string body)
    {
        var cm = _cluster;
        if (cm == null) return;
        if (kind == ShoutWhoMaster)
        {
            if (cm.IAmMaster) ShoutClusterMaster();     // tell the one that just asked
            return;
        }
        try
        {
            var o = JObject.Parse(body);
            // Missing fields become "", 0 and "", and are left for cm.Heard to judge.
            cm.Heard((string)o["m"] ?? "", (long?)o["q"] ?? 0, (string)o["b"] ?? "");
        }
        catch { /* not one of ours */ }
    }

    private void ShoutClusterMaster()
    {
        var link = _peers;
        var cm = _cluster;
        // A sequence of 0 or less means no master has been chosen yet, so there is nothing to
        // announce.
        if (link == null || cm == null || cm.Seq <= 0) return;
        var o = new JObject { ["m"] = cm.Master, ["q"] = cm.Seq, ["b"] = cm.By };
        try { link.Shout(ShoutMaster, o.ToString(Formatting.None)); } catch { /* closing */ }
    }

    /// <summary>
    /// From Station Setup. False when there is no network to be master of - the caller
    /// knows, and says so.
    /// </summary>
    private bool ChooseClusterMaster(string machine)
    {
        var cm = _cluster;
        if (cm == null) return false;
        cm.Choose(machine);
        // The choice is shouted at once, so the others need not wait for a tick.
        ShoutClusterMaster();
        return true;
    }

    /// <summary>Wire the spot window to the cluster.</summary>
    private void WireClusterWindow(DxClusterForm w)
    {
        w.SpotParsed = OwnSpotRead;
        w.SendViaMaster = SendSpotViaMaster;
        // The link the backlog is pulled over - whoever the master is now.
        _backlogFrom = "";
        _backlogHost = "";
        ApplyClusterRole();
    }

    private void OwnSpotRead(DxSpot spot, bool live)
    {
        var n = DxClusterForm.ToNet(spot);
        // _recentLock guards the list against the copy taken in SpotsAsked.
        lock (_recentLock)
        {
            _recentSpots.Add(n);
            // Only the newest 400 are kept. At 405, the oldest 5 are removed.
            if (_recentSpots.Count > 400) _recentSpots.RemoveRange(0, _recentSpots.Count - 400);
        }
        // Live only, not the catch-up at sign-in - the backlog has its own road.
        if (live && (_cluster?.IAmMaster ?? false))
        {
            var link = _peers;
            if (link != null) try { link.Shout(ShoutSpot, n.Pack()); } catch { /* closing */ }
        }
    }

    /// <summary>
    /// A spot shouted on the network. The transport knows who sent every shout, so only
    /// the cluster master's are taken.
    /// </summary>
    private void HeardSpot(string body, string from)
    {
        var cm = _cluster;
        // The master itself, or a machine with no master chosen, takes no network spots. Names are
        // compared ignoring case.
        if (cm == null || cm.IAmMaster || cm.Master.Length == 0) return;
        if (!string.Equals(from, cm.Master, StringComparison.OrdinalIgnoreCase)) return;
        var spot = NetSpot.Unpack(body);
        if (spot == null) return;
        // A spot is the master's word that its session really is up.
        _lastMasterSpotUtc = DateTime.UtcNow;
        var w = _dxClusterWindow;
        // false marks these as live spots. The backlog passes true.
        if (w != null && !w.IsDisposed) w.TakeSpots(new[] { spot }, false);
    }

    private Answer SpotsAsked()
    {
        if (_cluster?.IAmMaster != true)
            return new Answer(null, Why: "that machine is not the cluster master");
        List<NetSpot> copy;
        // Only the copy is taken under the lock. The backlog is built outside it.
        lock (_recentLock) copy = _recentSpots.ToList();
        return new Answer(null, Spots: NetSpot.Backlog(copy, DateTime.UtcNow));
    }

    private Answer SendSpotAsked(Ask ask)
    {
        if (_cluster?.IAmMaster != true)
            return new Answer(null, Why: ShackAssistant.Models.LogIdentity.ThisMachine + " is not the cluster master.");
        var spot = NetSpot.Unpack(ask.Body);
        if (spot == null) return new Answer(null, Why: "That spot could not be read.");
        var w = _dxClusterWindow;
        if (w == null || w.IsDisposed || !w.IsConnected)
            return new Answer(null, Why: ShackAssistant.Models.LogIdentity.ThisMachine + " is not connected to a cluster.");
        string refused = w.WriteSpot(spot.Dx, spot.Freq, spot.Comment);
        if (refused != null)
            return new Answer(null, Why: ShackAssistant.Models.LogIdentity.ThisMachine + ": " + refused);
        // Freq is in MHz. For example, 14.025 is shown as 14025.0 kHz.
        Say($"Spot for {spot.Dx} on {spot.Freq * 1000:0.0} kHz sent for {ask.Who}.");
        return new Answer(null);
    }

    /// <summary>
    /// Send a hand-cranked spot out through the station the rest see: find the cluster
    /// master's entry, ask it, and say what happened either way. The asking is done off
    /// the dispatcher - it waits on the network.
    /// </summary>
    private void SendSpotViaMaster(string call, double freqMhz, string comment)
    {
        var route = SpotRoute();
        var peer = route.peer;
        if (peer == null) { Tell(false, route.why); return; }
        // Everything the worker needs is read here on the screen's thread, before Task.Run.
        string me = ShackAssistant.Models.LogIdentity.ThisMachine, log = _logbook.LogbookId;
        string body = new NetSpot("", freqMhz, call, _settings.StationCallsign, comment, DateTime.UtcNow).Pack();
        string name = peer.Says.Machine, addr = peer.Address;
        int port = peer.Says.TcpPort;
        Task.Run(() =>
        {
            var (sent, line) = SpotSendOutcome(
                AskOf(addr, port, new Ask(ShoutSpot, me, 0, log, me, body)), name, call);
            Tell(sent, line);
        });

        void Tell(bool sent, string line)
        {
            try
            {
                BeginInvoke(new Action(() =>
                {
                    // The message is loud only when the spot was not sent.
                    Say(line, !sent);
                    _notes.Say(line, false);
                }));
            }
            catch { /* closing */ }
        }
    }

    /// <summary>Where a hand-cranked spot should go and, when it cannot, why — the master's
    /// entry and the reason it is not there.</summary>
    private (PeerLink.Peer peer, string why) SpotRoute()
    {
        var link = _peers;
        var cm = _cluster;
        if (link == null || cm == null || cm.Master.Length == 0)
            return (null, "No cluster master has been chosen, so nobody can send this spot.");
        var peer = link.Peers().FirstOrDefault(
            x => string.Equals(x.Says.Machine, cm.Master, StringComparison.OrdinalIgnoreCase));
        if (peer == null || peer.Says.TcpPort <= 0 || peer.Address.Length == 0)
            return (null, cm.Master + " is the cluster master but is not on the network - the spot was not sent.");
        if (peer.Says.ClusterHost.Length == 0)
            return (null, cm.Master + " is not connected to a cluster - the spot was not sent.");
        return (peer, "");
    }

    /// <summary>The one sentence the operator is told after a spot at the master was tried.
    /// `ok` is whether it was sent, so it is here rather than re-read off the line's wording.</summary>
    internal static (bool ok, string line) SpotSendOutcome(PeerSync.Answer said, string master, string call)
    {
        // A null answer means the master did not reply. Example wording: "Busy." becomes "Busy.
        // The spot was not sent.", and "Busy" becomes "Busy - the spot was not sent."
        if (said == null) return (false, master + " did not answer - the spot for " + call + " was not sent.");
        if (said.Why.Length > 0)
            return (false, said.Why.EndsWith('.') ? said.Why + " The spot was not sent." : said.Why + " - the spot was not sent.");
        return (true, $"Spot for {call} sent via {master}.");
    }

    /// <summary>
    /// Master or slave, and should the screen order its own connection to be closed:
    /// a station whose master is on takes that one's spots, and connecting too
    /// would double every spot everywhere.
    /// </summary>
    private void ApplyClusterRole()
    {
        var w = _dxClusterWindow;
        if (w == null || w.IsDisposed) return;
        var (role, text, stop) = ClusterRoleLine();
        w.SetNetworkRole(role, text, stop);
        // Ask the master for its recent spots - once per master and cluster host,
        // and again if either changes.
        var cm = _cluster;
        // Leaving the slave role clears the markers, so returning to it asks for the backlog
        // again.
        if (role != DxClusterForm.NetRole.Slave || cm == null || _peers == null) { _backlogFrom = ""; _backlogHost = ""; return; }
        var master = _peers.Peers().FirstOrDefault(
            p => string.Equals(p.Says.Machine, cm.Master, StringComparison.OrdinalIgnoreCase));
        // The markers are left as they are, so the next tick retries once the master is reachable.
        if (master == null || master.Says.TcpPort <= 0 || master.Address.Length == 0) return;
        string host = master.Says.ClusterHost;
        if (string.Equals(_backlogFrom, cm.Master, StringComparison.OrdinalIgnoreCase)
            && host == _backlogHost) return;
        _backlogFrom = cm.Master;
        _backlogHost = host;
        if (host.Length > 0) AskBacklog(master);
    }

    /// <summary>
    /// What the spot window should show, and whether it should close its own connection -
    /// answered from two things only: the cluster master and the network.
    /// </summary>
    internal (DxClusterForm.NetRole role, string text, bool stop) ClusterRoleLine()
    {
        // Free means offered, not refused: the line is there to be claimed.
        var cm = _cluster;
        var link = _peers;
        if (cm == null || link == null || cm.Master.Length == 0)
            return (DxClusterForm.NetRole.Free, "", false);
        var present = link.Peers();
        if (cm.IAmMaster)
        {
            // A master with no connected line has no spots to share.
            string host = _dxClusterWindow is var w && w != null && !w.IsDisposed ? w.ConnectedTo : "";
            if (host.Length == 0) return (DxClusterForm.NetRole.Master,
                "Cluster master - not connected to a cluster, so the other machines have no spots.", true);
            int n = present.Count;
            // n counts every peer present, whether or not it takes spots. For example, 2 peers
            // gives "2 clients receive these spots."
            string text = n == 0 ? "Cluster master on " + host + " - no clients yet."
                : n == 1 ? "Cluster master on " + host + " - 1 client receives these spots."
                : $"Cluster master on {host} - {n} clients receive these spots.";
            return (DxClusterForm.NetRole.Master, text, false);
        }
        var master = present.FirstOrDefault(
            p => string.Equals(p.Says.Machine, cm.Master, StringComparison.OrdinalIgnoreCase));
        if (master == null)
        {
            // Grace, not a label: within fifteen seconds of the network coming up the chosen
            // master may not have been heard yet. The rule re-evaluates every tick; the grace expires.
            bool warmingUp = (DateTime.UtcNow - _netUpAt).TotalSeconds < MasterSettleSeconds;
            // During the grace, Slave with stop set keeps this machine from opening its own line.
            // Afterwards, Free lets the operator claim it.
            return (warmingUp ? DxClusterForm.NetRole.Slave : DxClusterForm.NetRole.Free,
                _lastMasterSpotUtc == default
                    ? "Spots come from " + cm.Master + ", which is not on the network."
                    // _lastMasterSpotUtc is UTC by field and name; DateTime.Now is the host's zone.
                    : $"{cm.Master} is gone - no spots since {_lastMasterSpotUtc:HH:mm} UTC.", true);
        }
        if (master.Says.ClusterHost.Length == 0)
            return (DxClusterForm.NetRole.Slave, cm.Master + " is not connected to a cluster - no spots.", true);
        return (DxClusterForm.NetRole.Slave, $"Spots from {cm.Master} ({master.Says.ClusterHost}).", false);
    }

    private void AskBacklog(PeerLink.Peer master)
    {
        string me = ShackAssistant.Models.LogIdentity.ThisMachine, log = _logbook.LogbookId, name = master.Says.Machine, addr = master.Address;
        int port = master.Says.TcpPort;
        Task.Run(async () =>
        {
            // Let the master catch up with its own cluster first, or it is asked for
            // spots it does not have yet.
            await Task.Delay(4000).ConfigureAwait(false);
            var said = AskOf(addr, port,
                new Ask("spots-since", me, 0, log, me, ""), 10000);
            // The form may have closed during the delay and wait. With no handle, the answer is
            // dropped.
            if (!IsHandleCreated) return;
            try
            {
                BeginInvoke(new Action(() =>
                {
                    if (said == null) { Say(name + " did not answer when asked for its recent spots."); return; }
                    if (said.Why.Length > 0) { Say(name + ": " + said.Why); return; }
                    var w = _dxClusterWindow;
                    // true marks these as backlog spots, not live ones. With no window, the count
                    // is 0.
                    int took = w != null && !w.IsDisposed && said.Spots != null ? w.TakeSpots(said.Spots, true) : 0;
                    Say($"Took {took} recent spot(s) from {name}.");
                }));
            }
            catch { /* closing */ }
        });
    }
}
