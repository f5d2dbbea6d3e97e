using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using ShackAssistant.Helpers;

namespace ShackAssistant.Forms
{
    public partial class SettingsForm : Form
    {
        // A preset is the rig profile exactly as the radio settings group holds it - model,
        // COM port, serial line settings, PTT lines, and a Hamlib network radio too - plus
        // what was chosen for its transverter and for the LAN.
		// { rig model | rig port | baud | data bits | stop bits | handshake | DTR | RTS |
		//   network host | network port | poll interval | transverter on (legacy, still
		//   read) | transverter if band | rx offset Hz | transverter mode | if window Hz |
		//   lan on | lan host | lan port | lan user | lan password | CI-V addr | lan audio |
		//   lan audio tail | SCU ports }   the poll interval rides at [10], optional so
		//   profiles saved before it still load at the default.
        private string CurrentPresetValue()
        {
			string port = _cmbRigPort.Text.Trim();
			// A port item can carry a description after " —"; only the part before it is stored,
			// e.g. "COM3 — USB Serial" saves as "COM3". A dash at index 0 keeps the whole text.
			int pp = port.IndexOf(" —", StringComparison.Ordinal);
			if (pp > 0) { port = port.Substring(0, pp).Trim(); }
			var rm = _cmbRigModel.SelectedItem as RigEntry;
			return (rm?.Model.ToString() ?? "1") + "|" + port + "|" +
				   (_cmbRigBaud.SelectedItem?.ToString() ?? "9600") + "|" +
				   (_radDataEight.Checked ? "8" : (_radDataSeven.Checked ? "7" : "Default")) + "|" +
				   (_radStopTwo.Checked ? "2" : (_radStopOne.Checked ? "1" : "Default")) + "|" +
				   (_radHsXon.Checked ? "XONXOFF" : _radHsHard.Checked ? "Hardware" :
					(_radHsNone.Checked ? "None" : "Default")) + "|" +
				   (_cmbDtr.SelectedItem?.ToString() ?? "Low") + "|" +
				   (_cmbRts.SelectedItem?.ToString() ?? "Low") + "|" +
				   _txtRigHost.Text.Trim() + "|" + _txtRigNetPort.Text.Trim() + "|" +
				   (_cmbPollInterval.SelectedItem?.ToString() ?? "100") + "|" +
				   (TrvModeKey(_cmbTrvMode.SelectedIndex) == "trv" ? "true" : "false") + "|" +
				   (_cmbTrvIf.SelectedItem?.ToString() ?? "") + "|" +
				   TrvOffsetFromBox().ToString(System.Globalization.CultureInfo.InvariantCulture) + "|" +
				   TrvModeKey(_cmbTrvMode.SelectedIndex) + "|" +
				   TrvIfStartFromBox().ToString(System.Globalization.CultureInfo.InvariantCulture) + "|" +
				   (LanChosen ? "true" : "false") + "|" +
				   _txtLanHost.Text.Trim() + "|" + _txtLanPort.Text.Trim() + "|" +
				   _txtLanUser.Text.Trim() + "|" +
				   _txtLanPassword.Text.Replace("|", "") + "|" +
				   LanPortText(_txtLanCiv) + "|" + LanPortText(_txtLanAudio) +
				   LanAudioProfileTail() +
				   "|" + LanPortText(_txtScuCat) + "|" + LanPortText(_txtScuAudio)
				   + "|" + LanPortText(_txtScuScope);
        }

        private static string LanPortText(TextBox b)
        {
            // Anything that is not a port from 1 to 65535 is stored empty, e.g. "0" or "70000".
            return int.TryParse(b.Text.Trim(), out int p) && p > 0 && p < 65536 ? p.ToString() : "";
        }

        private void LoadPresetToUi(string name)
        {
            string raw = _settings.GetPresetRaw(name);
            if (string.IsNullOrEmpty(raw)) { return; }
            string[] f = raw.Split('|');
            // Anything with fewer than the ten fields up to the network port is ignored and leaves
            // the form as it was.
            if (f.Length < 10) { return; }
            if (int.TryParse(f[0], out int model))
            {
                RigEntry re = _cmbRigModel.Items.Cast<RigEntry>().FirstOrDefault(r => r.Model == model);
                if (re != null) { _cmbRigModel.SelectedItem = re; }
            }
            string port = f[1];
            int hit = -1;
            for (int i = 0; i < _cmbRigPort.Items.Count; i++)
            {
                string item = _cmbRigPort.Items[i]?.ToString() ?? "";
                // A stored port matches an item that is exactly it or that starts with it plus a
                // space, so "COM3" finds "COM3 — USB Serial" but not "COM31".
                if (item.Equals(port, StringComparison.OrdinalIgnoreCase) ||
                    item.StartsWith(port + " ", StringComparison.OrdinalIgnoreCase))
                { hit = i; break; }
            }
            if (hit >= 0) { _cmbRigPort.SelectedIndex = hit; }
            else { _cmbRigPort.Text = port; }
            if (_cmbRigBaud.Items.Contains(f[2])) { _cmbRigBaud.SelectedItem = f[2]; }
            SelectRadio(f[3], ("Default", _radDataDefault), ("7", _radDataSeven), ("8", _radDataEight));
            SelectRadio(f[4], ("Default", _radStopDefault), ("1", _radStopOne), ("2", _radStopTwo));
            SelectRadio(f[5], ("Default", _radHsDefault), ("None", _radHsNone), ("XONXOFF", _radHsXon),
                ("Hardware", _radHsHard));
            _cmbDtr.SelectedItem = f[6];
            if (_cmbDtr.SelectedIndex < 0) { _cmbDtr.SelectedIndex = 0; }
            _cmbRts.SelectedItem = f[7];
            if (_cmbRts.SelectedIndex < 0) { _cmbRts.SelectedIndex = 0; }
            _txtRigHost.Text = f[8];
            _txtRigNetPort.Text = f[9];
            if (f.Length > 10 && _cmbPollInterval.Items.Contains(f[10])) { _cmbPollInterval.SelectedItem = f[10]; }
			// Modes at [14], the legacy on/off flag before it still read for profiles saved then.
			bool legacyOn = f.Length > 11 && (f[11].Equals("true", StringComparison.OrdinalIgnoreCase) || f[11] == "1");
			// A non-empty mode at [14] wins. Otherwise the legacy flag gives "trv" or "off", and
			// an unknown key lands on off.
			_cmbTrvMode.SelectedIndex = TrvModeIndex(f.Length > 14 && f[14].Length > 0 ? f[14] : legacyOn ? "trv" : "off");
            _cmbTrvIf.SelectedItem = f.Length > 12 ? f[12] : "";
            if (_cmbTrvIf.SelectedIndex < 0) { _cmbTrvIf.SelectedIndex = 0; }
            _txtTrvOffset.Text = Transverter.FormatOffsetMhz(
				f.Length > 13 && long.TryParse(f[13], System.Globalization.NumberStyles.AllowLeadingSign,
					System.Globalization.CultureInfo.InvariantCulture, out long tOff) ? tOff : 0);
			_txtTrvStart.Text = FormatIfStart(
				f.Length > 15 && long.TryParse(f[15], System.Globalization.NumberStyles.AllowLeadingSign,
					System.Globalization.CultureInfo.InvariantCulture, out long tIfS) ? tIfS : 0);
            // Run after the mode, IF band, offset and start are all in, since the line reads every
            // one of them.
            UpdateTransverterLine();
			_chkRigLan.Checked = f.Length > 16 && f[16].Equals("true", StringComparison.OrdinalIgnoreCase);
            _txtLanHost.Text = f.Length > 17 ? f[17] : "";
            // An empty or missing LAN port falls back to 50001.
            _txtLanPort.Text = f.Length > 18 && f[18].Length > 0 ? f[18] : "50001";
            _txtLanUser.Text = f.Length > 19 ? f[19] : "";
            _txtLanPassword.Text = f.Length > 20 ? f[20] : "";
            _txtLanCiv.Text = f.Length > 21 ? f[21] : "";
            _txtLanAudio.Text = f.Length > 22 ? f[22] : "";
			ShowLanAudio(LanAudioFromProfile(f));
			// The scope stays on unless [24] is exactly "false", so shorter profiles load with it
			// on.
			_chkLanScope.Checked = f.Length <= 24 || !f[24].Equals("false", StringComparison.OrdinalIgnoreCase);
            _txtScuCat.Text = f.Length > 31 ? f[31] : "";
            _txtScuAudio.Text = f.Length > 32 ? f[32] : "";
            _txtScuScope.Text = f.Length > 33 ? f[33] : "";
			UpdateRigControlMode();
        }
        
		private void LayoutRigConnection()
		{
			int y = (RigPanelForModel()?.Bottom ?? _pnlRigSerial.Top) + u(10);
			_cmbPollInterval.Top = y;
			// The caption is centred on the dropdown; a caption taller than it is top-aligned, not
			// pushed upward.
			int capTop = y + Math.Max(0, (_cmbPollInterval.Height - _lblPollCap.Height) / 2);
			_lblPollCap.Top = capTop;
			_lblPollMs.Top = capTop;
			_grpTrv.Top = _cmbPollInterval.Bottom + u(10);
			// The height follows _grpTrv's current bottom, so the transverter group has to be
			// sized before this runs.
			_grpRigConn.Height = _grpTrv.Bottom + u(10);
		}

        // The sections are packed side by side, each as tall as its own contents, so the
        // gaps fall exactly where the sections end: Rig connection at the left, Mode Master
        // beside it. One column still centres the profile row.
        private void LayoutRigTab(int colW)
        {
            if (_grpHamlib == null) { return; }
			// Run first: the connection group's height, used just below, depends on the poll row
			// and transverter group it places.
			LayoutRigConnection();
            int pad = u(8), gap = u(8);
            int fullW = _twoCols ? 2 * colW + gap : colW;
            int top = u(8);
            int profileX = pad + Math.Max(0, (fullW - _pnlProfile.Width) / 2);
            // A centred profile row that would reach the Hamlib checkbox is dropped below it.
            if (profileX < _chkHamlibEnabled.Right + gap)
            {
                top = _chkHamlibEnabled.Bottom + u(6);
            }
            _pnlProfile.Location = new Point(profileX, top);
            int y = Math.Max(_pnlProfile.Bottom, _chkHamlibEnabled.Bottom) + u(10);
            _grpRigConn.SetBounds(pad, y, colW, _grpRigConn.Height);
            if (_twoCols)
            {
                _grpKeyMaster.SetBounds(pad + colW + gap, y, colW, _grpKeyMaster.Height);
            }
            else
            {
                _grpKeyMaster.SetBounds(pad, _grpRigConn.Bottom + gap, colW, _grpKeyMaster.Height);
            }
            if (_grpDvk != null)
            {
                // In two columns the DVK frame goes under Rig connection on the left; in one it
                // goes last, under Mode Master.
                _grpDvk.SetBounds(pad, _twoCols ? _grpRigConn.Bottom + gap : _grpKeyMaster.Bottom + gap,
                    colW, _grpDvk.Height);
            }
        }

        // Frames run down the left column until the next one would end below 'fillTo' - or,
        // without it, would pass the middle of all the frames' height - and the rest go down
        // the right column. Returns how many columns were used.
        internal static int FlowFrames(IReadOnlyList<GroupBox> frames,
            int x, int top, int colW, int gap, int fillTo = 0)
        {
            // Half of every frame's height plus gap. With three 100-high frames and a gap of 10
            // this is 330 / 2 = 165: the second frame stays left (110 + 50 = 160), the third goes
            // right (220 + 50 = 270).
            int half = frames.Sum(f => f.Height + gap) / 2;
            int total = 0, col = 0;
            var y = new[] { top, top };
            foreach (var f in frames)
            {
                // The first frame always stays left, and once the flow moves right it never comes
                // back.
                if (col == 0 && total > 0 &&
                    (fillTo > 0 ? y[0] + f.Height > fillTo : total + f.Height / 2 > half))
                {
                    col = 1;
                }
                f.SetBounds(x + col * (colW + gap), y[col], colW, f.Height);
                y[col] = f.Bottom + gap;
                total += f.Height + gap;
            }
            // The right column only grew if a frame was placed there.
            return y[1] > top ? 2 : 1;
        }

		// The Transverter group relaid out for the selected mode. One grid, inputs centred on
		// their row; the QO-100 start shares the row of the IF band and offset, and only the
		// fields of the selected mode are visible.
		private void LayoutTransverterRow(GroupBox grp)
		{
			int pad = u(8), gap = u(6);
			int Len(Label l) => System.Windows.Forms.TextRenderer
				.MeasureText(l.Text, l.Font).Width + u(6);
			// "Wg" spans ascender and descender, giving a full line height for the rows.
			System.Drawing.Size line = System.Windows.Forms.TextRenderer
				.MeasureText("Wg", _txtTrvOffset.Font);
			int h = Math.Max(line.Height + u(8), _txtTrvOffset.Height);
			int row = pad + u(4);
			_lblTrvModeCap.SetBounds(pad, row, Len(_lblTrvModeCap), h);
			_cmbTrvMode.SetBounds(_lblTrvModeCap.Right + gap,
				row + Math.Max(0, (h - _cmbTrvMode.Height) / 2),
				_cmbTrvMode.Width, _cmbTrvMode.Height);
			row += h + gap;
			bool qo = TrvModeKey(_cmbTrvMode.SelectedIndex) == "qo100";
			_lblTrvOffCap.Visible = _txtTrvOffset.Visible = !qo;
			_cmbTrvIf.Visible = _lblTrvIfCap.Visible = !qo;
			_txtTrvStart.Visible = _lblTrvStartCap.Visible = qo;
			// The QO-100 start and the IF band share the same place; only the set for the selected
			// mode is visible.
			_lblTrvStartCap.SetBounds(pad, row, Len(_lblTrvStartCap), h);
			_txtTrvStart.SetBounds(_lblTrvStartCap.Right + gap,
				row + Math.Max(0, (h - _txtTrvStart.Height) / 2),
				_txtTrvStart.Width, _txtTrvStart.Height);
			_lblTrvIfCap.SetBounds(pad, row, Len(_lblTrvIfCap), h);
			_cmbTrvIf.SetBounds(_lblTrvIfCap.Right + gap,
				row + Math.Max(0, (h - _cmbTrvIf.Height) / 2),
				_cmbTrvIf.Width, _cmbTrvIf.Height);
			_lblTrvOffCap.SetBounds(_cmbTrvIf.Right + u(18), row, Len(_lblTrvOffCap), h);
			_txtTrvOffset.SetBounds(_lblTrvOffCap.Right + gap,
				row + Math.Max(0, (h - _txtTrvOffset.Height) / 2),
				_txtTrvOffset.Width, _txtTrvOffset.Height);
			row += h + gap;
			_lblTrvLine.SetBounds(pad, row, grp.Width - 2 * pad, h);
			grp.Height = row + h + pad;
		}

        // The start of the radio's window, the stored value when the box doesn't parse.
        private long TrvIfStartFromBox()
        {
            return TryParseIfStart(_txtTrvStart.Text, out long hz) ? hz : _settings.TrvIfStartHz;
        }

        // One dropdown, three modes - stored with the profile as off / trv / qo100.
        private static string TrvModeKey(int index)
        {
            switch (index)
            {
                case 1: return "trv";
                case 2: return "qo100";
                // Any other index, -1 for no selection included, stores as "off".
                default: return "off";
            }
        }

        private static int TrvModeIndex(string key)
        {
            switch (key)
            {
                case "trv": return 1;
                case "qo100": return 2;
                default: return 0;
            }
        }

        // The start frequency of the radio's window, in Hz. A negative value is refused.
        private static bool TryParseIfStart(string text, out long hz)
        {
            string t = text?.Trim() ?? "";
            // Refused here because TryParseOffsetMhz takes a sign, which an offset may have (e.g.
            // -1152.5) but a window start may not.
            if (t.StartsWith("-")) { hz = 0; return false; }
            return Transverter.TryParseOffsetMhz(t, out hz);
        }

        private static string FormatIfStart(long hz)
        {
            // Zero or below shows an empty box, which UpdateTransverterLine then reports in red.
            return hz <= 0 ? "" : Transverter.Mhz(hz);
        }

        private long TrvOffsetFromBox()
        {
            return Transverter.TryParseOffsetMhz(_txtTrvOffset.Text, out long hz) ? hz : _settings.TrvOffsetHz;
        }

        // The line under the transverter fields: the window the settings shown give, or
        // what is still missing for one.
        private void UpdateTransverterLine()
        {
            if (TrvModeKey(_cmbTrvMode.SelectedIndex) == "qo100")
            {
                if (!TryParseIfStart(_txtTrvStart.Text, out long ifS) || ifS <= 0)
                {
                    _lblTrvLine.ForeColor = Color.Firebrick;
                    _lblTrvLine.Text = "Fill in the IF frequency 2400.000 comes out on — 432.000 with a 70 cm IF.";
                    return;
                }
                Transverter q = Qo100.For(true, ifS);
                _lblTrvLine.ForeColor = SystemColors.GrayText;
                _lblTrvLine.Text = $"Radio \u2192 uplink:   {q.WindowLine()}   MHz,   " +
                    "downlink " + Transverter.Mhz(Qo100.DownlinkLowHz) + " - " + Transverter.Mhz(Qo100.DownlinkHighHz);
                return;
            }
            // The offset is checked before the mode, so a bad offset shows red even when the mode
            // is off.
            if (!Transverter.TryParseOffsetMhz(_txtTrvOffset.Text, out long off))
            {
                _lblTrvLine.ForeColor = Color.Firebrick;
                _lblTrvLine.Text = "The offset is not a frequency in MHz — something like 2156.000, or -1152.5";
                return;
            }
            if (TrvModeKey(_cmbTrvMode.SelectedIndex) != "trv")
            {
                _lblTrvLine.ForeColor = SystemColors.GrayText;
                _lblTrvLine.Text = off == 0
                    ? "Off. Pick Transverter or QO-100 to work through one."
                    : "Off — the offset of " + Transverter.FormatOffsetMhz(off) + " MHz is kept and does nothing.";
                return;
            }
            var band = MainForm.BandRange(_cmbTrvIf.SelectedItem?.ToString() ?? "");
            if (band == null)
            {
                _lblTrvLine.ForeColor = Color.Firebrick;
                _lblTrvLine.Text = "Pick the band the RADIO works on — without it there is no window to translate.";
                return;
            }
            if (off == 0)
            {
                _lblTrvLine.ForeColor = Color.Firebrick;
                _lblTrvLine.Text = "On, but the offset is zero — nothing is translated. Fill in the offset.";
                return;
            }
            // The band comes in MHz. Rounding the Hz keeps a value like 144.8 from landing a hertz
            // short after the double multiply.
            var t = new Transverter(true, off, (long)Math.Round(band.Value.Item1 * 1e6), (long)Math.Round(band.Value.Item2 * 1e6));
            _lblTrvLine.ForeColor = SystemColors.GrayText;
            _lblTrvLine.Text = "Radio \u2192 antenna:   " + t.WindowLine() + "   MHz";
        }

        private void OnPresetSelected(object sender, EventArgs e)
        {
            // Set while the code itself changes the selection, as in BtnPresetNew_Click, so a
            // programmatic pick reloads nothing.
            if (_loadingPreset) { return; }
            if (_cmbPreset.SelectedItem is string name) { LoadPresetToUi(name); FillKeying(name); }
        }

		// ---------------- Keying ----------------

		// Mode Master's keying - one sound card and a tab each for CW, RTTY, SSTV and Bleeps.
		// The fields are part of the rig profile: they save with it and are filled again when
		// another profile is picked.
		private GroupBox BuildKeyMasterGroup()
		{
			var grp = new GroupBox()
			{
				Text = "Mode Master", Font = new Font("Arial", 9f, FontStyle.Bold),
				Left = u(8), Width = u(604)
			};
			_kmAudio = new KeyingAudio(u, _tips, 588) { Location = new Point(u(8), u(20)) };
			grp.Controls.Add(_kmAudio);
			var tabs = new TabControl
			{
				Location = new Point(u(8), _kmAudio.Bottom + u(6)), Width = u(588),
				Font = new Font("Arial", 9f)
			};
			var cwTab = new TabPage("CW") { UseVisualStyleBackColor = true };
			var rttyTab = new TabPage("RTTY") { UseVisualStyleBackColor = true };
			var sstvTab = new TabPage("SSTV") { UseVisualStyleBackColor = true };
			var bleepTab = new TabPage("Bleeps") { UseVisualStyleBackColor = true };
			tabs.TabPages.AddRange(new[] { cwTab, rttyTab, sstvTab, bleepTab });
			// PTT is passed as a lambda, so the frames read it when they use it, not once here.
			_kmCw = new KeyingFrames(_settings, "cw", () => PttCw, u, _tips, cwTab, 6, 6, 566);
			_kmRtty = new KeyingFrames(_settings, "rtty", () => PttRtty, u, _tips, rttyTab, 6, 6, 566);
			_kmSstv = new KeyingFrames(_settings, "sstv", () => PttSstv, u, _tips, sstvTab, 6, 6, 566);
			_kmBleeps = new KeyingFrames(_settings, "bleeps", () => PttBleeps, u, _tips, bleepTab, 6, 6, 566);
			// The tab control is sized to the tallest of the four frames, so every tab fits.
			int fh = Math.Max(Math.Max(Math.Max(_kmCw.Bottom, _kmRtty.Bottom), _kmSstv.Bottom), _kmBleeps.Bottom) + u(6);
			tabs.Height = fh + u(28);
			grp.Controls.Add(tabs);
			grp.Height = tabs.Bottom + u(8);
			_tips.Tip(tabs, "How Mode Master keys this radio for CW, RTTY, SSTV and Bleeps, and the one sound card it uses. Part of the rig profile above.");
			return grp;
		}

		// Fills the keying fields for a profile: from the profile book's copy when it is not
		// the rig in use, else from the current settings.
		private void FillKeying(string rig)
		{
			Func<string, string, string, string> fromShown =
				(s, k, d) => _settings.Get(s, k, d);
			// The profile in use fills from the current settings. Another profile fills from the
			// book's copy, and from the current settings when the book has none for it.
			Func<string, string, string, string> from = !SwitchesRig(rig) ? fromShown
				: KeyProfileBook.Load(_settings).SourceFor(rig) ?? fromShown;
			_kmAudio.Fill(from);
			_kmCw.Fill(from);
			_kmRtty.Fill(from);
			_kmSstv.Fill(from);
			_kmBleeps.Fill(from);
			FillDvk(from);
		}

		// What the keying fields show now, keyed section/key - the DVK fields included.
		private Dictionary<string, string> KeyingShown()
		{
			var shown = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
			Action<string, string, string> put = (s, k, v) => shown[s + "/" + k] = v;
			_kmAudio.Save(put);
			_kmCw.Save(put);
			_kmRtty.Save(put);
			_kmSstv.Save(put);
			_kmBleeps.Save(put);
			put("cw", "wav_device", _ioWav.SelectedItem?.ToString() ?? "");
			put("dvk", "mute_mic", _chkDvkMute.Checked ? "true" : "false");
			_grpDvkPtt.SaveTo(put);
			return shown;
		}

		// Any keying field shown that differs from what the settings hold.
		private bool KeyingDiffers()
		{
			var shown = KeyingShown();
			foreach (var f in KeyProfileBook.Every)
			{
				// Only fields listed in KeyProfileBook.Every are compared, trimmed and without
				// regard to case.
				if (shown.TryGetValue(f.Id, out string v)
					&& !string.Equals(v.Trim(), _settings.Get(f.Section, f.Key, f.Default).Trim(), StringComparison.OrdinalIgnoreCase))
				{
					return true;
				}
			}
			return false;
		}

		// Saves the keying fields into the profile they are shown under - always paired
		// with the profile save, so a switch never carries a rig's levels across.
		private void WriteKeying()
		{
			// KeyingDiffers is read before the fields are written, because after the writes below
			// the shown values and the settings would match and the change would no longer be
			// seen.
			bool switching = KeyingDiffers();
			if (switching) { KeyProfileBook.RaiseChanging(); }
			foreach (var kv in KeyingShown())
			{
				// The split is at the first '/', so a section name must not contain one; a key
				// may.
				int cut = kv.Key.IndexOf('/');
				_settings.Set(kv.Key.Substring(0, cut), kv.Key.Substring(cut + 1), kv.Value);
			}
			KeyProfileBook.StoreCurrent(_settings);
			if (switching) { KeyProfileBook.RaiseFollowed(); }
		}

		// True when the profile in the box is not the one the radio is already on.
		private bool SwitchesRig(string name)
			=> name != null && !string.Equals(name.Trim(), _settings.LastPreset.Trim(),
				StringComparison.OrdinalIgnoreCase);

        private void BtnPresetNew_Click(object sender, EventArgs e)
        {
            // New takes the whole radio profile shown, written under the new name.
            if (KeyProfileBook.RefuseRigSwitch(this)) { return; }
            string name = PromptText("New profile", "Profile name:");
            if (string.IsNullOrWhiteSpace(name)) { return; }
            if (_settings.GetPresetNames().Contains(name, StringComparer.OrdinalIgnoreCase))
            {
                MessageBox.Show(this, "A profile with that name already exists.", "Profile", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            _settings.SetPresetRaw(name, CurrentPresetValue());
            // Raised so that selecting the new name below does not run LoadPresetToUi over the
            // fields just saved.
            _loadingPreset = true;
            RefreshPresetCombo();
            _cmbPreset.SelectedItem = name;
            _loadingPreset = false;
            _settings.LastPreset = name;
            TakePresetIntoUse(name);
        }

        private void BtnPresetSave_Click(object sender, EventArgs e)
        {
            if (_cmbPreset.SelectedItem is not string name) { return; }
            // Taking another rig, or changed keying, into use may be refused first.
            if ((SwitchesRig(name) || KeyingDiffers()) && KeyProfileBook.RefuseRigSwitch(this)) { return; }
            // The raw profile is written before TakePresetIntoUse, so ApplyPreset reads the new
            // values.
            _settings.SetPresetRaw(name, CurrentPresetValue());
            TakePresetIntoUse(name);
            MessageBox.Show(this, $"Profile '{name}' saved and in use.", "Profile", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        // Makes the profile the one in use and writes the keying and the LAN and SCU audio
        // selections, which sit outside the profile, with it.
        private void TakePresetIntoUse(string name)
        {
			// Set first, so the profile counts as the one in use for the keying written after it.
			_settings.LastPreset = name;
			_settings.ApplyPreset(name);
			WriteKeying();
			// Index 0 is stored as an empty value.
			_settings.Set("lan_audio", "speaker",
				_lanSpk.SelectedIndex > 0 ? _lanSpk.SelectedItem.ToString() : "");
			_settings.Set("lan_audio", "mic",
				_lanMic.SelectedIndex > 0 ? _lanMic.SelectedItem.ToString() : "");
			WriteScuAudio();
			Applied?.Invoke();
        }
    }
}
