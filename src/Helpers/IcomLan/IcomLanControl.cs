using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
namespace ShackAssistant.Helpers.IcomLan;

/// <summary>
/// The CI-V side of the transceiver settings: which ones the attached rig has
/// (<c>RigFeatures.For(IcomLanScope.Caps.Radio)</c>), the frames that set and read them,
/// the reply decoding, and the meter tables.
/// </summary>
public static class IcomLanControl
{
    static bool _metersWanted;

    // CI-V mode numbers
    public const int Lsb = 0;
    public const int Usb = 1;
    public const int Am = 2;
    public const int Cw = 3;
    public const int Rtty = 4;
    public const int Fm = 5;
    public const int CwR = 7;
    public const int RttyR = 8;
    public const int Psk = 18;
    public const int PskR = 19;
    public const int Dv = 23;
    public const int Wfm = 6;

    /// <summary>
    /// Ask the running transceiver session to change a setting.
    /// </summary>
    public static void Request(RigSetting s, int value) => Requested?.Invoke(s, value);

    /// <summary>
    /// Ask the running transceiver session to read the whole board in one go; the
    /// answers come back through <see cref="Read"/> and <see cref="MeterRead"/>.
    /// </summary>
    public static void RequestRead() => ReadRequested?.Invoke(null);
    /// <summary>
    /// Ask it to read just these settings.
    /// </summary>
    public static void RequestRead(params RigSetting[] only) => ReadRequested?.Invoke(only);

    /// <summary>
    /// Whether the form is looking at the meters. A change is passed on to the running
    /// session.
    /// </summary>
    public static bool MetersWanted
    {
        get => _metersWanted;
        set
        {
            // Only a real change is passed on, so setting the same value again raises no event.
            if (_metersWanted == value)
                return;
            _metersWanted = value;
            MetersWantedChanged?.Invoke(value);
        }
    }

    /// <summary>
    /// These three are raised for the running session to act on; Read and MeterRead carry its
    /// answers back.
    /// </summary>
    internal static event Action<RigSetting, int>? Requested;
    internal static event Action<RigSetting[]?>?  ReadRequested;
    internal static event Action<bool>?           MetersWantedChanged;

    /// <summary>
    /// The running transceiver session reports back. The value is a raw one in the same
    /// scale as <see cref="Request"/>.
    /// </summary>
    public static event Action<RigSetting, int>? Read;

    /// <summary>
    /// The running session has a meter reading to report — in the raw scale
    /// (<see cref="Calibrated"/>, <see cref="SText"/> and <see cref="PoPercent"/> turn it
    /// into what the rig's own displays show).
    /// </summary>
    public static event Action<RigMeter, int>? MeterRead;

    /// <summary>
    /// With no subscriber these do nothing, so a reply that arrives before the form subscribes is
    /// lost.
    /// </summary>
    internal static void Report(RigSetting s, int value) => Read?.Invoke(s, value);
    internal static void ReportMeter(RigMeter m, int value) => MeterRead?.Invoke(m, value);

    // ---- which ones this program would read and send ------

    // Each setting in CI-V terms: the command byte, the sub-command (-1 for none), any
    // further bytes before the value, and how the value is encoded. Null where the
    // attached rig has no such control.
    static System.ValueTuple<byte, int, byte[], Data>? Spec(RigSetting s)
    {
        var f = RigFeatures.For(IcomLanScope.Caps.Radio);
        byte[] none = [];
        switch (s)
        {
            case RigSetting.Mode:      return (0x04, -1, none, Data.Mode);
            case RigSetting.Data:      return f.DataMode ? ((byte)0x1A, 6, none, Data.Two) : null;
            case RigSetting.Agc:       return (0x16, 0x12, none, Data.Byte);
            case RigSetting.Nb:        return (0x16, 0x22, none, Data.Byte);
            case RigSetting.Nr:        return (0x16, 0x40, none, Data.Byte);
            // Rigs with the IpPlus1A07 flag take command 1A 07; the others take 16 65, both as one
            // byte.
            case RigSetting.IpPlus:    return f.IpPlus ? (f.IpPlus1A07 ? ((byte)0x1A, 7, none, Data.Byte) : ((byte)0x16, 0x65, none, Data.Byte)) : null;
            case RigSetting.Split:    return f.Transmit ? ((byte)0x0F, -1, none, Data.Split) : null;
            case RigSetting.Tuner:     return f.Tuner && f.Transmit ? ((byte)0x1C, 1, none, Data.Byte) : null;
            case RigSetting.AfGain:    return ((byte)0x14, 1, none, Data.Bcd255);
            case RigSetting.RfPower:   return f.Transmit ? ((byte)0x14, 0x0A, none, Data.Bcd255) : null;
            case RigSetting.MicGain:   return f.Transmit ? ((byte)0x14, 0x0B, none, Data.Bcd255) : null;
            case RigSetting.Width:     return ((byte)0x1A, 3, none, Data.BcdByte);
            case RigSetting.Shape:     return ((byte)0x16, 0x56, none, Data.Byte);
            case RigSetting.PbtIn:     return ((byte)0x14, 7, none, Data.Bcd255);
            case RigSetting.PbtOut:    return ((byte)0x14, 8, none, Data.Bcd255);
            case RigSetting.AutoNotch: return ((byte)0x16, 0x41, none, Data.Byte);
            case RigSetting.ManualNotch: return ((byte)0x16, 0x48, none, Data.Byte);
            // ModInput and DataModInput both use 1A 05 and differ only in the further bytes the
            // features give.
            case RigSetting.ModInput:  return f.ModOff is { } off ? ((byte)0x1A, 5, off, Data.Byte) : null;
            case RigSetting.DataModInput: return f.ModData is { } dat ? ((byte)0x1A, 5, dat, Data.Byte) : null;
            case RigSetting.AccModLevel:  return f.AccLevel is { } acc ? ((byte)0x1A, 5, acc, Data.Bcd255) : null;
            case RigSetting.UsbModLevel:  return f.UsbLevel is { } usb ? ((byte)0x1A, 5, usb, Data.Bcd255) : null;
            case RigSetting.LanModLevel:  return f.LanLevel is { } lan ? ((byte)0x1A, 5, lan, Data.Bcd255) : null;
            // With kind None this entry can be sent but not read back; only a Main/Sub rig reads
            // the VFO, through its own 07 D2 query.
            case RigSetting.Vfo:       return (f.VfoAB || f.MainSub) ? ((byte)0x07, -1, none, Data.None) : null;
            case RigSetting.Antenna:   return f.Antennas > 1 ? ((byte)0x12, -1, none, Data.Ant) : null;
            // Split and Duplex share command 0F. A reply of 0x10–0x12 decodes as split off, and a
            // split reply of 0 or 1 decodes as duplex 0.
            case RigSetting.Duplex:    return f.Repeater && f.Duplex ? ((byte)0x0F, -1, none, Data.Dup) : null;
            case RigSetting.Tone:      return f.Repeater ? ((byte)0x16, 0x42, none, Data.Byte) : null;
            case RigSetting.Tsql:      return f.Repeater ? ((byte)0x16, 0x43, none, Data.Byte) : null;
            case RigSetting.ToneFreq:  return f.Repeater ? ((byte)0x1B, 0x00, none, Data.Tone) : null;
            case RigSetting.TsqlFreq:  return f.Repeater ? ((byte)0x1B, 0x01, none, Data.Tone) : null;
            // The Freq kind makes Frame return null, so this can only be read, never set, through
            // these frames.
            case RigSetting.OtherFreq: return ((byte)0x25, 0x01, none, Data.Freq);
            case RigSetting.Rit:      return f.Transmit ? ((byte)0x21, 0x01, none, Data.Byte) : null;
            case RigSetting.Xit:      return f.Transmit ? ((byte)0x21, 0x02, none, Data.Byte) : null;
            case RigSetting.RitFreq:   return f.Transmit ? ((byte)0x21, 0x00, none, Data.Rit) : null;
            // With no command, Roofing counts as present only where the feature list names it.
            case RigSetting.Roofing:   return null;
            // Main is the single byte 0 that follows the sub-command on each scope command.
            case RigSetting.ScopeFixed: return (0x27, 0x14, Main, Data.Byte);
            case RigSetting.ScopeRef:  return (0x27, 0x19, Main, Data.Ref);
            case RigSetting.ScopeVbw:  return (0x27, 0x1D, Main, Data.Byte);
            // Any setting not listed falls through to 27 17 with the Main byte.
            default:                   return (0x27, 0x17, Main, Data.Byte);
        }
    }

    /// <summary>
    /// The CTCSS tones in tenths of a hertz, in the rig's index order.
    /// </summary>
    public static readonly int[] CtcssTones = [670, 693, 719, 744, 770, 797, 825, 854, 885, 915, 948, 974, 1000,
        1035, 1072, 1109, 1148, 1188, 1230, 1273, 1318, 1365, 1413, 1462, 1514, 1567, 1598, 1622, 1655, 1679,
        1713, 1738, 1773, 1799, 1835, 1862, 1899, 1928, 1966, 1995, 2035, 2065, 2107, 2181, 2257, 2291, 2336,
        2418, 2503, 2541];

    /// <summary>
    /// Whether the attached rig has this setting: the fixed list its features name, or
    /// else whether there is a command for it.
    /// </summary>
    public static bool Has(RigSetting s)
    {
        var only = RigFeatures.For(IcomLanScope.Caps.Radio)?.Only;
        // A feature list, where present, overrides the command table entirely, even for settings
        // that have a command.
        return only is not null ? Array.IndexOf(only, s) >= 0 : Spec(s).HasValue;
    }

    /// <summary>
    /// Whether a setting's value can be read back from the radio.
    /// </summary>
    public static bool Readable(RigSetting s) => VfoRead(s) ? true
        : Spec(s) is var (_, _, _, d) && d != Data.None;

    // The VFO of a rig with Main and Sub is read with its own command.
    static bool VfoRead(RigSetting s) => s == RigSetting.Vfo && RigFeatures.For(IcomLanScope.Caps.Radio).MainSub;

    // The rig's BCD digit pairs (low digit in the low nibble).
    static int Bcd(byte b) => (b >> 4) * 10 + (b & 0xF);
    /// <summary>
    /// Only the last two decimal digits are kept: 47 becomes 0x47, but 255 becomes 0x55. Callers
    /// split larger values first.
    /// </summary>
    static byte ToBcd(int v) => (byte)(v / 10 % 10 << 4 | v % 10);

    /// <summary>
    /// One CI-V frame that sets a setting, or null (not a controllable one, or a
    /// frequency). The mode is set with command 06.
    /// </summary>
    internal static byte[]? Frame(byte to, byte from, RigSetting s, int value)
    {
        // The mode is read with 04 from the table but set with 06, so the command byte is swapped
        // on the next line.
        if (Spec(s) is not var (fn, sub, usage, data) || data == Data.Freq) return null;
        // Two preamble bytes, then the to and from addresses, then the command.
        var b = new List<byte> { IcomLanScope.Pre, IcomLanScope.Pre, to, from, s == RigSetting.Mode ? (byte)0x06 : fn };
        if (sub >= 0) b.Add((byte)sub);
        b.AddRange(usage);

        switch (data)
        {
            case Data.Byte:
                // AGC is clamped to 1–3 and the mod inputs to 0 up to the highest input number.
                // Every other one-byte setting is clamped to 0–1.
                int bLo = s == RigSetting.Agc ? 1 : 0;
                int bHi = s == RigSetting.Agc ? 3 : s is RigSetting.ModInput or RigSetting.DataModInput ? RigFeatures.For(IcomLanScope.Caps.Radio).Inputs.Max(i => i.Value) : 1;
                b.Add((byte)Math.Clamp(value, bLo, bHi));
                break;
            case Data.BcdByte:
                // Width index 0–49, one BCD byte: index 23 is sent as 0x23.
                b.Add(ToBcd(Math.Clamp(value, 0, 49)));
                break;
            case Data.Bcd255:
                // Two BCD bytes, hundreds first: 128 is sent as 01 28, and 255 as 02 55.
                int r = Math.Clamp(value, 0, 255);
                b.Add(ToBcd(r / 100));
                b.Add(ToBcd(r % 100));
                break;
            case Data.Mode:
                // The value packs the mode number in the high byte and the filter 1–3 in the low
                // one: USB with filter 2 is 0x0102, sent as 01 02.
                b.Add((byte)(value >> 8 & 0xFF));
                b.Add((byte)Math.Clamp(value & 0xFF, 1, 3));
                break;
            case Data.Two:
                // Data mode 0–3 goes in the high byte. With data off, the filter byte is sent as
                // 0, whatever the low byte holds.
                int two = Math.Clamp(value >> 8 & 0xFF, 0, 3);
                b.Add((byte)two);
                b.Add((byte)(two == 0 ? 0 : Math.Clamp(value & 0xFF, 1, 3)));
                break;
            case Data.Ref:
                // The magnitude is capped at 2000 and rounded down to a step of 50, then a sign
                // byte follows: -125 is sent as 01 00 01.
                var mag = Math.Clamp(Math.Abs(value), 0, 2000);
                mag = mag / 50 * 50;
                b.Add(ToBcd(mag / 100));
                b.Add(ToBcd(mag % 100));
                b.Add((byte)(value < 0 ? 1 : 0));
                break;
            case Data.None:
                // The value's low byte goes out as it is; a Main/Sub reading of 0xD0 or 0xD1 is
                // sent back unchanged.
                b.Add((byte)value);
                break;
            case Data.Split: b.Add((byte)Math.Clamp(value, 0, 1)); break;   // 0 off, 1 on
            // Duplex 0–2 goes out as 0x10–0x12.
            case Data.Dup:   b.Add((byte)(16 + Math.Clamp(value, 0, 2))); break;
            case Data.Tone:
                // After the clamp the first byte is always 00: 1413 is sent as 00 14 13.
                int ht = Math.Clamp(value, 0, 9999);
                b.Add(ToBcd(ht / 10000));
                b.Add(ToBcd(ht / 100 % 100));
                b.Add(ToBcd(ht % 100));
                break;
            case Data.Rit:
                // Low pair first, then high pair, then a sign byte: -1250 is sent as 50 12 01.
                int ra = Math.Clamp(Math.Abs(value), 0, 9999);
                b.Add(ToBcd(ra % 100));
                b.Add(ToBcd(ra / 100));
                b.Add((byte)(value < 0 ? 1 : 0));
                break;
            case Data.Ant:
                var rf = RigFeatures.For(IcomLanScope.Caps.Radio);
                // Spec only gives this kind where there are at least two antennas, so the clamp's
                // upper bound is never below its lower one. The receive-antenna bit is sent only
                // on rigs with RxAnt.
                b.Add((byte)Math.Clamp(value >> 8 & 0xFF, 0, rf.Antennas - 1));
                b.Add((byte)(rf.RxAnt ? value & 0x01 : 0));
                break;
        }
        b.Add(IcomLanScope.Post);
        return [.. b];
    }

    /// <summary>
    /// The bare read frame for a setting, with the command and sub-command its reply
    /// carries; null where there is nothing to read.
    /// </summary>
    internal static (byte[] Frame, byte Cmd, int Sub)? ReadFrame(byte to, byte from, RigSetting s)
    {
        if (VfoRead(s))   // Main/Sub asked with command 07, sub D2
            return ([IcomLanScope.Pre, IcomLanScope.Pre, to, from, 0x07, 0xD2, IcomLanScope.Post], 0x07, 0xD2);
        // A setting of kind None has no query, so a VFO on a rig without Main and Sub is not read.
        if (Spec(s) is not var (fn, sub, usage, data) || data == Data.None) return null;
        var b = new List<byte> { IcomLanScope.Pre, IcomLanScope.Pre, to, from, fn };
        if (sub >= 0) b.Add((byte)sub);
        b.AddRange(usage);
        b.Add(IcomLanScope.Post);
        return ([.. b], fn, sub);
    }

    /// <summary>
    /// The value a reply carries for a setting: its bytes after its own command, read
    /// by kind.
    /// </summary>
    public static int? Value(Span<byte> f, RigSetting s)
    {
        if (VfoRead(s))
        {
            // A trailing terminator is dropped, so replies with or without it are accepted.
            var n = f.Length > 0 && f[^1] == IcomLanScope.Post ? f.Length - 1 : f.Length;
            // Only a 7-byte 07 D2 reply with a last byte of 0 or 1 counts; it comes back as 0xD0
            // or 0xD1, the same value Frame sends for it.
            return n != 7 || f[4] != 0x07 || f[5] != 0xD2 || f[6] > 1 ? null : 0xD0 | f[6];
        }
        if (Spec(s) is not var (fn, sub, usage, data)) return null;
        var n2 = f.Length > 0 && f[^1] == IcomLanScope.Post ? f.Length - 1 : f.Length;
        // Bytes 0–3 are the two preambles and the two addresses; the reply's command, sub-command
        // and further bytes must match the query in order.
        int i = 4;
        if (n2 <= i || f[i++] != fn) return null;
        if (sub >= 0) { if (n2 <= i || f[i++] != sub) return null; }
        foreach (var u in usage) { if (n2 <= i || f[i++] != u) return null; }
        int bytes = n2 - i;
        switch (data)
        {
            case Data.Byte:   return bytes == 1 ? f[i] : null;
            case Data.Bcd255: return bytes == 2 ? Bcd(f[i]) * 100 + Bcd(f[i + 1]) : null;
            case Data.BcdByte: return bytes == 1 ? Bcd(f[i]) : null;
            // Extra trailing bytes are ignored here; only the first two are used.
            case Data.Mode:   return bytes >= 2 ? f[i] << 8 | f[i + 1] : null;
            case Data.Two:    return bytes >= 2 ? f[i] << 8 | f[i + 1] : null;
            // A one-byte reply gives the antenna index with the receive-antenna bit 0.
            case Data.Ant:    return bytes >= 2 ? f[i] << 8 | f[i + 1] & 0x01 : bytes == 1 ? f[i] << 8 : null;
            // Any byte other than 1 reads as off.
            case Data.Split:  return bytes == 1 ? (f[i] == 1 ? 1 : 0) : null;
            // A byte outside 0x10–0x12 reads as 0.
            case Data.Dup:    return bytes == 1 ? (f[i] is >= 16 and <= 18 ? f[i] - 16 : 0) : null;
            case Data.Tone:   return bytes == 3 ? Bcd(f[i]) * 10000 + Bcd(f[i + 1]) * 100 + Bcd(f[i + 2]) : null;
            case Data.Rit:    return bytes == 3 ? (Bcd(f[i]) + Bcd(f[i + 1]) * 100) * (f[i + 2] == 1 ? -1 : 1) : null;
            case Data.Freq:
                if (bytes != 5) return null;
                long hz = 0;
                // Five BCD pairs, least significant first, so the loop runs from the last byte.
                // Bytes 00 50 07 14 00 give 14 075 000.
                for (int k = 4; k >= 0; k--) hz = hz * 100 + Bcd(f[i + k]);
                // Ten BCD digits can reach 9 999 999 999, beyond int. Divided by ten the result
                // fits, so the example returns 1 407 500.
                return (int)(hz / 10);
            case Data.Ref:
                if (bytes != 3) return null;
                var mag = Bcd(f[i]) * 100 + Bcd(f[i + 1]);
                return f[i + 2] == 1 ? -mag : mag;
            default: return null;
        }
    }

    // ---- what a CTCSS reading means in the rig's own terms --------------

    /// <summary>
    /// A tone in tenths of a hertz as text, e.g. 141.3.
    /// </summary>
    public static string ToneText(int tenths) => (tenths / 10.0).ToString("0.0", CultureInfo.InvariantCulture);

    // ---- the meters -----------------------------------------------

    /// <summary>
    /// The frame that reads a meter, with the command and sub-command its reply carries.
    /// </summary>
    internal static System.ValueTuple<byte[], byte, int> MeterFrame(byte to, byte from, RigMeter m)
    {
        var sub = MeterSub(m);
        return ([IcomLanScope.Pre, IcomLanScope.Pre, to, from, 0x15, sub, IcomLanScope.Post], 0x15, sub);
    }

    /// <summary>
    /// Any meter not listed reads sub-command 0x13.
    /// </summary>
    static byte MeterSub(RigMeter m) => m switch { RigMeter.S => 0x02, RigMeter.Po => 0x11, RigMeter.Swr => 0x12, RigMeter.Comp => 0x14, RigMeter.Vd => 0x15, RigMeter.Id => 0x16, _ => 0x13 };

    /// <summary>True for the three meters that are read less often.</summary>
    public static bool SlowMeter(RigMeter m) => m is RigMeter.Comp or RigMeter.Id or RigMeter.Vd;

    /// <summary>
    /// The 0–255 reading out of a transceiver reply for the asked meter, or null where the
    /// reply is not that meter's.
    /// </summary>
    public static int? MeterValue(Span<byte> f, RigMeter m)
    {
        int n = f.Length > 0 && f[^1] == IcomLanScope.Post ? f.Length - 1 : f.Length;
        var sub = MeterSub(m);
        // The reply must be exactly 8 bytes, 15 and the sub, then two BCD pairs: 01 28 reads as
        // 128.
        return n != 8 || f[4] != 0x15 || f[5] != sub ? null : Bcd(f[6]) * 100 + Bcd(f[7]);
    }

    // S-meter in dB relative to S9, Po in percent of full power.
    static readonly (int raw, double value)[] SCurve = [(0, -54d), (10, -48d), (30, -36d), (60, -24d), (90, -12d), (120, 0d), (241, 60d)];
    static readonly (int raw, double value)[] PoCurve = [(0, 0d), (21, 5d), (43, 10d), (65, 15d), (83, 20d), (95, 25d), (105, 30d), (114, 35d), (124, 40d), (143, 50d), (183, 75d), (213, 100d), (255, 120d)];

    /// <summary>
    /// The tables must ascend by raw value. A reading below the first point gives the first value
    /// and one above the last gives the last. Between them it is linear: S raw 45 gives -36 + 12 ×
    /// 15 / 30 = -30 dB.
    /// </summary>
    static double Lerp((int raw, double value)[] t, int raw)
    {
        if (raw <= t[0].raw) return t[0].value;
        for (int i = 1; i < t.Length; i++)
            if (raw <= t[i].raw)
                return t[i - 1].value + (t[i].value - t[i - 1].value) * (raw - t[i - 1].raw) / (t[i].raw - t[i - 1].raw);
        return t[^1].value;
    }

    // Per-model scales: SWR as a ratio, compression in dB, drain current in amperes,
    // supply in volts.
    sealed record MeterCal((int raw, double value)[] Swr, (int raw, double value)[] Comp, (int raw, double value)[] Id, (int raw, double value)[] Vd);

    static readonly Dictionary<string, MeterCal> Cals = new()
    {
        ["IC-7610"] = new([(0, 1d), (48, 1.5), (80, 2d), (120, 3d), (240, 6d)],
                          [(0, 0d), (130, 15d), (241, 30d)],
                          [(0, 0d), (77, 10d), (165, 20d), (241, 30d)],
                          [(0, 0d), (151, 10d), (211, 16d)]),
        ["IC-7300"] = new([(0, 1d), (48, 1.5), (80, 2d), (120, 3d), (240, 6d)],
                          [(0, 0d), (130, 15d), (241, 30d)],
                          [(0, 0d), (97, 10d), (146, 15d), (241, 25d)],
                          [(0, 0d), (13, 10d), (241, 16d)]),
        ["IC-7760"] = new([(0, 1d), (48, 1.5), (80, 2d), (120, 3d), (240, 6d)],
                          [(0, 0d), (130, 15d), (241, 30d)],
                          [(0, 0d), (77, 5d), (165, 10d), (241, 15d)],
                          [(0, 0d), (151, 44d), (180, 48d), (211, 52d)]),
        ["IC-705"]  = new([(0, 1d), (48, 1.5), (80, 2d), (120, 3d), (240, 6d)],
                          [(0, 0d), (11, 0d), (34, 3d), (58, 6d), (81, 9d), (104, 12d), (128, 15d), (151, 18d), (174, 21d), (197, 24d), (221, 27d), (244, 30d)],
                          [(0, 0d), (241, 4d)],
                          [(0, 0d), (241, 16d)]),
        ["IC-905"]  = new([(0, 1d), (48, 1.5), (80, 2d), (120, 3d), (240, 6d)],
                          [(0, 0d), (130, 15d), (241, 30d)],
                          [(0, 0d), (97, 10d), (146, 15d), (241, 25d)],
                          [(0, 0d), (13, 10d), (241, 16d)]),
        ["IC-9700"] = new([(0, 1d), (48, 1.5), (80, 2d), (120, 3d), (240, 6d)],
                          [(0, 0d), (130, 15d), (210, 25.5)],
                          [(0, 0d), (121, 10d), (241, 20d)],
                          [(0, 0d), (13, 10d), (241, 16d)]),
        ["FTDX10"]  = new([(0, 1d), (26, 1.2), (52, 1.5), (89, 2d), (126, 3d), (173, 4d), (236, 5d), (255, 25d)],
                          [(0, 0d), (40, 2.5), (60, 5d), (85, 7.5), (135, 10d), (150, 12.5), (175, 15d), (195, 17.5), (220, 20d)],
                          [(0, 0d), (100, 10d), (255, 25.5)],
                          [(0, 0d), (196, 13.8), (255, 17.95)]),
        ["FTDX101"] = new([(0, 1d), (26, 1.2), (52, 1.5), (89, 2d), (126, 3d), (173, 4d), (236, 5d), (255, 25d)],
                          [(0, 0d), (40, 2.5), (60, 5d), (85, 7.5), (135, 10d), (150, 12.5), (175, 15d), (195, 17.5), (220, 20d)],
                          [(0, 0d), (100, 10d), (255, 25.5)],
                          [(0, 0d), (196, 13.8), (255, 17.95)]),
        ["FT710"]   = new([(0, 1d), (26, 1.2), (52, 1.5), (89, 2d), (126, 3d), (173, 4d), (236, 5d), (255, 25d)],
                          [(0, 0d), (40, 2.5), (60, 5d), (85, 7.5), (135, 10d), (150, 12.5), (175, 15d), (195, 17.5), (220, 20d)],
                          [(0, 0d), (53, 5d), (65, 6d), (78, 7d), (86, 8d), (98, 9d), (107, 10d)],
                          [(0, 0d), (192, 13.8)]),
    };

    static MeterCal CalFor(string? radio)
    {
        // The name is matched without case, hyphens or spaces: "ic-7610" becomes "IC7610".
        var key = (radio ?? "").ToUpperInvariant().Replace("-", "").Replace(" ", "");
        // Matching is by containment, so FTDX101 must stay ahead of FTDX10, which it contains.
        foreach (var name in (string[])["IC7610", "IC7760", "IC705", "IC905", "IC9700", "IC7300", "FTDX101", "FTDX10", "FT710"])
            if (key.Contains(name))
                return Cals[name.StartsWith("IC") ? "IC-" + name[2..] : name];
        return Cals[RigFeatures.For(radio ?? "").Only is null ? "IC-7300" : "FTDX10"];   // a radio not listed falls back to the IC-7300's or the FTdx10's scales
    }

    /// <summary>
    /// A meter's raw reading in the rig's own units: SWR as a ratio, compression in dB,
    /// the drain current in amperes and the supply in volts; NaN for the others.
    /// </summary>
    public static double Calibrated(RigMeter m, int raw, string? radio) => CalFor(radio) switch
    {
        var c => m switch
        {
            RigMeter.Swr  => Lerp(c.Swr, raw),
            RigMeter.Comp => Lerp(c.Comp, raw),
            RigMeter.Id   => Lerp(c.Id, raw),
            RigMeter.Vd   => Lerp(c.Vd, raw),
            _            => double.NaN,
        },   // S and Po have their own conversions below
    };

    /// <summary>
    /// The upper end of a meter's scale for the model.
    /// </summary>
    public static double FullScale(RigMeter m, string? radio) => CalFor(radio) switch
    {
        var c => m switch
        {
            RigMeter.Comp => c.Comp[^1].value,
            RigMeter.Id   => c.Id[^1].value,
            RigMeter.Vd   => c.Vd[^1].value,
            _            => c.Swr[^1].value,
        },
    };

    /// <summary>The SWR meter's ratio.</summary>
    public static double Swr(int raw, string? radio) => Calibrated(RigMeter.Swr, raw, radio);

    /// <summary>S-meter: dB relative to S9 (6 dB per S-unit below it).</summary>
    public static double SDb(int raw) => Lerp(SCurve, raw);
    /// <summary>S-meter as text: S0–S9, above S9 the dB over it.</summary>
    public static string SText(int raw)
    {
        var d = SDb(raw);
        // 6 dB per S-unit: raw 60 gives -24 dB, i.e. S5, and raw 0 gives S0. Above S9, raw 180
        // gives 29.75 dB, i.e. "S9+30". Math.Round sends halves to the even number.
        return d <= 0 ? "S" + Math.Clamp((int)Math.Round(9 + d / 6), 0, 9)
                      : "S9+" + ((int)Math.Round(d)).ToString();
    }
    /// <summary>Po meter in percent of full power.</summary>
    public static double PoPercent(int raw) => Lerp(PoCurve, raw);

    // The highest filter width index per mode; -1 where the width is not set.
    public static int WidthMax(int mode) => mode switch
    {
        2 => 49,         // AM
        5 or 23 => -1,   // FM and DV
        _ => 40,
    };
    /// <summary>
    /// AM steps 200 Hz, so index 49 gives 10 000 Hz. Other modes step 50 Hz up to index 9 (500 Hz),
    /// then 100 Hz, so index 40 gives 3600 Hz.
    /// </summary>
    public static int WidthHz(int index, int mode) => mode == 2 ? (index + 1) * 200 : index <= 9 ? (index + 1) * 50 : 500 + (index - 9) * 100;

    /// <summary>The width reading in Hz or kHz for the screen title.</summary>
    public static string WidthText(int hz) => hz < 1000 ? hz + " Hz" : (hz / 1000.0).ToString("0.0#", CultureInfo.InvariantCulture) + " kHz";
    /// <summary>Whether data mode can be used in this mode.</summary>
    public static bool DataAllowed(int mode) => mode is >= 0 and <= 2 or 5;   // LSB/USB/AM/FM

    static readonly byte[] Main = [0];

    enum Data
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
        Freq,
        Rit,
    }
}
