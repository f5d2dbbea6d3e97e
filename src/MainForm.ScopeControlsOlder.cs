/*
 * Rebuilds every control around a radio's scope window from the features of the radio that is
 * connected. It disposes the previous strip and side panels and unhooks their handlers. It then
 * builds titled frames of chips and sliders for mode, filter, band, VFO, receive and transmit,
 * tone and meters, and places them into the side panels and the strip. Most chips send a change
 * through IcomLanControl.Request and work out the next value from the last one read into setShow.
 * The method ends by subscribing to setting and meter reads, starting a 200 ms timer and drawing
 * the first state, so it must run again whenever the radio changes.
 */
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Globalization;
using System.IO.Compression;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Windows.Forms;
using Microsoft.Win32;
using MySqlConnector;
using Newtonsoft.Json;
using ShackAssistant.Forms;
using ShackAssistant.Helpers;
using ShackAssistant.Helpers.IcomLan;

namespace ShackAssistant
{
public partial class MainForm
{
	/// <summary>
	/// Can run again on the same window. Each run tears down what the last run built, so handlers
	/// and controls do not pile up.
	/// </summary>
	private void BuildScopeExtras(ScopeWindow w)
	{
		FlowLayoutPanel strip = w.Extras;
		ReturnMemKeys();
		// The resize handler from the previous build is removed before a new one is added at the
		// end; without this, each rebuild would run Layout one more time per resize.
		if (_stripLay != null) strip.Resize -= _stripLay;
		// The three collections are copied with ToList first, because disposing a WinForms control
		// removes it from its parent's Controls collection while the loop would still be walking
		// it.
		foreach (Control dev in strip.Controls.Cast<Control>().Concat(w.Side.Controls.Cast<Control>())
			.Concat(w.SideRight.Controls.Cast<Control>()).ToList()) dev.Dispose();
		strip.Controls.Clear();
		w.Side.Controls.Clear();
		w.SideRight.Controls.Clear();
		DropScopeStripHooks();
		// The radio model is read once here, and the feature table taken from it decides which
		// chips exist below; a setting that IcomLanControl.Has rejects gets no control at all.
		_stripRadio = IcomLanScope.Caps.Radio;
		feat = RigFeatures.For(_stripRadio);
		font = new Font("Arial", 9f);
		frames = [];
		pops = [];
		List<Control> modeChips = [];
		foreach (
		int code in feat.Modes)
		{
			// codes[0] is the modulation to send. A second entry, when present, is the data mode
			// sent right after it.
			int[] codes = ModeCodes(code);
			Button chip = Chip(ModeName(code), ModeName(code) + " on the radio, keeping its filter.");
			chip.Click += (_, _) =>
			{
				// _mutedUi is raised before the requests. With tone lock on, it is left for
				// ApplyToneLock to deal with; otherwise it is lowered again at once.
				_mutedUi = true;
				IcomLanControl.Request(RigSetting.Modulation, codes[0]);
				if (codes.Length > 1) IcomLanControl.Request(RigSetting.DataMode, codes[1]);
				if (_toneLock) ApplyToneLock(); else _mutedUi = false;
			};
			_modeKeys.Add((chip, codes));
			modeChips.Add(chip);
		}
		List<Control> dataChips = [];
		if (IcomLanControl.Has(RigSetting.Data))
		{
			_btnData = Chip("DATA", "The data variant of LSB, USB, AM or FM (USB-D and so on) - the mod input for DATA is under MIC set.");
			// Toggles data mode for the modulation last read: a data mode goes to 0, any other to
			// 1. A click before any modulation has been read does nothing, as with every
			// TryGetValue guard in this method.
			_btnData.Click += (_, _) => { if (setShow.TryGetValue(RigSetting.Modulation, out int mode)) IcomLanControl.Request(RigSetting.DataMode, Data(mode) ? 0 : 1); };
			dataChips.Add(_btnData);
		}
		List<Control> filterChips = [];
		for (int fil = 1; fil <= 3; fil++)
		{
			// A copy of the loop counter is needed because a C# for loop shares one variable
			// across its iterations, so without it all three lambdas would see 4 after the loop.
			int filc = fil;
			Button chip = Chip("FIL" + fil, $"Filter {fil} of the mode the radio is in.");
			// The filter number is turned into the value to send by FilVal together with the
			// current mode.
			chip.Click += (_, _) => { if (setShow.TryGetValue(RigSetting.Modulation, out int mode)) IcomLanControl.Request(RigSetting.Filter, FilVal(mode, filc)); };
			_filterKeys.Add(chip);
			filterChips.Add(chip);
		}
		Frame("Mode", [.. modeChips.Concat(dataChips).Select(k => new Control[] { k })]);
		_lblWidth = FrameLabel("");
		_tbWidth = new TrackBar { AutoSize = false, Minimum = 0, Maximum = VolumeW, TickStyle = TickStyle.None, SmallChange = 1, LargeChange = 5 };
		// The width label shows the value that RigShown gives back for the slider position, not
		// the raw position.
		_tbWidth.ValueChanged += (_, _) => _lblWidth.Text = RigShown(RigSetting.Width, _tbWidth.Value.ToString());
		_scopeTips.Tip(_tbWidth, "The width of the selected filter. SSB, CW, RTTY and PSK: 50 Hz to 3.6 kHz; AM: 200 Hz to 10 kHz; FM and DV have fixed filters.");
		_btnShape = Chip("SHARP", "The shape of the selected filter: SHARP or SOFT.");
		// Shape flips between 0 and 1: 0 goes to 1, and any other read value goes to 0.
		_btnShape.Click += (_, _) => { if (setShow.TryGetValue(RigSetting.Shape, out int v)) IcomLanControl.Request(RigSetting.Shape, v == 0 ? 1 : 0); };
		Button? clrBtn = Chip("PBT-CLR", "Twin PBT back to the middle.");
		clrBtn.Click += (_, _) =>
		{
			// Both passband tuning controls get 128, which the tooltip calls the middle.
			IcomLanControl.Request(RigSetting.PbtIn, 128);
			IcomLanControl.Request(RigSetting.PbtOut, 128);
		};
		_lblPbtIn = FrameLabel("-128");
		_lblPbtOut = FrameLabel("-128");
		_tbPbtIn = StripSlider(RigSetting.PbtIn, _lblPbtIn);
		_tbPbtOut = StripSlider(RigSetting.PbtOut, _lblPbtOut);
		// StripFrame can return null, so the PBT frame is only added to the filter row when it
		// exists.
		Control? pbtFrame = StripFrame("PBT", "Twin PBT, inner and outer, and PBT-CLR.", [[RowLabel("PBT in"), _tbPbtIn, _lblPbtIn],
			[RowLabel("PBT out"), _tbPbtOut, _lblPbtOut],
			[clrBtn]]);
		List<Control> filter = [_btnShape];
		if (pbtFrame != null) filter.Add(pbtFrame);
		filter.Add(TogChip(RigSetting.AutoNotch, "AN", "Auto notch on/off."));
		filter.Add(TogChip(RigSetting.ManualNotch, "MN", "Manual notch on/off."));
		Frame("Filter", [filterChips.ToArray(), [RowLabel("Width"), _tbWidth, _lblWidth], [.. filter]]);
		List<Control> bandChips = [];
		foreach (ScopeBand band in BandsFor(_stripRadio))
		{
			Button chip = Chip(band.Label, "The " + band.Label + " MHz band, where the radio was last on it.");
			chip.Click += (_, _) =>
			{
				SetScopeButton(_scopeBtn);
				// A band chip selects the scope button, asks for a scope set up between the band's
				// low and high edges, and stores the call sign text under the band's key.
				Request(ScopeSetup(band.Lo, band.Hi));
				_mem.Set(band.Key, txtCall.Text);
			};
			_bandKeys.Add((chip, band));
			bandChips.Add(chip);
		}
		Frame("Band", [.. bandChips.Select(k => new Control[] { k })]);
		Control[] vfoAb = [], swap = [];
		Control[] mainSub = [], msSwap = [];
		if (IcomLanControl.Has(RigSetting.Vfo))
		{
			if (feat.VfoAB)
			{
				// The numbers passed to VfoChip are the values each chip sends for its action.
				vfoAb = [VfoChip("A", 0, "VFO A."), VfoChip("B", 1, "VFO B.")];
				swap = [VfoChip("A=B", 160, "VFO B gets the frequency and mode of A."), VfoChip("A⇄B", 176, "VFO A and B swap.")];
			}
			if (feat.MainSub)
			{
				mainSub = [VfoChip("MAIN", 208, "The main receiver."), VfoChip("SUB", 209, "The sub receiver.")];
				if (!feat.VfoAB)
					msSwap = [VfoChip("M=S", 177, "Sub gets the frequency and mode of main."), VfoChip("M⇄S", 176, "Main and sub swap.")];
			}
		}
		// On a radio with A/B VFOs, the first two rows are A/B and the swap keys, and main/sub
		// goes in a fourth row. Otherwise main/sub and their swap keys take the first two rows.
		// When the radio has no VFO setting, all of them stay empty.
		Control[] row1 = feat.VfoAB ? vfoAb : mainSub;
		Control[] row2 = feat.VfoAB ? swap : msSwap;
		Control[] bankRow = [];
		// The memory keys are only added when all five memory controls exist. The VFO key is put
		// in front of the first row, and the memory keys form a row of their own.
		if (_btnVfo != null && _btnMem != null && _btnMemDown != null && _lblMemCh != null && _btnMemUp != null)
		{
			foreach (Control? vk in new Control[] { _btnVfo, _btnMem, _btnMemDown, _btnMemUp })
				if (vk is Button vb) { vb.FlatAppearance.BorderSize = 1; vb.FlatAppearance.BorderColor = SystemColors.ControlDark; }
			row1 = [.. row1.Prepend(_btnVfo)];
			bankRow = [_btnMem, _btnMemDown, _btnMemUp];
			if (IcomLanScope.HasBanks)
			{
				_btnBank = Chip("Bank ▾", "The memory bank. Choosing one puts the radio in memory mode on its first channel in use; the mouse wheel steps through the banks.");
				ContextMenuStrip bankMenu = new();
				foreach (int letter in IcomLanScope.Banks)
				{
					// The bank number is copied so that each menu item's lambda requests its own
					// bank.
					int let = letter;
					ToolStripMenuItem item = new("Bank " + let.ToString("00", CultureInfo.InvariantCulture)) { Tag = let };
					item.Click += (_, _) => IcomLanScope.RequestBank(let);
					bankMenu.Items.Add(item);
				}
				bankMenu.Opening += (_, e) =>
				{
					int cur = IcomLanScope.Bank;
					// Each time the menu opens, only the item whose Tag equals the current bank is
					// checked. A negative current bank leaves every item unchecked.
					foreach (ToolStripItem item in bankMenu.Items) if (item is ToolStripMenuItem m) m.Checked = cur >= 0 && m.Tag is int t && t == cur;
				};
				// The menu is kept in _stripPops, apart from the panel controls disposed at the
				// top of each build.
				_stripPops.Add(bankMenu);
				Button? bankKey = _btnBank;
				bankKey.Click += (_, e) => bankMenu.Show(bankKey, new Point(0, bankKey.Height));
				bankKey.MouseWheel += BankWheel;
				bankRow = [.. bankRow.Append(_btnBank)];
				ShowBankKey();
			}
		}
		// SPLIT always ends the second row, even when that row has no other keys.
		row2 = [.. row2.Append(TogChip(RigSetting.Split, "SPLIT", "Split on/off."))];
		List<Control[]> vfoRows = [row1, row2, bankRow];
		if (feat.VfoAB) vfoRows.Add(mainSub);
		Frame("VFO", vfoRows.ToArray());
		_btnPreamp = Chip("P.AMP ▾", "The preamp - the steps this radio has.");
		_btnAtt = Chip("ATT ▾", "The attenuator - the steps this radio has.");
		_btnAgc = Chip("AGC-MID", "AGC: FAST, MID, SLOW in turn.");
		// AGC steps 1 to 2 to 3. Any other value, 3 included, goes back to 1, so FAST, MID and
		// SLOW come round in turn.
		_btnAgc.Click += (_, _) => { if (setShow.TryGetValue(RigSetting.AgcTimeConstant, out int v)) IcomLanControl.Request(RigSetting.AgcTimeConstant, v == 1 ? 2 : v == 2 ? 3 : 1); };
		// Preamp steps 0 to 1 to 2. Any other value goes back to 0.
		_btnPreamp.Click += (_, _) => { if (setShow.TryGetValue(RigSetting.Preamp, out int v)) IcomLanControl.Request(RigSetting.Preamp, v == 0 ? 1 : v == 1 ? 2 : 0); };
		// The attenuator moves to the first step in Att above the current value, and to 0 when
		// none is higher. With steps 0, 6, 12 and 18, a value of 12 goes to 18 and a value of 18
		// goes to 0.
		_btnAtt.Click += (_, _) => { if (setShow.TryGetValue(RigSetting.Attenuator, out int v)) IcomLanControl.Request(RigSetting.Attenuator, Att.FirstOrDefault(x => x > v, 0)); };
		List<Control> levels = [_btnPreamp, _btnAtt];
		if (IcomLanControl.Has(RigSetting.IpPlus))
			levels.Add(TogChip(RigSetting.IpPlus, "IP+", "IP Plus: better intermodulation at a little less sensitivity."));
		_lblRfGainX = FrameLabel("100%");
		_lblSquelchX = FrameLabel("100%");
		// The label is a whole-number percentage of VolumeW, with the remainder dropped by integer
		// division. A slider at half of VolumeW reads 50%.
		_tbRfGainX = StripSlider(v => _lblRfGainX.Text = v * 100 / VolumeW + "%", _lblRfGainX, "The radio's RF gain.");
		_tbSquelchX = StripSlider(v => _lblSquelchX.Text = v * 100 / VolumeW + "%", _lblSquelchX, "The radio's squelch.");
		Control[] receive = [.. levels, _btnAgc, TogChip(RigSetting.Nb, "NB", "Noise blanker on/off."), TogChip(RigSetting.Nr, "NR", "Noise reduction on/off.")];
		Control[][] rxRows = [StripVol(RigSetting.AfGain, "AF", "The radio's AF gain (volume)."), [RowLabel("RF gain"), _tbRfGainX, _lblRfGainX], [RowLabel("Squelch"), _tbSquelchX, _lblSquelchX]];
		Control? micFrame = StripFrame("MIC", "MIC set: the mod inputs, the MIC gain and the levels of the other inputs.", [
			ModIn(RigSetting.ModInput, "MOD", "Where the modulation comes from with DATA off.", false),
			ModIn(RigSetting.ModInput, "MOD", "Where the modulation comes from with DATA off.", true),
			ModIn(RigSetting.DataModInput, "DATA MOD", "Where the modulation comes from with DATA on.", false),
			ModIn(RigSetting.DataModInput, "DATA MOD", "Where the modulation comes from with DATA on.", true),
			StripVol(RigSetting.MicGain, "MIC gain", "The microphone gain."),
			StripVol(RigSetting.AccModLevel, "ACC level", "The modulation level of the ACC input."),
			StripVol(RigSetting.UsbModLevel, "USB level", "The modulation level of the USB input."),
			StripVol(RigSetting.LanModLevel, feat.LanName + " level", "The modulation level of the network audio.")]);
		List<Control> micFilled = [];
		if (micFrame != null) micFilled.Add(micFrame);
		Control[] pow = [.. StripVol(RigSetting.RfPower, "Power", "The radio's RF power.")];
		List<Control> afRow = new(), antKeys = new();
		if (IcomLanControl.Has(RigSetting.Antenna))
		{
			for (int antn = 0; antn < feat.Antennas; antn++)
			{
				// This copy is needed for the same reason as the filter loop: the for loop
				// variable is shared, so each antenna lambda needs its own value.
				int ant = antn;
				Button chip = Chip("ANT" + (antn + 1), $"Antenna connector {antn + 1}.");
				chip.Click += (_, _) => IcomLanControl.Request(RigSetting.Antenna, ant);
				_antKeys.Add((chip, ant));
				antKeys.Add(chip);
			}
			if (feat.RxAnt)
			{
				_btnRxAnt = Chip("RX-ANT", "Receive on the RX ANT input instead of the transmit antenna.");
				// RX-ANT flips on the last value read. A missing value counts as 0, so the first
				// click sends 1.
				_btnRxAnt.Click += (_, _) => IcomLanControl.Request(RigSetting.RxAntenna, setShow.GetValueOrDefault(RigSetting.RxAntenna) != 0 ? 0 : 1);
				antKeys.Add(_btnRxAnt);
			}
		}
		List<Control[]> txRows = [];
		if (antKeys.Count > 0) txRows.Add(antKeys.ToArray());
		if (IcomLanControl.Has(RigSetting.Tuner))
			txRows.Add([TogChip(RigSetting.Tuner, "TUNER", "The antenna tuner in or out. This never starts a tune - a tune transmits.")]);
		txRows.Add(pow);
		// The frame is titled Antenna when any antenna key was made, and TX when it holds only the
		// tuner and power.
		Frame(antKeys.Count > 0 ? "Antenna" : "TX", txRows.ToArray());
		afRow.AddRange(micFilled);
		// When the MIC frame exists, a Label tagged "gap" is put between the receive chips and it.
		Control[] leftNow = afRow.Count > 0 ? [.. receive.Append((Control)new Label { Tag = "gap" }), .. afRow] : receive;
		Frame("Receive / Transmit", [leftNow, rxRows.SelectMany(b => b).ToArray()]);
		if (IcomLanControl.Has(RigSetting.Tone))
		{
			List<Control> dupula = new();
			if (IcomLanControl.Has(RigSetting.Duplex))
				foreach ((string text, int dup, string tip) in new[] { ("SIMP", 0, "Simplex: transmit where you receive."), ("DUP-", 1, "Duplex minus: transmit below the receive frequency by the offset."), ("DUP+", 2, "Duplex plus: transmit above the receive frequency by the offset.") })
				{
					Button chip = Chip(text, tip);
					chip.Click += (_, _) => IcomLanControl.Request(RigSetting.Duplex, dup);
					_dupKeys.Add((chip, dup));
					dupula.Add(chip);
				}
			List<Control> toneModes = new();
			foreach ((string text, int mode, string tip) in new[] { ("OFF", 0, "No tone."), ("TONE", 1, "Send the repeater tone (CTCSS) with the transmission."), ("TSQL", 2, "Tone squelch: send the tone and open only on it.") })
			{
				Button? chip = Chip(text, tip);
				chip.Click += (_, _) =>
				{
					// The tone that is not chosen is switched off before the chosen one is
					// switched on. OFF sends only the two offs.
					if (mode != 1) IcomLanControl.Request(RigSetting.Tone, 0);
					if (mode != 2) IcomLanControl.Request(RigSetting.Tsql, 0);            // so TONE and TSQL are never on together
					if (mode == 1) IcomLanControl.Request(RigSetting.Tone, 1);
					if (mode == 2) IcomLanControl.Request(RigSetting.Tsql, 1);
				};
				_toneKeys.Add((chip, mode));
				toneModes.Add(chip);
			}
			_btnToneFreq = ToneChip(RigSetting.ToneFreq, "Tone", "The repeater tone (CTCSS) that is sent.");
			_btnTsqlFreq = ToneChip(RigSetting.TsqlFreq, "TSQL", "The tone the tone squelch opens on.");
			Frame(dupula.Count > 0 ? "Duplex / Tone" : "Tone", [dupula.ToArray(), toneModes.ToArray(), [_btnToneFreq, _btnTsqlFreq]]);
		}
		// The bar overlay and the S-meter are children of the scope. The scope's Invalidated
		// handler repaints an overlay whenever the area being redrawn touches the overlay's
		// bounds, so the scope's own painting cannot leave it hidden.
		_txBars = new TxBarsOverlay { BackColor = Color.Transparent, Size = new Size(Px(210), Px(60)) };   // drawn over the scope
		_txBars.SetPo(0, feat.PowerUnit == "W" ? "0.0 W" : "0%");
		_txBars.SetAlc(0, "0%");
		_scopeTips.Tip(_txBars, "Power out (red from 100%) and ALC (keep it left of the mark).");
		if (_scope != null)
		{
			_txBars.Parent = _scope;
			_txBars.BringToFront();
			TxBarsOverlay bars = _txBars;
			// The lambda holds the local copy rather than the field, and checks IsDisposed and
			// Visible first, so it is a no-op once that overlay has been disposed by a later
			// build.
			_txBarsRepaint = (_, _) => { if (!bars.IsDisposed && bars.Visible) bars.Invalidate(); };
			_scope.Invalidated += (_, e) => { if (e.InvalidRect.IntersectsWith(bars.Bounds)) bars.Invalidate(); };
		}
		_sDial = new SMeterDial { Overlay = true, BackColor = Color.Transparent, Size = new Size(Px(190), Px(84)) };    // the S-meter
		_scopeTips.Tip(_sDial, "The S-meter: S1..S9, then +10..+60 dB in red. The bright segment holds the peak.");
		if (_scope != null)
		{
			_sDial.Parent = _scope;
			_sDial.BringToFront();
			SMeterDial dial = _sDial;
			_sDialRepaint = (_, _) => { if (!dial.IsDisposed && dial.Visible) dial.Invalidate(); };
			_scope.Invalidated += (_, e) => { if (e.InvalidRect.IntersectsWith(dial.Bounds)) dial.Invalidate(); };
		}
		_txtRigFreq = new TextBox { Text = "-", Font = new Font("Consolas", 12f, FontStyle.Bold), TextAlign = HorizontalAlignment.Center, BorderStyle = BorderStyle.FixedSingle };
		_txtRigFreq.KeyDown += (_, e) =>
		{
			// Only Enter with text that HzOf can parse is handled. Every other key goes through to
			// the text box as normal.
			if (e.KeyCode != Keys.Enter || !HzOf(_txtRigFreq.Text, out int hz)) return;
			e.SuppressKeyPress = true; e.Handled = true;
			// Enter is swallowed before this range check, so a frequency below 30,000 Hz or above
			// 75,000,000 Hz is dropped without a message and stays in the box.
			if (hz is < 30000 or > 75000000) return;
			IcomLanControl.Request(RigSetting.FreqA, hz);
		};
		// Entering the box colours it with the value FloatColor gives for _rigGate. The VFO
		// property is read and its value thrown away.
		_txtRigFreq.Enter += (_, _) => { _txtRigFreq.BackColor = FloatColor(ref _rigGate); VfoHz _ = IcomLanScope.Vfo; };
		// Leaving the box sets both _hzDirty and _rigGate to zero, redraws the VFO label, restores
		// white and shows the radio's frequency again.
		_txtRigFreq.Leave += (_, _) => { _hzDirty = _rigGate = 0; _lblVfoMine.Text = VfoMine(); _txtRigFreq.BackColor = Color.White; ShowRigFreq(false); };
		Font tag = new("Arial", 10f, FontStyle.Bold);
		_lblVfoMine = new Label { Text = "", AutoSize = false, Font = tag, TextAlign = ContentAlignment.MiddleRight, ForeColor = Color.FromArgb(0, 90, 120) };
		_lblVfoOther = new Label { Text = "", AutoSize = false, Font = tag, TextAlign = ContentAlignment.MiddleRight, ForeColor = Color.FromArgb(0, 90, 120) };
		_txtOther = new TextBox { Text = "", Font = _txtRigFreq.Font, TextAlign = HorizontalAlignment.Center, BorderStyle = BorderStyle.FixedSingle, Enabled = false, TabStop = false };   // the other VFO's frequency (MEM: the channel's); read-only
		_scopeTips.Tip(_lblVfoOther, "The other VFO (B, or the sub receiver) - or the memory channel, in memory mode.");
		_scopeTips.Tip(_lblVfoMine, "Which VFO the frequency is - MEM in memory mode.");
		_scopeTips.Tip(_txtRigFreq, "The frequency the radio is on (MHz.kHz.Hz). Type one and press Enter to tune: 14.074, 14074 (kHz), 14.074.250 or 14,074.");
		WideFrame("Meters", [[_lblVfoMine, _txtRigFreq, _lblVfoOther, _txtOther]]);
		_btnScopeOn = Chip("Scope ON", "Stops and starts the radio sending its scope - off saves data on WiFi.");
		_btnScopeOn.Click += (_, _) => { if (setShow.TryGetValue(RigSetting.ScopeOutput, out int v)) IcomLanControl.Request(RigSetting.ScopeOutput, v == 1 ? 0 : 1); };
		_btnScopeFixed = Chip("CENTER", "Center or fixed: the scope around the frequency, or between fixed edges.");
		_btnScopeFixed.Click += (_, _) => { if (setShow.TryGetValue(RigSetting.ScopeMode, out int v)) IcomLanControl.Request(RigSetting.ScopeMode, v == 0 ? 1 : 0); };
		_nudRef = new NumericUpDown { Font = font, Minimum = -20m, Maximum = 20m, Increment = 0.5m, DecimalPlaces = 1 };
		((UpDownBase)_nudRef).TextAlign = HorizontalAlignment.Right;
		// The reference level is stored in tenths of a dB under the _refBusy lock before Request
		// is called: 2.5 dB gives 25 and -20 dB gives -200.
		_nudRef.ValueChanged += (_, _) => { lock (_refBusy) _refSetNext = (int)Math.Round(_nudRef.Value * 10); Request(); };
		_scopeTips.Tip(_nudRef, "The scope's reference level, -20 to +20 dB in 0.5 dB steps.");
		_btnVbw = Chip("VBW NAR", "Video bandwidth: narrow or wide.");
		_btnVbw.Click += (_, _) => { if (setShow.TryGetValue(RigSetting.ScopeVbw, out int v)) IcomLanControl.Request(RigSetting.ScopeVbw, v == 0 ? 1 : 0); };
		Label refLabel = new() { Text = "REF", AutoSize = false, TextAlign = ContentAlignment.MiddleRight };
		// These header keys go into _scopeBlock rather than the strip, and are recorded in
		// _hdrScopeKeys.
		foreach (Control c in new Control[] { _btnScopeOn, _btnScopeFixed, _btnVbw, TogChip(RigSetting.ScopeHold, "HOLD", "Holds the scope picture."), refLabel, _nudRef })
		{
			c.Font = new Font("Arial", 9f);
			if (c is Button sb) sb.FlatAppearance.BorderSize = 0;
			_scopeBlock.Controls.Add(c);
			c.BringToFront();
			_hdrScopeKeys.Add(c);
		}
		_btnScopePtt = new Button { Text = "PTT", Font = new Font("Arial", 16f, FontStyle.Bold), TabStop = false, FlatStyle = FlatStyle.Flat, UseVisualStyleBackColor = false, BackColor = PttIdle, ForeColor = Color.White };
		_btnScopePtt.Click += (_, _) => PttClick();
		_scopeTips.Tip(_btnScopePtt, "Keys the transmitter over the DVK line, like the <PTT> tag of a message key. Over Icom LAN the chosen microphone goes live with it. Click again, or Esc in the main window, to receive.");
		sideFrames = ["Mode", "Band"];            // the two frames either side of the scope
		// Frames are placed by title: Mode into the left side panel, Band into the right one, and
		// all others into the strip, in the order they were built.
		foreach ((Control frame, List<Control[]> rows, bool uhfOnly) in frames)
			(frame.Text == "Mode" ? w.Side : frame.Text == "Band" ? w.SideRight : w.Extras).Controls.Add(frame);
		strip.Controls.Add(_btnScopePtt);
		PutVolumeInStrip(w);
		_lblRxInd = IndicatorLabel("RX");
		_lblTxInd = IndicatorLabel("TX");
		_scopeTips.Tip(_lblRxInd, "Green while the radio receives.");
		_scopeTips.Tip(_lblTxInd, "Red while the radio transmits - from PTT here, a rigctld client (WSJT-X), or the power meter.");
		strip.Controls.Add(_lblRxInd);
		strip.Controls.Add(_lblTxInd);
		UITheme.Apply(strip);
		ShowRxTx();                       // the indicators are newly made - draw their state
		// laying is cleared before the resize hook is added and Layout is called for the first
		// time.
		laying = false;
		_stripLay = (_, _) => Layout();
		strip.Resize += _stripLay;
		Layout();
		// When the window has no handle yet, a one-shot handler lays the strip out again once the
		// handle exists. It removes itself first, so it runs only once.
		if (!w.IsHandleCreated) { void once(object? _, EventArgs __) { w.HandleCreated -= once; Layout(); }; w.HandleCreated += once; }
		// Every setting read is stored in setShow before IcomLanSet shows it, and the click
		// handlers above read their current values from setShow. Both handlers are kept in fields,
		// not as bare lambdas.
		_onSetting = (s, v) => { setShow[s] = v; IcomLanSet(s, v); };
		IcomLanControl.Read += _onSetting;
		_onMeter = (m, v) => MeterShow(m, v);
		IcomLanControl.MeterRead += _onMeter;
		// The rig timer ticks five times a second on the UI thread and calls RigTimerTick.
		_rigTimer = new System.Windows.Forms.Timer { Interval = 200 };
		_rigTimer.Tick += (_, _) => RigTimerTick();
		_rigTimer.Start();
		ShowRigSettings();
		ShowScopePtt();
		// The cached shown frequency is emptied before ShowRigFreq fills the newly made text box.
		_rigFreqShown = "";
		ShowRigFreq(false);
		LayoutScopeHeader();
	}
}
}
