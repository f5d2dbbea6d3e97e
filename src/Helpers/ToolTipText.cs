using System.Text;
using System.Windows.Forms;

namespace ShackAssistant.Helpers;

/// <summary>
/// A tooltip is drawn on ONE line at its natural width, so a long help paragraph runs off to the
/// right of the screen. Wrapping these texts inserts line breaks at a fixed column — the tip is
/// then naturally as tall as it needs to be, with nothing to compute or re-fit on a resize.
/// </summary>
public static class ToolTipText
{
    /// <summary>The column the help popups wrap to.</summary>
    public const int Width = 62;

    /// <summary>
    /// Returns null or empty input unchanged. Otherwise width must be positive, because the
    /// capacity estimate divides by it.
    /// </summary>
    public static string Wrap(string text, int width = Width)
    {
        if (string.IsNullOrEmpty(text)) return text;
        var sb = new StringBuilder(text.Length + text.Length / width + 8);
        // CRLF becomes LF first, so each source line is its own paragraph. The output always uses
        // bare LF.
        var paras = text.Replace("\r\n", "\n").Split('\n');
        for (int p = 0; p < paras.Length; p++) {
            if (p > 0) sb.Append('\n');
            int col = 0;
            // Runs of spaces collapse to one, and a blank source line stays a blank line.
            foreach (var word in paras[p].Split(' ', System.StringSplitOptions.RemoveEmptyEntries)) {
                // Breaks before a word that would pass the column. With width 62, a line at column
                // 58 plus a space and a 5-letter word is 64, so the word starts a new line. A word
                // longer than the width sits alone on its line and is not split.
                if (col > 0 && col + 1 + word.Length > width) { sb.Append('\n'); col = 0; }
                else if (col > 0) { sb.Append(' '); col++; }
                sb.Append(word);
                col += word.Length;
            }
        }
        return sb.ToString();
    }
}

/// <summary>Wrapping <c>SetToolTip</c> so every help popup, wherever it is set, gets the same treatment.</summary>
internal static class ToolTipExtensions
{
    /// <summary>
    /// Always wraps at the default column.
    /// </summary>
    public static void Tip(this ToolTip tips, Control control, string text)
        => tips.SetToolTip(control, ToolTipText.Wrap(text));
}
