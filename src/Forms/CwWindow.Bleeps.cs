using ShackAssistant.Helpers;
using ShackAssistant.Helpers.Audio;
using ShackAssistant.Helpers.Audio.Bleeps;
using ShackAssistant.Helpers.Audio.Sstv;
using ChatEntry = ShackAssistant.Forms.ChatView.Entry;

namespace ShackAssistant.Forms;

// Bleeps, the keyboard-to-keyboard text mode, in the CW window: decoded traffic goes to the
// chat log and the panel, stations are marked on the waterfall, typed lines are sent, and
// pings are sent and answered.
public sealed partial class CwWindow
{
    private void PublishBleeps(BleepsReceiver rx)
    {
        // Only what changed since the last pass is handed to the panel.
        var changed = new List<ChatEntry>();

        // One entry per received message, updated in place while its text arrives. Our own
        // frame coming back through the decoder is not a decode: it is reported to the panel
        // against our own entry instead.
        var echoes = new List<(long Id, bool Finished, bool Complete, double SnrDb)>();

        // Stations currently in the middle of a frame, for the waterfall markers.
        var active = new List<(double Hz, string Call)>();

        // Pings and pongs in finished, complete frames.
        var pings = new List<(string From, BleepsPing.Parsed P, double SnrDb)>();

        foreach (BleepsReceiver.Message m in rx.Messages)
        {
            if (!m.Shown) continue;
            // A message seen for the first time gets the next id and the time it was first heard.
            // Both stay fixed while its text grows, so the panel updates one entry in place.
            if (!_bleepsSeen.TryGetValue(m, out (long Id, DateTime Utc, string State, bool Logged) rec))
                rec = (_bleepsNextId++, DateTime.UtcNow, "", false);

            // A message is pushed to the panel again only when this fingerprint changes: call,
            // text length, the complete and finished flags, and the text hash. The hash is
            // compared only within this process, so a hash that differs between runs does no harm.
            string st = $"{m.Call}|{m.Text.Length}|{m.Complete}|{m.Finished}|{m.Text.GetHashCode()}";

            // Our own transmission coming back.
            long? ownId = OwnEcho(m, rec.Utc);
            if (ownId is { } ownIdValue)
            {
                long oid = ownIdValue;
                if (st != rec.State)
                    echoes.Add((oid, m.Finished, m.Complete, m.SnrDb));
                // An echo keeps its record with Logged set, so it never reaches the chat log. Our
                // own line is logged once, when it is sent.
                _bleepsSeen[m] = (rec.Id, rec.Utc, st, true);
                continue;
            }

            var entry = new ChatEntry {
                Id = rec.Id, Utc = rec.Utc, Call = m.Call, Text = m.Text,
                Complete = m.Complete, Finished = m.Finished, Late = m.Late,
                Hz = m.CenterHz, SnrDb = m.SnrDb, Speed = m.Speed.Name,
                Length = TimeSpan.FromSeconds(
                    Math.Max(0, m.Decoder.LastHeard - m.StartSample) / 48000d)
            };
            if (st != rec.State && !BleepsPing.HideInChat(m.Text, m.Finished)) changed.Add(entry);
            // Logging happens once per message, when it finishes. Pings are collected only at that
            // moment, so a ping is handled once however many passes see it.
            if (m.Finished && !rec.Logged)
            {
                ChatLog(entry, false);
                rec.Logged = true;
                if (m.Complete && m.Call != null
                               && BleepsPing.Parse(m.Text) is { } ping)
                    pings.Add((m.Call, ping, m.SnrDb));
            }
            else if (!m.Finished)
                active.Add((entry.Hz, m.Call));
            _bleepsSeen[m] = (rec.Id, rec.Utc, st, rec.Logged);
        }

        // Messages older than two minutes are dropped, and what is kept about them with them.
        rx.Forget(120);
        foreach (BleepsReceiver.Message k in _bleepsSeen.Keys.Where(k => !rx.Messages.Contains(k)).ToList())
            _bleepsSeen.Remove(k);
        foreach (BleepsReceiver.Message k in _bleepsEcho.Keys.Where(k => !rx.Messages.Contains(k)).ToList())
            _bleepsEcho.Remove(k);

        // Pings are handled on the UI thread.
        if (pings.Count > 0 && !IsDisposed && IsHandleCreated)
            BeginInvoke(() => {
                foreach (var (from, p, snrDb) in pings) OnBleepsPing(from, p, snrDb);
            });

        // The stations are compared by count only. If the same number of stations are active,
        // nothing changed and no echoes arrived, the panel and markers are left as they are.
        if (changed.Count == 0 && echoes.Count == 0 && active.Count == _bleepsActive) return;
        // The count is kept even when no handle exists, so the next pass compares against it.
        _bleepsActive = active.Count;
        if (IsDisposed || !IsHandleCreated) return;
        BeginInvoke(() => {
            if (_bleepsPanel == null) return;
            if (changed.Count > 0) _bleepsPanel.Show(changed);
            foreach (var (id, finished, complete, snrDb) in echoes)
                _bleepsPanel.HeardBack(id, finished, complete, snrDb);
            _bleepsStations = active;
            UpdateBleepsMarkers();
        });
    }

    // Stations heard and our own TX spot, drawn on the waterfall as markers and a band. Only
    // what this mode set is taken away again.
    private void UpdateBleepsMarkers()
    {
        if (_bleepsMode && _bleepsPanel != null)
        {
            List<(double Hz, Color Colour, string Label)> marks = _bleepsStations
                .Select(s => (s.Hz, _bleepsPanel.ColourOf(s.Call), s.Call ?? "?")).ToList();
            BleepsSpeed speed = _bleepsPanel.Speed;
            // TxHz is the lower edge and CenterOffset moves it to the signal centre. The band is
            // the centre ± half the width, so TxHz 1500, offset 250 and width 500 give a centre of
            // 1750 and a band of 1500–2000 Hz.
            double tx = _bleepsPanel.TxHz + speed.CenterOffset;
            marks.Add((tx, Color.OrangeRed, speed == BleepsSpeed.Fast ? "TX Fast" : "TX"));
            _bleepsMarks = marks;
            _bleepsBands = [(tx - speed.WidthHz / 2d, tx + speed.WidthHz / 2d, Color.OrangeRed)];
            _waterfall.Bands = _bleepsBands;
            _waterfall.Markers = _bleepsMarks;
        }
        else
        {
            // Markers and bands are cleared only while the waterfall still holds the very lists
            // this mode set. Lists set by another mode are left alone.
            if (ReferenceEquals(_waterfall.Markers, _bleepsMarks)) _waterfall.Markers = null;
            if (ReferenceEquals(_waterfall.Bands, _bleepsBands)) _waterfall.Bands = null;
        }
    }

    private void BleepsClick(double hz)
    {
        // A click marks the centre, so the offset is taken off to get the TxHz the panel stores.
        if (_bleepsPanel != null)
            _bleepsPanel.SetTxHz(hz - _bleepsPanel.Speed.CenterOffset);
    }

    // ---- Sending --------------------------------------------------------------------

    /// <summary>Queues a line and starts sending if the transmitter is free.</summary>
    private void SendBleeps(string text)
    {
        _bleepsOut.Enqueue(text);
        _bleepsStopped = false;
        if (!_bleepsTx.IsRunning) NextBleeps();
        _bleepsPanel?.SetQueued([.. _bleepsOut]);
    }

    private void RemoveQueuedBleeps(int index)
    {
        // A Queue has no RemoveAt, so it is rebuilt without the item. An index out of range
        // changes nothing.
        List<string> kept = _bleepsOut.ToList();
        if (index < 0 || index >= kept.Count) return;
        kept.RemoveAt(index);
        _bleepsOut.Clear();
        foreach (string t in kept) _bleepsOut.Enqueue(t);
        _bleepsPanel?.SetQueued(_bleepsOut.ToArray());
    }

    private void StopBleeps()
    {
        _bleepsStopped = true;
        _bleepsOut.Clear();
        _bleepsPanel?.SetQueued([]);
        if (_bleepsTx.IsRunning) _bleepsTx.Stop();
    }

    private void NextBleeps()
    {
        // With nothing to send or the transmitter in use, only the queue display is refreshed.
        if (_bleepsOut.Count == 0 || _bleepsTx.IsRunning || _bleepsPanel == null)
        {
            _bleepsPanel?.SetQueued([.. _bleepsOut]);
            return;
        }
        // The line stays queued here, because nothing has been dequeued yet.
        if (TransmitBusy())
        {
            _bleepsPanel.SetStatus("Busy sending something else");
            return;
        }

        // The call from Station Setup is sent as ours; one that is not a valid call stops the send.
        string? from = BleepsCode.CleanCall(MacroContext().MyCall, out string callReason);
        // The receiver is given the call before the null check, so an invalid call also clears its
        // own call.
        if (_bleepsRx != null) _bleepsRx.OwnCall = from;
        // An invalid call drops every queued line, not just this one.
        if (from == null)
        {
            _bleepsOut.Clear();
            _bleepsPanel.SetQueued([]);
            _bleepsPanel.SetStatus("Cannot send: the station callsign must be " + callReason + " (Station Setup)");
            return;
        }
        if (UsePtt && !Ptt.IsReady(out string pttReason))
        {
            _bleepsOut.Clear();
            _bleepsPanel.SetQueued([]);
            MessageBox.Show(this, pttReason + " Set it under Settings -> Rig Profile -> Mode Master, Bleeps.",
                "Bleeps — PTT", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        // In duplex, whether our last frame went out on this same spot and is still on the air
        // or ended less than a minute ago; the free-spot search is told so.
        bool takeToHz;
        // A frame counts until its start plus its length plus 60 s. A 20 s frame is still counted
        // 80 s after it started. The spot must match the current TX centre within 1 Hz.
        lock (_ownLock)
            takeToHz = BleepsDuplex && _bleepsOwnSent.Count > 0
                       && Math.Abs(_bleepsOwnSent[^1].Hz - (_bleepsPanel.TxHz + _bleepsPanel.Speed.CenterOffset)) < 1
                       && DateTime.UtcNow <= _bleepsOwnSent[^1].Utc.AddSeconds(_bleepsOwnSent[^1].Seconds + 60);
        if (_bleepsPanel.AutoFreeSpot)
        {
            // The free spot is searched between 400 and 2500 Hz, and a move of less than 1 Hz is
            // ignored.
            double? free = _bleepsRx?.AutoSpot(_bleepsPanel.TxHz, _bleepsPanel.Speed, 400, 2500,
                takeToHz);
            if (free is double hz && Math.Abs(hz - _bleepsPanel.TxHz) >= 1)
            {
                _bleepsPanel.SetTxHz(hz);
                AppLogger.App.Info($"Bleeps: auto free spot -> {hz:0} Hz");
            }
        }
        // The line is dequeued only after the free-spot search, so it is modulated on the TX spot
        // just chosen.
        string text = _bleepsOut.Dequeue();
        _bleepsPanel.SetQueued(_bleepsOut.ToArray());
        // Macros in the line are expanded as the keyer does.
        text = CwMacros.Expand(text, MacroContext(), false);

        short[] samples;
        try
        {
            BleepsSpeed speed = _bleepsPanel.Speed;
            float[] wave = BleepsModem.Modulate(BleepsCode.Encode(from, text, speed),
                _bleepsPanel.TxHz, 0.9, speed);
            samples = new short[wave.Length];
            for (int i = 0; i < wave.Length; i++)
                samples[i] = (short)Math.Clamp(wave[i] * 32767f, -32767f, 32767f);
        }
        catch (ArgumentException ex)
        {
            _bleepsPanel.SetStatus("Cannot send: " + ex.Message);
            return;
        }

        // The transmitter plays at the mode's drive level.
        _bleepsTx.Volume = DriveGain;

        int txDev = OutputDeviceIndex();
        // The TX delay is held to 0–1000 ms and the PTT tail to 0–3000 ms.
        int delayMs = Math.Clamp(_settings.GetInt(ModeSection, "tx_delay_ms", 120), 0, 1000);
        int tailMs = Math.Clamp(_settings.GetInt(ModeSection, "ptt_tail_ms", 300), 0, 3000);
        // The length is in seconds at 48 kHz, so 480000 samples give 10 s.
        _bleepsNow = (text, samples.Length / 48000d);
        // With the override set, the panel is not marked as sending and no audio or PTT is
        // started.
        if (BleepsPlayOverride != null) BleepsPlayOverride(samples, _bleepsPanel.TxHz);
        else
        {
            _bleepsPanel.SetSending(true);
            _bleepsTx.Start(samples, txDev, UsePtt ? Ptt.Set : null, delayMs, tailMs);
        }
        UpdateTxButtons();
        double toHz = _bleepsPanel.TxHz + _bleepsPanel.Speed.CenterOffset;
        // A ping or pong line is not added to the panel's own entries.
        long sentId = BleepsPing.Parse(text) is not null
            ? 0
            : _bleepsPanel.AddOwn(from, text, toHz, _bleepsPanel.Speed.Name);

        // What we sent, where and when, so our own signal coming back through the decoder
        // can be recognised.
        lock (_ownLock)
        {
            _bleepsOwnSent.Add(new OwnSent(sentId, text, toHz, DateTime.UtcNow, _bleepsNow.Item2));
            // Only the last 20 sent lines are kept for echo matching.
            if (_bleepsOwnSent.Count > 20) _bleepsOwnSent.RemoveAt(0);
        }
        ChatLog(new ChatEntry {
            Id = 0, Utc = DateTime.UtcNow, Call = from, Text = text, Complete = true,
            Finished = true, Mine = true, Hz = toHz, SnrDb = double.NaN, Speed = _bleepsPanel.Speed.Name
        }, true);
        SetStatus($"Bleeps: sending {_bleepsNow.Item2:0} s on {_bleepsPanel.TxHz:0} Hz ({_bleepsPanel.Speed.Name})");
        AppLogger.App.Info($"Bleeps: sending {text.Length} chars, {_bleepsNow.Item2:0.0} s, {_bleepsPanel.TxHz:0} Hz, card {txDev}, PTT {(UsePtt ? Ptt.Describe() : "none (VOX)")}");
    }

    private void BleepsTick()
    {
        if (_bleepsTx.IsRunning)
            _bleepsPanel?.SetProgress(_bleepsTx.PlayedSeconds, _bleepsTx.TotalSeconds);
        UpdateBleepsDial();
        PingTimeouts();
        BlinkPing();
        BleepsLevelTick();
    }

    /// <summary>
    /// The panel's input meter: the peak of the blocks since the last tick in dB (-99 dB for
    /// silence), nothing when no blocks arrived, and a message when there is no audio input.
    /// </summary>
    private void BleepsLevelTick()
    {
        // While the meter is hidden, the peak and block count are not reset. The first visible
        // tick covers everything since then.
        if (!_bleepsLevel.Visible) return;
        float peak = _bleepsInPeak;
        _bleepsInPeak = 0;
        // The block counter is read and zeroed in one step, so no block counted meanwhile is lost.
        bool idle = Interlocked.Exchange(ref _bleepsInBlocks, 0) == 0;
        _bleepsLevel.Message = _capture == null ? "No audio input" : null;
        if (_capture != null)
        {
            // A peak of 0.5 gives about -6 dB and 1.0 gives 0 dB. Zero would give minus infinity,
            // so it shows as -99.
            float? db = idle ? null : (peak > 0 ? (float)(20 * Math.Log10(peak)) : -99f);
            _bleepsLevel.Update(db);
        }
    }

    // ---- Pings ----------------------------------------------------------------------

    private string? BleepsMyCall => BleepsCode.CleanCall(MacroContext().MyCall, out _);

    /// <summary>Calls whose pings are never answered, from the Bleeps settings.</summary>
    internal static HashSet<string> PingBlacklist(AppSettings s) =>
        new(s.Get("bleeps", "ping_blacklist", "")
                .Split(new[] { ' ', ',', ';' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(c => c.Trim().ToUpperInvariant()),
            StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Sends a Ping for <paramref name="call"/>, asking for the call when null. A ping is an
    /// ordinary Bleeps line; see <see cref="BleepsPing"/>.
    /// </summary>
    private void SendBleepsPing(string? call)
    {
        if (_bleepsPanel == null) return;
        if (call == null)
        {
            call = AskPingCall(_settings.Get("bleeps", "ping_last_call", ""));
            if (call == null) return;
        }
        string? ping = BleepsCode.CleanCall(call, out string reason);
        if (ping == null)
        {
            _bleepsPanel.SetStatus("Ping: the call must be " + reason);
            return;
        }
        // When our own call is invalid, BleepsMyCall is null and this check never matches.
        if (ping.Equals(BleepsMyCall, StringComparison.OrdinalIgnoreCase))
        {
            _bleepsPanel.SetStatus("Ping: that is your own call");
            return;
        }
        _settings.Set("bleeps", "ping_last_call", ping);
        string id;
        // The id must not clash with a ping still waiting for its pong.
        do
        {
            id = BleepsPing.NewId();
        } while (_pings.ContainsKey(id));
        _pings[id] = new PendingPing(ping, DateTime.UtcNow);
        var send = BleepsPing.PingText(ping, id);
        if (BleepsPingSendOverride != null) BleepsPingSendOverride(send);
        else SendBleeps(send);
        _bleepsPanel.SetStatus($"Ping {ping} ({id}) queued - waiting for the answer");
        PingEvent($"Ping {ping} ({id}) sent", false);
        AppLogger.App.Info("Bleeps: ping " + ping + " id " + id);
    }

    /// <summary>
    /// Asks for the call to ping; null when cancelled or left empty.
    /// </summary>
    private string? AskPingCall(string suggest)
    {
        using var f = new Form();
        f.SuspendLayout();
        f.AutoScaleDimensions = new SizeF(96f, 96f);
        f.AutoScaleMode = AutoScaleMode.Dpi;
        f.Text = "Ping";
        f.FormBorderStyle = FormBorderStyle.FixedDialog;
        f.MinimizeBox = f.MaximizeBox = false;
        f.ShowInTaskbar = false;
        f.StartPosition = FormStartPosition.CenterParent;
        f.AutoSize = true;
        f.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        f.Font = new Font("Arial", 9f);
        f.Padding = new Padding(10);
        var grid = new TableLayoutPanel {
            AutoSize = true, ColumnCount = 2, Dock = DockStyle.Fill
        };
        var box = new TextBox { Text = suggest, Width = 140,
                                CharacterCasing = CharacterCasing.Upper };
        var ok = new Button { Text = "Ping", DialogResult = DialogResult.OK,
                              AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                              MinimumSize = new Size(75, 0) };
        var no = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel,
                              AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                              MinimumSize = new Size(75, 0) };
        grid.Controls.Add(new Label { Text = "Callsign:", AutoSize = true,
                                      Anchor = AnchorStyles.Left }, 0, 0);
        grid.Controls.Add(box, 1, 0);
        var rib = new FlowLayoutPanel { AutoSize = true,
                                        FlowDirection = FlowDirection.RightToLeft,
                                        Dock = DockStyle.Fill };
        rib.Controls.Add(no);
        rib.Controls.Add(ok);
        grid.Controls.Add(rib, 0, 1);
        grid.SetColumnSpan(rib, 2);
        f.Controls.Add(grid);
        f.AcceptButton = ok;
        f.CancelButton = no;
        f.ResumeLayout(performLayout: false);
        f.PerformLayout();
        UITheme.Apply(f);   // the app's theme
        // An empty or blank entry counts as cancelled.
        return f.ShowDialog(this) == DialogResult.OK && box.Text.Trim().Length > 0
            ? box.Text.Trim() : null;
    }

    /// <summary>
    /// Answers a ping: the pong reports how the ping was heard and goes out through the
    /// same queue as any other line.
    /// </summary>
    private void AnswerPing(string from, string id, double snrDb)
    {
        var pong = BleepsPing.PongText(from, id, snrDb);
        if (BleepsPingSendOverride != null) BleepsPingSendOverride(pong);
        else SendBleeps(pong);
        AppLogger.App.Info($"Bleeps: ping from {from} id {id} at {snrDb:0} dB - answering");
    }

    /// <summary>
    /// A ping or pong addressed to our call: a ping is answered at once, after a prompt, or
    /// not at all; a pong closes one of our own pings.
    /// </summary>
    private void OnBleepsPing(string from, BleepsPing.Parsed p, double snrDb)
    {
        if (_bleepsPanel == null) return;
        string? mine = BleepsMyCall;
        // Without a valid call of our own, every ping and pong is ignored.
        if (mine == null || !p.Call.Equals(mine, StringComparison.OrdinalIgnoreCase)) return;

        if (p.Kind == BleepsPing.Kind.Ping)
        {
            // Answers are remembered for ten minutes, so a repeated ping is not answered twice.
            foreach (string key in _pingAnswered.Where(kv => kv.Value < DateTime.UtcNow.AddMinutes(-10))
                         .Select(kv => kv.Key).ToList())
                _pingAnswered.Remove(key);
            // A case-insensitive copy, so the same call in other casing counts as already
            // answered.
            var answered = new HashSet<string>(_pingAnswered.Keys, StringComparer.OrdinalIgnoreCase);
            switch (BleepsPing.Decide(mine, from, p, _settings.GetBool("bleeps", "ping_auto_reply", true),
                        PingBlacklist(_settings), answered))
            {
                case BleepsPing.Reply.Blacklisted:
                    PingNote("Ping from " + from + " ignored (blacklist, Bleeps Settings)");
                    AppLogger.App.Info($"Bleeps: ping from {from} id {p.Id} ignored: on the blacklist");
                    break;
                case BleepsPing.Reply.AnsweringOff:
                    PingNote($"Ping from {from} ({p.Id}) at {BleepsPing.FormatDb(snrDb)} - answering pings is off (Bleeps Settings)");
                    break;
                case BleepsPing.Reply.Answer:
                    // The key is the call in upper case, a space and the ping id.
                    _pingAnswered[from.ToUpperInvariant() + " " + p.Id] = DateTime.UtcNow;
                    // The delay is held to 0–120 s. At 0 the ping is answered at once, without a
                    // prompt.
                    int delay = Math.Clamp(_settings.GetInt("bleeps", "ping_answer_delay", 10), 0, 120);
                    if (delay == 0)
                    {
                        AnswerPing(from, p.Id, snrDb);
                        PingNote($"Ping from {from} ({p.Id}) at {BleepsPing.FormatDb(snrDb)} - answering");
                        break;
                    }
                    // One prompt at a time; further pings wait in the queue behind it.
                    _pingIncoming.Enqueue((from, p.Id, snrDb, delay));
                    _bleepsPanel.SetStatus($"Ping from {from} ({p.Id}) at {BleepsPing.FormatDb(snrDb)} - answering in {delay} s unless you cancel");
                    PingEvent($"Ping from {from} ({p.Id}) at {BleepsPing.FormatDb(snrDb)}", true);
                    // Only one PromptPings loop runs at a time. Pings that arrive while its dialog
                    // is open are queued here and picked up by the same loop. BeginInvoke lets
                    // this handler return before the modal dialog opens.
                    if (!_pingPromptOpen)
                    {
                        _pingPromptOpen = true;
                        BeginInvoke(PromptPings);
                    }
                    break;
            }
        }
        else if (_pings.TryGetValue(p.Id, out var pending)
                 && pending.Call.Equals(from, StringComparison.OrdinalIgnoreCase))
        {
            _pings.Remove(p.Id);
            TimeSpan took = DateTime.UtcNow - pending.Utc;
            // A pong without a report shows "?".
            string did = p.SnrDb is int d ? BleepsPing.FormatDb(d) : "?";
            PingNote($"Ping {from}: answered after {took.TotalSeconds:0} s - {from} heard you at {did}, you hear {from} at {BleepsPing.FormatDb(snrDb)}");
            AppLogger.App.Info($"Bleeps: pong from {from} id {p.Id}: they heard us at {did}, we hear them at {snrDb:0} dB, {took.TotalSeconds:0} s");
        }
        // A pong for no ping of ours, or from another call, is ignored.
    }

    private void PromptPings()
    {
        try
        {
            while (_pingIncoming.Count > 0 && !IsDisposed)
            {
                var (from, id, snrDb, delay) = _pingIncoming.Dequeue();
                // A minimised window is restored so the prompt is seen.
                if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
                using var dlg = new PingAnswerDialog(from, id, BleepsPing.FormatDb(snrDb), delay);
                if (dlg.ShowDialog(this) == DialogResult.Yes)
                {
                    AnswerPing(from, id, snrDb);
                    _bleepsPanel?.SetStatus($"Ping from {from} ({id}) at {BleepsPing.FormatDb(snrDb)} - answered{(dlg.ByTimer ? "" : " (Answer now)")}");
                    PingEvent($"Ping from {from} ({id}) - answered{(dlg.ByTimer ? " automatically" : " (Answer now)")}", false);
                }
                else
                {
                    _bleepsPanel?.SetStatus($"Ping from {from} ({id}) - not answered (cancelled)");
                    PingEvent($"Ping from {from} ({id}) - not answered (Don't answer)", false);
                    AppLogger.App.Info($"Bleeps: ping from {from} id {id} - not answered: cancelled by the operator");
                }
            }
        }
        finally { _pingPromptOpen = false; }
    }
}
