namespace ShackAssistant.Helpers.IcomLan;

/// <summary>
/// One complete sweep — the amplitude bins against the range the radio swept.
/// </summary>
public sealed record ScopeSweep(byte[] Amp, long LoHz, long HiHz, int AmpMax, bool OutOfRange, bool Centre = false, string? Note = null)
{
    /// <summary>The half-span the sweep covers — Hz either side of the current frequency, when in
    /// centre mode. Zero otherwise.</summary>
    public long HalfSpanHz => Centre ? (HiHz - LoHz) / 2 : 0;
}

/// <summary>
/// Collects the divisions of the radio's scope wave data (CI-V 27 00) into complete sweeps. The first
/// division carries the mode, the range and the out-of-range flag; the rest carry amplitudes only.
/// </summary>
public sealed class ScopeAssembler
{
    readonly System.Collections.Generic.List<byte> _amp = new();
    long _lo, _hi;
    bool _oor, _started, _centre;

    /// <summary>Adds one frame; returns the sweep once its last division is in, null otherwise.</summary>
    public ScopeSweep? Take(System.Span<byte> f, int ampMax)
    {
        if (!IsScope(f) || f.Length < 10) return null;
        // Only frames with 0 in byte 6 are assembled; any other value is ignored.
        if (f[6] != 0) return null;
        int seq = Bcd(f[7]);
        int total = Bcd(f[8]);
        int end = f[^1] == 0xfd ? f.Length - 1 : f.Length;
        if (seq == 1)
        {
            // A short first division drops the sweep in progress, so later divisions are not added
            // onto stale data.
            if (end < 21) { _started = false; return null; }
            _centre = f[9] == 0;
            long first = BcdFreq(f.Slice(10, 5));
            long second = BcdFreq(f.Slice(15, 5));
            // In centre mode the two fields are the centre and the half-span; otherwise they are
            // the low and high edges.
            if (_centre) { _lo = first - second; _hi = first + second; }
            else { _lo = first; _hi = second; }
            _oor = f[20] != 0;
            _amp.Clear();
            for (int i = 21; i < end; i++) _amp.Add(f[i]);
            _started = true;
        }
        else
        {
            // Divisions that arrive before a first division are dropped.
            if (!_started) return null;
            for (int i = 9; i < end; i++) _amp.Add(f[i]);
        }
        // The sweep is returned only at the last division, and only when it has amplitudes and a
        // valid range.
        if (seq < total || _amp.Count == 0 || _hi <= _lo) return null;
        _started = false;
        return new ScopeSweep(_amp.ToArray(), _lo, _hi, ampMax, _oor, _centre);
    }

    public static bool IsScope(System.Span<byte> f)
        => f.Length >= 6 && f[0] == 0xfe && f[1] == 0xfe && f[4] == 0x27 && f[5] == 0;

    static int Bcd(byte b) => (b >> 4) * 10 + (b & 0xF);

    /// <summary>A frequency as five BCD bytes, least significant pair first.</summary>
    public static byte[] FreqBcd(long hz)
    {
        var b = new byte[5];
        for (int i = 0; i < 5; i++)
        {
            // Least significant pair first, e.g. 14,074,000 gives 00 40 07 14 00.
            int pair = (int)(hz % 100);
            b[i] = (byte)(pair / 10 << 4 | pair % 10);
            hz /= 100;
        }
        return b;
    }

    public static long BcdFreq(System.Span<byte> b)
    {
        long hz = 0, scale = 1;
        foreach (byte x in b)
        {
            hz += Bcd(x) * scale;
            scale *= 100;
        }
        return hz;
    }
}
