using ShackAssistant.Helpers;
using ShackAssistant.Helpers.Audio;
using ShackAssistant.Helpers.Audio.Sstv;
using ShackAssistant.Models;

namespace ShackAssistant.Forms;

public sealed partial class CwWindow : Form
{
    private void UpdateAfc(SpectrumAnalyzer sp, float[] db, int peakBin, int b0, int b1)
    {
        if (_rttyMode)
        {
            UpdateRttyAfc(sp, db);
            return;
        }
        // Outside CW and RTTY there is no AFC at all, and the hold is left as it was.
        if (!_cwMode) return;
        // Zero or below means no anchor yet. The first call pins it to wherever the cursor is, and
        // every AFC move after that is clamped around this point.
        if (_afcAnchorHz <= 0) _afcAnchorHz = _waterfall.CursorHz;
        // The comparisons are strict, so a peak exactly on b0 or b1 counts as outside. That
        // disables the step and clears the hold.
        var withinAnchors = peakBin > b0 && peakBin < b1;
        (double cursor, int hold) = AfcStep(_chkAfc.Checked && withinAnchors,
            _decoder?.SquelchSnrDb ?? -99f, ThresholdDb,
            _waterfall.CursorHz, sp.BinToHz(peakBin), _waterfall.BandwidthHz,
            _afcAnchorHz, _afcHold);
        // AfcStep is static and keeps no state, so the hold count lives only in this field between
        // calls.
        _afcHold = hold;
        // The cursor is only written back on a real move.
        if (Math.Abs(cursor - _waterfall.CursorHz) > 0.01) _waterfall.CursorHz = cursor;
    }

    /// <summary>
    /// The pitch at which a mark tone sits against its space, in Hz, over the visible span.
    /// </summary>
    /// <remarks>
    /// FSK is two tones, so we look for the pair: the best place to put the mark is where it and
    /// the space are both loud, which is as close as we can come to "copy reaches zero" while
    /// RTTY uses no axis. It is not where the main peak is - the main peak is just whichever of
    /// the two tones is speaking now, and against it the filter would settle on a space.
    /// </remarks>
    public static double RttyPairHz(float[] db, double hzPerBin, double aroundHz, double shiftHz, double searchHz)
    {
        if (db.Length == 0 || hzPerBin <= 0 || shiftHz <= 0) return double.NaN;
        // The shift in whole bins. For example, 170 Hz at 5.86 Hz per bin rounds to 29 bins, so
        // bin i is paired with bin i + 29.
        int offset = (int)Math.Round(shiftHz / hzPerBin);
        // A shift under half a bin rounds to zero and would pair every bin with itself, so it
        // gives no answer.
        if (offset < 1) return double.NaN;

        int from = Math.Max(0, (int)Math.Round((aroundHz - searchHz) / hzPerBin));
        // The upper bound is pulled down by the shift in bins so that db[i + offset] stays inside
        // the array. For example, at aroundHz 1000, searchHz 85 and 5 Hz per bin the window is
        // bins 183 to 217 before that cap.
        int to = Math.Min(db.Length - 1 - offset, (int)Math.Round((aroundHz + searchHz) / hzPerBin));
        // If the window lies wholly past the last bin that still has a partner, there is nothing
        // to search.
        if (to < from) return double.NaN;

        int best = -1;
        float bestSum = float.NegativeInfinity;
        for (int i = from; i <= to; i++)
        {
            // Adding dB multiplies the linear powers, so a pair where both tones are moderately
            // loud outscores a single loud tone with silence beside it.
            float sum = db[i] + db[i + offset];
            // The comparison is strict, so on a tie the lowest bin wins.
            if (sum > bestSum) { bestSum = sum; best = i; }
        }
        // This is the lower tone of the pair, taken as the mark in the same sense MarkFor uses,
        // and it is quantised to whole bins.
        return best >= 0 ? best * hzPerBin : double.NaN;
    }

    /// <summary>
    /// RTTY cannot find its signal by amplitude - it is switching, so a copy signal sits 40 dB
    /// above the noise floor and a dead carrier 3 dB - but it sits in between two tones rather
    /// than on one, and the pair always has the same spacing.
    /// </summary>
    private void UpdateRttyAfc(SpectrumAnalyzer sp, float[] db)
    {
        if (_afcAnchorHz <= 0) _afcAnchorHz = _waterfall.CursorHz;

        RttyDemodulator? demod = _rttyRx?.Demod;

        // The squelch drops to the noise-floor estimate, which is far below the threshold
        // when idle, so testing that alone made this look busy whenever the slider left
        // there was low.
        bool trusted = demod != null && demod.HasLevel && demod.SnrDb >= ThresholdDb;
        if (!_chkAfc.Checked || !trusted)
        {
            _afcHold = 0;
            return;
        }

        // Half the shift, but never less than 30 Hz. A 170 Hz shift searches ±85 Hz and a 50 Hz
        // shift still searches ±30 Hz. The same figure also bounds how far the cursor may drift
        // from the anchor.
        double searchHz = Math.Max(30, _rtty.ShiftHz / 2);
        // The search centres on the anchor's mark, not the current cursor's, so a run of small
        // moves cannot carry the search window away with it.
        double pair = RttyPairHz(db, sp.HzPerBin, MarkFor(_afcAnchorHz), _rtty.ShiftHz, searchHz);
        if (double.IsNaN(pair))
        {
            _afcHold = 0;
            return;
        }

        // A pair in the passband is not neccesarily ours - on a busy band the strongest pair in
        // view can be two tones on the wrong station, and the filter chases them. So the mark is
        // only put where there is a pair right under it.
        double drift = CentreFor(pair) - _waterfall.CursorHz;
        // Within 6 Hz counts as on frequency. It also zeroes the hold, so the five agreeing
        // estimates below must come one after another.
        if (Math.Abs(drift) < AfcDeadHz)
        {
            _afcHold = 0;
            return;
        }

        // One tap gives one estimate taken at quarter-swing, so it is as noisy as the
        // shift estimate was before the taps were added; a run of them keeps this
        // off when only a couple of characters were usable either way.
        if (++_afcHold < 5) return;
        _afcHold = 0;

        // Far less than the full drift each time, because this runs off the mark estimate and
        // the mark estimate is the noisy part - chasing all of it left the mark wandering two
        // or three hertz either side of where it had just been put.
        double cursor = Math.Clamp(_waterfall.CursorHz + drift * 0.25, _afcAnchorHz - searchHz, _afcAnchorHz + searchHz);
        if (Math.Abs(cursor - _waterfall.CursorHz) <= 0.01) return;

        // Deliberately not a call to MoveCursorTo: that one retunes the rig to follow the
        // mark, and a rig that is dragged around by its own receiver's noise estimate is
        // worse than one that stays put. The click is still the only thing that moves it far.
        _waterfall.CursorHz = cursor;
        // The receiver is re-aimed under _decLock so the mark change does not land part-way
        // through work done under that lock.
        lock (_decLock) _rttyRx?.Apply(_rtty, MarkFor(cursor), AfskFlip);
    }

    /// <summary>
    /// The one CW-AFC decision, apart from the moving: given whether the lock is allowed,
    /// whether there is a live lock, where the cursor is, and where the strongest carrier is,
    /// the next cursor position and the updated hold count.
    /// </summary>
    public static (double cursor, int hold) AfcStep(bool enabled, float squelchSnrDb, float thresholdDb,
        double cursorHz, double peakHz, double bandwidthHz, double anchorHz, int hold)
    {
        // The lock still reads the signal even when squelch is closed - it is offering the
        // TUNING too - but an unopened squelch means a noise estimate and noise has a peak
        // wherever it likes, so following the peak with that gives the cursor somewhere
        // different every time a nearby station keys.
        if (!enabled || squelchSnrDb < thresholdDb) return (cursorHz, 0);

        // Half the bandwidth is the farthest the cursor may sit from the anchor. A 200 Hz
        // bandwidth allows ±100 Hz.
        double half = bandwidthHz / 2.0;
        double drift = peakHz - cursorHz;
        // A small offset clears the hold as well, so only consecutive peaks 6 Hz or more away add
        // up to a move.
        if (Math.Abs(drift) < AfcDeadHz) return (cursorHz, 0);

        // A keying CW signal is a carrier, a space and a carrier - over half the sample is
        // space with nothing on it - so where the strongest bin is moves about on plain
        // noise; chasing the first peak seen walked the cursor 15 Hz in each direction
        // over a minute, for nothing. A signal stays where it is unless something says
        // otherwise several peaks running.
        if (++hold < 5) return (cursorHz, hold);

        // And only part of the way there: the cursor is not the tuning any more, so the lock
        // is no longer what keeps the tone where the operator wants it, and following every
        // peak in full made the whole picture creep leftwards as carriers came and went.
        double cursor = Math.Clamp(cursorHz + drift * 0.25, anchorHz - half, anchorHz + half);
        // The hold starts again from zero, so every further step needs another five peaks.
        return (cursor, 0);
    }

    /// <summary>
    /// Waterfall range and refresh. Applied at open and on every Apply, so both take effect
    /// the moment OK is pressed - the RST box does not wait for a restart, and neither should
    /// this.
    /// </summary>
    internal void ApplyWaterfallSettings()
    {
        double min = _settings.GetInt("cw", "wf_min_hz", 100);
        double max = _settings.GetInt("cw", "wf_max_hz", 3000);
        // For example, a stored 2900 to 3000 span is only 100 Hz wide, so both ends go back to the
        // defaults.
        if (max - min < 200)   // a reversed or a zero-width range leaves nothing to draw
        {
            min = 100; max = 3000;
        }
        _waterfall.MinHz = min;
        _waterfall.MaxHz = max;
        // The cursor is pulled inside the new range so it is never drawn off the edge.
        _waterfall.CursorHz = Math.Clamp(_waterfall.CursorHz, min, max);

        _wfSmoothing = Math.Clamp(_settings.GetInt("cw", "wf_smoothing", 1), 0, 4);
        _wfSmooth = null;   // stale once the setting changes - restart empty

        // Refresh means lines per second, written into a clock that ticks twenty times a
        // second: a timer cannot tick fractionally, so the line is drawn on every Nth tick.
        int fps = Math.Clamp(_settings.GetInt("cw", "wf_fps", 20), 5, 20);
        // A 20 Hz timer draws a line every Nth tick. 20 lines a second is every tick, 5 is every
        // fourth tick, and 6 rounds to every third tick, which actually gives about 6.7 lines a
        // second.
        _wfEveryNth = Math.Max(1, (int)Math.Round(20.0 / fps));
        _hColsPerSec = ColsPerSecFrom(_settings.GetInt("cw", "wf_cols_per_sec", 100));
        // Step is samples per column. For example, 48000 samples a second at 100 columns a second
        // gives 480. The floor of 1 covers a column rate above the sample rate.
        if (_hPace != null) _hPace.Step = Math.Max(1, _hPace.SampleRate / _hColsPerSec);

        // Re-read each time, for the same reason as everything else here: the lying-down
        // waterfall to turn on and off while it is not even open.
        _waterfall.Horizontal = WantHorizontal;

        _waterfall.CurveDb = Math.Clamp(_settings.GetInt("cw", "wf_curve_db", 11), 3, 30);
        // The setting is stored in percent and the panel takes a fraction, so 8 becomes 0.08.
        _waterfall.Background = Math.Clamp(_settings.GetInt("cw", "wf_background", 8), 0, 50) / 100f;
        // This has to come after CurveDb and Background are set, because the row reads its slider
        // values back from the panel.
        ShowColourRow();

        if (_bleepsMode) _bleepsWf?.ApplyRange(false);
        _waterfall.Invalidate();
    }

    /// <summary>
    /// The speed boxes' stored number to columns a second.
    /// </summary>
    internal static int ColsPerSecFrom(int v)
    {
        // Any stored number is snapped to one of a few fixed speeds, so a hand-edited value cannot
        // set an arbitrary column rate.
        if (v > 70) return v < 150 ? 100 : 200;
        return 50;
    }

    /// <summary>
    /// Lays up to one line's columns onto the bitmap - the loop the timer used to run,
    /// moved out unchanged.
    /// </summary>
    private void FeedColumns()
    {
        // Each field is read once, so the null checks and every use below see the same objects.
        var sp = _spectrum;
        var tap = _hTap;
        var pace = _hPace;
        if (!_waterfall.Horizontal || sp == null || tap == null || pace == null) return;

        // All of this - the advance, whether to draw at all, shaping and painting - once
        // for every waterfall there is, and each panel decides on its own terms: frozen,
        // and scrolled back looking at history.
        if (WaterfallFrozen) return;

        if (pace.Advance(sp.Total, _hClock.Elapsed.TotalSeconds, _hEnds) == 0) return;

        // One past the bin of the top frequency, so the tap's frames reach the whole visible span.
        tap.LastBin = tap.HzToBin(_waterfall.MaxHz) + 1;
        int maxBin = -1;   // the same set for every line
        int drawn = 0;
        foreach (long end in _hEnds)
        {
            float[]? line = tap.FrameEndingAt(end);
            if (line == null) continue;
            // The bin limit is worked out from the first usable line and reused for the rest, and
            // it is capped at that line's own length.
            if (maxBin < 0) maxBin = Math.Min(line.Length - 1, tap.HzToBin(_waterfall.MaxHz));

            _hShape.Shape(line, maxBin, tap.HzPerBin);
            _waterfall.AddColumn(line, tap.HzPerBin);
            drawn++;
        }
        if (drawn > 0) _waterfall.Invalidate();   // repaint once, not once per line
    }

    // ---------- the colour row ----------

    private Panel BuildColourRow()
    {
        var bar = new Panel { Dock = DockStyle.Bottom, Height = RowH };

        var lbl = new Label { Text = "Colours:", Location = new Point(8, 4), Width = 56, Height = LabH,
            AutoSize = false, TextAlign = ContentAlignment.MiddleLeft, Font = new Font("Arial", 9, FontStyle.Regular) };
        bar.Controls.Add(lbl);

        _cboPalette = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList,
            Location = new Point(66, 2), Width = 110, Font = new Font("Arial", 9, FontStyle.Regular) };
        _cboPalette.Items.AddRange(WaterfallPanel.PaletteNames);
        _cboPalette.SelectedIndexChanged += (_, _) => SavePalette();
        bar.Controls.Add(_cboPalette);
        _tips.Tip(_cboPalette, "The colours of the waterfall. Lying down and standing each remember their own. The whole picture changes at once, including what is already on it.");

        AddDivider(bar, 182, 4);

        // The colour window, not the dB offset any more - one number where two did. Below
        // it nothing is coloured at all; above it the picture saturates to the bright
        // green.
        _lblCurve = new Label { Location = new Point(512, 4), Width = 80, Height = LabH, AutoSize = false,
            TextAlign = ContentAlignment.MiddleLeft, Font = new Font("Arial", 9, FontStyle.Regular), Text = "Curve 11 dB" };
        bar.Controls.Add(_lblCurve);

        _tbCurve = new TrackBar { AutoSize = false, Location = new Point(594, 2), Size = new Size(64, 22),
            Minimum = 3, Maximum = 30, TickStyle = TickStyle.None, SmallChange = 1, LargeChange = 3, Value = 11 };
        _tbCurve.ValueChanged += (_, _) => { _lblCurve.Text = $"Curve {_tbCurve.Value} dB"; SaveRow(); };
        bar.Controls.Add(_tbCurve);
        _tips.Tip(_tbCurve, "Over how many decibels the colours climb from the dark background to the brightest. Small is steep, the CW Skimmer look - a signal is there or it is not. Large is gentle, so a stronger signal shows brighter. Where the curve starts is the Noise slider. Applies standing and lying down alike.");

        AddDivider(bar, 506, 4);

        _chkVertical = ToggleButton("Vertical", 0, 2, 66, 22);
        _chkHorizontal = ToggleButton("Horizontal", 0, 2, 80, 22);
        // Only the key being checked acts. The other key being unchecked raises the same event
        // with Checked false and does nothing.
        _chkVertical.CheckedChanged += (_, _) => { if (_chkVertical.Checked) SetHorizontal(false); };
        _chkHorizontal.CheckedChanged += (_, _) => { if (_chkHorizontal.Checked) SetHorizontal(true); };
        bar.Controls.Add(_chkVertical);
        bar.Controls.Add(_chkHorizontal);
        _tips.Tip(_chkVertical, "Stand the waterfall up: frequency left to right, the newest line at the top.");
        _tips.Tip(_chkHorizontal, "Lay the waterfall down: time runs left to right with now at the right edge, the band from high at the top to low at the bottom, like CW Skimmer. The speed is right of this key. CW only - in RTTY the waterfall stands.");

        var divOrient = AddDivider(bar, 0, 4);

        var divWfSpeed = AddDivider(bar, 0, 4);
        var lblWfSpeed = new Label
        {
            Text = "Speed:", Width = 44, Height = LabH, Top = 4, AutoSize = false,
            TextAlign = ContentAlignment.MiddleLeft, Font = new Font("Arial", 9, FontStyle.Regular)
        };
        bar.Controls.Add(lblWfSpeed);

        _cboWfSpeed = new ComboBox
        {
            Top = 2, Width = 84, DropDownStyle = ComboBoxStyle.DropDownList,
            Font = new Font("Arial", 9, FontStyle.Regular)
        };
        foreach (int v in WfSpeeds) _cboWfSpeed.Items.Add($"{v} col/s");
        _cboWfSpeed.SelectedIndexChanged += (_, _) =>
        {
            if (_loadingColours) return;          // setting the value at load writes it right back
            int idx = _cboWfSpeed.SelectedIndex;
            if (idx < 0 || idx >= WfSpeeds.Length) return;

            _hColsPerSec = ColsPerSecFrom(WfSpeeds[idx]);
            // This is the same Step formula ApplyWaterfallSettings uses, so the two must stay in
            // step.
            if (_hPace != null) _hPace.Step = Math.Max(1, _hPace.SampleRate / _hColsPerSec);
            // What is stored is the converted rate, not the list entry, so the next load reads the
            // same speed back.
            _settings.Set("cw", "wf_cols_per_sec", _hColsPerSec);
            _settings.Save();
        };
        bar.Controls.Add(_cboWfSpeed);
        _tips.Tip(_cboWfSpeed, "How fast the waterfall runs lying down, in columns a second. Standing it is not used, so it greys out.");

        // Vertical has nothing horizontal to do, so the speed goes - on its own, not with
        // the colours: it is harmless left showing there, but it should not be seen.
        void PlaceSpeed()
        {
            // The orientation keys stand right of the Contrast group; the speed group follows
            // them, its divider behind the label and the box.
            _chkVertical.Left = _chkAutoContrast.Right + 16;
            _chkHorizontal.Left = _chkVertical.Right + 2;
            divWfSpeed.SendToBack();
            int orientEnd = _chkHorizontal.Right + 2;
            // The whole row: up to the orientation keys, then the speed label and box side by side.
            _colourRowNeed = orientEnd + 2 + lblWfSpeed.Width + 2 + _cboWfSpeed.Width + 2;
            divOrient.Visible = divOrient.Left > orientEnd;

            var (gStart, gEnd) = divOrient.Visible ? (divOrient.Right + 2, bar.Width) : (orientEnd, bar.Width);
            divWfSpeed.Left = gStart; divWfSpeed.Width = Math.Max(0, gEnd - gStart);
            divWfSpeed.Visible = divWfSpeed.Width > 0;

            // The label and the 84-pixel box need at least 110 pixels. Below that, both are
            // hidden.
            bool speed = gEnd - gStart >= 110;
            lblWfSpeed.Left = gStart + 2; lblWfSpeed.Visible = speed;
            _cboWfSpeed.Left = speed ? gEnd - 86 : gEnd; _cboWfSpeed.Visible = speed;
        }
        bar.Resize += (_, _) => PlaceSpeed();
        PlaceSpeed();
        AddDivider(bar, 322, 4);

        _lblBackground = new Label { Location = new Point(328, 4), Width = 106, Height = LabH, AutoSize = false,
            TextAlign = ContentAlignment.MiddleLeft, Font = new Font("Arial", 9, FontStyle.Regular), Text = "Background 8%" };
        bar.Controls.Add(_lblBackground);
        _tbBackground = new TrackBar { AutoSize = false, Location = new Point(436, 2), Size = new Size(64, 22),
            Minimum = 0, Maximum = 50, TickStyle = TickStyle.None, SmallChange = 2, LargeChange = 5, Value = 8 };
        _tbBackground.ValueChanged += (_, _) => { _lblBackground.Text = $"Background {_tbBackground.Value}%"; SaveRow(); };
        bar.Controls.Add(_tbBackground);
        _tips.Tip(_tbBackground, "How bright the band noise itself is drawn. Low keeps the background almost black; higher lets the texture of the noise come up, still well under the brightness of a signal. Applies standing and lying down alike.");

        // Floor under Background, Contrast over - the rest of this row's sliders.
        _lblFloor.Location = new Point(188, 4); _tbFloor.Location = new Point(258, 2);
        _lblContrast.Location = new Point(670, 4); _tbContrast.Location = new Point(748, 2);
        _chkAutoContrast.Location = new Point(810, 2);
        bar.Controls.AddRange(new Control[]
        {
            _lblFloor, _tbFloor,
            _lblContrast, _tbContrast, _chkAutoContrast
        });
        AddDivider(bar, 664, 4);

        PlaceSpeed();
        return bar;
    }

    /// <summary>
    /// Puts the colour row in step with the waterfall: the palette of the current
    /// orientation, the curve, the background, the orientation keys and the speed.
    /// </summary>
    private void ShowColourRow()
    {
        // While this flag is set, the speed box's handler does not save the value being loaded
        // into it. The finally clears the flag even if something throws.
        _loadingColours = true;
        try
        {
            bool h = _waterfall.Horizontal;
            string palette = h ? _settings.Get("cw", "wf_palette_h", "Skimmer cyan") : _settings.Get("cw", "wf_palette", "Classic");

            _waterfall.Palette = palette;
            // The box is set from what the panel accepted, not from the raw setting.
            _cboPalette.SelectedItem = _waterfall.Palette;
            // A TrackBar throws if Value is set outside Minimum and Maximum, so the stored curve
            // is clamped first.
            _tbCurve.Value = Math.Clamp((int)Math.Round(_waterfall.CurveDb), _tbCurve.Minimum, _tbCurve.Maximum);
            _lblCurve.Text = $"Curve {_tbCurve.Value} dB";
            _tbCurve.Enabled = _lblCurve.Enabled = true;

            _tbBackground.Value = Math.Clamp((int)Math.Round(_waterfall.Background * 100f), 0, 50);
            _lblBackground.Text = $"Background {_tbBackground.Value}%";
            _tbBackground.Enabled = _lblBackground.Enabled = true;

            _chkHorizontal.Checked = h;
            _chkVertical.Checked = !h;
            _chkHorizontal.Enabled = _cwMode;   // lying down is a CW arrangement
            _chkVertical.Enabled = true;

            // A rate that is not in WfSpeeds gives -1 from IndexOf, and that shows as the first
            // entry.
            _cboWfSpeed.SelectedIndex = Math.Max(0, Array.IndexOf(WfSpeeds, _hColsPerSec));
            _cboWfSpeed.Enabled = h;   // only the lying down waterfall has a speed
        }
        finally { _loadingColours = false; }
    }

    /// <summary>
    /// What is stored is the orientation the operator chose; what is shown is that
    /// clamped to what there is to show on - the only view that would work, and the
    /// choice is back the next time there is.
    /// </summary>
    private bool WantHorizontal => _settings.GetBool("cw", "wf_horizontal", true) && _cwMode;

    /// <summary>
    /// Follow the orientation, whatever asked: the colours box calls ShowColourRow on
    /// every change, and left alone that put the clamp back and then read what it had
    /// just put - the waterfall stayed sideways under a horizontal setting.
    /// </summary>
    private void ApplyOrientation()
    {
        bool want = WantHorizontal;
        if (_waterfall.Horizontal != want)
        {
            _waterfall.Horizontal = want;
            // The pace and the shaping are only reset when the orientation actually changes.
            _hPace?.Reset();   // a line painted sideways does not carry across
            _hShape.Reset();
        }
        ShowColourRow();
    }

    /// <summary>Orientation from the row - stored for CW, show-only for anything else.</summary>
    private void SetHorizontal(bool on)
    {
        // Lying down outside CW is neither stored nor shown. The row is redrawn so the key that
        // was pressed springs back.
        if (on && !_cwMode) { ShowColourRow(); return; }
        if (on == _waterfall.Horizontal) { ShowColourRow(); return; }   // already so - nothing to redraw

        _settings.Set("cw", "wf_horizontal", on);
        _settings.Save();
        _waterfall.Horizontal = on;
        _hPace?.Reset();
        _hShape.Reset();
        ShowColourRow();   // grey the speed on or back out
        SetStatus(on ? "Waterfall horizontal" : "Waterfall vertical");
    }

    /// <summary>The mode's name as it goes in the log.</summary>
    private string ModeName => Info.LogName;

    /// <summary>The window's own name, the one that goes on the title bar.</summary>
    private string WindowName => "Mode Master - " + (Info.Family switch
    {
        ModeFamily.Rtty => RttyHeader,
        ModeFamily.Sstv => _mode == KeyMode.KgStv ? "KG-STV" : SstvHeader,
        ModeFamily.Bleeps => "Bleeps (experimental)",
        _ => CwHeader,
    }) + (_afsk ? " (AFSK)" : "");

    /// <summary>The menu row for a mode. The list is in the menu's own order.</summary>
    private static ModeChoice Choice(KeyMode mode) => ModeChoices.First(c => c.Mode == mode);

    /// <summary>
    /// The mode saved from last time. Re-read on every open: it is written when a window
    /// closes, which is after this one has opened, so an open-time cache held whichever
    /// window had the lead blocks earlier - and switching to RTTY reopened CW.
    /// </summary>
    private KeyMode StoredMode()
    {
        // An empty or unknown value matches no choice. Matching ignores case.
        string stored = _settings.Get("cw", "key_mode", "").Trim();
        foreach (var c in ModeChoices)
            if (stored.Equals(c.Mode.ToString(), StringComparison.OrdinalIgnoreCase)) return c.Mode;

        // Nothing usable under the new key - fall back to the old ones.
        return ModeFromOldKeys(_settings);
    }

    /// <summary>
    /// Writes what is known about an SSTV picture beside it. Position only with a live rig
    /// present: a picture with no rig behind it has no honest position.
    /// </summary>
    private void WriteSstvInfo(string picture, bool received, string mode, bool partial, bool live, double? afc)
    {
        // A picture decoded from a file never asks the rig at all.
        var vfo = live ? _rigState?.Invoke() : null;
        // Without a connected rig on a positive frequency, the frequency is written as 0 and the
        // mode as empty.
        bool placed = vfo is { Connected: true, FreqHz: > 0 };

        var me = MacroContext();
        ShackAssistant.Helpers.Audio.Sstv.SstvInfo.Write(picture, new ShackAssistant.Helpers.Audio.Sstv.SstvInfoData(
            received,
            mode,
            DateTime.UtcNow,
            placed ? vfo!.Value.FreqHz : 0,
            placed ? vfo!.Value.Mode : "",
            placed ? RigLayer?.Invoke() : null,
            me.MyCall,
            me.MyLocator,
            "",
            partial,
            live ? "" : "WAV file",
            afc));
    }
    #region Contest quick entry

    private bool ContestOn => _contest is { On: true };

    /// <summary>
    /// The next exchange number is given when the callsign box is left, and only then.
    /// Clicking a caller and exchanging for a minute without ever reaching the box drew the
    /// same number over and over and put none on any QSO - eleven of them in the log - while
    /// the counter, which this very difference is supposed to protect, had not moved at all.
    /// Once it gets focus it is taken, and the rest keep it.
    /// </summary>
    private void ReserveSerial()
    {
        // An empty callsign reserves no number.
        if (!ContestOn || _qCall.Text.Trim().Length == 0) return;
        _contest!.Reserve();
        ApplyContestExchange();
    }

    /// <summary>The contest's exchange boxes, kept in step as values come and go.</summary>
    private void ApplyContestExchange()
    {
        if (!ContestOn) return;

        UITheme.ShowSerialState(_qExS, _contest!.ClaimsSerial, _contest.HasReservation);
        // The auto-filled text is also kept in _qExSAuto.
        _qExS.Text = _qExSAuto = _contest.RenderedFor(_qBand.Text);
    }

    /// <summary>
    /// Whether a contest entry may go to the log: null when nothing is missing; otherwise the
    /// operator is told which fields are still empty, the first of them gets the focus, and
    /// the status line to show is returned. The fields stay exactly where they are to be fixed.
    /// </summary>
    private string? ContestEntryProblem(CwLogEntry e)
    {
        var missing = ContestMissingFields(e);
        if (missing.Count == 0) return null;

        var first = MissingBox(missing[0]);

        // One field gives a single sentence. Several give an indented list, for example "callsign"
        // and "RST sent" on their own lines.
        string what = missing.Count == 1 ? $"The {missing[0]} is still empty."
            : "These are still empty:" + Environment.NewLine + "  " + string.Join(Environment.NewLine + "  ", missing);
        MessageBox.Show(this, what + Environment.NewLine + Environment.NewLine + "The QSO has NOT been logged.",
            _contest!.Name + " — incomplete entry", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        // Focus is set after the message box and the current handler have finished, so it lands on
        // the box.
        if (first != null) BeginInvoke(() => first.Focus());
        return "Not logged — " + string.Join(", ", missing) + " still empty.";
    }

    private List<string> ContestMissingFields(CwLogEntry e)
    {
        var missing = new List<string>();
        void Need(string label, string value) { if (value.Trim().Length == 0) missing.Add(label); }

        // With no contest on, the list is empty, so nothing is ever refused.
        if (!ContestOn) return missing;
        Need("callsign", e.Callsign);
        Need("RST sent", e.RstSent);
        Need("RST received", e.RstReceived);
        Need("sent exchange", e.ExchangeSent);
        Need("received exchange", e.ExchangeReceived);
        return missing;
    }

    /// <summary>
    /// These labels have to match the ones passed to Need exactly, or the focus goes nowhere.
    /// </summary>
    private Control? MissingBox(string label) => label switch
    {
        "callsign" => _qCall,
        "RST sent" => _qRstS,
        "RST received" => _qRstR,
        "sent exchange" => _qExS,
        "received exchange" => _qExR,
        _ => null
    };

    /// <summary>The logbook changed outside the quick entry (an edit, an undo) - catch up.</summary>
    internal void LogbookChanged()
    {
        UpdateContestDupe();
        ApplyContestExchange();
    }


    private void ApplyCallHistory()
    {
        // Clearing follows whatever the box held when it was filled, so whatever it holds
        // now that IS one of those values is ours to clear; anything else is the operator's.
        foreach (var kv in _histFilled.ToList())
            if (kv.Key.Text == kv.Value) kv.Key.Text = "";
        _histFilled.Clear();
        if (_callHistory == null) return;

        var call = _qCall.Text.Trim().ToUpperInvariant();
        // A call under three characters looks nothing up, but the boxes filled earlier have
        // already been cleared above.
        if (call.Length < 3) return;

        var (name, loc, exch) = _callHistory(call) ?? ("", "", "");

        // The previous QSO in this contest, when a contest is on: only that one has this
        // contest's exchange. Name and locator do not belong to a contest, so they follow
        // the call history.
        var prev = ContestOn ? _contest?.PreviousQso?.Invoke(call) : null;

        // The RCV exchange box is a location on the form LIST says, whatever the contest's
        // rule says the exchange is elsewhere. A Ten-Ten (547) number in it is not what an
        // operator needs their own locator for, so it was never copied from there.
        bool serial = ContestOn && ContestState.MainRcvIsSerial(_contest?.Current);

        if (prev is not null && !serial)
            Fill(_qExR, ContestState.ValueOf(prev, ContestState.MainRcvFeeds(_contest?.Current)));

        // Plus bands and sections, and the same rule: every value comes from the same QSO,
        // the most recent one, so a section is never the right answer with a locator from
        // a different and older QSO.
        foreach (var (_, receiveBox, _, from) in _quickLog.ExtraBoxes)
            if (from.Length > 0) Fill(receiveBox, ContestState.ValueOf(prev, from));

        // Everything filled before this point came from the previous QSO, and that count decides
        // the wording of the status line.
        int already = _histFilled.Count;
        Fill(_qName, name);
        Fill(_qLocator, loc);
        // This is skipped when the previous QSO has already filled the box, because Fill leaves a
        // non-empty box alone.
        if (!serial) Fill(_qExR, exch);

        if (_histFilled.Count > 0)
            SetStatus(call + ": " + string.Join(", ", _histFilled.Values) + " — "
                + (already == 0 ? "from call history"
                    : already == _histFilled.Count ? "worked before" : "worked before + call history"));

        // Fills an empty box and remembers what was put in it; a box that already had
        // something in it is the operator's and is left alone.
        void Fill(TextBox box, string value)
        {
            // A box holding only spaces counts as empty and is overwritten.
            if (value.Length == 0 || box.Text.Trim().Length > 0) return;
            box.Text = value;
            _histFilled[box] = value;
        }
    }

    private void UpdateContestDupe()
    {
        // This can run before the quick-entry controls exist.
        if (_qCall == null) return;

        var normalBack = _qCallNormalBack;
        var call = _qCall.Text.Trim().ToUpperInvariant();
        var band = _qBand.Text.Trim();
        // An empty band box falls back to the rig's band.
        if (band.Length == 0) band = _bandInfo?.Invoke().Band ?? "";
        var mode = _qMode.Text.Trim();
        if (mode.Length == 0) mode = _quickLog.DefaultMode;

        // With no contest, nothing is a dupe.
        var (dupe, bands) = _contest?.DupeFor(call, band, mode) ?? (ContestState.Dupe.No, Array.Empty<string>());
        if (dupe == ContestState.Dupe.No)
        {
            _qCall.BackColor = normalBack;
            return;
        }

        bool sure = dupe == ContestState.Dupe.Yes;
        // A sure dupe and a call already worked on other bands are shown in different colours.
        _qCall.BackColor = sure ? Color.FromArgb(255, 120, 120) : Color.FromArgb(255, 255, 140);
        SetStatus(sure
            ? $"DUPE — {call} already worked on {band}"
            : $"{call} on {string.Join(", ", bands)}");
    }

    /// <summary>Another station's call, not just a retune of this one.</summary>
    internal bool IsAnotherSignal(double hz)
    {
        // Before any click, every signal counts as another.
        if (double.IsNaN(_lastClickHz)) return true;
        double width = _rttyMode ? _rtty.ShiftHz : _waterfall.BandwidthHz;
        // For example, with a 200 Hz CW bandwidth a click must land more than 100 Hz away, or
        // SameSignalFloorHz if that is larger. In RTTY with a 170 Hz shift the figure is 85 Hz.
        return Math.Abs(hz - _lastClickHz) > Math.Max(SameSignalFloorHz, width / 2.0);
    }

    #endregion

    /// <summary>The mark, from the centre the operator points at.</summary>
    private double MarkFor(double centreHz) => centreHz - _rtty.ShiftHz / 2.0;

    // ---------- the radio ----------

    /// <summary>
    /// The transceiver on the mode of this window, when the mode's setting allows it and a
    /// connected rig is on another mode. SSTV takes its sideband from the frequency (see
    /// <see cref="SstvFrequencies"/>), the audio modes follow the spot rules, and CW and RTTY
    /// are set by the rig system's own name for them. <see cref="RigConnected"/> does the one
    /// case nothing else sees, the radio appearing or returning while the window is already up.
    /// </summary>
    private void PutModeOnRig()
    {
        // Nothing is sent to the rig while the window is still starting.
        if (_starting) return;

        if (!_settings.GetBool(ModeSection, "mode_sets_rig", true)) return;

        var vfo = _rigState?.Invoke();
        if (vfo is not { } known || !known.Connected) return;

        string rigMode = _sstvMode
            ? SstvFrequencies.RigMode(SstvFrequencies.SideFor(known.FreqHz / 1e6, known.Mode), SstvFrequencies.UseData(_settings))
            : Info.Audio
                ? SpotMode.ForRig(_rttyMode ? "RTTY" : "DATA", known.FreqHz / 1e6, _settings.SpotDataAsPkt, false, true, _settings.RttyAfskUsb, false)
                : (_rttyMode ? "RTTY" : "CW");
        // The comparison ignores case and surrounding spaces, so a rig already on the mode is not
        // set again.
        if (rigMode.Equals(known.Mode.Trim(), StringComparison.OrdinalIgnoreCase)) return;

        _setRigMode?.Invoke(rigMode);
        SetStatus($"Radio set to {rigMode}.");
    }

    /// <summary>The rig was away and has come back while this window is open.</summary>
    internal void RigConnected()
    {
        // The mode is not changed while transmitting.
        if (IsDisposed || TransmitBusy()) return;
        PutModeOnRig();
    }

    /// <summary>
    /// Tune the rig under the mode's fixed centre line, and the dial frequency it chose,
    /// or null where that cannot be done. CAT only: RTTY claims the bottom of the audio
    /// baseband, and no CAT answer says where the receiver's filter sits under the
    /// audio, so a value read out of the radio's memory is not where the audio goes.
    ///
    /// One knob: the centre-of-passband button still moves the receive audio tone with
    /// the rig untouched (that is what you want with a tight filter setting around a
    /// signal); this is the other way round.
    /// </summary>
    private double? RigTuneForClick(double clickedCentreHz)
    {
        var vfo = _rigState?.Invoke();
        if (vfo is not { Connected: true } known || known.FreqHz <= 0) return null;

        // The clamp the correction uses, not the raw pitch: the drawn line sits there
        // and a click anywhere but exactly on it must not read as a nudge.
        double linePitch = Math.Clamp(_rtty.CatPitchHz, 300, 3000) + _rtty.ShiftHz / 2.0;
        double off = clickedCentreHz - linePitch;
        // A click within 2 Hz of the line leaves the rig alone.
        if (Math.Abs(off) < 2.0) return linePitch;   // on the line - nothing to correct

        // On SSB the image sits mirrored, so move the dial the other way to keep a
        // signal where the operator put it. On FSK the radio's own demodulator reads
        // the level the same whichever side - a LSB click still wants the dial moved
        // -off, which is what FSKR mems were set by in practice; on a transverter
        // whose sideband is flipped there is no CAT number that is right anyway
        // (see _afsk).
        bool sideband = known.Mode.ToUpperInvariant() is "LSB" or "RTTY" or "PKTLSB";
        // For example, a click at 1185 with the line at 1085 is off by 100 Hz. The dial moves up
        // 100 Hz on USB and down 100 Hz on the sidebands listed above.
        long tuned = known.FreqHz + (long)Math.Round(sideband ? -off : off);

        // Through the tune cooldown (see TuneRig): before it, an RTTY decode settle
        // kept calling straight to Hz, which is what was yanking the dial back while
        // a correction arrow was being run by hand.
        _tuneRig?.Invoke(tuned);

        SetStatus($"Rig {tuned / 1e6:0.000000} MHz");
        // The line pitch is returned, not the click, so the caller can put the cursor on the line.
        return linePitch;
    }

    /// <summary>
    /// This is the inverse of MarkFor. With a 170 Hz shift, a centre of 1500 has its mark at 1415.
    /// </summary>
    private double CentreFor(double markHz) => markHz + _rtty.ShiftHz / 2.0;

    /// <summary>Where this mode's cursor is (the same formula CentreFor/MarkFor use).</summary>
    internal double CursorHzFor(bool rtty) => (rtty ? _rttyMode : _cwMode)
        ? _waterfall.CursorHz
        : (rtty ? _settings.RttyCentreHz : _settings.CwCursorHz);

    /// <summary>The mode the cursor has always belonged to, as INI section/key.</summary>
    private (string Section, string Key) CursorKey => _rttyMode ? ("rtty", "centre_hz")
        : _sstvMode ? ("sstv", "cursor_hz")
        : _bleepsMode ? ("bleeps", "cursor_hz")
        : ("cw", "cursor_hz");

    /// <summary>The cursor is this mode's own; only <see cref="Load"/> wrote the other modes' keys.</summary>
    private void SaveCursorForMode()
    {
        var (section, key) = CursorKey;
        // Stored as a whole number of Hz.
        _settings.Set(section, key, (int)Math.Round(_waterfall.CursorHz));
    }

    /// <summary>Reopening a mode starts where it was left, not where the last Save All found its (stale) cursor.</summary>
    private void LoadCursorForMode()
    {
        var (section, key) = CursorKey;
        // If the mode has no stored key, the cursor stays where it is.
        _waterfall.CursorHz = _settings.GetInt(section, key, (int)Math.Round(_waterfall.CursorHz));
    }
}
