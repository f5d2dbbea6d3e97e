using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace ShackAssistant.Helpers;

// Keeps rows of controls from overlapping when their text runs longer than the
// designer allowed for.
//
// The dialogs are laid out in a designer, so each control sits at a fixed pixel
// position sized for the English string. Translations are often longer, and a
// longer label simply writes over whatever is to its right or below it.
//
// This pushes along a row any control that overlaps its left neighbour, and
// pushes rows down so each clears the one above. Works in device pixels, so it
// behaves the same at any DPI.
public static class RowSpacing
{
    // Lays out a host's direct children as rows: visible, undocked controls whose
    // tops lie within a few pixels of a row's first control share that row. Each
    // row is spread so its controls do not overlap, and then moved down, if
    // needed, to clear the row above by `gap`. Returns the largest distance any
    // row was moved down.
    public static int Fix(Control host, int gap = 4, bool all = false)
    {
        var rows = host.Controls.Cast<Control>()
            .Where(c => c.Dock == DockStyle.None && (all || c.Visible))
            .OrderBy(c => c.Top)
            .ToList();
        // With fewer than two controls there is nothing to separate, so no row moves and 0 is
        // returned.
        if (rows.Count < 2) return 0;

        // Controls whose tops lie within a few pixels of a row's first control
        // share that row; anything lower starts a new one.
        int band = host.LogicalToDeviceUnits(6);
        var byRow = new List<List<Control>> { new() { rows[0] } };
        foreach (var r in rows.Skip(1))
        {
            // Each control is compared with the row's first control, not its last, so a slow drift
            // of tops does not chain many controls into one row.
            if (r.Top - byRow[^1][0].Top <= band) byRow[^1].Add(r);
            else byRow.Add(new List<Control> { r });
        }

        int grewBy = 0;

        // Deal the rows down. The first row keeps its own place; every later one
        // is moved down only as far as needed to clear the row above's bottom edge
        // by `gap`, so rows already apart stay where the designer put them.
        int prevBottom = byRow[0].Min(c => c.Top);
        foreach (var rowCtrls in byRow)
        {
            Spread(rowCtrls, host);

            int top = rowCtrls.Min(c => c.Top);
            int height = rowCtrls.Max(c => c.Bottom) - top;
            // Rows are only ever moved down, never up, so a row already below the line stays put.
            int newTop = Math.Max(top, prevBottom);
            if (newTop != top)
            {
                foreach (var c in rowCtrls) c.Top += newTop - top;
                grewBy = Math.Max(grewBy, newTop - top);
            }
            // The gap is added after the row's height, so the next row must clear this row's
            // bottom edge plus the gap, in device pixels.
            prevBottom = newTop + height + host.LogicalToDeviceUnits(gap);
        }

        return grewBy;
    }

    // Spreads a single row out so nothing in it sits over its neighbour.
    //
    // Works a pair at a time, left to right: wherever a control begins before its
    // left neighbour has finished plus a fixed gap, it and everything to its right
    // slides over together. A pair that is not overlapping is left alone. The
    // slide is capped at the space left between the row's rightmost control and
    // the host's right edge.
    private static void Spread(List<Control> row, Control host)
    {
        if (row.Count < 2) return;

        int gap = host.LogicalToDeviceUnits(4);
        var ordered = row.OrderBy(c => c.Left).ToList();

        for (int i = 1; i < ordered.Count; i++)
        {
            int need = ordered[i - 1].Right + gap;
            // Positions change as earlier pairs slide, so each pair is checked against where its
            // neighbour is now.
            if (ordered[i].Left >= need) continue;

            int push = need - ordered[i].Left;
            // It may only slide into what is actually free, so nothing is pushed
            // off the host's right edge.
            int free = host.ClientSize.Width - ordered[^1].Right;
            push = Math.Min(push, Math.Max(0, free));
            if (push == 0) continue;

            // Everything right of the overlap moves together, so gaps already present between
            // later controls are kept.
            for (int j = i; j < ordered.Count; j++)
            {
                ordered[j].Left += push;
            }
        }
    }

    // Fixes a whole tree: every child container is fixed and grown from the
    // inside out first, so each group's size is settled before the root's own
    // rows are laid out.
    public static void FixTree(Control root, int gap = 4, bool all = false)
    {
        foreach (Control c in root.Controls)
        {
            Grow(c, gap, all);
        }

        Fix(root, gap, all);
    }

    // Fixes the selected page of every tab control under root now, and each page
    // again whenever it is selected.
    public static void FixPagesWhenShown(Control root, int gap = 4)
    {
        foreach (var nb in Notebooks(root).ToList())
        {
            nb.Selected += (s, e) =>
            {
                var page = e.TabPage;
                // A page without a handle cannot take BeginInvoke, so it is skipped here.
                if (page == null || !page.IsHandleCreated) return;

                // Deferred so it runs after the selection change has been handled.
                page.BeginInvoke(() => FixTree(page, gap));
            };

            // The page already shown gets no Selected event, so it is fixed once here.
            if (nb.SelectedTab != null) FixTree(nb.SelectedTab, gap);
        }
    }

    // Every tab control under a control, including ones nested inside others.
    private static IEnumerable<TabControl> Notebooks(Control c)
    {
        foreach (Control child in c.Controls)
        {
            if (child is TabControl nb) yield return nb;
            foreach (var deeper in Notebooks(child)) yield return deeper;
        }
    }

    // Lays out one control's own children first, and then the control itself,
    // so a group's size is settled before anything outside it is measured.
    private static void Grow(Control host, int gap, bool all)
    {
        // A control with no children has nothing to lay out and is not grown.
        if (host.Controls.Count == 0) return;

        foreach (Control c in host.Controls)
        {
            Grow(c, gap, all);
        }

        if (CanGrow(host))
        {
            FixAndGrow(host, gap, all: all);
        }
    }

    // Group boxes, panels and user controls are grown to fit what is in them.
    private static bool CanGrow(Control c)
    {
        return c is GroupBox || c is Panel || c is UserControl;
    }

    // Fixes a host's rows, then grows the host so every undocked child ends
    // within its width and height, plus `pad` logical pixels. The host is never
    // shrunk. With `all`, hidden children are counted too.
    public static void FixAndGrow(Control host, int gap = 4, int pad = 10, bool all = false)
    {
        // Rows are fixed first so the extent below includes any controls that were moved.
        Fix(host, gap, all: all);

        var kids = host.Controls.Cast<Control>()
            .Where(c => c.Dock == DockStyle.None && (all || c.Visible)).ToList();
        if (kids.Count == 0) return;

        int margin = host.LogicalToDeviceUnits(pad);
        int right = kids.Max(c => c.Right) + margin;
        int bottom = kids.Max(c => c.Bottom) + margin;

        // Width and height are only raised, so a host that already fits keeps its designer size.
        if (bottom > host.Height) host.Height = bottom;
        if (right > host.Width) host.Width = right;
    }
}
