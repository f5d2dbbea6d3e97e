namespace ShackAssistant.Helpers.Audio;

/// <summary>
/// Decides when the history scroller should move, from the position of the output that is
/// actually playing rather than from the audio as it arrives from the capture.
/// </summary>
public sealed class ColumnPacer
{
    /// <summary>How far output trails the capture, in samples.</summary>
    public long Lag { get; set; } = 6144;
    public int SampleRate { get; }

    /// <summary>Capture samples per column.</summary>
    public int Step { get; set; }

    public ColumnPacer(int sampleRate, int columnsPerSecond)
    {
        SampleRate = sampleRate;
        Step = Math.Max(1, sampleRate / Math.Max(1, columnsPerSecond));
    }

    /// <summary>Not a number until the play position has been set from the capture.</summary>
    private double _play = double.NaN;
    private double _lastT;
    private long _next;

    public void Reset() => _play = double.NaN;

    /// <summary>Fills <paramref name="ends"/> with the seam position of each column that should
    /// end within this interval, ascending, and returns how many there are.</summary>
    public int Advance(long total, double seconds, List<long> ends)
    {
        ends.Clear();
        // Lag is subtracted from the capture total, so the frame is where playback should be now;
        // it can go negative early on.
        double frame = total - Lag;
        // A jump of more than one second of samples, or no position yet, resyncs instead of racing
        // the scroller to catch up.
        if (double.IsNaN(_play) || Math.Abs(frame - _play) > SampleRate)
        {
            _play = frame;
            _next = (long)Math.Ceiling(frame);
            _lastT = seconds;
            return 0;
        }

        var dt = Math.Max(0, seconds - _lastT);
        _lastT = seconds;
        _play += dt * SampleRate;
        // Clock advance alone drifts; pulling 2% of the gap toward the capture-derived frame each
        // call keeps it locked without visible jerks.
        _play += (frame - _play) * 0.02;
        if (_play > total) _play = total;
        // At most 60 columns per call, so a long stall cannot flood one interval; the rest come
        // out on later calls.
        while (_next <= _play && ends.Count < 60)
        {
            ends.Add(_next);
            _next += Step;
        }
        return ends.Count;
    }
}
