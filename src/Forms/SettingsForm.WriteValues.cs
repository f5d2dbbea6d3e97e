/*
 * The partial SettingsForm renames and deletes rig profiles, and copies every tab's control values
 * into the shared _settings object. Rename and delete change the stored preset, the KeyProfileBook
 * rig entry and the remembered last preset together, then rebuild the profile combo with
 * _loadingPreset raised. PromptText supplies the modal name entry that rename uses. WriteValues
 * reads each control in turn and parses numeric text: some failed parses keep the stored value and
 * others store 0. It ends with the network servers and the keying setup.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using ShackAssistant.Helpers;
using System.Linq;
using System.Windows.Forms;
namespace ShackAssistant.Forms
{
    /// <summary>
    /// Application settings. Each tab keeps dialog-local state and copies it on Save.
    /// </summary>
    public partial class SettingsForm : Form
    {
        /// <summary>
        /// Renames the selected profile by copying its raw stored text to the new name, then
        /// deleting the old entry.
        /// </summary>
        private void BtnPresetRename_Click(object? sender, EventArgs e)
        {
            // With no selection, or a selection that is not a string, nothing happens.
            if (_cmbPreset.SelectedItem is not string old) return;
            // PromptText returns null on Cancel, and the null-conditional Trim keeps it null.
            string? name = PromptText("Rename profile", "New name:")?.Trim();
            // The name == old check is case-sensitive, so a rename that only changes letter case
            // still goes ahead.
            if (string.IsNullOrWhiteSpace(name) || name == old) return;
            // The duplicate lookup ignores case, so a case-only rename such as "ic7300" to
            // "IC7300" skips it; otherwise the profile's own entry would match itself.
            if (!name.Equals(old, StringComparison.OrdinalIgnoreCase) &&
                _settings.GetPresetNames().Contains(name, StringComparer.OrdinalIgnoreCase))
            {
                MessageBox.Show(this, "A profile with that name already exists.", "Profile",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // Evaluated while old still exists. When SwitchesRig(old) is false, last_preset is
            // moved to the new name below.
            bool selected = !SwitchesRig(old);
            // The raw text is read before DeletePreset, because the delete removes what is stored
            // under old.
            string raw = _settings.GetPresetRaw(old);
            _settings.DeletePreset(old);
            _settings.SetPresetRaw(name, raw);
            // Moves the KeyProfileBook entries for the rig to the new name, so its keying setup
            // stays attached.
            KeyProfileBook.RenameRig(_settings, old, name);
            if (selected)
                _settings.Set("hamlib_settings", "last_preset", name);
            _loadingPreset = true;
            RefreshPresetCombo();
            // Reselects the renamed profile after the rebuild, while _loadingPreset is still true.
            _cmbPreset.SelectedItem = name;
            _loadingPreset = false;
        }

        /// <summary>
        /// Deletes the selected profile after a Yes/No confirmation, along with its KeyProfileBook
        /// entries.
        /// </summary>
        private void BtnPresetDelete_Click(object? sender, EventArgs e)
        {
            if (_cmbPreset.SelectedItem is not string name) return;
            // Uses the same SwitchesRig test as rename; in that case
            // KeyProfileBook.RefuseRigSwitch can stop the delete before any prompt.
            if (!SwitchesRig(name) && KeyProfileBook.RefuseRigSwitch(this)) return;
            // The extra warning about the setup is added only when KeyProfileBook reports one for
            // this name.
            string extra = KeyProfileBook.HasSetup(_settings, name)
                ? "\n\nIts Mode Master setup (keying, audio, PTT) is deleted as well." : "";
            if (MessageBox.Show(this, $"Delete profile '{name}'?{extra}", "Profile",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            _settings.DeletePreset(name);
            KeyProfileBook.DeleteRig(_settings, name);
            // Clears LastPreset when it named the deleted profile, so it does not point at a
            // missing entry.
            if (_settings.LastPreset == name) _settings.LastPreset = "";
            _loadingPreset = true;
            RefreshPresetCombo();
            _loadingPreset = false;
            // The first remaining profile is selected after _loadingPreset is cleared. With no
            // profiles left, nothing is selected.
            if (_cmbPreset.Items.Count > 0) _cmbPreset.SelectedIndex = 0;
        }

        /// <summary>
        /// Shows a fixed-size modal text prompt centred on this form, sized through u(). Enter and
        /// Esc map to OK and Cancel through AcceptButton and CancelButton.
        /// </summary>
        private string? PromptText(string title, string prompt)
        {
            Form f = new Form { Text = title, Icon = UITheme.AppIcon, Width = u(320), Height = u(140),
                FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterParent,
                AutoScaleMode = AutoScaleMode.None, MaximizeBox = false, MinimizeBox = false };
            var lbl = new Label { Text = prompt, Left = u(10), Top = u(14), AutoSize = true };
            var txt = new TextBox { Left = u(10), Top = u(36), Width = u(280), Font = new Font("Arial", 9) };
            var ok = new Button { Text = "OK", Left = u(140), Top = u(68), Width = u(70), Height = u(26), DialogResult = DialogResult.OK };
            var cancel = new Button { Text = "Cancel", Left = u(220), Top = u(68), Width = u(70), Height = u(26), DialogResult = DialogResult.Cancel };
            f.AcceptButton = ok; f.CancelButton = cancel;
            f.Controls.AddRange(new Control[] { lbl, txt, ok, cancel });
            // OK returns the trimmed text, which can be empty. Cancel or closing the window
            // returns null.
            return f.ShowDialog() == DialogResult.OK ? txt.Text.Trim() : null;
        }

        /// <summary>
        /// Copies every control on the dialog into _settings.
        /// </summary>
        private void WriteValues()
        {
            // LAN remote audio — this station's computer-side audio for LAN rigs.
            _settings.Set("lan_audio", "speaker", _lanSpk.SelectedIndex > 0 ? _lanSpk.SelectedItem.ToString()! : "");
            // For both audio lists, index 0 or no selection (-1) stores an empty string instead of
            // the item text.
            _settings.Set("lan_audio", "mic", _lanMic.SelectedIndex > 0 ? _lanMic.SelectedItem.ToString()! : "");
            WriteScuAudio();
            _keys.Save(_settings);
            _settings.ReloadLastLogbook = _chkReloadLogbook.Checked;
            _settings.HamlibEnabled   = _chkHamlibEnabled.Checked;
            if (_cmbRigModel.SelectedItem is RigEntry rig) _settings.RigModel = rig.Model;
            string port = _cmbRigPort.Text.Trim();
            // Strips a " —" suffix from the port text, so "COM3 — USB Serial" becomes "COM3".
            // Because sep > 0 is required, text that starts with the dash is kept whole.
            int sep = port.IndexOf(" —", StringComparison.Ordinal);
            _settings.RigPort         = sep > 0 ? port[..sep].Trim() : port;
            // If the baud value is missing or not a number, the previous RigBaud stays.
            if (_cmbRigBaud.SelectedItem is string bs && int.TryParse(bs, out int baudVal))
                _settings.RigBaud     = baudVal;
            _settings.RigHost         = _txtRigHost.Text.Trim();
            if (int.TryParse(_txtRigNetPort.Text.Trim(), out int rnp)) _settings.RigNetPort = rnp;
            _settings.RigLan          = LanChosen;
            _settings.RigLanHost      = _txtLanHost.Text.Trim();
            // A port outside 1–65535, or text that is not a number, leaves RigLanPort unchanged.
            if (int.TryParse(_txtLanPort.Text.Trim(), out int lp) && lp > 0 && lp < 65536)
                _settings.RigLanPort  = lp;
            // Unlike the ports above, these LAN and SCU ports fall back to 0 when parsing fails.
            _settings.RigLanCivPort   = int.TryParse(LanPortText(_txtLanCiv), out int lc) ? lc : 0;
            _settings.RigLanAudioPort = int.TryParse(LanPortText(_txtLanAudio), out int la) ? la : 0;
            _settings.ScuCatPort   = int.TryParse(LanPortText(_txtScuCat), out int scuCat) ? scuCat : 0;
            _settings.ScuAudioPort = int.TryParse(LanPortText(_txtScuAudio), out int scuAud) ? scuAud : 0;
            _settings.ScuScopePort = int.TryParse(LanPortText(_txtScuScope), out int scuScope) ? scuScope : 0;
            _settings.RigLanAudioSetup = LanAudioFromBoxes();
            _settings.RigLanScope = _chkLanScope.Checked;
            _settings.RigLanUser      = _txtLanUser.Text.Trim();
            _settings.RigLanPassword  = _txtLanPassword.Text;
            // Serial framing
            _settings.RigDataBits = _radDataEight.Checked ? "8" : _radDataSeven.Checked ? "7" : "Default";
            _settings.RigStopBits = _radStopTwo.Checked   ? "2" : _radStopOne.Checked   ? "1" : "Default";
            _settings.RigHandshake = _radHsXon.Checked ? "XONXOFF" : _radHsHard.Checked ? "Hardware"
                                   : _radHsNone.Checked ? "None" : "Default";
            // With nothing selected, DTR and RTS are stored as "Low".
            _settings.RigDtr      = _cmbDtr.SelectedItem?.ToString() ?? "Low";
            _settings.RigRts      = _cmbRts.SelectedItem?.ToString() ?? "Low";
            if (_cmbPreset.SelectedItem is string selname) _settings.LastPreset = selname;
            _settings.Set("hamlib_settings", "qsy_wipe_enabled", _chkQsyWipe.Checked);
            _settings.SpotSetsMode    = _chkSpotMode.Checked;
            // Index -1 (nothing selected) is not 1, so it also stores true.
            _settings.SpotDataAsPkt   = _cmbSpotData.SelectedIndex != 1; // 0 = PKT, 1 = Data
            _settings.AfskToneOffset  = _chkAfskTone.Checked;
            // Only index 1 sets true; index 0 and -1 set false.
            _settings.RttySpotIsMark  = _cmbRttySpot.SelectedIndex == 1;
            _settings.Set("hamlib_settings", "qsy_wipe_speed", _cmbQsySpeed.SelectedItem?.ToString() ?? "Medium");
            // With no selection the text "100" is parsed, so the poll interval becomes 100.
            if (int.TryParse(_cmbPollInterval.SelectedItem?.ToString() ?? "100", out int pi))
                _settings.HamlibPollInterval = pi;
            _settings.TrvMode      = TrvModeKey(_cmbTrvMode.SelectedIndex);
            // If the start or offset text fails to parse, the stored transverter value stays.
            if (TryParseIfStart(_txtTrvStart.Text, out long trvStart))
                _settings.TrvIfStartHz = trvStart;
            _settings.TrvIfBand    = _cmbTrvIf.SelectedItem?.ToString() ?? "";
            if (Transverter.TryParseOffsetMhz(_txtTrvOffset.Text, out long trvOff))
                _settings.TrvOffsetHz = trvOff;
            _settings.RigctldServerEnabled  = _chkRigctldEnabled.Checked;
            // Only zero and negative values are rejected here; there is no upper bound as there is
            // for the LAN port.
            if (int.TryParse(_txtRigctldPort.Text.Trim(), out int rp) && rp > 0)
                _settings.RigctldServerPort = rp;
            _settings.RigctldTraceEnabled   = _chkRigctldTrace.Checked;
            // Sets the static trace switch as well, so tracing changes at once and not only in the
            // saved settings.
            RigctldTrace.Enabled            = _chkRigctldTrace.Checked;
            _settings.UdpStatusEnabled  = _chkUdpStatusEnabled.Checked;

            // Write UDP destinations from ListView
            var destList = new List<AppSettings.UdpDestination>();
            // Each row gives sub-items 1 and 2 as text and sub-item 3 as the port, passed in that
            // order with the row's check state.
            foreach (ListViewItem lvi in _lvUdpDest.Items)
            {
                // TryParse sets destPort to 0 on failure, so a row whose port is not a number is
                // saved with port 0.
                int.TryParse(lvi.SubItems[3].Text, out int destPort);
                destList.Add(new AppSettings.UdpDestination(
                    lvi.SubItems[1].Text, lvi.SubItems[2].Text, destPort, lvi.Checked));
            }
            // The whole destination list is replaced by what the ListView shows.
            _settings.SetUdpDestinationList(destList);

            if (int.TryParse(_cmbUdpStatusInterval.SelectedItem?.ToString(), out int udpInt))
                _settings.UdpStatusInterval = udpInt;

            // The UDP ADIF port is stored as trimmed text with no numeric check.
            _settings.Set("UDP_ADIF_Settings", "udp_adif_port", _txtUdpPort.Text.Trim());
            _settings.WsjtxFollow   = _chkWsjtxFollow.Checked;
            _settings.WsjtxLogQrz   = _chkWsjtxLogQrz.Checked;
            _settings.WsjtxInstances = WsjtxListed();
            if (_cmbWsjtxActive.SelectedItem is AppSettings.WsjtxInstance ap)
                _settings.WsjtxFollowPort = ap.Port;
            _settings.BackupFolder     = _txtBackupFolder.Text.Trim();
            _settings.BackupAutoClean  = _chkBackupClean.Checked;
            _settings.BackupKeepDays   = (int)_numBackupDays.Value;
            _settings.BackupKeepPerLogbook = (int)_numBackupFloor.Value;
            _settings.Set("General", "exit_without_confirm", _chkExitNoConfirm.Checked);
            _settings.RefListsAuto     = _chkRefsAuto.Checked;
            _settings.ShowSplash       = _chkShowSplash.Checked;
            // Math.Max turns a -1 index into 0, so with no selection the theme is "light".
            _settings.Theme            = ThemeChoices[Math.Max(0, _cboTheme.SelectedIndex)].Key;
            _settings.CheckUpdates     = _chkCheckUpdates.Checked;
            _settings.AutoStartDxCluster = _chkAutoStartDxCluster.Checked;
            _settings.AutoStartLogbook   = _chkAutoStartLogbook.Checked;
            _settings.AutoStartKeyMaster = _chkAutoStartKeyMaster.Checked;
            _settings.AutoQueue          = _chkAutoQueue.Checked;
            _settings.AutoQueueManual    = _chkAutoQueueManual.Checked;
            _settings.AutoQueueCw        = _chkAutoQueueCw.Checked;
            _settings.AutoQueueUdp       = _chkAutoQueueUdp.Checked;
            _settings.AutoQueueAdif      = _chkAutoQueueAdif.Checked;
            _settings.AutoQueueContests  = _chkAutoQueueContests.Checked;
            _settings.UseQrzLookup       = _chkUseQrz.Checked;
            _settings.QrzFillStation     = _chkQrzFillStation.Checked;
            // FlushNetServer runs before NetworkServers.Save, and both work on _netServers, which
            // NetPicked then indexes.
            FlushNetServer();
            NetworkServers.Save(_settings, _netServers);
            int ai = NetPicked();
            // An index outside the list, including -1, leaves ActiveServerName unchanged.
            if (ai >= 0 && ai < _netServers.Count) _settings.ActiveServerName = _netServers[ai].Name;
            _settings.QrzUsername      = _txtQrzUser.Text.Trim();
            _settings.QrzPassword      = _txtQrzPass.Text;
            _settings.TqslPath         = _txtTqslPath.Text.Trim();
            _settings.LotwUsername     = _txtLotwUser.Text.Trim();
            _settings.LotwPassword     = _txtLotwPass.Text;
            // The keying setup is written last, after all other tabs.
            WriteKeying();
        }

        // Display name and the value saved in the Theme setting, in list order.
        static readonly (string Key, string Name)[] ThemeChoices =
        {
            ("light",       "Light"),
            ("grey",        "Grey"),
            ("dark",        "Dark"),
            ("slate",       "Slate"),
            ("night_red",   "Night red"),
            ("night_green", "Night green"),
            ("auto",        "Auto (follow Windows)")
        };
    }
}
