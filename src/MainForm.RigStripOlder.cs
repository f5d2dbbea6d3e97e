/*
 * Keeps the rig control strip in step with the radio. Setting and meter reports arrive through
 * TakeSetting and TakeMeter. Settings are stored in _rig, and the buttons, sliders and labels are
 * repainted from that state. User actions send requests through IcomLanControl or IcomLanScope and
 * update local state straight away. The file also parses and formats frequency text, remembers a
 * frequency per band in the settings, tears down the strip's hooks and popups, and places
 * dropdowns and windows so they stay on screen.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using ShackAssistant.Forms;
using ShackAssistant.Helpers;
using ShackAssistant.Helpers.IcomLan;

namespace ShackAssistant;

public partial class MainForm
{
    /// <summary>
    /// Puts the VFO and memory keys back on the scope header block, one row at the RX button's
    /// height with no border, and then re-lays out the header. It does nothing until both the
    /// header block and the RX button exist, and it skips keys that are missing, disposed or
    /// already there.
    /// </summary>
    private void ReturnMemKeys()
    {
        if (_scopeBlock == null || _btnRx == null) return;
        ReturnVolume();
        foreach (Control k in new Control[]
                     { _btnVfo, _btnMem, _btnMemDown, _lblMemCh, _btnMemUp })
        {
            if (k == null || k.IsDisposed || k.Parent == _scopeBlock) continue;
            k.Parent = _scopeBlock;
            k.Top = 0;
            k.Height = _btnRx.Height;
            if (k is Button nb) nb.FlatAppearance.BorderSize = 0;
            k.BringToFront();
        }

        LayoutScopeHeader();
    }

    /// <summary>
    /// Stops the rig timer and unhooks the setting and meter handlers from IcomLanControl's static
    /// events, so the strip's handlers are no longer kept alive or called. It then empties every
    /// key list and disposes the popups, header keys, S-meter dial and TX bars it owns.
    /// </summary>
    private void DropScopeStripHooks()
    {
        _rigTimer?.Dispose();
        _rigTimer = null;
        if (_onSetting != null) IcomLanControl.Read -= _onSetting;
        if (_onMeter != null) IcomLanControl.MeterRead -= _onMeter;
        _onSetting = null;
        _onMeter = null;
        _modeKeys.Clear();
        _filterKeys.Clear();
        _bandKeys.Clear();
        _rigToggles.Clear();
        _vfoKeys.Clear();
        _rigBars.Clear();
        _rigChoices.Clear();
        _antKeys.Clear();
        _dupKeys.Clear();
        _toneKeys.Clear();
        _btnRxAnt = null;
        _btnToneFreq = null;
        _btnTsqlFreq = null;
        _btnBank = null;
        foreach (ToolStripDropDown p in _stripPops)
            p.Dispose();
        _stripPops.Clear();
        foreach (Control k in _hdrScopeKeys)
            k.Dispose();
        _hdrScopeKeys.Clear();
        _sDialRepaint = null;
        _sDial?.Dispose();
        _sDial = null;
        _txBarsRepaint = null;
        _txBars?.Dispose();
        _txBars = null;
        _btnData = null;
    }

    /// <summary>
    /// Rebuilds the preamp and attenuator menus from the current receiver caps. The menus are
    /// created once and reused; clearing their items first keeps repeated calls from stacking
    /// duplicates. A preamp item sends its index, while an attenuator item sends its dB value.
    /// </summary>
    private void BuildStepMenus()
    {
        RxCaps caps = IcomLanScope.Caps;
        _preampMenu ??= new ContextMenuStrip();
        _attMenu ??= new ContextMenuStrip();
        _preampMenu.Items.Clear();
        for (int i = 0; i < caps.Preamps.Length; i++)
        {
            // A for-loop variable is shared by every iteration, so each click handler needs its
            // own copy; capturing i directly would give every handler caps.Preamps.Length.
            int v = i;
            ToolStripMenuItem item = new(caps.Preamps[i]) { Checked = _rxPreamp == i };
            item.Click += (_, _) =>
            {
                // The request goes out and the local value and displays change at once, without
                // waiting for the radio to report back.
                IcomLanScope.RequestLevel(RxLevel.Preamp, v);
                _rxPreamp = v;
                ShowRxSteps();
                ShowRigSettings();
            };
            _preampMenu.Items.Add(item);
        }

        _attMenu.Items.Clear();
        foreach (int db in caps.AttDb)
        {
            int v = db;
            ToolStripMenuItem item = new(RxCaps.AttText(db)) { Checked = _rxAtt == db };
            item.Click += (_, _) =>
            {
                IcomLanScope.RequestLevel(RxLevel.Att, v);
                _rxAtt = v;
                ShowRxSteps();
                ShowRigSettings();
            };
            _attMenu.Items.Add(item);
        }
    }

    // New mode, same filter number — otherwise it'd come out at filter 1.
    private void SetRigMode(int mode)
    {
        // Mode packs the mode in the high byte and the filter number in the low byte. For example,
        // a stored 0x0302 keeps filter 2, and new mode 5 is sent as 0x0502. A filter outside 1..3
        // is clamped, and an unknown mode gives filter 1.
        int w = _rig.TryGetValue(RigSetting.Mode, out int v) ? Math.Clamp(v & 0xFF, 1, 3) : 1;
        IcomLanControl.Request(RigSetting.Mode, (mode << 8) | w);
    }

    // The dial jumps to the band's own frequency — remembered per band:
    // wherever you were there, the band's default otherwise.
    private void GoToBand(ScopeBand band)
    {
        // Remember where we were, on the band we're leaving.
        long now = RigHzNow();
        // The current frequency is stored under band_<label> for every band whose range contains
        // it; if no band matches, nothing is stored.
        foreach (ScopeBand b in ScopeBands)
            if (now >= b.Low && now <= b.High) _settings.Set("scope", "band_" + b.Label, now.ToString(System.Globalization.CultureInfo.InvariantCulture));
        // The saved value is used only if it parses and lies inside the target band. For a band of
        // 7000000–7300000, a saved "7074000" tunes there, but "14074000" falls back to
        // band.Default.
        long go = long.TryParse(_settings.Get("scope", "band_" + band.Label, ""), System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out long saved) && saved >= band.Low && saved <= band.High
            ? saved
            : band.Default;
        // Settings are saved before tuning, so the remembered frequency is kept even if the tune
        // request fails.
        _settings.Save();
        TuneFromScope(go);
    }

    /// <summary>
    /// Handles one setting report from the radio. A Vfo report stores only the four known selector
    /// values and always asks for the other VFO's frequency. Any other report goes into _rig. Every
    /// report ends with a full repaint.
    /// </summary>
    private void TakeSetting(RigSetting s, int value)
    {
        if (s == RigSetting.Vfo)
        {
            if (value is 0 or 1 or 0xD0 or 0xD1) _vfoSel = value;
            // VFO A/B report 0/1, main/sub report 208/209.
            IcomLanControl.RequestRead(RigSetting.OtherFreq);
        }
        else
        {
            // news is true on the first report of a setting and whenever its value differs from
            // the stored one.
            bool news = !_rig.TryGetValue(s, out int old) || old != value;
            _rig[s] = value;
            // When the radio itself reports a new mode or filter number, re-read
            // width, shape and passband so the controls show the new filter's
            // values — not whatever belonged to the old filter position.
            if (news && s is RigSetting.Mode or RigSetting.Data)
                IcomLanControl.RequestRead(RigSetting.Width, RigSetting.Shape,
                    RigSetting.PbtIn, RigSetting.PbtOut);
            // A change to split or duplex re-reads both — only on a real change,
            // never on repeated polls.
            if (news && s is RigSetting.Split or RigSetting.Duplex)
                IcomLanControl.RequestRead(RigSetting.Split, RigSetting.Duplex);
        }

        ShowRigSettings();
    }

    /// <summary>
    /// Shows the rig frequency, taken from hamlib's last frequency when it is positive and from
    /// RigHzNow otherwise. The text is rewritten only when it changed from _rigFreqShown; force
    /// overrides both this check and the focus check.
    /// </summary>
    private void ShowRigFreq(bool force = false)
    {
        if (_txtRigFreq == null || _txtRigFreq.IsDisposed) return;
        // Same MHz.kHz.Hz form as the entry box.
        long fq = _hamlib?.LastFrequencyHz is > 0 and long hz ? hz : RigHzNow();
        string s = fq > 0 ? FreqText(fq) : "-";
        // Don't retype while you're typing in it.
        if (force || !_txtRigFreq.Focused)
        {
            if (s != _rigFreqShown || force)
            {
                _txtRigFreq.Text = s;
                _rigFreqShown = s;
            }
        }

        // Main/sub or VFO A/B, whichever the model has. Names a model doesn't
        // have say nothing rather than lying.
        RigFeatures rf = RigFeatures.For(_stripRadio ?? "");
        // 209 (0xD1) selects SUB and 1 selects VFO B; any other selector value is shown as MAIN or
        // VFO A.
        bool sub = _vfoSel == 209;
        bool xb = _vfoSel == 1;
        string mine = rf.MainSub ? (sub ? "SUB" : "MAIN") : rf.VfoAB ? (xb ? "VFO B" : "VFO A") : "";
        string otherL = rf.MainSub ? (sub ? "MAIN" : "SUB") : rf.VfoAB ? (xb ? "VFO A" : "VFO B") : "";
        bool mem = _inMemory == true;

        string label = mem ? "MEM" : mine;
        string otherL2 = "";       // channel (and bank) in memory mode, the other VFO's name in VFO
        string otherTxt = "";      // memory name in memory mode, the other VFO's frequency in VFO
        if (mem)
        {
            // Channels are zero-padded to two digits only when memory numbering starts at 0, so
            // channel 5 reads "Ch 05" there and "Ch 5" otherwise.
            string ch = _memChannelKnown ? "Ch " + _memChannel.ToString(IcomLanScope.MemFirst == 0 ? "00" : "0", System.Globalization.CultureInfo.InvariantCulture) : "Ch ?";
            // The bank prefix appears only on radios with banks once the bank is known, giving for
            // example "Bk 03  Ch 12".
            string bk = IcomLanScope.HasBanks && _memBank >= 0 ? "Bk " + _memBank.ToString("00", System.Globalization.CultureInfo.InvariantCulture) + "  " : "";
            otherL2 = bk + ch;
            otherTxt = _memName;                                          // channel name
        }
        else if (otherL.Length > 0 && _rig.TryGetValue(RigSetting.OtherFreq, out int oTen) && oTen > 0)
        {
            // The other VFO: its name and frequency, once the radio has reported it.
            long ohz = oTen * 10L;  // 10 Hz → Hz
            // For example, a reported OtherFreq of 707400 becomes 7074000 Hz and then "7.074.000"
            // after the display offset. If the frequency was never reported, both other-VFO fields
            // stay empty.
            if (_hamlib != null) ohz = _hamlib.Trv.Displayed(ohz);  // transverter offset: the other VFO, too
            otherL2 = otherL;
            otherTxt = FreqText(ohz);
        }

        // Each label is assigned only when its text differs, which avoids needless repaints on
        // every poll.
        if (_lblVfoMine != null && _lblVfoMine.Text != label) _lblVfoMine.Text = label;
        if (_lblVfoOther != null && _lblVfoOther.Text != otherL2) _lblVfoOther.Text = otherL2;
        if (_txtOther != null && _txtOther.Text != otherTxt) _txtOther.Text = otherTxt;
    }

    /// <summary>Text to a frequency: "3.873.000" (MHz.kHz.Hz), "7.074" (MHz) or
    /// a bare number (MHz below 1000, kHz from there). "," counts as ".".
    /// Null = not a frequency.</summary>
    internal static long? ParseFreqEntry(string text)
    {
        string t = (text ?? "").Trim().Replace(" ", "").Replace(',', '.');
        if (t.Length == 0) return null;
        string[] p = t.Split('.');
        // An empty part rejects input such as "7..1" or a leading or trailing dot.
        if (p.Any(s => s.Length == 0 || !s.All(char.IsDigit))) return null;
        long hz;
        if (p.Length == 3)
        {
            if (p[1].Length > 3 || p[2].Length > 3) return null;             // 3.000.000 is MHz.kHz.Hz
            hz = long.Parse(p[0]) * 1000000 + long.Parse(p[1].PadRight(3, '0')) * 1000 + long.Parse(p[2].PadRight(3, '0'));
        }
        else if (p.Length == 2)
        {
            if (p[1].Length > 6) return null;
            hz = long.Parse(p[0]) * 1000000 + long.Parse(p[1].PadRight(6, '0'));
        }
        else if (p.Length == 1)
        {
            // Nine digits at most keeps the kHz product far below long's limit. The unit switches
            // at 1000, so "999" means 999 MHz while "1000" means 1 MHz.
            if (t.Length > 9) return null;
            long v = long.Parse(t);
            hz = v < 1000 ? v * 1000000 : v * 1000;                          // bare 7 = MHz, bare 7074 = kHz
        }
        else return null;
        // Results below 100 kHz or above 11 GHz are treated as not a frequency.
        return hz is < 100000 or > 11000000000 ? null : hz;
    }

    /// <summary>
    /// With no hamlib client, the demo radio, if running, takes the frequency directly; otherwise
    /// the call does nothing. The client is copied to a local, so the background call uses the
    /// client present at the time of the call. A failure is logged and not rethrown.
    /// </summary>
    private void TuneDisplayed(long hz)
    {
        HamlibClient h = _hamlib;
        if (h == null && IcomLanDemo.Running) { IcomLanDemo.Hz = hz; return; }  // the demo radio takes it directly
        if (h == null) return;
        Task.Run(() =>
        {
            try { h.SetFrequency(hz); }
            catch (Exception ex) { AppLogger.Hamlib.Warn($"Scope frequency entry: {ex.Message}"); }
        });
    }

    private int FreqBoxW(Font f)
    {
        // The box is sized to the wider of a full 10 GHz frequency and a 16-character memory name,
        // plus 12 logical pixels scaled to the display DPI.
        int valueW = TextRenderer.MeasureText("10489.999.999", f).Width;  // up to 10 GHz, to the Hz
        // Or a memory name, when the box shows one.
        int diagW = TextRenderer.MeasureText("MEMORYNAME123456", f).Width;
        return Math.Max(valueW, diagW) + LogicalToDeviceUnits(12);
    }

    /// <summary>
    /// For example, 3873000 gives "3.873.000" and 10489999999 gives "10489.999.999".
    /// </summary>
    internal static string FreqText(long hz) => $"{hz / 1000000}.{hz / 1000 % 1000:000}.{hz % 1000:000}";

    /// <summary>
    /// Routes a meter reading to its display. A Po reading above 8 starts a one-second transmit
    /// hold that RadioTransmits reads. The Po and ALC bars fill as raw/255. ALC percent is measured
    /// against a raw value of 120, so raw 60 shows "50%". Po shows watts, scaled by PowerFull, on
    /// models whose unit is W; for example, 50% of a PowerFull of 100 shows "50.0 W".
    /// </summary>
    private void TakeMeter(RigMeter m, int raw)
    {
        RigFeatures rf = RigFeatures.For(_stripRadio ?? "");
        // Power output above the floor means the radio is transmitting; hold
        // that for a second after the last such reading.
        if (m == RigMeter.Po && raw > 8)
            _poTxUntil = Environment.TickCount64 + 1000;
        switch (m)
        {
            case RigMeter.S:
                SMeterDial d = _sDial;
                if (d != null && !d.IsDisposed)
                    d.Raw = raw;
                break;
            case RigMeter.Po:
                TxBarsOverlay tp = _txBars;
                if (tp != null && !tp.IsDisposed)
                {
                    double pct = IcomLanControl.PoPercent(raw);
                    tp.SetPo(raw / 255.0, rf.PowerUnit == "W" ? (pct * rf.PowerFull / 100.0).ToString("0.0") + " W" : Math.Round(pct) + "%");
                }

                break;
            case RigMeter.Alc:
                TxBarsOverlay ta = _txBars;
                if (ta != null && !ta.IsDisposed)
                {
                    ta.SetAlc(raw / 255.0, Math.Round(raw * 100.0 / 120) + "%");
                }

                break;
        }
    }

    /// <summary>
    /// Null or disposed keys are ignored, so callers can pass keys this model never built.
    /// </summary>
    private static void Lit(Button b, bool on)
    {
        if (b == null || b.IsDisposed) return;
        b.BackColor = on ? ScopeModeOn : SystemColors.Control;
    }

    /// <summary>
    /// Repaints the strip from _rig. A mode key lights when the mode's high byte is in its list.
    /// The filter comes from DATA's low byte while DATA is on, so Data 0x0102 lights the second
    /// filter key. No filter key lights until the mode is known.
    /// </summary>
    private void ShowRigSettings()
    {
        if (_scopeWindow == null) return;
        int modeByte = TryRig(RigSetting.Mode, out int mw) ? mw >> 8 : -1;
        bool dataOn = TryRig(RigSetting.Data, out int dw) && (dw >> 8) != 0;
        int filter = dataOn ? (dw & 0xFF) : (mw & 0xFF);      // DATA's own filter while on, else the mode's
        foreach ((Button b, int[] modes) in _modeKeys) Lit(b, Array.IndexOf(modes, modeByte) >= 0);
        for (int i = 0; i < _filterKeys.Count; i++) Lit(_filterKeys[i], modeByte >= 0 && filter == i + 1);
        if (_btnData != null)
        { Lit(_btnData, dataOn); _btnData.Enabled = modeByte < 0 || IcomLanControl.DataAllowed(modeByte); }
        foreach ((RigSetting s, Button b) in _rigToggles) Lit(b, TryRig(s, out int v) && v != 0);
        foreach ((Button b, int v) in _vfoKeys) Lit(b, v == _vfoSel);
        bool hasAnt = TryRig(RigSetting.Antenna, out int ant);
        // In the antenna value, the high byte is the selected antenna and bit 0 of the low byte is
        // the RX-antenna flag.
        foreach ((Button b, int a) in _antKeys) Lit(b, hasAnt && (ant >> 8) == a);
        Lit(_btnRxAnt, hasAnt && (ant & 1) == 1);
        bool hasDup = TryRig(RigSetting.Duplex, out int dup);
        foreach ((Button b, int v) in _dupKeys) Lit(b, hasDup && dup == v);
        // Tone state is 2 for TSQL, 1 for tone and 0 for off, with TSQL winning when both are
        // non-zero. The keys stay dark until either setting has been reported.
        int ts = TryRig(RigSetting.Tsql, out int tv) && tv != 0 ? 2
            : TryRig(RigSetting.Tone, out int to) && to != 0 ? 1 : 0;
        bool hasTs = TryRig(RigSetting.Tone, out _) || TryRig(RigSetting.Tsql, out _);
        foreach ((Button b, int v) in _toneKeys) Lit(b, hasTs && ts == v);
        if (_btnToneFreq != null) _btnToneFreq.Text = "Tone " + (TryRig(RigSetting.ToneFreq, out int tf) ? IcomLanControl.ToneText(tf) : "-") + " ▾";
        if (_btnTsqlFreq != null) _btnTsqlFreq.Text = "TSQL " + (TryRig(RigSetting.TsqlFreq, out int tfq) ? IcomLanControl.ToneText(tfq) : "-") + " ▾";
        // AGC value 1 shows FAST, 3 shows SLOW, and any other value, or no report, shows MID.
        if (_btnAgc != null) _btnAgc.Text = "AGC-" + (TryRig(RigSetting.Agc, out int ag) ? ag switch { 1 => "FAST", 3 => "SLOW", _ => "MID" } : "MID");
        RxCaps caps = IcomLanScope.Caps;
        if (_btnPreamp != null)
        {
            // Preamp index 0, or an index beyond the caps list, shows the plain "P.AMP" label.
            _btnPreamp.Text = (_rxPreamp > 0 && _rxPreamp < caps.Preamps.Length ? caps.Preamps[_rxPreamp] : "P.AMP") + " ▾";
            Lit(_btnPreamp, _rxPreamp > 0);
        }

        if (_btnAtt != null)
        {
            _btnAtt.Text = (_rxAtt > 0 ? $"ATT {_rxAtt} dB" : "ATT") + " ▾";
            Lit(_btnAtt, _rxAtt > 0);
        }

        if (_btnScopeOn != null)
        {
            _btnScopeOn.Text = _scopePaused ? "Scope OFF" : "Scope ON";
            Lit(_btnScopeOn, !_scopePaused);
        }

        if (_btnScopeFixed != null)
            _btnScopeFixed.Text = TryRig(RigSetting.ScopeFixed, out int sf) && sf == 1 ? "FIXED" : "CENTER";
        if (_btnVbw != null)
            _btnVbw.Text = TryRig(RigSetting.ScopeVbw, out int vb) && vb == 1 ? "VBW WIDE" : "VBW NAR";
        RigFeatures.For(_stripRadio ?? "");
        // _rxFilling stays true while controls are filled from rig values and is cleared in
        // finally even if a step throws.
        _rxFilling = true;
        try
        {
            // Level sliders.
            foreach ((RigSetting s, TrackBar bar, Label lbl) in _rigBars)
                if (TryRig(s, out int v))
                    ShowLevel(bar, lbl, v);
            if (_tbWidth != null && _lblWidth != null)
            {
                // While the mode is unknown, the width limit for mode 1 is used. A negative limit
                // means a fixed width: the slider is disabled and the label reads "fixed".
                int maxFil = IcomLanControl.WidthMax(modeByte < 0 ? 1 : modeByte);
                _tbWidth.Enabled = maxFil >= 0;                      // fixed width: nothing to set
                if (maxFil >= 0) _tbWidth.Maximum = maxFil;
                if (maxFil >= 0 && TryRig(RigSetting.Width, out int wch))
                {
                    _tbWidth.Value = Math.Clamp(wch, 0, maxFil);
                    _lblWidth.Text = IcomLanControl.WidthText(IcomLanControl.WidthHz(_tbWidth.Value, modeByte));
                }
                else if (maxFil < 0)
                    _lblWidth.Text = "fixed";
            }

            if (_btnShape != null)
                _btnShape.Text = TryRig(RigSetting.Shape, out int sh) && sh == 1 ? "SOFT" : "SHARP";

            if (_tbPbtIn != null && TryRig(RigSetting.PbtIn, out int pi))
            {
                _tbPbtIn.Value = Math.Clamp(pi, 0, 255);
                _lblPbtIn.Text = PbtText(pi);
            }

            if (_tbPbtOut != null && TryRig(RigSetting.PbtOut, out int po))
            {
                _tbPbtOut.Value = Math.Clamp(po, 0, 255);
                _lblPbtOut.Text = PbtText(po);
            }

            foreach ((RigSetting s, Button b, int v) in _rigChoices) Lit(b, TryRig(s, out int have) && have == v);
            if (_nudRef != null && TryRig(RigSetting.ScopeRef, out int refV))
            {
                // ScopeRef arrives in hundredths, so -550 shows -5.50, clamped to ±20.
                _nudRef.Value = Math.Clamp(refV / 100.0m, -20m, 20m);
            }
        }
        finally
        {
            _rxFilling = false;
        }


        ShowBand();
    }

    /// <summary>
    /// 128 is the centre: 128 gives "0", 140 gives "+12" and 100 gives "-28".
    /// </summary>
    private static string PbtText(int v) => v == 128 ? "0" : (v > 128 ? "+" : "") + (v - 128);

    /// <summary>
    /// Lights every band key whose range contains the current frequency; overlapping ranges can
    /// light more than one.
    /// </summary>
    private void ShowBand()
        {
            long hz = RigHzNow();
            foreach ((Button b, ScopeBand r) in _bandKeys)
                Lit(b, hz >= r.Low && hz <= r.High);
        }

    /// <summary>
    /// RF gain and squelch each have two slider-and-label pairs, and both are filled under
    /// _rxFilling.
    /// </summary>
    private void MirrorLevel(RxLevel kind, int value)
    {
        _rxFilling = true;
        try
        {
            if (kind == RxLevel.RfGain) { ShowLevel(_tbRfGain, _lblRfGain, value); ShowLevel(_tbRfGainX, _lblRfGainX, value); }
            if (kind == RxLevel.Squelch) { ShowLevel(_tbSquelch, _lblSquelch, value); ShowLevel(_tbSquelchX, _lblSquelchX, value); }
        }
        finally { _rxFilling = false; }
    }

    private static void ShowLevel(TrackBar bar, Label val, int value)
    {
        if (bar == null || bar.IsDisposed) return;
        // The slider is clamped to 0..255, while the label is built from the unclamped value.
        bar.Value = Math.Clamp(value, 0, 255);
        if (val != null) val.Text = LevelPercent(value);
    }

    /// <summary>
    /// The radio counts as transmitting on mic PTT, on the remote's external PTT, or within one
    /// second of a Po reading above 8.
    /// </summary>
    private bool RadioTransmits =>
        _micPtt || (_lanRemote?.ExternalPtt ?? false) || Environment.TickCount64 < _poTxUntil;

    private void ShowBankKey()
    {
        Button b = _btnBank;
        if (b == null || b.IsDisposed) return;
        // A negative bank means the bank is unknown, and the key then shows "Bank ▾"; bank 3 shows
        // "Bk 03 ▾".
        string t = _memBank >= 0 ? "Bk " + _memBank.ToString("00", System.Globalization.CultureInfo.InvariantCulture) + " ▾" : "Bank ▾";
        if (b.Text != t) b.Text = t;
    }

    private void ShowRxTx()
    {
        if (_lblRxInd == null || _lblRxInd.IsDisposed || _lblTxInd == null || _lblTxInd.IsDisposed) return;
        // Exactly one indicator is filled at a time: green RX while receiving, or the coloured TX
        // while transmitting. The other is greyed.
        bool tx = RadioTransmits;
        _lblRxInd.BackColor = tx ? SystemColors.Control : Color.FromArgb(60, 190, 90);
        _lblRxInd.ForeColor = tx ? Color.FromArgb(150, 150, 150) : Color.White;
        _lblTxInd.BackColor = tx ? Color.FromArgb(210, VolumeW, VolumeW) : SystemColors.Control;
        _lblTxInd.ForeColor = tx ? Color.White : Color.FromArgb(150, 150, 150);
    }
        /// <summary>Show a dropdown inside the control's own window — below it, or
    /// above it, flipped where there's no room.</summary>
    internal static void ShowDropInside(ToolStripDropDown drop, Control key)
    {
        // The dropdown is fitted to the part of the screen covered by its window. It is kept
        // inside horizontally and flipped above the key when it would pass the window's bottom.
        // For example, with the key bottom at 900, a 200-high drop and the window bottom at 1000,
        // it opens at the key's top minus 200. A final clamp to the screen applies even when the
        // window is too small.
        Size sz = drop.GetPreferredSize(Size.Empty);
        Point p = key.PointToScreen(new Point(0, key.Height));
        Form win = key.FindForm();                               // this window's bounds, not the screen's
        Rectangle scr = Screen.FromControl(key).WorkingArea;
        Rectangle work = win != null ? Rectangle.Intersect(win.Bounds, scr) : scr;
        // A window that is entirely off its screen gives an empty intersection, so the screen's
        // working area is used instead.
        if (work.Width <= 0 || work.Height <= 0) work = scr;     // off-screen window: don't clamp to garbage
        int x = Math.Max(work.Left, Math.Min(p.X, work.Right - sz.Width));
        int y = p.Y;
        if (y + sz.Height > work.Bottom) y = key.PointToScreen(Point.Empty).Y - sz.Height;
        y = Math.Max(scr.Top, Math.Min(y, scr.Bottom - sz.Height));
        x = Math.Max(scr.Left, Math.Min(x, scr.Right - sz.Width));
        drop.Show(new Point(x, y));
    }

    /// <summary>Moves a window in its normal state back inside its screen's
    /// working area.</summary>
    internal static void KeepOnScreen(Form w)
    {
        // Maximized and minimized windows are left alone. When a window is larger than the working
        // area, the left and top edges win because Math.Max is applied last. The window moves only
        // if its position actually changes.
        if (w.WindowState != FormWindowState.Normal) return;
        Rectangle scr = System.Windows.Forms.Screen.FromControl(w).WorkingArea;
        int x = Math.Max(scr.Left, Math.Min(w.Left, scr.Right - w.Width));
        int y = Math.Max(scr.Top, Math.Min(w.Top, scr.Bottom - w.Height));
        if (x != w.Left || y != w.Top) w.Location = new Point(x, y);
    }
}
