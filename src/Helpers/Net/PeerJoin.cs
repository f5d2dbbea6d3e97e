namespace ShackAssistant.Helpers.Net;

/// <summary>
/// Which "shack" a station ends up in — that is, whose log it opens.
///
/// A mesh is nothing but datagrams, found through <see cref="PeerLink"/>.
/// An empty shack's opener should be the station carrying the most real
/// QSOs, so a station joins that one, and two strangers on an empty shack
/// agree who the anchor is. That is what <see cref="Decide"/> is for,
/// against the adverts on the net.
/// </summary>
public static class PeerJoin
{
    public enum Move { Wait, Mint, Join }

    public sealed record What(Move Move, PeerLink.Peer Host = null);

    /// <summary>
    /// Decides an instance's log from the adverts we have heard.
    ///
    /// Only peers alike to us count. The anchor is the most-logged peer with
    /// a logbook id; QSO-count ties go to the machine name, so siblings pick
    /// the same one. A station without a log among peers that have none
    /// either mints a new one only if its machine name sorts first. A station
    /// with a log moves only to a different log that is ahead of its own.
    /// A host already tried is not tried again.
    /// </summary>
    public static What Decide(PeerLink.Advert me, IReadOnlyList<PeerLink.Peer> peers,
        ICollection<string> alreadyTried = null)
    {
        // An empty like-list means nobody comparable is heard yet, so we wait rather than mint
        // alone.
        var like = peers.Where(p => PeerLink.Likeness(me, p.Says)).ToList();
        if (like.Count == 0) return new(Move.Wait);

        var logged = like.Where(p => p.Says.LogbookId.Length > 0)
            .OrderByDescending(p => p.Says.Qsos)
            // QSO-count ties are normal. Pick one deterministically or two
            // siblings can migrate to different shacks.
            .ThenBy(p => p.Says.Machine, StringComparer.OrdinalIgnoreCase)
            .ToList();

        PeerLink.Peer host;
        if (me.LogbookId.Length == 0)
        {
            if (logged.Count == 0)
            {
                // The candidates are all equally empty. Exactly one builds the
                // log; the others wait.
                return like.All(p => string.Compare(me.Machine, p.Says.Machine,
                    StringComparison.OrdinalIgnoreCase) < 0)
                    ? new(Move.Mint)
                    : new(Move.Wait);
            }
            // Bare shell alongside a mesh that has logs in it.
            host = logged[0];
        }
        else
        {
            // Ours already. Move only if the biggest other log is ahead of ours.
            var bigger = logged.FirstOrDefault(p => !string.Equals(p.Says.LogbookId, me.LogbookId, StringComparison.OrdinalIgnoreCase));
            // Ahead breaks a QSO tie by machine name, so of two equal logs only one side moves and
            // they never swap.
            if (bigger is null || !Ahead(bigger.Says, me)) return new(Move.Wait);
            host = bigger;
        }

        // A log we already tried to reach and couldn't is not tried again.
        if (alreadyTried is not null && alreadyTried.Contains(host.Says.Machine))
            return new(Move.Wait);

        return new(Move.Join, host);
    }

    // More QSOs wins; on a tie, the machine name that sorts first.
    private static bool Ahead(PeerLink.Advert his, PeerLink.Advert me) =>
        his.Qsos == me.Qsos
            ? string.Compare(his.Machine, me.Machine, StringComparison.OrdinalIgnoreCase) < 0
            : his.Qsos > me.Qsos;
}
