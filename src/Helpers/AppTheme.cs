using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace ShackAssistant.Helpers
{
    /// <summary>
    /// Dark mode for the whole app, in a way that needs no per-form code.
    /// Forms that already exist are taken in when the app goes idle, and
    /// controls added later are taken in as they appear.
    /// </summary>
    internal static class AppTheme
    {
        public const string Light = "light";
        public const string Dark = "dark";

        /// <summary>"auto" follows the system dark/light setting.</summary>
        public const string Auto = "auto";

        public static SystemColorMode ModeFor(string theme) =>
            theme == Dark ? SystemColorMode.Dark :
            theme == Auto ? SystemColorMode.System :
            SystemColorMode.Classic;

        #region Native

        [DllImport("uxtheme.dll", EntryPoint = "#135")]
        private static extern int SetPreferredAppMode(int mode);

        [DllImport("uxtheme.dll", EntryPoint = "#136")]
        private static extern void FlushMenuThemes();

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetClassName(nint hwnd, StringBuilder name, int size);

        [DllImport("uxtheme.dll", CharSet = CharSet.Unicode)]
        private static extern int SetWindowTheme(nint hwnd, string app, string? list);

        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(nint hwnd, int attr, ref int value, int size);

        private const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20;

        #endregion

        #region The colours the app uses around the place

        /// <summary>
        /// For painted controls, which cannot take the dark theme from Windows.
        /// They ask this instead of hardcoding.
        /// </summary>
        public static bool IsDark => Application.IsDarkModeEnabled;

        public static Color Pick(Color light, Color dark) => IsDark ? dark : light;

        /// <summary>The theme key that Install was given (SettingsForm's ThemeChoices).</summary>
        private static string _theme = Light;

        /// <summary>The background of a field the user types or reads text in.</summary>
        public static Color Field => Pick(SystemColors.Window, Color.FromArgb(30, 30, 30));

        public static bool IsSlate => _theme == "slate";
        public static bool IsGrey => _theme == "grey";

        public static readonly Color SlateFace = Color.FromArgb(196, 204, 214);
        public static readonly Color SlateRaised = Color.FromArgb(176, 186, 198);
        public static readonly Color SlateButton = Color.FromArgb(150, 162, 178);
        public static readonly Color GreyFace = Color.FromArgb(206, 207, 210);
        public static readonly Color GreyTab = Color.FromArgb(194, 195, 198);

        /// <summary>
        /// The night themes keep the eyes dark-adapted: every painted colour is turned into a
        /// shade of red or green of the same brightness. Other themes leave it as it is.
        /// </summary>
        public static Color Tint(Color c)
        {
            if (_theme != "night_red" && _theme != "night_green") return c;
            int v = (c.R * 30 + c.G * 59 + c.B * 11) / 100;
            return _theme == "night_red" ? Color.FromArgb(c.A, v, v / 8, v / 8) : Color.FromArgb(c.A, v / 8, v, v / 8);
        }

        /// <summary>The text colour of an owner-drawn list or combo item.</summary>
        public static Color Ink(DrawItemEventArgs e) =>
            Tint((e.State & DrawItemState.Selected) != 0 ? SystemColors.HighlightText : e.ForeColor);

        #endregion

        #region Taking controls in

        private static readonly ConditionalWeakTable<Control, StrongBox<Color>> Adopted = new();

        private static readonly ConditionalWeakTable<TabControl, TabFrame> Frames = new();

        private static readonly ConditionalWeakTable<Control, object> Colours = new();

        private static readonly ConditionalWeakTable<ToolStripItem, StrongBox<Color>> AdoptedItems = new();

        /// <summary>
        /// Paints the frame of a tab control, which the native control draws light,
        /// in the control colour with a grey outline around the page and the tabs.
        /// </summary>
        private sealed class TabFrame : NativeWindow
        {
            private const int WM_PAINT = 0x000F;
            private const int WM_PRINT = 0x0317;
            private const int WM_PRINTCLIENT = 0x0318;

            private readonly TabControl _tc;

            public TabFrame(TabControl tc)
            {
                _tc = tc;
                // A handle that already exists is attached now; later handles, such as after a
                // handle recreate, are attached on HandleCreated and released on HandleDestroyed.
                if (tc.IsHandleCreated) AssignHandle(tc.Handle);
                tc.HandleCreated += (s, e) => AssignHandle(tc.Handle);
                tc.HandleDestroyed += (s, e) => ReleaseHandle();
                tc.Invalidate();
            }

            /// <summary>
            /// Painted after the base does, over whatever the base has put down. It is the
            /// part of the client outside the DisplayRectangle that is filled, with the tab
            /// caps left alone. Only top and bottom alignment are handled.
            /// </summary>
            protected override void WndProc(ref Message m)
            {
                // The base paints first and this draws on top; reversing the order would have the
                // native light frame painted over this one.
                base.WndProc(ref m);
                if (m.Msg is not (WM_PAINT or WM_PRINT or WM_PRINTCLIENT)) return;
                if (_tc.Alignment is not (TabAlignment.Top or TabAlignment.Bottom)) return;
                if (_tc.TabCount == 0) return;

                try
                {
                    // WM_PRINT/WM_PRINTCLIENT bring their own hdc in wParam.
                    using var graphics = m.Msg == WM_PAINT
                        ? Graphics.FromHwnd(_tc.Handle)
                        : Graphics.FromHdc(m.WParam);

                    var display = _tc.DisplayRectangle;
                    // The filled region is the client minus the page area and minus each tab
                    // shrunk by one pixel, so the tab captions are left as drawn and only the
                    // frame and the strip behind the tabs get the control colour.
                    using var framed = new Region(_tc.ClientRectangle);
                    framed.Exclude(display);
                    for (int i = 0; i < _tc.TabCount; i++)
                        framed.Exclude(Rectangle.Inflate(_tc.GetTabRect(i), -1, -1));

                    using (var brush = new SolidBrush(SystemColors.Control))
                        graphics.FillRegion(brush, framed);

                    using var pen = new Pen(Color.FromArgb(92, 92, 92));
                    var outer = Rectangle.Inflate(display, 1, 1);
                    // DrawRectangle covers Width+1 by Height+1 pixels, hence the -1s; the outline
                    // sits one pixel outside the DisplayRectangle.
                    graphics.DrawRectangle(pen, outer.X, outer.Y, outer.Width - 1, outer.Height - 1);
                    for (int i = 0; i < _tc.TabCount; i++)
                    {
                        var r = _tc.GetTabRect(i);
                        graphics.DrawRectangle(pen, r.X, r.Y, r.Width - 1, r.Height - 1);
                    }
                }
                // A tab strip that cannot be painted is no worse off than it was before
                // this existed.
                catch { }
            }
        }

        private static readonly ConditionalWeakTable<DateTimePicker, PickerInk> Pickers = new();

        /// <summary>
        /// A date/time picker does not take the dark theme, so its painting is
        /// inverted.
        /// </summary>
        private sealed class PickerInk : NativeWindow
        {
            private const int WM_PAINT = 0x000F;
            private const int WM_ERASEBKGND = 0x0014;

            private readonly DateTimePicker _d;

            public PickerInk(DateTimePicker d)
            {
                _d = d;
                if (d.IsHandleCreated) AssignHandle(d.Handle);
                d.HandleCreated += (s, e) => AssignHandle(d.Handle);
                d.HandleDestroyed += (s, e) => ReleaseHandle();
                d.Invalidate();
            }

            /// <summary>
            /// One matrix applied in the draw: every channel is inverted and scaled, so
            /// white comes out dark grey rather than black.
            /// </summary>
            private static readonly ImageAttributes Invert = MakeInvert();

            private static ImageAttributes MakeInvert()
            {
                var a = new ImageAttributes();
                // Row i scales channel i by -0.82 and the last row adds 1, so each channel becomes
                // 1 - 0.82 * value: white (1.0) comes out at 0.18, about 46 of 255, and black
                // comes out white. Alpha passes through unchanged.
                a.SetColorMatrix(new ColorMatrix(new[]
                {
                    new[] { -0.82f, 0f,    0f,    0f, 0f },
                    new[] { 0f,    -0.82f, 0f,    0f, 0f },
                    new[] { 0f,     0f,   -0.82f, 0f, 0f },
                    new[] { 0f,     0f,    0f,    1f, 0f },
                    new[] { 1f,     1f,    1f,    0f, 1f },
                }));
                return a;
            }

            protected override void WndProc(ref Message m)
            {
                // The client area is painted over in WM_PAINT, so nothing useful comes of
                // erasing the background first.
                if (m.Msg == WM_ERASEBKGND) { m.Result = (nint)1; return; }

                // Only a real WM_PAINT with no DC in wParam is redirected; a paint that brings its
                // own DC, and a control with no area (a zero-sized bitmap would throw), go to the
                // base untouched.
                if (m.Msg != WM_PAINT || m.WParam != IntPtr.Zero
                    || _d.Width <= 0 || _d.Height <= 0) { base.WndProc(ref m); return; }

                // Paint to an off-screen bitmap, then draw it inverted to the window.
                var dc = BeginPaint(Handle, out var ps);
                try
                {
                    // The bitmap is the whole control, not just the update rectangle, so every
                    // WM_PAINT repaints the full face inverted.
                    using var bmp = new Bitmap(_d.Width, _d.Height, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
                    using (var g = Graphics.FromImage(bmp))
                    {
                        var hdc = g.GetHdc();
                        // The base is handed a WM_PAINT with the bitmap's DC in wParam, so it
                        // draws into the bitmap instead of calling BeginPaint on the window again.
                        var mm = Message.Create(Handle, WM_PAINT, hdc, IntPtr.Zero);
                        base.WndProc(ref mm);
                        // The HDC has to be released before the Graphics is disposed and before
                        // the bitmap is drawn, or the native drawing is not flushed into the
                        // bitmap.
                        g.ReleaseHdc(hdc);
                    }
                    using var live = Graphics.FromHdc(dc);
                    live.DrawImage(bmp, new Rectangle(0, 0, bmp.Width, bmp.Height),
                        0, 0, bmp.Width, bmp.Height, GraphicsUnit.Pixel, Invert);
                }
                catch { }
                finally { EndPaint(Handle, ref ps); }
                m.Result = IntPtr.Zero;
            }

            #region Native

            [StructLayout(LayoutKind.Sequential)]
            private struct PAINTSTRUCT
            {
                public nint hdc;
                public bool fErase;
                public int l, t, r, b;
                public bool fRestore, fIncUpdate;
                [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)] public byte[] rgb;
            }

            [DllImport("user32.dll")] private static extern nint BeginPaint(nint h, out PAINTSTRUCT p);
            [DllImport("user32.dll")] private static extern bool EndPaint(nint h, ref PAINTSTRUCT p);

            #endregion
        }

        public static void Adopt(Control c)
        {
            // Read once, so every step below takes the same branch.
            bool dark = IsDark;

            // Whether a control has been taken in is decided once per control. The first ForeColor
            // is stored as the colour asked for, and ControlAdded is hooked only once, so adopting
            // again never stacks handlers.
            if (!Adopted.TryGetValue(c, out _))
            {
                Adopted.Add(c, new StrongBox<Color>(c.ForeColor));
                Rounded.Take(c);

                // Controls added later are taken in as they appear.
                c.ControlAdded += (s, e) => { if (e.Control != null) Adopt(e.Control); };
            }

            // In light mode nothing is recoloured; only the children are walked.
            if (!dark)
            {
                // The children are copied to an array first, because adopting a child can add or
                // remove controls and change the collection while it is being walked.
                foreach (Control child in c.Controls.Cast<Control>().ToArray())
                {
                    // A failing child is logged and skipped, so one bad control does not stop the
                    // rest of the tree from being taken in.
                    try { Adopt(child); }
                    catch (Exception ex)
                    {
                        AppLogger.App.Exception($"Theme: {child.GetType().Name}", ex);
                    }
                }
                return;
            }

            // Colours holds each control only while it is alive, and the handlers are hooked only
            // once per control; it is filled only in dark mode.
            if (!Colours.TryGetValue(c, out _))
            {
                Colours.Add(c, null);
                c.BackColorChanged += (s, e) => { if (!_busy) Fix(c); };
                c.ForeColorChanged += (s, e) =>
                {
                    if (_busy) return;
                    // A ForeColor set from outside becomes the new colour asked for, so Fix then
                    // keeps it readable instead of putting back the old one. Writes made by Fix
                    // itself are skipped through _busy.
                    if (Adopted.TryGetValue(c, out var first)) first.Value = c.ForeColor;
                    Fix(c);
                };

                if (c is CheckBox cb)
                    cb.CheckedChanged += (s, e) => { if (!_busy) Fix(c); };

                if (c is DataGridView dgv)
                    dgv.CellFormatting += GridCell;

                // Tool strip items are components, not controls, so they are taken in
                // separately, now and as they are added.
                if (c is ToolStrip strip)
                {
                    foreach (ToolStripItem it in strip.Items.Cast<ToolStripItem>()) AdoptItem(it);
                    strip.ItemAdded += (s, e) => { if (e.Item != null) AdoptItem(e.Item); };
                }
            }

            // Fix runs every time Adopt is called, even for a control already taken in, so calling
            // Adopt again puts the colours right once more.
            Fix(c);
            foreach (Control child in c.Controls.Cast<Control>().ToArray())
            {
                try { Adopt(child); }
                catch (Exception ex) { AppLogger.App.Exception($"Dark theme: {child.GetType().Name}", ex); }
            }
        }

        // Writing ForeColor and BackColor from inside our own changed handlers is
        // legitimate, but it would otherwise start the loop again.
        private static bool _busy;

        /// <summary>Recolour one control according to whatever it is.</summary>
        private static void Fix(Control c)
        {
            // _busy is a single static flag, not one per control. While any Fix runs, every
            // changed handler, the item hooks included, returns at once.
            _busy = true;
            try
            {
                Color bg = c.BackColor;
                // A TabPage that uses the visual-style colour paints the light theme face, so it
                // is switched to a plain control colour first; after that the background checks
                // below see the real colour.
                if (c is TabPage tp && tp.UseVisualStyleBackColor)
                {
                    tp.UseVisualStyleBackColor = false;
                    tp.BackColor = SystemColors.Control;
                    bg = tp.BackColor;
                }

                // Only a plain near-white background is put right; a colour somebody
                // picked stays.
                if (!bg.IsSystemColor && bg.A == 255 && IsPlainLight(bg)
                    && c is not PictureBox)
                    c.BackColor = c is TextBoxBase or ListControl or ListView or DataGridView
                        ? SystemColors.Window : SystemColors.Control;
                // The colour is read again, because the assignment above may have changed it.
                bg = c.BackColor;

                // A flat button sits on its own BackColor rather than the theme's grey face.
                if (!bg.IsSystemColor && bg.A == 255 && c is ButtonBase b && b.FlatStyle is FlatStyle.Standard or FlatStyle.System
                    && (b is Button || b is CheckBox { Appearance: Appearance.Button }
                                    || b is RadioButton { Appearance: Appearance.Button }))
                {
                    b.FlatStyle = FlatStyle.Flat;
                    b.FlatAppearance.BorderColor = SystemColors.ControlDark;
                    b.UseVisualStyleBackColor = false;
                }

                if (c is LinkLabel link)
                {
                    // Readable on the dark background.
                    link.LinkColor        = Color.FromArgb(0x78, 0xAA, 0xFF);
                    link.ActiveLinkColor  = Color.FromArgb(0xAA, 0xCD, 0xFF);
                    link.VisitedLinkColor = Color.FromArgb(0xAF, 0x96, 0xF0);
                }

                // GridColours is run on every Fix of a grid, so any style change that raises
                // BackColorChanged puts the grid colours back.
                if (c is DataGridView dgv) GridColours(dgv);

                // A sunken 3D edge shows light on a dark form; a single line does not.
                if (c is TextBoxBase { BorderStyle: BorderStyle.Fixed3D } tb)
                    tb.BorderStyle = BorderStyle.FixedSingle;

                if (c is ListBox { BorderStyle: BorderStyle.Fixed3D } lb)
                    lb.BorderStyle = BorderStyle.FixedSingle;

                if (c is Panel { BorderStyle: not BorderStyle.None } pnl)
                    pnl.BorderStyle = BorderStyle.None;

                if (c is UserControl { BorderStyle: not BorderStyle.None } uc)
                    uc.BorderStyle = BorderStyle.None;

                if (c is DateTimePicker picker && !Pickers.TryGetValue(picker, out _))
                    Pickers.Add(picker, new PickerInk(picker));

                if (c is TabControl tabs && !Frames.TryGetValue(tabs, out _))
                    Frames.Add(tabs, new TabFrame(tabs));

                // The foreground asked for is kept where it reads against what is
                // behind the control, and moved only as far as needed where it does not.
                if (Adopted.TryGetValue(c, out var asked)
                    && Readable(asked.Value, Behind(c)).ToArgb() != c.ForeColor.ToArgb())
                    c.ForeColor = Readable(asked.Value, Behind(c));
            }
            catch (Exception ex)
            {
                AppLogger.App.Exception($"Dark theme: {c.GetType().Name}", ex);
            }
            finally
            {
                _busy = false;
            }
        }

        /// <summary>
        /// The cell styles, headers and background of a grid, which is what its cells are
        /// painted with rather than the control-level BackColor/ForeColor.
        /// </summary>
        public static void GridColours(DataGridView g)
        {
            // A grid in light mode is left as it is, even when called from outside the class.
            if (!IsDark) return;
            g.EnableHeadersVisualStyles = false;
            g.ColumnHeadersDefaultCellStyle.BackColor = UITheme.HeaderBack;
            g.ColumnHeadersDefaultCellStyle.ForeColor = UITheme.HeaderText;
            g.RowHeadersDefaultCellStyle.BackColor = UITheme.HeaderBack;
            g.RowHeadersDefaultCellStyle.ForeColor = UITheme.HeaderText;
            g.DefaultCellStyle.BackColor = SystemColors.Window;
            g.DefaultCellStyle.ForeColor = SystemColors.WindowText;
            g.DefaultCellStyle.SelectionBackColor = Color.FromArgb(0x28, 0x5A, 0xA0);
            g.DefaultCellStyle.SelectionForeColor = Color.White;
            g.BackgroundColor = SystemColors.Control;
            g.GridColor = Color.FromArgb(0x46, 0x46, 0x46);
            g.BorderStyle = BorderStyle.None;
        }

        /// <summary>
        /// Darkens a light, pale background given to a single cell and keeps the cell's
        /// text readable against whatever background it ends up with.
        /// </summary>
        private static void GridCell(object? sender, DataGridViewCellFormattingEventArgs e)
        {
            var style = e.CellStyle;
            // An empty or see-through cell background is left alone; only opaque colours given to
            // a cell are judged.
            if (style == null || style.BackColor.IsEmpty || style.BackColor.A != 255) return;

            var back = Color.FromArgb(style.BackColor.ToArgb());                 // drop the alpha, keep the hue
            // Only pale, weakly saturated backgrounds are darkened. Near-white (brightness above
            // 0.97) becomes the window colour and other pale tints become a fixed dark grey; a
            // strong highlight colour stays as it is.
            if (back.GetBrightness() > 0.82f && back.GetSaturation() < 0.6f)
                style.BackColor = back.GetBrightness() > 0.97f
                    ? SystemColors.Window : Color.FromArgb(0x3C, 0x3E, 0x44);
            // The foreground is made readable even when the background was not changed; an empty
            // ForeColor is judged as the window text colour.
            style.ForeColor = Readable(style.ForeColor.IsEmpty ? SystemColors.WindowText : style.ForeColor, style.BackColor);
        }

        private sealed class ItemHook
        {
            public ToolStripItem? item;
            public StrongBox<Color>? asked;

            internal void Recolour()
            {
                // This shares the global _busy with Fix, so a change caused by Fix or by this
                // method does not loop back into itself.
                if (_busy) return;
                _busy = true;
                try
                {
                    // asked and item are set by AdoptItem before any handler is attached, so
                    // neither is null here.
                    var want = Readable(asked!.Value, item!.BackColor);
                    if (want.ToArgb() != item.ForeColor.ToArgb()) item.ForeColor = want;
                }
                // A button that cannot be recoloured is no worse off than it was before.
                catch { }
                finally { _busy = false; }
            }

            internal void OnForeColorChanged(object? sender, EventArgs e)
            {
                if (_busy) return;
                asked!.Value = item!.ForeColor;
                Recolour();
            }

            internal void OnBackColorChanged(object? sender, EventArgs e) => Recolour();
        }

        /// <summary>
        /// Keeps a tool strip item's text readable against its background, now and
        /// whenever either colour changes.
        /// </summary>
        private static void AdoptItem(ToolStripItem i)
        {
            // An item is hooked only once; the table holds the hook only as long as the item is
            // alive.
            if (AdoptedItems.TryGetValue(i, out _)) return;
            var h = new ItemHook
            {
                item = i,
                asked = new StrongBox<Color>(i.ForeColor)
            };
            AdoptedItems.Add(i, h.asked);

            i.ForeColorChanged += h.OnForeColorChanged;
            i.BackColorChanged += h.OnBackColorChanged;

            h.Recolour();
        }

        #region Colour decisions

        /// <summary>
        /// Near-white and unsaturated: the plain light colour nobody picked for a reason.
        /// </summary>
        internal static bool IsPlainLight(Color c) =>
            c.GetSaturation() < 0.12f && c.GetBrightness() > 0.7f;

        /// <summary>
        /// What is actually behind a control. A checked flat checkbox with button
        /// appearance shows its FlatAppearance.CheckedBackColor; otherwise it is the
        /// first opaque BackColor up the parents.
        /// </summary>
        private static Color Behind(Control c)
        {
            if (c is CheckBox { Appearance: Appearance.Button, Checked: true,
                                 FlatStyle: FlatStyle.Flat } cb
                && !cb.FlatAppearance.CheckedBackColor.IsEmpty)
                return cb.FlatAppearance.CheckedBackColor;

            // The control itself is checked first; a transparent BackColor moves the search to the
            // parent, and with no opaque ancestor the result is the control colour.
            for (Control? p = c; p != null; p = p.Parent)
                if (p.BackColor.A == 255) return p.BackColor;
            return SystemColors.Control;
        }

        /// <summary>
        /// Keep <paramref name="fore"/>'s hue and saturation and move only its
        /// lightness, the least possible, until it reads against the background.
        /// </summary>
        internal static Color Readable(Color fore, Color back)
        {
            var f = Color.FromArgb(fore.ToArgb());                               // strip the alpha
            // 4.5 is the WCAG AA ratio for normal text. A foreground that already reaches it is
            // returned with its original alpha.
            if (Contrast(f, back) >= 4.5) return fore;

            bool darkBack = Luminance(back) < 0.4;
            // Neutrals have no hue to preserve.
            if (f.GetSaturation() < 0.15f || !darkBack)
                return darkBack ? Color.FromArgb(235, 235, 235) : Color.Black;

            // The colour moves toward white in tenths of the distance: red (200,0,0) on black
            // starts at ratio 4.2 and step 1 gives (205,25,25). After ten steps it is pure white,
            // so the final return is reached only if even white falls short.
            for (int step = 1; step <= 10; step++)
            {
                int t = darkBack ? 255 : 0;
                var c = Color.FromArgb(
                    f.R + (t - f.R) * step / 10,
                    f.G + (t - f.G) * step / 10,
                    f.B + (t - f.B) * step / 10);
                if (Contrast(c, back) >= 4.5) return c;
            }
            return darkBack ? Color.White : Color.Black;
        }

        /// <summary>WCAG contrast ratio, 1.0 (identical) to 21 (black on white).</summary>
        internal static double Contrast(Color a, Color b)
        {
            double la = Luminance(a), lb = Luminance(b);
            // The 0.05 offsets keep the ratio finite with black: white on black is (1.05)/(0.05) =
            // 21.
            return (Math.Max(la, lb) + 0.05) / (Math.Min(la, lb) + 0.05);
        }

        private static double Luminance(Color c)
        {
            static double L(int v)
            {
                double s = v / 255.0;
                // The sRGB linearisation as WCAG gives it, using the 0.03928 threshold.
                return s <= 0.03928 ? s / 12.92 : Math.Pow((s + 0.055) / 1.055, 2.4);
            }
            c = Color.FromArgb(c.ToArgb());                                      // strip the alpha
            return 0.2126 * L(c.R) + 0.7152 * L(c.G) + 0.0722 * L(c.B);
        }

        #endregion

        #endregion

        /// <summary>
        /// Called once, before the main form is created.
        /// </summary>
        public static void Install(string theme)
        {
            // The colour mode has to be set before any window is created, or the forms already
            // made keep the old palette.
            _theme = theme;
            Application.SetColorMode(ModeFor(theme));

            // The Idle handler stays attached for the life of the app, so forms opened later are
            // also taken in on the next idle.
            Application.Idle += TakeInOpenForms;

            if (IsDark)
            {
                try
                {
                    // Ordinal exports 135 and 136 from uxtheme; 2 asks for dark menus and context
                    // menus. A failure only leaves the menus light.
                    SetPreferredAppMode(2);
                    FlushMenuThemes();
                }
                catch { }
            }
        }

        private static void TakeInOpenForms(object? sender, EventArgs e)
        {
            // Open forms with a handle that have not been taken in yet are taken in now.
            try
            {
                foreach (var f in Application.OpenForms.Cast<Form>().ToArray())
                    if (f.IsHandleCreated && !f.InvokeRequired && !Adopted.TryGetValue(f, out _))
                        WindowShown(f.Handle);
            }
            catch (Exception ex)
            {
                AppLogger.App.Exception("Dark theme", ex);
            }
        }

        /// <summary>
        /// Gives a window the dark title bar, and a tooltip window the dark theme,
        /// then takes in the control that owns the handle.
        /// </summary>
        public static void WindowShown(nint hwnd)
        {
            if (IsDark)
            {
                int on = 1;
                // The dark title bar is asked for on every window, because a failure of the call
                // is ignored and nothing else depends on it.
                try { DwmSetWindowAttribute(hwnd, DWMWA_USE_IMMERSIVE_DARK_MODE, ref on, sizeof(int)); }
                catch { }

                // Win32 tooltips take DarkMode_Explorer's theme.
                var cls = new StringBuilder(64);
                // Tooltip windows have no Control, so this is the only theming they get; the
                // 64-character buffer is enough for the class name being compared.
                if (GetClassName(hwnd, cls, cls.Capacity) > 0 && cls.ToString().Contains("tooltips_class32"))
                {
                    try { SetWindowTheme(hwnd, "DarkMode_Explorer", null); }
                    catch { }
                }
            }
            // Native windows with no WinForms control get only the title bar and tooltip treatment
            // above.
            if (Control.FromHandle(hwnd) is { } c)
            {
                Adopt(c);
                if (c is Form f) AppLogger.App.Info($"Dark theme: {f.GetType().Name} taken in");
            }
        }
    }
}
