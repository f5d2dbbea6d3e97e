namespace ShackAssistant.Helpers.IcomLan;

/// <summary>
/// One audio format of the Icom LAN stream: a sample rate and a codec byte as the radio names
/// it (1 µ-law 8 bit, 2 linear 8 bit, 4 linear 16 bit). The program works at 48 kHz, so
/// <see cref="Factor"/> is how many 48 kHz samples make one of the radio's.
/// </summary>
public sealed record IcomLanAudioFormat(int Rate, byte Codec)
{
    public static readonly int[] Rates = [8000, 16000, 24000, 48000];

    /// <summary>Codec byte, bytes per sample, name shown in the settings.</summary>
    public static readonly (byte, int, string)[] Codecs =
    [
        (1, 1, "µ-law 8 bit"),
        (2, 1, "Linear 8 bit"),
        (4, 2, "Linear 16 bit"),
    ];

    public static readonly IcomLanAudioFormat Default = new(48000, 4);

    /// <summary>The setting's text: rate and codec, as "48000/4".</summary>
    public string Key => $"{Rate}/{Codec}";

    public int BytesPerSample => Codecs.FirstOrDefault(c => c.Item1 == Codec).Item2 is int n and > 0 ? n : 2;

    public int Factor => 48000 / Rate;

    /// <summary>A known rate and codec as a format; anything else is the default.</summary>
    public static IcomLanAudioFormat Of(int rate, byte codec) =>
        Array.IndexOf(Rates, rate) >= 0 && Codecs.Any(c => c.Item1 == codec) ? new(rate, codec) : Default;

    /// <summary>The format a stored key names; an empty or unreadable key gives the default.</summary>
    public static IcomLanAudioFormat For(string? key)
    {
        var parts = (key ?? "").Split('/');
        return parts.Length == 2 && int.TryParse(parts[0], out int rate) && byte.TryParse(parts[1], out byte codec)
            ? Of(rate, codec) : Default;
    }

    // G.711 µ-law, as the radio sends it.
    private const int Bias = 0x84, Clip = 32635;

    public static byte UlawEncode(short sample)
    {
        int s = sample;
        int sign = (s >> 8) & 0x80;
        if (sign != 0) s = -s;
        if (s > Clip) s = Clip;
        s += Bias;
        int exponent = 7;
        for (int mask = 0x4000; (s & mask) == 0 && exponent > 0; mask >>= 1) exponent--;
        int mantissa = (s >> (exponent + 3)) & 0x0F;
        return (byte)~(sign | (exponent << 4) | mantissa);
    }

    public static short UlawDecode(byte b)
    {
        int u = ~b & 0xFF;
        int t = (((u & 0x0F) << 3) + Bias) << ((u & 0x70) >> 4);
        return (short)((u & 0x80) != 0 ? Bias - t : t - Bias);
    }
}

/// <summary>What the Icom LAN link carries each way, and how much it buffers.</summary>
public sealed record IcomLanAudioSetup(
    bool RxOn, IcomLanAudioFormat Rx, int RxPrebufferMs,
    bool TxOn, IcomLanAudioFormat Tx, int TxPrebufferMs,
    bool Retransmit)
{
    public static readonly IcomLanAudioSetup Default =
        new(true, IcomLanAudioFormat.Default, 150, true, IcomLanAudioFormat.Default, 150, true);

    /// <summary>A prebuffer within the 20-500 ms that the settings offer.</summary>
    public static int Clamp(int ms) => Math.Max(20, Math.Min(500, ms));
}
