using System.Diagnostics;
using System.Text;

namespace ShackAssistant.Helpers.Audio;

/// <summary>
///   The same signal through several decoders with different settings, so
///   the operator reads the one that came out intact instead of retuning
///   while the other station is sending.
///
///   Each lane is its own CwDecoder with its own state. The decoders run
///   on a worker thread so the UI frame does not wait on the filtering.
/// </summary>
public sealed class CwLanes : IDisposable
{
  public enum Kind
  {
    Main,
    Narrow,
    Wide,
    LowSquelch,
    HighSquelch,
    PlainFilter,
    Replay
  }

  public const double NarrowHz = 100, WideHz = 250;
  public const float SquelchStep = 4f;
  public const int ReplaySeconds = 20, ReplayEverySeconds = 5;

  public const int KeepChars = 600, ScoreChars = 300;

  /// <summary>
  ///   A tone change larger than this between two chunks resets the
  ///   lanes: the decoders' state belongs to the old pitch. Smaller
  ///   changes are followed without a reset.
  /// </summary>
  public const double JumpHz = 40;

  public sealed class Lane
  {
    public string Name = "", Tip = "";
    public string Text = "";
    public int Score;
    public bool On = true;

    /// <summary>
    ///   What the lane was actually decoding with — the filter and the
    ///   squelch are the variable under test, and a user comparing lanes
    ///   needs to see which one is which.
    /// </summary>
    public double BandwidthHz;

    public float ThresholdDb;

    /// <summary>The speed the lane's decoder has settled on.</summary>
    public double Wpm;

    public Kind Kind;
    internal CwDecoder Dec;
  }

  private readonly Lane[] _lanes;
  private readonly object _lock = new();
  private readonly Queue<Action> _jobs = new();
  private readonly AutoResetEvent _wake = new(false);
  private readonly Thread? _worker;
  private volatile bool _stop;

  /// <summary>
  ///   Queued jobs dropped because the queue was full. The queue is
  ///   bounded so that a worker which falls behind does not grow memory
  ///   without limit.
  /// </summary>
  public int Dropped { get; private set; }

  private double _tone = 700, _bw = 240;
  private float _thr = 12;

  /// <summary>
  ///   The tone the decoders last ran at. NaN until the first chunk is
  ///   decoded, so the first chunk never counts as a jump.
  /// </summary>
  private double _appliedTone = double.NaN;

  private int _rate = 48000;
  private float[] _ring = [];
  private int _ringAt, _ringFill, _sinceReplay;
  private bool _activity;

  /// <param name="threaded">
  ///   False for tests, which call Feed and Snapshot back to back and
  ///   cannot wait for the worker.
  /// </param>
  public CwLanes(bool threaded = true)
  {
    // Keep Main first and Replay last: AddMain takes _lanes[0] and Decode takes _lanes[^1] by
    // position.
    _lanes =
    [
      new Lane
      {
        Kind = Kind.Main, Name = "Main",
        Tip = "The tuned decoder, for comparison."
      },
      new Lane
      {
        Kind = Kind.Narrow, Name = "Narrow",
        Tip = $"Filter {NarrowHz:0} Hz: for a close neighbour."
      },
      new Lane
      {
        Kind = Kind.Wide, Name = "Wide",
        Tip = $"Filter {WideHz:0} Hz: for fast CW."
      },
      new Lane
      {
        Kind = Kind.LowSquelch, Name = "Low sq",
        Tip = $"Squelch {SquelchStep:0} dB lower: for weak signals."
      },
      new Lane
      {
        Kind = Kind.HighSquelch, Name = "High sq",
        Tip = $"Squelch {SquelchStep:0} dB higher: less noise."
      },
      new Lane
      {
        Kind = Kind.PlainFilter, Name = "Plain",
        Tip = "The filter without its window."
      },
      new Lane
      {
        Kind = Kind.Replay, Name = "Replay",
        Tip = $"The last {ReplaySeconds} s read again every {ReplayEverySeconds} s."
      }
    ];
    // Main and Replay keep no running decoder. Main's text comes from AddMain, and Replay builds a
    // fresh decoder per read. Every loop over Dec therefore has to skip a null.
    foreach (var l in _lanes)
      if (l.Kind is not (Kind.Main or Kind.Replay))
        l.Dec = NewDecoder(l);

    if (threaded)
    {
      _worker = new Thread(Work) { IsBackground = true, Name = "CW lanes",
        Priority = ThreadPriority.BelowNormal };
      _worker.Start();
    }
  }

  private CwDecoder NewDecoder(Lane l)
  {
    var d = new CwDecoder();
    Configure(l, d);
    d.TextDecoded += t => Append(l, t);
    return d;
  }

  private void Configure(Lane l, CwDecoder d)
  {
    d.ToneHz = _tone;
    d.BandwidthHz = l.Kind switch
    {
      Kind.Narrow => NarrowHz,
      Kind.Wide => WideHz,
      _ => _bw
    };
    // Low squelch lets a weaker signal through; high squelch wants more
    // of a margin over the noise before it will key anything.
    d.ThresholdDb = l.Kind switch
    {
      Kind.LowSquelch => Math.Max(1f, _thr - SquelchStep),
      Kind.HighSquelch => _thr + SquelchStep,
      _ => _thr
    };
    d.WindowedFilter = l.Kind != Kind.PlainFilter;
    // Recorded for display. Snapshot replaces these for Main and Replay with the followed values.
    l.BandwidthHz = d.BandwidthHz;
    l.ThresholdDb = d.ThresholdDb;
  }

  /// <summary>
  ///   The settings the lanes follow. They are applied to each decoder
  ///   when the next chunk is decoded.
  /// </summary>
  public void Follow(double toneHz, double bandwidthHz, float thresholdDb)
  {
    lock (_lock)
    {
      _tone = toneHz;
      _bw = bandwidthHz;
      _thr = thresholdDb;
    }
  }

  /// <summary>
  ///   The operator moved the RX dial. The lanes are cleared and the
  ///   buffered audio, if any, is put back through them at the new pitch.
  ///
  ///   Done on the worker, in order with the audio, so the replay is
  ///   never split across the retune. `history` is decoded at `rate`.
  /// </summary>
  public void Retune(double toneHz, float[]? history, int rate) =>
    Run(() =>
    {
      // The tone is set before the history is decoded, so Configure puts every lane at the new
      // pitch for it.
      lock (_lock) _tone = toneHz;
      ResetAll();
      if (history is not null) Decode(history, rate);
    });

  /// <summary>
  ///   The signal under them stopped, so each lane's decoder is told to
  ///   end what it was reading rather than run it into the next signal.
  /// </summary>
  public void Break() =>
    Run(() => { foreach (var l in _lanes) l.Dec?.Break(); });

  /// <summary>
  ///   The Main lane is the decoder that is tuned. Its text is handed in
  ///   from outside rather than decoded here, so it can be compared with
  ///   the other lanes.
  /// </summary>
  public void AddMain(string text, double wpm)
  {
    var m = _lanes[0];
    lock (_lock) m.Wpm = wpm;
    // Not printed: Main is the tuned decoder and its callback is the
    // line, with its own timestamp.
    Append(m, text, notify: false);
  }

  public void SetOn(Kind kind, bool on)
  {
    lock (_lock)
      foreach (var l in _lanes)
        if (l.Kind == kind)
        {
          l.On = on;
          // A lane switched off is blanked, so its stale text does not rank it.
          if (!on) { l.Text = ""; l.Score = 0; }
        }
  }

  /// <summary>
  ///   One audio chunk. The samples are copied synchronously here, so
  ///   the caller may reuse its own buffer.
  /// </summary>
  public void Feed(float[] samples, int rate)
  {
    if (samples.Length == 0) return;

    // Without a worker the chunk is decoded on the caller's thread, and no copy is needed.
    if (_worker is null) { Decode(samples, rate); return; }

    // Copied because the job runs later, on the worker thread.
    var copy = (float[])samples.Clone();
    lock (_jobs)
    {
      // Bounded, and the oldest goes: a lane that far behind is
      // describing audio nobody is listening to any more.
      const int max = 24;
      // The count is checked before the enqueue, so Feed alone keeps the queue at 25 jobs at most.
      if (_jobs.Count > max) { _jobs.Dequeue(); Dropped++; }
      _jobs.Enqueue(() => Decode(copy, rate));
    }
    _wake.Set();
  }

  /// <summary>Runs a job on the decode thread, in order with the audio.</summary>
  private void Run(Action job)
  {
    // No worker in tests, which call Follow/SetOn and read Snapshot
    // back to back.
    if (_worker is null) { job(); return; }
    lock (_jobs) _jobs.Enqueue(job);
    _wake.Set();
  }

  private void Work()
  {
    while (!_stop)
    {
      // The timeout lets the loop see _stop even when no Set arrives.
      _wake.WaitOne(250);
      while (!_stop)
      {
        Action job;
        lock (_jobs)  // lane mutations are serialized with the audio
        {
          if (_jobs.Count == 0) break;
          job = _jobs.Dequeue();
        }
        // A throwing job is logged and dropped, so the worker thread survives it.
        try { job(); }
        catch (Exception ex) { AppLogger.App.Exception("CW lanes", ex); }
      }
    }
  }

  private void ResetAll()
  {
    foreach (var l in _lanes)
    {
      l.Dec?.Reset();
      lock (_lock) { l.Text = ""; l.Score = 0; l.Wpm = 0; }
    }
    // The ring is emptied as well, so the replay never rereads audio from the old pitch.
    _sinceReplay = _ringFill = _ringAt = 0;
    _activity = false;
  }

  private void Decode(float[] s, int rate)
  {
    double tone;
    lock (_lock) tone = _tone;

    // The RX dial jumped. Decoders mid-way through a character at the
    // old pitch are reset rather than walked across by Configure. The
    // absolute difference ignores direction.
    if (!double.IsNaN(_appliedTone) && Math.Abs(tone - _appliedTone) > JumpHz)
      ResetAll();
    // _appliedTone is only read and written here, on the decode thread.
    _appliedTone = tone;

    foreach (var l in _lanes)
    {
      if (l.Dec is null) continue;
      // On is written by SetOn from another thread, so it is read under the lock.
      bool on; lock (_lock) on = l.On;
      if (!on) continue;

      // Configure runs under the lock on every chunk. This is how a Follow call reaches the
      // decoders at the next chunk.
      lock (_lock) Configure(l, l.Dec);
      l.Dec.Process(s, rate);
      // Read after Process, so the estimate includes this chunk.
      lock (_lock) l.Wpm = l.Dec.SteadyWpm;
    }

    // The replay lane keeps a ring of the last ReplaySeconds of audio
    // and rereads it every ReplayEverySeconds, only while it is on.
    var rp = _lanes[^1];
    bool replayOn; lock (_lock) replayOn = rp.On;
    if (!replayOn) return;

    // A change of rate reallocates the ring and forgets its contents, so one window never mixes
    // two sample rates. At 48000 Hz the ring holds 960000 samples.
    if (_rate != rate || _ring.Length != rate * ReplaySeconds)
    {
      _rate = rate;
      _ring = new float[rate * ReplaySeconds];
      _ringFill = _ringAt = 0;
    }
    foreach (float x in s)
    {
      _ring[_ringAt] = x;
      if (++_ringAt == _ring.Length) _ringAt = 0;
    }
    _ringFill = Math.Min(_ring.Length, _ringFill + s.Length);
    _sinceReplay += s.Length;
    // Both tests are needed. Time since the last read must reach 5 s (240000 samples at 48000 Hz),
    // and the ring must hold at least that much, so a fresh ring is not reread from a few chunks.
    if (_sinceReplay >= rate * ReplayEverySeconds && _ringFill >= rate * ReplayEverySeconds)
    {
      _sinceReplay = 0;
      // Nothing decoded since the last read: rereading would only
      // repeat the same reading, which looks like confirmation but is
      // one reading twice.
      if (_activity) ReplayNow(rp);
      // Cleared even when no reread happened, so the next read needs new text from the live lanes.
      _activity = false;
    }
  }

  /// <summary>
  ///   What the tuned ear might make of the last window, read with its
  ///   current settings.
  ///
  ///   A fresh decoder on the same window rather than a marker into the
  ///   running one: the running one carries state the window does not
  ///   contain, so the two would disagree at their first character and
  ///   the comparison would measure that instead of the reading.
  /// </summary>
  private void ReplayNow(Lane rp)
  {
    var d = new CwDecoder();
    lock (_lock) Configure(rp, d);

    // Two passes over the window and only the second is kept: the
    // first settles CwDecoder's speed estimate, so the kept pass does
    // not start cold.
    var warm = new float[_ringFill];
    // Index of the oldest sample still held. For example, with a 960000-sample ring (48000 Hz × 20
    // s) that is full and _ringAt at 100, reading starts at 100 and wraps past the end.
    int at = (_ringAt - _ringFill + _ring.Length) % _ring.Length;
    for (int i = 0; i < warm.Length; i++) warm[i] = _ring[(at + i) % _ring.Length];
    Chunked(d, warm);
    d.Break();                       // do not run one read into the next
    var sb = new StringBuilder();
    // Subscribed only after the warm-up pass, so the first pass's text is thrown away.
    d.TextDecoded += t => sb.Append(t);
    Chunked(d, warm);
    d.Break();
    string fresh = sb.ToString().Trim();

    double tone;
    lock (_lock)
    {
      // The lane keeps the last 600 characters, but ReplayRead below receives the whole reading.
      rp.Text = fresh.Length > KeepChars ? fresh[^KeepChars..] : fresh;
      rp.Score = Score(rp.Text);
      rp.Wpm = d.SteadyWpm;
      // Captured here, not read back in the notification: the line must
      // be stamped with the tone the audio was decoded at, not the tone
      // by the time the UI thread asks.
      tone = _tone;
    }
    // Raised outside the lock, so a subscriber may take its own.
    ReplayRead?.Invoke(rp.Name, fresh, tone, d.SteadyWpm);
  }

  private void Chunked(CwDecoder d, float[] audio)
  {
    // 4800 samples is 0.1 s at 48000 Hz. A 10000-sample window goes in as 4800, 4800 and 400.
    const int chunk = 4800;
    for (int at = 0; at < audio.Length; at += chunk)
    {
      var c = new float[Math.Min(chunk, audio.Length - at)];
      Array.Copy(audio, at, c, 0, c.Length);
      d.Process(c, _rate);
    }
  }

  /// <summary>
  ///   A lane printed something: (lane, text, tone, wpm), stamped with
  ///   the tone and the speed at that moment — not whatever the dial
  ///   says by the time the line is read back.
  /// </summary>
  public System.Action<string, string, double, double>? Printed;

  /// <summary>
  ///   A pass over the replay window has read it: (lane, text read,
  ///   tone, wpm), with the tone and speed that pass used, so the lines
  ///   are stamped with the tone the audio was decoded at.
  /// </summary>
  public System.Action<string, string, double, double>? ReplayRead;

  /// <summary>
  ///   Adds decoded text to a lane and rescores it. With notify false
  ///   (the Main lane) Printed is not raised.
  /// </summary>
  private void Append(Lane l, string text, bool notify = true)
  {
    double t, w;
    lock (_lock)
    {
      l.Text += text;
      if (l.Text.Length > KeepChars)
        l.Text = l.Text[^KeepChars..];
      // At most 600 characters are kept, but only the last 300 are scored.
      l.Score = Score(l.Text.Length <= ScoreChars
        ? l.Text : l.Text[^ScoreChars..]);
      t = _tone;
      // Printed after the lock so a subscriber may take its own.
      w = l.Wpm;
      // Whitespace-only text does not count as something new to reread.
      if (!string.IsNullOrWhiteSpace(text)) _activity = true;
    }
    if (notify) Printed?.Invoke(l.Name, text, t, w);
  }

  /// <summary>A coherent copy for the UI thread. Main and Replay report
  /// the current followed bandwidth and threshold; the other lanes report
  /// what their own decoders were configured with.</summary>
  public IReadOnlyList<Lane> Snapshot()
  {
    lock (_lock)
      return _lanes.Select(l => new Lane
      {
        Kind = l.Kind, Name = l.Name, Tip = l.Tip,
        Text = l.Text, Score = l.Score, Wpm = l.Wpm, On = l.On,
        BandwidthHz = l.Kind is Kind.Main or Kind.Replay ? _bw : l.BandwidthHz,
        ThresholdDb = l.Kind is Kind.Main or Kind.Replay ? _thr : l.ThresholdDb
      }).ToList();
  }

  /// <summary>
  ///   For ranking decoders against each other, not because the
  ///   reading has any meaning: a set that is not Morse scores near
  ///   nothing, which is what sorting needs and not what a character
  ///   count does.
  ///
  ///   Only known words and callsign-shaped tokens count; unresolved
  ///   patterns count against the lane.
  /// </summary>
  public static int Score(string text)
  {
    int n = 0;
    // A null separator splits on any whitespace.
    foreach (string w in text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries))
    {
      if (w.Contains('<'))  // unresolved pattern or wildcard: worth less than a word
      {
        // Each token holding an unresolved pattern costs 3.
        if (CwDecoder.IsUnresolvedSymbol(w)) n -= 3;
        else if (CwDecoder.WithoutUnresolved(w).Length != w.Length) n -= 3;
        continue;
      }
      // Trailing or leading punctuation is not part of the word: "TEST," counts as "TEST" for 4.
      string b = w.ToUpperInvariant().Trim('.', ',', '?', '!', '=', ':', ';');
      // A token made only of punctuation scores nothing either way.
      if (b.Length == 0) continue;
      // A recognised word or a callsign-shaped token scores its length;
      // any other run of letters scores nothing.
      if (CwWordMemory.Standard.Contains(b) ||
          CwCallsign.IsShaped(CwCallsign.TrimEnds(b)))
        n += b.Length;
    }
    return n;
  }

  public void Dispose()
  {
    _stop = true;
    _wake.Set();
    // The wait is bounded at 500 ms; the thread is a background thread, so it does not keep the
    // process alive.
    try { _worker?.Join(500); } catch { }
    _wake.Dispose();
  }
}
