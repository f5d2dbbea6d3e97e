/*
 * Queues text and keys it as RTTY on a background sender thread, either as AFSK tones through a
 * waveOut player or by setting a serial control line. Enqueue starts the thread when none runs.
 * The thread raises PTT, then pulls keying elements through NextBit, which refills _bits from
 * Produce by encoding queued characters into start, data and stop elements counted in 48 kHz
 * samples. When elements run out or Abort is called, the thread drops PTT and restarts if more
 * text arrived.
 */
using System.Diagnostics;

namespace ShackAssistant.Helpers.Audio;

/// <summary>Keys FSK one character at a time, over audio or a serial line.</summary>
public sealed class RttyKeyer : ITextKeyer, IDisposable
{
    public double MarkHz { get; set; } = 2125;
    public double ShiftHz { get; set; } = 170;
    public double Baud { get; set; } = 45.45;
    public int Bits { get; set; } = 5;
    public double StopBits { get; set; } = 1.5;
    public double Volume { get; set; } = 0.5;

    public string KeyPort { get; set; } = "";
    public RttyKeyOutput Output { get; set; } = RttyKeyOutput.AfskAudio;
    public int DeviceIndex { get; set; } = -1;
    public bool InvertFsk { get; set; }

    public bool Reverse { get; set; }
    /// <summary>
    /// Length of a MARK element queued right after PTT rises; 120 ms is 5760 samples.
    /// </summary>
    public int PttLeadMs { get; set; } = 120;
    public int LeadMs { get; set; } = 500;
    /// <summary>
    /// Produce adds 100 ms MARK fillers after the last character until their total reaches this, so
    /// 300 and 250 both give three fillers.
    /// </summary>
    public int PttHangMs { get; set; } = 300;

    /// <summary>Keeps sending the character set's idle code while nothing is queued, until
    /// <see cref="Abort"/>.</summary>
    public bool KeepKeyed { get; set; }

    public Action<bool>? Ptt { get; set; }

    /// <summary>Raised as each character's first bit goes out, from the sender thread.</summary>
    public event Action<char>? CharSent;
    public event Action? Finished;
    public event Action<string>? Failed;

    /// <summary>
    /// Guards _chars, _bits and _sender between callers and the sender thread.
    /// </summary>
    private readonly object _lock = new();
    private readonly Queue<char> _chars = new();
    private readonly Queue<Bit> _bits = new();
    private IRttyCodec _codec = RttyCodec.For(5);
    private int _codecBits = 5;
    /// <summary>
    /// Set when the audio run should end, by Fill, Abort or a player failure; RunAfsk waits on it.
    /// </summary>
    private readonly ManualResetEventSlim _done = new(false);
    private Thread? _sender;

    /// <summary>One keying element. <paramref name="Ch"/> is '\0' except on the start bit of a
    /// character; <paramref name="Idle"/> marks filler frames sent while nothing is queued.</summary>
    private readonly record struct Bit(bool Mark, int Samples, char Ch, bool Idle = false);

    public bool IsSending => _sender is not null;
    public int PendingCount { get { lock (_lock) return _chars.Count; } }
    /// <summary>True once no queued character has bits left to send.</summary>
    public bool Drained { get { lock (_lock) { if (_chars.Count > 0 || (_hasCur && !_cur.Idle) || _bits.Any(b => !b.Idle)) return false; return true; } } }

    /// <summary>Peak output level of the audio, for display.</summary>
    public double OutputPeak { get; private set; }

    public void Enqueue(string text)
    {
        if (string.IsNullOrEmpty(text)) return;
        lock (_lock) foreach (char c in text) _chars.Enqueue(c);
        StartIfIdle();
    }

    public void Start() => StartIfIdle();

    public void ClearPending() { lock (_lock) _chars.Clear(); }

    public void Abort()
    {
        // Clearing queued text first means Run's finally block finds nothing to restart for; _done
        // then wakes RunAfsk.
        ClearPending();
        _abort = true;
        _done.Set();
    }

    private volatile bool _abort;
    private Bit _cur;
    private int _curPos;
    private bool _hasCur;
    /// <summary>
    /// Carried across elements so the tone changes frequency without a phase jump.
    /// </summary>
    private double _phase;
    private double _markUsed, _spaceUsed;
    private double _idleMs;
    private bool _started;
    private int _peakAt;
    private int _rampIn;

    private void StartIfIdle()
    {
        lock (_lock)
        {
            // Only one sender thread runs at a time; text enqueued meanwhile is picked up by it or
            // by the restart in Run.
            if (_sender is not null) return;
            _abort = false;
            _done.Reset();
            _bits.Clear();
            _hasCur = false;
            _curPos = 0;
            _phase = 0;
            _idleMs = 0;
            _started = false;
            _markUsed = Reverse ? MarkHz + ShiftHz : MarkHz;
            _spaceUsed = Reverse ? MarkHz : MarkHz + ShiftHz;
            if (Bits != _codecBits) { _codecBits = Bits; _codec = RttyCodec.For(Bits); }
            _codec.ResetEncoder();
            Array.Clear(_peakRing);
            _peakAt = 0;
            OutputPeak = 0;
            _sender = new Thread(Run) { IsBackground = true, Name = "ShackAssistant RTTY keyer" };
            _sender.Start();
        }
    }

    /// <summary>
    /// At 45.45 baud this is 1056 samples, and a 1.5 stop bit becomes 1584.
    /// </summary>
    private int SamplesPerBit => Math.Max(1, (int)Math.Round(48000 / Math.Max(1, Baud)));
    private static int Samples(double ms) => Math.Max(1, (int)Math.Round(ms * 48000 / 1000));

    /// <summary>
    /// Adds one character's frames, an idle frame or a hang filler to _bits; false ends the run.
    /// </summary>
    private bool Produce()
    {
        if (_abort) return false;
        lock (_lock)
        {
            if (_chars.Count == 0)
            {
                if (KeepKeyed)
                {
                    Begin();
                    Frame(_codec.IdleCode, '\0', idle: true);
                    return true;
                }
                // The hang limit applies only once Begin has run, so before the first character
                // MARK fillers continue until text arrives or Abort is called.
                if (_started && _idleMs >= PttHangMs) return false;
                _bits.Enqueue(new Bit(true, Samples(100), '\0', false));
                _idleMs += 100;
                return true;
            }
            char c = _chars.Dequeue();
            var codes = _codec.EncodeOne(c);
            // A character the codec cannot encode is skipped; returning true lets NextBit call
            // Produce again.
            if (codes.Count == 0) return true;
            Begin();
            _idleMs = 0;
            bool first = true;
            // Only the first code carries the character, so CharSent fires once even when
            // EncodeOne returns several codes.
            foreach (byte code in codes) { Frame(code, first ? c : '\0'); first = false; }
            return true;
        }
    }

    /// <summary>Queues the PTT lead and the lead-in mark before the first character.</summary>
    private void Begin()
    {
        if (_started) return;
        // PTT lead and lead-in are both MARK; with defaults they total 620 ms, or 29760 samples.
        _bits.Enqueue(new Bit(true, Samples(PttLeadMs), '\0'));
        if (LeadMs > 0) _bits.Enqueue(new Bit(true, Samples(LeadMs), '\0'));
        _started = true;
    }

    private void Frame(byte code, char tag, bool idle = false)
    {
        int spb = SamplesPerBit;
        _bits.Enqueue(new Bit(false, spb, tag, idle)); // start
        for (int b = 0; b < Bits; b++)
            _bits.Enqueue(new Bit(((code >> b) & 1) != 0, spb, '\0', idle)); // LSB first
        _bits.Enqueue(new Bit(true, (int)Math.Round(spb * StopBits), '\0', idle));
    }

    private bool NextBit()
    {
        char announce;
        lock (_lock)
        {
            // Produce can return true without queuing anything, as for a skipped character, so
            // this loops until an element exists.
            while (_bits.Count == 0)
                if (!Produce()) return false;
            _cur = _bits.Dequeue();
            _curPos = 0;
            _hasCur = true;
            announce = _cur.Ch;
        }
        if (announce != '\0') CharSent?.Invoke(announce);
        return true;
    }

    private void Run()
    {
        try
        {
            Ptt?.Invoke(true);
            if (Output == RttyKeyOutput.AfskAudio) RunAfsk();
            else RunSerial();
        }
        catch (Exception ex) { AppLogger.App.Exception("RTTY keyer", ex); Failed?.Invoke(ex.Message); }
        finally
        {
            Ptt?.Invoke(false);
            bool again;
            // Decided under Enqueue's lock: text that found _sender still set is sent by this
            // restart.
            lock (_lock) { _sender = null; again = _chars.Count > 0 && !_abort; }
            Finished?.Invoke();
            if (again) StartIfIdle();
        }
    }

    private void RunAfsk()
    {
        string? failure = null;
        using var player = new WaveOutPlayer(DeviceIndex, 48000, 40);
        // A player failure ends the run the same way Abort does, and the message is reported after
        // playback stops.
        player.Failed += m => { failure = m; _abort = true; _done.Set(); };
        player.Start(Fill);
        _done.Wait();
        Thread.Sleep(220); // let the final stop bit finish leaving the buffers
        player.Stop();
        if (failure != null) Failed?.Invoke(failure);
    }

    /// <summary>waveOut callback; fades in over 5 ms at the start of the transmission.</summary>
    private int Fill(short[] buffer, int count)
    {
        int rate = 48000, ramp = Math.Max(1, 5 * rate / 1000);
        double vol = Math.Clamp(Volume, 0, 1);
        for (int i = 0; i < count; i++)
        {
            // Returning fewer than count samples marks the end of the run; RenderSamples stops on
            // the first short block.
            if (_abort) { _done.Set(); return i; }
            if (!_hasCur && !NextBit()) { _done.Set(); return i; }

            double gain = 1.0;
            if (_rampIn < ramp) gain = 0.5 * (1 - Math.Cos(Math.PI * _rampIn++ / ramp));

            double hz = _cur.Mark ? _markUsed : _spaceUsed;
            _phase += 2 * Math.PI * hz / rate;
            if (_phase > 2 * Math.PI) _phase -= 2 * Math.PI;
            buffer[i] = (short)(Math.Sin(_phase) * gain * vol * 30000);

            if (++_curPos >= _cur.Samples) _hasCur = false;
        }
        double peak = 0;
        for (int i = 0; i < count; i++) peak = Math.Max(peak, Math.Abs(buffer[i]) / 32768.0);
        // The peak is reported a few buffers late, to line up with what is actually playing.
        double lastWindow = _peakRing[_peakAt];
        _peakRing[_peakAt] = peak;
        _peakAt = (_peakAt + 1) % _peakRing.Length;
        // Rises at once to a higher level and otherwise decays toward it: from 0.8 with a window
        // of 0.4 it becomes 0.7.
        OutputPeak = lastWindow > OutputPeak ? lastWindow : OutputPeak * 0.75 + lastWindow * 0.25;
        return count;
    }

    private readonly double[] _peakRing = new double[4];

    /// <summary>Renders the audio for <paramref name="text"/> without opening a playback device.</summary>
    public short[] RenderSamples(string text)
    {
        if (string.IsNullOrEmpty(text)) return Array.Empty<short>();
        lock (_lock)
        {
            _chars.Clear();
            foreach (char c in text) _chars.Enqueue(c);
        }
        _abort = false;
        _done.Reset();
        lock (_lock) _bits.Clear();
        _hasCur = false;
        _curPos = 0;
        _phase = 0;
        _rampIn = 0;
        _idleMs = 0;
        _started = false;
        _markUsed = Reverse ? MarkHz + ShiftHz : MarkHz;
        _spaceUsed = Reverse ? MarkHz : MarkHz + ShiftHz;
        if (Bits != _codecBits) { _codecBits = Bits; _codec = RttyCodec.For(Bits); }
        _codec.ResetEncoder();

        var result = new List<short>(48000 * 8);
        var block = new short[4096];
        int n;
        do
        {
            n = Fill(block, block.Length);
            for (int i = 0; i < n; i++) result.Add(block[i]);
        } while (n >= block.Length);
        return result.ToArray();
    }

    private void RunSerial()
    {
        SerialLines line = SerialLines.Acquire(KeyPort);
        bool onRts = Output == RttyKeyOutput.RtsFsk;
        using var fast = new PreciseTimer.Period();
        try
        {
            var clock = Stopwatch.StartNew();
            double elapsed = 0;
            line.SetLine(onRts, InvertFsk);
            while (!_abort)
            {
                if (!_hasCur && !NextBit()) break;
                // The level is false for MARK and true for SPACE, and InvertFsk swaps both.
                line.SetLine(onRts, _cur.Mark == InvertFsk);
                // Targets are cumulative from one stopwatch, so a late wake does not shift later
                // elements; a 1056-sample bit adds 22 ms.
                elapsed += _cur.Samples * 1000.0 / 48000.0;
                _hasCur = false;
                WaitUntil(clock, elapsed);
            }
        }
        finally
        {
            // Returns the line to MARK; an error here is ignored so the port is still released.
            try { line.SetLine(onRts, InvertFsk); } catch { }
            SerialLines.Release(line);
        }
    }

    /// <summary>Sleep-then-spin down to a Stopwatch target: clock-driven, not sample-driven.</summary>
    private void WaitUntil(Stopwatch clock, double targetMs)
        => PreciseTimer.WaitUntil(clock, targetMs, () => _abort);

    public void Dispose()
    {
        Abort();
        // Waits at most 1.5 s for the sender thread before disposing the event it may still wait
        // on.
        _sender?.Join(1500);
        _done.Dispose();
    }
}
