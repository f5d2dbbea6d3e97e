/*
 * Turns a picture into SSTV audio for one SstvMode. Encode fits the image to the mode's size and
 * copies it into a [y, x, channel] RGB array. It then writes leading silence, optional calibration
 * tones and the VIS header through a single ToneWriter, and dispatches on the layout to a line
 * writer that emits sync, porches and pixel scans. ToneWriter times everything in nominal
 * milliseconds against a sample rate adjusted by ppm, so corrections change sample counts, not the
 * tone plan. Pixel values map linearly onto 1500-2300 Hz.
 */
using System.Drawing;
using System.Drawing.Imaging;

namespace ShackAssistant.Helpers.Audio.Sstv;

/// <summary>
/// Generates SSTV signal (sample as 16-bit mono). 
/// </summary>
public static class SstvEncoder
{
    /// <summary>
    /// Frequency span of a scan, 800 Hz. Scan multiplies it by value/255.
    /// </summary>
    public const double CalibrationMs = 2300 - 1500;
    public const double Black = 1500;
    public const double White = 2300;   // 1500 + CalibrationMs
    public const double SyncHz = 1200;
    internal const double SepMs = 4.5, ChromaPorchMs = 1.5, VisMs = 910;

    /// <summary>
    /// Scales src to cover the whole target with its aspect ratio kept, using the larger factor,
    /// and centers it so any overflow is cropped evenly. For example, 640x480 into 320x256 gives k
    /// = max(0.5, 0.533), drawn as 341x256 at x = -11.
    /// </summary>
    public static Bitmap Fit(System.Drawing.Image src, int width, int height)
    {
        var dst = new Bitmap(width, height, PixelFormat.Format24bppRgb);
        using var g = Graphics.FromImage(dst);
        g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
        g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
        // Black fills any margin left by rounding the drawn rectangle.
        g.Clear(Color.Black);
        double k = Math.Max((double)width / src.Width, (double)height / src.Height);
        double w = src.Width * k, h = src.Height * k;
        using var ia = new ImageAttributes();
        // A mirrored wrap mode stops bicubic sampling past the source edges from blending in a
        // border.
        ia.SetWrapMode(System.Drawing.Drawing2D.WrapMode.TileFlipXY);
        g.DrawImage(src,
            new Rectangle((int)Math.Round((width - w) / 2), (int)Math.Round((height - h) / 2), (int)Math.Round(w), (int)Math.Round(h)),
            0, 0, src.Width, src.Height, GraphicsUnit.Pixel, ia);
        return dst;
    }

    /// <summary>
    /// Tone sequence played before the VIS header when calibration is on, 100 ms each.
    /// </summary>
    public static readonly double[] CalibrationTones = { 1900, 1500, 1900, 1500, 2300, 1500, 2300, 1500 };

    public static short[] Encode(SstvMode mode, System.Drawing.Image picture, int sampleRate = 48000,
        double amplitude = 0.8, double ppm = 0, bool calibration = false)
    {
        using var bmp = Fit(picture, mode.Width, mode.Lines);
        byte[,,] rgb = Pixels(bmp);

        // ppm corrects for the sound card's clock deviation
        double rate = sampleRate * (1 + Math.Clamp(ppm, -5000, 5000) * 1e-6);
        var w = new ToneWriter(rate, amplitude,
            (int)((mode.Seconds + (calibration ? 0.8 : 0)) * rate) + sampleRate);
        w.Tone(0, 50);                                      // leading silence
        if (calibration) foreach (double t in CalibrationTones) w.Tone(t, 100);

        Vis(w, mode.Vis);

        // A layout with no case here, such as Digital, produces only silence, calibration and VIS.
        switch (mode.Layout)
        {
            case SstvLayout.Martin: Martin(w, mode, rgb, [1, 2, 0]); break;   // G B R
            case SstvLayout.Pasokon: Martin(w, mode, rgb, [0, 1, 2]); break;   // R G B
            case SstvLayout.Wraase: Wraase(w, mode, rgb); break;
            case SstvLayout.Scottie: Scottie(w, mode, rgb); break;
            case SstvLayout.Robot36: Robot(w, mode, rgb, both: false); break;
            case SstvLayout.Robot72: Robot(w, mode, rgb, both: true); break;
            case SstvLayout.Pd: Pd(w, mode, rgb); break;
        }
        w.Tone(0, 50);
        return w.ToArray();
    }

    #region Bolje

    /// <summary>VIS header: leader, break, leader, start bit, 7 code bits, parity bit, stop bit.</summary>
    private static void Vis(ToneWriter w, int code)
    {
        // Leader, 10 ms break and second leader, then a 30 ms start bit at the sync frequency.
        w.Tone(1900, 300);
        w.Tone(SyncHz, 10);
        w.Tone(1900, 300);
        w.Tone(SyncHz, 30);
        int ones = 0;
        for (int i = 0; i < 7; i++)                         // LSB first
        {
            bool one = ((code >> i) & 1) == 1;
            if (one) ones++;
            w.Tone(one ? 1100 : 1300, 30);
        }
        // The parity tone makes the count of 1100 Hz bits even. Martin M1's 44 sends bits
        // 0,0,1,1,0,1,0, which has three ones, so its parity bit is 1100 Hz.
        w.Tone(ones % 2 == 1 ? 1100 : 1300, 30);     // even parity
        w.Tone(SyncHz, 30);
    }

    /// <summary>Wraase: sync and porch per line, then R-G-B scans without separators.</summary>
    private static void Wraase(ToneWriter w, SstvMode m, byte[,,] rgb)
    {
        for (int y = 0; y < m.Lines; y++)
        {
            w.Tone(SyncHz, m.SyncMs);
            w.Tone(Black, m.PorchMs);
            foreach (int ch in new[] { 0, 1, 2 })
                w.Scan(Row(rgb, y, ch, m.Width), m.ScanMs);
        }
    }

    /// <summary>Martin/Pasokon: sync and porch per line, then each channel in the given order followed by a porch.</summary>
    private static void Martin(ToneWriter w, SstvMode m, byte[,,] rgb, int[] order)
    {
        for (int y = 0; y < m.Lines; y++)
        {
            w.Tone(SyncHz, m.SyncMs);
            w.Tone(Black, m.PorchMs);
            foreach (int ch in order)
            {
                w.Scan(Row(rgb, y, ch, m.Width), m.ScanMs);
                // A porch follows every channel, including the last one in the line.
                w.Tone(Black, m.PorchMs);
            }
        }
    }

    private static void Scottie(ToneWriter w, SstvMode m, byte[,,] rgb)
    {
        // Scottie puts the line sync between blue and red instead of at the line start, so a
        // single sync opens the image.
        w.Tone(SyncHz, m.SyncMs);                           // once before the first line
        for (int y = 0; y < m.Lines; y++)
        {
            w.Tone(Black, m.PorchMs);
            w.Scan(Row(rgb, y, 1, m.Width), m.ScanMs);      // G
            w.Tone(Black, m.PorchMs);
            w.Scan(Row(rgb, y, 2, m.Width), m.ScanMs);      // B
            w.Tone(SyncHz, m.SyncMs);                       // sync before red
            w.Tone(Black, m.PorchMs);
            w.Scan(Row(rgb, y, 0, m.Width), m.ScanMs);      // R
        }
    }

    /// <summary>Robot 36/72: YCrCb. sync-porch-luminance-separator-porch-chroma. 36 sends one chrominance per line and alternates.</summary>
    private static void Robot(ToneWriter w, SstvMode m, byte[,,] rgb, bool both)
    {
        // Yuv returns luminance, Cr as v and Cb as u.
        var (y, v, u) = Yuv(rgb);
        for (int line = 0; line < m.Lines; line++)
        {
            w.Tone(SyncHz, m.SyncMs);
            w.Tone(Black, m.PorchMs);
            w.Scan(Row(y, line, m.Width), m.ScanMs);
            if (both)
            {
                // Robot 72 marks Cr with a black separator and Cb with a white one.
                w.Tone(Black, SepMs);
                w.Tone(1900, ChromaPorchMs);
                w.Scan(Row(v, line, m.Width), m.ChromaMs);
                w.Tone(White, SepMs);
                w.Tone(1900, ChromaPorchMs);
                w.Scan(Row(u, line, m.Width), m.ChromaMs);
            }
            else
            {
                bool even = line % 2 == 0;
                int other = even ? Math.Min(line + 1, m.Lines - 1) : line - 1;
                byte[] mean = Mean(even ? v : u, line, other, m.Width);
                w.Tone(even ? Black : White, SepMs);
                w.Tone(1900, ChromaPorchMs);
                w.Scan(mean, m.ChromaMs);
            }
        }
    }

    /// <summary>PD: per line pair Y of the first line, R-Y and B-Y averaged over both lines, Y of the second line.</summary>
    private static void Pd(ToneWriter w, SstvMode m, byte[,,] rgb)
    {
        var (y, v, u) = Yuv(rgb);
        // One sync and porch per line pair, with four equal-length scans and no gaps between them.
        // Only complete pairs are sent.
        for (int line = 0; line + 1 < m.Lines; line += 2)
        {
            w.Tone(SyncHz, m.SyncMs);
            w.Tone(Black, m.PorchMs);
            w.Scan(Row(y, line, m.Width), m.ScanMs);
            w.Scan(Mean(v, line, line + 1, m.Width), m.ScanMs);
            w.Scan(Mean(u, line, line + 1, m.Width), m.ScanMs);
            w.Scan(Row(y, line + 1, m.Width), m.ScanMs);
        }
    }

    /// <summary>GDI stores 24-bit rows as BGR; the result is [y, x, R/G/B].</summary>
    private static byte[,,] Pixels(System.Drawing.Bitmap b)
    {
        var outp = new byte[b.Height, b.Width, 3];
        var data = b.LockBits(new Rectangle(0, 0, b.Width, b.Height), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
        try
        {
            // The row buffer is Stride bytes because GDI rows may be padded past width*3. Each row
            // is read from its own offset.
            var row = new byte[data.Stride];
            for (int y = 0; y < b.Height; y++)
            {
                System.Runtime.InteropServices.Marshal.Copy(data.Scan0 + y * data.Stride, row, 0, data.Stride);
                for (int x = 0; x < b.Width; x++)
                {
                    outp[y, x, 2] = row[x * 3];
                    outp[y, x, 1] = row[x * 3 + 1];
                    outp[y, x, 0] = row[x * 3 + 2];
                }
            }
        }
        finally
        {
            b.UnlockBits(data);
        }
        return outp;
    }

    /// <summary>YCbCr 601, 0-255: Y 16-235, chroma 16-240.</summary>
    private static (byte[,] y, byte[,] v, byte[,] u) Yuv(byte[,,] rgb)
    {
        int h = rgb.GetLength(0), wdt = rgb.GetLength(1);
        var y = new byte[h, wdt]; var v = new byte[h, wdt]; var u = new byte[h, wdt];
        for (int yy = 0; yy < h; yy++)
            for (int x = 0; x < wdt; x++)
            {
                double r = rgb[yy, x, 0], g = rgb[yy, x, 1], b = rgb[yy, x, 2];
                // BT.601 studio-swing coefficients scaled by 256. White gives Y = 16 +
                // 219.859*255/256 ≈ 235, and any gray gives chroma 128 because each chroma row
                // sums to zero.
                y[yy, x] = Clip(16 + (65.738 * r + 129.057 * g + 25.064 * b) / 256);
                v[yy, x] = Clip(128 + (112.439 * r - 94.154 * g - 18.285 * b) / 256);
                u[yy, x] = Clip(128 + (-37.945 * r - 74.494 * g + 112.439 * b) / 256);
            }
        return (y, v, u);
    }

    private static byte Clip(double v) => (byte)Math.Clamp(Math.Round(v), 0, 255);
    private static byte[] Row(byte[,,] rgb, int y, int ch, int width) { var r = new byte[width]; for (int x = 0; x < width; x++) r[x] = rgb[y, x, ch]; return r; }
    private static byte[] Row(byte[,] p, int y, int width) { var r = new byte[width]; for (int x = 0; x < width; x++) r[x] = p[y, x]; return r; }
    /// <summary>
    /// Rounds half up: 3 and 4 average to 4.
    /// </summary>
    private static byte[] Mean(byte[,] p, int y0, int y1, int width) { var r = new byte[width]; for (int x = 0; x < width; x++) r[x] = (byte)((p[y0, x] + p[y1, x] + 1) / 2); return r; }
    #endregion

    /// <summary>Phase-continuous tone generator writing into a growing buffer.</summary>
    private sealed class ToneWriter
    {
        private readonly double _rate, _amp;
        private short[] _buf;
        private int _n;
        private double _phase, _ms;   // _ms accumulates the nominal time so rounding errors do not add up

        public ToneWriter(double rate, double amplitude, int capacity)
        {
            _rate = rate;
            _amp = amplitude * 32767;
            _buf = new short[Math.Max(1024, capacity)];
        }

        /// <summary>Appends a tone of the given length; hz &lt;= 0 writes silence.</summary>
        public void Tone(double hz, double ms)
        {
            _ms += ms;
            // Ends come from cumulative nominal time. A Martin M1 pixel of 146.432/320 ms is 21.96
            // samples at 48000 Hz, so pixels get 22 or 21 samples while the line stays on time.
            int end = (int)Math.Round(_ms * _rate / 1000.0);
            // Grows to at least double, so repeated short tones reallocate only occasionally.
            if (end > _buf.Length) Array.Resize(ref _buf, Math.Max(end, _buf.Length * 2));
            double dp = 2 * Math.PI * hz / _rate;
            while (_n < end)
            {
                // Silence leaves the phase untouched. The phase carries through every frequency
                // change, so tone steps do not jump in level.
                _buf[_n] = hz <= 0 ? (short)0 : (short)Math.Round(Math.Sin(_phase) * _amp);
                if (hz > 0)
                {
                    _phase += dp;
                    if (_phase > 2 * Math.PI) _phase -= 2 * Math.PI;
                }
                _n++;
            }
        }

        /// <summary>Maps values 0..255 to 1500 (black)..2300 (white) Hz, spread evenly over ms.</summary>
        public void Scan(byte[] values, double ms)
        {
            double dt = ms / values.Length;
            foreach (byte v in values)
                Tone(Black + CalibrationMs * v / 255.0, dt);
        }

        /// <summary>Returns the samples with a 5 ms linear fade in and out.</summary>
        public short[] ToArray()
        {
            var a = new short[_n];
            Array.Copy(_buf, a, _n);
            // The 5 ms ramp is capped at half the length so the two fades never overlap. f starts
            // at 0, so the first and last samples become zero.
            int edge = Math.Min(_n / 2, (int)(_rate * 5 / 1000.0));
            for (int i = 0; i < edge; i++)
            {
                double f = (double)i / edge;
                a[i] = (short)(a[i] * f);
                a[_n - 1 - i] = (short)(a[_n - 1 - i] * f);
            }
            return a;
        }
    }
}
