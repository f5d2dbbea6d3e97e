namespace ShackAssistant.Helpers.Audio;

/// <summary>Five-bit ITA2 (US figures) with its letters and figures shift state.</summary>
public sealed class BaudotCodec : IRttyCodec
{
    public const byte Ltrs = 0x1F, Figs = 0x1B, Space = 0x04, Cr = 0x08, Lf = 0x02;

    // Index = code; '\0' marks a code with no character in that shift.
    private const string Letters = "\0E\nA SIU\rDRJNFCKTZLWHYPQOBG\0MXV\0";
    private const string Figures = "\03\n- \a87\r$4',!:(5\")2#6019?&\0./;\0";

    private bool _rxFigs;
    private bool? _txFigs;

    /// <summary>A space puts both ends back to letters, as most RTTY stations expect.</summary>
    public bool UnshiftOnSpace { get; set; } = true;

    public byte IdleCode => Ltrs;

    public void Reset() => _rxFigs = false;

    // The first character after a reset always carries its shift code.
    public void ResetEncoder() => _txFigs = null;

    public List<byte> EncodeOne(char c)
    {
        c = char.ToUpperInvariant(c);
        var o = new List<byte>();
        if (c == ' ')
        {
            o.Add(Space);
            if (UnshiftOnSpace && _txFigs == true) _txFigs = false;
            return o;
        }
        if (c == '\r' || c == '\n')
        {
            o.Add(c == '\r' ? Cr : Lf);
            return o;
        }
        int l = c == '\0' ? -1 : Letters.IndexOf(c), f = c == '\0' ? -1 : Figures.IndexOf(c);
        if (l < 0 && f < 0) return o;
        bool figs = l < 0;
        if (_txFigs != figs) o.Add(figs ? Figs : Ltrs);
        _txFigs = figs;
        o.Add((byte)(figs ? f : l));
        return o;
    }

    public string Decode(byte code)
    {
        code &= 0x1F;
        if (code == Ltrs) { _rxFigs = false; return ""; }
        if (code == Figs) { _rxFigs = true; return ""; }
        if (code == Space && UnshiftOnSpace) _rxFigs = false;
        char c = (_rxFigs ? Figures : Letters)[code];
        return c == '\0' ? "" : c.ToString();
    }

    /// <summary>The codes for a whole text, from letters shift.</summary>
    public static List<byte> Encode(string text)
    {
        var codec = new BaudotCodec();
        var o = new List<byte>();
        foreach (char c in text) o.AddRange(codec.EncodeOne(c));
        return o;
    }

    /// <summary>The letter on the same key as figure <paramref name="c"/>; null when <paramref name="c"/> is no figure.</summary>
    public static char? LetterForFigure(char c)
    {
        int i = c is ' ' or '\r' or '\n' or '\0' ? -1 : Figures.IndexOf(c);
        return i < 0 || Letters[i] == '\0' ? null : Letters[i];
    }
}
