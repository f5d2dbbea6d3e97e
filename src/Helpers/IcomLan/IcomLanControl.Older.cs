/*
 * Turns rig settings and meters into command frames and back, and relays requests and results
 * between callers and whatever subscribes to the internal events. A caller asks with Request,
 * RequestRead or MetersWanted, and the subscriber is expected to send Frame, ReadFrame or
 * MeterFrame output. Replies are parsed with Value or MeterValue and announced through Report and
 * ReportMeter. Spec is the table behind all of this, and it consults RigFeatures for the radio in
 * IcomLanScope.Caps on every call. A setting the current radio lacks therefore drops out of Has,
 * Frame, ReadFrame and Value together.
 */
namespace ShackAssistant.Helpers.IcomLan;

public static class IcomLanControl
{
    /// <summary>
    /// Raised by Request with the setting and the raw value, packed in the same layout Frame
    /// expects for that setting's format.
    /// </summary>
    internal static event Action<RigSetting, int>? Requested;
    /// <summary>
    /// A null argument, from the parameterless RequestRead, means no subset was given; otherwise
    /// only the listed settings are asked for.
    /// </summary>
    internal static event Action<RigSetting[]?>? ReadRequested;

    /// <summary>
    /// Mode codes as they appear in the high byte of a Mode value, and as WidthMax, WidthHz and
    /// DataAllowed compare them.
    /// </summary>
    public const int Lsb = 0, Usb = 1, Am = 2, Cw = 3, Rtty = 4, Fm = 5,
        CwR = 7, RttyR = 8, Psk = 18, PskR = 19, Dv = 23;

    public static void Request(RigSetting s, int value) => Requested?.Invoke(s, value);
    public static void RequestRead() => ReadRequested?.Invoke(null);
    public static void RequestRead(params RigSetting[] only) => ReadRequested?.Invoke(only);

    private static bool _metersWanted;
    internal static event Action<bool>? MetersWantedChanged;

    /// <summary>
    /// Setting the value it already holds raises nothing, so subscribers only see real transitions.
    /// </summary>
    public static bool MetersWanted
    {
        get => _metersWanted;
        set
        {
            if (_metersWanted == value)
            {
                return;
            }
            _metersWanted = value;
            MetersWantedChanged?.Invoke(value);
        }
    }

    public static event Action<RigSetting, int>? Read;
    /// <summary>
    /// Raises Read for a decoded value, typically one produced by Value for the same setting.
    /// </summary>
    internal static void Report(RigSetting s, int value) => Read?.Invoke(s, value);

    public static event Action<RigMeter, int>? MeterRead;
    internal static void ReportMeter(RigMeter m, int value) => MeterRead?.Invoke(m, value);

    // (read command, sub-command or -1, trailing bytes, format) per control.
    private static readonly byte[] Main = [0x00];

    /// <summary>
    /// CTCSS tones in tenths of a hertz, ascending, the unit that ToneText and the Tone format use,
    /// so 885 is 88.5 Hz.
    /// </summary>
    public static readonly int[] CtcssTones =
    [
        670, 693, 719, 744, 770, 797, 825, 854, 885, 915, 948, 974, 1000, 1035, 1072, 1109, 1148,
        1188, 1230, 1273, 1318, 1365, 1413, 1462, 1514, 1567, 1598, 1622, 1655, 1679, 1713, 1738,
        1773, 1799, 1835, 1862, 1899, 1928, 1966, 1995, 2035, 2065, 2107, 2181, 2257, 2291, 2336,
        2418, 2503, 2541
    ];

    /// <summary>
    /// How the payload after the command, sub-command and trailing bytes is packed; Frame and Value
    /// each switch on it.
    /// </summary>
    private enum Data
    {
        Byte,
        Bcd255,
        BcdByte,
        Mode,
        Two,
        Ref,
        None,
        Ant,
        Split,
        Dup,
        Tone,
        Freq
    }

    /// <summary>
    /// Returns null when the current radio lacks the feature, and that null is what Has, Readable,
    /// Frame and Value test. The command byte is the read command; Frame swaps it for Mode only.
    /// </summary>
    private static (byte cmd, int sub, byte[] trailing, Data format)? Spec(RigSetting s)
    {
        var f = RigFeatures.For(IcomLanScope.Caps.Radio);
        // Any setting without its own arm falls to the last arm, command 27 sub 17 with the Main
        // trailing byte, so it never yields null.
        return s switch
        {
            RigSetting.Mode => (0x04, -1, [], Data.Mode),
            RigSetting.Data => f.DataMode ? (0x1A, 6, [], Data.Two) : null,
            RigSetting.Agc => (0x16, 0x12, [], Data.Byte),
            RigSetting.Nb => (0x16, 0x22, [], Data.Byte),
            RigSetting.Nr => (0x16, 0x40, [], Data.Byte),
            RigSetting.IpPlus => f.IpPlus ? (0x16, 0x65, [], Data.Byte) : null,
            RigSetting.Split => (0x0F, -1, [], Data.Split),
            RigSetting.Tuner => f.Tuner ? (0x1C, 0x01, [], Data.Byte) : null,
            RigSetting.AfGain => (0x14, 0x01, [], Data.Bcd255),
            RigSetting.RfPower => (0x14, 0x0A, [], Data.Bcd255),
            RigSetting.MicGain => (0x14, 0x0B, [], Data.Bcd255),
            RigSetting.Width => (0x1A, 0x03, [], Data.BcdByte),
            RigSetting.Shape => (0x16, 0x56, [], Data.Byte),
            RigSetting.PbtIn => (0x14, 0x07, [], Data.Bcd255),
            RigSetting.PbtOut => (0x14, 0x08, [], Data.Bcd255),
            RigSetting.AutoNotch => (0x16, 0x41, [], Data.Byte),
            RigSetting.ManualNotch => (0x16, 0x48, [], Data.Byte),
            RigSetting.ModInput => f.ModOff is { } mo ? (0x1A, 0x05, mo, Data.Byte) : null,
            RigSetting.DataModInput => f.ModData is { } md ? (0x1A, 0x05, md, Data.Byte) : null,
            RigSetting.AccModLevel => f.AccLevel is { } ml ? (0x1A, 0x05, ml, Data.Bcd255) : null,
            RigSetting.UsbModLevel => f.UsbLevel is { } ui ? (0x1A, 0x05, ui, Data.Bcd255) : null,
            RigSetting.LanModLevel => f.LanLevel is { } li ? (0x1A, 0x05, li, Data.Bcd255) : null,
            RigSetting.Vfo => (f.VfoAB || f.MainSub) ? (0x07, -1, [], Data.None) : null,
            RigSetting.Antenna => f.Antennas > 1 ? (0x12, -1, [], Data.Ant) : null,
            RigSetting.Duplex => (f.Repeater && f.Duplex) ? (0x0F, -1, [], Data.Dup) : null,
            RigSetting.Tone => f.Repeater ? (0x16, 0x42, [], Data.Byte) : null,
            RigSetting.Tsql => f.Repeater ? (0x16, 0x43, [], Data.Byte) : null,
            RigSetting.ToneFreq => f.Repeater ? (0x1B, 0x00, [], Data.Tone) : null,
            RigSetting.TsqlFreq => f.Repeater ? (0x1B, 0x01, [], Data.Tone) : null,
            RigSetting.OtherFreq => (0x25, 0x01, [], Data.Freq),
            RigSetting.ScopeFixed => (0x27, 0x14, Main, Data.Byte),
            RigSetting.ScopeRef => (0x27, 0x19, Main, Data.Ref),
            RigSetting.ScopeVbw => (0x27, 0x1D, Main, Data.Byte),
            _ => (0x27, 0x17, Main, Data.Byte)
        };
    }

    public static bool Has(RigSetting s) => Spec(s) != null;

    /// <summary>Has, and the rig will answer when asked: the same command reads when it
    /// carries no value and acts when it does, so controls the rig only takes keep Has
    /// without being readable.</summary>
    public static bool Readable(RigSetting s)
    {
        // The VFO has a Data.None spec and would otherwise count as unreadable, but radios with
        // MainSub answer the dedicated query in ReadFrame.
        if (VfoRead(s))
        {
            return true;
        }
        var v = Spec(s);
        return v != null && v.Value.format != Data.None;
    }

    private static bool VfoRead(RigSetting s) =>
        s == RigSetting.Vfo && RigFeatures.For(IcomLanScope.Caps.Radio).MainSub;

    /// <summary>
    /// Two decimal digits packed into one byte, for example 0x47 becomes 47.
    /// </summary>
    private static int Bcd(byte b) => (b >> 4) * 10 + (b & 0x0F);
    /// <summary>
    /// Keeps only the two lowest decimal digits: 47 becomes 0x47, and 123 becomes 0x23. Callers
    /// split larger values first.
    /// </summary>
    private static byte ToBcd(int v) => (byte)((v / 10 % 10 << 4) | (v % 10));

    /// <summary>
    /// Builds a set command: preamble FE FE, target, source, command, optional sub-command,
    /// trailing bytes, payload and FD. Out-of-range input is clamped rather than rejected. Null
    /// means this radio has no such control, or the control is read-only.
    /// </summary>
    internal static byte[]? Frame(byte to, byte from, RigSetting s, int value)
    {
        if (Spec(s) is not var (cmd, sub, tr, fmt))
        {
            return null;
        }
        // The other VFO's frequency is only read.
        if (fmt == Data.Freq)
        {
            return null;
        }
        // Mode is read with 04 but set with 06; every other setting uses the same command for
        // both.
        var b = new List<byte> { 0xFE, 0xFE, to, from, s == RigSetting.Mode ? (byte)0x06 : cmd };
        if (sub >= 0)
        {
            b.Add((byte)sub);
        }

        b.AddRange(tr);
        switch (fmt)
        {
            case Data.Byte:
                {
                    // AGC takes 1 = FAST, 2 = MID, 3 = SLOW.
                    var lo = s == RigSetting.Agc ? 1 : 0;
                    // Mod inputs clamp to the highest input code the radio lists, AGC to 1..3, and
                    // all other byte controls to 0..1.
                    var hi = s == RigSetting.Agc ? 3
                        : (s is RigSetting.ModInput or RigSetting.DataModInput)
                            ? RigFeatures.For(IcomLanScope.Caps.Radio).Inputs.Max(i => i.Item2)
                            : 1;
                    b.Add((byte)Math.Clamp(value, lo, hi));
                    break;
                }
            case Data.BcdByte:
                // Width index 0..49: 0..9 step 50 Hz, then 10..49 step 100 Hz above that point
                b.Add(ToBcd(Math.Clamp(value, 0, 49)));
                break;
            case Data.Bcd255:
                {
                    // Level 0..255, carried on the wire as BCD pairs (0000..0255)
                    var v = Math.Clamp(value, 0, 255);
                    // For example 128 becomes 01 28, and 300 clamps to 255, giving 02 55.
                    b.Add(ToBcd(v / 100));
                    b.Add(ToBcd(v % 100));
                    break;
                }
            case Data.Mode:
                // mode in the high byte, filter index in the low byte
                b.Add((byte)(value >> 8 & 0xFF));
                b.Add((byte)Math.Clamp(value & 0xFF, 1, 3));
                break;
            case Data.Two:
                // Data off carries filter 0; the others carry filter 1..3
                {
                    // Value 0x0000 sends 00 00, while 0x0205 sends 02 03 because the filter clamps
                    // to 3.
                    var mode = Math.Clamp(value >> 8 & 0xFF, 0, 3);
                    b.Add((byte)mode);
                    b.Add((byte)(mode == 0 ? 0 : Math.Clamp(value & 0xFF, 1, 3)));
                    break;
                }
            case Data.Ref:
                {
                    // Reference level -20.00..20.00 dB in hundredths, rounded to half-dB steps:
                    // BCD magnitude and a sign byte, 01 for negative.
                    var v = Math.Clamp(Math.Abs(value), 0, 2000);
                    // Integer division drops the remainder, so -1234 becomes 1200, and the frame
                    // carries 12 00 01.
                    v = v / 50 * 50;
                    b.Add(ToBcd(v / 100));
                    b.Add(ToBcd(v % 100));
                    b.Add((byte)(value < 0 ? 1 : 0));
                    break;
                }
            case Data.None:
                // Only the low byte of the value goes out, with no clamping.
                b.Add((byte)value);
                break;
            case Data.Split:
                b.Add((byte)Math.Clamp(value, 0, 1));
                break;
            case Data.Dup:
                // Off, Dup-, Dup+: 0F 10, 0F 11, 0F 12
                b.Add((byte)(0x10 + Math.Clamp(value, 0, 2)));
                break;
            case Data.Tone:
                {
                    // Tenths of a hertz as three BCD bytes, e.g. 885 is 00 08 85
                    var v = Math.Clamp(value, 0, 9999);
                    // After the clamp to 9999 the first byte is always 00; 1318 gives 00 13 18.
                    b.Add(ToBcd(v / 10000));
                    b.Add(ToBcd(v / 100 % 100));
                    b.Add(ToBcd(v % 100));
                    break;
                }
            case Data.Ant:
                {
                    // Antenna index in the high byte; the low bit selects the receive antenna
                    // on rigs that have one.
                    var rf = RigFeatures.For(IcomLanScope.Caps.Radio);
                    // Value 0x0101 on a two-antenna radio with RxAnt gives 01 01; without RxAnt
                    // the second byte is 00.
                    b.Add((byte)Math.Clamp(value >> 8 & 0xFF, 0, rf.Antennas - 1));
                    b.Add((byte)(rf.RxAnt ? value & 1 : 0));
                    break;
                }
        }

        b.Add(0xFD);
        return b.ToArray();
    }

    /// <summary>
    /// Builds a query: the set layout with no payload. The command and sub-command are returned
    /// alongside the frame. Read-only VFO formats return null unless VfoRead applies.
    /// </summary>
    internal static (byte[] frame, byte cmd, int sub)? ReadFrame(byte to, byte from, RigSetting s)
    {
        if (VfoRead(s))
        {
            // Fixed query 07 D2 with no payload, matched in Value by the same two bytes.
            return ([0xFE, 0xFE, to, from, 0x07, 0xD2, 0xFD], 0x07, 0xD2);
        }
        if (Spec(s) is not var (cmd, sub, tr, fmt) || fmt == Data.None)
        {
            return null;
        }
        var b = new List<byte> { 0xFE, 0xFE, to, from, cmd };
        if (sub >= 0)
        {
            b.Add((byte)sub);
        }

        b.AddRange(tr);
        b.Add(0xFD);
        return (b.ToArray(), cmd, sub);
    }

    /// <summary>
    /// Decodes a reply into the same packing Frame accepts. It checks the command, sub-command and
    /// trailing bytes from byte 4 on, and ignores the addresses in bytes 2 and 3. Null means the
    /// frame does not belong to this setting or the payload length is wrong.
    /// </summary>
    public static int? Value(ReadOnlySpan<byte> f, RigSetting s)
    {
        if (VfoRead(s))
        {
            var n0 = f.Length > 0 && f[^1] == 0xFD ? f.Length - 1 : f.Length;
            // Answers 0 and 1 map to 0xD0 and 0xD1; any other byte, or a different length, gives
            // null.
            return n0 == 7 && f[4] == 0x07 && f[5] == 0xD2 && f[6] <= 1 ? (int?)(0xD0 | f[6]) : null;
        }
        if (Spec(s) is not var (cmd, sub, tr, fmt))
        {
            return null;
        }
        // A trailing FD is optional; n counts bytes up to, but not including, it.
        var n = f.Length > 0 && f[^1] == 0xFD ? f.Length - 1 : f.Length;
        var i = 4;
        // Each check tests the length before indexing, so short frames give null rather than
        // throwing.
        if (n <= i || f[i++] != cmd)
        {
            return null;
        }
        if (sub >= 0 && (n <= i || f[i++] != sub))
        {
            return null;
        }
        foreach (var t in tr)
        {
            if (n <= i || f[i++] != t)
            {
                return null;
            }
        }

        // rl is the payload length left after the header, which each format checks exactly, except
        // Mode, Two and Ant.
        var rl = n - i;
        switch (fmt)
        {
            case Data.Byte:
                return rl == 1 ? f[i] : null;
            case Data.Bcd255:
                return rl == 2 ? Bcd(f[i]) * 100 + Bcd(f[i + 1]) : null;
            case Data.BcdByte:
                return rl == 1 ? Bcd(f[i]) : null;
            case Data.Mode:
            case Data.Two:
                // Extra bytes beyond the first two are ignored, so the result has the same high
                // and low byte layout Frame takes.
                return rl >= 2 ? f[i] << 8 | f[i + 1] : null;
            case Data.Ant:
                // Some answers carry only the antenna byte
                return rl switch { >= 2 => f[i] << 8 | f[i + 1] & 1, 1 => f[i] << 8, _ => null };
            case Data.Split:
                // Any byte other than 1 reads as 0, so unexpected values count as split off.
                return rl == 1 ? (f[i] == 1 ? 1 : 0) : null;
            case Data.Dup:
                // An out-of-range byte reads as 0 (Off) instead of failing.
                return rl == 1 ? (f[i] is >= 0x10 and <= 0x12 ? f[i] - 0x10 : 0) : null;
            case Data.Tone:
                return rl == 3 ? Bcd(f[i]) * 10000 + Bcd(f[i + 1]) * 100 + Bcd(f[i + 2]) : null;
            case Data.Freq:
                // Five bytes of BCD, least significant pair first; the value is kept in tens of hertz.
                if (rl != 5)
                {
                    return null;
                }
                long hz = 0;
                // Bytes 00 50 07 14 00 read from the last byte down: 0, 14, 1407, 140750, 14075000
                // Hz, returned as 1407500.
                for (int j = 4; j >= 0; j--)
                {
                    hz = hz * 100 + Bcd(f[i + j]);
                }

                return (int)(hz / 10);
            case Data.Ref:
                if (rl != 3)
                {
                    return null;
                }
                int mag = Bcd(f[i]) * 100 + Bcd(f[i + 1]);
                // Bytes 12 00 01 give -1200, which Frame turns back into the same bytes.
                return f[i + 2] == 1 ? -mag : mag;
        }

        return null;
    }

    /// <summary>CTCSS tone in tenths of a hertz as the menu lists them.</summary>
    public static string ToneText(int tenths) => (tenths / 10d).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture);

    // The meter read frames, all under command 15.
    internal static (byte[] frame, byte t, int sub) MeterFrame(byte to, byte from, RigMeter m)
    {
        // S maps to 02, Po to 11, and every other meter to 13. MeterValue repeats this mapping to
        // match replies.
        byte t = m switch { RigMeter.S => 0x02, RigMeter.Po => 0x11, _ => 0x13 };
        return ([0xFE, 0xFE, to, from, 0x15, t, 0xFD], 0x15, t);
    }

    /// <summary>0..255 raw to dB relative to S9.</summary>
    public static double SDb(int raw) => Lerp(SCurve, raw);

    /// <summary>S0..S9 then S9+dB.</summary>
    public static string SText(int raw)
    {
        // Raw 60 is -24 dB, which rounds to S5. Raw 180 lies between 120 and 241, giving 29.75 dB,
        // shown as S9+30.
        var v = SDb(raw);
        return v <= 0
            ? "S" + Math.Clamp((int)Math.Round(9 + v / 6), 0, 9)
            : "S9+" + (int)Math.Round(v);
    }

    /// <summary>
    /// Raw readings paired with output values, in ascending raw order as Lerp requires. SCurve is
    /// in dB relative to S9, and PoCurve is in percent.
    /// </summary>
    private static readonly (int, double)[] SCurve = [(0, -54), (10, -48), (30, -36), (60, -24), (90, -12), (120, 0), (241, 60)];
    private static readonly (int, double)[] PoCurve = [(0, 0), (21, 5), (43, 10), (65, 15), (83, 20), (95, 25), (105, 30), (114, 35), (124, 40), (143, 50), (183, 75), (213, 100), (255, 120)];

    /// <summary>0..255 raw to percent of full power.</summary>
    public static double PoPercent(int raw) => Lerp(PoCurve, raw);

    /// <summary>
    /// Linear interpolation between the two surrounding points. Values below the first point or
    /// above the last are held at the end values. Po raw 150 gives 50 + 25 × 7 / 40 = 54.375.
    /// </summary>
    private static double Lerp((int, double)[] t, int raw)
    {
        if (raw <= t[0].Item1)
        {
            return t[0].Item2;
        }

        // The first point whose raw value reaches the input ends the segment; equal raw values
        // return that point's output exactly.
        for (var i = 1; i < t.Length; i++)
        {
            if (raw <= t[i].Item1)
            {
                return t[i - 1].Item2 + (t[i].Item2 - t[i - 1].Item2) * (raw - t[i - 1].Item1) / (t[i].Item1 - t[i - 1].Item1);
            }
        }

        return t[^1].Item2;
    }

    public static int? MeterValue(ReadOnlySpan<byte> f, RigMeter m)
    {
        var n = f.Length > 0 && f[^1] == 0xFD ? f.Length - 1 : f.Length;
        var t = m switch { RigMeter.S => 0x02, RigMeter.Po => 0x11, _ => 0x13 };
        // Needs exactly two payload bytes after 15 and the meter code; 01 20 reads as 120, which
        // is S9 on SCurve.
        return n == 8 && f[4] == 0x15 && f[5] == t ? Bcd(f[6]) * 100 + Bcd(f[7]) : null;
    }

    // Usable width steps by mode. Negative means the message
    // for that mode carries no width at all.
    public static int WidthMax(int mode) => mode switch { Am => 49, Fm or Dv => -1, _ => 40 };

    /// <summary>Step index to Hz: 50..500 in 50 Hz steps, then 100 Hz steps above that;
    /// AM steps in 200 Hz.</summary>
    public static int WidthHz(int index, int mode) => mode == Am
        ? (index + 1) * 200
        : index <= 9 ? (index + 1) * 50 : 500 + (index - 9) * 100;

    /// <summary>
    /// 800 gives "800 Hz", 2400 gives "2.4 kHz", and 2450 gives "2.45 kHz".
    /// </summary>
    public static string WidthText(int hz) => hz < 1000 ? hz + " Hz" : (hz / 1000d).ToString("0.0#", System.Globalization.CultureInfo.InvariantCulture) + " kHz";

    /// <summary>Data modes exist for SSB, AM and FM.</summary>
    public static bool DataAllowed(int mode) => mode is Lsb or Usb or Am or Fm;
}
