using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Windows.Forms;
using ShackAssistant.Helpers;
using ShackAssistant.Helpers.Audio;

namespace ShackAssistant.Forms
{
    public sealed partial class CwWindow
    {
        private void WireSstvReceiver(Helpers.Audio.Sstv.SstvDecoder dec, bool live)
        {
            dec.Started += m =>
            {
                // BeginInvoke needs a live handle; once the form is closing, the event is dropped.
                if (IsDisposed || !IsHandleCreated) return;
                // A picture with no VIS code: the sync pulses ARE the
                // timing reference, set the mode by sight
                bool noHeader = dec.StartedWithoutHeader;
                BeginInvoke(() =>
                {
                    _sstvPanel?.RxStarted(m, m.Lines, noHeader);
                    SetStatus("Receiving " + m.Name +
                        (noHeader ? " - no header, started on its sync pulses" : ""));
                });
            };
            dec.Progress += (pic, rows) =>
            {
                // The mode and the lock travel with the picture: asking
                // the decoder for them by the time the event is handled
                // would give the next frame's answers
                var m = dec.Current;
                double afc = dec.OffsetHz;
                // Ownership of pic passes to RxProgress. Wherever it cannot be handed over, it is
                // disposed here or in the else branch.
                if (IsDisposed || !IsHandleCreated || m is null)
                {
                    pic.Dispose();
                    return;
                }
                BeginInvoke(() =>
                {
                    if (_sstvPanel is not null) _sstvPanel.RxProgress(pic, rows, m, afc);
                    else pic.Dispose();
                });
            };
            dec.Finished += (pic, m, partial) =>
            {
                if (live)
                {
                    // The buffer exists only when at least one kind of ID listening is on; null
                    // turns it off. The step counter restarts for every live frame.
                    _cwIdBuf = _settings.GetBool("sstv", "cw_id_listen", true)
                        || _settings.GetBool("sstv", "fsk_id_listen", true)
                        ? new List<float>() : null;
                    _idStep = 0;
                    // Any previous frame’s excuse is stale now
                    _cwIdPicture = null;
                }
                double afc = dec.OffsetHz;
                if (IsDisposed || !IsHandleCreated) { pic.Dispose(); return; }
                BeginInvoke(() =>
                {
                    // Remove the radio’s broadband noise from the decode,
                    // then save the cleaned picture and show that
                    pic = Denoised(pic);
                    // An incomplete frame is saved only when save_partial allows it; the default
                    // is true. A null path means either not wanted or not saved.
                    bool wantSave = !partial || _settings.GetBool("sstv", "save_partial", true);
                    // The suffix marks the file's origin. An incomplete frame decoded from a WAV
                    // gets "_partial_wav".
                    string path = wantSave ? SaveSstvPicture(pic, "rx", m.Name,
                        (partial ? "_partial" : "") + (live ? "" : "_wav")) : null;
                    // Tell the ID-timing estimator which picture this
                    // block's CW excuse covers
                    if (live) _cwIdPicture = path;

                    if (path is not null)
                        WriteSstvInfo(path, true, m.Name, partial, live, afc);
                    // Automatic upload happens only for live, saved pictures, and only when the
                    // upload settings allow it.
                    if (live && path is not null && Helpers.Audio.Sstv.SstvUpload.AutoRx(_settings))
                        UploadRxAfterId(path);
                    // The dump only holds the last frame decoded
                    // (_sstvLastDec): remember whose it is, so a Redo that
                    // switched sampling loads THIS picture and not one
                    // decoded later
                    _sstvLastDec = dec;
                    var log = Helpers.AppLogger.App;
                    log.Info($"SSTV: received {m.Name}{(partial ? " (incomplete)" : "")}, " +
                        $"AFC {afc:+0;-0;0} Hz, {path ?? (wantSave ? "NOT saved" : "not kept")}");

                    if (_sstvPanel is not null)
                        _sstvPanel.RxDone(pic, m, partial, path, afc);
                    else
                        pic.Dispose(); // closed mid-decode: there is nowhere to show it
                    SetStatus("Received " + m.Name + (partial ? " (incomplete)" : "")
                        + (path is not null ? " - saved" : " - could not be saved"));
                });
            };
        }

        private void BuildSstvPanel(Control host)
        {
            _sstvPanel = new SstvPanel(_settings)
            {
                Dock = DockStyle.Fill,
                Visible = false,
            };
            _sstvPanel.Station = () => { var ctx = MacroContext(); return (MyCall: ctx.MyCall, Locator: ctx.MyLocator); };
            _sstvPanel.Expand = text => CwMacros.Expand(text, MacroContext(), false);
            _sstvPanel.Folder = SstvFolder;
            _sstvPanel.SendRequested = StartSstv;
            _sstvPanel.BsrRequested = SendBsr;
            _sstvPanel.TextSendRequested = SendSstvText;
            _sstvPanel.ResendRequested = SendResend;
            _sstvPanel.EyeSource = _kgRx.Eye;
            _sstvPanel.StopRequested = () => _sstvTx.Stop();
            _sstvPanel.Redo = (ppm, ms) =>
            {
                // The dump comes from whichever decoder last finished a
                // frame - it may have advanced since (the radio keeps
                // going)
                var dec = _sstvLastDec ?? _sstvRx;
                var again = dec.Redo(ppm, ms);
                // Denoised like a live decode, so it looks as it will be saved
                return again is null ? null : Denoised(again);
            };
            _sstvPanel.RecToggle = ToggleSstvRec;
            _sstvPanel.RecSeconds = RecordedSeconds;
            _sstvPanel.WavRequested = DecodeSstvWav;
            _sstvPanel.TuneRequested = TuneSstv;
            // The centre marker draws the DIAL frequency of the SSB
            // carrier, so it has to ask the rig which one is selected;
            // null when it cannot answer, which hides the marker
            _sstvPanel.RigMHz = () =>
                _rigState?.Invoke() is { Item1: true, Item2: > 0 } st ? st.Item2 / 1e6 : null;
            _sstvPanel.OptionsChanged = ApplySstvOptions;
            _sstvPanel.TxModeChanged = m =>
            {
                if (_sstvMode) _waterfall.Markers = SstvMarkersFor(m);
            };
            //  The box names what is blocking a frame that is switched
            //  on, so a picture that never comes is explained on screen
            //  rather than left to guess at
            _sstvPanel.StatusSource = () =>
            {
                Helpers.Audio.Sstv.SstvStatus rx;
                bool kg;
                // Each status is read under its own short lock. KG-STV is asked about only when
                // the SSTV receiver is not listening.
                lock (_decLock) rx = _sstvRx.Status;
                if (rx.Listening) return rx;        // working: say nothing
                lock (_decLock) kg = _kgRx.Hearing;
                if (kg) return rx with { Paused = "KG-STV" };
                // With capture not running, paused stays null and the receiver's status is
                // returned unchanged. Otherwise the first matching cause wins, in the order
                // written.
                string paused = _capture?.IsRunning != true ? null
                    : (Sending?.IsSending == true || _sstvTx.IsRunning) ? "Sending"
                    : _wavBusy ? "Decoding WAV"
                    // Right after (re)starting the device has the
                    // transport running but no callback has filled a
                    // spectrum frame yet, so nothing is decoded until it
                    // has - say "starting", which self-corrects
                    : DateTime.UtcNow < _captureWarmUntil.AddSeconds(2) ? "Starting"
                    : "No audio";
                return paused is null ? rx : rx with { Paused = paused };
            };
            ApplySstvOptions();
            WireSstvReceiver(_sstvRx, true);
            WireKgReceiver(_kgRx, true);

            // why is null for a transmission that ran to the end, "stopped" for one halted, and
            // any other text is shown as the failure reason.
            _sstvTx.Finished += why =>
            {
                if (IsDisposed || !IsHandleCreated) return;
                BeginInvoke(new Action(() =>
                {
                    _sstvPanel?.SetSending(false);
                    _sstvPanel?.TxDone();
                    _sstvTxMode = null;
                    UpdateTxButtons();
                    string msg = why is null ? _sstvWhat + " sent"
                        : why == "stopped" ? _sstvWhat + " stopped"
                        : "Sending failed: " + why;
                    _sstvPanel?.SetStatus(msg);
                    SetStatus(msg);
                }));
            };
            host.Controls.Add(_sstvPanel);
        }

        // Renders and plays one picture, keying like any other outgoing
        // signal. Dropped, not queued, while anything else is transmitting
        private void StartSstv(Helpers.Audio.Sstv.SstvMode mode, Image picture)
        {
            // A request made while anything is transmitting is ignored without a message.
            if (_sstvTx.IsRunning || TransmitBusy()) return;
            if (UsePtt)
            {
                // Same rule as PSK: no valid PTT, no keying
                if (!Ptt.IsReady(out var why))
                {
                    MessageBox.Show(this, why +
                        " Set it under Settings -> Rig Profile -> Mode Master, SSTV.",
                        "SSTV — PTT", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
            }
            // The wait cursor is put back in the finally, including when encoding fails.
            Cursor = Cursors.WaitCursor;
            short[] samples; string txName, file;
            try
            {
                _sstvTx.Volume = DriveGain;
                //  A leading 1500 Hz calibration tone of 800 ms keeps the
                //  VIS header's start from being cut off. Nothing is added for a
                //  KG-STV picture, whose block timing assumes it is whole.
                bool cal = _settings.GetBool("sstv", "cal_tones", false)
                    && mode.Layout != Helpers.Audio.Sstv.SstvLayout.Digital;
                if (mode.Layout == Helpers.Audio.Sstv.SstvLayout.Digital)
                {
                    var kg = Helpers.Audio.Sstv.KgStv.KgStvEncoder.Encode(picture, MacroContext().MyCall,
                        Helpers.Audio.Sstv.SstvModes.IsConv(mode),
                        Helpers.Audio.Sstv.SstvModes.IsFourLevel(mode), 10, 1.0, null);
                    samples = kg.Samples;
                    _kgTxStarts = kg.BlockStarts;
                    _kgTxSeconds = kg.Seconds;
                    // The previous reference picture is disposed before being replaced. The stored
                    // copy is fitted to 320x240 whatever the source size.
                    _kgTxPicture?.Dispose();
                    _kgTxPicture = Helpers.Audio.Sstv.SstvEncoder.Fit(picture, 320, 240);
                    _kgTxMode = mode.Name;
                    _kgTxAt = DateTime.UtcNow;
                }
                else
                {
                    double ppm = SstvSettingsForm.Read(_settings, "tx_ppm");
                    // Everything appended below is also made at 48000 samples per second, so the
                    // concatenated buffer plays at a single rate.
                    samples = Helpers.Audio.Sstv.SstvEncoder.Encode(mode, picture, 48000,
                        1.0, ppm, cal);
                    _kgTxStarts = null;
                }
                _sstvTxLead = cal ? 0.8 : 0;

                // FSK ID: the mode name is short enough that the time costs
                // almost nothing on a picture that runs for a minute.
                // It follows the picture.
                if (_sstvPanel is { FskIdOn: true })
                {
                    string idCall = MacroContext().MyCall;
                    // With no call sign set, the FSK ID is left out rather than sent empty.
                    if (idCall?.Length > 0)
                        samples = samples.Concat(
                            Helpers.Audio.Sstv.SstvFskId.Encode(idCall, 48000, 1.0)).ToArray();
                }
                // The CW ID goes LAST
                if (_sstvPanel is { CwIdOn: true } cwPanel)
                {
                    string text = CwMacros.Expand(cwPanel.CwIdText, MacroContext(), true);
                    var id = Helpers.Audio.Sstv.SstvCwId.Encode(text,
                        cwPanel.CwIdHz, cwPanel.CwIdWpm, 48000, 1.0, 400.0);
                    // The final order is picture, then FSK ID, then CW ID.
                    samples = samples.Concat(id).ToArray();
                }
            }
            catch (Exception ex)
            {
                Helpers.AppLogger.App.Exception("SSTV encode", ex);
                SetStatus("Could not make the picture: " + ex.Message);
                // The picture is not saved or sent when encoding failed.
                return;
            }
            finally { Cursor = Cursors.Default; }

            // Named in the status line when the transmit ends
            _sstvWhat = mode.Name;
            // The mode of the frame now being sent
            _sstvTxMode = mode;
            txName = mode.Name;
            // The saved copy is the picture fitted to the mode's shown width and line count. That
            // temporary image is disposed after saving.
            using (var shown = Helpers.Audio.Sstv.SstvEncoder.Fit(picture, mode.ShowWidth, mode.Lines))
                file = SaveSstvPicture(shown, "tx", txName, "");
            if (file is not null) WriteSstvInfo(file, false, txName, false, true, null);

            if (file is not null && Helpers.Audio.Sstv.SstvUpload.AutoTx(_settings)) UploadSstv(file, false);

            // The key-up delay is limited to 0–1000 ms and the tail to 0–3000 ms, with a default
            // of 300 ms.
            int delay = Math.Clamp(
                _settings.GetInt(ModeSection, "tx_delay_ms", 120), 0, 1000);
            int tail = Math.Clamp(
                _settings.GetInt(ModeSection, "ptt_tail_ms", 300), 0, 3000);
            _sstvPanel?.SetSending(true);
            _sstvTx.Start(samples, OutputDeviceIndex(),
                UsePtt ? Ptt.Set : null, delay, tail);
            UpdateTxButtons();
            // A KG-STV length comes from its encoder; the other modes use the mode's nominal
            // length.
            SetStatus($"Sending {txName} ({(mode.Layout == Helpers.Audio.Sstv.SstvLayout.Digital ? _kgTxSeconds : mode.Seconds):0} s)");
            var log = Helpers.AppLogger.App;
            // The length comes from the actual sample count. For example, 5,760,000 samples is
            // 120.0 s.
            log.Info($"SSTV: sending {mode.Name}, {samples.Length / 48000.0:0.0} s, " +
                $"card {OutputDeviceIndex()}, PTT {(UsePtt ? Ptt.Describe() : "none (VOX)")}");
        }

        // Switching the setting itself raises the line's event, so that
        // has to be ignored while this is settling the line to the mode's
        private void ShowModeBox()
        {
            // Restores the earlier value rather than clearing it. When SetMode calls this under
            // its own guard, the flag stays set until SetMode's finally.
            bool wasSwitching = _switchingMode;
            _switchingMode = true;
            try { _cboMode.SelectedItem = Choice(_mode); }
            finally { _switchingMode = wasSwitching; }
        }

        private void EditModeSettings()
        {
            using (var dlg = new RttyModeSettingsForm(_rtty) { Changed = SaveRtty })
                dlg.ShowDialog(this);
        }

        private void SaveRtty()
        {
            _rtty.Save(_settings);
            _settings.Save();
            // The receiver is retuned under the decode lock, on the current cursor's mark tone.
            lock (_decLock) _rttyRx?.Apply(_rtty, MarkFor(_waterfall.CursorHz), AfskFlip);
            ShowTonePair();
        }

        // While RTTY is on, the display shows the two tones; otherwise
        // the usual single waterfall line
        private void ShowTonePair()
        {
            if (_rttyMode)
            {
                _waterfall.PairShiftHz = _rtty.ShiftHz;
                // The filter is twice the baud rate, kept within 20–1000 Hz. For example, 45.45
                // baud gives 90.9 Hz.
                _waterfall.BandwidthHz = Math.Clamp(2.0 * _rtty.Baud, 20.0, 1000.0);
                // With CAT on, the line shows where the SIGNAL is.
                _waterfall.TuneMarkHz = _rtty.CatTune ? Math.Clamp(_rtty.CatPitchHz, 300.0, 3000.0) : 0;
            }
            else
            {
                _waterfall.PairShiftHz = 0;
                _waterfall.TuneMarkHz = 0;
                _waterfall.BandwidthHz = _tbBandwidth.Value;
            }
        }

        private void SetMode(KeyMode mode)
        {
            // Setting the box's own selection below changes the line, which
            // raises this again - so one job at a time, and the selection is
            // the only path in
            if (_switchingMode) return;
            _switchingMode = true;
            // Captured before the switch, so the device reopen and the ALC warning after the try
            // compare against the mode being left.
            string watched = RxDevice;
            bool predictedAfsk = Info.Audio;
            StopTune();
            try
            {
                // Per mode: each remembers its own tune spot and the
                // marker the operator put there, so switching leaves
                // one taken by the other on screen
                SaveCursorForMode();
                _lastClickHz = double.NaN;
                // The new mode's cursor is a new AFC anchor; zero lets the first AFC pass pin it.
                _afcAnchorHz = 0;
                _mode = mode;
                bool rtty = _rttyMode;
                // The log names a call-less transmission by the mode
                _rxLog.Rtty = rtty;
                ShowModeBox();
                LoadCursorForMode();
                Text = UITheme.WindowTitle(WindowName);
                KeepQuickLogWhole();
                // A picture needs more height than CW or RTTY: size the window
                // for one on entry.
                if (_sstvMode && WindowState == FormWindowState.Normal && IsHandleCreated)
                {
                    // The Operate tab's Rx reads 860 px wide on a designed
                    // 1300 px window; the layout is laid out for the designed
                    // width, so scale the width back to that and size the
                    // height from it on the floor the designer gave.
                    int width = (int)Math.Round(Width * 860.0 / 1300);
                    // The height is never below the form's minimum. On a 1300 px wide window the
                    // width works out to 860, so the height becomes 860 unless MinimumSize is
                    // taller.
                    int height = Math.Max(width, MinimumSize.Height);
                    // Never taller than the screen: on a small display the
                    // Fit mode's player keeps the picture in view, and the
                    // operator can still size the window by hand if they
                    // want more headroom.
                    var area = Screen.FromControl(this).WorkingArea;
                    Height = Math.Min(height, area.Height);
                }

                // Follow the default on new QSOs only while it has not
                // been edited; an operator's own mode choice is kept
                // across the switch
                string oldDefault = _quickLog.DefaultMode;
                _quickLog.DefaultMode = ModeName;
                // The box is overwritten only when it still holds the old default, compared
                // case-insensitively after trimming.
                if (_quickLog.ModeBox.Text.Trim().Equals(oldDefault, StringComparison.OrdinalIgnoreCase))
                    _quickLog.ModeBox.Text = ModeName;
                _quickLog.FollowRstDefault();

                foreach (var c in _cwBarOnly) c.Visible = _cwMode;
                foreach (var c in _cwCtrlOnly) c.Visible = _cwMode;
                ApplyRxExtra();
                foreach (var c in _rttyCtrlOnly) c.Visible = rtty;
                foreach (var c in _textCtrlOnly) c.Visible = _textMode;
                _split.Visible = _textMode;
                if (_sstvPanel is not null) _sstvPanel.Visible = _sstvMode;
                _sstvPanel?.SetKgStv(_mode == KeyMode.KgStv);
                // A picture is found by its own signal, so the channel picker
                // is no use for it; and neither the spectrum's CW marker nor
                // the fixed message line means anything on a picture
                if (!_sstvMode) { lock (_decLock) { _sstvRx.Reset(); _kgRx.Reset(); } _sstvPanel?.RxIdle(); StopSstvRec(); _wavCts?.Cancel(); }
                //  Image number over the waterfall while SSTV is up
                _waterfall.Markers = _sstvMode ? SstvMarkersFor(_sstvPanel?.Mode ?? Helpers.Audio.Sstv.SstvModes.All[0]) : null;
                _waterfall.ShowCursor = !_sstvMode && !_bleepsMode;
                BleepsModeChanged();
                _btnModeSettings.Visible = _chkReverse.Visible = rtty;
                _btnTune.Visible = _afsk;
                LayoutTxBar();
                ApplyOrientation();
                ShowTxTone();

                if (rtty)
                {
                    // Created once on first use and then reused. Apply comes before Reset, so the
                    // receiver restarts on the new settings.
                    lock (_decLock)
                    {
                        _rttyRx ??= NewRttyReceiver();
                        _rttyRx.Apply(_rtty, MarkFor(_waterfall.CursorHz), AfskFlip);
                        _rttyRx.Reset();
                    }
                }
                lock (_decLock)
                {
                    _decoder?.Break();
                }
                ShowCwViewTabs(_cwMode);

                _meter.Threshold = rtty ? (float)_rtty.SquelchDb : _settings.GetInt("cw", "threshold_db", 12);
                _settings.Set("cw", "key_mode", _mode.ToString());
                // Only the AFSK flag of the active mode family is written; the other family's
                // stored choice is left alone.
                if (rtty) _settings.Set("rtty", "afsk", _mode == KeyMode.RttyAfsk);
                else if (_cwMode) _settings.Set("cw", "afsk", _mode == KeyMode.CwAfsk);
                _settings.Save();
                ShowTonePair();
                ShowRttySettings();
            }
            finally { _switchingMode = false; }

            // These run after the guard is released, outside the try.
            ReopenCaptureIfDeviceChanged(watched);
            PutModeOnRig();
            WarnAboutAlc(predictedAfsk);
        }

        private RttyReceiver NewRttyReceiver()
        {
            var rx = new RttyReceiver();
            rx.TextDecoded += t =>
            {
                if (IsDisposed || !IsHandleCreated) return;
                BeginInvoke(() => AppendDecoded(t));
            };
            return rx;
        }

        private void ShowRttySettings()
        {
            // The boxes follow the stored setting when it changes for
            // another reason - the dialog's Remember. Setting Checked
            // would write the stored value straight back, so a change made
            // in the dialog would survive only until the next settings save
            bool wasSwitching = _switchingMode;
            // Restores the previous value for the same reason as ShowModeBox, so a call from
            // inside SetMode does not drop its guard.
            _switchingMode = true;
            try
            {
                _chkCatTune.Checked = _rtty.CatTune;
                _chkReverse.Checked = _rtty.Reverse;
            }
            finally { _switchingMode = wasSwitching; }
        }

        // UI helpers ------------------------------------------------------

        private static CheckBox ToggleButton(string text, int x, int y, int w, int h)
        {
            var b = new ToggleKey
            {
                Text = text,
                Appearance = Appearance.Button,
                FlatStyle = FlatStyle.Flat,
                TextAlign = ContentAlignment.MiddleCenter,
                AutoSize = false,
                Location = new Point(x, y),
                Size = new Size(w, h),
                Font = new Font("Arial", 9F),
                BackColor = SystemColors.Control,
            };
            b.FlatAppearance.BorderSize = 0;
            // Blue while the key is locked on, so a held-down PTT cannot be
            // mistaken for an idle one
            b.FlatAppearance.CheckedBackColor = ToggleOn;
            // The colour is set once at creation and again on every toggle, so it always matches
            // Checked.
            b.CheckedChanged += (_, _) => Colour(b);
            Colour(b);
            return b;
        }

        // A thin vertical line between the bar's groups
        private static Panel AddDivider(Panel bar, int x, int inset = 4)
        {
            var d = new Panel
            {
                Location = new Point(x, inset),
                Size = new Size(1, Math.Max(8, bar.Height - inset * 2)),
                BackColor = SystemColors.ControlDark,
            };
            bar.Controls.Add(d);
            return d;
        }

        // Appends must not move the reader from where they left the view.
        // Decoded text is appended while it is being read, and an append makes
        // the box scroll: the first visible line is put back afterwards,
        // so the operator can still follow a line.
        private void KeepingTheView(Action work)
        {
            // Before the handle exists there is no scroll position to keep, so the work just runs.
            if (!_txtDecoded.IsHandleCreated) { work(); return; }
            IntPtr h = _txtDecoded.Handle;
            int top = (int)SendMessage(h, EM_GETFIRSTVISIBLELINE, IntPtr.Zero, IntPtr.Zero);
            work();
            int now = (int)SendMessage(h, EM_GETFIRSTVISIBLELINE, IntPtr.Zero, IntPtr.Zero);
            // Scrolls by the difference in lines. A negative count moves the view back up to where
            // it was before the append.
            if (now != top) SendMessage(h, EM_LINESCROLL, IntPtr.Zero, top - now);
        }

        // Back to following the newest text (the Following control)
        private void ScrollRxToEnd()
        {
            if (_txtDecoded.IsHandleCreated)
                SendMessage(_txtDecoded.Handle, WM_VSCROLL, SB_BOTTOM, IntPtr.Zero);
        }

        private void StartNewLine()
        {
            if (IsDisposed) return;
            // Calls from other threads are marshalled onto the UI thread.
            if (InvokeRequired) { BeginInvoke(new Action(StartNewLine)); return; }
            _rxLog.NewLine();
            string text = _txtDecoded.Text;
            // An empty box or one already ending in a newline gets no extra blank line, but the
            // log line is still started above.
            if (text.Length == 0 || text.EndsWith("\n")) return;
            _txtDecoded.AppendText(Environment.NewLine);
            _txtDecoded.SelectionStart = _txtDecoded.TextLength;
            ScrollRxToEnd();
        }

        // Replays up to ten seconds of recent audio through a freshly-tuned
        // decoder, so the new tone decodes at once
        private void ReplayHistory(double hz)
        {
            var spectrum = _spectrum;
            var dec = _decoder;
            if (spectrum is null || dec is null) return;
            if (Sending?.IsSending == true) return;
            // At most ten seconds of audio is taken. At 48 kHz that is 480,000 samples, and fewer
            // than 24,000 (half a second) is not replayed.
            int count = Math.Min(spectrum.Available, spectrum.SampleRate * 10);
            if (count < spectrum.SampleRate / 2) return;
            float[] recent = spectrum.Recent(count);
            // The reset and the replay happen under the decode lock, so live blocks cannot
            // interleave with the history.
            lock (_decLock)
            {
                dec.ToneHz = hz;
                dec.BandwidthHz = _waterfall.BandwidthHz;
                dec.ThresholdDb = ThresholdDb;
                dec.Reset();
                _analysis.Clear();
                // Audio is fed in 4800-sample blocks, 0.1 s at 48 kHz; the last block may be
                // shorter.
                for (int at = 0; at < recent.Length; at += 4800)
                {
                    var block = new float[Math.Min(4800, recent.Length - at)];
                    Array.Copy(recent, at, block, 0, block.Length);
                    dec.Process(block, spectrum.SampleRate);
                }
            }
            RxExtraRetune(hz, recent, spectrum.SampleRate);
        }

        // Flattens the slow amplitude envelope across the tuned window.
        // Each slice spans about 250 Hz, with a floor on its bin count.
        // At least two slices, each sorted for its median.
        // Below 64 bins there is no profile worth taking.
        private void NormaliseToLocalNoise(float[] db, int lastBin, double hzPerBin)
        {
            int n = lastBin + 1;                 // bins 0..lastBin are the window
            if (n < 64) return;

            // This is a bin count, not hertz. At 2 Hz per bin the 250 Hz target gives 125 bins;
            // hzPerBin is floored at 0.5, so that term never exceeds 500 bins.
            int sliceBins = Math.Max(16, (int)(250 / Math.Max(0.5, hzPerBin)));
            // This rounds up, so a short last slice still gets its own median. For example, 300
            // bins in 128-bin slices make 3 slices, the last one 44 bins wide.
            int numSlices = (n + sliceBins - 1) / sliceBins;
            if (numSlices < 2) return;

            // Both buffers only ever grow and are reused from call to call. _profAt is replaced
            // together with _profDb so the two always have room for the same count.
            if (_profDb.Length < numSlices) { _profDb = new float[numSlices]; _profAt = new int[numSlices]; }
            if (_chunkBuf.Length < sliceBins) _chunkBuf = new float[sliceBins];

            // Each slice's median, and the bin it sits at
            int used = 0;
            for (int start = 0; start < n; start += sliceBins)
            {
                int len = Math.Min(sliceBins, n - start);
                Array.Copy(db, start, _chunkBuf, 0, len);
                Array.Sort(_chunkBuf, 0, len);
                // For an even length this takes the upper of the two middle values.
                _profDb[used] = _chunkBuf[len / 2];
                _profAt[used] = start + len / 2;
                used++;
            }

            // The local level at each bin: held flat at the ends, ramped
            // between slice centres in the middle
            for (int bin = 0; bin < n; bin++)
            {
                float level;
                if (bin <= _profAt[0]) level = _profDb[0];
                else if (bin >= _profAt[numSlices - 1]) level = _profDb[numSlices - 1];
                else
                {
                    // Finds the first centre at or past the bin and ramps linearly from the one
                    // before. With centres at bins 32 and 96 and medians of -80 and -70 dB, bin 64
                    // gets frac 0.5 and a level of -75 dB.
                    int k = 1;
                    while (k < numSlices - 1 && _profAt[k] < bin) k++;
                    int x0 = _profAt[k - 1], x1 = _profAt[k];
                    // Slices are disjoint, so neighbouring centres should differ, but a zero span
                    // would divide by zero; the level then takes the left slice's median.
                    float frac = x1 == x0 ? 0 : (float)(bin - x0) / (x1 - x0);
                    level = _profDb[k - 1] + (_profDb[k] - _profDb[k - 1]) * frac;
                }
                // Subtracting in dB divides by the local level, so the local noise floor comes out
                // near 0 dB.
                db[bin] -= level;
            }
        }

        // Feeds the CW analysis window with the decoder's trace, marks
        // and printed text.
        // Subscribed only while the tab is showing, so a session that is
        // not being examined pays nothing for it.
        private void WireAnalysis()
        {
            // Without a decoder there is nothing to wire.
            if (_decoder is not { } dec) return;
            if (_view.SelectedTab == _pgAnalysis)
            {
                _analysis.ShowUnresolved = _chkUnresolved.Checked;
                // Hooks are set only while the analysis tab is selected and cleared as soon as it
                // is left.
                dec.Trace = t => _analysis.Add(t);
                dec.Marked = (kind, at) => _analysis.Mark(kind, at);
                dec.Printed = (text, at) => _analysis.Printed(text, at);
            }
            else
            {
                dec.Trace = null;
                dec.Marked = null;
                dec.Printed = null;
            }
        }
        private string RxLogContext()
        {
            var parts = new List<string>();
            // A missing callback gives an empty frequency, which fails the parse below, so only
            // the tone is logged.
            var (_, freq) = _bandInfo?.Invoke() ?? ("", ""); // null before any rig has told us the dial; fall back to the offset
            if (double.TryParse(
                    (freq ?? "").Trim().Replace(',', '.'),
                    NumberStyles.Float,
                    CultureInfo.InvariantCulture,
                    out double mhz)
                && mhz > 0)
            {
                // MHz to kHz with one decimal place. For example, 14.23 becomes "14230.0 kHz".
                parts.Add((mhz * 1000.0).ToString("0.0", CultureInfo.InvariantCulture) + " kHz");
            }
            parts.Add((_rttyMode ? "centre " : "tone ") + _waterfall.CursorHz.ToString("0") + " Hz");
            return string.Join("  ", parts);
        }

        private void OpenRxLog(bool rtty)
        {
            string path = _rxLog.PathFor(rtty);
            // A missing log is reported in the status line and never created.
            if (!File.Exists(path))
            {
                SetStatus("No " + (rtty ? RttyHeader : CwHeader) + " text logged today (" + path + ")");
                return;
            }
            try
            {
                // Notepad, whatever the extension is associated with
                Process.Start(new ProcessStartInfo("notepad.exe")
                {
                    ArgumentList = { path },
                    UseShellExecute = false,
                });
            }
            catch (Exception ex) { SetStatus("Could not open the log: " + ex.Message); }
        }

        private void OpenRxLogFolder()
        {
            try
            {
                // The folder is created first, so it opens even before anything has been logged.
                Directory.CreateDirectory(_rxLog.Folder);
                MainForm.OpenFolder(_rxLog.Folder);
            }
            catch (Exception ex) { SetStatus("Could not open the folder: " + ex.Message); }
        }
    }
}
