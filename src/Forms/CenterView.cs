using System.Drawing;
using System.Windows.Forms;
using ShackAssistant.Helpers;

namespace ShackAssistant.Forms;

/// <summary>
/// Asks for the frequency to centre the scope on, starting from the one given; typed as the
/// Memory Manager takes it (MHz with a point, kHz, or with a unit).
/// </summary>
internal sealed class CenterView : Form
{
    private readonly TextBox _txt = new() { Left = 12, Top = 12, Width = 200 };

    private CenterView(long hz)
    {
        Text = "Centre the scope";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(224, 76);
        _txt.Text = hz > 0 ? MemoryBook.FormatMHz(hz) : "";
        var ok = new Button { Text = "OK", Left = 56, Top = 44, Width = 75, DialogResult = DialogResult.OK };
        var cancel = new Button { Text = "Cancel", Left = 137, Top = 44, Width = 75, DialogResult = DialogResult.Cancel };
        Controls.AddRange(new Control[] { _txt, ok, cancel });
        AcceptButton = ok;
        CancelButton = cancel;
        UITheme.Apply(this);
    }

    /// <summary>The frequency chosen, Hz; null when the dialog is cancelled or the text is no frequency.</summary>
    public static long? Ask(IWin32Window owner, long hz)
    {
        using var f = new CenterView(hz);
        return f.ShowDialog(owner) == DialogResult.OK && MemoryBook.TryParseFrequency(f._txt.Text, out long chosen) ? chosen : null;
    }
}
