/*
 * Chooses the codec by word length: five bits selects Baudot, and any other value, such as 7 or 8,
 * selects ASCII.
 */
namespace ShackAssistant.Helpers.Audio;

/// <summary>Picks the character set by word length.</summary>
public static class RttyCodec
{
    public static IRttyCodec For(int bits)
        => bits == 5 ? new BaudotCodec() : (IRttyCodec)new AsciiCodec();

    public static List<byte> Encode(string text, int bits)
        => bits == 5 ? BaudotCodec.Encode(text) : AsciiCodec.Encode(text);
}
