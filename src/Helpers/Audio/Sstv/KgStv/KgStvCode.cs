using System;
using System.Linq;

namespace ShackAssistant.Helpers.Audio.Sstv.KgStv;

/// <summary>Everything a frame does to its bits, end on end and by itself: whiten, CRC, convolutional code,
/// and the Viterbi decoder that reads it back. It works on one bit per byte and keeps no state.</summary>
public static class KgStvCode
{
    /// <summary>The sync word.</summary>
    public static readonly byte[] Sync = Bits(
        "000011100001001000110110010110101110111100110001010100111111010");

    /// <summary>The whitening sequence - 127 bits.</summary>
    public static readonly byte[] White = Bits(
        "1110110011000100100111001111100100000100011010101001101101001010" +
        "000101100001100101111111010110111011110001110100010101110000001");

    /// <summary>
    /// Both generators tap bit 6, the oldest, and bit 0, the newest.
    /// </summary>
    private const int G0 = 109, G1 = 79;     // the two generators - octal 155 and 117

    public const int HeaderBits = 54;        // a header's bits, with its sixteen of CRC
    public const int HeaderCoded = 108;      // and all of them through the code

    private static byte[] Bits(string s) => s.Select(c => (byte)(c - '0')).ToArray();

    /// <summary>
    /// This is the parity of the register bits a generator taps, which is one coded bit.
    /// </summary>
    private static int Parity(int x) => System.Numerics.BitOperations.PopCount((uint)x) & 1;

    /// <summary>Whitens - XOR with a sequence that repeats itself every 127 bits, so it is the same call
    /// both ways.</summary>
    public static void Whiten(byte[] bits, int count)
    {
        // Past 127 bits the sequence wraps. Applying it twice restores the input.
        for (int i = 0; i < count; i++) bits[i] ^= White[i % White.Length];
    }

    /// <summary>A CRC-16 on the CCITT polynomial - start at 7439, shift in most significant bit first,
    /// XOR with 4129 on the way round.</summary>
    public static int Crc16(byte[] bits, int start, int count)
    {
        int crc = 0b01110100001111;
        for (int i = start; i < start + count; i++)
        {
            // The feedback bit is the CRC's top bit XORed with the incoming bit.
            int d = (crc >> 15 & 1) ^ bits[i];
            // The mask keeps the CRC at 16 bits. With count 0 the start value comes back.
            crc = (crc << 1) & 0xFFFF;
            if (d != 0) crc ^= 0x1021;
        }
        return crc;
    }

    /// <summary>A field of the bit array, most significant bit first.</summary>
    public static int Num(byte[] bits, int start, int count)
    {
        int v = 0;
        // count must be 31 or less to fit an int.
        for (int i = start; i < start + count; i++) v = v << 1 | bits[i];
        return v;
    }

    /// <summary>Whether a block's CRC is right - which is how you know a frame was actually heard.</summary>
    public static bool CrcOk(byte[] bits, int n) =>
        bits.Length >= n + 16 && Crc16(bits, 0, n) == Num(bits, n, 16);

    /// <summary>Convolutional coding - a 7-bit shift register, two generators, so two bits out for every
    /// one in.</summary>
    public static byte[] ConvEncode(byte[] input, int n)
    {
        byte[] coded = new byte[2 * n];
        // The register starts at zero, and the Viterbi decoder assumes the same.
        int state = 0;
        for (int i = 0; i < n; i++)
        {
            state = (state << 1 | input[i]) & 0x7F;
            coded[2 * i] = (byte)Parity(state & G0);
            coded[2 * i + 1] = (byte)Parity(state & G1);
        }
        return coded;
    }

    /// <summary>The Viterbi decoder - hard decisions, a 64-state register, and n decisions out.</summary>
    public static byte[] Viterbi(byte[] r, int n)
    {
        int[] metric = new int[64], next = new int[64];
        // Half of MaxValue lets path metrics grow without overflowing. Only state 0 is reachable
        // at the start.
        Array.Fill(metric, int.MaxValue / 2);
        metric[0] = 0;
        byte[,] prev = new byte[n, 64];
        byte[,] bit = new byte[n, 64];
        for (int i = 0; i < n; i++)
        {
            Array.Fill(next, int.MaxValue / 2);
            // r must hold 2n bits, two for each decision.
            int r0 = r[2 * i], r1 = r[2 * i + 1];
            for (int st = 0; st < 64; st++)
            {
                if (metric[st] >= int.MaxValue / 2) continue;
                for (int b = 0; b < 2; b++)
                {
                    // The register is rebuilt from the 6-bit state plus the hypothesised new bit,
                    // as ConvEncode builds it.
                    int state = (st << 1 | b) & 0x7F;
                    int ns = state & 0x3F;
                    // The branch metric is the Hamming distance between the expected and received
                    // pair.
                    int m = metric[st] + (Parity(state & G0) != r0 ? 1 : 0) + (Parity(state & G1) != r1 ? 1 : 0);
                    // Strict < keeps the first path found on a tie.
                    if (m < next[ns])
                    {
                        next[ns] = m;
                        prev[i, ns] = (byte)st;
                        bit[i, ns] = (byte)b;
                    }
                }
            }
            (metric, next) = (next, metric);
        }
        int s = 0;
        // No end state is forced, so traceback starts from the best metric, with ties going to the
        // lowest state.
        for (int i = 1; i < 64; i++) if (metric[i] < metric[s]) s = i;   // wherever the lowest got to
        byte[] outBits = new byte[n];
        for (int i = n - 1; i >= 0; i--) { outBits[i] = bit[i, s]; s = prev[i, s]; }
        return outBits;
    }
}
