using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using ShackAssistant.Helpers;
using ShackAssistant.Models;

namespace ShackAssistant
{
    public partial class MainForm : Form
    {
        // Open the CW window, or bring it up if it's already open.
        private void OpenCwWindow()
        {
            if (_cwWindow is null || _cwWindow.IsDisposed)
            {
                // A new window is built only when none exists or the old one is disposed;
                // otherwise the open one is just brought up.
                _cwWindow = new Forms.CwWindow(_settings, PttCw, PttRtty,
                    LogCwQso,
                    QrzLookupForCw,
                    () => (cmbBand.SelectedItem?.ToString() ?? "", txtFrequency.Text.Trim()),
                    call =>
                    {
                        // An alert call opens the cluster window if it is closed, so the call is
                        // never dropped.
                        if (_dxClusterWindow is null || _dxClusterWindow.IsDisposed)
                            OpenDxCluster();
                        _dxClusterWindow?.AddAlertCallsign(call);
                    },
                    MyStationInfo,
                    call => _dxcc?.Lookup(call) is not null,
                    Contest,
                    // Rig state, tuning and mode changes over the shared rig connection
                    () => _hamlib is { IsConnected: true } c ? (true, c.LastFrequencyHz, c.LastMode) : (false, 0L, ""),
                    hz =>
                    {
                        if (_hamlib?.IsConnected != true) return;
                        // Tuning from the CW window opens the same 3-second window, so its own QSY
                        // does not wipe the entry fields.
                        _qsyWipeSuppressedUntil = DateTime.UtcNow.AddSeconds(3);
                        // The tuning call is not awaited; a disconnected rig is a silent no-op.
                        Task.Run(() => _hamlib.SetFrequency(hz));
                    },
                    mode =>
                    {
                        if (_hamlib?.IsConnected != true) return;
                        Task.Run(() => _hamlib.SetMode(mode));
                    },
                    // Callsign book memory for the per-row Name / Grid / Exchange cells
                    call => (_callHistory.Name(call), _callHistory.Grid(call), _callHistory.Exchange(call)),
                    // The callsign's UTC offset from the prefix table
                    gc => gc.Length == 0 ? (double?)null : _dxcc?.Lookup(gc, true, true)?.UtcOffset);
                _cwWindow.Mirror = (a, b, c, rows) => MirrorFromKeyMaster(a, b, c, rows);
                // The SSTV and bleep PTT lines are the main window's
                _cwWindow._pttSstv = PttSstv;
                _cwWindow._pttBleeps = PttBleeps;
                // The rig is read when the lambda runs, so the window follows a reconnect that
                // replaces _hamlib.
                _cwWindow.RigLayer = () => _hamlib?.Trv;
                // Worked before: this call, this call on the current band, and
                // whether its entity is still new
                _cwWindow.HeardLookup = call =>
                {
                    // The heard call is matched against the logbook either exactly or by its base
                    // call. A new entity is reported only when the prefix table knows the entity
                    // and no record has it.
                    var look = _dxcc?.Lookup(call, true, true);
                    string crrBand = cmbBand.SelectedItem?.ToString() ?? "";
                    string baseCall = QsoRecord.BaseOf(call);
                    bool workedCall = false, inBand = false, workedEnt = false;
                    string heardEnt = look?.EntityCode ?? "";
                    foreach (var r in _logbook.Records)
                    {
                        string wc = r.Callsign.ToUpperInvariant();
                        if (wc == call || QsoRecord.BaseOf(wc) == baseCall)
                        {
                            workedCall = true;
                            if (r.Band == crrBand) inBand = true;
                        }
                        if (heardEnt.Length > 0 && r.Dxcc == heardEnt) workedEnt = true;
                        // Nothing more to learn once the band and the entity are settled
                        if (inBand && (workedEnt || heardEnt.Length == 0)) break;
                    }
                    return (look?.Country ?? "", heardEnt, workedCall, inBand, heardEnt.Length > 0 && !workedEnt);
                };
                // The window's rig settings open on the Rig Profile page
                _cwWindow.OpenRigSettings = () => OpenSettings("Rig Profile");
            }
            RestoreAndActivate(_cwWindow);
        }

        // Open the memory manager, or bring it up if it's already open.
        private void OpenMemoryManager()
        {
            if (_memoryManager is { } m && !m.IsDisposed) { m.Activate(); return; }
            _memoryManager = new Forms.MemoryManagerForm(_settings, null)
            {
                RigNow = () => _hamlib is { IsConnected: true } c
                    ? (true, c.LastFrequencyHz, c.LastMode ?? "") : (false, 0L, ""),
                Recall = RecallMemory,
            };
            _memoryManager.Show(this);
        }

        // Write a harvested memory into the rig; null on success, else the reason
        internal string? RecallMemory(MemoryEntry e)
        {
            // The rig is copied to a local first, because ApplySettings can set _hamlib to null
            // while the tuning task is still queued.
            var rig = _hamlib;
            if (rig is null || !rig.IsConnected) return "No radio connected.";
            // The memory is refused while the keyer is sending, so the rig is not moved in the
            // middle of a transmission.
            if (KeyProfileBook.KeyMasterBusy?.Invoke() == true) return "Not while sending.";
            // An empty mode becomes null, so only the frequency changes. Success is reported as
            // soon as the task is queued, and errors on the rig are not passed back.
            Task.Run(() => PutSpotOnRig(rig, e.Hz, e.Mode.Length > 0 ? e.Mode : null));
            return null;
        }

        private void OpenVoiceRecorder()
        {
            using var f = new Forms.VoiceRecorderForm(_settings);
            f.ShowDialog(this);
            if (f.Saved is { Length: > 0 } path)
                SetStatusLeft($"Recorded {Path.GetFileName(path)} - play it from a key with <PLAY {Path.GetFileName(path)}>");
        }

        private void OpenDecodeAlert()
        {
            if (_decodeAlert is { IsDisposed: false }) { _decodeAlert.Activate(); return; }
            _decodeAlert = new Forms.DecodeAlertForm(_settings, _dxcc,
                () => _logbook.Records,
                () =>
                {
                    // Our own calls, bare: nobody alerts on themselves
                    var s = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    foreach (var c in new[] { _settings.StationCallsign, _settings.StationOperator,
                                              _logbook.StationGet("Callsign", "") })
                        if (!string.IsNullOrWhiteSpace(c)) s.Add(QsoRecord.BaseOf(c.Trim().ToUpperInvariant()));
                    // The empty base call is dropped, so a blank name never matches a decode.
                    s.Remove("");
                    return s;
                },
                () => _settings.StationLocator,
                (call, grid) =>
                {
                    // Like picking a spot: fill in the caller
                    WipeFields(true, false);
                    txtCallsign.Text = _wsjtxFilled = call;
                    // Only a 4-character grid is used, and it never overwrites a locator already
                    // typed.
                    if (grid.Length == 4 && txtLocator.Text.Trim().Length == 0) txtLocator.Text = grid;
                    // Look the caller up when callbook lookups are on
                    if (_settings.UseQrzLookup) BeginInvoke(() => QrzLookup(false));
                },
                // Answer a decode: send the reply to the instance it came from
                (dec, from) => _wsjtx is not null && _wsjtx.Send(Wsjtx.BuildReply(dec), from),
                // Raw messages go to the last instance heard from
                data => { var to = _wsjtx?.LastSender; return to is not null && _wsjtx!.Send(data, to); },
                // Port box changes apply live; the answer tells whether the port could be opened
                port =>
                {
                    // The port is saved before the restart so StartWsjtxFollow opens the new one.
                    // The answer is true only if a listener exists on exactly that port.
                    _settings.WsjtxFollowPort = port; _settings.Save();
                    StartWsjtxFollow();
                    return _wsjtx is not null && _wsjtxPort == port;
                });
            // The field is cleared before the follow restarts, so StartWsjtxFollow sees the window
            // as closed.
            _decodeAlert.FormClosed += (s, e) => { _decodeAlert = null; StartWsjtxFollow(); };
            _decodeAlert.Show();
            StartWsjtxFollow();
            // A null _wsjtx right after the start means the port could not be opened.
            if (_wsjtx is null)
                lblStatusLeft.Text = $@"Decode Alert: WSJT-X port {_settings.WsjtxFollowPort} could not be opened (in use by another program?)";
        }

        private void OpenDxCluster()
        {
            if (_dxClusterWindow is null || _dxClusterWindow.IsDisposed)
            {
                _dxClusterWindow = new Forms.DxClusterForm(_dxcc, _settings, (callsign, freqMhz, mode, kind) =>
                {
                    // Above a transverter the spot is moved to the uplink the rig works on
                    freqMhz = Qo100.SpotToUplink((long)Math.Round(freqMhz * 1e6),
                        _hamlib?.Trv ?? TransverterFromSettings()) / 1e6;
                    // The wipe runs before the spot values are written, so it cannot clear them.
                    WipeFields(true, false);
                    // The rig is about to move to the spot: that QSY must not wipe the fields
                    _qsyWipeSuppressedUntil = DateTime.UtcNow.AddSeconds(3);
                    txtCallsign.Text = callsign;
                    // The frequency is always written with a dot and four decimals, e.g. 14.0255,
                    // whatever the culture.
                    txtFrequency.Text = freqMhz.ToString("0.0000", System.Globalization.CultureInfo.InvariantCulture);
                    // A mode the combo box does not list leaves the selection as it is.
                    if (cmbMode.Items.Contains(mode)) cmbMode.SelectedItem = mode;
                    // Feed the CW window too, when it is open
                    if (_cwWindow is { IsDisposed: false }) _cwWindow.SetCallsignFromSpot(callsign);
                    if (_hamlib is { IsConnected: true } rig)
                    {
                        // With the AFSK tone offset the dial is moved so the
                        // signal lands on the cursor tone
                        long hz = (long)Math.Round(freqMhz * 1e6);
                        // With SpotSetsMode off the rig keeps its mode, and the dial offset uses
                        // the rig's current mode.
                        string? rigMode = _settings.SpotSetsMode ? mode : null;
                        if (_settings.AfskToneOffset)
                            hz = SpotMode.DialHz(kind, rigMode ?? rig.LastMode,
                                hz, AfskToneHz(false), AfskToneHz(true), _settings.RttyShiftHz,
                                _settings.RttySpotIsMark);
                        Task.Run(() => PutSpotOnRig(rig, hz, rigMode));
                    }
                    // Look the spotted callsign up when callbook lookups are on
                    if (_settings.UseQrzLookup) BeginInvoke(() => QrzLookup(false));
                },
                () => _logbook.WorkedCallsigns(),
                () => _logbook.WorkedToday(DateTime.Now.ToString("yyyy-MM-dd")),
                () => _logbook.WorkedCallsignsBand(),
                () => _hamlib?.LastFrequencyHz ?? 0,
                () =>
                {
                    // Own callsigns, bare: never "Worked by me" on my own spots
                    var s = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    foreach (var c in new[] { _settings.StationCallsign, _settings.StationOperator })
                        if (!string.IsNullOrWhiteSpace(c)) s.Add(QsoRecord.BaseOf(c.Trim().ToUpperInvariant()));
                    s.Remove("");
                    return s;
                });
                WireClusterWindow(_dxClusterWindow);
            }
            RestoreAndActivate(_dxClusterWindow);
        }

        // Tune the rig to a spot: the frequency, then the mode if one is given.
        // Call off the UI thread.
        internal static void PutSpotOnRig(HamlibClient rig, long hz, string? mode)
        {
            rig.SetFrequency(hz);
            // A null or blank mode leaves the rig's mode alone.
            if (!string.IsNullOrWhiteSpace(mode)) rig.SetMode(mode!);
        }

        // The AFSK tone: the CW window's cursor when it is open, else the
        // CW cursor or RTTY centre from the settings.
        private double AfskToneHz(bool rtty) =>
            _cwWindow is { IsDisposed: false } cw ? cw.CursorHzFor(rtty)
                                                  : (rtty ? _settings.RttyCentreHz : _settings.CwCursorHz);

        // With the AFSK tone offset the dial is not the signal: log the signal's
        // frequency when the shown frequency is the rig's current dial.
        private string LoggedFrequency(string text, string? mode)
        {
            if (!_settings.AfskToneOffset || _hamlib is not { IsConnected: true } rig) return text;
            string m = (mode ?? "").Trim().ToUpperInvariant();
            // CW is shifted only when it is keyed as AFSK, and RTTY only when it is not keyed as
            // FSK; every other mode keeps the shown text.
            if (!(m == "CW" ? _settings.CwKeysAfsk : m == "RTTY" && !_settings.RttyKeysFsk)) return text;
            var inv = System.Globalization.CultureInfo.InvariantCulture;
            if (!double.TryParse(text, System.Globalization.NumberStyles.Float, inv, out double shown)) return text;
            long dial = rig.LastFrequencyHz;
            // The shown frequency is in MHz and must lie within 60 Hz of the last dial reading;
            // otherwise it is not the current dial and is logged as typed. For example, a shown
            // 14.0800 against a dial of 14,080,030 Hz is 30 Hz off and accepted.
            if (dial <= 0 || Math.Abs(shown * 1e6 - dial) > 60) return text;   // the dial is stale
            long log = SpotMode.SignalHz(m, rig.LastMode, dial, AfskToneHz(false), AfskToneHz(true));
            // When the signal frequency differs from the dial, it is written with four decimals,
            // so 14,080,915 Hz becomes "14.0809".
            return log == dial ? text : (log / 1e6).ToString("F4", inv);
        }

        private void OpenStationSetup()
        {
            using var dlg = new Forms.StationSetupForm(_logbook.Station, false, _logbook.IsContestLog);
            dlg.CosTestDocument = CosDocument;
            dlg.Applied = ApplyStationSetup;
            dlg.ShowDialog(this);
        }

        private void ApplyStationSetup()
        {
            ResetClubLogBlocked(); // the call might be the one that was wrong
            ApplyStationFromLogbook();
            UpdateMyStationDisplay();
            UpdateUploadLabels();
            _logbookWindow?.UpdateLotwButton();
            PushUdpStatus(); // call/grid just changed: push a fresh status
            UpdateCosPosting();
            _logStore?.Save(_logbook); // the station lives in the logbook
        }

        private (string Rig, string Udp, string Adif) SettingsSnapshot() => (
            _settings.SectionFingerprint("hamlib_settings", "rigctld_server"),
            _settings.SectionFingerprint("udp_status"),
            _settings.SectionFingerprint("UDP_ADIF_Settings"));
        private void OpenSettings(string? tab = null)
        {
            // The snapshot is taken before the dialog opens, so the first Apply compares against
            // the settings as they were before it.
            _settingsWere = SettingsSnapshot();
            using var dlg = new Forms.SettingsForm(_settings, tab);
            // Apply takes effect at once, without closing the dialog
            dlg.DownloadCty = DownloadCtyDat;
            dlg.Ptt = Ptt;
            dlg.PttCw = PttCw;
            dlg.PttRtty = PttRtty;
            dlg.PttSstv = PttSstv;
            dlg.PttBleeps = PttBleeps;
            dlg.SessionServerName = SessionServer?.Name ?? "";
            dlg.Applied = () => ApplySettings(dlg);
            dlg.ShowDialog(this);
        }

        private async void ApplySettings(Forms.SettingsForm? dlg = null)
        {
            FollowLanAudioName();

            // The old fingerprints are read before Save; after that, each changed section restarts
            // only its own service.
            var (rigBefore, udpBefore, adifBefore) = _settingsWere;
            _settings.Save();
            ApplyLanRemote();
            ShowScopeBlock();
            if (_settings.SectionFingerprint("hamlib_settings", "rigctld_server") != rigBefore)
            {
                // Settings that shape the connection changed: close it and
                // reconnect with the new settings
                var old = _hamlib;
                // The field is cleared before the await, so nothing else uses the old connection
                // while it closes.
                _hamlib = null;
                if (_rigctldServer is not null) _rigctldServer.Hamlib = null;
                _udpRadioStatus?.Stop();
                _udpRadioStatus = null;
                SetRigButtonState("Connect");
                if (old is not null)
                    // Blocking teardown, off the UI thread
                    await Task.Run(() => { try { old.Disconnect(); old.Dispose(); } catch { } });
                // Reconnect only if it was connected
                if (old is not null && _settings.HamlibEnabled && !IsDisposed && _hamlib is null)
                    try { ConnectHamlib(); } catch (Exception ex) { AppLogger.Hamlib.Exception("Rig reconnect after Settings failed", ex); }
            }
            // Rig connection kept: restart only the UDP radio status sender
            else if (_settings.SectionFingerprint("udp_status") != udpBefore)
            {
                _udpRadioStatus?.Stop();
                _udpRadioStatus = null;
                // The UDP status sender is rebuilt only while a rig client exists. With status
                // turned off, it stays stopped.
                if (_settings.UdpStatusEnabled && _hamlib is not null)
                {
                    _udpRadioStatus = new UdpRadioStatus(_settings.GetUdpDestinations(), _settings.UdpStatusInterval);
                    PushUdpStatus();
                    _udpRadioStatus.Start(_hamlib);
                }
            }
            // UDP ADIF: restart when its settings changed
            if (_settings.SectionFingerprint("UDP_ADIF_Settings") != adifBefore) StartUdpAdif();
            StartWsjtxFollow();
            _decodeAlert?.RefreshInstances();
            SwitchServerIfChosen();

            // Update transverter
            if (_hamlib is not null) _hamlib.Trv = TransverterFromSettings();
            UpdateTransverterMark();

            RefreshRigPresets();
            UpdateCallLookupButton();
            _logbookWindow?.UpdateLotwButton();
            _keyBindings = KeyBindings.Load(_settings);
            LoadCallHistory();
            UpdateCosPosting();

            // The next Apply compares against the settings as they are now
            _settingsWere = SettingsSnapshot();
            dlg?.SessionServerChanged(SessionServer?.Name ?? "");
        }

        private void SetRigButtonState(string text)
        {
            btnRigConnect.Text = text;
            // Only Connect/Disconnect get their own colors; every transient
            // label (Connecting..., Failed) gets the default control color
            btnRigConnect.BackColor = text switch
            {
                "Disconnect" => Color.FromArgb(210, 60, 60),
                "Connect" => Color.LimeGreen,
                _ => SystemColors.Control,
            };
            btnRigConnect.ForeColor = text == "Disconnect" ? Color.White : SystemColors.ControlText;
            UpdatePresetComboEnabled();
            UpdateModeLock();
        }

        // The preset list is for changing rigs BEFORE you connect - once
        // connected it is meaningless, so it locks to match the connect button.
        private void UpdatePresetComboEnabled() =>
            cboRigPreset.Enabled = cboRigPreset.Items.Count > 0 &&
                (btnRigConnect.Text == "Connect" || btnRigConnect.Text == "Disconnect");

        // Mode and submode follow the rig; they are editable only while no
        // rig is connected.
        private void UpdateModeLock()
        {
            // Only the plain "Connect" label unlocks mode and submode, so they also stay locked
            // while a connection is being made or has failed.
            var on = btnRigConnect.Text == "Connect";
            cmbMode.Enabled = on;
            cmbSubmode.Enabled = on;
        }

        // Fill cboRigPreset from the settings, keeping the selection.
        private void RefreshRigPresets()
        {
            // The flag stays set while the list is rebuilt, so the selection changes made here can
            // be told apart from a user's pick.
            _loadingRigPreset = true;
            var prev = cboRigPreset.SelectedItem as string;
            cboRigPreset.Items.Clear();
            foreach (var name in _settings.GetPresetNames())
                cboRigPreset.Items.Add(name);

            // Precedence is the saved last preset, then the previous selection, then the first
            // item. An empty list leaves nothing selected.
            string? desired = _settings.LastPreset;
            if (string.IsNullOrEmpty(desired) || !cboRigPreset.Items.Contains(desired))
                desired = prev;
            if (!string.IsNullOrEmpty(desired) && cboRigPreset.Items.Contains(desired))
                cboRigPreset.SelectedItem = desired;
            else if (cboRigPreset.Items.Count > 0)
                cboRigPreset.SelectedIndex = 0;
            _loadingRigPreset = false;
            UpdatePresetComboEnabled();
        }

        // Paint input boxes pink while focused, back to white on blur.
        private static void ApplyPinkFocus(params TextBox[] boxes)
        {
            // Every call adds another pair of handlers, so each box should be passed only once.
            foreach (var tb in boxes)
            {
                tb.GotFocus += (s, e) => tb.BackColor = PinkFocus;
                tb.LostFocus += (s, e) => tb.BackColor = Color.White;
            }
        }

        private void UpdateTitle()
        {
            string logName = _logStore?.Path != null ? Path.GetFileNameWithoutExtension(_logStore.Path) : (_logStore?.Display ?? "");
            string rigStatus = _hamlib?.IsConnected == true ? "Rig: Connected" : "Rig: Disconnected";
            int tcpCount = _rigctldServer?.ClientCount ?? 0;
            string tcpInfo = tcpCount > 0 ? $" | TCP clients: {tcpCount}" : "";
            string trv = lblTrvMark is { Text.Length: > 0 } ? " | " + lblTrvMark.Text : "";
            this.Text = string.IsNullOrEmpty(logName) ? $"ShackAssistant {VERSION} - {rigStatus}{tcpInfo}{trv}" : $"ShackAssistant {VERSION} - [{logName}] - {rigStatus}{tcpInfo}{trv}";
        }

        // Satellite names from the list file, one per line; a missing file is
        // created with the defaults.
        internal static List<string> SatelliteNames(string file)
        {
            var names = new List<string>();
            try
            {
                if (File.Exists(file))
                {
                    foreach (var line in File.ReadAllLines(file))
                    {
                        var t = line.Trim();
                        // Duplicates are skipped ignoring case, and the first spelling is kept.
                        if (t.Length > 0 && !names.Contains(t, StringComparer.OrdinalIgnoreCase)) names.Add(t);
                    }
                }
                else File.WriteAllLines(file, DefaultSatellites);   // first run creates it with the defaults
            }
            catch (Exception ex) { AppLogger.App.Warn($"Satellite list {file}: {ex.Message}"); }
            // An empty file or a read failure falls back to the defaults without rewriting the
            // file.
            return names.Count > 0 ? names : DefaultSatellites.ToList();
        }

        private void PopulateSatellites()
        {
            var prev = cmbSatellite.SelectedItem as string;
            cmbSatellite.Items.Clear();
            cmbSatellite.Items.Add(""); // blank = no satellite
            foreach (var line in SatelliteNames(AppSettings.SatelliteFile)) cmbSatellite.Items.Add(line);
            // A previous pick that is no longer in the file is kept, so the current choice is not
            // lost.
            if (!string.IsNullOrEmpty(prev) && !cmbSatellite.Items.Contains(prev)) cmbSatellite.Items.Add(prev);
            cmbSatellite.SelectedItem = string.IsNullOrEmpty(prev) ? "" : prev;
            ApplyQoSatFields();
        }


        // Hands a folder to the system's opener: Explorer on Windows, xdg-open under Mono on Linux.
        internal static void OpenFolder(string folder) =>
            Process.Start(Environment.OSVersion.Platform == PlatformID.Unix ? "xdg-open" : "explorer.exe", "\"" + folder + "\"");

        private void OpenLogbookLocation()
        {
            if (_logbookPath is not null && Directory.Exists(Path.GetDirectoryName(_logbookPath)!))
                OpenFolder(Path.GetDirectoryName(_logbookPath)!);
            else MessageBox.Show(this, "Logbook folder not found.", "Info", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        private void OpenLogFolder()
        {
            var logDir = AppSettings.DebugFolder;
            if (Directory.Exists(logDir)) OpenFolder(logDir);
            else MessageBox.Show(this, "Debug log folder not found.", "Info", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        private void OpenUserFilesFolder()
        {
            // Create the folder if this account has none yet
            var folder = AppSettings.UserFolder();
            // EnsureUser creates the folder; when it fails or the folder is still missing, only
            // the path is shown.
            if (!AppSettings.EnsureUser() || !Directory.Exists(folder))
            {
                MessageBox.Show(this, "That folder could not be made:\n" + folder, "Info", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            OpenFolder(folder);
        }

        private void OpenBackupFolder()
        {
            var folder = _settings.BackupFolder;
            if (Directory.Exists(folder)) OpenFolder(folder);
            else MessageBox.Show(this, "Backup folder not found:\n" + folder, "Info", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        private void DownloadCtyDat()
        {
            Task.Run(async () =>
            {
                try
                {
                    using var http = new System.Net.Http.HttpClient();
                    var data = await http.GetByteArrayAsync(WebBase.Of("https://www.country-files.com/bigcty/cty.dat"));
                    Directory.CreateDirectory(Path.GetDirectoryName(AppSettings.CtyDatFile)!);
                    // The whole file is downloaded before anything is written, so a failed
                    // download leaves the old cty.dat in place.
                    await File.WriteAllBytesAsync(AppSettings.CtyDatFile, data);
                    // The message and the reload run back on the UI thread, after the file is on
                    // disk.
                    Invoke(() => { MessageBox.Show(this, "cty.dat downloaded successfully.", "Download", MessageBoxButtons.OK, MessageBoxIcon.Information); LoadDxccData(); });
                }
                catch (Exception ex) { Invoke(() => MessageBox.Show(this, "Download failed:\n" + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error)); }
            });
        }

        private void ShowAbout()
        {
            using var dlg = new Forms.AboutForm(VERSION);
            dlg.ShowDialog(this);
        }

        private void ExitProgram() { Close(); }

        // An activation not made by a mouse click does not take the focus away
        // from another of the program's windows.
        protected override void WndProc(ref Message m)
        {
            const int WM_ACTIVATE = 0x0006;
            const int WA_ACTIVE = 1;
            // Only the low word of wParam carries the activation kind, and only a plain WA_ACTIVE
            // is swallowed. A click activation passes through, as does any activation while this
            // form is itself the active one.
            if (m.Msg == WM_ACTIVATE && (int)(m.WParam.ToInt64() & 0xFFFF) == WA_ACTIVE
                && Form.ActiveForm is { } active && active != this)
            {
                // Returning zero without calling the base handler leaves the other window focused.
                m.Result = IntPtr.Zero;
                return;
            }
            base.WndProc(ref m);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null) components.Dispose();
            base.Dispose(disposing);
        }

        private static void ShowLevel(TrackBar bar, Label val, int value)
        {
            if (bar == null || bar.IsDisposed) return;
            bar.Value = Math.Clamp(value, 0, 255);
            if (val != null) val.Text = LevelPercent(value);
        }

        /// <summary>
        /// The radio counts as transmitting for one second after the last power reading over the floor,
        /// via _poTxUntil.
        /// </summary>
        private bool RadioTransmits =>
            _micPtt || (_lanRemote?.ExternalPtt ?? false) || Environment.TickCount64 < _poTxUntil;

        private void ShowBankKey()
        {
            Button b = _btnBank;
            if (b == null || b.IsDisposed) return;
            string t = _memBank >= 0 ? "Bk " + _memBank.ToString("00", System.Globalization.CultureInfo.InvariantCulture) + " ▾" : "Bank ▾";
            if (b.Text != t) b.Text = t;
        }

        private void ShowRxTx()
        {
            if (_lblRxInd == null || _lblRxInd.IsDisposed || _lblTxInd == null || _lblTxInd.IsDisposed) return;
            bool tx = RadioTransmits;
            _lblRxInd.BackColor = tx ? SystemColors.Control : Color.FromArgb(60, 190, 90);
            _lblRxInd.ForeColor = tx ? Color.FromArgb(150, 150, 150) : Color.White;
            _lblTxInd.BackColor = tx ? Color.FromArgb(210, 40, 40) : SystemColors.Control;
            _lblTxInd.ForeColor = tx ? Color.White : Color.FromArgb(150, 150, 150);
        }
    }
}
