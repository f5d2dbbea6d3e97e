/*
 * Adds MessageBox.ShowChecked as a C# 14 static extension. It shows a DarkMessageForm with a check
 * box placed just above the form's bottom-docked button bar. It returns the dialog result and
 * writes the box's final state back through isChecked.
 */
namespace ShackAssistant;

/// <summary>A message box with a check box under its text ("Do not remind me…").</summary>
internal static class MessageBoxChecked
{
    extension(MessageBox)
    {
        public static DialogResult ShowChecked(IWin32Window? owner, string text, string caption,
            MessageBoxButtons buttons, MessageBoxIcon icon, string checkText, ref bool isChecked)
        {
            using var box = new DarkMessageForm(owner, text, caption, buttons, icon, MessageBoxDefaultButton.Button1);
            var check = new CheckBox { Text = checkText, Checked = isChecked, AutoSize = true };
            int h = check.PreferredSize.Height + 8;
            // The form grows by the check box's height plus 8, and widens only when the check text
            // plus a 32 margin is wider than the form.
            box.ClientSize = new Size(Math.Max(box.ClientSize.Width, check.PreferredSize.Width + 32), box.ClientSize.Height + h);
            // First throws if the form has no bottom-docked panel.
            var bar = box.Controls.OfType<Panel>().First(p => p.Dock == DockStyle.Bottom);
            check.Location = new Point(16, bar.Top - h);
            box.Controls.Add(check);
            var answer = box.ShowDialog(owner);
            isChecked = check.Checked;
            return answer;
        }
    }
}
