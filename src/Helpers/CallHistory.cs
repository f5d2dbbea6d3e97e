using System.IO;

namespace ShackAssistant.Helpers;

/// <summary>
/// A contest log's station history, indexed by callsign.
/// </summary>
public sealed class CallHistory
{
    private readonly Dictionary<string, Dictionary<string, string>> _byCall;

    public IReadOnlyList<string> Fields { get; }
    public int Count => _byCall.Count;
    public int Duplicates { get; }
    public int Ignored { get; }

    private CallHistory(IReadOnlyList<string> fields, Dictionary<string, Dictionary<string, string>> byCall,
        int duplicates, int ignored)
    {
        Fields = fields;
        _byCall = byCall;
        Duplicates = duplicates;
        Ignored = ignored;
    }

    public IReadOnlyDictionary<string, string>? Lookup(string? callsign)
    {
        var call = (callsign ?? "").Trim().ToUpperInvariant();
        return call.Length > 0 && _byCall.TryGetValue(call, out var r) ? r : null;
    }

    public string Value(string? callsign, string field)
    {
        var r = Lookup(callsign);
        return r != null && r.TryGetValue(field, out var v) ? v : "";
    }

    /// <summary>
    /// The column that holds the exchange: <c>Exch1</c>, <c>Exch</c> or
    /// <c>Exchange</c> where the log names one, else the first column that is
    /// not a call, a name, a grid or a comment.
    /// </summary>
    public string ExchangeField
    {
        get
        {
            foreach (var named in new[] { "Exch1", "Exch", "Exchange" })
                if (Fields.Any(f => f.Equals(named, StringComparison.OrdinalIgnoreCase)))
                    return named;

            // A log whose every column is a call, name, grid or comment has no exchange, and
            // Exchange then always gives "".
            return Fields.FirstOrDefault(f => !NotExchange.Contains(f)) ?? "";
        }
    }

    public string Exchange(string? callsign)
    {
        var f = ExchangeField;
        return f.Length > 0 ? Value(callsign, f) : "";
    }

    /// <summary>The Name column of the station's record.</summary>
    public string Name(string? callsign) => Value(callsign, "Name");

    /// <summary>
    /// The grid columns a log may keep, tried in this order: six figures before four.
    /// </summary>
    private static readonly string[] GridColumns = { "Grid6", "Grid", "Grid4", "Locator", "Loc" };

    public string Grid(string? callsign)
    {
        foreach (var field in GridColumns)
        {
            var v = Value(callsign, field);
            if (v.Length > 0)
                return v;
        }
        return "";
    }

    public static CallHistory Load(string path) =>
        Parse(System.IO.File.ReadAllLines(path));

    public static CallHistory Parse(IEnumerable<string> lines)
    {
        // Until an order line is read, column 0 is the call and column 1 is Exch1.
        var headered = new List<string> { "Call", "Exch1" };
        var callCol = 0;
        var byCall = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
        var payload = new List<string> { "Exch1" };
        var dups = 0;
        var ignored = 0;

        foreach (var raw in lines)
        {
            var line = (raw ?? "").Trim();
            if (line.Length == 0 || line[0] == '#')
                continue;

            if (line.StartsWith("!!Order!!", StringComparison.OrdinalIgnoreCase))
            {
                // The first field is the tag itself, so Skip(1) leaves only column names; an order
                // line part way through changes the layout for every line after it.
                headered = line.Split(',').Select(c => c.Trim()).Skip(1).ToList();
                callCol = headered.FindIndex(c => c.Equals("Call", StringComparison.OrdinalIgnoreCase));
                // An order line with no Call column takes its first column as the call.
                if (callCol < 0) callCol = 0;
                // Blank column names are kept in the header so later columns keep their positions,
                // but they are never offered as fields.
                payload = headered.Where((c, i) => i != callCol && c.Length > 0).ToList();
                continue;
            }

            var f = line.Split(',');
            // A line too short to reach the call column is counted as ignored, not as a station.
            if (f.Length <= callCol) { ignored++; continue; }

            var call = f[callCol].Trim().ToUpperInvariant();
            if (call.Length == 0) { ignored++; continue; }

            var row = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Extra fields past the header and missing trailing fields are both tolerated; empty
            // values are left out, so Value gives "" for them.
            for (var i = 0; i < headered.Count && i < f.Length; i++)
            {
                if (i == callCol) continue;
                var name = headered[i];
                if (name.Length == 0) continue;
                var v = f[i].Trim();
                if (v.Length > 0) row[name] = v;
            }
            // Duplicates counts replaced lines, so three lines for one call add two.
            if (byCall.ContainsKey(call)) dups++;
            byCall[call] = row;   // a later line replaces an earlier one
        }

        return new CallHistory(payload, byCall, dups, ignored);
    }

    /// <summary>
    /// The logs offered for a definition: those in the definition's own folder,
    /// relative to the CTD root, where that folder is not the root itself, then
    /// those in the history folder.
    /// </summary>
    public static List<string> Offer(string? ctdRoot, string? definition, string? historyFolder)
    {
        var found = new List<string>();

        var definitionDir = CtdFile.FolderOf(ctdRoot, definition);
        // Definition is dereferenced without a null check, so callers are expected to pass a
        // non-null string.
        if (definition!.Trim().Length > 0
            && !definitionDir.Equals(ctdRoot, StringComparison.OrdinalIgnoreCase))
        {
            foreach (var f in FilesIn(definitionDir))
                found.Add(Path.Combine(Path.GetRelativePath(ctdRoot!, definitionDir), f));
        }

        found.AddRange(FilesIn(historyFolder));
        return found;
    }

    /// <summary>
    /// Where a LOGS entry's file is: an entry with a path is taken against the
    /// CTD root, a bare name is looked for in the history folder and then in the
    /// definition's folder. Null when no such file is there.
    /// </summary>
    public static string? Locate(string? stored, string ctdRoot, string? definition, string? historyFolder)
    {
        var name = (stored ?? "").Trim();
        if (name.Length == 0)
            return null;

        // Either separator counts as a path, so entries written with '/' also resolve on Windows.
        if (name.IndexOf(Path.DirectorySeparatorChar) >= 0 || name.IndexOf('/') >= 0)
        {
            var rooted = Path.Combine(ctdRoot, name);
            return File.Exists(rooted) ? rooted : null;
        }

        var beside = Path.Combine(historyFolder!, name);
        if (File.Exists(beside)) return beside;

        var underDefinition = Path.Combine(CtdFile.FolderOf(ctdRoot, definition), name);
        return File.Exists(underDefinition) ? underDefinition : null;
    }

    public static List<string> FilesIn(string? folder)
    {
        var found = new List<string>();
        // Folder is expected non-null; a blank or missing folder gives an empty list.
        if (folder!.Trim().Length == 0 || !Directory.Exists(folder))
            return found;

        foreach (var pattern in new[] { "*.txt", "*.csv", "*.dat" })
            foreach (var path in Directory.GetFiles(folder!, pattern))
                found.Add(Path.GetFileName(path));

        // Sorting after all three patterns merges the extensions into one alphabetical list.
        found.Sort(StringComparer.OrdinalIgnoreCase);
        return found;
    }

    public static CallHistory Empty { get; } =
        new(Array.Empty<string>(),
            new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase), 0, 0);

    /// <summary>Columns that never hold the exchange.</summary>
    private static readonly HashSet<string> NotExchange = new(StringComparer.OrdinalIgnoreCase)
    {
        "Call", "Name", "Grid", "Grid4", "Grid6", "Loc", "Locator", "UserText", "Misc", "Comment",
    };
}
