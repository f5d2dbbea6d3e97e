using System.Windows.Forms;
using ShackAssistant.Helpers;
using ShackAssistant.Helpers.Audio;

namespace ShackAssistant.Forms;

/// <summary>Puts the cockpit waterfall in WSJT-X mode: the same picture on the same scale (0.732 Hz/bin out of
/// the analyser, control over bins-per-pixel and the start), the little slider blocks under it. The controls only
/// enter the form and jump back out (SetActive).</summary>
internal sealed class BleepsWaterfall {
    public const int Fft = 65536;   // the analyser's own, finer: FT8's 6.25 Hz bins read well in 0.732 Hz bins
    public const int Hop = 3840;    // samples between two spectra: 80 ms at 48000 Hz
    /// <summary>
    /// 48000 Hz / 65536 = 0.732421875 Hz per bin, so this must change together with Fft or the
    /// sample rate passed in Reset.
    /// </summary>
    public const double BinHz = 0.732421875;

    private readonly WaterfallPanel _wf;
    private readonly AppSettings _s;
    private readonly string _section, _prefix;
    /// <summary>
    /// Step reads this once into a local, so a Reset in between cannot swap the analyser halfway
    /// through a step.
    /// </summary>
    private volatile SpectrumAnalyzer? _sp;
    private long _done;
    private double[] _acc = [];
    private int _count;
    private double _pxHz;
    private float[] _profDb = new float[32];
    private float[] _chunk = new float[256];
    private int[] _profAt = new int[32];

    // WSJT-X's "N Avg": every spectrum (one per 80 ms) goes into an accumulator, and the waterfall gets one line
    // per this many.
    private int Avg => (int)_avg.Value;

    public FlowLayoutPanel Bar { get; }
    public bool Active { get; private set; }

    // WSJT-X's two controls, under its own waterfall: Gain is contrast (how fast the colours climb from the noise)
    // and zero is brightness (everything moves together). Here gain bends the fixed colour curve (>0 = steeper, so
    // weaker signals already look bright) and zero slides that whole curve (>0 = lighter)
    private readonly NumericUpDown _bpp = new() { Minimum = 1, Maximum = 10, Width = 48 };
    private readonly NumericUpDown _start = new() { Minimum = 0, Maximum = 4000, Increment = 50, Width = 64 };
    private readonly NumericUpDown _avg = new() { Minimum = 1, Maximum = 20, Width = 48 };
    private readonly TrackBar _gain = new() { Minimum = -50, Maximum = 50, TickFrequency = 10, Width = 120, AutoSize = false, Height = 26 };
    private readonly TrackBar _zero = new() { Minimum = -50, Maximum = 50, TickFrequency = 10, Width = 120, AutoSize = false, Height = 26 };
    private readonly Label _range = new() { AutoSize = true, Margin = new Padding(10, 6, 0, 0), ForeColor = System.Drawing.Color.DimGray };

    public BleepsWaterfall(WaterfallPanel wf, AppSettings s, string section, string prefix, ToolTip tips) {
        _wf = wf; _s = s; _section = section; _prefix = prefix;
        _bpp.Value = Math.Clamp(s.GetInt(section, prefix + "bpp", 4), 1, 10);
        _start.Value = Math.Clamp(s.GetInt(section, prefix + "start", 100), 0, 4000);
        _avg.Value = Math.Clamp(s.GetInt(section, prefix + "avg", 1), 1, 20);
        _gain.Value = Math.Clamp(s.GetInt(section, prefix + "gain", 0), -50, 50);
        _zero.Value = Math.Clamp(s.GetInt(section, prefix + "zero", 0), -50, 50);

        Bar = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 30, WrapContents = false, Padding = new Padding(0, 2, 0, 0) };
        void Add(string label, Control c, string tip) {
            var l = new Label { Text = label, AutoSize = true, Margin = new Padding(8, 6, 2, 0) };
            c.Margin = new Padding(0, 2, 4, 0);
            Bar.Controls.Add(l); Bar.Controls.Add(c);
            tips.SetToolTip(l, tip); tips.SetToolTip(c, tip);
        }
        Add("Bins/Pixel", _bpp, "How many 0.73 Hz bins go into one pixel (WSJT-X: Bins/Pixel). 1 = the finest; higher shows more of the band. The width of the window decides how far it reaches.");
        Add("Start", _start, "The lowest audio frequency on the left, in Hz (WSJT-X: Start).");
        Add("N Avg", _avg, "The speed of the waterfall (WSJT-X: N Avg): how many spectra (one per 80 ms) are averaged into one line. Lower = faster and more speckle; higher = slower and calmer. 1 (the default) = a line every 80 ms, 5 = every 0.4 s.");
        Add("Gain", _gain, "Contrast (WSJT-X: Gain): to the right the colours climb faster, so weaker signals already look bright.");
        Add("Zero", _zero, "Brightness (WSJT-X: Zero): to the right the whole picture gets brighter, the noise too.");
        Bar.Controls.Add(_range);

        _bpp.ValueChanged += (_, _) => { _s.Set(section, prefix + "bpp", (int)_bpp.Value); ApplyRange(clear: true); };
        _start.ValueChanged += (_, _) => { _s.Set(section, prefix + "start", (int)_start.Value); ApplyRange(clear: true); };
        // A partly filled accumulator counted against the old N Avg would give one line of the
        // wrong weight, so it starts over.
        _avg.ValueChanged += (_, _) => { _s.Set(section, prefix + "avg", (int)_avg.Value); Array.Clear(_acc); _count = 0; };
        _gain.ValueChanged += (_, _) => _s.Set(section, prefix + "gain", _gain.Value);
        _zero.ValueChanged += (_, _) => _s.Set(section, prefix + "zero", _zero.Value);
        // A resize keeps the picture and only recomputes the range, which grows or shrinks with
        // the width.
        wf.Resize += (_, _) => { if (Active) ApplyRange(clear: false); };
    }

    public void SetActive(bool on) {
        Active = on;
        Bar.Visible = on;
        // A fresh analyser comes only when active; when inactive, Reset drops it and Add does
        // nothing.
        Reset();
        if (on) ApplyRange(clear: true);
    }

    /// <summary>
    /// Clearing _floorSet makes the next line set the floor directly instead of gliding from a
    /// stale one.
    /// </summary>
    public void Reset() { _sp = Active ? new SpectrumAnalyzer(48000, Fft, 1, 4) : null; _done = 0; _count = 0; _floorSet = false; Array.Clear(_acc); }
    public void Add(float[] samples) => _sp?.Add(samples);

    private bool _floorSet;    // the very first frame of a session jumps to where it belongs; after that it glides
    internal float FloorOverride = float.NaN;       // when set, these take the colour scale over
    internal float SpanOverride = float.NaN;        // from the sliders (NaN = leave the sliders running)

    // how far the floor is moved by the Zero slider: 0.2 dB a step, to the right lighter
    private float FloorAbove => float.IsNaN(FloorOverride) ? -_zero.Value * 0.2f : FloorOverride;

    // the range from the floor up to full colour: 30 dB at Gain 0, narrower to the right, kept between 5 and 80 dB
    private float SpanDb => float.IsNaN(SpanOverride) ? (float)Math.Clamp(30.0 / Math.Pow(10, 0.015 * _gain.Value), 5, 80) : SpanOverride;

    public void ApplyRange(bool clear) {
        if (!Active) return;
        const int minPx = 50;
        int px = Math.Max(minPx, _wf.ClientSize.Width);
        // At 800 px, 4 bins/px and start 100: hi = 100 + 800 * 4 * 0.732 = 2443.75 Hz, never above
        // 6000.
        double lo = (double)_start.Value, hi = Math.Min(6000.0, lo + px * (double)_bpp.Value * BinHz);
        if (hi <= lo + 50) hi = lo + 50;                  // at least 50 Hz wide
        if (lo >= _wf.MaxHz) { _wf.MaxHz = hi; _wf.MinHz = lo; }   // higher first never leaves a crossed window
        else { _wf.MinHz = lo; _wf.MaxHz = hi; }
        if (clear) _wf.Clear();
        // Invariant culture keeps a point as the decimal mark whatever the Windows locale.
        _range.Text = $"{lo.ToString("0", System.Globalization.CultureInfo.InvariantCulture)}-{hi.ToString("0", System.Globalization.CultureInfo.InvariantCulture)} Hz, {((hi - lo) / px).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)} Hz/px";
    }

    // every Hop samples a spectrum is summed into pixels in power; after N Avg of them the average becomes one
    // waterfall line, levelled against the local noise, with the colour floor following the visible part.
    public void Step() {
        var sp = _sp;
        if (!Active || sp is null || !sp.HasFrame) return;
        long total = sp.Total;
        // _done jumps to the total, not by Hop, so a backlog of samples yields one spectrum, not a
        // burst.
        if (total - _done < Hop) return;
        _done = total;

        int px = Math.Max(50, _wf.ClientSize.Width);
        double hzPerPx = (_wf.MaxHz - _wf.MinHz) / px;
        // The accumulator covers 0 Hz up to MaxHz, not only the visible part, so noise levelling
        // sees the whole band. Example: 2443.75 / 2.9297 = 834, plus 2 = 836.
        int pixels = (int)(_wf.MaxHz / hzPerPx) + 2;       // down to 0 Hz, a pixel of margin
        // Sums made at another Hz/px don't line up with the new pixels, so a change of scale
        // throws them away.
        if (_acc.Length != pixels || Math.Abs(_pxHz - hzPerPx) > 1e-9) { _acc = new double[pixels]; _count = 0; _pxHz = hzPerPx; }

        var frame = sp.Frame();
        double fBin = sp.HzPerBin;
        for (int p = 0; p < pixels; p++) {
            // Bin 0 (DC) is always skipped. A pixel whose half-pixel window holds no bin sums to
            // 0.
            int a = Math.Max(1, (int)Math.Ceiling((p - 0.5) * hzPerPx / fBin));
            int b = Math.Min(frame.Length - 1, (int)Math.Floor((p + 0.5) * hzPerPx / fBin));
            // Summed in linear power, so averaging over pixels and spectra is in power, not in dB.
            double sum = 0; for (int i = a; i <= b; i++) sum += Math.Pow(10, frame[i] / 10.0);
            _acc[p] += sum;
        }
        if (++_count < Avg) return;      // the speed knob: one waterfall line per this many spectra (WSJT-X's N Avg).

        var db = new float[pixels];
        // The clamp keeps an empty pixel finite, at -200 dB, instead of -infinity.
        for (int p = 0; p < pixels; p++) db[p] = (float)(10 * Math.Log10(Math.Max(_acc[p] / _count, 1e-20)));
        Array.Clear(_acc); _count = 0;

        int lastBin = pixels - 1;
        NormaliseToLocalNoise(db, lastBin, hzPerPx);

        int firstPx = Math.Clamp((int)(_wf.MinHz / hzPerPx), 0, lastBin);
        var seen = db.AsSpan(firstPx, lastBin - firstPx + 1).ToArray();
        Array.Sort(seen);
        // the floor sits 7 dB above the median of the visible part, moved by the Zero slider
        float f = seen[seen.Length / 2] + 7f + FloorAbove;
        if (!_floorSet) { _wf.FloorDb = f; _floorSet = true; }
        else _wf.FloorDb += (f - _wf.FloorDb) * 0.2f;
        _wf.CurveDb = SpanDb;

        _wf.AddFrame(db, hzPerPx);
    }

    // subtracts the local noise level: the median of each stretch of about 250 Hz, interpolated between the
    // stretches' centres, so the picture comes out level across the band
    private void NormaliseToLocalNoise(float[] db, int lastBin, double hzPerBin) {
        int bins = lastBin + 1;
        // Under 64 pixels the picture is left unlevelled.
        if (bins < 64) return;
        // Pixels per stretch of about 250 Hz, at least 16: at 2.93 Hz/px that is 85.
        int step = Math.Max(16, (int)(250 / Math.Max(0.5, hzPerBin)));
        int n = (bins + step - 1) / step;
        if (n < 2) return;
        // The buffers only grow and are reused between lines.
        if (_profDb.Length < n) { _profDb = new float[n]; _profAt = new int[n]; }
        if (_chunk.Length < step) _chunk = new float[step];
        int k = 0;
        for (int lo = 0; lo < bins; lo += step, k++) {
            int m = Math.Min(step, bins - lo);
            Array.Copy(db, lo, _chunk, 0, m);
            Array.Sort(_chunk, 0, m);
            // The last stretch may be shorter; its median and centre use its own length.
            _profDb[k] = _chunk[m / 2];
            _profAt[k] = lo + m / 2;
        }
        {
            for (int p = 0; p < bins; p++) {
                float profile;
                // Before the first centre and past the last one, the profile is held flat.
                if (p <= _profAt[0]) profile = _profDb[0];
                else if (p >= _profAt[n - 1]) profile = _profDb[n - 1];
                else {
                    // Finds the first centre at or past p; the one before it brackets p from
                    // below.
                    int i = 1; while (i < n - 1 && _profAt[i] < p) i++;
                    int a = _profAt[i - 1], b = _profAt[i];
                    float f = b == a ? 0 : (p - a) / (float)(b - a);
                    profile = _profDb[i - 1] + (_profDb[i] - _profDb[i - 1]) * f;
                }
                db[p] -= profile;
            }
        }
    }
}
