namespace ShackAssistant.Helpers.IcomLan;

/// <summary>
/// Cross-platform plumbing between the LAN transport and the Scope panel. The transport delivers
/// <see cref="Sweep"/>; the scope can also start and stop the transport's own polling through
/// <see cref="Wanted"/>, so the panel works with whichever radio is configured without referencing any
/// particular transport. <see cref="SetAvailable"/> fires only when availability actually changes.
/// </summary>
public static class IcomLanScope
{
    /// <summary>A CI-V frame's preamble byte (twice) and its end byte.</summary>
    public const byte Pre = 0xFE, Post = 0xFD;

    /// <summary>
    /// Icom's half-spans in Hz, running from ±2.5 kHz to ±500 kHz.
    /// </summary>
    public static readonly long[] IcomSpans =
        { 2_500, 5_000, 10_000, 25_000, 50_000, 100_000, 250_000, 500_000 };

    /// <summary>The half-spans the connected radio offers; Icom's until a transport sets its own.</summary>
    public static IReadOnlyList<long> Spans { get; private set; } = IcomSpans;

    /// <summary>Whether a fixed-edge sweep names its width too (the radio's edges are its span).</summary>
    public static bool FullSpanNames { get; set; }

    public static event System.Action? SpansChanged;

    public static void SetSpans(IReadOnlyList<long> halfSpans)
    {
        Spans = halfSpans.ToArray();
        SpansChanged?.Invoke();
    }

    /// <summary>Lists the radio's spans again - Icom's fixed ones when none are set.</summary>
    public static void RequestSpanList() => SetSpans(Spans.Count > 0 ? Spans : IcomSpans);

    /// <summary>The finest wheel step worth offering: a 250th of the narrowest half-span.</summary>
    public static long FinestStepHz => Spans.Count == 0 ? WheelSteps[0] : Spans.Min() / 250;

    /// <summary>The radio's dial frequency as the last centred sweep reported it; 0 until one came.</summary>
    public static long RigHz { get; private set; }

    /// <summary>The LAN link keys the radio (PTT over the network) right now.</summary>
    public static bool TransmittingByLan { get; internal set; }

    /// <summary>The panel's request to tune the radio, Hz; the LAN transport performs the set.</summary>
    internal static event System.Action<long>? FrequencyRequested;
    public static void RequestFrequency(long hz) => FrequencyRequested?.Invoke(hz);

    /// <summary>The wheel's tuning steps, Hz.</summary>
    public static readonly long[] WheelSteps =
        { 10, 100, 1_000, 2_500, 5_000, 6_250, 10_000, 12_500, 25_000 };

    /// <summary>kHz from 100 Hz up, to two decimals; Hz below.</summary>
    public static string StepText(long hz)
        => hz >= 100 ? (hz / 1000.0).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + " kHz"
                     : hz.ToString(System.Globalization.CultureInfo.InvariantCulture) + " Hz";

    /// <summary>
    /// The wheel's target: add whole steps to the current frequency, snapping to the grid first.
    /// A radio parked off the grid tunes back onto it; one already on it moves a whole step per
    /// notch. Never below one step.
    /// </summary>
    public static long WheelTarget(long baseHz, long stepHz, int notches)
    {
        // A zero or negative frequency or step, or no movement at all, leaves the frequency as it
        // was.
        if (baseHz <= 0 || stepHz <= 0 || notches == 0) return baseHz;
        // Up counts from the grid point below, down from the grid point above, so an off-grid
        // radio lands on the grid with its first notch in either direction.
        long snapped = baseHz / stepHz * stepHz;
        // Example with a step of 1000: from 14,074,300, one notch up gives 14,075,000 and one
        // notch down gives 14,074,000. From 14,074,000, one notch down gives 14,073,000.
        long seed = notches > 0
            ? snapped + notches * stepHz
            : (snapped == baseHz ? snapped : snapped + stepHz) + notches * stepHz;
        // Turning down cannot take the target below one step, so the result is never zero or
        // negative.
        return System.Math.Max(stepHz, seed);
    }

    /// <summary>
    /// Takes the half-span, so 25,000 reads as "±25 kHz".
    /// </summary>
    public static string SpanText(long halfHz)
        => "±" + (halfHz / 1000.0).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + " kHz";
    static volatile bool _wanted, _available;

    public static bool IsAvailable => _available;

    public static bool Wanted
    {
        get => _wanted;
        // Repeating the same value does not raise the event, so the transport only starts or stops
        // polling when the value changes.
        set { if (_wanted == value) return; _wanted = value; WantedChanged?.Invoke(); }
    }

    public static event System.Action<ScopeSweep>? Sweep;
    public static event System.Action<bool>? AvailabilityChanged;
    internal static event System.Action? WantedChanged;
    /// <summary>The panel's span requests, ±half-span in Hz; the LAN transport performs the set.</summary>
    internal static event System.Action<long>? SpanRequested;
    public static void RequestSpan(long halfHz) => SpanRequested?.Invoke(halfHz);

    /// <summary>The connected radio's receive caps, set by the LAN transport at session open.</summary>
    public static RxCaps Caps { get; internal set; } = RxCaps.For("");
    internal static void SetAvailable(bool up)
    {
        // Repeated reports of the same state are dropped, so AvailabilityChanged fires only on a
        // change.
        if (_available == up) return;
        _available = up;
        AvailabilityChanged?.Invoke(up);
    }

    internal static void Deliver(ScopeSweep s)
    {
        if (s.Centre) RigHz = (s.LoHz + s.HiHz) / 2;
        Sweep?.Invoke(s);
    }

    public static int AmpMaxFor(string? radioName) => IcomModel.For(radioName).AmpMax;

    // ---- memory-channel recall ----
    public static IcomModel Model => IcomModel.For(Caps.Radio);
    /// <summary>The memory channel numbers this radio has.</summary>
    public static int MemFirst => Model.MemFirst;
    public static int MemLast => Model.MemLast;

    // ---- memory banks ----
    internal static event System.Action<int>? BankRequested;
    public static event System.Action<int>? BankChanged;
    /// <summary>
    /// Banks are offered only when the model supports bank select and lists at least one group.
    /// </summary>
    public static bool HasBanks => Model.BankSelect && Model.Groups.Length != 0;
    public static int[] Banks => Model.Groups;
    public static void RequestBank(int bank) => BankRequested?.Invoke(bank);
    internal static void ReportBank(int bank) => BankChanged?.Invoke(bank);

    /// <summary>Bank select: command 08, subcommand A0, the bank as two BCD bytes.</summary>
    internal static byte[] BankFrame(byte to, byte from, int bank) => new byte[]
    {
        0xfe, 0xfe, to, from, 0x08, 0xa0,
        (byte)(bank / 1000 % 10 << 4 | bank / 100 % 10), (byte)(bank / 10 % 10 << 4 | bank % 10), 0xfd,
    };

    internal static event System.Action? VfoRequested;
    internal static event System.Action<int, int>? MemoryRequested;
    /// <summary>Memory mode, channel and name, from the announcements the LAN transport forwards.</summary>
    public static event System.Action<bool, int, string>? MemoryStateChanged;
    public static void RequestVfo() => VfoRequested?.Invoke();
    public static void RequestMemory(int channel, int step = 0) => MemoryRequested?.Invoke(channel, step);

    /// <summary>The CI-V address a radio of this name answers on by default.</summary>
    public static byte DefaultAddress(string radioName) => IcomModel.For(radioName).Address;

    /// <summary>Read of the selected receiver's frequency (CI-V 25 00).</summary>
    internal static byte[] SelectedFreqReadFrame(byte to, byte from)
        => new byte[] { 0xfe, 0xfe, to, from, 0x25, 0x00, 0xfd };

    /// <summary>False when the reply is a selected-frequency read-back, true when the radio answered NG,
    /// null otherwise.</summary>
    public static bool? ModeFromSelectedFreq(byte[] data, byte said)
    {
        // Needs at least 11 bytes echoing 25 00. Anything else counts as an NG reply only when the
        // status byte is 0xfa.
        if (data == null || data.Length < 11 || data[4] != 0x25 || data[5] != 0)
            return said == 0xfa ? true : null;
        return false;
    }

    internal static void ReportMemory(bool inMemory, int channel, string name = "") => MemoryStateChanged?.Invoke(inMemory, channel, name);

    /// <summary>Memory contents read: 1A 00 and the channel as two BCD bytes.</summary>
    internal static byte[] MemoryReadFrame(byte to, byte from, int ch) => new byte[]
    {
        0xfe, 0xfe, to, from, 0x1a, 0x00,
        (byte)(ch / 1000 % 10 << 4 | ch / 100 % 10), (byte)(ch / 10 % 10 << 4 | ch % 10), 0xfd,
    };

    /// <summary>Memory contents read with the group ahead of the channel, in one or two BCD bytes.</summary>
    internal static byte[] MemoryReadFrame(byte to, byte from, int ch, int group, int groupBytes)
    {
        var f = new System.Collections.Generic.List<byte> { 0xfe, 0xfe, to, from, 0x1a, 0x00 };
        // Two group bytes carry thousands and hundreds before the tens and units, the same packing
        // as the channel.
        if (groupBytes == 2) f.Add((byte)(group / 1000 % 10 << 4 | group / 100 % 10));
        if (groupBytes >= 1) f.Add((byte)(group / 10 % 10 << 4 | group % 10));
        f.Add((byte)(ch / 1000 % 10 << 4 | ch / 100 % 10));
        f.Add((byte)(ch / 10 % 10 << 4 | ch % 10));
        f.Add(0xfd);
        return f.ToArray();
    }

    public static int MemNameLength(string radioName) => IcomModel.For(radioName).NameLen;

    /// <summary>The name at the tail of a memory contents reply; empty for a blank channel or any
    /// other frame. Non-printable bytes read as spaces.</summary>
    public static string MemoryName(System.Span<byte> reply, int nameLen, int groupBytes = 0)
    {
        // The shortest acceptable reply is the header, command, subcommand and two channel bytes
        // plus the terminator, with any group bytes added on.
        if (reply.Length < 9 + groupBytes || reply[4] != 0x1a || reply[5] != 0) return "";
        int end = reply[^1] == 0xfd ? reply.Length - 1 : reply.Length;
        int start = 8 + groupBytes;
        var body = reply.Slice(start, end - start);
        // A first byte of 0xff marks a blank channel. The body must also hold more than the name,
        // because the name is its last nameLen bytes.
        if (body.Length == 0 || body[0] == 0xff || body.Length < nameLen + 1) return "";
        var sb = new System.Text.StringBuilder(nameLen);
        foreach (byte b in body.Slice(body.Length - nameLen))
            sb.Append(b < 32 || b >= 127 ? ' ' : (char)b);
        // The trim removes padding, so a name made only of spaces comes back empty.
        return sb.ToString().Trim();
    }

    /// <summary>Wraps a channel number inside the radio's memory range.</summary>
    public static int WrapChannel(int ch)
    {
        int n = MemLast - MemFirst + 1;
        // Adding n before the second modulo keeps negative offsets in range. For example, with
        // channels 1..99, channel 0 wraps to 99 and channel 100 wraps to 1.
        return ((ch - MemFirst) % n + n) % n + MemFirst;
    }

    /// <summary>Memory channel select (CI-V 08): the radio switches to memory mode on it.</summary>
    internal static byte[] MemoryChannelFrame(byte to, byte from, int ch) => new byte[]
    {
        0xfe, 0xfe, to, from, 0x08,                  // select memory channel
        (byte)(ch / 1000 % 10 << 4 | ch / 100 % 10), // channel thousands and hundreds
        (byte)(ch / 10 % 10 << 4 | ch % 10),         // channel tens and units
        0xfd,
    };

    // ---- receive controls ----
    public static event System.Action<RxLevel, int>? LevelRead;
    internal static event System.Action<RxLevel, int>? LevelRequested;
    internal static event System.Action? LevelsReadRequested;
    public static void RequestLevel(RxLevel kind, int value) => LevelRequested?.Invoke(kind, value);
    public static void RequestLevelsRead() => LevelsReadRequested?.Invoke();
    internal static void ReportLevel(RxLevel kind, int value) => LevelRead?.Invoke(kind, value);

    /// <summary>CI-V's BCD for a byte.</summary>
    static int Bcd(byte b) => (b >> 4) * 10 + (b & 0xF);
    /// <summary>
    /// Packs only the last two decimal digits, so 123 becomes 0x23.
    /// </summary>
    static byte ToBcd(int v) => (byte)((v / 10 % 10 << 4) | v % 10);

    /// <summary>The set frame for a receive level: RF gain and squelch as CI-V 14 02/03 with a
    /// four-digit BCD value (0-255), the attenuator as 11, NR as 16 02.</summary>
    internal static byte[] LevelFrame(byte to, byte from, RxLevel kind, int value)
    {
        switch (kind)
        {
            case RxLevel.RfGain or RxLevel.Squelch:
            {
                int v = System.Math.Clamp(value, 0, 255);
                var f = new byte[] { 0xfe, 0xfe, 0, 0, 0x14, 0, 0, 0, 0xfd };
                f[2] = to; f[3] = from; f[5] = (byte)(kind == RxLevel.RfGain ? 0x02 : 0x03);
                // The value is split into hundreds and tens-units, e.g. 255 gives 0x02 then 0x55.
                f[6] = ToBcd(v / 100); f[7] = ToBcd(v % 100);
                return f;
            }
            case RxLevel.Att:
                return new byte[] { 0xfe, 0xfe, to, from, 0x11, ToBcd(System.Math.Clamp(value, 0, 99)), 0xfd };
            default:
                // This covers NR and any other kind, with the value clamped to 0..2 and sent raw
                // rather than as BCD.
                return new byte[] { 0xfe, 0xfe, to, from, 0x16, 0x02, (byte)System.Math.Clamp(value, 0, 2), 0xfd };
        }
    }

    /// <summary>The read frame and the (command, subcommand) its reply must echo; -1 where the
    /// command has no subcommand.</summary>
    internal static (byte[] Frame, byte Cmd, int Sub) LevelReadFrame(byte to, byte from, RxLevel kind)
        => kind switch
        {
            RxLevel.RfGain => (new byte[] { 0xfe, 0xfe, to, from, 0x14, 0x02, 0xfd }, 0x14, 0x02),
            RxLevel.Squelch => (new byte[] { 0xfe, 0xfe, to, from, 0x14, 0x03, 0xfd }, 0x14, 0x03),
            RxLevel.Att => (new byte[] { 0xfe, 0xfe, to, from, 0x11, 0xfd }, 0x11, -1),
            _ => (new byte[] { 0xfe, 0xfe, to, from, 0x16, 0x02, 0xfd }, 0x16, 0x02),
        };

    /// <summary>Reads a level reply off a frame. Null when the frame is not the kind asked for.</summary>
    public static int? LevelValue(System.Span<byte> f, RxLevel kind)
    {
        // The length is counted without a trailing 0xfd, so the checks below work whether or not
        // the terminator is present.
        int n = f.Length > 0 && f[^1] == 0xfd ? f.Length - 1 : f.Length;
        if (n < 5) return null;
        switch (kind)
        {
            case RxLevel.RfGain or RxLevel.Squelch:
                // A reply is eight bytes; its value is read as two BCD bytes, e.g. 02 55 gives
                // 255.
                return n == 8 && f[4] == 0x14 && f[5] == (kind == RxLevel.RfGain ? 0x02 : 0x03)
                    ? Bcd(f[6]) * 100 + Bcd(f[7]) : null;
            case RxLevel.Att:
                return n == 6 && f[4] == 0x11 ? Bcd(f[5]) : null;
            default:
                // This value is a raw byte, not BCD.
                return n == 7 && f[4] == 0x16 && f[5] == 0x02 ? f[6] : null;
        }
    }
}
