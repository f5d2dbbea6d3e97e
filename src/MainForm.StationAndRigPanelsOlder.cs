/*
 * Builds the main window's controls in code: the File, DX Cluster, Logbook, Key Master and Help
 * menus, a bottom status strip with service tags, and a fill panel holding stacked group boxes for
 * station, rig control, date and time, QSO entry, DXCC info and worked-before lookup.
 * InitializeComponent creates the frame and calls each Build method once its parent group box
 * exists, because those methods add their controls straight into the box fields. Menu items and
 * buttons only forward clicks to handler methods. Each panel's vertical position comes from one
 * running offset, and the final offset sets the client height.
 */
using ShackAssistant.Forms;
using ShackAssistant.Helpers;
using ShackAssistant.Models;
using ShackAssistant.Rigs;

namespace ShackAssistant;

/// <summary>
/// Main entry window.
/// </summary>
public partial class MainForm : Form
{
    /// <summary>
    /// Layout is suspended for the whole build and resumed once at the end, so the many property
    /// assignments do not each trigger a layout pass. Some File items start disabled, and Network
    /// Stations is made unavailable, which removes it from the menu's layout rather than just
    /// greying it out.
    /// </summary>
    private void InitializeComponent()
    {
        components = new System.ComponentModel.Container();

        SuspendLayout();

        Text = "ShackAssistant";
        Font = new Font("Arial", 9F);
        AutoScaleDimensions = new SizeF(96F, 96F);
        AutoScaleMode = AutoScaleMode.Dpi;
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        StartPosition = FormStartPosition.Manual;
        Icon = UITheme.AppIcon;

        menuStrip = new MenuStrip();
        mnuFile = new ToolStripMenuItem("File");
        mnuNew = new ToolStripMenuItem("New logbook", null, (_, _) => NewLogbook());
        mnuLoad = new ToolStripMenuItem("Load logbook", null, (_, _) => LoadLogbook());
        mnuNetwork = new ToolStripMenuItem("Network Logbook…", null, (_, _) => OpenNetworkLogbook());
        mnuNetStations = new ToolStripMenuItem("Network Stations…", null, (_, _) => OpenNetworkStations());
        mnuSaveAs = new ToolStripMenuItem("Save Logbook As…", null, (_, _) => SaveLogbookAs());
        mnuOpenLogbookLocation = new ToolStripMenuItem("Open Logbook Location", null, (_, _) => OpenLogbookLocation());
        mnuOpenBackup = new ToolStripMenuItem("Open Backup Folder", null, (_, _) => OpenBackupFolder());
        mnuOpenUserFiles = new ToolStripMenuItem("Open Operator Folder", null, (_, _) => OpenUserFilesFolder());
        mnuStationSetup = new ToolStripMenuItem("Station setup", null, (_, _) => OpenStationSetup());
        mnuContest = new ToolStripMenuItem("Contest Setup", null, (_, _) => OpenContest());
        mnuSettings = new ToolStripMenuItem("Settings", null, (_, _) => OpenSettings(null));
        mnuExit = new ToolStripMenuItem("Exit", null, (_, _) => ExitProgram());
        mnuStationSetup.Enabled = false;
        mnuContest.Enabled = false;
        mnuNetStations.Available = false;
        mnuOpenLogbookLocation.Enabled = false;
        mnuSaveAs.Enabled = false;
        mnuFile.DropDownItems.AddRange(new ToolStripItem[]
        {
            UITheme.MenuHeader("Local"), mnuNew, mnuLoad, mnuSaveAs, mnuOpenLogbookLocation,
            UITheme.MenuHeader("Network"), mnuNetwork, mnuNetStations,
            new ToolStripSeparator(),
            mnuOpenBackup, mnuOpenUserFiles,
            new ToolStripSeparator(),
            mnuStationSetup, mnuContest,
            new ToolStripSeparator(),
            mnuSettings,
            new ToolStripSeparator(),
            mnuExit,
        });

        mnuDxCluster = new ToolStripMenuItem("DX Cluster", null, (_, _) => OpenDxCluster());
        mnuLogbook = new ToolStripMenuItem("Logbook", null, (_, _) => OpenLogbook());
        mnuCwMaster = new ToolStripMenuItem("Key Master", null, (_, _) => OpenCwWindow())
        {
            ToolTipText = "Open the CW Master / RTTY Master window",
        };

        mnuHelp = new ToolStripMenuItem("Help");
        mnuOpenLogs = new ToolStripMenuItem("Open Debug Log Folder", null, (_, _) => OpenLogFolder());
        mnuAbout = new ToolStripMenuItem("About", null, (_, _) => ShowAbout());
        mnuSetupWizard = new ToolStripMenuItem("Setup Wizard…", null, (_, _) => RunSetupWizard());
        mnuUpdates = new ToolStripMenuItem("Check for Updates…", null, (_, _) => CheckForUpdates(false));
        mnuScopeDemo = new ToolStripMenuItem("Radio scope demo (no radio)", null, (_, _) => ToggleScopeDemo());
        var mnuStatusLog = new ToolStripMenuItem("Status messages…", null, (_, _) => OpenStatusLog());
        mnuHelp.DropDownItems.AddRange(new ToolStripItem[]
        {
            mnuSetupWizard, mnuScopeDemo,
            new ToolStripSeparator(),
            mnuStatusLog, mnuOpenLogs,
            new ToolStripSeparator(),
            mnuUpdates, mnuAbout,
        });

        menuStrip.Items.AddRange(new ToolStripItem[] { mnuFile, mnuDxCluster, mnuLogbook, mnuCwMaster, mnuHelp });
        menuStrip.Dock = DockStyle.Top;
        Controls.Add(menuStrip);
        MainMenuStrip = menuStrip;

        statusStrip = new StatusStrip
        {
            RenderMode = ToolStripRenderMode.System,
            ShowItemToolTips = true,
        };
        lblStatusLeft = new StatusLineLabel
        {
            TextAlign = ContentAlignment.MiddleLeft,
            Font = new Font("Arial", 8F, FontStyle.Bold),
            ForeColor = Color.Blue,
        };
        _lblQrzStatus = new StatusTag("QRZ") { Visible = false };
        _lblClStatus = new StatusTag("Club Log") { Visible = false };
        _lblQoStatus = new StatusTag("QO-100") { Visible = false };
        statusStrip.Items.AddRange(new ToolStripItem[] { lblStatusLeft, _lblQrzStatus, _lblClStatus, _lblQoStatus });
        lblStatusLeft.Click += (_, _) => OpenStatusLog();
        statusStrip.Dock = DockStyle.Bottom;
        Controls.Add(statusStrip);

        // StatusStrip owns Dock.Bottom and the form's padding is zero, so the
        // content panel must Dock Fill; anchoring a manually-placed panel does
        // not resize its right Panel children.
        pnlOuter = new Panel
        {
            Dock = DockStyle.Fill,
            AutoScroll = false,
        };
        Controls.Add(pnlOuter);

        int top = DeafSeconds;
        pnlMyStation = new GroupBox
        {
            Text = "My Station",
            Left = 6,
            Top = top,
            Width = 454,
            Height = 76,
            Anchor = AnchorStyles.Top | AnchorStyles.Left,
            Font = new Font("Arial", 9F, FontStyle.Bold),
            BackColor = Color.FromArgb(210, 210, 210),
        };
        pnlOuter.Controls.Add(pnlMyStation);
        BuildMyStationPanel();
        grpRigControl = new GroupBox
        {
            Text = "Rig Control",
            Left = 466,
            Top = top,
            Width = 218,
            Height = 76,
            Anchor = AnchorStyles.Top | AnchorStyles.Left,
            Font = new Font("Arial", 9F, FontStyle.Bold),
            BackColor = Color.FromArgb(210, 210, 210),
        };
        pnlOuter.Controls.Add(grpRigControl);
        BuildRigControlPanel();

        top += 82;
        grpDateTime = MakeGroupBox("QSO Date && Time", 6, top, 678, 52);
        grpDateTime.Anchor = AnchorStyles.Top | AnchorStyles.Left;
        pnlOuter.Controls.Add(grpDateTime);
        lblDate = MakeLabel("Date:", DeafSeconds, 20, 47);
        dtpDate = new DateTimePicker
        {
            Left = 81,
            Top = 16,
            Width = 115,
            Height = ScopeHeaderH,
            Format = DateTimePickerFormat.Custom,
            CustomFormat = "yyyy-MM-dd",
            Font = new Font("Arial", 12F, FontStyle.Bold),
            TabStop = false,
        };
        lblTime = MakeLabel("Time:", 266, 20, 47);
        txtTime = MakeEntry(317, 16, 95, true, 12);
        txtTime.ForeColor = Color.Red; txtTime.BackColor = Color.White; txtTime.ReadOnly = true; txtTime.TabStop = false;
        chkTrackTime = new CheckBox { Text = "Track Time", Left = 510, Top = 19, Font = new Font("Arial", 10F, FontStyle.Bold), AutoSize = true, Checked = true, TabStop = false };
        chkTrackTime.CheckedChanged += ChkTrackTime_CheckedChanged;
        grpDateTime.Controls.AddRange(new Control[] { lblDate, dtpDate, lblTime, txtTime, chkTrackTime });

        top += 58;
        grpQsoEntry = MakeGroupBox("QSO Entry", 6, top, 678, 236);
        grpQsoEntry.Anchor = AnchorStyles.Top | AnchorStyles.Left;
        pnlOuter.Controls.Add(grpQsoEntry);
        BuildQsoEntryPanel();

        top += 241;
        tabInfo = new TabControl
        {
            Left = 6,
            Top = top,
            Width = 678,
            Height = 124,
            Anchor = AnchorStyles.Top | AnchorStyles.Left,
            Font = new Font("Arial", 9F, FontStyle.Bold),
            ItemSize = new Size(0, (int)(DeviceDpi / 96F * 28)),
            SizeMode = TabSizeMode.Normal,
            Padding = new Point((int)(DeviceDpi / 96F * 10), 0),
        };
        tabDxcc = new TabPage("DXCC Info");
        tabInfo.TabPages.Add(tabDxcc);
        pnlOuter.Controls.Add(tabInfo);
        BuildDxccTab();

        top += 130;
        pnlWorkedRow = new Panel { Left = 6, Top = top, Width = 678, Height = 120, Anchor = AnchorStyles.Top | AnchorStyles.Left };
        pnlOuter.Controls.Add(pnlWorkedRow);
        grpWorkedBefore = MakeGroupBox("Worked Before Lookup", 0, 0, 564, 120);
        pnlWorkedRow.Controls.Add(grpWorkedBefore);
        BuildWorkedBeforePanel();
        top += 121;

        ClientSize = new Size(690, top + 48);
        ResumeLayout(false);
        PerformLayout();
    }

    /// <summary>
    /// Every label and entry here is created with left and width passed as zero. The three link
    /// buttons open the operator, locator and location editors.
    /// </summary>
    private void BuildMyStationPanel()
    {
        lblMyCallsign = MakeStationLabel("Callsign:", 0, 18);
        txtMyCallsign = MakeStationEntry(0, 18, 0);

        lblMyOperator = MakeStationLabel("Operator:", 0, 18);
        btnMyOperator = MakeSmallLink(0, 18, 0);
        btnMyOperator.Click += (_, _) => SwitchOperator();

        lblMyLocator = MakeStationLabel("Locator:", 0, 18);
        btnMyLocator = MakeSmallLink(0, 18, 0);
        btnMyLocator.Click += (_, _) => EditMyLocator();

        lblMyLocation = MakeStationLabel("Location:", 0, 18);
        btnMyLocation = MakeSmallLink(0, 18, 0);
        btnMyLocation.Click += (_, _) => EditMyLocation();

        pnlMyStation.Controls.AddRange(new Control[]
        {
            lblMyCallsign, txtMyCallsign,
            lblMyOperator, btnMyOperator,
            lblMyLocator, btnMyLocator,
            lblMyLocation, btnMyLocation,
        });

        var tips = new ToolTip();
        tips.Tip(btnMyOperator, "Who is operating. Click to hand the seat to somebody else — his own\nrecordings, message keys and macros come with him.");
        tips.Tip(btnMyLocator, "Your locator for this logbook. Click to change it - for a /P day, say. Every QSO logged from now on carries the new one.");
        tips.Tip(btnMyLocation, "Where you are operating from. Click to change it. Every QSO logged from now on carries the new one.");
    }

    /// <summary>
    /// The preset list is DropDownList, so only existing entries can be chosen. Its drop-down is
    /// 220 px wide against a 120 px box, so long preset names can be read in the open list. Connect
    /// sits on the second row beside Auto Connect.
    /// </summary>
    private void BuildRigControlPanel()
    {
        lblRigPreset = new Label
        {
            Text = "Preset:",
            Left = 8,
            Top = 21,
            Width = 48,
            Height = 20,
            AutoSize = false,
            Font = new Font("Arial", 9F),
            TextAlign = ContentAlignment.MiddleLeft,
        };
        cboRigPreset = new ComboBox
        {
            Left = 58,
            Top = 17,
            Width = 120,
            Height = 23,
            DropDownWidth = 220,
            DropDownStyle = ComboBoxStyle.DropDownList,
            Font = new Font("Arial", 9F),
        };
        btnRigConnect = new Button
        {
            Text = "Connect",
            Left = 8,
            Top = ContestBoxMin,
            Width = 100,
            Height = 26,
            Font = new Font("Arial", 9F, FontStyle.Bold),
            BackColor = Color.LimeGreen,
        };
        chkRigAutoConnect = new CheckBox
        {
            Text = "Auto Connect",
            Left = 112,
            Top = 49,
            Width = 100,
            Height = 20,
            AutoSize = false,
            Font = new Font("Arial", 9F),
        };
        grpRigControl.Controls.AddRange(new Control[] { lblRigPreset, cboRigPreset, btnRigConnect, chkRigAutoConnect });
    }

    private void BuildQsoEntryPanel()
    {
        // Row 1: callsign, Sent, Received
        lblCallsign = MakeFieldLabel("Callsign:", 5, 20, 72);
        // Upper casing is applied as the text is typed. The tooltip below lists the four kinds of
        // input this box accepts.
        txtCallsign = MakeEntry(81, 16, 150, true, 14);
        txtCallsign.CharacterCasing = CharacterCasing.Upper;
        btnCallLookup = new Button
        {
            Text = "🔍",
            Left = 235,
            Top = MasterSettleSeconds,
            Width = DeafSeconds,
            Height = DeafSeconds,
            Font = new Font("Segoe UI Emoji", 10F),
            TabStop = false,
        };
        // Passing true asks QrzLookup for an explicit lookup of the current call;
        // UpdateCallLookupButton runs once here to set the button's starting state.
        btnCallLookup.Click += (_, _) => QrzLookup(true);
        UpdateCallLookupButton();
        var tips = new ToolTip();
        tips.Tip(btnCallLookup, "Look this callsign up on QRZ.");
        tips.Tip(txtCallsign, "This field supports multiple inputs:\n\n- Callsign entry (e.g. PA0ZZZ, K1JT, G0ABC/P)\n- Mode entry (e.g. CW, RTTY, USB, LSB, FM, AM)\n- Frequency entry in kHz (e.g. 14074, 7100, 3500)\n- Frequency shift (e.g. +600, -1600)");

        // Sent and Received both start at "59". Each pointer button passes its own text box to
        // SelectRst, so one picker serves both fields.
        lblSent = MakeFieldLabel("Sent:", 274, 20, 42);
        txtSent = MakeEntry(320, 16, 90, true, 14);
        txtSent.Text = "59";
        btnRstSent = new Button
        {
            Text = "👆",
            Left = 414,
            Top = 13,
            Width = 34,
            Height = 34,
            BackColor = Color.FromArgb(0, 255, 128),
            ForeColor = Color.Black,
            Font = new Font("Segoe UI Emoji", 10F, FontStyle.Bold),
            TabStop = false,
        };
        btnRstSent.Click += (_, _) => SelectRst(txtSent);

        lblReceived = MakeFieldLabel("Received:", 448, 20, 70);
        txtReceived = MakeEntry(522, 16, 90, true, 14);
        txtReceived.Text = "59";
        btnRstRcv = new Button
        {
            Text = "👆",
            Left = 616,
            Top = 13,
            Width = 34,
            Height = 34,
            BackColor = Color.FromArgb(0, 255, 128),
            ForeColor = Color.Black,
            Font = new Font("Segoe UI Emoji", 10F, FontStyle.Bold),
            TabStop = false,
        };
        btnRstRcv.Click += (_, _) => SelectRst(txtReceived);

        // Row 2: contest, sent #, rcv #
        lblContest = MakeFieldLabel("Contest:", 5, 51, 72);
        lblContestName = new Label
        {
            Left = 81,
            Top = 51,
            Width = 154,
            Height = 18,
            AutoSize = false,
            TextAlign = ContentAlignment.MiddleLeft,
            AutoEllipsis = true,
            Font = new Font("Arial", 9F, FontStyle.Bold),
        };
        // Both exchange boxes start disabled and out of the tab order; Sent # is preset to "1".
        lblSentEx = MakeFieldLabel("Sent #:", 238, 51, 78);
        txtSentEx = MakeEntry(320, 47, 90, true, 14);
        txtSentEx.CharacterCasing = CharacterCasing.Upper;
        txtSentEx.Text = "1";
        txtSentEx.Enabled = false;
        lblRcvEx = MakeFieldLabel("Rcv. #:", 448, 51, 70);
        txtRcvEx = MakeEntry(522, 47, 90, true, 14);
        txtRcvEx.Enabled = false;
        txtRcvEx.CharacterCasing = CharacterCasing.Upper;

        // Row 3-5
        lblLocator = MakeFieldLabel("Locator:", 5, 82, 72);
        // Locator, QSL via and the exchange fields force upper case like the callsign; Name and
        // Comment keep what is typed.
        txtLocator = MakeEntry(81, 78, 150, true, 14);
        txtLocator.CharacterCasing = CharacterCasing.Upper;
        lblMode = MakeFieldLabel("Mode:", 238, 82, 78);
        cmbMode = MakeCombo(320, 78, 128, ModeOptions);
        lblSubmode = MakeFieldLabel("Submode:", 448, 82, 70);
        cmbSubmode = MakeCombo(522, 78, 130, SubmodeOptions);

        lblBand = MakeFieldLabel("Band:", 5, 113, 72);
        cmbBand = MakeCombo(81, 109, 100, BandOptions);
        lblFreq = MakeFieldLabel("Freq (MHz):", 238, 113, 78);
        txtFrequency = MakeEntry(320, 109, 124, true, 14);
        // Track starts disabled; its change handler is attached here.
        chkTrackFreq = new CheckBox
        {
            Text = "Track",
            Left = 448,
            Top = 113,
            AutoSize = true,
            Font = new Font("Arial", 10F, FontStyle.Bold),
            TabStop = false,
            Enabled = false,
        };
        chkTrackFreq.CheckedChanged += ChkTrackFreq_CheckedChanged;
        // Red mark to the right of Track so the frequency box keeps its room.
        var trvFont = new Font("Arial", 9F, FontStyle.Bold);
        // The width is measured from a sample string of that length in the same bold 9 pt font,
        // plus 10 px, so marks up to that length fit without the box growing toward the frequency
        // field. Left is taken from the auto-sized checkbox's Right when this line runs. The mark
        // starts empty and hidden.
        lblTrvMark = new Label
        {
            Text = "",
            Left = chkTrackFreq.Right + 8,
            Top = 113,
            Height = 20,
            Width = TextRenderer.MeasureText("TRV -2156.000", trvFont).Width + 10,
            AutoSize = false,
            AutoEllipsis = true,
            Visible = false,
            TextAlign = ContentAlignment.MiddleLeft,
            Font = trvFont,
            ForeColor = Color.Firebrick,
        };

        lblName = MakeFieldLabel("Name:", 5, 144, 72);
        txtName = MakeEntry(81, 140, 300, true, 14);
        lblQslVia = MakeFieldLabel("QSL via:", 392, 144, 60);
        txtQslVia = MakeEntry(456, 140, 195, true, 14);
        txtQslVia.CharacterCasing = CharacterCasing.Upper;

        lblComment = MakeFieldLabel("Comment:", 5, 175, 72);
        txtComment = MakeEntry(81, 171, 570, true, 14);

        lblSatellite = MakeFieldLabel("Satellite:", 5, 206, 72);
        // The satellite list starts empty and is DropDownList, so free text cannot be typed; the
        // EDIT button opens EditSatelliteNames.
        cmbSatellite = MakeCombo(81, 202, 203, Array.Empty<string>());
        cmbSatellite.DropDownStyle = ComboBoxStyle.DropDownList;
        btnSatEdit = new Button
        {
            Text = "◀ EDIT",
            Left = 288,
            Top = 200,
            Width = 60,
            Height = 28,
            Font = new Font("Arial", 8F),
            TabStop = false,
        };
        btnSatEdit.Click += (_, _) => EditSatelliteNames();
        lblPropagation = MakeFieldLabel("Propagation:", 352, 206, 88);
        cmbPropagation = MakeCombo(444, 202, 203, PropagationModes);

        // Tab order: callsign → Sent → Received → Sent# → Rcv# → locator → name → QSL via → comment.
        txtCallsign.TabIndex = 0; txtCallsign.TabStop = true;
        // The exchange fields keep indices 3 and 4 even though TabStop is false. If they are
        // enabled and given TabStop, Tab moves from Received to Sent # and Rcv # before Locator,
        // with no renumbering.
        txtSent.TabIndex = 1; txtSent.TabStop = true;
        txtReceived.TabIndex = 2; txtReceived.TabStop = true;
        txtSentEx.TabIndex = 3; txtSentEx.TabStop = false;
        txtRcvEx.TabIndex = 4; txtRcvEx.TabStop = false;
        txtLocator.TabIndex = 5; txtLocator.TabStop = true;
        txtName.TabIndex = 6; txtName.TabStop = true;
        txtQslVia.TabIndex = 7; txtQslVia.TabStop = true;
        txtComment.TabIndex = 8; txtComment.TabStop = true;
        // Mode, submode, band, frequency, satellite and propagation are left out of the tab order,
        // so Tab moves only through the typed fields.
        cmbMode.TabStop = false; cmbSubmode.TabStop = false; cmbBand.TabStop = false;
        txtFrequency.TabStop = false; cmbSatellite.TabStop = false; cmbPropagation.TabStop = false;

        // Every control built above must be listed here. Any that are left out are never parented
        // and never shown.
        grpQsoEntry.Controls.AddRange(new Control[]
        {
            lblCallsign, txtCallsign, btnCallLookup,
            lblSent, txtSent, btnRstSent,
            lblReceived, txtReceived, btnRstRcv,
            lblContest, lblContestName, lblSentEx, txtSentEx, lblRcvEx, txtRcvEx,
            lblLocator, txtLocator, lblMode, cmbMode, lblSubmode, cmbSubmode,
            lblBand, cmbBand, lblFreq, txtFrequency, chkTrackFreq, lblTrvMark,
            lblName, txtName, lblQslVia, txtQslVia,
            lblComment, txtComment,
            lblSatellite, cmbSatellite, btnSatEdit, lblPropagation, cmbPropagation,
        });
    }

    /// <summary>
    /// The country label docks to the top 28 px of the tab page, and the flag box is placed at 4,4
    /// on top of that strip. The three group boxes start at Top 34, just below it.
    /// </summary>
    private void BuildDxccTab()
    {
        picFlag = new PictureBox
        {
            Left = 4,
            Top = 4,
            Width = 42,
            Height = DeafSeconds,
            SizeMode = PictureBoxSizeMode.Zoom,
            BorderStyle = BorderStyle.None,
        };
        lblCountryContinent = new Label
        {
            Text = "----",
            Dock = DockStyle.Top,
            Height = 28,
            AutoSize = false,
            Font = new Font("Arial", 13F, FontStyle.Bold),
            TextAlign = ContentAlignment.MiddleCenter,
        };

        // Zones covers 4 to 199, Distance 206 to 401 and Heading 408 to 658 across the page, with
        // about 6 px gaps. Heading is wider and uses a larger font.
        grpZones = new GroupBox
        {
            Text = "Zones",
            Left = 4,
            Top = 34,
            Width = 195,
            Height = 52,
            Font = new Font("Arial", 8F, FontStyle.Bold),
        };
        // Each value label fills its group box and shows "----" until it is given a value.
        lblZones = new Label
        {
            Text = "----",
            Dock = DockStyle.Fill,
            Font = new Font("Arial", 12F, FontStyle.Bold),
            TextAlign = ContentAlignment.MiddleCenter,
        };
        grpZones.Controls.Add(lblZones);

        grpDistance = new GroupBox
        {
            Text = "Distance",
            Left = 206,
            Top = 34,
            Width = 195,
            Height = 52,
            Font = new Font("Arial", 8F, FontStyle.Bold),
        };
        lblDistance = new Label
        {
            Text = "----",
            Dock = DockStyle.Fill,
            Font = new Font("Arial", 12F, FontStyle.Bold),
            TextAlign = ContentAlignment.MiddleCenter,
        };
        grpDistance.Controls.Add(lblDistance);

        grpHeading = new GroupBox
        {
            Text = "Heading",
            Left = 408,
            Top = 34,
            Width = 250,
            Height = 52,
            Font = new Font("Arial", 8F, FontStyle.Bold),
        };
        lblHeading = new Label
        {
            Text = "----",
            Dock = DockStyle.Fill,
            Font = new Font("Arial", 14F, FontStyle.Bold),
            TextAlign = ContentAlignment.MiddleCenter,
        };
        grpHeading.Controls.Add(lblHeading);

        tabDxcc.Controls.AddRange(new Control[] { picFlag, lblCountryContinent, grpZones, grpDistance, grpHeading });
    }
}
