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
        var strip = w.Extras!;
        ReturnMemKeys();

        if (_stripLay != null) strip.Resize -= _stripLay;
        foreach (var c in strip.Controls.Cast<Control>().Concat(w.Side.Controls.Cast<Control>()).Concat(w.SideRight.Controls.Cast<Control>()).ToList())
            c.Dispose();                                            // rebuilt on every build
        strip.Controls.Clear();
        w.Side.Controls.Clear();
        w.SideRight.Controls.Clear();
        DropScopeStripHooks();
        _stripRadio = IcomLanScope.Caps.Radio;
        var feat = RigFeatures.For(_stripRadio);
        var font = new Font("Arial", 9f);
        var frames = new List<(Control lo, List<Control[]> rows, bool right)>();
        var pops = new List<(Panel panel, ToolStripControlHost host, List<Control[]> rows)>();

        // -- Mode --
        var modes = new List<Control>();
        foreach (int code in feat.Modes)
        {
            int[] codes = ModeCodes(code);
            var b = MakeScopeButton(ModeName(code), ModeName(code) + " on the radio, keeping its filter.");
            b.Click += (_, _) => RigModeSet(codes[0], codes[1]);
            _modeKeys.Add((b, codes));
            modes.Add(b);
        }
        var modeRow = new List<Control>(modes);
        Control? dataBtn = null;
        if (IcomLanControl.Has(RigSetting.Data))
        {
            dataBtn = _btnData = MakeScopeButton("DATA", "The data variant of LSB, USB, AM or FM (USB-D and so on) - the mod input for DATA is under MIC set.");
            dataBtn.Click += (_, _) => RigDataToggle();
            modeRow.Add(dataBtn);
        }
        var filters = new List<Control>();
        for (int fil = 1; fil <= 3; fil++)
        {
            int f = fil;
            var fb = MakeScopeButton("FIL" + fil, $"Filter {fil} of the mode the radio is in.");
            fb.Click += (_, _) =>
            {
                IcomLanControl.Request(RigSetting.Filter, f);
                _scopeLast = null;
                ShowRigSettings();
            };
            _filterKeys.Add(fb);
            filters.Add(fb);
        }
        Group("Mode", modeRow.Select(k => new[] { k }).ToArray());

        _lblWidth = Small("");
        _tbWidth = new TrackBar { AutoSize = false, Minimum = 0, Maximum = VolumeW, TickStyle = TickStyle.None, SmallChange = 1, LargeChange = 5 };
        _tbWidth.ValueChanged += (_, _) =>
        {
            if (_scopeReady && _tbWidth.Value < _scopeShown.Length && _scopeShown[_tbWidth.Value] != 255)
                IcomLanControl.Request(RigSetting.Width, _scopeShown[_tbWidth.Value]);
            _lblWidth.Text = WidthText(_tbWidth.Value);
        };
        _scopeTips.Tip(_tbWidth, "The width of the selected filter. SSB, CW, RTTY and PSK: 50 Hz to 3.6 kHz; AM: 200 Hz to 10 kHz; FM and DV have fixed filters.");
        _btnShape = MakeScopeButton("SHARP", "The shape of the selected filter: SHARP or SOFT.");
        _btnShape.Click += (_, _) => IcomLanControl.Request(RigSetting.Shape, _scopeShape ? 0 : 1);
        var pbtClr = MakeScopeButton("PBT-CLR", "Twin PBT back to the middle.");
        pbtClr.Click += (_, _) => { IcomLanControl.Request(RigSetting.PbtIn, 128); IcomLanControl.Request(RigSetting.PbtOut, 128); };
        _lblPbtIn = Small("-128");
        _lblPbtOut = Small("-128");
        _tbPbtIn = ScopeTrack(RigSetting.PbtIn, _lblPbtIn);
        _tbPbtOut = ScopeTrack(RigSetting.PbtOut, _lblPbtOut);
        var pbt = Side("PBT", "Twin PBT, inner and outer, and PBT-CLR.",
            new Control[] { Label("PBT in"), _tbPbtIn, _lblPbtIn }, new Control[] { Label("PBT out"), _tbPbtOut, _lblPbtOut }, new Control[] { pbtClr });
        var notches = new List<Control> { _btnShape };
        if (pbt != null) notches.Add(pbt);
        if (IcomLanControl.Has(RigSetting.AutoNotch)) notches.Add(OnOff(RigSetting.AutoNotch, "AN", "Auto notch on/off."));
        if (IcomLanControl.Has(RigSetting.ManualNotch)) notches.Add(OnOff(RigSetting.ManualNotch, "MN", "Manual notch on/off."));
        if (IcomLanControl.Has(RigSetting.Width))
            Group("Filter", filters.ToArray(), new Control[] { Label("Width"), _tbWidth, _lblWidth }, notches.ToArray());
        else
        {
            // No width on this radio - the notch settings still have a home of their own
            var nb = notches.Where(c => c != _btnShape && c != pbt).ToArray();
            if (nb.Length > 0) Group("Notch", nb);
        }

        var bands = new List<Control>();
        foreach (var band in BandsFor(_stripRadio))
        {
            var b = MakeScopeButton(band.Label, "The " + band.Label + " MHz band, where the radio was last on it.");
            b.Click += (_, _) => RigSetFrequency(band.ScopeHz);
            _bandKeys.Add((b, band));
            bands.Add(b);
        }
        Group("Band", bands.Select(k => new[] { k }).ToArray());
        Control[] vfoAB = Array.Empty<Control>(), mvs = Array.Empty<Control>(), memEx = Array.Empty<Control>(), swap = Array.Empty<Control>();
        if (IcomLanControl.Has(RigSetting.Vfo))
        {
            if (feat.VfoAB) vfoAB = new Control[] { RigVfoKey("A", 0, "VFO A."), RigVfoKey("B", 1, "VFO B.") };
            if (feat.VfoAB) swap = new Control[] { RigVfoKey("A=B", 0xa0, "VFO B gets the frequency and mode of A."), RigVfoKey("A⇄B", 0xb0, "VFO A and B swap.") };
            if (feat.MainSub) mvs = new Control[] { RigVfoKey("MAIN", 0xd0, "The main receiver."), RigVfoKey("SUB", 0xd1, "The sub receiver.") };
            if (feat.MainSub && !feat.VfoAB) memEx = new Control[] { RigVfoKey("M=S", 0xb1, "Sub gets the frequency and mode of main."), RigVfoKey("M⇄S", 0xb0, "Main and sub swap.") };
        }
        var moveRow = feat.VfoAB ? vfoAB : mvs;
        var xferRow = feat.VfoAB ? swap : memEx;
        Control[] memRow = Array.Empty<Control>();
        if (_btnVfo != null && _btnMem != null && _btnMemDown != null && _lblMemCh != null && _btnMemUp != null)
        {
            foreach (Control pk in new Control[] { _btnVfo, _btnMem, _btnMemDown, _btnMemUp })
                if (pk is Button pb) { pb.FlatAppearance.BorderSize = 1; pb.FlatAppearance.BorderColor = SystemColors.ControlDark; }
            moveRow = moveRow.Prepend(_btnVfo).ToArray();
            memRow = new Control[] { _btnMem, _btnMemDown, _btnMemUp };
            if (IcomLanScope.HasBanks)
            {
                _btnBank = MakeScopeButton("Bank ▾", "The memory bank. Choosing one puts the radio in memory mode on its first channel in use; the mouse wheel steps through the banks.");
                var bankMenu = new ContextMenuStrip();
                foreach (int b in IcomLanScope.Banks)
                {
                    int bank = b;
                    var item = new ToolStripMenuItem("Bank " + bank.ToString("00", CultureInfo.InvariantCulture)) { Tag = bank };
                    item.Click += (_, _) => IcomLanScope.RequestBank(bank);
                    bankMenu.Items.Add(item);
                }
                bankMenu.Opening += (_, _) =>
                {
                    foreach (ToolStripMenuItem item in bankMenu.Items)
                    {
                        if (!(item.Tag is int b)) continue;
                        string name = MemoryChannelsText(ModeAndBank(_scopeMode, b));
                        item.ForeColor = name == MemoryEmpty ? SystemColors.GrayText : SystemColors.ControlText;
                        item.Text = name == MemoryEmpty ? $"Bank {b:00}" : $"Bank {b:00} - {name}";
                    }
                };
                _stripPops.Add(bankMenu);
                var bankKey = _btnBank;
                bankKey.Click += (_, _) => bankMenu.Show(strip, new Point(bankKey.Left, bankKey.Bottom));
                bankKey.MouseWheel += (_, e) => RigBankStep(e.Delta > 0 ? -1 : 1);
                memRow = memRow.Append(_btnBank).ToArray();
                ShowBankKey();
            }
        }
        if (IcomLanControl.Has(RigSetting.Split))
            xferRow = xferRow.Append(OnOff(RigSetting.Split, "SPLIT", "Split on/off.")).ToArray();
        var vfoRows = new List<Control[]> { moveRow, xferRow, memRow };
        if (feat.VfoAB) vfoRows.Add(mvs);
        Group("VFO", vfoRows.ToArray());

        // RIT, XIT and their offset
        _nudRit = null;                                                        // the window is rebuilt every open - drop any leftover reference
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
                var nud = new NumericUpDown { Font = font, Minimum = -9990, Maximum = 9990, Increment = 10 };
                nud.TextAlign = HorizontalAlignment.Right;
                nud.ValueChanged += (_, _) => IcomLanControl.Request(RigSetting.RitFreq, (int)nud.Value);
                _scopeTips.Tip(nud, "The RIT/XIT offset in Hz, -9990 to +9990.");
                _nudRit = nud;
                offset = new Control[] { Label("Offset Hz"), nud };
            }
            Group("RIT / XIT", onOff.ToArray(), offset);
        }

        // Receive setup - preamp, attenuator, AGC, NB, NR, and the gain and squelch sliders.
        _btnPreamp = MakeScopeButton("P.AMP ▾", "The preamp - the steps this radio has.");
        _btnAtt = MakeScopeButton("ATT ▾", "The attenuator - the steps this radio has.");
        _btnAgc = MakeScopeButton("AGC-MID", "AGC: FAST, MID, SLOW in turn.");
        _btnAgc.Click += (_, _) => IcomLanControl.Request(RigSetting.Agc, _scopeAgc >= 3 ? 1 : _scopeAgc + 1);
        _btnPreamp.Click += (_, _) => RigPopup("Preamp", feat.Preamps, RigSetting.Preamp, _scopePreamp, _btnPreamp);
        _btnAtt.Click += (_, _) => RigPopup("Attenuator", feat.Attenuators, RigSetting.Attenuator, _scopeAtt, _btnAtt);
        var recv = new List<Control> { _btnPreamp, _btnAtt };
        if (IcomLanControl.Has(RigSetting.IpPlus)) recv.Add(OnOff(RigSetting.IpPlus, "IP+", "IP Plus: better intermodulation at a little less sensitivity."));
        _lblRfGainX = Small("100%");
        _lblSquelchX = Small("100%");
        _tbRfGainX = ScopeBar(v => IcomLanControl.Request(RigSetting.RfGain, v * 255 / (VolumeW - 1)), _lblRfGainX, "The radio's RF gain.");
        _tbSquelchX = ScopeBar(v => IcomLanControl.Request(RigSetting.Squelch, v * 255 / (VolumeW - 1)), _lblSquelchX, "The radio's squelch.");
        if (IcomLanControl.Has(RigSetting.Agc)) recv.Add(_btnAgc);
        if (IcomLanControl.Has(RigSetting.Nb)) recv.Add(OnOff(RigSetting.Nb, "NB", "Noise blanker on/off."));
        if (IcomLanControl.Has(RigSetting.Nr)) recv.Add(OnOff(RigSetting.Nr, "NR", "Noise reduction on/off."));
        _btnRoof = null;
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
            roofMenu.Opening += (_, _) =>
            {
                foreach (ToolStripMenuItem item in roofMenu.Items)
                    if (item.Tag is int code) item.Checked = code == _scopeRoofing;
            };
            _stripPops.Add(roofMenu);
            roofKey.Click += (_, _) => roofMenu.Show(roofKey, new Point(0, roofKey.Height));
            _btnRoof = roofKey;
            recv.Add(roofKey);
        }
        var recvKeys = recv.ToArray();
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
        var mic = new List<Control>();
        if (micKey != null) mic.Add(micKey);

        // Antenna, tuner, and the power block
        var ant = Bar(RigSetting.RfPower, "Power", "The radio's RF power.");
        var tx = new List<Control>();
        var antKeys = new List<Control>();
        if (IcomLanControl.Has(RigSetting.Antenna))
        {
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
                _btnRxAnt.Click += (_, _) => IcomLanControl.Request(RigSetting.RxAntenna, _scopeRxAnt ? 0 : 1);
                antKeys.Add(_btnRxAnt);
            }
        }
        var txRows = new List<Control[]>();
        if (antKeys.Count > 0) txRows.Add(antKeys.ToArray());
        if (IcomLanControl.Has(RigSetting.Tuner)) txRows.Add(new Control[] { OnOff(RigSetting.Tuner, "TUNER", "The antenna tuner in or out. This never starts a tune - a tune transmits.") });
        txRows.Add(ant);
        Group(antKeys.Count > 0 ? "Antenna" : "TX", txRows.ToArray());

        // The receive keys and the MIC set on one panel, a gap between them, with the receive sliders beside.
        tx.AddRange(mic);
        var rx = tx.Count > 0
            ? recvKeys.Append(new Label { Tag = "gap" }).Concat(tx).ToArray()
            : recvKeys;
        Group("Receive / Transmit", rx, recvRows.SelectMany(b => b).ToArray());

        // Tone setup - duplex offset, the repeater tone and the tone squelch frequency.
        if (IcomLanControl.Has(RigSetting.Tone))
        {
            var duplex = new List<Control>();
            var mute = new List<Control>();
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
            foreach (var (name, mode, tip) in new[] { ("OFF", 0, "No tone."),
                ("TONE", 1, "Send the repeater tone (CTCSS) with the transmission."),
                ("TSQL", 2, "Tone squelch: send the tone and open only on it.") })
            {
                var b = MakeScopeButton(name, tip);
                b.Click += (_, _) =>
                {
                    if (mode != 1) IcomLanControl.Request(RigSetting.Tone, 0);
                    if (mode != 2) IcomLanControl.Request(RigSetting.Tsql, 0);
                    if (mode == 1) IcomLanControl.Request(RigSetting.Tone, 1);
                    if (mode == 2) IcomLanControl.Request(RigSetting.Tsql, 1);
                };
                _toneKeys.Add((b, mode));
                mute.Add(b);
            }
            _btnToneFreq = ToneFreqKey(RigSetting.ToneFreq, "Tone", "The repeater tone (CTCSS) that is sent.");
            _btnTsqlFreq = ToneFreqKey(RigSetting.TsqlFreq, "TSQL", "The tone the tone squelch opens on.");
            Group(duplex.Count > 0 ? "Duplex / Tone" : "Tone", duplex.ToArray(), mute.ToArray(), new Control[] { _btnToneFreq, _btnTsqlFreq });
        }

        // -- On the scope: the transmit bars and the S-meter --
        _txBars = new TxBarsOverlay { BackColor = Color.Transparent, Size = new Size(Dun(400), Dun(84)) };
        _txBars.SetPo(0, feat.PowerUnit == "W" ? "0.0 W" : "0%");
        _txBars.SetAlc(0, "0%");
        _scopeTips.Tip(_txBars, "Power out (red from 100%), ALC (keep it left of the mark), SWR (red from 2.0), speech compression (SWR and COMP while transmitting), and the final's current and supply voltage.");
        _txBars.Visible = feat.Transmit;
        if (_scope != null)
        {
            _txBars.Parent = _scope;
            _txBars.BringToFront();
            var bars = _txBars;
            _txBarsRepaint = (_, _) => { if (!bars.IsDisposed && bars.Visible) bars.Invalidate(); };
            _scope.Invalidated += (s, e) => _txBarsRepaint?.Invoke(s, e);
        }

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
        _txtRigFreq.KeyDown += RigFreqKey;
        _txtRigFreq.Enter += (_, _) => _rigFreqEditing = true;
        _txtRigFreq.Leave += (_, _) => { _rigFreqEditing = false; _scopeLast = null; ShowRigSettings(); ShowScopeChrome(); };
        var voff = new Font("Arial", 10f, FontStyle.Bold);
        _lblVfoMine = new Label { Text = "", AutoSize = false, Font = voff, TextAlign = ContentAlignment.MiddleRight, ForeColor = Color.FromArgb(0, 90, 120) };
        _lblVfoOther = new Label { Text = "", AutoSize = false, Font = voff, TextAlign = ContentAlignment.MiddleRight, ForeColor = Color.FromArgb(0, 90, 120) };
        _txtOther = new TextBox { Text = "", Font = _txtRigFreq.Font, TextAlign = HorizontalAlignment.Center, BorderStyle = BorderStyle.FixedSingle, Enabled = false, TabStop = false };
        _scopeTips.Tip(_lblVfoOther, "The other VFO (B, or the sub receiver) - or the memory channel, in memory mode.");
        _scopeTips.Tip(_lblVfoMine, "Which VFO the frequency is - MEM in memory mode.");
        _scopeTips.Tip(_txtRigFreq, "The frequency the radio is on (MHz.kHz.Hz). Type one and press Enter to tune: 14.074, 14074 (kHz), 14.074.250 or 14,074.");
        GroupRight("Meters", new Control[] { _lblVfoMine, _txtRigFreq, _lblVfoOther, _txtOther });

        _btnScopeOn = MakeScopeButton("Scope ON", "Stops and starts the radio sending its scope - off saves data on WiFi.");
        _btnScopeOn.Click += (_, _) => IcomLanControl.Request(RigSetting.ScopeOn, _scopeOn ? 0 : 1);
        _btnScopeFixed = MakeScopeButton("CENTER", "Center or fixed: the scope around the frequency, or between fixed edges.");
        _btnScopeFixed.Click += (_, _) => IcomLanControl.Request(RigSetting.ScopeFixed, _scopeFixed ? 0 : 1);
        _nudRef = new NumericUpDown { Font = font, Minimum = -20, Maximum = 20, Increment = 0.5m, DecimalPlaces = 1 };
        _nudRef.TextAlign = HorizontalAlignment.Right;
        _nudRef.ValueChanged += (_, _) => IcomLanControl.Request(RigSetting.ScopeRef, (int)Math.Round(_nudRef.Value * 10));
        _scopeTips.Tip(_nudRef, "The scope's reference level, -20 to +20 dB in 0.5 dB steps.");
        _btnVbw = MakeScopeButton("VBW NAR", "Video bandwidth: narrow or wide.");
        _btnVbw.Click += (_, _) => IcomLanControl.Request(RigSetting.ScopeVbw, _scopeVbw == 0 ? 1 : 0);
        var refLabel = new Label { Text = "REF", AutoSize = false, TextAlign = ContentAlignment.MiddleRight };
        var hdrKeys = new List<Control> { _btnScopeOn };
        if (IcomLanControl.Has(RigSetting.ScopeFixed)) hdrKeys.Add(_btnScopeFixed);
        if (IcomLanControl.Has(RigSetting.ScopeVbw)) hdrKeys.Add(_btnVbw);
        if (IcomLanControl.Has(RigSetting.ScopeHold)) hdrKeys.Add(OnOff(RigSetting.ScopeHold, "HOLD", "Holds the scope picture."));
        if (IcomLanControl.Has(RigSetting.ScopeRef)) { hdrKeys.Add(refLabel); hdrKeys.Add(_nudRef); }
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
        bool held = false;
        _btnScopePtt.MouseDown += (_, e) => { if (e.Button == MouseButtons.Left) RigPttDown(); };
        _btnScopePtt.MouseUp += (_, _) => RigPttUp();
        _btnScopePtt.MouseCaptureChanged += (_, _) => RigPttUp();
        _btnScopePtt.VisibleChanged += (_, _) => { if (!_btnScopePtt.Visible) RigPttUp(); };
        _scopeTips.Tip(_btnScopePtt, "Hold to transmit, let go to receive - over the DVK line, like the <PTT> tag of a message key. Over Icom LAN the chosen microphone goes live with it. Esc in the main window also receives.");

        // Hosting: Mode on the left side column, Band on the right, the rest on the strip
        string[] sideFrames = ["Mode", "Band"];
        foreach (var frame in frames)
        {
            var lo = frame.lo;
            Control host = lo.Text == "Mode" ? w.Side : lo.Text == "Band" ? w.SideRight : strip;
            host.Controls.Add(lo);
        }

        strip.Controls.Add(_btnScopePtt);
        PutVolumeInStrip(w);
        _lblRxInd = ScopeStatus("RX");
        _lblTxInd = ScopeStatus("TX");
        _scopeTips.Tip(_lblRxInd, "Green while the radio receives.");
        _scopeTips.Tip(_lblTxInd, "Red while the radio transmits - from PTT here, a rigctld client (WSJT-X), or the power meter.");
        strip.Controls.Add(_lblRxInd);
        strip.Controls.Add(_lblTxInd);
        _btnScopePtt.Visible = feat.Transmit;
        _lblTxInd.Visible = feat.Transmit;
        ShackAssistant.Helpers.UITheme.Apply(strip);
        ShowRxTx();

        bool laying = false;
        _stripLay = (_, _) => { if (InvokeRequired) BeginInvoke(LayScopeStrip); else LayScopeStrip(); };
        strip.Resize += _stripLay;
        LayScopeStrip();
        if (!w.IsHandleCreated)
        {
            EventHandler? once = null;
            once = (_, _) => { w.HandleCreated -= once; HookMemScroll(_btnMemUp); };
            w.HandleCreated += once;
        }

        _onSetting = (which, value) =>
        {
            if (!IsHandleCreated || IsDisposed || !Visible) return;
            BeginInvoke(() => { RigFromRadio(which, value); ShowRigSettings(); });
        };
        IcomLanControl.Read += _onSetting;
        _onMeter = (meter, value) =>
        {
            if (!IsHandleCreated || IsDisposed || !Visible) return;
            BeginInvoke(() =>
            {
                if (meter == RigMeter.Swr) _scopeSwr = (value * 3) / 255.0;
                else if (meter == RigMeter.Comp) _scopeComp = (value * 30) / 255.0;
                else if (meter == RigMeter.VdDc) _scopeVd = (value * 16.0) / 255;
                else if (meter == RigMeter.IdMaj) _scopeId = value * (IcomRig.CurrentMaxDa / 10.0) / 255;
                _txBars?.SetBottom(_scopeSwr, _scopeComp, _scopeVd, _scopeId);
                _scopeSwrAt = meter == RigMeter.Swr ? Environment.TickCount64 : _scopeSwrAt;
                _scopeCompAt = meter == RigMeter.Comp ? Environment.TickCount64 : _scopeCompAt;
                _scopeVdAt = meter == RigMeter.VdDc ? Environment.TickCount64 : _scopeVdAt;
                _scopeIdAt = meter == RigMeter.IdMaj ? Environment.TickCount64 : _scopeIdAt;
            });
        };
        IcomLanControl.MeterRead += _onMeter;
        _rigTimer = new System.Windows.Forms.Timer { Interval = 200 };     // 5 Hz
        _rigTimer.Tick += (_, _) =>
        {
            if (DateTime.UtcNow >= _rigDirty && !_rigFreqEditing) _rigFreqShown = "";
            RigReceiveTimeout();
            ShowScopePtt();
            TransmitMeters();
            _rigTimer!.Interval = _scopeChecked > 0 && IcomLanScope.TransmittingByLan ? 35 : 200;
        };
        _rigTimer.Start();
        ShowRigSettings();
        ShowScopePtt();
        _rigFreqShown = "";
        ShowRigFreq(false);
        LayoutScopeHeader();
    }
}
