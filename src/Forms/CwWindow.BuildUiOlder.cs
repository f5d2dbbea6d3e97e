/*
 * Builds the whole CW/RTTY window in code. It creates a menu strip, a received-text box and a send
 * box that share a horizontal SplitContainer, a squelch/colour/filter strip, a transmit bar led by
 * a mode picker, and a tabbed waterfall, analysis and skimmer view. Most handlers copy a control's
 * value onto _cw, _cw.Settings or a colour field, call SaveSettings, and invalidate or relabel
 * whatever shows that value. Controls that belong to one mode are collected into the arrays
 * _cwCtrlOnly, _rttyCtrlOnly, _cwBarOnly and _cwOnly, so mode code can show or hide each group at
 * once.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using ShackAssistant.Helpers;

namespace ShackAssistant.Forms;

public sealed partial class CwWindow : Form
{
    /// Builds the window's menus, views, control rows and send area.
    private void BuildUi()
    {
        // Paired with ResumeLayout(true) at the end, so the many docked children are laid out once
        // instead of after every Controls.Add.
        SuspendLayout();
        // With Dpi scaling on a 96 baseline, every pixel position and size below is in 96-dpi
        // units and is scaled up on denser screens.
        AutoScaleDimensions = new SizeF(96F, 96F);
        AutoScaleMode = AutoScaleMode.Dpi;
        Text = UITheme.WindowTitle("CW Master"); Icon = UITheme.AppIcon;
        StartPosition = FormStartPosition.CenterParent;
        MinimumSize = new Size(880, 560);
        ClientSize = new Size(1080, 660);
        Font = new Font("Arial", 9F);

        // ---- File menu ---------------------------------------------------
        var menu = new MenuStrip { Dock = DockStyle.Top };
        var file = new ToolStripMenuItem("&File");
        // Both entries call the same OpenReceived and differ only in caption and file suffix, so
        // CW and RTTY logs are told apart by their extension.
        var decodes = file.DropDownItems.Add("Open &CW received text…",
            null, (_, _) => OpenReceived("CW received text", ".cw-rx.txt"));
        var rttyDecodes = file.DropDownItems.Add("Open &RTTY received text…",
            null, (_, _) => OpenReceived("RTTY received text", ".rtty-rx.txt"));
        file.DropDownItems.Add("Open received text &folder", null, (_, _) =>
        {
            // UseShellExecute must be true for Process.Start to hand a folder path to the shell
            // instead of trying to run it; Ensure is called with the same path first.
            FormActions.Ensure(Paths.CwLog);
            FormActions.Try(() => System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            { FileName = Paths.CwLog, UseShellExecute = true }));
        });
        file.DropDownItems.Add(new ToolStripSeparator());
        file.DropDownItems.Add("Save &received audio…", null, (_, _) => SaveAudio());
        file.DropDownItems.Add(new ToolStripSeparator());
        file.DropDownItems.Add("&Close",  null, (_, _) => Close());
        menu.Items.Add(file);
        var config = new ToolStripMenuItem("&Settings");
        // Settings is a top-level item with a Click handler and no drop-down, so a single click
        // opens the configuration.
        config.Click += (_, _) => ShowConfiguration();
        menu.Items.Add(config);
        var about = new ToolStripMenuItem("&Help");
        about.DropDownItems.Add("&About…", null,
            (_, _) => ShowAbout(Paths.BundledText("CW.txt"), Paths.BundledText("CW.html")));
        menu.Items.Add(about);

        // ---- received text -----------------------------------------------
        _txtDecoded = new RichTextBox
        {
            Dock = DockStyle.Fill, ReadOnly = true, BorderStyle = BorderStyle.None,
            Font = new Font("Consolas", 12F), BackColor = System.Drawing.Color.White,
            DetectUrls = false, HideSelection = false,
        };
        _txtDecoded.MouseDown        += Decoded_MouseDown;
        _txtDecoded.MouseDoubleClick += Decoded_DoubleClick;
        _txtDecoded.MouseMove        += Decoded_MouseMove;
        // Leaving the box stops the pending tip timer, hides the tip and resets _wordTipLast to
        // -1, so hovering the same word again counts as new.
        _txtDecoded.MouseLeave       += (_, _) => { _wordTipWait.Stop(); _wordTip.Hide(this); _wordTipLast = -1; };
        // When the wait timer fires it stops itself and hides the tip; on the CW Analysis tab,
        // focus is then handed back to the analysis panel.
        _wordTipWait.Tick            += (_, _) =>
        {
            _wordTipWait.Stop(); _wordTip.Hide(this); _wordTipLast = -1;
            if (_view.SelectedTab == _pgAnalysis) _analysis.Focus();
        };
        _txtDecoded.ContextMenuStrip   = BuildWordMenu();
        // A pad coloured to match the box.
        var decodedPad = new Panel
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(1, 1, 1, 0),
            BackColor = System.Drawing.Color.White,
            BorderStyle = BorderStyle.FixedSingle,
        };
        // The pad's 1 px padding, white fill and single border frame the borderless RichTextBox;
        // bottom padding is 0.
        decodedPad.Controls.Add(_txtDecoded);

        // Panel1 takes the received text and Panel2 the send box and macro bar; the minimum sizes
        // of 60 and 70 keep either pane from being dragged shut.
        _split = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal,
            SplitterWidth = 2, Panel1MinSize = 60, Panel2MinSize = 70 };
        _split.Panel1.Controls.Add(decodedPad);

        // ---- control strip ---------------------------------------------------
        var ctrl = new Panel { Dock = DockStyle.Bottom, Height = RowH };
        var lblNoise = new Label { Text = "Squelch:", Location = new Point(8, 4), Width = 70, Height = LabH,
            AutoSize = false, TextAlign = ContentAlignment.MiddleLeft };
        ctrl.Controls.Add(lblNoise);
        // The meter starts with a 12 dB squelch, and its ThresholdChanged event hands over the new
        // value in dB.
        _meter = new LevelMeter { Location = new Point(80, 4), Size = new Size(250, LabH), Threshold = 12f };
        // The squelch is drawn on the waterfall and the analysis panel too, so both are
        // invalidated after the decoder threshold is set and saved.
        _meter.ThresholdChanged += d =>
        {
            _cw.ThresholdDb = d; SaveSettings(); _waterfall.Invalidate(); _analysis.Invalidate();
            UpdateThresholdLabel();
        };
        ctrl.Controls.Add(_meter);
        _lblThreshold = new Label { Location = new Point(338, 4), Width = 80, Height = LabH, AutoSize = false,
            TextAlign = ContentAlignment.MiddleLeft };
        ctrl.Controls.Add(_lblThreshold);
        _chkAfc = ToggleButton("AFC", 434, 2, 64, 22);
        // Checked is set before the handler is attached, so this starting value is not pushed into
        // _wb.Afc here.
        _chkAfc.Checked = true;
        _chkAfc.CheckedChanged += (_, _) => _wb.Afc = _chkAfc.Checked;
        ctrl.Controls.Add(_chkAfc);
        AddDivider(ctrl, 426, 4);
        _lblFloor = new Label { Location = new Point(514, 4), Width = 68, Height = LabH,
            AutoSize = false, TextAlign = ContentAlignment.MiddleLeft, Font = new Font("Arial", 9F),
            Text = "Noise +10" };
        ctrl.Controls.Add(_lblFloor);
        // Range -6 to 20 dB; the starting 10 matches the label's "Noise +10".
        _tbFloor = new TrackBar { AutoSize = false, Location = new Point(586, 2), Size = new Size(58, 22),
            Minimum = -6, Maximum = 20, TickStyle = TickStyle.None,
            SmallChange = 1, LargeChange = 5, Value = 10 };
        _tbFloor.ValueChanged += (_, _) =>
        {
            // Each move stores the value, saves, reapplies colours to the waterfall and skimmer,
            // and rewrites both colour labels.
            _colourFloorDb = _tbFloor.Value; SaveSettings(); ApplyColourSettings();
            UpdateColourLabels();
        };
        ctrl.Controls.Add(_tbFloor);
        ToolTipExtensions.Tip(_tips, _tbFloor,
            "How far above the measured noise the colours start, in decibels. High keeps " +
            "the background black and shows only real signals; wind it down and the noise " +
            "itself comes up, so a weak station buried in it becomes visible. Sets both " +
            "the waterfall and the skimmer.");
        _chkAutoContrast = ToggleButton("Auto", 794, 2, 44, 22);
        _chkAutoContrast.CheckedChanged += (_, _) =>
        {
            // Turning Auto on or off also calls AutoTrackContrast straight away, without waiting
            // for the next signal update.
            _colourAuto = _chkAutoContrast.Checked; SaveSettings();
            ApplyColourSettings(); AutoTrackContrast();
        };
        ctrl.Controls.Add(_chkAutoContrast);
        _lblContrast = new Label { Location = new Point(650, 4), Width = 76, Height = LabH,
            AutoSize = false, TextAlign = ContentAlignment.MiddleLeft, Font = new Font("Arial", 9F),
            Text = "Contrast 55" };
        ctrl.Controls.Add(_lblContrast);
        // Range 20 to 90 with a default of 55, matching the "Contrast 55" label text.
        _tbContrast = new TrackBar { AutoSize = false, Location = new Point(730, 2), Size = new Size(58, 22),
            Minimum = 20, Maximum = 90, TickStyle = TickStyle.None,
            SmallChange = 5, LargeChange = 10, Value = 55 };
        _tbContrast.ValueChanged += (_, _) =>
        {
            _colourContrast = _tbContrast.Value; SaveSettings(); ApplyColourSettings();
            UpdateColourLabels();
        };
        ctrl.Controls.Add(_tbContrast);
        ToolTipExtensions.Tip(_tips, _tbContrast,
            "The span of the Skimmer strip, in decibels above where the colours start. " +
            "Since v1.0.183 the waterfall itself is drawn with the Noise, Background and " +
            "Curve sliders instead, in both orientations; this one and Auto now set the " +
            "strip on the Skimmer tab. Only in use with Auto off, which sets the span " +
            "itself.");

        // The receive filter does not apply to RTTY, so its controls go when the
        // mode changes and their divider goes with them.
        var filDivider = AddDivider(ctrl, 506, 4);
        // The filter label, slider and value label are collected into _cwCtrlOnly below, so all
        // three hide together in RTTY.
        var lblAudio = new Label { Text = "Filter:", Location = new Point(514, 4), Width = 40, Height = LabH,
            AutoSize = false, TextAlign = ContentAlignment.MiddleLeft, Font = new Font("Arial", 9F) };
        ctrl.Controls.Add(lblAudio);
        // Range 40 to 250 with a default of 120. Its ValueChanged handler is attached only after
        // the transmit bar exists, because it calls ApplyMode.
        _tbBandwidth = new TrackBar { AutoSize = false, Location = new Point(558, 2), Size = new Size(68, 22),
            Minimum = 40, Maximum = 250, TickStyle = TickStyle.None, SmallChange = 10, LargeChange = 50, Value = 120 };
        ctrl.Controls.Add(_tbBandwidth);
        _lblBandwidth = new Label { Location = new Point(630, 4), Width = 46, Height = LabH,
            AutoSize = false, TextAlign = ContentAlignment.MiddleLeft, Font = new Font("Arial", 9F) };
        ctrl.Controls.Add(_lblBandwidth);
        ToolTipExtensions.Tip(_tips, _chkAutoContrast,
            "Let the top of the Skimmer strip follow the strongest signal instead of " +
            "sitting a fixed distance above the noise. An empty band then shows its " +
            "noise and a station makes it sink away. Off gives the same picture whatever " +
            "the band is doing. The waterfall itself uses Curve, in both orientations.");

        // Uses the same x position as the filter divider: the tune group goes into _rttyCtrlOnly
        // and the filter group into _cwCtrlOnly.
        var catDivider = AddDivider(ctrl, 506, 4);
        _chkCatTune = ToggleButton("Tune In", 514, 2, 80, 22);
        // Writes straight into _cw.Settings.StationTune and saves on every toggle.
        _chkCatTune.CheckedChanged += (_, _) => { _cw.Settings.StationTune = _chkCatTune.Checked; SaveSettings(); };
        ctrl.Controls.Add(_chkCatTune);
        ToolTipExtensions.Tip(_tips, _chkCatTune,
            "Let a click on the waterfall move the RADIO, so the pair you clicked lands on the " +
            "fixed mark pitch the rig keys FSK at - the only spot from which your answer goes " +
            "out on the station. Off, a click moves the cursor and the rig stays where it is.\n\n" +
            "The same switch sits in Key Master Settings, RTTY, Radio - and the mark pitch it " +
            "tunes to is on the line beside it.");
        // Created at x 0; PlaceClusters gives the divider and the Hold TX switch their real
        // positions from CwCluster.
        _divSplit = AddDivider(ctrl, 0, 4);
        _chkSplitTx = ToggleButton("Hold TX", 0, 2, 70, 22);
        _chkSplitTx.CheckedChanged += (_, _) => { _cw.Settings.SplitTx = _chkSplitTx.Checked; SaveSettings(); };
        ctrl.Controls.Add(_chkSplitTx);
        ToolTipExtensions.Tip(_tips, _chkSplitTx,
            "Hold the transmit tone where it is while the receive tone moves (CW-AFSK). On: a right " +
            "click in the waterfall sets the TX tone - the red line - and a left click the RX tone - " +
            "the green line - each on its own. Off: one tone, as always.");
        // Runs again on every resize of the strip, and once now so the switches start in place.
        ctrl.Resize += (_, _) => PlaceClusters();
        PlaceClusters();

        _cwCtrlOnly   = [filDivider, lblAudio,   _tbBandwidth, _lblBandwidth];
        _rttyCtrlOnly = [catDivider, _chkCatTune];

        // ---- transmit square -----------------------------------------------
        _txtSend = new RichTextBox { Dock = DockStyle.Fill, WordWrap = true, ScrollBars = RichTextBoxScrollBars.Vertical,
            BorderStyle = BorderStyle.None, Font = new Font("Consolas", 12F),
            BackColor = System.Drawing.Color.FromArgb(255, 253, 246), DetectUrls = false, HideSelection = false };
        // Every edit, typed or programmatic, re-evaluates the transmit buttons and the countdown.
        _txtSend.TextChanged += (_, _) => { UpdateTxButtons(); UpdateTxCountdown(); };
        _txtSend.KeyPress    += TxKeyPress;
        _txtSend.KeyDown     += TxKeyDown;
        _txtSend.ContextMenuStrip = BuildSendMenu();
        // Sits on the same cream as the transmit box, so the gap between them reads as
        // padding inside one instrument rather than a seam.
        var sendPad = new Panel { Dock = DockStyle.Fill, Padding = new Padding(1, 2, 1, 1),
            BackColor = System.Drawing.Color.FromArgb(255, 253, 246), BorderStyle = BorderStyle.FixedSingle };
        sendPad.Controls.Add(_txtSend);

        var txBar = new Panel { Dock = DockStyle.Top, Height = RowH };
        // The mode box is made wide enough for its widest entry. Choice texts are measured in the
        // regular font plus 12 px of padding, and the two headers in bold.
        int modeFit = 0;
        // The measuring fonts are disposed after use; the combo gets its own font instance.
        using (var pick = new Font("Arial", 9F))
        using (var heading = new Font(pick, FontStyle.Bold))
        {
            // Example: if the widest choice measures 90 px, modeFit becomes 102. The headers are
            // measured in bold without the 12 px.
            foreach (var c in ModeChoices) modeFit = Math.Max(modeFit, TextRenderer.MeasureText(c.Text, pick).Width + 12);
            foreach (var h in new[] { CwHeader, RttyHeader }) modeFit = Math.Max(modeFit, TextRenderer.MeasureText(h, heading).Width);
        }
        // The drop-down list's scroll bar width and another 12 px are added on top. modeWidth
        // adds an 8 px gap, and every control to the right on this bar is offset by it.
        modeFit += SystemInformation.VerticalScrollBarWidth + 12;
        int modeWidth = modeFit + 8;
        _cboMode = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList,
            Font = new Font("Arial", 9F), Location = new Point(6, 2), Size = new Size(modeFit, 22) };
        // The item order is header, two CW choices, header, two RTTY choices; the headers are
        // items too, so indexes count them.
        _cboMode.Items.Add(UITheme.ComboHeader(CwHeader));
        _cboMode.Items.Add(Choice(KeyMode.Cw));
        _cboMode.Items.Add(Choice(KeyMode.CwAfsk));
        _cboMode.Items.Add(UITheme.ComboHeader(RttyHeader));
        _cboMode.Items.Add(Choice(KeyMode.Rtty));
        _cboMode.Items.Add(Choice(KeyMode.RttyAfsk));
        UITheme.HeaderCombo(_cboMode);
        _cboMode.SelectedIndexChanged += (_, _) => ApplyChoice();
        txBar.Controls.Add(_cboMode);
        ToolTipExtensions.Tip(_tips, _cboMode, "Which mode this window copies and sends. The AFSK modes key the set through the sound card; the other two key it on a port. RTTY has its own settings under Mode Settings.");
        // The speed readout is a KeyButton that starts empty and disabled. A disabled control
        // raises no Click, so CopyDecodedWpm can run only once it is enabled.
        _lblWpm = new KeyButton
        {
            Text = "", AutoSize = false, Font = new Font("Arial", 9F, FontStyle.Bold),
            Location = new Point(6 + modeWidth, 2), Size = new Size(104, 22),
            TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(4, 0, 4, 0),
            BackColor = SystemColors.Control, Enabled = false,
        };
        _lblWpm.Click += (_, _) => CopyDecodedWpm();
        txBar.Controls.Add(_lblWpm);
        // Declared here so the Slider local function can assign the caption it creates, which is
        // then listed in _cwBarOnly.
        Label sliderCaption = null;
        // Slider places the caption at left, the bar 28 px right and the value label 182 px right;
        // with modeWidth 139 the caption sits at x 259.
        _tbWpm = Slider("TX:", 120 + modeWidth, 5, 60, 1, 5, out _lblWpmSet);
        _tbWpm.Value = 20;
        // The slider value is divided by KeyerGain before it reaches SetSendWpm, so the slider's
        // units and the keyer's speed differ by that factor.
        _tbWpm.ValueChanged += (_, _) => SetSendWpm(_tbWpm.Value / KeyerGain);
        _chkUnresolved = ToggleButton("Show <…>", 350 + modeWidth, 2, 84, 22);
        _chkUnresolved.CheckedChanged += (_, _) =>
        {
            _cw.ShowUnresolved = _chkUnresolved.Checked;
            _cw.Settings.ShowUnresolved = _chkUnresolved.Checked;
            // Clearing _pendingQsoChars and AfChars before the repaint makes the decoded text
            // redraw with or without raw elements from a clean state; RTTY also sets
            // RepaintActive.
            _pendingQsoChars = ""; AfChars = "";
            if (_cw.Mode == KeyMode.Rtty) _cw.Mods.RepaintActive = true;
            RepaintDecoded(false);
            SaveSettings();
        };
        txBar.Controls.Add(_chkUnresolved);
        ToolTipExtensions.Tip(_tips, _chkUnresolved,
            "Show symbols the decoder could not turn into a character, as the raw elements: " +
            "<etttte>. Useful to see what it actually heard; noisy to read. Prosigns such as " +
            "<SK> are always shown.");
        _chkCallFix = ToggleButton("Join/split", 442 + modeWidth, 2, 76, 22);
        _chkCallFix.CheckedChanged += (_, _) =>
        {
            _cw.Settings.OfferCallFix = _chkCallFix.Checked; SaveSettings();
        };
        txBar.Controls.Add(_chkCallFix);
        ToolTipExtensions.Tip(_tips, _chkCallFix,
            "Offer other readings of a callsign in the right-click menu: joined with the word " +
            "beside it where a word gap was missed, or cut where the gap has been heard elsewhere " +
            "this session. Nothing is ever applied on its own, it is a list to choose from. Off " +
            "gives the plain word under the pointer.");
        // The three dividers bracket the speed, display and call-fix groups and are all part of
        // _cwBarOnly.
        var sepBaud  = AddDivider(txBar, 114 + modeWidth, 4);
        var sepClean = AddDivider(txBar, 340 + modeWidth, 4);
        var sepParts = AddDivider(txBar, 528 + modeWidth, 4);

        // Mode Settings takes the same slot as the speed readout and starts hidden. Like Reverse
        // and TUNE, it is not in _cwBarOnly.
        _btnModeSettings = new KeyButton { Text = "Mode Settings…", AutoSize = false,
            Font = new Font("Arial", 9F), Location = new Point(6 + modeWidth, 2),
            Size = new Size(112, 22), BackColor = SystemColors.Control, Visible = false };
        _btnModeSettings.Click += (_, _) => ShowConfiguration();
        txBar.Controls.Add(_btnModeSettings);
        ToolTipExtensions.Tip(_tips, _btnModeSettings,
            "Baud, shift, bits, stop bits, unshift on space and how lines are ended. Every " +
            "change applies at once.");
        _chkReverse = ToggleButton("Reverse", 122 + modeWidth, 2, 68, 22);
        _chkReverse.Visible = false;
        _chkReverse.CheckedChanged += (_, _) => SetReverse(_chkReverse.Checked);
        txBar.Controls.Add(_chkReverse);
        ToolTipExtensions.Tip(_tips, _chkReverse,
            "Swap mark and space. Wrong sideband, wrong wiring, or the other station - one " +
            "switch covers all three. Text that arrives as nonsense on a signal that looks well " +
            "tuned is usually this.");

        _btnTune = new Button { Text = "TUNE",
            Font = new Font("Arial", 9F, FontStyle.Bold), Location = new Point(6, 2),
            Size = new Size(TuneBtnW, 22), BackColor = SystemColors.Control, Visible = false };
        _btnTune.Click += (_, _) =>
        {
            // A press while transmitting only stops the tone. With a PTT port, the keyer transmits
            // with argument 2 for one RadioKeyer value and 1 otherwise, and _tuneTone is set to
            // -1.
            if (_keyer.Transmitting) { StopTuneTone(); return; }
            if (_cw.PttPort) { _keyer.TransmitForUse(_keyer.RadioKeyer == RadioKeyer.Ft891 ? 2 : 1); _tuneOn = true; _tuneTone = -1; _btnTune.Text = "STOP"; _btnTune.BackColor = SystemColors.Control; return; }
            // Without a PTT port the button just toggles _tuneOn, relabels itself and records the
            // toggle time in _tuneStart; turning it off stops the tone at once.
            _tuneOn = !_tuneOn;
            _btnTune.Text = _tuneOn ? "STOP" : "TUNE";
            _btnTune.BackColor = Color.FromArgb(255, _tuneOn ? 80 : 80, 60);
            _tuneStart = Environment.TickCount;
            if (!_tuneOn) StopTuneTone();
        };
        txBar.Controls.Add(_btnTune);

        // The status label's CW left edge is also kept in _statusLeftCw, and PlaceStatus re-fits
        // it whenever the bar resizes.
        _lblStatus = MakeLabel("", 536 + modeWidth, 260, null);
        _statusLeftCw = 536 + modeWidth;
        _lblStatus.ForeColor = SystemColors.GrayText; _lblStatus.AutoEllipsis = true;
        txBar.Controls.Add(_lblStatus);
        txBar.Resize += (_, _) => PlaceStatus();
        _cwBarOnly = [_lblWpm, sepBaud, sliderCaption, _tbWpm, _lblWpmSet, sepClean, _chkUnresolved, _chkCallFix, sepParts];
        // A new bandwidth re-applies the mode with keepText true, so the send box survives, then
        // updates the label.
        _tbBandwidth.ValueChanged += (_, _) => { ApplyMode(keepText: true); UpdateBandwidthLabel(); };

        // ---- the macro strip, above the send box -----------------------------
        _btnTxSend = FlatKey("RX", SendBtnW);
        _btnTxSend.Font = new Font("Arial", 9F, FontStyle.Bold);
        _btnTxSend.Click += (_, _) => TransmitAction();
        _btnRxClear = FlatKey("", ClearBtnW);
        ((KeyButton)_btnRxClear).Glyph = (g, b) => KeyButton.DrawClear(g, b, true);
        // Clearing RX resets the core buffer, _pendingQsoChars and _ftPrevTerm together before the
        // decoded box is redrawn.
        _btnRxClear.Click += (_, _) => { _cw.ClearRx(); _pendingQsoChars = ""; _ftPrevTerm = 0; RepaintDecoded(); };
        _btnTxClear = FlatKey("", ClearBtnW);
        ((KeyButton)_btnTxClear).Glyph = (g, b) => KeyButton.DrawClear(g, b, false);
        // Both the core transmit buffer and the visible send box are emptied.
        _btnTxClear.Click += (_, _) => { _cw.ClearTx(); _txtSend.Clear(); };
        _macroBar = new Panel { Dock = DockStyle.Top, BackColor = MacroGround,
            Height = Math.Max(ClearBtnW, 44) };
        _macroBar.Resize += (_, _) =>
        {
            // Keys are right-aligned and vertically centred. Example: a 32 px clear key gives gap
            // 4; on a 600 px bar, RX clear sits at x 564, Send ends at 560, and TX clear sits
            // directly left of Send.
            int c = _btnRxClear.Width, gap = _btnRxClear.Width / 8; // the key's own eighth: the glyph's inset
            _btnRxClear.Location = new Point(_macroBar.ClientSize.Width - 4 - c,
                (_macroBar.ClientSize.Height - _btnRxClear.Height) / 2);
            _btnTxSend.Location  = new Point(_btnRxClear.Left - gap - _btnTxSend.Width,
                (_macroBar.ClientSize.Height - _btnTxSend.Height) / 2);
            _btnTxClear.Location = new Point(_btnTxSend.Left - c, _btnRxClear.Top);
        };
        _macroBar.Controls.Add(_btnTxSend);
        _macroBar.Controls.Add(_btnTxClear);
        _macroBar.Controls.Add(_btnRxClear);

        _cboMacroSet = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList,
            Font = new Font("Arial", 8F), DropDownWidth = 180 };
        // A new set rebuilds the keys on the bar and then saves the choice.
        _cboMacroSet.SelectedIndexChanged += (_, _) => { BuildMacroBar(); SaveMacros(); };
        _macroBar.Controls.Add(_cboMacroSet);
        _lblMacroSet = new Label { Text = "Macro set", AutoSize = false, Font = new Font("Arial", 8F),
            TextAlign = ContentAlignment.MiddleLeft, BackColor = Color.Transparent };
        _macroBar.Controls.Add(_lblMacroSet);
        ToolTipExtensions.Tip(_tips, _cboMacroSet,
            "Which set of macro keys is on the bar. Sets are made and edited by right-clicking a key.");
        var macroMenu = new ContextMenuStrip();
        macroMenu.Items.Add("Edit macros…", null, (_, _) => EditMacros());
        _macroBar.ContextMenuStrip = macroMenu;

        // The send pad fills Panel2 and the macro bar docks at its top.
        _split.Panel2.Controls.Add(sendPad);
        _split.Panel2.Controls.Add(_macroBar);

        // ---- what you have worked, just under the decode box ---------------
        var qsoBar = BuildQuickLog();
        // ---- the view -------------------------------------------------------
        _waterfall = new WaterfallPanel { Dock = DockStyle.Fill, BorderStyle = BorderStyle.FixedSingle };
        _analysis  = new CwAnalysisPanel { Dock = DockStyle.Fill, BorderStyle = BorderStyle.FixedSingle };
        var pgWater = new TabPage("Waterfall") { Padding = new Padding(0) };
        pgWater.Controls.Add(_waterfall);
        _pgAnalysis = new TabPage("CW Analysis") { Padding = new Padding(0) };
        _pgAnalysis.Controls.Add(_analysis);
        // A squelch dragged in the analysis panel is copied to the decoder and the level meter, so
        // both controls always show the same value.
        _analysis.ThresholdChanged += db =>
        {
            _cw.ThresholdDb = db; _meter.ThresholdDb = db;
            SaveSettings(); _waterfall.Invalidate();
        };
        _pgSkimmer = new TabPage("Skimmer") { Padding = new Padding(0) };
        _pgSkimmer.Controls.Add(BuildSkimmerPage());
        _view = new TabControl { Dock = DockStyle.Fill, Alignment = TabAlignment.Bottom };
        _view.TabPages.Add(pgWater);
        _view.TabPages.Add(_pgAnalysis);
        _view.TabPages.Add(_pgSkimmer);
        // _waterfallTab is true only for the first tab. Away from it, waterfall redraws stop;
        // returning flushes the deferred _frameDirty and _skimDirty invalidations.
        _view.SelectedIndexChanged += (_, _) =>
        {
            bool wasSkimmer = _waterfallTab;
            _waterfallTab = _view.SelectedIndex == 0;
            // Layout is re-applied on the waterfall tab when _wfStripOff is set; on other tabs
            // when _starts has more than CwCore.WaterfallSignals entries or the stations label is
            // over 80 characters.
            if (_waterfallTab ? _wfStripOff
                             : _starts.Count > CwCore.WaterfallSignals || _stationsLabel.Text.Length > 80)
            { _wfTrained = false; _wfStripOff = false; ApplyLayout(); }
            if (_waterfallTab) _waterfall.resumeRedraw(); else _waterfall.StopRedraw();
            if (_qsoCall is not null) PlaceQsoBar();
            View = _waterfallTab ? _waterfall : _analysis;
            Persist();
            // wasSkimmer holds the previous _waterfallTab value, so this runs when leaving the
            // first tab with _skimDirty set; the flag is not cleared here.
            if (wasSkimmer && !_waterfallTab && _skimDirty) _skim.Invalidate();
            if (_waterfallTab && _frameDirty) { _waterfall.Invalidate(); _frameDirty = false; }
            if (_waterfallTab && _skimDirty) { _skim.Invalidate(); _skimDirty = false; _skimAt = Environment.TickCount; }
        };

        _wfHost = new Panel { Dock = DockStyle.Bottom, Height = WfHostHeight, Padding = new Padding(4, 0, 4, 2) };
        _wfHost.Controls.Add(_view);

        // A hover moves the cursor, a right-click commit goes to TransmitFrom with mouse true, and
        // a left-click commit tunes.
        _waterfall.CursorChanged   += f => OnWaterfallCursorChanged(f);
        _waterfall.TxCommitted     += f => TransmitFrom(f, mouse: true);
        _waterfall.CursorCommitted += f => TuneTo(f);
        // The drag grip between the waterfall and the rows below it.
        var splitLine = new Panel { Dock = DockStyle.Bottom, Height = 6, Cursor = Cursors.HSplit };
        splitLine.Paint += (_, e) => UITheme.HatchPanel(e.Graphics, splitLine, "drag to resize");
        // The grip's drag behaviour comes from WireWaterfallGrip; it is kept in _wfGrip for later
        // layout code.
        WireWaterfallGrip(splitLine);
        _wfGrip   = splitLine;
        _ctrlBar  = ctrl;
        ToolTipExtensions.Tip(_tips, splitLine, "Drag to make the waterfall taller or shorter. Double-click for the starting height.");
        // The colour controls: one strip across the waterfall, because Noise, Background
        // and Curve decide how it is drawn and belong with the view.
        var colourRow = BuildColourRow();
        // The colour row is added to the waterfall page after the waterfall, so it shares that tab
        // and only shows there.
        pgWater.Controls.Add(colourRow);

        var splitPad = new Panel { Dock = DockStyle.Fill, Padding = new Padding(4, 1, 4, 1) };
        splitPad.Controls.Add(_split);

        _cwView = new Panel { Dock = DockStyle.Fill };
        _cwView.Controls.Add(splitPad);
        // The order of these Adds decides how the docked Fill, Top and Bottom panels stack inside
        // _cwView.
        _cwView.Controls.Add(txBar); _cwView.Controls.Add(qsoBar);
        _cwView.Controls.Add(splitLine);
        _cwView.Controls.Add(ctrl);
        _cwView.Controls.Add(_wfHost);
        // Every _cwView child except _wfHost is listed, so hiding this group leaves the waterfall
        // host on screen.
        _cwOnly       = [splitPad, txBar, qsoBar, splitLine, ctrl];
        Controls.Add(_cwView);
        Controls.Add(menu);
        // TextChanged has not fired yet, so the transmit buttons get their first state here, once
        // they all exist.
        UpdateTxButtons();
        MainMenuStrip = menu;

        ShackAssistant.Helpers.ToolTipExtensions.Tip(_tips, _lblBandwidth, "Width of the pass-band the decoder listens through. Narrow digs deeper: halving it halves the noise that gets through. It turns orange only when the pass-band gets shorter than the dots themselves, which needs about 1.5 Hz per word per minute — 30 WPM wants 45 Hz or more. Too narrow shows up as wrong letters, not as a weak signal.");
        ShackAssistant.Helpers.ToolTipExtensions.Tip(_tips, _meter, "Signal above the noise floor, with two marks in it.\n\nRED is the squelch, and it is yours: drag it, click in the bar, use the wheel. Too low and noise turns into letters; too high and weak signals drop out.\n\nBLUE is where the decoder is timing the elements. A reading, not a setting — it follows the signal. Same as Decide in CW Analysis.");
        ShackAssistant.Helpers.ToolTipExtensions.Tip(_tips, _chkAfc, "Keep the cursor on the strongest tone inside the pass-band, so slow drift does not walk away from you.");
        ShackAssistant.Helpers.ToolTipExtensions.Tip(_tips, _lblWpm, "The other station's speed, measured from what they are sending. Click to send at the same speed — it copies this figure onto the TX slider.");
        ShackAssistant.Helpers.ToolTipExtensions.Tip(_tips, _btnTxSend, "What the station is doing: green RX while listening, red TX while on the air. Press it to go on the air with what is in the send box — and again to stop and drop PTT.");
        ShackAssistant.Helpers.ToolTipExtensions.Tip(_tips, _btnTune, "Puts a steady tone on the air so you can set the drive: turn the Drive slider up until the set reaches the power you want and the ALC on the set still does not move.\n\nIn CW it is the tone under the cursor, in RTTY the mark tone. Press it again to stop; it " +
            "stops by itself after 10 seconds, because a tune tone is a " +
            "transmitter left keyed.");
        ShackAssistant.Helpers.ToolTipExtensions.Tip(_tips, _btnTxClear, "Empty the send buffer below. The character already on its way finishes — half a letter on the air is worse than one extra.");
        ShackAssistant.Helpers.ToolTipExtensions.Tip(_tips, _btnRxClear, "Empty the received text above.");
        ShackAssistant.Helpers.ToolTipExtensions.Tip(_tips, _tbWpm, "Your sending speed. Set by hand and remembered for next time — nothing here is worked out automatically. The RX figure at the top of the window is the other station's speed and has no effect on this.");
        // The threshold and bandwidth handlers fire only on change, so both labels are filled once
        // by hand.
        UpdateThresholdLabel();
        UpdateBandwidthLabel();
        ResumeLayout(true);

        // Keeps the split and tune switches beside the centre-grouped cluster.
        void PlaceClusters()
        {
            // The split divider sits 14 px left of CwCluster and the switch at its left edge; the
            // tune switch goes to ClusterTuneLeft.
            _divSplit.Left  = CwCluster.Left - 14; _chkSplitTx.Left = CwCluster.Left;
            _chkCatTune.Left = ClusterTuneLeft;
        }

        // A caption, a slider and its value label on the transmit row.
        TrackBar Slider(string caption, int left, int min, int max, int small, int large, out Label valueLabel)
        {
            // Each call overwrites sliderCaption, so it ends up holding the caption of the last
            // slider built.
            sliderCaption = new Label { Text = caption, Location = new Point(left, 4), Width = 28, Height = LabH,
                AutoSize = false, TextAlign = ContentAlignment.MiddleLeft };
            txBar.Controls.Add(sliderCaption);
            var bar = new TrackBar { AutoSize = false, Location = new Point(left + 28, 2), Size = new Size(150, 22),
                Minimum = min, Maximum = max, TickStyle = TickStyle.None, SmallChange = small, LargeChange = large };
            txBar.Controls.Add(bar);
            valueLabel = new Label { Location = new Point(left + 182, 4), Width = 36, Height = LabH,
                AutoSize = false, TextAlign = ContentAlignment.MiddleLeft };
            txBar.Controls.Add(valueLabel);
            return bar;
        }
    }
}
