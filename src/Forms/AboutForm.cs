/*
 * Builds a fixed-size About dialog by stacking controls down one 400 px column, with a running y
 * offset that each row advances. An optional logo sits on top, followed by text rows, two
 * clickable addresses, an attribution line and an OK button. The client height comes from the
 * final offset, and the theme is applied once every control exists.
 */
using System.Diagnostics;
using ShackAssistant.Helpers;

namespace ShackAssistant.Forms;

public class AboutForm : Form
{
    private const int PAD = 16;
    // Logo is sized to the about window; its height follows its own aspect.
    private const int LOGO_W = 400;

    /// <summary>
    /// Layout is suspended while controls are added and resumed without forcing a layout pass.
    /// </summary>
    public AboutForm(string version)
    {
        SuspendLayout();
        AutoScaleDimensions = new SizeF(96F, 96F);
        AutoScaleMode = AutoScaleMode.Dpi;
        Text = "About ShackAssistant";
        Icon = UITheme.AppIcon;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        Font = new Font("Arial", 9F);

        var logo = UITheme.AboutLogo;
        int y = PAD;
        // Without a logo the first text row starts at the top padding rather than below an image.
        if (logo != null)
        {
            Controls.Add(new PictureBox
            {
                Left = PAD, Top = y, Width = LOGO_W, Height = LogoHeight(logo),
                Image = logo, SizeMode = PictureBoxSizeMode.Zoom,
                BackColor = AppTheme.Pick(Color.Transparent, Color.White), TabStop = false
            });
            y += LogoHeight(logo) + 12;
        }

        Controls.Add(Line($"ShackAssistant {version}", y, 24, new Font("Arial", 12F, FontStyle.Bold)));
        y += 26;
        Controls.Add(Line("Complete workflow for Ham Radio Operators", y, 18, Font));
        y += 28;
        Controls.Add(Line("By Sam Placeholder - XX0XX", y, 18, Font));
        y += 20;
        Controls.Add(Link("https://www.radiohome.example", y));
        y += 20;
        Controls.Add(Link(UpdateCheck.Host, y));
        y += 22;
        var attribution = Line("Emoji: Twemoji by Twitter, Inc and contributors, CC-BY 4.0", y, PAD,
            new Font("Arial", 7.5F));
        attribution.ForeColor = SystemColors.GrayText;
        Controls.Add(attribution);
        y += 26;

        // 432 is the client width, two 16 px paddings around the 400 px column; (432 - 90) / 2 =
        // 171 centres the button.
        var ok = new Button { Text = "OK", Width = 90, Height = 30, Left = (432 - 90) / 2, Top = y, DialogResult = DialogResult.OK };
        Controls.Add(ok);
        // One button answers both Enter and Escape, and each closes the dialog with OK.
        CancelButton = AcceptButton = ok;

        // The height is the last row's top plus the 30 px button and the bottom padding.
        ClientSize = new Size(432, y + 30 + PAD);
        ResumeLayout(false);
        UITheme.Apply(this);
    }

    /// <summary>
    /// Example: an 800x200 image gives ceil(200 * 400 / 800) = 100. A zero-width image yields 0
    /// instead of dividing by zero.
    /// </summary>
    internal static int LogoHeight(Image logo) => logo.Width > 0
        ? (int)Math.Ceiling(logo.Height * LOGO_W / (double)logo.Width)
        : 0;

    private static LinkLabel Link(string url, int top)
    {
        var link = new LinkLabel
        {
            Left = PAD, Top = top, Width = LOGO_W, Height = 18,
            Text = url, TextAlign = ContentAlignment.MiddleCenter, AutoSize = false
        };
        // The address is opened through the shell, and any launch failure is swallowed so the
        // click simply does nothing.
        link.LinkClicked += (_, _) =>
        {
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
            catch { }
        };
        return link;
    }

    /// <summary>
    /// Auto-size is off, so the caller's height fixes each row, and the text is centred across the
    /// logo's width.
    /// </summary>
    private static Label Line(string text, int top, int height, Font font)
        => new()
        {
            Left = PAD, Top = top, Width = LOGO_W, Height = height,
            Text = text, Font = font, TextAlign = ContentAlignment.MiddleCenter, AutoSize = false
        };
}
