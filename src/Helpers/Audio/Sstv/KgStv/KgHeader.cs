namespace ShackAssistant.Helpers.Audio.Sstv.KgStv;

/// <summary>A frame's header - fifty-four bits with sixteen of CRC, and one hundred and eight put out on
/// the air.</summary>
public sealed record KgHeader(int Sys, int Command, bool Conv, bool FourLevel, int X, int Y, int Sc, int Size)
{
    public const int Text = 0, Image = 1, BsrResponse = 2, End = 3,
                     BsrRequest = 4, Abort = 5, Callsign = 6;

    public static KgHeader From(byte[] u)
    {
        // N reads bits a up to b, excluding b.
        int N(int a, int b) => KgStvCode.Num(u, a, b - a);
        // The CRC covers bits 0..37 and sits in bits 38..53. A short array or a mismatch gives
        // null.
        if (u.Length < KgStvCode.HeaderBits || KgStvCode.Crc16(u, 0, 38) != N(38, 54))
            return null;
        return new KgHeader(N(0, 4), N(4, 8), u[8] == 1, u[9] == 1,
            N(10, 16), N(16, 22), N(22, 26), N(26, 38));
    }

    /// <summary>The fifty-four bits, with their sixteen CRC on the end.</summary>
    public byte[] ToBits()
    {
        byte[] u = new byte[KgStvCode.HeaderBits];
        void Put(int v, int at, int n)
        {
            // Only the low n bits are kept. For example, X 70 is put as 6.
            for (int i = 0; i < n; i++) u[at + i] = (byte)(v >> n - 1 - i & 1);
        }
        Put(Sys, 0, 4); Put(Command, 4, 4); u[8] = (byte)(Conv ? 1 : 0); u[9] = (byte)(FourLevel ? 1 : 0);
        Put(X, 10, 6); Put(Y, 16, 6); Put(Sc, 22, 4); Put(Size, 26, 12);
        // The CRC is computed after every field is written, over bits 0..37 only.
        Put(KgStvCode.Crc16(u, 0, 38), 38, 16);
        return u;
    }

    /// <summary>How many coded bits the air time takes.</summary>
    public int AirBits => Size == 0 ? 0 : (Size + 16) * (Conv ? 2 : 1);
}
