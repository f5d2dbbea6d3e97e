using System;
using System.Drawing;
using System.Windows.Forms;
using System.Media;

namespace ShackAssistant;

// Modal dark replacement for MessageBox.Show, using the framework's icon and
// button vocabulary. With an owner the dialog centers on its parent; without
// one it centers on the screen and shows in the taskbar.
internal sealed class DarkMessageForm : Form
{
    public DarkMessageForm(IWin32Window? owner, string text, string caption,
        MessageBoxButtons buttons, MessageBoxIcon icon,
        MessageBoxDefaultButton def)
    {
        AutoScaleMode = AutoScaleMode.None;          // manual px
        Text = caption;
        // Falls back to the inherited font if the system message-box font is null.
        Font = SystemFonts.MessageBoxFont ?? Font;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        ShowIcon = false;
        ShowInTaskbar = owner is null;
        StartPosition = owner is null ? FormStartPosition.CenterScreen
                                      : FormStartPosition.CenterParent;

        // Scales a 96-DPI pixel count to the window's DPI, truncating; at 144 DPI, Dpi(16) = 24.
        int Dpi(int px) => (int)(DeviceDpi / 96f * px);

        // ---- icon + message
        var iconImage = IconOf(icon);
        int textLeft = Dpi(16);
        if (iconImage is not null)
        {
            Controls.Add(new PictureBox { Image = iconImage.ToBitmap(), SizeMode = PictureBoxSizeMode.Zoom,
                        Bounds = new Rectangle(Dpi(16), Dpi(16), Dpi(32), Dpi(32)) });
            // With an icon, the text starts right of the 32-pixel icon plus margins; without one
            // it starts at the left margin.
            textLeft = Dpi(60);
        }
        var workArea = Screen.FromPoint(Cursor.Position).WorkingArea;
        // Caps the wrap width at Dpi(480), narrowed further so text and margins fit the working
        // area of the screen under the cursor.
        int maxW = Math.Min(Dpi(480), workArea.Width - textLeft - Dpi(60));
        // A zero height lets the measured height grow with the wrapped lines; NoPrefix matches
        // UseMnemonic = false so '&' shows literally.
        var measured = TextRenderer.MeasureText(text ?? "", Font,
            new Size(maxW, 0), TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix);
        Controls.Add(new Label { Text = text ?? "", UseMnemonic = false, AutoSize = false,
            Bounds = new Rectangle(textLeft, Dpi(16), measured.Width + Dpi(4), measured.Height + Dpi(4)) });

        // ---- button bar (dark panel)
        var keys = Keys(buttons);
        int btnW = Dpi(84), btnH = Dpi(26), gap = Dpi(8);
        int barH = btnH + Dpi(20);
        // Content height is the taller of the label and the icon, plus a Dpi(32) margin.
        int contentH = Math.Max(measured.Height + Dpi(4), iconImage is not null ? Dpi(32) : 0) + Dpi(32);
        // Width fits the wider of the text and the button row; at 96 DPI three buttons need
        // 3*(84+8)+24 = 300.
        int width = Math.Max(textLeft + measured.Width + Dpi(24),
            keys.Length * (btnW + gap) + Dpi(24));
        ClientSize = new Size(width, contentH + barH);
        var bar = new Panel { Dock = DockStyle.Bottom, Height = barH,
            BackColor = Color.FromArgb(0x18, 0x18, 0x18) };
        Controls.Add(bar);
        // Right-aligns the buttons with a Dpi(12) margin; at 96 DPI, two buttons in width 300
        // start at 300-12-168-8 = 112.
        int x = width - Dpi(12) - keys.Length * btnW - (keys.Length - 1) * gap;
        Button? first = null, chosen = null;
        for (int i = 0; i < keys.Length; i++)
        {
            var b = new Button { Text = keys[i].Text, DialogResult = keys[i].Result,
                Bounds = new Rectangle(x, Dpi(10), btnW, btnH) };
            bar.Controls.Add(b);
            first ??= b;
            // The default-button values step by 0x100, so shifting by 8 gives index 0, 1 or 2; an
            // index past the last button leaves chosen null.
            if (i == (int)def >> 8) chosen = b;
            if (keys[i].Result == DialogResult.Cancel) CancelButton = b;
            x += btnW + gap;
        }
        // Enter falls back to the first button when the requested default does not exist.
        AcceptButton = chosen ?? first;
        // A single-button dialog's button also acts as cancel, which keeps such dialogs closable.
        if (keys.Length == 1) CancelButton = first;  // Alt+F4/Esc => the one OK button
        // Must come after the loop, since it depends on whether any button was made the cancel
        // button.
        _mustChoose = CancelButton is null;    // no cancel choice: forbid dismissal
        ActiveControl = chosen ?? first;

        // Once shown, play the icon's sound and focus the default button.
        Shown += (_, _) =>
        {
            Sound(icon);
            (chosen ?? first)?.Focus();
        };
    }

    private readonly bool _mustChoose;

    // Without a cancel choice, a user close (X, Alt+F4, window menu) is refused
    // until one of the buttons has been chosen.
    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // A button click sets its own result, so only user closes still at None or Cancel are
        // refused.
        if (_mustChoose && DialogResult is DialogResult.None or DialogResult.Cancel
            && e.CloseReason == CloseReason.UserClosing)
        {
            e.Cancel = true;
        }
        base.OnFormClosing(e);
    }

    // Button captions and results per MessageBoxButtons, in MessageBox order.
    private static (string Text, DialogResult Result)[] Keys(MessageBoxButtons b) =>
        b switch
        {
            MessageBoxButtons.OKCancel          => new[] { ("OK", DialogResult.OK), ("Cancel", DialogResult.Cancel) },
            MessageBoxButtons.AbortRetryIgnore  => new[] { ("&Abort", DialogResult.Abort), ("&Retry", DialogResult.Retry), ("&Ignore", DialogResult.Ignore) },
            MessageBoxButtons.YesNoCancel       => new[] { ("&Yes", DialogResult.Yes), ("&No", DialogResult.No), ("Cancel", DialogResult.Cancel) },
            MessageBoxButtons.YesNo             => new[] { ("&Yes", DialogResult.Yes), ("&No", DialogResult.No) },
            MessageBoxButtons.RetryCancel       => new[] { ("&Retry", DialogResult.Retry), ("Cancel", DialogResult.Cancel) },
            var b6 when b6 == MessageBoxButtons.CancelTryContinue => new[] { ("Cancel", DialogResult.Cancel), ("&Try Again", DialogResult.TryAgain), ("&Continue", DialogResult.Continue) },
            _                                   => new[] { ("OK", DialogResult.OK) },
        };

    // Stock system icons (framework-resolved, always present) per MessageBoxIcon.
    private static Icon? IconOf(MessageBoxIcon i) => i switch
    {
        MessageBoxIcon.Error       => SystemIcons.Error,
        MessageBoxIcon.Warning     => SystemIcons.Warning,
        MessageBoxIcon.Information => SystemIcons.Information,
        MessageBoxIcon.Question    => SystemIcons.Question,
        _ => null,
    };

    /// <summary>
    /// Plays the system sound matching the icon; any other icon, including none, plays the plain
    /// beep.
    /// </summary>
    private static void Sound(MessageBoxIcon i)
    {
        switch (i)
        {
            case MessageBoxIcon.Error:       SystemSounds.Hand.Play();        break;
            case MessageBoxIcon.Warning:     SystemSounds.Exclamation.Play(); break;
            case MessageBoxIcon.Information: SystemSounds.Asterisk.Play();    break;
            case MessageBoxIcon.Question:    SystemSounds.Question.Play();    break;
            default:                         SystemSounds.Beep.Play();        break;
        }
    }
}
