using System.Diagnostics;
using ShackAssistant.Forms;
using ShackAssistant.Helpers;
using ShackAssistant.Models;

namespace ShackAssistant
{
    public partial class MainForm : Form
    {
        // Fires one of the twelve function-key messages. An empty key does nothing; the
        // built-in tags act on the entry or the rig, and anything else is sent as a split,
        // a CAT command or a sound file.
        private void RunEntryMacro(int slot)
        {
            // The set is loaded on first use; VoiceFrameInSet reads _entryMacros without loading
            // it, so it finds nothing until a key has been fired once.
            if (_entryMacros == null) { _entryMacros = LoadRememberedMacroSet(); }
            // Only slots 0 to 11 (F1 to F12) exist. Any other value returns without a status
            // message.
            if (slot < 0 || slot >= 12) { return; }
            var macro = _entryMacros.Keys[slot];
            if (macro.IsEmpty)
            {
                lblStatusLeft.Text = $"F{slot + 1} is empty.";
                return;
            }

            // Content is trimmed before anything is matched, so leading or trailing spaces around
            // a tag do not stop it from being recognised.
            var content = macro.Content.Trim();
            if (content.Length == 0)
            {
                lblStatusLeft.Text = $"F{slot + 1} ({macro.Label}) has nothing to send.";
                return;
            }

            // A tag that has been renamed is reported with what to use in its place.
            var what = EntryMacros.RenamedTag(content);
            if (what != null) { lblStatusLeft.Text = $"F{slot + 1} ({macro.Label}): {what}"; return; }

            // The built-in tags match regardless of case, but only when the tag is the whole
            // content. "<LOG> now" falls through to the split, CAT and sound-file checks.
            var upper = content.ToUpperInvariant();
            switch (upper)
            {
                case "<WIPE>":
                    WipeFields(true);
                    lblStatusLeft.Text = "Wiped.";
                    return;

                case "<LOG>":
                    TryContestLog();
                    return;

                case "<MARK>":
                    MarkOnBandMap(slot, macro.Label);
                    return;

                // <PTT> toggles; the two explicit forms set one state or the other.
                case "<PTT>":       MicPtt(!_micPtt); return;
                case "<PTT ON>":    MicPtt(true); return;
                case "<PTT OFF>":   MicPtt(false); return;
            }

            // A bare <SPLIT> asks for the value.
            if (SplitTag.Ask(content, out var presetOffset))
            {
                // Ask is tried before Parse. A bare <SPLIT> must reach the prompt before Parse
                // gets a chance to read it.
                AskSplit(presetOffset, slot, macro.Label);
                return;
            }

            // <SPLIT ON>, <SPLIT OFF>, or <SPLIT +1000> / <SPLIT 7.060>.
            var split = SplitTag.Parse(content);
            if (split.HasValue)
            {
                DoSplit(split.Value, slot, macro.Label);
                return;
            }

            // <CAT ...>: raw commands sent to the rig.
            var cat = CatCommand.Parse(content);
            if (cat.HasValue)
            {
                SendCat(cat.Value, slot, macro.Label);
                return;
            }

            // A sound file to be played.
            var wav = WavPath(content);
            if (wav != null) { PlayWav(wav, slot, macro.Label); return; }

            // Reached only when no tag, CAT command or sound file matched.
            lblStatusLeft.Text = $"F{slot + 1}: not sent";
        }

        // Marks the call in the entry on the band map, at the rig's frequency or, without
        // a connected rig, at the frequency typed in the entry.
        private void MarkOnBandMap(int slot, string label)
        {
            string key = $"F{slot + 1} ({label})";
            string call = txtCallsign.Text.Trim().ToUpperInvariant();
            if (call.Length == 0)
            {
                lblStatusLeft.Text = key + ": no call in the entry to mark";
                return;
            }

            // The rig's frequency first, then the one in the frequency box.
            long hz = _hamlib is { IsConnected: true } h ? h.LastFrequencyHz : 0;
            // A comma is accepted as the decimal mark, so "7,074" reads like "7.074" under the
            // invariant culture. The typed box is used only when the rig gives no frequency above
            // zero; a connected rig's frequency wins even when the box says otherwise.
            if (hz <= 0 && double.TryParse(txtFrequency.Text.Trim().Replace(',', '.'),
                    System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out var mhz)
                && mhz > 0) { hz = (long)Math.Round(mhz * 1e6); }
            if (hz <= 0)
            {
                lblStatusLeft.Text = key + ": no frequency to mark " + call + " on";
                return;
            }

            string mode = cmbMode.Text.Trim();
            BandMapMarks.Add(call, hz, mode);
            // For example, 7074000 Hz is shown as "7074.0".
            string khz = (hz / 1000.0).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture);
            // The mark is stored either way. An open DX Cluster window only drops the hint from
            // the status text.
            bool open = _dxClusterWindow is { IsDisposed: false };
            lblStatusLeft.Text = $"Stored {call} on {khz} kHz{(mode.Length > 0 ? " " + mode : "")}"
                                 + (open ? "" : " (open DX Cluster > Band Map to see it)");
            AppLogger.App.Info($"Band map: marked {call} on {khz} kHz {mode}");
        }

        // Sends the commands of a <CAT> tag to the rig in the background. Nothing is sent
        // when one of them is malformed, and text after the tag is reported as not sent.
        private void SendCat(CatCommand.Parsed cat, int slot, string label)
        {
            string key = $"F{slot + 1} ({label})";
            // Every command is checked before any is sent, so one malformed command blocks the
            // whole key.
            var bad = cat.Commands.Where(c => !c.Ok).ToList();
            if (bad.Count > 0)
            {
                lblStatusLeft.Text = key + ": " + bad[0].Error + " — nothing sent";
                return;
            }
            if (_hamlib is not { IsConnected: true } h)
            {
                lblStatusLeft.Text = key + ": no rig connected";
                return;
            }
            // The list is copied here on the UI thread, and the background task works only on this
            // copy.
            var cmds = cat.Commands.ToList();
            string rest = cat.Rest;
            lblStatusLeft.Text = key + ": sending " + CatCommand.Describe(cmds[0]) + (cmds.Count > 1 ? $" (+{cmds.Count - 1})" : "");
            System.Threading.Tasks.Task.Run(() =>
            {
                // Holds the first error. The loop stops there, so commands after a failed one are
                // not sent.
                string? second = null;
                foreach (var c in cmds)
                {
                    AppLogger.Hamlib.Info("CAT macro " + key + ": " + CatCommand.Describe(c));
                    // A voice-memory play is remembered, so the matching stop can be sent later.
                    if (CatCommand.IsVoicePlay(c.Bytes)) { _voiceFrame = c.Bytes; }
                    second = h.SendRaw(c.Bytes, c.Hex);
                    if (second != null) { AppLogger.Hamlib.Warn("CAT macro " + key + ": " + second); break; }
                }
                // The form may have closed while the commands were going out. Without a handle,
                // BeginInvoke cannot reach the UI thread.
                if (!IsHandleCreated) { return; }
                BeginInvoke(new Action(() =>
                {
                    lblStatusLeft.Text = second != null
                        ? key + ": " + second
                        : key + ": CAT sent" + (rest.Length > 0 ? ", '" + rest + "' not sent" : "");
                }));
            });
        }

        // Turns split on or off on the rig. The transmit frequency is worked out from the
        // rig's last read frequency, and the command itself runs in the background.
        private void DoSplit(SplitTag.Split split, int slot, string label)
        {
            string key = $"F{slot + 1} ({label})";
            if (!split.Ok) { lblStatusLeft.Text = key + ": " + split.Error; return; }
            if (_hamlib is not { IsConnected: true } h) { lblStatusLeft.Text = key + ": no rig connected"; return; }
            // The transmit frequency is worked out here from the rig frequency read at the moment
            // the key was pressed, not when the command runs.
            long tx = SplitTag.TxFrequency(split, h.LastFrequencyHz);
            // This interim text is replaced once the background call returns.
            lblStatusLeft.Text = key + ": split " + (split.On ? "on" : "off");
            System.Threading.Tasks.Task.Run(() =>
            {
                string? why = h.SetSplit(split.On, tx);
                AppLogger.Hamlib.Info($"Split macro {key}: on={split.On} tx={tx} -> {why ?? "ok"}");
                if (!IsHandleCreated) { return; }
                BeginInvoke(new Action(() =>
                {
                    lblStatusLeft.Text = why == null ? SplitTag.Describe(split, tx) : key + ": " + why;
                }));
            });
        }

        // A bare <SPLIT> asks for the value, starting from the tag's preset or, without one,
        // from the last answer given.
        private void AskSplit(string preset, int slot, string label)
        {
            string key = $"F{slot + 1} ({label})";
            // "+1000" is used only when the tag has no preset and nothing has been saved yet.
            string initial = preset.Length > 0 ? preset : _settings.Get("macros", "split_offset", "+1000");
            string? answer = AskLine("Split", "Offset in Hz (+1000), a frequency, or OFF:", initial);
            // Null means the dialog was cancelled. An empty answer is not null and goes on to
            // FromAnswer.
            if (answer == null) { lblStatusLeft.Text = key + ": left alone."; return; }
            var split = SplitTag.FromAnswer(answer);
            if (!split.Ok) { lblStatusLeft.Text = key + ": " + split.Error; return; }
            // Remembered for next time.
            _settings.Set("macros", "split_offset", answer.Trim());
            _settings.Save();
            DoSplit(split, label: label, slot: slot);
        }

        // A one-line input box in the size the rest of the dialogs use, for the handful of places a
        // setting is asked for rather than kept. Null when nothing was accepted.
        private string? AskLine(string title, string caption, string value)
        {
            // Turns 96-DPI pixels into device pixels. At 144 DPI, U(360) = 540.
            int U(int px) => (int)(DeviceDpi / 96f * px);
            // Sizes are scaled by hand through U, which is why AutoScaleMode is None.
            using var dlg = new Form
            {
                Text = title,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                AutoScaleMode = AutoScaleMode.None,
                MinimizeBox = false, MaximizeBox = false,
                StartPosition = FormStartPosition.CenterParent,
                ClientSize = new Size(U(360), U(112)),
                Font = new Font("Arial", 9),
                ShowInTaskbar = false
            };
            var lbl = new Label { Text = caption, Left = U(12), Top = U(14), Width = U(336), Height = U(20) };
            var box = new TextBox { Text = value, Left = U(12), Top = U(38), Width = U(336) };
            var ok  = new Button { Text = "OK",     DialogResult = DialogResult.OK,     Left = U(178), Top = U(70), Width = U(80),  Height = U(28) };
            var cl  = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Left = U(266), Top = U(70), Width = U(82),  Height = U(28) };
            dlg.Controls.AddRange(new Control[] { lbl, box, ok, cl });
            // Enter accepts and Esc cancels.
            dlg.AcceptButton = ok; dlg.CancelButton = cl;
            UITheme.Apply(dlg);
            // The starting value is selected, so typing replaces it.
            box.SelectAll();
            // The text is returned untrimmed. Callers trim it themselves.
            return dlg.ShowDialog(this) == DialogResult.OK ? box.Text : null;
        }

        // Stops what is being sent: the microphone PTT, a playing sound file, or the rig's
        // voice memory. Hamlib's stop is tried first; when it fails, the stop frame matching
        // the last played (or configured) voice frame is sent instead.
        private bool StopVoice()
        {
            // An active microphone PTT is released on its own. A sound file or the voice memory is
            // not stopped by the same press.
            if (_micPtt) { MicPtt(false); return true; }
            bool played = false;
            if (_wav is { IsPlaying: true }) { _wavStop?.Stop(); _wav.Stop(); lblStatusLeft.Text = "Stopped."; played = true; }
            // Without a rig, the result says whether a sound file was stopped.
            if (_hamlib is not { IsConnected: true } h) { if (!played) { lblStatusLeft.Text = "No rig connected"; } return played; }
            // The frame is picked on the UI thread. The stop for the last played frame comes
            // first, then the stop for the first play frame found in the key set.
            var frame = CatCommand.VoiceStopFor(_voiceFrame) ?? CatCommand.VoiceStopFor(VoiceFrameInSet());
            lblStatusLeft.Text = "Stopping...";
            System.Threading.Tasks.Task.Run(() =>
            {
                string? why = h.StopVoiceMem();
                if (why != null)
                {
                    AppLogger.Hamlib.Info("Stop voice: Hamlib said '" + why + "'"
                        + (frame == null ? ", and no key of ours names one" : ", falling back on the frame from the message keys"));
                    // The fallback's result replaces Hamlib's error, so the status reflects the
                    // frame that was actually sent.
                    if (frame != null) { why = h.SendRaw(frame, CatCommand.IsCiv(frame)); }
                }
                if (!IsHandleCreated) { return; }
                BeginInvoke(new Action(() =>
                {
                    if (why != null) { AppLogger.Hamlib.Warn("Voice memory stop: " + why); }
                    lblStatusLeft.Text = why == null ? "Stopped" : "Radio not stopped";
                }));
            });
            // True means a stop was attempted. Whether the radio stopped is known only later, in
            // the status line.
            return true;
        }

        // The first voice-memory play frame found among the function keys' CAT commands.
        private byte[]? VoiceFrameInSet()
        {
            var keys = _entryMacros?.Keys;
            if (keys == null) { return null; }
            // Keys are searched in order, so the lowest key holding a play frame wins.
            foreach (var key in keys)
            {
                var cat = CatCommand.Parse(key.Content);
                if (!cat.HasValue) { continue; }
                foreach (var c in cat.Value.Commands)
                {
                    if (CatCommand.IsVoicePlay(c.Bytes)) { return c.Bytes; }
                }
            }
            return null;
        }

        // Sets up the contest row: the contest name and its tooltip, the exchange boxes, the
        // serial state and the contest fields. All of it follows whether a contest logbook is open.
        private void ApplyContestUi()
        {
            bool on = Contest.On;
            PushUdpStatus();
            UpdateContestNetwork();
            LayoutQsoEntry();
            lblContestName.Text = on ? Contest.Name : "—";
            lblContestName.ForeColor = on ? SystemColors.ControlText : SystemColors.GrayText;
            _contestTip.SetToolTip(lblContestName, !on ? "No contest logbook is open."
                : ContestDisplayName() + (Contest.Current?.SourceFile is { Length: > 0 } f ? "\n\nFrom " + f : ""));
            txtSentEx.Enabled = on;
            // The sent exchange is never reached with Tab, even while it is enabled.
            txtSentEx.TabStop = false;
            txtRcvEx.Enabled = on;
            txtRcvEx.TabStop = on;
            if (on)
            {
                // The sent exchange is refilled only when it is empty or still holds the last
                // automatic text, so a hand-edited exchange is kept.
                if (txtSentEx.Text.Trim().Length == 0 || txtSentEx.Text == _sentExAuto)
                {
                    // Both are set together, so the next call can still tell an automatic value
                    // from an edited one.
                    txtSentEx.Text = _sentExAuto = Contest.RenderedFor(cmbBand.Text);
                }
            }
            if (!on)
            {
                // Closing the contest logbook clears both exchanges and the remembered automatic
                // text.
                txtSentEx.Text = _sentExAuto = "";
                txtRcvEx.Text = "";
            }
            UITheme.ShowSerialState(txtSentEx, on && Contest.ClaimsSerial, Contest.HasReservation);
            SetContestFields(on ? ContestFieldsFromProfile() : Array.Empty<ContestField>());
            // Section suggestions go to the section box when there is one, and to the received
            // exchange otherwise.
            ApplySectionSuggestions(_sectionBox ?? txtRcvEx);
            // The received exchange loses its suggestions when the section box has them, so only
            // one box offers them.
            if (_sectionBox != null) { ClearSuggestions(txtRcvEx); }
            LoadCallHistory();
        }

        private void MainForm_Load(object? sender, EventArgs e)
        {
            FollowLanAudioName();
            // Every row's height is set now that the grid has its font, so the first rows keep their place.
            dgvWorkedBefore.RowTemplate.Height = LogicalToDeviceUnits(20);
            dgvWorkedBefore.ColumnHeadersHeight = LogicalToDeviceUnits(20);
            SnapFormHeight();
            ResizePanels();
            RestrictTabStops();
            SplashForm.Say("Reading the country file…");
            LoadDxccData();
            SplashForm.Say("Reading the settings…");
            LoadConfig();

            StartRefListsAuto();
            StartLanRemote();
            BuildScopeBlock();
            SplashForm.Say("Contest definitions…");
            EntryMacros.MigrateTags(_settings);
            _settings.MigrateBackupDefaults();
            // The settings are saved only when AdoptPttSections reports a change.
            if (_settings.AdoptPttSections()) { _settings.Save(); }
            // The order matters. The old contest folder is first moved into the old UDC folder,
            // and that folder then into the current one.
            CtdFile.MigrateFolder(AppSettings.OldContestFolder, AppSettings.OldUdcFolder);
            CtdFile.MigrateFolder(AppSettings.OldUdcFolder, _settings.CtdFolder);
            CtdFile.MigrateContestFiles(_settings.CtdFolder);
            ContestDefaults.Seed(_settings);
            ApplyContestUi();
            UpdateRstForMode();
            UpdateEventPeriodIndicator();
            PopulateSatellites();
            UpdateMyStationDisplay();
            WipeFields(true);

            if (_settings.ReloadLastLogbook && !string.IsNullOrEmpty(_settings.LastLogbookPath))
            {
                SplashForm.Say("Opening the logbook…");
                string last = _settings.LastLogbookPath;

                if (NetworkTarget.IsUri(last))
                {
                    // A network logbook is reopened only from the server chosen for this session.
                    var (named, rest) = NetworkServers.ForAddress(_settings, last);
                    if (named == null) { NoLastLogbook(last, rest); }
                    else if (!string.Equals(named.Name, SessionServer?.Name, StringComparison.OrdinalIgnoreCase))
                    {
                        NoLastLogbook(last, $"it lives on {named.Name}, and {SessionServer?.Name} is chosen");
                    }
                    else
                    {
                        var t = NetworkTarget.Parse(last, NetworkServers.PasswordFor(named));
                        if (ServerLogin.NeedsAsking(t))
                        {
                            // Asked once the window is up.
                            Shown += (_, _) => ReopenWithPassword(last, t);
                        }
                        else
                        {
                            OpenStore(new NetworkLogStore(t), last, quiet: true);
                        }
                    }
                }
                else if (System.IO.File.Exists(last)) { LoadLogbookFile(last, quiet: true); }
                else { NoLastLogbook(last, null); }
            }

            // Rig connection controls, and a connect at startup when the profile asks for it.

            chkRigAutoConnect.Checked = _settings.RigAutoConnect;
            // The handler is attached after Checked is set, so restoring the saved value does not
            // save it again.
            chkRigAutoConnect.CheckedChanged += (_, _) =>
            {
                _settings.RigAutoConnect = chkRigAutoConnect.Checked;
                _settings.Save();
            };

            btnRigConnect.Click += BtnRigConnect_Click;

            cboRigPreset.SelectedIndexChanged += async (_, _) =>
            {
                // Set while the selection is changed from code, so that change is not handled as a
                // user's pick.
                if (_loadingRigPreset) { return; }
                if (cboRigPreset.SelectedItem is string picked
                    && !picked.Equals(_settings.LastPreset, StringComparison.OrdinalIgnoreCase)
                    && KeyProfileBook.RefuseRigSwitch(this))
                {
                    // Refused: the selection goes back to the current preset.
                    _loadingRigPreset = true;
                    // The old preset is put back only if it is still in the list.
                    if (cboRigPreset.Items.Contains(_settings.LastPreset)) { cboRigPreset.SelectedItem = _settings.LastPreset; }
                    _loadingRigPreset = false;
                    return;
                }

                // The connection state is judged from the button text and captured before the
                // preset is applied.
                bool wasConnected = _hamlib != null && btnRigConnect.Text == "Disconnect";
                if (cboRigPreset.SelectedItem is string preset && _settings.ApplyPreset(preset))
                {
                    _settings.Save();
                    UpdateTransverterMark();
                    AppLogger.Hamlib.Info($"Rig profile '{preset}' selected on the main window{(wasConnected ? ", reconnecting" : "")}.");

                    if (wasConnected)
                    {
                        await DisconnectRigAsync();
                        // The rig reconnects only if the new preset leaves Hamlib enabled.
                        if (_settings.HamlibEnabled) { ConnectHamlib(); }
                    }
                }
            };

            RefreshRigPresets();

            if (_settings.HamlibEnabled && _settings.RigAutoConnect)
            {
                // A failed connect is logged and the rest of startup continues.
                try { ConnectHamlib(); }
                catch (Exception ex) { AppLogger.Hamlib.Exception("Rig auto-connect at startup failed", ex); }
            }

            StartUdpAdif();
            StartWsjtxFollow();

            if (_settings.AutoStartDxCluster) { OpenDxCluster(); }
            if (_settings.AutoStartLogbook)   { OpenLogbook(); }
            if (_settings.AutoStartKeyMaster) { OpenCwWindow(); }
            UpdateTitle();
            txtCallsign.TextChanged += TxtCallsign_TextChanged;
            WireEntryTabs();
            WireRefs();
            cmbBand.SelectedIndexChanged += (_, _) => { UpdateFrequencyFromBand(); };
            // _updatingBand keeps a band change that sets the frequency from setting the band
            // again in return.
            txtFrequency.TextChanged     += (_, _) => { if (!_updatingBand) { UpdateBandFromFrequency(); } };
            txtLocator.TextChanged       += (_, _) => { UpdateHeadingFromLocator(); };
            // A second handler on the same event. It runs after the frequency update above, in the
            // order they were attached.
            cmbBand.SelectedIndexChanged += (_, _) => { UpdateWorkedBefore(); PushUdpStatus(); UpdateContestDupe(txtCallsign.Text.Trim().ToUpper()); };
            cmbMode.SelectedIndexChanged += (_, _) => { UpdateWorkedBefore(); UpdateRstForMode(); PushUdpStatus(); };
            ApplyPinkFocus(txtCallsign, txtLocator, txtName, txtQslVia, txtComment, txtSentEx, txtRcvEx);
            txtCallsign.GotFocus += (_, _) => { UpdateContestDupe(txtCallsign.Text.Trim().ToUpper()); };
            txtCallsign.LostFocus += (_, _) => { UpdateContestDupe(txtCallsign.Text.Trim().ToUpper()); };
            // The serial is reserved when the focus leaves the call field.
            txtCallsign.Leave += (_, _) => ReserveSerial();
            PlaceAtSavedSpot();     // Last, once the controls have their sizes.
            OfferSetupWizard();     // After every window is settled, and after the startup work began.
            OfferTransmitter();     // A choice of transmitter for a contest log that needs one.
            OfferUpdateCheck();
        }

        // Moves the window back to where it was left.
        private void PlaceAtSavedSpot()
        {
            if (!_savedMainBounds.HasValue) { return; }
            // Kept inside the working area of the screen that holds the saved point.
            var point = _savedMainBounds.Value.Item1.Location;
            var area = Screen.FromPoint(point).WorkingArea;
            // The window is kept 8 pixels clear of the right edge. With a working area from 0 to
            // 1920, a width of 800 and a saved X of 1500, X becomes min(1500, 1112) = 1112. A
            // window wider than the area is placed at the left edge.
            point.X = Math.Max(area.Left, Math.Min(point.X, Math.Max(area.Left, area.Right - Width - 8)));
            point.Y = Math.Max(area.Top, Math.Min(point.Y, Math.Max(area.Top, area.Bottom - Height - 8)));
            // Only the location is restored here, and the window is moved only when it differs.
            if (Location != point) { Location = point; }
        }

        // Checks quietly for a newer version at startup, when the settings allow it.
        private void OfferUpdateCheck()
        {
            if (!_settings.CheckUpdates) { return; }
            // The check is queued behind Load. An exception from BeginInvoke is swallowed, so the
            // check can never stop startup.
            try { BeginInvoke(new Action(() => CheckForUpdates(quiet: true))); } catch { }
        }

        // One run of the check. The quiet one stays out of the way: nothing is said when there
        // is nothing new, and a version answered with "Do not remind me" is not offered again.
        private async void CheckForUpdates(bool quiet)
        {
            // Stops a second check from starting while one is running. The finally block clears
            // the flag on every return.
            if (_updateBusy) { return; }
            _updateBusy = true;

            UpdateCheck.Release? release;
            try
            {
                if (!quiet) { SetStatusLeft("Looking for a newer version..."); }
                var (found, why) = await UpdateCheck.FetchAsync(null, 8);
                release = found;

                if (release == null)
                {
                    AppLogger.App.Info("Update check: " + (why.Length > 0 ? why : "no answer"));
                    if (quiet) { return; }
                    SetStatusLeft("");
                    MessageBox.Show(this, "Could not reach " + UpdateCheck.Host + "." + Environment.NewLine + Environment.NewLine + why,
                        "Check for updates",
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                if (!UpdateCheck.IsNewer(VERSION, release.Version))
                {
                    AppLogger.App.Info($"Update check: v{VERSION} is current, the site has {release.Label}");
                    if (quiet) { return; }
                    SetStatusLeft("");
                    MessageBox.Show(this, UpdateCheck.UpToDateText(VERSION),
                        "Check for updates",
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                bool skipped = UpdateCheck.IsSkipped(_settings.UpdateSkipVersion, release.Version);
                // A skipped version is hidden only from the quiet check. A check the user asks for
                // still offers it.
                if (quiet && skipped)
                {
                    AppLogger.App.Info($"Update check: {release.Label} is available, not reminded (skipped)");
                    return;
                }

                AppLogger.App.Info($"Update check: {release.Label} is available, running v{VERSION}");
                SetStatusLeft(release.Label + " available");

                // The skip choice is remembered by version; Yes opens the download page in the browser.
                bool dontRemind = skipped;
                var answer = MessageBox.ShowChecked(this, UpdateCheck.Text(release, VERSION),
                    "A newer version is available",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Information,
                    "Do not remind me about " + release.Label, ref dontRemind);
                // The setting is written only when the checkbox changed. Unchecking it clears the
                // skip entirely.
                if (dontRemind != skipped)
                {
                    _settings.UpdateSkipVersion = dontRemind ? release.Version : "";
                    _settings.Save();
                }
                if (answer != DialogResult.Yes) { return; }
                try
                {
                    Process.Start(new ProcessStartInfo(UpdateCheck.PageUrl) { UseShellExecute = true });
                }
                catch (Exception ex)
                {
                    AppLogger.App.Exception("Update page", ex);
                    MessageBox.Show(this,
                        "Could not open the page:" + Environment.NewLine + UpdateCheck.PageUrl,
                        "Check for updates", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
            finally { _updateBusy = false; }
        }

        // Asks which transmitter was used, for a contest log whose rules call for one.
        private void OfferTransmitter()
        {
            if (!_logbook.IsContestLog || !TransmitterRule.Applies(_logbook.Contest)) { return; }
            // The question is queued until Load has finished. An exception from BeginInvoke is
            // ignored.
            try { BeginInvoke(new Action(() => TransmitterForm.Ensure(this, _logbook.Contest, _settings, force: false))); }
            catch { }
        }

        // The wizard is offered only when this machine has never been set up: a settings file
        // brought across by an update or copied from another machine is left alone, and setup_done
        // is remembered for those too, so neither of them is asked twice.
        private void OfferSetupWizard()
        {
            if (!FirstRunForm.WizardDue(_settings, _hadSettings))
            {
                if (!_settings.GetBool("General", "setup_done", false))
                {
                    _settings.Set("General", "setup_done", true);
                    _settings.Save();
                    AppLogger.App.Info("Setup wizard skipped: this machine was already set up.");
                }
                return;
            }

            // Run after Load finishes, so the wizard opens over a window that is already in place.
            BeginInvoke(new Action(RunSetupWizard));
        }

        private void RunSetupWizard()
        {
            using var wizard = new FirstRunForm(_settings, haveLogbook: _logStore != null);
            wizard.OpenSettings = (tab) => OpenSettings(tab);
            wizard.Apply = ApplyFirstRun;

            // When the wizard is cancelled, setup_done is not set.
            if (wizard.ShowDialog(this) != DialogResult.OK) { return; }

            _settings.Set("General", "setup_done", true);
            _settings.Save();

            // Connects the rig now when the saved settings ask for it and none is connected.
            if (_settings.HamlibEnabled && _settings.RigAutoConnect && _hamlib == null)
            {
                try { ConnectHamlib(); }
                catch (Exception ex) { AppLogger.Hamlib.Exception("Rig connect after the setup wizard", ex); }
            }
        }
    }
}
