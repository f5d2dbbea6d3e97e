using System.Text;
using System.Text.RegularExpressions;

namespace ShackAssistant.Helpers;

/// <summary>
/// Raw radio bytes written in a macro as <c>&lt;CAT HEX ...&gt;</c> or
/// <c>&lt;CAT ASC ...&gt;</c> tags, and the commands that stop a voice
/// message such bytes play.
/// </summary>
public static class CatCommand
{
    /// <summary>CI-V: the PC's address, the end of a frame, and the radio's OK and NG answers.</summary>
    public const byte Pc = 0xE0, CivEnd = 0xFD, Ack = 0xFB, Rejected = 0xFA;

    private static readonly Regex Tag = new(
        @"<\s*CAT\s*(HEX|ASC)\b([^>]*)>",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>A <c>0x</c> or <c>\0x</c> prefix in hex text.</summary>
    private static readonly Regex Prefix = new(
        @"\\?0[xX]", RegexOptions.Compiled);

    /// <param name="Error">Empty when <paramref name="Bytes"/> are ready to send.</param>
    /// <param name="Text">Exactly what was asked for, for the status line and the log.</param>
    public readonly record struct Command(byte[]? Bytes, bool Hex, string Text, string Error)
    {
        /// <summary>
        /// An error-free command with no bytes is still not Ok.
        /// </summary>
        public bool Ok => Error.Length == 0 && Bytes is { Length: > 0 };
    }

    public readonly record struct Parsed(IReadOnlyList<Command> Commands, string Rest);

    /// <summary>
    /// Null when the text holds no CAT tag.
    /// </summary>
    public static Parsed? Parse(string? body)
    {
        var text = body ?? "";
        var matches = Tag.Matches(text);
        if (matches.Count == 0)
            return null;

        var commands = new List<Command>(matches.Count);
        foreach (Match m in matches)
        {
            var hex = m.Groups[1].Value.Equals("HEX", StringComparison.OrdinalIgnoreCase);
            var body2 = m.Groups[2].Value.Trim();
            commands.Add(hex ? Hex(body2) : Ascii(body2));
        }

        // Every tag is cut out wherever it sits, leaving the macro's remaining text with tags
        // replaced by spaces.
        return new Parsed(commands, Tag.Replace(text, " ").Trim());
    }

    private static Command Hex(string s)
    {
        var clean = new StringBuilder();
        // "0x12,\0x34 5" becomes "12", "34", "5" pieces joined to "12345", which fails below as
        // odd length.
        foreach (var part in Prefix.Replace(s, " ").Split(
            new[] { ' ', '\t', ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
        {
            foreach (var c in part)
            {
                if (!Uri.IsHexDigit(c))
                    return new Command(Array.Empty<byte>(), true, s, $"'{part}' is not hex");
                clean.Append(c);
            }
        }

        if (clean.Length == 0)
            return new Command(Array.Empty<byte>(), true, s, "there are no bytes in it");
        // Digits are joined before pairing, so "1 23" gives 0x12 0x3? and fails as odd; "12 34"
        // gives 0x12 0x34.
        if (clean.Length % 2 != 0)
            return new Command(Array.Empty<byte>(), true, s, "that is half a byte short");

        var bytes = new byte[clean.Length / 2];
        for (var i = 0; i < bytes.Length; i++)
            bytes[i] = Convert.ToByte(clean.ToString(i * 2, 2), 16);

        return new Command(bytes, true, s, "");
    }

    private static Command Ascii(string s) => s.Length == 0
        ? new Command(Array.Empty<byte>(), false, s, "there is nothing in it")
        : new Command(Encoding.ASCII.GetBytes(s), false, s, "");

    /// <summary>The bytes as a rigctl raw write line.</summary>
    public static string RigctlLine(byte[] bytes)
    {
        var line = new StringBuilder("w ");
        foreach (var b in bytes)
            line.Append("\\0x").Append(b.ToString("X2"));
        return line.ToString();
    }

    public static string? AnswerOf(byte[] reply, int length)
    {
        // Six bytes is the shortest reply holding a preamble, two addresses, a code and FD.
        if (reply == null || length < 6) return null;
        for (int i = Math.Min(length, reply.Length) - 1; i >= 5; --i)
        {
            if (reply[i] != CivEnd) continue;
            // Only the last FD in the reply is checked: FA before it means NG; anything else is
            // taken as no complaint.
            return reply[i - 1] == Rejected ? "the radio refused it (NG) - check the bytes" : null;
        }
        return null;
    }

    private static readonly Regex Playback = new(
        @"^(PB)\d+$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex SwitchTap = new(
        @"^SWT\d+$", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// The command that stops the voice message these bytes play, or null when
    /// they play none: the CI-V stop where they are a CI-V play command, else
    /// the ASCII one.
    /// </summary>
    public static byte[]? VoiceStopFor(byte[]? play)
    {
        // CI-V is tried first, so a valid CI-V play never falls through to the ASCII reading.
        return play is { Length: > 0 } && CivStop(play) is { } civ ? civ
            : play != null ? AsciiStop(play)
            : null;
    }

    /// <summary>
    /// A CI-V play command (<c>FE FE .. .. 28 00 nn FD</c>) with its message
    /// number set to 0, which stops the playback.
    /// </summary>
    private static byte[]? CivStop(byte[] play)
    {
        // Only the exact eight-byte form with a nonzero message number counts; a number of 0
        // already stops.
        if (play.Length != 8 || play[0] != 0xFE || play[1] != 0xFE || play[7] != CivEnd
            || play[4] != 0x28 || play[5] != 0x00 || play[6] == 0x00)
            return null;

        // The play bytes are cloned so the caller's array is left unchanged.
        var stop = (byte[])play.Clone();
        stop[6] = 0x00;
        return stop;
    }

    /// <summary>
    /// For ASCII rigs: the first <c>PBn</c> command that plays a message is
    /// answered with <c>PB</c> and as many zeros, and a switch tap
    /// (<c>SWTn</c>) with <c>RX;</c>.
    /// </summary>
    private static byte[]? AsciiStop(byte[] play)
    {
        string text;
        try { text = Encoding.ASCII.GetString(play); } catch { return null; }

        foreach (var part in text.Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            var c = part.Trim();
            if (c.Length == 0) continue;

            if (Playback.Match(c) is { Success: true } m)
            {
                // "PB03" gives "PB00;"; the zero count matches the digit count the rig was sent.
                var n = c[2..];
                // A PB of all zeros is itself a stop, so it is passed over and later commands are
                // tried.
                if (!n.All(ch => ch == '0'))
                    return Encoding.ASCII.GetBytes($"{m.Groups[1].Value.ToUpperInvariant()}{new string('0', n.Length)};");
            }
            else if (SwitchTap.IsMatch(c))
                return Encoding.ASCII.GetBytes("RX;");
        }
        return null;
    }

    /// <summary>True where the bytes play a voice message that can be stopped.</summary>
    public static bool IsVoicePlay(byte[]? bytes) => VoiceStopFor(bytes) is not null;

    /// <summary>True where the bytes start with the CI-V preamble.</summary>
    public static bool IsCiv(byte[]? bytes) => bytes is { Length: >= 2 } && bytes[0] == 0xFE && bytes[1] == 0xFE;

    /// <summary>
    /// The command as typed, for the status line.
    /// </summary>
    public static string Describe(Command c) => !c.Hex
        ? Encoding.ASCII.GetString(c.Bytes!)
        : string.Join(" ", c.Bytes!.Select(b => b.ToString("X2")));
}
