/*
 * An owner-drawn panel with a spectrum strip on top and one text row per followed station below.
 * AddFrame only stores a copy of the newest spectrum, and SetStations stores the list and
 * repaints, so the strip is refreshed with each station update. Painting and click hit-testing
 * both take their rows from Shown, so the row clicked is the row drawn there.
 */
using System.Drawing;
using System.Windows.Forms;
using ShackAssistant.Helpers.Audio;

namespace ShackAssistant.Forms;

/// <summary>
/// The Skimmer tab: a strip of the band's spectrum on the waterfall's colour scale, and one row a
/// station the skimmer follows - tone, speed, strength, callsign and its latest text. A click tunes
/// the main receiver to the station; a right click drops it.
/// </summary>
internal sealed class CwSkimmerPanel : Panel
{
    /// <summary>
    /// Height of the spectrum strip in pixels; the station rows begin 2 pixels below it.
    /// </summary>
    private const int StripH = 18;
    private IReadOnlyList<CwSkimmer.Slot> _stations = [];
    private float[]? _frame;
    private double _hzPerBin = 1;

    public CwSkimmerPanel()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint
            | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw, true);
        BackColor = Color.FromArgb(16, 16, 24);
        ForeColor = Color.Gainsboro;
        Font = new Font("Consolas", 10f);
    }

    public event Action<double>? StationClicked;
    public event Action<double>? StationDropped;
    public int Capacity { get; set; } = 28;
    public double MinHz { get; set; } = 100;
    public double MaxHz { get; set; } = 3000;
    public float FloorDb { get; set; } = -90;
    public float CeilingDb { get; set; } = -40;
    public bool CallsOnly { get; set; }
    public bool ShowUnresolved { get; set; }
    public Color ProsignCol { get; set; } = Color.Orange;

    /// <summary>
    /// Keeps its own copy so the caller can reuse the buffer. There is no repaint here, so the new
    /// frame appears with the next SetStations or Clear.
    /// </summary>
    public void AddFrame(float[] db, double hzPerBin) { _frame = (float[])db.Clone(); _hzPerBin = hzPerBin; }

    public void SetStations(IReadOnlyList<CwSkimmer.Slot> stations) { _stations = stations; Invalidate(); }

    public void Clear() { _stations = []; _frame = null; Invalidate(); }

    /// <summary>The stations shown, lowest tone first.</summary>
    private List<CwSkimmer.Slot> Shown() => _stations
        .Where(s => s.Shown && (!CallsOnly || s.Call.Length > 0))
        .OrderBy(s => s.Hz).Take(Capacity).ToList();

    /// <summary>
    /// The row pitch is the font height plus 2 pixels, and OnMouseClick divides by the same pitch.
    /// </summary>
    private int RowH => Font.Height + 2;

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(BackColor);
        int w = ClientSize.Width;
        if (_frame is { } f && w > 0)
            for (int x = 0; x < w; x++)
            {
                // Each pixel column maps linearly from MinHz to MaxHz and then to a bin. With the
                // defaults, a 290 px width and 10 Hz bins, column 145 is 1550 Hz, which is bin
                // 155. Bins beyond the frame read as the floor.
                int bin = (int)((MinHz + x * (MaxHz - MinHz) / w) / _hzPerBin);
                float v = bin < f.Length ? f[bin] : FloorDb;
                // Scales floor..ceiling to 0..255, so the default -90 to -40 dB puts -65 dB at
                // 127. The Max(1, ...) keeps the divisor positive when the ceiling is not above
                // the floor.
                int level = (int)Math.Clamp((v - FloorDb) / Math.Max(1, CeilingDb - FloorDb) * 255, 0, 255);
                // Runs from pure blue at the floor to pale yellow (255, 255, 128) at the ceiling.
                using var pen = new Pen(Color.FromArgb(level, level, 255 - level / 2));
                g.DrawLine(pen, x, 0, x, StripH);
            }
        int y = StripH + 2;
        var rows = Shown();
        if (rows.Count == 0)
            TextRenderer.DrawText(g, "Listening for stations…", Font, new Point(4, y), Color.Gray);
        foreach (var s in rows)
        {
            string text = ShowUnresolved ? s.Text : CwDecoder.WithoutUnresolved(s.Text);
            TextRenderer.DrawText(g, $"{s.Hz,5:0} Hz {s.Wpm,3:0} wpm {s.SnrDb,3:+0;-0} dB {s.Call,-10}", Font, new Point(4, y), ForeColor);
            // The text column starts after the width of 38 zeros in the fixed-width font, beyond
            // the 34-character station header.
            int at = 4 + TextRenderer.MeasureText(new string('0', 38), Font).Width;
            // Only the last 80 characters are drawn, and any '<' in the text draws the whole line
            // in ProsignCol.
            TextRenderer.DrawText(g, text.Length > 80 ? text[^80..] : text, Font, new Point(at, y),
                text.Contains('<') ? ProsignCol : Color.White);
            y += RowH;
        }
    }

    protected override void OnMouseClick(MouseEventArgs e)
    {
        base.OnMouseClick(e);
        // Works out the row from y with the same arithmetic as painting; clicks in the strip or
        // below the last row are ignored.
        int row = (e.Y - StripH - 2) / RowH;
        var rows = Shown();
        if (e.Y < StripH || row < 0 || row >= rows.Count) return;
        // A right click drops the station and any other button tunes to it; both pass the
        // station's tone.
        if (e.Button == MouseButtons.Right) StationDropped?.Invoke(rows[row].Hz);
        else StationClicked?.Invoke(rows[row].Hz);
    }
}
