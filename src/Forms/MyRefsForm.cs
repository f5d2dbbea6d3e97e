using ShackAssistant.Helpers;

namespace ShackAssistant.Forms;

/// <summary>
/// My Refs: the references this station is activating, per program (POTA, WWFF, SOTA, IOTA), and
/// whether the QSO locator follows the reference. A reference goes on only when it is shaped like
/// one ("K-1234", "G/LD-001") and, where the program's list is loaded, the list holds it; a bare
/// number is read among the prefixes of the station's own country. What passes is written back in
/// the list's own spelling.
/// </summary>
internal sealed class MyRefsForm : Form
{
    private readonly Dictionary<RefProgram, TextBox> _boxes = new();
    private readonly Dictionary<RefProgram, Label> _names = new();
    private readonly CheckBox _useGrid;
    private readonly Label _problem;
    private readonly int _entity;

    /// <summary>The references per program, as comma lists; "" switches a program off.</summary>
    public IReadOnlyDictionary<RefProgram, string> Result { get; private set; } = new Dictionary<RefProgram, string>();
    /// <summary>Clear was pressed: every program off, and the home locator back.</summary>
    public bool Cleared { get; private set; }
    public bool UseParkLocator => _useGrid.Checked;

    public MyRefsForm(IReadOnlyDictionary<RefProgram, List<string>> active, string call, int entity, string country,
                      bool grid, string stationLocator)
    {
        _entity = entity;
        AutoScaleDimensions = new SizeF(96F, 96F);
        AutoScaleMode = AutoScaleMode.Dpi;
        Text = "My Refs" + (call.Length > 0 ? " - " + call : "");
        Icon = UITheme.AppIcon;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        Font = new Font("Arial", 10F);
        ClientSize = new Size(520, 300);

        Controls.Add(new Label
        {
            Left = 12, Top = 10, Width = 496, Height = 36, AutoSize = false,
            Text = "What you are activating goes on every QSO. A number alone is read as a reference of "
                   + (country.Length > 0 ? country : "your country") + ".",
        });
        int y = 52;
        foreach (var p in new[] { RefProgram.Pota, RefProgram.Wwff, RefProgram.Sota, RefProgram.Iota })
        {
            Controls.Add(new Label { Text = MyRefs.ProgramName(p) + ":", Left = 12, Top = y + 3, Width = 60 });
            var box = new TextBox { Left = 76, Top = y, Width = 160, CharacterCasing = CharacterCasing.Upper,
                                    Text = string.Join(",", active.TryGetValue(p, out var l) ? l : new List<string>()) };
            var name = new Label { Left = 244, Top = y + 3, Width = 264, Height = 20, AutoSize = false, AutoEllipsis = true, ForeColor = SystemColors.GrayText };
            box.TextChanged += (_, _) => name.Text = "";
            _boxes[p] = box;
            _names[p] = name;
            Controls.AddRange(new Control[] { box, name });
            y += 30;
        }
        _useGrid = new CheckBox
        {
            Left = 12, Top = y + 4, Width = 496, Checked = grid,
            Text = "Log the reference's locator" + (stationLocator.Length > 0 ? " instead of " + stationLocator : ""),
        };
        _problem = new Label { Left = 12, Top = y + 32, Width = 496, Height = 36, AutoSize = false, ForeColor = Color.Firebrick };
        Controls.AddRange(new Control[] { _useGrid, _problem });

        var ok = new Button { Text = "OK", Left = 236, Top = 262, Width = 86, Height = 28 };
        var clear = new Button { Text = "Clear", Left = 328, Top = 262, Width = 86, Height = 28 };
        var cancel = new Button { Text = "Cancel", Left = 420, Top = 262, Width = 88, Height = 28, DialogResult = DialogResult.Cancel };
        ok.Click += (_, _) => Accept();
        clear.Click += (_, _) => { Cleared = true; Result = new Dictionary<RefProgram, string>(); DialogResult = DialogResult.OK; };
        Controls.AddRange(new Control[] { ok, clear, cancel });
        AcceptButton = ok;
        CancelButton = cancel;
    }

    /// <summary>
    /// Checks every reference typed; the first that does not pass keeps the dialog open with the
    /// reason. Otherwise the references, in the list's spelling, are the result.
    /// </summary>
    internal bool Accept()
    {
        var result = new Dictionary<RefProgram, string>();
        foreach (var (p, box) in _boxes)
        {
            var kept = new List<string>();
            foreach (var typed in Refs.Split(box.Text))
            {
                string? why = Check(p, typed, out string reference, out string name);
                if (why != null) { _problem.Text = why; box.Focus(); return false; }
                kept.Add(reference);
                _names[p].Text = name;
            }
            result[p] = string.Join(",", kept);
        }
        _problem.Text = "";
        Result = result;
        DialogResult = DialogResult.OK;
        return true;
    }

    private string? Check(RefProgram p, string typed, out string reference, out string name)
    {
        reference = typed;
        name = "";
        if (RefLists.Get(p) != null)
        {
            var e = RefLists.Resolve(p, typed, _entity);
            if (e == null) return $"{typed} is not in the {MyRefs.ProgramName(p)} list.";
            reference = e.Ref;
            name = e.Name;
            return null;
        }
        // Without a list only the shape can be checked.
        return RefLists.SplitRef(typed) == null
            ? $"{typed} is not a {MyRefs.ProgramName(p)} reference - e.g. K-1234, ON-00123, G/LD-001 or EU-005."
            : null;
    }
}
