namespace ShackAssistant.Helpers;

/// <summary>
/// A tooltip with a header.
///
/// Windows cannot bold part of a tooltip: the whole string is one text. So
/// ownerdraw it. The lines before the first blank line are measured and drawn
/// at +1pt bold, and everything after the blank line draws as it always has —
/// which means a tip with no header looks exactly as it did.
/// </summary>
public sealed class KeyTip : ToolTip
{
    private readonly Font _head;
    private readonly Font _body;

    private const TextFormatFlags Flags =
        TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding;

    private const int PadX = 8;   // left text inset, as Windows draws it
    private const int PadY = 6;   // top inset
    private const int HeadGap = 4;

    public KeyTip()
    {
        _body = new Font(SystemFonts.DefaultFont.FontFamily, SystemFonts.DefaultFont.Size);
        _head = new Font(_body.FontFamily, _body.Size + 1f, FontStyle.Bold);

        OwnerDraw = true;
        Popup += OnPopup;
        Draw  += OnDraw;
    }

    /// <summary>Header lines and body lines, split at the first blank line.</summary>
    private static (string[] head, string[] body) Split(string text)
    {
        // Normalises CRLF so a blank line is found whichever line endings the tip uses.
        var lines = (text ?? "").Replace("\r\n", "\n").Split('\n');
        // Whitespace-only lines count as blank.
        int blank = Array.FindIndex(lines, l => l.Trim().Length == 0);
        // A blank first line, or none at all, means no header; the whole text is then body, drawn
        // as before.
        if (blank <= 0) return ([], lines);     // no header, or an empty one
        return (lines[..blank], lines[(blank + 1)..]);
    }

    private void OnPopup(object? sender, PopupEventArgs e)
    {
        // Popup sizes from the control's text and Draw from e.ToolTipText; both use the same split
        // and measurements, or the text would clip.
        var (head, body) = Split(GetToolTip(e.AssociatedControl));

        int width = 0, height = 2 * PadY;
        foreach (var line in head)
        {
            var s = TextRenderer.MeasureText(line, _head, new(int.MaxValue, int.MaxValue), Flags);
            width = Math.Max(width, s.Width);
            height += s.Height;
        }
        if (head.Length > 0) height += HeadGap;

        foreach (var line in body)
        {
            // A blank body line is measured as a space so it still takes one line's height.
            var s = TextRenderer.MeasureText(line.Length == 0 ? " " : line,
                                             _body, new(int.MaxValue, int.MaxValue), Flags);
            width = Math.Max(width, s.Width);
            height += s.Height;
        }

        // Height already holds both top and bottom insets.
        e.ToolTipSize = new(width + 2 * PadX, height);
    }

    private void OnDraw(object? sender, DrawToolTipEventArgs e)
    {
        e.DrawBackground();
        e.DrawBorder();

        var (head, body) = Split(e.ToolTipText);
        int y = e.Bounds.Top + PadY;

        foreach (var line in head)
        {
            var s = TextRenderer.MeasureText(line, _head, new(int.MaxValue, int.MaxValue), Flags);
            TextRenderer.DrawText(e.Graphics, line, _head,
                new Point(e.Bounds.Left + PadX, y), SystemColors.InfoText, Flags);
            y += s.Height;
        }
        if (head.Length > 0) y += HeadGap;

        foreach (var line in body)
        {
            var s = TextRenderer.MeasureText(line.Length == 0 ? " " : line,
                                             _body, new(int.MaxValue, int.MaxValue), Flags);
            if (line.Length > 0)
                TextRenderer.DrawText(e.Graphics, line, _body,
                    new Point(e.Bounds.Left + PadX, y), SystemColors.InfoText, Flags);
            y += s.Height;
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _head.Dispose();
            _body.Dispose();
        }
        base.Dispose(disposing);
    }
}
