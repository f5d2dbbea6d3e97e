/*
 * Converts between characters and single eight-bit codes, keeping only printable ASCII from space
 * to tilde plus CR, LF and BEL. EncodeOne and the static Encode apply the same filter, and Decode
 * reverses it.
 */
namespace ShackAssistant.Helpers.Audio;

/// <summary>Eight-bit ASCII: printable characters plus CR, LF and BEL.</summary>
internal sealed class AsciiCodec : IRttyCodec
{
    public void Reset() { }
    public byte IdleCode => 0;
    public void ResetEncoder() { }

    public List<byte> EncodeOne(char c)
    {
        if ((c >= ' ' && c <= '~') || c == '\r' || c == '\n' || c == '\a')
            return new List<byte> { (byte)c };
        return new List<byte>();
    }

    public string Decode(byte code)
    {
        // The top bit is masked off, so 0xC1 decodes as 'A'.
        char c = (char)(code & 0x7F);
        if (c >= ' ' && c <= '~') return c.ToString();
        return c switch { '\r' => "\r", '\n' => "\n", '\a' => "\a", _ => "" };
    }

    public static List<byte> Encode(string text)
    {
        var o = new List<byte>();
        foreach (char c in text)
            if ((c >= ' ' && c <= '~') || c == '\r' || c == '\n' || c == '\a')
                o.Add((byte)c);
        return o;
    }
}
