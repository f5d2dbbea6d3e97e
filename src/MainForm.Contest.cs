using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ShackAssistant.Forms;
using ShackAssistant.Helpers;
using ShackAssistant.Helpers.Net;
using ShackAssistant.Models;

namespace ShackAssistant;

public partial class MainForm
{
	private void UpdateContestNetworkNow()
	{
		bool should = _logbook.IsContestLog && Contest.On;
		if (should && _peers is null)
		{
			var p = new PeerLink(47730);
			p.Note += line => { AppLogger.App.Info($"Contest network: {line}"); _notes.Say(line); };
			if (p.Start())
			{
				_peers = p;
				_sync = new PeerSync(AnswerPeer);
				_sync.Note += line => { AppLogger.App.Info($"Contest network: {line}"); _notes.Say(line); };
				_sync.Start();
				StartClusterMaster(p);
				// Peer events arrive off the UI thread, so each kind is marshalled with
				// BeginInvoke; a form whose handle is gone or going drops the message silently.
				p.Shouted += (kind, body, from) =>
				{
					if (kind == ShoutMaster || kind == ShoutWhoMaster)
					{
						if (!IsHandleCreated) return;
						try { BeginInvoke(() => HeardMasterShout(kind, body)); } catch { }
						return;
					}
					if (kind == ShoutSpot)
					{
						if (!IsHandleCreated) return;
						try { BeginInvoke(() => HeardSpot(body, from)); } catch { }
						return;
					}
					if (kind != ShoutChange) return;
					var said = PeerSync.UnpackAnswer(body);
					var changes = said?.Changes;
					// An empty or unreadable change shout is dropped here, before it costs a trip
					// to the UI thread.
					if (changes is null || changes.Count <= 0 || !IsHandleCreated) return;
					try { BeginInvoke(() => TakeFromElsewhere(changes, from, echo: true)); } catch { }
				};
				// Resume shouting after the highest sequence this machine already has in the log,
				// so entries the others have seen are not sent again after a restart.
				_shouted = LogSync.Have(_logbook).TryGetValue(LogIdentity.ThisMachine, out long seen) ? seen : 0;
				NoteSerialTop();
				PushPeerAdvert();
				_peerTick ??= new System.Windows.Forms.Timer { Interval = PeerTickMs };
				_peerTick.Tick -= PeerTick_Tick;
				_peerTick.Tick += PeerTick_Tick;
				_peerTick.Start();
				_netUpAt = DateTime.UtcNow;
				_heardSomeone = false;
				_saidDeaf = false;
				AppLogger.App.Info($"Contest network on, port {p.Port}");
			}
			else p.Dispose();
			return;
		}

		// Torn down only when the network was running and is no longer wanted; any other state
		// leaves it as it is.
		if (!should && _peers is { } going)
		{
			// Clearing _cluster before ApplyClusterRole lets the cluster window fall back to its
			// free role while the link is still being torn down.
			_peers = null;
			_cluster = null;
			ApplyClusterRole();
			var dyingSync = _sync;
			_sync = null;
			_shared = null;
			_asked.Clear();
			_shouted = 0;
			_peerTick?.Stop();
			try { dyingSync?.Dispose(); } catch { }
			// The link is disposed off the UI thread so that stopping its sockets cannot stall the
			// form.
			Task.Run(() => going.Dispose());
			AppLogger.App.Info("Contest network off");
		}
	}

	/// <summary>
	/// Says once when two machines are sending with the same transmitter. Says it
	/// again only when it ends, so it is one line per incident and not one per beacon.
	/// </summary>
	private void NoteTransmitterClash(PeerLink peers)
	{
		string clash = TransmitterRule.ClashNote(
			TransmitterRule.Clash(peers.Stations().Where(r => r.Sharing).Select(r => (r.Machine, r.Transmitter))));
		// The note is kept as it was last said, so an unchanged clash, or no clash, says nothing
		// on the next tick.
		if (clash == _saidClash) return;
		_saidClash = clash;
		if (clash.Length > 0) Say(clash, loud: true);
		else Say("Transmitter numbers are unique again.");
	}

	private void PeerTick_Tick(object? sender, EventArgs e)
	{
		var peers = _peers;
		if (peers is not null)
		{
			foreach (var p in peers.Peers())
			{
				_serials.Heard(p.Says.Machine, long.TryParse(p.Says.Holding,
					System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out long h) ? h : 0);
				_serials.HeardTop(p.Says.Machine, p.Says.Top);
			}
			// Serial counts from machines no longer seen are dropped, so a vanished peer does not
			// hold the top number.
			_serials.OnlyThese(peers.Peers().Select(p => p.Says.Machine));
			NoteIfNobodyIsHeard(peers);
			NoteTransmitterClash(peers);
			if (_cluster is { } cm)
			{
				// A MasterSeq of zero means that peer has no claim on the master, so it is not
				// offered to the cluster master.
				foreach (var peer in peers.Peers())
					if (peer.Says.MasterSeq > 0)
						cm.Heard(peer.Says.ClusterMaster, peer.Says.MasterSeq, peer.Says.MasterBy);
				cm.Present(peers.Peers().Select(p => p.Says.Machine));
			}
			ApplyClusterRole();
			// Without a reservation, the sent exchange is worked out again from the log on every
			// tick, since other machines may have moved the serials.
			if (Contest.On && !Contest.HasReservation) { Contest.ProvisionalFromLog(); RefreshSentExchange(); }
		}
		ShareLogbook();
		PushPeerAdvert();
		AskWhoeverIsAhead();
		JoinIfAsked();
	}

	/// <summary>
	/// Sends out whatever we have written that the others have not seen. Cheap when there is
	/// nothing, so it is safe to call whenever the log might have moved.
	/// </summary>
	private void ShoutMyChanges()
	{
		NoteSerialTop();
		var peers = _peers;
		if (peers is null || !_logbook.IsContestLog || _logbook.LogbookId.Length == 0) return;
		var changes = LogSync.Since(_logbook, LogIdentity.ThisMachine, _shouted);
		if (changes.Count == 0) return;
		foreach (var c in changes)
		{
			// Each change goes as a shout of its own, the same shape TakeFromElsewhere unpacks on
			// the other side.
			peers.Shout(ShoutChange, PeerSync.Pack(new PeerSync.Answer(new[] { c })));
			// _shouted moves forward only, so changes that arrive out of sequence never pull it
			// back and cause a resend.
			if (c.Seq > _shouted) _shouted = c.Seq;
		}
		PushPeerAdvert();
		peers.Beacon();
	}

	/// <summary>
	/// Only the file name without folder or extension is used, so the same contest file kept in
	/// different folders gives the same key; null gives "".
	/// </summary>
	internal static string CtdKey(string? sourceFile)
		=> System.IO.Path.GetFileNameWithoutExtension(sourceFile ?? "");

	private void NoteSerialTop()
	{
		if (!Contest.On || Contest.Current is not { } c) return;
		long taken = 0;
		// The top serial is the largest found in the log; with none above zero the serial tracker
		// is left alone.
		foreach (long n in SerialsInLog(c.SendTemplate)) taken = Math.Max(taken, n);
		if (taken > 0) _serials.KnownTop(taken);
	}

	/// <summary>
	/// The settings key the master of this contest is kept under: contest, station
	/// callsign and contest file, in capitals, with anything but letters and digits
	/// made an underscore.
	/// </summary>
	private string ClusterMasterKey()
	{
		// For example, contest "CQ WW", callsign "G4ABC" and file "cqww.ctd" give
		// "CQ_WW_G4ABC_CQWW".
		string key = $"{Contest.Name}|{_settings.StationCallsign}|{CtdKey(Contest.Current?.SourceFile)}";
		var sb = new StringBuilder(key.Length);
		foreach (char ch in key.ToUpperInvariant())
			sb.Append(char.IsLetterOrDigit(ch) ? ch : '_');
		return sb.ToString();
	}

	private void StartClusterMaster(PeerLink link)
	{
		var cm = new ClusterMaster(LogIdentity.ThisMachine);
		cm.Note += (text, loud) => Say(text, loud);
		cm.Changed += () =>
		{
			var key = ClusterMasterKey();
			if (cm.IAmMaster)
				_settings.Set(ClusterMasterSection, key, cm.Seq.ToString(System.Globalization.CultureInfo.InvariantCulture));
			else
				_settings.RemoveKey(ClusterMasterSection, key);
			try { _settings.Save(); }
			catch (Exception ex) { AppLogger.App.Exception("cluster master save", ex); }
			PushPeerAdvert();
			// Role changes are beaconed at once rather than waiting for the next tick, so the
			// others learn of the new master quickly.
			try { _peers?.Beacon(); } catch { }
			ApplyClusterRole();
		};
		_cluster = cm;
		// The last master for this contest comes back - a restart is not a new chair.
		if (long.TryParse(_settings.Get(ClusterMasterSection, ClusterMasterKey(), ""),
			System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out long heldSeq))
			cm.Restore(heldSeq);
		// And ask who holds it now - a peer that joined after they sent theirs.
		try { link.Shout(ShoutWhoMaster, "{}"); } catch { }
	}

	private void HeardMasterShout(string kind, string body)
	{
		var cm = _cluster; if (cm is null) return;
		// A who-is-master question is answered only by the master, so one question gets one
		// answer.
		if (kind == ShoutWhoMaster) { if (cm.IAmMaster) ShoutClusterMaster(); return; }
		try
		{
			var o = JObject.Parse(body);
			// A missing field is read as empty or zero; an unreadable body is ignored.
			cm.Heard((string?)o["m"] ?? "", (long?)o["q"] ?? 0, (string?)o["b"] ?? "");
		}
		catch { }
	}

	private void ShoutClusterMaster()
	{
		var link = _peers; var cm = _cluster;
		// A sequence of zero means no master has been chosen, so there is nothing to announce.
		if (link is null || cm is null || cm.Seq <= 0) return;
		var o = new JObject { ["m"] = cm.Master, ["q"] = cm.Seq, ["b"] = cm.By };
		try { link.Shout(ShoutMaster, o.ToString(Formatting.None)); } catch { }
	}

	/// <summary>I will do this one - the contest may be called by anybody in it.</summary>
	private bool ChooseClusterMaster(string machine)
	{
		var cm = _cluster; if (cm is null) return false;
		cm.Choose(machine);
		ShoutClusterMaster();
		return true;
	}

	// ---- the cluster, reached through one of us ------------------------------

	private void WireClusterWindow(DxClusterForm w)
	{
		w.SpotParsed = OwnSpotRead;
		w.SendViaMaster = SendSpotViaMaster;
		_backlogFrom = ""; _backlogHost = "";
		ApplyClusterRole();
	}

	private void OwnSpotRead(DxSpot spot, bool live)
	{
		var net = DxClusterForm.ToNet(spot);
		lock (_recentLock)
		{
			_recentSpots.Add(net);
			// At most the newest 400 spots are kept; the oldest are cut from the front.
			if (_recentSpots.Count > 400) _recentSpots.RemoveRange(0, _recentSpots.Count - 400);
		}
		// Only live spots read by the master are shouted, so a backlog replayed into the window is
		// not sent out again.
		if (live && _cluster?.IAmMaster == true && _peers is { } link)
			try { link.Shout(ShoutSpot, net.Pack()); } catch { }
	}

	/// <summary>A spot from the master's node - fed in, never re-shouted.</summary>
	private void HeardSpot(string body, string from)
	{
		var cm = _cluster;
		if (cm is null || cm.IAmMaster || cm.Master.Length == 0) return;
		// Spots from any machine but the current master are ignored, so a former master still
		// shouting cannot feed in old spots.
		if (!string.Equals(from, cm.Master, StringComparison.OrdinalIgnoreCase)) return;
		var s = NetSpot.Unpack(body); if (s is null) return;
		_lastMasterSpotUtc = DateTime.UtcNow;
		if (_dxClusterWindow is { IsDisposed: false } w) w.TakeSpots(new[] { s }, false);
	}

	/// <summary>
	/// Answers a client's catch-up question. Only from somebody who is master - a
	/// machine might still hold spots from a contest that has since been handed on,
	/// and we must not feed those out as though they were live.
	/// </summary>
	private PeerSync.Answer SpotsAsked()
	{
		if (_cluster?.IAmMaster != true) return new PeerSync.Answer(null, why: "that machine is not the cluster master");
		List<NetSpot> held;
		lock (_recentLock) held = _recentSpots.ToList();
		return new PeerSync.Answer(null, spots: NetSpot.Backlog(held, DateTime.UtcNow));
	}

	/// <summary>
	/// A spot queued here by hand, written out by the machine the cluster window
	/// actually lives on.
	/// </summary>
	private PeerSync.Answer SendSpotAsked(PeerSync.Ask ask)
	{
		if (_cluster?.IAmMaster != true)
			return new PeerSync.Answer(null, why: $"{LogIdentity.ThisMachine} is not the cluster master.");
		var s = NetSpot.Unpack(ask.Body);
		if (s is null) return new PeerSync.Answer(null, why: "That spot could not be read.");
		if (_dxClusterWindow is not { IsDisposed: false } w || !w.IsConnected)
			return new PeerSync.Answer(null, why: $"{LogIdentity.ThisMachine} is not connected to a cluster.");
		string? why = w.WriteSpot(s.Dx, s.Freq, s.Comment);
		if (why is not null) return new PeerSync.Answer(null, why: $"{LogIdentity.ThisMachine}: {why}");
		// For example, a Freq of 14.025 MHz shows as 14025.0 kHz.
		Say($"Spot for {s.Dx} on {s.Freq * 1000:0.0} kHz sent for {ask.Who}.");
		return new PeerSync.Answer(null);
	}

	/// <summary>
	/// Sends a spot typed at a client. Only the master's window is on the cluster, so
	/// the spot goes there and comes back the usual way - to this machine too, since
	/// everybody takes spots from the master.
	/// </summary>
	private void SendSpotViaMaster(string call, double freqMhz, string comment)
	{
		var (master, why) = SpotRoute();
		if (master is null) { Say(why); return; }   // never send it locally and invent a "sent"
		string me = LogIdentity.ThisMachine;
		string logId = _logbook.LogbookId;
		// Packed the same way NetSpot.Pack packs, so HeardSpot reads what it reads at the master.
		string body = new NetSpot("", freqMhz, call, _settings.StationCallsign, comment, DateTime.UtcNow).Pack();
		string name  = master.Says.Machine;
		string addr  = master.Address;
		int    port  = master.Says.TcpPort;
		Task.Run(() =>
		{
			var said = PeerSync.AskOf(addr, port, new PeerSync.Ask("spot", me, 0, logId, me, body));
			// The outcome is worked out on the worker thread, and Say is called from there too.
			var outcome = SpotSendOutcome(said, name, call);
			if (outcome.Sent)
			{
				try { System.Media.SystemSounds.Asterisk.Play(); } catch { }
				return; // the spot itself follows back with the cluster
			}
			Say(outcome.Why);
		});
	}

	/// <summary>The machine that should send a spot, and why not when it can not.</summary>
	private (PeerLink.Peer? Master, string Why) SpotRoute()
	{
		if (_cluster is not { } cm || _peers is not { } link || cm.Master.Length == 0)
			return (null, "No cluster master has been chosen, so nobody can send this spot.");
		var m = link.Peers().FirstOrDefault(x => string.Equals(x.Says.Machine, cm.Master, StringComparison.OrdinalIgnoreCase));
		// A master with no TCP port or address cannot be asked, so the spot is refused here rather
		// than sent off to fail.
		if (m is null || m.Says.TcpPort <= 0 || m.Address.Length == 0)
			return (null, $"{cm.Master} is the cluster master but is not on the network - the spot was not sent.");
		if (m.Says.ClusterHost.Length == 0)
			return (null, $"{cm.Master} is not connected to a cluster - the spot was not sent.");
		return (m, "");
	}

	/// <summary>
	/// What to tell the operator once a spot has gone from here, by way of the master's machine.
	/// </summary>
	internal static (bool Sent, string Why) SpotSendOutcome(PeerSync.Answer? said, string master, string call)
	{
		if (said is null)
			return (false, $"{master} did not answer - the spot for {call} was not sent.");
		if (said.Why.Length > 0)
			return (false, said.Why.EndsWith('.') ? said.Why + " The spot was not sent." : said.Why + " - the spot was not sent.");
		return (true, $"Spot for {call} sent via {master}.");
	}

	/// <summary>Names what this machine does for the cluster, and where its spots come from.</summary>
	private void ApplyClusterRole()
	{
		if (_dxClusterWindow is not { IsDisposed: false } w) return;
		(var role, string line, bool warn) = ClusterRoleLine();
		w.SetNetworkRole(role, line, warn);

		// The master reads its own. A client takes its spots from the master, and
		// once it has the master and somewhere to ask catches up on the last while.
		if (role != DxClusterForm.NetRole.Slave || _cluster is not { } cm || _peers is not { } link)
		{ _backlogFrom = ""; _backlogHost = ""; return; }
		var mp = link.Peers().FirstOrDefault(p => string.Equals(p.Says.Machine, cm.Master, StringComparison.OrdinalIgnoreCase));
		// The master is not yet reachable, so the remembered master is left as it was and the next
		// tick tries again.
		if (mp is null || mp.Says.TcpPort <= 0 || mp.Address.Length == 0) return;
		string host = mp.Says.ClusterHost;
		// The backlog is asked for once per master and cluster host; asking again only when either
		// changes avoids a request on every tick.
		if (string.Equals(_backlogFrom, cm.Master, StringComparison.OrdinalIgnoreCase) && host == _backlogHost) return;
		_backlogFrom = cm.Master; _backlogHost = host;
		if (host.Length > 0) AskBacklog(mp);
	}

	/// <summary>What the tray line says this machine's part in the cluster is.</summary>
	internal (DxClusterForm.NetRole Role, string Line, bool Warn) ClusterRoleLine()
	{
		if (_cluster is not { } cm || _peers is not { } link || cm.Master.Length == 0)
			return (DxClusterForm.NetRole.Free, "", false);
		var peers = link.Peers();
		if (cm.IAmMaster)
		{
			string host = _dxClusterWindow is { IsDisposed: false } win ? win.ConnectedTo : "";
			if (host.Length == 0)
				return (DxClusterForm.NetRole.Master,
					"Cluster master - not connected to a cluster, so the other machines have no spots.", true);
			// Every peer counts as a client here, whether or not it has a cluster window open.
			int clients = peers.Count;
			string s = clients switch
			{
				0 => $"Cluster master on {host} - no clients yet.",
				1 => $"Cluster master on {host} - 1 client receives these spots.",
				_ => $"Cluster master on {host} - {clients} clients receive these spots.",
			};
			return (DxClusterForm.NetRole.Master, s, false);
		}

		var m = peers.FirstOrDefault(p => string.Equals(p.Says.Machine, cm.Master, StringComparison.OrdinalIgnoreCase));
		if (m is null)
			return ((DateTime.UtcNow - _netUpAt).TotalSeconds < 15
					? DxClusterForm.NetRole.Slave : DxClusterForm.NetRole.Free,
				_lastMasterSpotUtc == default
					? $"Spots come from {cm.Master}, which is not on the network."
					: $"{cm.Master} is gone - no spots since {_lastMasterSpotUtc:HH:mm} UTC.",
				true);
		if (m.Says.ClusterHost.Length == 0)
			return (DxClusterForm.NetRole.Slave,
				$"{cm.Master} is not connected to a cluster - no spots.", true);
		return (DxClusterForm.NetRole.Slave, $"Spots from {cm.Master} ({m.Says.ClusterHost}).", false);
	}

	private void AskBacklog(PeerLink.Peer master)
	{
		string me = LogIdentity.ThisMachine, id = _logbook.LogbookId, name = master.Says.Machine, addr = master.Address;
		int port = master.Says.TcpPort;
		// A little after we join - his own backlog must reach us over the net first.
		Task.Run(async () =>
		{
			// Waiting four seconds lets the master's own backlog reach it over the network first,
			// so the catch-up holds what it has.
			await Task.Delay(4000).ConfigureAwait(false);
			var said = PeerSync.AskOf(addr, port, new PeerSync.Ask("spots-since", me, 0, id, me, ""), 10000);
			// The answer is shown on the UI thread; once the form's handle is gone the answer is
			// dropped.
			if (!IsHandleCreated) return;
			try
			{
				BeginInvoke(() =>
				{
					if (said is null) { Say($"{name} did not answer when asked for its recent spots."); return; }
					if (said.Why.Length > 0) { Say($"{name}: {said.Why}"); return; }
					int n = _dxClusterWindow is { IsDisposed: false } w && said.Spots is not null
						? w.TakeSpots(said.Spots, true) : 0;
					Say($"Took {n} recent spot(s) from {name}.");
				});
			}
			catch { }
		});
	}
}
