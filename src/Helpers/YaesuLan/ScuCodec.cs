namespace ShackAssistant.Helpers.YaesuLan;

/// <summary>
/// Yaesu SCU-LAN10 framing and body scrambling. Bodies are XORed with the frame key and an 8 KB
/// table: ((p/4)*4 + 6 + [0,255,254,5][p%4]) &amp; 255.
/// </summary>
public static class ScuCodec
{
    /// <summary>The table byte a body byte at position i is XORed with.</summary>
    public static byte Table(int i) => Table8k[i % Table8k.Length];
    /// <summary>Packet types.</summary>
    public const byte Ctrl = 0xfc;
    public const byte Cat = 0xfd;
    public const byte Audio = 0xfe;
    public const byte Scope = 0xfa;
    public const byte Setup = 0x01;
    public const byte Auth = 0x03;
    public const byte Keepalive = 0x05;
    public const byte PortInit = 0x06;
    public const byte Data = 0x07;
    public const byte Reply = 0x80;
    /// <summary>Fixed initial frames.</summary>
    public static readonly byte[][] InitPackets =
    [
        Convert.FromHexString("5a5a0e00000101a0a15e585d595a5b585956"),
        Convert.FromHexString("5a5a0e000001024042bdbbbebab9b8bbbab5"),
        Convert.FromHexString("5a5a0e00000103e0e31c1a1f1b18191a1b14"),
        Convert.FromHexString("5a5a0e0000010480847b7d787c7f7e7d7c73"),
        Convert.FromHexString("5a5a0e000001052025dadcd9dddedfdcddd2"),
    ];

    /// <summary>
    /// Table wraps every 8192 bytes, so longer bodies reuse it from the start.
    /// </summary>
    private static readonly byte[] Table8k = BuildTable(8192);

    private static byte[] BuildTable(int size)
    {
        Span<int> phases = [0x00, 0xff, 0xfe, 0x05];
        var t = new byte[size];
        for (var i = 0; i < size; i++)
            t[i] = (byte)((4 * (i / 4) + 6 + phases[i % 4]) & 0xff);
        return t;
    }

    /// <summary>Wraps a body in the 14-byte header: magic, length, seq, (key xor seq xor 0xfc),
    /// (key xor channel), (key xor 3), (key xor type), key, and the key-mixed body length.</summary>
    public static byte[] Frame(byte seq, byte channel, byte type, Span<byte> body, byte key)
    {
        var n = body.Length;
        var pkt = new byte[14 + n];
        pkt[0] = pkt[1] = 0x5a;
        // The 14-byte header minus the 4 bytes of magic and length. TryOpen checks the same rule.
        var payload = n + 10;          // magic + length word are not counted
        pkt[2] = (byte)payload;
        pkt[3] = (byte)(payload >> 8);
        pkt[4] = 0x00;
        pkt[5] = 0x01;
        pkt[6] = seq;
        pkt[7] = (byte)(key ^ seq ^ 0xfc);
        pkt[8] = (byte)(key ^ channel);
        pkt[9] = (byte)(key ^ 0x03);
        pkt[10] = (byte)(key ^ type);
        pkt[11] = key;
        pkt[12] = (byte)(key ^ n);
        // The body length's high byte is also mixed with 7, and TryOpen undoes both.
        pkt[13] = (byte)(key ^ (7 ^ (n >> 8)));
        for (var i = 0; i < n; i++)
            pkt[14 + i] = (byte)(body[i] ^ key ^ Table(i));
        return pkt;
    }

    /// <summary>Unwraps and verifies; false means not a valid frame.</summary>
    public static bool TryOpen(Span<byte> d, out byte seq, out byte channel, out byte type, out byte[] body)
    {
        seq = channel = type = 0;
        body = [];
        if (d.Length < 14 || d[0] != 0x5a || d[1] != 0x5a)
            return false;
        // Trailing bytes or concatenated frames in one datagram make this fail.
        if ((d[2] | d[3] << 8) != d.Length - 4)
            return false;
        var key = d[11];
        var n = (d[12] ^ key) | (d[13] ^ key ^ 7) << 8;
        if (n != d.Length - 14)
            return false;
        // Bytes 7 and 9 are the only check fields. Bytes 4-5 are not examined.
        if (d[7] != (key ^ d[6] ^ 0xfc) || d[9] != (key ^ 0x03))
            return false;
        seq = d[6];
        channel = (byte)(d[8] ^ key);
        type = (byte)(d[10] ^ key);
        body = new byte[n];
        for (var i = 0; i < n; i++)
            body[i] = (byte)(d[14 + i] ^ key ^ Table(i));
        return true;
    }

    /// <summary>The auth body (68 bytes): 1 at 0, the user name at 2 and the password at 35, each at
    /// most 32 ASCII bytes, zero padded.</summary>
    public static byte[] AuthBody(string user, string password)
    {
        var body = new byte[68];
        body[0] = 0x01;
        Put(body, 2, user);
        Put(body, 35, password);
        return body;

        static void Put(byte[] to, int at, string s)
        {
            // Null counts as empty, and non-ASCII characters become '?'. Cutting at 32 always
            // leaves a zero byte after each field (34 and 67).
            var b = System.Text.Encoding.ASCII.GetBytes(s ?? "");
            Array.Copy(b, 0, to, at, Math.Min(b.Length, 32));
        }
    }

    /// <summary>A CAT body: connection id at 0, command sequence at 4, then ASCII.</summary>
    public static byte[] CatBody(byte sid, byte cmdSeq, string cat)
    {
        var ascii = System.Text.Encoding.ASCII.GetBytes(cat);
        var body = new byte[8 + ascii.Length];
        body[0] = sid;
        body[4] = cmdSeq;
        Array.Copy(ascii, 0, body, 8, ascii.Length);
        return body;
    }

    /// <summary>Splits a CAT payload into its semicolon-terminated messages.</summary>
    public static List<string> CatMessages(byte[] body)
    {
        var r = new List<string>();
        if (body.Length <= 4)
            return r;
        // Trailing zero padding is removed. Text after the last semicolon is dropped.
        var s = System.Text.Encoding.ASCII.GetString(body, 4, body.Length - 4).TrimEnd('\0');
        var start = 0;
        for (var i = 0; i < s.Length; i++)
            if (s[i] == ';')
            {
                var m = s[start..(i + 1)].Trim('\0', '\r', '\n', ' ');
                // A bare ";" is skipped.
                if (m.Length > 1)
                    r.Add(m);
                start = i + 1;
            }
        return r;
    }
}
