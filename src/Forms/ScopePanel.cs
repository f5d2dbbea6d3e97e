using System;
using System.Drawing;
using System.Windows.Forms;
using ShackAssistant.Helpers.IcomLan;

namespace ShackAssistant.Forms;

/// <summary>
/// The radio scope's display: the last sweep as a spectrum line over the range it covers, the
/// radio's dial frequency as a marker, and the sweep's note. A click tunes to the frequency under
/// the mouse, the wheel steps along the band.
/// </summary>
public sealed class ScopePanel : Control
{
    /// <summary>The radio's dial frequency, for the marker; 0 draws none.</summary>
    public Func<long>? RigHz { get; set; }

    /// <summary>The frequency clicked on, Hz.</summary>
    public event Action<long>? Clicked;

    /// <summary>Wheel notches, up positive.</summary>
    public event Action<int>? Wheeled;

    /// <summary>The range shown changed, or the scope was cleared.</summary>
    public event Action? RangeChanged;

    /// <summary>The sweep shown; null before the first one or after <see cref="Reset"/>.</summary>
    public ScopeSweep? Last { get; private set; }

    public ScopePanel()
    {
        DoubleBuffered = true;
        BackColor = Color.FromArgb(0x10, 0x14, 0x1C);
        ForeColor = Color.FromArgb(0x40, 0xE0, 0x70);
    }

    /// <summary>Shows a sweep; one over another range raises <see cref="RangeChanged"/>.</summary>
    public void LoadSweep(ScopeSweep sweep)
    {
        var was = Last;
        Last = sweep;
        if (was == null || was.LoHz != sweep.LoHz || was.HiHz != sweep.HiHz || was.Centre != sweep.Centre) RangeChanged?.Invoke();
        Invalidate();
    }

    public void Reset()
    {
        Last = null;
        RangeChanged?.Invoke();
        Invalidate();
    }

    /// <summary>The frequency at a point across the panel; 0 with no sweep.</summary>
    public long HzAt(int x)
    {
        var s = Last;
        if (s == null || Width <= 1) return 0;
        return s.LoHz + (s.HiHz - s.LoHz) * Math.Max(0, Math.Min(Width - 1, x)) / (Width - 1);
    }

    protected override void OnMouseClick(MouseEventArgs e)
    {
        base.OnMouseClick(e);
        if (e.Button == MouseButtons.Left && HzAt(e.X) is > 0 and var hz) Clicked?.Invoke(hz);
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        base.OnMouseWheel(e);
        if (e.Delta / 120 is not 0 and var notches) Wheeled?.Invoke(notches);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var s = Last;
        if (s == null || s.Amp.Length < 2 || Width < 2 || Height < 2) return;
        var g = e.Graphics;
        float ampMax = Math.Max(1, s.AmpMax);
        var line = new PointF[s.Amp.Length];
        for (int i = 0; i < line.Length; i++)
            line[i] = new PointF(i * (Width - 1f) / (line.Length - 1), Height - 1 - Math.Min(1f, s.Amp[i] / ampMax) * (Height - 1));
        using (var pen = new Pen(s.OutOfRange ? Color.Gray : ForeColor)) g.DrawLines(pen, line);
        long rig = RigHz?.Invoke() ?? 0;
        if (rig > s.LoHz && rig < s.HiHz)
        {
            float x = (float)((rig - s.LoHz) * (Width - 1.0) / (s.HiHz - s.LoHz));
            using var marker = new Pen(Color.OrangeRed);
            g.DrawLine(marker, x, 0, x, Height);
        }
        if (!string.IsNullOrEmpty(s.Note)) TextRenderer.DrawText(g, s.Note, Font, new Point(4, 4), Color.Silver);
    }
}
