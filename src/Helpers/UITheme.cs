using ShackAssistant.Forms;
using System.Drawing.Drawing2D;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace ShackAssistant.Helpers
{
    // Shared colours and small owner-draw painters, so every group box,
    // log grid and list box looks alike. All read from AppTheme so the
    // dark theme applies everywhere they are used.
    internal static class UITheme
    {
        public const string KeyMasterName = "Mode Master";
        public const string CwMasterName  = "CW";
        public const string RttyMasterName  = "RTTY";
        public const string SstvMasterName  = "SSTV";

        internal const int ListHeaderPad = 3;
        internal const int ComboIndent = 12;
        internal const string DotRoom = "    ";

        // Serial-port box colours for a port shared with another program:
        // red when that program has claimed it, grey while it is free.
        public static readonly Color SerialFree = SystemColors.GrayText;
        public static readonly Color SerialClaimed = Color.FromArgb(210, 60, 60);
        /// <summary>Back colour of the next entry: pink on light themes,
        /// light blue on dark.</summary>
        public static readonly Color EntryNext = AppTheme.Pick(
            Color.FromArgb(255, 204, 221),
            Color.FromArgb(170, 210, 255));
        /// <summary>Dark green of "The entry is applied".</summary>
        public static readonly Color AppliedGreen = Color.FromArgb(20, 110, 20);

        /// <summary>Tab dot colour for the idle state.</summary>
        internal static readonly Color DotIdle = Color.Silver;

        /// <summary>Tab dot colour for the active state.</summary>
        internal static readonly Color DotActive = Color.FromArgb(255, 150, 40);

        /// <summary>Tab dot colour for the filled state.</summary>
        internal static readonly Color DotFilled = Color.FromArgb(100, 200, 100);

        // Grid column header colours.
        internal static readonly Color HeaderBack = Color.FromArgb(66, 76, 98);

        internal static readonly Color HeaderText = Color.White;

        // --- List view headers: a flat painted header, coloured per theme,
        // with a rule between columns.

        // Lists whose headers are drawn bold and centred.
        private static readonly ConditionalWeakTable<ListView, object> BoldHeaders = [];

        // Forms that handle DPI changes themselves, named by type.
        private static readonly HashSet<string> OwnDpi = ["BandMapForm", "VoiceRecorderForm"];

        /// <summary>
        /// Slate is tested first, so it wins whatever the dark and grey checks say.
        /// </summary>
        internal static Color ListHeaderBack =>
            AppTheme.IsSlate ? AppTheme.SlateRaised
                : AppTheme.IsDark ? Color.FromArgb(62, 62, 62)
                 : AppTheme.IsGrey ? Color.FromArgb(180, 181, 184)
                 : Color.FromArgb(205, 205, 205);

        internal static Color ListHeaderText => AppTheme.IsDark ? AppTheme.Tint(Color.White) : Color.Black;

        private static Color ListHeaderRule =>
            AppTheme.IsDark ? Color.FromArgb(95, 95, 95) : Color.FromArgb(160, 160, 160);

        // --- Group box frame as two grooves: dark top-left, light bottom-right, reading the box as set into the panel.
        private static Color GrooveDark =>
            AppTheme.IsSlate ? AppTheme.SlateButton
                : AppTheme.IsDark ? Color.FromArgb(92, 92, 92)
                : Color.FromArgb(130, 130, 130);
        private static Color GrooveLight =>
            AppTheme.IsSlate ? AppTheme.SlateFace
                : AppTheme.IsDark ? Color.FromArgb(48, 48, 48)
                : AppTheme.IsGrey ? Color.FromArgb(228, 229, 231) : Color.White;

        internal static Color PopupEdge => AppTheme.Pick(
            Color.FromArgb(130, 130, 130),
            Color.FromArgb(110, 110, 110));

        /// <summary>
        /// Colours each row of a list by its signal colour; an empty colour
        /// leaves the list's own back colour. On a dark theme the text colour
        /// is kept readable against the fill.
        /// </summary>
        public static void PaintRowSignals(ListView list, Func<int, Color> signal)
        {
            var back = list.BackColor;
            for (int row = 0; row < list.Items.Count; row++)
            {
                var colour = signal(row);
                // An empty colour means no signal: the row returns to the list's own back colour.
                var fill = colour.IsEmpty ? back : colour;
                foreach (ListViewItem.ListViewSubItem sub in list.Items[row].SubItems)
                {
                    // Color equality also compares names, so ARGB values are compared; a subitem
                    // already in the right colour is left alone.
                    if (sub.BackColor.ToArgb() != fill.ToArgb())
                    {
                        sub.BackColor = fill;
                    }
                    if (AppTheme.IsDark)
                    {
                        // Runs on every pass, even when the fill did not change, so the text
                        // always follows the current fill.
                        sub.ForeColor = AppTheme.Readable(sub.ForeColor, fill);
                    }
                }
            }
        }

        // A serial port box's text colour: the normal text colour for a port
        // nobody else shares, otherwise red when claimed and grey when free.
        public static void ShowSerialState(Control box, bool shared, bool claimed)
        {
            if (box == null)
            {
                return;
            }
            box.ForeColor = !shared ? SystemColors.WindowText : claimed ? SerialClaimed : SerialFree;
        }

        public static string WindowTitle(string window) => "ShackAssistant - " + window;

        /// <summary>A one-pixel edge round a popup panel.</summary>
        internal static void Outline(Control popup)
        {
            // The one-pixel padding keeps docked children off the edge so they do not paint over
            // it.
            popup.Padding = new Padding(1);
            popup.Paint += (s, e) =>
            {
                using var pen = new Pen(PopupEdge);
                // A pen draws to the right of and below its path, so Width - 1 and Height - 1 keep
                // the edge inside the control.
                e.Graphics.DrawRectangle(pen, 0, 0, popup.Width - 1, popup.Height - 1);
            };
        }

        // --- Grids: header colours, then the theme's grid colours.
        internal static void ApplyGrid(DataGridView dgv)
        {
            // While header visual styles are on, the header colours set below are not used.
            dgv.EnableHeadersVisualStyles = false;
            dgv.ColumnHeadersDefaultCellStyle.BackColor = HeaderBack;
            dgv.ColumnHeadersDefaultCellStyle.ForeColor = HeaderText;
            AppTheme.GridColours(dgv);
        }

        // --- Lists: the header is owner-drawn; items and subitems keep the
        // default drawing.
        internal static void ApplyListHeader(ListView lv, bool boldCentred = false)
        {
            // The mark sits in a weak table, so a disposed list drops out without being removed
            // here.
            if (boldCentred)
            {
                BoldHeaders.AddOrUpdate(lv, true);
            }
            else
            {
                BoldHeaders.Remove(lv);
            }
            // With OwnerDraw on, rows are drawn only through DrawItem and DrawSubItem, so the two
            // handlers below hand them back to the default drawing.
            lv.OwnerDraw = true;
            // This may be called twice for one list: remove before adding so
            // the handlers are never attached twice.
            lv.DrawColumnHeader -= ListHeaderDraw;
            lv.DrawColumnHeader += ListHeaderDraw;
            lv.DrawItem -= ListItemDefault;
            lv.DrawItem += ListItemDefault;
            lv.DrawSubItem -= ListSubItemDefault;
            lv.DrawSubItem += ListSubItemDefault;
        }

        private static void ListItemDefault(object sender, DrawListViewItemEventArgs e)
        {
            e.DrawDefault = true;
        }

        private static void ListSubItemDefault(object sender, DrawListViewSubItemEventArgs e)
        {
            e.DrawDefault = true;
        }

        private static void ListHeaderDraw(object sender, DrawListViewColumnHeaderEventArgs e)
        {
            var lv = (ListView)sender;
            var g = e.Graphics;
            const int pad = 3; // header text inset, also the body indent these headers sit above

            using (var fill = new SolidBrush(ListHeaderBack))
            {
                g.FillRectangle(fill, e.Bounds);
            }
            // Inset rule so the separator corridor between columns survives: a full-height line at the column boundary merges with the next column's
            using (var pen = new Pen(ListHeaderRule))
            {
                g.DrawLine(pen, e.Bounds.Right - 1, e.Bounds.Top + pad, e.Bounds.Right - 1, e.Bounds.Bottom - 4);
            }
            // Bold headers are centred; otherwise the column's own alignment.
            var align = BoldHeaders.TryGetValue(lv, out _) ? TextFormatFlags.HorizontalCenter :
                e.Header?.TextAlign switch
                {
                    HorizontalAlignment.Center => TextFormatFlags.HorizontalCenter,
                    HorizontalAlignment.Right => TextFormatFlags.Right,
                    _ => TextFormatFlags.Left
                };
            var flags = TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine |
                        TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix |
                        TextFormatFlags.NoPadding | align;
            var bounds = e.Bounds;
            // The inset follows the list's DPI: 3 px at 96 dpi becomes 6 px at 192 dpi.
            bounds.Inflate(-lv.LogicalToDeviceUnits(pad), 0);
            using var font = ListHeaderFont(lv);
            TextRenderer.DrawText(g, e.Header?.Text ?? "", font, bounds, ListHeaderText, flags);
        }

        // The list's own font, bold for a list marked for bold headers.
        internal static Font ListHeaderFont(ListView lv) => new(lv.Font,
            BoldHeaders.TryGetValue(lv, out _) ? FontStyle.Bold : FontStyle.Regular);

        /// <summary>
        /// Widen any column narrower than its header title, so an owner-drawn
        /// header never paints over the next column's header.
        /// </summary>
        internal static void FitListHeader(ListView lv)
        {
            using var font = ListHeaderFont(lv);
            // The pad to both sides, plus room for a sort arrow.
            int slack = 2 * lv.LogicalToDeviceUnits(3) + lv.LogicalToDeviceUnits(6);

            foreach (ColumnHeader c in lv.Columns)
            {
                int need = TextRenderer.MeasureText(c.Text, font,
                               Size.Empty, TextFormatFlags.NoPadding).Width + slack;
                // Columns are only widened here, never narrowed. At 96 dpi the slack is 2 * 3 + 6
                // = 12, so a title measuring 60 px needs a column of 72.
                if (c.Width < need)
                {
                    c.Width = need;
                }
            }
        }

        /// <summary>A section title row for a menu.</summary>
        internal static ToolStripItem MenuHeader(string text) => new MenuHeaderItem(text);

        internal static object ComboHeader(string text) => new ComboHeaderItem(text);

        internal interface IComboDetail { string Detail { get; } }

        /// <summary>
        /// Keeps a combo box's open list inside its form's client area,
        /// opening it upwards when there is no room below.
        /// </summary>
        internal static void KeepDropDownInWindow(ComboBox box) => new DropDownKeeper(box);

        /// <summary>
        /// Never stored by its caller: the handlers it hooks on the combo capture it, which keeps
        /// it alive as long as the combo is.
        /// </summary>
        private sealed class DropDownKeeper : NativeWindow
        {
            private readonly ComboBox _box;
            private bool _pending;

            [StructLayout(LayoutKind.Sequential)]
            private struct RECT { public int Left, Top, Right, Bottom; }

            [DllImport("user32.dll")]
            private static extern bool GetWindowRect(nint h, out RECT r);

            [DllImport("user32.dll")]
            private static extern bool SetWindowPos(nint h, nint after,
                int x, int y, int cx, int cy, uint flags);

            public DropDownKeeper(ComboBox box)
            {
                _box = box;
                // A combo's handle can be re-created during its life, so the hook follows each new
                // handle and lets go of the old one.
                box.HandleCreated += (s, e) => AssignHandle(box.Handle);
                box.HandleDestroyed += (s, e) => ReleaseHandle();
                // A combo whose handle already exists is hooked at once, since HandleCreated will
                // not fire for it again.
                if (box.IsHandleCreated)
                {
                    AssignHandle(box.Handle);
                }

                // The next list colour message after this belongs to a freshly
                // opened list.
                box.DropDown += (s, e) => _pending = true;
            }

            protected override void WndProc(ref Message m)
            {
                // The base call runs first so the combo answers the colour request as usual; the
                // list is moved only afterwards.
                base.WndProc(ref m);
                // The list asks its combo for colours as it is shown; the
                // message carries the list's window handle.
                if (m.Msg == 0x0134 /*WM_CTLCOLORLISTBOX*/ && _pending)
                {
                    // Cleared before placing, so later colour messages from repaints of the same
                    // open list never move it again.
                    _pending = false;
                    Place(m.LParam);
                }
            }

            private void Place(nint handle)
            {
                // A zero handle or a failed rectangle query leaves the list where it is.
                if (handle == 0 || !GetWindowRect(handle, out var r))
                {
                    return;
                }

                var form = _box.FindForm();
                if (form == null)
                {
                    return;
                }

                var area = form.RectangleToScreen(form.ClientRectangle);
                var combo = _box.RectangleToScreen(_box.ClientRectangle);
                var w = r.Right - r.Left;
                var h = r.Bottom - r.Top;
                var x = r.Left;
                var y = r.Top;

                // The right edge is clamped before the left, so a list wider than the client area
                // ends flush with its left edge. For a client area from 100 to 400 and a list 500
                // wide at 150, x goes to -100, then to 100.
                if (x + w > area.Right)
                {
                    x = area.Right - w;
                }
                if (x < area.Left)
                {
                    x = area.Left;
                }
                if (y + h > area.Bottom)
                {
                    // Open upwards from the combo instead.
                    var above = combo.Top - h;
                    // When the list fits neither below nor above the combo, it stays where Windows
                    // opened it.
                    if (above >= area.Top)
                    {
                        y = above;
                    }
                }

                if (x != r.Left || y != r.Top)
                {
                    // With NOSIZE and NOZORDER set, the zero size and the zero insert-after handle
                    // are ignored.
                    SetWindowPos(handle, 0, x, y, 0, 0, 0x0001 /*NOSIZE*/ | 0x0004 /*NOZORDER*/ | 0x0010 /*NOACTIVATE*/);
                }
            }
        }

        // The width an open list needs to show every entry's detail in full,
        // never narrower than the combo itself.
        internal static int ComboDetailWidth(ComboBox box)
        {
            var dpi = box.DeviceDpi / 96f;
            int column = DetailColumn(box);
            // Starting from the combo's width means the list is never made narrower than the
            // combo; with no details the result is just that width.
            int width = box.Width;
            foreach (var o in box.Items)
            {
                if (o is IComboDetail d && !string.IsNullOrEmpty(d.Detail))
                {
                    // The scroll bar width is counted whether or not the list shows one. At 144
                    // dpi, a 100 px detail in a column at 165 needs 165 + 100 + 45 plus the scroll
                    // bar.
                    width = Math.Max(width, column + TextRenderer.MeasureText(d.Detail, box.Font,
                        Size.Empty, TextFormatFlags.NoPadding).Width + (int)(30 * dpi) +
                        SystemInformation.VerticalScrollBarWidth);
                }
            }
            return width;
        }

        // Owner-drawn combo whose entries are section labels: bold and greyed
        // with a rule, not selectable, and arrow keys skip them rather than
        // landing on a row there is nothing to choose.
        internal static void HeaderCombo(ComboBox box)
        {
            box.DrawMode = DrawMode.OwnerDrawFixed;
            box.DrawItem += (s, e) => DrawComboRow(box, e);

            // A header cannot be chosen: step past it to the nearest entry
            // that can, in the direction the selection moved.
            var last = box.SelectedIndex;
            var moving = false;
            // A mouse click on a header is handled the same way: its index against the last one
            // decides which way to step.
            box.SelectedIndexChanged += (s, e) =>
            {
                // Setting SelectedIndex below raises this event again; the flag stops that nested
                // call from stepping a second time.
                if (moving)
                {
                    return;
                }
                var i = box.SelectedIndex;
                // No selection, or an entry that can be chosen, just becomes the new reference
                // point for the direction.
                if (i < 0 || !(box.Items[i] is ComboHeaderItem))
                {
                    last = i;
                    return;
                }
                var dir = i >= last ? 1 : -1;          // along the arrow key
                int n = NextChoice(box, i, dir);
                if (n < 0)
                {
                    n = NextChoice(box, i, -dir);      // otherwise back the way it came
                }
                moving = true;
                try
                {
                    // When no entry can be chosen in either direction, the previous selection is
                    // restored, which may be -1.
                    box.SelectedIndex = n < 0 ? last : n;
                }
                finally
                {
                    moving = false;
                }
                // Read back from the box rather than taken from n, so last holds the index the box
                // actually has.
                last = box.SelectedIndex;
            };
        }

        private static int NextChoice(ComboBox box, int from, int step)
        {
            // Stops at either end of the list without wrapping, so -1 means only headers lie that
            // way.
            for (int i = from + step; i >= 0 && i < box.Items.Count; i += step)
            {
                if (!(box.Items[i] is ComboHeaderItem))
                {
                    return i;
                }
            }
            return -1;
        }

        // One combo row: a header as bold grey text followed by a rule, or
        // an entry with its detail, if any, in a column to the right.
        private static void DrawComboRow(ComboBox box, DrawItemEventArgs e)
        {
            // The index is -1 when the edit portion has no entry to show.
            if (e.Index < 0)
            {
                return;
            }
            var g = e.Graphics;
            var dpi = box.DeviceDpi / 96f;
            var pad = (int)(4 * dpi);

            // A header gets the plain window background whatever its state, so a header under the
            // mouse shows no highlight.
            if (box.Items[e.Index] is ComboHeaderItem header)
            {
                using (var bg = new SolidBrush(SystemColors.Window))
                {
                    g.FillRectangle(bg, e.Bounds);
                }
                using var bold = new Font(box.Font, FontStyle.Bold);
                var size = TextRenderer.MeasureText(g, header.Text, bold,
                    new Size(int.MaxValue, e.Bounds.Height), TextFormatFlags.NoPadding);
                var label = AppTheme.Pick(Color.FromArgb(96, 96, 96), Color.FromArgb(170, 170, 170));
                TextRenderer.DrawText(g, header.Text, bold,
                    new Point(e.Bounds.Left + pad, y(size)), label,
                    TextFormatFlags.NoPadding);
                int mid = e.Bounds.Top + e.Bounds.Height / 2;
                int rule = e.Bounds.Left + pad + size.Width + (int)(6 * dpi);
                int end = e.Bounds.Right - (int)(6 * dpi);
                // A header too long to leave room after its text gets no rule.
                if (end > rule)
                {
                    using var pen = new Pen(AppTheme.Pick(Color.FromArgb(205, 205, 205), Color.FromArgb(90, 90, 90)));
                    g.DrawLine(pen, rule, mid, end, mid);
                }
                return;
            }

            e.DrawBackground();
            var text = box.Items[e.Index]?.ToString() ?? "";
            var textSize = TextRenderer.MeasureText(g, text, box.Font,
                new Size(int.MaxValue, e.Bounds.Height), TextFormatFlags.NoPadding);
            // Rows in the open list sit indented under their headers; the
            // edit portion is not indented.
            int textLeft = e.Bounds.Left + pad + ((e.State & DrawItemState.ComboBoxEdit) != 0 ? 0 : (int)(12 * dpi));
            int top = y(textSize);
            TextRenderer.DrawText(g, text, box.Font,
                new Point(textLeft, top),
                AppTheme.Ink(e), TextFormatFlags.NoPadding);

            // Details appear only in the open list; the edit portion shows the label alone.
            if ((e.State & DrawItemState.ComboBoxEdit) == 0 && box.Items[e.Index] is IComboDetail d &&
                !string.IsNullOrEmpty(d.Detail))
            {
                // A selected row draws its detail in the selection's text colour so it stays
                // readable on the highlight.
                var colour = (e.State & DrawItemState.Selected) != 0
                    ? AppTheme.Ink(e)
                    : AppTheme.Pick(Color.FromArgb(110, 110, 110), Color.FromArgb(160, 160, 160));
                TextRenderer.DrawText(g, d.Detail, box.Font,
                    new Point(e.Bounds.Left + DetailColumn(box), top),
                    colour, TextFormatFlags.NoPadding);
            }
            e.DrawFocusRectangle();

            // Centres a measured size in the row: text 15 px high in a 21 px row starts 3 px down.
            int y(Size sz) => e.Bounds.Top + (e.Bounds.Height - sz.Height) / 2;
        }

        // Left edge of the detail column: past the widest label of an entry
        // that has a detail.
        private static int DetailColumn(ComboBox box)
        {
            var dpi = box.DeviceDpi / 96f;
            int longest = 0;
            foreach (var o in box.Items)
            {
                if (o is IComboDetail d && !string.IsNullOrEmpty(d.Detail))
                {
                    longest = Math.Max(longest, TextRenderer.MeasureText(o.ToString() ?? "", box.Font,
                        Size.Empty, TextFormatFlags.NoPadding).Width);
                }
            }
            // The 16 matches the 4 px pad plus 12 px indent the rows are drawn with, leaving a 14
            // px gap after the widest label. At 96 dpi, with the longest such label 80 px wide,
            // the column starts at 16 + 80 + 14 = 110.
            return (int)(16 * dpi) + longest + (int)(14 * dpi);
        }

        // Frame a group box in a single colour, leaving a gap in the top
        // rule for the caption.
        internal static void FrameColour(GroupBox box, Color colour)
        {
            box.Paint += (s, e) =>
            {
                var g = e.Graphics;
                int w = box.Width - 1, h = box.Height - 1;
                int r = box.Font.Height / 2;
                // Space the caption leaves in the top rule; no gap when there
                // is no caption.
                const int CaptionLeft = 6;
                // A 40 px caption breaks the top rule between 6 and 46.
                int captionRight = box.Text.Length == 0 ? CaptionLeft :
                    CaptionLeft + TextRenderer.MeasureText(g, box.Text, box.Font).Width;
                var pen = new Pen(colour);
                try
                {
                    g.DrawLine(pen, 0, r, CaptionLeft, r);
                    if (captionRight < w)
                    {
                        g.DrawLine(pen, captionRight, r, w, r);
                    }
                    g.DrawLine(pen, 0, r, 0, h);
                    g.DrawLine(pen, w, r, w, h);
                    g.DrawLine(pen, 0, h, w, h);
                }
                finally
                {
                    pen.Dispose();
                }
            };
            // Repaints now so the new frame shows without waiting for the next paint.
            box.Invalidate();
        }

        /// <summary>
        /// Applies the shared look to a control and everything inside it: the
        /// application icon, the theme and DPI handling for a form, and the
        /// owner-drawn group boxes, tabs and grid headers below it.
        /// </summary>
        internal static void Apply(Control root)
        {
            if (root is Form form)
            {
                // One icon for every form.
                if (AppIcon is { } icon)
                {
                    form.Icon = icon;
                }
            }

            if (root is Form tracked)
            {
                OnScreen.TrackOpener(tracked);
            }

            // Dark and grey themes are adopted as the form is built.
            if (root is Form && (AppTheme.IsDark || AppTheme.IsGrey))
            {
                // A failure while adopting the theme is logged and the form is still built.
                try
                {
                    AppTheme.Adopt(root);
                }
                catch (Exception x)
                {
                    AppLogger.App.Exception("Theme at construction", x);
                }
            }

            // A form that does no automatic scaling is rescaled here when it
            // lands on a monitor with another DPI.
            if (root is Form { AutoScaleMode: AutoScaleMode.None } f && !OwnDpi.Contains(f.GetType().Name))
            {
                FollowDpi(f);
            }

            foreach (Control child in root.Controls)
            {
                // Handlers are removed before they are added, so applying
                // twice never attaches them twice.
                if (child is GroupBox group)
                {
                    group.Paint -= GroupBoxPaint;
                    group.Paint += GroupBoxPaint;
                }
                else if (child is TabControl tabs)
                {
                    tabs.DrawMode = TabDrawMode.OwnerDrawFixed;
                    tabs.DrawItem -= TabDrawItem;
                    tabs.DrawItem += TabDrawItem;
                }
                else if (child is DataGridView grid)
                {
                    ApplyGrid(grid);
                }

                // Every child is walked too, so group boxes, tabs and grids nested at any depth
                // get the same treatment.
                Apply(child);
            }
        }

        // Remembers the DPI a form was built at, once per form, and rescales
        // it when its handle is created or its DPI changes.
        private static void FollowDpi(Form f)
        {
            // One entry per form, so applying the look to a form twice hooks its DPI events only
            // once.
            if (_builtDpi.TryGetValue(f, out _))
            {
                return;
            }

            // Boxed so both handlers below share the one value that RescaleTo updates.
            var built = new StrongBox<int>(f.DeviceDpi);
            _builtDpi.Add(f, built);

            // A form built at one DPI can get its handle on a monitor with another; this catches
            // that first mismatch.
            f.HandleCreated += (s, e) => RescaleTo(f, built);
            // Posted rather than run inline, so the rescale happens after the DpiChanged event has
            // returned.
            f.DpiChanged += (s, e) => f.BeginInvoke(new Action(() => RescaleTo(f, built)));
        }

        // Scales the form by one factor from the DPI it was last laid out at
        // to its current one, keeping its location.
        private static void RescaleTo(Form f, StrongBox<int> built)
        {
            var now = f.DeviceDpi;
            // A zero or negative DPI on either side counts as unknown, and nothing is scaled.
            if (now <= 0 || built.Value <= 0 || now == built.Value)
            {
                return;
            }

            float k = (float)now / built.Value;
            // Recorded before scaling, so each later change is scaled from the DPI last reached,
            // and a failed scale is not retried with the same factor. From 96 to 144 the factor is
            // 1.5; back to 96 it is about 0.667.
            built.Value = now;

            try
            {
                var pin = f.Location;
                f.SuspendLayout();
                f.Scale(new SizeF(k, k));
                // Restored after scaling so the form stays where it was on screen.
                f.Location = pin;
                f.ResumeLayout(true);
                AppLogger.App.Info($"DPI: {f.GetType().Name} rescaled x{k:0.###} to {now} dpi");
            }
            catch (Exception x)
            {
                AppLogger.App.Exception("DPI rescale " + f.GetType().Name, x);
            }
        }

        private static readonly ConditionalWeakTable<Form, StrongBox<int>> _builtDpi = [];

        private static void GroupBoxPaint(object sender, PaintEventArgs e)
        {
            var box = (GroupBox)sender;
            int w = box.Width, h = box.Height;
            // Half the font height puts the top rule level with the middle of the caption.
            int midY = box.Font.Height / 2;
            var g = e.Graphics;

            // Classic group box edge: a dark top/left line and a light
            // bottom/right line, which reads the box as set into the panel.
            using (var dark = new Pen(GrooveDark))
            using (var light = new Pen(GrooveLight))
            {
                Size labelSize = TextRenderer.MeasureText(box.Text, box.Font);
                // The gap runs from 7, where the short left stub ends, to 9 past the label's
                // width: a 50 px label leaves the rule off from 7 to 59.
                int labelRight = 4 + 5 + labelSize.Width;

                g.DrawLine(dark, 2, midY, 7, midY);
                g.DrawLine(light, 2, midY + 1, 7, midY + 1);
                // The right part of the top rule is drawn only when the box is wider than the
                // label and its margins.
                if (labelRight + 1 < w - 3)
                {
                    g.DrawLine(dark, labelRight, midY, w - 3, midY);
                    g.DrawLine(light, labelRight, midY + 1, w - 3, midY + 1);
                }

                g.DrawLine(dark, 0, midY, 0, h - 2);
                g.DrawLine(light, 1, midY, 1, h - 3);

                g.DrawLine(light, w - 2, midY, w - 2, h - 2);
                g.DrawLine(dark, w - 1, midY, w - 1, h - 2);

                g.DrawLine(dark, 1, h - 2, w - 2, h - 2);
                g.DrawLine(light, 0, h - 1, w - 1, h - 1);
            }
        }

        // The tag a marked tab page carries.
        private static readonly object TabAlarm = new();

        /// <summary>
        /// Marks or clears a tab page: a marked tab's title is drawn bold and
        /// red. Passing false clears the mark.
        /// </summary>
        internal static void MarkTab(TabPage page, bool alarm)
        {
            // Reference identity: the tag carries one private object, so a
            // page whose tag is an unrelated value is never read as marked.
            if ((page.Tag == TabAlarm) == alarm)
            {
                // Nothing changes when the page is already in the asked state, so the tab strip is
                // not repainted.
                return;
            }
            // Marking replaces whatever the tag held, and clearing leaves the tag null.
            page.Tag = alarm ? TabAlarm : null;
            // The strip is repainted through the page's parent; a page not yet in a tab control
            // just records the change.
            page.Parent?.Invalidate();
        }

        internal static bool IsTabMarked(TabPage page) => Equals(page.Tag, TabAlarm);

        internal static void SetTabDot(TabPage page, Color? dot)
        {
            if (dot.HasValue)
            {
                // Colours are boxed because the table holds only reference values.
                TabDots.AddOrUpdate(page, new StrongBox<Color>(dot.Value));
            }
            else
            {
                TabDots.Remove(page);
            }
            page.Parent?.Invalidate();
        }

        internal static Color? TabDot(TabPage page) =>
            TabDots.TryGetValue(page, out var dot) ? dot.Value : null;

        // --- Tab dots: a coloured dot drawn before a tab's title.

        private static readonly ConditionalWeakTable<TabPage, StrongBox<Color>> TabDots = [];

        /// <summary>
        /// Owner-draws a tab: a face per theme, a bold title when selected or
        /// marked, a red title when marked, an optional dot before the title,
        /// and a grooved edge that leaves the selected tab open to its page.
        /// </summary>
        private static void TabDrawItem(object sender, DrawItemEventArgs e)
        {
            var tabs = (TabControl)sender;
            if (e.Index < 0 || e.Index >= tabs.TabPages.Count)
            {
                return;
            }

            var page = tabs.TabPages[e.Index];
            bool selected = (e.State & DrawItemState.Selected) != 0;
            var g = e.Graphics;
            var bounds = e.Bounds;

            bool dark = AppTheme.IsDark;
            using (var page_bg = new SolidBrush(AppTheme.IsSlate
                ? (selected ? AppTheme.SlateButton : AppTheme.SlateRaised)
                : dark
                ? (selected ? Color.FromArgb(56, 56, 56) : Color.FromArgb(38, 38, 38))
                : AppTheme.IsGrey
                ? (selected ? AppTheme.GreyFace : AppTheme.GreyTab)
                : (selected ? Color.White : Color.FromArgb(215, 215, 215))))
            {
                g.FillRectangle(page_bg, bounds);
            }

            bool marked = Equals(page.Tag, TabAlarm);
            // The bold font is made just for this tab and disposed below under the same condition;
            // the plain font belongs to the control.
            var font = (selected || marked)
                ? new Font(tabs.Font, FontStyle.Bold)
                : tabs.Font;

            // A dot at the tab's left, the title moved past it. Only for a
            // page carrying one: other tabs keep their whole area.
            var textBounds = bounds;
            var dot = TabDot(page);
            bool hasDot = dot != null;
            if (hasDot)
            {
                float dpi = tabs.DeviceDpi / 96f;
                float diameter = 7f * dpi;
                float left = bounds.Left + 7f * dpi;
                // The idle silver dot would vanish against a silver tab, so
                // it is drawn in a grey that stands out on either theme.
                var colour = dot.Value.ToArgb() == DotIdle.ToArgb()
                    ? AppTheme.Pick(Color.FromArgb(175, 175, 175), Color.FromArgb(95, 95, 95))
                    : dot.Value;
                var smoothing = g.SmoothingMode;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                using (var solid = new SolidBrush(colour))
                {
                    g.FillEllipse(solid, left, bounds.Top + (bounds.Height - diameter) / 2f,
                        diameter, diameter);
                }
                g.SmoothingMode = smoothing;
                // At 144 dpi the dot is 10.5 px wide and starts 10.5 px in, so the title starts 24
                // px past the tab's left edge.
                int textLeft = (int)Math.Ceiling(left + diameter + 2f * dpi);
                textBounds = new Rectangle(textLeft, bounds.Top,
                    bounds.Right - textLeft, bounds.Height);
            }

            // With a dot, surrounding spaces in the title are trimmed so they do not push it
            // further right.
            TextRenderer.DrawText(g,
                hasDot ? page.Text.Trim() : page.Text,
                font, textBounds,
                AppTheme.Tint(marked
                    ? (dark ? Color.FromArgb(255, 110, 110) : Color.FromArgb(200, 30, 30))
                    : !page.Enabled
                    ? (dark ? Color.FromArgb(110, 110, 110) : Color.FromArgb(160, 160, 160))
                    : (dark
                    ? (selected ? Color.White : Color.FromArgb(190, 190, 190))
                    : (selected ? Color.Black : Color.FromArgb(70, 70, 70)))),
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);

            if (selected || marked)
            {
                font.Dispose();
            }

            using var dark_line = new Pen(GrooveDark);
            using var light_line = new Pen(GrooveLight);

            if (selected)
            {
                // The selected tab lifts out of the boxed tab row: a light
                // top and left rising above it, darker right down the far
                // side, and no bottom edge at all, so it joins the page.
                g.DrawLine(dark_line, bounds.Left, bounds.Top, bounds.Right - 1, bounds.Top);
                g.DrawLine(light_line, bounds.Left + 1, bounds.Top + 1, bounds.Right - 2, bounds.Top + 1);
                g.DrawLine(dark_line, bounds.Left, bounds.Top, bounds.Left, bounds.Bottom);
                g.DrawLine(light_line, bounds.Left + 1, bounds.Top, bounds.Left + 1, bounds.Bottom);
                g.DrawLine(light_line, bounds.Right - 2, bounds.Top, bounds.Right - 2, bounds.Bottom);
                g.DrawLine(dark_line, bounds.Right - 1, bounds.Top, bounds.Right - 1, bounds.Bottom);
            }
            else
            {
                g.DrawLine(dark_line, bounds.Left, bounds.Top, bounds.Right - 1, bounds.Top);
                g.DrawLine(dark_line, bounds.Left, bounds.Top, bounds.Left, bounds.Bottom - 1);
                g.DrawLine(dark_line, bounds.Right - 1, bounds.Top, bounds.Right - 1, bounds.Bottom - 1);
            }
        }

        /// <summary>
        /// The application icon from the file beside the executable, read
        /// once; null when it cannot be read.
        /// </summary>
        internal static Icon AppIcon
        {
            get
            {
                if (_appIconRead)
                {
                    return _appIcon;
                }
                // Set before the read so a missing or broken icon file is tried only once, not for
                // every form.
                _appIconRead = true;
                try
                {
                    _appIcon = new Icon(
                        Path.Combine(AppContext.BaseDirectory, "ShackAssistant.ico"));
                }
                catch
                {
                    _appIcon = null;
                }
                return _appIcon;
            }
        }
        private static Icon _appIcon;
        private static bool _appIconRead;

        // The embedded logo for the About box, read once; null when the
        // resource is missing or unreadable.
        internal static Image AboutLogo
        {
            get
            {
                if (_aboutLogoRead)
                {
                    return _aboutLogo;
                }
                // Set first as well, so a missing resource is looked up only once and every later
                // call returns null.
                _aboutLogoRead = true;
                try
                {
                    using var stream = typeof(UITheme).Assembly
                        .GetManifestResourceStream("AboutLogo.png");
                    if (stream == null)
                    {
                        return null;
                    }

                    // A bitmap keeps reading from the stream it was made
                    // from, so the logo is a copy that no longer needs it.
                    using var copy = new MemoryStream();
                    stream.CopyTo(copy);
                    copy.Position = 0;
                    using var source = new Bitmap(copy);
                    _aboutLogo = new Bitmap(source);
                }
                catch
                {
                    _aboutLogo = null;
                }
                return _aboutLogo;
            }
        }
        private static Image _aboutLogo;
        private static bool _aboutLogoRead;
    }
}
