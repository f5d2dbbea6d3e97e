/*
 * Builds a tabbed station-setup dialog that edits a string dictionary of station settings in place
 * and writes back only when Save passes validation. The constructor builds every control first,
 * then fills them from the dictionary, so the fill step can rely on all fields existing. The
 * scoreboard tab is optional: its controls stay null unless the tab was built, and every method
 * that touches them checks for that first. SaveValues checks required fields, then the locator
 * format, then writes every key, calls Applied and sets DialogResult. The static helpers (Lbl,
 * MissingRequired, WhatIsMissing, IsValidLocator, WithoutUploads) hold no form state.
 */
using System.Text.RegularExpressions;
using System.Globalization;
using System.Diagnostics;
using ShackAssistant.Helpers;

namespace ShackAssistant.Forms;

public class StationSetupForm : Form
{
    /// <summary>
    /// The caller's own dictionary, not a copy: SaveValues writes straight into it, so the caller
    /// sees the changes after a successful Save, and nothing is written when the dialog is
    /// cancelled.
    /// </summary>
    private readonly Dictionary<string, string> _station;
    /// <summary>
    /// AutoPopDelay is in milliseconds, so tips stay up for 20 seconds; the section and scoreboard
    /// tips are several sentences long.
    /// </summary>
    private readonly ToolTip _tips = new() { AutoPopDelay = 20000, InitialDelay = 400, ReshowDelay = 200 };

    private TextBox _txtCallsign = null!;
    private TextBox _txtOperator = null!;
    private TextBox _txtLocator = null!;
    private TextBox _txtLocation = null!;
    private TextBox _txtName = null!;
    private TextBox _txtStreet = null!;
    private TextBox _txtPostalcode = null!;
    private TextBox _txtCity = null!;
    private TextBox _txtCounty = null!;
    private TextBox _txtCountry = null!;
    private TextBox _txtEmail = null!;
    private TextBox _txtCqZone = null!;
    private TextBox _txtItuZone = null!;
    private TextBox _txtSection = null!;
    private CheckBox _chkUploadQrz = null!;
    private TextBox _txtQrzApiKey = null!;
    private Button _btnShowKey = null!;
    private TextBox _txtLotwLocation = null!;
    private CheckBox _chkUploadQo100Dx = null!;
    private TextBox _txtQo100DxKey = null!;
    // ---- Contest Online ScoreBoard tab ----
    private CheckBox _chkCos = null!;
    private TextBox _txtCosCall = null!;
    private TextBox _txtCosPass = null!;
    private NumericUpDown _numCosEvery = null!;
    private Button _btnCosShow = null!;
    private Button _btnCosTest = null!;
    private Label _lblCosTest = null!;
    /// <summary>
    /// Set by the caller after construction; UpdateCosEnabled enables the test button only while it
    /// is non-null, and TestCos treats a null result as "no score to send".
    /// </summary>
    internal Func<string, string?>? CosTestDocument; // callsign → payload to post, or null
    private CheckBox _chkUploadClubLog = null!;
    private TextBox _txtClubLogEmail = null!;
    private TextBox _txtClubLogPassword = null!;
    private Button _btnShowClubLogPwd = null!;
    /// <summary>
    /// Raised from SaveValues after every key is written and before DialogResult is set, so a
    /// handler reads the saved values while the form is still open.
    /// </summary>
    internal Action? Applied;
    // A contest log needs every field of the Cabrillo header, so for a contest
    // log the address fields are required as well.
    private readonly bool _contestLog;
    /// <summary>
    /// Set whenever _contestLog is set, so a contest log always gets the scoreboard tab; a
    /// non-contest log gets it only on request.
    /// </summary>
    private readonly bool _scoreTab;

    // Keys the Upload and Contest Score tabs write; WithoutUploads strips them
    // from a copy of the station.
    internal static readonly string[] UploadKeys =
        { "ClubLogUpload", "ClubLogEmail", "ClubLogPassword",
          "LoTWLocation", "QRZUpload", "QRZAPI",
          "Qo100DxUpload", "Qo100DxApiKey",
          "CosUpload", "CosCallsign", "CosPassword", "CosInterval" };

    /// <summary>
    /// The copy is built with the default ordinal, case-sensitive key comparer, whatever comparer
    /// the source used, so only exact-case keys are removed. Removing a key that is absent does
    /// nothing, and the caller's dictionary is never changed.
    /// </summary>
    internal static Dictionary<string, string> WithoutUploads(
        IDictionary<string, string> station)
    {
        Dictionary<string, string> s = new(station);
        foreach (string k in UploadKeys)
            s.Remove(k);
        return s;
    }

    // Labels of required fields are drawn in this colour.
    private static readonly Color RequiredRed = Color.Firebrick;

    /// <summary>
    /// Anchoring right puts the label text against the text box in the next column of the grid.
    /// Shared by the basic and address grids so that required labels look the same on both tabs.
    /// </summary>
    internal static Label Lbl(string text, bool required) => new()
    {
        Text = text,
        Anchor = AnchorStyles.Right,
        AutoSize = true,
        ForeColor = required ? RequiredRed : SystemColors.ControlText
    };

    // What a contest needs on every QSO and in the Cabrillo header.
    internal static readonly string[] ContestRequired =
        { "Name", "Street", "Postalcode", "City", "County", "Country", "E-mail",
          "CQ Zone", "ITU Zone", "ARRL Section" };

    // Save refuses until every required field is filled in.
    internal static string[] MissingRequired(string callsign, string op,
        string locator, string location, IReadOnlyDictionary<string, string>? address = null)
    {
        // Order matters: the four basic fields come first, then ContestRequired in its array
        // order, and SaveValues focuses missing[0]. For example, with a blank callsign and an
        // empty City on a contest log, the result is ["Callsign", "City"].
        List<string> missing = new();
        if (callsign.Trim().Length == 0) missing.Add("Callsign");
        if (op.Trim().Length == 0) missing.Add("Operator");
        if (locator.Trim().Length == 0) missing.Add("Locator");
        if (location.Trim().Length == 0) missing.Add("QSO Location");
        // A null address (non-contest log) checks only the four basic fields. A key absent from
        // the dictionary counts as empty, the same as a whitespace-only value.
        if (address is not null)
            foreach (string k in ContestRequired)
                if (!address.TryGetValue(k, out string? v) || v.Trim().Length == 0)
                    missing.Add(k);
        return missing.ToArray();
    }

    // Names the empty fields the way their labels read.
    internal static string WhatIsMissing(string[] missing) =>
        (missing.Length == 1 ? missing[0] + " is still empty." : string.Join(", ", missing) + " are still empty.") +
        Environment.NewLine + Environment.NewLine +
        "They are the ones named in red: every QSO carries them and a Cabrillo header asks for them. " +
        "Nothing is written until they are filled in.";

    /// <summary>
    /// Accepts 4, 6 or 8 characters: two field letters A–R, two digits, then an optional subsquare
    /// pair A–X and an optional extended digit pair. For example, "JO22" and "JO22TC" pass, while
    /// "JO2" and "JO22T" fail on length before the regex runs.
    /// </summary>
    internal static bool IsValidLocator(string loc)
    {
        if (string.IsNullOrEmpty(loc)) return false;
        // Odd lengths and anything under 4 are rejected cheaply here, so the regex only ever sees
        // even lengths; it still rejects 10 or more, since the pattern ends after the optional
        // digit pair.
        if (loc.Length < 4 || loc.Length % 2 != 0) return false;
        // IgnoreCase already lets lower-case letters through, so the lower-case ranges in the
        // classes add nothing beyond readability.
        return Regex.IsMatch(loc, @"^[A-Ra-r]{2}\d{2}([A-Xa-x]{2}(\d{2})?)?$", RegexOptions.IgnoreCase);
    }

    /// <summary>
    /// station is edited in place (see _station). contestLog turns the address fields red and makes
    /// them required; scoreTab adds the scoreboard tab even without a contest log.
    /// </summary>
    public StationSetupForm(Dictionary<string, string> station, bool contestLog = false, bool scoreTab = false)
    {
        _station = station;
        _contestLog = contestLog;
        _scoreTab = contestLog || scoreTab;
        // BuildUi must run before FillValues, because every field is assigned there (they are
        // declared null! until then).
        BuildUi();
        UITheme.Apply(this);
        // Runs last so that the scoreboard controls, if BuildUi created them, get their values and
        // their enabled state from UpdateCosEnabled.
        FillValues();
    }

    private void BuildUi()
    {
        // Layout is suspended while dozens of controls are added and resumed once at the end of
        // BuildUi.
        SuspendLayout();
        AutoScaleDimensions = new SizeF(96F, 96F);
        AutoScaleMode = AutoScaleMode.Dpi;
        Text = "Station Setup";
        Icon = UITheme.AppIcon;
        FormBorderStyle = FormBorderStyle.Sizable;
        MinimumSize = new Size(520, 540);
        Size = new Size(540, 580);
        StartPosition = FormStartPosition.CenterParent;
        Font = new Font("Arial", 9F);

        // Tab height and padding in logical pixels, scaled to the display's DPI.
        int tabHeight = (int)(DeviceDpi / 96f * 28);
        // DeviceDpi / 96 is the scale factor. At 144 DPI, tabs are (int)(1.5 * 28) = 42 pixels
        // high with 15 pixels of side padding; at 96 DPI they stay 28 and 10.
        int tabPadX = (int)(DeviceDpi / 96f * 10);

        // The bold font here is inherited by controls on every page that do not set their own,
        // which is why each page is passed through ResetChildFonts afterwards.
        TabControl tabs = new() { Dock = DockStyle.Fill,
            Font = new Font("Arial", 9F, FontStyle.Bold),
            ItemSize = new Size(0, tabHeight),
            SizeMode = TabSizeMode.Normal, Padding = new Point(tabPadX, 0) };

        // Tab 1: Basic Info
        TabPage tabBasic = new("Basic Info") { BackColor = Color.FromArgb(240, 240, 240) };
        TableLayoutPanel gridBasic = new()
        {
            Dock = DockStyle.Fill,
            ColumnCount = 3,
            RowCount = 5,
            Padding = new Padding(10)
        };

        // Three columns: label (auto), input (takes the remaining width), and hint or button
        // (auto). Four fixed 36-pixel rows, then a filler row that takes the rest of the height
        // and holds the red-field note.
        gridBasic.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        gridBasic.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        gridBasic.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        gridBasic.RowStyles.Add(new RowStyle(SizeType.Absolute, 36F));
        gridBasic.RowStyles.Add(new RowStyle(SizeType.Absolute, 36F));
        gridBasic.RowStyles.Add(new RowStyle(SizeType.Absolute, 36F));
        gridBasic.RowStyles.Add(new RowStyle(SizeType.Absolute, 36F));
        gridBasic.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));

        // The row index passed here must match the grid row set up above: 0 callsign, 1 operator,
        // 2 locator (built by hand because its third column is a button), 3 location.
        _txtCallsign = AddLabelTextBox(gridBasic, "Callsign:", "(Station Callsign)", 0, required: true);
        _txtCallsign.CharacterCasing = CharacterCasing.Upper;

        _txtOperator = AddLabelTextBox(gridBasic, "Operator:", "(Callsign)", 1, required: true);
        _txtOperator.CharacterCasing = CharacterCasing.Upper;

        // Locator row
        gridBasic.Controls.Add(Lbl("Locator:", required: true), 0, 2);
        _txtLocator = new TextBox
        {
            Dock = DockStyle.Fill,
            Font = new Font("Arial", 10F, FontStyle.Bold),
            CharacterCasing = CharacterCasing.Upper
        };
        gridBasic.Controls.Add(_txtLocator, 1, 2);

        Button btnFindLocator = new()
        {
            Text = "Find Your QRA Locator",
            AutoSize = true,
            Anchor = AnchorStyles.Left
        };
        // Opens a locator-lookup page in the default browser. When four or more characters are
        // typed, they are added to the query so the page can start at that square; shorter input
        // opens the bare page.
        btnFindLocator.Click += (s, e) =>
        {
            string loc = _txtLocator.Text.Trim().ToUpper();
            string url = loc.Length >= 4
                ? "https://locator.ham4life.com/?locator=" + loc
                : "https://locator.ham4life.com/";
            // UseShellExecute = true is needed for the shell to open a URL with the default
            // browser; without it, .NET tries to run the URL as an executable.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        };
        gridBasic.Controls.Add(btnFindLocator, 2, 2);

        _txtLocation = AddLabelTextBox(gridBasic, "QSO Location:", "", 3, required: true);

        // What red means, once, under the fields.
        gridBasic.Controls.Add(new Label
        {
            Text = "Red fields are required.",
            Anchor = AnchorStyles.Top | AnchorStyles.Left,
            AutoSize = true,
            ForeColor = RequiredRed,
            Margin = new Padding(3, 6, 3, 3)
        }, 1, 4);

        tabBasic.Controls.Add(gridBasic);
        // Removes the inherited bold from labels and text boxes on this page (see
        // ResetChildFonts); the tab headers keep their bold font.
        ResetChildFonts(tabBasic);

        // Tab 2: Address / Zone
        TabPage tabAddr = new("Address / Zone Info") { BackColor = Color.FromArgb(240, 240, 240) };
        TableLayoutPanel gridAddr = new()
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 11,
            Padding = new Padding(10)
        };

        gridAddr.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        gridAddr.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        // Ten fixed rows for the ten address fields, then one filler row (index 10) that holds the
        // contest note when there is one.
        for (int i = 0; i < 10; i++)
            gridAddr.RowStyles.Add(new RowStyle(SizeType.Absolute, 36F));
        gridAddr.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));

        // Every address field is required, and shown red, only for a contest log; otherwise they
        // are optional and SaveValues does not check them.
        bool contest = _contestLog;
        _txtName = AddAddrField(gridAddr, "Name:", 0, contest);
        _txtStreet = AddAddrField(gridAddr, "Street:", 1, contest);
        _txtPostalcode = AddAddrField(gridAddr, "Postalcode:", 2, contest);
        _txtPostalcode.CharacterCasing = CharacterCasing.Upper;
        _txtCity = AddAddrField(gridAddr, "City:", 3, contest);
        _txtCounty = AddAddrField(gridAddr, "County:", 4, contest);
        _txtCountry = AddAddrField(gridAddr, "Country:", 5, contest);
        _txtEmail = AddAddrField(gridAddr, "E-mail:", 6, contest);
        _txtCqZone = AddAddrField(gridAddr, "CQ Zone:", 7, contest);
        _txtItuZone = AddAddrField(gridAddr, "ITU Zone:", 8, contest);
        _txtSection = AddAddrField(gridAddr, "ARRL Section:", 9, contest);
        // The note goes in the filler row, column 1, under the inputs.
        if (_contestLog)
            gridAddr.Controls.Add(new Label
            {
                Text = "A contest log needs all of these: they go into the Cabrillo header.",
                ForeColor = RequiredRed,
                AutoSize = true,
                Anchor = AnchorStyles.Left,
                Margin = new Padding(3, 6, 3, 3)
            }, 1, 10);
        // Upper-casing as you type matches the upper-invariant value SaveValues stores for this
        // key.
        _txtSection.CharacterCasing = CharacterCasing.Upper;
        _tips.Tip(_txtSection, "Your ARRL section, and DX if you are outside W/VE - that is what most of the world fills in here." +
            "\n\nIt goes into the Cabrillo file in two places: the LOCATION: line in the header, and behind your sent exchange on every QSO line. " +
            "Some contests want a section column there even when you do not send one on the air - CQ WW RTTY is one: a DX station sends 599 and the zone, " +
            "and writes DX in the column where W/VE put their state." +
            "\n\nIt changes NOTHING about what goes out on the air or what is stored in your log. Leave it empty and the Cabrillo looks exactly as it did." +
            "\n\nPer logbook, so a portable or club log can carry its own.");

        tabAddr.Controls.Add(gridAddr);
        ResetChildFonts(tabAddr);

        // Tab 3: Upload
        TabPage tabUpload = new("Upload") { BackColor = Color.FromArgb(240, 240, 240), Padding = new Padding(8) };

        GroupBox grpQrz = new()
        {
            Text = "QRZ Upload Settings",
            Font = new Font("Arial", 9F, FontStyle.Bold),
            Dock = DockStyle.Top,
            Height = 115
        };
        // The group boxes on this tab use fixed pixel positions rather than a grid; only widths
        // and the Show buttons move, in the Resize handlers.
        _chkUploadQrz = new CheckBox { Text = "Upload to QRZ", Left = 8, Top = 20, AutoSize = true };
        Label lblQrzKey = new() { Text = "QRZ API Key:", AutoSize = true, Left = 8, Top = 48 };
        // Width follows the group box on resize (see below).
        _txtQrzApiKey = new TextBox
        {
            PasswordChar = '*',
            Font = new Font("Arial", 9F),
            Left = 90, Top = 45,
            Anchor = AnchorStyles.Top | AnchorStyles.Left
        };
        _btnShowKey = new Button
        {
            Text = "Show",
            Top = 44, Width = 55, Height = 25,
            Anchor = AnchorStyles.Top | AnchorStyles.Left
        };
        grpQrz.Resize += (s, e) =>
        {
            // Keeps the Show button 8 pixels from the right edge and the key box 4 pixels short of
            // it. For example, a client width of 500 gives a button at 500 - 8 - 55 = 437 and a
            // box width of 437 - 90 - 4 = 343.
            int rightEdge = grpQrz.ClientSize.Width - 8 - _btnShowKey.Width;
            _btnShowKey.Left = rightEdge;
            _txtQrzApiKey.Width = rightEdge - _txtQrzApiKey.Left - 4;
        };
        // PasswordChar '\0' turns masking off; the button text always names the action that the
        // next click will take.
        _btnShowKey.Click += (s, e) =>
        {
            if (_txtQrzApiKey.PasswordChar == '*')
            {
                _txtQrzApiKey.PasswordChar = '\0';
                _btnShowKey.Text = "Hide";
            }
            else
            {
                _txtQrzApiKey.PasswordChar = '*';
                _btnShowKey.Text = "Show";
            }
        };
        // The bold font on this hint is removed again by ResetChildFonts, like every other bold
        // control on the page except the group boxes.
        Label lblHint = new()
        {
            Text = "API key must match Callsign.\nFormat: XXXX-XXXX-XXXX-XXXX",
            Font = new Font("Arial", 8F, FontStyle.Bold),
            ForeColor = Color.Gray,
            AutoSize = true,
            Left = 90, Top = 74
        };
        grpQrz.Controls.AddRange(new Control[] {
            _chkUploadQrz, lblQrzKey, _txtQrzApiKey, _btnShowKey, lblHint
        });
        tabUpload.Controls.Add(grpQrz);

        GroupBox grpLotw = new()
        {
            Text = "LoTW Upload Settings",
            Font = new Font("Arial", 9F, FontStyle.Bold),
            Dock = DockStyle.Top,
            Height = 68
        };

        grpLotw.Controls.Add(new Label { Text = "Station Location:", Left = 8, Top = 24, AutoSize = true });
        _txtLotwLocation = new TextBox
        {
            Font = new Font("Arial", 9F),
            Left = 110, Top = 21,
            Anchor = AnchorStyles.Top | AnchorStyles.Left
        };
        grpLotw.Controls.Add(new Label
        {
            Text = "Exact name as configured in TQSL",
            Font = new Font("Arial", 8F),
            ForeColor = Color.Gray,
            Left = 110, Top = 46,
            AutoSize = true
        });
        // The LoTW box has no button beside it, so it simply fills to 8 pixels from the right
        // edge.
        grpLotw.Resize += (s, e) =>
            _txtLotwLocation.Width = grpLotw.ClientSize.Width - _txtLotwLocation.Left - 8;
        grpLotw.Controls.Add(_txtLotwLocation);
        tabUpload.Controls.Add(grpLotw);

        // =========================================================
        // CLUB LOG GROUP
        // =========================================================
        GroupBox grpClubLog = new()
        {
            Text = "Club Log Upload Settings",
            Font = new Font("Arial", 9F, FontStyle.Bold),
            Dock = DockStyle.Top,
            Height = 120
        };

        _chkUploadClubLog = new CheckBox
        {
            Text = "Auto-upload to Club Log",
            Left = 8, Top = 20, AutoSize = true
        };

        Label lblClubEmail = new() { Text = "E-mail:", AutoSize = true, Left = 8, Top = 48 };
        // Width refilled on resize.
        _txtClubLogEmail = new TextBox
        {
            Font = new Font("Arial", 9F), Left = 90, Top = 45,
            Anchor = AnchorStyles.Top | AnchorStyles.Left
        };

        Label lblClubPwd = new() { Text = "App Password:", AutoSize = true, Left = 8, Top = 76 };
        _txtClubLogPassword = new TextBox
        {
            Font = new Font("Arial", 9F), PasswordChar = '*',
            Left = 100, Top = 73,
            Anchor = AnchorStyles.Top | AnchorStyles.Left
        };
        _btnShowClubLogPwd = new Button
        {
            Text = "Show",
            Top = 72, Width = 55, Height = 25,
            Anchor = AnchorStyles.Top | AnchorStyles.Left
        };
        _btnShowClubLogPwd.Click += (s, e) =>
        {
            if (_txtClubLogPassword.PasswordChar == '*')
            {
                _txtClubLogPassword.PasswordChar = '\0';
                _btnShowClubLogPwd.Text = "Hide";
            }
            else
            {
                _txtClubLogPassword.PasswordChar = '*';
                _btnShowClubLogPwd.Text = "Show";
            }
        };

        grpClubLog.Controls.AddRange(new Control[] {
            _chkUploadClubLog, lblClubEmail, _txtClubLogEmail,
            lblClubPwd, _txtClubLogPassword, _btnShowClubLogPwd
        });
        // The e-mail box runs to the right edge, while the password box stops 4 pixels short of
        // the Show button, the same layout the QRZ group uses.
        grpClubLog.Resize += (s, e) =>
        {
            int rightEdge = grpClubLog.ClientSize.Width - 8 - _btnShowClubLogPwd.Width;
            _btnShowClubLogPwd.Left = rightEdge;
            _txtClubLogEmail.Width = grpClubLog.ClientSize.Width - _txtClubLogEmail.Left - 8;
            _txtClubLogPassword.Width = rightEdge - _txtClubLogPassword.Left - 4;
        };

        tabUpload.Controls.Add(grpClubLog);

        GroupBox grpQo = new()
        {
            Text = "QO-100 Dx Club Upload Settings",
            Font = new Font("Arial", 9F, FontStyle.Bold),
            Dock = DockStyle.Top,
            Height = 100
        };
        _chkUploadQo100Dx = new CheckBox
        {
            Text = "Auto-upload QO-100 QSOs to the QO-100 Dx Club",
            Left = 8, Top = 20, AutoSize = true
        };
        Label lblQoKey = new() { Text = "API Key:", AutoSize = true, Left = 8, Top = 48 };
        _txtQo100DxKey = new TextBox
        {
            PasswordChar = '*', Font = new Font("Arial", 9F), Left = 90, Top = 45,
            Anchor = AnchorStyles.Top | AnchorStyles.Left
        };
        Button btnShowQo = new()
        {
            Text = "Show", Top = 44, Width = 55, Height = 25,
            Anchor = AnchorStyles.Top | AnchorStyles.Left
        };
        btnShowQo.Click += (s, e) =>
        {
            if (_txtQo100DxKey.PasswordChar == '*')
            {
                _txtQo100DxKey.PasswordChar = '\0';
                btnShowQo.Text = "Hide";
            }
            else
            {
                _txtQo100DxKey.PasswordChar = '*';
                btnShowQo.Text = "Show";
            }
        };
        Label lblQoHint = new()
        {
            Text = "From your profile on qo100dx.club. Only QSOs via QO-100 are uploaded.",
            Font = new Font("Arial", 8F), ForeColor = Color.Gray,
            AutoSize = true, Left = 90, Top = 74
        };
        grpQo.Controls.AddRange(new Control[] { _chkUploadQo100Dx, lblQoKey, _txtQo100DxKey, btnShowQo, lblQoHint });
        grpQo.Resize += (s, e) =>
        {
            int rightEdge = grpQo.ClientSize.Width - 8 - btnShowQo.Width;
            btnShowQo.Left = rightEdge;
            _txtQo100DxKey.Width = rightEdge - _txtQo100DxKey.Left - 4;
        };
        tabUpload.Controls.Add(grpQo);
        // Top-docked controls are laid out starting from the back of the z-order, so moving this
        // group to the front makes it the last one placed, below the others.
        grpQo.BringToFront(); // Ensure QO-100 Dx Club is at the bottom

        // Runs after all four groups are added, so their children lose the inherited bold while
        // the group captions, which ResetChildFonts skips, keep it.
        ResetChildFonts(tabUpload);

        tabs.TabPages.AddRange(new TabPage[] { tabBasic, tabAddr, tabUpload });
        // Added after the fixed tabs, so the scoreboard tab, when present, is always last.
        if (_scoreTab)
            tabs.TabPages.Add(BuildCosTab());

        // Bottom buttons
        Panel pnlBtn = new() { Dock = DockStyle.Bottom, Height = 46 };

        Button btnCancel = new()
        {
            Text = "Cancel",
            DialogResult = DialogResult.Cancel,
            Width = 90,
            Height = 30
        };

        Button btnSave = new()
        {
            Text = "Save",
            Width = 90,
            Height = 30
        };
        // Save has no DialogResult of its own, so the form stays open when validation fails; only
        // SaveValues sets DialogResult.OK, and that closes a modal dialog.
        btnSave.Click += (s, e) => SaveValues();

        pnlBtn.Controls.AddRange(new Control[] { btnCancel, btnSave });
        // Only hooks Resize; the buttons get their positions from the first resize of the panel,
        // not from any call here.
        RightAlignButtons(pnlBtn, btnCancel, btnSave);

        Controls.Add(tabs);
        Controls.Add(pnlBtn);

        // Enter triggers Save, and with it the validation, while Escape cancels without touching
        // the dictionary.
        AcceptButton = btnSave;
        CancelButton = btnCancel;

        ResumeLayout(false);
    }

    // Save and Cancel sit at the right edge of the button row, laid out on resize.
    private static void RightAlignButtons(Panel pnlBtn, Button btnCancel, Button btnSave)
    {
        // Works right to left: each button is placed, then the cursor moves left by a gap. With an
        // 8-pixel margin and a 540-pixel panel at 96 DPI, Cancel takes 442–532 and Save takes
        // 346–436, so Cancel ends up rightmost.
        void Lay(object? s, EventArgs? e)
        {
            // The margin and gap are logical units scaled to the panel's DPI, matching the DPI
            // handling of the tab header size.
            int margin = pnlBtn.LogicalToDeviceUnits(8);
            int gap = pnlBtn.LogicalToDeviceUnits(6);
            // Centres the buttons vertically in the row; both are 30 pixels high, so Cancel's
            // height serves for both.
            int top = (pnlBtn.ClientSize.Height - btnCancel.Height) / 2;
            int right = pnlBtn.ClientSize.Width - margin;
            foreach (Button b in new[] { btnCancel, btnSave })
            {
                right -= b.Width;
                b.SetBounds(right, top, b.Width, b.Height);
                right -= gap;
            }
        }
        pnlBtn.Resize += Lay;
    }

    // A log without these keys has every scoreboard option off.
    private TabPage BuildCosTab()
    {
        // Creates every scoreboard field; until this runs they stay null, and FillValues,
        // UpdateCosEnabled, CosCallNow and SaveValues check for that.
        TabPage p = new("Contest Score") { BackColor = Color.FromArgb(240, 240, 240), Padding = new Padding(8) };

        GroupBox grp = new()
        {
            Text = "Contest Online ScoreBoard",
            Font = new Font("Arial", 9F, FontStyle.Bold),
            Dock = DockStyle.Top,
            Height = 200
        };
        _chkCos = new CheckBox
        {
            Text = "Send the score of this logbook while the contest runs",
            Left = 8, Top = 20, AutoSize = true
        };
        grp.Controls.Add(_chkCos);

        grp.Controls.Add(new Label { Text = "Callsign:", AutoSize = true, Left = 8, Top = 48 });
        _txtCosCall = new TextBox { Font = new Font("Arial", 9F), Left = 90, Top = 45, Width = 120,
            CharacterCasing = CharacterCasing.Upper };
        grp.Controls.Add(_txtCosCall);
        grp.Controls.Add(new Label
        {
            Text = "blank = the station callsign of this logbook",
            Font = new Font("Arial", 8F), ForeColor = Color.Gray,
            AutoSize = true, Left = 216, Top = 48
        });

        grp.Controls.Add(new Label { Text = "Password:", AutoSize = true, Left = 8, Top = 76 });
        _txtCosPass = new TextBox
        {
            Font = new Font("Arial", 9F), PasswordChar = '*',
            Left = 90, Top = 73, Width = 120
        };
        _btnCosShow = new Button { Text = "Show", Left = 216, Top = 72, Width = 55, Height = 25 };
        _btnCosShow.Click += (_, _) =>
        {
            if (_txtCosPass.PasswordChar == '*')
            {
                _txtCosPass.PasswordChar = '\0';
                _btnCosShow.Text = "Hide";
            }
            else
            {
                _txtCosPass.PasswordChar = '*';
                _btnCosShow.Text = "Show";
            }
        };
        grp.Controls.Add(_txtCosPass);
        grp.Controls.Add(_btnCosShow);

        grp.Controls.Add(new Label { Text = "Post every:", AutoSize = true, Left = 8, Top = 104 });
        // The interval ranges from 1 to 60 minutes with a default of 5; FillValues clamps stored
        // values into this same range.
        _numCosEvery = new NumericUpDown
        {
            Left = 90, Top = 101, Width = 60, Minimum = 1, Maximum = 60, Value = 5
        };
        grp.Controls.Add(_numCosEvery);
        grp.Controls.Add(new Label { Text = "minutes", AutoSize = true, Left = 156, Top = 104 });

        _btnCosTest = new Button
        {
            Text = "Send one now", Left = 90, Top = 132, Width = 120, Height = 26
        };
        // TestCos is async void, so this handler returns at its first await while the button stays
        // disabled until the post finishes.
        _btnCosTest.Click += (_, _) => TestCos();
        grp.Controls.Add(_btnCosTest);
        _lblCosTest = new Label
        {
            Left = 216, Top = 137, Height = 20,
            AutoEllipsis = true, Font = new Font("Arial", 8F)
        };
        grp.Controls.Add(_lblCosTest);

        Label lblInfo = new()
        {
            Text = "Scores go to https://contestonlinescore.com/post/. "
                 + "An account and a per-contest profile are made at "
                 + "https://contestonlinescore.com/profile/.",
            Font = new Font("Arial", 8F), ForeColor = Color.Gray,
            Left = 8, Top = 164, Height = 30
        };
        grp.Controls.Add(lblInfo);
        // Both labels stretch to 8 pixels from the group's right edge; the status label's
        // AutoEllipsis cuts off long server replies.
        grp.Resize += (_, _) =>
        {
            _lblCosTest.Width = grp.ClientSize.Width - _lblCosTest.Left - 8;
            lblInfo.Width = grp.ClientSize.Width - lblInfo.Left - 8;
        };

        // Re-evaluated on both events because the test button needs the box checked and a password
        // present.
        _chkCos.CheckedChanged += (_, _) => UpdateCosEnabled();
        _txtCosPass.TextChanged += (_, _) => UpdateCosEnabled();
        _tips.Tip(_chkCos,
            "Off for every new logbook. While this contest logbook is open and "
          + "contest mode is on, its score is posted every few minutes under the "
          + "callsign below. Nothing is sent outside a contest.");
        _tips.Tip(_txtCosCall,
            "The username of the Contest Online Score profile. Blank means the "
          + "station callsign of this logbook; fill it in when one account carries "
          + "several callsigns.");
        _tips.Tip(_btnCosTest,
            "Posts the score of this logbook once, right now, with the values on "
          + "this tab. It asks first: this PUBLISHES on the scoreboard under that "
          + "callsign.");
        p.Controls.Add(grp);
        ResetChildFonts(p);
        return p;
    }

    private void UpdateCosEnabled()
    {
        // Returns early when the scoreboard tab was never built, because then none of its controls
        // exist.
        if (_chkCos is null) return;
        bool on = _chkCos.Checked;
        // Unticking the box disables every scoreboard input but leaves its text unchanged, so
        // SaveValues still stores whatever was typed.
        _txtCosCall.Enabled = _txtCosPass.Enabled = _numCosEvery.Enabled = _btnCosShow.Enabled = on;
        // Enabled only when the box is ticked, a password is typed and a payload delegate has been
        // supplied. The state is recomputed only on those two events and in FillValues, not when
        // CosTestDocument is assigned.
        _btnCosTest.Enabled = on && _txtCosPass.Text.Length > 0 && CosTestDocument is not null;
    }

    /// <summary>
    /// The scoreboard callsign wins when it is non-blank after trimming; otherwise the basic
    /// station callsign is used. For example, a blank box with "dl1abc" as the station callsign
    /// gives "DL1ABC". The ?. covers a form built without the scoreboard tab.
    /// </summary>
    private string CosCallNow() =>
        _txtCosCall?.Text.Trim().ToUpperInvariant() is { Length: > 0 } c
            ? c : _txtCallsign.Text.Trim().ToUpperInvariant();

    /// <summary>
    /// Steps run in order: resolve the callsign, get a payload, ask for confirmation, then post.
    /// Each early exit leaves a red status line and sends nothing.
    /// </summary>
    private async void TestCos()
    {
        string call = CosCallNow();
        if (call.Length == 0)
        {
            _lblCosTest.ForeColor = Color.Firebrick;
            _lblCosTest.Text = "No callsign to post under.";
            return;
        }
        // The callsign that was resolved is passed to the delegate, so the payload is built for
        // the same name it is posted under.
        string? payload = CosTestDocument?.Invoke(call);
        if (payload is null)
        {
            _lblCosTest.ForeColor = Color.Firebrick;
            _lblCosTest.Text = "There is no score to send.";
            return;
        }
        // Button2 makes No the default answer, so pressing Enter on this prompt does not publish.
        if (MessageBox.Show(this,
                "This PUBLISHES the score of this logbook on the scoreboard, " +
                $"under {call}.\n\nSend it now?",
                UITheme.WindowTitle("Contest Online ScoreBoard"),
                MessageBoxButtons.YesNo, MessageBoxIcon.Question,
                MessageBoxDefaultButton.Button2) != DialogResult.Yes)
            return;
        // The button is disabled for the duration of the post, so a second click cannot start a
        // parallel send.
        _btnCosTest.Enabled = false;
        _lblCosTest.ForeColor = SystemColors.ControlText;
        _lblCosTest.Text = "Sending...";
        try
        {
            (bool ok, int http, string text) =
                await CosService.PostAsync(payload, call, _txtCosPass.Text, null);
            // The form may have been closed while the post was awaited; touching its disposed
            // controls afterwards would throw.
            if (IsDisposed)
                return;
            _lblCosTest.ForeColor = ok ? Color.FromArgb(20, 110, 20) : Color.Firebrick;
            _lblCosTest.Text = ok ? "Accepted: " + text : "Refused (" + http + "): " + text;
        }
        finally
        {
            // The button is re-enabled even if the post throws; the exception itself still
            // propagates out of the async void method.
            if (!IsDisposed)
                _btnCosTest.Enabled = true;
        }
    }

    /// <summary>
    /// Walks the whole control tree below c. Any bold control other than a group box or tab control
    /// is rebuilt at the same family and size in Regular style; for example, an Arial 10 bold text
    /// box becomes Arial 10 regular.
    /// </summary>
    private static void ResetChildFonts(Control c)
    {
        foreach (Control ctrl in c.Controls)
        {
            // Group boxes and tab controls keep their bold caption, but their children are still
            // visited, so a bold font inherited inside a group box is cleared.
            if (ctrl is not GroupBox and not TabControl)
            {
                if (ctrl.Font.Bold)
                    ctrl.Font = new Font(ctrl.Font.FontFamily, ctrl.Font.Size, FontStyle.Regular);
                ResetChildFonts(ctrl);
            }
            else
            {
                ResetChildFonts(ctrl);
            }
        }
    }

    /// <summary>
    /// Adds three cells in the given row: a label in column 0, a filling bold text box in column 1,
    /// and a grey hint in column 2. It returns the text box so the caller can keep it in a field.
    /// </summary>
    private TextBox AddLabelTextBox(TableLayoutPanel grid, string label, string hint, int row, bool required = false)
    {
        grid.Controls.Add(Lbl(label, required), 0, row);
        TextBox txt = new()
        {
            Dock = DockStyle.Fill,
            Font = new Font("Arial", 10F, FontStyle.Bold)
        };
        grid.Controls.Add(txt, 1, row);
        grid.Controls.Add(new Label
        {
            Text = hint,
            Anchor = AnchorStyles.Left,
            AutoSize = true,
            ForeColor = Color.Gray
        }, 2, row);
        return txt;
    }

    /// <summary>
    /// A two-column version of AddLabelTextBox for the address grid, which has no hint column.
    /// </summary>
    private TextBox AddAddrField(TableLayoutPanel grid, string label, int row, bool required = false)
    {
        grid.Controls.Add(Lbl(label, required), 0, row);
        TextBox txt = new()
        {
            Dock = DockStyle.Fill,
            Font = new Font("Arial", 10F, FontStyle.Bold)
        };
        grid.Controls.Add(txt, 1, row);
        return txt;
    }

    /// <summary>
    /// A missing key reads as an empty string, so a station dictionary without some key shows a
    /// blank field instead of throwing.
    /// </summary>
    private string S(string key)
        => _station.TryGetValue(key, out string? v) ? v : "";

    /// <summary>
    /// Reads keys named differently from the labels in places: the e-mail field is stored as
    /// "Email", and QSO Location as "Location". Boolean flags count as set only when the text
    /// equals "True", in any case.
    /// </summary>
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
        _chkUploadQrz.Checked = S("QRZUpload").Equals("True", StringComparison.OrdinalIgnoreCase);
        _txtQrzApiKey.Text = S("QRZAPI");
        _txtLotwLocation.Text = S("LoTWLocation");
        _chkUploadClubLog.Checked = S("ClubLogUpload").Equals("True", StringComparison.OrdinalIgnoreCase);
        _txtClubLogEmail.Text = S("ClubLogEmail");
        _txtClubLogPassword.Text = S("ClubLogPassword");
        _chkUploadQo100Dx.Checked = S("Qo100DxUpload").Equals("True", StringComparison.OrdinalIgnoreCase);
        _txtQo100DxKey.Text = S("Qo100DxApiKey");
        // Only filled when the scoreboard tab exists; otherwise the scoreboard keys in the
        // dictionary are neither read nor changed.
        if (_chkCos is not null)
        {
            _chkCos.Checked = S("CosUpload").Equals("True", StringComparison.OrdinalIgnoreCase);
            _txtCosCall.Text = S("CosCallsign");
            _txtCosPass.Text = S("CosPassword");
            // A parsable interval is clamped into 1–60, so "90" shows 60 and "0" shows 1;
            // unparsable or missing text shows the default of 5.
            _numCosEvery.Value = int.TryParse(S("CosInterval"), out int m)
                ? Math.Clamp(m, (int)_numCosEvery.Minimum, (int)_numCosEvery.Maximum)
                : 5;
            UpdateCosEnabled();
        }
    }

    /// <summary>
    /// Reads the address fields under their label names ("E-mail", not "Email") because
    /// MissingRequired reports those names and the switch below maps them back to text boxes.
    /// </summary>
    private void SaveValues()
    {
        // Which labels are red - and what the alert names. Empty for non-contest.
        Dictionary<string, string>? address = _contestLog
            ? new Dictionary<string, string>
            {
                ["Name"] = _txtName.Text, ["Street"] = _txtStreet.Text,
                ["Postalcode"] = _txtPostalcode.Text, ["City"] = _txtCity.Text,
                ["County"] = _txtCounty.Text, ["Country"] = _txtCountry.Text,
                ["E-mail"] = _txtEmail.Text, ["CQ Zone"] = _txtCqZone.Text,
                ["ITU Zone"] = _txtItuZone.Text, ["ARRL Section"] = _txtSection.Text
            }
            : null;

        // Runs on the untrimmed text; MissingRequired trims each value itself, so whitespace-only
        // fields count as empty.
        string[] missing = MissingRequired(_txtCallsign.Text, _txtOperator.Text,
            _txtLocator.Text, _txtLocation.Text, address);
        if (missing.Length > 0)
        {
            MessageBox.Show(this, WhatIsMissing(missing), Text,
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            // Maps the first reported name back to its text box. Only the names MissingRequired
            // can return appear here; the default arm just gives the expression a value.
            TextBox firstEmpty = missing[0] switch
            {
                "Callsign" => _txtCallsign,
                "Operator" => _txtOperator,
                "Locator" => _txtLocator,
                "QSO Location" => _txtLocation,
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
                _ => _txtLocation
            };
            // The empty field is on another tab: show it, do not strand the user
            // with a focus call on a control they cannot see.
            if (firstEmpty.Parent?.Parent is TabPage page &&
                page.Parent is TabControl tabs)
                tabs.SelectedTab = page;
            // Focus comes after the tab switch; a control on a hidden tab page would not take the
            // focus.
            firstEmpty.Focus();
            return;
        }
        // Runs only once all required fields are present, so an empty locator is reported as
        // missing, never as invalid.
        if (!IsValidLocator(_txtLocator.Text.Trim()))
        {
            MessageBox.Show(this,
                "The Maidenhead locator must be at least 4 characters and valid.\nExample: JO22 or JO22TC",
                "Invalid Locator", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            _txtLocator.Focus();
            return;
        }

        // Every key is written on each save, even when the tab holding it was never opened, so a
        // save also adds keys that were absent before.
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
        _station["ARRL Section"] = _txtSection.Text.Trim().ToUpperInvariant();
        _station["QRZUpload"] = _chkUploadQrz.Checked ? "True" : "False";
        _station["QRZAPI"] = _txtQrzApiKey.Text.Trim();
        _station["LoTWLocation"] = _txtLotwLocation.Text.Trim();
        _station["ClubLogUpload"] = _chkUploadClubLog.Checked ? "True" : "False";
        _station["ClubLogEmail"] = _txtClubLogEmail.Text.Trim();
        _station["ClubLogPassword"] = _txtClubLogPassword.Text.Trim();
        _station["Qo100DxUpload"] = _chkUploadQo100Dx.Checked ? "True" : "False";
        _station["Qo100DxApiKey"] = _txtQo100DxKey.Text.Trim();
        // The scoreboard keys are left as they were when the tab was not built; a non-contest
        // dialog opened without scoreTab never changes them.
        if (_chkCos is not null)
        {
            _station["CosUpload"] = _chkCos.Checked ? "True" : "False";
            _station["CosCallsign"] = _txtCosCall.Text.Trim().ToUpperInvariant();
            // The password is stored untrimmed, exactly as typed, unlike the other upload secrets,
            // which are trimmed.
            _station["CosPassword"] = _txtCosPass.Text;
            _station["CosInterval"] = ((int)_numCosEvery.Value)
                .ToString(CultureInfo.InvariantCulture);
        }

        // Invoked after all writes so a listener sees the complete new station.
        Applied?.Invoke();
        // Setting DialogResult on a modal form closes it and returns OK to ShowDialog.
        DialogResult = DialogResult.OK;
    }
}
