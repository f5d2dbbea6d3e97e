/*
 * Custom-drawn WinForms controls and a small dialog nested in CwWindow. The button key and the
 * check-box key share one static bevel painter, which swaps the light and dark edges while a key
 * is pressed or checked. The button can also paint a per-key glyph, such as the arrow and
 * trash-can pair of the clear key, with the bevel drawn over it. Two meters take values pushed in
 * by callers: a vertical dB bar with colour bands and an overload mark, and a horizontal
 * signal-to-noise bar whose threshold the user moves and which reports it back through an event.
 * The ping dialog counts down on a timer and closes itself with a Yes result when the count runs
 * out.
 */
using System.ComponentModel;
using ShackAssistant.Helpers;

namespace ShackAssistant.Forms;

public sealed partial class CwWindow : Form
{
    private sealed class KeyButton : Button
    {
        /// <summary>
        /// True only while the left button is held on the key, so the bevel is drawn sunken.
        /// </summary>
        private bool _down;
        /// <summary>
        /// Flat style with no border leaves the bevel drawn in OnPaint as the key's only edge.
        /// </summary>
        public KeyButton() { FlatStyle = FlatStyle.Flat; FlatAppearance.BorderSize = 0; UseVisualStyleBackColor = false; }
        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button == MouseButtons.Left)
            {
                _down = true;
                Invalidate();
            }
        }
        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            // Any button release clears the pressed look; the check skips a repaint when nothing
            // was pressed.
            if (_down)
            {
                _down = false;
                Invalidate();
            }
        }

        internal System.Action<Graphics, Rectangle>? Glyph; // per-key box, after the face is painted

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Glyph?.Invoke(e.Graphics, ClientRectangle);
            // The bevel is painted last so it sits on top of both the face and the glyph.
            DrawBevel(e.Graphics, ClientRectangle, _down);
        }

        // Clear key: left half an arrow, right half a little trash can.
        internal static void DrawClear(Graphics g, Rectangle r, bool up)
        {
            // The arrow takes a square of about half the height, and the trash can gets the rest
            // less a 4 px margin. For r = (0,0,40,24): half is 12, left is (3,0,12,24), and right
            // starts at 16 with width 40-15-4 = 21.
            int half = Math.Max(7, r.Height / 2);
            var left = new Rectangle(r.X + 3, r.Y, half, r.Height);
            var right = new Rectangle(left.Right + 1, r.Y, Math.Max(8, r.Right - left.Right - 4), r.Height);
            DrawArrow(g, left, up);
            DrawTrash(g, right);
        }

        private static void DrawArrow(Graphics g, Rectangle r, bool up)
        {
            // The arrow height is Height-6, kept between 8 and 12, and its width is two thirds of
            // that. For a box 24 high: tall 12 and wide 8, centred in r.
            int tall = Math.Max(8, Math.Min(r.Height - 6, 12));
            int wide = Math.Max(6, tall * 2 / 3);
            int x = r.X + (r.Width - wide) / 2, y = r.Y + (r.Height - tall) / 2;
            int mid = x + wide / 2;
            using var pen = new Pen(SystemColors.ControlText);
            var smooth = g.SmoothingMode;
            // Antialiasing is off so the 1 px lines stay crisp; the caller's mode is restored at
            // the end.
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.None;
            g.DrawLine(pen, mid, y, mid, y + tall); // stem
            // Each head is two diagonals that start wide/2 in from the tip and meet at the end of
            // the stem: the top end for up, the bottom end for down.
            if (up) { g.DrawLine(pen, x, y + wide / 2, mid, y); g.DrawLine(pen, x + wide, y + wide / 2, mid, y); }
            else { g.DrawLine(pen, x, y + tall - wide / 2, mid, y + tall); g.DrawLine(pen, x + wide, y + tall - wide / 2, mid, y + tall); }
            g.SmoothingMode = smooth;
        }

        internal static void DrawTrash(Graphics g, Rectangle r)
        {
            // The can height is Height-8, capped at CwWindow.LabH and at least 9, with width three
            // quarters of it. With r.Height 24 and LabH at least 16, h is 16 and w is 12.
            int h = Math.Max(9, Math.Min(r.Height - 8, CwWindow.LabH));
            int w = Math.Max(7, h * 3 / 4);
            int x = r.X + (r.Width - w) / 2, y = r.Y + (r.Height - h) / 2; // can top-left
            // The lid sits a quarter of the can's height below the handle, but never closer than 2
            // px.
            int lid = y + Math.Max(2, h / 4);
            using var pen = new Pen(SystemColors.ControlText);
            var smooth = g.SmoothingMode;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.None;
            g.DrawLine(pen, x + w / 3, y, x + w - w / 3, y); // handle
            g.DrawLine(pen, x - 1, lid, x + w, lid); // lid
            g.DrawLine(pen, x, lid + 1, x + 1, y + h); // side, slightly tapered
            g.DrawLine(pen, x + w - 1, lid + 1, x + w - 2, y + h);
            g.DrawLine(pen, x + 1, y + h, x + w - 2, y + h); // base
            g.DrawLine(pen, x + w / 3, lid + 3, x + w / 3, y + h - 2); // ribs
            g.DrawLine(pen, x + w - w / 3, lid + 3, x + w - w / 3, y + h - 2);
            g.SmoothingMode = smooth;
        }

        internal static void DrawBevel(Graphics g, Rectangle r, bool pressed)
        {
            // Below 4 px there is no room for the two one-pixel rings, so nothing is drawn.
            if (r.Width < 4 || r.Height < 4) { return; }
            // Rectangle.Right and Bottom lie one past the last pixel, so these are the last pixels
            // inside the key.
            int right = r.Right - 1, bottom = r.Bottom - 1;
            // Pressing swaps the highlight and shadow colours, so the same two rings make a raised
            // edge look sunken.
            Color hi = pressed ? SystemColors.ControlDarkDark : SystemColors.ControlLightLight;
            Color hi2 = pressed ? SystemColors.ControlDark : SystemColors.ControlLight;
            Color sh = pressed ? SystemColors.ControlLightLight : SystemColors.ControlDarkDark;
            Color sh2 = pressed ? SystemColors.ControlLight : SystemColors.ControlDark;
            using var penHi = new Pen(hi);
            using var penHi2 = new Pen(hi2);
            using var penSh = new Pen(sh);
            using var penSh2 = new Pen(sh2);
            g.DrawLine(penHi, r.X, r.Y, right - 1, r.Y);
            g.DrawLine(penHi, r.X, r.Y, r.X, bottom - 1);
            g.DrawLine(penHi2, r.X + 1, r.Y + 1, right - 2, r.Y + 1);
            g.DrawLine(penHi2, r.X + 1, r.Y + 1, r.X + 1, bottom - 2);
            // The shadow lines are drawn after the highlights and run the full length, so they own
            // the corner pixels.
            g.DrawLine(penSh, right, r.Y, right, bottom);
            g.DrawLine(penSh, r.X, bottom, right, bottom);
            g.DrawLine(penSh2, right - 1, r.Y + 1, right - 1, bottom - 1);
            g.DrawLine(penSh2, r.X + 1, bottom - 1, right - 1, bottom - 1);
        }
    }

    // A check button drawn with the same bevel as the macro keys.
    private sealed class ToggleKey : CheckBox
    {
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // Checked is passed as the pressed flag, so a checked key looks held down.
            KeyButton.DrawBevel(e.Graphics, ClientRectangle, Checked);
        }
    }

    // Audio level bar (-60..0 dB), green, amber or red by level. Overload draws a
    // red rim and a red band at the top.
    private sealed class LevelBar : Control
    {
        /// <summary>
        /// Hidden from the designer's property grid and never serialized; it is set only from code.
        /// </summary>
        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public bool Overload
        {
            get => _overload;
            set
            {
                // Repaints only when the value really changes.
                if (_overload == value) { return; }
                _overload = value;
                Invalidate();
            }
        }

        private bool _overload;
        /// <summary>
        /// Starts below the -60 dB floor so the bar is empty until the first reading.
        /// </summary>
        private float _db = -99;
        /// <summary>
        /// ResizeRedraw is needed because the fill height is proportional to the control's height.
        /// </summary>
        public LevelBar() { DoubleBuffered = true; SetStyle(ControlStyles.ResizeRedraw, true); }
        /// <summary>
        /// Changes under 0.4 dB are ignored to save repaints. The test compares against the last
        /// drawn value, so a slow drift still shows once it adds up to 0.4 dB.
        /// </summary>
        public void SetDb(float db) { if (Math.Abs(db - _db) >= 0.4f) { _db = db; Invalidate(); } }
        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            // The rectangle is one pixel smaller than the control so DrawRectangle's outline stays
            // inside it.
            var r = new Rectangle(0, 0, Width - 1, Height - 1);
            using (var back = new SolidBrush(AppTheme.Pick(Color.FromArgb(245, 245, 248), Color.FromArgb(42, 42, 46)))) { g.FillRectangle(back, r); }
            // Maps -60..0 dB onto the inner height (Height-2). At -30 dB with Height 102 the fill
            // is 0.5 × 100 = 50 px; anything at or below -60 gives 0.
            int fill = (int)Math.Round(Math.Clamp((_db + 60f) / 60f, 0f, 1f) * (Height - 2));
            if (fill > 0)
            {
                // The fill grows upward from the bottom border.
                var b = new Rectangle(1, Height - 1 - fill, Width - 2, fill);
                // Red above -3 dB, amber above -12 dB, green otherwise.
                using var brush = new SolidBrush(_db > -3 ? Color.FromArgb(200, 60, 60) : _db > -12 ? Color.FromArgb(220, 170, 40) : Color.FromArgb(70, 170, 90));
                g.FillRectangle(brush, b);
            }
            // The rim is 2 px wide and red in overload, 1 px and grey otherwise.
            using (var pen = new Pen(_overload ? Color.FromArgb(210, 40, 40) : Color.FromArgb(150, 150, 155), _overload ? 2 : 1))
            {
                g.DrawRectangle(pen, r);
            }

            if (_overload)
            {
                using var led = new SolidBrush(Color.FromArgb(210, 40, 40));
                // The overload band is a twelfth of the height, but never less than 3 px.
                g.FillRectangle(led, 2, 2, Width - 4, Math.Max(3, Height / 12));
            }

            // Threshold mark at 80% of the bar.
            int thr = (Height - 1) - (int)Math.Round(0.8f * (Height - 2));
            // 80% up a -60..0 scale is -12 dB, so the dotted mark lines up with the green-to-amber
            // boundary.
            using var tp = new Pen(Color.FromArgb(120, 120, 125)) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dot };
            g.DrawLine(tp, 1, thr, Width - 2, thr);
        }
    }

    // Ping received: wait for Mode Master to answer, or stop it. The countdown ends in
    // an automatic answer.
    internal sealed partial class PingAnswerDialog : Form
    {
        /// <summary>
        /// The layout is built in code. The seconds argument is the number of timer ticks before
        /// the dialog answers by itself.
        /// </summary>
        public PingAnswerDialog(string from, string id, string db, int seconds)
        {
            _left = seconds;
            SuspendLayout();
            AutoScaleDimensions = new SizeF(96, 96);
            AutoScaleMode = AutoScaleMode.Dpi;
            Text = "Bleeps - Ping";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            // GrowAndShrink lets the dialog size itself to the table of labels and buttons.
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            Padding = new Padding(14);
            Font = new Font("Arial", 9);

            var table = new TableLayoutPanel
            {
                AutoSize = true,
                ColumnCount = 1,
                Dock = DockStyle.Fill,
            };
            table.Controls.Add(new Label
            {
                Text = $"Ping from {from} ({id}), heard at {db}.",
                AutoSize = true,
                Font = new Font("Arial", 11, FontStyle.Bold),
                Margin = new Padding(0, 0, 0, 6),
            });
            _count = new Label { AutoSize = true, Margin = new Padding(0, 0, 0, 12) };
            table.Controls.Add(_count);
            var answer = new Button
            {
                Text = "Answer now",
                DialogResult = DialogResult.Yes,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                MinimumSize = new Size(100, 0),
            };
            var none = new Button
            {
                Text = "Don't answer",
                DialogResult = DialogResult.No,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                MinimumSize = new Size(100, 0),
            };
            // Right-to-left flow puts the first control added, "Don't answer", at the far right,
            // with "Answer now" to its left.
            var row = new FlowLayoutPanel
            {
                AutoSize = true,
                FlowDirection = FlowDirection.RightToLeft,
                Dock = DockStyle.Fill,
                Margin = new Padding(0),
            };
            row.Controls.Add(none);
            row.Controls.Add(answer);
            table.Controls.Add(row);
            Controls.Add(table);
            // Enter answers and Escape declines, matching the two buttons' DialogResult values.
            AcceptButton = answer;
            CancelButton = none;
            // Sets the label text before the first tick so the full count is shown when the dialog
            // opens.
            ShowCountdown();
            _tick.Tick += (_, _) =>
            {
                // Each tick takes one off the count. At zero the timer stops, ByTimer separates
                // this Yes from a click on "Answer now", and setting DialogResult closes the modal
                // dialog. With seconds at 0 or less, the first tick ends it.
                if (--_left <= 0)
                {
                    _tick.Stop();
                    ByTimer = true;
                    DialogResult = DialogResult.Yes;
                }
                else { ShowCountdown(); }
            };
            // The countdown starts only once the dialog is visible, and the timer is disposed when
            // it closes.
            Shown += (_, _) => _tick.Start();
            FormClosed += (_, _) => _tick.Dispose();
            ResumeLayout(false);
            PerformLayout();
            // The theme is applied after layout, once all child controls exist.
            UITheme.Apply(this);
        }

        private void ShowCountdown() { _count.Text = $"Mode Master answers automatically in {_left} s - or click Don't answer."; }
    }

    // One entry of the mode picker; the list shows its Text.
    private sealed record ModeChoice(KeyMode Mode, string Text, ModeFamily Family, bool Audio, string LogName, string Header, string Section)
    {
        public override string ToString() => Text;
    }

    // Signal-to-noise bar with a red threshold marker: click, drag or scroll the
    // wheel to move it. A blue line marks the level a decision was taken at.
    private sealed class LevelMeter : Control
    {
        /// <summary>
        /// Set by a left press and cleared by any release; mouse moves change the threshold only
        /// while it is set.
        /// </summary>
        private bool _dragging;
        /// <summary>
        /// Full width stands for 45 dB; all positions and values are mapped through this constant.
        /// </summary>
        private const float Scale = 45f;

        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public float Threshold
        {
            get => _threshold;
            set
            {
                // Values are clamped to 0..45. Setting it always repaints but never raises
                // ThresholdChanged; only the mouse handlers raise the event.
                _threshold = Math.Clamp(value, 0f, Scale);
                Invalidate();
            }
        }

        public event Action<float>? ThresholdChanged;

        /// <summary>
        /// -100 clamps to an empty bar until SetLevel is called.
        /// </summary>
        private float _snr = -100f;
        private float _threshold = 12f;
        /// <summary>
        /// NaN means no decision has been recorded, and the blue line is skipped.
        /// </summary>
        private float _decide = float.NaN;

        public LevelMeter()
        {
            DoubleBuffered = true;
            Cursor = Cursors.SizeWE;
        }

        /// <summary>
        /// At 144 dpi this is 1.5, so a 2-unit pen becomes 3 px.
        /// </summary>
        private float DpiScale => DeviceDpi / 96f;

        private float Pxf(float logical) => logical * DpiScale;

        public void SetLevel(float snrDb) { _snr = snrDb; Invalidate(); }

        public void SetDecide(float db) { _decide = db; Invalidate(); }

        /// <summary>
        /// Converts a pixel to dB across the inner width. With Width 92, x = 45 gives 45/90 × 45 =
        /// 22.5 dB. Max(1, …) prevents division by zero on a control 2 px wide or narrower.
        /// </summary>
        private float FromX(int x) => Math.Clamp((float)x / Math.Max(1, Width - 2) * Scale, 0f, Scale);

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button != MouseButtons.Left) { return; }
            _dragging = true;
            // A press moves the marker straight to the click point, then dragging follows the
            // mouse.
            Threshold = FromX(e.X);
            ThresholdChanged?.Invoke(_threshold);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (!_dragging) { return; }
            Threshold = FromX(e.X);
            ThresholdChanged?.Invoke(_threshold);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            _dragging = false;
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            base.OnMouseWheel(e);
            // Each wheel event moves the threshold by exactly 1 dB in the wheel's direction,
            // whatever the delta size. The event still fires when the value is already clamped at
            // an end.
            Threshold = _threshold + Math.Sign(e.Delta);
            ThresholdChanged?.Invoke(_threshold);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            int w = Width, h = Height;
            float frac = Math.Clamp(_snr / Scale, 0f, 1f);
            using (var back = new SolidBrush(AppTheme.Pick(Color.FromArgb(238, 238, 240), Color.FromArgb(42, 42, 46))))
            {
                g.FillRectangle(back, 0, 0, w, h);
            }

            // The bar turns green once the SNR reaches the threshold; below it, a grey that
            // depends on the theme is used.
            using (var bar = new SolidBrush(_snr >= _threshold ? Color.FromArgb(70, 170, 70) : AppTheme.Pick(Color.FromArgb(170, 175, 185), Color.FromArgb(105, 110, 120))))
            {
                g.FillRectangle(bar, 1f, 1f, Math.Max(0f, (w - 2) * frac), h - 2);
            }

            if (!float.IsNaN(_decide))
            {
                // The same 1 px-offset mapping is used for the threshold marker, so both lines
                // share one scale.
                float dx = 1f + (w - 2) * Math.Clamp(_decide / Scale, 0f, 1f);
                using var decidePen = new Pen(Color.FromArgb(40, 90, 210), Pxf(1.4f));
                g.DrawLine(decidePen, dx, 1f, dx, h - 1);
            }

            float tx = 1f + (w - 2) * Math.Clamp(_threshold / Scale, 0f, 1f);
            using (var thrPen = new Pen(Color.FromArgb(200, 40, 40), Pxf(2f)))
            {
                g.DrawLine(thrPen, tx, 1f, tx, h - 1);
            }

            using (var caps = new SolidBrush(Color.FromArgb(200, 40, 40)))
            {
                // The caps are 6×4 logical pixels, scaled for DPI and centred on the red line at
                // the top and bottom edges.
                float capW = Pxf(6f);
                float capH = Pxf(4f);
                g.FillRectangle(caps, tx - capW / 2f, 0f, capW, capH);
                g.FillRectangle(caps, tx - capW / 2f, h - capH, capW, capH);
            }

            using (var rim = new Pen(Color.FromArgb(150, 150, 160)))
            {
                // The rim is drawn last, over the edges of the bar and the caps.
                g.DrawRectangle(rim, 0, 0, w - 1, h - 1);
            }
        }
    }
}
