using System.Collections.Generic;
using System.Linq;

namespace ShackAssistant.Helpers.Audio.Sstv.KgStv;

/// <summary>A simplified still-picture JPEG code: 16x16 color pixels, four 8x8 blocks of luma and one each
/// of the two color differences, at 4:2:0.  Both the quantization matrices and the Huffman tables are the
/// standard JPEG ones - the coded form is close to baseline JPEG's.</summary>
public static class KgJpeg
{
    /// <summary>
    /// Scales the base matrix by Scale[sc], with sc clamped to 0..15. Each entry is kept within
    /// 1..255, so Block never divides by zero. For example, 16 at sc 0 gives 16 × 0.07 = 1.12,
    /// which rounds to 1.
    /// </summary>
    internal static int[] Table(bool chroma, int sc)
    {
        int[] t = new int[64];
        double f = Scale[System.Math.Clamp(sc, 0, 15)];
        int[] q = chroma ? QC : QL;
        for (int i = 0; i < 64; i++)
            t[i] = (int)System.Math.Clamp(System.Math.Round(q[i] * f), 1, 255);
        return t;
    }

    /// <summary>Turns a magnitude read from the airwaves into the coded value of it.</summary>
    internal static int Value(int raw, int n) => n == 0 ? 0 : (raw < (1 << n - 1) ? -(raw + (1 << n - 1)) : raw);

    /// <summary>One 8x8 block's coefficients, unzig-zagged and still scaled.</summary>
    private static double[] Coefficients(Reader r, Huff dc, Huff ac)
    {
        double[] co = new double[64];
        int n = r.Huff(dc);
        // Each block's DC value is coded as it stands, not as a difference from the previous
        // block.
        co[0] = Value(r.Get(n), n);
        for (int i = 1; i < 64;)
        {
            // The high nibble of an AC symbol is the count of zeros skipped, and the low nibble is
            // the bit size of the value.
            int v = r.Huff(ac), run = v >> 4, size = v & 15;
            if (size == 0)
            {
                // Size 0 with run 15 means sixteen zeros. Any other size-0 symbol ends the block
                // and leaves the rest zero.
                if (run != 15) break;
                i += 16;
            }
            else
            {
                i += run;
                // A run that goes past coefficient 63 means the stream is corrupt.
                if (i > 63) throw new System.IO.InvalidDataException("past the block");
                // Coefficients arrive in zig-zag order and are stored in natural row-major order.
                co[ZigZag[i]] = Value(r.Get(size), size);
                i++;
            }
        }
        return co;
    }

    /// <summary>An inverse DCT, Y = C(transpose)SC, with the quantization table folded in.</summary>
    private static double[] Idct(double[] co, int[] q)
    {
        double[] t = new double[64];
        double[] px = new double[64];
        for (int i = 0; i < 8; i++)
            for (int x = 0; x < 8; x++)
            {
                double s = 0;
                // Multiplying by q here undoes the quantization, so Coefficients can return the
                // raw quantized values.
                for (int u = 0; u < 8; u++) s += co[i * 8 + u] * q[i * 8 + u] * Cos[u, x];
                t[i * 8 + x] = s;
            }
        for (int i = 0; i < 8; i++)
            for (int x = 0; x < 8; x++)
            {
                double s = 0;
                for (int u = 0; u < 8; u++) s += Cos[u, i] * t[u * 8 + x];
                px[i * 8 + x] = s;
            }
        return px;
    }

    public static byte[] Decode(byte[] bits, int count, int sc)
    {
        Reader r = new(bits, count);
        // sc must be the one the encoder used, or every coefficient is scaled wrongly.
        int[] qL = Table(false, sc), qC = Table(true, sc);
        double[][] Y = new double[4][];
        // Blocks must be read in Encode's order: four luma blocks, then Cb, then Cr.
        for (int i = 0; i < 4; i++)
            Y[i] = Idct(Coefficients(r, DcL, AcL), qL);
        double[] cb = Idct(Coefficients(r, DcC, AcC), qC), cr = Idct(Coefficients(r, DcC, AcC), qC);
        byte[] px = new byte[16 * 16 * 3];
        for (int y = 0; y < 16; y++)
            for (int x = 0; x < 16; x++)
            {
                // Block y/8*2 + x/8 is 0 top-left, 1 top-right, 2 bottom-left and 3 bottom-right.
                // Adding 128 undoes the encoder's luma shift.
                double l = Y[y / 8 * 2 + x / 8][y % 8 * 8 + x % 8] + 128;
                // Each chroma sample covers 2x2 pixels. For example, pixel (x 5, y 3) reads entry
                // 1*8 + 2 = 10.
                double b = cb[y / 2 * 8 + x / 2], c = cr[y / 2 * 8 + x / 2];
                // the BT.601 inverse
                int p = (y * 16 + x) * 3;
                // Bytes go out blue, green, red, the same order Encode reads them in.
                px[p] = Clip(l + 1.772 * b);
                px[p + 1] = Clip(l - 0.344136 * b - 0.714136 * c);
                px[p + 2] = Clip(l + 1.402 * c);
            }
        return px;
    }

    private static byte Clip(double v) => (byte)System.Math.Clamp(System.Math.Round(v), 0, 255);

    /// <summary>The same transform forwards: F = CXC(transpose), on values centered on zero.</summary>
    private static double[] Fdct(double[] px)
    {
        double[] t = new double[64];
        double[] co = new double[64];
        for (int i = 0; i < 8; i++)
            for (int u = 0; u < 8; u++)
            {
                double s = 0;
                for (int x = 0; x < 8; x++) s += px[i * 8 + x] * Cos[u, x];
                t[i * 8 + u] = s;
            }
        for (int u = 0; u < 8; u++)
            for (int v = 0; v < 8; v++)
            {
                double s = 0;
                for (int y = 0; y < 8; y++) s += Cos[u, y] * t[y * 8 + v];
                co[u * 8 + v] = s;
            }
        return co;
    }

    /// <summary>The size of a value - how many bits the value itself takes.</summary>
    private static int Size(int v)
    {
        v = System.Math.Abs(v);
        int n = 0;
        while (v > 0) { n++; v >>= 1; }
        return n;
    }

    /// <summary>The bits a coded value is put as. A negative value goes as its magnitude less half the
    /// range of its size, which is exactly what <see cref="Value"/> turns back.</summary>
    internal static int Raw(int v, int n) => v < 0 ? -v - (1 << n - 1) : v;

    private static void Put(List<byte> o, int value, int n)
    {
        // Bits go out most significant first, one bit per byte.
        for (int b = n - 1; b >= 0; b--) o.Add((byte)(value >> b & 1));
    }

    /// <summary>
    /// The tuple is (length, code), so the code is the value and the length is the bit count.
    /// </summary>
    private static void Put(List<byte> o, (int, int) c) => Put(o, c.Item2, c.Item1);

    /// <summary>One 8x8 block, shifted, transformed, quantized, and put in as Huffman codes on one DC code
    /// and the 63 codes after it.</summary>
    private static void Block(List<byte> o, double[] px, int[] q, Huff dc, Huff ac)
    {
        double[] C = Fdct(px);
        int[] co = new int[64];
        // co is in zig-zag order. Each coefficient is divided by the quantizer of its own natural
        // position.
        for (int i = 0; i < 64; i++) { int z = ZigZag[i]; co[i] = (int)System.Math.Round(C[z] / q[z]); }
        // ±2047 keeps the DC size at 11 or less, the largest DC value in the tables.
        co[0] = System.Math.Clamp(co[0], -2047, 2047);
        int n = Size(co[0]);
        Put(o, dc.Encode[n]);
        Put(o, Raw(co[0], n), n);
        int run = 0;
        for (int i = 1; i < 64; i++)
        {
            // ±1023 keeps the AC size at 10 or less, so run << 4 | size stays a symbol the tables
            // hold.
            int c = System.Math.Clamp(co[i], -1023, 1023);
            if (c == 0) { run++; continue; }
            // Sixteen-zero codes are only put before a nonzero value. Trailing zeros cost one
            // end-of-block code instead.
            while (run > 15) { Put(o, ac.Encode[0xF0]); run -= 16; }   // a long run of zeros
            int size = Size(c);
            Put(o, ac.Encode[run << 4 | size]);
            Put(o, Raw(c, size), size);
            run = 0;
        }
        // If coefficient 63 is nonzero, no end code is put, and the decoder stops at 64 anyway.
        if (run > 0) Put(o, ac.Encode[0]);                              // the rest of them are zero
    }

    /// <summary>
    /// rgb must hold 256 pixels of three bytes each, in blue, green, red order.
    /// </summary>
    public static byte[] Encode(byte[] rgb, int sc)
    {
        // the standard BT.601 transform, down to 8-bit color differences
        int[] qL = Table(false, sc), qC = Table(true, sc);
        double[] Yp = new double[256], Cb = new double[256], Cr = new double[256];
        for (int i = 0; i < 256; i++)
        {
            double r = rgb[i * 3 + 2], g = rgb[i * 3 + 1], b = rgb[i * 3];
            // Luma is shifted to centre on zero. Cb and Cr already are, which is why Decode adds
            // 128 to luma only.
            Yp[i] = 0.299 * r + 0.587 * g + 0.114 * b - 128;
            Cb[i] = -0.168736 * r - 0.331264 * g + 0.5 * b;        // (B-Y)/1.772
            Cr[i] = 0.5 * r - 0.418688 * g - 0.081312 * b;         // (R-Y)/1.402
        }
        List<byte> o = new(1024);
        // four luma blocks, the two top then the two bottom
        for (int bl = 0; bl < 4; bl++)
        {
            double[] px = new double[64];
            // x0 selects the block row and y0 the column. For example, bl 2 gives rows 8..15 and
            // columns 0..7.
            int x0 = bl / 2 * 8, y0 = bl % 2 * 8;
            for (int y = 0; y < 8; y++)
                for (int x = 0; x < 8; x++)
                    px[y * 8 + x] = Yp[(x0 + y) * 16 + y0 + x];
            Block(o, px, qL, DcL, AcL);
        }
        // one block each of the two color differences, averaged four to one
        foreach (double[] c in new[] { Cb, Cr })
        {
            double[] px = new double[64];
            for (int y = 0; y < 8; y++)
                for (int x = 0; x < 8; x++)
                    px[y * 8 + x] = (c[(2 * y) * 16 + 2 * x] + c[(2 * y) * 16 + 2 * x + 1]
                        + c[(2 * y + 1) * 16 + 2 * x] + c[(2 * y + 1) * 16 + 2 * x + 1]) / 4;
            Block(o, px, qC, DcC, AcC);
        }
        return o.ToArray();
    }

    /// <summary>A Huffman table, kept both ways. The codes are given out in order, the shorter
    /// lengths first, as JPEG does.</summary>
    internal sealed class Huff
    {
        /// <summary>
        /// Keying on length as well keeps, say, code 0 of length 2 apart from code 0 of length 3.
        /// </summary>
        public readonly Dictionary<(int, int), int> Decode = new();   // (length, code) -> value
        public readonly Dictionary<int, (int, int)> Encode = new();   // value -> (length, code)

        /// <summary>
        /// The counts must add up to no more than the number of values given.
        /// </summary>
        public Huff(int[] counts, byte[] values)
        {
            int code = 0, index = 0;
            for (int length = 1; length <= 16; length++)
            {
                for (int i = 0; i < counts[length - 1]; i++)
                {
                    Decode[(length, code)] = values[index];
                    Encode[values[index]] = (length, code);
                    index++;
                    code++;
                }
                // After each length the next code gains a bit. In DcL, value 0 is 00 and values
                // 1..5 are 010..110.
                code <<= 1;
            }
        }
    }

    /// <summary>Bits off the air. One area only, read straight through - there are no restart markers.</summary>
    private sealed class Reader
    {
        private readonly byte[] bits;
        private readonly int count;
        public int At;

        public Reader(byte[] bits, int count) { this.bits = bits; this.count = count; }

        public int Get(int n)
        {
            int v = 0;
            for (int i = 0; i < n; i++)
            {
                // Reading past count throws rather than padding with zeros.
                if (At >= count) throw new System.IO.InvalidDataException("past the end");
                v = v << 1 | bits[At++];
            }
            return v;
        }

        public int Huff(Huff t)
        {
            // The search gives up after 16 bits, the longest code any table holds.
            int code = 0;
            for (int length = 1; length <= 16; length++)
            {
                code = code << 1 | Get(1);
                if (t.Decode.TryGetValue((length, code), out int v)) return v;
            }
            throw new System.IO.InvalidDataException("bad Huffman code");
        }
    }

    /// <summary>The quantization matrices - the standard JPEG luminance one, and the chroma one that the
    /// static constructor fills in.</summary>
    private static readonly int[] QL =
    {
        16, 11, 10, 16,  24,  40,  51,  61,
        12, 12, 14, 19,  26,  58,  60,  55,
        14, 13, 16, 24,  40,  57,  69,  56,
        14, 17, 22, 29,  51,  87,  80,  62,
        18, 22, 37, 56,  68, 109, 103,  77,
        24, 35, 55, 64,  81, 104, 113,  92,
        49, 64, 78, 87, 103, 121, 120, 101,
        72, 92, 95, 98, 112, 100, 103,  99,
    };

    /// <summary>
    /// Only rows 4..7 keep 99. The static constructor overwrites rows 0..3.
    /// </summary>
    private static readonly int[] QC = System.Linq.Enumerable.Repeat(99, 64).ToArray();

    /// <summary>The scale the whole table comes at, low to high, by index 0 to 15.</summary>
    public static readonly double[] Scale =
    {
        0.07, 0.08, 0.09, 0.1, 0.2, 0.3, 0.4, 0.5,
        0.6,  0.8,  1.0,  1.2, 1.4, 1.6, 1.8, 2.0,
    };

    /// <summary>JPEG's own zig-zag reading order - the low frequencies first.</summary>
    internal static readonly int[] ZigZag =
    {
        0, 1, 8, 16, 9, 2, 3, 10, 17, 24, 32, 25, 18, 11, 4, 5, 12, 19, 26, 33, 40, 48, 41, 34, 27, 20,
        13, 6, 7, 14, 21, 28, 35, 42, 49, 56, 57, 50, 43, 36, 29, 22, 15, 23, 30, 37, 44, 51, 58, 59, 52,
        45, 38, 31, 39, 46, 53, 60, 61, 54, 47, 55, 62, 63
    };

    /// <summary>
    /// Cos[u, x] is basis u at sample x. Because it is orthonormal, neither transform needs another
    /// factor.
    /// </summary>
    private static readonly double[,] Cos = new double[8, 8];

    /// <summary>The standard Huffman tables of JPEG - the count of codes of each length, then their values.</summary>
    internal static readonly Huff DcL = new(new[] { 0, 1, 5, 1, 1, 1, 1, 1, 1, 0, 0, 0, 0, 0, 0, 0 },
        System.Linq.Enumerable.Range(0, 12).Select(i => (byte)i).ToArray());

    internal static readonly Huff DcC = new(new[] { 0, 3, 1, 1, 1, 1, 1, 1, 1, 1, 1, 0, 0, 0, 0, 0 },
        System.Linq.Enumerable.Range(0, 12).Select(i => (byte)i).ToArray());

    internal static readonly Huff AcL = new(new[] { 0, 2, 1, 3, 3, 2, 4, 3, 5, 5, 4, 4, 0, 0, 1, 125 },
        System.Convert.FromHexString(
            "01020300041105122131410613516107227114328191a1082342b1c11552d1f02433627282090a161718191a" +
            "25262728292a3435363738393a434445464748494a535455565758595a636465666768696a73747576777879" +
            "7a838485868788898a92939495969798999aa2a3a4a5a6a7a8a9aab2b3b4b5b6b7b8b9bac2c3c4c5c6c7c8c9" +
            "cad2d3d4d5d6d7d8d9dae1e2e3e4e5e6e7e8e9eaf1f2f3f4f5f6f7f8f9fa"));

    internal static readonly Huff AcC = new(new[] { 0, 2, 1, 2, 4, 4, 3, 4, 7, 5, 4, 4, 0, 1, 2, 119 },
        System.Convert.FromHexString(
            "000102031104052131061241510761711322328108144291a1b1c109233352f0156272d10a16243" +
            "4e125f11718191a262728292a35363738393a434445464748494a53545556575859" +
            "5a636465666768696a737475767778797a82838485868788898a92939495969798" +
            "999aa2a3a4a5a6a7a8a9aab2b3b4b5b6b7b8b9bac2c3c4c5c6c7c8c9cad2d3d4d5" +
            "d6d7d8d9dae2e3e4e5e6e7e8e9eaf2f3f4f5f6f7f8f9fa"));

    static KgJpeg()
    {
        // These are rows 0..3 of the chroma matrix, copied in row-major order.
        int[] a = { 17, 18, 24, 47, 99, 99, 99, 99, 18, 21, 26, 66, 99, 99, 99, 99,
                     24, 26, 56, 99, 99, 99, 99, 99, 47, 66, 99, 99, 99, 99, 99, 99 };
        System.Array.Copy(a, QC, a.Length);

        // the DCT basis, scaled so the transform is orthonormal
        for (int i = 0; i < 8; i++)
            for (int x = 0; x < 8; x++)
                Cos[i, x] = (i == 0 ? System.Math.Sqrt(0.125) : System.Math.Sqrt(0.25))
                    * System.Math.Cos((2 * x + 1) * i * System.Math.PI / 16);
    }
}
