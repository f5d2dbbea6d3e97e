using System.Windows.Forms;

namespace ShackAssistant.Forms;

// Vertical packing for one editor's detail pane: rows of controls, each row sharing a line,
// laid out one row below the other.
internal static class DetailRows
{
    // Lay `rows` out from each row's leftmost control, left to right, each control centred
    // vertically in its row; a control anchored to the right stretches and doesn't push the next
    // one along. A Label that was ellipsised by an earlier pass goes back to its natural size first.
    // When a row no longer fits, its last control is pinned to the right edge and the one before it
    // (a Label) is ellipsised to the room left; if even that doesn't fit, the last control wraps
    // onto its own line below. Returns the bottom y this laid out.
    internal static int Stack(Panel host, int gap, params Control[][] rows)
    {
        // Gap and margins are logical units scaled to the host's DPI, so the packing keeps its
        // proportions at any scaling.
        int g = host.LogicalToDeviceUnits(gap), top = host.LogicalToDeviceUnits(4);
        int limit = host.ClientSize.Width - host.LogicalToDeviceUnits(4);
        foreach (var row in rows)
        {
            // Undo an earlier ellipsis pass so widths are measured at natural size; otherwise a
            // row that once overflowed would stay squeezed after the pane widens.
            foreach (Label lb in row.OfType<Label>())
                if (lb.AutoEllipsis)
                {
                    lb.AutoEllipsis = false;
                    lb.AutoSize = true;
                }

            int rh = row.Max(c => c.Height), x0 = row.Min(c => c.Left), left = x0;
            // Natural width of the whole row if nothing were pinned, e.g. x0 2, widths
            // 110+60+100+48 and gap 4 give 2+318+12 = 332.
            int packed = x0 + row.Sum(c => c.Width) + g * (row.Length - 1);
            // Only a row of two or more controls that overflows gets the pin-right treatment; a
            // single control is left to overflow.
            Control? rightmost = row.Length > 1 && packed > limit ? row[^1] : null;
            Control? middle = rightmost is null ? null : row[^2];
            foreach (Control c in row)
                if (c != rightmost && c != middle)
                {
                    c.Left = x0;
                    c.Top = top + (rh - c.Height) / 2;
                    // A right-anchored control stretches on its own, so the next control starts at
                    // the same x rather than after it.
                    if (!Stretchy(c)) x0 = c.Right + g;
                }

            if (rightmost is not null && middle is not null)
            {
                // Minimum room kept for the ellipsised label; below this the last control wraps
                // instead of crushing the label to nothing.
                int floor = host.LogicalToDeviceUnits(24);
                middle.Left = x0;
                middle.Top = top + (rh - middle.Height) / 2;
                // Pinning the last control to the right edge must still leave the label at least
                // the floor width.
                if (limit - rightmost.Width >= x0 + floor)
                {
                    rightmost.Left = limit - rightmost.Width;
                    rightmost.Top = top + (rh - rightmost.Height) / 2;
                    // Room for the label is everything between its left edge and the pinned
                    // control, less one gap.
                    int room = rightmost.Left - g - middle.Left;
                    if (middle is Label ml && ml.Width > room)
                    {
                        ml.AutoSize = false;
                        ml.AutoEllipsis = true;
                        ml.Width = room;
                    }
                }
                else
                {
                    if (middle is Label ml)
                    {
                        ml.AutoSize = false;
                        ml.AutoEllipsis = true;
                        // Once the last control wraps, the label may use the full remaining width
                        // to the right margin.
                        ml.Width = limit - middle.Left;
                    }

                    // The wrapped control gets its own line, so the row height for the final
                    // advance becomes its height.
                    top += rh + g;
                    rightmost.Left = left;
                    rightmost.Top = top;
                    rh = rightmost.Height;
                }
            }

            top += rh + g;
        }

        return top;
    }

    private static bool Stretchy(Control c) => (c.Anchor & AnchorStyles.Right) != 0;

    // `need` is the pane's full laid-out height; fit it to the room the content above/below leaves
    // so the Add/Remove buttons stay inside on a short window, scrolling in whatever doesn't fit
    // (AutoScroll flows through to the scrollbar the window shrinks).
    internal static void Fit(Panel detail, int need, Control list)
    {
        // Nothing to fit against until the pane is parented.
        if (detail.Parent is not { } host) return;
        detail.AutoScroll = true;
        // Docked siblings other than the pane and the list take fixed height; the list fills and
        // is what gives way.
        int above = host.Controls.Cast<Control>()
            .Where(c => c != detail && c != list && c.Dock != DockStyle.None).Sum(c => c.Height);
        if (host.ClientSize.Height < detail.LogicalToDeviceUnits(120))
            return; // window at its natural minimum: nothing honest to fit against
        int room = host.ClientSize.Height - above - detail.LogicalToDeviceUnits(60);
        // Height is at most the room left and at least 40 logical units, so a cramped window still
        // shows a scrollable strip.
        int wanted = Math.Max(detail.LogicalToDeviceUnits(40), Math.Min(need, room));
        // Skip an unchanged height so setting it does not raise another Resize for nothing.
        if (wanted != detail.Height) detail.Height = wanted;
    }
}
