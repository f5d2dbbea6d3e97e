/*
 * Runs a dialog that lists the contest definition files in the settings' folder, shows the report
 * of the one picked, and collects the entry's category. Choosing a file runs Pick, which loads it
 * into _picked; closing with OK runs Take, which copies that definition and the category boxes
 * into Contest. When a profile is passed in, the list is disabled and that profile's file is only
 * preselected for its report. In that case the update button asks QsosInLog how many QSOs are
 * affected and leaves the rule change itself to the Updated callback.
 */
using ShackAssistant.Helpers;

namespace ShackAssistant.Forms;

/// <summary>
/// Picks the contest of a new contest logbook from the definitions (.ctd) in the contest folder, with
/// the entry's category; or shows and edits the contest of the logbook that is open.
/// </summary>
public sealed class NewContestLogForm : Form
{
    private readonly AppSettings _settings;
    private readonly ContestProfile? _editing;
    private readonly ListBox _lstFiles;
    private readonly TextBox _txtReport;
    private readonly ComboBox _cboOperator, _cboTransmitter, _cboPower, _cboAssisted, _cboMode;
    private readonly TextBox _txtOperators;
    private readonly Button _btnUpdate;
    /// <summary>
    /// The last definition that loaded without error; null when nothing is selected or the load
    /// failed, and then Take copies no definition fields.
    /// </summary>
    private CtdFile? _picked;

    /// <summary>The contest chosen (Name is blank when no definition was picked).</summary>
    public ContestProfile Contest { get; private set; } = new() { Name = "" };

    /// <summary>How many QSOs the open logbook holds, so updating its rules can say what it touches.</summary>
    public Func<int>? QsosInLog { get; set; }

    /// <summary>Takes the definition file's rules into the open logbook; false when it could not.</summary>
    public Func<bool>? Updated { get; set; }

    public NewContestLogForm(AppSettings settings, ContestProfile? profile = null)
    {
        _settings = settings;
        _editing = profile;
        Text = UITheme.WindowTitle(profile is null ? "New contest logbook" : "Contest");
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(640, 460);
        MinimumSize = new Size(520, 380);
        Font = new Font("Arial", 9f);

        // Disabled when editing, so the logbook's definition cannot be swapped here; FillFiles
        // still selects its file so its report shows.
        _lstFiles = new ListBox { Dock = DockStyle.Left, Width = 220, IntegralHeight = false, Enabled = profile is null };
        _txtReport = new TextBox
        {
            Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical,
            BackColor = SystemColors.Window, Font = new Font(FontFamily.GenericMonospace, 8.5f),
        };
        var cat = new TableLayoutPanel { Dock = DockStyle.Bottom, Height = 92, ColumnCount = 4, Padding = new Padding(4) };
        // Puts the label in column col and the box in col + 1, so each call fills two of the four
        // grid columns, e.g. Transmitter at col 2 takes columns 2 and 3.
        ComboBox Combo(string label, string[] items, int col, int row)
        {
            var c = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 150 };
            c.Items.AddRange(items);
            cat.Controls.Add(new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left }, col, row);
            cat.Controls.Add(c, col + 1, row);
            return c;
        }
        _cboOperator = Combo("Operator", CosScore.OperatorCats, 0, 0);
        _cboTransmitter = Combo("Transmitter", ["ONE", "TWO", "LIMITED", "UNLIMITED", "SWL"], 2, 0);
        _cboPower = Combo("Power", CosScore.Powers, 0, 1);
        _cboAssisted = Combo("Assisted", CosScore.Assisteds, 2, 1);
        _cboMode = Combo("Mode", ["MIXED", "CW", "SSB", "RTTY", "FM", "DIGI"], 0, 2);
        _txtOperators = new TextBox { Width = 150 };
        cat.Controls.Add(new Label { Text = "Operators", AutoSize = true, Anchor = AnchorStyles.Left }, 2, 2);
        cat.Controls.Add(_txtOperators, 3, 2);

        var ok = new Button { Text = "OK", Width = 80, DialogResult = DialogResult.OK };
        var cancel = new Button { Text = "Cancel", Width = 80, DialogResult = DialogResult.Cancel };
        _btnUpdate = new Button { Text = "Update from definition", Width = 170, Visible = profile is not null };
        var bottom = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 36, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(4) };
        bottom.Controls.AddRange([cancel, ok, _btnUpdate]);
        AcceptButton = ok;
        CancelButton = cancel;
        // WinForms docks from the last-added control back to the first, so the Fill box added
        // first is docked last and takes the space left by the bottom panels and the list.
        Controls.AddRange([_txtReport, _lstFiles, cat, bottom]);

        _lstFiles.SelectedIndexChanged += (_, _) => Pick(_lstFiles.SelectedItem as string);
        _btnUpdate.Click += (_, _) => UpdateFromDefinition();
        // Only an OK close runs Take, so Cancel or the close box leaves Contest and the edited
        // profile untouched.
        FormClosing += (_, e) => { if (DialogResult == DialogResult.OK) Take(); };

        // Files are filled before the boxes are set; when editing, the selection fires Pick, which
        // then skips Mode, so the profile's mode set below is kept.
        FillFiles();
        // A new logbook starts from the category values of a fresh ContestProfile.
        var have = profile ?? new ContestProfile();
        Select(_cboOperator, have.CatOperator);
        Select(_cboTransmitter, have.CatTransmitter);
        Select(_cboPower, have.CatPower);
        Select(_cboAssisted, have.CatAssisted);
        Select(_cboMode, have.CatMode);
        _txtOperators.Text = have.Operators;
        UITheme.Apply(this);
    }

    private static void Select(ComboBox box, string value)
    {
        // A null value is treated as empty; with no exact match the first item is chosen, e.g. ""
        // selects item 0, and an empty box gets -1.
        int i = box.FindStringExact((value ?? "").Trim());
        box.SelectedIndex = i >= 0 ? i : (box.Items.Count > 0 ? 0 : -1);
    }

    private void FillFiles()
    {
        var files = CtdFile.FilesIn(_settings.CtdFolder);
        _lstFiles.Items.AddRange(files.ToArray<object>());
        // Only an edited profile looks for its own file; when none of the listed files matches,
        // the report says the definition is missing.
        var want = _editing is null ? null : CtdFile.Resolve(_settings.CtdFolder, _editing.SourceFile, files);
        if (want is not null) _lstFiles.SelectedItem = want;
        else if (_editing is not null)
            _txtReport.Text = $"{_editing.Name}: its definition {_editing.SourceFile} is not in {_settings.CtdFolder}.";
        else if (files.Count == 0)
            _txtReport.Text = $"There are no contest definitions (.ctd) in {_settings.CtdFolder} yet.";
    }

    private void Pick(string? relative)
    {
        // Cleared first so an empty selection or a failed load leaves no stale definition for
        // Take.
        _picked = null;
        if (relative is null) return;
        try
        {
            _picked = CtdFile.Load(Path.Combine(_settings.CtdFolder, relative));
            // Every line ending is made \n and then the platform newline, so the multiline box
            // breaks lines whatever endings the report uses.
            _txtReport.Text = _picked.Report().Replace("\r\n", "\n").Replace("\n", Environment.NewLine);
            // Only a new logbook takes the definition's mode; an empty mode keeps the user's
            // choice.
            if (_picked.Mode.Length > 0 && _editing is null) Select(_cboMode, _picked.Mode);
        }
        catch (Exception ex)
        {
            // A read error goes to the report pane instead of being thrown; _picked stays null.
            _txtReport.Text = $"{relative} could not be read: {ex.Message}";
        }
    }

    /// <summary>The logbook's contest from the picked definition and the category boxes.</summary>
    private void Take()
    {
        // When editing, the passed profile is changed in place; otherwise the Contest default is
        // filled.
        var c = _editing ?? Contest;
        if (_editing is null && _picked is not null)
        {
            c.Name = _picked.Id;
            c.CabrilloName = _picked.CabrilloName;
            c.ContestMode = _picked.Mode;
            // SelectedItem is the relative path that loaded _picked, so it is not null here.
            c.SourceFile = (string)_lstFiles.SelectedItem!;
            c.SourceRevision = _picked.Revision;
            // An empty template keeps the profile's existing send template.
            if (_picked.SendTemplate.Length > 0) c.SendTemplate = _picked.SendTemplate;
            ContestState.TakeInDefinition(c, _picked);
        }
        // For drop-down lists Text is the selected item, or empty when the index is -1.
        c.CatOperator = _cboOperator.Text;
        c.CatTransmitter = _cboTransmitter.Text;
        c.CatPower = _cboPower.Text;
        c.CatAssisted = _cboAssisted.Text;
        c.CatMode = _cboMode.Text;
        c.Operators = _txtOperators.Text.Trim();
        Contest = c;
    }

    private void UpdateFromDefinition()
    {
        // Without a callback the count is 0 and no confirmation is asked.
        int qsos = QsosInLog?.Invoke() ?? 0;
        if (qsos > 0 && MessageBox.Show(this,
                $"The logbook's rules are replaced by the definition file's, and its {qsos} QSO(s) are scored by them. Go on?",
                "Contest", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            return;
        // A missing Updated callback counts as failure and gives the warning.
        bool done = Updated?.Invoke() ?? false;
        MessageBox.Show(this, done ? "The contest now follows its definition file." : "There is no definition file to take the rules from.",
            "Contest", MessageBoxButtons.OK, done ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
    }
}
