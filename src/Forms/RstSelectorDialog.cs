using ShackAssistant.Helpers;

namespace ShackAssistant.Forms;

/// <summary>
/// Picks a signal report from the offered list; the report already in the entry box is selected
/// at the start. A double-click or OK takes the selected one.
/// </summary>
internal sealed class RstSelectorDialog : Form
{
    private readonly ListBox _list;

    /// <summary>The chosen report, or the one the dialog was opened with.</summary>
    public string SelectedValue => _list.SelectedItem?.ToString() ?? _current;

    private readonly string _current;

    public RstSelectorDialog(IEnumerable<string> options, string current)
    {
        _current = (current ?? "").Trim();
        AutoScaleDimensions = new SizeF(96F, 96F);
        AutoScaleMode = AutoScaleMode.Dpi;
        Text = "RST";
        Icon = UITheme.AppIcon;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        Font = new Font("Arial", 10F);
        ClientSize = new Size(200, 300);

        _list = new ListBox { Left = 10, Top = 10, Width = 180, Height = 240, IntegralHeight = false };
        foreach (var o in options) _list.Items.Add(o);
        _list.SelectedItem = _list.Items.Cast<string>().FirstOrDefault(o => o.Equals(_current, StringComparison.OrdinalIgnoreCase));
        _list.DoubleClick += (_, _) => { if (_list.SelectedItem != null) DialogResult = DialogResult.OK; };
        Controls.Add(_list);

        var ok = new Button { Text = "OK", Left = 10, Top = 260, Width = 86, Height = 28, DialogResult = DialogResult.OK };
        var cancel = new Button { Text = "Cancel", Left = 104, Top = 260, Width = 86, Height = 28, DialogResult = DialogResult.Cancel };
        Controls.AddRange(new Control[] { ok, cancel });
        AcceptButton = ok;
        CancelButton = cancel;
    }
}
