namespace ShackAssistant.Helpers.Net;

/// <summary>
/// What arrived off the link, or from another station on it, kept somewhere it can be read back.
/// Loud entries count as unread until the window showing them marks them read.
/// </summary>
public sealed class NetworkNotes
{
    /// <summary>The cap. Older notes are dropped first.</summary>
    public const int Keep = 500;

    private readonly object _gate = new();
    private readonly List<Note> _notes = new();

    /// <summary>Raised when something arrives, for the window that is open while it does.</summary>
    public event Action? Changed;

    /// <summary>Loud entries not yet seen.</summary>
    private int _unreadLoud;
    public int UnreadLoud { get { lock (_gate) return _unreadLoud; } }

    /// <summary>The window is open and these are now being looked at.</summary>
    public void MarkRead()
    {
        bool any;
        // Changed is raised only when something was actually unread.
        lock (_gate) { any = _unreadLoud > 0; _unreadLoud = 0; }
        if (any)
            Changed?.Invoke();
    }

    public void Say(string text, bool loud = false)
    {
        // Empty text is ignored.
        if (text.Length == 0)
            return;
        lock (_gate)
        {
            _notes.Add(new Note(DateTime.UtcNow, text, loud));
            // Beyond 500 notes, the oldest are removed first.
            if (_notes.Count > Keep)
                _notes.RemoveRange(0, _notes.Count - Keep);
            if (loud)
                _unreadLoud++;
        }
        // Raised outside the lock so a handler can call All or Count without holding _gate.
        Changed?.Invoke();
    }

    /// <summary>
    /// A copy, so the caller can iterate while notes keep arriving.
    /// </summary>
    public IReadOnlyList<Note> All() { lock (_gate) return _notes.ToList(); }
    public int Count { get { lock (_gate) return _notes.Count; } }

    public void Clear()
    {
        lock (_gate) { _notes.Clear(); _unreadLoud = 0; }
        Changed?.Invoke();
    }

    public sealed record Note(DateTime AtUtc, string Text, bool Loud)
    {
        public string When => AtUtc.ToLocalTime().ToString("HH:mm:ss");
    }
}
