/*
 * A fixed-size dialog that warns, for the mode name it is given, that an audio keying mode needs
 * the TX drive held below the point where the rig's ALC acts. The caller reads the check box
 * through DoNotShowAgain to decide whether to show it again.
 */
using System.Drawing;
using System.Windows.Forms;
using ShackAssistant.Helpers;

namespace ShackAssistant.Forms;

/// <summary>Shown once on switching Mode Master into an audio keying mode: the drive must stay
/// below the point where the rig's ALC acts, or the signal splatters.</summary>
public sealed class AlcNoticeForm : Form
{
    /// <summary>
    /// This is the only state the dialog keeps, and DoNotShowAgain reports its Checked value.
    /// </summary>
    private readonly CheckBox _again = new() { Text = "Don't show this again", AutoSize = true };

    public AlcNoticeForm(string mode)
    {
        Text = UITheme.WindowTitle(mode);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Anchor = AnchorStyles.Right };
        var t = new TableLayoutPanel { AutoSize = true, ColumnCount = 1, Padding = new Padding(12) };
        // A MaximumSize of 420 wide and 0 high makes the auto-sized label wrap at 420 pixels and
        // grow as tall as the text needs.
        t.Controls.Add(new Label
        {
            AutoSize = true,
            MaximumSize = new Size(420, 0),
            Text = $"{mode} sends its signal as audio through the sound card.\n\n"
                + "Set the drive with TUNE: turn the TX drive up until the rig gives the power you want, "
                + "and keep it below the point where the rig's ALC starts to move. Past it the signal "
                + "is distorted and spreads over the neighbours.",
        });
        t.Controls.Add(_again);
        t.Controls.Add(ok);
        Controls.Add(t);
        // AcceptButton lets Enter close the dialog through the OK button's DialogResult.
        AcceptButton = ok;
    }

    public bool DoNotShowAgain => _again.Checked;
}
