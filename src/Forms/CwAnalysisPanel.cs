/*
 * Holds the CW decoder's recent readings, key-down marks and printed letters, and draws them as a
 * time plot ending at the newest reading. Add, Mark and Printed append to three lists under one
 * lock, and OnPaint copies them under the same lock before drawing. Each Add drops entries older
 * than 30 seconds before that trace's time, which is the widest span allowed. The span is set
 * through SpanSec or the mouse wheel, which also raises SpanChanged.
 */
using System.Drawing;
using System.Windows.Forms;
using ShackAssistant.Helpers;
using ShackAssistant.Helpers.Audio;

namespace ShackAssistant.Forms;

/// <summary>
/// The CW Analysis tab: the decoder's own readings over the last seconds - the envelope, the noise
/// floor, the level it decides at and the squelch - with the marks and spaces it took and the
/// letters it printed, so a bad copy can be seen for what it is. The wheel changes the span.
/// </summary>
public sealed class CwAnalysisPanel : Panel
{
    /// <summary>
    /// Time-ordered readings; the newest one's TimeMs sets the right edge of the plot.
    /// </summary>
    private readonly List<CwTrace> _trace = new();
    private readonly List<(string Kind, double At)> _marks = new();
    private readonly List<(string Text, double At)> _printed = new();
    private readonly object _lock = new();
    private double _spanSec = 8;

    public CwAnalysisPanel()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint
            | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw, true);
        BackColor = Color.FromArgb(20, 20, 28);
    }

    /// <summary>The span was changed with the wheel, in seconds.</summary>
    public event Action<double>? SpanChanged;
    public float ThresholdDb { get; set; } = 12;
    public bool ShowUnresolved { get; set; }

    public double SpanSec
    {
        get => _spanSec;
        // The upper bound of 30 seconds matches the 30,000 ms that Trim keeps, so the widest span
        // never runs short of data.
        set { _spanSec = Math.Clamp(value, 2, 30); Invalidate(); }
    }

    /// <summary>
    /// Trimming runs only here, so marks and printed letters are dropped only when a new trace
    /// arrives.
    /// </summary>
    public void Add(CwTrace t) { lock (_lock) { _trace.Add(t); Trim(t.TimeMs); } }
    public void Mark(string kind, double at) { lock (_lock) _marks.Add((kind, at)); }
    public void Printed(string text, double at)
    {
        if (!ShowUnresolved) text = CwDecoder.WithoutUnresolved(text);
        // With ShowUnresolved off, text that was only unresolved symbols ends up empty and is not
        // stored.
        if (text.Length > 0) lock (_lock) _printed.Add((text, at));
    }

    public void Clear()
    {
        lock (_lock) { _trace.Clear(); _marks.Clear(); _printed.Clear(); }
        Invalidate();
    }

    // Everything older than the longest span is dropped.
    private void Trim(double nowMs)
    {
        double keep = nowMs - 30_000;
        _trace.RemoveAll(t => t.TimeMs < keep);
        _marks.RemoveAll(m => m.At < keep);
        _printed.RemoveAll(p => p.At < keep);
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        base.OnMouseWheel(e);
        // Wheel up shortens the span and wheel down lengthens it, for example 8 s to 6.4 s or to
        // 10 s.
        SpanSec = _spanSec * (e.Delta > 0 ? 0.8 : 1.25);
        SpanChanged?.Invoke(_spanSec);
    }

    /// <summary>
    /// Taking focus on entry is what lets the wheel reach this panel.
    /// </summary>
    protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); Focus(); }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(BackColor);
        CwTrace[] trace; (string Kind, double At)[] marks; (string Text, double At)[] printed;
        lock (_lock) { trace = _trace.ToArray(); marks = _marks.ToArray(); printed = _printed.ToArray(); }
        // The plot height leaves one font row at the bottom for the printed letters.
        int w = ClientSize.Width, h = ClientSize.Height - Font.Height - 4;
        if (trace.Length == 0 || w < 10 || h < 10)
        {
            TextRenderer.DrawText(g, "No CW decoded yet", Font, ClientRectangle, Color.Gray);
            return;
        }
        double end = trace[^1].TimeMs, start = end - _spanSec * 1000;
        // The top stays at least 10 dB above the squelch, and the bottom sits 5 dB under the
        // lowest noise reading.
        float top = Math.Max(trace.Max(t => t.EnvDb), ThresholdDb + 10), bottom = trace.Min(t => t.NoiseDb) - 5;
        float X(double ms) => (float)((ms - start) / (end - start) * w);
        // The divisor is at least 1, so a flat trace cannot divide by zero; with bottom 0, top 40
        // and h 200, 10 dB plots at y 150.
        float Y(float db) => h - (db - bottom) / Math.Max(1, top - bottom) * h;

        // Marks shade the time the decoder took for key-down.
        using (var shade = new SolidBrush(Color.FromArgb(45, 80, 160, 80)))
            for (int i = 0; i < marks.Length; i++)
                if (marks[i].Kind == "mark")
                {
                    // A mark lasts until the next mark entry of any kind, or until the newest
                    // reading if it is the last one.
                    double to = i + 1 < marks.Length ? marks[i + 1].At : end;
                    if (to >= start) g.FillRectangle(shade, X(Math.Max(start, marks[i].At)), 0, X(to) - X(Math.Max(start, marks[i].At)), h);
                }
        void Curve(Color c, Func<CwTrace, float> pick)
        {
            var pts = trace.Where(t => t.TimeMs >= start).Select(t => new PointF(X(t.TimeMs), Y(pick(t)))).ToArray();
            using var pen = new Pen(c);
            // DrawLines needs at least two points, so a span holding a single reading draws no
            // curve.
            if (pts.Length > 1) g.DrawLines(pen, pts);
        }
        Curve(Color.LightGray, t => t.EnvDb);
        Curve(Color.SteelBlue, t => t.NoiseDb);
        Curve(Color.DeepSkyBlue, t => t.LevelDb);
        Curve(Color.Red, t => t.SquelchDb);
        using var text = new SolidBrush(Color.Gold);
        foreach (var (s, at) in printed)
            if (at >= start) g.DrawString(s, Font, text, X(at), h + 2);
    }
}
