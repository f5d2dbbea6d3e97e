/*
 * Builds MainForm's controls in code, with menus docked at the top and the status bar at the
 * bottom. The sections below them sit at fixed positions in an outer fill panel, and the QSO entry
 * tab control is laid exactly over its group box but starts hidden. InitializeComponent creates
 * each group box and then calls that section's builder, which fills the box, so each builder must
 * run after its box exists. Menu handlers are lambdas onto MainForm methods, and several items
 * start disabled or hidden.
 */
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using ShackAssistant.Forms;
using ShackAssistant.Helpers;

namespace ShackAssistant;

public partial class MainForm : Form
{
  /// <summary>
  /// Builds the window top to bottom. y holds the next section's top edge, and each section adds
  /// its height plus a gap, so a taller section needs a larger y step. The client height is the
  /// final y plus 48.
  /// </summary>
  private void InitializeComponent()
  {
    this.components = new Container();
    this.SuspendLayout();

    this.Text = "ShackAssistant";
    this.Font = new Font("Arial", 9F);
    this.AutoScaleDimensions = new SizeF(96F, 96F);
    this.AutoScaleMode = AutoScaleMode.Dpi;
    this.FormBorderStyle = FormBorderStyle.FixedSingle;
    this.MaximizeBox = false;
    this.StartPosition = FormStartPosition.Manual;
    this.Icon = UITheme.AppIcon;

    // Menus
    this.menuStrip = new MenuStrip();

    this.mnuFile = new ToolStripMenuItem("File");
    this.mnuNew = new ToolStripMenuItem("New logbook", null, (s, e) => NewLogbook());
    this.mnuLoad = new ToolStripMenuItem("Load logbook", null, (s, e) => LoadLogbook());
    this.mnuNetwork = new ToolStripMenuItem("Network Logbook…", null, (s, e) => OpenNetworkLogbook());
    this.mnuNetStations = new ToolStripMenuItem("Network Stations…", null, (s, e) => OpenNetworkStations());
    this.mnuNetStations.Available = false;
    this.mnuSaveAs = new ToolStripMenuItem("Save Logbook As…", null, (s, e) => SaveLogbookAs());
    this.mnuOpenLogbookLocation = new ToolStripMenuItem("Open Logbook Location", null, (s, e) => OpenLogbookLocation());
    this.mnuOpenBackup = new ToolStripMenuItem("Open Backup Folder", null, (s, e) => OpenBackupFolder());
    this.mnuOpenUserFiles = new ToolStripMenuItem("Open Operator Folder", null, (s, e) => OpenUserFilesFolder());
    this.mnuStationSetup = new ToolStripMenuItem("Station setup", null, (s, e) => OpenStationSetup());
    this.mnuStationSetup.Enabled = false;
    this.mnuContest = new ToolStripMenuItem("Contest Setup", null, (s, e) => OpenContest());
    this.mnuContest.Enabled = false;
    this.mnuSettings = new ToolStripMenuItem("Settings", null, (s, e) => OpenSettings(null));
    this.mnuOpenLogbookLocation.Enabled = false;
    this.mnuSaveAs.Enabled = false;
    this.mnuExit = new ToolStripMenuItem("Exit", null, (s, e) => ExitProgram());
    this.mnuFile.DropDownItems.AddRange(new ToolStripItem[]
    {
      UITheme.MenuHeader("Local"),
      this.mnuNew, this.mnuLoad, this.mnuSaveAs, this.mnuOpenLogbookLocation,
      UITheme.MenuHeader("Network"),
      this.mnuNetwork, this.mnuNetStations, new ToolStripSeparator(),
      this.mnuOpenBackup, this.mnuOpenUserFiles, new ToolStripSeparator(),
      this.mnuStationSetup, this.mnuContest, new ToolStripSeparator(),
      this.mnuSettings, new ToolStripSeparator(),
      this.mnuExit
    });

    this.mnuDxCluster = new ToolStripMenuItem("DX Cluster", null, (s, e) => OpenDxCluster());
    this.mnuLogbook = new ToolStripMenuItem("Logbook", null, (s, e) => OpenLogbook());
    this.mnuDecodeAlert = new ToolStripMenuItem("Decode Alert", null, (s, e) => OpenDecodeAlert())
  {
    ToolTipText = "WSJT-X decodes: new DXCC, new band, worked before ... in colour"
  };
    this.mnuCwMaster = new ToolStripMenuItem("Mode Master", null, (s, e) => OpenCwWindow())
  {
    ToolTipText = "Open Mode Master: CW, RTTY, SSTV and Bleeps"
  };
    this.mnuVoiceRecorder = new ToolStripMenuItem("Voice Recorder", null, (s, e) => OpenVoiceRecorder())
  {
    ToolTipText = "Record voice messages to play from a Mode Master key"
  };
    this.mnuMemories = new ToolStripMenuItem("Memory Manager", null, (s, e) => OpenMemoryManager())
  {
    ToolTipText = "Store frequencies, in groups, and put the radio back on them"
  };
    this.mnuTools = new ToolStripMenuItem("Tools");
    this.mnuTools.DropDownItems.AddRange(new ToolStripItem[] { this.mnuDecodeAlert, this.mnuVoiceRecorder, this.mnuMemories });

    this.mnuHelp = new ToolStripMenuItem("Help");
    this.mnuSetupWizard = new ToolStripMenuItem("Setup Wizard…", null, (s, e) => RunSetupWizard());
    this.mnuOpenLogs = new ToolStripMenuItem("Open Debug Log Folder", null, (s, e) => OpenLogFolder());
    this.mnuAbout = new ToolStripMenuItem("About", null, (s, e) => ShowAbout());
    this.mnuUpdates = new ToolStripMenuItem("Check for Updates…", null, (s, e) => CheckForUpdates(false));
    this.mnuScopeDemo = new ToolStripMenuItem("Radio scope demo (no radio)", null, (s, e) => ToggleScopeDemo());
    var mnuStatusLog = new ToolStripMenuItem("Status messages…", null, (s, e) => OpenStatusLog());
    this.mnuHelp.DropDownItems.AddRange(new ToolStripItem[] { this.mnuSetupWizard, this.mnuScopeDemo, new ToolStripSeparator(), mnuStatusLog, this.mnuOpenLogs, new ToolStripSeparator(), this.mnuUpdates, this.mnuAbout });

    this.menuStrip.Items.AddRange(new ToolStripItem[]
    {
      this.mnuFile, this.mnuDxCluster, this.mnuLogbook, this.mnuCwMaster, this.mnuTools, this.mnuHelp
    });
    this.menuStrip.Dock = DockStyle.Top;
    this.Controls.Add(this.menuStrip);
    this.MainMenuStrip = this.menuStrip;

    // Status bar
    this.statusStrip = new StatusStrip();
    this.statusStrip.RenderMode = ToolStripRenderMode.System;
    this.statusStrip.ShowItemToolTips = true;
    this.lblStatusLeft = new StatusLineLabel
    {
      TextAlign = ContentAlignment.MiddleLeft,
      Font = new Font("Arial", 8, FontStyle.Bold),
      ForeColor = Color.Blue
    };
    this._lblQrzStatus = new StatusTag("QRZ") { Visible = false };
    this._lblClStatus = new StatusTag("Club Log") { Visible = false };
    this._lblQoStatus = new StatusTag("QO-100") { Visible = false };
    this._lblEqslStatus = new StatusTag("eQSL") { Visible = false };
    this._lblHrdStatus = new StatusTag("HRDLog") { Visible = false };
    this.statusStrip.Items.AddRange(new ToolStripItem[]
    {
      this.lblStatusLeft, this._lblQrzStatus, this._lblClStatus, this._lblQoStatus, this._lblEqslStatus, this._lblHrdStatus
    });
    this.lblStatusLeft.Click += (s, e) => OpenStatusLog();
    this.statusStrip.Dock = DockStyle.Bottom;
    this.Controls.Add(this.statusStrip);


    // ===== Outer panel =====
    this.pnlOuter = new Panel
    {
      Dock = DockStyle.Fill,
      AutoScroll = false
    };
    this.Controls.Add(this.pnlOuter);

    // ===== My Station panel =====
    const int outerM = 6;
    int y = 30;

    this.pnlMyStation = new GroupBox
    {
      Text = "My Station",
      Left = outerM,
      Top = y,
      Width = 454,
      Height = 76,
      Anchor = AnchorStyles.Left | AnchorStyles.Top,
      Font = new Font("Arial", 9, FontStyle.Bold),
      BackColor = Color.FromArgb(0xD2, 0xD2, 0xD2)
    };
    this.pnlOuter.Controls.Add(this.pnlMyStation);
    BuildMyStationPanel();

    // ===== Rig Control panel (right of My Station) =====
    this.grpRigControl = new GroupBox
    {
      Text = "Rig Control",
      Left = 466,
      Top = y,
      Width = 218,
      Height = 76,
      Anchor = AnchorStyles.Left | AnchorStyles.Top,
      Font = new Font("Arial", 9, FontStyle.Bold),
      BackColor = Color.FromArgb(0xD2, 0xD2, 0xD2)
    };
    this.pnlOuter.Controls.Add(this.grpRigControl);
    BuildRigControlPanel();

    y += 82;  // my station height (76) + 6 gap

    // ===== QSO Date & Time =====
    this.grpDateTime = MakeGroupBox("QSO Date && Time", outerM, y, 678, 52);
    this.grpDateTime.Anchor = AnchorStyles.Left | AnchorStyles.Top;
    this.pnlOuter.Controls.Add(this.grpDateTime);

    this.lblDate = MakeLabel("Date:", 30, 20, 47);
    this.dtpDate = new DateTimePicker
    {
      Left = 81, Top = 16,
      Width = 115, Height = 24,
      Format = DateTimePickerFormat.Custom, CustomFormat = "yyyy-MM-dd",
      Font = new Font("Arial", 12, FontStyle.Bold),
      TabStop = false
    };

    this.lblTime = MakeLabel("Time:", 266, 20, 47);
    this.txtTime = MakeEntry(317, 16, 95, bold: true, fontSize: 12);
    this.txtTime.ForeColor = Color.Red;
    this.txtTime.BackColor = Color.White;
    this.txtTime.ReadOnly = true;
    this.txtTime.TabStop = false;       // you cannot tab into a field you cannot type into
    this.chkTrackTime = new CheckBox
    {
      Text = "Track Time", Left = 510, Top = 19,
      Font = new Font("Arial", 10, FontStyle.Bold),
      AutoSize = true, Checked = true,
      TabStop = false
    };
    this.chkTrackTime.CheckedChanged += ChkTrackTime_CheckedChanged;

    this.grpDateTime.Controls.AddRange(new Control[]
    {
      this.lblDate, this.dtpDate,
      this.lblTime, this.txtTime,
      this.chkTrackTime
    });

    y += 58;

    // ===== QSO Entry - tabbed =====
    this.grpQsoEntry = MakeGroupBox("QSO Entry", outerM, y, 678, 205);
    this.grpQsoEntry.Anchor = AnchorStyles.Left | AnchorStyles.Top;
    this.pnlOuter.Controls.Add(this.grpQsoEntry);
    this.tabEntry = new TabControl
    {
      Left = outerM,
      Top = y,
      Width = 678,
      Height = 205,
      Visible = false,
      Anchor = AnchorStyles.Left | AnchorStyles.Top,
      Font = new Font("Arial", 9, FontStyle.Bold),
      ItemSize = new System.Drawing.Size(0, (int)(DeviceDpi / 96f * 24)),
      SizeMode = TabSizeMode.Normal,
      Padding = new System.Drawing.Point((int)(DeviceDpi / 96f * 12), 0),
      TabStop = false
    };
    this.pnlOuter.Controls.Add(this.tabEntry);
    this.pgEntryQso = new TabPage("QSO");
    this.pgEntryStation = new TabPage("Station");
    this.pgEntrySat = new TabPage("Prop");
    this.pgEntryRefs = new TabPage("Refs");
    this.pgEntryQsl = new TabPage("QSL");
    this.tabEntry.TabPages.AddRange(new TabPage[] { this.pgEntryQso, this.pgEntryStation, this.pgEntryRefs, this.pgEntrySat, this.pgEntryQsl });
    BuildQsoEntryPanel();

    y += 210;   // 205 entry + 5 gap

    // ===== DXCC tab =====
    this.tabInfo = new TabControl
    {
      Left = outerM,
      Top = y,
      Width = 678,
      Height = 124,
      Anchor = AnchorStyles.Left | AnchorStyles.Top,
      Font = new Font("Arial", 9, FontStyle.Bold),
      ItemSize = new System.Drawing.Size(0, (int)(DeviceDpi / 96f * 28)),
      SizeMode = TabSizeMode.Normal,
      Padding = new System.Drawing.Point((int)(DeviceDpi / 96f * 10), 0)
    };
    this.tabDxcc = new TabPage("DXCC Info");
    this.tabInfo.TabPages.Add(this.tabDxcc);
    this.pnlOuter.Controls.Add(this.tabInfo);

    BuildDxccTab();

    y += 130;   // 124 info height + 6 gap

    // ===== Worked Before row =====
    this.pnlWorkedRow = new Panel
    {
      Left = outerM,
      Top = y,
      Width = 678,
      Height = 120,
      Anchor = AnchorStyles.Left | AnchorStyles.Top
    };
    this.pnlOuter.Controls.Add(this.pnlWorkedRow);

    this.grpWorkedBefore = MakeGroupBox("Worked Before Lookup", 0, 0, 564, 120);
    this.pnlWorkedRow.Controls.Add(this.grpWorkedBefore);
    BuildWorkedBeforePanel();

    y += 121;

    this.ClientSize = new Size(690, y + 48);

    this.ResumeLayout(false);
    this.PerformLayout();
  }

  // ----- Section builders -----

  private void BuildMyStationPanel()
  {
    // Every caption and value control here is created with zero left and width, so only its top of
    // 18 is set at this point.
    this.lblMyCallsign = MakeCaption("Station Callsign:", 0, 18);
    this.txtMyCallsign = MakeValueLabel(0, 18, 0);
    this.lblMyOperator = MakeCaption("Operator Callsign:", 0, 18);
    this.btnMyOperator = MakeValueButton(0, 18, 0);
    // The value fields are buttons rather than text boxes, so the operator, locator and location
    // change only through these click handlers.
    this.btnMyOperator.Click += (s, e) => SwitchOperator();

    this.lblMyLocator = MakeCaption("Station Locator:", 0, 18);
    this.btnMyLocator = MakeValueButton(0, 18, 0);
    this.btnMyLocator.Click += (s, e) => EditMyLocator();

    this.lblMyLocation = MakeCaption("Station Location:", 0, 18);
    this.btnMyLocation = MakeValueButton(0, 18, 0);
    this.btnMyLocation.Click += (s, e) => EditMyLocation();

    this.pnlMyStation.Controls.AddRange(new Control[]
    {
      this.lblMyCallsign, this.txtMyCallsign, this.lblMyOperator, this.btnMyOperator,
      this.lblMyLocator, this.btnMyLocator, this.lblMyLocation, this.btnMyLocation
    });

    // One ToolTip instance carries the texts for all three buttons.
    var tip = new ToolTip();
    tip.Tip(this.btnMyOperator, "Who is operating. Click to hand the seat to somebody else — his own\nrecordings, message keys and macros come with him.");
    tip.Tip(this.btnMyLocator, "Your locator for this logbook. Click to change it - for a /P day, say. Every QSO logged from now on carries the new one.");
    tip.Tip(this.btnMyLocation, "Where you are operating from. Click to change it. Every QSO logged from now on carries the new one.");
  }

  /// <summary>
  /// Child positions are relative to the group box. The box sits at Left 466, which is My Station's
  /// 6 + 454 plus a 6 gap.
  /// </summary>
  private void BuildRigControlPanel()
  {
    // Row one holds the caption (8 to 56) and the profile list (58 to 178), inside the 218-wide
    // box.
    this.lblRigPreset = new Label
    {
      Text = "Profile:", Left = 8, Top = 21, Width = 48, Height = 20,
      AutoSize = false,
      Font = new Font("Arial", 9, FontStyle.Regular),
      TextAlign = ContentAlignment.MiddleLeft
    };

    // DropDownList lets the user pick a listed profile but not type a new one.
    this.cboRigPreset = new ComboBox
    {
      Left = 58, Top = 17, Width = 120, Height = 23,
      DropDownWidth = 220,    // wider than the box, so a long rig name shows
      DropDownStyle = ComboBoxStyle.DropDownList,
      Font = new Font("Arial", 9, FontStyle.Regular),
    };

    // Row two starts at Top 46, below the 17 + 23 of the list, and the auto-connect box ends at
    // 212, inside the 218 width.
    this.btnRigConnect = new Button
    {
      Text = "Connect", Left = 8, Top = 46, Width = 100, Height = 26,
      Font = new Font("Arial", 9, FontStyle.Bold),
      BackColor = Color.LimeGreen,
    };

    // Left 112 is the Connect button's 8 + 100 plus a 4 gap, so both share one row.
    this.chkRigAutoConnect = new CheckBox
    {
      Text = "Auto Connect", Left = 112, Top = 49, Width = 100, Height = 20,
      AutoSize = false,
      Font = new Font("Arial", 9, FontStyle.Regular),
    };

    this.grpRigControl.Controls.AddRange(new Control[]
    {
      this.lblRigPreset, this.cboRigPreset, this.btnRigConnect, this.chkRigAutoConnect
    });
  }

}
