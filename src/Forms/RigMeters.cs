using System;
using System.Drawing;
using System.Windows.Forms;
using ShackAssistant.Helpers.IcomLan;

namespace ShackAssistant.Forms;

/// <summary>
/// The S-meter as a row of segments, S1..S9 then +10..+60 dB in red, from the radio's raw reading
/// (0-255). The bright segment holds the peak for a second. As an overlay it draws no background.
/// </summary>
public sealed class SMeterDial : Control
{
    private const int Segments = 15;   // S1..S9, +10..+60
    private int _raw, _peak;
    private long _peakAt;

    public bool Overlay { get; set; }

    public SMeterDial()
    {
        SetStyle(ControlStyles.SupportsTransparentBackColor | ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint, true);
    }

    public int Raw
    {
        get => _raw;
        set
        {
            _raw = Math.Max(0, Math.Min(255, value));
            long now = Environment.TickCount64;
            if (_raw >= _peak || now - _peakAt > 1000) { _peak = _raw; _peakAt = now; }
            Invalidate();
        }
    }

    /// <summary>How many segments a reading lights: one per S-unit up to S9, one per 10 dB above.</summary>
    private static int Lit(int raw)
    {
        double db = IcomLanControl.SDb(raw);
        return db <= 0 ? Math.Max(0, Math.Min(9, (int)Math.Round(9 + db / 6))) : Math.Min(Segments, 9 + (int)(db / 10));
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        if (!Overlay) e.Graphics.Clear(BackColor == Color.Transparent ? SystemColors.Control : BackColor);
        int lit = Lit(_raw), peak = Lit(_peak);
        float w = (Width - 4f) / Segments, h = Height / 3f;
        for (int i = 0; i < Segments; i++)
        {
            var on = i < lit ? (i < 9 ? Color.LimeGreen : Color.Red) : i == peak - 1 ? Color.White : Color.FromArgb(60, 60, 60);
            using var b = new SolidBrush(on);
            e.Graphics.FillRectangle(b, 2 + i * w, h, w - 2, h);
        }
        TextRenderer.DrawText(e.Graphics, IcomLanControl.SText(_raw), Font, new Point(2, 0), Overlay ? Color.White : ForeColor);
    }
}

/// <summary>
/// The transmit meters drawn over the scope: power and ALC as bars with their text, SWR (red from
/// 2.0), speech compression, and the final's current and supply voltage. As an overlay it draws no
/// background.
/// </summary>
public sealed class TxBarsOverlay : Control
{
    private readonly (string Name, double Fraction, string Text, bool Red)[] _bars =
        [("Po", 0, "", false), ("ALC", 0, "", false), ("SWR", 0, "-", false), ("COMP", 0, "-", false), ("Id", 0, "", false), ("Vd", 0, "", false)];

    public TxBarsOverlay()
    {
        SetStyle(ControlStyles.SupportsTransparentBackColor | ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint, true);
    }

    private void Set(int i, double fraction, string text, bool red)
    {
        _bars[i] = (_bars[i].Name, Math.Max(0, Math.Min(1, fraction)), text, red);
        Invalidate();
    }

    /// <summary>Power out, red from full power.</summary>
    public void SetPo(double fraction, string text) => Set(0, fraction, text, IcomLanControl.PoPercent((int)(fraction * 255)) > 100);
    /// <summary>ALC: the radio starts to act at 120 of 255, marked.</summary>
    public void SetAlc(double fraction, string text) => Set(1, fraction, text, fraction > 120 / 255.0);
    public void SetSwr(double swr, string text) => Set(2, (swr - 1) / 2, text, swr >= 2);
    public void SetComp(double fraction, string text) => Set(3, fraction, text, false);
    public void SetId(double fraction, string text) => Set(4, fraction, text, false);
    public void SetVd(double fraction, string text) => Set(5, fraction, text, false);

    /// <summary>The bottom row as plain readings: SWR (1-3), compression (dB, to 30), supply (V, to 16) and current (A).</summary>
    public void SetBottom(double swr, double comp, double vd, double id)
    {
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        Set(2, (swr - 1) / 2, swr.ToString("0.0", inv), swr >= 2);
        Set(3, comp / 30, comp.ToString("0", inv) + " dB", false);
        Set(5, vd / 16, vd.ToString("0.0", inv) + " V", false);
        Set(4, id / Math.Max(1, Math.Ceiling(id)), id.ToString("0.0", inv) + " A", false);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        float rowH = Height / 3f, colW = Width / 2f;
        for (int i = 0; i < _bars.Length; i++)
        {
            var (name, fraction, text, red) = _bars[i];
            float x = i % 2 * colW, y = i / 2 * rowH, barX = x + 40, barW = colW - 110;
            TextRenderer.DrawText(e.Graphics, name, Font, new Point((int)x + 2, (int)y), Color.White);
            using (var back = new SolidBrush(Color.FromArgb(60, 60, 60))) e.Graphics.FillRectangle(back, barX, y + rowH / 4, barW, rowH / 2);
            using (var bar = new SolidBrush(red ? Color.Red : Color.DeepSkyBlue)) e.Graphics.FillRectangle(bar, barX, y + rowH / 4, (float)(barW * fraction), rowH / 2);
            TextRenderer.DrawText(e.Graphics, text, Font, new Point((int)(barX + barW + 4), (int)y), Color.White);
        }
    }
}

/// <summary>A level bar of the rig strip; the layout sizes it apart from the other controls.</summary>
public sealed class MeterBar : Control
{
}
