namespace ShackAssistant.Helpers.IcomLan;

/// <summary>
/// The CI-V-over-Ethernet passcode — an obfuscation, not cryptography. A letter table indexed by
/// character plus position.
/// </summary>
internal static class IcomPasscode
{
    /// <summary>
    /// Indexed by the shifted character minus 32, so entry 0 stands for a space and the last of the
    /// 95 entries for '~'.
    /// </summary>
    private static readonly byte[] Table =
    {
        71, 93, 76, 66, 102, 32, 35, 70, 78, 87, 69, 61, 103, 118, 96, 65, //  ' ' .. '/'
        98, 57, 89, 45, 104, 126, 124, 101, 125, 73, 41, 114, 115, 120, 33, 110, // '0' .. '?'
        90, 94, 74, 62, 113, 44, 42, 84, 60, 58, 99, 79, 67, 117, 39, 121, // '@' .. 'O'
        91, 53, 112, 72, 107, 86, 111, 52, 50, 108, 48, 97, 109, 123, 47, 75, // 'P' .. '_'
        100, 56, 43, 46, 80, 64, 63, 85, 51, 55, 37, 119, 36, 38, 116, 106, // '`' .. 'o'
        40, 83, 77, 105, 34, 92, 68, 49, 54, 88, 59, 122, 81, 95, 82, //        'p' .. '~'
    };

    /// <summary>Encode a passcode to the 16-byte zero-padded form the radio's login wants.</summary>
    public static byte[] Encode(string s)
    {
        var o = new byte[16];
        // Only the first 16 characters count; a shorter passcode leaves the remaining bytes zero.
        for (int i = 0; i < s.Length && i < 16; i++)
        {
            // Each character is shifted by its position, so the same letter encodes differently at
            // each place.
            int c = s[i] + i;
            // A shifted value past '~' wraps back into the printable range, e.g. 'z' (122) at
            // position 6 gives 128, which becomes 32 + 1 = 33.
            if (c > 126) c = 32 + (c % 127);
            // A character below space, or one that does not wrap back into 32..126, encodes as
            // zero.
            o[i] = c is >= 32 and <= 126 ? Table[c - 32] : (byte)0;
        }
        return o;
    }
}
