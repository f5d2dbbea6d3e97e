namespace ShackAssistant.Forms;

/// <summary>
/// Shows printer, paper and tray before a job is sent; true only when OK is pressed.
/// </summary>
internal static class PrintNotice
{
    /// <summary>
    /// Says what is about to print, where it will go and on what paper, and
    /// asks before sending anything to a printer.
    /// </summary>
    public static bool Confirm(IWin32Window owner, string title, string what,
        string printer, string paper, string source, string afterwards)
    {
        var msg = new System.Text.StringBuilder();
        msg.Append(what).AppendLine().AppendLine();
        msg.Append("Printer:   ").AppendLine(printer);
        // Blank paper or source lines are left out rather than shown empty; the printer line is
        // always shown.
        if (!string.IsNullOrWhiteSpace(paper)) { msg.Append("Paper:     ").AppendLine(paper); }
        if (!string.IsNullOrWhiteSpace(source)) { msg.Append("Source:    ").AppendLine(source); }
        msg.AppendLine();
        msg.Append(afterwards);
        return MessageBox.Show(owner, msg.ToString(), title,
            MessageBoxButtons.OKCancel, MessageBoxIcon.Information) == DialogResult.OK;
    }
}
