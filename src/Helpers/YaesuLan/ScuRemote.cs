/*
 * Bridges the app's Icom-style scope and rig-control events to a Yaesu FTDX10 spoken to in CAT
 * text through a LAN bridge. The constructor configures the scope statics and subscribes the
 * handlers, and Dispose undoes both. Each write goes out with Tell and is followed by a delayed
 * Ask whose answer callback reports the radio's real value back through IcomLanControl or
 * IcomLanScope. Scope packets enter through OnScope: the sweep edges are decoded from the packet's
 * own block when it is plausible, and otherwise estimated from the operating frequency and the
 * last span read. The span index, raw scope mode and last mode are shared between these answer
 * callbacks and the packet path, and a meter polling loop runs only while meters are wanted.
 */
using ShackAssistant.Helpers.IcomLan;

namespace ShackAssistant.Helpers.YaesuLan;

/// <summary>
/// Drives the FTDX10's scope, RX levels and rig settings over CAT through the LAN bridge.
///
/// SPAN. SS05 takes a half-span index; the real edges come back in the scope block at 3030..3049.
/// LEVELS. Every change is followed by a read back; values the radio keeps as percentages (0-100)
/// are scaled to the dialog's 0-255.
/// MODE+DATA: ours is mode<<8 plus a data flag, the radio's is MD0n with the data variants as
/// separate mode digits.
/// </summary>
internal sealed class ScuRemote : IDisposable
{
    /// <summary>
    /// Tell sends a command without waiting for an answer; Ask sends one and passes the answer text
    /// to its callback, where every value read from the radio is handled.
    /// </summary>
    private readonly YaesuLanBridge _b;
    private volatile bool _disposed;
    /// <summary>
    /// Index into HalfSpans. It is written by SS05 answers, by OnSpan and by each decoded scope
    /// block; the default 7 is a 100 kHz half-span.
    /// </summary>
    private volatile int _span = 7;
    /// <summary>
    /// A 0/1 flag flipped with Interlocked.Exchange, so the packet layout is logged once only.
    /// </summary>
    private int _loggedLayout;
    /// <summary>
    /// Low edge of the estimated CURSOR/FIX window; -1 means no window yet, and it is reset in
    /// CENTER mode and on every mode change.
    /// </summary>
    private long _cursorLo = -1;
    /// <summary>
    /// The half-span the estimated window was built for, so a span change rebuilds the window.
    /// </summary>
    private long _cursorHalf;
    /// <summary>
    /// Tick count of the last fallback re-read of span and mode, used to space those re-reads at
    /// least 2 s apart.
    /// </summary>
    private long _lastRead;
    /// <summary>
    /// Set by the first valid SS06 answer; until then the meta dump is held back so it is not
    /// tagged with the default mode.
    /// </summary>
    private volatile bool _modeKnown;
    /// <summary>
    /// The scope mode the last meta dump was written for; -1 means none yet.
    /// </summary>
    private int _metaLoggedFor = -1;
    private string _lastMeta = "";
    /// <summary>
    /// Counts distinct block states logged; LogMetaChange stops at 60.
    /// </summary>
    private int _metaChanges;
    /// <summary>
    /// Holds the last SS06 digit read (0..0xB); ModeOf turns it into 0, 1 or 2.
    /// </summary>
    private volatile int _ssRaw = 3; // CENTER by default; the mode changes what everything means
    /// <summary>
    /// The Icom mode number from the last MD0 answer; a Data change rebuilds the MD0 command around
    /// it.
    /// </summary>
    private volatile int _mode = 1;

    // The FTDX10's half-widths, indexed by the SS05 digit.
    internal static readonly long[] HalfSpans =
        [500, 1000, 2500, 5000, 10000, 25000, 50000, 100000, 250000, 500000];

    /// <summary>
    /// Bins is the shortest packet accepted. The first Hidden bins are dropped and the next Shown
    /// are delivered, so bins 821..849 are not drawn.
    /// </summary>
    internal const int Bins = 850, Hidden = 29, Shown = 792;
    /// <summary>
    /// Offsets of the one-byte span/mode field and the big-endian 32-bit frequencies. MetaLeft + 4
    /// = 3050 is the least length for decoding them.
    /// </summary>
    internal const int MetaSpanMode = 3030, MetaCentre = 3034, MetaVfo = 3038, MetaShown = 3042, MetaLeft = 3046;

    /// <summary>
    /// Handlers are subscribed before the scope is marked available, then span and mode are read
    /// once. Meters already wanted are started by hand, because no change event would arrive for
    /// them.
    /// </summary>
    public ScuRemote(YaesuLanBridge bridge, ScuConfig cfg)
    {
        _b = bridge;
        // The copy replaces only AttDb, so the attenuator steps offered are 0, 6, 12 and 18 dB.
        IcomLanScope.Caps = RxCaps.For("FTDX10") with { AttDb = AttDb };  // the FTDX10's own RA0 steps
        IcomLanScope.FullSpanNames = true;
        // Offering exactly HalfSpans lets OnSpan find the requested half-width with an exact
        // IndexOf.
        IcomLanScope.SetSpans(HalfSpans);
        IcomLanScope.SpanRequested += OnSpan;
        IcomLanScope.FrequencyRequested += OnFrequency;
        IcomLanScope.LevelRequested += OnLevel;
        IcomLanScope.LevelsReadRequested += OnLevelsRead;
        IcomLanControl.Requested += OnSetting;
        IcomLanControl.ReadRequested += OnSettingsRead;
        IcomLanControl.MetersWantedChanged += OnMetersWanted;
        IcomLanScope.SetAvailable(true);
        ReadSpan();
        ReadScopeMode();
        if (IcomLanControl.MetersWanted) OnMetersWanted(true);
    }

    /// <summary>
    /// The settings this driver can read back. OnSettingsRead drops any requested setting not in
    /// this list.
    /// </summary>
    internal static readonly RigSetting[] Handled =
    [
        RigSetting.Mode,
        RigSetting.Data,
        RigSetting.Vfo,
        RigSetting.Agc,
        RigSetting.Nb,
        RigSetting.Nr,
        RigSetting.AutoNotch,
        RigSetting.ManualNotch,
        RigSetting.AfGain,
        RigSetting.RfPower,
        RigSetting.MicGain,
        RigSetting.ModInput,
        RigSetting.DataModInput,
        RigSetting.AccModLevel,
        RigSetting.UsbModLevel,
        RigSetting.Split,
        RigSetting.Tuner,
        RigSetting.Rit,
        RigSetting.Xit,
        RigSetting.RitFreq,
        RigSetting.Roofing,
        RigSetting.ScopeFixed,
        RigSetting.OtherFreq
    ];

    /// <summary>Tunes the selected VFO from the scope.</summary>
    private void OnFrequency(long hz) => _b.Tell($"{(_b.VfoB ? "FB" : "FA")}{hz:D9};");

    /// <summary>The SS06 value for a scope mode; values from 3 up keep their slot.</summary>
    internal static int RawFor(int mode, int raw) =>
        raw < 3 ? Math.Clamp(mode, 0, 2) : 3 + Math.Clamp(mode, 0, 2) * 3 + (raw - 3) % 3;

    /// <summary>
    /// The visible sweep from a raw scope packet: the first 29 bins are skipped.
    /// </summary>
    internal static byte[] Visible(byte[] body)
    {
        // Example: bin 29 with raw value 40 becomes row[0] = 215.
        byte[] row = new byte[Shown];
        // inverted so the panadapter reads spectrum-style, loudest bright
        for (var k = 0; k < Shown; k++) row[k] = (byte)(255 - body[Hidden + k]);
        return row;
    }

    // SS06 value to scope mode: 0 CENTER, 1 CURSOR, 2 FIX; values from 3 up come in groups of three.
    internal static int ModeOf(int raw) => raw < 3 ? raw : (raw - 3) / 3;

    // Attenuator steps in dB, indexed by the RA0 digit.
    internal static readonly int[] AttDb = [0, 6, 12, 18];

    /// <summary>IF answer: clarifier offset, RIT on, XIT on.</summary>
    internal static (int, bool, bool)? Clarifier(string m)
    {
        // The answer needs at least 22 characters, a sign at index 14, four offset digits at
        // 15..18 and RIT/XIT flags at 19 and 20. Anything else gives null.
        if (m.Length < 22 || !m.StartsWith("IF", StringComparison.Ordinal) || m[14] is not ('+' or '-')
            || !int.TryParse(m.AsSpan(15, 4), out var ofs)) return null;
        // Example: '-' then "0250", then '1' and '0', gives (-250, true, false).
        return ((m[14] == '-' ? -ofs : ofs), m[19] == '1', m[20] == '1');
    }

    /// <summary>RM answer for meter <paramref name="n"/>: the reading, 0-255.</summary>
    internal static int? Meter(string m, char n) =>
        m.Length >= 7 && m[0] == 'R' && m[1] == 'M' && m[2] == n && int.TryParse(m.AsSpan(3, 3), out var v)
            ? Math.Clamp(v, 0, 255) : null;

    /// <summary>
    /// Handles each scope packet. The block's mode is checked before the meta dump, so a mode
    /// change is dumped under its new mode in the same frame that shows it.
    /// </summary>
    public void OnScope(byte[] body)
    {
        // Packets shorter than Bins are dropped, as are all packets after Dispose.
        if (_disposed || body.Length < Bins) return;
        if (Interlocked.Exchange(ref _loggedLayout, 1) == 0)
        {
            // The hex length is capped with Math.Min, since an 850-byte packet has only six bytes
            // from 844 on.
            AppLogger.Hamlib.Info($"SCU-LAN10 scope: {body.Length}-byte packets; bytes 844..859: " +
                                  Convert.ToHexString(body, 844, Math.Min(16, body.Length - 844)));
        }
        // Starts from the last SS06 answer; a valid block can override it below.
        var activeMode = ModeOf(_ssRaw);
        LogMetaChange(body);
        // Decoded here (the block layout is measured): the delivery trusts only these numbers now.
        var win = RangeOf(body);
        if (win is { } w)
        {
            // A decoded block is more recent than any SS05 answer, so its span index wins.
            _span = w.Span;
            // The block names the mode, so a change is known within the frame that shows it.
            if (w.Mode != activeMode)
            {
                // Reported at once from the block, then confirmed with SS06, which also refreshes
                // _ssRaw for the next SetScopeMode.
                IcomLanControl.Report(RigSetting.ScopeFixed, w.Mode);
                ReadScopeMode();                       // confirm what the answer said
                activeMode = w.Mode;
            }
        }
        // The meta block is dumped once per mode, and only after SS06 has answered at least once.
        if (_metaLoggedFor != activeMode && Volatile.Read(in _modeKnown))
        {
            _metaLoggedFor = activeMode;
            LogMeta(body, activeMode);
        }
        // State above is kept current even when nobody is drawing the scope; only delivery is
        // skipped.
        if (!IcomLanScope.Wanted) return;
        var sweep = Visible(body);
        if (win is { } c)
        {
            // Edges come straight from RangeOf. The Fix flag it gives is true only for the CENTER
            // encoding.
            IcomLanScope.Deliver(new ScopeSweep(sweep, c.Lo, c.Hi, 255, false, c.Fix, null));
            return;
        }
        // No usable block: the edges are estimated from the VFO and the last span read.
        var readNow = Environment.TickCount64;
        // Fallback only: span and mode are re-asked at most once every 2000 ms while no usable
        // block arrives.
        if (readNow - Interlocked.Read(ref _lastRead) > 2000)
        {
            Interlocked.Exchange(ref _lastRead, readNow);
            ReadSpan();
            ReadScopeMode();
        }
        var op = _b.OperatingHz;
        // With no operating frequency known yet, no edges can be estimated and the frame is
        // dropped.
        if (op <= 0) return;
        var body2 = Visible(body);
        // The index is clamped so a bad _span can't index past HalfSpans.
        var half = HalfSpans[Math.Clamp(_span, 0, HalfSpans.Length - 1)];
        if (activeMode == 0)                            // CENTER: the buffer is the span centered on it
        {
            _cursorLo = -1;
            IcomLanScope.Deliver(new ScopeSweep(body2, op - half, op + half, 255, false, true, null));
            return;
        }
        // The estimated window is kept still while the VFO stays inside it and the span is
        // unchanged. Example: half 50000 and op 14,200,000 give 14,150,000..14,250,000; tuning to
        // 14,260,000 rebuilds it as 14,210,000..14,310,000.
        if (_cursorLo < 0 || _cursorHalf != half || op < _cursorLo || op > _cursorLo + 2 * half)
        {
            _cursorLo = op - half;
            _cursorHalf = half;
        }
        IcomLanScope.Deliver(new ScopeSweep(body2, _cursorLo, _cursorLo + 2 * half, 255, false, false,
            (activeMode == 1 ? "CURSOR" : "FIX") + ": edges estimated - the radio does not report them"));
    }

    /// <summary>Logs each distinct state of the scope block the band edges come out of, at most 60 times.</summary>
    private void LogMetaChange(byte[] body)
    {
        // Reads four bytes at 'at' as one big-endian unsigned 32-bit value.
        long Be(int at) => ((long)body[at] << 24) | ((long)body[at + 1] << 16) | ((long)body[at + 2] << 8) | body[at + 3];
        // Packets too short to hold the block are skipped, and logging ends after 60 distinct
        // states.
        if (body.Length < MetaLeft + 4 || _metaChanges >= 60) return;
        var now = $"byte {body[MetaSpanMode]:X2}, filter centre {Be(MetaCentre)}, vfo {Be(MetaVfo)}, " +
                  $"shown centre {Be(MetaShown)}, left {Be(MetaLeft)}";
        // Only changes are logged, so a steady block costs one log line.
        if (now == _lastMeta) return;
        _lastMeta = now; _metaChanges++;
        AppLogger.Hamlib.Info("SCU-LAN10 scope block changed: " + now);
    }

    // The byte at 3030: span index in the low nibble, 0 (CENTER), 4 (CURSOR) or 8 (FIX) in the high
    // one. CENTER names the shown centre, the other modes the left edge.
    internal static (long Lo, long Hi, bool Fix, int Span, int Mode)? RangeOf(byte[] body)
    {
        // Same big-endian reader as in LogMetaChange.
        long Be(int at) => ((long)body[at] << 24) | ((long)body[at + 1] << 16) | ((long)body[at + 2] << 8) | body[at + 3];
        if (body.Length < MetaLeft + 4) return null;
        var b = body[MetaSpanMode];
        var sp = b & 0x0F;
        var mode = b >> 4;
        // Example: byte 0x46 is span index 6 (half 50000) in CURSOR mode; 0x0A gives index 10,
        // which is out of range, so the result is null.
        if (sp >= HalfSpans.Length || mode is not (0 or 4 or 8)) return null;
        var half = HalfSpans[sp];
        if (mode == 0)
        {
            var ctr = Be(MetaShown);
            // CENTER: the shown centre plus and minus the half-span. A value outside 30 kHz..470
            // MHz gives null, so OnScope falls back to its estimate.
            return ctr is > 30_000 and < 470_000_000 ? (ctr - half, ctr + half, true, sp, 0) : null;
        }
        var left = Be(MetaLeft);
        // The other modes give the left edge, and the window is two half-spans wide. mode / 4
        // turns 4 and 8 into 1 (CURSOR) and 2 (FIX), the same numbering ModeOf uses.
        return left is > 30_000 and < 470_000_000 ? (left, left + 2 * half, false, sp, mode / 4) : null;
    }

    private void ReadScopeMode()
    {
        _b.Ask("SS06;", m =>
        {
            // The answer must be "SS06" followed by one hex digit; other answers leave the state
            // untouched.
            if (m.Length < 5 || !m.StartsWith("SS06", StringComparison.Ordinal) || !char.IsAsciiHexDigit(m[4])) return;
            var raw = Convert.ToInt32(m[4].ToString(), 16);
            // Digits above 0xB are ignored, since ModeOf maps only 0..0xB onto modes 0..2.
            if (raw > 0xB) return;
            _ssRaw = raw;
            _modeKnown = true;
            IcomLanControl.Report(RigSetting.ScopeFixed, ModeOf(raw));
        });
    }

    /// <summary>
    /// Diagnostic dump: every offset in 0x0B54..0x0C3F whose four bytes, read either big- or
    /// little-endian, fall in 1.7..470 MHz, then the whole range as hex.
    /// </summary>
    private void LogMeta(byte[] body, int mode)
    {
        if (body.Length < 0xC40) return;
        var window = new List<string>();
        // p + 4 <= 0xC40 keeps every four-byte read inside the checked length.
        for (var p = 0x0B54; p + 4 <= 0xC40; p++)
        {
            long be = ((long)body[p] << 24) | ((long)body[p + 1] << 16) | ((long)body[p + 2] << 8) | body[p + 3];
            long le = ((long)body[p + 3] << 24) | ((long)body[p + 2] << 16) | ((long)body[p + 1] << 8) | body[p];
            if (be is >= 1_700_000 and <= 470_000_000) window.Add($"{p:X4}BE={be}");
            if (le is >= 1_700_000 and <= 470_000_000) window.Add($"{p:X4}LE={le}");
        }
        AppLogger.Hamlib.Info($"SCU-LAN10 scope meta, mode {(mode == 0 ? "CENTER" : mode == 1 ? "CURSOR" : "FIX")} " +
                              $"(SS06 {_ssRaw:X}), " +
                              $"VFO {_b.OperatingHz}, span index {_span}: frequencies " +
                              $"{string.Join(" ", window)}; " +
                              $"block {Convert.ToHexString(body, 0x0B54, 0xC40 - 0x0B54)}");
    }

    private void ReadSpan()
    {
        _b.Ask("SS05;", m =>
        {
            // A hex digit above 9 is clamped to 9, the widest half-span.
            if (m.Length >= 5 && m.StartsWith("SS05", StringComparison.Ordinal) && char.IsAsciiHexDigit(m[4]))
                _span = Math.Clamp(Convert.ToInt32(m[4].ToString(), 16), 0, HalfSpans.Length - 1);
        });
    }

    /// <summary>
    /// RawFor keeps the slot of the current raw value. Example: mode 2 with _ssRaw 5 sends 3 + 6 +
    /// 2 = 11, "SS06B0000;"; with _ssRaw 1 it sends "SS0620000;".
    /// </summary>
    private void SetScopeMode(int mode)
    {
        if (_disposed) return;
        _b.Tell($"SS06{RawFor(mode, _ssRaw):X}0000;");
        // The old estimated window belongs to the old mode, so the next estimate starts from the
        // VFO again.
        _cursorLo = -1;                                 // window moves on mode change
        // read back once the radio has settled
        Task.Delay(300).ContinueWith(_ => { if (!_disposed) ReadScopeMode(); });
    }

    /// <summary>
    /// Only half-widths exactly in HalfSpans are sent. Example: 25000 is index 5, "SS0550000;".
    /// _span is set at once and corrected by the read 300 ms later.
    /// </summary>
    private void OnSpan(long half)
    {
        var i = Array.IndexOf(HalfSpans, half);
        if (i < 0 || _disposed) return;
        _b.Tell($"SS05{i}0000;");
        _span = i;
        Task.Delay(300).ContinueWith(_ => { if (!_disposed) ReadSpan(); });
    }

    private void OnLevel(RxLevel kind, int value)
    {
        if (_disposed) return;
        switch (kind)
        {
            case RxLevel.RfGain:
                _b.Tell($"RG0{Math.Clamp(value, 0, 255):000};");          // the dialog's range, linear
                break;
            case RxLevel.Squelch:
                // Scaled from 0-255 to 0-100. Example: 128 becomes round(50.2) = 50, "SQ0050;".
                _b.Tell($"SQ0{Math.Clamp((int)Math.Round(value * 100d / 255), 0, 100):000};");
                break;
            case RxLevel.Att:                                 // dialog in dB, the command in steps
                // Only exact dB steps (0, 6, 12 or 18) send a command; any other value sends
                // nothing, but the read-back below still runs and resets the dialog.
                var step = Array.IndexOf(AttDb, value);
                if (step >= 0) _b.Tell($"RA0{step};");
                break;
            case RxLevel.Preamp:                              // dialog 0/1/2, the command's own 0..2
                _b.Tell($"PA0{Math.Clamp(value, 0, 2)};");
                break;
        }
        // Every change, even one that sent nothing, is read back 250 ms later so the dialog shows
        // the radio's value.
        Task.Delay(250).ContinueWith(_ => { if (!_disposed) Read(kind); });
    }

    private void OnLevelsRead()
    {
        // All four reads go out at once; each answer is reported independently.
        foreach (var k in (RxLevel[]) [RxLevel.RfGain, RxLevel.Squelch, RxLevel.Att, RxLevel.Preamp])
            Read(k);
    }

    /// <summary>
    /// Asks the radio for one level and reports it in the dialog's units. An answer that fails Num
    /// is dropped.
    /// </summary>
    private void Read(RxLevel kind)
    {
        switch (kind)
        {
            case RxLevel.RfGain:
                _b.Ask("RG0;", m =>
                {
                    if (Num(m, "RG0") is { } v) IcomLanScope.ReportLevel(RxLevel.RfGain, v);
                });
                break;
            case RxLevel.Squelch:
                _b.Ask("SQ0;", m =>
                {
                    if (Num(m, "SQ0") is { } v)
                        IcomLanScope.ReportLevel(RxLevel.Squelch, (int)Math.Round(v * 255d / 100));
                });
                break;
            case RxLevel.Att:
                _b.Ask("RA0;", m =>
                {
                    // The RA0 digit is turned back into dB through AttDb; digits past the table
                    // are dropped.
                    if (Num(m, "RA0") is { } v && v >= 0 && v < AttDb.Length)
                        IcomLanScope.ReportLevel(RxLevel.Att, AttDb[v]);
                });
                break;
            case RxLevel.Preamp:
                _b.Ask("PA0;", m =>
                {
                    if (Num(m, "PA0") is { } v) IcomLanScope.ReportLevel(RxLevel.Preamp, v);
                });
                break;
        }
    }

    /// <summary>Yaesu mode digit to the Icom mode the rest of the app speaks and its data flag; null if unknown.</summary>
    internal static (int Mode, bool Data)? FromYaesuMode(char c) => c switch
    {
        '1' => (0, false), '2' => (1, false), '3' => (3, false), '4' => (5, false), // LSB,USB,CW,FM
        '5' => (2, false), '6' => (4, false),
        '7' => (7, false),
        '8' => (0, true), '9' => (8, false),
        'A' => (5, true), 'B' => (5, false),
        'C' => (1, true), 'D' => (2, false),
        'E' => (18, false),
        'F' => (5, true),
        _ => null
    };

    /// <summary>
    /// Inverse of FromYaesuMode. Where several digits share a meaning, one is chosen ('4' for (5,
    /// false), 'A' for (5, true)). For modes 2, 3, 4, 7 and 8 the data flag is ignored, and
    /// unmapped pairs give null, so nothing is sent.
    /// </summary>
    internal static char? ToYaesuMode(int mode, bool data) => (mode, data) switch
    {
        (0, false) => '1', (0, true) => '8', (1, false) => '2', (1, true) => 'C',
        (3, _) => '3', (5, false) => '4', (5, true) => 'A', (2, _) => '5',
        (4, _) => '6', (7, _) => '7', (8, _) => '9',
        (18 or 19, _) => 'E', _ => null
    };

    /// <summary>
    /// The three menu commands (source, input, level), as two sets chosen by the data flag;
    /// ModInput/DataModInput and the two level settings pick a set here.
    /// </summary>
    internal static (string Src, string ModInput, string Level) Menus(bool data) =>
        data ? ("EX010415", "EX010416", "EX010417") : ("EX010113", "EX010114", "EX010115");

    /// <summary>
    /// Each handled setting is written, then read back 250 ms later through Later(s). ScopeFixed
    /// and unknown settings return early and skip that read.
    /// </summary>
    private void OnSetting(RigSetting s, int value)
    {
        if (_disposed) return;
        switch (s)
        {
            case RigSetting.Mode:
                // The mode sits in the upper byte. The data flag is sent as off here, so a mode
                // change clears data.
                if (ToYaesuMode(value >> 8, false) is { } mc) _b.Tell($"MD0{mc};");
                Later(RigSetting.Mode);
                break;
            case RigSetting.Data:
                // Data keeps the last-read mode and sets data only where DataAllowed says so.
                // Example: _mode 1 with value 0x100 sends "MD0C;".
                if (ToYaesuMode(_mode, (value >> 8) != 0 && IcomLanControl.DataAllowed(_mode)) is { } md) _b.Tell($"MD0{md};");
                Later(RigSetting.Mode);
                break;
            case RigSetting.Vfo:
                // 0 and 1 select a VFO, 0xA0 and 0xB0 send AB and SV, and other values send
                // nothing. The other VFO's frequency and the mode are read back too, since all
                // three can change.
                if (value switch { 0 => "VS0;", 1 => "VS1;", 0xA0 => "AB;", 0xB0 => "SV;", _ => null } is { } vf) _b.Tell(vf);
                Later(RigSetting.Vfo, RigSetting.OtherFreq, RigSetting.Mode);
                break;
            case RigSetting.Agc:        // 1 FAST, 2 MID, 3 SLOW
                _b.Tell($"GT0{Math.Clamp(value, 1, 3)};");
                break;
            case RigSetting.Nb:
                _b.Tell($"NB0{(value != 0 ? 1 : 0)};");
                break;
            case RigSetting.Nr:
                _b.Tell($"NR0{(value != 0 ? 1 : 0)};");
                break;
            case RigSetting.AutoNotch:
                _b.Tell($"BC0{(value != 0 ? 1 : 0)};");
                break;
            case RigSetting.ManualNotch:
                _b.Tell($"BP00{(value != 0 ? 1 : 0):000};");
                break;
            case RigSetting.AfGain:     // dialog 0..255, radio 000..255
                _b.Tell($"AG0{Math.Clamp(value, 0, 255):000};");
                break;
            case RigSetting.RfPower:    // 5..100 W
                // Scaled from 0-255 to percent and held to 5..100. Example: 128 sends "PC050;",
                // and 0 sends "PC005;".
                _b.Tell($"PC{Math.Clamp((int)Math.Round(value * 100d / 255), 5, 100):000};");
                break;
            case RigSetting.MicGain:    // 0..100%
                _b.Tell($"MG{Pct(value):000};");
                break;
            case RigSetting.Split:
                _b.Tell($"ST{(value != 0 ? 1 : 0)};");
                break;
            case RigSetting.Tuner:
                _b.Tell($"AC00{(value != 0 ? 1 : 0)};");
                break;
            case RigSetting.ModInput:
            case RigSetting.DataModInput:
            {
                // The menu set is chosen by which of the two settings arrived; the level item is
                // not used here.
                var (src, rear, _) = Menus(s == RigSetting.DataModInput);
                var v = Math.Clamp(value, 0, 2);
                _b.Tell($"{src}{(v != 0 ? 1 : 0)};");
                // Value 0 turns the source off; 1 and 2 turn it on and select menu value 0 or 1.
                // Reading back reverses this.
                if (v > 0) _b.Tell($"{rear}{v - 1};");
                break;
            }
            case RigSetting.Rit:
                _b.Tell($"RT{(value != 0 ? 1 : 0)};");
                break;
            case RigSetting.Xit:
                _b.Tell($"XT{(value != 0 ? 1 : 0)};");
                break;
            case RigSetting.RitFreq:    // clear, then RU/RD<nnnn> away from zero
            {
                // The offset is cleared first so it is set absolutely. Example: -250 sends "RC;"
                // then "RD0250;", and 0 only clears it.
                var v = Math.Clamp(value, -9990, 9990);
                _b.Tell("RC;");
                if (v != 0) _b.Tell($"{(v > 0 ? "RU" : "RD")}{Math.Abs(v):0000};");
                break;
            }
            case RigSetting.Roofing:    // 1..5
                // Values outside 1..5 send nothing, but the read-back still runs.
                if (value is >= 1 and <= 5) _b.Tell($"RF0{value};");
                break;
            case RigSetting.ScopeFixed:
                SetScopeMode(value);
                return;                 // no guard read: the mode answer confirms it
            case RigSetting.AccModLevel:  // dialog 0-255, radio 0-100
                // The dialog's 0-255 is sent as a three-digit percentage, the same as MicGain.
                _b.Tell($"{Menus(false).Level}{Pct(value):000};");
                break;
            case RigSetting.UsbModLevel:
                _b.Tell($"{Menus(true).Level}{Pct(value):000};");
                break;
            // Settings this driver does not write get no read-back either.
            default: return;
        }
        Later(s);
    }

    /// <summary>
    /// 0-255 to 0-100: 255 gives 100, and 128 gives 50.
    /// </summary>
    private static int Pct(int v255) => Math.Clamp((int)Math.Round(v255 * 100d / 255), 0, 100);
    /// <summary>
    /// 0-100 to 0-255 after clamping: 50 gives 128, with 127.5 rounded to even, so 128 written and
    /// read back stays 128.
    /// </summary>
    private static int From100(int v) => (int)Math.Round(Math.Clamp(v, 0, 100) * 255d / 100);

    /// <summary>
    /// Read-backs wait 250 ms for the radio to settle, and are dropped if the driver was disposed
    /// meanwhile.
    /// </summary>
    private void Later(params RigSetting[] what)
    {
        Task.Delay(250).ContinueWith(_ =>
        {
            if (_disposed) return;
            foreach (var s in what) ReadSetting(s);
        });
    }

    /// <summary>
    /// null means every handled setting. The reads run on a background task 25 ms apart and stop
    /// once disposed.
    /// </summary>
    private void OnSettingsRead(RigSetting[]? only)
    {
        if (_disposed) return;
        // Only what this driver answers CAT for.
        var list = (only ?? Handled).Where(s => Array.IndexOf(Handled, s) >= 0).ToArray();
        _ = Task.Run(async () =>
        {
            foreach (var s in list)
            {
                if (_disposed) return;
                ReadSetting(s);
                await Task.Delay(25).ConfigureAwait(false);
            }
        }
        );
    }

    /// <summary>
    /// Asks for one setting and reports the answer under that setting. Mode/Data and the three
    /// clarifier settings report all their siblings from a single answer.
    /// </summary>
    private void ReadSetting(RigSetting s)
    {
        switch (s)
        {
            case RigSetting.Mode:
            case RigSetting.Data:
                _b.Ask("MD0;", m =>
                {
                    // The mode digit is at index 3; upper-casing lets 'a'..'f' match. Both results
                    // are packed as value << 8 | 0x01.
                    if (m.Length >= 5 && FromYaesuMode(char.ToUpperInvariant(m[3])) is { } r)
                    {
                        _mode = r.Mode;
                        IcomLanControl.Report(RigSetting.Mode, (r.Mode << 8) | 0x01);
                        IcomLanControl.Report(RigSetting.Data, ((r.Data ? 1 : 0) << 8) | 0x01);
                    }
                });
                break;
            case RigSetting.Vfo:
                _b.Ask("VS;", m =>
                {
                    if (Num(m, "VS") is { } v && v is 0 or 1) IcomLanControl.Report(RigSetting.Vfo, v);
                });
                break;
            case RigSetting.OtherFreq:
                // The inactive VFO: FB while A is in use, FA while B is. Example: "FB014074000;"
                // reports 1407400, the frequency divided by 10.
                var other = _b.VfoB ? "FA" : "FB";          // other = not active
                _b.Ask($"{other};", m =>
                {
                    if (m.Length > 3 && m.StartsWith(other, StringComparison.Ordinal) && long.TryParse(m.AsSpan(2, m.Length - 3), out var hz) && hz > 0)
                        IcomLanControl.Report(RigSetting.OtherFreq, (int)(hz / 10));
                });
                break;
            case RigSetting.Agc:
                // GT0 answers above 3 are shifted down by 3 (4→1, 5→2, 6→3), so they fit the
                // dialog's 1..3.
                Num2("GT0;", "GT0", v => v > 3 ? v - 3 : v);
                break;
            case RigSetting.Nb:
                Num01("NB0;", "NB0");
                break;
            case RigSetting.Nr:
                Num01("NR0;", "NR0");
                break;
            case RigSetting.AutoNotch:
                Num01("BC0;", "BC0");
                break;
            case RigSetting.ManualNotch:
                Num01("BP00;", "BP00");
                break;
            case RigSetting.Split:
                Num01("ST;", "ST");
                break;
            case RigSetting.Tuner:
                Num01("AC;", "AC");
                break;
            case RigSetting.AfGain:
                Num2("AG0;", "AG0", v => Math.Clamp(v, 0, 255));
                break;
            case RigSetting.RfPower:
                Num2("PC;", "PC", From100); // 5-100 W
                break;
            case RigSetting.MicGain:
                Num2("MG;", "MG", From100);
                break;
            case RigSetting.ModInput:
            case RigSetting.DataModInput:
            {
                var (src, rear, _) = Menus(s == RigSetting.DataModInput);
                _b.Ask($"{src};", m =>
                {
                    if (Num(m, src) is not { } on) return;
                    // The rear-input menu is asked only when the source is on, so it is a second,
                    // chained query.
                    if (on == 0) { IcomLanControl.Report(s, 0); return; }   // OFF reads regardless of the input
                    _b.Ask($"{rear};", r =>
                    {
                        // Menu value 1 reports 2, and any other value reports 1, matching how
                        // OnSetting writes them.
                        if (Num(r, rear) is { } which) IcomLanControl.Report(s, which == 1 ? 2 : 1);
                    });
                });
                break;
            }
            case RigSetting.Rit:
            case RigSetting.Xit:
            case RigSetting.RitFreq:
                _b.Ask("IF;", m =>   // RIT on, XIT on, offset
                {
                    // Any valid IF answer refreshes offset, RIT and XIT together, whichever of the
                    // three was asked for.
                    if (Clarifier(m) is not var (ofs, rit, xit)) return;
                    IcomLanControl.Report(RigSetting.RitFreq, ofs);
                    IcomLanControl.Report(RigSetting.Rit, rit ? 1 : 0);
                    IcomLanControl.Report(RigSetting.Xit, xit ? 1 : 0);
                });
                break;
            case RigSetting.ScopeFixed:
                ReadScopeMode();
                break;
            case RigSetting.Roofing:
                _b.Ask("RF0;", m =>
                {
                    // Only a five-character answer is taken; digits 6 and up are shifted down by 5
                    // onto the 1..5 range the dialog writes.
                    if (m.Length == 5 && m.StartsWith("RF0", StringComparison.Ordinal) && char.IsAsciiHexDigit(m[3]))
                    { var r = Convert.ToInt32(m[3].ToString(), 16); IcomLanControl.Report(RigSetting.Roofing, r >= 6 ? r - 5 : r); }
                });
                break;
            case RigSetting.AccModLevel:
                Num2(Menus(false).Level + ";", Menus(false).Level, From100);
                break;
            case RigSetting.UsbModLevel:
                Num2(Menus(true).Level + ";", Menus(true).Level, From100);
                break;
        }

        // The local helpers capture s, so each answer is reported under the setting that was asked
        // for.
        void Num01(string cat, string prefix) =>
            _b.Ask(cat, m => { if (Num(m, prefix) is { } v) IcomLanControl.Report(s, v != 0 ? 1 : 0); });

        // scale turns the radio's number into the dialog's value before it is reported.
        void Num2(string cat, string prefix, Func<int, int> scale) =>
            _b.Ask(cat, m => { if (Num(m, prefix) is { } v) IcomLanControl.Report(s, scale(v)); });
    }

    /// <summary>Meters polled every 250 ms; never asked for while they are not being charted.</summary>
    private CancellationTokenSource? _meters;
    /// <summary>
    /// Cancelling the old loop before starting a new one keeps at most one poll loop running.
    /// </summary>
    private void OnMetersWanted(bool on)
    {
        _meters?.Cancel(); _meters = null;
        if (!on || _disposed) return;
        var cts = new CancellationTokenSource();
        _meters = cts;
        _ = Task.Run(async () =>
        {
            var round = 0;
            // Each round asks for S, power, ALC and SWR, and answers come in through their
            // callbacks while the loop sleeps.
            while (!cts.IsCancellationRequested && !_disposed)
            {
                _b.Ask("SM0;", m => { if (Num(m, "SM0") is { } a) IcomLanControl.ReportMeter(RigMeter.S, Math.Clamp(a, 0, 255)); });
                _b.Ask("RM5;", m => { if (Meter(m, '5') is { } a) IcomLanControl.ReportMeter(RigMeter.Po, a); });
                _b.Ask("RM4;", m => { if (Meter(m, '4') is { } a) IcomLanControl.ReportMeter(RigMeter.Alc, a); });
                _b.Ask("RM6;", m => { if (Meter(m, '6') is { } a) IcomLanControl.ReportMeter(RigMeter.Swr, a); });
                // Compression, Id and Vd are asked every third round, about every 750 ms.
                if ((++round) % 3 == 0)          // the slower meters every third round
                {
                    _b.Ask("RM3;", m => { if (Meter(m, '3') is { } a) IcomLanControl.ReportMeter(RigMeter.Comp, a); });
                    _b.Ask("RM7;", m => { if (Meter(m, '7') is { } a) IcomLanControl.ReportMeter(RigMeter.Id, a); });
                    _b.Ask("RM8;", m => { if (Meter(m, '8') is { } a) IcomLanControl.ReportMeter(RigMeter.Vd, a); });
                }
                // Cancelling the token ends the wait at once and leaves the loop.
                try { await Task.Delay(250, cts.Token).ConfigureAwait(false); } catch (OperationCanceledException) { break; }
            }
        }
        );
    }

    /// <summary>
    /// Needs the exact prefix, a trailing ';' and an integer between them. Example: "RG0128;" with
    /// "RG0" gives 128, and "BP00001;" with "BP00" gives 1; anything else gives null.
    /// </summary>
    internal static int? Num(string answer, string prefix) =>
        answer.StartsWith(prefix, StringComparison.Ordinal) && answer.EndsWith(';') && int.TryParse(answer.AsSpan(prefix.Length, answer.Length - prefix.Length - 1), out var v) ? v : null;

    /// <summary>
    /// The flag is set first so pending delayed reads, setting reads and the meter loop stop. A
    /// second call returns at once. Scope spans and full span names go back to the Icom defaults.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        IcomLanScope.SpanRequested -= OnSpan;
        IcomLanScope.FrequencyRequested -= OnFrequency;
        IcomLanScope.LevelRequested -= OnLevel;
        IcomLanScope.LevelsReadRequested -= OnLevelsRead;
        IcomLanControl.Requested -= OnSetting;
        IcomLanControl.ReadRequested -= OnSettingsRead;
        IcomLanControl.MetersWantedChanged -= OnMetersWanted;
        _meters?.Cancel();
        IcomLanScope.SetAvailable(false);
        IcomLanScope.FullSpanNames = false;
        IcomLanScope.SetSpans(IcomLanScope.IcomSpans);
    }
}
