/*
 * Keeps this form's logbook in step with other machines running the same contest. PushPeerAdvert
 * announces what this station holds, and ShareLogbook takes a snapshot that AnswerPeer serves to
 * incoming questions without touching the live logbook. Outgoing fetches (catching up, joining,
 * resync, serial reset) run on Task.Run and return results through BeginInvoke; the flags
 * _askBusy, _joining and _resyncBusy stop each one from overlapping itself. Incoming hold, reset
 * and resync questions get an immediate reply, and their real work is posted to the form thread.
 * AnswerPeer only serves data once ShareLogbook has built a snapshot.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Timers;
using System.Windows.Forms;
using ShackAssistant.Forms;
using ShackAssistant.Helpers;
using ShackAssistant.Helpers.Net;
using ShackAssistant.Models;
using Timer = System.Windows.Forms.Timer;

namespace ShackAssistant {
    public partial class MainForm : Form {

        // Everything this machine holds - what the other computers take over on
        // coming up, and what any of them can ask for afterwards.
        void PushPeerAdvert() {
            // The link is read once into a local so that the null check and the announce use the
            // same object.
            var peers = _peers;
            if (peers == null) return;
            // The advert is positional, so the arguments must stay in this order. A serial of 0 or
            // less is sent as an empty string (0 becomes "", 57 becomes "57"). The transmitter is
            // sent only when TransmitterRule applies to this contest. The cluster connection is
            // sent only when this machine is cluster master and its DX cluster window exists and
            // is not disposed.
            peers.Announce(new PeerLink.Advert(
                _logbook.LogbookId, LogIdentity.ThisMachine,
                _settings.StationCallsign, _settings.StationOperator,
                cmbBand.Text, cmbMode.Text, Contest.Name,
                Contest.Current?.CatOperator ?? "",
                VERSION, ContestFingerprint.Serial(Contest.Current), ContestFingerprint.Rules(Contest.Current),
                Contest.RunningLabel, CtdKey(Contest.Current?.SourceFile),
                _serials.Mine <= 0 ? "" : _serials.Mine.ToString(CultureInfo.InvariantCulture),
                TransmitterRule.Applies(_logbook.Contest) ? _settings.Transmitter : "",
                _serials.NetworkTop(), _sync?.Port ?? 0, _logbook.Records.Count,
                "", _shared?.Have, false,
                1,
                _cluster?.Master ?? "", _cluster?.Seq ?? 0, _cluster?.By ?? "",
                (_cluster?.IAmMaster ?? false ? _dxClusterWindow : null) is { IsDisposed: false } cw
                    ? cw.ConnectedTo : ""));
        }

        // What this machine would hand over if asked, taken on the form thread.
        void ShareLogbook() {
            // Without a peer link the snapshot is dropped, and AnswerPeer then replies that no
            // contest logbook is open.
            if (_peers == null) {
                _shared = null;
                return;
            }
            // The record lists and the station dictionary are copied into new collections, so
            // later edits to _logbook do not change what the snapshot hands out.
            _shared = new Shared(
                _logbook.Records.ToList(), _logbook.Gone.ToList(), new Dictionary<string, string>(_logbook.Station),
                _logbook.Contest, _logbook.LogbookId,
                LogSync.Have(_logbook));
        }

        // Another machine's question about this logbook, answered from the
        // snapshot - QSOs and the bookkeeping about them, so a later asker
        // takes the delete that makes them stay deleted.
        PeerSync.Answer AnswerPeer(PeerSync.Ask ask) {
            // The snapshot is read once, so a concurrent ShareLogbook cannot swap it in the middle
            // of one answer.
            var share = _shared;
            // Book builds a throwaway LogBook from the snapshot for LogSync to read. It is only
            // called after the null check below, which is what makes share! hold.
            LogBook Book() {
                var book = new LogBook { LogbookId = share!.LogbookId, Contest = share.Contest };
                book.Records.AddRange(share.Records);
                book.Gone.AddRange(share.Gone);
                return book;
            }
            if (share == null)
                return new PeerSync.Answer(null, null, null, "", 0, "that machine has no contest logbook open");
            // A peer that stands apart, for example in another logbook, gets a refusal carrying
            // the link's reason, or "another contest" when no reason is given.
            if (_peers?.Where(ask.Who) == PeerLink.Standing.Apart)
                return new PeerSync.Answer(null, null, null, "", 0,
                    "that machine is not in this logbook - " + (_peers.WhyApartFrom(ask.Who) is { Length: > 0 } why ? why : "another contest"));
            // "head" returns the station setup without QSOs. "all" returns every change plus the
            // setup. "since" returns only the changes after ask.Since for ask.Machine, without the
            // setup. Any other word gets an error answer rather than an exception.
            switch (ask.What) {
            case "head":
                return new PeerSync.Answer(null, share.Station, share.Contest, share.LogbookId, share.Records.Count, "");
            case "all":
                return new PeerSync.Answer(LogSync.Everything(Book()), share.Station, share.Contest, share.LogbookId, share.Records.Count, "");
            case "since":
                return new PeerSync.Answer(LogSync.Since(Book(), ask.Machine, ask.Since), null, null, share.LogbookId, share.Records.Count, "");
            case "hold":
                return Held(ask);
            case "reset":
                return ResetFrom(ask);
            case "resync":
                return ResyncAsked(ask);
            case "spots-since":
                return SpotsAsked();
            case "send-spot":
                return SendSpotAsked(ask);
            default:
                return new PeerSync.Answer(null, null, null, "", 0, "that question is not understood");
            }
        }

        // The hold answered with this machine's own claim, and the asker's
        // taken on board. If the one asking is ahead, this machine gives way now.
        PeerSync.Answer Held(PeerSync.Ask ask) {
            // The asker's claim is recorded before replying, and the reply carries this machine's
            // own claim from _serials.Mine. GiveWayIfBeaten runs later on the form thread. It is
            // posted only when a window handle exists, and a failure to post is ignored so the
            // answer still goes out.
            _serials.Heard(ask.Machine, ask.Since);
            if (IsHandleCreated)
                try {
                    BeginInvoke(new Action(() => {
                        GiveWayIfBeaten();
                    }));
                } catch { }
            return new PeerSync.Answer(null, null, null, "", 0, "", _serials.Mine);
        }

        // Fetch from every other machine whatever it holds beyond what this one
        // has, and take it in on the form thread.
        void AskWhoeverIsAhead() {
            // Only one catch-up runs at a time, and the flag is cleared on every exit path below.
            if (_askBusy) return;
            var peers = _peers;
            var share = _shared;
            if (peers == null || share == null) return;
            // An empty logbook id means this machine has no network logbook yet, so there is
            // nothing to match against.
            if (share.LogbookId.Length == 0) return;
            var errands = new List<(string Address, int Port, string Machine, long Since)>();
            foreach (var peer in peers.Peers()) {
                // Peers that advertise no TCP port or no address cannot be asked, so they are
                // skipped.
                if (peer.Says.TcpPort <= 0 || peer.Address.Length == 0) continue;
                // Each (machine, since) pair that LogSync.Behind reports becomes its own errand.
                // One peer can therefore be asked several times, once for each originating
                // machine.
                foreach (var (machine, since) in LogSync.Behind(share.Have, peer.Says.Have))
                    errands.Add((peer.Address, peer.Says.TcpPort, machine, since));
            }
            if (errands.Count == 0) return;
            _askBusy = true;
            var id = share.LogbookId;
            // The errands run one after another, each with a 30 s timeout. Null answers and empty
            // change lists add nothing.
            Task.Run(() => {
                var got = new List<LogChange>();
                foreach (var errand in errands) {
                    var changes = PeerSync.AskOf(errand.Address, errand.Port,
                        new PeerSync.Ask("since", errand.Machine, errand.Since, id, LogIdentity.ThisMachine, ""), 30000)?.Changes;
                    if (changes != null && changes.Count > 0) got.AddRange(changes);
                }
                // Without a handle nothing can be posted, so the flag is cleared here; otherwise
                // later catch-ups would never run.
                if (!IsHandleCreated) {
                    _askBusy = false;
                    return;
                }
                try {
                    BeginInvoke(new Action(() => {
                        TakeFromElsewhere(got, "the contest network", true);
                        _askBusy = false;
                    }));
                } catch { _askBusy = false; }
            });
        }

        // Join the contest logbook another machine is already running, or open
        // it for the network if nobody is.
        void JoinIfAsked() {
            var peers = _peers;
            // Only contest logs take part in joining.
            if (peers == null || !_logbook.IsContestLog) return;
            // A join is a choice made among the stations on this network.
            var want = PeerJoin.Decide(peers.Me, peers.Peers(), _asked);
            if (want.Move == PeerJoin.Move.Wait) return;
            if (want.Move == PeerJoin.Move.Mint) {
                // Nobody is running this contest yet: this station opens it.
                _logbook.LogbookId = LogIdentity.NewUid();
                _logStore?.SaveAsync(_logbook);
                AppLogger.App.Info("Contest network: this machine opened the logbook for the network");
                PushPeerAdvert();
                peers.Beacon();
                return;
            }
            // Host is dereferenced without a check, so a Join move is expected to always carry
            // one.
            var host = want.Host!;
            _asked.Add(host.Says.Machine);
            var joined = $"Joined {host.Says.Machine} - {host.Says.Contest} as {host.Says.Callsign}, {host.Says.Qsos} QSO(s). The QSOs, corrections and deletions travel both ways.";
            AppLogger.App.Info("Contest network: " + joined);
            _notes.Say(joined, false);
            Join(host);
        }

        // Fetch the whole log from the machine being joined, and take it in on
        // the form thread.
        void Join(PeerLink.Peer host) {
            // A second join while one is fetching is ignored.
            if (_joining) return;
            _joining = true;
            Say($"Joining {host.Says.Machine} - fetching {host.Says.Qsos} QSO(s)…");
            var me = LogIdentity.ThisMachine;
            var address = host.Address;
            var port = host.Says.TcpPort;
            Task.Run(() => {
                PeerSync.Answer? got = null;
                try {
                    // The ask carries an empty logbook id because this machine does not have the
                    // host's id yet. The 120 s timeout allows for a large log. An exception is
                    // logged and leaves got null, which TakeJoin reports as unreachable.
                    got = PeerSync.AskOf(address, port, new PeerSync.Ask("all", "", 0, "", me, ""), 120000);
                } catch (Exception ex) {
                    AppLogger.App.Exception("Contest network: joining", ex);
                }
                if (!IsHandleCreated) {
                    _joining = false;
                    return;
                }
                try {
                    BeginInvoke(new Action(() => {
                        try {
                            // _joining is cleared in finally, so a throw inside TakeJoin still
                            // lets a later join run.
                            TakeJoin(host, got);
                        } finally {
                            _joining = false;
                        }
                    }));
                } catch { _joining = false; }
            });
        }

        // The joined machine's logbook id, station setup and QSOs taken over.
        void TakeJoin(PeerLink.Peer host, PeerSync.Answer? got) {
            // A missing answer or empty id changes nothing. Removing the host from _asked lets a
            // later JoinIfAsked try it again.
            if (got == null || got.LogbookId.Length == 0) {
                var why = got?.Why;
                Say(host.Says.Machine + " could not be reached" + (why is { Length: > 0 } ? ": " + why : ".") + " Nothing has been changed.", true);
                _asked.Remove(host.Says.Machine);
                return;
            }
            // The host's id is adopted before taking the changes. Station keys are merged one by
            // one, so local keys that the host does not send are kept.
            _logbook.LogbookId = got.LogbookId;
            if (got.Station is { Count: > 0 } station)
                foreach (var pair in station)
                    _logbook.Station[pair.Key] = pair.Value;
            TakeFromElsewhere(got.Changes ?? Array.Empty<LogChange>(), host.Says.Machine, true);
            // The merged log is saved, then advertised and beaconed so peers see this machine
            // under the joined id.
            _logStore?.SaveAsync(_logbook);
            PushPeerAdvert();
            _peers?.Beacon();
            AppLogger.App.Info($"Contest network: joined {host.Says.Machine}, {got.Changes?.Count ?? 0} change(s) taken");
        }

        // Take the serial numbers back to the highest one in the logbook, and
        // ask every other station to do the same.
        void ResetSerialsEverywhere() {
            // The highest serial is taken from what the send template finds in the log. An empty
            // log gives 0, so every station starts again above 0.
            long highest = 0;
            foreach (var serial in SerialsInLog(Contest.Current?.SendTemplate ?? ""))
                if (serial > highest) highest = serial;
            _serials.ResetTo(highest);
            // The reservation is dropped so the next sent exchange is drawn fresh from the reset
            // counter.
            Contest.DropReservation();
            RefreshSentExchange();
            PushPeerAdvert();
            _peers?.Beacon();
            Say($"Serial numbers reset: every station starts again above {highest}.", true);
            var link = _peers;
            if (link == null) return;
            // The peer list and ids are captured on the form thread before the background task
            // uses them.
            var peers = link.Peers().Where(p => p.Says.TcpPort > 0 && p.Address.Length > 0).ToList();
            var me = LogIdentity.ThisMachine;
            var id = _logbook.LogbookId;
            Task.Run(() => {
                var reset = 0;
                foreach (var peer in peers)
                    if (PeerSync.AskOf(peer.Address, peer.Says.TcpPort, new PeerSync.Ask("reset", me, highest, id, me, ""), 5000) != null)
                        reset++;
                Say(reset == peers.Count
                        ? $"{reset} other station(s) reset as well."
                        : $"{reset} of {peers.Count} other station(s) could be reset - the rest did not answer.",
                    reset != peers.Count);
            });
        }

        // Another station reset the serial numbers: this one starts again above
        // the higher of its own log and the number it was sent.
        PeerSync.Answer ResetFrom(PeerSync.Ask ask) {
            // The reset is posted to the form thread and the reply goes out at once, before the
            // reset has run.
            if (IsHandleCreated)
                try {
                    BeginInvoke(new Action(() => {
                        long highest = 0;
                        foreach (var serial in SerialsInLog(Contest.Current?.SendTemplate ?? ""))
                            if (serial > highest) highest = serial;
                        // This station starts above the larger of the two numbers. A local highest
                        // of 40 with 52 sent gives 52; a local 60 with 52 sent gives 60.
                        var above = Math.Max(highest, ask.Since);
                        _serials.ResetTo(above);
                        Contest.DropReservation();
                        RefreshSentExchange();
                        PushPeerAdvert();
                        _peers?.Beacon();
                        Say($"{ask.Who} reset the serial numbers: starting again above {above}.", true);
                    }));
                } catch { }
            return new PeerSync.Answer(null, null, null, "", 0, "");
        }

        /// <summary>
        /// The user-pressed resync passes true, so the stations that answered are asked to resync
        /// in turn.
        /// </summary>
        void ResyncAll() => Resync(true);

        // Fetch the whole log from every other station in this logbook; when
        // pressed here, the stations that answered are asked to do the same.
        void Resync(bool tellOthers) {
            // Only one resync runs at a time. _resyncBusy is cleared in the finally below, or when
            // posting fails.
            if (_resyncBusy) {
                Say("Resync: already running.");
                return;
            }
            var link = _peers;
            if (link == null) return;
            var peers = link.Peers().Where(p => p.Says.TcpPort > 0 && p.Address.Length > 0).ToList();
            if (peers.Count == 0) {
                Say("Resync: no other station in this logbook to ask.");
                return;
            }
            _resyncBusy = true;
            var id = _logbook.LogbookId;
            var me = LogIdentity.ThisMachine;
            Say($"Resync: fetching the whole log from {peers.Count} station(s)…");
            Task.Run(() => {
                // Every peer is asked in parallel with a 120 s timeout. WaitAll exceptions are
                // swallowed and only tasks that completed are used, so a faulted ask shows up
                // below as no answer.
                var asking = peers.Select(p => Task.Run(() =>
                    (Peer: p, Answer: PeerSync.AskOf(p.Address, p.Says.TcpPort, new PeerSync.Ask("all", "", 0, id, me, ""), 120000)))).ToArray();
                try { Task.WaitAll(asking); } catch { }
                var answers = asking.Where(t => t.Status == TaskStatus.RanToCompletion).Select(t => t.Result).ToList();
                if (!IsHandleCreated) {
                    _resyncBusy = false;
                    return;
                }
                try {
                    BeginInvoke(new Action(() => {
                        try {
                            var changes = new List<LogChange>();
                            var fine = new List<string>();
                            foreach (var peer in peers) {
                                // Answers are matched to peers by reference. A peer with no
                                // completed task gets the default tuple, whose Answer is null.
                                var answer = answers.FirstOrDefault(a => ReferenceEquals(a.Peer, peer)).Answer;
                                if (answer?.Changes == null) {
                                    Say("Resync: " + peer.Says.Machine + " could not be asked" + (answer?.Why is { Length: > 0 } why ? ": " + why : "."), true);
                                } else {
                                    changes.AddRange(answer.Changes);
                                    fine.Add(peer.Says.Machine);
                                }
                            }
                            // If nobody answered, nothing is taken; the finally still clears the
                            // busy flag.
                            if (fine.Count == 0) return;
                            var before = _logbook.Records.Count;
                            TakeFromElsewhere(changes, string.Join(", ", fine), true);
                            // The record count is compared before and after. For example, 100
                            // before and 104 after reports 4 missing.
                            var missing = _logbook.Records.Count - before;
                            Say($"Resync from {string.Join(", ", fine)}: {_logbook.Records.Count} QSO(s) in this logbook" +
                                (missing > 0 ? $", {missing} were missing here." : " - nothing was missing here."));
                            // A resync asked for by another station passes false, so it does not
                            // send resync requests onward.
                            if (!tellOthers) return;
                            // The snapshot is refreshed before advertising, so peers that ask next
                            // are served the merged log.
                            ShareLogbook();
                            PushPeerAdvert();
                            link.Beacon();
                            // Only the stations that answered are asked to do the same, each with
                            // a 5 s timeout, and any failure is ignored.
                            var targets = peers.Where(q => fine.Contains(q.Says.Machine)).ToList();
                            Say("Resync: asking " + string.Join(", ", targets.Select(r => r.Says.Machine)) + " to do the same.");
                            Task.Run(() => {
                                foreach (var target in targets) {
                                    try {
                                        PeerSync.AskOf(target.Address, target.Says.TcpPort, new PeerSync.Ask("resync", "", 0, id, me, ""), 5000);
                                    } catch { }
                                }
                            });
                        } finally {
                            _resyncBusy = false;
                        }
                    }));
                } catch { _resyncBusy = false; }
            });
        }

        // Another station did a resync and asks this one to fetch the whole log as well.
        PeerSync.Answer ResyncAsked(PeerSync.Ask ask) {
            if (IsHandleCreated)
                try {
                    BeginInvoke(new Action(() => {
                        Say(ask.Who + " did a resync - this station fetches the whole log as well.");
                        // false stops this resync from asking the other stations again.
                        Resync(false);
                    }));
                } catch { }
            return new PeerSync.Answer(null, null, null, "", 0, "");
        }

        // Set this machine's clock to the median of the other machines' reported skew.
        string SyncClockToNetwork() {
            var peers = _peers;
            if (peers == null) return "There is no contest network to take a time from.";
            // The skews are sorted and index Count/2 is taken, which is the upper middle for even
            // counts. [-0.4, 2.1, 3.0] gives 2.1, and [1, 2, 3, 4] gives 3.
            var skews = peers.Peers().Select(p => p.Skew).OrderBy(x => x).ToList();
            if (skews.Count == 0) return "No other station has reported in, so there is no time to take.";
            var median = skews[skews.Count / 2];
            // Anything under one second in either direction leaves the clock alone.
            if (Math.Abs(median) < 1) return "This clock is already within a second of the network.";
            // The median skew is added to the current UTC time. On failure the error is both shown
            // and returned.
            if (!SystemClock.SetUtc(DateTime.UtcNow.AddSeconds(median), out var error)) {
                var failed = "The clock could not be set: " + error + " (it needs ShackAssistant to be run as administrator).";
                Say(failed, true);
                return failed;
            }
            // The format keeps the sign: 2.1 shows as "+2.1" and -3 shows as "-3".
            var moved = $"Clock moved {median:+0.#;-0.#} s onto the network's time.";
            Say(moved);
            return moved;
        }

        // Said once if no other machine has been heard since the network came up:
        // sending works, so this machine is likely the one that cannot receive.
        void NoteIfNobodyIsHeard(PeerLink peers) {
            // Once any peer has been heard, the flag stays set and the warning can never fire.
            if (peers.Peers().Any()) { _heardSomeone = true; return; }
            if (_heardSomeone || _saidDeaf) return;
            // The warning waits DeafSeconds after _netUpAt, and _saidDeaf makes sure it is said at
            // most once.
            if ((DateTime.UtcNow - _netUpAt).TotalSeconds < DeafSeconds) return;
            _saidDeaf = true;
            Say($"No other machine heard in {DeafSeconds} s. Sending goes out fine, so if you are not " +
                $"alone here, this machine is the one that cannot receive: check that ShackAssistant may pass the firewall (incoming, on every network profile). Installing it again sets that rule.");
        }

        /// <summary>
        /// Every network message is both shown in the notes and logged with a "Contest network: "
        /// prefix.
        /// </summary>
        void Say(string line, bool loud = false) { _notes.Say(line, loud); AppLogger.App.Info("Contest network: " + line); }
        /// <summary>
        /// A contest named "X" gives "X on this network", and an empty name gives "this network".
        /// </summary>
        string ContestNetworkName() => Contest.Name is { Length: > 0 } name ? name + " on this network" : "this network";
    }
}
