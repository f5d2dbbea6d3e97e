using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using ShackAssistant.Helpers;

namespace ShackAssistant
{
    public partial class MainForm : Form
    {
        private void BuildQsoEntryPanel()
        {
            lblCallsign   = MakeFieldLabel("Callsign:", 5,   20, 72);
            txtCallsign   = MakeEntry(81, 16, 150, bold: true, fontSize: 14);
            txtCallsign.CharacterCasing = CharacterCasing.Upper;

            btnCallLookup = new Button
            {
                Text      = "🔍",
                Left      = 235,
                Top       = 15,
                Width     = 30,
                Height    = 30,
                Font      = new Font("Segoe UI Emoji", 10f),
                TabStop = false,
            };
            btnCallLookup.Click += (s, e) => QrzLookup(true);
            UpdateCallLookupButton();

            var entryTip = new ToolTip();
            entryTip.Tip(btnCallLookup, "Look this callsign up on QRZ.");
            entryTip.Tip(
                txtCallsign,
                "This field supports multiple inputs:\n\n" +
                "- Callsign entry (e.g. TORVEVO, K1JT, G0ABC/P)\n" +
                "- Mode entry (e.g. CW, RTTY, USB, LSB, FM, AM)\n" +
                "- Frequency entry in kHz (e.g. 14074, 7100, 3500)\n" +
                "- Frequency shift (e.g. +600, -1600)");

            lblSent        = MakeFieldLabel("Sent:",     274, 20, 42);
            txtSent        = MakeEntry(320, 16, 90, bold: true, fontSize: 14);
            txtSent.Text = "59";

            btnRstSent = new Button
            {
                Text      = "👆",
                Left      = 414,
                Top       = 13,
                Width     = 34,
                Height    = 34,
                BackColor = Color.FromArgb(0, 255, 128),
                ForeColor = Color.Black,
                Font      = new Font("Segoe UI Emoji", 10f, FontStyle.Bold),
                TabStop = false,
            };
            btnRstSent.Click += (s, e) => SelectRst(txtSent);

            lblReceived    = MakeFieldLabel("Received:", 448, 20, 70);
            txtReceived    = MakeEntry(522, 16, 90, bold: true, fontSize: 14);
            txtReceived.Text = "59";

            btnRstRcv = new Button
            {
                Text      = "👆",
                Left      = 616,
                Top       = 13,
                Width     = 34,
                Height    = 34,
                BackColor = Color.FromArgb(0, 255, 128),
                ForeColor = Color.Black,
                Font      = new Font("Segoe UI Emoji", 10f, FontStyle.Bold),
                TabStop = false,
            };
            btnRstRcv.Click += (s, e) => SelectRst(txtReceived);

            // ---- Row 2: Contest / Exchange / Locator ----
            lblContest     = MakeFieldLabel("Contest:",  5,   51, 72);
            lblContestName = new Label
            {
                Left      = 81,
                Top       = 51,
                Width     = 154,
                Height    = 18,
                AutoSize  = false,
                TextAlign = ContentAlignment.MiddleLeft,
                AutoEllipsis = true,
                Font      = new Font("Arial", 9, FontStyle.Bold)
            };

            lblSentEx      = MakeFieldLabel("Sent #:",   238, 51, 78);
            txtSentEx      = MakeEntry(320, 47, 90, bold: true, fontSize: 14);
            txtSentEx.CharacterCasing = CharacterCasing.Upper;
            txtSentEx.Text = "1";
            txtSentEx.Enabled = false;

            lblRcvEx       = MakeFieldLabel("Rcv. #:",   448, 51, 70);
            txtRcvEx       = MakeEntry(522, 47, 90, bold: true, fontSize: 14);
            txtRcvEx.Enabled = false;
            txtRcvEx.CharacterCasing = CharacterCasing.Upper;

            lblLocator     = MakeFieldLabel("Locator:",  5,   82, 72);
            txtLocator     = MakeEntry(81, 78, 150, bold: true, fontSize: 14);
            txtLocator.CharacterCasing = CharacterCasing.Upper;

            lblMode        = MakeFieldLabel("Mode:",    238, 82, 78);
            cmbMode        = MakeCombo(320, 78, 128, ModeOptions);

            lblSubmode     = MakeFieldLabel("Submode:", 448, 82, 70);
            cmbSubmode     = MakeCombo(522, 78, 130, SubmodeOptions);

            lblBand        = MakeFieldLabel("Band:",    5,   113, 72);
            cmbBand        = MakeCombo(81, 109, 100, BandOptions);

            lblFreq        = MakeFieldLabel("Freq (MHz):", 238, 113, 78);
            txtFrequency   = MakeEntry(320, 109, 124, bold: true, fontSize: 14);

            chkTrackFreq = new CheckBox
            {
                Text      = "Track",
                Left      = 448,
                Top       = 113,
                AutoSize  = true,
                Font      = new Font("Arial", 10f, FontStyle.Bold),
                TabStop = false,
                Enabled   = false,
            };
            chkTrackFreq.CheckedChanged += ChkTrackFreq_CheckedChanged;

            // The offset follows in the space after it.
            var trvFont = new Font("Arial", 9f, FontStyle.Bold);
            lblTrvMark = new Label
            {
                Text         = "",
                Left         = chkTrackFreq.Right + 8,
                Top          = 113,
                Height       = 20,
                Width        = TextRenderer.MeasureText("TRV -2156.000", trvFont).Width + 10,
                AutoSize     = false,
                AutoEllipsis = true,
                Visible      = false,
                TextAlign    = ContentAlignment.MiddleLeft,
                Font         = trvFont,
                ForeColor    = Color.Firebrick,
            };

            // ---- Row 4: Name / Comment ----
            lblName        = MakeFieldLabel("Name:",  5,  144, 72);
            txtName        = MakeEntry(81,   140, 300, bold: true, fontSize: 14);

            lblQslVia      = MakeFieldLabel("QSL via:", 392, 144, 60);
            txtQslVia      = MakeEntry(456, 140, 195, bold: true, fontSize: 14);
            txtQslVia.CharacterCasing = CharacterCasing.Upper;

            lblComment     = MakeFieldLabel("Comment:", 5,  175, 72);
            txtComment     = MakeEntry(81, 171, 570, bold: true, fontSize: 14);

            // ---- Satellite entry panel ----
            lblSatellite   = MakeFieldLabel("Satellite:",   3,  42, 72);
            cmbSatellite   = MakeCombo(79, 38, 203, Array.Empty<string>());
            cmbSatellite.DropDownStyle = ComboBoxStyle.DropDownList;
            btnSatEdit = new Button
            {
                Text      = "◀ EDIT",
                Left      = 286,
                Top       = 36,
                Width     = 60,
                Height    = 28,
                Font      = new Font("Arial", 8),
                TabStop = false,
            };
            btnSatEdit.Click += (s, e) => EditSatelliteNames();

            lblPropagation = MakeFieldLabel("Propagation:", 350, 42, 88);
            cmbPropagation = MakeCombo(442, 38, 203, PropagationModes);

            lblFreqRx    = MakeFieldLabel("Freq RX:",  3, 73, 72);
            txtFreqRx    = MakeEntry(79, 69, 150, bold: true, fontSize: 14);

            lblBandRx    = MakeFieldLabel("Band RX:",  236, 73, 78);
            cmbBandRx    = MakeCombo(318, 69, 100, new[] { "" }.Concat(BandOptions));

            entryTip.Tip(txtFreqRx, "Receive frequency (MHz) for split or crossband. Empty = same as TX.");
            entryTip.Tip(cmbBandRx, "Receive band, when it differs from the TX band.");

            // ---- Entry > Station tab: country, zones, state and section of the logged QSO ----
            const int SR1 = 11;  // Country / zones line
            const int SR2 = 42;  // CQ / ITU / Grid
            const int SR3 = 73;  // State / the empty-line hint
            lblStCountry = MakeFieldLabel("Country:", 3, SR1, 72);
            cmbCountry = MakeCombo(79, SR1 - 4, 330, Array.Empty<string>());
            cmbCountry.MaxDropDownItems = 20;
            cmbCountry.TabIndex = 0;

            lblStCountryVal = new Label
            {
                Text = "", Left = 417, Top = SR1, Width = 230, Height = 20,
                AutoSize = false, AutoEllipsis = true, TextAlign = ContentAlignment.MiddleLeft,
                Font = new Font("Arial", 9, FontStyle.Bold)
            };
            entryTip.Tip(cmbCountry, "DXCC entity, from the callsign. Pick another to override; the empty line goes back.");

            lblState = MakeFieldLabel("State:", 3, SR2, 72);
            txtState = MakeEntry(79, SR2 - 4, 90, bold: true, fontSize: 14);
            lblCqZone = MakeFieldLabel("CQ Zone:", 236, SR2, 78);
            txtCqZone = MakeEntry(318, SR2 - 4, 90, bold: true, fontSize: 14);
            lblItuZone = MakeFieldLabel("ITU Zone:", 446, SR2, 70);
            txtItuZone = MakeEntry(520, SR2 - 4, 90, bold: true, fontSize: 14);

            lblArrlSect = MakeFieldLabel("ARRL Sect:", 3, SR3, 72);
            txtArrlSect = MakeEntry(79, SR3 - 4, 90, bold: true, fontSize: 14);

            lblStHint = new Label
            {
                Text = "Grey is worked out (cty.dat, or QRZ when switched on). Type to put your own in.",
                AutoSize = true, Left = 236, Top = 75,
                ForeColor = SystemColors.GrayText, Font = new Font("Arial", 8)
            };

            txtState.CharacterCasing = txtArrlSect.CharacterCasing = CharacterCasing.Upper;
            txtState.TabIndex = 1; txtCqZone.TabIndex = 2; txtItuZone.TabIndex = 3; txtArrlSect.TabIndex = 4;
            entryTip.Tip(txtState, "State, province or prefecture.");
            entryTip.Tip(txtCqZone, "CQ zone. Grey = from the callsign; type to override.");
            entryTip.Tip(txtItuZone, "ITU zone. Grey = from the callsign; type to override.");
            entryTip.Tip(txtArrlSect, "ARRL/RAC section, e.g. ENY or ON. DX outside the US and Canada.");

            pgEntryStation.Controls.AddRange(new Control[] {
                lblStCountry, cmbCountry, lblStCountryVal, lblState, txtState,
                lblCqZone, txtCqZone, lblItuZone, txtItuZone, lblArrlSect, txtArrlSect, lblStHint
            });

            // ---------------- Entry > Refs (POTA / WWFF / SOTA / IOTA) ----------------
            const int RL = 3, RP = 79, RW = 300, R1 = 11, R2 = 42, R3 = 73, R4 = 104;

            lblPota = MakeFieldLabel("POTA:", RL, R1, 72);
            txtPota = MakeEntry(RP, R1 - 4, RW, bold: true, fontSize: 14);
            lblWwff = MakeFieldLabel("WWFF:", RL, R2, 72);
            txtWwff = MakeEntry(RP, R2 - 4, RW, bold: true, fontSize: 14);
            lblSota = MakeFieldLabel("SOTA:", RL, R3, 72);
            txtSota = MakeEntry(RP, R3 - 4, RW, bold: true, fontSize: 14);
            lblIota = MakeFieldLabel("IOTA:", RL, R4, 72);
            txtIota = MakeEntry(RP, R4 - 4, RW, bold: true, fontSize: 14);

            lblRefsHint = new Label
            {
                Text = "Type only the numbers: 1 2 15, or 1-3.\n" +
                       "The prefix comes from the callsign's country.\n" +
                       "The names open in a list while you type.\n" +
                       "Right-click a box for more.",
                AutoSize = true, Left = 391, Top = 9,
                ForeColor = SystemColors.GrayText, Font = new Font("Arial", 8)
            };

            foreach (var (bx, tab) in new[] {
                (txtPota, 0), (txtWwff, 1), (txtSota, 2), (txtIota, 3)})
            {
                bx.CharacterCasing = CharacterCasing.Upper;
                bx.TabIndex = tab;
            }

            entryTip.Tip(txtPota, "POTA park numbers, e.g. 1 2 15 or 1-3.");
            entryTip.Tip(txtWwff, "WWFF reference numbers, e.g. 11.");
            entryTip.Tip(txtSota, "SOTA summit: region and number, e.g. LD-1.");
            entryTip.Tip(txtIota, "IOTA group number, e.g. 38.");

            btnMyRefs = new Button
            {
                Text       = "My Refs (activating)…",
                Left       = 391,
                Top        = 100,
                Width      = 270,
                Height     = 27,
                Font       = new Font("Arial", 9, FontStyle.Bold),
                TextAlign  = ContentAlignment.MiddleLeft,
                AutoEllipsis = true,
                TabStop    = false,
                Cursor     = Cursors.Hand,
            };
            btnMyRefs.Click += (s, e) => OpenMyRefs();

            pgEntryRefs.Controls.AddRange(new Control[] {
                lblPota, txtPota, lblWwff, txtWwff, lblSota, txtSota, lblIota, txtIota,
                lblRefsHint, btnMyRefs
            });

            chkRetainSat = new System.Windows.Forms.CheckBox
            {
                Text = "Retain", Left = 79, Top = 11, AutoSize = true,
                Font = new Font("Arial", 9, FontStyle.Bold), TabStop = false,
            };
            entryTip.Tip(chkRetainSat, "Keep this tab after Log and Wipe. Resets at program start.");
            pgEntrySat.Controls.AddRange(new Control[] {
                chkRetainSat,
                lblSatellite, cmbSatellite, btnSatEdit,
                lblPropagation, cmbPropagation,
                lblFreqRx, txtFreqRx, lblBandRx, cmbBandRx
            });

            // ---------------- Entry > QSL ----------------
            // The paper QSL values as combos rather than typing: a combo
            // cannot hold a value that is not on its list.
            string[] YN = { "", "Yes", "No", "Requested", "Queued" };
            string[] YN4 = { "", "Yes", "No", "Requested" };
            string[] VIA = { "", "Bureau", "Direct", "Electronic", "Manager" };
            const int Q1 = 42, Q2 = 73;
            lblQslSent = MakeFieldLabel("QSL Sent:", 3, Q1, 72);
            cmbQslSent = MakeCombo(79, Q1 - 4, 150, YN);
            lblQslSentVia = MakeFieldLabel("Via:", 236, Q1, 78);
            cmbQslSentVia = MakeCombo(318, Q1 - 4, 150, VIA);
            lblQslRcvd = MakeFieldLabel("QSL Rcvd:", 3, Q2, 72);
            cmbQslRcvd = MakeCombo(79, Q2 - 4, 150, YN4);
            lblQslRcvdVia = MakeFieldLabel("Via:", 236, Q2, 78);
            cmbQslRcvdVia = MakeCombo(318, Q2 - 4, 150, VIA);
            lblQslHint = new Label
            {
                Text = "Yes puts today's date with it. LoTW and eQSL are not here: their own checks set those.",
                AutoSize = true, Left = 3, Top = 106,
                ForeColor = SystemColors.GrayText, Font = new Font("Arial", 8)
            };
            cmbQslSent.TabIndex = 0;
            cmbQslSentVia.TabIndex = 1;
            cmbQslRcvd.TabIndex = 2;
            cmbQslRcvdVia.TabIndex = 3;
            entryTip.Tip(cmbQslSent, "Your paper QSL. Yes adds today's date.");
            entryTip.Tip(cmbQslRcvd, "Their paper QSL. Yes adds today's date.");
            chkRetainQsl = new System.Windows.Forms.CheckBox
            {
                Text = "Retain", Left = 79, Top = 11, AutoSize = true,
                Font = new Font("Arial", 9, FontStyle.Bold), TabStop = false,
            };
            entryTip.Tip(chkRetainQsl, "Keep this tab after Log and Wipe. Resets at program start.");

            pgEntryQsl.Controls.AddRange(new Control[] {
                chkRetainQsl,
                lblQslSent, cmbQslSent, lblQslSentVia, cmbQslSentVia,
                lblQslRcvd, cmbQslRcvd, lblQslRcvdVia, cmbQslRcvdVia,
                lblQslHint
            });

            // ---- Tab order ----
            // Tab advances through the QSO fields in the same order they appear
            // on screen.
            txtCallsign.TabIndex = 0;   txtCallsign.TabStop = true;
            txtSent.TabIndex     = 1;   txtSent.TabStop     = true;
            txtReceived.TabIndex = 2;   txtReceived.TabStop = true;
            txtSentEx.TabIndex   = 3;   txtSentEx.TabStop   = false;
            txtRcvEx.TabIndex    = 4;   txtRcvEx.TabStop    = false;
            txtLocator.TabIndex  = 5;   txtLocator.TabStop  = true;
            txtName.TabIndex     = 6;   txtName.TabStop         = true;
            txtQslVia.TabIndex     = 7;   txtQslVia.TabStop         = true;
            txtComment.TabIndex  = 8;   txtComment.TabStop  = true;

            // Mode/Submode/Band/Frequency and the satellite combos are not
            // reachable by Tab; they can still be clicked directly.
            cmbMode.TabStop      = false;
            cmbSubmode.TabStop   = false;
            cmbBand.TabStop      = false;
            txtFrequency.TabStop = false;
            cmbSatellite.TabStop = false;
            cmbPropagation.TabStop  = false;

            grpQsoEntry.Controls.AddRange(new Control[] {
                lblCallsign, txtCallsign, btnCallLookup,
                lblSent, txtSent, btnRstSent,
                lblReceived, txtReceived, btnRstRcv,
                lblContest, lblContestName, lblSentEx, txtSentEx, lblRcvEx, txtRcvEx,
                lblLocator, txtLocator, lblMode, cmbMode, lblSubmode, cmbSubmode,
                lblBand, cmbBand, lblFreq, txtFrequency, chkTrackFreq, lblTrvMark,
                lblName, txtName, lblQslVia, txtQslVia, lblComment, txtComment
            });
        }

        // ---------------- DXCC tab ----------------
        private void BuildDxccTab()
        {
            picFlag = new PictureBox
            {
                Left = 4, Top = 4, Width = 42, Height = 30,
                SizeMode = PictureBoxSizeMode.Zoom,
                BorderStyle = BorderStyle.None,
            };
            lblCountryContinent = new Label
            {
                Text = "----", Dock = DockStyle.Top, Height = 28, AutoSize = false,
                Font = new Font("Arial", 13, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleCenter,
            };

            grpZones = new GroupBox { Text = "Zones", Left = 4, Top = 34, Width = 195, Height = 52, Font = new Font("Arial", 8, FontStyle.Bold) };
            lblZones = new Label { Text = "----", Dock = DockStyle.Fill, Font = new Font("Arial", 12, FontStyle.Bold), TextAlign = ContentAlignment.MiddleCenter };
            grpZones.Controls.Add(lblZones);

            grpDistance = new GroupBox { Text = "Distance", Left = 206, Top = 34, Width = 195, Height = 52, Font = new Font("Arial", 8, FontStyle.Bold) };
            lblDistance = new Label { Text = "----", Dock = DockStyle.Fill, Font = new Font("Arial", 12, FontStyle.Bold), TextAlign = ContentAlignment.MiddleCenter };
            grpDistance.Controls.Add(lblDistance);

            grpHeading = new GroupBox { Text = "Heading", Left = 408, Top = 34, Width = 250, Height = 52, Font = new Font("Arial", 8, FontStyle.Bold) };
            lblHeading = new Label { Text = "----", Dock = DockStyle.Fill, Font = new Font("Arial", 14, FontStyle.Bold), TextAlign = ContentAlignment.MiddleCenter };
            grpHeading.Controls.Add(lblHeading);

            tabDxcc.Controls.AddRange(new Control[] { picFlag, lblCountryContinent, grpZones, grpDistance, grpHeading });
        }

        // The worked-before grid lives in its own panel below the QSO entry,
        // because it's information *for* the current entry rather than part of
        // typing the entry itself.
        private void BuildWorkedBeforePanel()
        {
            var pnlWorkedTable = new Panel
            {
                Dock=DockStyle.Fill,
                Padding=new Padding(4,2,4,4),
            };
            grpWorkedBefore.Controls.Add(pnlWorkedTable);

            dgvWorkedBefore=new DataGridView
            {
                Dock=DockStyle.Fill,TabStop=false,
                ReadOnly=true,AllowUserToAddRows=false,AllowUserToDeleteRows=false,
                AllowUserToResizeRows=false,RowHeadersVisible=false,
                SelectionMode=DataGridViewSelectionMode.FullRowSelect,MultiSelect=false,
                BackgroundColor= SystemColors.Window,BorderStyle=BorderStyle.None,Font=new Font("Arial",9),
                AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.Fill,
                RowTemplate={Height=20},
            };
            dgvWorkedBefore.Columns.AddRange(new DataGridViewColumn[]
            {
                MakeFillColumn("Callsign",18),MakeFillColumn("Date",14),MakeFillColumn("Time",10),MakeFillColumn("Band",8),MakeFillColumn("Mode",10),
            });
            foreach(DataGridViewColumn c in dgvWorkedBefore.Columns)
                {c.SortMode=DataGridViewColumnSortMode.NotSortable;}
            dgvWorkedBefore.ColumnHeadersDefaultCellStyle.Font=new Font("Arial",9,FontStyle.Bold);
            dgvWorkedBefore.ColumnHeadersDefaultCellStyle.Alignment=DataGridViewContentAlignment.MiddleCenter;
            dgvWorkedBefore.DefaultCellStyle.Alignment=DataGridViewContentAlignment.MiddleCenter;

            // Title-row buttons: wipe and log.
            var tip=new ToolTip();
            btnWipe=BigHeaderButton("🧹","Wipe the entry fields without logging.",AppTheme.Pick(Color.FromArgb(255,175,175),Color.FromArgb(240,120,120)),(s,e)=>WipeEntry());
            btnLog=BigHeaderButton("📝","Log this QSO.",Color.FromArgb(150,220,150),(s,e)=>LogQso());
            // Left to right: each button takes its natural width.
            PlaceWorkedKeys=()=>
            {
                int bh=ColourPickerDialog.Dp(this,44);
                int x=StripGap,he=LogicalToDeviceUnits(StripHeight);
                foreach(var b in new[]{btnWipe,btnLog})
                {
                    b.Top=StripHeight+LogicalToDeviceUnits(ToolbarBtnGap);
                    b.Height=he-2*LogicalToDeviceUnits(ToolbarBtnGap);
                    if(!b.Visible){continue;}
                    int w=TextRenderer.MeasureText("📝",b.Font).Width+2*LogicalToDeviceUnits(9);
                    b.SetBounds(x,b.Top,w,b.Height);
                    x+=w+LogicalToDeviceUnits(ToolbarBtnGap);
                }
                pnlWorkedRow.Height=StripHeight+bh+LogicalToDeviceUnits(4);
            };
            pnlWorkedRow.Resize+=(s,e)=>{PlaceWorkedKeys();PositionWorkedBeforeTitle();};
            PlaceWorkedKeys();

            dgvWorkedBefore.CellFormatting+=DgvWorkedBefore_CellFormatting;
            new WorkedBeforeLegend().Attach(dgvWorkedBefore);
            // A grid with a cell selected reads as a list you can act on,
            // which it is not. Clearing on SelectionChanged covers mouse and
            // keyboard both, since ClearSelection on every other event would
            // fight the arrow keys.
            dgvWorkedBefore.SelectionChanged += (s, e) =>
            {
                var g = (DataGridView)s;
                if (g.SelectedRows.Count > 0 || g.SelectedCells.Count > 0) { g.ClearSelection(); }
            };
            pnlWorkedTable.Controls.Add(dgvWorkedBefore);

            // The group box caption is replaced by a link label; clicking it
            // copies the grid's contents.
            grpWorkedBefore.Text="";
            lnkWorkedBeforeTitle=new LinkLabel
            {
                AutoSize=true,TabStop=false,Font=new Font("Arial",9,FontStyle.Bold),
                LinkColor= SystemColors.ControlText,ActiveLinkColor= SystemColors.ControlText,
                VisitedLinkColor= SystemColors.ControlText,
            };
            lnkWorkedBeforeTitle.LinkClicked+=(s,e)=>Dgv.CopyContentsToClipboardUi(dgvWorkedBefore);
            grpWorkedBefore.Controls.Add(lnkWorkedBeforeTitle);
            lnkWorkedBeforeTitle.BringToFront();
            PositionWorkedBeforeTitle();
            grpWorkedBefore.Resize+=(s,e)=>PositionWorkedBeforeTitle();
        }

        private void PositionWorkedBeforeTitle()
        {
            lnkWorkedBeforeTitle.Location=new Point(LogicalToDeviceUnits(8), 0);
        }

        // --- small UI builders ---

        // The worked-before row: the height of its key strip (with the 44-pixel keys it keeps the row at
        // its built 120 pixels), the strip's left margin and the gap around its keys.
        private const int StripHeight = 72, StripGap = 6, ToolbarBtnGap = 3;

        // A large emoji key of the worked-before title row, in its own colour.
        private Button BigHeaderButton(string text, string tip, Color colour, EventHandler click)
        {
            var b = new Button
            {
                Text = text, BackColor = colour, FlatStyle = FlatStyle.Flat, TabStop = false,
                Font = new Font("Segoe UI Emoji", 16), Cursor = Cursors.Hand
            };
            b.FlatAppearance.BorderSize = 0;
            b.Click += click;
            ToolTipExtensions.Tip(_trvTip, b, tip);
            pnlWorkedRow.Controls.Add(b);
            b.BringToFront();
            return b;
        }

        private static GroupBox MakeGroupBox(string text, int left, int top, int width, int height) =>
            new GroupBox
            {
                Text = text,
                Left = left,
                Top = top,
                Width = width,
                Height = height,
                Font = new Font("Arial", 9, FontStyle.Bold)
            };

        private static Label MakeLabel(string text, int left, int top, int width = 60) =>
            new Label
            {
                Text = text,
                Left = left,
                Top = top,
                Width = width,
                Height = 20,
                AutoSize = false,
                Font = new Font("Arial", 9),
                TextAlign = ContentAlignment.MiddleRight,
            };

        private static TextBox MakeEntry(int left, int top, int width, bool bold = false, float fontSize = 9)
        {
            var tb = new TextBox
            {
                Left = left,
                Top = top,
                Width = width,
                Font = new Font("Arial", fontSize, bold ? FontStyle.Bold : FontStyle.Regular),
            };
            tb.Enter += (s, e) => ((TextBox)s).BackColor = UITheme.EntryNext;
            tb.Leave += (s, e) => ((TextBox)s).BackColor = Color.White;
            return tb;
        }

        private static ComboBox MakeCombo(int left, int top, int width, IEnumerable<string> items)
        {
            // Normal 9pt typed text is too small at a glance.
            var cmb = new ComboBox
            {
                Left = left,
                Top = top,
                Width = width,
                DropDownStyle = ComboBoxStyle.DropDownList,
                Font = new Font("Arial", 14, FontStyle.Bold),
            };
            cmb.Items.AddRange(items.Cast<object>().ToArray());
            if (cmb.Items.Count > 0) cmb.SelectedIndex = 0;
            return cmb;
        }

        // The control that currently holds the entry block.
        private Control EntryBlock =>
            grpQsoEntry.Parent == pnlOuter ? grpQsoEntry : (Control)tabEntry;

        private Point EntryFrameOffset =>
            new Point(-2, -(grpQsoEntry.Font.Height / 2 + 2));
    }
}
