/*
 * Fills the settings form's controls from stored settings, packs and unpacks the rig connection as
 * a pipe-separated preset string, and lays out the Rig tab's frames. FillValues reads each setting
 * with a fallback whenever the stored value is blank or not in a list, then calls
 * UpdateRigControlMode. That method picks the one connection panel to show and re-runs the layout.
 * CurrentPresetValue writes the fields in a fixed order, and LoadPresetToUi reads them back by
 * position, checking the length first so shorter strings still load with defaults. FlowFrames
 * separately splits a list of frames into one or two columns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Windows.Forms;
using MySqlConnector;
using Newtonsoft.Json.Linq;
using ShackAssistant.Helpers;
using ShackAssistant.Helpers.Audio;
using SD = System.Drawing;

namespace ShackAssistant.Forms
{
    public partial class SettingsForm : Form
    {
        private void FillValues()
        {
            // A blank wav_device falls back to the tx_device key, so a setup that only ever stored
            // tx_device still selects a device here.
            string wavDev = _settings.Get("cw", "wav_device", "").Trim();
            if (wavDev.Length == 0)
                wavDev = _settings.Get("cw", "tx_device", "").Trim();
            // With an empty device list nothing is selected. Otherwise a saved name that IndexIn
            // finds is chosen, and a missing name or no match (wm below zero) picks the first
            // entry.
            if (_ioWav.Items.Count > 0)
            {
                var names = new List<string>();
                foreach (object it in _ioWav.Items)
                    names.Add(it?.ToString() ?? "");
                int wm = wavDev.Length > 0 ? AudioDeviceName.IndexIn(names, wavDev) : -1;
                _ioWav.SelectedIndex = wm >= 0 ? wm : 0;
            }

            // DVK
            _grpDvkPtt.Load();

            // LAN audio — pick the saved speaker/mic.
            PickByName(_lanSpk, _settings.Get("lan_audio", "speaker", "").Trim());
            PickByName(_lanMic, _settings.Get("lan_audio", "mic", "").Trim());
            // Keybinds
            _keys = KeyBindings.Load(_settings);
            RefreshKeyList();
            _chkReloadLogbook.Checked = _settings.ReloadLastLogbook;
            _chkHamlibEnabled.Checked = _settings.HamlibEnabled;

            // Radio preset combobox
            _loadingPreset = true;
            // _loadingPreset is true only while the preset list is rebuilt and is reset right
            // after.
            RefreshPresetCombo();
            _loadingPreset = false;

            // Rig — restore last-used connection from single settings keys
            int savedModel = _settings.RigModel;
            // The model is matched by its number. An unknown number selects the first model, and
            // an empty list leaves the combo untouched.
            var savedModelEntry = _cmbRigModel.Items
                .Cast<RigEntry>().FirstOrDefault(r => r.Model == savedModel);
            if (savedModelEntry != null) _cmbRigModel.SelectedItem = savedModelEntry;
            else if (_cmbRigModel.Items.Count > 0) _cmbRigModel.SelectedIndex = 0;

            // Port
            string savedPort = _settings.RigPort;
            // A port matches when it equals the saved name or starts with the name plus a space,
            // ignoring case: saved "COM3" matches "com3" and "COM3 USB", but not "COM30".
            int portIdx = -1;
            for (int pi = 0; pi < _cmbRigPort.Items.Count; pi++)
            {
                string? item = _cmbRigPort.Items[pi]?.ToString() ?? "";
                if (item.Equals(savedPort, StringComparison.OrdinalIgnoreCase) ||
                    item.StartsWith(savedPort + " ", StringComparison.OrdinalIgnoreCase))
                { portIdx = pi; break; }
            }
            if (portIdx >= 0)
                _cmbRigPort.SelectedIndex = portIdx;
            else
            {
                // A saved port that is not in the list is put at the top and shown as text, so it
                // is kept even when the device is absent. A blank name is only written to the
                // text.
                if (!string.IsNullOrEmpty(savedPort))
                    _cmbRigPort.Items.Insert(0, savedPort);
                _cmbRigPort.Text = savedPort;
            }
            string baudStr = _settings.RigBaud.ToString();
            _cmbRigBaud.SelectedItem = _cmbRigBaud.Items.Contains(baudStr) ? baudStr : "9600";

            // Network
            _txtRigHost.Text   = _settings.RigHost;
            _txtRigNetPort.Text = _settings.RigNetPort.ToString();

            // Remote (LAN) rigs
            _chkRigLan.Checked = _settings.RigLan;
            _txtLanHost.Text   = _settings.RigLanHost;
            _txtLanPort.Text   = _settings.RigLanPort.ToString();
            // Zero or negative CI-V and audio ports show as blank fields, the same blank that
            // LanPortText writes for "the default".
            _txtLanCiv.Text    = _settings.RigLanCivPort > 0 ? _settings.RigLanCivPort.ToString() : "";
            _txtLanAudio.Text  = _settings.RigLanAudioPort > 0 ? _settings.RigLanAudioPort.ToString() : "";
            ShowLanAudio(_settings.RigLanAudioSetup);
            _chkLanScope.Checked = _settings.RigLanScope;
            _txtLanUser.Text   = _settings.RigLanUser;
            _txtLanPassword.Text = _settings.RigLanPassword;

            // Serial options
            SelectRadio(_settings.RigDataBits,
                ("Default", _radDataDefault), ("7", _radDataSeven), ("8", _radDataEight));
            SelectRadio(_settings.RigStopBits,
                ("Default", _radStopDefault), ("1", _radStopOne), ("2", _radStopTwo));
            SelectRadio(_settings.RigHandshake,
                ("Default", _radHsDefault), ("None", _radHsNone), ("XONXOFF", _radHsXon), ("Hardware", _radHsHard));
            // A blank DTR or RTS means "Low". A value the list lacks leaves SelectedIndex at -1,
            // which the next two lines turn into the first item.
            _cmbDtr.SelectedItem = _settings.RigDtr.Length > 0 ? _settings.RigDtr : "Low";
            _cmbRts.SelectedItem = _settings.RigRts.Length > 0 ? _settings.RigRts : "Low";
            if (_cmbDtr.SelectedIndex < 0) _cmbDtr.SelectedIndex = 0;
            if (_cmbRts.SelectedIndex < 0) _cmbRts.SelectedIndex = 0;
            // Runs after the model and the LAN box are set, because the visible panel depends on
            // both.
            UpdateRigControlMode();

            // QSY
            _chkQsyWipe.Checked = _settings.GetBool("hamlib_settings", "qsy_wipe_enabled", false);
            _chkSpotMode.Checked = _settings.SpotSetsMode;
            // A true SpotDataAsPkt selects index 0, and false selects index 1.
            _cmbSpotData.SelectedIndex = _settings.SpotDataAsPkt ? 0 : 1;
            _chkAfskTone.Checked = _settings.AfskToneOffset;
            // Only an explicit false selects index 0; any other value selects index 1.
            _cmbRttySpot.SelectedIndex = _settings.RttySpotIsMark != false ? 1 : 0;
            string savedSpeed = _settings.Get("hamlib_settings", "qsy_wipe_speed", "Medium");
            _cmbQsySpeed.SelectedItem = savedSpeed;
            // A stored speed that the list lacks falls back to "Medium", and a missing poll
            // interval falls back to "100" below.
            if (_cmbQsySpeed.SelectedIndex < 0) _cmbQsySpeed.SelectedItem = "Medium";
            string savedPoll = _settings.HamlibPollInterval.ToString();
            _cmbPollInterval.SelectedItem = savedPoll;
            if (_cmbPollInterval.SelectedIndex < 0) _cmbPollInterval.SelectedItem = "100";

            // Transverter — one frame; the setup is a mode, not a checkbox
            _cmbTrvMode.SelectedIndex = TrvModeIndex(_settings.TrvMode);
            _cmbTrvIf.SelectedItem = _settings.TrvIfBand;
            // An IF band that the list lacks falls back to the first band.
            if (_cmbTrvIf.SelectedIndex < 0) _cmbTrvIf.SelectedIndex = 0;
            _txtTrvOffset.Text = Transverter.FormatOffsetMhz(_settings.TrvOffsetHz);
            _txtTrvStart.Text = FormatIfStart(_settings.TrvIfStartHz);
            // Called after all four transverter fields are filled, since the summary line reads
            // them.
            UpdateTransverterLine();

            // Rig Control (rigctld)
            _chkRigctldEnabled.Checked = _settings.RigctldServerEnabled;
            _txtRigctldPort.Text       = _settings.RigctldServerPort.ToString();
            _chkRigctldTrace.Checked   = _settings.RigctldTraceEnabled;

            // UDP Status Broadcast
            _chkUdpStatusEnabled.Checked = _settings.UdpStatusEnabled;
            // The list is cleared first, so calling FillValues again does not duplicate the
            // destination rows.
            _lvUdpDest.Items.Clear();
            foreach (var d in _settings.GetUdpDestinationList())
                AddDestRow(d);
            _cmbUdpStatusInterval.SelectedItem = _settings.UdpStatusInterval.ToString();
            if (_cmbUdpStatusInterval.SelectedIndex < 0) _cmbUdpStatusInterval.SelectedIndex = 0;

            // UDP ADIF — listening port
            _txtUdpPort.Text = _settings.Get("UDP_ADIF_Settings", "udp_adif_port", "2333");

            // Backup - folder + cleanup policy
            _txtBackupFolder.Text = _settings.BackupFolder;
            _chkBackupClean.Checked = _settings.BackupAutoClean;
            // Setting a NumericUpDown's Value outside Minimum..Maximum throws, so the stored
            // counts are clamped first. For example, a stored 0 with Minimum 1 shows as 1.
            _numBackupDays.Value = (decimal)Math.Clamp(_settings.BackupKeepDays,
                (int)_numBackupDays.Minimum, (int)_numBackupDays.Maximum);
            _numBackupFloor.Value = (decimal)Math.Clamp(_settings.BackupKeepPerLogbook,
                (int)_numBackupFloor.Minimum, (int)_numBackupFloor.Maximum);
            // Both spinners are enabled only while auto-clean is checked.
            _numBackupDays.Enabled = _numBackupFloor.Enabled = _chkBackupClean.Checked;

            // General
            _chkExitNoConfirm.Checked      = _settings.GetBool("General", "exit_without_confirm", false);
            _chkShowSplash.Checked = _settings.ShowSplash;
            // FindIndex returns -1 for an unknown theme, and Math.Max turns that into the first
            // choice.
            _cboTheme.SelectedIndex = Math.Max(0,
                Array.FindIndex(ThemeChoices, c => c.Item1 == _settings.Theme));
            _chkCheckUpdates.Checked       = _settings.CheckUpdates;
            _chkAutoStartDxCluster.Checked = _settings.AutoStartDxCluster;
            _chkAutoStartLogbook.Checked   = _settings.AutoStartLogbook;
            _chkAutoStartKeyMaster.Checked = _settings.AutoStartKeyMaster;
            _chkAutoQueue.Checked          = _settings.AutoQueue;
            _chkAutoQueueManual.Checked    = _settings.AutoQueueManual;
            _chkAutoQueueCw.Checked        = _settings.AutoQueueCw;
            _chkAutoQueueUdp.Checked       = _settings.AutoQueueUdp;
            _chkAutoQueueAdif.Checked      = _settings.AutoQueueAdif;
            _chkAutoQueueContests.Checked  = _settings.AutoQueueContests;
            UpdateQslHandlingEnabled();
            _chkUseQrz.Checked = _settings.UseQrzLookup;
            _txtQrzUser.Text = _settings.QrzUsername;
            _txtQrzPass.Text = _settings.QrzPassword;
            // The QRZ user, password and show-password controls are enabled only when QRZ lookup
            // is on.
            _txtQrzUser.Enabled = _txtQrzPass.Enabled = _chkUseQrz.Checked;
            _btnShowPw.Enabled = _chkUseQrz.Checked;
            FillNetServers();
            _txtTqslPath.Text = _settings.TqslPath;
            _txtLotwUser.Text = _settings.LotwUsername;
            _txtLotwPass.Text = _settings.LotwPassword;
        }

        /// <summary>
        /// The LAN box is shown only for Icom models. RigPanelForModel decides which panel is
        /// visible; when it returns null (model 1) all three are hidden. The stretch, snap and fill
        /// steps run only after the handle exists and _designHeight is positive.
        /// </summary>
        private void UpdateRigControlMode()
        {
            _chkRigLan.Visible = IsIcomModel();
            var panel = RigPanelForModel();
            _pnlRigSerial.Visible  = panel == _pnlRigSerial;
            _pnlRigNetwork.Visible = panel == _pnlRigNetwork;
            _pnlRigLan.Visible     = panel == _pnlRigLan;
            LayoutRigTab(_grpRigConn.Width);
            if (IsHandleCreated && _designHeight > 0)
            {
                StretchFrames(0, 0);
                SnapHeightToPages();
                FillColumnsFirst();
            }
        }

        /// <summary>
        /// Model 1 maps to no panel and model 2 to the network panel. An Icom model with the LAN
        /// box checked maps to the LAN panel, and everything else maps to serial, including no
        /// selection (model 0). Callers must allow for the null.
        /// </summary>
        private Panel RigPanelForModel()
        {
            int model = (_cmbRigModel.SelectedItem as RigEntry)?.Model ?? 0;
            if (model == 1) return null!;   // None
            if (model == 2) return _pnlRigNetwork;
            if (IsIcomModel() && _chkRigLan.Checked) return _pnlRigLan;
            return _pnlRigSerial;
        }

        private bool IsIcomModel()
        {
            // Icom is detected only by the name prefix "Icom " with a trailing space, ignoring
            // case.
            string name = (_cmbRigModel.SelectedItem as RigEntry)?.Name ?? "";
            return name.StartsWith("Icom ", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A checked LAN box counts only when the model is Icom, so a preset saved with any other
        /// model stores "false".
        /// </summary>
        private bool LanChosen => IsIcomModel() && _chkRigLan.Checked;

        /// <summary>
        /// Matching is exact and case-sensitive. If nothing matches, the first pair is checked,
        /// which in every call here is the "Default" button. Empty pairs change nothing.
        /// </summary>
        private static void SelectRadio(string val, params (string text, RadioButton rb)[] pairs)
        {
            foreach (var (text, rb) in pairs)
                if (text == val) { rb.Checked = true; return; }
            if (pairs.Length > 0) pairs[0].rb.Checked = true;
        }

        /// <summary>
        /// The list is rebuilt from the stored names. The last-used preset is selected only if it
        /// still exists; otherwise nothing is selected.
        /// </summary>
        private void RefreshPresetCombo()
        {
            _cmbPreset.Items.Clear();
            foreach (string name in _settings.GetPresetNames())
                _cmbPreset.Items.Add(name);
            string last = _settings.LastPreset;
            if (!string.IsNullOrEmpty(last) && _cmbPreset.Items.Contains(last))
                _cmbPreset.SelectedItem = last;
        }

        /// <summary>
        /// Cuts the text at the first " —", so "COM3 — USB" becomes "COM3". Text without the
        /// separator is returned trimmed.
        /// </summary>
        private static string StripPort(string? text)
        {
            string t = (text ?? "").Trim();
            int sep = t.IndexOf(" —", StringComparison.Ordinal);
            return sep > 0 ? t.Substring(0, sep).Trim() : t;
        }

        /// <summary>
        /// An empty combo is left alone. A null, empty or absent name selects the first item.
        /// </summary>
        private static void SelectByName(ComboBox combo, string? name)
        {
            if (combo.Items.Count == 0) return;
            int idx = string.IsNullOrEmpty(name) ? -1 : combo.Items.IndexOf(name);
            combo.SelectedIndex = idx >= 0 ? idx : 0;
        }

        /// <summary>
        /// Uses the same match rule as FillValues. A blank saved port leaves the combo unchanged,
        /// and an unmatched one is inserted at the top and shown.
        /// </summary>
        private static void SelectPort(ComboBox combo, string saved)
        {
            if (string.IsNullOrWhiteSpace(saved)) return;
            for (int i = 0; i < combo.Items.Count; i++)
            {
                string? item = combo.Items[i]?.ToString() ?? "";
                if (item.Equals(saved, StringComparison.OrdinalIgnoreCase) ||
                    item.StartsWith(saved + " ", StringComparison.OrdinalIgnoreCase))
                {
                    combo.SelectedIndex = i;
                    return;
                }
            }
            combo.Items.Insert(0, saved);
            combo.Text = saved;
        }

        /// <summary>
        /// Field order: 0 model, 1 port, 2 baud, 3 data bits, 4 stop bits, 5 handshake, 6 DTR, 7
        /// RTS, 8 host, 9 network port, 10 poll, 11 transverter flag, 12 IF band, 13 offset, 14
        /// mode key, 15 IF start, 16 LAN flag, 17–20 LAN host, port, user and password, 21 CI-V
        /// port, 22 audio port, then LanAudioProfileTail. LoadPresetToUi reads the fields back by
        /// these positions.
        /// </summary>
        private string CurrentPresetValue()
        {
            string port = _cmbRigPort.Text.Trim();
            // The port's description after " —" is dropped, so only the port name is stored.
            int dash = port.IndexOf(" —", StringComparison.Ordinal);
            if (dash > 0) port = port[..dash].Trim();
            // With no model selected the preset stores "1", the model that RigPanelForModel treats
            // as having no panel.
            string model = (_cmbRigModel.SelectedItem as RigEntry)?.Model.ToString() ?? "1";
            string baud  = _cmbRigBaud.SelectedItem?.ToString()    ?? "9600";
            // The radio checks are tested in a fixed order, and the first checked one wins. When
            // none of the listed buttons is checked, "Default" is stored.
            string db    = _radDataEight.Checked ? "8" : _radDataSeven.Checked ? "7" : "Default";
            string sb    = _radStopTwo.Checked   ? "2" : _radStopOne.Checked   ? "1" : "Default";
            string hs    = _radHsXon.Checked  ? "XONXOFF" : _radHsHard.Checked ? "Hardware" : _radHsNone.Checked ? "None" : "Default";
            string dtr   = _cmbDtr.SelectedItem?.ToString()  ?? "Low";
            string rts   = _cmbRts.SelectedItem?.ToString()  ?? "Low";
            string host  = _txtRigHost.Text.Trim();
            string netP  = _txtRigNetPort.Text.Trim();
            string poll  = _cmbPollInterval.SelectedItem?.ToString() ?? "100";
            string trvModeKey = TrvModeKey(_cmbTrvMode.SelectedIndex);
            // Field 11 is derived from the mode key and holds only true or false. LoadPresetToUi
            // prefers field 14 and uses field 11 only when field 14 is absent or blank.
            string trvOn = trvModeKey == "trv" ? "true" : "false";
            string trvIf = _cmbTrvIf.SelectedItem?.ToString() ?? "";
            // Invariant culture matches the InvariantCulture parsing used by LoadPresetToUi.
            string trvOff = TrvOffsetFromBox().ToString(System.Globalization.CultureInfo.InvariantCulture);
            string trvStart = TrvIfStartFromBox().ToString(System.Globalization.CultureInfo.InvariantCulture);

            // "|" is removed from the password so it cannot split into extra fields and shift
            // every later position.
            string? pw = _txtLanPassword.Text.Replace("|", "");
            return $"{model}|{port}|{baud}|{db}|{sb}|{hs}|{dtr}|{rts}|{host}|{netP}|{poll}|{trvOn}|{trvIf}|{trvOff}|{trvModeKey}|{trvStart}" +
                $"|{(LanChosen ? "true" : "false")}|{_txtLanHost.Text.Trim()}|{_txtLanPort.Text.Trim()}|{_txtLanUser.Text.Trim()}|{pw}" +
                $"|{LanPortText(_txtLanCiv)}|{LanPortText(_txtLanAudio)}" + LanAudioProfileTail();
        }

        /// <summary>A LAN port field holds a number, or is blank for "the default".</summary>
        private static string LanPortText(TextBox b)
        {
            // Only 1..65535 is kept. For example, " 50002 " gives "50002", while "0", "70000" or
            // "abc" give "".
            return int.TryParse(b.Text.Trim(), out int p) && p > 0 && p <= 65535 ? p.ToString() : "";
        }

        /// <summary>
        /// An unknown or empty preset, or one with fewer than 10 fields, returns without touching
        /// the form. Every field past index 9 is guarded by a length check, so shorter strings fill
        /// the rest with defaults.
        /// </summary>
        private void LoadPresetToUi(string name)
        {
            string raw = _settings.GetPresetRaw(name);
            if (string.IsNullOrEmpty(raw)) return;
            string[] g = raw.Split('|');
            if (g.Length < 10) return;

            // An unparsable or unknown model number leaves the current model selected.
            if (int.TryParse(g[0], out int model))
            {
                var entry = _cmbRigModel.Items.Cast<RigEntry>().FirstOrDefault(r => r.Model == model);
                if (entry != null) _cmbRigModel.SelectedItem = entry;
            }

            string savedPort = g[1];
            int idx = -1;
            for (int i = 0; i < _cmbRigPort.Items.Count; i++)
            {
                string item = _cmbRigPort.Items[i]?.ToString() ?? "";
                if (item.Equals(savedPort, StringComparison.OrdinalIgnoreCase) ||
                    item.StartsWith(savedPort + " ", StringComparison.OrdinalIgnoreCase))
                { idx = i; break; }
            }
            // Unlike FillValues and SelectPort, an unmatched port is only written to the text and
            // is not added to the list.
            if (idx >= 0) _cmbRigPort.SelectedIndex = idx;
            else _cmbRigPort.Text = savedPort;

            // A baud rate that the list lacks leaves the current baud selected.
            if (_cmbRigBaud.Items.Contains(g[2])) _cmbRigBaud.SelectedItem = g[2];

            SelectRadio(g[3], ("Default", _radDataDefault), ("7", _radDataSeven), ("8", _radDataEight));
            SelectRadio(g[4], ("Default", _radStopDefault), ("1", _radStopOne), ("2", _radStopTwo));
            SelectRadio(g[5], ("Default", _radHsDefault), ("None", _radHsNone), ("XONXOFF", _radHsXon), ("Hardware", _radHsHard));
            // DTR and RTS values that the list lacks fall back to the first item.
            _cmbDtr.SelectedItem = g[6]; if (_cmbDtr.SelectedIndex < 0) _cmbDtr.SelectedIndex = 0;
            _cmbRts.SelectedItem = g[7]; if (_cmbRts.SelectedIndex < 0) _cmbRts.SelectedIndex = 0;
            _txtRigHost.Text   = g[8];
            _txtRigNetPort.Text = g[9];
            // The poll interval changes only when field 10 exists and is in the list.
            if (g.Length > 10 && _cmbPollInterval.Items.Contains(g[10]))
                _cmbPollInterval.SelectedItem = g[10];
            // One frame; the setup itself is the mode. Older presets stored a true/false flag
            bool trvOn = g.Length > 11 && (g[11].Equals("true", StringComparison.OrdinalIgnoreCase) || g[11] == "1");
            _cmbTrvMode.SelectedIndex = TrvModeIndex(
                g.Length > 14 && g[14].Length > 0 ? g[14] : (trvOn ? "trv" : "off"));
            _cmbTrvIf.SelectedItem = g.Length > 12 ? g[12] : "";
            if (_cmbTrvIf.SelectedIndex < 0) _cmbTrvIf.SelectedIndex = 0;
            // A missing or unparsable offset shows as 0. AllowLeadingSign lets a negative value
            // such as "-5" parse.
            _txtTrvOffset.Text = Transverter.FormatOffsetMhz(g.Length > 13 &&
                long.TryParse(g[13], System.Globalization.NumberStyles.AllowLeadingSign,
                    System.Globalization.CultureInfo.InvariantCulture, out long pv) ? pv : 0L);
            _txtTrvStart.Text = FormatIfStart(g.Length > 15 &&
                long.TryParse(g[15], System.Globalization.NumberStyles.AllowLeadingSign,
                    System.Globalization.CultureInfo.InvariantCulture, out long pvs) ? pvs : 0L);
            UpdateTransverterLine();

            // LAN fields — preset may have been saved with empty values (field hidden at save time)
            _chkRigLan.Checked   = g.Length > 16 && g[16].Equals("true", StringComparison.OrdinalIgnoreCase);
            _txtLanHost.Text     = g.Length > 17 ? g[17] : "";
            // A missing or blank LAN port shows as 50001.
            _txtLanPort.Text     = g.Length > 18 && g[18].Length > 0 ? g[18] : "50001";
            _txtLanUser.Text     = g.Length > 19 ? g[19] : "";
            _txtLanPassword.Text = g.Length > 20 ? g[20] : "";
            _txtLanCiv.Text      = g.Length > 21 ? g[21] : "";
            _txtLanAudio.Text    = g.Length > 22 ? g[22] : "";
            ShowLanAudio(LanAudioFromProfile(g));
            // The scope stays on unless field 24 exists and says "false", so strings with 24 or
            // fewer fields load with it on.
            _chkLanScope.Checked = g.Length <= 24 || !g[24].Equals("false", StringComparison.OrdinalIgnoreCase);
            // Called last, after the model and the LAN box are both set, so the matching panel is
            // shown.
            UpdateRigControlMode();
        }

        private void LayoutRigConnection()
        {
            // The connection frame holds the connection, the poll interval, and the
            // transverter, one above the other.
            int pollTop = (RigPanelForModel()?.Bottom ?? _pnlRigSerial.Top) + u(10);
            // When no panel applies (model 1), the poll row sits at the serial panel's top instead
            // of below a panel's bottom.
            _cmbPollInterval.Top = pollTop;
            // The caption is centred vertically on the combo. For example, a 24-high combo and a
            // 15-high label give an offset of 4. Math.Max stops a taller label from rising above
            // the combo.
            int capTop = pollTop + Math.Max(0, (_cmbPollInterval.Height - _lblPollCap.Height) / 2);
            _lblPollCap.Top = capTop;
            _lblPollMs.Top = capTop;
            _grpTrv.Top = _cmbPollInterval.Bottom + u(10);
            // The frame's height follows the transverter frame's bottom, so it grows or shrinks
            // with the visible connection panel.
            _grpRigConn.Height = _grpTrv.Bottom + u(10);
        }

        /// <summary>The Rig tab's frames in one or two columns of the given width.</summary>
        private void LayoutRigTab(int colW)
        {
            // _grpHamlib is null until the controls are built, so the layout is skipped before
            // that.
            if (_grpHamlib == null) return;   // before the controls exist
            LayoutRigConnection();
            int L = u(8), gap = u(8);
            var left = new[] { _grpRigConn };
            var right = new[] { _grpQsy, _grpSpot, _grpSrv, _grpHamlib };

            // Left opens at the tab top; with two columns the right one opens level with it.
            int rowTop = u(34);
            int colTop = rowTop;
            foreach (var f in left)
            {
                f.SetBounds(L, colTop, colW, f.Height);
                colTop = f.Bottom + gap;
            }
            // With two columns the right column starts beside the left at rowTop. With one column
            // the right frames continue below the left ones, starting at colTop.
            int xr = _twoCols ? L + colW + gap : L;
            int y = _twoCols ? rowTop : colTop;
            foreach (var f in right)
            {
                f.SetBounds(xr, y, colW, f.Height);
                y = f.Bottom + gap;
            }
        }

        /// <summary>Lays the frames out down a first column, wrapping into a second;
        /// returns the number of columns used.</summary>
        internal static int FlowFrames(IReadOnlyList<GroupBox> frames, int x, int top, int colW,
                                       int gap, int fillTo = 0)
        {
            // Wrap once the first column comes to half of all the content, or, with
            // fillTo set, once the next frame would pass fillTo.
            int fill = frames.Sum(f => f.Height + gap) / 2;
            // fill is half the total of height plus gap. For frames of 100, 100 and 100 with a gap
            // of 10, fill is 165. The third frame is tested at 220 + 50 > 165 and wraps, leaving
            // two frames left and one right. The first frame never wraps because seen is 0, and
            // once col is 1 it stays 1.
            int seen = 0, col = 0;
            var y = new[] { top, top };
            foreach (var f in frames)
            {
                // With fillTo set, the test is whether the frame's bottom would pass fillTo. The
                // second column has no limit.
                if (col == 0 && seen > 0 &&
                    (fillTo > 0 ? y[0] + f.Height > fillTo
                                : seen + f.Height / 2 > fill))
                    col = 1;
                f.SetBounds(x + col * (colW + gap), y[col], colW, f.Height);
                y[col] = f.Bottom + gap;
                seen += f.Height + gap;
            }
            // Two is returned only if some frame landed in the second column. An empty list
            // returns 1.
            return y[1] > top ? 2 : 1;
        }
    }
}
