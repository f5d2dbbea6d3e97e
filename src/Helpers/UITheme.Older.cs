/*
 * Supplies shared colours, fonts and owner-draw handlers for WinForms windows: it themes a form's
 * control tree, custom-paints list headers, group box frames and tab captions, and draws combo
 * boxes whose header rows can't be selected. Apply walks the tree recursively and hooks static
 * paint handlers, detaching each one first so repeated calls never stack duplicates. Which
 * ListViews have bold centred headers is kept in a weak table, and a tab's alarm mark is a private
 * sentinel stored in its Tag. The app icon and About logo are loaded lazily on first access and
 * cached, staying null if loading fails. Colours that depend on AppTheme.IsDark are properties, so
 * they are read again on every paint.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace ShackAssistant.Helpers;

internal static class UITheme
{
    public const string KeyMasterName = "Key Master";
    public const string CwMasterName = "CW Master";
    public const string RttyMasterName = "RTTY Master";

    /// <summary>Status text of a shared serial port: red when the port is claimed,
    /// grey while it is free.</summary>
    public static readonly Color SerialFree = SystemColors.GrayText;
    public static readonly Color SerialClaimed = Color.FromArgb(210, 60, 60);
    /// <summary>The Log Entry window's "next fields" tint, one shade per theme.</summary>
    public static readonly Color EntryNext =
        AppTheme.Pick(Color.FromArgb(255, 204, 221), Color.FromArgb(170, 210, 255));
    public static readonly Color AppliedGreen = Color.FromArgb(20, 110, 20);

    internal static readonly Color HeaderBack = Color.FromArgb(66, 76, 98);
    internal static readonly Color HeaderText = Color.White;

    internal const int ListHeaderPad = 3;
    internal const int ComboIndent = 12;

    /// <summary>
    /// A ConditionalWeakTable keys each ListView without keeping it alive. A key being present
    /// means bold, centred headers; the stored value itself is never read.
    /// </summary>
    private static readonly ConditionalWeakTable<ListView, object> BoldHeaders = new();
    /// <summary>
    /// Sentinel placed in TabPage.Tag and matched by reference, so no other Tag value can be taken
    /// for an alarm mark.
    /// </summary>
    private static readonly object TabAlarm = new();

    /// <summary>
    /// The signal callback returns a colour for each row index, and Color.Empty means use the
    /// list's own background. Colours are compared with ToArgb because Color equality also compares
    /// names, and a subitem's BackColor is set only when the ARGB value really changes.
    /// </summary>
    public static void PaintRowSignals(ListView list, Func<int, Color> signal)
    {
        Color back = list.BackColor;
        for (int row = 0; row < list.Items.Count; row++) {
            Color wanted = signal(row);
            Color colour = wanted.IsEmpty ? back : wanted;
            foreach (ListViewItem.ListViewSubItem sub in list.Items[row].SubItems) {
                if (sub.BackColor.ToArgb() != colour.ToArgb()) sub.BackColor = colour;
                // In the dark theme only, each subitem's text colour is passed through
                // AppTheme.Readable against the row colour, on every call.
                if (AppTheme.IsDark) sub.ForeColor = AppTheme.Readable(sub.ForeColor, colour);
            }
        }
    }

    public static void ShowSerialState(Control box, bool shared, bool claimed)
    {
        if (box == null) return;
        // A port that isn't shared always gets normal window text, whatever the claimed flag says.
        // A shared port is red when claimed and grey when free.
        box.ForeColor = !shared ? SystemColors.WindowText : claimed ? SerialClaimed : SerialFree;
    }

    public static string WindowTitle(string window) => "ShackAssistant - " + window;

    // The status icon is read once from the .ico beside the exe; the About
    // logo is a manifest resource of this assembly, read once.
    private static Icon _appIcon;
    /// <summary>
    /// The flag is separate from the icon so that a failed load is not retried on every access. The
    /// property then keeps returning null.
    /// </summary>
    private static bool _appIconRead;
    internal static Icon AppIcon {
        get {
            if (!_appIconRead) {
                _appIconRead = true;
                try {
                    // The path is built from AppContext.BaseDirectory, so the current working
                    // directory doesn't matter.
                    _appIcon = new Icon(Path.Combine(AppContext.BaseDirectory, "ShackAssistant.ico"));
                } catch { _appIcon = null; }
            }
            return _appIcon;
        }
    }
    private static Image _aboutLogo;
    private static bool _aboutLogoRead;
    internal static Image AboutLogo {
        get {
            if (!_aboutLogoRead) {
                _aboutLogoRead = true;
                try {
                    // The resource name must match exactly. If no resource matches, the stream is
                    // null and the logo stays null.
                    using var s = typeof(UITheme).Assembly.GetManifestResourceStream("AboutLogo.png");
                    if (s != null) {
                        using var ms = new MemoryStream();
                        s.CopyTo(ms);
                        ms.Position = 0;
                        // The bitmap needs the stream for its whole life and
                        // GDI+ wants a seekable one — detach a copy.
                        using var bmp = new Bitmap(ms);
                        _aboutLogo = new Bitmap(bmp);
                    }
                } catch { _aboutLogo = null; }
            }
            return _aboutLogo;
        }
    }

    internal static Color ListHeaderBack =>
        AppTheme.IsDark ? Color.FromArgb(62, 62, 62) : Color.FromArgb(205, 205, 205);
    internal static Color ListHeaderText =>
        AppTheme.IsDark ? Color.White : Color.Black;
    private static Color ListHeaderRule =>
        AppTheme.IsDark ? Color.FromArgb(95, 95, 95) : Color.FromArgb(160, 160, 160);
    private static Color GrooveDark =>
        AppTheme.IsDark ? Color.FromArgb(92, 92, 92) : Color.FromArgb(130, 130, 130);
    private static Color GrooveLight =>
        AppTheme.IsDark ? Color.FromArgb(48, 48, 48) : Color.White;
    internal static Color PopupEdge =>
        AppTheme.Pick(Color.FromArgb(130, 130, 130), Color.FromArgb(110, 110, 110));

    /// <summary>Gives a popup a one-pixel border in the theme's edge colour.</summary>
    internal static void Outline(Control popup)
    {
        // A padding of one pixel keeps docked children off the border line. The rectangle is
        // Width-1 by Height-1 because a GDI+ pen outline covers one extra pixel to the right and
        // bottom.
        popup.Padding = new Padding(1);
        popup.Paint += (s, e) => {
            using var pen = new Pen(PopupEdge);
            e.Graphics.DrawRectangle(pen, 0, 0, popup.Width - 1, popup.Height - 1);
        };
    }

    internal static void ApplyGrid(DataGridView dgv)
    {
        // With visual styles on, the grid ignores the header colours set next, so visual styles
        // are turned off first.
        dgv.EnableHeadersVisualStyles = false;
        dgv.ColumnHeadersDefaultCellStyle.BackColor = HeaderBack;
        dgv.ColumnHeadersDefaultCellStyle.ForeColor = HeaderText;
        AppTheme.GridColours(dgv);
    }

    internal static void ApplyListHeader(ListView lv, bool boldCentred = false)
    {
        // The weak-table entry follows the latest call, so calling again with false turns bold
        // headers back off.
        if (boldCentred) BoldHeaders.AddOrUpdate(lv, true);
        else BoldHeaders.Remove(lv);
        lv.OwnerDraw = true;
        // Removing each handler before adding it keeps exactly one subscription, however often
        // this is called.
        lv.DrawColumnHeader -= ListHeaderDraw;
        lv.DrawColumnHeader += ListHeaderDraw;
        // With OwnerDraw on, items would get no default rendering. These handlers set DrawDefault,
        // which hands items and subitems back to the normal drawing, so only the headers are
        // custom.
        lv.DrawItem -= ListItemDefault;
        lv.DrawItem += ListItemDefault;
        lv.DrawSubItem -= ListSubItemDefault;
        lv.DrawSubItem += ListSubItemDefault;
    }

    private static void ListItemDefault(object sender, DrawListViewItemEventArgs e) => e.DrawDefault = true;

    private static void ListSubItemDefault(object sender, DrawListViewSubItemEventArgs e) => e.DrawDefault = true;

    private static void ListHeaderDraw(object sender, DrawListViewColumnHeaderEventArgs e)
    {
        var lv = (ListView)sender;
        Graphics g = e.Graphics;
        using (var back = new SolidBrush(ListHeaderBack))
            g.FillRectangle(back, e.Bounds);
        // Draws a column separator at the right edge, inset 3 px at the top and 4 px at the
        // bottom.
        using (var rule = new Pen(ListHeaderRule))
            g.DrawLine(rule, e.Bounds.Right - 1, e.Bounds.Top + 3, e.Bounds.Right - 1, e.Bounds.Bottom - 4);

        // Bold lists always centre their captions. Other lists follow each column's TextAlign, and
        // a null header falls back to Left.
        TextFormatFlags align = BoldHeaders.TryGetValue(lv, out _)
            ? TextFormatFlags.HorizontalCenter
            : e.Header?.TextAlign switch {
                HorizontalAlignment.Right => TextFormatFlags.Right,
                HorizontalAlignment.Center => TextFormatFlags.HorizontalCenter,
                _ => TextFormatFlags.Left,
            };
        TextFormatFlags flags = TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine
            | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding | align;
        Rectangle textRect = e.Bounds;
        // Insets the text by ListHeaderPad on each side, scaled for DPI. For example, 3 logical
        // units become 6 px at 200% scaling.
        textRect.Inflate(-lv.LogicalToDeviceUnits(ListHeaderPad), 0);
        using Font font = ListHeaderFont(lv);
        TextRenderer.DrawText(g, e.Header?.Text ?? "", font, textRect, ListHeaderText, flags);
    }

    /// <summary>
    /// Returns a new Font on each call, which the caller must dispose.
    /// </summary>
    internal static Font ListHeaderFont(ListView lv) =>
        new Font(lv.Font, BoldHeaders.TryGetValue(lv, out _) ? FontStyle.Bold : FontStyle.Regular);

    /// <summary>Widens every column that is too narrow for its header text.</summary>
    internal static void FitListHeader(ListView lv)
    {
        using Font font = ListHeaderFont(lv);
        // Adds the two side insets plus 6 logical units of slack. At 96 DPI that is 2×3+6 = 12 px
        // on top of the text width. Columns are only ever widened, never shrunk.
        int pad = 2 * lv.LogicalToDeviceUnits(ListHeaderPad) + lv.LogicalToDeviceUnits(6);
        foreach (ColumnHeader col in lv.Columns) {
            int need = TextRenderer.MeasureText(col.Text, font, Size.Empty, TextFormatFlags.NoPadding).Width + pad;
            if (col.Width < need) col.Width = need;
        }
    }

    internal static ToolStripItem MenuHeader(string text) => new MenuHeaderItem(text);

    internal static object ComboHeader(string text) => new ComboHeaderItem(text);

    /// <summary>Owner-draws a combo with header rows and keeps the selection off them.</summary>
    internal static void HeaderCombo(ComboBox box)
    {
        box.DrawMode = DrawMode.OwnerDrawFixed;
        box.DrawItem += (s, e) => DrawComboRow(box, e);
        // The last non-header index, captured separately for each combo. It is used to tell the
        // direction of travel and as a fallback.
        int last = box.SelectedIndex;
        // Re-entry guard: setting SelectedIndex inside this handler raises SelectedIndexChanged
        // again.
        bool moving = false;
        box.SelectedIndexChanged += (s, e) => {
            if (moving) return;
            int index = box.SelectedIndex;
            if (index < 0 || box.Items[index] is not ComboHeaderItem) {
                last = index;
                return;
            }
            // Keeps moving the way the user was going. For example, with items [H0, A, H2, B],
            // moving from A (1) to H2 (2) gives step +1 and lands on B (3). Picking H0 from A
            // gives step -1, finds nothing above, then retries forward and lands back on A.
            int step = index >= last ? 1 : -1;
            int next = NextChoice(box, index, step);
            if (next < 0) next = NextChoice(box, index, -step);
            moving = true;
            // If every item is a header, the selection reverts to the last remembered index.
            try { box.SelectedIndex = next < 0 ? last : next; }
            finally { moving = false; }
            last = box.SelectedIndex;
        };
    }

    private static int NextChoice(ComboBox box, int from, int step)
    {
        // The search starts one past from and returns -1 when it runs off either end of the list.
        for (int i = from + step; i >= 0 && i < box.Items.Count; i += step) {
            if (box.Items[i] is not ComboHeaderItem) return i;
        }
        return -1;
    }

    private static void DrawComboRow(ComboBox box, DrawItemEventArgs e)
    {
        // Local helper that centres a measured text height vertically within the row.
        int TextTop(Size sz) => e.Bounds.Top + (e.Bounds.Height - sz.Height) / 2;

        if (e.Index < 0) return;
        Graphics g = e.Graphics;
        // Scale is relative to 96 DPI, so the 4 px pad becomes 6 px at 144 DPI.
        float scale = box.DeviceDpi / 96f;
        int pad = (int)(4f * scale);

        if (box.Items[e.Index] is ComboHeaderItem header) {
            // Header rows always get the plain window background, whatever the row state, so they
            // never look highlighted.
            using (var back = new SolidBrush(SystemColors.Window))
                g.FillRectangle(back, e.Bounds);
            using var bold = new Font(box.Font, FontStyle.Bold);
            Size headerSize = TextRenderer.MeasureText(g, header.Text, bold,
                new Size(int.MaxValue, e.Bounds.Height), TextFormatFlags.NoPadding);
            TextRenderer.DrawText(g, header.Text, bold, new Point(e.Bounds.Left + pad, TextTop(headerSize)),
                Color.FromArgb(96, 96, 96), TextFormatFlags.NoPadding);
            int mid = e.Bounds.Top + e.Bounds.Height / 2;
            // The rule runs from 6 scaled px after the header text to 6 scaled px before the right
            // edge. It is skipped when the text leaves no room.
            int ruleStart = e.Bounds.Left + pad + headerSize.Width + (int)(6f * scale);
            int ruleEnd = e.Bounds.Right - (int)(6f * scale);
            if (ruleEnd > ruleStart) {
                using var rule = new Pen(Color.FromArgb(205, 205, 205));
                g.DrawLine(rule, ruleStart, mid, ruleEnd, mid);
            }
            return;
        }

        e.DrawBackground();
        string text = box.Items[e.Index]?.ToString() ?? "";
        Size size = TextRenderer.MeasureText(g, text, box.Font,
            new Size(int.MaxValue, e.Bounds.Height), TextFormatFlags.NoPadding);
        // The edit portion of the closed combo is drawn flush. Dropdown rows are indented by
        // ComboIndent so they sit under their headers: 4+12 = 16 px at 96 DPI.
        int x = e.Bounds.Left + pad + ((e.State & DrawItemState.ComboBoxEdit) != 0 ? 0 : (int)(ComboIndent * scale));
        TextRenderer.DrawText(g, text, box.Font, new Point(x, TextTop(size)), e.ForeColor, TextFormatFlags.NoPadding);
        e.DrawFocusRectangle();
    }

    /// <summary>Draws a group box's frame in the given colour.</summary>
    internal static void FrameColour(GroupBox box, Color colour)
    {
        // Each call adds another paint handler that draws over the default frame. The top line
        // sits at half the font height, so it runs through the caption.
        box.Paint += (s, e) => {
            Graphics g = e.Graphics;
            int right = box.Width - 1;
            int bottom = box.Height - 1;
            int top = box.Font.Height / 2;
            int gapStart = 6;
            // The gap from x=6 to the end of the measured caption is left unlined. With empty text
            // the gap closes, because gapEnd equals gapStart.
            int gapEnd = box.Text.Length == 0 ? 6 : 6 + TextRenderer.MeasureText(g, box.Text, box.Font).Width;
            using var pen = new Pen(colour);
            g.DrawLine(pen, 0, top, gapStart, top);
            if (gapEnd < right) g.DrawLine(pen, gapEnd, top, right, top);
            g.DrawLine(pen, 0, top, 0, bottom);
            g.DrawLine(pen, right, top, right, bottom);
            g.DrawLine(pen, 0, bottom, right, bottom);
        };
        // Forces a repaint so the new frame shows without waiting for another paint.
        box.Invalidate();
    }

    /// <summary>Themes a form and all its child controls.</summary>
    internal static void Apply(Control root)
    {
        // The icon is assigned only when it loaded. Child forms are not icon-themed unless they
        // are passed in as the root.
        if (root is Form form && AppIcon is Icon icon) form.Icon = icon;
        foreach (Control child in root.Controls) {
            switch (child) {
                case GroupBox group:
                    group.Paint -= GroupBoxPaint;
                    group.Paint += GroupBoxPaint;
                    break;
                case TabControl tabs:
                    // DrawItem is raised only when the TabControl is owner-drawn.
                    tabs.DrawMode = TabDrawMode.OwnerDrawFixed;
                    tabs.DrawItem -= TabDrawItem;
                    tabs.DrawItem += TabDrawItem;
                    break;
                case DataGridView grid:
                    ApplyGrid(grid);
                    break;
            }
            // Recursing into every child, not just containers matched above, reaches nested
            // controls such as a grid inside a group inside a tab.
            Apply(child);
        }
    }

    /// <summary>
    /// Draws an etched groove: each edge is a dark line with a light line one pixel inside or below
    /// it. The top edge is split around the caption, with a left stub from 2 to 7 and a right run
    /// from 9 plus the text width. The right run is dropped when the caption reaches the right
    /// edge.
    /// </summary>
    private static void GroupBoxPaint(object sender, PaintEventArgs e)
    {
        var group = (GroupBox)sender;
        int w = group.Width;
        int h = group.Height;
        int top = group.Font.Height / 2;
        Graphics g = e.Graphics;
        using var dark = new Pen(GrooveDark);
        using var light = new Pen(GrooveLight);
        Size textSize = TextRenderer.MeasureText(group.Text, group.Font);
        int textEnd = 9 + textSize.Width;
        g.DrawLine(dark, 2, top, 7, top);
        g.DrawLine(light, 2, top + 1, 7, top + 1);
        if (textEnd + 1 < w - 3) {
            g.DrawLine(dark, textEnd, top, w - 3, top);
            g.DrawLine(light, textEnd, top + 1, w - 3, top + 1);
        }
        g.DrawLine(dark, 0, top, 0, h - 2);
        g.DrawLine(light, 1, top, 1, h - 3);
        g.DrawLine(light, w - 2, top, w - 2, h - 2);
        g.DrawLine(dark, w - 1, top, w - 1, h - 2);
        g.DrawLine(dark, 1, h - 2, w - 2, h - 2);
        g.DrawLine(light, 0, h - 1, w - 1, h - 1);
    }

    /// <summary>Marks or clears a tab's alarm state (red bold caption).</summary>
    internal static void MarkTab(TabPage page, bool alarm)
    {
        // Returns early when the state is already as requested, which avoids a needless repaint.
        // Clearing the mark only applies when the Tag holds the sentinel.
        if ((page.Tag == TabAlarm) == alarm) return;
        page.Tag = alarm ? TabAlarm : null;
        // Invalidates the parent TabControl, because the captions are painted by its DrawItem and
        // not by the page.
        page.Parent?.Invalidate();
    }

    internal static bool IsTabMarked(TabPage page) => page.Tag == TabAlarm;

    private static void TabDrawItem(object sender, DrawItemEventArgs e)
    {
        var tabs = (TabControl)sender;
        TabPage page = tabs.TabPages[e.Index];
        bool selected = (e.State & DrawItemState.Selected) != 0;
        Graphics g = e.Graphics;
        Rectangle r = e.Bounds;
        bool dark = AppTheme.IsDark;

        using (var back = new SolidBrush(dark
                   ? (selected ? Color.FromArgb(56, 56, 56) : Color.FromArgb(38, 38, 38))
                   : (selected ? Color.White : Color.FromArgb(215, 215, 215))))
            g.FillRectangle(back, r);

        bool alarm = page.Tag == TabAlarm;
        // A bold font is created only for selected or alarmed tabs and disposed after drawing. The
        // control's own font must not be disposed, hence the matching condition below.
        Font font = selected || alarm ? new Font(tabs.Font, FontStyle.Bold) : tabs.Font;
        // Order of precedence: alarm red comes first, then grey for a disabled page, then the
        // selected or unselected shade.
        Color fore = alarm
            ? (dark ? Color.FromArgb(255, 110, 110) : Color.FromArgb(200, 30, 30))
            : !page.Enabled
                ? (dark ? Color.FromArgb(110, 110, 110) : Color.FromArgb(160, 160, 160))
                : dark
                    ? (selected ? Color.White : Color.FromArgb(190, 190, 190))
                    : (selected ? Color.Black : Color.FromArgb(70, 70, 70));
        TextRenderer.DrawText(g, page.Text, font, r, fore,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        if (selected || alarm) font.Dispose();

        using var darkPen = new Pen(GrooveDark);
        using var lightPen = new Pen(GrooveLight);
        // A selected tab gets a double-line frame on the top and both sides with no bottom line.
        // Unselected tabs get a single dark outline.
        if (selected) {
            g.DrawLine(darkPen, r.Left, r.Top, r.Right - 1, r.Top);
            g.DrawLine(lightPen, r.Left + 1, r.Top + 1, r.Right - 2, r.Top + 1);
            g.DrawLine(darkPen, r.Left, r.Top, r.Left, r.Bottom);
            g.DrawLine(lightPen, r.Left + 1, r.Top, r.Left + 1, r.Bottom);
            g.DrawLine(lightPen, r.Right - 2, r.Top, r.Right - 2, r.Bottom);
            g.DrawLine(darkPen, r.Right - 1, r.Top, r.Right - 1, r.Bottom);
            return;
        }
        g.DrawLine(darkPen, r.Left, r.Top, r.Right - 1, r.Top);
        g.DrawLine(darkPen, r.Left, r.Top, r.Left, r.Bottom - 1);
        g.DrawLine(darkPen, r.Right - 1, r.Top, r.Right - 1, r.Bottom - 1);
    }
}
