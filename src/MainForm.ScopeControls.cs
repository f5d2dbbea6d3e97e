/*
 * Builds the radio's control strip around a scope window and keeps it laid out and in step with
 * the radio. BuildScopeExtras disposes the previous controls, then makes keys, sliders and
 * drop-downs only for the settings the radio reports through IcomLanControl.Has and its
 * RigFeatures. Local functions collect these controls into titled frames, which are recorded in
 * one list. LayScopeStrip reruns on every strip resize and once more when the window gets its
 * handle; it puts Mode and Band in the side columns and the other frames in centred rows, then
 * sets the window's minimum size and the strip's height. Presses go out as IcomLanControl
 * requests; readings come back through the Read and MeterRead events, marshalled to the UI thread,
 * while a 200 ms timer refreshes the display and polls the radio.
 */
using System.Globalization;
using System.Linq;
using ShackAssistant.Forms;
using ShackAssistant.Helpers;
using ShackAssistant.Helpers.IcomLan;

namespace ShackAssistant;

public partial class MainForm
{
    /// <summary>The radio's extra controls: mode, band and VFO selectors, filter, notch, RIT and XIT, preamp,
    /// attenuator and AGC, main receive, the transmit block (power, tuner, antenna) and the tone block.</summary>
    void BuildScopeExtras(ScopeWindow w)
    {
        // The window must already have its Extras panel; the null-forgiving operator skips the
        // check.
        var strip = w.Extras!;
        ReturnMemKeys();

        // Each build hooks a new layout handler (see below), so the previous one is unhooked
        // first; otherwise every resize would run the layouts of all earlier builds and keep their
        // closures alive.
        if (_stripLay != null) strip.Resize -= _stripLay;
        // The list is copied with ToList before disposing, because disposing a WinForms child
        // removes it from its parent's Controls collection, which would upset a loop over the live
        // collection.
        foreach (var c in strip.Controls.Cast<Control>().Concat(w.Side.Controls.Cast<Control>()).Concat(w.SideRight.Controls.Cast<Control>()).ToList())
            c.Dispose();                                            // rebuilt on every build
        strip.Controls.Clear();
        w.Side.Controls.Clear();
        w.SideRight.Controls.Clear();
        DropScopeStripHooks();
        // The radio model is recorded for the strip, and its feature set decides which keys exist
        // below.
        _stripRadio = IcomLanScope.Caps.Radio;
        var feat = RigFeatures.For(_stripRadio);
        // One font is shared by most of the strip's controls; the local helpers below capture it.
        var font = new Font("Arial", 9f);
        // frames holds each frame with its non-empty rows and whether GroupRight made it (no drawn
        // title); pops holds each drop-down panel made by Side. LayScopeStrip sizes and places
        // both.
        var frames = new List<(Control lo, List<Control[]> rows, bool right)>();
        var pops = new List<(Panel panel, ToolStripControlHost host, List<Control[]> rows)>();

        // -- Mode --
        var modes = new List<Control>();
        // One key per mode the radio offers. A click sends only the first code of the mode's code
        // array, while _modeKeys keeps the whole array with the key.
        foreach (int code in feat.Modes)
        {
            int[] codes = ModeCodes(code);
            var b = MakeScopeButton(ModeName(code), ModeName(code) + " on the radio, keeping its filter.");
            b.Click += (_, _) => SetRigMode(codes[0]);
            _modeKeys.Add((b, codes));
            modes.Add(b);
        }
        var modeRow = new List<Control>(modes);
        Control? dataBtn = null;
        // DATA appears only when the radio has the Data setting; the key is also kept in _btnData.
        if (IcomLanControl.Has(RigSetting.Data))
        {
            dataBtn = _btnData = MakeScopeButton("DATA", "The data variant of LSB, USB, AM or FM (USB-D and so on) - the mod input for DATA is under MIC set.");
            dataBtn.Click += (_, _) => RigDataToggle();
            modeRow.Add(dataBtn);
        }
        var filters = new List<Control>();
        // FIL1 to FIL3. The copy f is needed because a for-loop variable is shared by all
        // iterations; without it every closure would see the final value 4 and request filter 4.
        for (int fil = 1; fil <= 3; fil++)
        {
            int f = fil;
            var fb = MakeScopeButton("FIL" + fil, $"Filter {fil} of the mode the radio is in.");
            fb.Click += (_, _) =>
            {
                // After asking for the filter, ShowRigSettings refreshes the strip's display of
                // the settings.
                IcomLanControl.Request(RigSetting.Filter, f);
                ShowRigSettings();
            };
            _filterKeys.Add(fb);
            filters.Add(fb);
        }
        // Every mode key gets its own row, so the Mode frame is one key wide and stacks down the
        // left side column.
        Group("Mode", modeRow.Select(k => new[] { k }).ToArray());

        _lblWidth = Small("");
        // The slider holds a width index from 0 to 40, not Hz; WidthHz turns the index into Hz for
        // the current mode.
        _tbWidth = new TrackBar { AutoSize = false, Minimum = 0, Maximum = 40, TickStyle = TickStyle.None, SmallChange = 1, LargeChange = 5 };
        _tbWidth.ValueChanged += (_, _) =>
        {
            // The mode reading keeps the mode in its high byte and the filter in its low byte
            // (RigDataToggle masks the low byte with 0xff), so a reading of 0x0302 gives mode 3.
            // With no reading, mode 1 is used.
            int mode = TryGetRig(RigSetting.Mode, out int mv) ? mv >> 8 : 1;
            _lblWidth.Text = IcomLanControl.WidthText(IcomLanControl.WidthHz(_tbWidth.Value, mode));
            // While _rxFilling is set the label still follows the slider, but no width request is
            // sent back to the radio.
            if (!_rxFilling) IcomLanControl.Request(RigSetting.Width, _tbWidth.Value);
        };
        _scopeTips.Tip(_tbWidth, "The width of the selected filter. SSB, CW, RTTY and PSK: 50 Hz to 3.6 kHz; AM: 200 Hz to 10 kHz; FM and DV have fixed filters.");
        _btnShape = MakeScopeButton("SHARP", "The shape of the selected filter: SHARP or SOFT.");
        // Toggles the shape: a reported 1 sends 0; a reported 0 or no reading at all sends 1.
        _btnShape.Click += (_, _) => IcomLanControl.Request(RigSetting.Shape, TryGetRig(RigSetting.Shape, out int sh) && sh == 1 ? 0 : 1);
        var pbtClr = MakeScopeButton("PBT-CLR", "Twin PBT back to the middle.");
        // 128 is the middle of the 0-255 PBT range, so both passband shifts are set back to none.
        pbtClr.Click += (_, _) => { IcomLanControl.Request(RigSetting.PbtIn, 128); IcomLanControl.Request(RigSetting.PbtOut, 128); };
        _lblPbtIn = Small("-128");
        _lblPbtOut = Small("-128");
        // ScopeTrack returns null when the radio lacks that PBT setting; the null then sits in a
        // row passed to Side, which gives no PBT key at all, so pbt may be null.
        _tbPbtIn = ScopeTrack(RigSetting.PbtIn, _lblPbtIn);
        _tbPbtOut = ScopeTrack(RigSetting.PbtOut, _lblPbtOut);
        var pbt = Side("PBT", "Twin PBT, inner and outer, and PBT-CLR.",
            new Control[] { Label("PBT in"), _tbPbtIn, _lblPbtIn }, new Control[] { Label("PBT out"), _tbPbtOut, _lblPbtOut }, new Control[] { pbtClr });
        // The notch row collects the shape key, the PBT drop-down key and the AN and MN toggles,
        // each only if it exists.
        var notches = new List<Control> { _btnShape };
        if (pbt != null) notches.Add(pbt);
        if (IcomLanControl.Has(RigSetting.AutoNotch)) notches.Add(OnOff(RigSetting.AutoNotch, "AN", "Auto notch on/off."));
        if (IcomLanControl.Has(RigSetting.ManualNotch)) notches.Add(OnOff(RigSetting.ManualNotch, "MN", "Manual notch on/off."));
        // With a width setting the Filter frame has three rows: the FIL keys, the width slider
        // with its readout, and the notch row.
        if (IcomLanControl.Has(RigSetting.Width))
            Group("Filter", filters.ToArray(), new Control[] { Label("Width"), _tbWidth, _lblWidth }, notches.ToArray());
        else
        {
            // No width on this radio - the notch settings still have a home of their own
            var nb = notches.Where(c => c != _btnShape && c != pbt).ToArray();
            // If neither AN nor MN exists, nb is empty and no Notch frame is made.
            if (nb.Length > 0) Group("Notch", nb);
        }

        var bands = new List<Control>();
        // BandsFor lists this radio's bands; each key remembers its band in _bandKeys.
        foreach (var band in BandsFor(_stripRadio))
        {
            var b = MakeScopeButton(band.Label, "The " + band.Label + " MHz band, where the radio was last on it.");
            b.Click += (_, _) => GoToBand(band);
            _bandKeys.Add((b, band));
            bands.Add(b);
        }
        Group("Band", bands.Select(k => new[] { k }).ToArray());
        // All four rows start empty; an empty row drops out when its frame is built, so a radio
        // without the Vfo setting gets none of these keys.
        Control[] vfoAB = Array.Empty<Control>(), mvs = Array.Empty<Control>(), memEx = Array.Empty<Control>(), swap = Array.Empty<Control>();
        if (IcomLanControl.Has(RigSetting.Vfo))
        {
            // A/B radios get A and B plus A=B and A⇄B; main/sub radios get MAIN and SUB, and get
            // M=S and M⇄S only when they have no A/B. Each key sends its own value to the Vfo
            // setting.
            if (feat.VfoAB) vfoAB = new Control[] { RigVfoKey("A", 0, "VFO A."), RigVfoKey("B", 1, "VFO B.") };
            if (feat.VfoAB) swap = new Control[] { RigVfoKey("A=B", 0xa0, "VFO B gets the frequency and mode of A."), RigVfoKey("A⇄B", 0xb0, "VFO A and B swap.") };
            if (feat.MainSub) mvs = new Control[] { RigVfoKey("MAIN", 0xd0, "The main receiver."), RigVfoKey("SUB", 0xd1, "The sub receiver.") };
            if (feat.MainSub && !feat.VfoAB) memEx = new Control[] { RigVfoKey("M=S", 0xb1, "Sub gets the frequency and mode of main."), RigVfoKey("M⇄S", 0xb0, "Main and sub swap.") };
        }
        // The first row holds the VFO choice and the second the transfer keys; a radio with both
        // A/B and main/sub still gets MAIN and SUB, as a fourth row added below.
        var moveRow = feat.VfoAB ? vfoAB : mvs;
        var xferRow = feat.VfoAB ? swap : memEx;
        Control[] memRow = Array.Empty<Control>();
        // The VFO and memory keys are made outside this method; they join the VFO frame only when
        // all five are present. Their flat borders are set to match the keys made here.
        if (_btnVfo != null && _btnMem != null && _btnMemDown != null && _lblMemCh != null && _btnMemUp != null)
        {
            foreach (Control pk in new Control[] { _btnVfo, _btnMem, _btnMemDown, _btnMemUp })
                if (pk is Button pb) { pb.FlatAppearance.BorderSize = 1; pb.FlatAppearance.BorderColor = SystemColors.ControlDark; }
            // The VFO key leads the first row, and the memory keys form a row of their own.
            moveRow = moveRow.Prepend(_btnVfo).ToArray();
            memRow = new Control[] { _btnMem, _btnMemDown, _btnMemUp };
            if (IcomLanScope.HasBanks)
            {
                // The bank key shows only on radios with memory banks; a click opens a menu of the
                // banks.
                _btnBank = MakeScopeButton("Bank ▾", "The memory bank. Choosing one puts the radio in memory mode on its first channel in use; the mouse wheel steps through the banks.");
                var bankMenu = new ContextMenuStrip();
                foreach (int b in IcomLanScope.Banks)
                {
                    int bank = b;
                    // The "00" format pads the number, so bank 5 reads "Bank 05"; the Tag keeps
                    // the bank as an int for the check mark.
                    var item = new ToolStripMenuItem("Bank " + bank.ToString("00", CultureInfo.InvariantCulture)) { Tag = bank };
                    item.Click += (_, _) => IcomLanScope.RequestBank(bank);
                    bankMenu.Items.Add(item);
                }
                // The check mark is set each time the menu opens, from _memBank, so it follows the
                // bank the radio last reported.
                bankMenu.Opening += (_, _) =>
                {
                    foreach (ToolStripMenuItem item in bankMenu.Items)
                        item.Checked = item.Tag is int b && b == _memBank;
                };
                _stripPops.Add(bankMenu);
                var bankKey = _btnBank;
                bankKey.Click += (_, _) => bankMenu.Show(strip, new Point(bankKey.Left, bankKey.Bottom));
                // Wheel up (positive delta) steps to the previous bank and wheel down to the next;
                // RigBankStep wraps at both ends.
                bankKey.MouseWheel += (_, e) => RigBankStep(e.Delta > 0 ? -1 : 1);
                memRow = memRow.Append(_btnBank).ToArray();
                ShowBankKey();
            }
        }
        // SPLIT joins the end of the transfer row.
        if (IcomLanControl.Has(RigSetting.Split))
            xferRow = xferRow.Append(OnOff(RigSetting.Split, "SPLIT", "Split on/off.")).ToArray();
        // Row order in the VFO frame: choice keys, transfer keys and SPLIT, memory keys, then
        // MAIN/SUB for radios with both.
        var vfoRows = new List<Control[]> { moveRow, xferRow, memRow };
        if (feat.VfoAB) vfoRows.Add(mvs);
        Group("VFO", vfoRows.ToArray());

        // RIT, XIT and their offset
        _nudRit = null;                                                        // the window is rebuilt every open - drop any leftover reference
        // The RIT / XIT frame exists only when the radio has at least one of the two.
        if (IcomLanControl.Has(RigSetting.Rit) || IcomLanControl.Has(RigSetting.Xit))
        {
            var onOff = new List<Control>();
            if (IcomLanControl.Has(RigSetting.Rit)) onOff.Add(OnOff(RigSetting.Rit, "RIT", "RIT: receive off the frequency by the offset; transmit stays where it is."));
            if (IcomLanControl.Has(RigSetting.Xit)) onOff.Add(OnOff(RigSetting.Xit, "XIT", "XIT: transmit off the frequency by the offset; receive stays where it is."));
            Control[] offset = Array.Empty<Control>();
            if (IcomLanControl.Has(RigSetting.RitFreq))
            {
                var clr = MakeScopeButton("CLR", "The RIT/XIT offset back to 0.");
                clr.Click += (_, _) => IcomLanControl.Request(RigSetting.RitFreq, 0);
                onOff.Add(clr);
                // The offset runs from -9990 to +9990 Hz in 10 Hz steps; each change of the value
                // is sent as whole Hz.
                var nud = new NumericUpDown { Font = font, Minimum = -9990, Maximum = 9990, Increment = 10 };
                nud.TextAlign = HorizontalAlignment.Right;
                nud.ValueChanged += (_, _) => IcomLanControl.Request(RigSetting.RitFreq, (int)nud.Value);
                _scopeTips.Tip(nud, "The RIT/XIT offset in Hz, -9990 to +9990.");
                _nudRit = nud;
                offset = new Control[] { Label("Offset Hz"), nud };
            }
            // Without the offset setting the second row is empty and drops out, leaving only the
            // RIT and XIT toggles.
            Group("RIT / XIT", onOff.ToArray(), offset);
        }

        // Receive setup - preamp, attenuator, AGC, NB, NR, and the gain and squelch sliders.
        _btnPreamp = MakeScopeButton("P.AMP ▾", "The preamp - the steps this radio has.");
        _btnAtt = MakeScopeButton("ATT ▾", "The attenuator - the steps this radio has.");
        _btnAgc = MakeScopeButton("AGC-MID", "AGC: FAST, MID, SLOW in turn.");
        // Cycles the AGC through the codes 1, 2 and 3: agc % 3 + 1 turns 1 into 2, 2 into 3 and 3
        // into 1. With no reading it sends 2.
        _btnAgc.Click += (_, _) => IcomLanControl.Request(RigSetting.Agc, TryGetRig(RigSetting.Agc, out int agc) ? agc % 3 + 1 : 2);
        // The menu field is read through a lambda at click time, after BuildStepMenus has made the
        // menu, rather than whatever the field held when the handler was attached.
        _btnPreamp.Click += (_, _) => RigPopup(() => _preampMenu, _btnPreamp);
        _btnAtt.Click += (_, _) => RigPopup(() => _attMenu, _btnAtt);
        var recv = new List<Control> { _btnPreamp, _btnAtt };
        if (IcomLanControl.Has(RigSetting.IpPlus)) recv.Add(OnOff(RigSetting.IpPlus, "IP+", "IP Plus: better intermodulation at a little less sensitivity."));
        _lblRfGainX = Small("100%");
        _lblSquelchX = Small("100%");
        // RF gain and squelch go through RequestLevel and are mirrored by MirrorLevel, not through
        // IcomLanControl.Request, and are not listed in _rigBars.
        _tbRfGainX = ScopeBar(v => { IcomLanScope.RequestLevel(RxLevel.RfGain, v); MirrorLevel(RxLevel.RfGain, v); }, _lblRfGainX, "The radio's RF gain.");
        _tbSquelchX = ScopeBar(v => { IcomLanScope.RequestLevel(RxLevel.Squelch, v); MirrorLevel(RxLevel.Squelch, v); }, _lblSquelchX, "The radio's squelch.");
        if (IcomLanControl.Has(RigSetting.Agc)) recv.Add(_btnAgc);
        if (IcomLanControl.Has(RigSetting.Nb)) recv.Add(OnOff(RigSetting.Nb, "NB", "Noise blanker on/off."));
        if (IcomLanControl.Has(RigSetting.Nr)) recv.Add(OnOff(RigSetting.Nr, "NR", "Noise reduction on/off."));
        _btnRoof = null;
        // The roofing key needs both the setting and a non-empty list of roofing filters for this
        // radio; the pattern also binds that list to roofings.
        if (IcomLanControl.Has(RigSetting.Roofing) && feat.Roofings is { Length: > 0 } roofings)
        {
            var roofKey = MakeScopeButton("R.FIL ▾", "The roofing filter: the narrow filter right after the first mixer. An optional one the radio does not have is refused.");
            var roofMenu = new ContextMenuStrip();
            foreach (var (name, code) in roofings)
            {
                var item = new ToolStripMenuItem(name) { Tag = code };
                item.Click += (_, _) => IcomLanControl.Request(RigSetting.Roofing, code);
                roofMenu.Items.Add(item);
            }
            // The reported roofing filter is checked each time the menu opens; with no reading, no
            // item is checked.
            roofMenu.Opening += (_, _) =>
            {
                foreach (ToolStripMenuItem item in roofMenu.Items)
                    if (item.Tag is int code) item.Checked = TryGetRig(RigSetting.Roofing, out int roof) && code == roof;
            };
            _stripPops.Add(roofMenu);
            // The menu opens just under the key, in the key's own coordinates.
            roofKey.Click += (_, _) => roofMenu.Show(roofKey, new Point(0, roofKey.Height));
            _btnRoof = roofKey;
            recv.Add(roofKey);
        }
        var recvKeys = recv.ToArray();
        // The AF row is empty when the radio lacks AF gain; the three slider rows are later
        // flattened into one row.
        var recvRows = new[] { Bar(RigSetting.AfGain, "AF", "The radio's AF gain (volume)."), new Control[] { Label("RF gain"), _tbRfGainX, _lblRfGainX }, new Control[] { Label("Squelch"), _tbSquelchX, _lblSquelchX } };

        // Modulation setup - MIC set: the mod inputs, the MIC gain and the levels of the other inputs.
        var micKey = Side("MIC", "MIC set: the mod inputs, the MIC gain and the levels of the other inputs.",
            OptionList(RigSetting.ModInput, "MOD", "Where the modulation comes from with DATA off.", false),
            OptionList(RigSetting.ModInput, "MOD", "Where the modulation comes from with DATA off.", true),
            OptionList(RigSetting.DataModInput, "DATA MOD", "Where the modulation comes from with DATA on.", false),
            OptionList(RigSetting.DataModInput, "DATA MOD", "Where the modulation comes from with DATA on.", true),
            Bar(RigSetting.MicGain, "MIC gain", "The microphone gain."),
            Bar(RigSetting.AccModLevel, feat.AccLevelName + " level", "The modulation level of the " + feat.AccLevelName + " input."),
            Bar(RigSetting.UsbModLevel, feat.UsbLevelName + " level", "The modulation level of the " + feat.UsbLevelName + " input."),
            Bar(RigSetting.LanModLevel, feat.LanName + " level", "The modulation level of the network audio."));
        // Side returns null only for a null row or when every row is empty; Bar and OptionList
        // return empty arrays rather than null, so the MIC key exists whenever at least one of its
        // rows has content.
        var mic = new List<Control>();
        if (micKey != null) mic.Add(micKey);

        // Antenna, tuner, and the power block
        var ant = Bar(RigSetting.RfPower, "Power", "The radio's RF power.");
        // The tx list receives the MIC key further down, to share a panel with the receive keys.
        var tx = new List<Control>();
        var antKeys = new List<Control>();
        if (IcomLanControl.Has(RigSetting.Antenna))
        {
            // Keys ANT1 to ANTn send a zero-based connector index, so ANT1 sends 0; a keeps a copy
            // of the loop variable for the closure.
            for (int ai = 0; ai < feat.Antennas; ai++)
            {
                int a = ai;
                var ab = MakeScopeButton("ANT" + (ai + 1), $"Antenna connector {ai + 1}.");
                ab.Click += (_, _) => IcomLanControl.Request(RigSetting.Antenna, a);
                _antKeys.Add((ab, a));
                antKeys.Add(ab);
            }
            if (feat.RxAnt)
            {
                _btnRxAnt = MakeScopeButton("RX-ANT", "Receive on the RX ANT input instead of the transmit antenna.");
                // Reads bit 0 of the reported Antenna setting: set means RX-ANT is on, so the
                // press sends 0; clear or no reading sends 1.
                _btnRxAnt.Click += (_, _) => IcomLanControl.Request(RigSetting.RxAntenna, TryGetRig(RigSetting.Antenna, out int an) && (an & 0x01) == 0x01 ? 0 : 1);
                antKeys.Add(_btnRxAnt);
            }
        }
        var txRows = new List<Control[]>();
        // Rows: antenna keys, tuner, power. The frame is titled Antenna when there are antenna
        // keys and TX otherwise, and LayScopeStrip looks for both titles.
        if (antKeys.Count > 0) txRows.Add(antKeys.ToArray());
        if (IcomLanControl.Has(RigSetting.Tuner)) txRows.Add(new Control[] { OnOff(RigSetting.Tuner, "TUNER", "The antenna tuner in or out. This never starts a tune - a tune transmits.") });
        // The power row is empty when the radio lacks RfPower; if all three rows are empty no
        // frame is made.
        txRows.Add(ant);
        Group(antKeys.Count > 0 ? "Antenna" : "TX", txRows.ToArray());

        // The receive keys and the MIC set on one panel, a gap between them, with the receive sliders beside.
        tx.AddRange(mic);
        // The gap label is recognised by its "gap" tag and gets a narrow fixed width; with no MIC
        // key there is no gap and the row holds only the receive keys.
        var rx = tx.Count > 0
            ? recvKeys.Append(new Label { Tag = "gap" }).Concat(tx).ToArray()
            : recvKeys;
        // The second row puts the AF, RF gain and squelch sliders side by side in one line.
        Group("Receive / Transmit", rx, recvRows.SelectMany(b => b).ToArray());

        // Tone setup - duplex offset, the repeater tone and the tone squelch frequency.
        if (IcomLanControl.Has(RigSetting.Tone))
        {
            // The whole tone block depends on the Tone setting; the duplex keys also need the
            // Duplex setting.
            var duplex = new List<Control>();
            var mute = new List<Control>();
            // Each duplex key sends its code 0, 1 or 2 and is recorded with it in _dupKeys.
            if (IcomLanControl.Has(RigSetting.Duplex))
                foreach (var (name, dup, tip) in new[] { ("SIMP", 0, "Simplex: transmit where you receive."),
                    ("DUP-", 1, "Duplex minus: transmit below the receive frequency by the offset."),
                    ("DUP+", 2, "Duplex plus: transmit above the receive frequency by the offset.") })
                {
                    var b = MakeScopeButton(name, tip);
                    b.Click += (_, _) => IcomLanControl.Request(RigSetting.Duplex, dup);
                    _dupKeys.Add((b, dup));
                    duplex.Add(b);
                }
            // Tone and tone squelch are two separate settings, so each key builds its state from
            // both.
            foreach (var (name, mode, tip) in new[] { ("OFF", 0, "No tone."),
                ("TONE", 1, "Send the repeater tone (CTCSS) with the transmission."),
                ("TSQL", 2, "Tone squelch: send the tone and open only on it.") })
            {
                var b = MakeScopeButton(name, tip);
                b.Click += (_, _) =>
                {
                    // The unwanted setting is turned off before the wanted one is turned on. TSQL
                    // (mode 2) sends Tone 0 and then Tsql 1; OFF sends Tone 0 and Tsql 0 and turns
                    // nothing on.
                    if (mode != 1) IcomLanControl.Request(RigSetting.Tone, 0);
                    if (mode != 2) IcomLanControl.Request(RigSetting.Tsql, 0);
                    if (mode == 1) IcomLanControl.Request(RigSetting.Tone, 1);
                    if (mode == 2) IcomLanControl.Request(RigSetting.Tsql, 1);
                };
                _toneKeys.Add((b, mode));
                mute.Add(b);
            }
            // The keys start out reading 88.5; CaptionsOf sizes them from 254.1 so later readings
            // fit.
            _btnToneFreq = ToneFreqKey(RigSetting.ToneFreq, "Tone", "The repeater tone (CTCSS) that is sent.");
            _btnTsqlFreq = ToneFreqKey(RigSetting.TsqlFreq, "TSQL", "The tone the tone squelch opens on.");
            Group(duplex.Count > 0 ? "Duplex / Tone" : "Tone", duplex.ToArray(), mute.ToArray(), new Control[] { _btnToneFreq, _btnTsqlFreq });
        }

        // -- On the scope: the transmit bars and the S-meter --
        _txBars = new TxBarsOverlay { BackColor = Color.Transparent, Size = new Size(Dun(400), Dun(84)) };
        // The power readout starts in watts or in percent, following the radio's feat.PowerUnit.
        _txBars.SetPo(0, feat.PowerUnit == "W" ? "0.0 W" : "0%");
        _txBars.SetAlc(0, "0%");
        _scopeTips.Tip(_txBars, "Power out (red from 100%), ALC (keep it left of the mark), SWR (red from 2.0), speech compression (SWR and COMP while transmitting), and the final's current and supply voltage.");
        // Receive-only radios (feat.Transmit false) keep the bars hidden.
        _txBars.Visible = feat.Transmit;
        if (_scope != null)
        {
            // The bars are a transparent child of the scope, brought in front of what it draws.
            _txBars.Parent = _scope;
            _txBars.BringToFront();
            var bars = _txBars;
            // The scope's Invalidated handler calls through the _txBarsRepaint field, so what runs
            // is whatever the field holds at paint time; the bars repaint with the scope only
            // while visible and not disposed.
            _txBarsRepaint = (_, _) => { if (!bars.IsDisposed && bars.Visible) bars.Invalidate(); };
            _scope.Invalidated += (s, e) => _txBarsRepaint?.Invoke(s, e);
        }

        // The S-meter overlay is wired the same way as the transmit bars, through _sDialRepaint.
        _sDial = new SMeterDial { Overlay = true, BackColor = Color.Transparent, Size = new Size(Dun(190), Dun(84)) };
        _scopeTips.Tip(_sDial, "The S-meter: S1..S9, then +10..+60 dB in red. The bright segment holds the peak.");
        if (_scope != null)
        {
            _sDial.Parent = _scope;
            _sDial.BringToFront();
            var dial = _sDial;
            _sDialRepaint = (_, _) => { if (!dial.IsDisposed && dial.Visible) dial.Invalidate(); };
            _scope.Invalidated += (s, e) => _sDialRepaint?.Invoke(s, e);
        }

        // -- The two frequency boxes and their VFO letters --
        _txtRigFreq = new TextBox { Text = "-", Font = new Font("Consolas", 12f, FontStyle.Bold), TextAlign = HorizontalAlignment.Center, BorderStyle = BorderStyle.FixedSingle };
        // RigFreqKey handles Enter (tune) and Escape (restore) in the frequency box.
        _txtRigFreq.KeyDown += RigFreqKey;
        // Selected once the focus change is handled, so a click that focused the box doesn't drop the selection.
        _txtRigFreq.Enter += (_, _) => BeginInvoke(new Action(() => _txtRigFreq?.SelectAll()));
        // Leaving the box clears _rigFreqShown and calls ShowRigFreq(true), the same reset Escape
        // uses, which puts the radio's frequency back over anything typed.
        _txtRigFreq.Leave += (_, _) => { _rigFreqShown = ""; ShowRigFreq(true); };
        var voff = new Font("Arial", 10f, FontStyle.Bold);
        // Both VFO letter labels share one bold font and colour and are right-aligned against
        // their boxes.
        _lblVfoMine = new Label { Text = "", AutoSize = false, Font = voff, TextAlign = ContentAlignment.MiddleRight, ForeColor = Color.FromArgb(0, 90, 120) };
        _lblVfoOther = new Label { Text = "", AutoSize = false, Font = voff, TextAlign = ContentAlignment.MiddleRight, ForeColor = Color.FromArgb(0, 90, 120) };
        // The second box is display only: disabled and left out of the tab order.
        _txtOther = new TextBox { Text = "", Font = _txtRigFreq.Font, TextAlign = HorizontalAlignment.Center, BorderStyle = BorderStyle.FixedSingle, Enabled = false, TabStop = false };
        _scopeTips.Tip(_lblVfoOther, "The other VFO (B, or the sub receiver) - or the memory channel, in memory mode.");
        _scopeTips.Tip(_lblVfoMine, "Which VFO the frequency is - MEM in memory mode.");
        _scopeTips.Tip(_txtRigFreq, "The frequency the radio is on (MHz.kHz.Hz). Type one and press Enter to tune: 14.074, 14074 (kHz), 14.074.250 or 14,074.");
        // GroupRight makes an untitled Panel; Meters is the first row in LayScopeStrip's order.
        GroupRight("Meters", new Control[] { _lblVfoMine, _txtRigFreq, _lblVfoOther, _txtOther });

        _btnScopeOn = MakeScopeButton("Scope ON", "Stops and starts the radio sending its scope - off saves data on WiFi.");
        // The key flips the pause flag, and the scope block and settings display are then redrawn
        // from it.
        _btnScopeOn.Click += (_, _) => { _scopePaused = !_scopePaused; ShowScopeBlock(); ShowRigSettings(); };
        _btnScopeFixed = MakeScopeButton("CENTER", "Center or fixed: the scope around the frequency, or between fixed edges.");
        _btnScopeFixed.Click += (_, _) =>
        {
            // With a mode list the index wraps at its length; without one it toggles CENTER and FIXED.
            int cur = TryGetRig(RigSetting.ScopeFixed, out int fm) ? fm : 0;
            // With a mode list the index advances and wraps: with three modes, 2 becomes 0.
            // Without one it toggles, 1 becomes 0 and anything else 1; with no reading cur is 0,
            // so 1 is sent.
            IcomLanControl.Request(RigSetting.ScopeFixed, feat.ScopeModes is { } sm ? (cur + 1) % sm.Length : cur == 1 ? 0 : 1);
        };
        _nudRef = new NumericUpDown { Font = font, Minimum = -20, Maximum = 20, Increment = 0.5m, DecimalPlaces = 1 };
        _nudRef.TextAlign = HorizontalAlignment.Right;
        // The reference is sent in hundredths of a dB, so -2.5 dB goes out as -250; changes made
        // while _rxFilling is set are not sent.
        _nudRef.ValueChanged += (_, _) => { if (!_rxFilling) IcomLanControl.Request(RigSetting.ScopeRef, (int)Math.Round(_nudRef.Value * 100)); };
        _scopeTips.Tip(_nudRef, "The scope's reference level, -20 to +20 dB in 0.5 dB steps.");
        _btnVbw = MakeScopeButton("VBW NAR", "Video bandwidth: narrow or wide.");
        // VBW toggle: a reported 1 sends 0; 0 or no reading sends 1.
        _btnVbw.Click += (_, _) => IcomLanControl.Request(RigSetting.ScopeVbw, TryGetRig(RigSetting.ScopeVbw, out int vbw) && vbw == 1 ? 0 : 1);
        var refLabel = new Label { Text = "REF", AutoSize = false, TextAlign = ContentAlignment.MiddleRight };
        // Scope ON is always there; the other header keys depend on the radio, and the REF label
        // joins only together with its box.
        var hdrKeys = new List<Control> { _btnScopeOn };
        if (IcomLanControl.Has(RigSetting.ScopeFixed)) hdrKeys.Add(_btnScopeFixed);
        if (IcomLanControl.Has(RigSetting.ScopeVbw)) hdrKeys.Add(_btnVbw);
        if (IcomLanControl.Has(RigSetting.ScopeHold)) hdrKeys.Add(OnOff(RigSetting.ScopeHold, "HOLD", "Holds the scope picture."));
        if (IcomLanControl.Has(RigSetting.ScopeRef)) { hdrKeys.Add(refLabel); hdrKeys.Add(_nudRef); }
        // Header keys go into _scopeBlock rather than the strip, each with its own font and no
        // border on buttons; _hdrScopeKeys lists them so LayScopeStrip counts their widths toward
        // the minimum width.
        foreach (var k in hdrKeys)
        {
            k.Font = new Font("Arial", 9f);
            if (k is Button db) db.FlatAppearance.BorderSize = 0;
            _scopeBlock.Controls.Add(k);
            k.BringToFront();
            _hdrScopeKeys.Add(k);
        }

        // The big PTT, on the strip
        _btnScopePtt = new Button { Text = "PTT", Font = new Font("Arial", 16f, FontStyle.Bold), TabStop = false, FlatStyle = FlatStyle.Flat, UseVisualStyleBackColor = false, BackColor = PttIdle, ForeColor = Color.White };
        // held is shared by the local functions RigPttDown and RigPttUp, so each press keys the
        // microphone once and unkeys it once.
        bool held = false;
        // Only the left button keys; the three handlers below all unkey, on release, on loss of
        // mouse capture, and when the key is hidden.
        _btnScopePtt.MouseDown += (_, e) => { if (e.Button == MouseButtons.Left) RigPttDown(); };
        _btnScopePtt.MouseUp += (_, _) => RigPttUp();
        // Since RigPttUp returns when held is clear, a MouseUp followed by loss of capture unkeys
        // only once.
        _btnScopePtt.MouseCaptureChanged += (_, _) => { if (!_btnScopePtt.Capture) RigPttUp(); };
        _btnScopePtt.VisibleChanged += (_, _) => { if (!_btnScopePtt.Visible) RigPttUp(); };
        _scopeTips.Tip(_btnScopePtt, "Hold to transmit, let go to receive - over the DVK line, like the <PTT> tag of a message key. Over Icom LAN the chosen microphone goes live with it. Esc in the main window also receives.");

        // Hosting: Mode on the left side column, Band on the right, the rest on the strip
        string[] sideFrames = ["Mode", "Band"];
        // Each frame goes to its host by title: Mode to the left column, Band to the right one,
        // everything else to the strip.
        foreach (var frame in frames)
        {
            var lo = frame.lo;
            Control host = lo.Text == "Mode" ? w.Side : lo.Text == "Band" ? w.SideRight : strip;
            host.Controls.Add(lo);
        }

        // PTT is added straight to the strip; LayScopeStrip puts it in the bottom-right corner.
        strip.Controls.Add(_btnScopePtt);
        PutVolumeInStrip(w);
        _lblRxInd = ScopeStatus("RX");
        _lblTxInd = ScopeStatus("TX");
        _scopeTips.Tip(_lblRxInd, "Green while the radio receives.");
        _scopeTips.Tip(_lblTxInd, "Red while the radio transmits - from PTT here, a rigctld client (WSJT-X), or the power meter.");
        strip.Controls.Add(_lblRxInd);
        strip.Controls.Add(_lblTxInd);
        // Receive-only radios hide both the PTT key and the TX indicator.
        _btnScopePtt.Visible = feat.Transmit;
        _lblTxInd.Visible = feat.Transmit;
        // The theme is applied after all the strip's children exist, so it reaches them.
        ShackAssistant.Helpers.UITheme.Apply(strip);
        ShowRxTx();

        // laying turns away the nested layout that moving controls causes through the Resize
        // event.
        bool laying = false;
        // The handler lays out at once on the UI thread and posts itself otherwise; it is kept in
        // _stripLay so the next build can unhook it.
        _stripLay = (_, _) => { if (InvokeRequired) BeginInvoke(LayScopeStrip); else LayScopeStrip(); };
        strip.Resize += _stripLay;
        // Lays out once now. Without a handle the minimum size can't be posted, so a one-shot
        // handler lays out again when the handle is made.
        LayScopeStrip();
        if (!w.IsHandleCreated)
        {
            EventHandler? once = null;
            // once is declared as null first so the lambda can refer to itself and unhook after
            // its first call.
            once = (_, _) => { w.HandleCreated -= once; LayScopeStrip(); };
            w.HandleCreated += once;
        }

        // Readings may arrive off the UI thread, so each one is posted with BeginInvoke; this form
        // is checked first because BeginInvoke needs its handle, and nothing is taken while the
        // form is hidden or disposed.
        _onSetting = (which, value) =>
        {
            if (!IsHandleCreated || IsDisposed || !Visible) return;
            BeginInvoke(() => TakeSetting(which, value));
        };
        IcomLanControl.Read += _onSetting;
        _onMeter = (meter, value) =>
        {
            if (!IsHandleCreated || IsDisposed || !Visible) return;
            BeginInvoke(() => TakeMeter(meter, value));
        };
        IcomLanControl.MeterRead += _onMeter;
        // Ticks every 200 ms, five times a second.
        _rigTimer = new System.Windows.Forms.Timer { Interval = 200 };     // 5 Hz
        _rigTimer.Tick += (_, _) =>
        {
            // Frequency and RX/TX every tick, band and PTT every third; the other dial's frequency
            // is read every fifth tick and all the settings every twentieth.
            ShowRigFreq(false);
            ShowRxTx();
            // _rigTicks is tested here and only raised on the next line. On the tick where it is
            // 0, the band, PTT and other-frequency read all run; it then becomes 1. A full read
            // runs when the raised count is a multiple of 20, so every 4 seconds; the other
            // frequency is read once a second.
            if (_rigTicks % 3 == 0) { ShowBand(); ShowScopePtt(); }
            // Polls only while the scope window is visible and the scope link is available.
            if (_rigTicks % 5 == 0 && w.Visible && IcomLanScope.IsAvailable) IcomLanControl.RequestRead(RigSetting.OtherFreq);
            if (++_rigTicks % 20 == 0 && w.Visible && IcomLanScope.IsAvailable) IcomLanControl.RequestRead();
        };
        _rigTimer.Start();
        ShowRigSettings();
        ShowScopePtt();
        // Clearing _rigFreqShown makes this first ShowRigFreq write the box even if the text would
        // be the same.
        _rigFreqShown = "";
        ShowRigFreq(false);
        LayoutScopeHeader();

        // ---- the strip's pieces: every key, slider and frame is made here ----

        int Dun(int v) => w.LogicalToDeviceUnits(v);

        // Every strip key is a flat, non-tab button with the shared font and its tooltip.
        Button MakeScopeButton(string text, string tip)
        {
            var b = new Button { Text = text, Font = font, TabStop = false, FlatStyle = FlatStyle.Flat, UseVisualStyleBackColor = false, BackColor = SystemColors.Control };
            b.FlatAppearance.BorderColor = SystemColors.ControlDark;
            _scopeTips.Tip(b, tip);
            return b;
        }

        // A value beside a slider; the layout sizes it by its Tag, else by "100%".
        Label Small(string text) => new() { Text = text, AutoSize = false, Font = font, TextAlign = ContentAlignment.MiddleRight };

        // A row's caption: the captions of one frame share one right edge.
        Label Label(string text) => new() { Text = text, Tag = "caption", AutoSize = false, Font = font, TextAlign = ContentAlignment.MiddleRight };

        // A titled frame of rows; a row the radio has nothing for drops out, and so does an empty frame.
        void Group(string title, params Control[][] rows) => AddFrame(new GroupBox { Text = title, Font = font }, rows, false);

        // A frame with no title drawn, its first row at the top.
        void GroupRight(string title, params Control[][] rows) => AddFrame(new Panel { Text = title, Font = font }, rows, true);

        // Empty rows drop out; if none are left the new frame is disposed and not recorded, so it
        // never appears and no layout finds it.
        void AddFrame(Control lo, Control[][] rows, bool right)
        {
            var lines = rows.Where(r => r.Length > 0).ToList();
            if (lines.Count == 0) { lo.Dispose(); return; }
            foreach (var c in lines.SelectMany(r => r)) lo.Controls.Add(c);
            frames.Add((lo, lines, right));
        }

        // A key that opens its rows in a drop-down; none when a slider in it is one the radio lacks,
        // or when every row is empty.
        Control? Side(string title, string tip, params Control[][] rows)
        {
            // One null in any row, such as a missing PBT slider from ScopeTrack, removes the whole
            // drop-down, even when other rows have content.
            if (rows.Any(r => r.Contains(null))) return null;
            var lines = rows.Where(r => r.Length > 0).ToList();
            if (lines.Count == 0) return null;
            var panel = new Panel { Font = font };
            foreach (var c in lines.SelectMany(r => r)) panel.Controls.Add(c);
            // The panel is hosted as an item of a ContextMenuStrip; AutoSize is off because
            // LayScopeStrip sets the host's size from the panel's rows.
            var host = new ToolStripControlHost(panel) { AutoSize = false, Margin = Padding.Empty, Padding = Padding.Empty };
            var drop = new ContextMenuStrip { Padding = Padding.Empty, ShowImageMargin = false };
            drop.Items.Add(host);
            _stripPops.Add(drop);
            // The panel is listed so each layout pass sizes it together with its host.
            pops.Add((panel, host, lines));
            var key = MakeScopeButton(title + " ▾", tip);
            key.Click += (_, _) => ShowDropInside(drop, key);
            return key;
        }

        // An on/off key: lit while the radio reports the setting non-zero, and a press sends the other state.
        Button OnOff(RigSetting s, string text, string tip)
        {
            var b = MakeScopeButton(text, tip);
            // A press sends 0 when the reported value is non-zero and 1 otherwise, including when
            // no reading exists. _rigToggles is keyed by setting, so a second OnOff for the same
            // setting replaces the first key there.
            b.Click += (_, _) => IcomLanControl.Request(s, TryGetRig(s, out int v) && v != 0 ? 0 : 1);
            _rigToggles[s] = b;
            return b;
        }

        // A twin-PBT slider, 0-255 with the middle at 128; none when the radio has no such setting.
        TrackBar? ScopeTrack(RigSetting set, Label val)
        {
            // Without the setting there is no slider; Side then gives no PBT key.
            if (!IcomLanControl.Has(set)) return null;
            var bar = new TrackBar { AutoSize = false, Minimum = 0, Maximum = 255, TickStyle = TickStyle.None, SmallChange = 4, LargeChange = 16 };
            bar.ValueChanged += (_, _) =>
            {
                // The readout follows every move of the slider, whether a user or a reading moved
                // it.
                val.Text = PbtText(bar.Value);
                // While _rxFilling is set the readout follows but no request goes out.
                if (!_rxFilling) IcomLanControl.Request(set, bar.Value);
            };
            _scopeTips.Tip(bar, "Twin PBT: the middle (0) is no shift; both together narrow or move the passband.");
            return bar;
        }

        // A 0-255 level slider with its percentage; a value the radio reported is not sent back.
        TrackBar ScopeBar(Action<int> send, Label val, string tip)
        {
            // Level sliders run 0-255 in steps of 5 and 25.
            var bar = new TrackBar { AutoSize = false, Minimum = 0, Maximum = 255, TickStyle = TickStyle.None, SmallChange = 5, LargeChange = 25 };
            bar.ValueChanged += (_, _) =>
            {
                // Unlike the PBT slider, this returns before the percentage label is set, so
                // during filling the label is left as it was here.
                if (_rxFilling) return;
                val.Text = LevelPercent(bar.Value);
                send(bar.Value);
            };
            _scopeTips.Tip(bar, tip);
            return bar;
        }

        // A row of caption, slider and value for a setting of the radio; empty when the radio lacks it.
        Control[] Bar(RigSetting s, string caption, string tip)
        {
            // An empty row drops out in AddFrame and Side.
            if (!IcomLanControl.Has(s)) return [];
            var val = Small("-");
            var bar = ScopeBar(v => IcomLanControl.Request(s, v), val, tip);
            // _rigBars ties the setting to its slider and readout.
            _rigBars.Add((s, bar, val));
            return [Label(caption), bar, val];
        }

        // One key per input the radio offers. With more than six inputs the "+" combos and the
        // plain ones get rows of their own; the combo row goes without a caption.
        Control[] OptionList(RigSetting s, string caption, string tip, bool combos)
        {
            if (!IcomLanControl.Has(s)) return [];
            // Example with eight inputs, three of them with '+': the plain call lists the five
            // plain inputs after the caption and the combo call lists the three '+' ones. With six
            // or fewer, the combo call gives an empty row and the plain call lists them all.
            bool stack = feat.Inputs.Length > 6;
            if (combos && !stack) return [];
            // The empty caption still carries the "caption" tag, so it takes the frame's caption
            // width and the combo keys line up under the plain ones.
            var row = new List<Control> { Label(combos ? "" : caption) };
            foreach (var (name, value) in feat.Inputs)
            {
                if (stack && name.Contains('+') != combos) continue;
                var b = MakeScopeButton(name, tip);
                b.Click += (_, _) => IcomLanControl.Request(s, value);
                _rigChoices.Add((s, b, value));
                row.Add(b);
            }
            return row.ToArray();
        }

        // A tone key: its menu lists the CTCSS tones, the one the radio reports checked.
        Button ToneFreqKey(RigSetting set, string name, string tip)
        {
            var b = MakeScopeButton(name + " 88.5 ▾", tip);
            var menu = new ContextMenuStrip();
            // Each tone item keeps its tone as an int Tag, which the check on opening casts back.
            foreach (var tone in IcomLanControl.CtcssTones)
            {
                var item = new ToolStripMenuItem(IcomLanControl.ToneText(tone) + " Hz") { Tag = tone };
                item.Click += (_, _) => IcomLanControl.Request(set, tone);
                menu.Items.Add(item);
            }
            menu.Opening += (_, _) =>
            {
                // With no reading the value is -1, which matches no tone, so nothing is checked.
                int current = TryGetRig(set, out int v) ? v : -1;
                foreach (ToolStripMenuItem entry in menu.Items) entry.Checked = (int)entry.Tag! == current;
            };
            _stripPops.Add(menu);
            b.Click += (_, _) => ShowDropInside(menu, b);
            return b;
        }

        // Each VFO key sends its value to the Vfo setting and is listed in _vfoKeys with that
        // value.
        Button RigVfoKey(string text, int sel, string tip)
        {
            var b = MakeScopeButton(text, tip);
            b.Click += (_, _) => IcomLanControl.Request(RigSetting.Vfo, sel);
            _vfoKeys.Add((b, sel));
            return b;
        }

        // The preamp and attenuator menus hold this radio's own steps.
        void RigPopup(Func<ContextMenuStrip> menu, Button key)
        {
            // The step menus are rebuilt right before showing, from the steps this radio has.
            BuildStepMenus();
            ShowDropInside(menu(), key);
        }

        // RX and TX indicators share one size, the volume width by the header height.
        Label ScopeStatus(string text) => new()
        {
            Text = text, AutoSize = false, TextAlign = ContentAlignment.MiddleCenter,
            Font = new Font("Arial", 10f, FontStyle.Bold), BorderStyle = BorderStyle.FixedSingle,
            Size = new Size(Dun(VolumeW), Dun(ScopeHeaderH)),
        };

        // The PTT key transmits only while the left button is held on it; one unkey per press.
        void RigPttDown()
        {
            // A second press while held is ignored, so MicPtt(true) runs once per press.
            if (held) return;
            held = true;
            MicPtt(true);
        }

        void RigPttUp()
        {
            if (!held) return;
            held = false;
            MicPtt(false);
        }

        // Lays out the strip: frame and pop sizes, the Mode and Band side panels, the rows of frames
        // centred between them, the leftover frames, then the window's minimum size and the strip's
        // height. Moving controls raises Resize again; the laying flag turns that call away.
        void LayScopeStrip()
        {
            // Returns while a pass is running, or once the window is disposed; finally clears the
            // flag even if a pass throws.
            if (laying || w.IsDisposed) return;
            laying = true;
            try
            {
                // All spacing is in logical units scaled to the window's DPI by Dun.
                int rowH = Dun(ScopeHeaderH), gap = Dun(2), outer = Dun(6), colGap = Dun(6), frameTop = Dun(17), side = Dun(6), bottom = Dun(6), btnW = Dun(118), btnH = Dun(64);
                // Titled frames start their rows at frameTop, below the GroupBox caption; untitled
                // GroupRight panels start at gap.
                foreach (var (lo, rows, right) in frames) lo.Size = MeasureLines(rows, right ? gap : frameTop);
                // Drop-down panels and their hosts get the same size, measured from the panel's
                // rows.
                foreach (var (panel, host, rows) in pops)
                {
                    var sz = MeasureLines(rows, side);
                    panel.Size = sz;
                    host.Size = sz;
                }
                int total = strip.ClientSize.Width;
                var used = new List<Rectangle>();
                // Rows from top to bottom; a title that matches no frame is skipped.
                string[][] order = [["Meters"], ["VFO", "Filter", "Antenna", "TX", "Duplex / Tone", "Tone"], ["Receive / Transmit", "Notch", "RIT / XIT"]];
                // extra adds up the widths of both side columns, and top is the lowest bottom of
                // the Mode and Band frames, used for the minimum height.
                int extra = 0, top = 0;
                // A side column is as wide as its frame plus a margin, or zero without one; the
                // left column also widens to hold the volume box when it sits in the strip.
                foreach (var (title, panel) in new[] { ("Mode", w.Side), ("Band", w.SideRight) })
                {
                    var lo = FindFrame(title);
                    int panW = 0;
                    if (lo != null)
                    {
                        lo.Location = new Point(outer, outer);
                        panW = lo.Right + outer;
                        top = Math.Max(top, lo.Bottom + outer);
                    }
                    if (panel == w.Side && _volBox is { IsDisposed: false } vb && vb.Parent == strip)
                        panW = Math.Max(panW, Dun(VolumeW) + 2 * outer);     // the volume sits under the Mode panel
                    if (panel.Width != panW) panel.Width = panW;
                    extra += panW;
                }
                int wl = w.Side.Width, wr = w.SideRight.Width;
                // rowLeft is the middle between the side columns: with total 1000, wl 150 and wr
                // 120 it is 150 + 730 / 2 = 515.
                int rowLeft = wl + (total - wl - wr) / 2;
                // With the volume box in the strip, rows may start no further left than the left
                // column's edge.
                int rowStart = _volBox is { IsDisposed: false } vbx && vbx.Parent == strip ? wl + outer : outer;
                int headerY = outer, totalNeed = 0;
                for (int g = 0; g < order.Length; g++)
                {
                    // Titles with no built frame drop out, and a row with none left is skipped.
                    var cv = order[g].Select(FindFrame).Where(b => b != null).Select(b => b!).ToList();
                    if (cv.Count == 0) continue;
                    int wsum = cv.Sum(b => b.Width) + colGap * (cv.Count - 1);
                    // Only the last row reserves room for the PTT key on its right.
                    int bigW = g == order.Length - 1 ? colGap + btnW : 0;   // the last row leaves room for PTT
                    // totalNeed grows to the widest width any row needs, including room to centre
                    // it between unequal side columns and, for the last row, room for PTT.
                    totalNeed = Math.Max(totalNeed, Math.Max(wsum + 2 * outer - wl + wr, wl - wr + wsum + 2 * bigW + 2 * outer));
                    if (g == 0 && _lblRxInd != null && _lblTxInd != null)
                        totalNeed = Math.Max(totalNeed, wl + wr + 2 * (outer + _lblRxInd.Width + _lblTxInd.Width + colGap) + wsum);
                    totalNeed = Math.Max(totalNeed, rowStart + wsum + outer + bigW);
                    // The row is centred on rowLeft but shifted left to clear PTT and kept right
                    // of rowStart: rowLeft 515 and wsum 400 give 315, kept as long as total -
                    // outer - bigW - wsum is larger.
                    int x0 = Math.Max(rowStart, Math.Min(rowLeft - wsum / 2, total - outer - bigW - wsum));
                    int rh = cv.Max(b => b.Height);
                    // All frames in a row are stretched to the tallest one's height.
                    foreach (var b in cv) if (b.Height != rh) b.Height = rh;
                    int cur = x0;
                    foreach (var b in cv)
                    {
                        b.Location = new Point(cur, headerY);
                        used.Add(b.Bounds);
                        cur = b.Right + colGap;
                    }
                    if (g == 0 && _lblRxInd != null && _lblTxInd != null)
                    {
                        // The indicators sit just right of the left column, centred on the first
                        // row's height.
                        int iy = headerY + Math.Max(0, (rh - _lblRxInd.Height) / 2);
                        _lblRxInd.Location = new Point(wl + outer, iy);
                        _lblTxInd.Location = new Point(_lblRxInd.Right, iy);
                        used.Add(Rectangle.Union(_lblRxInd.Bounds, _lblTxInd.Bounds));
                    }
                    headerY += rh + colGap;
                }
                // Frames outside the side panels and the rows stack down the left below the last row.
                foreach (var (lo, _, _) in frames)
                {
                    // Frames that are neither side frames nor named in order stack down the left
                    // below the rows.
                    if (sideFrames.Contains(lo.Text) || order.Any(r => r.Contains(lo.Text))) continue;
                    lo.Location = new Point(outer, headerY);
                    used.Add(lo.Bounds);
                    headerY = lo.Bottom + colGap;
                    totalNeed = Math.Max(totalNeed, lo.Right + outer);
                }
                // The strip's height is the lowest placed bottom plus a margin, but never less
                // than the PTT key's height with its margins.
                int tb = Math.Max(used.Select(r => r.Bottom).DefaultIfEmpty(0).Max() + outer, outer + btnH + bottom);
                // stripW is the width of the scope header: its fixed keys, the header keys that
                // are not disposed, and a margin.
                int stripW = new Control?[] { _btnScope, _btnSpan, _btnStep, _btnRx, _btnDock }.Sum(c => c?.Width ?? 0)
                    + _hdrScopeKeys.Where(c => !c.IsDisposed).Sum(c => c.Width) + Dun(12);
                // The difference between Width and ClientSize.Width adds the window's borders to
                // the client width needed.
                int minW = Math.Max(totalNeed, extra + Math.Max(Dun(300), stripW)) + (w.Width - w.ClientSize.Width);
                // The height allows at least 150 units of scope below its top, or the side frames
                // if they are taller, plus the strip and the window's border and caption.
                int minH = Math.Max((_scope?.Top ?? Dun(ScopeHeaderH)) + Dun(150), top) + tb + (w.Height - w.ClientSize.Height);
                // Posted, so the resize this may cause runs once laying is clear; a later pass sets it
                // when the window has no handle yet.
                if ((w.MinimumSize.Width != minW || w.MinimumSize.Height != minH) && w.IsHandleCreated)
                    w.BeginInvoke(new Action(() =>
                    {
                        // The window may be disposed by the time the posted call runs.
                        if (w.IsDisposed) return;
                        w.MinimumSize = new Size(minW, minH);
                        KeepOnScreen(w);
                    }));
                // PTT sits in the strip's bottom-right corner.
                _btnScopePtt.SetBounds(total - outer - btnW, tb - outer - btnH, btnW, btnH);
                if (_volBox is { IsDisposed: false } vb2 && vb2.Parent == strip)
                {
                    int vw = Dun(VolumeW), vt = _lblRxInd?.Top ?? outer;
                    // The volume box sits under the Mode panel, centred in the left column, from
                    // the indicators' top to the bottom margin.
                    vb2.SetBounds(Math.Max(outer, (wl - vw) / 2), vt, vw, Math.Max(0, tb - vt - outer));
                }
                if (strip.Height != tb)
                {
                    // With a handle, the new height is posted so the Resize it raises arrives
                    // after laying clears; without one it is set now, and the Resize it raises
                    // meets laying still set and returns.
                    if (strip.IsHandleCreated) strip.BeginInvoke(new Action(() => { if (!strip.IsDisposed) strip.Height = tb; }));
                    else strip.Height = tb;
                }

                // Places each line left to right and gives the size that holds them: captions share
                // one right edge, and all the buttons of a frame one width.
                Size MeasureLines(List<Control[]> lines, int y0)
                {
                    // capW is the widest caption in the frame, and keyW the widest cell any button
                    // needs.
                    int capW = lines.SelectMany(l => l.OfType<Label>()).Where(l => l.Tag as string == "caption").Select(CaptionWidth).DefaultIfEmpty(0).Max();
                    int keyW = lines.SelectMany(l => l.OfType<Button>()).Select(b => CellWidth(b, capW)).DefaultIfEmpty(0).Max();
                    int y = y0, maxR = 0;
                    foreach (var l in lines)
                    {
                        // A row is at least one header height tall, or as tall as its tallest
                        // control.
                        int x = side, rH = Math.Max(rowH, l.Select(RowHeight).DefaultIfEmpty(rowH).Max());
                        foreach (var c in l)
                        {
                            int cw = c is Button ? keyW : CellWidth(c, capW), h = RowHeight(c);
                            // Each control is centred vertically in its row; buttons all take
                            // keyW.
                            c.SetBounds(x, y + (rH - h) / 2, cw, h);
                            x += cw + gap;
                        }
                        // maxR is the right edge of the widest line plus the side margin.
                        maxR = Math.Max(maxR, x - gap + side);
                        y += rH + gap;
                    }
                    // The height drops the last row's gap and adds the bottom margin.
                    return new Size(maxR, y - gap + bottom);
                }

                // Sliders get a fixed height, input boxes keep their own, everything else takes a row.
                int RowHeight(Control c) => c is TrackBar ? Dun(22)
                    : c is NumericUpDown or TextBox ? c.Height : rowH;
            }
            finally { laying = false; }
        }

        // Caption width is the text's measured width in the shared font plus a small margin.
        int CaptionWidth(Label l) => TextRenderer.MeasureText(l.Text, font).Width + Dun(4);

        // The first recorded frame with that title, or null when none was built.
        Control? FindFrame(string title) => frames.Select(f => f.lo).FirstOrDefault(b => b.Text == title);

        // Every text a key may show, so its cell fits the widest.
        string[] CaptionsOf(Control c)
        {
            if (c == _btnAgc) return ["AGC-FAST", "AGC-MID", "AGC-SLOW"];
            // Each preamp and attenuator step the radio has, and the plain caption shown when none
            // is chosen.
            if (c == _btnPreamp) return [.. IcomLanScope.Caps.Preamps.Select(p => p + " ▾").Append("P.AMP ▾")];
            if (c == _btnAtt) return [.. IcomLanScope.Caps.AttDb.Select(d => "ATT " + d + " dB ▾").Append("ATT ▾")];
            if (c == _btnScopeOn) return ["Scope ON", "Scope OFF"];
            if (c == _btnScopeFixed) return feat.ScopeModes ?? ["CENTER", "FIXED"];
            if (c == _btnVbw) return ["VBW NAR", "VBW WIDE"];
            if (c == _btnShape) return ["SHARP", "SOFT"];
            if (c == _btnToneFreq) return ["Tone 254.1 ▾"];
            if (c == _btnTsqlFreq) return ["TSQL 254.1 ▾"];
            // No roofing list leaves only the plain "R.FIL ▾".
            if (c == _btnRoof) return [.. (feat.Roofings ?? []).Select(r => "R.FIL " + r.Name + " ▾").Append("R.FIL ▾")];
            return [c.Text];
        }

        // Cell width by control type: sliders fixed, boxes by their widest value, labels by their
        // role, buttons by their widest caption.
        int CellWidth(Control c, int capW)
        {
            switch (c)
            {
                case TrackBar:
                    // Every slider cell has the same fixed width.
                    return Dun(110);
                case NumericUpDown nud:
                    // The widest value each box shows, plus room for the spin buttons.
                    return TextRenderer.MeasureText(nud == _nudRit ? "-9990" : "-20.0", font).Width + Dun(26);
                case Label { Tag: "caption" }:
                    return capW;
                case Label { Tag: "gap" }:
                    return Dun(8);
                case Label lbl when lbl == _lblMemCh:
                    // The memory channel label is sized for a three-digit channel.
                    return TextRenderer.MeasureText("Ch 999", lbl.Font).Width + Dun(4);
                case Label lbl when lbl == _lblVfoMine || lbl == _lblVfoOther:
                    // The bank-and-channel text only counts on radios with banks.
                    return new[] { "VFO B", "MAIN", "Ch 999", IcomLanScope.HasBanks ? "Bk 99  Ch 99" : "" }
                        .Max(text => TextRenderer.MeasureText(text, lbl.Font).Width) + Dun(10);
                case Label lbl:
                    // Other labels are sized by their Tag text, or "100%" when there is none.
                    return TextRenderer.MeasureText(lbl.Tag as string ?? "100%", font).Width + Dun(4);
                case TextBox box when box == _txtRigFreq || box == _txtOther:
                    return FreqBoxW(box.Font);
                default:
                    // Any other control takes its widest possible caption plus padding.
                    return CaptionsOf(c).Max(text => TextRenderer.MeasureText(text, c.Font).Width) + Dun(12);
            }
        }
    }

    /// <summary>DATA on or off, keeping the mode's filter (1 to 3, or 1 when none is known).</summary>
    private void RigDataToggle()
    {
        // DATA counts as on when the high byte of the reading is non-zero. The filter is the low
        // byte of the mode reading, clamped to 1..3: a mode of 0x0102 gives filter 2, so turning
        // DATA on sends 0x102, and turning it off sends 0.
        bool on = TryGetRig(RigSetting.Data, out int data) && data >> 8 != 0;
        int filter = TryGetRig(RigSetting.Mode, out int mode) ? Math.Clamp(mode & 0xff, 1, 3) : 1;
        IcomLanControl.Request(RigSetting.Data, on ? 0 : 0x100 | filter);
    }

    /// <summary>The next memory bank up or down, wrapping at either end; a bank not in the list
    /// restarts at the first.</summary>
    private void RigBankStep(int step)
    {
        var banks = IcomLanScope.Banks;
        if (banks.Length == 0) return;
        int i = Array.IndexOf(banks, _memBank);
        // Adding banks.Length keeps a step of -1 from going negative: with three banks, index 0
        // stepped by -1 gives (0 - 1 + 3) % 3 = 2, and index 2 stepped by +1 gives 0. A bank not
        // in the list starts at index 0.
        i = i < 0 ? 0 : (i + step + banks.Length) % banks.Length;
        IcomLanScope.RequestBank(banks[i]);
    }

    /// <summary>Enter tunes the typed frequency (a beep if it doesn't parse); Escape puts the radio's back.</summary>
    private void RigFreqKey(object? sender, KeyEventArgs e)
    {
        // Before the strip is built there is no box to read.
        if (_txtRigFreq is null) return;
        if (e.KeyCode == Keys.Enter)
        {
            // The key is suppressed so the TextBox does not handle it itself.
            e.SuppressKeyPress = true;
            // ParseFreqEntry gives Hz or null; on success the radio is tuned and the box shows the
            // value in the display format.
            if (ParseFreqEntry(_txtRigFreq.Text) is { } hz)
            {
                TuneDisplayed(hz);
                _txtRigFreq.Text = FreqText(hz);
            }
            else System.Media.SystemSounds.Beep.Play();
            // The text is selected again so the next typing replaces it.
            _txtRigFreq.SelectAll();
        }
        else if (e.KeyCode == Keys.Escape)
        {
            e.SuppressKeyPress = true;
            // Clearing _rigFreqShown makes ShowRigFreq(true) rewrite the box with the radio's
            // frequency.
            _rigFreqShown = "";
            ShowRigFreq(true);
            _txtRigFreq.SelectAll();
        }
    }
}
