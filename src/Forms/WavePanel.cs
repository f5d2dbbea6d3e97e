/*
 * Draws a sample buffer as a per-pixel min/max envelope, shading samples inside the trim range
 * differently from those outside, and overlays dashed level guides, the two trim markers and a
 * playhead. SetData installs samples, trim bounds and levels and clears the playhead, while Clear
 * drops the samples so only a hint is drawn. A mouse press within Grab pixels of a marker starts
 * dragging the nearer one. Each move then updates _start or _end and raises TrimChanged, and
 * releasing the button ends the drag. X and IndexAt convert between sample indices and pixels in
 * proportion to the panel width.
 */
namespace ShackAssistant.Forms;

using System.Drawing.Drawing2D;
using ShackAssistant.Helpers;

/// <summary>
/// A recording's waveform, trimmable. Whatever sits outside [start, end) is not uploaded at all;
/// the two markers are set by dragging.
///
/// The two dotted guides show the recording's loudness and peak levels.
/// </summary>
internal sealed class WavePanel : Panel
{
    private static readonly Color PeakGuide = Color.FromArgb(0x7B, 0x68, 0xC8);
    private static readonly Color LoudGuide = Color.FromArgb(0x1C, 0x8A, 0x8A);
    private static readonly Color Kept = AppTheme.Pick(Color.FromArgb(0x42, 0x4C, 0x62), Color.FromArgb(0x82, 0x96, 0xBE));
    private static readonly Color Cut = AppTheme.Pick(Color.FromArgb(0xA0, 0xA4, 0xAA), Color.FromArgb(0x5A, 0x5C, 0x62));
    private static readonly Color Marker = Color.FromArgb(0xE8, 0x8A, 0x1A);

    /// <summary>
    /// Pixel distance from a marker within which a press grabs it and the cursor becomes a resize
    /// arrow.
    /// </summary>
    private const int Grab = 8;

    private float[] _samples;
    private int _start;
    private int _end;
    private double? _peakDb;
    private double? _loudDb;
    private bool _dragStart;
    private bool _dragEnd;
    /// <summary>Sample index under the playback head, -1 when none. A green line while the clip plays.</summary>
    private int _playAt = -1;

    public WavePanel()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
        BackColor = Color.White;
    }

    public event Action<int, int> TrimChanged;

    public void SetData(float[] samples, int start, int end, double? peakDb, double? loudDb)
    {
        _samples = samples; _start = start; _end = end; _peakDb = peakDb; _loudDb = loudDb; _playAt = -1;
        Invalidate();
    }

    public void Clear()
    {
        _samples = null; _playAt = -1;
        Invalidate();
    }

    /// <summary>
    /// Where playback is. Called a few times a second while a clip plays; an unchanged position
    /// skips the repaint.
    /// </summary>
    public void ShowPlayhead(int index)
    {
        if (_playAt == index) return;
        _playAt = index;
        Invalidate();
    }

    private int N => _samples?.Length ?? 0;
    /// <summary>
    /// Proportional mapping: 48000 samples across 480 px puts index 12000 at x = 120. With no
    /// samples every index maps to 0.
    /// </summary>
    private float X(int index) => N == 0 ? 0 : index * (float)ClientSize.Width / N;
    /// <summary>
    /// The inverse of X, with x clamped to the panel first, so dragging past either edge yields
    /// index 0 or N.
    /// </summary>
    private int IndexAt(int x) => N == 0 ? 0 : (int)Math.Round(Math.Clamp(x, 0, ClientSize.Width) * (double)N / ClientSize.Width);

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(BackColor);
        var w = ClientSize.Width;
        var h = ClientSize.Height;

        var samples = _samples;
        if (samples == null || samples.Length == 0 || w < 2 || h < 2)
        {
            using var hint = new SolidBrush(SystemColors.GrayText);
            g.DrawString("Press Record and speak. The waveform appears here.", Font, hint, 8, 8);
            return;
        }

        // Envelope per pixel: min/max over the range of samples that pixel stands for.
        var mid = h / 2f;
        var scale = mid - 1f;
        using var keptPen = new Pen(Kept);
        using var cutPen = new Pen(Cut);

        for (var x = 0; x < w; x++)
        {
            // Pixel x covers samples [x*len/w, (x+1)*len/w), and the long math keeps x*len from
            // overflowing. When samples are fewer than pixels the range is forced to one sample:
            // 100 samples across 400 px gives x = 3 the range [0, 1).
            var from = (int)((long)x * samples.Length / w);
            var through = Math.Max(from + 1, (int)((long)(x + 1) * samples.Length / w));
            // Starting both at 0 makes every envelope span the centre line, even for a chunk that
            // is all positive.
            float min = 0, max = 0;
            for (var i = from; i < through && i < samples.Length; i++)
            {
                min = Math.Min(min, samples[i]);
                max = Math.Max(max, samples[i]);
            }
            var top = mid - Math.Clamp(max, -1f, 1f) * scale;
            // Kept at least one pixel tall so a silent stretch still draws a visible line.
            var bottom = Math.Max(mid - Math.Clamp(min, -1f, 1f) * scale, top + 1);
            // Kept is tinted blue and cut is grey, so an operator can check the keep/cut boundary
            // lands on a quiet frame.
            g.DrawLine(from >= _start && from < _end ? keptPen : cutPen, x + 0.5f, top, x + 0.5f, bottom);
        }

        if (_loudDb is { } loudDb)
            Guide(g, loudDb, LoudGuide, $"loudness {loudDb:0} dBFS", mid, scale, w);
        if (_peakDb is { } peakDb)
            Guide(g, peakDb, PeakGuide, $"peak {peakDb:0.0} dBFS", mid, scale, w);

        using (var markPen = new Pen(Marker, 1.5f))
        using (var markBrush = new SolidBrush(Marker))
        {
            foreach (var edge in new[] { _start, _end })
            {
                var x = X(edge);
                g.DrawLine(markPen, x, 0, x, h);
                g.FillPolygon(markBrush, new[] { new PointF(x - 5, 0), new PointF(x + 5, 0), new PointF(x, 7) });
                g.FillPolygon(markBrush, new[] { new PointF(x - 5, h), new PointF(x + 5, h), new PointF(x, h - 7) });
            }
        }

        if (_playAt >= 0)
            using (var playPen = new Pen(Color.FromArgb(0x14, 0x6E, 0x14), 1.5f))
            {
                var x = X(_playAt);
                g.DrawLine(playPen, x, 0, x, h);
            }
    }

    private void Guide(Graphics g, double db, Color colour, string label, float mid, float scale, int w)
    {
        // Converts dB to linear amplitude scaled to half the height: -6 dB gives about 0.5, so the
        // lines sit roughly halfway between the centre and each edge, mirrored above and below.
        var y = (float)(Math.Pow(10, db / 20) * scale);
        using var pen = new Pen(colour) { DashStyle = DashStyle.Dash };
        g.DrawLine(pen, 0, mid - y, w, mid - y);
        g.DrawLine(pen, 0, mid + y, w, mid + y);
        using var brush = new SolidBrush(colour);
        var size = g.MeasureString(label, Font);
        // The label sits just above the upper guide and is clamped to the top so a loud level does
        // not push it off the panel.
        g.DrawString(label, Font, brush, w - size.Width - 4, Math.Max(0, mid - y - size.Height - 1));
    }

    private (bool start, bool end) Near(int x)
    {
        if (_samples == null) return (false, false);
        var dStart = Math.Abs(x - X(_start));
        var dEnd = Math.Abs(x - X(_end));
        if (dStart > Grab && dEnd > Grab) return (false, false);
        // When both markers are equally near, as when they coincide, the start marker is grabbed.
        return dStart <= dEnd ? (true, false) : (false, true);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        var (start, end) = Near(e.X);
        if (!start && !end) return;
        _dragStart = start;
        _dragEnd = end;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (_dragStart || _dragEnd)
        {
            var index = IndexAt(e.X);
            // Each marker stops one sample short of the other so the kept range never empties:
            // with _end = 100, dragging the start to 150 leaves it at 99.
            if (_dragStart) _start = Math.Min(index, _end - 1);
            else _end = Math.Max(index, _start + 1);
            Invalidate();
            // Raised on every move during a drag, not only on release.
            TrimChanged?.Invoke(_start, _end);
            return;
        }
        var (near, far) = Near(e.X);
        Cursor = near || far ? Cursors.SizeWE : Cursors.Default;
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        _dragStart = _dragEnd = false;
    }
}
