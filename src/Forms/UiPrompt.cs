/*
 * Modal one-line text prompts built on the fly. InputBox and InputPassword share Ask and differ
 * only in masking the typed text. Ask returns the box's text on OK and null otherwise, so callers
 * must tell null apart from an empty answer.
 */
namespace ShackAssistant.Forms;

/// <summary>Small modal prompts for one line of text; null when the user cancels.</summary>
internal static class UiPrompt
{
    public static string? InputBox(string prompt, string title, string value = "") => Ask(prompt, title, value, false);

    public static string? InputPassword(string prompt, string title, string value = "") => Ask(prompt, title, value, true);

    private static string? Ask(string prompt, string title, string value, bool secret)
    {
        // using disposes the dialog after ShowDialog returns; the answer is read from the box
        // before that happens.
        using var dlg = new Form
        {
            Text = title, Icon = Helpers.UITheme.AppIcon, FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterParent,
            MinimizeBox = false, MaximizeBox = false, ShowInTaskbar = false, AutoScaleMode = AutoScaleMode.Dpi, AutoScaleDimensions = new SizeF(96f, 96f),
            ClientSize = new Size(380, 130), Font = new Font("Arial", 9F),
        };
        var label = new Label { Text = prompt, Location = new Point(12, 10), Size = new Size(356, 40) };
        var box = new TextBox { Text = value, Location = new Point(12, 55), Width = 356, UseSystemPasswordChar = secret };
        var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(212, 92), Size = new Size(75, 26) };
        var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(293, 92), Size = new Size(75, 26) };
        dlg.Controls.AddRange(new Control[] { label, box, ok, cancel });
        // Enter acts as OK and Esc as Cancel; closing the window from its frame also returns
        // Cancel, so the result is null.
        dlg.AcceptButton = ok;
        dlg.CancelButton = cancel;
        return dlg.ShowDialog() == DialogResult.OK ? box.Text : null;
    }
}
