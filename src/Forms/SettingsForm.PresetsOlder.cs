/*
 * Part of the settings dialog: it lays out and checks the transverter row, handles named presets,
 * and copies every control back into _settings. LayoutTransverterRow places the transverter
 * controls and shows either the QO-100 IF-start box or the IF band plus offset pair.
 * UpdateTransverterLine then writes either a summary or a red hint into _lblTrvLine. The preset
 * handlers set _loadingPreset while they rebuild the combo, which keeps OnPresetSelected from
 * reloading the form halfway through. WriteValues copies the controls into _settings, and many
 * numeric fields are written only when their text parses, so the stored value survives bad input.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using ShackAssistant.Helpers;

namespace ShackAssistant.Forms
{
    public partial class SettingsForm : Form
    {
        /// <summary>
        /// WriteValues maps _cboTheme.SelectedIndex to the Key at the same position, so this order
        /// must match the theme combo's items.
        /// </summary>
        private static readonly (string Key, string Label)[] ThemeChoices =
        {
            ("light", "Light"),
            ("dark",  "Dark"),
            ("auto",  "Auto (follow Windows)"),
        };

        // compact label that sits to the LEFT of a control at (x,y)
        private Label SideLabel(string text, int x, int y, int w = 70)
            => new Label { Text = text, Location = new Point(x, y + u(4)), Width = u(w), Height = u(16),
                           AutoSize = false, Font = new Font("Arial", 9f), TextAlign = ContentAlignment.MiddleRight };

        // ---- TRANSVERTER -------------------------------------------------------

        // Transverter: the IF band plus the offset. QO-100: the IF start is asked for instead.
        // The layout is re-run when the choice changes, so rows that do not apply are hidden.

        private void LayoutTransverterRow(GroupBox grp)
        {
            // Width of a caption label: its measured text plus u(6) of slack, so the text is not
            // clipped.
            int W(Label l) => TextRenderer.MeasureText(l.Text, l.Font).Width + u(6);
            int pad = u(8), gap = u(6), rowH;

            // "Wg" has both a tall letter and a descender, so it gives the full line height of the
            // offset box's font.
            Size th = TextRenderer.MeasureText("Wg", _txtTrvOffset.Font);
            // The row is text height plus u(8), but never shorter than the text box itself. For
            // example, a 15 px text height and a 23 px box give max(23, 23) = 23.
            rowH = Math.Max(th.Height + u(8), _txtTrvOffset.Height);

            int y = pad + u(4);
            _lblTrvModeCap.SetBounds(pad, y, W(_lblTrvModeCap), rowH);
            // Each control is centred vertically in its row; the Max(0, …) keeps a control taller
            // than the row from being pushed upward. A row of 30 and a combo of 24 give an offset
            // of 3.
            _cmbTrvMode.SetBounds(_lblTrvModeCap.Right + gap, y + Math.Max(0, (rowH - _cmbTrvMode.Height) / 2),
                                  _cmbTrvMode.Width, _cmbTrvMode.Height);
            y += rowH + gap;

            // Only one of the two second-row layouts is visible at a time: QO-100 shows the IF
            // start, every other mode shows the IF band and offset.
            bool qo = TrvModeKey(_cmbTrvMode.SelectedIndex) == "qo100";
            _lblTrvIfCap.Visible = _cmbTrvIf.Visible = _txtTrvOffset.Visible = _lblTrvOffCap.Visible = !qo;
            _lblTrvStartCap.Visible = _txtTrvStart.Visible = qo;

            // The start row and the IF/offset row share the same y; whichever is hidden does not
            // matter.
            _lblTrvStartCap.SetBounds(pad, y, W(_lblTrvStartCap), rowH);
            _txtTrvStart.SetBounds(_lblTrvStartCap.Right + gap, y + Math.Max(0, (rowH - _txtTrvStart.Height) / 2),
                                   _txtTrvStart.Width, _txtTrvStart.Height);

            _lblTrvIfCap.SetBounds(pad, y, W(_lblTrvIfCap), rowH);
            _cmbTrvIf.SetBounds(_lblTrvIfCap.Right + gap, y + Math.Max(0, (rowH - _cmbTrvIf.Height) / 2),
                                _cmbTrvIf.Width, _cmbTrvIf.Height);

            // The offset caption follows the IF combo on the same line, u(18) to its right.
            _lblTrvOffCap.SetBounds(_cmbTrvIf.Right + u(18), y, W(_lblTrvOffCap), rowH);
            _txtTrvOffset.SetBounds(_lblTrvOffCap.Right + gap, y + Math.Max(0, (rowH - _txtTrvOffset.Height) / 2),
                                    _txtTrvOffset.Width, _txtTrvOffset.Height);
            y += rowH + gap;

            // The status line spans the group's inner width, and the group height then grows or
            // shrinks to fit the rows used.
            _lblTrvLine.SetBounds(pad, y, grp.Width - 2 * pad, rowH);
            grp.Height = y + rowH + pad;
        }

        /// <summary>
        /// Returns the IF start from the box in Hz, or the stored _settings value when the text
        /// does not parse.
        /// </summary>
        private long TrvIfStartFromBox()
        {
            long hz;
            return TryParseIfStart(_txtTrvStart.Text, out hz) ? hz : _settings.TrvIfStartHz;
        }

        /// <summary>
        /// Maps a combo index to a mode key; -1 and any unknown index fall back to "off".
        /// TrvModeIndex is the inverse.
        /// </summary>
        private static string TrvModeKey(int index)
        {
            switch (index)
            {
                case 1:  return "trv";
                case 2:  return "qo100";
                default: return "off";
            }
        }

        /// <summary>
        /// Any key other than "trv" or "qo100", including null, selects index 0 ("off").
        /// </summary>
        private static int TrvModeIndex(string key)
        {
            switch (key)
            {
                case "trv":   return 1;
                case "qo100": return 2;
                default:      return 0;
            }
        }

        /// <summary>
        /// Null text is read as empty. A leading minus is refused here, although the general offset
        /// parser accepts negatives such as -1152.5.
        /// </summary>
        private static bool TryParseIfStart(string text, out long hz)
        {
            string t = (text ?? "").Trim();
            if (t.StartsWith("-")) { hz = 0; return false; }
            return Transverter.TryParseOffsetMhz(t, out hz);
        }

        /// <summary>
        /// Zero or negative means no IF start is set, so the box is left empty instead of showing
        /// 0.
        /// </summary>
        private static string FormatIfStart(long hz) { return hz <= 0 ? "" : Transverter.Mhz(hz); }

        /// <summary>
        /// Same fallback rule as TrvIfStartFromBox, but a negative offset is allowed.
        /// </summary>
        private long TrvOffsetFromBox()
        {
            long hz;
            return Transverter.TryParseOffsetMhz(_txtTrvOffset.Text, out hz) ? hz : _settings.TrvOffsetHz;
        }

        /// <summary>
        /// Checks run in order. QO-100 needs only a positive IF start. Every other mode then needs
        /// a parseable offset, so a bad offset is flagged even while off. Off mode reports whether
        /// an offset is kept. Transverter mode also needs a known radio band and a non-zero offset.
        /// </summary>
        private void UpdateTransverterLine()
        {
            if (TrvModeKey(_cmbTrvMode.SelectedIndex) == "qo100")
            {
                long ifHz;
                // An empty box parses to no value, and zero is refused too, so both show the red
                // prompt.
                if (!TryParseIfStart(_txtTrvStart.Text, out ifHz) || ifHz <= 0)
                {
                    _lblTrvLine.ForeColor = System.Drawing.Color.Firebrick;
                    _lblTrvLine.Text = "Fill in the IF frequency 2400.000 comes out on — 432.000 with a 70 cm IF.";
                    return;
                }
                // The window line is built from the IF start alone; the downlink limits come from
                // the fixed Qo100 constants.
                Transverter q = Qo100.For(true, ifHz);
                _lblTrvLine.ForeColor = System.Drawing.SystemColors.GrayText;
                _lblTrvLine.Text = string.Format("Radio → uplink:   {0}   MHz,   downlink {1} - {2}",
                    q.WindowLine(), Transverter.Mhz(Qo100.DownlinkLowHz), Transverter.Mhz(Qo100.DownlinkHighHz));
                return;
            }

            long off;
            if (!Transverter.TryParseOffsetMhz(_txtTrvOffset.Text, out off))
            {
                _lblTrvLine.ForeColor = System.Drawing.Color.Firebrick;
                _lblTrvLine.Text = "The offset is not a frequency in MHz — something like 2156.000, or -1152.5";
                return;
            }
            if (TrvModeKey(_cmbTrvMode.SelectedIndex) != "trv")
            {
                _lblTrvLine.ForeColor = System.Drawing.SystemColors.GrayText;
                _lblTrvLine.Text = off == 0 ? "Off. Pick Transverter or QO-100 to work through one."
                    : "Off — the offset of " + Transverter.FormatOffsetMhz(off) + " MHz is kept and does nothing.";
                return;
            }
            // The chosen band name is turned into a MHz range; a null result means no band is
            // picked or the name is unknown.
            var band = MainForm.BandRange(_cmbTrvIf.SelectedItem != null ? _cmbTrvIf.SelectedItem.ToString() : "");
            if (band == null)
            {
                _lblTrvLine.ForeColor = System.Drawing.Color.Firebrick;
                _lblTrvLine.Text = "Pick the band the RADIO works on — without it there is no window to translate.";
                return;
            }
            if (off == 0)
            {
                _lblTrvLine.ForeColor = System.Drawing.Color.Firebrick;
                _lblTrvLine.Text = "On, but the offset is zero — nothing is translated. Fill in the offset.";
                return;
            }
            // Band edges in MHz are rounded to whole Hz, so 144.0 becomes 144000000 before the
            // Transverter is built.
            Transverter t = new Transverter(true, off,
                (long)Math.Round(band.Value.Item1 * 1e6), (long)Math.Round(band.Value.Item2 * 1e6));
            _lblTrvLine.ForeColor = System.Drawing.SystemColors.GrayText;
            _lblTrvLine.Text = "Radio → antenna:   " + t.WindowLine() + "   MHz";
        }

        private void OnPresetSelected(object sender, EventArgs e)
        {
            // Skips selection changes caused by the code itself while the combo is refilled.
            if (_loadingPreset) return;
            string name = _cmbPreset.SelectedItem as string;
            if (name == null) return;
            // The preset is remembered as the last one before its values are loaded into the
            // controls.
            _settings.LastPreset = name;
            LoadPresetToUi(name);
        }

        private void BtnPresetNew_Click(object sender, EventArgs e)
        {
            string name = PromptText("New Preset", "Enter preset name:");
            // PromptText returns null on Cancel, and IsNullOrWhiteSpace also rejects a blank name.
            if (string.IsNullOrWhiteSpace(name)) return;
            var existing = _settings.GetPresetNames();
            // The duplicate check ignores case, so "Contest" and "contest" count as the same
            // preset.
            if (Array.Exists(existing, n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase)))
            {
                MessageBox.Show(this, "A preset with that name already exists.", "Preset",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // The new preset is created from whatever the form shows now, not from a template.
            _settings.SetPresetRaw(name, CurrentPresetValue());
            // The guard stops OnPresetSelected from reloading the UI while the combo is rebuilt
            // and the new name is selected.
            _loadingPreset = true;
            RefreshPresetCombo();
            _cmbPreset.SelectedItem = name;
            _loadingPreset = false;
            _settings.LastPreset = name;
            TakePresetIntoUse(name);      // a new preset is applied at once
        }

        private void BtnPresetSave_Click(object sender, EventArgs e)
        {
            string name = _cmbPreset.SelectedItem as string;
            if (name == null) return;
            // Overwrites the selected preset with the current form values; there is no
            // confirmation.
            _settings.SetPresetRaw(name, CurrentPresetValue());
            TakePresetIntoUse(name);      // SAVE means take it
            MessageBox.Show(this, "Preset '" + name + "' saved and in use.", "Preset",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        // Makes the preset the active one: it is applied to the running settings and the chosen
        // sound devices are stored with it.
        private void TakePresetIntoUse(string name)
        {
            _settings.LastPreset = name;
            _settings.ApplyPreset(name);          // into the running settings
            // combobox positions, kept in the lan_audio section:
            _settings.Set("lan_audio", "speaker", _lanSpk.SelectedIndex > 0 ? _lanSpk.SelectedItem.ToString() : "");
            // Index 0 of each device combo is stored as an empty string, the same rule WriteValues
            // uses.
            _settings.Set("lan_audio", "mic",     _lanMic.SelectedIndex > 0 ? _lanMic.SelectedItem.ToString() : "");
            Applied?.Invoke();            // the form does not close — the window shows what was just taken in
        }

        private void BtnPresetDelete_Click(object sender, EventArgs e)
        {
            string name = _cmbPreset.SelectedItem as string;
            if (name == null) return;
            if (MessageBox.Show(this, "Delete preset '" + name + "'?", "Preset",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            // The preset is removed before the combo is refreshed, so the deleted name no longer
            // appears in the list.
            _settings.DeletePreset(name);
            if (_settings.LastPreset == name) _settings.LastPreset = "";   // don't restart a preset that is no more
            _loadingPreset = true;
            RefreshPresetCombo();
            _loadingPreset = false;
            // Unlike the refresh above, this selection is not wrapped in _loadingPreset.
            if (_cmbPreset.Items.Count > 0) _cmbPreset.SelectedIndex = 0;
        }

        /// <summary>
        /// Shows a small modal prompt where Enter means OK and Escape means Cancel. It returns the
        /// trimmed text, or null when cancelled.
        /// </summary>
        private string PromptText(string title, string prompt)
        {
            // Sizes are given through u() and auto-scaling is turned off.
            var f = new Form { Text = title, Icon = ShackAssistant.Helpers.UITheme.AppIcon, Width = u(320), Height = u(140), FormBorderStyle = FormBorderStyle.FixedDialog,
                               StartPosition = FormStartPosition.CenterParent, AutoScaleMode = System.Windows.Forms.AutoScaleMode.None,
                               MaximizeBox = false, MinimizeBox = false };
            var lbl = new Label { Text = prompt, Left = u(10), Top = u(14), AutoSize = true };
            var txt = new TextBox { Left = u(10), Top = u(36), Width = u(280), Font = new System.Drawing.Font("Arial", 9f) };
            var ok  = new Button { Text = "OK",     Left = u(140), Top = u(68), Width = u(70), Height = u(26), DialogResult = DialogResult.OK };
            var ca  = new Button { Text = "Cancel", Left = u(220), Top = u(68), Width = u(70), Height = u(26), DialogResult = DialogResult.Cancel };
            f.AcceptButton = ok; f.CancelButton = ca;
            f.Controls.AddRange(new Control[] { lbl, txt, ok, ca });
            return f.ShowDialog() == DialogResult.OK ? txt.Text.Trim() : null;
        }

        private void WriteValues()
        {
            // mode IO
            _settings.Set("cw", "wav_device",    _ioWav.SelectedItem?.ToString()       ?? "");
            // The DVK PTT group writes its own values.
            _grpDvkPtt.Save();
            // the speaking radio's two sound devices
            _settings.Set("lan_audio", "speaker", _lanSpk.SelectedIndex > 0 ? _lanSpk.SelectedItem.ToString() : "");
            _settings.Set("lan_audio", "mic",     _lanMic.SelectedIndex > 0 ? _lanMic.SelectedItem.ToString() : "");

            // keys
            _keys.Save(_settings);

            _settings.ReloadLastLogbook    = _chkReloadLogbook.Checked;
            _settings.HamlibEnabled        = _chkHamlibEnabled.Checked;
            // The rig model is written only when the selected item is a RigEntry; otherwise the
            // stored model is kept.
            if (_cmbRigModel.SelectedItem is RigEntry re) _settings.RigModel = re.Model;
            string port = _cmbRigPort.Text.Trim();
            // Cuts a description off the port text, so "COM3 — USB Serial" is stored as "COM3". A
            // cut at position 0 keeps the whole text.
            int cut = port.IndexOf(" —", StringComparison.Ordinal);     // a live list shows 'PORT — description'
            _settings.RigPort = cut > 0 ? port.Substring(0, cut).Trim() : port;
            if (_cmbRigBaud.SelectedItem is string baud && int.TryParse(baud, out int b)) _settings.RigBaud = b;
            _settings.RigHost              = _txtRigHost.Text.Trim();
            // Non-numeric text leaves the stored network port as it was.
            if (int.TryParse(_txtRigNetPort.Text.Trim(), out int np))   _settings.RigNetPort     = np;
            _settings.RigLan               = LanChosen;
            _settings.RigLanHost           = _txtLanHost.Text.Trim();
            // Only ports 1 to 65535 are accepted; anything else keeps the previous value.
            if (int.TryParse(_txtLanPort.Text.Trim(), out int lp) && lp > 0 && lp < 65536) _settings.RigLanPort = lp;
            // Unlike the ports above, text that does not parse is saved as 0 here and on the next
            // line.
            _settings.RigLanCivPort        = int.TryParse(LanPortText(_txtLanCiv),   out int lc) ? lc : 0;
            _settings.RigLanAudioPort      = int.TryParse(LanPortText(_txtLanAudio), out int la) ? la : 0;
            _settings.RigLanAudioSetup     = LanAudioFromBoxes();
            _settings.RigLanScope          = _chkLanScope.Checked;
            _settings.RigLanUser           = _txtLanUser.Text.Trim();
            _settings.RigLanPassword       = _txtLanPassword.Text;
            // Radio-button groups map to fixed strings, with "Default" when no button in the group
            // is checked.
            _settings.RigDataBits          = _radDataEight.Checked ? "8" : _radDataSeven.Checked ? "7" : "Default";
            _settings.RigStopBits          = _radStopTwo.Checked   ? "2" : _radStopOne.Checked   ? "1" : "Default";
            _settings.RigHandshake         = _radHsXon.Checked     ? "XONXOFF" : _radHsHard.Checked ? "Hardware" : _radHsNone.Checked ? "None" : "Default";
            // With nothing selected, DTR and RTS are saved as "Low".
            _settings.RigDtr               = _cmbDtr.SelectedItem?.ToString() ?? "Low";
            _settings.RigRts               = _cmbRts.SelectedItem?.ToString() ?? "Low";
            string pn = _cmbPreset.SelectedItem as string;
            if (pn != null) _settings.LastPreset = pn;
            _settings.Set("hamlib_settings", "qsy_wipe_enabled", _chkQsyWipe.Checked);
            _settings.SpotSetsMode   = _chkSpotMode.Checked;
            // Any index other than 1, including -1 for no selection, stores true.
            _settings.SpotDataAsPkt  = _cmbSpotData.SelectedIndex != 1;
            _settings.AfskToneOffset = _chkAfskTone.Checked;
            _settings.RttySpotIsMark = _cmbRttySpot.SelectedIndex == 1;
            _settings.Set("hamlib_settings", "qsy_wipe_speed",       _cmbQsySpeed.SelectedItem?.ToString() ?? "Medium");
            // With no poll interval selected, the text "100" is parsed, so 100 is stored.
            if (int.TryParse(_cmbPollInterval.SelectedItem?.ToString() ?? "100", out int pi)) _settings.HamlibPollInterval = pi;

            _settings.TrvMode                          = TrvModeKey(_cmbTrvMode.SelectedIndex);
            // The IF start and the offset are kept unchanged when their boxes hold text that does
            // not parse; a negative IF start is refused as well.
            long trvStart; if (TryParseIfStart(_txtTrvStart.Text, out trvStart)) _settings.TrvIfStartHz = trvStart;
            _settings.TrvIfBand                        = _cmbTrvIf.SelectedItem != null ? _cmbTrvIf.SelectedItem.ToString() : "";
            long trvOff; if (Transverter.TryParseOffsetMhz(_txtTrvOffset.Text, out trvOff)) _settings.TrvOffsetHz = trvOff;
            _settings.RigctldServerEnabled             = _chkRigctldEnabled.Checked;
            if (int.TryParse(_txtRigctldPort.Text.Trim(), out int rp) && rp > 0) _settings.RigctldServerPort = rp;
            _settings.RigctldTraceEnabled              = _chkRigctldTrace.Checked;
            // The static trace switch is also set, so the setting takes effect straight away.
            RigctldTrace.Enabled                       = _chkRigctldTrace.Checked;
            _settings.UdpStatusEnabled      = _chkUdpStatusEnabled.Checked;
            // the destination list
            var udpd = new List<AppSettings.UdpDestination>();
            foreach (ListViewItem li in _lvUdpDest.Items)
            {
                // A port cell that does not parse gives 0, because TryParse sets the out value to
                // 0 on failure.
                int p; int.TryParse(li.SubItems[3].Text, out p);
                udpd.Add(new AppSettings.UdpDestination(li.SubItems[1].Text, li.SubItems[2].Text, p, li.Checked));
            }
            // The whole destination list is replaced by the rows now in the list view, in their
            // display order.
            _settings.SetUdpDestinationList(udpd);
            if (int.TryParse(_cmbUdpStatusInterval.SelectedItem?.ToString(), out int usi)) _settings.UdpStatusInterval = usi;
            // The UDP ADIF port is stored as raw trimmed text, without a numeric check.
            _settings.Set("UDP_ADIF_Settings", "udp_adif_port", _txtUdpPort.Text.Trim());

            // backup
            _settings.BackupFolder         = _txtBackupFolder.Text.Trim();
            _settings.BackupAutoClean      = _chkBackupClean.Checked;
            // The numeric up-down values are decimals and are cut to int.
            _settings.BackupKeepDays       = (int)_numBackupDays.Value;
            _settings.BackupKeepPerLogbook = (int)_numBackupFloor.Value;

            // general
            _settings.Set("General", "exit_without_confirm", _chkExitNoConfirm.Checked);
            _settings.ShowSplash = _chkShowSplash.Checked;
            // Max(0, …) maps no selection (-1) to the first choice, "light".
            _settings.Theme       = ThemeChoices[Math.Max(0, _cboTheme.SelectedIndex)].Key;
            _settings.CheckUpdates= _chkCheckUpdates.Checked;
            _settings.AutoStartDxCluster = _chkAutoStartDxCluster.Checked;
            _settings.AutoStartLogbook = _chkAutoStartLogbook.Checked;
            _settings.AutoStartKeyMaster = _chkAutoStartKeyMaster.Checked;
            _settings.AutoQueue        = _chkAutoQueue.Checked;
            _settings.AutoQueueManual  = _chkAutoQueueManual.Checked;
            _settings.AutoQueueCw      = _chkAutoQueueCw.Checked;
            _settings.AutoQueueUdp     = _chkAutoQueueUdp.Checked;
            _settings.AutoQueueAdif    = _chkAutoQueueAdif.Checked;
            _settings.AutoQueueContests= _chkAutoQueueContests.Checked;
            _settings.UseQrzLookup = _chkUseQrz.Checked;

            // networking — the LAN server sets: the current server's fields land on its list entry
            FlushNetServer();
            NetworkServers.Save(_settings, _netServers);
            // The active server name is changed only when the picked index points into the list.
            int np0 = NetPicked();
            if (np0 >= 0 && np0 < _netServers.Count) _settings.ActiveServerName = _netServers[np0].Name;

            // QRZ + LoTW
            _settings.QrzUsername  = _txtQrzUser.Text.Trim();
            _settings.QrzPassword  = _txtQrzPass.Text;         // not trimmed: a password may end with a space on purpose
            _settings.TqslPath     = _txtTqslPath.Text.Trim();
            _settings.LotwUsername = _txtLotwUser.Text.Trim();
            // Like the QRZ password, the LoTW password is not trimmed.
            _settings.LotwPassword = _txtLotwPass.Text;
        }
    }
}
