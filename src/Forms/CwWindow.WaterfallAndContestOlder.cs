/*
 * Builds and drives the colour row of the CW and RTTY window's waterfall, switches the waterfall
 * between standing and lying down, and feeds lying-down columns from the spectrum tap at a paced
 * rate. It also switches the key mode between CW and RTTY and their AFSK forms, checks contest
 * entries and dupes, fills the quick log from call history, and tunes the rig for clicked signals.
 * Two flags carry state across the methods. _loadingColours lets ShowColourRow set the colour
 * controls without their handlers saving settings. _switchingMode makes SetMode return at once, so
 * a mode switch cannot start another. _histFilled remembers which quick log boxes the history
 * filled, so the next lookup can take them back.
 */
using ShackAssistant.Helpers;
using ShackAssistant.Helpers.Audio;
using ShackAssistant.Models;

namespace ShackAssistant.Forms;

/// <summary>
/// The CW and RTTY window: a waterfall of the received audio, CW and RTTY decoders, and a
/// quick log for the contacts made from it.
/// </summary>
public sealed partial class CwWindow : Form
{
    /// <summary>
    /// Adds the columns completed since the last pass to the lying-down waterfall. Run on the
    /// UI thread.
    /// </summary>
    private void FeedColumns()
    {
        // The fields are copied to locals once, so the null checks and the uses below all see the
        // same objects even if the fields are replaced meanwhile.
        SpectrumAnalyzer? analyzer = _spectrum;
        SpectrumTap? tap = _hTap;
        ColumnPacer? pacer = _hPace;

        if (!_waterfall.Horizontal || analyzer == null || tap == null || pacer == null)
        {
            return;
        }

        // Nothing scrolls while sending.
        if (Sending?.IsSending ?? false)
        {
            return;
        }

        // Advance is given the analyzer's running total, the seconds since the clock started and
        // the _hEnds list; the loop below reads the end clocks of the due columns from _hEnds, and
        // a zero count means no column is due yet.
        int count = pacer.Advance(analyzer.Total, _hClock.Elapsed.TotalSeconds, _hEnds);

        if (count == 0)
        {
            return;
        }

        // Sets the tap's last bin to one past the bin holding the waterfall's top frequency before
        // any frame is read, so a change of MaxHz takes effect on this pass.
        tap.LastBin = tap.HzToBin(_waterfall.MaxHz) + 1;

        int drop = -1;
        int drawn = 0;

        // Each end clock gives at most one column, and frames the tap cannot supply are skipped,
        // not drawn blank.
        foreach (long clock in _hEnds)
        {
            float[]? power = tap.FrameEndingAt(clock);

            if (power == null)
            {
                continue;
            }

            if (drop < 0)
            {
                // Worked out once, from the first frame that exists, and clamped to that frame's
                // last index: with 200 bins and MaxHz in bin 250, drop is 199.
                drop = Math.Min(power.Length - 1, tap.HzToBin(_waterfall.MaxHz));
            }

            _hShape.Shape(power, drop, tap.HzPerBin);
            _waterfall.AddColumn(power, tap.HzPerBin);
            drawn++;
        }

        // Repaints only when a column was really added, so a pass where every frame was missing
        // costs no redraw.
        if (drawn > 0)
        {
            _waterfall.Invalidate();
        }
    }

    /// <summary>
    /// The row of colour controls above the waterfall: palette, noise, background, curve,
    /// contrast, orientation and the lying-down speed.
    /// </summary>
    private System.Windows.Forms.Panel BuildColourRow()
    {
        // Most controls sit at fixed x positions. Only the orientation keys, the speed label and
        // the speed box are moved by LayoutWfSpeed.
        Panel bar = new() { Dock = DockStyle.Top, Height = RowH };

        Label lblWaterfall = new()
        {
            Text = "Colours:",
            Location = new Point(8, 4),
            Width = 56,
            Height = LabH,
            AutoSize = false,
            TextAlign = ContentAlignment.MiddleLeft,
            Font = new Font("Arial", 9f)
        };
        bar.Controls.Add(lblWaterfall);

        _cboPalette = new ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDownList,
            Location = new Point(66, 2),
            Width = 110,
            Font = new Font("Arial", 9f)
        };
        _cboPalette.Items.AddRange(WaterfallPanel.PaletteNames);
        // The orientation is read before the palette changes, so the palette is stored under the
        // key of the orientation it was chosen in. The setting is written and saved only when it
        // differs from the stored value.
        _cboPalette.SelectedIndexChanged += (_, _) =>
        {
            if (_loadingColours)
            {
                return;
            }

            bool horizontal = _waterfall.Horizontal;

            _waterfall.Palette = (string)_cboPalette.SelectedItem!;
            _waterfall.ReDrawFromColumns();

            // Lying down and standing each remember their own palette.
            string key = horizontal ? "wf_palette_h" : "wf_palette";

            if (_settings.Get("cw", key, "") != _waterfall.Palette)
            {
                _settings.Set("cw", key, _waterfall.Palette);
                _settings.Save();
            }
        };
        bar.Controls.Add(_cboPalette);
        _tips.Tip(_cboPalette, "The colours of the waterfall. Lying down and standing each remember their own. The whole picture changes at once, including what is already on it.");
        AddDivider(bar, 182, 4);

        _lblCurve = new()
        {
            Location = new Point(512, 4),
            Width = 80,
            Height = LabH,
            AutoSize = false,
            TextAlign = ContentAlignment.MiddleLeft,
            Font = new Font("Arial", 9f),
            Text = "Curve 11 dB"
        };
        bar.Controls.Add(_lblCurve);

        _tbCurve = new TrackBar
        {
            AutoSize = false,
            Location = new Point(594, 2),
            Size = new Size(64, 22),
            Minimum = 3,
            Maximum = 30,
            TickStyle = TickStyle.None,
            SmallChange = 1,
            LargeChange = 3,
            Value = 11
        };
        // Redraws the stored columns with the new curve. It then restores the last mix rate,
        // unless none is recorded (NaN), and re-anchors auto contrast when the sharpness factor is
        // not 1.
        _tbCurve.ValueChanged += (_, _) =>
        {
            if (_loadingColours)
            {
                return;
            }

            _waterfall.DrawColumns((float)_tbCurve.Value);
            _lblCurve.Text = $"Curve {_tbCurve.Value} dB";

            if (!double.IsNaN(_lastWfMix))
            {
                _waterfall.MixRate = _lastWfMix;
            }

            if (_waterfall.AutoContrast && !MathEx.NearlyEqual(_waterfall.SharpnessFactor, 1f))
            {
                _waterfall.Reanchor();
            }

            // Throttles graph repaints: while the slider moves fast, InvalidateGraphs runs at most
            // once per GraphMinMs. _graphsUpdating is always stamped with the time of the last
            // movement.
            long now = Environment.TickCount64;

            if (now - _graphsPainted >= GraphMinMs)
            {
                _graphsPainted = now;
                InvalidateGraphs();
            }

            _graphsUpdating = now;
        };
        bar.Controls.Add(_tbCurve);
        _tips.Tip(_tbCurve, "Over how many decibels the colours climb from the dark background to the brightest. Small is steep, the CW Skimmer look - a signal is there or it is not. Large is gentle, so a stronger signal shows brighter. Where the curve starts is the Noise slider. Applies standing and lying down alike.");
        AddDivider(bar, 506, 4);

        // Placed by LayoutWfSpeed.
        _chkVertical = ToggleButton("Vertical", 0, 2, 66, 22);
        _chkHorizontal = ToggleButton("Horizontal", 0, 2, 80, 22);

        // These two handlers are not guarded by _loadingColours, so a Checked change made by
        // ShowColourRow also reaches SetHorizontal.
        _chkVertical.CheckedChanged += (_, _) => SetHorizontal(!_chkVertical.Checked);
        _chkHorizontal.CheckedChanged += (_, _) => SetHorizontal(_chkHorizontal.Checked);
        bar.Controls.Add(_chkVertical);
        bar.Controls.Add(_chkHorizontal);
        _tips.Tip(_chkVertical, "Stand the waterfall up: frequency left to right, the newest line at the top.");
        _tips.Tip(_chkHorizontal, "Lay the waterfall down: time runs left to right with now at the right edge, the band from high at the top to low at the bottom, like CW Skimmer. The speed is right of this key. CW only - in RTTY the waterfall stands.");

        Panel divOrient = AddDivider(bar, 0, 4);
        Panel divWfSpeed = AddDivider(bar, 0, 4);
        Label lblWfSpeed = new()
        {
            Text = "Speed:",
            Width = 44,
            Height = LabH,
            Top = 4,
            AutoSize = false,
            TextAlign = ContentAlignment.MiddleLeft,
            Font = new Font("Arial", 9f)
        };
        bar.Controls.Add(lblWfSpeed);

        _cboWfSpeed = new ComboBox
        {
            Top = 2,
            Width = 84,
            DropDownStyle = ComboBoxStyle.DropDownList,
            Font = new Font("Arial", 9f)
        };

        foreach (int s in WfSpeeds)
        {
            _cboWfSpeed.Items.Add($"{s} col/s");
        }

        // The selected index is clamped, so no selection (-1) reads as the first speed. The pacer
        // is reset even when the speed has not changed. The setting is saved only on a real
        // change.
        _cboWfSpeed.SelectedIndexChanged += (_, _) =>
        {
            if (_loadingColours)
            {
                return;
            }

            int cps = WfSpeeds[Math.Clamp(_cboWfSpeed.SelectedIndex, 0, WfSpeeds.Length - 1)];

            _hPace?.Reset();

            if (cps == _hColsPerSec)
            {
                return;
            }

            _hColsPerSec = cps;
            _settings.Set("cw", "wf_cols_sec", cps);
            _settings.Save();
        };
        bar.Controls.Add(_cboWfSpeed);
        _tips.Tip(_cboWfSpeed, "How fast the waterfall runs lying down, in columns a second. Standing it is not used, so it greys out.");

        bar.Resize += (_, _) => LayoutWfSpeed();
        LayoutWfSpeed();

        AddDivider(bar, 322, 4);

        _lblBackground = new Label
        {
            Location = new Point(328, 4),
            Width = 106,
            Height = LabH,
            AutoSize = false,
            TextAlign = ContentAlignment.MiddleLeft,
            Font = new Font("Arial", 9f),
            Text = "Background 8%"
        };
        bar.Controls.Add(_lblBackground);

        _tbBackground = new TrackBar
        {
            AutoSize = false,
            Location = new Point(436, 2),
            Size = new Size(64, 22),
            Minimum = 0,
            Maximum = 50,
            TickStyle = TickStyle.None,
            SmallChange = 2,
            LargeChange = 5,
            Value = 8
        };
        // The label is updated before the loading check, so it follows the slider even while
        // ShowColourRow is setting it.
        _tbBackground.ValueChanged += (_, _) =>
        {
            _lblBackground.Text = $"Background {_tbBackground.Value}%";

            if (_loadingColours)
            {
                return;
            }

            _tbBackground_MovedScales();
        };
        bar.Controls.Add(_tbBackground);
        _tips.Tip(_tbBackground, "How bright the band noise itself is drawn. Low keeps the background almost black; higher lets the texture of the noise come up, still well under the brightness of a signal. Applies standing and lying down alike.");

        _lblFloor.Location = new Point(188, 4);
        _tbFloor.Location = new Point(258, 2);
        _lblContrast.Location = new Point(670, 4);
        _tbContrast.Location = new Point(748, 2);
        _chkAutoContrast.Location = new Point(810, 2);
        bar.Controls.AddRange(new Control[] { _lblFloor, _tbFloor, _lblContrast, _tbContrast, _chkAutoContrast });
        AddDivider(bar, 664, 4);
        // Runs again because the first call, at construction, came before _chkAutoContrast was
        // moved to its place. Without it the orientation keys and the speed box would sit after
        // the check box's old position.
        LayoutWfSpeed();

        return bar;

        // The orientation keys and the speed follow the last of the fixed controls.
        void LayoutWfSpeed()
        {
            // Lays out left to right from the auto-contrast box: divider, Vertical, Horizontal,
            // divider, speed label, then the speed box, each placed from the right edge of the one
            // before.
            int x = _chkAutoContrast.Right + 6;
            divOrient.Left = x;
            _chkVertical.Left = x + 6;
            _chkHorizontal.Left = _chkVertical.Right;
            divWfSpeed.Left = _chkHorizontal.Right + 6;
            lblWfSpeed.Left = divWfSpeed.Left + 6;
            _cboWfSpeed.Left = lblWfSpeed.Right + 2;
        }
    }

    /// <summary>
    /// Puts the colour controls in step with the waterfall's current orientation and values.
    /// _loadingColours is up while it does so, so the palette, curve, background and speed handlers
    /// skip their saving and redrawing.
    /// </summary>
    private void ShowColourRow()
    {
        _loadingColours = true;

        try
        {
            bool horizontal = _waterfall.Horizontal;
            // Each orientation keeps its own stored palette and has its own default when none is
            // stored.
            string palette = horizontal
                ? _settings.Get("cw", "wf_palette_h", "Skimmer cyan")
                : _settings.Get("cw", "wf_palette", "Classic");

            _waterfall.Palette = palette;
            _cboPalette.SelectedItem = _waterfall.Palette;

            // Rounded and clamped into the slider's range: a CurveDb of 2.4 becomes 2, then 3, the
            // minimum.
            _tbCurve.Value = Math.Clamp((int)Math.Round(_waterfall.CurveDb), _tbCurve.Minimum, _tbCurve.Maximum);
            _lblCurve.Text = $"Curve {_tbCurve.Value} dB";
            _tbCurve.Enabled = _lblCurve.Enabled = true;

            // Background is a fraction: 0.08 shows as 8%. Anything above 0.5 shows as 50.
            _tbBackground.Value = Math.Clamp((int)Math.Round(_waterfall.Background * 100f), 0, 50);
            _lblBackground.Text = $"Background {_tbBackground.Value}%";
            _tbBackground.Enabled = _lblBackground.Enabled = true;

            _chkHorizontal.Checked = horizontal;
            _chkVertical.Checked = !horizontal;
            // In RTTY the Horizontal key is greyed out, because the waterfall always stands there.
            _chkHorizontal.Enabled = !_rttyMode;
            _chkVertical.Enabled = true;

            // A speed not in WfSpeeds gives IndexOf -1, which selects the first speed.
            _cboWfSpeed.SelectedIndex = Math.Max(0, Array.IndexOf(WfSpeeds, _hColsPerSec));
            _cboWfSpeed.Enabled = horizontal;
        }
        finally
        {
            _loadingColours = false;
        }
    }

    private bool WantHorizontal
    {
        get
        {
            // Standing stays the default, and RTTY always stands.
            return _settings.GetBool("cw", "wf_horizontal", false) && !_rttyMode;
        }
    }

    /// <summary>
    /// Matches the waterfall's orientation to the mode and the setting, then shows the colour
    /// row for it.
    /// </summary>
    private void ApplyOrientation()
    {
        bool horizontal = WantHorizontal;

        // The pacer and the shaper are reset only when the orientation really changes. The colour
        // row is refreshed either way.
        if (_waterfall.Horizontal != horizontal)
        {
            _waterfall.Horizontal = horizontal;
            _hPace?.Reset();
            _hShape.Reset();
        }

        ShowColourRow();
    }

    /// <summary>
    /// Called from both orientation keys. Refused or no-change requests still call ShowColourRow,
    /// which puts both keys back to match the real orientation.
    /// </summary>
    private void SetHorizontal(bool on)
    {
        if (on && _rttyMode)
        {
            ShowColourRow();
            return;
        }

        if (on == _waterfall.Horizontal)
        {
            ShowColourRow();
            return;
        }

        // The setting is saved before the waterfall changes, so WantHorizontal agrees with the new
        // state when ApplyOrientation later reads it.
        _settings.Set("cw", "wf_horizontal", on);
        _settings.Save();
        _waterfall.Horizontal = on;
        _hPace?.Reset();
        _hShape.Reset();
        ShowColourRow();
        SetStatus(on ? "Waterfall horizontal" : "Waterfall vertical");
    }

    private string ModeName => _rttyMode ? "RTTY" : "CW";

    private string WindowName => (_rttyMode ? "RTTY Master" : "CW Master") + (_afsk ? " (AFSK)" : "");

    /// <summary>
    /// First throws InvalidOperationException when the mode has no entry in ModeChoices.
    /// </summary>
    private static ModeChoice Choice(KeyMode mode)
    {
        return ModeChoices.First(c => c.Mode == mode);
    }

    /// <summary>
    /// Matches the stored key_mode against the enum names, ignoring case and spaces around it. An
    /// empty or unknown value falls back to ModeFromOldKeys.
    /// </summary>
    private KeyMode StoredMode()
    {
        string stored = _settings.Get("cw", "key_mode", "").Trim();

        foreach (ModeChoice choice in ModeChoices)
        {
            if (stored.Equals(choice.Mode.ToString(), StringComparison.OrdinalIgnoreCase))
            {
                return choice.Mode;
            }
        }

        return ModeFromOldKeys(_settings);
    }

    private bool ContestOn
    {
        get
        {
            // Reads _contest once, so the null check and On use the same object.
            ContestState? contest = _contest;
            return contest != null && contest.On;
        }
    }

    /// <summary>
    /// A serial is reserved only in a contest and only once a callsign is typed. The exchange box
    /// is then re-rendered to show it.
    /// </summary>
    private void ReserveSerial()
    {
        if (!ContestOn || _qCall.Text.Trim().Length == 0)
        {
            return;
        }

        _contest.Reserve();
        ApplyContestExchange();
    }

    private void ApplyContestExchange()
    {
        if (!ContestOn)
        {
            return;
        }

        // The same rendered text goes into the box and into _qExSAuto, which keeps a record of
        // what was written there automatically. The rendering depends on the band typed in the
        // quick log.
        UITheme.ShowSerialState(_qExS, _contest.ClaimsSerial, _contest.HasReservation);
        _qExS.Text = _qExSAuto = _contest.RenderedFor(_qBand.Text);
    }

    /// <summary>
    /// Tells the operator which contest fields are still empty and returns the status line,
    /// or null when the entry is complete.
    /// </summary>
    private string? ContestEntryProblem(CwLogEntry entry)
    {
        // Outside a contest the list is empty, so the result is null and the entry can be logged.
        List<string> missing = ContestMissingFields(entry);

        if (missing.Count == 0)
        {
            return null;
        }

        Control? first = MissingBox(missing[0]);
        string text = missing.Count == 1
            ? "The " + missing[0] + " is still empty."
            : "These are still empty:" + Environment.NewLine + "  " + string.Join(Environment.NewLine + "  ", missing);

        MessageBox.Show(this, text + Environment.NewLine + Environment.NewLine + "The QSO has NOT been logged.",
            _contest.Name + " — incomplete entry", MessageBoxButtons.OK, MessageBoxIcon.Warning);

        if (first != null)
        {
            // Focus is deferred through BeginInvoke, so it is applied after this handler finishes
            // rather than while the call is still in progress.
            BeginInvoke(new Action(() => first.Focus()));
        }

        // With RST sent and received exchange missing this gives "Not logged — RST sent, received
        // exchange still empty."
        return "Not logged — " + string.Join(", ", missing) + " still empty.";
    }

    private List<string> ContestMissingFields(CwLogEntry entry)
    {
        List<string> missing = new();

        if (!ContestOn)
        {
            return missing;
        }

        // The order here is the order reported, and the first missing field is the one focused. A
        // value of only spaces counts as empty.
        Need("callsign", entry.Callsign);
        Need("RST sent", entry.RstSent);
        Need("RST received", entry.RstReceived);
        Need("sent exchange", entry.ExchangeSent);
        Need("received exchange", entry.ExchangeReceived);
        return missing;

        void Need(string label, string value)
        {
            if (value.Trim().Length == 0)
            {
                missing.Add(label);
            }
        }
    }

    private Control? MissingBox(string label)
    {
        // The labels must match those used by ContestMissingFields exactly. Any other text gives
        // null, and then no box is focused.
        return label switch
        {
            "callsign" => _qCall,
            "RST sent" => _qRstS,
            "RST received" => _qRstR,
            "sent exchange" => _qExS,
            "received exchange" => _qExR,
            _ => null
        };
    }

    /// <summary>
    /// A logbook change can turn a call into a dupe and move the serial, so both the dupe colour
    /// and the sent exchange are refreshed.
    /// </summary>
    internal void LogbookChanged()
    {
        UpdateContestDupe();
        ApplyContestExchange();
    }

    /// <summary>
    /// Fills the empty quick log boxes from the call history and, in a contest, from the last
    /// contact with the station. What it filled before is cleared first if nobody changed it.
    /// </summary>
    private void ApplyCallHistory()
    {
        // Takes back the previous lookup: a box is cleared only if its text still equals what was
        // put there, so edits by the operator stay. The loop runs over a copy, so the dictionary
        // may change while boxes are cleared.
        foreach (KeyValuePair<TextBox, string> filled in _histFilled.ToList())
        {
            if (filled.Key.Text == filled.Value)
            {
                filled.Key.Text = "";
            }
        }

        _histFilled.Clear();

        if (_callHistory == null)
        {
            return;
        }

        string call = _qCall.Text.Trim().ToUpperInvariant();

        // Fewer than three characters is not looked up, and boxes filled earlier stay cleared.
        if (call.Length < 3)
        {
            return;
        }

        (string name, string locator, string exchange) = _callHistory.Invoke(call);
        QsoRecord? previous = ContestOn ? _contest?.PreviousQso?.Invoke(call) : null;
        // When the main received exchange is a serial, _qExR is filled from neither the previous
        // contact nor the history.
        bool serialReceived = ContestOn && ContestState.MainRcvIsSerial(_contest?.Current);

        // The previous contact fills first. Because Fill never overwrites a box that has text, the
        // log wins over call history for the received exchange.
        if (previous != null && !serialReceived)
        {
            Fill(_qExR, ContestState.ValueOf(previous, ContestState.MainRcvFeeds(_contest?.Current)));
        }

        foreach (var (_, box, _, feeds) in _quickLog.ExtraBoxes)
        {
            if (feeds.Length > 0)
            {
                Fill(box, ContestState.ValueOf(previous, feeds));
            }
        }

        // Counts what came from the previous contact, to word the status. For example, the log
        // fills _qExR (1), then history adds name and locator (3 in all), so the status reads
        // "worked before + call history".
        int fromLog = _histFilled.Count;
        Fill(_qName, name);
        Fill(_qLocator, locator);

        if (!serialReceived)
        {
            Fill(_qExR, exchange);
        }

        if (_histFilled.Count > 0)
        {
            SetStatus(call + ": " + string.Join(", ", _histFilled.Values) + " — " +
                (fromLog == 0 ? "from call history" : fromLog == _histFilled.Count ? "worked before" : "worked before + call history"));
        }

        void Fill(TextBox box, string value)
        {
            // Empty values are never written, and a box that already holds text is never
            // overwritten.
            if (value.Length == 0 || box.Text.Trim().Length > 0)
            {
                return;
            }

            box.Text = value;
            _histFilled[box] = value;
        }
    }

    private void UpdateContestDupe()
    {
        if (_qCall == null)
        {
            return;
        }

        // The call is compared in upper case. A blank band falls back to the rig's band, and a
        // blank mode to the quick log's default.
        Color normal = _qCallNormalBack;
        string call = _qCall.Text.Trim().ToUpperInvariant();
        string band = _qBand.Text.Trim();

        if (band.Length == 0)
        {
            band = _bandInfo?.Invoke().Item1 ?? "";
        }

        string mode = _qMode.Text.Trim();

        if (mode.Length == 0)
        {
            mode = _quickLog.DefaultMode;
        }

        ContestState? contest = _contest;
        (ContestState.Dupe dupe, IReadOnlyList<string> bands) = contest == null
            ? (ContestState.Dupe.No, Array.Empty<string>())
            : contest.DupeFor(call, band, mode);

        if (dupe == ContestState.Dupe.No)
        {
            _qCall.BackColor = normal;
            return;
        }

        // A real dupe turns the call red and names the band. Any other result that is not No turns
        // it yellow and lists the bands it was worked on.
        bool isDupe = dupe == ContestState.Dupe.Yes;
        _qCall.BackColor = isDupe ? Color.FromArgb(255, 120, 120) : Color.FromArgb(255, 255, 140);
        SetStatus(isDupe ? "DUPE — " + call + " already worked on " + band : call + " on " + string.Join(", ", bands));
    }

    internal bool IsAnotherSignal(double hz)
    {
        // Before any click, every signal counts as another one.
        if (double.IsNaN(_lastClickHz))
        {
            return true;
        }

        double width = _rttyMode ? _rtty.ShiftHz : _waterfall.BandwidthHz;
        // The gap must exceed half the signal's width and at least SameSignalFloorHz. With a CW
        // bandwidth of 200 Hz and a smaller floor, a click 80 Hz from the last is the same signal
        // and one 120 Hz away is another.
        return Math.Abs(hz - _lastClickHz) > Math.Max(SameSignalFloorHz, width / 2);
    }

    /// <summary>
    /// The inverse of CentreFor. With a 170 Hz shift, a centre of 1500 Hz gives a mark of 1415 Hz.
    /// </summary>
    private double MarkFor(double centreHz)
    {
        return centreHz - _rtty.ShiftHz / 2;
    }

    private void PutModeOnRig()
    {
        // Nothing is sent during start-up, when the mode_sets_rig setting is off, or when the
        // rig's state is unknown or not available.
        if (_starting)
        {
            return;
        }

        if (!_settings.GetBool(ModeSection, "mode_sets_rig", true))
        {
            return;
        }

        (bool known, long hz, string rigMode) = _rigState?.Invoke() ?? default;

        if (!known)
        {
            return;
        }

        // With AFSK the rig mode comes from SpotMode.ForRig, for RTTY or data at the rig's
        // frequency in MHz. Otherwise the rig is asked for plain RTTY or CW.
        string mode = _afsk
            ? SpotMode.ForRig(_rttyMode ? "RTTY" : "DATA", hz / 1e6, _settings.SpotDataAsPkt, false, _settings.RttyAfskUsb, false)
            : _rttyMode ? "RTTY" : "CW";

        // The comparison is trimmed and ignores case, so a rig already in the mode is not sent a
        // command.
        if (mode.Equals(rigMode.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        _setRigMode?.Invoke(mode);
        SetStatus("Radio set to " + mode + ".");
    }

    /// <summary>
    /// Retunes the rig so the clicked signal lands on the CAT pitch and returns where it then
    /// sits in the audio, or null when the rig's frequency is not known.
    /// </summary>
    private double? RigTuneForClick(double clickedCentreHz)
    {
        (bool known, long hz, string rigMode) = _rigState?.Invoke() ?? default;

        if (!known || hz <= 0)
        {
            return null;
        }

        // The target is the pair's centre, half a shift above the CAT pitch, which is clamped to
        // 300–3000 Hz. With a 1000 Hz pitch and a 170 Hz shift the pitch is 1085 Hz.
        double pitch = Math.Clamp(_rtty.CatPitchHz, 300d, 3000d) + _rtty.ShiftHz / 2;
        double offset = clickedCentreHz - pitch;

        // A click within 2 Hz of the target does not retune.
        if (Math.Abs(offset) < 2)
        {
            return pitch;
        }

        string upper = rigMode.ToUpperInvariant();
        // In these modes higher audio means lower RF, so the offset is turned round. A rig at
        // 14,080,000 Hz with a click 200 Hz above the target goes to 14,080,200 Hz in USB but
        // 14,079,800 Hz in LSB.
        bool lowerSideband = upper == "LSB" || upper == "RTTY" || upper == "PKTLSB";
        long target = hz + (long)Math.Round(lowerSideband ? -offset : offset);

        _tuneRig?.Invoke(target);
        SetStatus($"Rig {target / 1e6:0.000000} MHz");
        return pitch;
    }

    private double CentreFor(double markHz)
    {
        return markHz + _rtty.ShiftHz / 2;
    }

    /// <summary>
    /// For the mode not in use the stored cursor is returned. For the current mode it is the live
    /// waterfall cursor.
    /// </summary>
    internal double CursorHzFor(bool rtty)
    {
        if (rtty != _rttyMode)
        {
            return rtty ? _settings.RttyCentreHz : _settings.CwCursorHz;
        }

        return _waterfall.CursorHz;
    }

    /// <summary>
    /// CW and RTTY keep separate cursors. The key follows _rttyMode, so SetMode saves before
    /// changing the mode and loads after.
    /// </summary>
    private (string Section, string Key) CursorKey => _rttyMode ? ("rtty", "centre_hz") : ("cw", "cursor_hz");

    private void SaveCursorForMode()
    {
        (string section, string key) = CursorKey;
        _settings.Set(section, key, (int)Math.Round(_waterfall.CursorHz));
    }

    private void LoadCursorForMode()
    {
        (string section, string key) = CursorKey;
        // With nothing stored the cursor stays where it is.
        _waterfall.CursorHz = _settings.GetInt(section, key, (int)Math.Round(_waterfall.CursorHz));
    }

    private void ShowCwViewTabs(bool show)
    {
        if (_view == null || _pgAnalysis == null || _pgSkimmer == null)
        {
            return;
        }

        if (show)
        {
            if (!_view.TabPages.Contains(_pgAnalysis))
            {
                // Insert positions are capped at the tab count, so this works when fewer pages are
                // present. Analysis is inserted before Skimmer.
                _view.TabPages.Insert(Math.Min(1, _view.TabCount), _pgAnalysis);
            }

            if (!_view.TabPages.Contains(_pgSkimmer))
            {
                _view.TabPages.Insert(Math.Min(2, _view.TabCount), _pgSkimmer);
            }

            return;
        }

        // If one of the pages about to go is showing, the first tab is selected first.
        if (_view.SelectedTab == _pgAnalysis || _view.SelectedTab == _pgSkimmer)
        {
            _view.SelectedIndex = 0;
        }

        _view.TabPages.Remove(_pgAnalysis);
        _view.TabPages.Remove(_pgSkimmer);
    }

    private void ShowModeBox()
    {
        // While the flag is up, SetMode returns at once, so a selection change raised here cannot
        // start another switch. The earlier value is restored, so a call from inside SetMode
        // leaves the flag up.
        bool was = _switchingMode;
        _switchingMode = true;

        try
        {
            _cboMode.SelectedItem = Choice(_mode);
        }
        finally
        {
            _switchingMode = was;
        }
    }

    private void EditModeSettings()
    {
        using RttyModeSettingsForm dialog = new(_rtty) { Changed = SaveRtty };
        dialog.ShowDialog(this);
    }

    private void SaveRtty()
    {
        _rtty.Save(_settings);
        _settings.Save();

        // The receiver is updated under _decLock, the lock SetMode also holds around the decoders.
        // The mark is worked out from the cursor taken as the pair's centre.
        lock (_decLock)
        {
            _rttyRx?.Apply(_rtty, MarkFor(_waterfall.CursorHz), AfskFlip);
        }

        ShowTonePair();
    }

    private void ShowTonePair()
    {
        if (_rttyMode)
        {
            _waterfall.PairShiftHz = _rtty.ShiftHz;
            // The bandwidth is twice the baud rate, kept within 20–1000 Hz: 45.45 baud gives 90.9
            // Hz. The tuning mark shows only when CAT tuning is on.
            _waterfall.BandwidthHz = Math.Clamp(2 * _rtty.Baud, 20d, 1000d);
            _waterfall.TuneMarkHz = _rtty.CatTune ? Math.Clamp(_rtty.CatPitchHz, 300d, 3000d) : 0d;
            return;
        }

        // In CW the pair and the tuning mark are cleared, and the bandwidth comes from the
        // bandwidth slider.
        _waterfall.PairShiftHz = 0;
        _waterfall.TuneMarkHz = 0;
        _waterfall.BandwidthHz = _tbBandwidth.Value;
    }

    private void SetMode(KeyMode mode)
    {
        if (_switchingMode)
        {
            return;
        }

        _switchingMode = true;
        // The receive device and the AFSK state from before the switch are kept for the checks
        // after the finally block.
        string previousDevice = RxDevice;
        bool previousAfsk = _afsk;
        StopTune();

        try
        {
            // Saved before _mode changes, because CursorKey follows the mode.
            SaveCursorForMode();
            // Cleared so the first click in the new mode counts as a new signal.
            _lastClickHz = double.NaN;
            _mode = mode;
            bool rtty = _rttyMode;
            _rxLog.Rtty = rtty;
            ShowModeBox();
            LoadCursorForMode();
            Text = UITheme.WindowTitle(WindowName);

            // The quick log's mode follows the change unless the operator typed another.
            string previous = _quickLog.DefaultMode;
            _quickLog.DefaultMode = ModeName;

            // With the box still "CW", switching to RTTY writes "RTTY". A typed "FT8" stays.
            if (_quickLog.ModeBox.Text.Trim().Equals(previous, StringComparison.OrdinalIgnoreCase))
            {
                _quickLog.ModeBox.Text = ModeName;
            }

            // Hidden rather than removed, so switching back costs nothing.
            foreach (Control c in _cwBarOnly) c.Visible = !rtty;
            foreach (Control c in _cwCtrlOnly) c.Visible = !rtty;
            foreach (Control c in _rttyCtrlOnly) c.Visible = rtty;

            _btnModeSettings.Visible = _chkReverse.Visible = rtty;
            _btnTune.Visible = _afsk;

            // In RTTY the status label's left edge depends on _chkReverse.Right, so the bar is
            // laid out first and laid out again after the label has moved.
            LayoutTxBar();
            _lblStatus.Left = rtty ? _chkReverse.Right + LogicalToDeviceUnits(8) : LogicalToDeviceUnits(_statusLeftCw);
            LayoutTxBar();
            ApplyOrientation();
            ShowTxTone();

            if (rtty)
            {
                lock (_decLock)
                {
                    // The RTTY receiver is made on first use and then kept. Each switch applies
                    // the current settings and resets it.
                    _rttyRx ??= NewRttyReceiver();
                    _rttyRx.Apply(_rtty, MarkFor(_waterfall.CursorHz), AfskFlip);
                    _rttyRx.Reset();
                }
            }

            lock (_decLock)
            {
                // The CW decoder is broken off on every switch.
                _decoder?.Break();
            }

            ShowCwViewTabs(!rtty);
            // The meter threshold is the RTTY squelch in RTTY, and the stored CW threshold
            // (default 12 dB) in CW.
            _meter.Threshold = rtty ? (float)_rtty.SquelchDb : _settings.GetInt("cw", "threshold_db", 12);

            _settings.Set("cw", "key_mode", _mode.ToString());

            if (rtty)
            {
                // Only the section of the new mode gets its AFSK flag written.
                _settings.Set("rtty", "afsk", _mode == KeyMode.RttyAfsk);
            }
            else
            {
                _settings.Set("cw", "afsk", _mode == KeyMode.CwAfsk);
            }

            _settings.Save();
            ShowTonePair();
            ShowRttySettings();
        }
        finally
        {
            _switchingMode = false;
        }

        // These run after the guard is down: reopening capture, setting the rig mode and the ALC
        // warning.
        ReopenCaptureIfDeviceChanged(previousDevice);
        PutModeOnRig();
        WarnAboutAlc(previousAfsk);
    }

    private RttyReceiver NewRttyReceiver()
    {
        RttyReceiver receiver = new();
        receiver.TextDecoded += text =>
        {
            // Decoded text is posted to the UI thread. It is dropped once the window is disposed
            // or has no handle, because BeginInvoke needs one.
            if (IsDisposed || !IsHandleCreated)
            {
                return;
            }

            BeginInvoke(new Action(() => AppendDecoded(text)));
        };
        return receiver;
    }

    private void ShowRttySettings()
    {
        // Sets the check boxes with _switchingMode up, as ShowModeBox does, and restores the
        // earlier value afterwards.
        bool was = _switchingMode;
        _switchingMode = true;

        try
        {
            _chkCatTune.Checked = _rtty.CatTune;
            _chkReverse.Checked = _rtty.Reverse;
        }
        finally
        {
            _switchingMode = was;
        }
    }

    private static CheckBox ToggleButton(string text, int x, int y, int w, int h)
    {
        ToggleKey key = new()
        {
            Text = text,
            Appearance = Appearance.Button,
            FlatStyle = FlatStyle.Flat,
            TextAlign = ContentAlignment.MiddleCenter,
            AutoSize = false,
            Location = new Point(x, y),
            Size = new Size(w, h),
            Font = new Font("Arial", 9f),
            BackColor = SystemColors.Control
        };
        key.FlatAppearance.BorderSize = 0;
        key.FlatAppearance.CheckedBackColor = ToggleOn;
        // The back colour follows every change of Checked. The first call sets it for the starting
        // state.
        key.CheckedChanged += (_, _) => ShowState();
        ShowState();
        return key;

        void ShowState()
        {
            key.BackColor = key.Checked ? ToggleOn : SystemColors.Control;
        }
    }

    private static Panel AddDivider(Panel bar, int x, int inset = 4)
    {
        Panel divider = new()
        {
            Location = new Point(x, inset),
            Size = new Size(1, Math.Max(8, bar.Height - inset * 2)),
            BackColor = SystemColors.ControlDark
        };
        bar.Controls.Add(divider);
        return divider;
    }

    /// <summary>
    /// Runs the work and then scrolls the decoded text back to the line that was at its top.
    /// </summary>
    private void KeepingTheView(Action work)
    {
        // Without a handle there is nothing to scroll, so the work just runs.
        if (!_txtDecoded.IsHandleCreated)
        {
            work();
            return;
        }

        nint handle = _txtDecoded.Handle;
        // EM_GETFIRSTVISIBLELINE gives the top visible line before and after the work.
        int before = (int)SendMessage(handle, EM_GETFIRSTVISIBLELINE, IntPtr.Zero, IntPtr.Zero);
        work();
        int after = (int)SendMessage(handle, EM_GETFIRSTVISIBLELINE, IntPtr.Zero, IntPtr.Zero);

        if (after != before)
        {
            SendMessage(handle, EM_LINESCROLL, IntPtr.Zero, before - after);
        }
    }
}
