using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;

namespace ShackAssistant.Forms;

/// <summary>
/// Mode Master's waterfall: audio frequency across (or up, when Horizontal), time flowing away
/// from the newest line, with the receive cursor, its pass-band, the TX tone and the mode's markers
/// drawn over the picture. A click puts the cursor on a signal; a right click with split TX sets
/// the transmit tone.
/// </summary>
public sealed class WaterfallPanel : Control
{
    public static readonly string[] PaletteNames = ["Classic", "Skimmer cyan", "Grey", "Fire", "Ocean"];

    private Bitmap? _img;
    private double _cursorHz = 700, _minHz = 100, _maxHz = 3000;
    private bool _horizontal;
    private string _palette = "Classic";
    private Color[] _colours = MakePalette("Classic");

    public WaterfallPanel()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint
            | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw, true);
        BackColor = Color.Black;
    }

    /// <summary>The cursor has been put on a signal by a click.</summary>
    public event Action<double>? SignalClicked;
    /// <summary>The cursor has moved by a click or a drag.</summary>
    public event Action<double>? Tuned;
    /// <summary>A right click with split TX on: the transmit tone.</summary>
    public event Action<double>? TxToneSet;

    public double CursorHz
    {
        get => _cursorHz;
        set { _cursorHz = value; Invalidate(); }
    }
    public double BandwidthHz { get; set; } = 120;
    public double MinHz { get => _minHz; set { _minHz = value; Invalidate(); } }
    public double MaxHz { get => _maxHz; set { _maxHz = value; Invalidate(); } }
    /// <summary>Colours start this far up; below it the picture is the background.</summary>
    public float FloorDb { get; set; } = -90;
    /// <summary>The top of the strength scale, used by the skimmer strip that shares it.</summary>
    public float CeilingDb { get; set; } = -40;
    /// <summary>How many dB above the floor a signal reaches two thirds of full colour.</summary>
    public float CurveDb { get; set; } = 11;
    /// <summary>The brightness of an empty band, 0 to 1.</summary>
    public float Background { get; set; } = 0.08f;
    public bool ShowCursor { get; set; } = true;
    public bool SplitTx { get; set; }
    public double TxMarkHz { get; set; }
    /// <summary>RTTY: the space tone sits this far below the mark (the cursor).</summary>
    public double PairShiftHz { get; set; }
    /// <summary>RTTY with rig tuning: the pitch a click brings the signal to.</summary>
    public double TuneMarkHz { get; set; }
    public Color EdgeColour { get; set; } = Color.FromArgb(90, 160, 90);
    public Color CentreColour { get; set; } = Color.Lime;
    public IReadOnlyList<(double Hz, Color Colour, string Label)>? Markers { get; set; }
    public (double Low, double High, Color Colour)[]? Bands { get; set; }

    /// <summary>Lying down: frequency up the side, time running to the left.</summary>
    public bool Horizontal
    {
        get => _horizontal;
        set { if (_horizontal == value) return; _horizontal = value; Clear(); }
    }

    public string Palette
    {
        get => _palette;
        set { _palette = PaletteNames.Contains(value) ? value : "Classic"; _colours = MakePalette(_palette); }
    }

    public void Clear()
    {
        _img?.Dispose();
        _img = null;
        Invalidate();
    }

    /// <summary>A new line of the vertical waterfall, entering at the bottom.</summary>
    public void AddFrame(float[] db, double hzPerBin)
    {
        if (_horizontal) return;
        var img = Picture();
        if (img is null) return;
        Shift(img, 0, -1);
        int w = img.Width;
        for (int x = 0; x < w; x++)
            img.SetPixel(x, img.Height - 1, ColourAt(db, hzPerBin, _minHz + (x + 0.5) * (_maxHz - _minHz) / w));
        Invalidate();
    }

    /// <summary>A new column of the lying-down waterfall, entering at the right; the caller repaints.</summary>
    public void AddColumn(float[] db, double hzPerBin)
    {
        if (!_horizontal) return;
        var img = Picture();
        if (img is null) return;
        Shift(img, -1, 0);
        int h = img.Height;
        for (int y = 0; y < h; y++)
            img.SetPixel(img.Width - 1, y, ColourAt(db, hzPerBin, _maxHz - (y + 0.5) * (_maxHz - _minHz) / h));
    }

    private Bitmap? Picture()
    {
        if (IsDisposed || ClientSize.Width < 2 || ClientSize.Height < 2) return null;
        if (_img is null || _img.Size != ClientSize)
        {
            var fresh = new Bitmap(ClientSize.Width, ClientSize.Height, PixelFormat.Format32bppArgb);
            using (var g = Graphics.FromImage(fresh)) g.Clear(_colours[(int)(Background * 255)]);
            _img?.Dispose();
            _img = fresh;
        }
        return _img;
    }

    private static void Shift(Bitmap img, int dx, int dy)
    {
        using var copy = (Bitmap)img.Clone();
        using var g = Graphics.FromImage(img);
        g.DrawImageUnscaled(copy, dx, dy);
    }

    private Color ColourAt(float[] db, double hzPerBin, double hz)
    {
        int bin = (int)Math.Round(hz / hzPerBin);
        float v = bin >= 0 && bin < db.Length ? db[bin] : FloorDb;
        double above = Math.Max(0, v - FloorDb);
        double level = Background + (1 - Background) * (1 - Math.Exp(-above / Math.Max(1, CurveDb)));
        return _colours[Math.Clamp((int)(level * 255), 0, 255)];
    }

    private static Color[] MakePalette(string name)
    {
        Color[] stops = name switch
        {
            "Skimmer cyan" => [Color.Black, Color.FromArgb(0, 60, 80), Color.DarkCyan, Color.Cyan, Color.White],
            "Grey" => [Color.Black, Color.White],
            "Fire" => [Color.Black, Color.DarkRed, Color.OrangeRed, Color.Yellow, Color.White],
            "Ocean" => [Color.Black, Color.Navy, Color.Teal, Color.Aquamarine, Color.White],
            _ => [Color.Black, Color.Blue, Color.Cyan, Color.Yellow, Color.Red],
        };
        var p = new Color[256];
        for (int i = 0; i < 256; i++)
        {
            double at = i / 255.0 * (stops.Length - 1);
            int k = Math.Min((int)at, stops.Length - 2);
            double f = at - k;
            Color a = stops[k], b = stops[k + 1];
            p[i] = Color.FromArgb((int)(a.R + (b.R - a.R) * f), (int)(a.G + (b.G - a.G) * f), (int)(a.B + (b.B - a.B) * f));
        }
        return p;
    }

    /// <summary>Where a frequency is drawn: x for the vertical picture, y for the lying-down one.</summary>
    private float Pos(double hz)
    {
        double f = (hz - _minHz) / Math.Max(1, _maxHz - _minHz);
        return _horizontal ? (float)((1 - f) * ClientSize.Height) : (float)(f * ClientSize.Width);
    }

    private double HzAt(Point p)
    {
        double f = _horizontal ? 1 - p.Y / (double)Math.Max(1, ClientSize.Height) : p.X / (double)Math.Max(1, ClientSize.Width);
        return Math.Clamp(_minHz + f * (_maxHz - _minHz), _minHz, _maxHz);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        if (_img is not null) g.DrawImageUnscaled(_img, 0, 0);
        else g.Clear(_colours[(int)(Background * 255)]);
        foreach (var (low, high, colour) in Bands ?? [])
            Span(g, low, high, Color.FromArgb(60, colour));
        if (Markers is { } marks)
            foreach (var (hz, colour, label) in marks)
            {
                using var pen = new Pen(colour) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dot };
                Line(g, pen, hz);
                using var brush = new SolidBrush(colour);
                float at = Pos(hz);
                if (_horizontal) g.DrawString(label, Font, brush, 2, at - Font.Height);
                else g.DrawString(label, Font, brush, at + 2, 2);
            }
        if (ShowCursor)
        {
            Span(g, _cursorHz - BandwidthHz / 2, _cursorHz + BandwidthHz / 2, Color.FromArgb(40, EdgeColour));
            using var edge = new Pen(EdgeColour);
            Line(g, edge, _cursorHz - BandwidthHz / 2);
            Line(g, edge, _cursorHz + BandwidthHz / 2);
            using var centre = new Pen(CentreColour);
            Line(g, centre, _cursorHz);
            if (PairShiftHz > 0) Line(g, centre, _cursorHz - PairShiftHz);
        }
        if (TuneMarkHz > 0)
        {
            using var tune = new Pen(Color.Gold) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dash };
            Line(g, tune, TuneMarkHz);
        }
        if (SplitTx && TxMarkHz > 0)
        {
            using var tx = new Pen(Color.Red, 2);
            Line(g, tx, TxMarkHz);
        }
    }

    private void Line(Graphics g, Pen pen, double hz)
    {
        float at = Pos(hz);
        if (_horizontal) g.DrawLine(pen, 0, at, ClientSize.Width, at);
        else g.DrawLine(pen, at, 0, at, ClientSize.Height);
    }

    private void Span(Graphics g, double low, double high, Color colour)
    {
        float a = Pos(low), b = Pos(high);
        using var brush = new SolidBrush(colour);
        if (_horizontal) g.FillRectangle(brush, 0, Math.Min(a, b), ClientSize.Width, Math.Abs(b - a));
        else g.FillRectangle(brush, Math.Min(a, b), 0, Math.Abs(b - a), ClientSize.Height);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        double hz = HzAt(e.Location);
        if (e.Button == MouseButtons.Right && SplitTx) { TxToneSet?.Invoke(hz); return; }
        if (e.Button != MouseButtons.Left) return;
        CursorHz = hz;
        SignalClicked?.Invoke(hz);
        Tuned?.Invoke(hz);
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (e.Button != MouseButtons.Left) return;
        CursorHz = HzAt(e.Location);
        Tuned?.Invoke(_cursorHz);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) { _img?.Dispose(); _img = null; }
        base.Dispose(disposing);
    }
}
