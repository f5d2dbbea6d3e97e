using ShackAssistant.Forms;

namespace ShackAssistant.Helpers;

/// <summary>Our own frequency marks on the band map: a call with its frequency,
/// or a frequency without a call. They are deliberately NOT in the DX cluster
/// database, are not purged like cluster spots and stay until explicitly
/// removed or cleared.</summary>
internal static class BandMapMarks
{
    public const string Spotter = "MARK";
    private static readonly object Gate = new();
    private static readonly List<DxSpot> Marks = [];

    public static event Action? Changed;

    /// <summary>
    /// Returns a copy taken under the lock, so callers can enumerate it without holding Gate.
    /// </summary>
    public static IReadOnlyList<DxSpot> All()
    { lock (Gate) return [.. Marks]; }

    /// <summary>Set one call's mark (replacing any previous position of the same
    /// call); an empty call makes it a plain frequency mark.</summary>
    public static DxSpot Add(string call, long hz, string mode)
    {
        // The call is normalised before the replace step. An empty call matches every earlier
        // call-less mark, so only one plain frequency mark is kept at a time.
        call = (call ?? "").Trim().ToUpperInvariant();
        var now = DateTime.UtcNow;
        // Hz to MHz, for example 14_074_000 becomes 14.074.
        var mark = new DxSpot(now.ToString("HH:mm"), hz / 1_000_000.0, call, "", "", "", Spotter, (mode ?? "").Trim(),
            DateTime.SpecifyKind(now, DateTimeKind.Unspecified)) { Mark = true };
        lock (Gate)
        {
            Marks.RemoveAll(m => string.Equals(m.Dx, call, StringComparison.OrdinalIgnoreCase));
            Marks.Add(mark);
        }
        // Raised after the lock is released, so handlers never run while Gate is held.
        Changed?.Invoke();
        return mark;
    }

    public static bool Remove(DxSpot spot)
    { bool removed; lock (Gate) removed = Marks.Remove(spot); if (removed) Changed?.Invoke(); return removed; }

    /// <summary>
    /// Clearing an empty list raises no Changed event.
    /// </summary>
    public static void Clear()
    { lock (Gate) { if (Marks.Count == 0) return; Marks.Clear(); } Changed?.Invoke(); }
}
