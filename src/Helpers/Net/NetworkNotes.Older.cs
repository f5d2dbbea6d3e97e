namespace ShackAssistant.Helpers.Net;

/// <summary>
/// What the mesh tells you, kept past the toast that only lives a few
/// seconds. A spot, a QSO logged at the club station, a station coming or
/// going: all of it arrives as a small popup, and this keeps it so you can
/// find out later what happened. Deliberately not a database.
/// </summary>
public sealed class NetworkNotes
{
    public sealed record Note(DateTime AtUtc, string Text, bool Loud)
    {
        public string When => AtUtc.ToLocalTime().ToString("HH:mm:ss");
    }

    /// <summary>
    /// How many notes are kept. Older ones fall off the top.
    /// </summary>
    public const int Keep = 500;

    private readonly object _gate = new();
    private readonly List<Note> _notes = new();
    private int _unreadLoud;

    /// <summary>Loud notes arrived since the history was last marked read.</summary>
    public int UnreadLoud { get { lock (_gate) return _unreadLoud; } }

    public void MarkRead()
    {
        bool moved;
        // Reset inside the lock, but raise Changed outside it, so a handler can call back into
        // this class without deadlocking; no event fires when nothing was unread.
        lock (_gate) { moved = _unreadLoud > 0; _unreadLoud = 0; }
        if (moved) Changed?.Invoke();
    }

    public event Action Changed;

    /// <summary>
    /// Record one thing that happened. Quiet notes are still kept -- a log
    /// that drops the routine half isn't a log -- the flag only counts the
    /// loud ones as unread.
    /// </summary>
    public void Say(string text, bool loud = false)
    {
        // Empty text is ignored; null text would throw here.
        if (text.Length == 0) return;
        lock (_gate)
        {
            _notes.Add(new Note(DateTime.UtcNow, text, loud));
            // Trimming after the add keeps the list at most Keep long; with 501 notes, the oldest
            // one is removed.
            if (_notes.Count > Keep) _notes.RemoveRange(0, _notes.Count - Keep);
            if (loud) _unreadLoud++;
        }
        // Raised on the caller's thread, outside the lock; UI handlers must marshal themselves.
        Changed?.Invoke();
    }

    /// <summary>A copy of the notes, oldest first.</summary>
    public IReadOnlyList<Note> All()
    {
        // Returns a snapshot so callers can enumerate while other threads keep adding.
        lock (_gate) return _notes.ToList();
    }

    public int Count { get { lock (_gate) return _notes.Count; } }

    public void Clear()
    {
        lock (_gate) { _notes.Clear(); _unreadLoud = 0; }
        Changed?.Invoke();
    }
}
