/*
 * Turns queued text into Morse keying on a background sender thread. Characters wait in a queue
 * under a lock; Produce expands each into timed key-down and key-up elements, and NextElement
 * hands them out one at a time. Each element then goes either through the waveOut callback as a
 * click-free tone, or to a serial line held for the element's length. PTT is raised when the
 * thread starts and dropped when it ends. If characters were queued after the thread stopped, and
 * it was not aborted, it starts again. RenderSamples runs the same audio path into an array
 * instead of a device.
 */
using System.Diagnostics;

namespace ShackAssistant.Helpers.Audio;

/// <summary>Keys Morse one character at a time: a tone on the sound card, or a serial port's DTR or RTS line.</summary>
public sealed class CwKeyer : ITextKeyer, IDisposable
{
    /// <summary>Each sendable character and its dot-dash pattern.</summary>
    public static IReadOnlyDictionary<char, string> Morse { get; } =
        CwDecoder.Characters().GroupBy(kv => kv.Key).ToDictionary(g => g.Key, g => g.First().Value);

    public int Wpm { get; set; } = 20;
    public double ToneHz { get; set; } = 700;
    public double Volume { get; set; } = 0.5;
    public CwKeyOutput Output { get; set; } = CwKeyOutput.AfskAudio;
    public string KeyPort { get; set; } = "";
    public int DeviceIndex { get; set; } = -1;
    public int PttLeadMs { get; set; } = 50;
    public int PttHangMs { get; set; } = 300;
    public Action<bool>? Ptt { get; set; }

    /// <summary>Raised as each character's first element goes out, from the sender thread.</summary>
    public event Action<char>? CharSent;
    public event Action? Finished;
    public event Action<string>? Failed;

    /// <summary>
    /// Element lengths are counted in samples at this rate, and the serial path uses the same rate
    /// to convert them to milliseconds.
    /// </summary>
    private const int Rate = 48000;
    private readonly object _lock = new();
    private readonly Queue<char> _chars = new();
    private readonly Queue<Element> _elements = new();
    private readonly ManualResetEventSlim _done = new(false);
    private Thread? _sender;
    private volatile bool _abort;
    /// <summary>
    /// _cur is the element being played and _curPos counts its samples so far. _hasCur false means
    /// the next element must be fetched. _edge is the ramp position, from 0 (silent) to 1 (full
    /// tone).
    /// </summary>
    private Element _cur;
    private int _curPos;
    private bool _hasCur, _started;
    private double _idleMs, _phase, _edge;
    /// <summary>
    /// Holds the last four buffer peaks, so each peak is reported four buffers after it was
    /// written.
    /// </summary>
    private readonly double[] _peakRing = new double[4];
    private int _peakAt;

    /// <summary>One keying element: key down or up for so many samples; <paramref name="Ch"/> on a character's first.</summary>
    private readonly record struct Element(bool On, int Samples, char Ch);

    public bool IsSending => _sender is not null;
    public int PendingCount { get { lock (_lock) return _chars.Count; } }
    /// <summary>
    /// Counts only pending key-down elements, so the trailing key-up and hang-time elements still
    /// count as drained.
    /// </summary>
    public bool Drained { get { lock (_lock) return _chars.Count == 0 && !(_hasCur && _cur.On) && !_elements.Any(e => e.On); } }
    public double OutputPeak { get; private set; }

    public void Enqueue(string text)
    {
        if (string.IsNullOrEmpty(text)) return;
        // The sender thread dequeues in Produce, so enqueuing takes the same lock.
        lock (_lock) foreach (char c in text) _chars.Enqueue(c);
        StartIfIdle();
    }

    public void Start() => StartIfIdle();

    public void ClearPending() { lock (_lock) _chars.Clear(); }

    public void Abort()
    {
        ClearPending();
        // Fill and the serial loop stop on this flag, and setting _done releases the wait in
        // RunAudio.
        _abort = true;
        _done.Set();
    }

    private void Prepare()
    {
        _abort = false;
        _done.Reset();
        _elements.Clear();
        _hasCur = _started = false;
        _curPos = 0;
        _phase = _edge = _idleMs = 0;
        Array.Clear(_peakRing);
        OutputPeak = 0;
    }

    private void StartIfIdle()
    {
        lock (_lock)
        {
            // Only one sender thread runs at a time; text added while it runs is picked up by
            // Produce.
            if (_sender is not null) return;
            Prepare();
            _sender = new Thread(Run) { IsBackground = true, Name = "ShackAssistant CW keyer" };
            _sender.Start();
        }
    }

    /// <summary>
    /// One unit is 1.2 s divided by WPM, with WPM clamped to 5–60. For example, 20 WPM gives 48000
    /// × 1.2 / 20 = 2880 samples (60 ms). The result is never under one sample.
    /// </summary>
    private int Units(double n) => Math.Max(1, (int)Math.Round(n * Rate * 1.2 / Math.Clamp(Wpm, 5, 60)));
    private static int Samples(double ms) => Math.Max(1, (int)Math.Round(ms * Rate / 1000));

    /// <summary>Queues the next character's elements; false ends the transmission.</summary>
    private bool Produce()
    {
        if (_abort) return false;
        if (_chars.Count == 0)
        {
            // Key up in 50 ms pieces until the PTT hang time has passed.
            if (!_started || _idleMs >= PttHangMs) return false;
            _elements.Enqueue(new Element(false, Samples(50), '\0'));
            _idleMs += 50;
            return true;
        }
        // Upper case, because the Morse table holds capital letters.
        char c = char.ToUpperInvariant(_chars.Dequeue());
        if (!_started)
        {
            // The first character is preceded by key-up for PttLeadMs (at least 1 ms) after PTT
            // goes on.
            _elements.Enqueue(new Element(false, Samples(Math.Max(1, PttLeadMs)), '\0'));
            _started = true;
        }
        // Hang time is measured from the last character sent.
        _idleMs = 0;
        // Every letter ends with a three-unit gap; a space adds four more for the seven of a word gap.
        if (c == ' ') { _elements.Enqueue(new Element(false, Units(4), '\0')); return true; }
        // A character with no pattern queues nothing and adds no gap.
        if (!Morse.TryGetValue(c, out var code)) return true;
        for (int i = 0; i < code.Length; i++)
        {
            // For example, 'A' (".-") gives on 1 unit tagged 'A', off 1 unit, on 3 units, then off
            // 3 units as the letter gap.
            _elements.Enqueue(new Element(true, Units(code[i] == '-' ? 3 : 1), i == 0 ? c : '\0'));
            _elements.Enqueue(new Element(false, Units(i == code.Length - 1 ? 3 : 1), '\0'));
        }
        return true;
    }

    private bool NextElement()
    {
        char announce;
        lock (_lock)
        {
            // Produce can return true having queued nothing, for an unknown character, so keep
            // asking until an element arrives or the transmission ends.
            while (_elements.Count == 0)
                if (!Produce()) return false;
            _cur = _elements.Dequeue();
            _curPos = 0;
            _hasCur = true;
            announce = _cur.Ch;
        }
        // Raised outside the lock, so a handler that enqueues more text does not run while the
        // lock is held.
        if (announce != '\0') CharSent?.Invoke(announce);
        return true;
    }

    private void Run()
    {
        try
        {
            Ptt?.Invoke(true);
            if (Output == CwKeyOutput.AfskAudio) RunAudio();
            else RunSerial();
        }
        catch (Exception ex) { AppLogger.App.Exception("CW keyer", ex); Failed?.Invoke(ex.Message); }
        finally
        {
            Ptt?.Invoke(false);
            bool again;
            // Text enqueued after Produce last saw an empty queue would otherwise wait for the
            // next Enqueue call.
            lock (_lock) { _sender = null; again = _chars.Count > 0 && !_abort; }
            Finished?.Invoke();
            if (again) StartIfIdle();
        }
    }

    private void RunAudio()
    {
        string? failure = null;
        using var player = new WaveOutPlayer(DeviceIndex, Rate, 40);
        // A device failure stops the keying the same way Abort does; the message is passed on
        // after playback stops.
        player.Failed += m => { failure = m; _abort = true; _done.Set(); };
        player.Start(Fill);
        _done.Wait();
        Thread.Sleep(220); // let the last element leave the buffers
        player.Stop();
        if (failure != null) Failed?.Invoke(failure);
    }

    /// <summary>waveOut callback: the tone keyed with 5 ms raised-cosine edges, so the keying makes no clicks.</summary>
    private int Fill(short[] buffer, int count)
    {
        double ramp = 5 * Rate / 1000.0, vol = Math.Clamp(Volume, 0, 1);
        for (int i = 0; i < count; i++)
        {
            if (_abort || (!_hasCur && !NextElement())) { _done.Set(); return i; }
            // The ramp covers 240 samples (5 ms) in each direction, and the cosine turns it into a
            // smooth gain curve.
            _edge = Math.Clamp(_edge + (_cur.On ? 1 : -1) / ramp, 0, 1);
            double gain = 0.5 * (1 - Math.Cos(Math.PI * _edge));
            _phase += 2 * Math.PI * ToneHz / Rate;
            if (_phase > 2 * Math.PI) _phase -= 2 * Math.PI;
            // The 30000 scale keeps the peak just under the short range.
            buffer[i] = (short)(Math.Sin(_phase) * gain * vol * 30000);
            if (++_curPos >= _cur.Samples) _hasCur = false;
        }
        double peak = 0;
        for (int i = 0; i < count; i++) peak = Math.Max(peak, Math.Abs(buffer[i]) / 32768.0);
        // reported a few buffers late, to line up with what is playing
        double lastWindow = _peakRing[_peakAt];
        _peakRing[_peakAt] = peak;
        _peakAt = (_peakAt + 1) % _peakRing.Length;
        // A louder peak is shown at once; a quieter one is approached by a quarter each buffer.
        OutputPeak = lastWindow > OutputPeak ? lastWindow : OutputPeak * 0.75 + lastWindow * 0.25;
        return count;
    }

    /// <summary>Renders the audio for <paramref name="text"/> without opening a playback device.</summary>
    public short[] RenderSamples(string text)
    {
        if (string.IsNullOrEmpty(text)) return Array.Empty<short>();
        lock (_lock)
        {
            _chars.Clear();
            foreach (char c in text) _chars.Enqueue(c);
            // Prepare runs after the new text is queued, so the output has the lead gap, the
            // characters and the hang time.
            Prepare();
        }
        var result = new List<short>(Rate * 8);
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
        bool onRts = Output == CwKeyOutput.RtsKey;
        using var fast = new PreciseTimer.Period();
        try
        {
            var clock = Stopwatch.StartNew();
            double elapsed = 0;
            // The line starts released, and each element then sets it on or off before waiting for
            // the element's deadline.
            line.SetLine(onRts, false);
            while (!_abort)
            {
                if (!_hasCur && !NextElement()) break;
                line.SetLine(onRts, _cur.On);
                // deadlines add up from the start, so one late wake-up is caught up on the next
                elapsed += _cur.Samples * 1000.0 / Rate;
                _hasCur = false;
                PreciseTimer.WaitUntil(clock, elapsed, () => _abort);
            }
        }
        finally
        {
            // The line is released even after a failure, and errors from doing so are ignored so
            // the port can still be given back.
            try { line.SetLine(onRts, false); } catch { }
            SerialLines.Release(line);
        }
    }

    public void Dispose()
    {
        Abort();
        // Waits at most 1.5 s for the sender thread before the event it waits on is disposed.
        _sender?.Join(1500);
        _done.Dispose();
    }
}
