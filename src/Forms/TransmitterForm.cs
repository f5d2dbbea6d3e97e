using ShackAssistant.Helpers;

namespace ShackAssistant.Forms;

/// <summary>
/// Asks which transmitter this station is, for a contest whose category numbers them (Cabrillo's
/// transmitter column). The answer is kept in the settings and stamped on each QSO.
/// </summary>
public sealed class TransmitterForm : Form
{
    private readonly ComboBox _cboTx;

    public string Transmitter => _cboTx.Text.Trim();

    public TransmitterForm(ContestProfile contest, string current)
    {
        Text = UITheme.WindowTitle("Transmitter");
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(360, 130);
        Font = new Font("Arial", 9f);
        var two = (contest.CatOperator ?? "").Trim().Equals("MULTI-TWO", StringComparison.OrdinalIgnoreCase)
            || (contest.CatTransmitter ?? "").Trim().Equals("TWO", StringComparison.OrdinalIgnoreCase);
        var lbl = new Label
        {
            Left = 10, Top = 10, Width = 340, Height = 44,
            Text = $"{contest.Name} ({contest.CatOperator}, {contest.CatTransmitter}) numbers its transmitters. "
                + "Which one is this station? Every station on the network needs its own.",
        };
        _cboTx = new ComboBox { Left = 10, Top = 60, Width = 120, DropDownStyle = two ? ComboBoxStyle.DropDownList : ComboBoxStyle.DropDown };
        _cboTx.Items.AddRange(two ? new object[] { "0", "1" } : new object[] { "0", "1", "2", "3", "4", "5", "6", "7" });
        _cboTx.Text = current.Length > 0 ? current : "0";
        if (two && _cboTx.SelectedIndex < 0) _cboTx.SelectedIndex = 0;
        var ok = new Button { Text = "OK", Left = 190, Top = 95, Width = 75, DialogResult = DialogResult.OK };
        var cancel = new Button { Text = "Later", Left = 275, Top = 95, Width = 75, DialogResult = DialogResult.Cancel };
        AcceptButton = ok;
        CancelButton = cancel;
        Controls.AddRange([lbl, _cboTx, ok, cancel]);
        UITheme.Apply(this);
    }

    /// <summary>Asks for the transmitter number when the contest numbers them and none is set yet, or always when <paramref name="force"/>.</summary>
    public static void Ensure(IWin32Window? owner, ContestProfile? contest, AppSettings settings, bool force = false)
    {
        if (contest is null || !TransmitterRule.Applies(contest)) return;
        if (!force && settings.Transmitter.Length > 0) return;
        using var form = new TransmitterForm(contest, settings.Transmitter);
        if (form.ShowDialog(owner) != DialogResult.OK || form.Transmitter.Length == 0) return;
        settings.Transmitter = form.Transmitter;
        settings.Save();
    }
}
