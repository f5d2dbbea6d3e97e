using ShackAssistant.Helpers;
using ShackAssistant.Models;
using System.ComponentModel;
using System.Drawing;

namespace ShackAssistant.Forms;

/// <summary>
/// World map with plotted QSO points on a plate carree projection, drawn over the bundled land and
/// border data - see WorldMapData. Plotting maths lives in LogMapPoints.
/// </summary>
public sealed class WorldMapPanel : Control
{
    private IReadOnlyList<MapPoint> _points = Array.Empty<MapPoint>();
    private IReadOnlyList<(string Label, Color Colour)> _legend = Array.Empty<(string, Color)>();
    private (double Lat, double Lon)? _home;
    private IReadOnlyDictionary<string, bool> _squares = new Dictionary<string, bool>();
    private bool _showGrid;

    internal Action<MapPoint>? PointActivated;

    /// <summary>Map square fills: confirmed in green, merely worked in orange.</summary>
    public static readonly Color SquareConfirmed = Color.FromArgb(120, 40, 170, 60);
    public static readonly Color SquareWorked = Color.FromArgb(120, 240, 140, 20);

    [Browsable(false)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public IReadOnlyList<MapPoint> Points { get => _points; set { _points = value ?? Array.Empty<MapPoint>(); Invalidate(); } }
    [Browsable(false)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public (double Lat, double Lon)? Home { get => _home; set { _home = value; Invalidate(); } }
    [Browsable(false)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public IReadOnlyList<(string Label, Color Colour)> Legend { get => _legend; set { _legend = value ?? Array.Empty<(string, Color)>(); Invalidate(); } }
    [Browsable(false)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public bool ShowGrid { get => _showGrid; set { _showGrid = value; Invalidate(); } }
    [Browsable(false)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public IReadOnlyDictionary<string, bool> Squares { get => _squares; set { _squares = value ?? new Dictionary<string, bool>(); Invalidate(); } }

    // Map colours follow the theme.
    private static readonly Color Sea = AppTheme.Pick(Color.FromArgb(206, 224, 240), Color.FromArgb(22, 32, 46));
    private static readonly Color LandCol = AppTheme.Pick(Color.FromArgb(240, 236, 224), Color.FromArgb(52, 56, 50));
    private static readonly Color Coast = AppTheme.Pick(Color.FromArgb(140, 150, 150), Color.FromArgb(110, 120, 120));
    private static readonly Color Border = AppTheme.Pick(Color.FromArgb(185, 175, 160), Color.FromArgb(78, 82, 78));
    private static readonly Color Grid = Color.FromArgb(60, 255, 255, 255);
    private static readonly Color GridField = AppTheme.Pick(Color.FromArgb(170, 40, 70, 130), Color.FromArgb(170, 130, 170, 230));
    private static readonly Color GridSquare = AppTheme.Pick(Color.FromArgb(110, 40, 70, 130), Color.FromArgb(110, 130, 170, 230));
    private static readonly Color GridSub = AppTheme.Pick(Color.FromArgb(70, 40, 70, 130), Color.FromArgb(70, 130, 170, 230));

    public WorldMapPanel()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw | ControlStyles.UserPaint | ControlStyles.Selectable, true);
        BackColor = Sea;
        _tip = new ToolTip { InitialDelay = 200, ReshowDelay = 100, AutoPopDelay = 30000 };
    }

    /// <summary>Sizes authored in 96-dpi pixels go through Px so they scale with the monitor's DPI.</summary>
    private float Dpi => DeviceDpi / 96f;
    private float Px(float v) => v * Dpi;

    // Zoom and centre. At zoom 1 the whole world is in view.
    private double _zoom = 1;
    private const double MaxZoom = 1000;
    private double _cLon;
    private double _cLat;

    /// <summary>Return to the whole-world view.</summary>
    public void ResetView() { _zoom = 1; _cLon = 0; _cLat = 0; Invalidate(); }

    /// <summary>
    /// Pixels per degree. At zoom 1 the smaller of the two fits wins, so the full 360 by 180
    /// degrees fits: a 720x300 control gives min(2, 1.667) = 1.667. Math.Max(1, ...) keeps it
    /// positive while the control has no size.
    /// </summary>
    private double Ppd => Math.Min(Math.Max(1, Width) / 360.0, Math.Max(1, Height) / 180.0) * _zoom;

    /// <summary>Keeps the view within the map: at the furthest zoom-out (1x) the view is centred.</summary>
    private void Clamp()
    {
        var halfW = Width / 2.0 / Ppd; var halfH = Height / 2.0 / Ppd;
        // When half the view is at least 180 degrees wide, no centre could keep the view inside
        // the map, so it is pinned to 0. Otherwise the centre stays halfW from either edge.
        _cLon = halfW >= 180 ? 0 : Math.Clamp(_cLon, -180 + halfW, 180 - halfW);
        _cLat = halfH >= 90 ? 0 : Math.Clamp(_cLat, -90 + halfH, 90 - halfH);
    }

    /// <summary>True while the view is in motion - drawing skips smoothing then, the fast path.</summary>
    private bool _moving;

    /// <summary>Mark the view moving and restart the settle timer; the timer clears the flag.</summary>
    private void Moving()
    {
        _moving = true;
        _settle ??= new System.Windows.Forms.Timer { Interval = 250 };
        // Removing the handler first means repeated calls never attach Settled twice.
        _settle.Tick -= Settled; _settle.Tick += Settled;
        _settle.Stop(); _settle.Start();
    }

    /// <summary>
    /// Invalidating here triggers a repaint with smoothing back on. The cache key includes the
    /// smoothing flag, so the land is rebuilt antialiased.
    /// </summary>
    private void Settled(object? s, EventArgs e) { _settle!.Stop(); _moving = false; Invalidate(); }

    /// <summary>The cached land layer and the view it was drawn for. Land is static and expensive; points
    /// are immediate-mode and redraw cheaply on top of it.</summary>
    private Bitmap? _layer;

    private (double Lon, double Lat, double Zoom, int W, int H, bool Smooth, bool Grid) _layerKey;

    private System.Windows.Forms.Timer? _settle;

    private PointF ToScreen(double lon, double lat) =>
        new((float)(Width / 2.0 + (lon - _cLon) * Ppd), (float)(Height / 2.0 - (lat - _cLat) * Ppd));

    private (double Lon, double Lat) ToMap(Point p) =>
        (_cLon + (p.X - Width / 2.0) / Ppd, _cLat - (p.Y - Height / 2.0) / Ppd);

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        // The control may have been resized since the last pan or zoom, so the centre is clamped
        // again before the view is used for the cache key or for drawing.
        Clamp();

        // The land is drawn into a cached bitmap and only redrawn when the viewport actually changes,
        // so panning, clicks and hovering repaint from the cache - which is what makes them instant.
        var key = (_cLon, _cLat, _zoom, Width, Height, !_moving, _showGrid);

        // The cache must match the control's current size, and the size must be positive: GDI+ Graphics
        // cannot be created on a zero-sized or minimised bitmap.
        if (_layer == null || _layer.Width != Width || _layer.Height != Height || key != _layerKey)
        {
            // The bitmap is only reallocated when the size changes. A view change alone redraws
            // into the existing bitmap.
            if (_layer == null || _layer.Width != Math.Max(1, Width) || _layer.Height != Math.Max(1, Height))
            {
                _layer?.Dispose();
                _layer = new Bitmap(Math.Max(1, Width), Math.Max(1, Height));
            }

            using var lg = Graphics.FromImage(_layer);
            DrawLand(lg, !_moving);
            // The key is stored only after drawing succeeds, so a failed draw is retried on the
            // next paint.
            _layerKey = key;
        }

        // Squares, points, names, home and legend are drawn fresh on every paint over the cached
        // land. Only the land and grid are cached.
        g.DrawImageUnscaled(_layer, 0, 0);
        DrawSquares(g);
        DrawPoints(g);
        DrawSquareNames(g);
        DrawHome(g);
        DrawLegend(g);
    }

    private void DrawLand(Graphics g, bool smooth)
    {
        g.Clear(Sea);
        DrawGraticule(g);
        var map = WorldMapData.Shared;
        if (map != null)
        {
            g.SmoothingMode = smooth ? System.Drawing.Drawing2D.SmoothingMode.AntiAlias : System.Drawing.Drawing2D.SmoothingMode.HighSpeed;
            using var brush = new SolidBrush(LandCol);

            // Countries, then the finer country-border lines on top. Each polygon's rings are filled
            // together on one path, so holes and exclaves come out right.
            using var coast = new Pen(Coast, Px(0.8f));
            foreach (var poly in map.Land)
            {
                // Only the first ring's bounds decide visibility. The other rings are treated as
                // lying inside it.
                if (!Visible(poly.Rings[0]))
                {
                    continue;
                }

                // With Alternate fill, an inner ring added to the same path cuts a hole instead of
                // being filled over.
                using var path = new System.Drawing.Drawing2D.GraphicsPath(System.Drawing.Drawing2D.FillMode.Alternate);
                foreach (var ring in poly.Rings)
                {
                    var scr = Screen(ring);
                    // Rings that collapse to fewer than 3 screen points after pixel thinning are
                    // skipped. AddPolygon needs at least 3.
                    if (scr.Length >= 3)
                    {
                        path.AddPolygon(scr);
                    }
                }

                g.FillPath(brush, path);
                g.DrawPath(coast, path);
            }

            using var borderPen = new Pen(Border, Px(0.7f));
            foreach (var line in map.Borders)
            {
                if (!Visible(line))
                {
                    continue;
                }

                var scr = Screen(line);
                if (scr.Length >= 2)
                {
                    g.DrawLines(borderPen, scr);
                }
            }
        }
        else
        {
            TextRenderer.DrawText(g, "World map data not available - the points are still shown.", Font, new Point((int)Px(8), (int)Px(8)), AppTheme.Pick(Color.DimGray, Color.Silver));
        }

        DrawLocatorGrid(g);
    }

    /// <summary>Cheap reject: a line whose bounding box is off screen can be skipped before ToScreen on
    /// every point - the win once zoomed in and most of the world is off screen.</summary>
    private bool Visible(WorldMapData.Line l)
    {
        var tl = ToScreen(l.MinLon, l.MaxLat); var br = ToScreen(l.MaxLon, l.MinLat);
        // Bounds that only touch the control's edge still count as visible.
        return br.X >= 0 && tl.X <= Width && br.Y >= 0 && tl.Y <= Height;
    }

    private PointF[] Screen(WorldMapData.Line l)
    {
        var pts = l.Points;
        var result = new List<PointF>(pts.Length / 2);
        // With NaN as the start, both comparisons are false, so the first point is always kept.
        var last = new PointF(float.NaN, float.NaN);
        for (int i = 0; i < pts.Length; i += 2)
        {
            var s = ToScreen(pts[i], pts[i + 1]);
            // Drop points under a pixel from the last - zoomed out they are sub-pixel anyway.
            if (!(Math.Abs(s.X - last.X) < 1f) || !(Math.Abs(s.Y - last.Y) < 1f))
            {
                result.Add(s); last = s;
            }
        }

        return result.ToArray();
    }

    private void DrawGraticule(Graphics g)
    {
        // The graticule gets finer with zoom: every 30 degrees below 3x, 10 degrees below 8x, then
        // 5 degrees.
        var step = _zoom < 3 ? 30 : _zoom < 8 ? 10 : 5;
        using var pen = new Pen(Grid);
        for (int lon = -180; lon <= 180; lon += step)
        {
            var a = ToScreen(lon, 90); var b = ToScreen(lon, -90); g.DrawLine(pen, a, b);
        }

        for (int lat = -90; lat <= 90; lat += step)
        {
            var a = ToScreen(-180, lat); var b = ToScreen(180, lat); g.DrawLine(pen, a, b);
        }
    }

    /// <summary>Derived from the control font, so it scales with it; rebuilt when the font changes
    /// rather than on every paint.</summary>
    private Font GridFont => _gridFont ??= new Font(Font.FontFamily, Math.Max(6.5f, Font.SizeInPoints * 0.85f));
    private Font? _gridFont;

    protected override void OnFontChanged(EventArgs e)
    {
        // Both cached fonts derive from Font, so they are disposed and rebuilt lazily with the new
        // face.
        _gridFont?.Dispose(); _gridFont = null;
        _squareFont?.Dispose(); _squareFont = null;
        base.OnFontChanged(e);
    }

    /// <summary>Maidenhead locator overlay: fields, then squares and sub-squares once zoom makes their
    /// cells wide enough to draw. The finest drawn level whose cells fit a label is labelled.</summary>
    private void DrawLocatorGrid(Graphics g)
    {
        if (!_showGrid)
        {
            return;
        }

        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighSpeed;
        // The screen corners are converted to map coordinates and cut to the world's range, so
        // grid lines never run past the map.
        var (west, north) = ToMap(new Point(0, 0));
        var (east, south) = ToMap(new Point(Width, Height));
        var lo = Math.Max(-180, west); var hi = Math.Min(180, east);
        var bot = Math.Max(-90, south); var top = Math.Min(90, north);
        var minPx = Px(6);
        var levels = new[]
        {
            (Lon: 20.0, Lat: 10.0, Pen: new Pen(GridField, Px(1.4f)), Chars: 2),
            (Lon: 2.0,  Lat: 1.0,  Pen: new Pen(GridSquare, 1f),          Chars: 4),
            (Lon: 2.0 / 24, Lat: 1.0 / 24, Pen: new Pen(GridSub, 1f),     Chars: 6),
        };

        // Draw each level whose cells are big enough on screen to be worth drawing.
        int labelAt = -1;
        for (int i = 0; i < levels.Length; i++)
        {
            var (dLon, dLat, pen, chars) = levels[i];
            // The levels go from coarse to fine, so once one level is too dense, all the following
            // ones are too.
            if (dLon * Ppd < minPx)
            {
                break;               // this level and the finer ones are too dense
            }

            // This starts at the first cell edge at or west of the view, counted in whole cells
            // from -180, e.g. lo = -7 with 2-degree cells starts at -8. The 1e-9 lets a final edge
            // that equals hi survive floating-point drift.
            for (double lon = Math.Floor((lo + 180) / dLon) * dLon - 180; lon <= hi + 1e-9; lon += dLon)
            {
                var x = ToScreen(lon, 0).X; g.DrawLine(pen, x, ToScreen(0, top).Y, x, ToScreen(0, bot).Y);
            }

            for (double lat = Math.Floor((bot + 90) / dLat) * dLat - 90; lat <= top + 1e-9; lat += dLat)
            {
                var y = ToScreen(0, lat).Y; g.DrawLine(pen, ToScreen(lo, 0).X, y, ToScreen(hi, 0).X, y);
            }

            var longest = chars >= 6 ? "MM88mm" : chars == 4 ? "MM88" : "MM";
            var box = g.MeasureString(longest, GridFont, PointF.Empty, System.Drawing.StringFormat.GenericTypographic).ToSize();
            // A level is labelled only when a cell has 30% spare width and 40% spare height around
            // its longest label. Later, finer levels that also qualify take over.
            if (dLon * Ppd >= box.Width * 1.3f && dLat * Ppd >= box.Height * 1.4f)
            {
                labelAt = i;
                // Remembers the pixel width a label needs, used to test cells clipped at the left
                // edge.
                _labelRoom = box.Width + Px(4);
            }
        }

        if (labelAt >= 0)
        {
            var (dLon, dLat, _, chars) = levels[labelAt];
            using var text = new SolidBrush(AppTheme.Pick(Color.FromArgb(40, 70, 130), Color.FromArgb(170, 200, 240)));
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
            // A strict bound, so no cell starting exactly at the view's east or top edge is
            // labelled.
            for (double lon = Math.Floor((lo + 180) / dLon) * dLon - 180; lon < hi; lon += dLon)
            {
                for (double lat = Math.Floor((bot + 90) / dLat) * dLat - 90; lat < top; lat += dLat)
                {
                    var tl = ToScreen(lon, lat + dLat);
                    var br = ToScreen(lon + dLon, lat);
                    // Labels of cells cut by the left or top edge are pulled into view.
                    var x = Math.Max(tl.X, 0f); var y = Math.Max(tl.Y, 0f);
                    // A clipped cell is labelled only if enough of it remains: at least the label
                    // width, and at least half the cell.
                    if (br.X - x >= Math.Max(_labelRoom, (br.X - tl.X) / 2) && br.Y - y >= GridFont.Height)
                    {
                        g.DrawString(LocatorOf(lon + dLon / 2, lat + dLat / 2, chars), GridFont, text, x + Px(2), y + Px(1), System.Drawing.StringFormat.GenericTypographic);
                    }
                }
            }
        }

        foreach (var (_, _, pen, _) in levels)
        {
            pen.Dispose();
        }
    }

    private float _labelRoom;

    /// <summary>2-, 4- or 6-character Maidenhead locator for a longitude/latitude, clamped to the grid's
    /// own range.</summary>
    public static string LocatorOf(double lon, double lat, int chars)
    {
        // Clamping just below 360 and 180 keeps lon 180 and lat 90 in the last field, letter R,
        // instead of running past it. For example, lon 0 and lat 51.5 give a = 180 and b = 141.5,
        // and the 6-character result is JO01am.
        var a = Math.Clamp(lon + 180, 0, 359.99999); var b = Math.Clamp(lat + 90, 0, 179.99999);
        var s = new System.Text.StringBuilder();
        s.Append((char)('A' + (int)(a / 20))).Append((char)('A' + (int)(b / 10)));
        if (chars >= 4)
        {
            s.Append((char)('0' + (int)(a % 20 / 2))).Append((char)('0' + (int)(b % 10)));
        }

        if (chars >= 6)
        {
            // Each square divides into 24 by 24 subsquares: 2/24 degree of longitude and 1/24
            // degree of latitude each.
            s.Append((char)('a' + (int)(a % 2 * 12))).Append((char)('a' + (int)(b % 1 * 24)));
        }

        return s.ToString();
    }

    /// <summary>Drawn before the points so every plotted marker stays visible on top. A square's whole
    /// rectangle is filled, not just where a contact fell: 4-char squares are 2 degrees by 1.
    /// Drawn coarsest-first with antialiasing off.</summary>
    private void DrawSquares(Graphics g)
    {
        if (_squares.Count == 0)
        {
            return;
        }

        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.None;
        using var confirmedFill = new SolidBrush(SquareConfirmed);
        using var workedFill = new SolidBrush(SquareWorked);

        // Shorter locators are drawn first, so finer squares are painted over the coarser ones
        // that contain them.
        foreach (var (loc, done) in _squares.OrderBy(s => s.Key.Length))
        {
            var c = LogMapPoints.LocatorCentre(loc);
            if (c == null)
            {
                continue;
            }

            var (half, vHalf) = LogMapPoints.SquareHalf(loc);
            var tl = ToScreen(c.Value.Lon - half, c.Value.Lat + vHalf);
            var br = ToScreen(c.Value.Lon + half, c.Value.Lat - vHalf);
            if (br.X < 0 || tl.X > Width || br.Y < 0 || tl.Y > Height)
            {
                continue;
            }

            // At least one pixel each way, so a square still shows when zoomed far out.
            g.FillRectangle(done ? confirmedFill : workedFill, tl.X, tl.Y, Math.Max(1f, br.X - tl.X), Math.Max(1f, br.Y - tl.Y));
        }
    }

    /// <summary>The ink extent of a string drawn in the square font at the given em size.</summary>
    private SizeF InkOf(string text, float em)
    {
        using var path = new System.Drawing.Drawing2D.GraphicsPath();
        path.AddString(text, SquareFont.FontFamily, (int)SquareFont.Style, em, PointF.Empty, System.Drawing.StringFormat.GenericTypographic);
        var b = path.GetBounds();
        return b.Size;
    }

    private Font? _squareFont;

    /// <summary>Bigger than the grid face and bold on purpose, so the square names read easily.</summary>
    private Font SquareFont => _squareFont ??= new Font(Font.FontFamily, Math.Max(10f, Font.SizeInPoints * 1.7f), FontStyle.Bold);

    private const float MinNamePx = 9f;

    /// <summary>Each square's id, drawn at the top of its cell. The locator grid labels the cells itself,
    /// so this is skipped when the locator grid is on.</summary>
    private void DrawSquareNames(Graphics g)
    {
        if (_showGrid || _squares.Count == 0)
        {
            return;
        }

        // Pixels per em at the square font's size.
        var emFactor = g.DpiY * SquareFont.SizeInPoints / 72f;
        var halo = Px(2);
        var pad = Px(3.5f);

        // Prefer the finest squares whose names can be drawn at a readable size; otherwise fall back
        // to coarser ones.
        int chars = 0;
        float size = 0;
        SizeF ink = SizeF.Empty;
        // The longest locator length is tried first. The first length whose name reaches the
        // minimum size is used, and every other length is left unnamed.
        foreach (int n in _squares.Keys.Select(k => k.Length).Distinct().OrderByDescending(n => n))
        {
            var full = InkOf(n >= 6 ? "MM88mm" : "MM88", emFactor);
            var (hw, hh) = LogMapPoints.SquareHalf(n >= 6 ? "MM88mm" : "MM88");
            var wantWidth = (float)(2 * hw * Ppd);
            var wantHeight = (float)(2 * hh * Ppd);
            // The scale never goes above the font's own size. The name may take 80% of the cell
            // width, and the top half of its height less padding and halo.
            var s = Math.Min(1f, Math.Min(wantWidth * 0.8f / full.Width, (wantHeight / 2 - pad - halo) / full.Height));
            if (s * emFactor >= Px(MinNamePx))
            {
                chars = n; size = s; ink = new SizeF(full.Width * s, full.Height * s);
                break;
            }
        }

        // No length produced a readable name, so none are drawn.
        if (chars == 0)
        {
            return;
        }

        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        using var fill = new SolidBrush(Color.FromArgb(30, 55, 110));
        // The halo pen grows with the text scale but never gets thinner than 1.5 px.
        using var halo2 = new Pen(Color.FromArgb(200, 255, 255, 255), Math.Max(Px(1.5f), Px(3) * size)) { LineJoin = System.Drawing.Drawing2D.LineJoin.Round };
        var em = emFactor * size;
        foreach (var square in _squares.Keys)
        {
            if (square.Length != chars)
            {
                continue;
            }

            var c = LogMapPoints.LocatorCentre(square);
            if (c == null)
            {
                continue;
            }

            var (_, vHalf) = LogMapPoints.SquareHalf(square);
            var p = ToScreen(c.Value.Lon, c.Value.Lat + vHalf);
            // The name hangs below the top edge of its cell, so the margins extend by the ink size
            // to keep partly visible names.
            if (p.X < -ink.Width || p.X > Width + ink.Width || p.Y < -ink.Height * 2 || p.Y > Height)
            {
                continue;
            }

            using var path = new System.Drawing.Drawing2D.GraphicsPath();

            path.AddString(square, SquareFont.FontFamily, (int)SquareFont.Style, em, PointF.Empty, System.Drawing.StringFormat.GenericTypographic);
            var b = path.GetBounds();
            using (var m = new System.Drawing.Drawing2D.Matrix())
            {
                // GetBounds includes the glyph offset from the origin. Subtracting b.X and b.Y
                // centres the ink on the cell's top midpoint, pushed down by the halo width.
                m.Translate(p.X - b.Width / 2 - b.X, p.Y + halo - b.Y);
                path.Transform(m);
            }

            // The halo is drawn first and the fill over it, so the white outline sits behind the
            // letters.
            g.DrawPath(halo2, path);
            g.FillPath(fill, path);
        }
    }

    private void DrawPoints(Graphics g)
    {
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        var radius = Px(3.5f);
        var ring = Px(5.5f);
        using var dark = new Pen(Color.FromArgb(60, 60, 60), Px(1));
        // Approximate rings are drawn first, so exact dots land on top of them.
        foreach (var p in _points.Where(p => p.Approximate))
        {
            var s = ToScreen(p.Lon, p.Lat);
            if (!OnScreen(s))
            {
                continue;
            }

            using var pen = new Pen(p.Colour, Px(2)); g.DrawEllipse(pen, s.X - ring, s.Y - ring, 2 * ring, 2 * ring);
            if (p.Qsos.Count > 1)
            {
                // A count is only shown when a ring stands for more than one QSO.
                TextRenderer.DrawText(g, p.Qsos.Count.ToString(), Font, new Point((int)(s.X + ring + Px(1)), (int)(s.Y - Font.Height / 2f)), AppTheme.Pick(Color.FromArgb(70, 70, 70), Color.FromArgb(215, 215, 215)));
            }
        }

        foreach (var p in _points.Where(p => !p.Approximate))
        {
            var s = ToScreen(p.Lon, p.Lat);
            if (!OnScreen(s))
            {
                continue;
            }

            using var brush = new SolidBrush(p.Colour);
            g.FillEllipse(brush, s.X - radius, s.Y - radius, 2 * radius, 2 * radius);
            g.DrawEllipse(dark, s.X - radius, s.Y - radius, 2 * radius, 2 * radius);
        }
    }

    /// <summary>
    /// The 20 px margin keeps markers whose centres are just off screen but whose edges still show.
    /// </summary>
    private bool OnScreen(PointF s) => s.X > -20 && s.Y > -20 && s.X < Width + 20 && s.Y < Height + 20;

    private void DrawHome(Graphics g)
    {
        if (_home is not { } home)
        {
            return;
        }

        var s = ToScreen(home.Lon, home.Lat);
        var r = Px(7);
        using var pen = new Pen(Color.Red, Px(2.5f));
        g.DrawLine(pen, s.X - r, s.Y, s.X + r, s.Y);
        g.DrawLine(pen, s.X, s.Y - r, s.X, s.Y + r);
    }

    private void DrawLegend(Graphics g)
    {
        if (_legend.Count == 0)
        {
            return;
        }

        var rowH = Font.Height + (int)Px(2); var swatch = (int)Px(10); var pad = (int)Px(6);
        var width = _legend.Max(l => TextRenderer.MeasureText(l.Label, Font).Width) + swatch + 3 * pad;
        var height = _legend.Count * rowH + 2 * pad;
        var box = new Rectangle((int)Px(8), Height - height - (int)Px(8), width, height);
        using var back = new SolidBrush(AppTheme.Pick(Color.FromArgb(215, 255, 255, 255), Color.FromArgb(215, 40, 40, 44)));
        g.FillRectangle(back, box); g.DrawRectangle(Pens.Gray, box);
        for (int i = 0; i < _legend.Count; i++)
        {
            var (label, colour) = _legend[i];
            var y = box.Top + pad + (i * rowH);
            using var brush = new SolidBrush(colour);
            g.FillEllipse(brush, box.Left + pad, y + (rowH - swatch) / 2, swatch, swatch);
            TextRenderer.DrawText(g, label, Font, new Point(box.Left + 2 * pad + swatch, y), AppTheme.Pick(Color.Black, Color.White));
        }
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        base.OnMouseWheel(e);
        var before = ToMap(e.Location);
        // One wheel notch of 120 scales by 1.25. Larger deltas apply the factor proportionally,
        // e.g. 240 gives 1.5625.
        var factor = e.Delta > 0 ? 1.25 : 1 / 1.25;
        _zoom = Math.Clamp(_zoom * Math.Pow(factor, Math.Abs(e.Delta) / 120.0), 1, MaxZoom);

        // keep the point under the cursor fixed
        _cLon = before.Lon - (e.X - Width / 2.0) / Ppd;
        _cLat = before.Lat + (e.Y - Height / 2.0) / Ppd;
        Clamp();
        Moving(); Invalidate();
    }

    private Point _dragFrom;
    private bool _dragging;
    private bool _moved;

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);

        // Take focus so the map receives keyboard input once clicked.
        Focus();
        if (e.Button == MouseButtons.Left)
        {
            _dragging = true; _moved = false; _dragFrom = e.Location;
        }
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (_dragging)
        {
            var dx = e.X - _dragFrom.X; var dy = e.Y - _dragFrom.Y;
            if (Math.Abs(dx) + Math.Abs(dy) > 0)
            {
                _moved = true;
                // Dragging right moves the centre west. Screen y grows downward, so dy adds to
                // latitude. The drag origin is reset after each move, so each step uses only the
                // latest delta.
                _cLon -= dx / Ppd; _cLat += dy / Ppd; _dragFrom = e.Location;
                Clamp();
                Moving(); Invalidate();
            }

            return;
        }

        var hit = HitTest(e.Location);
        // The same point under the cursor keeps its tooltip, so it is not re-shown on every move.
        if (ReferenceEquals(hit, _tipFor))
        {
            return;
        }

        _tipFor = hit;
        if (hit == null)
        {
            _tip.Hide(this);
            return;
        }

        _tip.Show(TipText(hit), this, e.X + (int)Px(14), e.Y + (int)Px(14));
    }

    protected override void OnMouseUp(MouseEventArgs e) { base.OnMouseUp(e); _dragging = false; }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        _tip.Hide(this); _tipFor = null;
    }

    protected override void OnMouseDoubleClick(MouseEventArgs e)
    {
        base.OnMouseDoubleClick(e);
        var hit = HitTest(e.Location);
        if (hit != null)
        {
            PointActivated?.Invoke(hit);
            return;
        }

        // A double-click that followed a drag does not reset the view. _moved is cleared on each
        // left press.
        if (!_moved)
        {
            ResetView();
        }
    }

    /// <summary>The nearest plotted point within 7px; approximate points (country fallbacks) count 2px
    /// further away so pinpoint QSOs are grabbed first rather than by list order.</summary>
    public MapPoint? HitTest(Point p)
    {
        var limit = Px(7);
        MapPoint? best = null; var bestD = double.MaxValue;
        foreach (var mp in _points)
        {
            var s = ToScreen(mp.Lon, mp.Lat);
            var d = Math.Sqrt((s.X - p.X) * (s.X - p.X) + (s.Y - p.Y) * (s.Y - p.Y));
            if (mp.Approximate)
            {
                // The 2 px penalty also shrinks an approximate point's catch radius to 5 px.
                d += Px(2);
            }

            // Strictly less, so among equal distances the earlier point in the list wins.
            if (d <= limit && d < bestD)
            {
                best = mp; bestD = d;
            }
        }

        return best;
    }

    internal static string TipText(MapPoint p)
    {
        var head = p.Approximate ? $"{p.Label} (no locator - country point)  {p.Qsos.Count} QSO" : $"{p.Label}  {p.Qsos.Count} QSO";
        // The 12 most recent QSOs by the joined date and time text. The rest are only counted.
        var rows = p.Qsos.OrderByDescending(q => q.Date + q.Time).Take(12).Select(q => $"{q.Callsign,-12} {q.Date}  {q.Band,-5} {q.Mode}");
        var more = p.Qsos.Count > 12 ? $"\n...and {p.Qsos.Count - 12} more" : "";
        return head + "\n" + string.Join("\n", rows) + more + "\nDouble-click to open";
    }

    private readonly ToolTip _tip;
    private MapPoint? _tipFor;

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _tip.Dispose(); _settle?.Dispose(); _layer?.Dispose(); _gridFont?.Dispose(); _squareFont?.Dispose();
        }

        base.Dispose(disposing);
    }
}
