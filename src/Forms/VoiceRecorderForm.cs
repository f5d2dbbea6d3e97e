/*
 * Records a take from a chosen microphone, runs it through ClipProcessor for trimming, high-pass,
 * compression and normalising, shows the result on a waveform, plays it back and writes it to a
 * WAV file. The capture thread delivers blocks to OnSamples, which under _gate keeps the loudest
 * sample and, while a take runs, the samples themselves. A 50 ms timer drains that peak into the
 * meter and moves the status text and playhead. Ending a take copies the buffer into _raw, and
 * every later control change recomputes _done from _raw, so the captured material itself is never
 * altered. Controls are filled from the "voice" settings section while _loading is true, and each
 * change is written back.
 */
using System.Diagnostics;
using ShackAssistant.Helpers;
using ShackAssistant.Helpers.Audio;

namespace ShackAssistant.Forms;

/// <summary>
/// Record a clip, clean it up, and keep it - in an occupied radio room the only
/// honest way to know the result is good is to hear it.
///
/// None of this is applied live to a transmission. Here the clip is
/// processed once, and what comes out is what is recorded.
/// </summary>
internal sealed class VoiceRecorderForm : Form
{
    /// <summary>
    /// Holds the settings section read on open and written on every change, plus the wav folder
    /// that Save starts in.
    /// </summary>
    private readonly AppSettings _settings;
    private const string Sec = "voice";
    /// <summary>
    /// Zero means the monitor's own DPI; Dpi below reads this on every call.
    /// </summary>
    private readonly int _scaleDpi;

    private ComboBox _cboMic;
    private TrackBar _trkLevel;
    private Label _lblLevel;
    private LevelBar _meter;
    private WavePanel _wave;
    private Button _btnRec, _btnPlay, _btnAuto, _btnSave, _btnClose;
    private Panel _bottom;
    private Label _lblInfo;
    private Label _lblStatus;
    private TrackBar _trkThreshold, _trkPadding, _trkPeak, _trkLoud,
        _trkCompThr, _trkCompRatio;
    private ComboBox _cboMode;
    private ComboBox _cboOut;
    private Label _lblOut;
    private CheckBox _chkHp;

    /// <summary>
    /// Null whenever no microphone is open; OpenInput and CloseInput are the only places that set
    /// it.
    /// </summary>
    private WaveInCapture? _capture;

    /// <summary>
    /// Fires every 50 ms on the UI thread, so the meter and playhead update 20 times a second.
    /// </summary>
    private readonly System.Windows.Forms.Timer _tick = new() { Interval = 50 };
    private readonly Stopwatch _recClock = new();
    private readonly WavPlayer _player = new();

    private GroupBox _grp, _grpInput, _grpRec;
    /// <summary>
    /// Rebuilt on every LayoutRows pass by LayoutStrip, and turned into the form's minimum width.
    /// </summary>
    private int _needW;

    // The microphone audio being recorded, at the capture rate, mono. The
    // capture thread adds to it and the UI thread reads it, both under _gate.
    private readonly List<float> _buffer = new();
    private readonly object _gate = new();

    // The captured material, kept so the processing controls can be dragged
    // and the result recomputed without recording again.
    private float[] _raw = Array.Empty<float>();
    /// <summary>
    /// Every duration, trim position and processing pass for the material in _raw is computed at
    /// this rate.
    /// </summary>
    private int _rawRate = 48000;
    // The rate of the capture now open, which becomes _rawRate when a take ends.
    private int _capRate = 48000;

    // The cut points dragged on the waveform, which override the automatic
    // silence detection until Auto Trim is pressed or the material changes.
    private (int Start, int End)? _manual;

    /// <summary>
    /// The processed result of _raw with the current settings; Play and Save both use it, and it is
    /// replaced on every Reprocess.
    /// </summary>
    private ClipResult? _done;
    /// <summary>
    /// Read by the capture thread inside _gate, so starting and stopping a take flips it inside the
    /// same lock.
    /// </summary>
    private bool _recording;
    /// <summary>
    /// True while the constructor fills the controls, which keeps their change handlers from saving
    /// settings, reopening the microphone or reprocessing.
    /// </summary>
    private bool _loading = true;
    /// <summary>
    /// The loudest absolute sample since the timer last looked, written by the capture thread and
    /// reset to zero by Tick, both under _gate.
    /// </summary>
    private float _peakSinceTick;

    /// <summary>
    /// Every caption, control and value label placed by LayoutStrip, grouped by the GroupBox that
    /// owns it.
    /// </summary>
    private readonly List<Row> _rows = new();

    /// <remarks>
    /// AutoScaleMode.None plus <c>scaleDpi</c>: the form keeps the size it asks
    /// for, and a <c>scaleDpi</c> above zero overrides the monitor's DPI for the layout.
    /// </remarks>
    internal VoiceRecorderForm(AppSettings settings, int scaleDpi = 0)
    {
        // The order below matters: controls must exist before the theme and settings touch them,
        // _loading must stay true while they are filled, and the microphone is opened last so
        // OpenInput sees the selected device.
        _settings  = settings;
        _scaleDpi  = scaleDpi;

        BuildUi();

        UITheme.Apply(this);
        LoadDevices();
        LoadSettings();
        _loading = false;

        LayoutRows();
        // The timer starts only after layout, so the first tick finds the meter and waveform
        // already placed.
        _tick.Tick += delegate { Tick(); };
        _tick.Start();

        OpenInput();
    }

    // One row of a strip: caption, body and optional value label, placed by
    // LayoutStrip on its line and column.
    private readonly record struct Row(Control Owner, Label? Cap, Control Body, Label? Val,
        string Widest, int Line, int Col, int BodyW);

    // Resized after construction, so the DPI has to be read live rather than
    // captured at Build time.
    private int Dpi => _scaleDpi > 0 ? _scaleDpi : DeviceDpi;
    /// <summary>
    /// Scales a 96-DPI pixel count to the current DPI and truncates; at 144 DPI, U(760) is 1.5 ×
    /// 760 = 1140, and at 120 DPI, U(8) is 10.
    /// </summary>
    private int U(int px) { return (int)(Dpi / 96f * px); }

    // Mono's controls never change DPI, so nothing calls this there.
    protected void OnDpiChangedAfterParent(EventArgs e)
    {
        // Recomputes the whole layout, since every size in it is derived through U().
        LayoutRows();
    }

    // --- User interface ----------------------------------------------------

    private void BuildUi()
    {
        // With automatic scaling off, every size below is passed through U() by hand.
        AutoScaleMode  = AutoScaleMode.None;
        Text = UITheme.WindowTitle("Voice recorder");
        FormBorderStyle = FormBorderStyle.Sizable;
        MinimizeBox = false;
        ClientSize = new Size(U(760), U(592));
        MinimumSize = new Size(U(640), U(480));
        StartPosition = FormStartPosition.CenterParent;
        Font = new Font("Arial", 9f);
        KeyPreview = true;
        Padding = new Padding(U(8));

        // --- Input ---------------------------------------------------------
        var grpInput = new GroupBox { Text = "Input", Dock = DockStyle.Top, Padding = new Padding(U(8), U(4), U(8), U(6)) };
        _grpInput = grpInput;

        var lblMic = Cap(grpInput, "Microphone:");
        _cboMic = new ComboBox { Width = U(400), DropDownStyle = ComboBoxStyle.DropDownList };
        // Changing the microphone saves the choice and reopens capture on the new device;
        // UpdateButtons disables this list during a take.
        _cboMic.SelectedIndexChanged += delegate { if (!_loading) { SaveSettings(); OpenInput(); } };
        grpInput.Controls.Add(_cboMic);
        _rows.Add(new Row(grpInput, lblMic, _cboMic, null, "", 0, 0, U(400)));

        var lblLvl = Cap(grpInput, "Level:");
        _trkLevel = new TrackBar { AutoSize = false, Width = U(300), Height = U(26),
            Minimum = 0, Maximum = 100, TickStyle = TickStyle.None,
            SmallChange = 2, LargeChange = 10 };
        // Scroll fires only for user moves, so setting Value from ShowInputLevel does not write
        // the level straight back to Windows.
        _trkLevel.Scroll += delegate { SetInputLevel(); };
        grpInput.Controls.Add(_trkLevel);
        _lblLevel = Val(grpInput);
        // The widest text kept for the value column is "100%", the largest this slider can show.
        _rows.Add(new Row(grpInput, lblLvl, _trkLevel, _lblLevel, "100%", 1, 0, U(300)));

        _meter = new LevelBar { Height = U(38), BorderStyle = BorderStyle.Fixed3D };
        grpInput.Controls.Add(_meter);

        // --- Recording -----------------------------------------------------
        var grpRec = new GroupBox { Text = "Recording", Dock = DockStyle.Fill, Padding = new Padding(U(8), U(4), U(8), U(6)) };
        _grpRec = grpRec;

        var bar = new Panel { Dock = DockStyle.Top, Height = U(40) };
        _btnRec  = Btn("Record", 10,  90,  ToggleRecording);
        _btnPlay = Btn("Play",  104,  90,  TogglePlayback);
        // Dropping the hand-set cut points and reprocessing the same material brings back the
        // automatic silence detection.
        _btnAuto = Btn("Auto trim", 198, 100, delegate { _manual = null; Reprocess(); });
        _btnSave = Btn("Save...", 306, 100, Save);

        _lblOut = new Label { Text = "Playback:", Height = U(18), TextAlign = ContentAlignment.MiddleLeft };
        bar.Controls.Add(_lblOut);
        _cboOut = new ComboBox { Width = U(250), DropDownStyle = ComboBoxStyle.DropDownList };
        // Stops any playback so the next Play opens the newly chosen device.
        _cboOut.SelectedIndexChanged += delegate { if (!_loading) { SaveSettings(); _player.Stop(); } };
        bar.Controls.Add(_cboOut);

        bar.Resize += delegate { LayoutPlaybackRow(); };
        grpInput.Resize += delegate
        {
            // Keeps the meter across the group's usable width, never narrower than 120 scaled
            // pixels.
            if (_meter != null)
                _meter.Width = Math.Max(U(120), _grpInput.DisplayRectangle.Width);
        };

        _lblInfo = new Label { Dock = DockStyle.Bottom, Height = U(20), TextAlign = ContentAlignment.MiddleLeft,
                               ForeColor = SystemColors.GrayText };
        _wave = new WavePanel { Dock = DockStyle.Fill, BorderStyle = BorderStyle.Fixed3D };
        _wave.TrimChanged += delegate(int s, int e)
        {
            // Dragging does nothing with no material or during a take; otherwise the dragged
            // points become the manual trim and the clip is reprocessed without redrawing the
            // panel being dragged.
            if (_raw.Length == 0 || _recording) return;
            _manual = (s, e);
            _player.Stop();
            Reprocess(redraw: false);
        };

        grpRec.Controls.Add(_wave);
        grpRec.Controls.Add(_lblInfo);
        grpRec.Controls.Add(bar);   // added last so that it docks first, along the top

        // --- Processing ----------------------------------------------------
        var grp = new GroupBox { Text = "Processing", Dock = DockStyle.Bottom, Height = U(116), Padding = new Padding(U(8), U(4), U(8), U(6)) };
        _grp = grp;

        _trkThreshold = Slider("Silence below:", 0, 0, -80, -10, 1, 5,   trims: true, v => $"{v} dBFS");
        _trkPadding   = Slider("Keep padding:",  1, 0, 0, 500, 5, 25,     trims: true, v => $"{v} ms");
        // The value is kept in tenths of a dB: -10 shows "-1.0 dBFS", and Options divides by 10 to
        // get a target of -1.0.
        _trkPeak      = Slider("Peak target:",   0, 1, -200, 0, 5, 20,    trims: false, v => $"{v / 10.0:0.0} dBFS");
        _trkLoud      = Slider("Loudness:",      1, 1, -40, -6, 1, 5,     trims: false, v => $"{v} dBFS");
        // Also in tenths: 10 is 1:1 and shown as "off", while 35 shows "3.5:1".
        _trkCompRatio = Slider("Compress ratio:", 3, 0, 10, 200, 1, 10,   trims: false,
            v => v <= 10 ? "off" : $"{v / 10.0:0.0}:1");
        _trkCompThr   = Slider("Compress above:", 3, 1, -60, 0, 1, 5,     trims: false, v => $"{v} dBFS");
        // A second handler on the ratio slider, alongside the one from Slider, keeps the threshold
        // slider disabled whenever the ratio is 1:1.
        _trkCompRatio.ValueChanged += delegate { ShowCompressionState(); };

        var lblMode = Cap(grp, "Normalise on:");
        _cboMode = new ComboBox { Width = U(110), DropDownStyle = ComboBoxStyle.DropDownList };
        _cboMode.Items.AddRange(new object[] { "Peak", "Loudness" });
        _cboMode.SelectedIndexChanged += delegate
        {
            // Runs even while loading, so the Loudness slider is enabled only for Loudness mode
            // from the start.
            _trkLoud.Enabled = _cboMode.SelectedIndex == 1;
            if (!_loading) { SaveSettings(); Reprocess(); }
        };
        grp.Controls.Add(_cboMode);
        // Both the mode list and the high-pass box use the slider body width, so they line up
        // under the slider columns.
        _rows.Add(new Row(grp, lblMode, _cboMode, null, "", 2, 0, U(174)));

        _chkHp = new CheckBox { Text = "80 Hz high-pass", AutoSize = true };
        _chkHp.CheckedChanged += delegate { if (!_loading) { SaveSettings(); Reprocess(); } };
        grp.Controls.Add(_chkHp);
        _rows.Add(new Row(grp, null, _chkHp, null, "", 2, 1, U(174)));

        // --- Status / bottom bar -------------------------------------------
        _bottom = new Panel { Dock = DockStyle.Bottom, Height = U(34) };
        _lblStatus = new Label { Height = U(22), TextAlign = ContentAlignment.MiddleLeft };
        _btnClose  = new Button { Text = "Close", Height = U(28) };
        _btnClose.Click += delegate { Close(); };
        _bottom.Controls.Add(_lblStatus);
        _bottom.Controls.Add(_btnClose);
        _bottom.Resize += delegate { LayoutBottomBar(); };

        // --- Layout order: the order controls are added IS the docking order.
        // Fill goes first, then the Bottom controls back to front (the ones
        // added first sit closest to the Fill edge), then the Top controls.
        Controls.Add(grpRec);
        Controls.Add(grp);
        Controls.Add(_bottom);
        Controls.Add(grpInput);

        var tip = new ToolTip();
        tip.SetToolTip(_trkLevel,
            "The Windows recording level of this microphone - the same slider as in Sound settings. " +
            "Aim for peaks between -12 and -6 dB on the meter.");
        tip.SetToolTip(_trkThreshold,
            "Anything quieter than this counts as silence and is trimmed off the ends. Drag it and " +
            "watch where the orange lines land - it hands the cut points back to the automatic detection.");
        tip.SetToolTip(_trkPadding,
            "How much audio is kept before the first and after the last sound. Like Silence below, " +
            "it hands the cut points back to the automatic detection.");
        tip.SetToolTip(_trkPeak,
            "The loudest sample is lifted to this level. -1 dBFS leaves a little room; 0 risks clipping " +
            "in whatever plays it back.");
        tip.SetToolTip(_trkLoud, "Only in Loudness mode: the level the SPEECH is lifted to, with the peaks limited at the peak target above.");
        tip.SetToolTip(_cboOut, "Which sound card you listen back on. This window is for monitoring, so pick the one " +
            "your headphones or speakers are on - not the card that feeds the rig.");
        tip.SetToolTip(_trkCompRatio,
            "Turns the loud parts down so the whole message can come up, which is what talk power " +
            "on SSB is. 1:1 is off; 3:1 to 5:1 suits speech. It runs before the normalising, so " +
            "that stage is the make-up gain.");
        tip.SetToolTip(_trkCompThr,
            "The level the compressor starts working at. Set it where the quiet parts of your voice " +
            "sit: everything above is pulled towards it. Only used when the ratio is not 1:1.");
        tip.SetToolTip(_cboMode,
            "Peak lifts the loudest sample to the peak target. Loudness lifts the SPEECH to a level " +
            "and limits the peaks, which sounds more even between recordings.");
        tip.SetToolTip(_btnAuto, "Back to the automatic silence detection, after dragging the cut points by hand.");
        tip.SetToolTip(_btnSave, "Asks where it goes and starts in the wav folder, which is where a <PLAY name.wav> message key looks for it.");

        // Stops the timer, playback and capture as the window closes, so no audio block or tick
        // arrives while it is torn down.
        FormClosing += delegate(object? s, FormClosingEventArgs e) { _tick.Stop(); _player.Stop(); CloseInput(); };
        // With KeyPreview on, the form sees keys before the focused control does, which OnKey
        // relies on for its shortcuts.
        KeyDown += OnKey;

        Label Cap(Control owner, string text)
        {
            // Width and height here are only starting values; LayoutStrip resizes the caption to
            // the widest one in its strip.
            var l = new Label { Text = text, Width = U(92), Height = U(18), TextAlign = ContentAlignment.MiddleLeft };
            owner.Controls.Add(l);
            return l;
        }

        Label Val(Control owner)
        {
            var l = new Label { Width = U(80), Height = U(18), TextAlign = ContentAlignment.MiddleLeft };
            owner.Controls.Add(l);
            return l;
        }

        Button Btn(string text, int left, int width, Action click)
        {
            // Left and width are in 96-DPI units, scaled here; LayoutPlaybackRow then places the
            // playback controls after the Save button's right edge.
            var b = new Button { Text = text, Left = U(left), Top = U(6), Width = U(width), Height = U(28) };
            b.Click += delegate { click(); };
            bar.Controls.Add(b);
            return b;
        }

        TrackBar Slider(string label, int line, int col, int min, int max,
            int small, int large, bool trims, Func<int, string> show)
        {
            var cap = Cap(_grp, label);
            var t = new TrackBar { AutoSize = false, Width = U(174), Height = U(26),
                Minimum = min, Maximum = max, TickStyle = TickStyle.None,
                SmallChange = small, LargeChange = large };
            var val = Val(_grp);
            t.ValueChanged += delegate
            {
                // The value text is updated even while loading, so the label is right from the
                // start; everything after the return happens only for changes made after
                // construction.
                val.Text = show(t.Value);
                if (_loading) return;
                SaveSettings(); _player.Stop();
                // Only the Silence below and Keep padding sliders pass trims: moving one of them
                // discards the hand-set cut points, and the status line says so.
                bool redo = trims && _manual != null;
                if (redo) _manual = null;
                Reprocess();
                if (redo)
                    Say("Back to automatic cut points - Silence below and Keep padding set them now. " +
                        "Drag the orange lines to take them by hand again.");
            };
            _grp.Controls.Add(t);
            val.Text = show(t.Value);
            // The widest text of the whole range is measured once here, so the value column never
            // has to grow as the slider moves.
            _rows.Add(new Row(_grp, cap, t, val, Widest(t, val.Font, show), line, col, U(174)));
            return t;
        }
    }

    // Lays out every strip, then grows the window's minimum width to fit
    // everything placed (_needW, updated on every layout pass).
    private void LayoutRows()
    {
        // Reset first, because each LayoutStrip pass only raises _needW.
        _needW = 0;
        int inputBottom = 0;
        foreach (var owner in _rows.Select(r => r.Owner).Distinct().ToList())
        {
            // The Input group is laid out without setting its height, because LayoutInput sizes it
            // after placing the meter below the rows.
            int bottom = LayoutStrip(owner, !ReferenceEquals(owner, _grpInput));
            if (ReferenceEquals(owner, _grpInput)) inputBottom = bottom;
        }
        LayoutInput(inputBottom);
        LayoutPlaybackRow();
        LayoutBottomBar();
        // The minimum width counts the window border, found as Width minus ClientSize.Width, so
        // the client area can still hold _needW; it is never below 640 scaled pixels.
        int minW = Math.Max(_needW + (Width - ClientSize.Width), U(640));
        if (MinimumSize.Width != minW)
            MinimumSize = new Size(minW, MinimumSize.Height);
    }

    // Size every row's caption/body/value by the widest thing it can show
    // (measuring every value of a trackbar's range), then place the rows on
    // their line and column. Returns the bottom of the content, and sets the
    // owner's height when asked to and it is docked top or bottom.
    private int LayoutStrip(Control owner, bool setHeight = true)
    {
        // A strip with no rows leaves its owner untouched and reports a bottom of 0.
        var rs = _rows.Where(r => ReferenceEquals(r.Owner, owner)).ToList();
        if (rs.Count == 0) return 0;

        // DisplayRectangle is the usable area inside a GroupBox, below its title.
        var area = owner is GroupBox gbArea ? gbArea.DisplayRectangle
                                            : new Rectangle(U(10), U(6), owner.Width - U(20), owner.Height);
        int gap = U(8), lineSpacing = U(6);
        int capW = 0, valW = 0, bodyW = 0;
        foreach (var r in rs)
        {
            if (r.Cap != null) capW = Math.Max(capW, TextW(r.Cap.Text, r.Cap.Font));
            if (r.Val != null) valW = Math.Max(valW, TextW(r.Widest, r.Val.Font));
            bodyW = Math.Max(bodyW, r.BodyW);
        }
        // Every column gets the same width: at 96 DPI with a 100 px caption, 174 px body and 80 px
        // value, this gives 100 + 8 + 174 + 8 + 80 = 370.
        int wPerItem = capW + gap + bodyW + (valW > 0 ? gap + valW : 0);
        // Line numbers start at 0, so the highest one plus one is the line count; a gap in the
        // numbering becomes an empty line of height zero.
        int lines = rs.Max(r => r.Line) + 1;

        int y = area.Top;
        for (int line = 0; line < lines; line++)
        {
            var inLine = rs.Where(r => r.Line == line).ToList();
            int lineH = 0;
            // A line is as tall as its tallest part, and each part is centred vertically in it.
            foreach (var r in inLine)
                lineH = Math.Max(lineH, Math.Max(r.Body.Height,
                    Math.Max(r.Cap?.Height ?? 0, r.Val?.Height ?? 0)));

            foreach (var r in inLine)
            {
                // Columns sit one item width plus two gaps apart, so with the 370 px example
                // column 1 starts 370 + 16 = 386 px right of the area's left edge.
                int x = area.Left + r.Col * (wPerItem + gap * 2);
                if (r.Cap != null)
                    r.Cap.SetBounds(x, y + (lineH - r.Cap.Height) / 2, capW, r.Cap.Height);
                int bx = x + (r.Cap != null ? capW + gap : 0);
                // The body keeps its own width; only the caption and value labels are stretched to
                // the shared column widths.
                r.Body.SetBounds(bx, y + (lineH - r.Body.Height) / 2, r.Body.Width, r.Body.Height);
                if (r.Val != null)
                    r.Val.SetBounds(bx + bodyW + gap, y + (lineH - r.Val.Height) / 2, valW, r.Val.Height);
            }
            foreach (var r in inLine)
                _needW = Math.Max(_needW, (r.Val ?? r.Body).Right
                    + (owner is GroupBox g ? g.Padding.Right : U(10)) + owner.Left
                    + Math.Max(0, ClientSize.Width - owner.Right));
            y += lineH + lineSpacing;
        }
        int contentBottom = y - lineSpacing;

        // The owner height adds its bottom padding and a small margin, but the returned value is
        // the bare content bottom that LayoutInput places the meter under.
        int bottom = contentBottom + (owner is GroupBox g2 ? g2.Padding.Bottom + U(4) : U(6));
        // Only top- or bottom-docked owners are resized; the Fill-docked recording group takes
        // whatever space is left.
        if (setHeight && owner.Dock is DockStyle.Top or DockStyle.Bottom && owner.Height != bottom)
            owner.Height = bottom;

        return contentBottom;
    }

    // Put the Input meter below the rows' real bottom and size the group to fit it.
    private void LayoutInput(int rowsBottom)
    {
        if (_grpInput == null || _meter == null) return;
        var area = _grpInput.DisplayRectangle;
        // The meter sits 6 scaled pixels below the rows, and the group's height follows it, so the
        // meter sets how tall the Input group is.
        int meterY = rowsBottom + U(6);
        _meter.SetBounds(area.Left, meterY, Math.Max(U(120), area.Width), _meter.Height);
        int h = _meter.Bottom + _grpInput.Padding.Bottom + U(4);
        if (_grpInput.Height != h) _grpInput.Height = h;
    }

    private void LayoutBottomBar()
    {
        // Resize can fire before all three controls exist, so the method waits until they do.
        if (_bottom == null || _btnClose == null || _lblStatus == null) return;
        int gap = U(8);
        // Close is at least 84 scaled pixels wide, or its text width plus 20 if that is more; the
        // status label takes the rest up to the button.
        int closeW = Math.Max(U(84), TextW(_btnClose.Text, _btnClose.Font) + U(20));
        int right = _bottom.ClientSize.Width - U(2);
        _btnClose.SetBounds(right - closeW, (_bottom.ClientSize.Height - _btnClose.Height) / 2, closeW, _btnClose.Height);
        _lblStatus.SetBounds(U(2), (_bottom.ClientSize.Height - _lblStatus.Height) / 2,
            Math.Max(U(40), _btnClose.Left - gap - U(2)), _lblStatus.Height);
    }

    // The label and list after Save..., anchored on Save's own right edge.
    // The combobox takes what is left rather than a fixed pixel width, held
    // between 110 and 320 scaled pixels.
    private void LayoutPlaybackRow()
    {
        var owner = _btnSave.Parent;
        // Until the bar has a parent there is nothing to place against.
        if (owner == null) return;
        int gap = U(8);
        int labelW = TextW(_lblOut.Text, _lblOut.Font);
        int labelX = _btnSave.Right + U(12);
        _lblOut.SetBounds(labelX, _btnSave.Top + (_btnSave.Height - _lblOut.Height) / 2,
            labelW, _lblOut.Height);
        int comboX = labelX + labelW + gap;
        // For example, with a bar 760 wide and the list starting at 500, the width is 760 − 500 −
        // 10 = 250, inside the 110 to 320 range.
        int comboW = Math.Clamp(owner.ClientSize.Width - comboX - U(10), U(110), U(320));
        _cboOut.SetBounds(comboX, _btnSave.Top + (_btnSave.Height - _cboOut.Height) / 2,
            comboW, _cboOut.Height);
    }

    private int TextW(string text, Font font)
    {
        // The 4 scaled pixels added give labels sized from this a small margin over the bare text
        // width.
        return TextRenderer.MeasureText(text, font).Width + U(4);
    }

    // Every value the trackbar can show, measured for real, so each row's value
    // column is as wide as its own worst case.
    private static string Widest(TrackBar t, Font font, Func<int, string> show)
    {
        string best = show(t.Minimum);
        int bw = TextRenderer.MeasureText(best, font).Width;
        // Every integer in the range is formatted and measured, 201 strings for the peak slider's
        // -200..0, and the widest stays the same across a tie.
        for (int v = t.Minimum; v <= t.Maximum; v++)
        {
            string s = show(v);
            int w = TextRenderer.MeasureText(s, font).Width;
            if (w > bw) { bw = w; best = s; }
        }
        return best;
    }

    private void ShowCompressionState()
    {
        // A ratio value of 10 or less is 1:1 and shown as "off", so the threshold then has no
        // effect and is greyed.
        _trkCompThr.Enabled = _trkCompRatio.Value > 10;
    }

    // --- Input -------------------------------------------------------------

    private void LoadDevices()
    {
        _cboMic.Items.Clear();
        // The microphone is later opened by list position, so this list must keep the order in
        // which WaveInCapture.Devices returns names.
        foreach (string n in WaveInCapture.Devices()) _cboMic.Items.Add(n);
        if (_cboMic.Items.Count == 0)
        {
            Say("No recording device found. Connect a microphone and reopen this window.");
            return;
        }
        string saved = _settings.Get(Sec, "mic", "");
        int pick = AudioDeviceName.IndexIn(WaveInCapture.Devices(), saved);
        // A saved name that is empty or no longer present gives -1 and falls back to the first
        // device; this is set while _loading is true, so the constructor opens it itself.
        _cboMic.SelectedIndex = pick >= 0 ? pick : 0;
    }

    /// <summary>Open the chosen microphone, replacing whatever was open.</summary>
    private void OpenInput()
    {
        // Always closes the current capture first, so at most one microphone is ever open, even
        // when the new one fails to open.
        CloseInput();
        if (_cboMic.SelectedIndex < 0) return;
        try
        {
            var cap = new WaveInCapture(_cboMic.SelectedIndex, 48000, 4096, 4);
            cap.SamplesAvailable += OnSamples;
            // The handler posts its work to the UI thread with BeginInvoke, so status text, the
            // recording flag and the buttons are only changed there; the samples gathered so far
            // stay in the buffer and do not become _raw.
            cap.Failed += delegate(string why)
            {
                BeginInvoke(new Action(delegate
                {
                    Say("The microphone stopped: " + why + " Pick it again or reconnect it.");
                    _recording = false;
                    _recClock.Stop();
                    UpdateButtons();
                }));
            };
            cap.Start();
            _capture = cap;
            // The rate actually in use is taken from the capture, not from the value asked for,
            // because every duration and trim position of the next take is computed from it.
            _capRate = cap.SampleRate;
            // The prompt is shown only while there is no material, so reopening after a take does
            // not hide the take's status line.
            if (_raw.Length == 0) Say("Speak to check your level, then press Record.");
        }
        catch (Exception ex)
        {
            Say("Could not open the microphone: " + ex.Message);
            AppLogger.App.Warn("Voice recorder: " + ex.Message);
        }
        // Runs whether or not the open succeeded, so the level slider and buttons always match the
        // device selected now.
        ShowInputLevel();
        UpdateButtons();
    }

    private void CloseInput()
    {
        var cap = _capture;
        _capture = null;
        if (cap == null) return;
        // The handler is detached before disposing, so OnSamples does not keep collecting from a
        // capture being closed; any exception from Dispose is swallowed.
        cap.SamplesAvailable -= OnSamples;
        try { cap.Dispose(); } catch { }
    }

    /// <summary>Called on the audio thread: keep the block, and the loudest sample since the last look at the meter.</summary>
    private void OnSamples(float[] block)
    {
        // The peak is found outside the lock, so the UI thread is held up only for the short merge
        // below.
        float peak = 0;
        for (int i = 0; i < block.Length; i++)
        {
            float a = Math.Abs(block[i]);
            if (a > peak) peak = a;
        }
        lock (_gate)
        {
            if (peak > _peakSinceTick) _peakSinceTick = peak;
            // The peak is kept whether or not a take is running, which lets the meter work before
            // Record; samples are kept only while _recording is set.
            if (_recording) _buffer.AddRange(block);
        }
    }

    private void ShowInputLevel()
    {
        string mic = _cboMic.SelectedItem as string ?? "";
        if (mic.Length > 0 && CaptureVolume.TryGet(mic, out float v))
        {
            _trkLevel.Enabled = true;
            // The Windows level, read as a fraction, becomes a whole percentage: 0.734 rounds to
            // 73 and shows "73%".
            _trkLevel.Value = (int)Math.Clamp(Math.Round(v * 100f), 0, 100);
            _lblLevel.Text = _trkLevel.Value + "%";
        }
        else
        {
            _trkLevel.Enabled = false;
            _lblLevel.Text = "n/a";
        }
    }

    private void SetInputLevel()
    {
        string mic = _cboMic.SelectedItem as string ?? "";
        if (mic.Length == 0) return;
        // A level that cannot be set greys the slider and shows n/a, as in ShowInputLevel.
        if (CaptureVolume.TrySet(mic, _trkLevel.Value / 100f))
            _lblLevel.Text = _trkLevel.Value + "%";
        else
        {
            _trkLevel.Enabled = false;
            _lblLevel.Text = "n/a";
        }
    }

    private void ToggleRecording()
    {
        if (_recording)
        {
            float[] raw;
            lock (_gate)
            {
                // Clearing the flag and copying the buffer in one locked step means no block is
                // half-added to the take and none arrives after the copy.
                _recording = false;
                raw = _buffer.ToArray();
            }
            _recClock.Stop();
            _meter.Latch = false;
            _raw = raw;
            // The take keeps the rate of the capture it came from, even if another microphone is
            // opened later.
            _rawRate = _capRate;
            // A new take drops any hand-set cut points, since they were positions in the previous
            // material.
            _manual = null;
            Reprocess();
            UpdateButtons();
            return;
        }

        // A capture may have stopped by itself (the device went away); reopen.
        if (_capture == null || !_capture.IsRunning)
        {
            OpenInput();
            if (_capture == null) return;
        }
        // Playback is stopped, and the buffer is cleared together with setting the flag under the
        // lock, so the take starts with no samples from earlier.
        _player.Stop();
        lock (_gate)
        {
            _buffer.Clear(); _recording = true;
        }
        _meter.Reset();
        // Reset clears the meter before the take, and Latch stays set until the take ends;
        // Reprocess then reads the meter's Clipped flag to warn.
        _meter.Latch = true;
        _recClock.Restart();
        UpdateButtons();
    }

    private void Reprocess(bool redraw = true)
    {
        // With no material the waveform, info line and buttons are reset and nothing is processed.
        if (_raw.Length == 0)
        {
            _wave.Clear();
            _lblInfo.Text = "";
            UpdateButtons();
            return;
        }

        var opts = Options();
        // Processing always starts from the untouched _raw, so any setting can be changed back and
        // forth without the changes piling up.
        _done = ClipProcessor.Process(_raw, _rawRate, opts);

        // The waveform is not redrawn while its own cut points are being dragged.
        if (redraw)
            _wave.SetData(Display(_raw, _done), _done.TrimStart, _done.TrimEnd,
                peakDb: opts.PeakTargetDb,
                loudDb: opts.NormalizeMode == NormalizeMode.Loudness ? opts.LoudnessTargetDb : (double?)null);

        // For example, 240000 samples at 48000 Hz is 5.00 s.
        double srcSecs = _raw.Length / (double)_rawRate;
        if (!_done.SoundDetected)
        {
            _lblInfo.Text = $"{srcSecs:0.00} s, no sound found";
            Say("Nothing rose above the silence threshold. Speak up, or lower it below.");
        }
        else
        {
            _lblInfo.Text =
                $"{srcSecs:0.00} s -> {_done.Duration.TotalSeconds:0.00} s" +
                $"   gain {_done.GainDb:+0.0;-0.0} dB" +
                $"   peak {Db(_done.OutputPeakDb)}   loudness {Db(_done.OutputLoudnessDb)}" +
                (_done.CompressedDb > 0.05 ? $"   comp -{_done.CompressedDb:0.0} dB" : "") +
                (_done.Limited ? "   limiter active" : "");
            // A clip on the meter during the take outweighs every other status, because it cannot
            // be undone by processing.
            Say(_meter.Clipped
                ? "Warning: the recording clipped. Turn the microphone down and record again."
                : (_manual != null
                    ? "Cut points set by hand. Drag the orange lines, or press Auto trim."
                    : "Drag the orange lines to adjust the cut points, P to listen, Ctrl+S to save."));
        }
        UpdateButtons();
    }

    private ClipOptions Options()
    {
        // Turns the control values into processing options; the two tenths-of-a-dB sliders are
        // divided by 10 here, and mode index 1 means Loudness.
        return new ClipOptions
        {
            ManualTrimStart = _manual?.Start,
            ManualTrimEnd   = _manual?.End,
            SilenceThresholdDb = _trkThreshold.Value,
            PaddingMs   = _trkPadding.Value,
            HighPassEnabled = _chkHp.Checked,
            NormalizeMode   = _cboMode.SelectedIndex == 1 ? NormalizeMode.Loudness : NormalizeMode.Peak,
            PeakTargetDb    = _trkPeak.Value / 10.0,
            LoudnessTargetDb = _trkLoud.Value,
            CompressRatio    = _trkCompRatio.Value / 10.0,
            CompressThresholdDb = _trkCompThr.Value,
        };
    }

    /// <summary>
    /// Show what will be saved: the recording before the trim region, the
    /// processed clip between the cut points, the recording after it. The
    /// level is applied here for the drawing only - the samples themselves
    /// carry it already.
    /// </summary>
    internal static float[] Display(float[] original, ClipResult result)
    {
        // Without detected sound there are no cut points to rebuild around, so the processed
        // samples are shown as they are.
        if (!result.SoundDetected) return result.Samples;
        // The drawn copy is as long as the recording, with the processed clip copied in starting
        // at TrimStart and the trimmed-off ends scaled by the clip's gain and held within -1..1.
        var drawn = new float[original.Length];
        float preGain = (float)ClipProcessor.FromDb(result.GainDb);
        for (int i = 0; i < result.TrimStart && i < original.Length; i++)
            drawn[i] = Math.Clamp(original[i] * preGain, -1f, 1f);
        result.Samples.CopyTo(drawn, result.TrimStart);
        for (int i = result.TrimEnd; i < original.Length; i++)
            drawn[i] = Math.Clamp(original[i] * preGain, -1f, 1f);
        return drawn;
    }

    /// <summary>
    /// A level of negative infinity, as for pure silence, is shown as "-inf dBFS"; anything else
    /// gets one decimal.
    /// </summary>
    private static string Db(double db) => double.IsNegativeInfinity(db) ? "-inf dBFS" : $"{db:0.0} dBFS";

    internal string OutputName() => _cboOut.SelectedItem as string ?? "";

    // --- Playback ----------------------------------------------------------

    private void TogglePlayback()
    {
        if (_player.IsPlaying) { _player.Stop(); UpdateButtons(); return; }
        // _done is read once, so the checks below and the play call use the same result.
        var r = _done;
        if (r == null || r.Samples is not { Length: > 0 } || _recording) return;

        // An output name not found in the device list gives -1, and Math.Max turns that into
        // device 0.
        int dev = AudioDeviceName.IndexIn(WaveOutPlayer.Devices(), OutputName());
        // A non-null return from Play is a message for the user, shown in the status line.
        string? err = _player.Play(ToShorts(r.Samples), r.SampleRate, Math.Max(0, dev));
        if (err != null) Say(err);
        UpdateButtons();
    }

    /// <summary>Float samples back to the 16-bit form the player takes.</summary>
    internal static short[] ToShorts(float[] samples)
    {
        var shorts = new short[samples.Length];
        for (int i = 0; i < samples.Length; i++)
            shorts[i] = (short)Math.Clamp((int)Math.Round(samples[i] * 32767f), short.MinValue, short.MaxValue);
        return shorts;
    }

    // --- Save --------------------------------------------------------------

    private void Save()
    {
        var r = _done;
        // Nothing is saved without detected sound or during a take; Ctrl+S reaches here even when
        // the button is disabled, so this check is what stops it.
        if (r == null || !r.SoundDetected || _recording) return;

        // The folder is created first so the dialog can open in it.
        Directory.CreateDirectory(_settings.WavFolder);
        using var dlg = new SaveFileDialog
        {
            Title = "Save recording",
            Filter = "WAV file (*.wav)|*.wav",
            DefaultExt = "wav",
            AddExtension = true,
            InitialDirectory = _settings.WavFolder,
            FileName = _settings.Get(Sec, "last_name", "CQ.wav"),
        };
        if (dlg.ShowDialog(this) != DialogResult.OK) return;

        try
        {
            WavFile.Write(dlg.FileName, r.Samples, r.SampleRate);
            // The name is remembered and Saved set only after the write succeeds, so a failed
            // write leaves both as they were.
            _settings.Set(Sec, "last_name", Path.GetFileName(dlg.FileName));
            _settings.Save();
            Saved = dlg.FileName;

            // A message key finds a file in the configured wav folder by its
            // name alone - say so if the file is somewhere else.
            bool inFolder = string.Equals(
                Path.GetDirectoryName(dlg.FileName), _settings.WavFolder.TrimEnd('\\'),
                StringComparison.OrdinalIgnoreCase);
            Say(inFolder
                ? $"Saved as {Path.GetFileName(dlg.FileName)} - a message key can play it with " +
                  $"<PLAY {Path.GetFileName(dlg.FileName)}>"
                : "Saved: " + dlg.FileName + ". That is outside the wav folder, " +
                  "so a message key needs the whole path.");
        }
        catch (Exception ex)
        {
            Say("Could not save: " + ex.Message);
            AppLogger.App.Exception("Voice recorder: save", ex);
        }
    }

    /// <summary>The file saved, or null if no save took place.</summary>
    public string? Saved { get; private set; }

    // --- Timer -------------------------------------------------------------

    private void Tick()
    {
        float peak;
        // Reading and zeroing under the lock means each peak is shown exactly once, whichever
        // thread is running.
        lock (_gate) { peak = _peakSinceTick; _peakSinceTick = 0; }
        // With no running capture the meter is fed zero, so it falls back instead of holding the
        // last level.
        _meter.Feed(_capture != null && _capture.IsRunning ? peak : 0);

        if (_recording)
            Say($"Recording... {_recClock.Elapsed.TotalSeconds:0.0} s. Press R or Stop to finish.");

        // Playback that has reached its end is stopped here, so the Play button changes back
        // without waiting for the user.
        if (_player.IsPlaying && _player.Finished)
        {
            _player.Stop();
            UpdateButtons();
        }
        if (_player.IsPlaying && _done != null && _raw.Length > 0)
        {
            // Position within the processed clip, mapped back onto the view of
            // the whole recording (which is what the waveform pane is showing).
            int clipPos = _done.TrimStart + (int)(_player.HeardMs / 1000.0 * _done.SampleRate);
            _wave.ShowPlayhead(Math.Min(clipPos, _done.TrimEnd));
        }
        else
        {
            _wave.ShowPlayhead(-1);
            // Also covers playback ended by the player itself, where the button would otherwise
            // keep saying Stop.
            if (_btnPlay.Text == "Stop" && !_player.IsPlaying) UpdateButtons();
        }
    }

    private void UpdateButtons()
    {
        bool have = _done?.Samples is { Length: > 0 };
        _btnRec.Text = _recording ? "Stop" : "Record";
        // Record stays available while a microphone is selected even if its capture is closed,
        // because ToggleRecording reopens it.
        _btnRec.Enabled = _capture != null || _cboMic.SelectedIndex >= 0;
        _cboMic.Enabled = !_recording;

        _btnPlay.Text = _player.IsPlaying ? "Stop" : "Play";
        _btnPlay.Enabled = !_recording && have;
        _btnAuto.Enabled = !_recording && _manual != null;
        // Auto trim is useful only with hand-set cut points, and Save only with detected sound.
        _btnSave.Enabled = !_recording && _done is { SoundDetected: true };
    }

    private void Say(string text) { _lblStatus.Text = text; }

    // --- Keyboard ------------------------------------------------------------

    /// <summary>
    /// Every button has a way in that does not need the mouse: R records and
    /// stops, P plays and stops, Esc stops playback, Ctrl+S goes to Save.
    /// While a text box, list or slider has the focus, the letter keys are left to it.
    /// </summary>
    private void OnKey(object? sender, KeyEventArgs e)
    {
        // Ctrl+S is checked before the focus test, so it works even from a list or slider.
        if (e.Control && e.KeyCode == Keys.S)
        {
            Save();
            e.Handled = true;
            return;
        }

        var active = ActiveControl;
        // Letter keys and Escape are left to the focused text box, number box, list or slider.
        if (active is TextBox or NumericUpDown or ComboBox or TrackBar) return;

        switch (e.KeyCode)
        {
            case Keys.R: ToggleRecording(); e.Handled = true; break;
            case Keys.P: TogglePlayback(); e.Handled = true; break;
            case Keys.Escape: _player.Stop(); e.Handled = true; break;
        }
    }

    // --- Settings ----------------------------------------------------------

    private void LoadSettings()
    {
        // Stored values are clamped into each slider's range, so a stored silence level of -100
        // opens as -80; the defaults apply when nothing is stored.
        Set(_trkThreshold, _settings.GetInt(Sec, "silence_db", -40));
        Set(_trkPadding,   _settings.GetInt(Sec, "padding_ms", 80));
        Set(_trkPeak,      _settings.GetInt(Sec, "peak_tenths", -10));
        Set(_trkLoud,      _settings.GetInt(Sec, "loudness_db", -18));
        Set(_trkCompRatio, _settings.GetInt(Sec, "comp_ratio_tenths", 10));
        Set(_trkCompThr,   _settings.GetInt(Sec, "comp_above_db", -20));
        ShowCompressionState();
        // These run while _loading is true, so their change handlers neither save nor reprocess.
        _chkHp.Checked = _settings.GetBool(Sec, "highpass", true);
        _cboMode.SelectedIndex = string.Equals(_settings.Get(Sec, "mode", "peak"), "loudness",
            StringComparison.OrdinalIgnoreCase) ? 1 : 0;
        _trkLoud.Enabled = _cboMode.SelectedIndex == 1;

        var devices = WaveOutPlayer.Devices();
        _cboOut.Items.Clear();
        foreach (string n in devices) _cboOut.Items.Add(n);
        string saved = _settings.Get(Sec, "out", "");
        int pick = saved.Length == 0 ? -1 : AudioDeviceName.IndexIn(devices, saved);
        // With output devices present an unmatched or empty saved name selects the first one; with
        // none, the list stays empty and the status says playback will not work.
        _cboOut.SelectedIndex = devices.Count == 0 ? -1 : Math.Max(0, pick);
        if (devices.Count == 0) Say("No playback device found. Recording works; listening back does not.");
    }

    /// <summary>
    /// Clamping avoids the exception a TrackBar raises for a value outside its range.
    /// </summary>
    private static void Set(TrackBar t, int v) { t.Value = Math.Clamp(v, t.Minimum, t.Maximum); }

    private void SaveSettings()
    {
        // Every control is written and the file saved in one call, so any single change persists
        // the whole set.
        _settings.Set(Sec, "silence_db",   _trkThreshold.Value);
        _settings.Set(Sec, "padding_ms",   _trkPadding.Value);
        _settings.Set(Sec, "peak_tenths",  _trkPeak.Value);
        _settings.Set(Sec, "loudness_db",  _trkLoud.Value);
        _settings.Set(Sec, "comp_ratio_tenths", _trkCompRatio.Value);
        _settings.Set(Sec, "comp_above_db",    _trkCompThr.Value);
        _settings.Set(Sec, "highpass",     _chkHp.Checked);
        _settings.Set(Sec, "mode",         _cboMode.SelectedIndex == 1 ? "loudness" : "peak");
        // The microphone name is stored only when one is selected, so an empty list does not clear
        // the saved choice.
        if (_cboMic.SelectedItem is string s) _settings.Set(Sec, "mic", s);
        _settings.Set(Sec, "out",          _cboOut.SelectedItem as string ?? "");
        _settings.Save();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Releases the timer, the player and the capture along with the form.
            _tick.Dispose();
            _player.Dispose();
            CloseInput();
        }
        base.Dispose(disposing);
    }
}
