using System.Globalization;
using Newtonsoft.Json.Linq;

namespace ShackAssistant.Helpers.Net;

/// <summary>
/// One DX spot as it travels a mesh, and into a late joiner's seed.
/// Our own wire format: compact keys and a packed Dt.
/// </summary>
public sealed record NetSpot(
    string Time,
    double Freq,
    string Dx,
    string Spotter,
    string Comment,
    DateTime Dt)
{
    /// <summary>
    /// The backlog a bulk carries and a late joiner seeds from: the last
    /// <see cref="BacklogSpan"/>, the newest <see cref="BacklogMax"/> -- capped
    /// so one busy stretch can't balloon a frame.
    /// </summary>
    public const int BacklogMax = 200;
    /// <summary>
    /// The window is measured against Dt, so a spot whose packed time failed to parse (stamped with
    /// the receive time) stays in the backlog for a full span after arrival.
    /// </summary>
    public static readonly TimeSpan BacklogSpan = TimeSpan.FromMinutes(30);

    /// <summary>Wire form: the compact one-line JSON a bulk entry uses.</summary>
    public JObject ToJson() => new()
    {
        ["t"] = Time,
        ["f"] = Freq,
        ["x"] = Dx,
        ["s"] = Spotter,
        ["c"] = Comment,
        ["d"] = Dt.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)
    };

    /// <summary>One-line text form, for the wire and the line itself.</summary>
    public string Pack() => ToJson().ToString(Newtonsoft.Json.Formatting.None);

    /// <summary>Parse back; null when the object isn't a usable spot.</summary>
    public static NetSpot FromJson(JToken j)
    {
        if (j is not JObject o) return null;
        var dx = o["x"]?.ToString() ?? "";
        if (dx.Length == 0) return null;
        // Only numeric JSON values count; a frequency sent as a string reads as 0 and the spot is
        // dropped below.
        double f = o["f"] is JValue jf && jf.Type is JTokenType.Float or JTokenType.Integer
            ? (double)jf : 0d;
        if (f <= 0) return null;
        // The packed Dt is always UTC, so it is read back as UTC; an unreadable or missing time
        // becomes the moment of parsing rather than rejecting the spot.
        if (!DateTime.TryParseExact(o["d"]?.ToString() ?? "", "yyyy-MM-dd HH:mm:ss",
            CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
            out var d))
            d = DateTime.UtcNow;
        return new NetSpot(o["t"]?.ToString() ?? "", f, dx,
            o["s"]?.ToString() ?? "", o["c"]?.ToString() ?? "", d);
    }

    public static NetSpot Unpack(string json)
    {
        // Any malformed text, including a non-object, yields null instead of throwing, so one bad
        // datagram can't break a bulk.
        try { return FromJson(JToken.Parse(json)); }
        catch { return null; }
    }

    /// <summary>
    /// What a peer is seeded with: spots within <see cref="BacklogSpan"/> of
    /// now, newest first, at most <see cref="BacklogMax"/>.
    /// </summary>
    public static List<NetSpot> Backlog(IEnumerable<NetSpot> seen, DateTime nowUtc) =>
        seen.Where(s => nowUtc - s.Dt <= BacklogSpan)
            .OrderByDescending(s => s.Dt)
            .Take(BacklogMax)
            .ToList();
}
