using System.Drawing;
using System.Windows.Forms;

namespace ShackAssistant.Helpers;

// A non-clickable heading row in a menu. Drawn as a grey header: the label in
// bold grey, followed by a hairline along the row's centre line that ends short
// of the right edge. The shades are fixed rather than taken from the theme.
internal sealed class MenuHeaderItem : ToolStripMenuItem
{
    public MenuHeaderItem(string text) : base(text)
    {
        // Disabled keeps the header from being clicked or picked as a command.
        Enabled = false;
        Margin = new Padding(0, 3, 0, 1);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;

        // Draw the whole row ourselves rather than calling base, so the disabled
        // item gets none of the theme's disabled rendering. Only the row is filled: Mono hands
        // a menu item the whole drop-down's graphics, unclipped.
        using (var back = new SolidBrush(SystemColors.Menu)) g.FillRectangle(back, 0, 0, Width, Height);

        // Falls back to the system menu font, and then to a fixed font, when the item has no
        // owning strip.
        Font body = Owner?.Font ?? SystemFonts.MenuFont ?? new Font("Segoe UI", 9F);
        using var font = new Font(body, FontStyle.Bold);
        var ink = Color.FromArgb(96, 96, 96);

        var tsize = TextRenderer.MeasureText(g, Text, font, new Size(int.MaxValue, Height),
            TextFormatFlags.NoPadding);
        // Centres the text vertically; text taller than the row gives a negative offset and is
        // clipped evenly.
        int cy = (Height - tsize.Height) / 2;
        TextRenderer.DrawText(g, Text, font, new Point(10, cy), ink,
            TextFormatFlags.NoPadding);

        // The hairline runs the row's centre line from just past the text to just
        // short of the right edge, and is skipped outright if the item is too
        // narrow for the two to sit apart.
        int midY = Height / 2;
        // The line starts 8 pixels past the text, which itself starts 10 pixels in; for text 60
        // wide it starts at 78.
        int lineFrom = 10 + tsize.Width + 8;
        int lineTo = Width - 8;
        if (lineTo <= lineFrom)
        {
            return;
        }

        using var pen = new Pen(Color.FromArgb(205, 205, 205));
        g.DrawLine(pen, lineFrom, midY, lineTo, midY);
    }
}
