/*
 * Runs the radio-control strip on the scope window. It places drop-downs and windows on screen,
 * builds the preamp and attenuator menus, turns rig setting and meter reports into highlighted
 * keys, labels, sliders and bars, parses typed frequencies and tunes the rig. A reported setting
 * goes through TakeSetting into the _rig dictionary, and ShowRigSettings then redraws every
 * control from that dictionary and related fields. Meter readings go to TakeMeter, which feeds the
 * S dial and the transmit bars. DropScopeStripHooks undoes all of this by unsubscribing the static
 * Read and MeterRead events, disposing the strip's controls and clearing every key list.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using ShackAssistant.Helpers;
using ShackAssistant.Helpers.IcomLan;
using ShackAssistant.Forms;

namespace ShackAssistant;

public partial class MainForm : Form
{
    // ===================================================================
    //  Drop-downs open next to the button they belong to, and windows
    //  are kept inside the visible screen, never half off it.
    // ===================================================================
    internal static void ShowDropInside(ToolStripDropDown drop, Control key)
    {
        // The preferred size is measured before the drop is shown, so the position can be chosen
        // with its real width and height.
        var size = drop.GetPreferredSize(Size.Empty);
        var below = key.PointToScreen(new Point(0, key.Height));
        var form = key.FindForm();
        Rectangle screen = Screen.FromControl(key).WorkingArea;
        // The drop is kept over the part of the owning form that is on screen. If the form is
        // fully off screen the intersection is empty, and the check below falls back to the whole
        // working area.
        Rectangle on = form != null
            ? Rectangle.Intersect(form.Bounds, screen) : screen;
        if (on.Width <= 0 || on.Height <= 0) on = screen;
        // The left edge is aligned with the key, shifted left just enough for the right edge to
        // fit. For example, with on.Right 1000, a width of 300 and the key at 800, left becomes
        // min(800, 700) = 700, but never less than on.Left.
        int left = Math.Max(on.Left, Math.Min(below.X, on.Right - size.Width));
        int top = below.Y;
        if (top + size.Height > on.Bottom)   // no room below: open above the key
            top = key.PointToScreen(Point.Empty).Y - size.Height;
        // The screen's working area gets the last word over the form region. This catches a drop
        // that was flipped above the key and would now run off the top.
        top = Math.Max(screen.Top, Math.Min(top, screen.Bottom - size.Height));
        left = Math.Max(screen.Left, Math.Min(left, screen.Right - size.Width));
        drop.Show(new Point(left, top));
    }

    /// <summary>
    /// Only a window in the Normal state is moved, because a maximized or minimized window's bounds
    /// are not its resting position. Example: area 0..1920, width 800, Left 1500 gives min(1500,
    /// 1120) = 1120.
    /// </summary>
    internal static void KeepOnScreen(Form w)
    {
        if (w.WindowState != FormWindowState.Normal) return;
        Rectangle area = Screen.FromControl(w).WorkingArea;
        int left = Math.Max(area.Left, Math.Min(w.Left, area.Right - w.Width));
        int top = Math.Max(area.Top, Math.Min(w.Top, area.Bottom - w.Height));
        // Location is assigned only when a clamp actually changed a coordinate.
        if (left != w.Left || top != w.Top) w.Location = new Point(left, top);
    }

    // --- rig scope ----------------------------------------------------
    private void ReturnMemKeys()
    {
        // Puts the VFO and memory keys back into the scope block header, sized to the height of
        // _btnRx. Without both containers there is nowhere to put them.
        if (_scopeBlock is null || _btnRx is null) return;
        ReturnVolume();
        // Null, disposed and already-returned keys are skipped. The others are reparented, aligned
        // to the top and brought in front of their siblings.
        foreach (Control k in new Control[] { _btnVfo, _btnMem, _btnMemDown, _lblMemCh, _btnMemUp })
            if (k is not null && !k.IsDisposed && k.Parent != _scopeBlock)
            {
                k.Parent = _scopeBlock;
                k.Top = 0;
                k.Height = _btnRx.Height;
                if (k is Button bb) bb.FlatAppearance.BorderSize = 0;
                k.BringToFront();
            }
        // The header is laid out again after the keys move, because their parent changed.
        LayoutScopeHeader();
    }

    /// <summary>
    /// Teardown for the strip. The handlers are removed from static events, which would otherwise
    /// keep references to this form alive. The key lists are cleared because the controls they
    /// point at are being disposed.
    /// </summary>
    private void DropScopeStripHooks()
    {
        _rigTimer?.Dispose(); _rigTimer = null;
        if (_onSetting != null) IcomLanControl.Read -= _onSetting;
        if (_onMeter != null) IcomLanControl.MeterRead -= _onMeter;
        _onSetting = null; _onMeter = null;
        _modeKeys.Clear(); _filterKeys.Clear(); _bandKeys.Clear(); _rigToggles.Clear();
        _vfoKeys.Clear(); _rigBars.Clear(); _rigChoices.Clear();
        _antKeys.Clear(); _dupKeys.Clear(); _toneKeys.Clear();
        _btnRxAnt = null; _btnToneFreq = null; _btnTsqlFreq = null; _btnBank = null;
        foreach (var st in _stripPops) st.Dispose();
        _stripPops.Clear();
        foreach (var c in _hdrScopeKeys) c.Dispose();
        _hdrScopeKeys.Clear();
        // The repaint delegates are cleared before their dial and bar are disposed.
        _sDialRepaint = null;
        _sDial?.Dispose(); _sDial = null;
        _txBarsRepaint = null;
        _txBars?.Dispose(); _txBars = null;
        _btnData = null;
    }

    /// <summary>Preamp and attenuator menus, from the core's capabilities.</summary>
    private void BuildStepMenus()
    {
        // The menus are created once and reused, and their items are rebuilt on every call from
        // the scope's current capabilities.
        var caps = IcomLanScope.Caps;
        _preampMenu ??= new ContextMenuStrip();
        _attMenu ??= new ContextMenuStrip();

        _preampMenu.Items.Clear();
        for (int i = 0; i < caps.Preamps.Length; i++)
        {
            // A for-loop variable is shared across iterations, so each click handler needs its own
            // copy of the index.
            int idx = i;
            var item = new ToolStripMenuItem(caps.Preamps[i]) { Checked = _rxPreamp == i };
            item.Click += (s, e) =>
            {
                // The request goes to the rig, and the local value is set at once so the menus and
                // labels redraw without waiting for the rig to report back.
                IcomLanScope.RequestLevel(RxLevel.Preamp, idx);
                _rxPreamp = idx;
                ShowRxSteps();
                ShowRigSettings();
            };
            _preampMenu.Items.Add(item);
        }
        _attMenu.Items.Clear();
        foreach (var db in caps.AttDb)
        {
            // Attenuator items carry the dB value itself, not an index into the list.
            int v = db;
            // The item is checked when its dB value equals the current _rxAtt.
            var item = new ToolStripMenuItem(RxCaps.AttText(db)) { Checked = _rxAtt == db };
            item.Click += (s, e) =>
            {
                IcomLanScope.RequestLevel(RxLevel.Att, v);
                _rxAtt = v;
                ShowRxSteps();
                ShowRigSettings();
            };
            _attMenu.Items.Add(item);
        }
    }

    /// <summary>
    /// The Mode setting packs the mode in the high byte and the filter number in the low byte. The
    /// current filter is kept, clamped to 1..3, and defaults to 1 when no mode is known. Example:
    /// current 0x0302 and mode 5 sends 0x0502.
    /// </summary>
    private void SetRigMode(int mode)
    {
        int filter = _rig.TryGetValue(RigSetting.Mode, out int cur)
            ? Math.Clamp(cur & 0xFF, 1, 3) : 1;
        IcomLanControl.Request(RigSetting.Mode, (mode << 8) | filter);
    }

    // -------- band bar: hop to the last frequency worked on that band -
    private void GoToBand(ScopeBand band)
    {
        // The current frequency is saved under every band that contains it, so overlapping bands
        // all remember it.
        long now = RigHzNow();

        // remember where we were
        foreach (var b in ScopeBands)
            if (now >= b.Low && now <= b.High)
                _settings.Set("scope", "band_" + b.Label, now.ToString(System.Globalization.CultureInfo.InvariantCulture));

        // The band's default is used unless a saved value parses as an integer and still lies
        // within the band.
        long target = band.Default;
        if (long.TryParse(_settings.Get("scope", "band_" + band.Label, ""),
                System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out long last)
            && last >= band.Low && last <= band.High)
            target = last;

        // Settings are written once, after any update, and only then is the rig tuned.
        _settings.Save();
        TuneFromScope(target);
    }

    private void TakeSetting(RigSetting s, int value)
    {
        // Only 0, 1, 208 and 209 are taken as a dial selection; other values leave _vfoSel as it
        // was. OtherFreq is read again in every case, because switching dials changes which
        // frequency is the other one.
        if (s == RigSetting.Vfo)                   // which dial follows the knob
        {
            if (value is 0 or 1 or 208 or 209) _vfoSel = value;
            IcomLanControl.RequestRead(RigSetting.OtherFreq);
        }
        else
        {
            // A changed mode or data setting changes the filter readouts, and a
            // changed split or duplex the other; read them again.
            bool changed = !_rig.TryGetValue(s, out int old) || old != value;
            // The value is stored before the re-read requests go out, so the redraw below already
            // uses it.
            _rig[s] = value;
            // A re-read is requested only when the value is new or differs from the stored one.
            if (changed && s is RigSetting.Mode or RigSetting.Data)
                IcomLanControl.RequestRead(RigSetting.Width, RigSetting.Shape,
                                            RigSetting.PbtIn, RigSetting.PbtOut);
            if (changed && s is RigSetting.Split or RigSetting.Duplex)
                IcomLanControl.RequestRead(RigSetting.Split, RigSetting.Duplex);
        }
        ShowRigSettings();
    }

    // ================================================================
    //  Rig scope panel (LAN)
    // ================================================================

    private void ShowRigFreq(bool force = false)
    {
        // Skipped when the frequency box is absent or disposed.
        if (_txtRigFreq is null || _txtRigFreq.IsDisposed) return;
        // The rig's own reported frequency first; the scope's number is the
        // fallback until the rig has reported one.
        long hz = _hamlib?.LastFrequencyHz is > 0 and var rig ? rig : RigHzNow();
        string main = hz > 0 ? FreqText(hz) : "-";
        // While the box has focus, an unforced refresh leaves it alone so the operator's typing is
        // not overwritten.
        if (!force && _txtRigFreq.Focused) { /* typing - hands off */ }
        else if (main != _rigFreqShown || force)
        {
            _txtRigFreq.Text = main;
            _rigFreqShown = main;
        }

        // The other dial's own frequency, and a label for each dial - MAIN/SUB
        // or VFO A/B, whichever the radio has.
        var caps = RigFeatures.For(_stripRadio ?? "");
        bool sub = _vfoSel == 209;   // 209: the SUB dial follows the knob
        bool vfoB = _vfoSel == 1;
        // A radio with neither MAIN/SUB nor VFO A/B gets empty labels. An empty 'theirs' also
        // stops the other dial's frequency from being shown.
        string mine = caps.MainSub ? (sub ? "SUB" : "MAIN") : caps.VfoAB ? (vfoB ? "VFO B" : "VFO A") : "";
        string theirs = caps.MainSub ? (sub ? "MAIN" : "SUB") : caps.VfoAB ? (vfoB ? "VFO A" : "VFO B") : "";

        // In memory mode the lozenge shows the channel and its name instead
        // of the other dial.
        bool memNow = _inMemory == true;
        string topText = memNow ? "MEM" : mine;
        string botName = "";
        string botFreq = "";
        if (memNow)
        {
            // where memories start at 0 the channel reads Ch 00, else Ch 1
            botName = _memChannelKnown
                ? "Ch " + _memChannel.ToString(IcomLanScope.MemFirst == 0 ? "00" : "0",
                    System.Globalization.CultureInfo.InvariantCulture)
                : "Ch ?";
            // The bank prefix is added only when the scope reports banks and a bank number is
            // known (0 or more), e.g. "Bk 02  Ch 15".
            if (IcomLanScope.HasBanks && _memBank >= 0)
                botName = "Bk " + _memBank.ToString("00", System.Globalization.CultureInfo.InvariantCulture)
                    + "  " + botName;
            botFreq = _memName;   // the tag itself; empty for a memory with none
        }
        else if (theirs.Length > 0
              && _rig.TryGetValue(RigSetting.OtherFreq, out int otherTrun) && otherTrun > 0)
        {
            // OtherFreq is stored in tens of Hz. For example, 1407400 becomes 14,074,000 Hz.
            long other = otherTrun * 10L;
            if (_hamlib is not null) other = _hamlib.Trv.Displayed(other);
            botName = theirs;
            botFreq = FreqText(other);
        }

        // Repaint the labels only when something actually changed.
        if (_lblVfoMine is not null && _lblVfoMine.Text != topText) _lblVfoMine.Text = topText;
        if (_lblVfoOther is not null && _lblVfoOther.Text != botName) _lblVfoOther.Text = botName;
        if (_txtOther is not null && _txtOther.Text != botFreq) _txtOther.Text = botFreq;
    }

    /// <summary>
    /// Turns whatever the operator typed in the frequency box into Hz: 7.097,
    /// 14.074, 7097, 144.200 and 14.074.000 all work (a bare number below
    /// 1000 is MHz, otherwise kHz); anything else (letters, too many places
    /// after the point, more than nine digits) is null. Accepted range is
    /// 100 kHz to 11 GHz.
    /// </summary>
    internal static long? ParseFreqEntry(string text)
    {
        // Spaces are removed and a comma is taken as the point, so "14,074" and "14.074" parse
        // alike.
        string s = (text ?? "").Trim().Replace(" ", "").Replace(',', '.');
        if (s.Length == 0) return null;
        var parts = s.Split('.');
        // An empty part rejects a doubled, leading or trailing point such as "7..1" or ".5".
        if (parts.Any(p => p.Length == 0 || !p.All(char.IsDigit))) return null;
        long hz;
        if (parts.Length == 3)
        {
            // Each group after the point is padded on the right to three digits. For example,
            // "14.07.5" gives 14,000,000 + 70,000 + 500 = 14,070,500 Hz.
            if (parts[1].Length > 3 || parts[2].Length > 3) return null;
            hz = long.Parse(parts[0]) * 1_000_000
               + long.Parse(parts[1].PadRight(3, '0')) * 1000
               + long.Parse(parts[2].PadRight(3, '0'));
        }
        else if (parts.Length == 2)
        {
            if (parts[1].Length > 6) return null;
            // The fraction counts in Hz after padding to six digits, so "7.097" gives 7,000,000 +
            // 97,000 = 7,097,000.
            hz = long.Parse(parts[0]) * 1_000_000 + long.Parse(parts[1].PadRight(6, '0'));
        }
        else if (parts.Length == 1)
        {
            // The nine-digit limit keeps n * 1000 well inside a long.
            if (s.Length > 9) return null;
            long n = long.Parse(s);
            hz = n < 1000 ? n * 1_000_000 : n * 1000;   // 15 -> 15 MHz, 7097 -> 7097 kHz
        }
        else return null;
        // Everything below 100 kHz or above 11 GHz is refused, including a bare "0".
        return hz is >= 100_000 and <= 11_000_000_000 ? hz : null;
    }

    /// <summary>
    /// Without a hamlib link, only the demo rig can be tuned. Otherwise the frequency is set on the
    /// thread pool so the UI thread does not wait on the rig, and any failure is logged rather than
    /// thrown.
    /// </summary>
    private void TuneDisplayed(long hz)
    {
        // The link is copied to a local, so the background call uses the link that existed when
        // tuning was asked for.
        var h = _hamlib;
        if (h is null)                             // demo: straight to the fake rig
        {
            if (IcomLanDemo.Running) IcomLanDemo.Hz = hz;
            return;
        }
        Task.Run(() => { try { h.SetFrequency(hz); }
                         catch (Exception ex) { AppLogger.Hamlib.Warn($"Scope frequency entry: {ex.Message}"); } });
    }

    /// <summary>Wide enough for "10489.999.999" and for a memory name,
    /// measured in the caller's font, plus 12 px of breathing room.</summary>
    private int FreqBoxW(Font f) =>
        Math.Max(TextRenderer.MeasureText("10489.999.999", f).Width,
                 TextRenderer.MeasureText("MEMORYNAME123456", f).Width)
        + LogicalToDeviceUnits(12);

    /// <summary>
    /// Splits Hz into MHz, kHz and Hz groups of three digits. For example, 14,074,000 gives
    /// "14.074.000".
    /// </summary>
    internal static string FreqText(long hz) =>
        $"{hz / 1_000_000}.{(hz / 1000) % 1000:000}.{hz % 1000:000}";

    /// <summary>Every screen that shows this level, at its own scale.</summary>
    private void MirrorLevel(RxLevel kind, int value)
    {
        // _rxFilling is raised only while both copies of a slider are set, and the finally block
        // lowers it even if setting one throws.
        _rxFilling = true;
        try
        {
            if (kind == RxLevel.RfGain)
            {
                ShowLevel(_tbRfGain, _lblRfGain, value);
                ShowLevel(_tbRfGainX, _lblRfGainX, value);
            }
            if (kind == RxLevel.Squelch)
            {
                ShowLevel(_tbSquelch, _lblSquelch, value);
                ShowLevel(_tbSquelchX, _lblSquelchX, value);
            }
        }
        finally { _rxFilling = false; }
    }

    private void TakeMeter(RigMeter m, int raw)
    {
        var caps = RigFeatures.For(_stripRadio ?? "");
        // Output power above raw 8 marks the rig as transmitting for the next second. SWR and
        // compression read as idle once that window has passed.
        if (m == RigMeter.Po && raw > 8) _poTxUntil = Environment.TickCount64 + 1000;
        switch (m)
        {
            case RigMeter.S:
                if (_sDial is { IsDisposed: false }) _sDial.Raw = raw;
                break;
            case RigMeter.Po:
                if (_txBars is { IsDisposed: false } p)
                {
                    // Power is shown in watts for radios that report a W unit, e.g. 50 % of a 100
                    // W full scale reads "50.0 W". Other radios show a rounded percentage.
                    double pct = IcomLanControl.PoPercent(raw);
                    p.SetPo(raw / 255.0,
                            caps.PowerUnit == "W" ? (pct * caps.PowerFull / 100).ToString("0.0") + " W"
                                                  : Math.Round(pct) + "%");
                }
                break;
            case RigMeter.Alc:                    // 120/255 = ALC starts to act
                if (_txBars is { IsDisposed: false } a)
                    a.SetAlc(raw / 255.0, Math.Round(raw * 100 / 120.0) + "%");
                break;
            case RigMeter.Swr:
                if (_txBars is { IsDisposed: false } x)
                {
                    bool keyed = Environment.TickCount64 < _poTxUntil;
                    double s = IcomLanControl.Swr(raw, _stripRadio ?? "");
                    // While not keyed, the bar rests at 1.0 and the text shows "-". Readings of
                    // 9.95 or more show as "9.9+".
                    x.SetSwr(keyed ? s : 1.0,
                             keyed ? (s >= 9.95 ? "9.9+" : s.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)) : "-");
                }
                break;
            case RigMeter.Comp:
            case RigMeter.Id:
            case RigMeter.Vd:
                if (_txBars is { IsDisposed: false } o)
                {
                    string model = _stripRadio ?? "";
                    double val = IcomLanControl.Calibrated(m, raw, model);
                    // The full-scale value is floored at 1e-6 so the division below cannot be by
                    // zero.
                    double full = Math.Max(1e-6, IcomLanControl.FullScale(m, model));
                    var inv = System.Globalization.CultureInfo.InvariantCulture;
                    if (m == RigMeter.Comp)
                    {
                        bool keyed = Environment.TickCount64 < _poTxUntil;
                        o.SetComp(keyed ? val / full : 0, keyed ? val.ToString("0", inv) + " dB" : "-");
                    }
                    else if (m == RigMeter.Id)
                        o.SetId(val / full, val.ToString("0.0", inv) + " A");
                    else
                        o.SetVd(val / full, val.ToString("0.0", inv) + " V");
                }
                break;
        }
    }

    /// <summary>
    /// Gives a key the "on" colour or the plain control colour; null or disposed buttons are
    /// ignored.
    /// </summary>
    private static void Lit(Button? b, bool on)
    {
        if (b is null || b.IsDisposed) return;
        b.BackColor = on ? ScopeModeOn : SystemColors.Control;
    }

    /// <summary>Redraw everything on the scope window that shows radio state:
    /// the operating switches, the mode and filter keys, the band buttons.</summary>
    private void ShowRigSettings()
    {
        if (_scopeWindow is null) return;      // nothing shows them otherwise

        var caps = RigFeatures.For(_stripRadio ?? "");

        // The mode is -1 while no Mode has been reported, and that keeps every mode and filter key
        // dark.
        int mode = TryGetRig(RigSetting.Mode, out int mv) ? mv >> 8 : -1;
        bool data = TryGetRig(RigSetting.Data, out int dv) && (dv >> 8) != 0;
        // The filter number comes from the Data setting's low byte while data is on, otherwise
        // from Mode's. For example, Mode 0x0102 with data off gives mode 1, filter 2, which lights
        // the second filter key.
        int filter = data ? dv & 0xFF : mv & 0xFF;

        foreach (var (btn, modes) in _modeKeys) Lit(btn, Array.IndexOf(modes, mode) >= 0);
        for (int f = 0; f < _filterKeys.Count; f++) Lit(_filterKeys[f], mode >= 0 && filter == f + 1);
        if (_btnData is not null)
        {
            Lit(_btnData, data);
            // The data key stays usable while the mode is unknown, and is otherwise enabled only
            // for modes that allow data.
            _btnData.Enabled = mode < 0 || IcomLanControl.DataAllowed(mode);
        }

        foreach (var (s, b) in _rigToggles) Lit(b, TryGetRig(s, out int v) && v != 0);
        foreach (var (b, v) in _vfoKeys) Lit(b, v == _vfoSel);
        // Antenna: TX antenna in the high byte, RX antenna in bit 0.
        bool antOn = TryGetRig(RigSetting.Antenna, out int ant);
        foreach ((var b, int a) in _antKeys) Lit(b, antOn && (ant >> 8) == a);
        Lit(_btnRxAnt, antOn && (ant & 0x01) == 0x01);
        bool dupOn = TryGetRig(RigSetting.Duplex, out int dup);
        foreach ((var b, int v) in _dupKeys) Lit(b, dupOn && dup == v);

        // TSQL takes precedence over Tone; 2 means TSQL, 1 means Tone, 0 means neither.
        int toneMode = TryGetRig(RigSetting.Tsql, out int tv) && tv != 0 ? 2
                     : TryGetRig(RigSetting.Tone, out int nv) && nv != 0 ? 1 : 0;
        // The tone keys light only once the rig has reported Tone or TSQL, so an unknown state
        // shows no key as on.
        bool hasTone = TryGetRig(RigSetting.Tone, out _) || TryGetRig(RigSetting.Tsql, out _);
        foreach ((var b, int v) in _toneKeys) Lit(b, hasTone && toneMode == v);
        if (_btnToneFreq is not null)
            _btnToneFreq.Text = "Tone " + (TryGetRig(RigSetting.ToneFreq, out int tg) ? IcomLanControl.ToneText(tg) : "-") + " ▾";
        if (_btnTsqlFreq is not null)
            _btnTsqlFreq.Text = "TSQL " + (TryGetRig(RigSetting.TsqlFreq, out int sg) ? IcomLanControl.ToneText(sg) : "-") + " ▾";

        if (_btnRoof is not null)
        {
            // The roofing filter name is found by matching the reported value; with no match, or
            // no report, the label shows no name.
            string r = (caps.Roofings ?? []).FirstOrDefault(r => TryGetRig(RigSetting.Roofing, out int h) && r.Value == h).Name;
            _btnRoof.Text = "R.FIL " + (r is null ? "" : r + " ") + "▾";
        }
        if (_btnAgc is not null)
            _btnAgc.Text = "AGC-" + (TryGetRig(RigSetting.Agc, out int a) ? (a == 1 ? "FAST" : a == 3 ? "SLOW" : "MID") : "MID");
        var caps2 = IcomLanScope.Caps;
        if (_btnPreamp is not null)
        {
            // Preamp index 0, or an index outside the list, shows the plain "P.AMP" label.
            _btnPreamp.Text = (_rxPreamp > 0 && _rxPreamp < caps2.Preamps.Length ? caps2.Preamps[_rxPreamp] : "P.AMP") + " ▾";
            Lit(_btnPreamp, _rxPreamp > 0);
        }
        if (_btnAtt is not null)
        {
            _btnAtt.Text = (_rxAtt > 0 ? "ATT " + _rxAtt + " dB" : "ATT") + " ▾";
            Lit(_btnAtt, _rxAtt > 0);
        }

        if (_btnScopeOn is not null) { _btnScopeOn.Text = _scopePaused ? "Scope OFF" : "Scope ON"; Lit(_btnScopeOn, !_scopePaused); }
        // The reported scope mode is clamped into the radio's name list. Radios without a list
        // show FIXED for 1 and CENTER otherwise.
        if (_btnScopeFixed is not null)
            _btnScopeFixed.Text = caps.ScopeModes is { } sm
                ? sm[TryGetRig(RigSetting.ScopeFixed, out int fm) ? Math.Clamp(fm, 0, sm.Length - 1) : 0]
                : TryGetRig(RigSetting.ScopeFixed, out int fx) && fx == 1 ? "FIXED" : "CENTER";
        if (_btnVbw is not null)
            _btnVbw.Text = TryGetRig(RigSetting.ScopeVbw, out int vw) && vw == 1 ? "VBW WIDE" : "VBW NAR";

        var caps3 = RigFeatures.For(_stripRadio ?? "");

        // Displayed passband: the width scale follows the current mode.
        _rxFilling = true;
        try
        {
            foreach (var (s, b, l) in _rigBars)
                if (TryGetRig(s, out int v)) ShowLevel(b, l, v);

            if (_tbWidth is not null && _lblWidth is not null)
            {
                // The width scale depends on the mode, and mode 1 is used while the mode is
                // unknown. A negative maximum means the width is fixed, so the slider is disabled.
                int max = IcomLanControl.WidthMax(mode < 0 ? 1 : mode);
                _tbWidth.Enabled = max >= 0;
                // The maximum is set before the value, so the clamped value always fits the
                // slider's range.
                if (max >= 0) _tbWidth.Maximum = max;
                if (max >= 0 && TryGetRig(RigSetting.Width, out int w))
                {
                    _tbWidth.Value = Math.Clamp(w, 0, max);
                    _lblWidth.Text = IcomLanControl.WidthText(IcomLanControl.WidthHz(_tbWidth.Value, mode));
                }
                else if (max < 0) _lblWidth.Text = "fixed";
            }
            if (_btnShape is not null)
                _btnShape.Text = TryGetRig(RigSetting.Shape, out int sh) && sh == 1 ? "SOFT" : "SHARP";
            // PBT values run 0..255 with 128 as the centre.
            if (_tbPbtIn is not null && TryGetRig(RigSetting.PbtIn, out int pi))
            { _tbPbtIn.Value = Math.Clamp(pi, 0, 255); _lblPbtIn.Text = PbtText(pi); }
            if (_tbPbtOut is not null && TryGetRig(RigSetting.PbtOut, out int po))
            { _tbPbtOut.Value = Math.Clamp(po, 0, 255); _lblPbtOut.Text = PbtText(po); }

            foreach (var (s, b, v) in _rigChoices) Lit(b, TryGetRig(s, out int cur) && cur == v);
            if (_nudRef is not null && TryGetRig(RigSetting.ScopeRef, out int rd))
                _nudRef.Value = Math.Clamp(rd / 100m, -20, 20);
            // A focused RIT box is not refreshed, so a value being typed is kept.
            if (_nudRit is not null && !_nudRit.Focused && TryGetRig(RigSetting.RitFreq, out int rit))
                _nudRit.Value = Math.Clamp(rit, -9990, 9990);
        }
        finally { _rxFilling = false; }

        ShowBand();
    }

    /// <summary>
    /// Shows the offset from 128, signed. For example, 128 gives "0", 140 gives "+12" and 100 gives
    /// "-28".
    /// </summary>
    private static string PbtText(int v) => v == 128 ? "0" : (v > 128 ? "+" : "") + (v - 128);

    /// <summary>
    /// Lights each band key whose range holds the current frequency; overlapping ranges can light
    /// more than one.
    /// </summary>
    private void ShowBand()
    {
        long now = RigHzNow();
        foreach ((var b, var band) in _bandKeys)
            Lit(b, now >= band.Low && now <= band.High);
    }
}
