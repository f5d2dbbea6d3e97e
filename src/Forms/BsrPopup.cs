/*
 * Builds a small topmost dialogue with a question icon beside the message and a row of buttons
 * spanning both columns underneath. Without a resend action it offers only OK; with one it adds
 * Resend, which closes the form and then runs the action. ShowOver lays the form out first so its
 * auto-size is known, then places it over the owner inside that screen's working area.
 */
using System.Drawing;
using System.Media;
using System.Windows.Forms;

namespace ShackAssistant.Forms;

/// <summary>A small always-on-top question dialogue for a BSR request: the message with an OK button, or with
/// Cancel and Resend when there is something to send again.</summary>
internal sealed class BsrPopup : Form {
    public BsrPopup(string text, Action? resend) {
        base.SuspendLayout();
        AutoScaleDimensions = new SizeF(96F, 96F);
        AutoScaleMode = AutoScaleMode.Dpi;
        Text = "BSR request";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MinimizeBox = false; MaximizeBox = false; ShowIcon = false; ShowInTaskbar = false; TopMost = true;
        // Manual, so the Location computed in ShowOver is the one used.
        StartPosition = FormStartPosition.Manual;
        Font = new Font("Segoe UI", 9.75F);
        AutoSize = true; AutoSizeMode = AutoSizeMode.GrowAndShrink;
        Padding = new Padding(12);
        var layout = new TableLayoutPanel {
            AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
            ColumnCount = 2, RowCount = 2, Dock = DockStyle.Fill
        };
        var picture = new PictureBox {
            Image = SystemIcons.Question.ToBitmap(),
            SizeMode = PictureBoxSizeMode.AutoSize,
            Margin = new Padding(0, 0, 12, 0)
        };
        layout.Controls.Add(picture, 0, 0);
        layout.Controls.Add(new Label {
            Text = text, AutoSize = true, MaximumSize = new Size(380, 0),
            Margin = new Padding(0, 6, 0, 16)
        }, 1, 0);
        // Right-to-left flow puts the first button added at the far right and Resend to its left.
        var buttons = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Anchor = AnchorStyles.Right, Margin = Padding.Empty };
        Button Btn(string s) => new() {
            Text = s, AutoSize = true, MinimumSize = new Size(88, 28), Margin = new Padding(8, 0, 0, 0)
        };
        // Closes without calling resend; as CancelButton it also answers Escape.
        var cancel = Btn(resend is null ? "OK" : "Cancel");
        cancel.Click += (_, _) => Close();
        buttons.Controls.Add(cancel);
        CancelButton = cancel;
        if (resend is not null) {
            var resendButton = Btn("Resend");
            resendButton.Click += (_, _) => { Close(); resend(); };
            buttons.Controls.Add(resendButton);
            AcceptButton = resendButton;
        } else AcceptButton = cancel;
        layout.Controls.Add(buttons, 0, 1);
        layout.SetColumnSpan(buttons, 2);
        Controls.Add(layout);
        base.ResumeLayout(false);
        base.PerformLayout();
        // Beeps, then focuses the accept button: Resend when present, otherwise OK.
        Shown += (_, _) => { SystemSounds.Question.Play(); (AcceptButton as Control)?.Focus(); };
    }

    public void ShowOver(Form over) {
        // laid out before it is shown, so the size is known and the form opens centred over the owner
        CreateControl();
        base.PerformLayout();
        var host = over.Bounds;
        var work = Screen.FromControl(over).WorkingArea;
        // Centred across, a third of the way down. Example: owner at (100,100) sized 800x600,
        // popup 400x150, gives (300,250). Math.Max keeps each upper bound at or above the lower
        // one when the popup is bigger than the working area, since Math.Clamp throws otherwise.
        Location = new Point(
            Math.Clamp(host.Left + (host.Width - Width) / 2, work.Left, Math.Max(work.Left, work.Right - Width)),
            Math.Clamp(host.Top + (host.Height - Height) / 3, work.Top, Math.Max(work.Top, work.Bottom - Height)));
        Show(over);
        Activate();
    }
}
