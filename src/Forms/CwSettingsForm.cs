/*
 * Builds the settings dialog for Mode Master and moves values between its controls and the stored
 * settings. It has four tabs: CW sending and decoder switches, RTTY radio and decoder options, the
 * waterfall's range, smoothing, sharpness and rate, and the text colours and font. The constructor
 * builds every control in BuildUi, themes them, and then FillValues reads the stored values into
 * them, with the RTTY tunings coming through a private RttySettings. Edits stay in the controls,
 * in that RttySettings and in a cloned CwColours until Apply. Apply runs SaveValues, which writes
 * everything back and persists it, then raises Applied while the dialog stays open. Close saves
 * nothing.
 */
using ShackAssistant.Helpers;

namespace ShackAssistant.Forms;

/// <summary>
/// CW Mode Master settings.
/// </summary>
public sealed class CwSettingsForm : Form
{
    /// <summary>
    /// The shared settings store: FillValues reads from it, and SaveValues writes every control
    /// back into it and then saves it.
    /// </summary>
    private readonly AppSettings _settings;

    /// <summary>
    /// RTTY decoder settings, loaded from _settings in FillValues and written back whole by
    /// SaveValues. Besides the two values shown on the RTTY tab, it carries baud, shift, bits and
    /// the other tunings that only Restore defaults changes, so those pass through an Apply
    /// unchanged unless that button was pressed.
    /// </summary>
    private readonly Helpers.Audio.RttySettings _rtty = new();

    /// <summary>Set by a link to the Rig Profile tab, opened on return.</summary>
    internal bool WantsRigSettings;

    /// <summary>
    /// Every control field is created in BuildUi, which the constructor runs before anything reads
    /// them; that is why they start with null-forgiving values.
    /// </summary>
    private CheckBox _cwSetsRig = null!;

    private CheckBox _rtSetsRig = null!;
    private CheckBox _rtCatTune = null!;
    private CheckBox _rtClearOnClick = null!;
    private CheckBox _rtClearLogOnClick = null!;
    private CheckBox _rxLogCw = null!;
    private CheckBox _rxLogRtty = null!;
    private NumericUpDown _rtCatPitch = null!;
    private ComboBox _rtAfskMode = null!;

    private CheckBox _clearOnClick = null!;
    private CheckBox _cutNumbers = null!;
    private CheckBox _clearLogOnClick = null!;
    /// <summary>
    /// Shared caption for the CW and RTTY switches; each switch still stores to its own key, cw or
    /// rtty mode_sets_rig.
    /// </summary>
    private const string SetsRigText =
        "Set radio to Mode Master's mode";
    private const string SetsRigTip =
        "Choosing a mode in Mode Master puts the radio in it as well: "
        + "CW and RTTY have a mode of their own, and the AFSK modes "
        + "go to the data mode: RTTY-AFSK to PKTLSB or PKTUSB "
        + "(chosen below), CW-AFSK to PKTUSB (or plain USB for a "
        + "radio without one - the same choice the DX spots use, "
        + "under Rig Options).\n\n"
        + "The MODE only, never the frequency: changing mode is not a "
        + "QSY. Without rig control connected nothing happens and "
        + "nothing is said. What a QSO is LOGGED as does not follow "
        + "this - that stays CW or RTTY.";

    private ComboBox _wfSharp = null!;

    private NumericUpDown _wfMin = null!;
    private NumericUpDown _wfMax = null!;
    private NumericUpDown _wfFps = null!;

    /// <summary>
    /// The smoothing choices. The index of the checked button is the stored wf_smoothing value,
    /// with 0 meaning Off.
    /// </summary>
    private RadioButton[] _wfSmooth = [];

    /// <summary>
    /// The working copy being edited. Reset replaces it with a new object, so handlers read this
    /// field each time rather than keep the object.
    /// </summary>
    private CwColours _colours;
    private Label _lblFont = null!;
    private Label _lblApplied = null!;

    /// <summary>
    /// Raised by Apply after everything has been saved. The window uses it to
    /// push the new colours and settings into itself, so a change made
    /// mid-QSO shows at once and needs no reopening. Not raised by Close.
    /// </summary>
    internal Action? Applied;

    /// <summary>
    /// Shows the chosen font's description in the chosen face and style but at a fixed 9 points, so
    /// a 48-point choice still fits the 16-pixel label. The label's previous font is disposed
    /// unless it is the very object the form itself uses. The temporary font from TextFont is
    /// disposed on leaving. It runs at build time, after the font dialog and after Reset.
    /// </summary>
    private void ShowFont()
    {
        _lblFont.Text = _colours.FontDescription();
        var old = _lblFont.Font;
        using var f = _colours.TextFont();
        _lblFont.Font = new Font(f.FontFamily, 9, f.Style);
        if (!ReferenceEquals(old, Font)) old.Dispose();
    }

    /// <summary>A copy of the colours as edited.</summary>
    public CwColours Colours => _colours.Clone();

    /// <summary>(Button, getter, setter), to put the swatches back on Reset.</summary>
    private readonly List<(Button Btn, Func<CwColours, Color> Get,
                           Action<CwColours, Color> Set)> _rows = [];

    /// <summary>Appearance, waterfall and decoder options for CW Mode Master.</summary>
    /// <param name="colours">The colours the window already uses; changes are applied only when saved.</param>
    public CwSettingsForm(AppSettings settings, CwColours colours)
    {
        // The order matters: BuildUi creates the controls, UITheme.Apply styles them, and only
        // then can FillValues put the stored values into them.
        _settings = settings;
        // Cloned so that edits made here never touch the caller's live colours; they reach the
        // settings only through SaveValues.
        _colours = colours.Clone();
        BuildUi();
        UITheme.Apply(this);
        FillValues();
    }

    /// <summary>
    /// Field initialisers run before the constructor body, so the tooltip exists when BuildUi
    /// attaches tips. AutoPopDelay keeps a tip up for 12 seconds, long enough for the
    /// multi-paragraph texts below.
    /// </summary>
    private readonly ToolTip _tips = new()
    {
        AutoPopDelay = 12000,
        InitialDelay = 400,
    };

    /// <summary>
    /// Creates every control at fixed 96-DPI logical positions and wires the handlers; no values
    /// are filled here. Groups on a tab are stacked by reading the Bottom of the group above, so a
    /// new group must chain its Location the same way. Three Load handlers finish the layout once
    /// real sizes are known, in the order they are added: the RTTY Radio row, the smoothing
    /// buttons, then the window's height.
    /// </summary>
    private void BuildUi()
    {
        // Layout is suspended while the controls are added, and resumed once with a full pass at
        // the end of this method.
        SuspendLayout();
        AutoScaleDimensions = new SizeF(96F, 96F);
        AutoScaleMode = AutoScaleMode.Dpi;
        Text = "Mode Master Settings";
        Icon = UITheme.AppIcon;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(624, 372);
        Font = new Font("Arial", 9);

        const int PadR = 10;
        const int GroupW = 584;

        // One bold font is shared by all group-box captions. The controls inside each group get
        // their own plain Arial 9 so they do not inherit the bold from their group.
        var boldArial = new Font("Arial", 9, FontStyle.Bold);

        // The window and this tab control are grown in a Load handler below when the tallest page
        // needs more than the height given here.
        var nb = new TabControl { Location = new Point(6, 6), Size = new Size(612, 322) };
        var tabCw = new TabPage("CW") { UseVisualStyleBackColor = true };
        var tabRtty = new TabPage("RTTY") { UseVisualStyleBackColor = true };
        var tabWf = new TabPage("Waterfall") { UseVisualStyleBackColor = true };
        var tabApp = new TabPage("Appearance") { UseVisualStyleBackColor = true };
        nb.TabPages.AddRange([tabCw, tabRtty, tabWf, tabApp]);
        Controls.Add(nb);

        // Everything that touches the air is said to be kept per rig
        // profile, and offered as a way to get there: the same link the
        // rest of settings has.
        int linkBottom = 0;
        void LinkRigProfile(TabPage page)
        {
            var info = new Label
            {
                Text = "Keying, audio, PTT and sending: per rig profile, in Settings, Rig Profile.",
                Location = new Point(PadR, 14),
                Size = new Size(434, 20),
                AutoSize = false,
                AutoEllipsis = true,
                TextAlign = ContentAlignment.MiddleLeft,
                Font = new Font("Arial", 9),
            };
            var open = new Button
            {
                Text = "Open Rig Profile",
                Location = new Point(454, 10),      // full tab width, settings convention
                Size = new Size(140, 26),
                Font = new Font("Arial", 9),
            };
            // The caller reads WantsRigSettings after the dialog has closed; this path saves
            // nothing.
            open.Click += (_, _) => { WantsRigSettings = true; Close(); };
            _tips.Tip(open, "Closes this window and opens Settings on the Rig "
                + "Profile tab, where the Mode Master frame holds the port, the "
                + "sound cards, PTT and sending for CW and RTTY.");
            page.Controls.Add(info);
            page.Controls.Add(open);
            // Recorded for the caller: the first group on each tab is placed 10 pixels below this,
            // so LinkRigProfile must run before that tab's groups are built.
            linkBottom = open.Bottom;
        }

        // --- CW ----------------------------------------------------------

        LinkRigProfile(tabCw);

        var grpSend = new GroupBox
        {
            Text = "Sending",
            Font = boldArial,
            Location = new Point(PadR, linkBottom + 10),
            Size = new Size(GroupW, 50),
        };
        _cutNumbers = new CheckBox
        {
            Text = "Send cut numbers (599 as 5NN)",
            Location = new Point(10, 20),
            AutoSize = true,
            Font = new Font("Arial", 9),
        };
        grpSend.Controls.Add(_cutNumbers);
        _tips.Tip(_cutNumbers,
            "The usual CW shorthand: 9 sent as N and 0 as T. Applied to the "
            + "report and to an exchange that is a plain number, so a serial "
            + "of 001 goes out as TT1. Never to a callsign, never to a locator "
            + "exchange like IO90, and never to what you type yourself.");
        tabCw.Controls.Add(grpSend);

        var grpCwRig = new GroupBox
        {
            Text = "Radio",
            Font = boldArial,
            Location = new Point(PadR, grpSend.Bottom + 8),
            Size = new Size(GroupW, 50),
        };
        _cwSetsRig = new CheckBox
        {
            Text = SetsRigText,
            Location = new Point(10, 20),
            AutoSize = true,
            Font = new Font("Arial", 9),
        };
        grpCwRig.Controls.Add(_cwSetsRig);
        _tips.Tip(_cwSetsRig, SetsRigTip);
        tabCw.Controls.Add(grpCwRig);

        var grpCwDec = new GroupBox
        {
            Text = "Decoder",
            Font = boldArial,
            Location = new Point(PadR, grpCwRig.Bottom + 8),
            Size = new Size(GroupW, 98),
        };
        _clearOnClick = new CheckBox
        {
            Text = "Clear received text on new signal",
            Location = new Point(10, 24),
            AutoSize = true,
            Font = new Font("Arial", 9),
        };
        grpCwDec.Controls.Add(_clearOnClick);
        _tips.Tip(_clearOnClick,
            "A click on the waterfall that moves to another signal starts "
            + "the received text empty. Only the received text: the quick "
            + "log has its own switch on the next line, and the two are "
            + "independent.\n\n"
            + "A nudge on the station you are working is not another "
            + "signal, so neither switch fires then - not a re-click, not "
            + "a wheel step.\n\n"
            + "This is the CW switch; RTTY has its own on its tab.");
        _clearLogOnClick = new CheckBox
        {
            Text = "Clear quick log on new signal",
            Location = new Point(10, 46),
            AutoSize = true,
            Font = new Font("Arial", 9),
        };
        grpCwDec.Controls.Add(_clearLogOnClick);
        _tips.Tip(_clearLogOnClick,
            "A click on the waterfall that moves to another signal clears "
            + "the callsign, name, locator, received report, received "
            + "exchange and comment from the quick log. THIS is the switch "
            + "that empties the quick log - it works whether the one above "
            + "it is on or off.\n\n"
            + "A nudge on the station you are working is not another "
            + "signal, so it does not fire then - not a re-click, not a "
            + "wheel step.\n\n"
            + "Your own sent report and sent exchange stay: a contest "
            + "serial number that jumped back every time you clicked the "
            + "waterfall would be worse than no clearing at all.\n\n"
            + "This is the CW switch; RTTY has its own on its tab.");
        _rxLogCw = new CheckBox
        {
            Text = "Keep a log of the received text",
            Location = new Point(10, 68),
            AutoSize = true,
            Font = new Font("Arial", 9),
        };
        grpCwDec.Controls.Add(_rxLogCw);
        _tips.Tip(_rxLogCw,
            "Everything that reaches the received-text pane in CW is "
            + "also written to a file, one per day (rx_cw_YYYYMMDD.txt "
            + "in Documents\\ShackAssistant\\received), every line stamped "
            + "in UTC. Clearing the pane or closing the window then loses "
            + "nothing. File -> Open CW received text opens today's file.");
        tabCw.Controls.Add(grpCwDec);

        // --- Appearance: colours for the window --------------------------

        var grpCol = new GroupBox
        {
            Text = "Colours and font",
            Font = boldArial,
            Location = new Point(PadR, 8),
            Size = new Size(GroupW, 232),
        };

        // Adds one colour row: a caption and a flat swatch button showing the current colour. A
        // click opens a full colour picker seeded with the current value, and only OK writes the
        // pick through the setter and repaints the swatch. The getter and setter take the colours
        // object as an argument and are applied to the _colours field at click time, so they keep
        // working after Reset swaps in a new object. Each row is recorded in _rows for Reset to
        // repaint.
        void Slot(string label, int x, int y,
                  Func<CwColours, Color> get, Action<CwColours, Color> set)
        {
            grpCol.Controls.Add(new Label
            {
                Text = label,
                Location = new Point(x, y + 4),
                Width = 150,
                Height = 16,
                AutoSize = false,
                Font = new Font("Arial", 9),
                TextAlign = ContentAlignment.MiddleLeft,
            });
            var sw = new Button
            {
                Location = new Point(x + 156, y),
                Size = new Size(64, 22),
                FlatStyle = FlatStyle.Flat,
                BackColor = get(_colours),
                Text = "",
                UseVisualStyleBackColor = false,
            };
            // A fixed grey border keeps a swatch's edge visible even when its colour matches the
            // page around it.
            sw.FlatAppearance.BorderColor = Color.FromArgb(120, 120, 120);

            sw.Click += (_, _) =>
            {
                using var dlg = new ColorDialog
                {
                    Color = get(_colours),
                    FullOpen = true,
                    AnyColor = true,
                };
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                set(_colours, dlg.Color);
                sw.BackColor = dlg.Color;
            };

            _tips.Tip(sw, "Click to pick a colour.");
            grpCol.Controls.Add(sw);
            _rows.Add((sw, get, set));
        }

        // Two columns, at x = PadR and x = 306, with rows 28 pixels apart starting at 22.
        Slot("Received background:", PadR, 22,
            c => c.ReceivedBack, (c, v) => c.ReceivedBack = v);
        Slot("Received text:", PadR, 50,
            c => c.ReceivedText, (c, v) => c.ReceivedText = v);
        Slot("Your sent text:", PadR, 78,
            c => c.SentEcho, (c, v) => c.SentEcho = v);

        Slot("Send box background:", 306, 22, c => c.SendBack, (c, v) => c.SendBack = v);
        Slot("Send box text:", 306, 50, c => c.SendText, (c, v) => c.SendText = v);
        Slot("Already keyed:", 306, 78, c => c.SentMark, (c, v) => c.SentMark = v);

        Slot("Prosigns <SK> <ERR>:", PadR, 106, c => c.Prosign, (c, v) => c.Prosign = v);
        Slot("Filter edges:", PadR, 134,
            c => c.FilterEdge, (c, v) => c.FilterEdge = v);
        Slot("Centre line:", 306, 134,
            c => c.CentreLine, (c, v) => c.CentreLine = v);

        // --- Font ---------------------------------------------------------

        grpCol.Controls.Add(new Label
        {
            Text = "Text font:",
            Location = new Point(PadR, 166),
            Width = 150,
            Height = 16,
            AutoSize = false,
            Font = new Font("Arial", 9),
            TextAlign = ContentAlignment.MiddleLeft,
        });
        _lblFont = new Label
        {
            Location = new Point(PadR + 156, 166),
            Width = 190,
            Height = 16,
            AutoSize = false,
            Font = new Font("Arial", 9),
            TextAlign = ContentAlignment.MiddleLeft,
        };
        grpCol.Controls.Add(_lblFont);

        var btnFont = new Button
        {
            Text = "Choose…",
            Location = new Point(PadR + 156 + 200, 162),
            Size = new Size(90, 24),
        };
        // Seeds the dialog with the current font, which is disposed together with the dialog when
        // the handler ends. Sizes are limited to 6 to 48 points. On OK the family name, the size
        // in points, bold and italic are copied into _colours rather than the Font object itself,
        // and then the label is refreshed.
        btnFont.Click += (_, _) =>
        {
            using var cf = _colours.TextFont();
            using var dlg = new FontDialog
            {
                Font = cf,
                ShowEffects = false,          // colours are their own row
                FontMustExist = true,
                MinSize = 6,
                MaxSize = 48,
            };
            if (dlg.ShowDialog(this) != DialogResult.OK) return;
            _colours.TextFontFamily = dlg.Font.FontFamily.Name;
            _colours.TextFontSize = dlg.Font.SizeInPoints;
            _colours.TextFontBold = dlg.Font.Bold;
            _colours.TextFontItalic = dlg.Font.Italic;
            ShowFont();
        };
        grpCol.Controls.Add(btnFont);
        _tips.Tip(btnFont, "The typeface of the received text and the send "
            + "box. A monospaced face lines a correction up under the call "
            + "it corrects; a proportional one does not.");
        // Runs once here so the label shows the starting font before the window appears.
        ShowFont();

        var btnReset = new Button
        {
            Text = "Reset colours",
            Location = new Point(PadR, 196),
            Size = new Size(120, 26),
        };
        // Swaps in a fresh default set, including the font, and repaints every swatch from it
        // through the getters recorded in _rows. Nothing is saved until Apply.
        btnReset.Click += (_, _) =>
        {
            _colours = CwColours.Defaults();
            foreach (var (btn, get, _) in _rows)
                btn.BackColor = get(_colours);
            ShowFont();
        };
        grpCol.Controls.Add(btnReset);
        _tips.Tip(btnReset, "Back to the standard colours and font. Everything "
            + "on this page is applied when you save; the waterfall sets its own "
            + "contrast from the noise floor.");

        tabApp.Controls.Add(grpCol);

        // --- Waterfall ----------------------------------------------------

        var grpFrq = new GroupBox
        {
            Text = "Displayed range",
            Font = boldArial,
            Location = new Point(PadR, 8),
            Size = new Size(GroupW, 54),
        };
        grpFrq.Controls.Add(Caption("From:", PadR, 20, 50));
        // The From range is 0 to 2000 and the To range is 500 to 6000, so the two can overlap or
        // cross; SaveValues enforces a span of at least 200 Hz.
        _wfMin = new NumericUpDown
        {
            Location = new Point(PadR + 54, 20),
            Width = 80,
            Minimum = 0,
            Maximum = 2000,
            Increment = 50,
            Font = new Font("Arial", 9),
        };
        grpFrq.Controls.Add(_wfMin);
        grpFrq.Controls.Add(Caption("Hz", PadR + 140, 20, 24));
        grpFrq.Controls.Add(Caption("to:", PadR + 180, 20, 24));
        _wfMax = new NumericUpDown
        {
            Location = new Point(PadR + 210, 20),
            Width = 80,
            Minimum = 500,
            Maximum = 6000,
            Increment = 100,
            Font = new Font("Arial", 9),
        };
        grpFrq.Controls.Add(_wfMax);
        grpFrq.Controls.Add(Caption("Hz", PadR + 296, 20, 24));

        _tips.Tip(_wfMin, "Lower edge of the display. Below 100 Hz there is "
            + "nothing to hear and plenty to clutter: hum and rumble.");
        _tips.Tip(_wfMax, "Upper edge of the display.");
        tabWf.Controls.Add(grpFrq);

        var grpSmooth = new GroupBox
        {
            Text = "Smoothing",
            Font = boldArial,
            Location = new Point(PadR, grpFrq.Bottom + 8),
            Size = new Size(GroupW, 96),
        };
        // Five buttons, Off and 1 to 4, all created at the same spot. LayoutSmoothing spreads them
        // out at Load, once their automatic sizes are known.
        _wfSmooth = new RadioButton[5];
        for (int n = 0; n < _wfSmooth.Length; n++)
            _wfSmooth[n] = new RadioButton
            {
                Text = n == 0 ? "Off" : n.ToString(),
                Location = new Point(PadR, 20),
                AutoSize = true,
                Font = new Font("Arial", 9),
            };
        grpSmooth.Controls.AddRange(_wfSmooth);
        foreach (var r in _wfSmooth)
            _tips.Tip(r, "Averaging over frames. Noise jumps from frame to "
                + "frame, a signal does not — averaging removes the speckle "
                + "and leaves the signal. Higher is calmer, slower to react.");
        // The height follows the first button, because all five share one row.
        grpSmooth.Height = _wfSmooth[0].Bottom + 14;
        tabWf.Controls.Add(grpSmooth);

        var grpSharp = new GroupBox
        {
            Text = "Trace sharpness",
            Font = boldArial,
            Location = new Point(PadR, grpSmooth.Bottom + 8),
            Size = new Size(GroupW, 54),
        };
        grpSharp.Controls.Add(Caption("Traces:", PadR, 20, 60));
        _wfSharp = new ComboBox
        {
            Location = new Point(PadR + 64, 20),
            Width = 300,
            DropDownStyle = ComboBoxStyle.DropDownList,
            Font = new Font("Arial", 9),
        };
        // The item order is the contract with FillValues and SaveValues: index 0, 1 and 2 stand
        // for wf_fft 4096, 8192 and 16384.
        _wfSharp.Items.AddRange(
            [
            "Wide — keying easiest to read (85 ms)",
            "Sharp — recommended (171 ms)",
            "Sharpest — keying blurs (341 ms)",
            ]);
        grpSharp.Controls.Add(_wfSharp);

        _tips.Tip(_wfSharp, "How thin a signal is drawn. It is set by how "
            + "long a stretch of audio goes into each line: longer sees "
            + "frequency more precisely but smears the dots and dashes "
            + "together. Measured on a steady carrier, the three settings "
            + "draw it 76, 38 and 18 Hz wide. It costs nothing in processing, "
            + "and nothing at all in decoding — the decoder does not use "
            + "this picture.");
        tabWf.Controls.Add(grpSharp);

        var grpFps = new GroupBox
        {
            Text = "Refresh rate",
            Font = boldArial,
            Location = new Point(PadR, grpSharp.Bottom + 8),
            Size = new Size(GroupW, 54),
        };
        grpFps.Controls.Add(Caption("Frames:", PadR, 20, 60));
        // Steps of 5 offer 5, 10, 15 and 20, though a stored value in between, such as 12, is
        // shown as it is.
        _wfFps = new NumericUpDown
        {
            Location = new Point(PadR + 64, 20),
            Width = 70,
            Minimum = 5,
            Maximum = 20,
            Increment = 5,
            Font = new Font("Arial", 9),
        };
        grpFps.Controls.Add(_wfFps);
        grpFps.Controls.Add(Caption("per second", PadR + 140, 20, 90));

        _tips.Tip(_wfFps, "How fast the waterfall scrolls. Slower shows a "
            + "longer stretch of the band on one screen.");
        tabWf.Controls.Add(grpFps);

        // --- RTTY (decoder tunings only; the rig's life is on its own tabs) ---

        LinkRigProfile(tabRtty);

        var grpRtRig = new GroupBox
        {
            Text = "Radio",
            Font = boldArial,
            Location = new Point(PadR, linkBottom + 10),
            Size = new Size(GroupW, 106),
        };

        _rtSetsRig = new CheckBox
        {
            Text = SetsRigText,
            Location = new Point(10, 20),
            AutoSize = true,
            Font = new Font("Arial", 9),
        };
        _tips.Tip(_rtSetsRig, SetsRigTip);

        // Not autosized: LayoutRttyRig sets its height and its width to fill the row up to the
        // pitch controls.
        _rtCatTune = new CheckBox
        {
            Text = "Tune In: waterfall click tunes radio",
            Left = 10,
            Top = 46,
            AutoSize = false,
            AutoEllipsis = true,
            Font = new Font("Arial", 9),
        };      // positioned in LayoutRttyRig

        // The pitch caption, spinner and Hz label get only a Top here; LayoutRttyRig sets their
        // Left from the group's right edge.
        var lblPitch = new Label
        {
            Text = "Mark pitch:",
            Top = 50,
            AutoSize = true,
            Font = new Font("Arial", 9),
        };
        // This Value is only a starting point; FillValues overwrites it with the stored pitch,
        // clamped into 300 to 3000.
        _rtCatPitch = new NumericUpDown
        {
            Top = 46,
            Width = 70,
            Minimum = 300,
            Maximum = 3000,
            Increment = 5,
            Value = 2125,
            Font = new Font("Arial", 9),
        };
        var lblPitchHz = new Label
        {
            Text = "Hz",
            Top = 50,
            AutoSize = true,
            Font = new Font("Arial", 9),
        };

        var lblAfskMode = new Label
        {
            Text = "RTTY-AFSK uses:",
            Location = new Point(PadR, 78),
            AutoSize = true,
            Font = new Font("Arial", 9),
        };
        _rtAfskMode = new ComboBox
        {
            Top = 74,
            Width = 90,
            DropDownStyle = ComboBoxStyle.DropDownList,
            Font = new Font("Arial", 9),
        };
        // Index 0 is PKTLSB and index 1 is PKTUSB; SaveValues stores index 1 as RttyAfskUsb =
        // true.
        _rtAfskMode.Items.AddRange(["PKTLSB", "PKTUSB"]);

        grpRtRig.Controls.AddRange(
            [_rtSetsRig, _rtCatTune, lblPitch, _rtCatPitch, lblPitchHz,
             lblAfskMode, _rtAfskMode]);

        _tips.Tip(_rtAfskMode,
            "The data mode the radio goes to in RTTY-AFSK - and for a "
            + "clicked RTTY spot when you send AFSK. PKTLSB is the "
            + "usual choice. With PKTUSB mark and space lie the other "
            + "way round on the air; Mode Master swaps its tones "
            + "itself, so you do not need Reverse for it. Another "
            + "AFSK program (MMTTY, fldigi) has to be set to the same "
            + "sideband.\n\n"
            + "A radio without data modes (Rig Options -> Data modes "
            + "as: USB) gets plain LSB or USB.");

        var grpRt = new GroupBox
        {
            Text = "Decoder",
            Font = boldArial,
            Location = new Point(PadR, grpRtRig.Bottom + 8),
            Size = new Size(GroupW, 96),
        };
        _rtClearOnClick = new CheckBox
        {
            Text = "Clear received text on new signal",
            Location = new Point(10, 22),
            AutoSize = true,
            Font = new Font("Arial", 9),
        };
        _rtClearLogOnClick = new CheckBox
        {
            Text = "Clear quick log on new signal",
            Location = new Point(10, 44),
            AutoSize = true,
            Font = new Font("Arial", 9),
        };
        _rxLogRtty = new CheckBox
        {
            Text = "Keep a log of the received text",
            Location = new Point(10, 66),
            AutoSize = true,
            Font = new Font("Arial", 9),
        };
        grpRt.Controls.AddRange([_rtClearOnClick, _rtClearLogOnClick, _rxLogRtty]);
        _tips.Tip(_rxLogRtty,
            "Everything that reaches the received-text pane in RTTY is "
            + "also written to a file, one per day (rx_rtty_YYYYMMDD.txt "
            + "in Documents\\ShackAssistant\\received), every line stamped "
            + "in UTC. Clearing the pane or closing the window then loses "
            + "nothing. File -> Open RTTY received text opens today's file.");
        _tips.Tip(_rtClearOnClick,
            "A click on the waterfall that moves to another signal starts "
            + "the received text empty. Only the received text: the quick "
            + "log has its own switch on the next line, and the two are "
            + "independent.\n\n"
            + "A nudge on the station you are working is not another "
            + "signal, so neither switch fires then - not a re-click, not "
            + "a wheel step, and not a click that only retunes the radio.\n\n"
            + "This is the RTTY switch; CW has its own on its tab.");
        _tips.Tip(_rtClearLogOnClick,
            "A click on the waterfall that moves to another signal clears "
            + "the callsign, name, locator, received report, received "
            + "exchange and comment from the quick log. THIS is the switch "
            + "that empties the quick log - it works whether the one above "
            + "it is on or off.\n\n"
            + "A nudge on the station you are working is not another "
            + "signal, so it does not fire then - not a re-click, not a "
            + "wheel step, and not a click that only retunes the radio.\n\n"
            + "Your own sent report and sent exchange stay: a contest "
            + "serial number that jumped back every time you clicked the "
            + "waterfall would be worse than no clearing at all.\n\n"
            + "This is the RTTY switch; CW has its own on its tab.");

        // The Radio group: Tune In always on its own row under the
        // switch, and its width follows that row - every Left set, so
        // the layout stands even if the box is never resized.
        void LayoutRttyRig()
        {
            // Works right to left from the group's inner right edge, converting the 10- and
            // 6-pixel logical margins to device pixels for the current DPI.
            int pad = grpRtRig.LogicalToDeviceUnits(10);
            int gap = grpRtRig.LogicalToDeviceUnits(6);
            int x = grpRtRig.ClientSize.Width - pad;
            // At 96 DPI in a client 584 pixels wide, x starts at 574. If the Hz label measures 20
            // and the pitch caption 70, the Hz label lands at 554, the spinner at 478 and the
            // caption at 402.
            x -= lblPitchHz.PreferredSize.Width;
            lblPitchHz.Left = x;
            x -= gap;
            x -= _rtCatPitch.Width;
            _rtCatPitch.Left = x;
            x -= gap;
            x -= lblPitch.PreferredSize.Width;
            lblPitch.Left = x;
            // The AFSK combo simply follows its caption on the third row, one gap to the right.
            _rtAfskMode.Left = lblAfskMode.Left + lblAfskMode.PreferredSize.Width + gap;
            // The height is the measured text height plus 6 logical pixels of room, since the box
            // is not autosized.
            _rtCatTune.Height = TextRenderer.MeasureText(_rtCatTune.Text, _rtCatTune.Font).Height
                + grpRtRig.LogicalToDeviceUnits(6);
            // The width runs from the checkbox's left edge to 16 logical pixels short of the pitch
            // caption, but never below 60. In the example above that is 402 - 16 - 10 = 376.
            _rtCatTune.Width = Math.Max(grpRtRig.LogicalToDeviceUnits(60),
                x - grpRtRig.LogicalToDeviceUnits(16) - _rtCatTune.Left);
        }

        // The layout runs again on each resize of the group, on Load and when the group becomes
        // visible, so DPI scaling and the window's final width are both picked up.
        grpRtRig.Resize += (_, _) => LayoutRttyRig();
        Load += (_, _) => LayoutRttyRig();
        // A hidden group is sized to nothing (width 0 - the window's
        // real width arrives with Load). The layout run there would
        // leave the children to the right of it; being shown settles
        // them in their box.
        grpRtRig.VisibleChanged += (_, _) =>
        { if (grpRtRig.Visible) LayoutRttyRig(); };
        // A first pass now, with whatever size the group has at build time; the later passes
        // correct it.
        LayoutRttyRig();

        tabRtty.Controls.Add(grpRtRig);
        tabRtty.Controls.Add(grpRt);

        _tips.Tip(_rtCatTune,
            "A click on a station moves the VFO so the pair lands on the "
            + "rig's own mark pitch — with FSK that is the only spot from "
            + "which your answer lands ON the station. Needs rig control "
            + "connected; without it a click behaves as it always did.\n\n"
            + "This is the same switch as the Tune In button above the "
            + "waterfall, where you can reach it without opening this window.");
        _tips.Tip(_rtCatPitch,
            "Where the rig's FSK keying sits. Icom's default RTTY mark is "
            + "2125 Hz; match what the rig's own menu says.");

        // --- Defaults ----------------------------------------------------

        var grpDef = new GroupBox
        {
            Text = "Defaults",
            Font = boldArial,
            Location = new Point(PadR, grpRt.Bottom + 8),
            Size = new Size(GroupW, 56),
        };
        var btnDef = new Button
        {
            Text = "Restore defaults",
            Location = new Point(PadR, 20),
            Size = new Size(140, 26),
        };

        // Copies the standard decoder tunings from a freshly defaulted RttySettings into _rtty,
        // field by field. CatTune and the mark pitch are not among them and stay as they are. No
        // control shows these values, so nothing on screen changes; _rtty.Save writes them on
        // Apply.
        btnDef.Click += (_, _) =>
        {
            // These are the decoder tunings, not the display colours:
            // the Appearance tab keeps its own Reset colours.
            var std = new Helpers.Audio.RttySettings();
            std.SetDefaults();
            _rtty.Baud = std.Baud;
            _rtty.ShiftHz = std.ShiftHz;
            _rtty.Bits = std.Bits;
            _rtty.StopBits = std.StopBits;
            _rtty.Reverse = std.Reverse;
            _rtty.UnshiftOnSpace = std.UnshiftOnSpace;
            _rtty.AddCrToLf = std.AddCrToLf;
            _rtty.SendCrCrLf = std.SendCrCrLf;
            _rtty.StopCrCrLf = std.StopCrCrLf;
        };

        grpDef.Controls.Add(btnDef);
        tabRtty.Controls.Add(grpDef);

        _tips.Tip(btnDef, "45.45 baud, 170 Hz shift, 5 bits, 1.5 stop bits, "
            + "reverse off, UoS on. Takes effect when you press Apply; the "
            + "window's own bar is re-read from it.");

        // Apply saves without closing, so several changes can be tried in turn. Close carries
        // DialogResult.Cancel and is the CancelButton, so Escape also closes without saving.
        var ok = new Button
        {
            Text = "Apply",
            Location = new Point(ClientSize.Width - 180, ClientSize.Height - 36),
            Size = new Size(84, 28),
        };
        var cancel = new Button
        {
            Text = "Close",
            Location = new Point(ClientSize.Width - 90, ClientSize.Height - 36),
            Size = new Size(80, 28),
            DialogResult = DialogResult.Cancel,
        };
        _lblApplied = new Label
        {
            Name = "lblApplied",
            AutoSize = false,
            Location = new Point(300, ClientSize.Height - 30),
            Size = new Size(136, 20),
            TextAlign = ContentAlignment.MiddleRight,
            AutoEllipsis = true,
            ForeColor = UITheme.AppliedGreen,
            Font = new Font("Arial", 9),
        };
        // These sit on the form rather than on a tab, so the Load handler below moves them itself
        // when the window grows.
        Controls.AddRange([ok, cancel, _lblApplied]);
        CancelButton = cancel;

        // The smoothing buttons are spread out once the form is laid out.
        Load += (_, _) => LayoutSmoothing();

        Load += (_, _) =>
        {
            // Grow the window down so the tallest tab fits, within the screen.
            int bottom = 0;
            foreach (TabPage page in nb.TabPages)
            {
                page.AutoScroll = true;
                foreach (Control c in page.Controls)
                    bottom = Math.Max(bottom, c.Bottom);
            }
            // How much taller the pages must be: the lowest child bottom across all tabs, plus a
            // 10-pixel margin, less the current page height. A lowest Bottom of 330 on pages 290
            // high gives 330 + 10 - 290 = 50 pixels.
            int grow = bottom + LogicalToDeviceUnits(10) - nb.TabPages[0].ClientSize.Height;
            // Capped so the window does not grow past the screen's working area. When the cap
            // applies, the AutoScroll set above lets the taller pages scroll instead.
            grow = Math.Min(grow,
                Screen.FromControl(this).WorkingArea.Height - Height);
            // A zero or negative result leaves the window as built; it never shrinks.
            if (grow > 0)
            {
                // The tab control, both buttons and the label all move by the same amount, so they
                // keep their distance from the bottom edge.
                nb.Height += grow;
                ok.Top += grow;
                cancel.Top += grow;
                _lblApplied.Top += grow;
                ClientSize = new Size(ClientSize.Width, ClientSize.Height + grow);
            }
        };

        // Saving comes first, so a handler of Applied that reads the settings sees the new values.
        ok.Click += (_, _) =>
        {
            SaveValues();
            Applied?.Invoke();
            _lblApplied.Text = "Applied.";
        };

        ResumeLayout(true);
    }

    /// <summary>
    /// Copies baud, shift, reverse and unshift-on-space from the given settings into _rtty; the
    /// other fields are left as they are.
    /// </summary>
    private void ApplyRttyToUi(Helpers.Audio.RttySettings s)
    {
        _rtty.Baud = s.Baud;
        _rtty.ShiftHz = s.ShiftHz;
        _rtty.Reverse = s.Reverse;
        _rtty.UnshiftOnSpace = s.UnshiftOnSpace;
    }

    /// <summary>
    /// Reads each stored value into its control, using the default given here when a key is
    /// missing. Numbers are clamped to the control's range before they are assigned, because a
    /// NumericUpDown throws on a Value outside Minimum and Maximum.
    /// </summary>
    private void FillValues()
    {
        // _rtty.Load runs first, so CatTune and CatPitchHz below read the stored values.
        _rtty.Load(_settings);
        ApplyRttyToUi(_rtty);
        // Defaults for missing keys: both mode switches and both received-text logs on, RTTY
        // clear-text off, and both quick-log clears on.
        _rtSetsRig.Checked = _settings.GetBool("rtty", "mode_sets_rig", true);
        _rtCatTune.Checked = _rtty.CatTune;
        _rtClearOnClick.Checked = _settings.GetBool("rtty", "clear_on_click", false);
        _rtClearLogOnClick.Checked = _settings.GetBool("rtty", "clear_log_on_click", true);
        _rxLogRtty.Checked = _settings.GetBool("rtty", "rx_log", true);
        _rxLogCw.Checked = _settings.GetBool("cw", "rx_log", true);
        // A stored 4000 Hz shows as 3000, and a stored 100 shows as 300.
        _rtCatPitch.Value = (decimal)Math.Clamp((double)_rtty.CatPitchHz, 300, 3000);
        // Any value other than false selects index 1, PKTUSB; false selects PKTLSB.
        _rtAfskMode.SelectedIndex =
            _settings.RttyAfskUsb != false ? 1 : 0;
        _cwSetsRig.Checked = _settings.GetBool("cw", "mode_sets_rig", true);
        _cutNumbers.Checked = _settings.GetBool("cw", "cut_numbers");
        _clearOnClick.Checked = _settings.GetBool("cw", "clear_on_click");
        _clearLogOnClick.Checked =
            _settings.GetBool("cw", "clear_log_on_click", true);

        _wfMin.Value = Math.Clamp(
            _settings.GetInt("cw", "wf_min_hz", 100),
            (int)_wfMin.Minimum, (int)_wfMin.Maximum);
        _wfMax.Value = Math.Clamp(
            _settings.GetInt("cw", "wf_max_hz", 3000),
            (int)_wfMax.Minimum, (int)_wfMax.Maximum);
        // The stored smoothing index picks the button. Out-of-range values are clamped, so 9
        // checks the last button (4) and -1 checks Off.
        _wfSmooth[Math.Clamp(
            _settings.GetInt("cw", "wf_smoothing", 1),
            0, _wfSmooth.Length - 1)].Checked = true;
        // The default is 20 frames per second; a stored 30 shows as 20 and a stored 2 as 5.
        _wfFps.Value = Math.Clamp(
            _settings.GetInt("cw", "wf_fps", 20),
            (int)_wfFps.Minimum, (int)_wfFps.Maximum);
        // The stored FFT length is bucketed rather than matched: 4096 or less is Wide, 16384 or
        // more is Sharpest, and anything between is Sharp. A stored 6000 shows as Sharp and is
        // written back as 8192 on Apply.
        _wfSharp.SelectedIndex = _settings.GetInt("cw", "wf_fft", 8192) switch
        {
            <= 4096 => 0,
            >= 16384 => 2,
            _ => 1,
        };
    }

    /// <summary>
    /// Sets the smoothing buttons side by side, a fixed gap apart.
    /// </summary>
    private void LayoutSmoothing()
    {
        // Starts from the first button's own Left and places each next button one scaled 22-pixel
        // gap after the previous button's Right. Spacing therefore follows each button's measured
        // width, which is why this runs at Load, after AutoSize has sized them.
        int x = _wfSmooth[0].Left;
        int gap = LogicalToDeviceUnits(22);
        foreach (var r in _wfSmooth)
        {
            r.Left = x;
            x = r.Right + gap;
        }
    }

    /// <summary>
    /// Writes every control back to _settings: the RTTY options first, then CW, the waterfall and
    /// the colours. It ends with a single _settings.Save, so the whole set is persisted together.
    /// </summary>
    private void SaveValues()
    {
        _settings.Set("rtty", "mode_sets_rig", _rtSetsRig.Checked);
        _settings.RttyAfskUsb = _rtAfskMode.SelectedIndex == 1;
        _settings.Set("rtty", "clear_on_click", _rtClearOnClick.Checked);
        _settings.Set("rtty", "clear_log_on_click", _rtClearLogOnClick.Checked);
        _settings.Set("rtty", "rx_log", _rxLogRtty.Checked);
        _settings.Set("cw", "rx_log", _rxLogCw.Checked);
        // CatTune and the pitch go into _rtty before _rtty.Save, which writes them along with the
        // other RTTY tunings, including any put back by Restore defaults.
        _rtty.CatTune = _rtCatTune.Checked;
        _rtty.CatPitchHz = (double)_rtCatPitch.Value;
        _rtty.Save(_settings);

        _settings.Set("cw", "mode_sets_rig", _cwSetsRig.Checked);
        _settings.Set("cw", "cut_numbers", _cutNumbers.Checked);
        _settings.Set("cw", "clear_on_click", _clearOnClick.Checked);
        _settings.Set("cw", "clear_log_on_click", _clearLogOnClick.Checked);

        // The range is kept wide enough to draw: a narrower one goes back
        // to the default.
        int lo = (int)_wfMin.Value;
        int hi = (int)_wfMax.Value;
        // From 1500 and To 1600 span only 100 Hz, so they are stored as 100 and 3000. A From above
        // To gives a negative span and is reset the same way.
        if (hi - lo < 200) { lo = 100; hi = 3000; }
        _settings.Set("cw", "wf_min_hz", lo);
        _settings.Set("cw", "wf_max_hz", hi);

        // FindIndex gives -1 when no button is checked, and that falls back to 1.
        _settings.Set("cw", "wf_smoothing",
            Array.FindIndex(_wfSmooth, r => r.Checked) is { } s && s >= 0 ? s : 1);
        _settings.Set("cw", "wf_fps", (int)_wfFps.Value);
        // The mapping back mirrors FillValues; with no selection (-1) it stores 8192.
        _settings.Set("cw", "wf_fft",
            _wfSharp.SelectedIndex switch { 0 => 4096, 2 => 16384, _ => 8192 });

        // The colours are written into _settings before the single Save, so they are persisted
        // with the rest.
        _colours.Save(_settings);
        _settings.Save();
    }

    protected override void Dispose(bool disposing)
    {
        // The tooltip is not held in any control collection, so it is disposed here together with
        // the form.
        if (disposing) _tips.Dispose();
        base.Dispose(disposing);
    }

    /// <summary>
    /// Fixed-width, left-aligned caption label. y is nudged down 4 pixels so its text lines up with
    /// a spinner or combo placed at the same y.
    /// </summary>
    internal static Label Caption(string text, int x, int y, int w = 70) => new()
    {
        Text = text,
        Location = new Point(x, y + 4),
        Width = w,
        Height = 16,
        AutoSize = false,
        Font = new Font("Arial", 9),
        TextAlign = ContentAlignment.MiddleLeft,
    };
}
