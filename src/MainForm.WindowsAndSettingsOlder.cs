using Newtonsoft.Json;
using ShackAssistant.Forms;
using ShackAssistant.Helpers;
using ShackAssistant.Models;
using System.Diagnostics;
using System.Globalization;

namespace ShackAssistant;

public partial class MainForm : Form
{
    // --- DX Cluster ---
    private void OpenDxCluster()
    {
        if (_dxClusterWindow == null || _dxClusterWindow.IsDisposed)
        {
            _dxClusterWindow = new DxClusterForm(_dxcc!, _settings,
                (callsign, freqMhz, mode, kind) =>
                {
                    // The spot frequency is where they transmit. A satellite spot is turned into
                    // the uplink frequency before it goes anywhere
                    freqMhz = Qo100.SpotToUplink((long)Math.Round(freqMhz * 1e6),
                        _hamlib?.Trv ?? TransverterFromSettings()) / 1e6;

                    // Clear before setting, and hold off the wipe a QSY would otherwise trigger
                    WipeFields(clearCallsign: true, clearBand: false);
                    // Three seconds covers the QSY that the tune below will report back; without
                    // it the frequency change would wipe the callsign just set.
                    _qsyWipeSuppressedUntil = DateTime.UtcNow.AddSeconds(3);
                    txtCallsign.Text = callsign;
                    txtFrequency.Text = freqMhz.ToString("0.0000", CultureInfo.InvariantCulture);
                    if (cmbMode.Items.Contains(mode)) cmbMode.SelectedItem = mode;

                    // Tell the window the call is already known, so double-clicking it exchanges
                    if (_cwWindow is { IsDisposed: false }) _cwWindow.SetCallsignFromSpot(callsign);

                    // Tune the rig in the background. SetFrequency and SetMode are each bounded by the
                    // connection's read timeout, but this handler runs on the UI thread. The spot goes on
                    // the cursor, so a CW or RTTY spot is tuned where it will be transmitted rather than
                    // at its published dial; see SpotMode.DialHz
                    var rig = _hamlib;
                    if (rig is { IsConnected: true })
                    {
                        // Example: a 14.0745 MHz spot becomes 14074500 Hz; rounding avoids
                        // truncating 14074499.9999 to one Hz short.
                        var freqHz = (long)Math.Round(freqMhz * 1e6);
                        // Null leaves the rig's mode alone, and DialHz then works from the mode
                        // the rig last reported.
                        string? rigMode = _settings.SpotSetsMode ? mode : null;
                        long hz = _settings.AfskToneOffset
                            ? SpotMode.DialHz(kind, rigMode ?? rig.LastMode, freqHz, AfskToneHz(false),
                                AfskToneHz(true), _settings.RttyShiftHz, _settings.RttySpotIsMark)
                            : freqHz;
                        // The rig calls run off the UI thread; rig and hz are captured here, so a
                        // later change of _hamlib does not redirect this tune.
                        _ = Task.Run(() => PutSpotOnRig(rig, hz, rigMode));
                    }

                    if (_settings.UseQrzLookup)
                        BeginInvoke(() => QrzLookup());
                },
                () => _logbook.WorkedCallsigns(),
                () => _logbook.WorkedToday(DateTime.Now.ToString("yyyy-MM-dd")),
                () => _logbook.WorkedCallsignsBand(),
                () => _hamlib?.LastFrequencyHz ?? 0L,
                () =>
                {
                    // Case is ignored, so a spot of the station's call in lower case still
                    // matches.
                    var mine = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    foreach (string call in new[] { _settings.StationCallsign, _settings.StationOperator })
                    {
                        if (!string.IsNullOrWhiteSpace(call))
                            mine.Add(QsoRecord.BaseOf(call.Trim().ToUpperInvariant()));
                    }
                    // A call that trims down to nothing would leave an empty base; it is taken out
                    // so an empty spotter never counts as this station.
                    mine.Remove("");
                    return mine;
                });
            WireClusterWindow(_dxClusterWindow);
        }
        RestoreAndActivate(_dxClusterWindow);
    }

    /// <summary>
    /// Put a spot on the dial at its Hz, and in its mode if it names one. The frequency is set
    /// first, then the mode.
    /// </summary>
    internal static void PutSpotOnRig(HamlibClient rig, long hz, string? mode)
    {
        rig.SetFrequency(hz);
        if (!string.IsNullOrWhiteSpace(mode)) rig.SetMode(mode!);
    }

    /// <summary>
    /// The tone offset to put between a rig's USB or LSB mode and CW or RTTY. Asked afresh
    /// for each frequency put on the radio, because it is read off the transmit window as it stands now.
    /// Without that window the CW cursor or RTTY centre from the settings is used.
    /// </summary>
    private double AfskToneHz(bool rtty)
    {
        var cw = _cwWindow;
        if (cw == null || cw.IsDisposed)
            return rtty ? _settings.RttyCentreHz : _settings.CwCursorHz;
        return cw.CursorHzFor(rtty);
    }

    // Logging CW or AFSK RTTY goes on the tone, so the log holds the carrier of the tone the QSO was
    // actually sent on. Off when the tone offset is off, or there is no rig to have tuned (see AfskToneHz)
    private string LoggedFrequency(string text, string? mode)
    {
        var rig = _hamlib;
        if (!_settings.AfskToneOffset || rig is not { IsConnected: true }) return text;

        string m = (mode ?? "").Trim().ToUpperInvariant();
        // CW is on a tone only when it is keyed as AFSK; RTTY only when it is not keyed as FSK.
        // Any other mode is logged as typed.
        bool onTone = m == "CW" ? _settings.CwKeysAfsk : m == "RTTY" && !_settings.RttyKeysFsk;
        if (!onTone) return text;

        var inv = CultureInfo.InvariantCulture;
        if (!double.TryParse(text, NumberStyles.Float, inv, out double mhz)) return text;

        long dialHz = rig.LastFrequencyHz;
        // Only a box within 60 Hz of the dial is taken as the tuned frequency; a value the
        // operator typed elsewhere is logged as typed. A dial of zero means no frequency has been
        // read yet.
        if (dialHz <= 0 || Math.Abs(mhz * 1e6 - dialHz) > 60) return text;

        long signalHz = SpotMode.SignalHz(m, rig.LastMode, dialHz, AfskToneHz(false), AfskToneHz(true));
        // When the signal works out equal to the dial, the typed text is kept, so its own
        // formatting is not replaced by F4.
        return signalHz != dialHz ? (signalHz / 1e6).ToString("F4", inv) : text;
    }

    private void OpenStationSetup()
    {
        using var dlg = new StationSetupForm(_logbook.Station, logbookOpen: false,
            contestLog: _logbook.IsContestLog);
        dlg.CosTestDocument = CosDocument;
        dlg.Applied = ApplyStationSetup;
        dlg.ShowDialog(this);
    }

    /// <summary>
    /// What Station Setup changed: the station fields are refreshed everywhere and the logbook is
    /// saved, so a changed station call survives a restart.
    /// </summary>
    private void ApplyStationSetup()
    {
        ResetClubLogBlocked();
        ApplyStationFromLogbook();
        UpdateMyStationDisplay();
        UpdateUploadLabels();
        _logbookWindow?.UpdateLotwButton();
        PushUdpStatus();
        UpdateCosPosting();
        _logStore?.Save(_logbook);
    }

    /// <summary>
    /// Snapshots before the dialog, so the checks below see what the operator changed.
    /// </summary>
    private (string Rig, string Udp, string Adif) SettingsSnapshot()
    {
        return (
            _settings.SectionFingerprint("hamlib_settings", "rigctld_server"),
            _settings.SectionFingerprint("udp_status"),
            _settings.SectionFingerprint("UDP_ADIF_Settings")
        );
    }

    private void OpenSettings(string? tab = null)
    {
        _settingsWere = SettingsSnapshot();
        using var dlg = new SettingsForm(_settings, tab);
        dlg.DownloadCty = DownloadCtyDat;
        dlg.Ptt = Ptt;
        dlg.SessionServerName = SessionServer?.Name ?? "";
        dlg.Applied = () => ApplySettings(dlg);
        dlg.ShowDialog(this);
    }

    /// <summary>
    /// Runs once per OK press in Settings: saves, then restarts only what the changed sections need.
    /// </summary>
    private async void ApplySettings(SettingsForm? dlg = null)
    {
        // _settingsWere was taken before the dialog opened; comparing against it tells which
        // sections this OK press changed.
        var (rigWas, udpWas, adifWas) = _settingsWere;

        _settings.Save();
        ApplyLanRemote();
        ShowScopeBlock();

        // Drop stale state and cancel pending reconnects before touching the rig
        if (_settings.SectionFingerprint("hamlib_settings", "rigctld_server") != rigWas)
        {
            var oldRig = _hamlib;
            // _hamlib is cleared before the await, so nothing during the teardown reaches the old
            // connection and a null check after it shows nobody connected meanwhile.
            _hamlib = null;
            if (_rigctldServer != null) _rigctldServer.Hamlib = null;
            _udpRadioStatus?.Stop();
            _udpRadioStatus = null;

            SetRigButtonState("Connect");

            // Disconnect can block for a full read timeout on a dead port, so the teardown happens
            // off-thread. The new connection starts afterwards, when the ports are free again
            if (oldRig != null)
                await Task.Run(() =>
                {
                    try
                    {
                        oldRig.Disconnect();
                        oldRig.Dispose();
                    }
                    catch { }
                });
            // Reconnects only when a rig was connected before, the form still lives after the
            // await, and no connection was made while the teardown ran.
            if (oldRig != null && _settings.HamlibEnabled && !IsDisposed && _hamlib == null)
            {
                try
                {
                    ConnectHamlib();
                }
                catch (Exception ex)
                {
                    AppLogger.Hamlib.Exception("Rig reconnect after Settings failed", ex);
                }
            }
        }
        else if (_settings.SectionFingerprint("udp_status") != udpWas)
        {
            // Only UDP_STATUS changed — reconfigure without touching rig/rigctld
            _udpRadioStatus?.Stop();
            _udpRadioStatus = null;
            // Status is only sent with a rig to report from; otherwise it stays stopped.
            if (_settings.UdpStatusEnabled && _hamlib != null)
            {
                _udpRadioStatus = new UdpRadioStatus(_settings.GetUdpDestinations(), _settings.UdpStatusInterval);
                PushUdpStatus();
                _udpRadioStatus.Start(_hamlib);
            }
        }

        if (_settings.SectionFingerprint("UDP_ADIF_Settings") != adifWas)
            StartUdpAdif();

        SwitchServerIfChosen();

        if (_hamlib != null)
            _hamlib.Trv = TransverterFromSettings();
        UpdateTransverterMark();
        RefreshRigPresets();
        UpdateCallLookupButton();
        _logbookWindow?.UpdateLotwButton();
        _keyBindings = KeyBindings.Load(_settings);
        LoadCallHistory();
        UpdateCosPosting();

        // Re-taken after applying, so a further OK press in the same dialog compares against what
        // is now saved.
        _settingsWere = SettingsSnapshot();
        dlg?.SessionServerChanged(SessionServer?.Name ?? "");
    }

    private void SetRigButtonState(string text)
    {
        btnRigConnect.Text = text;
        btnRigConnect.BackColor = text switch
        {
            "Disconnect" => Color.FromArgb(210, 60, 60),
            "Connect" => Color.LimeGreen,
            _ => SystemColors.Control
        };
        // White text only on the red Disconnect colour; any other state uses the system text
        // colour.
        btnRigConnect.ForeColor = text == "Disconnect" ? Color.White : SystemColors.ControlText;
        UpdatePresetComboEnabled();
        UpdateModeLock();
    }

    /// <summary>
    /// Mode and submode cannot be changed while a rig is connected: the rig is the authority.
    /// Disconnect releases them for logging without a rig.
    /// </summary>
    private void UpdateModeLock()
    {
        // The button's text is the connection state here: "Connect" shows while disconnected.
        bool editable = btnRigConnect.Text == "Connect";
        cmbMode.Enabled = editable;
        cmbSubmode.Enabled = editable;
    }

    /// <summary>
    /// The saved rig setups, for switching between radios without opening Settings. Re-seeded
    /// rather than kept in step one edit at a time, and re-pointed at the active setup when there
    /// is one, so the selection survives the rebuild.
    /// </summary>
    private void RefreshRigPresets()
    {
        // Set while the combo is rebuilt, so the selection changes made here are not taken as the
        // operator picking a setup.
        _loadingRigPreset = true;
        var was = cboRigPreset.SelectedItem as string;
        cboRigPreset.Items.Clear();
        foreach (string name in _settings.GetPresetNames()) cboRigPreset.Items.Add(name);

        // The active setup wins over where the combo was left
        string? show = _settings.LastPreset;
        // Falls back to the earlier selection when the saved setup is unset or no longer in the
        // list.
        if (string.IsNullOrEmpty(show) || !cboRigPreset.Items.Contains(show)) show = was;
        if (!string.IsNullOrEmpty(show) && cboRigPreset.Items.Contains(show))
            cboRigPreset.SelectedItem = show;
        else if (cboRigPreset.Items.Count > 0)
            cboRigPreset.SelectedIndex = 0;

        _loadingRigPreset = false;
        UpdatePresetComboEnabled();
    }

    private void UpdatePresetComboEnabled()
    {
        // Enabled only while disconnected and there is a setup to pick
        cboRigPreset.Enabled = cboRigPreset.Items.Count > 0 && btnRigConnect.Text == "Connect";
    }

    // --- History Panel ---

    private static void ApplyPinkFocus(params TextBox[] boxes)
    {
        foreach (var tb in boxes)
        {
            tb.GotFocus += (_, _) => tb.BackColor = PinkFocus;
            tb.LostFocus += (_, _) => tb.BackColor = Color.White;
        }
    }

    private void UpdateTitle()
    {
        string? path = _logStore?.Path;
        string log = path == null ? _logStore?.Display ?? "" : Path.GetFileNameWithoutExtension(path);
        string rig = _hamlib?.IsConnected ?? false ? "Rig: Connected" : "Rig: Disconnected";
        int clients = _rigctldServer?.ClientCount ?? 0;
        string tcp = clients > 0 ? $" | TCP clients: {clients}" : "";
        string trv = lblTrvMark is { Text.Length: > 0 } ? " | " + lblTrvMark.Text : "";
        Text = string.IsNullOrEmpty(log)
            ? $"ShackAssistant {VERSION} - {rig}{tcp}{trv}"
            : $"ShackAssistant {VERSION} - [{log}] - {rig}{tcp}{trv}";
    }

    /// <summary>
    /// The satellite list as the file holds it, without duplicates; the defaults when the file
    /// gives none. A missing file is written out at once, so there is something to edit.
    /// </summary>
    internal static List<string> SatelliteNames(string file)
    {
        // Ordered and cased as the operator set them
        var names = new List<string>();
        try
        {
            if (File.Exists(file))
            {
                foreach (string line in File.ReadAllLines(file))
                {
                    string t = line.Trim();
                    // Duplicates are judged without case; the first spelling met is the one kept.
                    if (t.Length > 0 && !names.Contains(t, StringComparer.OrdinalIgnoreCase))
                        names.Add(t);
                }
            }
            else
                File.WriteAllLines(file, DefaultSatellites);
        }
        catch (Exception ex)
        {
            AppLogger.App.Warn($"Satellite list {file}: {ex.Message}");
        }
        // An empty or unreadable file still gives the defaults, so the list is never empty.
        return names.Count > 0 ? names : [.. DefaultSatellites];
    }

    /// <summary>
    /// The "" leads the list: no satellite travels on a normal QSO. A name not in the file is kept
    /// at the end rather than dropped.
    /// </summary>
    private void PopulateSatellites()
    {
        var open = cmbSatellite.SelectedItem as string;
        cmbSatellite.Items.Clear();
        cmbSatellite.Items.Add("");
        foreach (string name in SatelliteNames(AppSettings.SatelliteFile))
            cmbSatellite.Items.Add(name);

        // Keeps a satellite from a loaded QSO selectable even after it leaves the file.
        if (!string.IsNullOrEmpty(open) && !cmbSatellite.Items.Contains(open))
            cmbSatellite.Items.Add(open);
        cmbSatellite.SelectedItem = string.IsNullOrEmpty(open) ? "" : open;

        // Opening a QO-100 QSO from the logbook has to put the Sat Mode box where keying it puts it
        ApplyQoSatFields();
    }

    // --- Logbook Menu ---

    private void OpenLogbookLocation()
    {
        string? folder = _logbookPath != null ? Path.GetDirectoryName(_logbookPath) : null;
        if (folder != null && Directory.Exists(folder))
            Process.Start("explorer.exe", folder);
        else
            MessageBox.Show(this, "Logbook folder not found.", "Info", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    // --- Help Menu ---

    private void OpenLogFolder()
    {
        if (Directory.Exists(AppSettings.DebugFolder))
            Process.Start("explorer.exe", AppSettings.DebugFolder);
        else
            MessageBox.Show(this, "Debug log folder not found.", "Info", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    // The per-user folder, where the station's editable files live. Created rather than judged —
    // the operator wants the folder
    private void OpenUserFilesFolder()
    {
        string folder = AppSettings.UserFolder();
        // EnsureUser creates the folder; the existence check follows because creation is reported
        // separately from the result on disk.
        if (!AppSettings.EnsureUser() || !Directory.Exists(folder))
        {
            MessageBox.Show(this, "That folder could not be made:\n" + folder, "Info",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        Process.Start("explorer.exe", folder);
    }

    private void OpenBackupFolder()
    {
        string folder = _settings.BackupFolder;
        if (!Directory.Exists(folder))
        {
            MessageBox.Show(this, "Backup folder not found:\n" + folder, "Info", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        Process.Start("explorer.exe", folder);
    }

    private void DownloadCtyDat()
    {
        // The download and write run off the UI thread; results return through Invoke because
        // MessageBox and LoadDxccData touch the form.
        _ = Task.Run(async () =>
        {
            try
            {
                using var http = new HttpClient();
                byte[] bytes = await http.GetByteArrayAsync("https://www.country-files.com/bigcty/cty.dat");
                Directory.CreateDirectory(Path.GetDirectoryName(AppSettings.CtyDatFile)!);
                await File.WriteAllBytesAsync(AppSettings.CtyDatFile, bytes);
                Invoke(() =>
                {
                    MessageBox.Show(this, "cty.dat downloaded successfully.", "Download",
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                    // The DXCC data is reloaded only after the new file is fully written.
                    LoadDxccData();
                });
            }
            catch (Exception ex)
            {
                Invoke(() => MessageBox.Show(this, $"Download failed:\n{ex.Message}", "Error",
                    MessageBoxButtons.OK, MessageBoxIcon.Error));
            }
        });
    }

    private void ShowAbout()
    {
        using var dlg = new AboutForm(VERSION);
        dlg.ShowDialog(this);
    }

    // --- Lifecycle ---
    private void ExitProgram()
    {
        Close();
    }

    /// <summary>
    /// Activation of this window is refused while another form of the program is the active one.
    /// </summary>
    protected override void WndProc(ref Message m)
    {
        // The low word of WParam is the activation state; 1 is activation other than by a mouse
        // click, which is the only kind refused here.
        if (m.Msg == 0x0006 && (m.WParam.ToInt64() & 0xFFFF) == 0x0001)   // WM_ACTIVATE, becoming active
        {
            var front = Form.ActiveForm;
            if (front != null && front != this)
            {
                // A zero result ends handling here, so base.WndProc never activates this window
                // over the other form.
                m.Result = IntPtr.Zero;
                return;
            }
        }
        base.WndProc(ref m);
    }

    // --- Dispose ---
    protected override void Dispose(bool disposing)
    {
        if (disposing && (components != null))
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }
}
