/*
 * Edits one station dictionary of string keys and values through a tabbed dialog: basic station
 * data, the address and zone block, upload account settings and, for a contest or score logbook, a
 * Contest Online ScoreBoard account. The constructor builds every control first and only then
 * fills them from the dictionary, reading a missing key as an empty string. Save runs three checks
 * in a fixed order (required fields, callsign shape, locator) and stops at the first that fails;
 * only when all pass does it write every field back into the same dictionary, call the Applied
 * callback and close with OK. The static helpers for validation, the upload key list and copying a
 * dictionary without uploads work without opening the form.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using ShackAssistant.Helpers;

namespace ShackAssistant.Forms
{
    /// <summary>
    /// Setup form for the station callsign, locator, address, QRZ API key, LoTW location, Club Log, QO-100 Dx Club, eQSL.cc and
    /// HRDLog.net credentials, and the Contest Online ScoreBoard account.
    /// Reads/writes the station dictionary it is given.
    /// </summary>
    public class StationSetupForm : Form
    {
        /// <summary>
        /// Shared with the caller rather than copied: FillValues reads from this instance and
        /// SaveValues writes into it in place. On Cancel or a failed check nothing is written, so
        /// the caller's dictionary keeps its old values.
        /// </summary>
        private readonly Dictionary<string, string> _station;

        /// <summary>
        /// The four Basic Info fields. They are required for every logbook, whatever the contest
        /// flags say.
        /// </summary>
        private TextBox _txtCallsign, _txtOperator, _txtLocator, _txtLocation;
        // The address block of a contest header (Name / Street / Postcode / City / County / Country / E-mail /
        // CQ / ITU).
        private TextBox _txtName, _txtStreet, _txtPostalcode, _txtCity, _txtCounty, _txtCountry, _txtEmail;
        /// <summary>
        /// The zone and section boxes belong to the address tab's grid. For a contest logbook,
        /// SaveValues checks them together with the address boxes.
        /// </summary>
        private TextBox _txtCqZone, _txtItuZone, _txtSection;
        /// <summary>
        /// Each upload checkbox is stored as the string "True" or "False" and read back
        /// case-insensitively. Each key or password box is stored as plain text.
        /// </summary>
        private CheckBox _chkUploadQrz;
        private TextBox _txtQrzApiKey;
        private Button _btnShowKey;
        private TextBox _txtLotwLocation;
        private CheckBox _chkUploadQo100Dx;
        private TextBox _txtQo100DxKey;

        // Contest Online ScoreBoard - one account and profile password per logbook (its station callsign). Used by
        // the Score tab in contest mode; a blank callsign means "post under the station callsign".
        private CheckBox _chkCos;

        /// <summary>
        /// These controls exist only when the Contest Score tab is built. Otherwise they stay null,
        /// which UpdateCosEnabled, CosCallNow, FillValues and SaveValues all check for.
        /// </summary>
        private TextBox _txtCosCall, _txtCosPass;
        /// <summary>
        /// Limited to 1..60 minutes. FillValues clamps a stored value into that range before
        /// assigning it, because NumericUpDown rejects out-of-range values.
        /// </summary>
        private NumericUpDown _numCosEvery;
        private Button _btnCosShow, _btnCosTest;
        /// <summary>
        /// Shows the outcome of a test post in red or green. Its width is stretched to the group's
        /// right edge on every resize.
        /// </summary>
        private Label _lblCosTest;

        /// <summary>Supplies the score of this logbook for the test button; null where there is no score to send.</summary>
        internal Func<string, string> CosTestDocument;

        // ClubLog-Upload
        private CheckBox _chkUploadClubLog;

        /// <summary>
        /// Filled from and written to the ClubLogEmail and ClubLogPassword keys.
        /// </summary>
        private TextBox _txtClubLogEmail, _txtClubLogPassword;
        private Button _btnShowClubLogPwd;

        // eQSL.cc
        private TextBox _txtEqslUser, _txtEqslPassword, _txtEqslNick;
        private CheckBox _chkUploadEqsl;

        // HRDLog.net
        private TextBox _txtHrdLogCall, _txtHrdLogCode;
        /// <summary>
        /// Both checkboxes are stored under their own keys, HrdLogUpload and HrdLogOnAir.
        /// </summary>
        private CheckBox _chkUploadHrdLog, _chkHrdOnAir;

        /// <summary>Called after the values were written to the dictionary, so the caller can persist them.</summary>
        internal Action Applied;

        /// <summary>Which logbook is being set up. Contest needs the whole address block; Score only needs the Contest Online ScoreBoard part.</summary>
        private readonly bool _contestLog, _scoreTab;

        /// <summary>
        /// A station dictionary without the upload credentials. Used when a new logbook is created: its own upload
        /// settings start empty instead of inheriting the logbook that happens to be open.
        /// </summary>
        internal static Dictionary<string, string> WithoutUploads(IDictionary<string, string> station)
        {
            // Copies into a new dictionary, so the dictionary passed in keeps all its keys.
            // Dictionary.Remove on an absent key simply returns false, so a station that never had
            // some of these keys copies without error.
            var copy = new Dictionary<string, string>(station);
            foreach (string key in UploadKeys)
                copy.Remove(key);
            // After the upload keys, every key in MyRefs.AllKeys is dropped as well, so the copy
            // carries neither account settings nor references.
            foreach (string key in MyRefs.AllKeys)
                copy.Remove(key);                // my references are per logbook, not of the project
            return copy;
        }

        /// <summary>
        /// One ToolTip instance serves every field that gets a tip. The 20-second AutoPopDelay
        /// leaves time to read the long explanations, such as the ARRL section and HRDLog upload
        /// code texts.
        /// </summary>
        private readonly ToolTip _tips = new ToolTip { AutoPopDelay = 20000, InitialDelay = 400, ReshowDelay = 200 };

        public StationSetupForm(Dictionary<string, string> station, bool contestLog = false, bool scoreTab = false)
        {
            _station = station;
            _contestLog = contestLog;
            // A contest logbook always gets the Contest Score tab. Any other logbook gets it only
            // when scoreTab is passed as true.
            _scoreTab = contestLog || scoreTab;
            // BuildUi must run before FillValues, because FillValues writes into the controls that
            // BuildUi creates. The theme is applied between the two steps, before any values are
            // shown.
            BuildUi();
            UITheme.Apply(this);
            FillValues();
        }

        private void BuildUi()
        {
            // Layout stays suspended for the whole build and is resumed at the end without forcing
            // an immediate pass. AutoScaleMode.Dpi scales the fixed pixel positions below from a
            // 96-DPI design.
            SuspendLayout();
            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
            Text = "Station Setup";
            Icon = UITheme.AppIcon;
            FormBorderStyle = FormBorderStyle.Sizable;
            MinimumSize = new Size(520, 540);
            Size = new Size(540, 728);
            StartPosition = FormStartPosition.CenterParent;
            Font = new Font("Arial", 9f);

            // 28 px tab headers: the height of the field boxes and the Connect button
            int tabH = (int)(DeviceDpi / 96f * 28);
            // Tab header height and padding follow the monitor DPI. At 144 DPI the header is
            // 144/96 × 28 = 42 px high with 144/96 × 10 = 15 px of side padding; at 96 DPI it
            // stays 28 and 10.
            int tabPad = (int)(DeviceDpi / 96f * 10);
            // An ItemSize width of 0 with Normal size mode lets each header be as wide as its
            // text. The bold header font is inherited by the pages, and ResetChildFonts undoes it
            // for their contents.
            var tabs = new TabControl { Dock = DockStyle.Fill, Font = new Font("Arial", 9f, FontStyle.Bold), ItemSize = new Size(0, tabH), SizeMode = TabSizeMode.Normal, Padding = new Point(tabPad, 0) };

            // --- Tab: Basic Info (a DX/VHF-contest station needs only these four) ---
            var tabBasic = new TabPage("Basic Info");
            tabBasic.BackColor = Color.FromArgb(240, 240, 240);
            // Three columns: the caption, the field that takes the remaining width, and an extra
            // on the right (an empty hint label or the locator button). There are four fixed 36 px
            // rows plus a fifth that holds the legend.
            var gridBasic = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 5, Padding = new Padding(10) };
            gridBasic.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            gridBasic.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            gridBasic.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            for (int i = 0; i < 4; i++) gridBasic.RowStyles.Add(new RowStyle(SizeType.Absolute, 36));
            gridBasic.RowStyles.Add(new RowStyle(SizeType.Percent, 100));  // absorbs extra space at bottom

            // AddLabeledRow places the caption in column 0, the box in column 1 and a hint label
            // in column 2, then returns the box. The hint passed here is empty.
            _txtCallsign = AddLabeledRow(gridBasic, "Station Callsign:", "", 0, required: true);
            // Upper casing only affects typed input. SaveValues trims and upper-cases again on
            // write, so pasted or stored lower-case text is normalised too.
            _txtCallsign.CharacterCasing = CharacterCasing.Upper;

            _txtOperator = AddLabeledRow(gridBasic, "Operator Callsign:", "", 1, required: true);
            _txtOperator.CharacterCasing = CharacterCasing.Upper;

            // Locator + "Find Your QRA" button
            gridBasic.Controls.Add(CaptionLabel("Station Locator:", required: true), 0, 2);
            _txtLocator = new TextBox { Dock = DockStyle.Fill, Font = new Font("Arial", 10f, FontStyle.Bold), CharacterCasing = CharacterCasing.Upper };
            gridBasic.Controls.Add(_txtLocator, 1, 2);
            var btnMaps = new Button { Text = "Find Your QRA Locator", AutoSize = true, Anchor = AnchorStyles.Left };
            btnMaps.Click += (s, e) =>
            {
                // Example: "jo22tc " becomes "JO22TC" and is put into the map query. A locator
                // shorter than four characters opens the map page without one.
                string loc = _txtLocator.Text.Trim().ToUpper();
                string url = loc.Length >= 4
                    ? $"https://locator.ham4life.com/?locator={loc}"
                    : "https://locator.ham4life.com/";
                // UseShellExecute hands the URL to the shell, which opens it in the default
                // browser; without it Process.Start would try to run the URL as a program.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
            };
            gridBasic.Controls.Add(btnMaps, 2, 2);

            _txtLocation = AddLabeledRow(gridBasic, "Station Location:", "",
                3, required: true);

            // The legend sits in the filler row 4 of column 1, under the field boxes.
            gridBasic.Controls.Add(new Label
            {
                Text = "Red fields are required.",
                Anchor = AnchorStyles.Top | AnchorStyles.Left,
                AutoSize = true,
                ForeColor = RequiredRed,                  // the entries above are marked in the same colour,
                Margin = new Padding(3, 6, 3, 3)          // so the legend has to match them
            }, 1, 4);

            tabBasic.Controls.Add(gridBasic);
            // Runs after the grid is added, so every bold font inherited from the tab header,
            // including the 10 pt bold of the field boxes, becomes regular at the same size.
            ResetChildFonts(tabBasic);

            // --- Tab: Address / Zone Info (CQ/ITU zones go into the contest Cabrillo header) ---
            var tabAddr = new TabPage("Address / Zone Info");
            tabAddr.BackColor = Color.FromArgb(240, 240, 240);
            // Ten fixed 36 px rows for the ten fields, plus an eleventh that takes the leftover
            // height. The contest note goes into that last row.
            var gridAddr = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 11, Padding = new Padding(10) };
            gridAddr.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            gridAddr.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            for (int i = 0; i < 10; i++) gridAddr.RowStyles.Add(new RowStyle(SizeType.Absolute, 36));
            gridAddr.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

            // A contest header needs all of these, so on the contest tab they are the red ones.
            bool contest = _contestLog;
            // The contest flag only decides whether the captions are red. SaveValues separately
            // passes the matching address block to MissingRequired, so the red captions and the
            // checked fields stay in step.
            _txtName = AddAddressRow(gridAddr, "Name:", 0, contest);
            _txtStreet = AddAddressRow(gridAddr, "Street:", 1, contest);
            _txtPostalcode = AddAddressRow(gridAddr, "Postalcode:", 2, contest);
            _txtPostalcode.CharacterCasing = CharacterCasing.Upper;
            _txtCity = AddAddressRow(gridAddr, "City:", 3, contest);
            _txtCounty = AddAddressRow(gridAddr, "County:", 4, contest);
            _txtCountry = AddAddressRow(gridAddr, "Country:", 5, contest);
            _txtEmail = AddAddressRow(gridAddr, "E-mail:", 6, contest);
            _txtCqZone = AddAddressRow(gridAddr, "CQ Zone:", 7, contest);
            _txtItuZone = AddAddressRow(gridAddr, "ITU Zone:", 8, contest);
            _txtSection = AddAddressRow(gridAddr, "ARRL Section:", 9, contest);

            // The note appears only on a contest logbook, in row 10 below the last field.
            if (_contestLog)
                gridAddr.Controls.Add(new Label
                {
                    Text = "A contest log needs all of these: they go into the Cabrillo header.",
                    ForeColor = RequiredRed,
                    AutoSize = true,
                    Anchor = AnchorStyles.Left,
                    Margin = new Padding(3, 6, 3, 3)
                }, 1, 10);

            // Upper casing is set after the row is built. On save the section is also upper-cased
            // with ToUpperInvariant.
            _txtSection.CharacterCasing = CharacterCasing.Upper;
            _tips.Tip(_txtSection,
                "Your ARRL section, and DX if you are outside W/VE - that is what most of the world fills in here.\n\n" +
                "It goes into the Cabrillo file in two places: the LOCATION: line in the header, and behind your sent exchange on every QSO line. " +
                "Some contests want a section column there even when you do not send one on the air - CQ WW RTTY is one: a DX station sends 599 and the zone, " +
                "and writes DX in the column where W/VE put their state.\n\n" +
                "It changes NOTHING about what goes out on the air or what is stored in your log. Leave it empty and the Cabrillo looks exactly as it did.\n\n" +
                "Per logbook, so a portable or club log can carry its own.");

            tabAddr.Controls.Add(gridAddr);
            ResetChildFonts(tabAddr);

            // --- Tab: Upload ---
            var tabUpload = new TabPage("Upload");
            tabUpload.BackColor = Color.FromArgb(240, 240, 240);
            tabUpload.Padding = new Padding(8);

            // QRZ Upload
            var grpQrz = new GroupBox { Text = "QRZ Upload Settings", Font = new Font("Arial", 9f, FontStyle.Bold), Dock = DockStyle.Top, Height = 115 };
            // All group controls use fixed pixel positions inside the group box. Only widths and
            // the Show button's Left are recomputed on resize.
            _chkUploadQrz = new CheckBox { Text = "Upload to QRZ", Left = 8, Top = 20, AutoSize = true };
            var lblApi = new Label { Text = "QRZ API Key:", AutoSize = true, Left = 8, Top = 48 };
            // The Show button is pinned to the right edge on every resize and the API key box fills the space
            // down to it (recalculated below).
            _txtQrzApiKey = new TextBox { PasswordChar = '*', Font = new Font("Arial", 9f), Left = 90, Top = 45, Anchor = AnchorStyles.Top | AnchorStyles.Left };
            // The button's Left is never set here. The group's Resize handler sets it, so it stays
            // pinned to the right edge as the form is resized.
            _btnShowKey = new Button { Text = "Show", Top = 44, Width = 55, Height = 25, Anchor = AnchorStyles.Top | AnchorStyles.Left };
            grpQrz.Resize += (s, e) =>
            {
                // Example at 96 DPI with a 500 px client width: the button's Left = 500 − 8 − 55 =
                // 437, and the key box width = 437 − 90 − 4 = 343. LogicalToDeviceUnits scales the
                // 8 and 4 px gaps with the DPI.
                int btnLeft = grpQrz.ClientSize.Width - grpQrz.LogicalToDeviceUnits(8) - _btnShowKey.Width;
                _btnShowKey.Left = btnLeft;
                _txtQrzApiKey.Width = btnLeft - _txtQrzApiKey.Left - grpQrz.LogicalToDeviceUnits(4);
            };
            _btnShowKey.Click += (s, e) =>
            {
                // Setting PasswordChar to '\0' shows the plain text. The caption always names the
                // next action, so toggling twice restores the masked state.
                if (_txtQrzApiKey.PasswordChar == '*') { _txtQrzApiKey.PasswordChar = '\0'; _btnShowKey.Text = "Hide"; }
                else { _txtQrzApiKey.PasswordChar = '*'; _btnShowKey.Text = "Show"; }
            };
            var lblQrzHint = new Label { Text = "API key must match Callsign.\nFormat: XXXX-XXXX-XXXX-XXXX", Font = new Font("Arial", 8f, FontStyle.Bold), ForeColor = Color.Gray, AutoSize = true, Left = 90, Top = 74 };
            // The hint label's position is fixed and is not adjusted on resize.
            grpQrz.Controls.AddRange(new Control[] { _chkUploadQrz, lblApi, _txtQrzApiKey, _btnShowKey, lblQrzHint });

            tabUpload.Controls.Add(grpQrz);

            // LoTW Upload
            var grpLotw = new GroupBox { Text = "LoTW Upload Settings", Font = new Font("Arial", 9f, FontStyle.Bold), Dock = DockStyle.Top, Height = 68 };
            grpLotw.Controls.Add(new Label { Text = "Station Location:", Left = 8, Top = 24, AutoSize = true });
            // Only the width changes on resize: the client width minus the box's Left of 110 minus
            // an 8 px margin, because there is no button in this group.
            _txtLotwLocation = new TextBox { Font = new Font("Arial", 9f), Left = 110, Top = 21, Anchor = AnchorStyles.Top | AnchorStyles.Left };
            grpLotw.Controls.Add(new Label { Text = "Exact name as configured in TQSL", Font = new Font("Arial", 8f), ForeColor = Color.Gray, Left = 110, Top = 46, AutoSize = true });
            grpLotw.Resize += (s, e) =>
            {
                _txtLotwLocation.Width = grpLotw.ClientSize.Width - _txtLotwLocation.Left - 8;
            };
            grpLotw.Controls.Add(_txtLotwLocation);
            tabUpload.Controls.Add(grpLotw);

            // Club Log Upload — needs e-mail + app password
            var grpClubLog = new GroupBox { Text = "Club Log Upload Settings", Font = new Font("Arial", 9f, FontStyle.Bold), Dock = DockStyle.Top, Height = 120 };
            _chkUploadClubLog = new CheckBox { Text = "Auto-upload to Club Log", Left = 8, Top = 20, AutoSize = true };
            grpClubLog.Controls.Add(_chkUploadClubLog);
            grpClubLog.Controls.Add(new Label { Text = "E-mail:", AutoSize = true, Left = 8, Top = 48 });
            _txtClubLogEmail = new TextBox { Font = new Font("Arial", 9f), Left = 90, Top = 45, Anchor = AnchorStyles.Top | AnchorStyles.Left };
            grpClubLog.Controls.Add(_txtClubLogEmail);
            grpClubLog.Controls.Add(new Label { Text = "App Password:", AutoSize = true, Left = 8, Top = 76 });
            // The password box starts at 100 rather than 90 to clear the longer "App Password:"
            // caption. Its width is recomputed in the Resize handler below.
            _txtClubLogPassword = new TextBox { Font = new Font("Arial", 9f), PasswordChar = '*', Left = 100, Top = 73, Anchor = AnchorStyles.Top | AnchorStyles.Left };
            _btnShowClubLogPwd = new Button { Text = "Show", Top = 72, Width = 55, Height = 25, Anchor = AnchorStyles.Top | AnchorStyles.Left };
            _btnShowClubLogPwd.Click += (s, e) =>
            {
                if (_txtClubLogPassword.PasswordChar == '*') { _txtClubLogPassword.PasswordChar = '\0'; _btnShowClubLogPwd.Text = "Hide"; }
                else { _txtClubLogPassword.PasswordChar = '*'; _btnShowClubLogPwd.Text = "Show"; }
            };
            grpClubLog.Controls.Add(_txtClubLogPassword);
            grpClubLog.Controls.Add(_btnShowClubLogPwd);
            // Same as the QRZ group: both boxes fill down to their Show buttons, recalculated on resize.
            grpClubLog.Resize += (s, e) =>
            {
                // The e-mail box runs all the way to the right margin because it has no button.
                // Only the password box stops one gap before its Show button.
                int margin = grpClubLog.LogicalToDeviceUnits(8);
                int gap = grpClubLog.LogicalToDeviceUnits(4);
                int btnLeft = grpClubLog.ClientSize.Width - margin - _btnShowClubLogPwd.Width;
                _btnShowClubLogPwd.Left = btnLeft;
                _txtClubLogEmail.Width = grpClubLog.ClientSize.Width - _txtClubLogEmail.Left - margin;
                _txtClubLogPassword.Width = btnLeft - _txtClubLogPassword.Left - gap;
            };
            tabUpload.Controls.Add(grpClubLog);

            // QO-100 Dx Club Upload — only a QO-100 QSO is uploaded
            var grpQo = new GroupBox { Text = "QO-100 Dx Club Upload Settings", Font = new Font("Arial", 9f, FontStyle.Bold), Dock = DockStyle.Top, Height = 100 };
            // Reads and writes the Qo100DxUpload key. The key box below reads and writes
            // Qo100DxApiKey.
            _chkUploadQo100Dx = new CheckBox { Text = "Auto-upload QO-100 QSOs to the QO-100 Dx Club", Left = 8, Top = 20, AutoSize = true };
            grpQo.Controls.Add(_chkUploadQo100Dx);
            grpQo.Controls.Add(new Label { Text = "API Key:", AutoSize = true, Left = 8, Top = 48 });
            _txtQo100DxKey = new TextBox { PasswordChar = '*', Font = new Font("Arial", 9f), Left = 90, Top = 45, Anchor = AnchorStyles.Top | AnchorStyles.Left };
            var btnShowQo = new Button { Text = "Show", Top = 44, Width = 55, Height = 25, Anchor = AnchorStyles.Top | AnchorStyles.Left };
            btnShowQo.Click += (s, e) =>
            {
                if (_txtQo100DxKey.PasswordChar == '*') { _txtQo100DxKey.PasswordChar = '\0'; btnShowQo.Text = "Hide"; }
                else { _txtQo100DxKey.PasswordChar = '*'; btnShowQo.Text = "Show"; }
            };
            var lblQoHint = new Label { Text = "From your profile on qo100dx.club. Only QSOs via QO-100 are uploaded.", Font = new Font("Arial", 8f), ForeColor = Color.Gray, AutoSize = true, Left = 90, Top = 74 };
            grpQo.Controls.AddRange(new Control[] { _txtQo100DxKey, btnShowQo, lblQoHint });
            grpQo.Resize += (s, e) =>
            {
                // Same pinning as the QRZ group, but with unscaled 8 and 4 px gaps. Example: a 500
                // px client width gives Left 437 and a box width of 343.
                int btnLeft = grpQo.ClientSize.Width - 8 - btnShowQo.Width;
                btnShowQo.Left = btnLeft;
                _txtQo100DxKey.Width = btnLeft - _txtQo100DxKey.Left - 4;
            };
            tabUpload.Controls.Add(grpQo);
            // Moves the group to the front of the z-order. Groups docked to the top are stacked by
            // z-order, so this call, together with those further down, decides the order of the
            // groups on the tab.
            grpQo.BringToFront();

            // eQSL.cc upload — callsign, password and QTH nickname
            var grpEqsl = new GroupBox { Text = "eQSL.cc Settings", Font = new Font("Arial", 9f, FontStyle.Bold), Dock = DockStyle.Top, Height = 140 };
            _chkUploadEqsl = new CheckBox { Text = "Auto-upload to eQSL", Left = 8, Top = 20, AutoSize = true };
            grpEqsl.Controls.Add(_chkUploadEqsl);
            grpEqsl.Controls.Add(new Label { Text = "Callsign:", AutoSize = true, Left = 8, Top = 52 });
            // The callsign box has a fixed width of 120 and is never resized, so the grey hint to
            // its right stays in place.
            _txtEqslUser = new TextBox { Font = new Font("Arial", 9f), Left = 112, Top = 49, Width = 120, CharacterCasing = CharacterCasing.Upper };
            grpEqsl.Controls.Add(_txtEqslUser);
            grpEqsl.Controls.Add(new Label { Text = "blank = the station callsign", Font = new Font("Arial", 8f), ForeColor = Color.Gray, AutoSize = true, Left = 238, Top = 52 });
            grpEqsl.Controls.Add(new Label { Text = "Password:", AutoSize = true, Left = 8, Top = 80 });
            _txtEqslPassword = new TextBox { Font = new Font("Arial", 9f), PasswordChar = '*', Left = 112, Top = 77, Anchor = AnchorStyles.Top | AnchorStyles.Left };
            var btnShowEqsl = new Button { Text = "Show", Top = 76, Width = 55, Height = 25, Anchor = AnchorStyles.Top | AnchorStyles.Left };
            btnShowEqsl.Click += (s, e) =>
            {
                if (_txtEqslPassword.PasswordChar == '*') { _txtEqslPassword.PasswordChar = '\0'; btnShowEqsl.Text = "Hide"; }
                else { _txtEqslPassword.PasswordChar = '*'; btnShowEqsl.Text = "Show"; }
            };
            grpEqsl.Controls.Add(_txtEqslPassword);
            grpEqsl.Controls.Add(btnShowEqsl);
            grpEqsl.Controls.Add(new Label { Text = "QTH Nickname:", AutoSize = true, Left = 8, Top = 108 });
            _txtEqslNick = new TextBox { Font = new Font("Arial", 9f), Left = 112, Top = 105, Anchor = AnchorStyles.Top | AnchorStyles.Left };
            grpEqsl.Controls.Add(_txtEqslNick);
            grpEqsl.Resize += (s, e) =>
            {
                // The password box stops before the pinned Show button. The nickname box has no
                // button and stretches to the 8 px right margin.
                int btnLeft = grpEqsl.ClientSize.Width - 8 - btnShowEqsl.Width;
                btnShowEqsl.Left = btnLeft;
                _txtEqslPassword.Width = btnLeft - _txtEqslPassword.Left - 4;
                _txtEqslNick.Width = grpEqsl.ClientSize.Width - _txtEqslNick.Left - 8;
            };
            _tips.Tip(_txtEqslNick, "Only needed when this callsign has more than one eQSL account (QTH profile). Exactly as on eQSL.cc - it is case-sensitive.");
            _tips.Tip(_txtEqslPassword, "Sent to eQSL.cc over HTTPS when checking. eQSL has no API key, so the password itself is used.");
            tabUpload.Controls.Add(grpEqsl);

            // HRDLog.net upload — needs the callsign and the "upload code" HRDLog e-mails (not a password)
            var grpHrd = new GroupBox { Text = "HRDLog.net Upload Settings", Font = new Font("Arial", 9f, FontStyle.Bold), Dock = DockStyle.Top, Height = 152 };
            _chkUploadHrdLog = new CheckBox { Text = "Auto-upload to HRDLog.net", Left = 8, Top = 20, AutoSize = true };
            grpHrd.Controls.Add(_chkUploadHrdLog);
            grpHrd.Controls.Add(new Label { Text = "Callsign:", AutoSize = true, Left = 8, Top = 52 });
            // When this field is blank, the station callsign is meant to apply, as the grey hint
            // says. The field is saved upper-cased and trimmed.
            _txtHrdLogCall = new TextBox { Font = new Font("Arial", 9f), Left = 112, Top = 49, Width = 120, CharacterCasing = CharacterCasing.Upper, Anchor = AnchorStyles.Top | AnchorStyles.Left };
            grpHrd.Controls.Add(_txtHrdLogCall);
            grpHrd.Controls.Add(new Label { Text = "blank = the station callsign", Font = new Font("Arial", 8f), ForeColor = Color.Gray, AutoSize = true, Left = 240, Top = 52 });
            grpHrd.Controls.Add(new Label { Text = "Upload code:", AutoSize = true, Left = 8, Top = 80 });
            _txtHrdLogCode = new TextBox { Font = new Font("Arial", 9f), PasswordChar = '*', Left = 112, Top = 77, Anchor = AnchorStyles.Top | AnchorStyles.Left };
            var btnShowHrd = new Button { Text = "Show", Top = 76, Width = 55, Height = 25, Anchor = AnchorStyles.Top | AnchorStyles.Left };
            btnShowHrd.Click += (s, e) =>
            {
                if (_txtHrdLogCode.PasswordChar == '*') { _txtHrdLogCode.PasswordChar = '\0'; btnShowHrd.Text = "Hide"; }
                else { _txtHrdLogCode.PasswordChar = '*'; btnShowHrd.Text = "Show"; }
            };
            grpHrd.Controls.Add(_txtHrdLogCode);
            grpHrd.Controls.Add(btnShowHrd);
            grpHrd.Controls.Add(new Label { Text = "The upload code HRDLog sent you by e-mail - not your password", Font = new Font("Arial", 8f), ForeColor = Color.Gray, AutoSize = true, Left = 112, Top = 104 });
            _chkHrdOnAir = new CheckBox { Text = "Show On Air status on HRDLog.net (frequency, mode, radio)", Left = 8, Top = 124, AutoSize = true };
            grpHrd.Controls.Add(_chkHrdOnAir);
            grpHrd.Resize += (s, e) =>
            {
                // Only the upload code box and its button are resized. The callsign box keeps its
                // width of 120.
                int btnLeft = grpHrd.ClientSize.Width - 8 - btnShowHrd.Width;
                btnShowHrd.Left = btnLeft;
                _txtHrdLogCode.Width = btnLeft - _txtHrdLogCode.Left - 4;
            };
            _tips.Tip(_txtHrdLogCode, "HRDLog.net e-mails an upload code when you register (also under My Account on hrdlog.net). It is NOT your HRDLog password. Sent to HRDLog.net over HTTPS with every upload.");
            _tips.Tip(_chkUploadHrdLog, "After every QSO you log, it goes to HRDLog.net. Older QSOs: select them in the logbook, right-click > Upload to HRDLog.net.");
            _tips.Tip(_chkHrdOnAir, "While the radio is connected, HRDLog.net shows the frequency, mode and radio you are on - the \"On Air\" box of the HRDLog widget on a web page. Sent on a change (at most every 30 s) and every 5 minutes. Uses the callsign and upload code above.");
            tabUpload.Controls.Add(grpHrd);

            // These three BringToFront calls reorder the top-docked groups after all of them were
            // added. Docking follows the z-order, so changing or removing a call changes which
            // group sits above which.
            grpEqsl.BringToFront();
            grpHrd.BringToFront();
            grpQo.BringToFront();
            // The groups' fixed heights add up to more than a small window. AutoScroll adds a
            // scrollbar instead of cutting off the lower groups.
            tabUpload.AutoScroll = true;
            ResetChildFonts(tabUpload);

            // The Contest Score tab, when present, is always the last tab.
            tabs.TabPages.AddRange(new[] { tabBasic, tabAddr, tabUpload });
            if (_scoreTab) tabs.TabPages.Add(BuildCosTab());

            // --- Bottom: Cancel / Save ---
            var pnlBtn = new Panel { Dock = DockStyle.Bottom, Height = 46 };
            // Cancel carries DialogResult.Cancel and closes the dialog by itself. Save has none,
            // so a failed check keeps the dialog open; only a successful SaveValues sets
            // DialogResult.
            var btnCancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Width = 90, Height = 30 };
            var btnSave = new Button { Text = "Save", Width = 90, Height = 30 };
            btnSave.Click += (a, b) => SaveValues();
            pnlBtn.Controls.AddRange(new Control[] { btnCancel, btnSave });
            pnlBtn.Layout += (s, e) =>
            {
                int margin = pnlBtn.LogicalToDeviceUnits(8);
                int gap = pnlBtn.LogicalToDeviceUnits(6);
                int y = (pnlBtn.ClientSize.Height - btnCancel.Height) / 2;
                int right = pnlBtn.ClientSize.Width - margin;
                foreach (Button b in new[] { btnCancel, btnSave })
                {
                    right -= b.Width;
                    b.SetBounds(right, y, b.Width, b.Height);
                    right -= gap;
                }
            };

            // The tab control, added first, sits at the front of the z-order. The bottom panel
            // therefore docks first, and the tabs fill the space left above it.
            Controls.Add(tabs);
            Controls.Add(pnlBtn);
            // Enter runs Save, with all its checks. Esc acts as Cancel.
            AcceptButton = btnSave;
            CancelButton = btnCancel;
            ResumeLayout(false);
        }

        // ---- Contest Online ScoreBoard ------------------------------------------------------------

        /// <summary>Callsign, password and interval - see CosService for what is sent and where.</summary>
        private TabPage BuildCosTab()
        {
            // Built only when _scoreTab is true. Until then, every Cos field of the class is null.
            var tab = new TabPage("Contest Score") { BackColor = Color.FromArgb(240, 240, 240), Padding = new Padding(8) };

            var grp = new GroupBox { Text = "Contest Online ScoreBoard", Font = new Font("Arial", 9f, FontStyle.Bold), Dock = DockStyle.Top, Height = 200 };
            // Checked state is stored under CosUpload. The other controls on this tab are enabled
            // or disabled from it by UpdateCosEnabled.
            _chkCos = new CheckBox { Text = "Send the score of this logbook while the contest runs", Left = 8, Top = 20, AutoSize = true };
            grp.Controls.Add(_chkCos);

            grp.Controls.Add(new Label { Text = "Callsign:", AutoSize = true, Left = 8, Top = 48 });
            _txtCosCall = new TextBox { Font = new Font("Arial", 9f), Left = 90, Top = 45, Width = 120, CharacterCasing = CharacterCasing.Upper };
            grp.Controls.Add(_txtCosCall);
            grp.Controls.Add(new Label { Text = "blank = the station callsign of this logbook", Font = new Font("Arial", 8f), ForeColor = Color.Gray, AutoSize = true, Left = 216, Top = 48 });

            grp.Controls.Add(new Label { Text = "Password:", AutoSize = true, Left = 8, Top = 76 });
            _txtCosPass = new TextBox { Font = new Font("Arial", 9f), PasswordChar = '*', Left = 90, Top = 73, Width = 120 };
            _btnCosShow = new Button { Text = "Show", Left = 216, Top = 72, Width = 55, Height = 25 };
            _btnCosShow.Click += (s, e) =>
            {
                if (_txtCosPass.PasswordChar == '*') { _txtCosPass.PasswordChar = '\0'; _btnCosShow.Text = "Hide"; }
                else { _txtCosPass.PasswordChar = '*'; _btnCosShow.Text = "Show"; }
            };
            grp.Controls.Add(_txtCosPass);
            grp.Controls.Add(_btnCosShow);

            grp.Controls.Add(new Label { Text = "Post every:", AutoSize = true, Left = 8, Top = 104 });
            // Default of 5 minutes for a logbook with no stored interval. FillValues replaces it
            // with the stored value after clamping that value to 1..60.
            _numCosEvery = new NumericUpDown { Left = 90, Top = 101, Width = 60, Minimum = 1, Maximum = 60, Value = 5 };
            grp.Controls.Add(_numCosEvery);
            grp.Controls.Add(new Label { Text = "minutes", AutoSize = true, Left = 156, Top = 104 });

            _btnCosTest = new Button { Text = "Send one now", Left = 90, Top = 132, Width = 120, Height = 26 };
            _btnCosTest.Click += (s, e) => TestCos();
            grp.Controls.Add(_btnCosTest);
            // AutoEllipsis truncates a long server message with "..." instead of wrapping it onto
            // the info text below.
            _lblCosTest = new Label { Left = 216, Top = 137, Height = 20, AutoEllipsis = true, Font = new Font("Arial", 8f) };
            grp.Controls.Add(_lblCosTest);

            var lblInfo = new Label
            {
                Text = "Scores go to https://contestonlinescore.com/post/. An account and a per-contest profile are made at https://contestonlinescore.com/profile/.",
                Font = new Font("Arial", 8f),
                ForeColor = Color.Gray,
                Left = 8,
                Top = 164,
                Height = 30,
            };
            grp.Controls.Add(lblInfo);
            grp.Resize += (s, e) =>
            {
                _lblCosTest.Width = grp.ClientSize.Width - _lblCosTest.Left - 8;
                lblInfo.Width = grp.ClientSize.Width - lblInfo.Left - 8;
            };

            // Both the checkbox and the password text affect whether the test button may be used,
            // so each change re-evaluates the enabled state.
            _chkCos.CheckedChanged += (s, e) => UpdateCosEnabled();
            _txtCosPass.TextChanged += (s, e) => UpdateCosEnabled();
            _tips.Tip(_chkCos, "Off for every new logbook. While this contest logbook is open and contest mode is on, its score is posted every few minutes under the callsign below. Nothing is sent outside a contest.");
            _tips.Tip(_txtCosCall, "The username of the Contest Online Score profile. Blank means the station callsign of this logbook; fill it in when one account carries several callsigns.");
            _tips.Tip(_btnCosTest, "Posts the score of this logbook once, right now, with the values on this tab. It asks first: this PUBLISHES on the scoreboard under that callsign.");

            tab.Controls.Add(grp);
            ResetChildFonts(tab);
            return tab;
        }

        private void UpdateCosEnabled()
        {
            // Without a score tab there are no Cos controls, so there is nothing to enable.
            if (_chkCos == null) return;
            bool on = _chkCos.Checked;
            _txtCosCall.Enabled = _txtCosPass.Enabled = on;
            _btnCosShow.Enabled = on;
            _numCosEvery.Enabled = on;
            // The test button needs the checkbox, a non-empty password and a CosTestDocument
            // supplier. This is evaluated only in FillValues and on the two change events, so a
            // supplier assigned later takes effect at the next change.
            _btnCosTest.Enabled = on && _txtCosPass.Text.Length > 0 && CosTestDocument != null;
        }

        /// <summary>The callsign to post under: the field of this tab, or the station callsign when it is empty.</summary>
        private string CosCallNow()
        {
            // _txtCosCall is null without a score tab, which yields "". Example: " ab1cd " becomes
            // "AB1CD".
            string call = _txtCosCall?.Text.Trim().ToUpperInvariant() ?? "";
            // Falls back to the station callsign as currently typed on the Basic Info tab, not as
            // stored, so an unsaved edit is already used.
            return call.Length > 0 ? call : _txtCallsign.Text.Trim().ToUpperInvariant();
        }

        private async void TestCos()
        {
            // Checks run in order: a callsign, then a score document, then the user's
            // confirmation. Each failure writes its reason to the result label and sends nothing.
            string call = CosCallNow();
            if (call.Length == 0)
            {
                _lblCosTest.ForeColor = Color.Firebrick;
                _lblCosTest.Text = "No callsign to post under.";
                return;
            }
            // The supplier receives the callsign and returns the document to post. A null from it,
            // or a missing supplier, means there is no score.
            string document = CosTestDocument?.Invoke(call);
            if (document == null)
            {
                _lblCosTest.ForeColor = Color.Firebrick;
                _lblCosTest.Text = "There is no score to send.";
                return;
            }
            // The default button is Button2, which is No, so pressing Enter on this prompt does
            // not publish anything.
            if (MessageBox.Show(this,
                    "This PUBLISHES the score of this logbook on the scoreboard, under " + call + ".\n\nSend it now?",
                    UITheme.WindowTitle("Contest Online ScoreBoard"), MessageBoxButtons.YesNo, MessageBoxIcon.Question,
                    MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;

            // The button is disabled for the duration of the post, so a second click cannot send
            // the score twice.
            _btnCosTest.Enabled = false;
            _lblCosTest.ForeColor = SystemColors.ControlText;
            _lblCosTest.Text = "Sending...";
            try
            {
                // Uses the password exactly as typed on this tab, not the stored one, so the test
                // runs with unsaved values.
                var (accepted, status, message) = await CosService.PostAsync(document, call, _txtCosPass.Text);
                // The dialog may have been closed while the post was awaited. In that case no
                // control is touched.
                if (IsDisposed) return;
                _lblCosTest.ForeColor = accepted ? Color.FromArgb(20, 110, 20) : Color.Firebrick;
                _lblCosTest.Text = accepted ? "Accepted: " + message : "Refused (" + status + "): " + message;
            }
            finally
            {
                // Runs whether PostAsync returns or throws, so the button comes back unless the
                // form was disposed meanwhile.
                if (!IsDisposed) _btnCosTest.Enabled = true;
            }
        }

        // ---- Helpers: row builders and fonts -------

        private static TextBox AddLabeledRow(TableLayoutPanel grid, string label, string hint, int row, bool required = false)
        {
            // The caption is red when the row is required; see CaptionLabel.
            grid.Controls.Add(CaptionLabel(label, required), 0, row);
            var box = new TextBox { Dock = DockStyle.Fill, Font = new Font("Arial", 10f, FontStyle.Bold) };
            grid.Controls.Add(box, 1, row);
            // The hint label in column 2 is grey and auto-sized. An empty hint leaves the column
            // at its minimal width.
            grid.Controls.Add(new Label { Text = hint, Anchor = AnchorStyles.Left, AutoSize = true, ForeColor = Color.Gray }, 2, row);
            return box;
        }

        private static TextBox AddAddressRow(TableLayoutPanel grid, string label, int row, bool required = false)
        {
            // Same as AddLabeledRow but with no hint label, which fits the two-column address
            // grid.
            grid.Controls.Add(CaptionLabel(label, required), 0, row);
            var box = new TextBox { Dock = DockStyle.Fill, Font = new Font("Arial", 10f, FontStyle.Bold) };
            grid.Controls.Add(box, 1, row);
            return box;
        }

        private static void ResetChildFonts(Control c)
        {
            foreach (Control child in c.Controls)
            {
                // Group boxes and tab controls keep their bold captions. Recursion still continues
                // into their children, so those children are reset anyway.
                bool ownFont = child is GroupBox || child is TabControl;  // own fonts
                // Only bold fonts are replaced, keeping family and size. Example: the 10 pt bold
                // field font becomes 10 pt regular.
                if (!ownFont && child.Font.Bold) child.Font = new Font(child.Font.FontFamily, child.Font.Size, FontStyle.Regular);
                ResetChildFonts(child);
            }
        }

        /// <summary>
        /// A missing key reads as "", so every text box gets empty text and every checkbox is left
        /// unchecked.
        /// </summary>
        private string S(string key) => _station.TryGetValue(key, out var v) ? v : "";

        private void FillValues()
        {
            _txtCallsign.Text = S("Callsign");
            _txtOperator.Text = S("Operator");
            _txtLocator.Text = S("Locator");
            _txtLocation.Text = S("Location");
            _txtName.Text = S("Name");
            _txtStreet.Text = S("Street");
            _txtPostalcode.Text = S("Postalcode");
            _txtCity.Text = S("City");
            _txtCounty.Text = S("County");
            _txtCountry.Text = S("Country");
            _txtEmail.Text = S("Email");
            _txtCqZone.Text = S("CQ Zone");
            _txtItuZone.Text = S("ITU Zone");
            _txtSection.Text = S("ARRL Section");
            // Only the string "True" in any letter case checks the box. "", "False" or any other
            // value leaves it unchecked.
            _chkUploadQrz.Checked = S("QRZUpload").Equals("True", StringComparison.OrdinalIgnoreCase);
            _txtQrzApiKey.Text = S("QRZAPI");
            _txtLotwLocation.Text = S("LoTWLocation");
            _chkUploadClubLog.Checked = S("ClubLogUpload").Equals("True", StringComparison.OrdinalIgnoreCase);
            _txtClubLogEmail.Text = S("ClubLogEmail");
            _txtClubLogPassword.Text = S("ClubLogPassword");
            _chkUploadQo100Dx.Checked = S("Qo100DxUpload").Equals("True", StringComparison.OrdinalIgnoreCase);
            _txtQo100DxKey.Text = S("Qo100DxApiKey");
            _chkUploadEqsl.Checked = S("EqslUpload").Equals("True", StringComparison.OrdinalIgnoreCase);
            _txtEqslUser.Text = S("EqslUser");
            _txtEqslPassword.Text = S("EqslPassword");
            _txtEqslNick.Text = S("EqslQthNickname");
            _chkUploadHrdLog.Checked = S("HrdLogUpload").Equals("True", StringComparison.OrdinalIgnoreCase);
            _txtHrdLogCall.Text = S("HrdLogCallsign");
            _txtHrdLogCode.Text = S("HrdLogCode");
            _chkHrdOnAir.Checked = S("HrdLogOnAir").Equals("True", StringComparison.OrdinalIgnoreCase);
            // The Cos keys are read only when the score tab exists.
            if (_chkCos != null)
            {
                _chkCos.Checked = S("CosUpload").Equals("True", StringComparison.OrdinalIgnoreCase);
                _txtCosCall.Text = S("CosCallsign");
                _txtCosPass.Text = S("CosPassword");
                // Examples: "90" becomes 60, "0" becomes 1, and "abc" or a missing key gives the
                // default of 5.
                _numCosEvery.Value = int.TryParse(S("CosInterval"), out int i) ? Math.Clamp(i, 1, 60) : 5;
                // Called directly because assigning Checked = false to an unchecked box raises no
                // CheckedChanged, which would leave the Cos controls enabled.
                UpdateCosEnabled();
            }
        }

        private void SaveValues()
        {
            // The required fields, checked in one place (MissingRequired); a contest log adds its address block.
            Dictionary<string, string> address = _contestLog
                ? new Dictionary<string, string>
                  {
                      ["Name"] = _txtName.Text, ["Street"] = _txtStreet.Text, ["Postalcode"] = _txtPostalcode.Text,
                      ["City"] = _txtCity.Text, ["County"] = _txtCounty.Text, ["Country"] = _txtCountry.Text,
                      ["E-mail"] = _txtEmail.Text, ["CQ Zone"] = _txtCqZone.Text, ["ITU Zone"] = _txtItuZone.Text,
                      ["ARRL Section"] = _txtSection.Text,
                  }
                : null;
            // The address block is checked only for a contest logbook. Other logbooks pass null
            // and need only the four basic fields.
            string[] missing = MissingRequired(_txtCallsign.Text, _txtOperator.Text, _txtLocator.Text,
                _txtLocation.Text, address);
            if (missing.Length > 0)
            {
                MessageBox.Show(this, WhatIsMissing(missing), Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                // Missing names come in a fixed order (the four basic fields first, then the
                // ContestRequired order), so the first one is the earliest field on the form.
                string first = missing[0];
                // The names returned by MissingRequired map back to their boxes here. The discard
                // arm is never reached for names it produces.
                TextBox offending = first switch
                {
                    "Station Callsign" => _txtCallsign,
                    "Operator Callsign" => _txtOperator,
                    "Station Locator" => _txtLocator,
                    "Station Location" => _txtLocation,
                    "Name" => _txtName,
                    "Street" => _txtStreet,
                    "Postalcode" => _txtPostalcode,
                    "City" => _txtCity,
                    "County" => _txtCounty,
                    "Country" => _txtCountry,
                    "E-mail" => _txtEmail,
                    "CQ Zone" => _txtCqZone,
                    "ITU Zone" => _txtItuZone,
                    "ARRL Section" => _txtSection,
                    _ => _txtLocation,
                };
                // Each box sits in a TableLayoutPanel on a TabPage, so two Parent steps reach the
                // page. Selecting that tab first makes the box visible before it gets focus.
                if (offending.Parent?.Parent is TabPage tab && tab.Parent is TabControl tabs) tabs.SelectedTab = tab;
                offending.Focus();
                return;
            }

            // The shape of the two callsigns (QsoFormat).
            var format = FormatProblem(_txtCallsign.Text, _txtOperator.Text);
            // The pattern `{ } bad` matches only a non-null result and unwraps the nullable tuple
            // into bad.
            if (format is { } bad)
            {
                MessageBox.Show(this, bad.Text, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                // Field is "Callsign" or "Operator", as set by FormatProblem.
                var tb = bad.Field == "Callsign" ? _txtCallsign : _txtOperator;
                if (tb.Parent?.Parent is TabPage tab && tab.Parent is TabControl tabs) tabs.SelectedTab = tab;
                tb.Focus(); tb.SelectAll();
                return;
            }

            // Only the trimmed text is checked. For example "jo22tc" passes, because the regex
            // ignores case and the value is upper-cased on write.
            if (!IsValidLocator(_txtLocator.Text.Trim()))
            {
                MessageBox.Show(this, "The Maidenhead locator must be at least 4 characters and valid.\nExample: JO22 or JO22TC", "Invalid Locator", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                _txtLocator.Focus();
                return;
            }

            // Reached only after all checks pass. Every key is then written in one go, so the
            // dictionary never holds a half-saved state.
            _station["Callsign"] = _txtCallsign.Text.Trim().ToUpper();
            _station["Operator"] = _txtOperator.Text.Trim().ToUpper();
            _station["Locator"] = _txtLocator.Text.Trim().ToUpper();
            _station["Location"] = _txtLocation.Text.Trim();
            _station["Name"] = _txtName.Text.Trim();
            _station["Street"] = _txtStreet.Text.Trim();
            _station["Postalcode"] = _txtPostalcode.Text.Trim().ToUpper();
            _station["City"] = _txtCity.Text.Trim();
            _station["County"] = _txtCounty.Text.Trim();
            _station["Country"] = _txtCountry.Text.Trim();
            _station["Email"] = _txtEmail.Text.Trim();
            _station["CQ Zone"] = _txtCqZone.Text.Trim();
            _station["ITU Zone"] = _txtItuZone.Text.Trim();
            // The section uses ToUpperInvariant, so the stored text does not depend on the
            // culture.
            _station["ARRL Section"] = _txtSection.Text.Trim().ToUpperInvariant();
            // Checkboxes are stored as "True" or "False" strings, which FillValues reads back
            // case-insensitively.
            _station["QRZUpload"] = _chkUploadQrz.Checked ? "True" : "False";
            _station["QRZAPI"] = _txtQrzApiKey.Text.Trim();
            _station["LoTWLocation"] = _txtLotwLocation.Text.Trim();
            _station["ClubLogUpload"] = _chkUploadClubLog.Checked ? "True" : "False";
            _station["ClubLogEmail"] = _txtClubLogEmail.Text.Trim();
            _station["ClubLogPassword"] = _txtClubLogPassword.Text.Trim();
            _station["Qo100DxUpload"] = _chkUploadQo100Dx.Checked ? "True" : "False";
            _station["Qo100DxApiKey"] = _txtQo100DxKey.Text.Trim();
            _station["EqslUpload"] = _chkUploadEqsl.Checked ? "True" : "False";
            // The eQSL and HRDLog callsigns may be stored empty, which stands for the station
            // callsign.
            _station["EqslUser"] = _txtEqslUser.Text.Trim().ToUpperInvariant();
            _station["EqslPassword"] = _txtEqslPassword.Text;            // a password is never trimmed
            _station["EqslQthNickname"] = _txtEqslNick.Text.Trim();
            _station["HrdLogUpload"] = _chkUploadHrdLog.Checked ? "True" : "False";
            _station["HrdLogCallsign"] = _txtHrdLogCall.Text.Trim().ToUpperInvariant();
            _station["HrdLogCode"] = _txtHrdLogCode.Text.Trim();
            _station["HrdLogOnAir"] = _chkHrdOnAir.Checked ? "True" : "False";
            if (_chkCos != null)
            {
                _station["CosUpload"] = _chkCos.Checked ? "True" : "False";
                _station["CosCallsign"] = _txtCosCall.Text.Trim().ToUpperInvariant();
                _station["CosPassword"] = _txtCosPass.Text;                  // a password is never trimmed
                // The interval is formatted with the invariant culture, so int.TryParse in
                // FillValues reads it back the same way.
                _station["CosInterval"] = ((int)_numCosEvery.Value)
                    .ToString(System.Globalization.CultureInfo.InvariantCulture);
            }
            // Applied runs before DialogResult is set, so the caller can persist the dictionary
            // while the dialog is still open. Setting DialogResult on a modal form then closes it.
            Applied?.Invoke();
            DialogResult = DialogResult.OK;
        }

        /// <summary>First problem with the two callsign fields, in the words the error dialog shows, or null
        /// (QsoFormat).</summary>
        internal static (string Field, string Text)? FormatProblem(string callsign, string op)
        {
            // QsoFormat.Problem returns a message or null. The station callsign is checked first,
            // so when both are wrong only its problem is reported.
            string e = QsoFormat.Problem(QsoFormat.Kind.Callsign, "Station Callsign", callsign);
            if (e != null) return ("Callsign", e);
            string e2 = QsoFormat.Problem(QsoFormat.Kind.Operator, "Operator Callsign", op);
            if (e2 != null) return ("Operator", e2);
            return null;
        }

        /// <summary>The fields that must not be empty: the two callsigns, the locator and the location, plus - when an
        /// address block is given - every field of it that a Cabrillo header asks for.</summary>
        internal static string[] MissingRequired(string callsign, string op, string locator, string location,
            IReadOnlyDictionary<string, string> address = null)
        {
            var missing = new List<string>();
            // Whitespace-only input counts as empty.
            if (callsign.Trim().Length == 0) missing.Add("Station Callsign");
            if (op.Trim().Length == 0) missing.Add("Operator Callsign");
            if (locator.Trim().Length == 0) missing.Add("Station Locator");
            if (location.Trim().Length == 0) missing.Add("Station Location");
            // A key absent from the address dictionary counts as missing, just like an empty
            // value.
            if (address != null)
                foreach (string key in ContestRequired)
                    if (!address.TryGetValue(key, out string value) || value.Trim().Length == 0)
                        missing.Add(key);
            return missing.ToArray();
        }

        /// <summary>The sentence the dialog shows for them.</summary>
        internal static string WhatIsMissing(string[] missing) =>
            (missing.Length == 1 ? missing[0] + " is still empty." : string.Join(", ", missing) + " are still empty.")
            + Environment.NewLine + Environment.NewLine
            + "They are the ones named in red: every QSO carries them and a Cabrillo header asks for them. "
            + "Nothing is written until they are filled in.";

        /// <summary>True for a Maidenhead locator down to the square or the sub-square: even pairs of letters and digits,
        /// at least four characters (so "JO" or an odd length is refused).</summary>
        internal static bool IsValidLocator(string loc)
        {
            // A null or empty locator fails here, before any length or pattern test.
            if (string.IsNullOrEmpty(loc)) return false;
            // Refuses lengths under 4 and odd lengths. Examples: "JO" and "JO2" are too short, and
            // "JO22T" is odd.
            if (loc.Length < 4 || loc.Length % 2 != 0) return false;
            // Field letters run A–R, then two digits, then an optional subsquare of letters A–X,
            // then two optional digits. "JO22", "JO22TC" and "JO22TC12" pass; "JS22" fails because
            // S is past R, and anything over eight characters fails.
            return System.Text.RegularExpressions.Regex.IsMatch(loc,
                @"^[A-Ra-r]{2}\d{2}([A-Xa-x]{2}(\d{2})?)?$", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        }

        /// <summary>Keys the upload tab owns - removed when a new logbook is created, so a new logbook names its own
        /// accounts rather than inheriting the open logbook's.</summary>
        internal static readonly string[] UploadKeys =
        {
            "ClubLogUpload", "ClubLogEmail", "ClubLogPassword", "LoTWLocation",
            "QRZUpload", "QRZAPI", "Qo100DxUpload", "Qo100DxApiKey",
            "EqslUser", "EqslPassword", "EqslQthNickname", "EqslUpload",
            "HrdLogUpload", "HrdLogCallsign", "HrdLogCode", "HrdLogOnAir",
            "CosUpload", "CosCallsign", "CosPassword", "CosInterval",
        };

        /// <summary>Red, beside the captions it marks - and the same red as the legend on the form,
        /// because a legend a different colour says the wrong thing.</summary>
        private static readonly Color RequiredRed = Color.Firebrick;

        /// <summary>The station fields a contest header is worth nothing without, in the order they are filled in -
        /// the nine of the address block plus the ARRL section.</summary>
        internal static readonly string[] ContestRequired =
        {
            "Name", "Street", "Postalcode", "City", "County", "Country", "E-mail", "CQ Zone", "ITU Zone",
            "ARRL Section",
        };

        /// <summary>Caption for a field row: red when the field is required.</summary>
        internal static Label CaptionLabel(string text, bool required) => new Label
        {
            Text = text,
            Anchor = AnchorStyles.Right,
            AutoSize = true,
            ForeColor = required ? RequiredRed : SystemColors.ControlText,
        };
    }
}
