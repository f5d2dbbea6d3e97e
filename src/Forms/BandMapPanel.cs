/*
 * Draws a vertical band map for the rig's current frequency and lets the operator pick DX spots
 * from it. A 200 ms timer polls the frequency delegate in Hz and stores it in _centerHz. It also
 * shifts _offsetKhz so that a dragged view stays put while the VFO moves. OnPaint places the map
 * centre at the VFO plus _offsetKhz and draws, in order, the colored mode ranges, the tick axis,
 * the VFO marker and the de-overlapped spot labels. Each paint also rebuilds _hitTargets, which
 * the mouse-move tooltip and the click callback read until the next paint. The wheel changes
 * _khzPerPixel, capped by the current band's width, and a middle-button drag changes _offsetKhz.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using ShackAssistant.Helpers;

namespace ShackAssistant.Forms
{
    internal sealed class BandMapPanel : Panel
    {
        /// <summary>
        /// Returns the rig frequency in Hz, since it is divided by 1000 to get kHz. It is invoked
        /// through ?. so a null delegate reads as 0, and 0 is treated as no rig.
        /// </summary>
        private readonly Func<long>             _getFrequency;
        private readonly Action<DxSpot>          _onSpotClicked;
        private readonly Func<DxSpot, Color>     _spotColor;
        private readonly AppSettings             _settings;

        /// <summary>
        /// Each entry's Ranges hold Low and High in MHz; paint multiplies them by 1000 to get kHz.
        /// UpdateColorEntries replaces the whole list.
        /// </summary>
        private List<BandMapColorEntry>          _colorEntries;
        private List<DxSpot>                     _spots = [];

        /// <summary>
        /// Last polled frequency in Hz. Zero makes OnPaint show only the no-rig message and makes
        /// ComputeMaxKhzPerPixel fall back to the default cap.
        /// </summary>
        private long    _centerHz;
        /// <summary>
        /// Zoom scale; the visible span in kHz is ClientSize.Height times this. For example, 400 px
        /// at 1.0 shows 400 kHz.
        /// </summary>
        private double  _khzPerPixel = 1.0;
        /// <summary>
        /// Added to the VFO in kHz to give the map centre. A positive value puts higher frequencies
        /// at the panel's middle.
        /// </summary>
        private double  _offsetKhz;
        private int     _maxAgeMin;
        private bool    _centerFix = true;  // center on VFO; false = keep drag offset

        private bool    _dragging;
        private int     _dragStartY;
        private double  _dragStartOff;

        /// <summary>
        /// Spot label rectangles in client coordinates, rebuilt on every paint and read by the
        /// mouse handlers.
        /// </summary>
        private readonly List<(Rectangle rect, DxSpot spot)> _hitTargets = [];
        private readonly ToolTip _tooltip = new() { ShowAlways = true, AutoPopDelay = 6000, InitialDelay = 300, ReshowDelay = 100 };
        private readonly System.Windows.Forms.Timer _freqTimer;
        private DxSpot? _tooltipSpot;

        // ── Band limits for zoom cap ──────────────────────────────────────────────
        private static readonly (double lo, double hi)[] BandLimits =
        {
            (1.800,   2.000),  // 160 m
            (3.500,   4.000),  // 80 m
            (5.3305,  5.4065), // 60 m
            (7.000,   7.300),  // 40 m
            (10.100, 10.150),  // 30 m
            (14.000, 14.350),  // 20 m
            (18.068, 18.168),  // 17 m
            (21.000, 21.450),  // 15 m
            (24.890, 24.990),  // 12 m
            (28.000, 29.700),  // 10 m
            (50.000, 54.000),  // 6 m
            (144.0, 148.0),    // 2 m
            (430.0, 440.0),    // 70 cm
            (1240, 1300),       // 23 cm
            (2300, 2450),       // 13 cm
            (5650, 5850),       // 5 cm
            (10000, 10500),     // 3 cm
        };

        // Logical-pixel constants — scaled by device DPI at draw time via S()
        private int S(int px) => (int)(DeviceDpi / 96f * px);
        /// <summary>
        /// X position of the frequency axis; the mode-range strip lies to its left and spot labels
        /// to its right.
        /// </summary>
        private int AxisX  => S(70);
        /// <summary>
        /// Height of one spot label; the layout passes keep labels at least this plus one pixel
        /// apart.
        /// </summary>
        private int LabelH => S(17);

        // ── Public settings accessors ─────────────────────────────────────────────

        public int MaxAgeMin => _maxAgeMin;
        public bool CenterFix => _centerFix;

        /// <summary>
        /// A value of zero or less turns the age filter off, because OnPaint then uses
        /// DateTime.MinValue as the cutoff.
        /// </summary>
        public void SetMaxAgeMin(int v)
        {
            _maxAgeMin = v;
            _settings.Set("bandmap", "spot_age_min", v);
            _settings.Save();
            Invalidate();
        }

        public void SetCenterFix(bool v)
        {
            _centerFix = v;
            // Turning centring on clears any drag offset so the VFO snaps back to the middle.
            if (v) _offsetKhz = 0;   // reset drag offset
            _settings.Set("bandmap", "center_fix", v);
            _settings.Save();
            Invalidate();
        }

        // ── Theme-aware colors ────────────────────────────────────────────────────

        private static Color BgColor       => AppTheme.Pick(Color.FromArgb(240, 240, 248), Color.FromArgb(30, 30, 36));
        private static Color AxisColor     => AppTheme.Pick(Color.FromArgb(140, 140, 180), Color.FromArgb(110, 110, 140));
        private static Color TickColor     => AppTheme.Pick(Color.FromArgb(180, 180, 210), Color.FromArgb(80, 80, 100));
        private static Color TickLblColor  => AppTheme.Pick(Color.FromArgb(60, 60, 100),   Color.FromArgb(190, 190, 215));
        private static Color VfoColor      => AppTheme.Pick(Color.FromArgb(200, 30, 30),   Color.FromArgb(255, 90, 90));
        private static Color LinePenColor  => AppTheme.Pick(Color.FromArgb(160, 160, 190), Color.FromArgb(100, 100, 125));
        private static Color NullSpotBg    => AppTheme.Pick(Color.FromArgb(210, 210, 230), Color.FromArgb(62, 62, 78));
        private static Color NullSpotFg    => AppTheme.Pick(Color.FromArgb(40, 40, 80),    Color.FromArgb(225, 225, 240));

        // ── Constructor ───────────────────────────────────────────────────────────

        public BandMapPanel(
            Func<long>              getFrequency,
            Action<DxSpot>          onSpotClicked,
            Func<DxSpot, Color>     spotColor,
            AppSettings             settings,
            List<BandMapColorEntry> colorEntries,
            int                     maxAgeMin,
            bool                    centerFix)
        {
            _getFrequency  = getFrequency;
            _onSpotClicked = onSpotClicked;
            _spotColor     = spotColor;
            _settings      = settings;
            _colorEntries  = colorEntries;
            _maxAgeMin     = maxAgeMin;
            _centerFix     = centerFix;

            // The timer invalidates the panel often, so double buffering keeps the repaints from
            // flickering.
            DoubleBuffered = true;
            BackColor      = BgColor;

            _freqTimer = new System.Windows.Forms.Timer { Interval = 200 };
            _freqTimer.Tick += (_, _) => {
                long freq = _getFrequency?.Invoke() ?? 0;
                if (freq != _centerHz)
                {
                    // The first reading after no rig (_centerHz == 0) has no previous position to
                    // preserve, so the offset starts at zero.
                    if (_centerFix || _centerHz == 0)
                        _offsetKhz = 0;
                    else
                    {
                        // Accumulate operator drag offset across frequency changes.
                        // Adjust so the map stays put while VFO moves.
                        double prevKhz = _centerHz / 1000.0;
                        double newKhz  = freq      / 1000.0;
                        // Worked example: the VFO moves from 14025 to 14030 kHz with offset 0, so
                        // the offset becomes -5. The centre, VFO plus offset, stays at 14025 and
                        // the drawn map does not move.
                        _offsetKhz += (prevKhz - newKhz);
                        double halfH = ClientSize.Height * _khzPerPixel;
                        // halfH is the full visible span, so the offset resets once it exceeds
                        // half the span. For example, 400 px at 1 kHz/px resets beyond 200 kHz,
                        // which keeps the VFO from leaving the view.
                        if (Math.Abs(_offsetKhz) > halfH / 2) _offsetKhz = 0;
                    }
                    _centerHz = freq;
                    Invalidate();
                }
            };
            _freqTimer.Start();

            MouseClick  += BandMap_MouseClick;
            MouseWheel  += BandMap_MouseWheel;
            MouseDown   += BandMap_MouseDown;
            MouseMove   += BandMap_MouseMove;
            MouseUp     += BandMap_MouseUp;
            // Clearing _tooltipSpot lets the same spot show its tooltip again when the pointer
            // re-enters.
            MouseLeave  += (_, _) => { _tooltip.Hide(this); _tooltipSpot = null; };
            Cursor = Cursors.Hand;
        }

        // ── Public API ────────────────────────────────────────────────────────────

        public void UpdateSpots(IEnumerable<DxSpot> spots)
        {
            // Copies the sequence into a new list, so later changes to the caller's collection do
            // not reach the map.
            _spots = [.. spots];
            Invalidate();
        }

        public void UpdateColorEntries(List<BandMapColorEntry> entries)
        {
            _colorEntries = entries;
            Invalidate();
        }

        /// <summary>
        /// Hides Control.Refresh so that calls through this type only queue a repaint. Calls made
        /// through a base-class reference still run the base method.
        /// </summary>
        public new void Refresh() => Invalidate();

        // ── Paint ─────────────────────────────────────────────────────────────────

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics g = e.Graphics;
            g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;

            // Cleared before any early return, so the no-rig and no-spot cases leave no stale
            // click targets.
            _hitTargets.Clear();

            int axisX  = AxisX;
            int lblH   = LabelH;
            int W      = ClientSize.Width;
            int H      = ClientSize.Height;
            int cy     = H / 2;

            if (_centerHz == 0)
            {
                using var f = new Font("Arial", 10f, FontStyle.Italic);
                using var b = new SolidBrush(TickLblColor);
                SizeF s = g.MeasureString("No rig connected", f);
                g.DrawString("No rig connected", f, b, (W - s.Width) / 2, (H - s.Height) / 2);
                return;
            }

            double vfoKhz     = _centerHz / 1000.0;
            double centerKhz  = vfoKhz + _offsetKhz;
            double visibleKhz = H * _khzPerPixel;

            // ── Mode-range bands ─────────────────────────────────────────────
            int bandW = axisX - S(8);
            const int bandAlpha = 55;
            using var labelFont = new Font("Arial", 6.5f, FontStyle.Bold);
            using var labelBrush = new SolidBrush(AppTheme.Pick(Color.FromArgb(180, 30, 30, 60), Color.FromArgb(180, 210, 210, 230)));

            // Mode ranges are drawn first so the axis, VFO line and spots paint over them.
            foreach (BandMapColorEntry entry in _colorEntries)
            {
                Color col = entry.ParsedColor;
                using var fill = new SolidBrush(Color.FromArgb(bandAlpha, col));
                foreach (BandMapRange r in entry.Ranges)
                {
                    // Higher frequencies map to smaller y, so High gives the top edge and Low the
                    // bottom edge.
                    int yTop = FreqToY(r.High * 1000, centerKhz, cy);
                    int yBot = FreqToY(r.Low  * 1000, centerKhz, cy);
                    // Clipping to the panel lets a range that lies fully off-screen fail the yBot
                    // <= yTop test and be skipped.
                    yTop     = Math.Max(yTop, 0);
                    yBot     = Math.Min(yBot, H);
                    if (yBot <= yTop) continue;

                    g.FillRectangle(fill, 0, yTop, bandW, yBot - yTop);

                    // Label inside top of band
                    SizeF sz = g.MeasureString(entry.Name, labelFont);
                    // The range name is drawn only when it fits inside the band's visible height
                    // and the strip width.
                    if (sz.Height <= yBot - yTop && sz.Width <= bandW)
                    {
                        float lx = S(2);
                        float ly = yTop + S(2);
                        g.DrawString(entry.Name, labelFont, labelBrush, lx, ly);
                    }
                }
            }

            // ── Frequency axis ───────────────────────────────────────────────
            using var axisPen = new Pen(AxisColor, 1f);
            g.DrawLine(axisPen, axisX, 0, axisX, H);

            // Adaptive tick spacing
            double tickSpacingKhz = PickTickSpacing(visibleKhz);
            // Extending the span by one tick on each side lets ticks just outside the edges still
            // be drawn.
            double lowKhz  = centerKhz - visibleKhz / 2 - tickSpacingKhz;
            double highKhz = centerKhz + visibleKhz / 2 + tickSpacingKhz;

            using var tickPen    = new Pen(TickColor,   1f);
            using var tickBrush  = new SolidBrush(TickLblColor);
            using var tickFont   = new Font("Arial", 7.5f);

            // Minor tick divisions
            double minorSpacing = tickSpacingKhz / 5;
            // Rounding down to a multiple of the spacing puts ticks on round frequencies rather
            // than at the panel edge.
            double firstMinor   = Math.Floor(lowKhz / minorSpacing) * minorSpacing;
            for (double mKhz = firstMinor; mKhz <= highKhz; mKhz += minorSpacing)
            {
                // Skips positions that are major ticks, with a tolerance of 10% of the minor
                // spacing for floating-point drift. For example, with a spacing of 5, minor ticks
                // fall every 1 kHz and 14025 % 5 = 0 is skipped.
                if (Math.Abs(mKhz % tickSpacingKhz) < minorSpacing * 0.1) continue; // skip major positions
                int my = FreqToY(mKhz, centerKhz, cy);
                g.DrawLine(tickPen, axisX - S(3), my, axisX, my);
            }

            double firstTick = Math.Floor(lowKhz / tickSpacingKhz) * tickSpacingKhz;
            for (double tKhz = firstTick; tKhz <= highKhz; tKhz += tickSpacingKhz)
            {
                int ty = FreqToY(tKhz, centerKhz, cy);
                g.DrawLine(tickPen, axisX - S(6), ty, axisX, ty);

                string lbl;
                if (tKhz >= 1000)
                {
                    // Labels of 1000 kHz and above are shown in MHz. A spacing of 1 kHz or more
                    // gives three decimals, so 14025 is drawn as "14.025".
                    string fmt = tickSpacingKhz >= 1 ? "F3" : tickSpacingKhz >= 0.1 ? "F4" : "F5";
                    lbl = (tKhz / 1000.0).ToString(fmt, System.Globalization.CultureInfo.InvariantCulture);
                }
                else
                    lbl = tickSpacingKhz >= 1 ? $"{tKhz:F0}" : tickSpacingKhz >= 0.1 ? $"{tKhz:F1}" : $"{tKhz:F2}";

                SizeF sz = g.MeasureString(lbl, tickFont);
                g.DrawString(lbl, tickFont, tickBrush, axisX - S(7) - sz.Width, ty - sz.Height / 2);
            }

            // ── VFO line ─────────────────────────────────────────────────────
            int vfoY = FreqToY(vfoKhz, centerKhz, cy);
            using var vfoPen = new Pen(VfoColor, 1f) { DashStyle = DashStyle.Dash };
            g.DrawLine(vfoPen, axisX, vfoY, W, vfoY);
            using var vfoBrush = new SolidBrush(VfoColor);
            g.FillPolygon(vfoBrush, new[] {
                new Point(axisX, vfoY),
                new Point(axisX + S(10), vfoY - S(5)),
                new Point(axisX + S(10), vfoY + S(5))
            });

            // ── Spots ────────────────────────────────────────────────────────
            DateTime cutoff = _maxAgeMin > 0
                ? DateTime.UtcNow.AddMinutes(-_maxAgeMin)
                : DateTime.MinValue;

            // Keeps spots newer than the cutoff that lie within the visible span plus a 10 kHz
            // margin. A repeat spot of the same call, compared in upper case, within the same 100
            // Hz (Freq is in MHz, so rounding Freq to four decimals) keeps only its newest
            // report.
            List<DxSpot> visible = _spots
                .Where(s => s.Dt >= cutoff && Math.Abs(s.Freq * 1000 - centerKhz) <= visibleKhz / 2 + 10)
                .GroupBy(s => (dx: s.Dx.ToUpper(), freq: Math.Round(s.Freq * 10000) / 10000))
                .Select(grp => grp.OrderByDescending(s => s.Dt).First())
                .OrderBy(s => s.Freq)
                .ToList();

            // Returning here still leaves the axis and VFO marker drawn.
            if (visible.Count == 0) return;

            // Compute label Y positions, then push them apart to avoid overlap
            var layouts = visible
                .Select(s => new SpotLayout
                {
                    Spot    = s,
                    AxisY   = FreqToY(s.Freq * 1000, centerKhz, cy),
                    LabelY  = FreqToY(s.Freq * 1000, centerKhz, cy) - lblH / 2
                })
                .OrderBy(x => x.AxisY)
                .ToList();

            // Simple 1-pass push-down to separate nearby labels
            for (int i = 1; i < layouts.Count; i++)
            {
                // Push-down pass: each label starts at least lblH + 1 below the one above it. With
                // lblH 17, labels at 100 and 105 become 100 and 118.
                int minY = layouts[i - 1].LabelY + lblH + 1;
                if (layouts[i].LabelY < minY)
                    layouts[i].LabelY = minY;
            }
            // Push-up pass from the bottom in case some got shoved below the panel
            if (layouts[^1].LabelY > H - lblH) layouts[^1].LabelY = H - lblH;
            // After the last label is clamped to the bottom edge, this pass walks upward and lifts
            // each label above the one below it. When more labels exist than fit, the top ones can
            // end above the panel.
            for (int i = layouts.Count - 2; i >= 0; i--)
            {
                int maxY = layouts[i + 1].LabelY - lblH - 1;
                if (layouts[i].LabelY > maxY)
                    layouts[i].LabelY = maxY;
            }

            // Draw
            using var penLine  = new Pen(LinePenColor, 1f);
            using var spotFont = new Font("Arial", 8.5f, FontStyle.Bold);

            foreach (SpotLayout sl in layouts)
            {
                // A color of exactly White means the spot has no band color, so it gets the
                // theme's neutral pill and text colors.
                Color bgColor = _spotColor(sl.Spot);
                bool  isNull  = bgColor == Color.White;
                Color finalBg = isNull ? NullSpotBg : bgColor;
                // Dark backgrounds (brightness under 0.55) get white text and light ones black
                // text.
                Color finalFg = isNull ? NullSpotFg
                    : finalBg.GetBrightness() < 0.55f ? Color.White : Color.Black;

                string dxText = $"{sl.Spot.Dx}  {sl.Spot.Freq * 1000:F1}";
                SizeF  txtSz  = g.MeasureString(dxText, spotFont);

                int labelX = axisX + S(14);
                int labelY = sl.LabelY + lblH / 2;

                // The pill pads the text by S(2) on each side. The same rectangle becomes the
                // spot's hover and click target.
                var rect = new Rectangle(labelX - S(2), sl.LabelY, (int)txtSz.Width + S(4), lblH);

                // Leader line
                g.DrawLine(penLine, axisX, sl.AxisY, labelX - S(2), labelY);

                // Axis dot — matching band color
                int dotR = S(3);
                using var dotBrush = new SolidBrush(isNull ? AxisColor : bgColor);
                g.FillEllipse(dotBrush, axisX - dotR, sl.AxisY - dotR, dotR * 2, dotR * 2);

                // Label background
                using var pillBrush = new SolidBrush(finalBg);
                g.FillRectangle(pillBrush, rect);

                // Text
                using var textBrush = new SolidBrush(finalFg);
                g.DrawString(dxText, spotFont, textBrush, labelX, sl.LabelY);

                _hitTargets.Add((rect, sl.Spot));
            }
        }

        // ── Helpers ───────────────────────────────────────────────────────────────

        private int FreqToY(double khz, double centerKhz, int cy)
            => cy - (int)((khz - centerKhz) / _khzPerPixel);

        /// <summary>
        /// Returns the smallest spacing that gives fewer than MaxKhzPx (20) major ticks. For a 400
        /// kHz span, 10 gives 40 ticks and 25 gives 16, so 25 is chosen. Spans of 10000 kHz or more
        /// get 500.
        /// </summary>
        private static double PickTickSpacing(double visibleKhz)
        {
            double[] spacings = { 0.5, 1, 2, 5, 10, 25, 50, 100, 250, 500 };
            foreach (double s in spacings)
                if (visibleKhz / s < MaxKhzPx) return s;
            return 500;
        }

        /// Max zoom-out: visible range must not exceed the current VFO's band.
        private double ComputeMaxKhzPerPixel()
        {
            // With no rig, there is no band to fit, so the fixed 20 kHz/px cap applies.
            if (_centerHz <= 0) return MaxKhzPx;
            double mhz = _centerHz / 1_000_000.0;
            foreach (var (lo, hi) in BandLimits)
            {
                if (mhz >= lo && mhz < hi)
                {
                    int H = ClientSize.Height;
                    if (H <= 0) break;
                    // The cap lets the whole band fill the panel height. For example, 20 m spans
                    // 350 kHz, so on 700 px the cap is 0.5 kHz/px.
                    return (hi - lo) * 1000.0 / H;   // khz per pixel
                }
            }
            return MaxKhzPx; // not in any known band — fall back to default cap
        }

        /// <summary>
        /// Used as the zoom-out cap when no band matches, and by PickTickSpacing as the tick-count
        /// limit.
        /// </summary>
        private const double MaxKhzPx = 20.0;   // max zoom-out ceiling (overridden by ComputeMaxKhzPerPixel)
        private const double MinKhzPx = 0.02;   // max zoom-in

        private void BandMap_MouseWheel(object? sender, MouseEventArgs e)
        {
            // Wheel up multiplies by 0.8 to zoom in; wheel down multiplies by 1.25 to zoom out.
            // The result is clamped between the fixed zoom-in limit and the band cap.
            double factor = e.Delta > 0 ? 0.8 : 1.25;
            double limit  = ComputeMaxKhzPerPixel();
            _khzPerPixel  = Math.Clamp(_khzPerPixel * factor, MinKhzPx, limit);
            Invalidate();
        }

        private void BandMap_MouseDown(object? sender, MouseEventArgs e)
        {
            // Only the middle button drags. Left clicks go to BandMap_MouseClick.
            if (e.Button != MouseButtons.Middle) return;
            // Don't start drag if the user clicked on a spot label
            if (_hitTargets.Any(h => h.rect.Contains(e.Location))) return;
            _tooltip.Hide(this); _tooltipSpot = null;
            _dragging     = true;
            _dragStartY   = e.Y;
            _dragStartOff = _offsetKhz;
            Cursor        = Cursors.SizeNS;
        }

        private void BandMap_MouseMove(object? sender, MouseEventArgs e)
        {
            if (_dragging)
            {
                int dy = e.Y - _dragStartY;
                // The offset is rebuilt from the drag start, not added to step by step. Dragging
                // down 50 px at 0.5 kHz/px raises the centre by 25 kHz.
                _offsetKhz = _dragStartOff + dy * _khzPerPixel;
                Invalidate();
                return;
            }

            // The first rectangle that contains the pointer wins when labels overlap.
            DxSpot? hit = null;
            foreach (var (rect, spot) in _hitTargets)
                if (rect.Contains(e.Location)) { hit = spot; break; }

            // The tooltip is re-shown only when the hovered spot changes, not on every mouse move.
            if (hit != _tooltipSpot)
            {
                _tooltipSpot = hit;
                if (hit != null)
                    _tooltip.Show(BuildSpotTooltip(hit), this, e.X + 15, e.Y + 10, 6000);
                else
                    _tooltip.Hide(this);
            }
        }

        private static string BuildSpotTooltip(DxSpot spot)
        {
            // Spot frequency in MHz to three decimals and the spotter, then the trimmed comment on
            // a second line if one exists.
            string tip = $"{spot.Freq:F3} MHz  ·  via {spot.Spotter}";
            if (!string.IsNullOrWhiteSpace(spot.Comment))
                tip += "\n" + spot.Comment.Trim();
            return tip;
        }

        private void BandMap_MouseUp(object? sender, MouseEventArgs e)
        {
            // Any button's release ends a drag, which restores the hand cursor.
            if (!_dragging) return;
            _dragging = false;
            Cursor    = Cursors.Hand;
        }

        private void BandMap_MouseClick(object? sender, MouseEventArgs e)
        {
            // Clicks are ignored while a drag is active, so a drag never also selects a spot.
            if (_dragging) return;
            foreach (var (rect, spot) in _hitTargets)
            {
                if (!rect.Contains(e.Location)) continue;
                _onSpotClicked(spot);
                // After the callback, the panel's form is brought forward, if the panel is on one.
                FindForm()?.Activate();
                break;
            }
        }

        protected override void Dispose(bool disposing)
        {
            // Disposing the timer stops its ticks, so frequency polls and invalidations end with
            // the panel.
            if (disposing) { _freqTimer.Dispose(); _tooltip.Dispose(); }
            base.Dispose(disposing);
        }

        // ── Inner types ───────────────────────────────────────────────────────────

        private sealed class SpotLayout
        {
            /// <summary>
            /// AxisY is the spot's true frequency position on the axis. LabelY is the top of its
            /// label after the two overlap passes.
            /// </summary>
            public DxSpot Spot = null!;
            public int AxisY;
            public int LabelY;
        }
    }
}
