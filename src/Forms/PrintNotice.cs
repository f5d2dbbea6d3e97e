using System.Text;

namespace ShackAssistant.Forms;

/// <summary>
/// One shared "Auto-print to printer?" question, so every sheet that prints
/// says the same thing the same way, naming the printer and, where known, the
/// paper and the input tray the job is about to be sent to.
/// </summary>
internal static class PrintNotice
{
  /// <summary>True to print. One message box, so this stays the single place the
  /// shack's paper notice is worded.</summary>
  public static bool Confirm(IWin32Window owner, string title, string what,
    string printer, string paper, string source, string afterwards)
  {
    StringBuilder text = new();
    text.Append(what).AppendLine().AppendLine();
    // The printer line is always shown, even when the printer name is empty.
    text.Append("Printer:   ").AppendLine(printer);

    // Omitted rather than printed as "(not reported)".
    if (!string.IsNullOrWhiteSpace(paper)) { text.Append("Paper:     ").AppendLine(paper); }
    if (!string.IsNullOrWhiteSpace(source)) { text.Append("Source:    ").AppendLine(source); }

    text.AppendLine();
    text.Append(afterwards);

    // Only OK prints. Cancel, Esc or closing the box all return false.
    return MessageBox.Show(owner, text.ToString(), title,
      MessageBoxButtons.OKCancel, MessageBoxIcon.Information) == DialogResult.OK;
  }
}
