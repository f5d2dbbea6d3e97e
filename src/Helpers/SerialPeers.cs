namespace ShackAssistant.Helpers;

/// <summary>
/// The contest serials shared by the stations of one contest network: the number this machine holds
/// for the contact in hand, the numbers the others say they hold, and the highest each has logged.
/// The next number is one above everything seen, so two stations never send the same serial;
/// where two did take the same one, the machine whose name sorts first keeps it.
/// </summary>
public sealed class SerialPeers
{
    private readonly object _lock = new();
    private readonly Dictionary<string, long> _held = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, long> _tops = new(StringComparer.OrdinalIgnoreCase);
    private long _mine, _ownTop, _floor;

    /// <summary>The serial this machine holds, 0 when none.</summary>
    public long Mine { get { lock (_lock) return _mine; } }

    /// <summary>The next serial above this log's, the network's and every number held - not taken.</summary>
    public long Next(IEnumerable<long> inLog)
    {
        lock (_lock) return Above(inLog) + 1;
    }

    /// <summary>Takes the next serial and holds it.</summary>
    public long Take(IEnumerable<long> inLog)
    {
        lock (_lock) return _mine = Above(inLog) + 1;
    }

    /// <summary>Gives up the number held and takes the next one above it.</summary>
    public long TakeAnother(IEnumerable<long> inLog)
    {
        lock (_lock) return _mine = Math.Max(Above(inLog), _mine) + 1;
    }

    /// <summary>The contact in hand was dropped: its number goes back.</summary>
    public void Drop()
    {
        lock (_lock) _mine = 0;
    }

    /// <summary>Another machine holds <paramref name="held"/> (0: nothing).</summary>
    public void Heard(string machine, long held)
    {
        lock (_lock)
        {
            if (held > 0) _held[machine] = held;
            else _held.Remove(machine);
        }
    }

    /// <summary>The highest serial another machine has logged.</summary>
    public void HeardTop(string machine, long top)
    {
        lock (_lock) if (top > 0) _tops[machine] = top;
    }

    /// <summary>The highest serial in this machine's own log.</summary>
    public void KnownTop(long top)
    {
        lock (_lock) _ownTop = Math.Max(_ownTop, top);
    }

    /// <summary>The highest serial logged anywhere on the network, as this machine knows it.</summary>
    public long NetworkTop()
    {
        lock (_lock) return Math.Max(_ownTop, _tops.Count == 0 ? 0 : _tops.Values.Max());
    }

    /// <summary>Forgets the machines that are no longer on the network.</summary>
    public void OnlyThese(IEnumerable<string> machines)
    {
        var keep = new HashSet<string>(machines, StringComparer.OrdinalIgnoreCase);
        lock (_lock)
        {
            foreach (var m in _held.Keys.Where(m => !keep.Contains(m)).ToList()) _held.Remove(m);
            foreach (var m in _tops.Keys.Where(m => !keep.Contains(m)).ToList()) _tops.Remove(m);
        }
    }

    /// <summary>Does another machine hold this one's number and keep it (its name sorts first)?</summary>
    public bool MustGiveWay(string thisMachine)
    {
        lock (_lock)
            return _mine > 0 && _held.Any(h => h.Value == _mine
                && string.Compare(h.Key, thisMachine, StringComparison.OrdinalIgnoreCase) < 0);
    }

    /// <summary>The other machines that hold <paramref name="serial"/>.</summary>
    public List<string> Holders(long serial)
    {
        lock (_lock) return _held.Where(h => h.Value == serial).Select(h => h.Key).OrderBy(m => m).ToList();
    }

    /// <summary>Numbering starts again above <paramref name="highest"/>: what was heard is forgotten.</summary>
    public void ResetTo(long highest)
    {
        lock (_lock)
        {
            _held.Clear();
            _tops.Clear();
            _mine = 0;
            _ownTop = 0;
            _floor = Math.Max(0, highest);
        }
    }

    /// <summary>Another logbook: another numbering.</summary>
    public void Clear() => ResetTo(0);

    private long Above(IEnumerable<long> inLog)
    {
        long top = Math.Max(_floor, Math.Max(_ownTop, _mine));
        foreach (var n in inLog) top = Math.Max(top, n);
        foreach (var n in _held.Values) top = Math.Max(top, n);
        foreach (var n in _tops.Values) top = Math.Max(top, n);
        return top;
    }
}
