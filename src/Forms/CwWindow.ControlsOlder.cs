/*
 * Holds the CW window's static palettes, mode list and label factories, the audio capture
 * callback, and the nested owner-drawn controls the window uses. Each captured block is checked
 * for clipping, passed through the receive gain and then fed to the spectrum, to one decoder
 * (Morse or RTTY, chosen under _decLock) and to the skimmer. The nested controls are a vertical dB
 * bar with an overload flag, a flat push button that draws its own glyph and bevel, a bevelled
 * toggle, and a horizontal SNR meter whose threshold the user drags or scrolls. The bevel drawing
 * is shared by the push button and the toggle.
 */
using ShackAssistant.Helpers;
using ShackAssistant.Helpers.Audio;
using ShackAssistant.Helpers.Rig;
using ShackAssistant.Models;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace ShackAssistant.Forms
{
    /// <summary>
    /// The CW window: keys the rig as Morse (or AFSK), receives Morse or RTTY from the sound input and shows
    /// a waterfall.
    ///
    /// THREADING: the audio thread feeds the decoders while the UI thread reads them, so both go through _decLock.
    /// </summary>
    public sealed partial class CwWindow : Form
    {
        private static readonly Color MacroGround = Color.FromArgb(206, 206, 206);

        private static readonly Color RxGreen = Color.FromArgb(120, 200, 120);

        private static readonly Color TxRed = Color.FromArgb(210, 60, 60);

        private static readonly int[] WfSpeeds = { 50, 100, 200 };

        // Words the word tip leaves out.
        private static readonly HashSet<string> GlueWords = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "DE", "CQ", "K", "KN", "BK", "AR", "SK", "TU", "R", "QRZ", "UP", "PSE", "TEST",
            "ES", "UR", "RST", "OP", "QTH", "NR", "NAME", "TNX", "TKS", "GM", "GA", "GE", "73", "5NN"
        };

        private static readonly Color ToggleOn = Color.FromArgb(150, 220, 150);

        private static readonly Color ToggleOver = Color.FromArgb(128, 205, 128);

        private static readonly Color ToggleDown = Color.FromArgb(110, 190, 110);

        /// <summary>
        /// Display order of the key modes; ModeChoice.ToString returns the caption, so a list
        /// control shows "CW", "CW-AFSK" and so on while the item still carries its KeyMode.
        /// </summary>
        private static readonly ModeChoice[] ModeChoices =
        {
            new ModeChoice(KeyMode.Cw, "CW"),
            new ModeChoice(KeyMode.CwAfsk, "CW-AFSK"),
            new ModeChoice(KeyMode.Rtty, "RTTY"),
            new ModeChoice(KeyMode.RttyAfsk, "RTTY-AFSK")
        };

        // The bar caption label: left-aligned, vertically centred on the bar.
        internal static Label MakeBarLabel(string text, int x, int w, Font font = null)
        {
            // AutoSize is off so the given width and the LabH height hold, and the fixed y of 4
            // sets the vertical position on the bar; when no font is passed, a new Arial 9 font is
            // made for each label.
            return new Label
            {
                Text = text,
                Location = new Point(x, 4),
                Width = w,
                Height = LabH,
                AutoSize = false,
                TextAlign = ContentAlignment.MiddleLeft,
                Font = font ?? new Font("Arial", 9F)
            };
        }

        internal static Label MakeCenterLabel(string text, bool bold = false)
        {
            return new Label
            {
                Text = text,
                AutoSize = false,
                TextAlign = ContentAlignment.MiddleCenter,
                Font = new Font("Arial", 9F, bold ? FontStyle.Bold : FontStyle.Regular)
            };
        }

        /// <summary>
        /// Splits the trimmed, upper-cased word into call and report and keeps the report part; if
        /// that part is empty, the untrimmed original word goes to CwReport.FromCut instead.
        /// </summary>
        internal static string ExtractReport(string w)
        {
            string report = CwCallsign.SplitOnReport(w.Trim().ToUpperInvariant()).Item2;
            if (report.Length <= 0) return CwReport.FromCut(w);
            return report;
        }

        /// <summary>
        /// Runs on the audio thread. Blocks are dropped while the capture warm-up time has not
        /// passed and while sending is in progress; a null Sending counts as not sending.
        /// </summary>
        private void OnCaptureSamples(float[] s)
        {
            if (DateTime.UtcNow < _captureWarmUntil) return;
            if (Sending?.IsSending ?? false) return;
            // The clip test looks at the raw samples before gain, so an input near full scale
            // (magnitude 0.985 or more) lights the warning for two seconds even if the gain later
            // lowers it.
            for (int i = 0; i < s.Length; i++)
            {
                if (Math.Abs(s[i]) >= 0.985f)
                {
                    _clipUntil = DateTime.UtcNow.AddSeconds(2);
                    // One clipped sample is enough to set the two-second hold, so the scan stops
                    // at the first hit.
                    break;
                }
            }
            // A true result from ApplyRxGain also starts the two-second clip hold; everything
            // after this line sees the gained samples.
            if (ApplyRxGain(s)) _clipUntil = DateTime.UtcNow.AddSeconds(2);
            _spectrum?.Add(s);
            // Only one decoder gets the block, picked by _rttyMode; the lock keeps the mode flag
            // and the decoder objects steady while the UI thread reads or swaps them. The rate
            // passed is fixed at 48000.
            lock (_decLock)
            {
                if (_rttyMode) _rttyRx?.Process(s, 48000);
                else _decoder?.Process(s, 48000);
            }
            // The skimmer is fed outside the lock, after the decoder.
            _skimmer?.Feed(s, 48000);
        }

        /// <summary>
        /// Vertical level bar showing a dB value from -60 at the bottom to 0 at the top, with a red
        /// overload frame and strip.
        /// </summary>
        private sealed class LevelBar : Control
        {
            private bool _overload;

            [Browsable(false)]
            [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
            public bool Overload
            {
                get { return _overload; }
                set
                {
                    // Repaints only when the flag really changes.
                    if (_overload == value) return;
                    _overload = value;
                    Invalidate();
                }
            }

            /// <summary>
            /// Starts at -99 dB, below the -60 floor, so the bar is drawn empty until the first
            /// value arrives.
            /// </summary>
            private float _db = -99f;

            public LevelBar()
            {
                DoubleBuffered = true;
                SetStyle(ControlStyles.ResizeRedraw, true);
            }

            public void SetDb(float db)
            {
                // Changes under 0.4 dB are ignored to save repaints, so the drawn level can lag
                // the true one by up to that much.
                if (Math.Abs(db - _db) < 0.4f) return;
                _db = db;
                Invalidate();
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                Graphics g = e.Graphics;
                Rectangle frame = new Rectangle(0, 0, Width - 1, Height - 1);
                using (SolidBrush bg = new SolidBrush(AppTheme.Pick(Color.FromArgb(245, 245, 248), Color.FromArgb(42, 42, 46))))
                    g.FillRectangle(bg, frame);
                // Maps -60..0 dB onto the inner height; for example -15 dB gives 45/60 = 0.75, and
                // with Height 102 that is 0.75 × 100 = 75 pixels of fill.
                int fill = (int)Math.Round((double)(Math.Clamp((_db + 60f) / 60f, 0f, 1f) * (Height - 2)));
                if (fill > 0)
                {
                    Rectangle bar = new Rectangle(1, Height - 1 - fill, Width - 2, fill);
                    // Red above -3 dB, amber above -12 dB, green at -12 dB and below.
                    using (SolidBrush b = new SolidBrush(_db > -3f ? Color.FromArgb(200, 60, 60)
                        : _db > -12f ? Color.FromArgb(220, 170, 40)
                        : Color.FromArgb(70, 170, 90)))
                        g.FillRectangle(b, bar);
                }
                using (Pen p = new Pen(_overload ? Color.FromArgb(210, 40, 40) : Color.FromArgb(150, 150, 155), _overload ? 2f : 1f))
                    g.DrawRectangle(p, frame);
                if (_overload)
                {
                    using (SolidBrush b = new SolidBrush(Color.FromArgb(210, 40, 40)))
                        g.FillRectangle(b, 2, 2, Width - 4, Math.Max(3, Height / 12));
                }
                // The dotted mark sits at 80 % of the inner height, which is the -12 dB point
                // where the bar turns amber.
                int mark = Height - 1 - (int)Math.Round((double)(0.8f * (Height - 2)));
                using (Pen dash = new Pen(Color.FromArgb(120, 120, 125)) { DashStyle = DashStyle.Dot })
                    g.DrawLine(dash, 1, mark, Width - 2, mark);
            }
        }

        /// <summary>
        /// Flat button with its border turned off so that the glyph and a two-pixel bevel can be
        /// drawn by hand; the bevel flips while the left button is held down.
        /// </summary>
        private sealed class KeyButton : Button
        {
            private bool _down;

            internal Action<Graphics, Rectangle> Glyph;

            public KeyButton()
            {
                FlatStyle = FlatStyle.Flat;
                FlatAppearance.BorderSize = 0;
                UseVisualStyleBackColor = false;
            }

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
                // Any button release clears the pressed look, but only a left press sets it.
                if (_down)
                {
                    _down = false;
                    Invalidate();
                }
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                // The base paints the background and any text first; the glyph and then the bevel
                // are drawn on top, so the bevel is never covered.
                base.OnPaint(e);
                Glyph?.Invoke(e.Graphics, ClientRectangle);
                DrawBevel(e.Graphics, ClientRectangle, _down);
            }

            /// <summary>
            /// Splits the area into an arrow strip (at least 7 px, or half the height) and a bin
            /// filling the rest, at least 8 px wide.
            /// </summary>
            internal static void DrawClear(Graphics g, Rectangle r, bool up)
            {
                int arrowW = Math.Max(7, r.Height / 2);
                Rectangle arrow = new Rectangle(r.X + 3, r.Y, arrowW, r.Height);
                Rectangle trash = new Rectangle(arrow.Right + 1, r.Y, Math.Max(8, r.Right - arrow.Right - 4), r.Height);
                DrawArrow(g, arrow, up);
                DrawTrash(g, trash);
            }

            private static void DrawArrow(Graphics g, Rectangle r, bool up)
            {
                // The arrow height stays between 8 and 12 px, following the area height less 6;
                // the width is two-thirds of that, at least 6.
                int h = Math.Max(8, Math.Min(r.Height - 6, 12));
                int w = Math.Max(6, h * 2 / 3);
                int x = r.X + (r.Width - w) / 2;
                int y = r.Y + (r.Height - h) / 2;
                int cx = x + w / 2;
                using (Pen p = new Pen(SystemColors.ControlText))
                {
                    SmoothingMode old = g.SmoothingMode;
                    // Anti-aliasing is switched off so the one-pixel lines stay crisp, and the
                    // caller's mode is put back afterwards.
                    g.SmoothingMode = SmoothingMode.None;
                    g.DrawLine(p, cx, y, cx, y + h);
                    if (up)
                    {
                        g.DrawLine(p, x, y + w / 2, cx, y);
                        g.DrawLine(p, x + w, y + w / 2, cx, y);
                    }
                    else
                    {
                        g.DrawLine(p, x, y + h - w / 2, cx, y + h);
                        g.DrawLine(p, x + w, y + h - w / 2, cx, y + h);
                    }
                    g.SmoothingMode = old;
                }
            }

            internal static void DrawTrash(Graphics g, Rectangle r)
            {
                // The bin height is the area height less 8, capped at LabH and at least 9; the lid
                // line sits a quarter of the way down, with a short handle above it, tapering
                // sides and two inner ribs.
                int h = Math.Max(9, Math.Min(r.Height - 8, LabH));
                int w = Math.Max(7, h * 3 / 4);
                int x = r.X + (r.Width - w) / 2;
                int y = r.Y + (r.Height - h) / 2;
                int lid = y + Math.Max(2, h / 4);
                using (Pen p = new Pen(SystemColors.ControlText))
                {
                    SmoothingMode old = g.SmoothingMode;
                    g.SmoothingMode = SmoothingMode.None;
                    g.DrawLine(p, x + w / 3, y, x + w - w / 3, y);
                    g.DrawLine(p, x - 1, lid, x + w, lid);
                    g.DrawLine(p, x, lid + 1, x + 1, y + h);
                    g.DrawLine(p, x + w - 1, lid + 1, x + w - 2, y + h);
                    g.DrawLine(p, x + 1, y + h, x + w - 2, y + h);
                    g.DrawLine(p, x + w / 3, lid + 3, x + w / 3, y + h - 2);
                    g.DrawLine(p, x + w - w / 3, lid + 3, x + w - w / 3, y + h - 2);
                    g.SmoothingMode = old;
                }
            }

            /// <summary>
            /// Draws a two-pixel 3D frame, light on the top and left and dark on the bottom and
            /// right; pressed swaps light and dark so it looks sunk. Areas under 4 px in either
            /// direction get no frame.
            /// </summary>
            internal static void DrawBevel(Graphics g, Rectangle r, bool pressed)
            {
                if (r.Width < 4 || r.Height < 4) return;
                int right = r.Right - 1;
                int bottom = r.Bottom - 1;
                Color outerLight = pressed ? SystemColors.ControlDarkDark : SystemColors.ControlLightLight;
                Color innerLight = pressed ? SystemColors.ControlDark : SystemColors.ControlLight;
                Color outerDark = pressed ? SystemColors.ControlLightLight : SystemColors.ControlDarkDark;
                Color innerDark = pressed ? SystemColors.ControlLight : SystemColors.ControlDark;
                using (Pen pOuterLight = new Pen(outerLight))
                using (Pen pInnerLight = new Pen(innerLight))
                using (Pen pOuterDark = new Pen(outerDark))
                using (Pen pInnerDark = new Pen(innerDark))
                {
                    g.DrawLine(pOuterLight, r.X, r.Y, right - 1, r.Y);
                    g.DrawLine(pOuterLight, r.X, r.Y, r.X, bottom - 1);
                    g.DrawLine(pInnerLight, r.X + 1, r.Y + 1, right - 2, r.Y + 1);
                    g.DrawLine(pInnerLight, r.X + 1, r.Y + 1, r.X + 1, bottom - 2);
                    g.DrawLine(pOuterDark, right, r.Y, right, bottom);
                    g.DrawLine(pOuterDark, r.X, bottom, right, bottom);
                    g.DrawLine(pInnerDark, right - 1, r.Y + 1, right - 1, bottom - 1);
                    g.DrawLine(pInnerDark, r.X + 1, bottom - 1, right - 1, bottom - 1);
                }
            }
        }

        private sealed record ModeChoice(KeyMode Mode, string Text)
        {
            public override string ToString()
            {
                return Text;
            }
        }

        /// <summary>
        /// A checked toggle draws the pressed bevel, so its on state looks held down.
        /// </summary>
        private sealed class ToggleKey : CheckBox
        {
            protected override void OnPaint(PaintEventArgs e)
            {
                base.OnPaint(e);
                KeyButton.DrawBevel(e.Graphics, ClientRectangle, Checked);
            }
        }

        /// <summary>
        /// Horizontal SNR meter on a fixed 0–45 dB scale, with a red threshold marker the user sets
        /// by clicking, dragging or the mouse wheel, and an optional blue marker for a value passed
        /// to SetDecide.
        /// </summary>
        private sealed class LevelMeter : Control
        {
            private bool _dragging;

            private const float Scale = 45f;

            [Browsable(false)]
            [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
            public float Threshold
            {
                get { return _threshold; }
                set
                {
                    // The setter clamps to 0–45 and repaints but raises no event; ThresholdChanged
                    // comes only from the mouse handlers, so setting it from code does not echo
                    // back.
                    _threshold = Math.Clamp(value, 0f, Scale);
                    Invalidate();
                }
            }

            public event Action<float> ThresholdChanged;

            /// <summary>
            /// Starts at -100 dB and the decide value at NaN, so the bar is empty and the blue
            /// marker hidden until values are set.
            /// </summary>
            private float _snr = -100f;

            private float _threshold = 12f;

            private float _decide = float.NaN;

            public LevelMeter()
            {
                DoubleBuffered = true;
                Cursor = Cursors.SizeWE;
            }

            private float DpiScale
            {
                // Scales line widths with the monitor DPI; at 144 DPI the factor is 1.5, so the 2
                // px threshold line becomes 3 px.
                get { return DeviceDpi / 96f; }
            }

            private float Pxf(float logical)
            {
                return logical * DpiScale;
            }

            public void SetLevel(float snrDb)
            {
                _snr = snrDb;
                Invalidate();
            }

            public void SetDecide(float db)
            {
                _decide = db;
                Invalidate();
            }

            private float FromX(int x)
            {
                // Converts a mouse x to dB over the inner width; for Width 92 and x 45 that is 45
                // / 90 × 45 = 22.5 dB. Math.Max(1, …) guards against a zero or negative width.
                return Math.Clamp((float)x / Math.Max(1, Width - 2) * Scale, 0f, Scale);
            }

            protected override void OnMouseDown(MouseEventArgs e)
            {
                base.OnMouseDown(e);
                if (e.Button != MouseButtons.Left) return;
                _dragging = true;
                Threshold = FromX(e.X);
                ThresholdChanged?.Invoke(_threshold);
            }

            protected override void OnMouseMove(MouseEventArgs e)
            {
                base.OnMouseMove(e);
                if (!_dragging) return;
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
                // Each wheel event moves the threshold by exactly 1 dB in the direction of the
                // delta's sign, whatever the delta's size.
                Threshold = _threshold + Math.Sign(e.Delta);
                ThresholdChanged?.Invoke(_threshold);
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                Graphics g = e.Graphics;
                int w = Width;
                int h = Height;
                float level = Math.Clamp(_snr / Scale, 0f, 1f);
                using (SolidBrush bg = new SolidBrush(AppTheme.Pick(Color.FromArgb(238, 238, 240), Color.FromArgb(42, 42, 46))))
                    g.FillRectangle(bg, 0, 0, w, h);
                // The bar turns green once the SNR reaches the threshold, and is grey below it.
                using (SolidBrush bar = new SolidBrush(_snr >= _threshold ? Color.FromArgb(70, 170, 70)
                    : AppTheme.Pick(Color.FromArgb(170, 175, 185), Color.FromArgb(105, 110, 120))))
                    g.FillRectangle(bar, 1f, 1f, Math.Max(0f, (w - 2) * level), h - 2);
                if (!float.IsNaN(_decide))
                {
                    // The blue marker is clamped to the meter's ends, so values outside 0–45 dB
                    // sit at an edge.
                    float dx = 1f + (w - 2) * Math.Clamp(_decide / Scale, 0f, 1f);
                    using (Pen p = new Pen(Color.FromArgb(40, 90, 210), Pxf(1.4f)))
                        g.DrawLine(p, dx, 1f, dx, h - 1);
                }
                float tx = 1f + (w - 2) * Math.Clamp(_threshold / Scale, 0f, 1f);
                using (Pen p = new Pen(Color.FromArgb(200, 40, 40), Pxf(2f)))
                    g.DrawLine(p, tx, 1f, tx, h - 1);
                // Small tabs at the top and bottom edges make the threshold line easier to see and
                // to grab.
                using (SolidBrush tab = new SolidBrush(Color.FromArgb(200, 40, 40)))
                {
                    float tabW = Pxf(6f);
                    float tabH = Pxf(4f);
                    g.FillRectangle(tab, tx - tabW / 2f, 0f, tabW, tabH);
                    g.FillRectangle(tab, tx - tabW / 2f, h - tabH, tabW, tabH);
                }
                using (Pen border = new Pen(Color.FromArgb(150, 150, 160)))
                    g.DrawRectangle(border, 0, 0, w - 1, h - 1);
            }
        }
    }
}
