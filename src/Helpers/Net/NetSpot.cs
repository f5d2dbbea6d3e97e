using System.Globalization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ShackAssistant.Helpers.Net;

/// <summary>
/// A spot heard on the network: the six DX cluster fields, and when this machine got it.
/// </summary>
public sealed record NetSpot(string Time, double Freq, string Dx, string Spotter, string Comment, DateTime Dt)
{
    /// <summary>What a station that has just come in is told, so its panes fill immediately instead
    /// of holding nothing until the next spot arrives: the last half hour.</summary>
    public static readonly TimeSpan BacklogSpan = TimeSpan.FromMinutes(30);

    /// <summary>The most spots a backlog holds, newest first.</summary>
    public const int BacklogMax = 200;

    public JObject ToJson() => new()
    {
        ["t"] = Time,
        ["f"] = Freq,
        ["x"] = Dx,
        ["s"] = Spotter,
        ["c"] = Comment,
        ["d"] = Dt.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture),
    };

    public string Pack() => ToJson().ToString(Formatting.None);

    /// <summary>Reads a spot back, or null when it has no DX call or no usable frequency.</summary>
    public static NetSpot? FromJson(JToken j)
    {
        if (j is not JObject o)
            return null;
        string dx = o["x"]?.ToString() ?? "";
        if (dx.Length == 0)
            return null;
        // Only a JSON number counts: a string such as "14074" gives 0, and the spot is rejected.
        double freq = o["f"] is JValue v && v.Type is JTokenType.Integer or JTokenType.Float ? (double)v : 0d;
        if (freq <= 0d)
            return null;
        if (!DateTime.TryParseExact(o["d"]?.ToString() ?? "", "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out DateTime dt))
            dt = DateTime.UtcNow;
        return new NetSpot(o["t"]?.ToString() ?? "", freq, dx, o["s"]?.ToString() ?? "", o["c"]?.ToString() ?? "", dt);
    }

    public static NetSpot? Unpack(string json)
    {
        try
        {
            return FromJson(JToken.Parse(json));
        }
        catch
        {
            // Any malformed JSON yields null instead of an exception.
            return null;
        }
    }

    /// <summary>The spots within <see cref="BacklogSpan"/> of <paramref name="nowUtc"/>, newest first,
    /// at most <see cref="BacklogMax"/> of them.</summary>
    public static List<NetSpot> Backlog(IEnumerable<NetSpot> seen, DateTime nowUtc) =>
        seen.Where(s => nowUtc - s.Dt <= BacklogSpan)
            .OrderByDescending(s => s.Dt)
            .Take(BacklogMax)
            .ToList();
}
