using System.Globalization;
using System.Reflection;
using ShackAssistant.Forms;
using ShackAssistant.Models;

namespace ShackAssistant.Helpers;

/// <summary>
/// Your OWN references while you are activating. The references per program are
/// held in settings under MyRefPota/MyRefWwff/MyRefSota/MyRefIota in the active
/// profile, as a comma list.
/// </summary>
public static class MyRefs
{
    public const string LocatorKey = "MyRefLocator";
    public const string HomeLocatorKey = "MyRefHomeLocator";

    /// <summary>Program -> settings key, in the order the ADIF cells are stamped.</summary>
    public static readonly (RefProgram Program, string Key)[] Keys =
    {
        (RefProgram.Pota, "MyRefPota"),
        (RefProgram.Wwff, "MyRefWwff"),
        (RefProgram.Sota, "MyRefSota"),
        (RefProgram.Iota, "MyRefIota"),
    };

    /// <summary>Every settings key MyRefs owns, including the locator, for save and load.</summary>
    public static IEnumerable<string> AllKeys =>
        Keys.Select(k => k.Key).Append(LocatorKey).Append(HomeLocatorKey);

    /// <summary>
    /// The programs activations are listed and exported for. IOTA is held in
    /// settings only.
    /// </summary>
    public static readonly RefProgram[] Exportable =
        { RefProgram.Pota, RefProgram.Wwff, RefProgram.Sota };

    /// <summary>Settings key for a program.</summary>
    public static string KeyOf(RefProgram p) => Keys.First(k => k.Program == p).Key;

    /// <summary>The references currently held, per program. An empty list = holding none.</summary>
    public static Dictionary<RefProgram, List<string>> Active(IReadOnlyDictionary<string, string> station) =>
        Keys.ToDictionary(k => k.Program, k => Refs.Split(station.TryGetValue(k.Key, out var v) ? v : ""));

    /// <summary>Whether anything is being activated at all: one reference, any program, still counts.</summary>
    public static bool Any(IReadOnlyDictionary<string, string> station) =>
        Active(station).Values.Any(l => l.Count > 0);

    /// <summary>
    /// Completed QSOs an activation needs to count: POTA 10, WWFF 44, SOTA 4.
    /// 0 means no minimum.
    /// </summary>
    public static int Needed(RefProgram p) => p switch
    {
        RefProgram.Pota => 10,
        RefProgram.Wwff => 44,
        RefProgram.Sota => 4,
        _ => 0
    };

    /// <summary>The single reference field that holds one program's own value.</summary>
    public static string Get(QsoRecord r, RefProgram p) => p switch
    {
        RefProgram.Pota => r.MyPotaRef,
        RefProgram.Wwff => r.MyWwffRef,
        RefProgram.Sota => r.MySotaRef,
        _ => r.MyIotaRef
    } ?? "";

    /// <summary>
    /// Any program other than POTA, WWFF or SOTA writes the IOTA field, as Get reads it.
    /// </summary>
    public static void Set(QsoRecord r, RefProgram p, string v)
    {
        switch (p)
        {
            case RefProgram.Pota: r.MyPotaRef = v; break;
            case RefProgram.Wwff: r.MyWwffRef = v; break;
            case RefProgram.Sota: r.MySotaRef = v; break;
            default: r.MyIotaRef = v; break;
        }
    }

    /// <summary>
    /// Stamp the station's own references onto one row. A row that already carries
    /// a reference for any program is left as it is; otherwise every program with
    /// held references gets them, as a comma list.
    /// </summary>
    public static void Stamp(QsoRecord r, IReadOnlyDictionary<string, string> station)
    {
        // A row already carrying any program's own reference is left whole, so a row with only a
        // POTA reference never gets a held WWFF one added.
        if (Keys.Any(k => Get(r, k.Program).Trim().Length > 0)) return;
        foreach (var (p, refs) in Active(station))
        {
            if (refs.Count > 0) Set(r, p, string.Join(",", refs));
        }
    }

    /// <summary>
    /// Completed QSOs for one activation: distinct call + ADIF band name
    /// (QsoRecord.NormalizeBand) + mode among the rows of one UTC day that carry
    /// the reference for the program.
    /// </summary>
    public static int Count(IEnumerable<QsoRecord> records, RefProgram p, string reference, string utcDate)
    {
        // The key is call|band|mode, compared ignoring case, so a repeat contact on the same band
        // and mode counts once. The band goes through NormalizeBand first, so the key holds its
        // ADIF band name.
        var keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var r in records)
            if (r.Date == utcDate && Refs.Split(Get(r, p)).Contains(reference, StringComparer.OrdinalIgnoreCase))
                keys.Add($"{r.Callsign}|{QsoRecord.NormalizeBand(r.Band)}|{r.Mode}");
        return keys.Count;
    }

    /// <summary>
    /// The locator of the first held reference that resolves (SOTA, then POTA, then
    /// WWFF): its six-character grid, else one computed from its coordinates, else
    /// its four-character grid. Null when none resolves.
    /// </summary>
    public static string? LocatorOf(IReadOnlyDictionary<RefProgram, List<string>> active)
    {
        // The first held reference that resolves wins, in this program order; later ones are not
        // looked at.
        foreach (var p in new[] { RefProgram.Sota, RefProgram.Pota, RefProgram.Wwff })
            foreach (var r in active.GetValueOrDefault(p) ?? new List<string>())
            {
                RefEntry? e = RefLists.Resolve(p, r, 0);
                if (e is null) continue;
                string g = (e.Grid ?? "").Trim().ToUpperInvariant();
                if (g.Length >= 6 && StationSetupForm.IsValidLocator(g[..6])) return g[..6];
                // A point within 0.0001 degrees of 0,0 on both axes is taken as having no
                // coordinates.
                if (Math.Abs(e.Lat) > 0.0001 || Math.Abs(e.Lon) > 0.0001) return Maidenhead(e.Lat, e.Lon);
                if (g.Length >= 4 && StationSetupForm.IsValidLocator(g)) return g;
            }
        return null;
    }

    /// <summary>Six-character Maidenhead locator (field, square, subsquare) for a point.</summary>
    public static string Maidenhead(double lat, double lon)
    {
        // Clamping just under 360 and 180 keeps longitude 180 or latitude 90 inside field R
        // instead of giving S. Example: 51.5 N, 0.12 W gives lo 179.88 and la 141.5, which yields
        // IO91WM.
        double lo = Math.Clamp(lon + 180d, 0d, 359.99999), la = Math.Clamp(lat + 90d, 0d, 179.99999);
        // Fields are 20 degrees of longitude by 10 of latitude, lettered from A.
        int f0 = (int)(lo / 20d), f1 = (int)(la / 10d);
        // Squares are 2 degrees by 1 degree, digits 0 to 9.
        int d0 = (int)(lo % 20d / 2d), d1 = (int)(la % 10d);
        // Subsquares split the square into 24 by 24, lettered A to X here in capitals.
        int e0 = (int)(lo % 2d * 12d), e1 = (int)(la % 1d * 24d);
        return $"{(char)('A' + f0)}{(char)('A' + f1)}{d0}{d1}{(char)('A' + e0)}{(char)('A' + e1)}";
    }

    /// <summary>
    /// One activation: program, reference, UTC day, and its count of completed QSOs.
    /// </summary>
    public sealed record Activation(RefProgram Program, string Reference, string Date, int Qsos)
    {
        /// <summary>Whether the count reaches the program's minimum (Needed); a program without one is always valid.</summary>
        public bool Valid => MyRefs.Needed(Program) == 0 || Qsos >= MyRefs.Needed(Program);
    }

    /// <summary>
    /// Every activation the log holds, one per exportable program, reference and
    /// day, with its count. Ordered newest day first, then program, then reference.
    /// </summary>
    public static List<Activation> Activations(IReadOnlyCollection<QsoRecord> records)
    {
        var orphans = new List<Activation>();
        foreach (var p in Exportable)
        {
            RefProgram p2 = p;
            // A row holding "A,B" yields both references; each distinct reference and day becomes
            // one activation.
            foreach (var (reference, date) in records
                .SelectMany(r => Refs.Split(Get(r, p2)).Select(x => (x, r.Date)))
                .Distinct().ToList())
                orphans.Add(new Activation(p2, reference, date ?? "", Count(records, p2, reference, date ?? "")));
        }
        // Dates are yyyy-MM-dd strings, so ordinal descending order puts the newest day first.
        return orphans.OrderByDescending(a => a.Date, StringComparer.Ordinal)
            .ThenBy(a => a.Program).ThenBy(a => a.Reference).ToList();
    }

    /// <summary>
    /// The rows of one activation, as copies holding only that activation's reference, in date and
    /// time order.
    /// </summary>
    public static List<QsoRecord> RecordsOf(IEnumerable<QsoRecord> records, Activation a)
    {
        var kept = new List<QsoRecord>();
        foreach (var r in records)
        {
            if (r.Date != a.Date || !Refs.Split(Get(r, a.Program)).Contains(a.Reference, StringComparer.OrdinalIgnoreCase)) continue;
            // The copy is shallow, so the fields changed below leave the caller's record as it
            // was.
            var copy = (QsoRecord)Shallow.Invoke(r, null)!;   // the activation is its own file: its own ref, nobody else's
            Set(copy, a.Program, a.Reference);
            // A POTA file drops the WWFF references, both own and worked, and a WWFF file drops
            // the POTA ones. SOTA rows keep both.
            if (a.Program == RefProgram.Pota) { copy.MyWwffRef = ""; copy.WwffRef = ""; }
            if (a.Program == RefProgram.Wwff) { copy.MyPotaRef = ""; copy.PotaRef = ""; }
            kept.Add(copy);
        }
        return kept.OrderBy(r => r.Date, StringComparer.Ordinal).ThenBy(r => r.Time, StringComparer.Ordinal).ToList();
    }

    /// <summary>
    /// Safe file name for an activation's log: the activator, then the reference,
    /// then the day, spelled per program.
    /// </summary>
    public static string FileName(Activation a, string call)
    {
        // Slashes become hyphens first, so a portable call such as DL/W1AW/P becomes DL-W1AW-P.
        // Any other character the platform forbids in file names is replaced as well.
        static string Safe(string s)
        {
            s = s.Replace('/', '-').Replace('\\', '-');
            foreach (char c in Path.GetInvalidFileNameChars()) s = s.Replace(c, '-');
            return s;
        }
        // The day loses its hyphens, so yyyy-MM-dd becomes yyyyMMdd.
        string who = Safe(call.Trim().ToUpperInvariant()), what = Safe(Refs.Bare(a.Reference).ToUpperInvariant()),
               day = a.Date.Replace("-", "");
        return a.Program switch
        {
            RefProgram.Pota => $"{who}@{what}-{day}.adi",   // CALL@REF-YYYYMMDD.adi
            RefProgram.Wwff => $"{who} @ {what} {day}.adi", // CALL @ REF YYYYMMDD.adi
            _ => $"{who}_{what}_{day}.adi"                  // CALL_REF_YYYYMMDD.adi
        };
    }

    /// <summary>The program's name in capitals.</summary>
    public static string ProgramName(RefProgram p) => p.ToString().ToUpperInvariant();

    /// <summary>Today's date in UTC, as yyyy-MM-dd.</summary>
    public static string UtcToday() => DateTime.UtcNow.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>
    /// MemberwiseClone is protected, so it is reached through reflection to copy records from
    /// outside the class.
    /// </summary>
    private static readonly MethodInfo Shallow = typeof(object).GetMethod("MemberwiseClone",
        BindingFlags.Instance | BindingFlags.NonPublic)!;
}
