using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows.Forms;
using ShackAssistant.Forms;
using ShackAssistant.Helpers;
using ShackAssistant.Helpers.Net;
using ShackAssistant.Models;

namespace ShackAssistant
{
    public partial class MainForm : Form
    {
        /// <summary>Tell the contest network who this station is, what it is working and what it holds. The DXCluster node
        ///            is only told when this machine runs the cluster for the network.</summary>
        private void PushPeerAdvert()
        {
            // Read once, so the field being cleared between the check and the call cannot cause a
            // null dereference.
            var link = _peers;
            if (link == null) return;
            link.Announce(new PeerLink.Advert(
                _logbook.LogbookId, LogIdentity.ThisMachine, _settings.StationCallsign, _settings.StationOperator,
                cmbBand.Text, cmbMode.Text, Contest.Name, Contest.Current?.CatOperator ?? "", VERSION, ContestFingerprint.Serial(Contest.Current),
                ContestFingerprint.Rules(Contest.Current), Contest.RunningLabel, CtdKey(Contest.Current?.SourceFile),
                _serials.Mine <= 0 ? "" : _serials.Mine.ToString(CultureInfo.InvariantCulture),
                TransmitterRule.Applies(_logbook.Contest) ? _settings.Transmitter : "", _serials.NetworkTop(),
                _sync?.Port ?? 0, _logbook.Records.Count, "", _shared?.Have,
                false, 1,
                _cluster?.Master ?? "", _cluster?.Seq ?? 0, _cluster?.By ?? "",
                (_cluster?.IAmMaster ?? false) && _dxClusterWindow is { IsDisposed: false } ? _dxClusterWindow.ConnectedTo : ""));
        }

        /// <summary>Take a copy of the open log for answering the other stations - the records, the deletions, the station names,
        ///            the contest, the logbook ID and a <see cref="Shared.Have">list of what this station holds</see>, so asking
        ///            about the QSOs is a comparison of lists (see <see cref="LogSync.Behind"/>).</summary>
        private void ShareLogbook()
        {
            // ToList and the new dictionary copy the records, deletions and names, so peer
            // questions read a fixed copy while the UI thread goes on changing the log.
            if (_peers == null) { _shared = null; return; }
            _shared = new Shared(_logbook.Records.ToList(), _logbook.Gone.ToList(),
                new Dictionary<string, string>(_logbook.Station), _logbook.Contest,
                _logbook.LogbookId, LogSync.Have(_logbook));
        }

        /// <summary>This machine's answer to another station's question, read from the copy made by <see cref="ShareLogbook"/>;
        ///            nothing is handed out when the asker is not in the same logbook.</summary>
        private PeerSync.Answer AnswerPeer(PeerSync.Ask ask)
        {
            // Read once, so a copy replaced by ShareLogbook during the answer does not mix two
            // copies.
            var share = _shared;
            if (share == null) return new PeerSync.Answer(null, null, null, "", 0, "that machine has no contest logbook open");
            // The reason is said where the asker can see it.
            if (_peers?.Where(ask.Who) == PeerLink.Standing.Apart)
                return new PeerSync.Answer(null, null, null, "", 0,
                    "that machine is not in this logbook - " + (_peers.WhyApartFrom(ask.Who) is { Length: > 0 } why ? why : "another contest"));
            // Built fresh for each question from the copy, and only for the "all" and "since"
            // questions that need it.
            LogBook Book() { var book = new LogBook { LogbookId = share.LogbookId, Contest = share.Contest }; book.Records.AddRange(share.Records); book.Gone.AddRange(share.Gone); return book; }
            switch (ask.What)
            {
                // "head" carries no changes, only the names, contest, ID and count.
                case "head": return new PeerSync.Answer(null, share.Station, share.Contest, share.LogbookId, share.Records.Count);
                case "all":  return new PeerSync.Answer(LogSync.Everything(Book()), share.Station, share.Contest, share.LogbookId, share.Records.Count);
                // Only the changes made by ask.Machine after ask.Since; names and contest are left
                // out.
                case "since": return new PeerSync.Answer(LogSync.Since(Book(), ask.Machine, ask.Since), null, null, share.LogbookId, share.Records.Count);
                case "hold": return Held(ask);
                case "reset": return ResetFrom(ask);
                case "resync": return ResyncAsked(ask);
                case "spots-since": return SpotsAsked();
                case "send-spot": return SendSpotAsked(ask);
                default: return new PeerSync.Answer(null, null, null, "", 0, "that question is not understood");
            }
        }

        /// <summary>Another station holds a serial number: note it, give way if beaten, and answer with this station's own.</summary>
        private PeerSync.Answer Held(PeerSync.Ask ask)
        {
            _serials.Heard(ask.Machine, ask.Since);
            // GiveWayIfBeaten runs later on the UI thread, so the number in this answer is this
            // station's own as it stands now, before any giving way. The catch covers the form
            // closing between the handle check and BeginInvoke, which then throws.
            if (IsHandleCreated) { try { BeginInvoke(GiveWayIfBeaten); } catch { } }
            return new PeerSync.Answer(null, null, null, "", 0, "", _serials.Mine);
        }

        /// <summary>Ask every station that is ahead for the changes this station is missing, and take them in.</summary>
        private void AskWhoeverIsAhead()
        {
            // Only one round of asking at a time. An empty logbook ID means this station has
            // neither joined nor opened a logbook yet.
            if (_askBusy || _peers == null || _shared is not { } share || share.LogbookId.Length == 0) return;
            var errands = new List<(string Address, int Port, string Uid, long Since)>();
            foreach (var peer in _peers.Peers())
            {
                if (peer.Says.TcpPort <= 0 || peer.Address.Length == 0) continue;
                var mine = share.Have; // the list this station hands out - never the log itself (see ShareLogbook)
                foreach (var (uid, since) in LogSync.Behind(mine, peer.Says.Have))
                    errands.Add((peer.Address, peer.Says.TcpPort, uid, since));
            }
            if (errands.Count == 0) return;
            _askBusy = true;
            // Captured so the background requests use the ID as it was when the errands were
            // listed.
            var uidOfLogbook = share.LogbookId;
            Task.Run(() =>
            {
                var got = new List<LogChange>();
                foreach (var (address, port, uid, since) in errands)
                {
                    // The errands are asked one after another, up to 30 s each. A null answer is
                    // skipped and that change is asked for again on a later round.
                    var answer = PeerSync.AskOf(address, port, new PeerSync.Ask("since", uid, since, uidOfLogbook, LogIdentity.ThisMachine, ""), timeoutMs: 30000);
                    if (answer?.Changes is { Count: > 0 } changes) got.AddRange(changes);
                }
                // _askBusy is cleared on every path, or asking would stay blocked for good.
                if (!IsHandleCreated) { _askBusy = false; return; }
                try { BeginInvoke(() => { TakeFromElsewhere(got, "the contest network", skipRotate: true); _askBusy = false; }); }
                catch { _askBusy = false; }
            });
        }

        /// <summary>Decide whether this station opens the logbook for the network or joins a station that already has it.</summary>
        private void JoinIfAsked()
        {
            var link = _peers;
            if (link is not { } p || !_logbook.IsContestLog) return;
            var move = PeerJoin.Decide(p.Me, p.Peers(), _asked);
            if (move.Move == PeerJoin.Move.Ask) return;
            if (move.Move == PeerJoin.Move.Mint)
            {
                // This machine opens the logbook for the network, under an ID of its own.
                _logbook.LogbookId = LogIdentity.NewUid();
                _logStore?.SaveAsync(_logbook);
                Helpers.AppLogger.App.Info("Contest network: this machine opened the logbook for the network");
                PushPeerAdvert();
                p.Beacon();
                return;
            }
            var host = move.Host;
            // Noted before fetching so this host is not picked again meanwhile; TakeJoin removes
            // it again on failure.
            _asked.Add(host.Says.Machine);
            var told = $"Joined {host.Says.Machine} - {host.Says.Contest} as {host.Says.Callsign}, {host.Says.Qsos} QSO(s). "
                       + "The QSOs, corrections and deletions travel both ways.";
            Helpers.AppLogger.App.Info("Contest network: " + told);
            _notes.Say(told);
            Join(host);
        }

        /// <summary>Fetch the whole log from the host and take it in on the UI thread.</summary>
        private void Join(PeerLink.Peer host)
        {
            // Cleared only when the fetch has been taken in, or when the form can no longer take
            // it.
            if (_joining) return;
            _joining = true;
            Say($"Joining {host.Says.Machine} - fetching {host.Says.Qsos} QSO(s)…");
            var me = LogIdentity.ThisMachine;
            var addr = host.Address;
            var port = host.Says.TcpPort;
            Task.Run(() =>
            {
                PeerSync.Answer got = null;
                // An empty logbook ID in the question, since this station is not yet in the host's
                // logbook.
                try { got = PeerSync.AskOf(addr, port, new PeerSync.Ask("all", "", 0, "", me, ""), timeoutMs: 120000); }
                catch (Exception ex) { AppLogger.App.Exception("Contest network: joining", ex); }
                if (!IsHandleCreated) { _joining = false; return; }
                try { BeginInvoke(() => { try { TakeJoin(host, got); } finally { _joining = false; } }); }
                catch { _joining = false; }
            });
        }

        /// <summary>The host has handed over its log: take its logbook ID, its station names and its changes. When it could
        ///            not be reached nothing is changed and the host may be asked again.</summary>
        private void TakeJoin(PeerLink.Peer host, PeerSync.Answer got)
        {
            // A null answer or one without a logbook ID counts as failure, and the log is left as
            // it was.
            if (got == null || got.LogbookId.Length == 0)
            {
                Say(host.Says.Machine + " could not be reached" + (got?.Why is { Length: > 0 } why ? ": " + why : ".") + " Nothing has been changed.", true);
                _asked.Remove(host.Says.Machine);
                return;
            }
            _logbook.LogbookId = got.LogbookId;
            if (got.Station is { Count: > 0 })
            {
                // Host names overwrite those here under the same key; names only known here are
                // kept.
                foreach (var pair in got.Station)
                    _logbook.Station[pair.Key] = pair.Value;
            }
            TakeFromElsewhere(got.Changes ?? Array.Empty<LogChange>(), host.Says.Machine, skipRotate: true);
            _logStore?.SaveAsync(_logbook);
            PushPeerAdvert();
            _peers?.Beacon();
            AppLogger.App.Info($"Contest network: joined {host.Says.Machine}, {got.Changes?.Count ?? 0} change(s) taken");
        }

        /// <summary>Start the serial numbers again above the highest one in the log, here and on every other station.</summary>
        private void ResetSerialsEverywhere()
        {
            // Zero when the log holds no serial for the current send template, so numbering starts
            // again from the bottom.
            long highest = 0;
            foreach (var serial in SerialsInLog(Contest.Current?.SendTemplate ?? ""))
            {
                if (serial > highest) highest = serial;
            }
            _serials.ResetTo(highest);
            Contest.DropReservation();
            RefreshSentExchange();
            PushPeerAdvert();
            _peers?.Beacon();
            Say($"Serial numbers reset: every station starts again above {highest}.", true);
            var link = _peers;
            // The local reset above is done even when there is no network.
            if (link == null) return;
            var peers = link.Peers().Where(p => p.Says.TcpPort > 0 && p.Address.Length > 0).ToList();
            var me = LogIdentity.ThisMachine;
            var id = _logbook.LogbookId;
            Task.Run(() =>
            {
                var reset = 0;
                foreach (var peer in peers)
                {
                    // A non-null answer only means the station received the request. The other
                    // side applies the reset later on its UI thread (see ResetFrom), so the count
                    // is of stations that answered, not of resets done.
                    if (PeerSync.AskOf(peer.Address, peer.Says.TcpPort, new PeerSync.Ask("reset", me, highest, id, me, ""), timeoutMs: 5000) != null)
                        reset++;
                }
                Say(reset == peers.Count
                        ? $"{reset} other station(s) reset as well."
                        : $"{reset} of {peers.Count} other station(s) could be reset - the rest did not answer.",
                    reset != peers.Count);
            });
        }

        /// <summary>Another station has reset the serial numbers: start again above its number or the log's highest.</summary>
        private PeerSync.Answer ResetFrom(PeerSync.Ask ask)
        {
            if (IsHandleCreated)
            {
                try
                {
                    BeginInvoke(() =>
                    {
                        long highest = 0;
                        foreach (var serial in SerialsInLog(Contest.Current?.SendTemplate ?? ""))
                        {
                            if (serial > highest) highest = serial;
                        }
                        // Never starts below this log's own highest. If the asker sends 40 and the
                        // highest serial here is 52, this station starts again above 52.
                        _serials.ResetTo(Math.Max(highest, ask.Since));
                        Contest.DropReservation();
                        RefreshSentExchange();
                        PushPeerAdvert();
                        _peers?.Beacon();
                        Say($"{ask.Who} reset the serial numbers: starting again above {Math.Max(highest, ask.Since)}.", true);
                    });
                }
                catch { }
            }
            // Answers at once, before the reset has run.
            return new PeerSync.Answer(null, null, null, "", 0);
        }

        /// <summary>
        /// Passes true so the stations that answer are asked to resync as well.
        /// </summary>
        private void ResyncAll()
        {
            Resync(true);
        }

        /// <summary>Fetch the whole log from every other station in this logbook and take in what is missing here; when
        ///            <paramref name="tellOthers"/> is set, the stations that answered are asked to do the same.</summary>
        private void Resync(bool tellOthers)
        {
            if (_resyncBusy) { Say("Resync: already running."); return; }
            var link = _peers;
            if (link == null) return;
            var peers = link.Peers().Where(p => p.Says.TcpPort > 0 && p.Address.Length > 0).ToList();
            if (peers.Count == 0) { Say("Resync: no other station in this logbook to ask."); return; }
            _resyncBusy = true;
            var id = _logbook.LogbookId;
            var me = LogIdentity.ThisMachine;
            Say($"Resync: fetching the whole log from {peers.Count} station(s)…");
            Task.Run(() =>
            {
                // All stations are asked at once, each up to 120 s.
                var asking = peers.Select(p => Task.Run(() =>
                    (Peer: p, Answer: PeerSync.AskOf(p.Address, p.Says.TcpPort, new PeerSync.Ask("all", "", 0, id, me, ""), timeoutMs: 120000)))).ToArray();
                // WaitAll throws when any request faulted; that is swallowed here and the faulted
                // tasks are dropped on the next line, so the others still count.
                try { Task.WaitAll(asking); } catch { }
                var answers = asking.Where(t => t.Status == TaskStatus.RanToCompletion).Select(t => t.Result).ToList();
                if (!IsHandleCreated) { _resyncBusy = false; return; }
                try
                {
                    BeginInvoke(() =>
                    {
                        try
                        {
                            var changes = new List<LogChange>();
                            var fine = new List<string>();
                            foreach (var peer in peers)
                            {
                                // A task that faulted leaves no entry, so FirstOrDefault yields
                                // the default tuple with a null Answer and that station is
                                // reported as not asked.
                                var answer = answers.FirstOrDefault(a => ReferenceEquals(a.Peer, peer)).Answer;
                                if (answer?.Changes == null)
                                {
                                    Say("Resync: " + peer.Says.Machine + " could not be asked" + (answer?.Why is { Length: > 0 } why ? ": " + why : "."), true);
                                }
                                else
                                {
                                    changes.AddRange(answer.Changes);
                                    fine.Add(peer.Says.Machine);
                                }
                            }
                            // Nothing is taken when nobody answered; the finally still clears the
                            // busy flag.
                            if (fine.Count == 0) return;
                            var before = _logbook.Records.Count;
                            TakeFromElsewhere(changes, string.Join(", ", fine), skipRotate: true);
                            // The net growth in records. From 480 before to 495 after gives 15.
                            var missing = _logbook.Records.Count - before;
                            Say($"Resync from {string.Join(", ", fine)}: {_logbook.Records.Count} QSO(s) in this logbook"
                                + (missing > 0 ? $", {missing} were missing here." : " - nothing was missing here."));
                            // A resync asked for by another station passes false, so the request
                            // does not bounce back and forth between stations.
                            if (!tellOthers) return;
                            // Refresh the shared copy first, so the stations asked next fetch the
                            // merged log and not the one from before.
                            ShareLogbook();
                            PushPeerAdvert();
                            link.Beacon();
                            // Only the stations that answered are asked.
                            var targets = peers.Where(q => fine.Contains(q.Says.Machine)).ToList();
                            Say("Resync: asking " + string.Join(", ", targets.Select(r => r.Says.Machine)) + " to do the same.");
                            Task.Run(() =>
                            {
                                foreach (var target in targets)
                                {
                                    // One after another, 5 s each; a failure is ignored.
                                    try { PeerSync.AskOf(target.Address, target.Says.TcpPort, new PeerSync.Ask("resync", "", 0, id, me, ""), timeoutMs: 5000); }
                                    catch { }
                                }
                            });
                        }
                        finally { _resyncBusy = false; }
                    });
                }
                catch { _resyncBusy = false; }
            });
        }

        /// <summary>Another station did a resync: this one fetches the whole log as well, without asking the others again.</summary>
        private PeerSync.Answer ResyncAsked(PeerSync.Ask ask)
        {
            if (IsHandleCreated)
            {
                try
                {
                    BeginInvoke(() =>
                    {
                        Say(ask.Who + " did a resync - this station fetches the whole log as well.");
                        Resync(false);
                    });
                }
                catch { }
            }
            return new PeerSync.Answer(null, null, null, "", 0);
        }

        /// <summary>Set this machine's clock to the median time of the other stations; returns what was done.</summary>
        private string SyncClockToNetwork()
        {
            var link = _peers;
            if (link == null) return "There is no contest network to take a time from.";
            var skews = link.Peers().Select(p => p.Skew).OrderBy(x => x).ToList();
            if (skews.Count == 0) return "No other station has reported in, so there is no time to take.";
            // Index Count/2 takes the upper middle value when the count is even. With skews -2,
            // 0.5, 3 and 40 it takes 3, so one clock far off does not pull the result.
            var median = skews[skews.Count / 2];
            // Differences under a second are left alone.
            if (Math.Abs(median) < 1) return "This clock is already within a second of the network.";
            // The skew is added to this clock, so a positive median means the other stations are
            // ahead of this one.
            if (!SystemClock.SetUtc(DateTime.UtcNow.AddSeconds(median), out var why))
            {
                var failed = "The clock could not be set: " + why + " (it needs ShackAssistant to be run as administrator).";
                Say(failed, true);
                return failed;
            }
            // For example 2.5 is shown as "+2.5" and -3 as "-3".
            var moved = $"Clock moved {median:+0.#;-0.#} s onto the network's time.";
            Say(moved);
            return moved;
        }

        /// <summary>Say once when no other machine has been heard for <see cref="DeafSeconds"/> after the link came up.</summary>
        private void NoteIfNobodyIsHeard(PeerLink peers)
        {
            // Once anyone has been heard, this warning is never given again in this session.
            if (peers.Peers().Any()) { _heardSomeone = true; return; }
            if (_heardSomeone || _saidDeaf) return;
            if ((DateTime.UtcNow - _netUpAt).TotalSeconds < DeafSeconds) return;
            // Set before speaking, so the warning is given once only.
            _saidDeaf = true;
            Say($"No other machine heard in {DeafSeconds} s. Sending goes out fine, so if you are not "
                + "alone here, this machine is the one that cannot receive: check that ShackAssistant may pass the firewall (incoming, on every network profile). Installing it again sets that rule.");
        }

        private void Say(string line, bool loud = false)
        {
            _notes.Say(line, loud);
            AppLogger.App.Info("Contest network: " + line);
        }

        private string ContestNetworkName()
        {
            var name = Contest.Name;
            // A null or empty contest name gives just "this network".
            return name is { Length: > 0 } ? name + " on this network" : "this network";
        }
    }
}
