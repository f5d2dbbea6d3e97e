using ShackAssistant.Helpers;

namespace ShackAssistant.Forms;

/// <summary>
/// The callsigns heard in the CW decodes: the main decoder, the parallel lanes and the skimmer all
/// hand their text in, per lane; each callsign found there is kept with its tone, speed, the dial it
/// was heard on, and when. A call read twice counts as confirmed. Written from the audio side and
/// read by the window, so every member locks.
/// </summary>
public sealed class CwHeard
{
    public sealed record Entry(string Call, double Hz, double Wpm, string Lane, long DialHz, DateTime First, DateTime Last, int Count)
    {
        public bool Confirmed => Count >= 2;
    }

    private readonly object _lock = new();
    private readonly Dictionary<string, string> _text = new();
    private readonly Dictionary<string, Entry> _calls = new(StringComparer.OrdinalIgnoreCase);
    private const int KeepChars = 200;

    /// <summary>Whether a callsign's prefix is a real one (the prefix table), to score finds.</summary>
    public Func<string, bool>? KnownPrefix { get; set; }
    /// <summary>The rig's dial, 0 when unknown.</summary>
    public Func<long>? DialHz { get; set; }

    /// <summary>New text decoded on a lane.</summary>
    public void Add(string lane, string text, double hz, double wpm)
    {
        lock (_lock)
        {
            _text.TryGetValue(lane, out var had);
            string now = (had ?? "") + text;
            if (now.Length > KeepChars) now = now[^KeepChars..];
            _text[lane] = now;
            Take(lane, now, hz, wpm);
        }
    }

    /// <summary>The whole current text of a lane, as a replay or the skimmer reads it.</summary>
    public void Snapshot(string lane, string text, double hz, double wpm)
    {
        lock (_lock)
        {
            // The same text again adds nothing.
            if (_text.TryGetValue(lane, out var had) && had == text) return;
            _text[lane] = text;
            Take(lane, text, hz, wpm);
        }
    }

    /// <summary>The lane moved to another signal: what it held belongs to the old one.</summary>
    public void Break(string lane) { lock (_lock) _text.Remove(lane); }

    public IReadOnlyList<Entry> Entries(TimeSpan maxAge)
    {
        DateTime since = DateTime.UtcNow - maxAge;
        lock (_lock) return _calls.Values.Where(e => e.Last >= since).OrderByDescending(e => e.Last).ToList();
    }

    private void Take(string lane, string text, double hz, double wpm)
    {
        var (call, score) = CwCallsign.Find(text, KnownPrefix);
        if (call.Length == 0 || score <= 0) return;
        DateTime now = DateTime.UtcNow;
        long dial = 0;
        try { dial = DialHz?.Invoke() ?? 0; } catch { }
        // Read twice means twice in the lane's text, or in two lanes.
        int times = 0;
        for (int at = text.IndexOf(call, StringComparison.OrdinalIgnoreCase); at >= 0;
             at = text.IndexOf(call, at + call.Length, StringComparison.OrdinalIgnoreCase)) times++;
        _calls.TryGetValue(call, out var e);
        int count = Math.Max(e?.Count ?? 0, Math.Max(1, times));
        if (e is not null && e.Lane != lane) count = Math.Max(count, 2);
        _calls[call] = new Entry(call, hz, wpm, lane, dial, e?.First ?? now, now, count);
    }
}
