using ShackAssistant.Helpers;
using ShackAssistant.Helpers.Audio;
using ShackAssistant.Helpers.IcomLan;
using ShackAssistant.Models;

namespace ShackAssistant;

public partial class MainForm
{
    private void BuildMacroMenu(ContextMenuStrip menu)
    {
        menu.Items.Clear();
        _entryMacros ??= LoadRememberedMacroSet();
        foreach (var name in EntryMacros.Sets())
            menu.Items.Add(new ToolStripMenuItem(name, null, (_, _) => SelectMacroSet(name))
            {
                Checked = name.Equals(_entryMacros.SetName, StringComparison.OrdinalIgnoreCase),
                CheckOnClick = false
            });
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Edit messages…", null, (_, _) => EditEntryMacros());
    }

    private EntryMacros LoadRememberedMacroSet()
        => EntryMacros.Load(_settings.Get("macros", "entry_set", "Default"));

    private void SelectMacroSet(string name)
    {
        _entryMacros = EntryMacros.Load(name);
        _settings.Set("macros", "entry_set", _entryMacros.SetName);
        _settings.Save();
        LayoutQsoEntry();
        lblStatusLeft.Text = "Message set: " + _entryMacros.SetName;
    }

    private string? WavPath(string body)
    {
        var path = body.Trim().Trim('"');
        if (path.Length == 0) return null;
        // "<PLAY name>" loses its five-character prefix and closing bracket, then any ':', '=' or
        // space separator; "<PLAY: intro>" yields "intro", which becomes "intro.wav".
        if (path.StartsWith("<PLAY", StringComparison.OrdinalIgnoreCase) && path.EndsWith(">"))
            path = path[5..^1].TrimStart(':', '=', ' ').Trim();
        else if (!path.EndsWith(".wav", StringComparison.OrdinalIgnoreCase))
            return null;
        if (path.Length == 0) return null;
        if (!path.EndsWith(".wav", StringComparison.OrdinalIgnoreCase)) path += ".wav";
        // Relative names resolve through the settings' WAV folder; rooted paths are used as given.
        return Path.IsPathRooted(path) ? path : AppSettings.WavToRead(path);
    }

    /// <summary>
    /// The device a key's WAV goes to: its own, then the transmit one, so older
    /// macros keep playing where they always did.
    /// </summary>
    internal static string WavOutputName(AppSettings s)
    {
        var preferred = s.Get("cw", "wav_device", "").Trim();
        return preferred.Length > 0 ? preferred : s.Get("cw", "tx_device", "").Trim();
    }

    private void PlayWav(string path, int slot, string label)
    {
        if (!File.Exists(path))
        {
            lblStatusLeft.Text = $"F{slot + 1} ({label}): {Path.GetFileName(path)} is not in {Path.GetDirectoryName(path)}";
            return;
        }

        var index = AudioDeviceName.IndexIn(WaveOutPlayer.Devices(), WavOutputName(_settings));
        _wav ??= new WavPlayer();
        var ptt = Ptt;
        // A negative device index (name not found) falls back to device 0. PTT errors inside the
        // callback are swallowed so playback is not torn down by a keying fault.
        var started = _wav.Play(path, Math.Max(0, index), on =>
        {
            try { ptt.Set(on); } catch { }
        });

        // A non-null result is the player's reason for not starting; it is shown and no stop timer
        // is armed.
        if (started != null)
        {
            lblStatusLeft.Text = started;
            return;
        }

        _wavPlaying = $"F{slot + 1} ({label}): playing {Path.GetFileName(path)}";
        lblStatusLeft.Text = _wavPlaying;
        if (_wavStop == null)
        {
            _wavStop = new System.Windows.Forms.Timer();
            _wavStop.Tick += (_, _) =>
            {
                _wavStop.Stop();
                _wav?.Stop();
                // Cleared only if the label still shows this playback's text, so a status written
                // meanwhile survives.
                if (lblStatusLeft.Text == _wavPlaying) lblStatusLeft.Text = "";   // don't wipe a later message
            };
        }
        // Stopped before the interval changes so a second key restarts the countdown from now
        // instead of inheriting the earlier clip's remaining time.
        _wavStop.Stop();
        // The timer outlasts the clip by VolumeW ms and is never shorter than VolumeW; a 2400 ms
        // clip with VolumeW of 500 stops at 2900 ms, so a player that fails to end on its own is
        // still cut off.
        _wavStop.Interval = Math.Max(VolumeW, _wav.PlayoutMs + VolumeW);
        _wavStop.Start();
    }

    private void EditEntryMacros()
    {
        _entryMacros ??= LoadRememberedMacroSet();
        using var dlg = new Forms.EntryMacroForm(_entryMacros, _settings);
        var result = dlg.ShowDialog(this);
        // In another set the keys are different keys, and it's remembered.
        if (!dlg.ActiveSet.Equals(_entryMacros.SetName, StringComparison.OrdinalIgnoreCase))
        {
            SelectMacroSet(dlg.ActiveSet);
            return;
        }
        // Reloaded even on Cancel, since the dialog may have saved files before it was closed.
        _entryMacros = EntryMacros.Load(_entryMacros.SetName);
        LayoutQsoEntry();
        if (result == DialogResult.OK) lblStatusLeft.Text = "Message keys saved.";
    }

    private void StartLanRemote()
    {
        // Older settings files may carry a second speaker key; it's folded into the first.
        var old = _settings.Get(LanAudioSection, "speaker2", "").Trim();
        // Runs even when speaker2 is present but empty, so the stale key is removed either way;
        // its value only fills an empty speaker.
        if (old.Length > 0 || _settings.GetSectionKeys(LanAudioSection).Contains("speaker2"))
        {
            if (_settings.Get(LanAudioSection, "speaker", "").Trim().Length == 0 && old.Length > 0)
                _settings.Set(LanAudioSection, "speaker", old);
            _settings.RemoveKey(LanAudioSection, "speaker2");
            _settings.Save();
        }
        _lanRemote = new LanRemoteAudio();
        _lanRemote.Problem += why =>
        {
            AppLogger.Hamlib.Warn(why);
            // Problem may be raised off the UI thread; the label is updated through BeginInvoke,
            // and failures during shutdown are ignored.
            if (IsHandleCreated) try { BeginInvoke(() => lblStatusLeft.Text = why); } catch { }
        };
        ApplyLanRemote();
    }

    private void ApplyLanRemote()
    {
        _lanRemote?.Configure(_settings.Get(LanAudioSection, "speaker", ""),
                              _settings.Get(LanAudioSection, "mic", ""));
        ShowVolume();
    }

    private void MicPtt(bool on)
    {
        MicPttCore(on);
        ShowScopePtt();
    }

    private void MicPttCore(bool on)
    {
        var ptt = Ptt;
        // Each accepted press or release takes a new generation; a delayed release compares
        // against it so it cannot unkey a transmission started after it.
        var gen = _micGen;
        if (on)
        {
            if (!ptt.IsReady(out var why)) { lblStatusLeft.Text = "PTT: " + why; return; }
            var lanMic = _lanRemote is { MicReady: true };
            ++_micGen;
            _micPtt = true;
            // The LAN mic goes live before PTT is asserted so the opening syllable is already
            // flowing when the rig keys.
            if (lanMic) _lanRemote!.Live = true;             // audio first, then the key
            // PTT is set off the UI thread because the call may block on the rig link; a failure
            // only reaches the log.
            _ = Task.Run(() =>
            {
                try { ptt.Set(true); }
                catch (Exception e) { AppLogger.App.Warn("PTT on failed: " + e.Message); }
            });
            lblStatusLeft.Text = "TX";
        }
        else
        {
            // Releasing when this code never keyed leaves PTT alone, so a stray OFF cannot drop a
            // transmission keyed elsewhere.
            if (!_micPtt) { lblStatusLeft.Text = "RX"; return; }
            _micPtt = false;
            gen = ++_micGen;
            if (_lanRemote != null) _lanRemote.Live = false; // mute at once, stop after the buffer
            // Off lands once the speaker stream has played out, so the last of
            // the voice isn't clipped - and not if a new press moved on.
            _ = Task.Run(async () =>
            {
                // Waits for the LAN transmit buffer plus 60 ms of margin, so the radio stays keyed
                // until the queued speech has gone out.
                await Task.Delay(IcomLanLink.TxBufferMs + 60);
                // A newer press or release has happened since this release began, so this late
                // unkey is dropped.
                if (gen != _micGen) return;
                try { ptt.Set(false); }
                catch (Exception e)
                {
                    AppLogger.App.Warn("PTT off failed: " + e.Message);
                    if (IsHandleCreated) try { BeginInvoke(() => lblStatusLeft.Text = "PTT off failed: " + e.Message); } catch { }
                }
            });
            lblStatusLeft.Text = "RX";
        }
    }

    private void RunEntryMacro(int slot)
    {
        _entryMacros ??= LoadRememberedMacroSet();
        // Keys holds twelve slots, F1 to F12; anything else is ignored.
        if (slot < 0 || slot >= 12) return;
        var key = _entryMacros.Keys[slot];
        if (key.IsEmpty)
        {
            lblStatusLeft.Text = $"F{slot + 1} is empty.";
            return;
        }
        var body = key.Content.Trim();
        if (body.Length == 0)
        {
            lblStatusLeft.Text = $"F{slot + 1} ({key.Label}) has nothing to send.";
            return;
        }
        // A tag of a kind we've fallen behind (the file names one nobody can do)
        // says so, and does nothing: sending it would read the tag out on the air.
        var retired = EntryMacros.RenamedTag(body);
        if (retired != null)
        {
            lblStatusLeft.Text = $"F{slot + 1} ({key.Label}): {retired}";
            return;
        }
        // Exact whole-body matches only, case-insensitive; a tag with extra text falls through to
        // split, CAT and WAV parsing.
        switch (body.ToUpperInvariant())
        {
            case "<WIPE>":
                WipeFields(includeExchange: true, clean: false);
                lblStatusLeft.Text = "Wiped.";
                return;
            case "<LOG>":
                TryContestLog();
                return;
            case "<PTT>":
                MicPtt(!_micPtt);
                return;
            case "<PTT ON>":
                MicPtt(true);
                return;
            case "<PTT OFF>":
                MicPtt(false);
                return;
        }

        // Split the rig <SPLIT OFF> / <SPLIT ON +1000> / <SPLIT ON 14186000>
        // <SPLIT ASK: +1000>, carrying the key's own label into the status line.
        if (SplitTag.Ask(body, out var preset)) { AskSplit(preset, slot, key.Label); return; }
        if (SplitTag.Parse(body) is { } split) { DoSplit(split, slot, key.Label); return; }

        // CAT commands of the rig, one or more in a key.
        if (CatCommand.Parse(body) is { } cat) { SendCat(cat, slot, key.Label); return; }

        var path = WavPath(body);
        if (path != null)
        {
            PlayWav(path, slot, key.Label);
            return;
        }

        // Text that is no tag, CAT frame or WAV is never sent as text.
        lblStatusLeft.Text = $"F{slot + 1}: not sent";
    }

    /// <summary>
    /// Sends the CAT frames the key's text holds, in order, at the rig.
    /// Whatever stands between the tags is not sent.
    /// </summary>
    private void SendCat(CatCommand.Parsed cat, int slot, string label)
    {
        var key = $"F{slot + 1} ({label})";
        var bad = cat.Commands.Where(c => !c.Ok).ToList();
        // Any malformed frame aborts the whole key before contact with the rig, so a half-sent
        // sequence never happens.
        if (bad.Count > 0) { lblStatusLeft.Text = key + ": " + bad[0].Error + " — nothing sent"; return; }
        var rig = _hamlib;
        if (rig is not { IsConnected: true }) { lblStatusLeft.Text = key + ": no rig connected"; return; }

        var cmds = cat.Commands.ToList();
        var rest = cat.Rest;
        lblStatusLeft.Text = key + ": sending " + CatCommand.Describe(cmds[0])
                             + (cmds.Count > 1 ? $" (+{cmds.Count - 1})" : "");
        _ = Task.Run(() =>
        {
            string? why = null;
            foreach (var cmd in cmds)
            {
                AppLogger.Hamlib.Info($"CAT macro {key}: {CatCommand.Describe(cmd)}");
                // Remembers the last voice-play frame actually sent, so Stop can build the
                // matching stop frame for that memory.
                if (CatCommand.IsVoicePlay(cmd.Bytes)) _voiceFrame = cmd.Bytes;  // the memory Stop (re)plays
                why = rig.SendRaw(cmd.Bytes, cmd.Hex);
                // The first failing frame ends the run; later frames are not sent after an error.
                if (why != null) { AppLogger.Hamlib.Warn($"CAT macro {key}: {why}"); break; }
            }
            // The form may have closed while frames were going out; BeginInvoke would then throw.
            if (!IsHandleCreated) return;
            BeginInvoke(() => lblStatusLeft.Text = key + (why == null
                ? ": CAT sent" + (rest.Length > 0 ? ", '" + rest + "' not sent" : "")
                : ": " + why));
        });
    }

    private void DoSplit(SplitTag.Split split, int slot, string label)
    {
        var key = $"F{slot + 1} ({label})";
        if (!split.Ok) { lblStatusLeft.Text = key + ": " + split.Error; return; }
        var rig = _hamlib;
        if (rig is not { IsConnected: true }) { lblStatusLeft.Text = key + ": no rig connected"; return; }

        // The transmit frequency is computed on the UI thread from the last frequency read, before
        // the background call.
        var tx = SplitTag.TxFrequency(split, rig.LastFrequencyHz);
        lblStatusLeft.Text = key + ": split " + (split.On ? "on" : "off");
        _ = Task.Run(() =>
        {
            var why = rig.SetSplit(split.On, tx);
            AppLogger.Hamlib.Info($"Split macro {key}: on={split.On} tx={tx} -> {why ?? "ok"}");
            if (!IsHandleCreated) return;
            BeginInvoke(() => lblStatusLeft.Text = why == null
                ? SplitTag.Describe(split, tx)
                : key + ": " + why);
        });
    }

    /// <summary>
    /// Asks how far split should sit, starting from the key's preset or the
    /// last answer given. Cancel leaves it alone.
    /// </summary>
    private void AskSplit(string preset, int slot, string label)
    {
        var key = $"F{slot + 1} ({label})";
        var start = preset.Length > 0 ? preset : _settings.Get("macros", "split_offset", "+1000");
        var answer = AskLine("Split", "Offset in Hz (+1000), a frequency, or OFF:", start);
        if (answer == null) { lblStatusLeft.Text = key + ": left alone."; return; }

        var split = SplitTag.FromAnswer(answer);
        if (!split.Ok) { lblStatusLeft.Text = key + ": " + split.Error; return; }

        // Only an answer that parsed is remembered as the next starting value.
        _settings.Set("macros", "split_offset", answer.Trim());
        _settings.Save();
        DoSplit(split, slot, label);
    }

    /// <summary>One line of text, with OK and Cancel - for small answers like a split offset.</summary>
    private string? AskLine(string title, string caption, string value)
    {
        // Scales 96-dpi design pixels to the form's DPI, since AutoScaleMode is off; at 144 dpi,
        // 360 becomes 540.
        int U(int px) => (int)(DeviceDpi / 96f * px);
        using var dlg = new Form
        {
            Text = title,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            AutoScaleMode = AutoScaleMode.None,
            MinimizeBox = false,
            MaximizeBox = false,
            StartPosition = FormStartPosition.CenterParent,
            ClientSize = new Size(U(360), U(112)),
            Font = new Font("Arial", 9F),
            ShowInTaskbar = false
        };
        var label = new Label { Text = caption, Left = U(12), Top = U(14), Width = U(336), Height = U(20) };
        var box = new TextBox { Text = value, Left = U(12), Top = U(38), Width = U(336) };
        var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Left = U(178), Top = U(70), Width = U(80), Height = U(28) };
        var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Left = U(266), Top = U(70), Width = U(82), Height = U(28) };
        dlg.Controls.AddRange(new Control[] { label, box, ok, cancel });
        dlg.AcceptButton = ok;
        dlg.CancelButton = cancel;
        UITheme.Apply(dlg);
        box.SelectAll();
        return dlg.ShowDialog(this) == DialogResult.OK ? box.Text : null;
    }

    /// <summary>
    /// True if something was playing or keying to stop.
    /// </summary>
    private bool StopVoice()
    {
        // An active mic PTT is released first and counts as the stop; WAV and rig voice memory are
        // left untouched in that case.
        if (_micPtt) { MicPtt(false); return true; }
        var played = false;
        if (_wav is { IsPlaying: true })
        {
            // The pending timer is stopped so its later tick cannot blank a status message set
            // after this stop.
            _wavStop?.Stop();     // the report's timer must not blank a later message
            _wav.Stop();
            lblStatusLeft.Text = "Stopped.";
            played = true;
        }
        var rig = _hamlib;
        if (rig is not { IsConnected: true })
        {
            if (!played) lblStatusLeft.Text = "No rig connected";
            return played;
        }
        // Prefers the stop for the frame last played, then the first voice-play frame found in the
        // current set.
        var stop = CatCommand.VoiceStopFor(_voiceFrame) ?? CatCommand.VoiceStopFor(VoiceFrameInSet());
        lblStatusLeft.Text = "Stopping...";
        _ = Task.Run(() =>
        {
            var why = rig.StopVoiceMem();
            // If Hamlib can't stop it, the raw stop frame for the memory played goes instead.
            if (why != null)
            {
                AppLogger.Hamlib.Info("Stop voice: Hamlib said '" + why + "'" +
                    (stop == null ? ", and no key of ours names one" : ", falling back on the frame from the message keys"));
                if (stop != null) why = rig.SendRaw(stop, CatCommand.IsCiv(stop));
            }
            if (!IsHandleCreated) return;
            BeginInvoke(() =>
            {
                if (why != null) AppLogger.Hamlib.Warn("Voice memory stop: " + why);
                lblStatusLeft.Text = why == null ? "Stopped" : "Radio not stopped";
            });
        });
        // True whenever a rig is connected, because a stop request was sent even if nothing was
        // known to be playing.
        return true;
    }

    /// <summary>
    /// The play frame of whatever the keys say to play - the Stop fallback when
    /// nothing has been played from a key yet.
    /// </summary>
    private byte[]? VoiceFrameInSet()
    {
        var keys = _entryMacros?.Keys;
        if (keys == null) return null;
        foreach (var key in keys)
            if (CatCommand.Parse(key.Content) is { } cat)
                foreach (var cmd in cat.Commands)
                    if (CatCommand.IsVoicePlay(cmd.Bytes)) return cmd.Bytes;
        return null;
    }


    /// <summary>
    /// Turns whatever the active contest demands on - and empties what it
    /// doesn't want, so a previous build's fields leave nothing behind.
    /// </summary>
    private void ApplyContestUi()
    {
        var on = Contest.On;
        PushUdpStatus();
        UpdateContestNetwork();
        LayoutQsoEntry();

        lblContestName.Text = on ? Contest.Name : "—";
        lblContestName.ForeColor = on ? SystemColors.ControlText : SystemColors.GrayText;
        _contestTip.SetToolTip(lblContestName, on
            ? $"{ContestDisplayName()}{(Contest.Current?.SourceFile is { Length: > 0 } s ? "\n\nFrom " + s : "")}"
            : "No contest logbook is open.");

        txtSentEx.Enabled = on;
        // The serial fills itself in out of sight; tabbing onto it would be a
        // stop for nothing, every QSO.
        txtSentEx.TabStop = false;
        txtRcvEx.Enabled = on;
        txtRcvEx.TabStop = on;
        // The sent exchange is refilled only when empty or still the automatic value, so a
        // typed-over exchange is kept.
        if (on && (txtSentEx.Text.Trim().Length == 0 || txtSentEx.Text == _sentExAuto))
            txtSentEx.Text = _sentExAuto = Contest.RenderedFor(cmbBand.Text);
        if (!on)
        {
            txtSentEx.Text = _sentExAuto = "";
            txtRcvEx.Text = "";
        }
        // Highlighted while the number is genuinely ours, and not while the
        // string is just being typed over - the same letters'd be wrong then.
        UITheme.ShowSerialState(txtSentEx, on && Contest.ClaimsSerial, Contest.HasReservation);

        SetContestFields(on ? ContestFieldsFromProfile() : Array.Empty<ContestField>());
        ApplySectionSuggestions(_sectionBox ?? txtRcvEx);
        // When a separate section box exists, suggestions belong to it, so any on the received
        // field are cleared.
        if (_sectionBox != null) ClearSuggestions(txtRcvEx);
        LoadCallHistory();
    }

    private void MainForm_Load(object? sender, EventArgs e)
    {
        // AutoScaleMode.None leaves these where LayoutConfig put them - correct
        // only until Windows hands over a non-default text size and the pixels
        // move under them. Derived once here, they follow the system metrics.
        dgvWorkedBefore.RowTemplate.Height = LogicalToDeviceUnits(20);
        dgvWorkedBefore.ColumnHeadersHeight = LogicalToDeviceUnits(20);
        SnapFormHeight();
        ResizePanels();
        RestrictTabStops();

        Forms.SplashForm.Say("Reading the country file…");
        LoadDxccData();
        Forms.SplashForm.Say("Reading the settings…");
        LoadConfig();
        StartLanRemote();
        BuildScopeBlock();
        Forms.SplashForm.Say("Contest definitions…");
        // Tag and settings migrations run before contest defaults are seeded, so seeding sees the
        // current layout.
        EntryMacros.MigrateTags(_settings);
        _settings.MigrateBackupDefaults();
        if (_settings.AdoptPttSections()) _settings.Save();
        // Contests and EventUDC once shared one folder; the subfolders came with
        // the rebrand, and ShackLogs before them. Moved once, in the new layout.
        CtdFile.MigrateFolder(AppSettings.OldContestFolder, AppSettings.OldUdcFolder);
        // Order matters: the oldest folder is merged into the old UDC folder first, then that into
        // the current one.
        CtdFile.MigrateFolder(AppSettings.OldUdcFolder, _settings.CtdFolder);
        CtdFile.MigrateContestFiles(_settings.CtdFolder);
        Helpers.ContestDefaults.Seed(_settings);
        ApplyContestUi();

        UpdateRstForMode();
        UpdateEventPeriodIndicator();
        PopulateSatellites();
        UpdateMyStationDisplay();
        WipeFields(includeExchange: true, clean: false);
        if (_settings.ReloadLastLogbook && !string.IsNullOrEmpty(_settings.LastLogbookPath))
        {
            Forms.SplashForm.Say("Opening the logbook…");
            var last = _settings.LastLogbookPath;
            if (NetworkTarget.IsUri(last))
            {
                var (server, why) = NetworkServers.ForAddress(_settings, last);
                // No server known for the address: say so, as plainly as a
                // missing file, and don't guess at another one.
                if (server == null)
                    NoLastLogbook(last, why);
                // A logbook on another server than the one chosen isn't opened.
                else if (!string.Equals(server.Name, SessionServer?.Name, StringComparison.OrdinalIgnoreCase))
                    NoLastLogbook(last, $"it lives on {server.Name}, and {SessionServer?.Name} is chosen");
                else
                    OpenStore(new NetworkLogStore(NetworkTarget.Parse(last, server.Password)), last, restore: true);
            }
            else if (File.Exists(last)) LoadLogbookFile(last, restore: true);
            else NoLastLogbook(last, null);
        }

        // Rig connection: quiet CAT monitor plus controls
        chkRigAutoConnect.Checked = _settings.RigAutoConnect;
        chkRigAutoConnect.CheckedChanged += (_, _) =>
        {
            _settings.RigAutoConnect = chkRigAutoConnect.Checked;
            _settings.Save();
        };
        btnRigConnect.Click += BtnRigConnect_Click;
        cboRigPreset.SelectedIndexChanged += (_, _) =>
        {
            // Ignored while the list is being refilled, so loading presets does not reapply one.
            if (_loadingRigPreset) return;
            if (cboRigPreset.SelectedItem is string name && _settings.ApplyPreset(name))
            {
                _settings.Save();
                UpdateTransverterMark();
                AppLogger.Hamlib.Info($"Rig preset '{name}' selected from Rig Control.");
            }
        };
        RefreshRigPresets();
        if (_settings.HamlibEnabled && _settings.RigAutoConnect)
        {
            // A failed auto-connect is logged and startup continues without a rig.
            try { ConnectHamlib(); }
            catch (Exception ex) { AppLogger.Hamlib.Exception("Rig auto-connect at startup failed", ex); }
        }

        StartUdpAdif();
        if (_settings.AutoStartDxCluster) OpenDxCluster();
        if (_settings.AutoStartLogbook) OpenLogbook();
        if (_settings.AutoStartKeyMaster) OpenCwWindow();

        UpdateTitle();

        txtCallsign.TextChanged += TxtCallsign_TextChanged;
        cmbBand.SelectedIndexChanged += (_, _) => UpdateFrequencyFromBand();
        txtFrequency.TextChanged += (_, _) => { if (!_updatingBand) UpdateBandFromFrequency(); };
        txtLocator.TextChanged += (_, _) => UpdateHeadingFromLocator();
        cmbBand.SelectedIndexChanged += (_, _) => { UpdateWorkedBefore(); PushUdpStatus(); UpdateContestDupe(txtCallsign.Text.Trim().ToUpper()); };
        cmbMode.SelectedIndexChanged += (_, _) => { UpdateWorkedBefore(); UpdateRstForMode(); PushUdpStatus(); };

        // Pink fields are "next thing to type into". They track focus so a
        // Tab walk across the custom controls keeps the cue on.
        ApplyPinkFocus(txtCallsign, txtLocator, txtName, txtQslVia, txtComment, txtSentEx, txtRcvEx);
        txtCallsign.GotFocus += (_, _) => UpdateContestDupe(txtCallsign.Text.Trim().ToUpper());
        txtCallsign.LostFocus += (_, _) => UpdateContestDupe(txtCallsign.Text.Trim().ToUpper());
        txtCallsign.Leave += (_, _) => ReserveSerial();

        if (_savedMainBounds is { } sb)
        {
            // Re-place on the monitor it was saved on; if that monitor is gone,
            // wherever it lands, pull it at least fully onto a working area.
            var at = sb.Item1.Location;
            var wa = Screen.FromPoint(at).WorkingArea;
            // Clamped so the window's right and bottom edges sit 8 px inside the working area, yet
            // the left and top never leave it.
            at.X = Math.Max(wa.Left, Math.Min(at.X, Math.Max(wa.Left, wa.Right - Width - 8)));
            at.Y = Math.Max(wa.Top, Math.Min(at.Y, Math.Max(wa.Top, wa.Bottom - Height - 8)));
            Location = at;
        }

        OfferSetupWizard();
        OfferTransmitter();
        OfferUpdateCheck();
    }

    private void OfferUpdateCheck()
    {
        if (!_settings.CheckUpdates) return;
        // Queued to run after Load finishes, so the check does not hold up the form's first
        // display.
        try { BeginInvoke(() => CheckForUpdates(offerIfNewer: true)); } catch { }
    }
}
