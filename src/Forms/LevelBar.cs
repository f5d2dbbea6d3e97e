namespace ShackAssistant.Forms;

using System.Diagnostics;
using System.Drawing.Drawing2D;
using ShackAssistant.Helpers;
using ShackAssistant.Helpers.Audio;

/// <summary>
/// An input level meter with a held peak, and a clipping warning that can stay lit.
/// A microphone past digital full scale gives the operator no other sign of it, which is why the
/// warning can be latched until Reset.
/// </summary>
internal sealed class LevelBar : Panel
{
    private static readonly double[] Marks = { -60d, -40d, -20d, -12d, -6d, 0d };

    private static readonly Color Green = Color.FromArgb(0x3F, 0xB9, 0x50);
    private static readonly Color Amber = Color.FromArgb(0xF5, 0x9E, 0x0B);
    private static readonly Color Red = Color.FromArgb(0xE5, 0x48, 0x4D);

    private const double FloorDb = -60d;
    private const double WarnDb = -6d;
    private const double HotDb = -2d;
    private const double FallDbPerSecond = 20d;
    private const double HoldSeconds = 1.5;
    private const double ClipShowSeconds = 2.0;

    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private double _db = FloorDb;          // the little fill bar
    private double _hold = FloorDb;        // the held peak: what "where did I peak?" is looking for
    private double _holdUntil;
    private double _last;
    private double _clipAt = double.NegativeInfinity;

    public LevelBar()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
    }

    /// <summary>True once the signal has reached digital full scale, until Reset. Set only while Latch is on.</summary>
    public bool Clipped { get; private set; }

    /// <summary>Whether reaching full scale latches Clipped; without it the CLIP warning shows only briefly.</summary>
    public bool Latch;

    /// <summary>Feed the highest |sample| since the last repaint, 0..1.</summary>
    public void Feed(float peak)
    {
        var now = _clock.Elapsed.TotalSeconds;
        // The first call measures dt from the clock's start, so any release fall before that call
        // is bounded by elapsed time, not by a huge gap.
        var dt = now - _last;
        _last = now;

        // Silence (peak 0) is clamped up to the floor, so the level and held peak never go below
        // -60 dB.
        var db = Math.Max(ClipProcessor.ToDb(peak), FloorDb);

        // Attack is instant; release slows so a fluttering input is readable rather than a blur.
        _db = db >= _db ? db : Math.Max(db, _db - FallDbPerSecond * dt);

        // Equal levels re-arm the hold too, so a steady tone keeps its peak mark from starting to
        // fall.
        if (db >= _hold)
        {
            // The peak holds at its true value for HoldSeconds, then falls back towards the level.
            _hold = db; _holdUntil = now + HoldSeconds;
        }
        else if (now > _holdUntil) _hold = Math.Max(_db, _hold - FallDbPerSecond * dt);

        // 0.999 rather than 1.0 treats a sample within a hair of full scale as clipped, since a
        // converted or rounded sample may never land on exactly 1.0.
        if (peak >= 0.999f) { _clipAt = now; if (Latch) Clipped = true; }
        Invalidate();
    }

    public void Reset()
    {
        // Clearing _clipAt as well keeps a latched warning from still showing for its brief spell
        // after Reset.
        Clipped = false;
        _clipAt = double.NegativeInfinity;
    }

    /// <summary>
    /// Maps -60..0 dB onto 0..1; for example, -20 dB gives (−20+60)/60 ≈ 0.67 of the width.
    /// </summary>
    private static double Fraction(double db) => Math.Clamp((db - FloorDb) / (0d - FloorDb), 0d, 1d);

    /// <summary>What the meter looks like at a level: green below the warning level, amber above -6 dB,
    /// red above -2 dB.</summary>
    private static Color Of(double db) => db > HotDb ? Red : db > WarnDb ? Amber : Green;

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        var h = ClientSize.Height;
        var w = ClientSize.Width;
        // The bar stops above a text row for the labels, but is never shorter than 8 pixels on a
        // small control.
        var scaleTop = Math.Max(8, h - Font.Height - 4);

        // The scale is a LEGEND, not decoration: a bare green/amber/red bar could not tell the operator where
        // -20 dB or the clip warning was.
        g.Clear(BackColor);
        using (var track = new SolidBrush(AppTheme.Pick(Color.FromArgb(0xE1, 0xE4, 0xE8), Color.FromArgb(0x3C, 0x3E, 0x44))))
            g.FillRectangle(track, 0, 0, w, scaleTop);
        using (var fill = new SolidBrush(Of(_db)))
            g.FillRectangle(fill, 0, 0, (int)(w * Fraction(_db)), scaleTop);

        using (var guide = new Pen(Color.FromArgb(0x66, 0x80, 0x80, 0x80)))
            foreach (var mark in Marks)
                if (mark > FloorDb && mark < 0d)
                {
                    var x = (int)(w * Fraction(mark));
                    g.DrawLine(guide, x, 0, x, scaleTop);
                }

        // The hold mark carries the colour of the level it marks, so "how loud was I" and "how close to clip"
        // are both answered by the same cue.
        if (_hold > FloorDb)
        {
            // The 3-pixel mark sits just left of its level and is kept from going past the left
            // edge.
            var x = Math.Max(0, (int)(w * Fraction(_hold)) - 3);
            using var mark = new SolidBrush(Of(_hold));
            g.FillRectangle(mark, x, 0, 3, scaleTop);
        }

        using (var outline = new Pen(Color.FromArgb(0x82, 0x82, 0x82)))
            g.DrawRectangle(outline, 0, 0, w - 1, scaleTop - 1);

        using var legendBrush = new SolidBrush(SystemColors.GrayText);
        var holdText = _hold > FloorDb ? $"{_hold:0} dB" : "-inf dB";
        var holdSize = g.MeasureString(holdText, Font);
        var headLeft = w - holdSize.Width - 2;
        g.DrawString(holdText, Font, legendBrush, headLeft, scaleTop + 2);

        var clipRight = 0f;
        // Without Latch, the warning stays lit for ClipShowSeconds after the last full-scale
        // sample; with Latch it stays on until Reset.
        if (Clipped || _clock.Elapsed.TotalSeconds - _clipAt < ClipShowSeconds)
        {
            using var warn = new SolidBrush(Red);
            g.DrawString("CLIP", Font, warn, 4f, scaleTop + 2);
            clipRight = 4f + g.MeasureString("CLIP", Font).Width;
        }

        // Labels go last, once both the hold reading's left edge and the CLIP width are known, so
        // placement can step round them.
        foreach (var (mark, x, _) in ScalePlacement(g, Font, w, headLeft, clipRight))
            g.DrawString(MarkLabel(mark), Font, legendBrush, x, scaleTop + 2);
    }

    /// <summary>The 0 mark's label carries the unit, "0 dB"; the others are bare numbers.</summary>
    internal static string MarkLabel(double mark) => mark == 0d ? "0 dB" : mark.ToString("0");

    /// <summary>Where each scale label sits: centred on its mark, clear of its own edges, and dropped when
    /// it would collide with the held-peak reading on the right or the clip warning on the left.</summary>
    internal static List<(double Mark, float X, float Width)> ScalePlacement(Graphics g, Font font, int w, float headLeft, float clipRight)
    {
        var fitted = new List<(double, float, float)>();
        // The width of one digit serves as the minimum spacing between a label and its neighbours.
        var gap = g.MeasureString("0", font).Width;
        foreach (var mark in Marks)
        {
            var width = g.MeasureString(MarkLabel(mark), font).Width;
            // Centring is clamped so the -60 and 0 labels stay inside the control instead of being
            // cut off at its edges.
            var x = (float)Math.Clamp(w * Fraction(mark) - width / 2f, 0d, Math.Max(0f, w - width));
            // Each label is kept clear of the held-peak reading on its right and the CLIP warning on its left.
            if (x + width + gap <= headLeft && (clipRight <= 0f || x >= clipRight + gap)) fitted.Add((mark, x, width));
        }
        return fitted;
    }
}
