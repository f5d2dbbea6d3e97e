/*
 * Builds the Mode Master window's whole control tree in one pass and connects each control's
 * events to the handlers in the other partials. It also holds the waterfall click handler, the
 * palette and colour-row savers, and the wiring of a KG-STV decoder to the SSTV panel. Controls
 * that belong only to some modes are collected into the lists _cwBarOnly, _textCtrlOnly,
 * _cwCtrlOnly, _rttyCtrlOnly and _cwOnly. Handlers that save settings first check _switchingMode,
 * _loadingSet or _loadingColours, so values set by code are not written back. Decoder events go to
 * the UI thread through BeginInvoke.
 */
using System.Drawing;
using System.Drawing.Imaging;
using ShackAssistant.Helpers;
using ShackAssistant.Helpers.Audio.Sstv;
using ShackAssistant.Helpers.Audio.Sstv.KgStv;

namespace ShackAssistant.Forms;

// The window's layout: menus, status strip, the mode row, the receive and send panes with the
// macro bar, the mode panels (SSTV, Bleeps), the RX-extra sidebar, the control strip, and the
// waterfall notebook (Waterfall, CW Analysis, Skimmer) with its colour row; the quick log on
// the left. Every builder of the other partials is called from here.
public sealed partial class CwWindow : Form
{
    /// <summary>Worked before: the heard call's country and entity, worked at all, worked on
    /// this band, and a new entity. The main window fills it from the logbook.</summary>
    internal Func<string, (string Country, string Entity, bool Worked, bool OnBand, bool New)?> HeardLookup;

    /// <summary>The TX drive slider as a gain: the top is 0 dB, each step down 0.1 dB, the
    /// bottom is off.</summary>
    private double DriveGain => _tbDrive.Value <= 0 ? 0 : Math.Pow(10, -(DriveSteps - _tbDrive.Value) / 200.0);

    /// <summary>
    /// Layout is suspended for the whole build and resumed with a full pass at the end, so docking
    /// is worked out once. Every control field the other partials use is created here.
    /// </summary>
    private void BuildUi()
    {
        SuspendLayout();
        AutoScaleMode = AutoScaleMode.Dpi;
        Text = UITheme.WindowTitle("Mode Master");
        StartPosition = FormStartPosition.CenterParent;
        MinimumSize = new Size(900, 600);
        ClientSize = new Size(1160, 760);
        Font = new Font("Arial", 9F);
        // KeyPreview lets the form receive key events before the focused control does.
        KeyPreview = true;

        // ---- menus
        var menu = new MenuStrip { Dock = DockStyle.Top };
        var file = new ToolStripMenuItem("&File");
        file.DropDownItems.Add("Open &CW received text", null, (_, _) => OpenRxLog(false));
        file.DropDownItems.Add("Open &RTTY received text", null, (_, _) => OpenRxLog(true));
        file.DropDownItems.Add("Open received text &folder", null, (_, _) => OpenRxLogFolder());
        file.DropDownItems.Add(new ToolStripSeparator());
        file.DropDownItems.Add("Save received &audio…", null, (_, _) => SaveReceivedAudio());
        file.DropDownItems.Add(new ToolStripSeparator());
        file.DropDownItems.Add("&Close", null, (_, _) => Close());
        menu.Items.Add(file);
        var settings = new ToolStripMenuItem("&Settings");
        settings.DropDownItems.Add("&Mode Master settings…", null, (_, _) => EditCwSettings());
        settings.DropDownItems.Add("&Macros…", null, (_, _) => EditMacros());
        menu.Items.Add(settings);

        _statusBar = new StatusStrip { SizingGrip = true };
        _lblStatus = new ToolStripStatusLabel { Spring = true, TextAlign = ContentAlignment.MiddleLeft };
        _statusBar.Items.Add(_lblStatus);

        // ---- the mode row
        var txBar = new Panel { Dock = DockStyle.Top, Height = RowH };
        _cboMode = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(6, CtlY), Size = new Size(190, CtlH) };
        // Group headers are mixed in with the ModeChoice entries, and the selection handler
        // ignores anything that is not a ModeChoice.
        _cboMode.Items.Add(UITheme.ComboHeader(CwHeader));
        _cboMode.Items.Add(Choice(KeyMode.Cw));
        _cboMode.Items.Add(Choice(KeyMode.CwAfsk));
        _cboMode.Items.Add(UITheme.ComboHeader(RttyHeader));
        _cboMode.Items.Add(Choice(KeyMode.Rtty));
        _cboMode.Items.Add(Choice(KeyMode.RttyAfsk));
        _cboMode.Items.Add(UITheme.ComboHeader(SstvHeader));
        _cboMode.Items.Add(Choice(KeyMode.Sstv));
        _cboMode.Items.Add(Choice(KeyMode.KgStv));
        _cboMode.Items.Add(UITheme.ComboHeader(BleepsHeader));
        _cboMode.Items.Add(Choice(KeyMode.Bleeps));
        UITheme.HeaderCombo(_cboMode);
        _cboMode.SelectedIndexChanged += (_, _) =>
        {
            // Ignored while code is switching the mode, for a header, and when the mode has not
            // changed.
            if (_switchingMode || _cboMode.SelectedItem is not ModeChoice c || c.Mode == _mode) return;
            // Info.Audio is read before SetMode so that WarnAboutAlc gets the old mode's value,
            // not the new one's.
            bool wasAfsk = Info.Audio;
            SetMode(c.Mode);
            // The rig is told the mode only after the window has switched to it.
            PutModeOnRig();
            WarnAboutAlc(wasAfsk);
        };
        txBar.Controls.Add(_cboMode);
        _btnModeSettings = new Button { Text = "Mode Settings…", Location = new Point(204, CtlY), Size = new Size(110, CtlH) };
        _btnModeSettings.Click += (_, _) => EditModeSettings();
        txBar.Controls.Add(_btnModeSettings);
        _chkReverse = ToggleButton("Reverse", 318, CtlY, 70, CtlH);
        _chkReverse.CheckedChanged += (_, _) =>
        {
            // While a mode switch sets this toggle, its value is not stored back into the RTTY
            // settings.
            if (_switchingMode) return;
            _rtty.Reverse = _chkReverse.Checked;
            SaveRtty();
        };
        txBar.Controls.Add(_chkReverse);

        _lblWpm = new Button { Location = new Point(204, CtlY), Size = new Size(70, CtlH), FlatStyle = FlatStyle.Flat, Enabled = false };
        _lblWpm.Click += (_, _) => MatchRxSpeed();
        var lblTx = MakeLabel("TX", 282, 24);
        _tbWpm = new TrackBar { AutoSize = false, Location = new Point(306, CtlY), Size = new Size(150, CtlH), Minimum = 5, Maximum = 60,
            TickStyle = TickStyle.None, SmallChange = 1, LargeChange = 5, Value = 28 };
        _tbWpm.ValueChanged += (_, _) => UpdateWpmSet();
        _lblWpmSet = MakeLabel("", 460, 64);
        _chkUnresolved = ToggleButton("<?>", 530, CtlY, 40, CtlH);
        // The choice to show unresolved characters is saved, and the analysis view is wired again
        // to pick it up.
        _chkUnresolved.CheckedChanged += (_, _) => { _settings.Set("cw", "show_unresolved", _chkUnresolved.Checked); _settings.Save(); WireAnalysis(); };
        _chkCallFix = ToggleButton("Call fix", 574, CtlY, 64, CtlH);
        _chkCallFix.CheckedChanged += (_, _) => { _settings.Set("cw", "call_readings", _chkCallFix.Checked); _settings.Save(); };
        txBar.Controls.AddRange(new Control[] { _lblWpm, lblTx, _tbWpm, _lblWpmSet, _chkUnresolved, _chkCallFix });
        // These are the mode-row controls that belong to CW only.
        _cwBarOnly = [_lblWpm, lblTx, _tbWpm, _lblWpmSet, _chkUnresolved, _chkCallFix];

        _btnTune = new Button { Text = "TUNE", Size = new Size(TuneBtnW, CtlH), Top = CtlY, Visible = false };
        // One button starts and stops tuning, depending on the Tuning state.
        _btnTune.Click += (_, _) => { if (Tuning) StopTune(); else StartTune(); };
        txBar.Controls.Add(_btnTune);
        txBar.Resize += (_, _) => LayoutTxBar();

        // ---- the receive and send panes
        _txtDecoded = new RichTextBox
        {
            Dock = DockStyle.Fill, ReadOnly = true, BorderStyle = BorderStyle.None, Font = new Font("Consolas", 12F),
            BackColor = Color.White, DetectUrls = false, HideSelection = false,
        };
        _txtDecoded.MouseDown += Decoded_MouseDown;
        _txtDecoded.MouseDoubleClick += Decoded_DoubleClick;
        _txtDecoded.MouseMove += Decoded_MouseMove;
        // Leaving the text cancels a pending word tip and hides any tip already shown.
        _txtDecoded.MouseLeave += (_, _) => { _wordTipWait.Stop(); _wordTip.Hide(this); };
        // The timer is stopped before the tip shows, so one hover gives one tip.
        _wordTipWait.Tick += (_, _) => { _wordTipWait.Stop(); ShowWordTip(); };
        _txtDecoded.ContextMenuStrip = BuildWordMenu();
        var decodedPad = new Panel { Dock = DockStyle.Fill, Padding = new Padding(1, 1, 1, 0), BackColor = Color.White, BorderStyle = BorderStyle.FixedSingle };
        decodedPad.Controls.Add(_txtDecoded);

        _split = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal, SplitterWidth = 2 };
        _split.Panel1.Controls.Add(decodedPad);
        // The receive text fills the split's upper pane, with the RX-extra sidebar added beside
        // it.
        BuildRxExtra(_split.Panel1);

        _txtSend = new RichTextBox
        {
            Dock = DockStyle.Fill, WordWrap = true, ScrollBars = RichTextBoxScrollBars.Vertical, BorderStyle = BorderStyle.None,
            Font = new Font("Consolas", 12F), BackColor = Color.FromArgb(255, 253, 246), DetectUrls = false, HideSelection = false,
        };
        // The send and clear buttons follow the send buffer's content.
        _txtSend.TextChanged += (_, _) => UpdateTxButtons();
        _txtSend.KeyPress += TxKeyPress;
        _txtSend.KeyDown += TxKeyDown;
        _txtSend.ContextMenuStrip = BuildSendMenu();
        var sendPad = new Panel { Dock = DockStyle.Fill, Padding = new Padding(1, 2, 1, 1), BackColor = Color.FromArgb(255, 253, 246), BorderStyle = BorderStyle.FixedSingle };
        sendPad.Controls.Add(_txtSend);

        _btnTxSend = new KeyButton { Text = "RX", Font = new Font("Arial", 9F, FontStyle.Bold), Size = new Size(SendBtnW, ClearBtnW) };
        // One key starts or stops sending, depending on _txActive.
        _btnTxSend.Click += (_, _) => { if (_txActive) StopSending(); else StartSending(); };
        _btnRxClear = new KeyButton { Size = new Size(ClearBtnW, ClearBtnW), Glyph = (g, r) => KeyButton.DrawClear(g, r, true) };
        _btnRxClear.Click += (_, _) => ClearRxText();
        _btnTxClear = new KeyButton { Size = new Size(ClearBtnW, ClearBtnW), Glyph = (g, r) => KeyButton.DrawClear(g, r, false) };
        _btnTxClear.Click += (_, _) => ClearTxBuffer();
        // The macro bar's height is the padding above and below, MacroRows button rows, and one
        // gap.
        _macroBar = new Panel { Dock = DockStyle.Top, BackColor = MacroGround, Height = MacroPad * 2 + MacroRows * MacroBtnH + MacroGap };
        _macroBar.Resize += (_, _) => LayoutMacroBar();
        _cboMacroSet = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Font = new Font("Arial", 8F) };
        // _loadingSet keeps the set list from switching sets while code fills it.
        _cboMacroSet.SelectedIndexChanged += (_, _) => { if (!_loadingSet && _cboMacroSet.SelectedItem is string set) SelectMacroSet(set); };
        _lblMacroSet = new Label { Text = "Macro set", AutoSize = false, Font = new Font("Arial", 8F), TextAlign = ContentAlignment.MiddleLeft, BackColor = Color.Transparent };
        _macroBar.Controls.AddRange(new Control[] { _btnTxSend, _btnTxClear, _btnRxClear, _cboMacroSet, _lblMacroSet });
        var macroMenu = new ContextMenuStrip();
        macroMenu.Items.Add("Edit macros…", null, (_, _) => EditMacros());
        _macroBar.ContextMenuStrip = macroMenu;
        _split.Panel2.Controls.Add(sendPad);
        // The macro bar is added after the send pane, so the top-docked bar takes its strip first
        // and the send pane fills the space under it.
        _split.Panel2.Controls.Add(_macroBar);

        // ---- the mode panels share the text panes' place
        var modeHost = new Panel { Dock = DockStyle.Fill, Padding = new Padding(4, 1, 4, 1) };
        // The SSTV and Bleeps panels are built into the same host as the text split.
        modeHost.Controls.Add(_split);
        BuildSstvPanel(modeHost);
        BuildBleepsPanel(modeHost);

        // ---- the control strip
        var ctrl = new Panel { Dock = DockStyle.Bottom, Height = RowH };
        var lblSquelch = MakeLabel("Squelch:", 8, 60);
        _meter = new LevelMeter { Location = new Point(70, LabY), Size = new Size(220, LabH) };
        // A squelch change goes to the CW decoder if there is one. In RTTY mode it is also written
        // into the RTTY settings and saved. The label is updated and the waterfall repaints.
        _meter.ThresholdChanged += _ =>
        {
            if (_decoder is { } d) d.ThresholdDb = ThresholdDb;
            if (_rttyMode) { _rtty.SquelchDb = ThresholdDb; SaveRtty(); }
            UpdateThresholdLabel();
            _waterfall.Invalidate();
        };
        _lblThreshold = MakeLabel("", 294, 90);
        _chkAfc = ToggleButton("AFC", 390, CtlY, 50, CtlH);
        // Toggling AFC in either direction clears _afcHold and moves the AFC anchor to the
        // waterfall cursor.
        _chkAfc.CheckedChanged += (_, _) => { _afcHold = 0; _afcAnchorHz = _waterfall.CursorHz; };
        var divFilter = AddDivider(ctrl, 446, 4);
        var lblFilter = MakeLabel("Filter:", 454, 40);
        // The filter runs from 40 to 250 Hz and starts at 120; the value goes to the waterfall and
        // to the decoder unchanged.
        _tbBandwidth = new TrackBar { AutoSize = false, Location = new Point(496, CtlY), Size = new Size(80, CtlH), Minimum = 40, Maximum = 250,
            TickStyle = TickStyle.None, SmallChange = 10, LargeChange = 50, Value = 120 };
        _lblBandwidth = MakeLabel("", 580, 56);
        _tbBandwidth.ValueChanged += (_, _) =>
        {
            // _syncingBw blocks re-entry while this handler runs, and the finally block clears it
            // even if a step throws.
            if (_syncingBw) return;
            _syncingBw = true;
            try
            {
                _waterfall.BandwidthHz = _tbBandwidth.Value;
                // The decoder's width is changed under _decLock, the same lock OnSignalClicked
                // takes to reconfigure the RTTY receiver.
                if (_decoder is { } d) lock (_decLock) d.BandwidthHz = _tbBandwidth.Value;
                UpdateBandwidthLabel();
                _waterfall.Invalidate();
            }
            finally { _syncingBw = false; }
        };
        var divCat = AddDivider(ctrl, 446, 4);
        _chkCatTune = ToggleButton("Tune In", 454, CtlY, 72, CtlH);
        _chkCatTune.CheckedChanged += (_, _) =>
        {
            if (_switchingMode) return;
            _rtty.CatTune = _chkCatTune.Checked;
            SaveRtty();
        };
        _divSplit = AddDivider(ctrl, 644, 4);
        _chkSplitTx = ToggleButton("Hold TX", 652, CtlY, 70, CtlH);
        // Hold TX is stored as afsk_split, and the TX tone is shown again to match it.
        _chkSplitTx.CheckedChanged += (_, _) => { if (_switchingMode) return; _settings.Set("cw", "afsk_split", _chkSplitTx.Checked); _settings.Save(); ShowTxTone(); };
        ctrl.Controls.AddRange(new Control[] { lblSquelch, _meter, _lblThreshold, _chkAfc, lblFilter, _tbBandwidth, _lblBandwidth, _chkCatTune, _chkSplitTx });
        // These controls are for the text modes only, while the next two lists are for CW and RTTY
        // only.
        _textCtrlOnly = [lblSquelch, _meter, _lblThreshold, _chkAfc];
        _cwCtrlOnly = [divFilter, lblFilter, _tbBandwidth, _lblBandwidth];
        _rttyCtrlOnly = [divCat, _chkCatTune];

        // ---- the colour row's sliders, placed by BuildColourRow
        _lblFloor = MakeLabel("Noise +10", 0, 68);
        // The floor slider runs from -6 to 20 and starts at 10, which matches the "Noise +10"
        // label.
        _tbFloor = new TrackBar { AutoSize = false, Size = new Size(58, CtlH), Minimum = -6, Maximum = 20, TickStyle = TickStyle.None, SmallChange = 1, LargeChange = 5, Value = 10 };
        _tbFloor.ValueChanged += (_, _) => SetFloorDb(_tbFloor.Value);
        _lblContrast = MakeLabel("Contrast 55", 0, 76);
        // The contrast slider runs from 20 to 90 and starts at 55, which matches its label.
        _tbContrast = new TrackBar { AutoSize = false, Size = new Size(58, CtlH), Minimum = 20, Maximum = 90, TickStyle = TickStyle.None, SmallChange = 5, LargeChange = 10, Value = 55 };
        _tbContrast.ValueChanged += (_, _) =>
        {
            _lblContrast.Text = $"Contrast {_tbContrast.Value}";
            // The contrast is saved on every step of the slider.
            _settings.Set("cw", "contrast_db", _tbContrast.Value);
            _settings.Save();
        };
        _chkAutoContrast = ToggleButton("Auto", 0, CtlY, 44, CtlH);
        _chkAutoContrast.CheckedChanged += (_, _) =>
        {
            _settings.Set("cw", "auto_contrast", _chkAutoContrast.Checked);
            _settings.Save();
            UpdateContrastEnabled();
        };

        // ---- the waterfall notebook
        _waterfall = new WaterfallPanel { Dock = DockStyle.Fill };
        _waterfall.SignalClicked += OnSignalClicked;
        _waterfall.Tuned += hz => SetStatus($"Tuned to {hz:0} Hz");
        _waterfall.TxToneSet += SetTxTone;
        var pgWater = new TabPage("Waterfall") { Padding = new Padding(0) };
        pgWater.Controls.Add(_waterfall);
        _colourRow = BuildColourRow();
        pgWater.Controls.Add(_colourRow);
        _bleepsWf = new BleepsWaterfall(_waterfall, _settings, "bleeps", "wf_", _tips);
        // The Bleeps waterfall bar shares the Waterfall page and starts hidden.
        _bleepsWf.Bar.Visible = false;
        pgWater.Controls.Add(_bleepsWf.Bar);
        _analysis = new CwAnalysisPanel { Dock = DockStyle.Fill };
        _pgAnalysis = new TabPage("CW Analysis") { Padding = new Padding(0) };
        _pgAnalysis.Controls.Add(_analysis);
        _pgSkimmer = new TabPage("Skimmer") { Padding = new Padding(0) };
        _pgSkimmer.Controls.Add(BuildSkimmerPage());
        _view = new TabControl { Dock = DockStyle.Fill, Alignment = TabAlignment.Bottom };
        _view.TabPages.AddRange(new[] { pgWater, _pgAnalysis, _pgSkimmer });
        // Changing tabs wires the analysis view again, applies the Skimmer tab's state, and saves
        // the tab index.
        _view.SelectedIndexChanged += (_, _) =>
        {
            WireAnalysis();
            ApplySkimmerTab();
            _settings.Set("cw", "view_tab", _view.SelectedIndex);
            _settings.Save();
        };
        _wfHost = new Panel { Dock = DockStyle.Bottom, Height = WfHostHeight, Padding = new Padding(4, 0, 4, 2) };
        _wfHost.Controls.Add(_view);
        var grip = new Panel { Dock = DockStyle.Bottom, Height = 6, Cursor = Cursors.HSplit };
        // A line across the middle of the grip marks it as a drag handle for the waterfall's
        // height.
        grip.Paint += (_, e) =>
        {
            int y = grip.ClientSize.Height / 2;
            e.Graphics.DrawLine(SystemPens.ControlDark, 0, y, grip.ClientSize.Width, y);
        };
        WireWaterfallGrip(grip);
        _wfGrip = grip;
        _ctrlBar = ctrl;

        // ---- the whole
        _qlogHost = BuildQuickLog();
        // Inside _cwView, docking runs from the last one added. The waterfall host takes the
        // bottom first, the control strip sits above it, the grip above that, the mode row at the
        // top, and the mode host fills the rest.
        _cwView = new Panel { Dock = DockStyle.Fill };
        _cwView.Controls.Add(modeHost);
        _cwView.Controls.Add(txBar);
        _cwView.Controls.Add(grip);
        _cwView.Controls.Add(ctrl);
        _cwView.Controls.Add(_wfHost);
        _cwOnly = [modeHost, txBar, grip, ctrl];
        // At the window level the menu, added last, docks first, followed by the status strip and
        // the quick log, and _cwView fills whatever remains.
        Controls.Add(_cwView);
        Controls.Add(_qlogHost);
        Controls.Add(_statusBar);
        Controls.Add(menu);
        MainMenuStrip = menu;
        // Sets the send buttons' first state, now that the send box and buttons exist.
        UpdateTxButtons();
        ResumeLayout(true);
    }

    /// <summary>A click on the waterfall: Bleeps takes its tone; CW and RTTY start on the new
    /// signal, RTTY retuning the rig when Tune In is on.</summary>
    private void OnSignalClicked(double hz)
    {
        // Bleeps takes every click, and outside the text modes a click does nothing.
        if (_bleepsMode) { BleepsClick(hz); return; }
        if (!_textMode) return;
        // Only a click on a different signal clears the text or starts a new line; clicking the
        // same signal again keeps the text.
        bool another = IsAnotherSignal(hz);
        // CW and RTTY read their click options from their own settings section.
        string section = _rttyMode ? "rtty" : "cw";
        if (another)
        {
            if (_settings.GetBool(section, "clear_on_click", false)) ClearRxText();
            else StartNewLine();
        }
        // The quick log is reset for a new signal unless that is turned off; it is on when nothing
        // is saved.
        if (another && _settings.GetBool(section, "clear_log_on_click", true)) _quickLog.NewSignal();
        if (_rttyMode)
        {
            // With Tune In, the rig is retuned for the click and the cursor moves to the tone it
            // returns; a null result leaves the clicked tone as it was.
            if (_rtty.CatTune && RigTuneForClick(hz) is double tuned)
            {
                hz = tuned;
                _waterfall.CursorHz = hz;
            }
            // The RTTY receiver is given its new mark tone and reset inside one lock, so the
            // decoder never sees it half reconfigured.
            lock (_decLock)
            {
                _rttyRx?.Apply(_rtty, MarkFor(hz), AfskFlip);
                _rttyRx?.Reset();
            }
        }
        else ReplayHistory(hz);
        // AFC starts again from the final tone, with its hold cleared.
        _afcAnchorHz = hz;
        _lastClickHz = hz;
        _afcHold = 0;
    }

    /// <summary>The palette of the current orientation, kept apart for lying down and standing.</summary>
    private void SavePalette()
    {
        // Skipped while the colours are loading, and when the selection is not a string.
        if (_loadingColours || _cboPalette.SelectedItem is not string palette) return;
        _waterfall.Palette = palette;
        // Each orientation keeps its own palette: wf_palette_h when the waterfall is horizontal,
        // wf_palette otherwise.
        _settings.Set("cw", _waterfall.Horizontal ? "wf_palette_h" : "wf_palette", palette);
        _settings.Save();
    }

    /// <summary>Curve and Background, into the waterfall and the settings.</summary>
    private void SaveRow()
    {
        if (_loadingColours) return;
        _waterfall.CurveDb = _tbCurve.Value;
        // The background slider counts hundredths, so 35 becomes 0.35.
        _waterfall.Background = _tbBackground.Value / 100f;
        _settings.Set("cw", "wf_curve_db", _tbCurve.Value);
        _settings.Set("cw", "wf_background", _tbBackground.Value);
        _settings.Save();
        _waterfall.Invalidate();
    }

    /// <summary>A word of the decode, cleaned for a contest field.</summary>
    private static string ContestField(string word) => word.Trim().ToUpperInvariant();

    /// <summary>Our own sent exchange, as the other station read it back.</summary>
    private void AdoptOwnExchange(string exchange) => _qExS.Text = exchange;

    /// <summary>A toggle key's hover and press shades follow its state.</summary>
    private static void Colour(CheckBox key)
    {
        // A checked key gets ToggleOver and ToggleDown, and an unchecked one gets a light blue
        // hover and a deeper blue press.
        key.FlatAppearance.MouseOverBackColor = key.Checked ? ToggleOver : Color.FromArgb(229, 241, 251);
        key.FlatAppearance.MouseDownBackColor = key.Checked ? ToggleDown : Color.FromArgb(204, 228, 247);
    }

    /// <summary>Hooks a KG-STV decoder to the SSTV panel: pictures as they come in and when
    /// done (saved, noted, uploaded), text, and block-repair requests heard.</summary>
    private void WireKgReceiver(KgStvDecoder dec, bool live)
    {
        // Every handler checks this before BeginInvoke, because BeginInvoke throws on a disposed
        // form or one with no window handle.
        bool Gone() => IsDisposed || !IsHandleCreated;
        dec.Started += () =>
        {
            if (Gone()) return;
            string mode = dec.ModeName;
            BeginInvoke(new Action(() => { _sstvPanel?.KgStarted(mode); SetStatus("Receiving " + mode); }));
        };
        dec.Block += (pic, _, _) =>
        {
            // The mode and block count are read when the event fires, not later on the UI thread.
            string mode = dec.ModeName;
            int blocks = dec.BlocksIn;
            // The handler owns the picture it is given, so it is disposed here when the form is
            // gone, or later when no SSTV panel takes it.
            if (Gone()) { pic.Dispose(); return; }
            BeginInvoke(new Action(() =>
            {
                if (_sstvPanel != null) _sstvPanel.KgProgress(pic, blocks, mode);
                else pic.Dispose();
            }));
        };
        dec.Callsign += call =>
        {
            if (Gone()) return;
            BeginInvoke(new Action(() => SetStatus(dec.ModeName + ": " + call)));
        };
        dec.Text += text =>
        {
            // Whitespace-only text is dropped.
            text = text.Trim();
            if (text.Length == 0 || Gone()) return;
            string mode = dec.ModeName;
            BeginInvoke(new Action(() =>
            {
                _sstvPanel?.RxText(text);
                SetStatus("Text (" + mode + "): " + text.ReplaceLineEndings(" "));
                SaveSstvText(text, mode, live, "rx");
            }));
        };
        dec.BsrHeard += (count, mode) =>
        {
            if (Gone()) return;
            BeginInvoke(new Action(() =>
            {
                _sstvPanel?.KgBsrIncoming(count, mode);
                SetStatus($"Receiving a BSR request ({mode}): {count} block{(count == 1 ? "" : "s")} asked so far");
            }));
        };
        dec.BsrRequest += (call, blocks, mode) =>
        {
            if (Gone()) return;
            BeginInvoke(new Action(() =>
            {
                string who = call.Length > 0 ? call : "A station";
                AppLogger.App.Info($"SSTV: BSR request heard from '{call}' in {mode}: {blocks.Length} blocks");
                // A resend is offered only for live reception, and only with a picture of ours
                // sent less than 30 minutes ago.
                bool canResend = live && _kgTxPicture != null && DateTime.UtcNow - _kgTxAt < TimeSpan.FromMinutes(30);
                if (canResend)
                {
                    // The asked-for blocks are kept for SendResend.
                    _bsrAsked = blocks;
                    _sstvPanel?.SetResend(blocks.Length);
                }
                SetStatus($"{who} asks for {blocks.Length} blocks again (BSR, {mode})" + (canResend ? " - Resend sends them" : ""));
                _sstvPanel?.RxText($"BSR: {who} asks for {blocks.Length} blocks again");
                // Only one popup is shown at a time, so the earlier one is closed first.
                _bsrPopup?.Close();
                _bsrPopup = new BsrPopup(
                    $"{who} asks for {blocks.Length} block{(blocks.Length == 1 ? "" : "s")} again ({mode})."
                        + (canResend ? "" : "\nNo picture of ours to send again."),
                    canResend ? new Action(SendResend) : null);
                var popup = _bsrPopup;
                // The field is cleared only while it still holds this popup, so an older popup
                // closing cannot clear a newer one.
                popup.FormClosed += (_, _) => { if (_bsrPopup == popup) _bsrPopup = null; };
                popup.ShowOver(this);
            }));
        };
        dec.Finished += (pic, complete, call) =>
        {
            string mode = dec.ModeName;
            if (Gone()) { pic.Dispose(); return; }
            BeginInvoke(new Action(() =>
            {
                // The picture carries its sender's call: the file is named with it.
                string path = SaveSstvPicture(pic, "rx", mode, (complete ? "" : "_partial") + (live ? "" : "_wav"));
                if (path != null) WriteSstvInfo(path, true, mode, !complete, live, null);
                // The path is replaced by WithCall's result, so later repairs and uploads use the
                // renamed file.
                if (path != null && call.Length > 0) path = WithCall(path, call);
                // Live and recorded pictures keep separate last paths, so a repair writes back to
                // the right file.
                if (live) _kgLastPath = path; else _kgWavPath = path;
                AppLogger.App.Info($"SSTV: received {mode}{(complete ? "" : " (incomplete)")}, {path ?? "NOT saved"}");
                if (live)
                {
                    // Only live reception records the missing blocks and shows their count for a
                    // BSR request.
                    _kgMissing = dec.LastMissing;
                    _kgMissingMode = mode;
                    _sstvPanel?.SetBsr(_kgMissing.Length);
                }
                if (live && path != null && SstvUpload.AutoRx(_settings)) UploadSstv(path, true);
                if (_sstvPanel != null) _sstvPanel.KgDone(pic, complete, mode, path);
                else pic.Dispose();
                SetStatus("Received " + mode + (complete ? "" : " (incomplete)") + (path != null ? " - saved" : " - could not be saved"));
            }));
        };
        dec.Repaired += (pic, complete) =>
        {
            string mode = dec.ModeName;
            if (Gone()) { pic.Dispose(); return; }
            BeginInvoke(new Action(() =>
            {
                // A repair overwrites the picture that Finished saved, as PNG at the same path,
                // and updates its info with the new completeness.
                string path = live ? _kgLastPath : _kgWavPath;
                // Nothing is rewritten when no file was saved or the file is no longer there.
                if (path != null && File.Exists(path))
                {
                    try
                    {
                        pic.Save(path, ImageFormat.Png);
                        SstvInfo.SetPicture(path, complete);
                    }
                    catch (Exception ex) { AppLogger.App.Exception("SSTV repair", ex); }
                }
                AppLogger.App.Info($"SSTV: {mode} picture repaired by resent blocks{(complete ? ", complete now" : "")}, {path ?? "not saved"}");
                if (_sstvPanel != null) _sstvPanel.KgDone(pic, complete, mode + " (repaired)", path);
                else pic.Dispose();
                SetStatus(mode + " picture repaired" + (complete ? " - complete now" : ""));
                if (live && path != null && SstvUpload.AutoRx(_settings)) UploadSstv(path, true);
                if (live)
                {
                    // The missing-block count is refreshed from the decoder after each live
                    // repair.
                    _kgMissing = dec.LastMissing;
                    _sstvPanel?.SetBsr(_kgMissing.Length);
                }
            }));
        };
    }
}
