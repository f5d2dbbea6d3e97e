using ShackAssistant.Forms;
using ShackAssistant.Helpers;
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Message = System.Windows.Forms.Message;
using System.Threading.Tasks;
using System.Threading;
using ShackAssistant.Models;
using Timer = System.Windows.Forms.Timer;
using static ShackAssistant.Helpers.HamlibClient;

namespace ShackAssistant;

public partial class MainForm : Form
{
    internal void OpenStatusLog()
    {
        if (_statusLogWindow is { IsDisposed: false })
        {
            if (_statusLogWindow.WindowState == FormWindowState.Minimized)
                _statusLogWindow.WindowState = FormWindowState.Normal;
            _statusLogWindow.Activate();
            return;
        }

        var log = new StatusLogForm();
        var screenBounds = statusStrip.RectangleToScreen(statusStrip.ClientRectangle);
        // The window opens just above the status strip: its top edge sits at the strip's top minus
        // its own height.
        log.Location = new Point(screenBounds.Left, screenBounds.Top - log.Height);
        // The reference is dropped on close, so the next call builds a fresh window instead of
        // activating a disposed one.
        log.FormClosed += (_, _) => _statusLogWindow = null;
        _statusLogWindow = log;
        log.Show();
    }

    private void MainForm_FormClosing(object? sender, FormClosingEventArgs e)
    {
        // Only a close started by the user asks for confirmation. A cancel here leaves every
        // window, timer and link running.
        if (e.CloseReason == CloseReason.UserClosing
            && !_settings.GetBool("General", "exit_without_confirm")
            && MessageBox.Show(this, "Are you sure you want to quit the program?", "Confirmation",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question)
               != DialogResult.Yes)
        {
            e.Cancel = true;
            return;
        }

        // Whatever didn't reach the logbook server gets a full backup copy and a warning.
        if (_logStore is NetworkLogStore store && store.Unsent)
        {
            // The backup is written before the warning, so the copy exists even if the user never
            // reads the box.
            WriteBackupCopy(_logbook, store.BackupName);
            MessageBox.Show(this, "Not everything reached the logbook server - the connection was down.\n\n"
                                  + "A full copy of the logbook is in the backup folder:\n" + _settings.BackupFolder,
                            "Logbook server", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        CloseScopeWindow();
        _decodeAlert?.Close();
        StopScopeBlock();
        _statusLogWindow?.Close();
        Contest.DropReservation();
        _clockTimer.Stop();
        _qrzResetTimer.Stop();
        _clResetTimer.Stop();
        _qoResetTimer.Stop();
        _eqslResetTimer.Stop();
        _hrdResetTimer.Stop();

        // The array may hold nulls. The pattern check skips both null and already-disposed forms.
        Form[] tracked = { _cwWindow, _dxClusterWindow, _logbookWindow, _netStationsWindow, _decodeAlert };
        foreach (var form in tracked)
            try { if (form is { IsDisposed: false }) form.Close(); } catch { /* already gone */ }

        // Each release has its own try so one failure does not skip the rest.
        try { _pttDvk?.Release(); } catch { /* already gone */ }
        try { _pttCw?.Release(); } catch { /* already gone */ }
        try { _pttRtty?.Release(); } catch { /* already gone */ }
        try { _pttSstv?.Release(); } catch { /* already gone */ }
        try { _pttBleeps?.Release(); } catch { /* already gone */ }
        try
        {
            if (_lanRemote != null)
            {
                // Announce "no longer live" first, then free the socket.
                _lanRemote.Live = false;
                _lanRemote.ExternalPtt = false;
                _lanRemote.Dispose();
            }
        }
        catch { /* already gone */ }

        // The rig is taken into a local and the field is cleared first, so nothing else on the UI
        // thread can reach a rig that is half shut down.
        var rig = _hamlib;
        _hamlib = null;
        // Disconnect and Dispose run off the UI thread so a slow rig link cannot hold up the
        // close. RigShutdown lets later code wait for it.
        RigShutdown = Task.Run(() =>
        {
            try { rig?.Disconnect(); rig?.Dispose(); }
            catch { /* already gone */ }
        });
        _netWatch?.Stop();
        _netWatch?.Dispose();
        _rigctldServer?.Dispose();
        _udpAdif?.Stop();
        StopWsjtxFollow();
        _udpRadioStatus?.Dispose();
        // When the window is minimized or maximized, RestoreBounds is saved, so the next start
        // opens at the normal size. The DPI is stored with it.
        _settings.SaveWindowBounds("MainWindow", WindowState == FormWindowState.Normal ? Bounds : RestoreBounds,
                                   DeviceDpi);
        // Settings are saved last, after the window bounds have been written into them.
        _settings.Save();
    }

    // ==================================================================== //
    //  REFERENCE LISTS - the daily quiet refresh
    // ==================================================================== //

    /// <summary>
    /// The daily refresh of the reference lists (see RefLists). It runs away from start-up,
    /// one due list at a time, and the status line says so once if any list was due.
    /// </summary>
    private void StartRefListsAuto()
    {
        if (!_settings.RefListsAuto) return;

        // This is fire-and-forget on a worker thread. Start-up does not wait for it.
        _ = Task.Run(async () =>
        {
            await Task.Delay(TimeSpan.FromSeconds(30));      // let the main window settle first

            var said = new List<string>();
            // Due lists are updated one after another, each awaited before the next.
            foreach (var src in RefLists.Sources)
                if (RefLists.Due(src.Program))
                    said.Add(await RefLists.UpdateAsync(src.Program));

            // The form may have closed during the delay or the downloads. A closed form means no
            // log line and no status text.
            if (said.Count == 0 || IsDisposed || !IsHandleCreated) return;
            AppLogger.App.Info("Reference lists: " + string.Join("; ", said));
            try
            {
                BeginInvoke(() => lblStatusLeft.Text = "Reference lists: " + string.Join(", ", said));
            }
            catch (InvalidOperationException) { /* handle gone - the app is closing */ }
        });
    }

    // ==================================================================== //
    //  CTY.DAT / DXCC
    // ==================================================================== //

    private void LoadDxccData()
    {
        // A missing cty.dat starts a download and returns, so no DXCC data is loaded by this call.
        if (!File.Exists(AppSettings.CtyDatFile))
        {
            DownloadCtyDat();
            return;
        }

        try
        {
            List<CtyEntry> entities = CtyParser.Parse(AppSettings.CtyDatFile);
            // _dxcc is replaced only after the parse succeeds. A parse error keeps the previous
            // helper.
            _dxcc = new DxccHelper(entities, AppSettings.PrefixDxccFile);

            // The reference lists name associations by prefix, which only a DXCC lookup can turn
            // into an entity code - 0 when the prefix isn't found.
            RefLists.DxccOfAssociation = assoc =>
            {
                // The probe is made to look like a callsign. "DL" becomes "DL1AB", while "9A"
                // already has a digit and becomes "9AAB".
                string probe = assoc.Any(char.IsDigit) ? assoc + "AB" : assoc + "1AB";
                // _dxcc is read when the lambda runs, not when it is set. An entity code that is
                // missing or not a number gives 0.
                return int.TryParse(_dxcc?.Lookup(probe)?.EntityCode, out int n) ? n : 0;
            };
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Error loading cty.dat:\n" + ex.Message, "Error",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    // ==================================================================== //
    //  CONFIG - load/save
    // ==================================================================== //

    private void LoadConfig()
    {
        _settings.Load();
        // Start-up defaults are USB on 20m. The frequency box then takes that band's default.
        cmbMode.SelectedItem = "USB";
        cmbBand.SelectedItem = "20m";
        UpdateFrequencyFromBand();
    }


    // ==================================================================== //
    //  OPERATOR SWITCH (HRD parity: File -> Operator...) + STATION SETUP
    // ==================================================================== //

    /// <summary>Pick (or create) an operator.</summary>
    private void SwitchOperator()
    {
        {
            using var dlg = new OperatorForm(_settings.StationOperator);
            if (dlg.ShowDialog(this) != DialogResult.OK) return;
            // A case-only difference counts as the same operator: nothing is saved and no peers
            // are told.
            if (dlg.Callsign.Equals(_settings.StationOperator, StringComparison.OrdinalIgnoreCase)) return;

            _logbook.Station["Operator"] = dlg.Callsign;
            ApplyStationSetup();
            PushPeerAdvert(); _peers?.Beacon();              // tell the peers about the new operator
            lblStatusLeft.Text = "Operator: " + dlg.Callsign;
            AppLogger.App.Info($"Operator switched to {dlg.Callsign} (files in {AppSettings.UserFolder()})");
        }
    }

    /// <summary>My Station: Locator (HRD calls it "My Grid Square").</summary>
    private void EditMyLocator() => EditStationField("Locator", "Station Locator", 8, true,
        v => v.Length == 0 ? "A locator is required."
           : !StationSetupForm.IsValidLocator(v) ? "Not a Maidenhead locator - e.g. JO22 or JO22TC." : null);

    /// <summary>My Station: Location (the operating site).</summary>
    private void EditMyLocation() => EditStationField("Location", "Station Location", 80, false,
        v => v.Length == 0 ? "A QSO location is required." : null);

    /// <summary>Shared editor for the two My Station text fields - one box, one station field.</summary>
    private void EditStationField(string key, string caption, int maxLength, bool upper,
                                  Func<string, string?> check)
    {
        string original = _logbook.StationGet(key);
        using var dlg = new StationFieldForm(caption, original, maxLength, upper, check);
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        // The comparison is ordinal, so a change of letter case alone still counts as an edit and
        // is saved.
        if (dlg.Value.Equals(original, StringComparison.Ordinal)) return;

        _logbook.Station[key] = dlg.Value;
        ApplyStationSetup();
        lblStatusLeft.Text = caption + ": " + dlg.Value;
        AppLogger.App.Info($"My Station {key} changed to '{dlg.Value}'");
    }

    /// <summary>
    /// Flags a My Station operator field that isn't a callsign - paints the button red and
    /// explains the problem in its tooltip.
    /// </summary>
    private void MarkOperatorIfNotACall()
    {
        // ??= keeps the colours from the first call only, before any red paint, so a valid
        // operator always gets the stock look back.
        _opBackColor ??= btnMyOperator.BackColor;   // remember the stock paint for when it's valid again
        _opForeColor ??= btnMyOperator.ForeColor;
        string? problem = QsoFormat.ProblemLine(QsoFormat.Kind.Operator, "Operator Callsign", _settings.StationOperator);
        btnMyOperator.BackColor = problem == null ? _opBackColor.Value : Color.FromArgb(220, 60, 60);
        btnMyOperator.ForeColor = problem == null ? _opForeColor.Value : Color.White;
        _opWarnTip.SetToolTip(btnMyOperator, problem == null ? null : problem + " Click to set the right callsign.");
    }

    private void UpdateMyStationDisplay()
    {
        txtMyCallsign.Text = _settings.StationCallsign;
        btnMyOperator.Text = _settings.StationOperator;
        MarkOperatorIfNotACall();
        btnMyLocator.Text = _settings.StationLocator;
        btnMyLocation.Text = _settings.StationLocation;
        LayoutMyStationFrame();
        UpdateMyRefsDisplay();
        // The operating frame is laid out again only while a contest is on and that frame exists.
        if (Contest.On && _operating != null) LayoutOperatingFrame();
    }

    // ==================================================================== //
    //  TIMER
    // ==================================================================== //

    private void ClockTimer_Tick(object? sender, EventArgs e)
    {
        // Across midnight (UTC) the My Station references display is refreshed for the new day.
        if (_myRefsDay.Length > 0 && _myRefsDay != MyRefs.UtcToday()) UpdateMyRefsDisplay();

        // The midnight check above runs even when the clock is not tracked.
        if (!_trackTime) return;
        var now = DateTime.UtcNow;
        txtTime.Text = now.ToString("HH:mm:ss", CultureInfo.InvariantCulture);
        dtpDate.Value = now.Date;
    }

    // ==================================================================== //
    //  UI
    // ==================================================================== //

    private void ChkTrackTime_CheckedChanged(object? sender, EventArgs e)
    {
        _trackTime = chkTrackTime.Checked;
        txtTime.ReadOnly = _trackTime;
        txtTime.BackColor = Color.White;
        txtTime.ForeColor = _trackTime ? Color.Red : Color.Black;
        // This ticks at once so the box is not stale until the next timer tick.
        if (_trackTime) ClockTimer_Tick(null, EventArgs.Empty);
    }

    /// <summary>Band name for a frequency in MHz, or an empty string.</summary>
    internal static string BandFor(double mhz)
    {
        // Both band edges are inclusive. The first matching entry in BandMap wins, and a frequency
        // outside every band gives "".
        foreach (var (band, range) in BandMap)
            if (mhz >= range.Min && mhz <= range.Max) return band;
        return "";
    }

    /// <summary>Is the frequency inside a band we know the name of?</summary>
    internal static bool InAnyBand(double mhz) => BandFor(mhz).Length > 0;

    internal static (double Min, double Max)? BandRange(string? band)
        => band != null && BandMap.TryGetValue(band, out var e) ? (e.Min, e.Max) : null;

    private void UpdateFrequencyFromBand()
    {
        // While UpdateBandFromFrequency sets the band, this flag makes the method return, so a
        // typed frequency is not overwritten by the band's default.
        if (_updatingBand) return;
        string band = cmbBand.SelectedItem?.ToString() ?? "";
        if (BandMap.TryGetValue(band, out var entry))
        {
            _updatingBand = true;
            // F4 with the invariant culture always writes a '.', as in 14.2 → "14.2000". That
            // matches the parse below and the key filter.
            txtFrequency.Text = entry.Default.ToString("F4", CultureInfo.InvariantCulture);
            _updatingBand = false;
        }
    }

    private void UpdateBandFromFrequency()
    {
        // Text that does not parse leaves the band as it is.
        if (!double.TryParse(txtFrequency.Text, NumberStyles.Any, CultureInfo.InvariantCulture,
                             out double freq)) return;
        _updatingBand = true;
        string band = BandFor(freq);
        // A frequency outside every band clears the band selection.
        cmbBand.SelectedItem = band.Length > 0 ? band : null;
        _updatingBand = false;
    }

    private void SelectRst(TextBox target)
    {
        using var dlg = new RstSelectorDialog(RstOptions, target.Text);
        if (dlg.ShowDialog(this) == DialogResult.OK)
            target.Text = dlg.SelectedValue;
    }

    private void UpdateRstForMode()
    {
        // A mode switch puts the mode's entry default back in an untouched box (the contest
        // default while a contest is on).
        string def = Rst.EntryDefaultFor(cmbMode.SelectedItem?.ToString(), Contest.On);
        // Only a box still holding an entry default is replaced. A report the operator typed
        // stays.
        if (Rst.IsEntryDefault(txtSent.Text)) txtSent.Text = def;
        if (Rst.IsEntryDefault(txtReceived.Text)) txtReceived.Text = def;
    }

    private void EditSatelliteNames()
    {
        SatelliteNames(AppSettings.SatelliteFile);           // create the template if it isn't there
        using (var p = Process.Start(new ProcessStartInfo("notepad.exe", AppSettings.SatelliteFile) { UseShellExecute = true }))
            p?.WaitForExit();                              // reload only once the editor is closed
        PopulateSatellites();
    }

    // ==================================================================== //
    //  KEY BINDINGS
    // ==================================================================== //

    private void ApplyKeyBindings()
    {
        _keyBindings = KeyBindings.Load(_settings);
        KeyPreview = true;
        KeyDown += MainForm_KeyDown;

        // Enter in the callsign box runs a rig command or moves on to the name - it never
        // logs the QSO (a contest's Enter is handled in MainForm_KeyDown).
        txtCallsign.KeyDown += TxtCallsign_KeyDown;

        // Frequency text box: digits and decimal point only
        txtFrequency.KeyPress += (s, e) =>
        {
            // Backspace is allowed through. A second '.' is refused below.
            if (!char.IsDigit(e.KeyChar) && e.KeyChar != '.' && e.KeyChar != '\b')
                e.Handled = true;
            if (e.KeyChar == '.' && txtFrequency.Text.Contains('.'))
                e.Handled = true;
        };
    }

    /// <summary>
    /// Contest fields with nothing in them, for which logging must be refused -
    /// an empty list when there is nothing to refuse about (report boxes first, then the section's own).
    /// </summary>
    private List<(string Label, Control Field)> ContestMissingFields()
    {
        var missing = new List<(string, Control)>();
        void Need(string label, Control f)
        {
            // Hidden fields never count as missing. Whitespace alone counts as empty.
            if (f.Visible && f.Text.Trim().Length == 0) missing.Add((label, f));
        }

        if (!Contest.On) return missing;
        Need("callsign", txtCallsign);
        Need("sent report", txtSent);
        Need("sent exchange", txtSentEx);
        Need("received report", txtReceived);
        Need("received exchange", txtRcvEx);

        var p = Contest.Current;
        // Section fields are required when there is no contest profile, when it has no source
        // file, or when it asks for them.
        if (p == null || p.SourceFile.Length == 0 || p.RequireFields)
            foreach (var (nameLabel, field, _, _, _) in _contestFields)
                Need(nameLabel.Text.TrimEnd(':').Trim().ToLowerInvariant(), field);
        return missing;
    }

    /// <summary>Contest-Return: log, unless something is empty - then say what and stop.</summary>
    private void TryContestLog()
    {
        var missing = ContestMissingFields();
        if (missing.Count == 0) { LogQso(); return; }

        string nl = Environment.NewLine;
        string what = missing.Count == 1 ? "The " + missing[0].Label + " is still empty."
                                         : "These are still empty:" + nl
                                           + "  " + string.Join(nl + "  ", missing.Select(m => m.Label));
        MessageBox.Show(this, what + nl + nl + "The QSO has NOT been logged.",
                        Contest.Name + " — incomplete entry", MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);
        // Focus goes to the first empty field. The report boxes are listed first, so they come
        // first.
        missing[0].Field.Focus();
    }

    /// <summary>
    /// A line typed into the callsign box that isn't a callsign but a rig command:
    /// <c>+</c>/<c>-</c> an offset, a 4-7 digit frequency in <b>kHz</b>, or a mode name.
    /// </summary>
    private static bool IsRigCommand(string value)
    {
        value = value.Trim().ToUpper();
        // These patterns must match the ones in HandleCallsignInput, or contest Enter would log a
        // line that was meant as a rig command.
        return Regex.IsMatch(value, @"^[+-]\d{1,5}$") || Regex.IsMatch(value, @"^\d{4,7}$")
            || RigModeWords.Contains(value);
    }

    private void MainForm_KeyDown(object? sender, KeyEventArgs e)
    {
        // ESC is the universal "stop talking" key. Unhandled when nothing is transmitting,
        // so ESC keeps behaving as before everywhere else.
        if (e.KeyCode == Keys.Escape && e.Modifiers == Keys.None && StopVoice())
        {
            e.Handled = e.SuppressKeyPress = true;
            return;
        }

        // F1-F12 without a modifier run the entry macros.
        if (e.KeyCode is >= Keys.F1 and <= Keys.F12 && e.Modifiers == Keys.None)
        {
            // F1 maps to macro 0 and F12 to macro 11.
            RunEntryMacro(e.KeyCode - Keys.F1);
            e.Handled = e.SuppressKeyPress = true;
            return;
        }

        // In a contest the Enter key logs (HRD Contest Return).
        if (Contest.On && e.KeyCode == Keys.Enter && !e.Alt && !e.Control)
        {
            // Returning unhandled lets TxtCallsign_KeyDown run the command. With KeyPreview on,
            // the form sees the key first.
            if (txtCallsign.Focused && IsRigCommand(txtCallsign.Text))
                return;          // a rig command still works in contest mode
            e.Handled = e.SuppressKeyPress = true;
            TryContestLog();
            return;
        }

        // Everything else comes from the key bindings.
        switch (_keyBindings.Match(e.KeyData))
        {
            case "log_qso": LogQso(); e.Handled = true; break;
            case "lookup": QrzLookup(show: true); e.Handled = true; break;
            case "logbook": OpenLogbook(); e.Handled = true; break;
            case "dx_cluster": OpenDxCluster(); e.Handled = true; break;
            case "wipe": WipeFields(); txtCallsign.Focus(); e.Handled = true; break;
            case "key_master": OpenCwWindow(); e.Handled = true; break;

            // Only this binding also suppresses the key press. The others set Handled alone.
            case "delete_last":
                DeleteLastQso();
                e.Handled = e.SuppressKeyPress = true;
                break;
        }
    }

    private void TxtCallsign_KeyDown(object? sender, KeyEventArgs e)
    {
        // The key press itself is swallowed so Enter doesn't beep.
        if (e.KeyCode == Keys.Enter)
        {
            e.SuppressKeyPress = true;
            HandleCallsignInput();
        }
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // Tab with at least 3 characters fills the spot form and may look the call up. Tab still
        // moves focus through the base call.
        if (keyData == Keys.Tab && txtCallsign.Focused && txtCallsign.Text.Trim().ToUpper().Length >= 3)
        {
            SendCallsignToDxCluster();
            if (_settings.UseQrzLookup) QrzLookup(show: false);
        }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    private void HandleCallsignInput()
    {
        string value = txtCallsign.Text.Trim().ToUpper();

        // QSY and mode words in the callsign box are rig commands, not a QSO being typed:
        //   +NNNN / -NNNN -> that many kHz off the current dial
        //   NNNNNNN       -> kHz -> the dial
        //   CW SSB AM FM  -> that mode
        if (Regex.IsMatch(value, @"^[+-]\d{1,5}$"))
        {
            // With no rig connected or an unparseable dial, the offset is dropped, but the box is
            // still cleared.
            if ((_hamlib?.IsConnected ?? false)
                && double.TryParse(txtFrequency.Text, NumberStyles.Any, CultureInfo.InvariantCulture, out double mhz))
            {
                double khz = int.Parse(value);
                // Worked example: dial box 14.0740 MHz and "+5" give (14.074 + 5/1000) × 1,000,000
                // = 14,079,000 Hz; "-12345" moves 12.345 MHz down. int.Parse accepts the leading
                // sign.
                double newFreq = (mhz + khz / 1000.0) * 1_000_000;
                // For 3 seconds a frequency change counts as this QSY's echo from the rig.
                _qsyWipeSuppressedUntil = DateTime.UtcNow.AddSeconds(3);   // the rig's echo - not a pile-up change
                _hamlib.SetFrequency((long)newFreq);
            }
            ClearCallsignFocus();
            return;
        }

        if (RigModeWords.Contains(value))
        {
            if (_hamlib?.IsConnected ?? false)
                _hamlib.SetMode(value);
            ClearCallsignFocus();
            return;
        }

        if (Regex.IsMatch(value, @"^\d{4,7}$"))
        {
            if (_hamlib?.IsConnected ?? false)
            {
                // kHz to Hz: "14074" becomes 14,074,000 Hz. The 4-7 digit rule limits this to
                // 1,000 kHz through 9,999,999 kHz.
                long hz = long.Parse(value) * 1000;
                _qsyWipeSuppressedUntil = DateTime.UtcNow.AddSeconds(3);   // the rig's echo - not a pile-up change
                _hamlib.SetFrequency(hz);
            }
            ClearCallsignFocus();
            return;
        }

        // A callsign: look it up (if enabled) and move on to the name.
        if (_settings.UseQrzLookup && value.Length >= 3)
            QrzLookup(show: false);

        // Enter on a callsign only moves on. Logging is never done here.
        txtName.Focus();
    }

    private void ClearCallsignFocus()
    {
        txtCallsign.Text = "";
        txtCallsign.Focus();
    }

    private void SendCallsignToDxCluster()
    {
        if (_dxClusterWindow == null || _dxClusterWindow.IsDisposed) return;
        _dxClusterWindow.SetSpottingFields(txtCallsign.Text.Trim().ToUpper(), txtFrequency.Text.Trim(), "");
    }

    /// <summary>
    /// The Key Master mirror, possibly called from another thread - it passes the values,
    /// never the boxes.
    /// </summary>
    private void MirrorFromKeyMaster(string call, string sentEx, string rcvdEx,
                                     IReadOnlyList<string> extra)
    {
        // The form can close while the background thread is still calling in - and BeginInvoke
        // on a disposed form throws.
        if (IsDisposed || !IsHandleCreated) return;

        if (InvokeRequired)
        {
            // The values are captured and the call is repeated on the UI thread.
            BeginInvoke(() => MirrorFromKeyMaster(call, sentEx, rcvdEx, extra));
            return;
        }

        // Only when it changed - every change re-runs the callsign lookups.
        if (txtCallsign.Text != call) txtCallsign.Text = call;

        if (txtRcvEx.Text != rcvdEx) txtRcvEx.Text = rcvdEx;

        if (txtSentEx.Text != sentEx)
            // An echo of our own fill-in, not an operator edit - it must not mark the box typed.
            txtSentEx.Text = _sentExAuto = sentEx;

        // Key Master's extra fields map onto the keyable section fields in order.
        var fields = _contestFields.Where(f => f.Dynamic).ToList();
        // On a count mismatch no extra field is touched, though the call and exchanges above are
        // already set.
        if (fields.Count != extra.Count) return;

        for (int i = 0; i < fields.Count; i++)
            if (fields[i].Value.Text != extra[i]) fields[i].Value.Text = extra[i];
    }

    // ==================================================================== //
    //  WORKED BEFORE
    // ==================================================================== //

    private void TxtCallsign_TextChanged(object? sender, EventArgs e)
    {
        string call = txtCallsign.Text.Trim().ToUpper();
        UpdateWorkedBefore();
        UpdateContestDupe(call);
        ApplyCallHistory(call);                          // before the location: a called grid wins over the old one
        UpdateStationAuto(call);
        // Under 3 characters only the DXCC display is cleared. Dupe, history and station checks
        // above still run.
        if (call.Length < 3)
        {
            ClearDxccDisplay();
            return;
        }
        LookupDxcc(call);
    }

    private void LoadCallHistory()
    {
        // The history is reset first, so a contest without a file, a missing file or a failed load
        // leaves it empty rather than the previous contest's.
        _callHistory = CallHistory.Empty;

        string local  = _settings.CallHistoryFolder.Trim();
        string folder = _settings.CtdFolder;
        string file   = Contest.Current?.HistoryFile.Trim() ?? "";
        if (file.Length == 0) return;                    // this contest names no call history file

        string? path = CallHistory.Locate(file, folder, Contest.Current?.SourceFile ?? "", local);
        try
        {
            if (path != null)
            {
                _callHistory = CallHistory.Load(path);
                AppLogger.App.Info($"Call history: {_callHistory.Count} stations from {file} "
                                   + $"[{string.Join(", ", _callHistory.Fields)}]");
            }
            else
            {
                AppLogger.App.Warn("Call history file not found: " + file);
            }
        }
        catch (Exception ex)
        {
            AppLogger.App.Exception("Call history", ex);
        }
    }

    /// <summary>
    /// Fill the boxes for a call: in a contest, the received exchange and the section's
    /// copy-forward fields come from this call's most recent QSO in the log; then the call
    /// history fills name, locator and received exchange.
    /// Untouched boxes only - HRD keeps what the operator typed - and the status line says
    /// where the data came from. What was filled is cleared again as soon as the call changes.
    /// </summary>
    private void ApplyCallHistory(string call)
    {
        void Fill(TextBox box, string value)
        {
            // Empty values are never written. Disabled, hidden or non-empty boxes are left alone.
            if (value.Length == 0 || !box.Enabled || !box.Visible || box.Text.Trim().Length > 0) return;
            box.Text = value;
            // The written value is remembered so the next call change can clear this box if it
            // still holds that value.
            _histFilled[box] = value;
        }

        // Fields this filler put in are cleared, so switching from a logged station to an
        // unlisted one leaves no stale data behind. Operator input is never in _histFilled,
        // so it is never touched here.
        foreach (var f in _histFilled.ToList())
            if (f.Key.Text == f.Value) f.Key.Text = "";
        _histFilled.Clear();
        // Below 3 characters boxes are only cleared, never filled.
        if (call.Length < 3) return;

        // Outside a contest past is null, so nothing comes from the log.
        var past = Contest.On ? Contest.PreviousQso?.Invoke(call) : null;    // most recent of this call's QSOs (contest)

        // When the main received exchange is a serial number, neither the log nor the call
        // history fills it.
        bool serialRcv = Contest.On && ContestState.MainRcvIsSerial(Contest.Current);

        if (past != null && !serialRcv)
            Fill(txtRcvEx, ContestState.ValueOf(past, ContestState.MainRcvFeeds(Contest.Current)));

        // Section copy-forward: an exchange part resent unchanged every QSO comes from the log.
        foreach (var (_, field, _, _, save) in _contestFields)
            if (save.Length > 0 && field is TextBox box)
                Fill(box, ContestState.ValueOf(past, save));

        // This counts the boxes filled from the log before call history adds its own. The status
        // line uses it: 0 means call history only, all means worked before.
        int fromLog = _histFilled.Count;
        Fill(txtName, _callHistory.Name(call));
        Fill(txtLocator, _callHistory.Grid(call));
        if (!serialRcv) Fill(txtRcvEx, _callHistory.Exchange(call));

        // The status line says where the fill came from.
        if (_histFilled.Count > 0)
            lblStatusLeft.Text = call + ": " + string.Join(", ", _histFilled.Values)
                                 + " — " + (fromLog == 0 ? "from call history"
                                            : fromLog == _histFilled.Count ? "worked before"
                                            : "worked before + call history");
    }

    /// <summary>A copy of the callsign box's font in bold - the DUPE flag and the callsign box agree.</summary>
    private Font DupeFont() => new(txtCallsign.Font.FontFamily, txtCallsign.Font.SizeInPoints, FontStyle.Bold);

    /// <summary>
    /// Place the DUPE flag over the given cell.
    /// </summary>
    private void PlaceDupeFlag(Rectangle cell)
    {
        if (_lblDupe == null)
        {
            // The flag is created once, hidden. Later calls only move and restyle it.
            _lblDupe = new Label { Text = "DUPE", AutoSize = false, Visible = false, ForeColor = Color.Red };
            grpQsoEntry.Controls.Add(_lblDupe);
        }

        _lblDupe.Font = DupeFont();
        _lblDupe.TextAlign = ContentAlignment.MiddleRight;
        _lblDupe.SetBounds(cell.X, cell.Y, cell.Width, cell.Height);
        // BringToFront keeps the flag drawn over the control in the cell.
        _lblDupe.BringToFront();
    }
}
