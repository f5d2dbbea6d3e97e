using System.Text;

namespace ShackAssistant.Helpers.Audio.Bleeps;

/// <summary>
/// The frame of a Bleeps message, as tone numbers 0–3. It opens with three Costas groups (12 symbols)
/// and 40 data symbols; every further span of 52 symbols is one Costas group and 48 data symbols; a
/// reversed Costas group ends it. The data is the sender's call (length byte first), the text's length
/// (two bytes) and UTF-8 text, and a CRC-16; each byte goes as two extended Hamming (8,4) words, two
/// bits a symbol (Gray coded), so one wrong bit in a word is mended.
/// </summary>
public static class BleepsCode
{
    public const int Span = 52, SyncLen = 4, FirstData = 40, SpanData = 48, MaxTextBytes = 400;

    /// <summary>What a decoder has read so far; <paramref name="Complete"/> once the whole text passed its check.</summary>
    public sealed record Decoded(string? Call, string Text, bool Complete);

    /// <summary>Dibit → tone (Gray), and back.</summary>
    internal static readonly int[] ToneOf = [0, 1, 3, 2];
    internal static readonly int[] DibitOf = [0, 1, 3, 2];

    /// <summary>Symbol position of data symbol <paramref name="i"/> (from the start, or from a mid-message sync group).</summary>
    internal static int DataPosition(int i, bool late)
    {
        if (!late && i < FirstData) return 3 * SyncLen + i;
        if (!late) i -= FirstData;
        int span = i / SpanData + (late ? 0 : 1);
        return span * Span + SyncLen + i % SpanData;
    }

    /// <summary>The call in capitals when it can be sent, else null and why not.</summary>
    public static string? CleanCall(string? call, out string reason)
    {
        string c = (call ?? "").Trim().ToUpperInvariant();
        reason = "";
        if (c.Length == 0) { reason = "set"; return null; }
        if (c.Length < 3 || c.Length > 10 || c.Any(ch => !(ch is >= 'A' and <= 'Z' or >= '0' and <= '9' or '/')))
        {
            reason = "3 to 10 letters, digits or /";
            return null;
        }
        if (!c.Any(char.IsDigit) || !c.Any(char.IsLetter)) { reason = "letters with at least one digit"; return null; }
        return c;
    }

    /// <summary>The tones of one message from <paramref name="from"/>.</summary>
    public static IReadOnlyList<int> Encode(string from, string text, BleepsSpeed? speed = null)
    {
        string call = CleanCall(from, out string why) ?? throw new ArgumentException("the call must be " + why);
        byte[] body = Encoding.UTF8.GetBytes(text ?? "");
        if (body.Length > MaxTextBytes) throw new ArgumentException($"the text is longer than {MaxTextBytes} bytes");
        var bytes = new List<byte> { (byte)call.Length };
        bytes.AddRange(Encoding.ASCII.GetBytes(call));
        bytes.Add((byte)(body.Length >> 8));
        bytes.Add((byte)body.Length);
        bytes.AddRange(body);
        ushort crc = Crc16(bytes, bytes.Count);
        bytes.Add((byte)(crc >> 8));
        bytes.Add((byte)crc);

        int costas = (speed ?? BleepsSpeed.Normal).Costas.Length;
        int[] sync = (speed ?? BleepsSpeed.Normal).Costas;
        var data = new List<int>();
        foreach (byte b in bytes)
            foreach (int word in new[] { Hamming(b >> 4), Hamming(b & 15) })
                for (int k = 6; k >= 0; k -= 2) data.Add(ToneOf[(word >> k) & 3]);
        // pad to the end of the last span
        int spans = data.Count <= FirstData ? 1 : 1 + (data.Count - FirstData + SpanData - 1) / SpanData;
        int capacity = FirstData + (spans - 1) * SpanData;
        while (data.Count < capacity) data.Add(0);

        var tones = new int[spans * Span + costas];
        for (int g = 0; g < 3; g++) Array.Copy(sync, 0, tones, g * costas, costas);
        for (int s = 1; s < spans; s++) Array.Copy(sync, 0, tones, s * Span, costas);
        for (int i = 0; i < data.Count; i++) tones[DataPosition(i, false)] = data[i];
        for (int k = 0; k < costas; k++) tones[spans * Span + k] = sync[costas - 1 - k];
        return tones;
    }

    /// <summary>Extended Hamming (8,4): three parity bits, the four data bits, overall parity last.</summary>
    internal static int Hamming(int d)
    {
        int d1 = d >> 3 & 1, d2 = d >> 2 & 1, d3 = d >> 1 & 1, d4 = d & 1;
        int p1 = d1 ^ d2 ^ d4, p2 = d1 ^ d3 ^ d4, p3 = d2 ^ d3 ^ d4;
        int w = p1 << 7 | p2 << 6 | d1 << 5 | p3 << 4 | d2 << 3 | d3 << 2 | d4 << 1;
        int all = p1 ^ p2 ^ d1 ^ p3 ^ d2 ^ d3 ^ d4;
        return w | all;
    }

    /// <summary>The nibble of a Hamming word, one wrong bit mended; −1 when two bits are wrong.</summary>
    internal static int Unhamming(int w)
    {
        int Bit(int pos) => w >> (8 - pos) & 1;   // positions 1..8, 1 = most significant
        int syndrome = (Bit(1) ^ Bit(3) ^ Bit(5) ^ Bit(7)) | (Bit(2) ^ Bit(3) ^ Bit(6) ^ Bit(7)) << 1 | (Bit(4) ^ Bit(5) ^ Bit(6) ^ Bit(7)) << 2;
        int parity = 0;
        for (int p = 1; p <= 8; p++) parity ^= Bit(p);
        if (syndrome != 0 && parity == 0) return -1;
        if (syndrome != 0) w ^= 1 << (8 - syndrome);
        return (w >> 5 & 1) << 3 | (w >> 3 & 1) << 2 | (w >> 2 & 1) << 1 | (w >> 1 & 1);
    }

    /// <summary>CRC-16/CCITT-FALSE of the first <paramref name="count"/> bytes.</summary>
    internal static ushort Crc16(IReadOnlyList<byte> bytes, int count)
    {
        ushort crc = 0xFFFF;
        for (int i = 0; i < count; i++)
        {
            crc ^= (ushort)(bytes[i] << 8);
            for (int k = 0; k < 8; k++) crc = (crc & 0x8000) != 0 ? (ushort)(crc << 1 ^ 0x1021) : (ushort)(crc << 1);
        }
        return crc;
    }
}
