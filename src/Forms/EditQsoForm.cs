/*
 * Edits one logged contact in a modal dialog. The constructor builds a four-column grid of
 * labelled controls, registers each one under a field key in _fields, and then loads the record's
 * values into them, turning stored confirmation codes into combo labels. On Save, FormatCheck
 * checks the required and formatted fields. When they pass, a new QsoRecord is built from the
 * controls with labels mapped back to codes, Result is set and the dialog closes with OK. Delete
 * closes with Abort once the user confirms, and Cancel closes with Cancel. BuildUi must run before
 * FillFields, and the QSL-to-LoTW carry-over handlers stay inert until FillFields finishes.
 */
using ShackAssistant.Helpers;
using ShackAssistant.Models;

namespace ShackAssistant.Forms;

public class EditQsoForm : Form
{
    /// <summary>
    /// The record being edited. The shown code only reads it: FillFields loads it into the
    /// controls, and on save its fields that have no control here are copied into Result.
    /// </summary>
    private readonly QsoRecord _original;
    /// <summary>
    /// Stays false while FillFields sets the combos. The QSL Sent and QSL Received handlers return
    /// early until then, so loading the record's own values is not treated as a user choice that
    /// copies into LoTW and stamps dates.
    /// </summary>
    private bool _fieldsLoaded = false;

    /// <summary>
    /// Stays null unless Save passes FormatCheck. A failed Save, a Delete or a Cancel leaves it
    /// null, so callers should read it only after the dialog returns OK.
    /// </summary>
    public QsoRecord? Result { get; private set; }

    /// <summary>
    /// Maps a field key to its control. Pair and Wide fill it, and GetField, SetText, SetDate,
    /// FormatCheck and the handlers look controls up by the same keys. A Pair whose second label is
    /// empty registers no second key.
    /// </summary>
    private readonly Dictionary<string, Control> _fields = new();

    /// <summary>
    /// The order matters here: the controls must exist and be registered before FillFields can find
    /// them by key.
    /// </summary>
    public EditQsoForm(QsoRecord record)
    {
        _original = record;
        BuildUi();
        UITheme.Apply(this);
        FillFields();

        Load += (s, e) =>
        {
            // On load, the form is fitted to the working area of the screen it opened on. If it is
            // taller, it is cut to that height and moved to the top, and the scrolling host panel
            // still lets the user reach every row.
            var screen = Screen.FromControl(this).WorkingArea;
            if (Height > screen.Height) { Height = screen.Height; Top = screen.Top; }
        };
    }

    /// <summary>
    /// Maps a stored QSL code to the label shown in the QSL combos.
    /// </summary>
    private static string QslToLabel(string code) => code.ToUpperInvariant() switch
    {
        "YES" or "Y"         => "Yes",
        "NO" or "N"          => "No",
        "REQUESTED" or "R"   => "Requested",
        "QUEUED" or "Q"      => "Queued",
        "VERIFIED" or "V"    => "Verified",
        "BUREAU" or "B"      => "Bureau",
        "DIRECT" or "D"      => "Direct",
        "INVALID" or "I"     => "Invalid",
        _ => ""
    };

    /// <summary>The single-letter code a label stands for, the inverse of <see cref="QslToLabel"/>.</summary>
    private static string QslToCode(string label) => label switch
    {
        "Yes"       => "Y",
        "No"        => "N",
        "Requested" => "R",
        "Queued"    => "Q",
        "Bureau"    => "B",
        "Direct"    => "D",
        "Invalid"   => "I",
        "Verified"  => "V",
        _           => label
    };

    /// <summary>
    /// Unlike QslToLabel, an unrecognised code is kept (trimmed) instead of becoming blank. SetText
    /// then adds it to the combo so it still shows, for example "X " shows as "X".
    /// </summary>
    private static string LotwToLabel(string code) => code.ToUpperInvariant() switch
    {
        "YES" or "Y"         => "Yes",
        "NO" or "N"          => "No",
        "VERIFIED" or "V"    => "Verified",
        "REQUESTED" or "R"   => "Requested",
        "INVALID" or "I"     => "Invalid",
        "QUEUED" or "Q"      => "Queued",
        _ => code.Trim()
    };

    /// <summary>
    /// The stored code for a displayed confirmation label; other labels are kept as they are.
    /// </summary>
    internal static string ConfirmCode(string label) => label switch
    {
        "Requested" => "R",
        "Queued"    => "Q",
        "Invalid"   => "I",
        "Verified"  => "V",
        _           => label
    };

    /// <summary>
    /// The code is trimmed and uppercased before matching, so " y" shows as "Yes". Anything else is
    /// shown as the trimmed text.
    /// </summary>
    private static string AgToLabel(string code) => code.Trim().ToUpperInvariant() switch
    {
        "Y" => "Yes",
        "N" => "No",
        "U" => "Unknown",
        _   => code.Trim()
    };

    /// <summary>
    /// The inverse of AgToLabel. The blank entry stays blank, and an unknown label added by SetText
    /// is saved as it stands.
    /// </summary>
    private static string AgToCode(string label) => label switch
    {
        "Yes" => "Y",
        "No" => "N",
        "Unknown" => "U",
        _ => label
    };

    /// <summary>
    /// Only Yes and No are mapped here. On save its output goes on to ConfirmCode, so "Verified"
    /// becomes "V" and "Yes" becomes "Y".
    /// </summary>
    private static string LotwToCode(string label) => label switch
    {
        "Yes" => "Y",
        "No" => "N",
        _ => label
    };

    /// <summary>
    /// A plain text box that fills its grid cell. Pair also uses it as the default second control.
    /// </summary>
    private static TextBox Txt() => new() { Dock = DockStyle.Fill };

    /// <summary>
    /// DropDownList allows only listed values to be picked, which is why SetText appends stored
    /// values that are not in the list.
    /// </summary>
    private static ComboBox Cbo(IEnumerable<string> items)
    {
        var c = new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList };
        foreach (var i in items) c.Items.Add(i);
        return c;
    }

    // Dates may be empty, so the picker's check box carries the unset state; the custom format
    // gives the ISO yyyy-MM-dd the log stores.
    private static DateTimePicker Dtp() => new()
    {
        Dock = DockStyle.Fill,
        Format = DateTimePickerFormat.Custom,
        CustomFormat = "yyyy-MM-dd",
        ShowCheckBox = true,
        Checked = false
    };

    /// <summary>
    /// Builds the grid one row at a time through the local Group, Pair and Wide helpers. Each
    /// helper records its row kind so the needed height can be summed afterwards.
    /// </summary>
    private void BuildUi()
    {
        SuspendLayout();
        // Sizes are written for 96 DPI and scaled to the display's DPI.
        AutoScaleDimensions = new SizeF(96F, 96F);
        AutoScaleMode       = AutoScaleMode.Dpi;

        Text            = "Edit QSO";
        Icon            = UITheme.AppIcon;
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox     = false;
        StartPosition   = FormStartPosition.CenterParent;
        Font            = new Font("Arial", 9f);

        // These labels must stay in step with QslToLabel, LotwToLabel and ConfirmCode. Yes and No
        // are stored as "Y" and "N", and on reload those codes map back to "Yes" and "No".
        string[] confirmItems = { "", "Yes", "No", "Requested", "Queued", "Invalid", "Verified" };
        // LoTW and eQSL use the same labels as the QSL status combos.
        string[] lotwItems    = { "", "Yes", "No", "Requested", "Queued", "Invalid", "Verified" };
        // The labels that AgToLabel and AgToCode translate.
        string[] agItems      = { "", "Yes", "No", "Unknown" };
        string[] qslViaItems = { "", "Bureau", "Direct", "Electronic", "Manager" };

        // One entry per added row: true for a group title (22 px) and false for a field row (26
        // px).
        var layout = new List<bool>();
        var g = new TableLayoutPanel
        {
            Dock = DockStyle.Fill, ColumnCount = 4,
            GrowStyle = TableLayoutPanelGrowStyle.AddRows,
            Padding = new Padding(8, 4, 8, 0)
        };
        // The two label columns have a fixed width of 124 px, and the two value columns share the
        // remaining width equally at 50% each.
        g.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 124));
        g.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        g.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 124));
        g.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        // The index of the next grid row. Every helper places its controls at this index and then
        // increments it.
        int next = 0;

        // A group title made as a bold Label spanning all four columns.
        void Group(string title)
        {
            // A bold title docked to the cell with its text at the bottom left, so it sits just
            // above the fields of its group.
            var l = new Label
            {
                Text = title, Dock = DockStyle.Fill, TextAlign = ContentAlignment.BottomLeft,
                Font = new Font("Arial", 9f, FontStyle.Bold),
                Margin = new Padding(3, 0, 3, 1)
            };
            g.Controls.Add(l, 0, next);
            g.SetColumnSpan(l, 4);
            g.RowStyles.Add(new RowStyle(SizeType.Absolute, 22));
            layout.Add(true);
            next++;
        }

        // Places a label and control in columns 0–1 and, when lbl2 is not empty, a second pair in
        // columns 2–3. If c2 is null, a new text box is used for it. If lbl2 is empty, the right
        // half of the row stays blank and key2 is ignored.
        void Pair(string lbl1, string key1, string lbl2, string key2,
                  Control c1, Control? c2 = null)
        {
            g.Controls.Add(FieldLabel(lbl1),       0, next);
            g.Controls.Add(c1,              1, next);
            _fields[key1] = c1;
            if (!string.IsNullOrEmpty(lbl2))
            {
                c2 ??= Txt();
                g.Controls.Add(FieldLabel(lbl2),   2, next);
                g.Controls.Add(c2,          3, next);
                _fields[key2] = c2;
            }
            g.RowStyles.Add(new RowStyle(SizeType.Absolute, 26));
            layout.Add(false);
            next++;
        }

        // A single control spanning the row, for a field with no partner to pair with.
        void Wide(string lbl, string key, Control c)
        {
            // The control takes column 1 and spans through column 3, leaving only the label column
            // separate.
            g.Controls.Add(FieldLabel(lbl), 0, next);
            g.Controls.Add(c, 1, next);
            g.SetColumnSpan(c, 3);
            _fields[key] = c;
            g.RowStyles.Add(new RowStyle(SizeType.Absolute, 26));
            layout.Add(false);
            next++;
        }

        Group("QSO");
        // Date is a picker, so an unset date can be shown. Time is free text checked later against
        // QsoFormat.Kind.Time.
        Pair("Date:",         "Date",          "Time:",         "Time",          Dtp(), Txt());
        Pair("Callsign:",     "Callsign",      "Name:",         "Name",          Txt(), Txt());
        Pair("Band:",         "Band",          "Frequency:",    "Frequency",      Cbo(MainForm.BandOptions), Txt());
        Pair("Mode:",         "Mode",          "Submode:",      "Submode",       Cbo(MainForm.ModeOptions), Cbo(MainForm.SubmodeOptions));
        // The receive band list gets a leading blank so the field can be left unset.
        Pair("Band RX:",      "BandRx",        "Freq RX:",      "FrequencyRx",   Cbo(new[] { "" }.Concat(MainForm.BandOptions)), Txt());
        Pair("Sent:",         "Sent",          "Received:",     "Received",      Txt(), Txt());
        Wide("Comment:",      "Comment",       Txt());

        Group("Worked station");
        Pair("Country:",      "Country",       "DXCC code:",    "Dxcc",          Txt(), Txt());
        Pair("Locator:",      "Locator",       "State:",        "State",         Txt(), Txt());
        Pair("CQ Zone:",      "CqZone",        "ITU Zone:",     "ItuZone",       Txt(), Txt());
        // An empty second label gives a half row with only ARRL Sect on it.
        Pair("ARRL Sect:",    "ArrlSect",      "",              "",              Txt());

        Group("Propagation and contest");
        Pair("Propagation:",  "Propagation",   "Satellite:",    "Satellite",     Txt(), Txt());
        Pair("Contest:",      "Contest",        "",              "",              Txt());
        Pair("Sent #:",       "SentExchange",   "Rcvd #:",       "ReceivedExchange", Txt(), Txt());

        Group("Parks and islands");
        Pair("POTA:",         "PotaRef",       "WWFF:",         "WwffRef",       Txt(), Txt());
        Pair("SOTA:",         "SotaRef",       "IOTA:",         "IotaRef",       Txt(), Txt());
        Pair("My POTA:",      "MyPotaRef",     "My WWFF:",      "MyWwffRef",     Txt(), Txt());
        Pair("My SOTA:",      "MySotaRef",     "My IOTA:",      "MyIotaRef",     Txt(), Txt());

        Group("My station");
        Pair("Station Callsign:",  "MyCallsign",   "Operator Callsign:", "MyOperator",   Txt(), Txt());
        Pair("Station Locator:",   "MyLocator",    "Station Location:",  "MyLocation",   Txt(), Txt());
        Pair("My ARRL Sect:",      "MyArrlSect",   "",                   "",              Txt());

        Group("QSL card");
        Pair("QSL Sent:",     "QslSent",       "QSL Sent Date:", "QslSentDate",   Cbo(confirmItems), Dtp());
        Pair("QSL Sent Via:", "QslSentVia",    "QSL Via:",      "QslVia",         Cbo(qslViaItems), Txt());
        Pair("QSL Received:", "QslReceived",   "QSL Rcvd Date:", "QslReceivedDate", Cbo(confirmItems), Dtp());
        Pair("QSL Rcvd Via:", "QslReceivedVia", "",              "",              Cbo(qslViaItems));

        Group("LoTW and eQSL");
        Pair("LoTW Sent:",       "LotwSent",     "LoTW Sent Date:", "LotwSentDate",     Cbo(lotwItems), Dtp());
        Pair("LoTW Received:",   "LotwReceived", "LoTW Rcvd Date:", "LotwReceivedDate", Cbo(lotwItems), Dtp());
        Pair("eQSL Sent:",       "EqslSent",     "eQSL Sent Date:", "EqslSentDate",     Cbo(lotwItems), Dtp());
        Pair("eQSL Received:",   "EqslReceived", "eQSL Rcvd Date:", "EqslReceivedDate", Cbo(lotwItems), Dtp());
        Pair("eQSL AG:",         "EqslAg",       "",              "",              Cbo(agItems));

        // A trailing row that takes whatever space is left over.
        g.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        // The row count includes the filler row added just above.
        g.RowCount = next + 1;

        // Total row height the layout needs, so the window does not open with dead space at the
        // small setting or need scrolling at the default one.
        int bodyHeight = layout.Sum(h => h ? 22 : 26) + 4 + 6;

        // The extra 38 matches the height of the button panel, so with 944 the client area is 684
        // × 982.
        ClientSize = new Size(684, bodyHeight + 38);

        ((TextBox)_fields["QslVia"]).CharacterCasing = CharacterCasing.Upper;

        // Input in these boxes is forced to uppercase. Because their casing is Upper, GetField
        // also returns them trimmed and uppercased with the invariant culture.
        foreach (var key in new[] { "Callsign", "Locator",
                 "MyCallsign", "MyOperator", "MyLocator",
                 "Sent", "Received", "Propagation" })
            ((TextBox)_fields[key]).CharacterCasing = CharacterCasing.Upper;

        // Setting QSL Sent or Received to Yes, No or blank carries the same choice over to LoTW;
        // Yes stamps both dates with today, No or blank clears them. Other choices are left alone.
        ((ComboBox)_fields["QslSent"]).SelectedIndexChanged     += (s, e) =>
        {
            // Ignore the selection changes that FillFields causes while loading.
            if (!_fieldsLoaded) return;
            string v = ((ComboBox)_fields["QslSent"]).SelectedItem?.ToString() ?? "";
            // Requested, Queued, Invalid and Verified leave the LoTW fields untouched.
            if (v is not ("Yes" or "No" or ""))
            {
                return;
            }
            ((ComboBox)_fields["LotwSent"]).SelectedItem = v;
            if (v == "Yes")
            {
                var sd = ((DateTimePicker)_fields["QslSentDate"]);
                var lsd = ((DateTimePicker)_fields["LotwSentDate"]);
                sd.Checked = true;
                // DateTime.Today has no time part, so GetField later writes just the date.
                sd.Value = DateTime.Today;
                lsd.Checked = true;
                lsd.Value = DateTime.Today;
            }
            else
            {
                ((DateTimePicker)_fields["QslSentDate"]).Checked = false;   // Confirmed, then not Confirmed, must not keep its date
                ((DateTimePicker)_fields["LotwSentDate"]).Checked = false;   // likewise
            }
        };

        ((ComboBox)_fields["QslReceived"]).SelectedIndexChanged += (s, e) =>
        {
            // Same load guard as the QSL Sent handler.
            if (!_fieldsLoaded) return;
            string v = ((ComboBox)_fields["QslReceived"]).SelectedItem?.ToString() ?? "";
            if (v is not ("Yes" or "No" or ""))
            {
                return;
            }
            ((ComboBox)_fields["LotwReceived"]).SelectedItem = v;
            if (v == "Yes")
            {
                var rd = ((DateTimePicker)_fields["QslReceivedDate"]);
                var lrd = ((DateTimePicker)_fields["LotwReceivedDate"]);
                rd.Checked = true;
                rd.Value = DateTime.Today;
                lrd.Checked = true;
                lrd.Value = DateTime.Today;
            }
            else
            {
                ((DateTimePicker)_fields["QslReceivedDate"]).Checked = false;   // Confirmed, then not Confirmed, must not keep its date
                ((DateTimePicker)_fields["LotwReceivedDate"]).Checked = false;   // likewise
            }
        };

        // The grid is docked to the top with a fixed height so the scrolling host knows the full
        // height it must scroll over.
        g.Dock = DockStyle.Top;
        g.Height = bodyHeight;

        // AutoScroll so a short screen can still reach the buttons.
        var host = new Panel { Dock = DockStyle.Fill, AutoScroll = true };
        host.Controls.Add(g);
        Controls.Add(host);

        // Because the flow runs right to left, the first button added, Cancel, ends up rightmost
        // and Save ends up leftmost.
        var pnlButtons = new FlowLayoutPanel
        {
            Dock          = DockStyle.Bottom,
            Height        = 38,
            FlowDirection = FlowDirection.RightToLeft,
            Padding       = new Padding(4)
        };

        // Cancel's DialogResult closes the dialog directly. Save and Delete have none, so a failed
        // check or a declined delete keeps the form open, and their handlers set DialogResult
        // themselves.
        var btnCancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Width = 80 };

        var btnDelete = new Button { Text = "Delete", Width = 80,
                                     BackColor = Color.Salmon, ForeColor = Color.White };
        var btnSave   = new Button { Text = "Save", Width = 80, BackColor = Color.LimeGreen };

        btnSave.Click   += BtnSave_Click;
        btnDelete.Click += BtnDelete_Click;

        pnlButtons.Controls.AddRange(new Control[] { btnCancel, btnDelete, btnSave });
        Controls.Add(pnlButtons);

        // Enter goes through BtnSave_Click and its checks, and Escape acts as Cancel.
        AcceptButton = btnSave;
        CancelButton = btnCancel;

        ResumeLayout(false);
    }

    /// <summary>
    /// A right-aligned caption that fills its cell, so its text lines up against the control beside
    /// it.
    /// </summary>
    internal static Label FieldLabel(string t) => new() { Text = t, TextAlign = ContentAlignment.MiddleRight, Dock = DockStyle.Fill };

    /// <summary>
    /// Text and combo values go through SetText and dates go through SetDate, each looked up by
    /// key. Confirmation codes are turned into labels first.
    /// </summary>
    private void FillFields()
    {
        SetDate("Date",               _original.Date);
        SetText("Time",              _original.Time);
        SetText("Callsign",          _original.Callsign);
        SetText("Name",              _original.Name);
        SetText("Country",           _original.Country);
        SetText("Dxcc",              _original.Dxcc);
        SetText("Band",              _original.Band);
        SetText("Mode",              _original.Mode);
        SetText("Submode",           _original.Submode);
        SetText("Frequency",       _original.Frequency);
        SetText("FrequencyRx",       _original.FrequencyRx);
        SetText("BandRx",           _original.BandRx);
        SetText("Sent",              _original.Sent);
        SetText("Received",          _original.Received);
        SetText("Locator",          _original.Locator);
        SetText("CqZone",            _original.CqZone);
        SetText("ItuZone",           _original.ItuZone);
        SetText("State",            _original.State);
        SetText("ArrlSect",         _original.ArrlSect);
        SetText("Propagation",      _original.Propagation);
        SetText("Satellite",        _original.Satellite);
        SetText("SentExchange",      _original.SentExchange);
        SetText("ReceivedExchange",  _original.ReceivedExchange);
        SetText("Contest",          _original.Contest);
        SetText("Comment",          _original.Comment);
        SetText("MyCallsign",        _original.MyCallsign);
        SetText("MyOperator",        _original.MyOperator);
        SetText("MyLocator",        _original.MyLocator);
        SetText("MyLocation",       _original.MyLocation);
        SetText("MyArrlSect",        _original.MyArrlSect);
        SetText("PotaRef",          _original.PotaRef);
        SetText("MyPotaRef",         _original.MyPotaRef);
        SetText("WwffRef",          _original.WwffRef);
        SetText("MyWwffRef",         _original.MyWwffRef);
        SetText("SotaRef",          _original.SotaRef);
        SetText("MySotaRef",         _original.MySotaRef);
        SetText("IotaRef",          _original.IotaRef);
        SetText("MyIotaRef",         _original.MyIotaRef);
        // QslToLabel turns an unrecognised code into "". Such a value therefore shows as blank
        // and, unless it is changed, saves as "".
        SetText("QslSent",           QslToLabel(_original.QslSent));
        SetDate("QslSentDate",        _original.QslSentDate);
        SetText("QslSentVia",        _original.QslSentVia);
        SetText("QslVia",            _original.QslVia);
        SetText("QslReceived",       QslToLabel(_original.QslReceived));
        SetDate("QslReceivedDate",    _original.QslReceivedDate);
        SetText("QslReceivedVia",    _original.QslReceivedVia);
        SetText("LotwSent",          LotwToLabel(_original.LotwSent));
        SetDate("LotwSentDate",       _original.LotwSentDate);
        SetText("LotwReceived",      LotwToLabel(_original.LotwReceived));
        SetDate("LotwReceivedDate",   _original.LotwReceivedDate);
        // eQSL status is read through the LoTW mapping, so an unknown code is kept as text rather
        // than blanked.
        SetText("EqslSent",          LotwToLabel(_original.EqslSent));                         // same vocabulary as LoTW
        SetDate("EqslSentDate",       _original.EqslSentDate);
        SetText("EqslReceived",      LotwToLabel(_original.EqslReceived));                     // likewise
        SetDate("EqslReceivedDate",   _original.EqslReceivedDate);
        SetText("EqslAg",            AgToLabel(_original.EqslAg));
        // Only from here on do the QSL combos copy the user's choices into LoTW.
        _fieldsLoaded = true;
    }

    /// <summary>
    /// An unregistered key gives "". A combo gives its selected item, or "" if nothing is selected.
    /// A picker gives yyyy-MM-dd when checked and "" when not. A text box gives its trimmed text,
    /// and uppercase boxes are also uppercased, so " k1abc " reads as "K1ABC".
    /// </summary>
    private string GetField(string key)
    {
        if (!_fields.TryGetValue(key, out var ctrl)) return "";
        return ctrl switch
        {
            ComboBox cb       => cb.SelectedItem?.ToString() ?? "",
            DateTimePicker dtp => dtp.Checked ? dtp.Value.ToString("yyyy-MM-dd") : "",
            TextBox tb        => tb.CharacterCasing == CharacterCasing.Upper
                                     ? tb.Text.Trim().ToUpperInvariant()
                                     : tb.Text.Trim(),
            _                 => ""
        };
    }

    /// <summary>
    /// The first missing required or mis-formatted field, as its control and a reason; null when
    /// every field passes.
    /// </summary>
    internal (Control control, string reason)? FormatCheck()
    {
        // The required fields are checked first, then Formats in array order. Only the first
        // failure is returned, so the user sees one message at a time. An unchecked Date picker
        // reads as "" and fails here.
        foreach (var (key, label) in new[] { ("Date", "Date"), ("Callsign", "Callsign") })
        {
            if (GetField(key).Length == 0) return (_fields[key], $"{label} is required.");
        }
        foreach (var (key, label, kind) in Formats)
        {
            // A null result from QsoFormat.Problem means the value passed. Otherwise the text is
            // used as the message to show.
            var why = QsoFormat.Problem(kind, label, GetField(key));
            if (why != null) return (_fields[key], why);
        }
        return null;
    }

    /// <summary>The field's value cleaned according to its format kind.</summary>
    private string Cleaned(string key) =>
        QsoFormat.Clean(Formats.First(f => f.key == key).kind, GetField(key));

    /// <summary>
    /// The fields checked on save, each with the label used in messages and its format kind.
    /// </summary>
    private static readonly (string key, string label, QsoFormat.Kind kind)[] Formats =
    {
        ("Date",             "Date",       QsoFormat.Kind.Date),
        ("Time",             "Time",       QsoFormat.Kind.Time),
        ("Callsign",         "Callsign",   QsoFormat.Kind.Callsign),
        ("Dxcc",             "DXCC code",  QsoFormat.Kind.Dxcc),
        ("Frequency",        "Frequency",  QsoFormat.Kind.Frequency),
        ("BandRx",          "Band RX",    QsoFormat.Kind.BandRx),
        ("FrequencyRx",      "Freq RX",    QsoFormat.Kind.Frequency),
        ("Sent",             "Sent",       QsoFormat.Kind.Rst),
        ("Received",         "Received",   QsoFormat.Kind.Rst),
        ("Locator",         "Locator",    QsoFormat.Kind.Locator),
        ("CqZone",           "CQ Zone",    QsoFormat.Kind.CqZone),
        ("ItuZone",          "ITU Zone",   QsoFormat.Kind.ItuZone),
        ("Propagation",      "Propagation", QsoFormat.Kind.Propagation),
        ("MyCallsign",        "Station Callsign", QsoFormat.Kind.Callsign),
        ("MyOperator",        "Operator Callsign", QsoFormat.Kind.Operator),
        ("MyLocator",        "Station Locator", QsoFormat.Kind.Locator),
    };

    /// <summary>
    /// Saves only after every check passes. Otherwise it leaves the dialog open.
    /// </summary>
    private void BtnSave_Click(object? sender, EventArgs e)
    {
        var problem = FormatCheck();
        // The pattern matches only when FormatCheck returned a problem. The message is shown and
        // focus moves to the failing control so the user can correct it at once.
        if (problem is (var control, var reason))
        {
            MessageBox.Show(this, reason, "Edit QSO",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            control.Focus();
            return;
        }

        // A new record is built instead of changing _original. Frequency, FrequencyRx, BandRx and
        // Propagation pass through Cleaned, which finds the key in Formats with First, so any key
        // given to Cleaned needs an entry there. LoTW and eQSL labels go through LotwToCode and
        // then ConfirmCode, so "Queued" is saved as "Q" and blank as "".
        Result = new QsoRecord
        {
            Date              = GetField("Date"),
            Time              = GetField("Time"),
            Callsign          = GetField("Callsign").ToUpper(),
            Name              = GetField("Name"),
            Country           = GetField("Country"),
            Dxcc              = GetField("Dxcc"),
            Band              = GetField("Band"),
            Mode              = GetField("Mode"),
            Submode           = GetField("Submode"),
            Frequency         = Cleaned("Frequency"),
            FrequencyRx       = Cleaned("FrequencyRx"),
            BandRx            = Cleaned("BandRx"),
            Sent              = GetField("Sent"),
            Received          = GetField("Received"),
            Locator           = GetField("Locator"),
            CqZone            = GetField("CqZone"),
            ItuZone           = GetField("ItuZone"),
            State             = GetField("State"),
            ArrlSect          = GetField("ArrlSect"),
            Propagation       = Cleaned("Propagation"),
            Satellite         = GetField("Satellite"),
            SentExchange      = GetField("SentExchange"),
            ReceivedExchange  = GetField("ReceivedExchange"),
            Contest           = GetField("Contest"),
            Comment           = GetField("Comment"),
            MyCallsign        = GetField("MyCallsign"),
            MyOperator        = GetField("MyOperator"),
            MyLocator         = GetField("MyLocator"),
            MyLocation        = GetField("MyLocation"),
            MyArrlSect        = GetField("MyArrlSect"),
            QslSent           = QslToCode(GetField("QslSent")),
            QslSentDate       = GetField("QslSentDate"),
            QslSentVia        = GetField("QslSentVia"),
            QslVia            = GetField("QslVia"),
            QslReceived       = QslToCode(GetField("QslReceived")),
            QslReceivedDate   = GetField("QslReceivedDate"),
            QslReceivedVia    = GetField("QslReceivedVia"),
            LotwSent          = ConfirmCode(LotwToCode(GetField("LotwSent"))),
            LotwSentDate      = GetField("LotwSentDate"),
            LotwReceived      = ConfirmCode(LotwToCode(GetField("LotwReceived"))),
            LotwReceivedDate  = GetField("LotwReceivedDate"),
            EqslSent          = ConfirmCode(LotwToCode(GetField("EqslSent"))),
            EqslSentDate      = GetField("EqslSentDate"),
            EqslReceived      = ConfirmCode(LotwToCode(GetField("EqslReceived"))),
            EqslReceivedDate  = GetField("EqslReceivedDate"),
            EqslAg            = AgToCode(GetField("EqslAg")),
            PotaRef           = Refs.Join(GetField("PotaRef")),
            MyPotaRef         = Refs.Join(GetField("MyPotaRef")),
            WwffRef           = Refs.Join(GetField("WwffRef")),
            MyWwffRef         = Refs.Join(GetField("MyWwffRef")),
            SotaRef           = Refs.Join(GetField("SotaRef")),
            MySotaRef         = Refs.Join(GetField("MySotaRef")),
            IotaRef           = Refs.Join(GetField("IotaRef")),
            MyIotaRef         = Refs.Join(GetField("MyIotaRef")),
            // Not editable here, but carried over unchanged so a save does not reset them.
            QslQueued         = _original.QslQueued,
            QslQueuePrinted   = _original.QslQueuePrinted,
            Transmitter       = _original.Transmitter,
            StationName       = _original.StationName,
            RadioNr           = _original.RadioNr,
            Uid               = _original.Uid
        };
        // Setting DialogResult on the modal form closes it, and the caller then reads Result.
        DialogResult = DialogResult.OK;
    }

    /// <summary>
    /// Deleting is left to the caller. This only returns Abort with Result still null. Answering No
    /// keeps the form open.
    /// </summary>
    private void BtnDelete_Click(object? sender, EventArgs e)
    {
        var r = MessageBox.Show(this, "Delete this QSO?", "Confirm",
                                MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
        if (r == DialogResult.Yes)
            DialogResult = DialogResult.Abort;
    }

    /// <summary>
    /// Keys that are not registered are ignored. Pickers are skipped, so dates must go through
    /// SetDate.
    /// </summary>
    private void SetText(string key, string value)
    {
        if (!_fields.TryGetValue(key, out var ctrl)) return;
        if (ctrl is ComboBox cb)
        {
            var v = value ?? "";
            // A stored value missing from a DropDownList combo is appended so it can be selected
            // and saved unchanged. An empty value is never added and selects the blank entry where
            // the list has one.
            if (v.Length > 0 && !cb.Items.Contains(v)) cb.Items.Add(v);
            cb.SelectedItem = v;
        }
        else if (ctrl is TextBox tb) tb.Text = value ?? "";
    }

    /// <summary>
    /// The value is parsed with DateTime.TryParse, so a stored yyyy-MM-dd value loads. An empty
    /// value, an unparsable one, or one outside the picker's range leaves the picker unchecked, and
    /// it then saves as "".
    /// </summary>
    private void SetDate(string key, string value)
    {
        if (!_fields.TryGetValue(key, out var ctrl) || ctrl is not DateTimePicker dtp) return;
        // The MinDate/MaxDate check is needed because assigning Value outside the picker's range
        // throws ArgumentOutOfRangeException.
        if (!string.IsNullOrEmpty(value)
            && DateTime.TryParse(value, out var dt)
            && dt >= dtp.MinDate && dt <= dtp.MaxDate)
        {
            dtp.Checked = true;
            dtp.Value   = dt;
        }
        else
        {
            // Only Checked is set. The picker keeps whatever Value it had, which GetField ignores
            // while it is unchecked.
            dtp.Checked = false;
        }
    }
}
