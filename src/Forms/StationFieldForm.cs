using ShackAssistant.Helpers;

namespace ShackAssistant.Forms;

/// <summary>
/// Edits one My Station text field (locator, location): one box, and the caller's check run on
/// OK. A check that answers with a reason keeps the dialog open and shows the reason.
/// </summary>
internal sealed class StationFieldForm : Form
{
    private readonly TextBox _box;
    private readonly Label _problem;
    private readonly bool _upper;
    private readonly Func<string, string?> _check;

    /// <summary>The trimmed text that passed the check.</summary>
    public string Value { get; private set; } = "";

    public StationFieldForm(string caption, string current, int maxLength, bool upper, Func<string, string?> check)
    {
        _upper = upper;
        _check = check;
        AutoScaleDimensions = new SizeF(96F, 96F);
        AutoScaleMode = AutoScaleMode.Dpi;
        Text = caption;
        Icon = UITheme.AppIcon;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        Font = new Font("Arial", 10F);
        ClientSize = new Size(420, 120);

        Controls.Add(new Label { Text = caption + ":", Left = 12, Top = 15, Width = 130, Height = 24, AutoSize = false });
        _box = new TextBox
        {
            Left = 146, Top = 12, Width = 262, MaxLength = maxLength, Text = current ?? "",
            CharacterCasing = upper ? CharacterCasing.Upper : CharacterCasing.Normal,
        };
        Controls.Add(_box);
        _problem = new Label { Left = 146, Top = 42, Width = 262, Height = 36, ForeColor = Color.Firebrick, AutoSize = false };
        Controls.Add(_problem);

        var ok = new Button { Text = "OK", Left = 232, Top = 82, Width = 84, Height = 28 };
        var cancel = new Button { Text = "Cancel", Left = 324, Top = 82, Width = 84, Height = 28, DialogResult = DialogResult.Cancel };
        ok.Click += (_, _) => Accept();
        Controls.AddRange(new Control[] { ok, cancel });
        AcceptButton = ok;
        CancelButton = cancel;
    }

    /// <summary>Runs the caller's check; only a value it has no complaint about closes with OK.</summary>
    internal bool Accept()
    {
        string v = _box.Text.Trim();
        if (_upper) v = v.ToUpperInvariant();
        string? why = _check(v);
        _problem.Text = why ?? "";
        if (why != null) { _box.Focus(); return false; }
        Value = v;
        DialogResult = DialogResult.OK;
        return true;
    }
}
