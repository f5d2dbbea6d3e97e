using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using time = System.DateTime;

namespace ShackAssistant.Helpers;

/// <summary>
///   The four programs' reference lists, in one shape. Each list is
///   downloaded from its program's public endpoint, or imported from a
///   downloaded file. The lists are kept locally ("data\refs\*.tsv") and
///   only re-read when the file changes, so a thousand-entry list is not
///   re-parsed on every keystroke.
/// </summary>
public static class RefLists {
  /// <summary>A program's list and where it comes from.</summary>
  public sealed record Source(RefProgram Program, string Name, string Url, string File);

  public static readonly IReadOnlyList<Source> Sources = new[] {
    new Source(RefProgram.Pota, "POTA",
      "https://pota.app/all_parks_ext.csv", "pota.tsv"),
    new Source(RefProgram.Wwff, "WWFF",
      "https://wwff.co/wwff-data/wwff_directory.csv", "wwff.tsv"),
    new Source(RefProgram.Sota, "SOTA",
      "https://storage.sota.org.uk/summitslist.csv", "sota.tsv"),
    new Source(RefProgram.Iota, "IOTA",
      "https://www.iota-world.org/islands-on-the-air/downloads/download-file.html?path=fulllist.json", "iota.tsv"),
  };

  /// <summary>Where the files are. Set once at startup.</summary>
  public static string Folder { get; set; } = Path.Combine(AppSettings.DataFolder, "refs");

  /// <summary>A list older than this is due for a refresh.</summary>
  public static readonly TimeSpan MaxAge = TimeSpan.FromDays(7);

  static readonly object Gate = new();
  static readonly Dictionary<RefProgram, (DateTime File, RefList List)> Cache = new();
  static readonly Dictionary<RefProgram, DateTime> LastLook = new();

  static readonly TimeSpan Recheck = TimeSpan.FromSeconds(3);

  /// <summary>One client, reused; handler pools are exhausted otherwise.</summary>
  static readonly HttpClient Http = MakeHttp();

  static HttpClient MakeHttp() {
    var h = new HttpClient { Timeout = TimeSpan.FromMinutes(3) };
    h.DefaultRequestHeaders.UserAgent.ParseAdd(
      "ShackAssistant/" + AppVersion.Current.TrimStart('v'));
    return h;
  }

  public static Source SourceOf(RefProgram p) =>
    Sources.First(s => s.Program == p);

  public static string FileOf(RefProgram p) => Path.Combine(Folder, SourceOf(p).File);

  /// <summary>
  ///   Raised after a new list is written, so a page that resolved a
  ///   reference before the file was there can fill the country in when
  ///   the import happens underneath it.
  /// </summary>
  public static event Action<RefProgram>? Changed;

  /// <summary>True when the list is missing or older than <see cref="MaxAge"/>.</summary>
  public static bool Due(RefProgram p) {
    var f = FileOf(p);
    // The file's write time is set whenever Store or ImportFile replaces the file.
    return !File.Exists(f) || DateTime.UtcNow - File.GetLastWriteTimeUtc(f) > MaxAge;
  }

  /// <summary>
  ///   The loaded list, or null if there is none for this program.<br/>
  ///   Checks the timestamp at most every 3 seconds, so the POTA box can
  ///   resolve while someone is typing without re-reading the file.
  /// </summary>
  public static RefList? Get(RefProgram p) {
    lock (Gate) {
      // A cached list is returned without touching the file for three seconds after the last look.
      if (Cache.TryGetValue(p, out var hit)
        && DateTime.UtcNow - LastLook.GetValueOrDefault(p) < Recheck) {
        return hit.List;
      }
    }
    var f = FileOf(p);
    lock (Gate) LastLook[p] = DateTime.UtcNow;
    if (!File.Exists(f)) { lock (Gate) Cache.Remove(p); return null; }
    var t = File.GetLastWriteTimeUtc(f);
    lock (Gate) if (Cache.TryGetValue(p, out var c) && c.File == t) return c.List;
    try {
      var list = Build(p, ReadCompact(f), t);
      lock (Gate) Cache[p] = (t, list);
      return list;
    } catch (Exception e) {
      AppLogger.App.Warn($"Reference list {p}: {f} could not be read ({e.Message})");
      return null;
    }
  }

  /// <summary>
  ///   "K-1234" becomes ("K", 1234). The number is read as a number, so
  ///   "K-0001" and "K-1" are the same reference.
  /// </summary>
  public static (string Prefix, int Number)? SplitRef(string reference) {
    var bare = Refs.Bare(reference.Trim().ToUpperInvariant());
    var i = bare.LastIndexOf('-');
    // A string with no hyphen, a leading hyphen or a trailing hyphen is not a reference.
    // LastIndexOf keeps any earlier hyphens in the prefix.
    if (i <= 0 || i == bare.Length - 1) return null;
    // NumberStyles.None accepts digits only, with no sign or spaces, and a number too large for an
    // int fails. "K-0001" gives ("K", 1).
    if (!int.TryParse(bare[(i + 1)..], System.Globalization.NumberStyles.None,
      System.Globalization.CultureInfo.InvariantCulture, out var n)) return null;
    return (bare[..i], n);
  }

  /// <summary>
  ///   A reference typed without its hyphen, "K1234": each split of the
  ///   trailing digits is tried, as long as the prefix holds a letter and
  ///   the list has that reference.
  /// </summary>
  static RefEntry? Undashed(RefList l, string t) {
    // The shortest digit tail is tried first, and the first one the list holds wins. "K1234" is
    // tried as ("K123", 4), ("K12", 34), ("K1", 234) and then ("K", 1234). Requiring a letter in
    // the prefix keeps an all-digit entry from being split.
    for (var k = t.Length - 1; k > 0 && char.IsDigit(t[k]); k--) {
      var pre = t[..k];
      if (pre.Any(char.IsLetter) && int.TryParse(t[k..], NumberStyles.None,
        CultureInfo.InvariantCulture, out var n) && l.ByNumber.TryGetValue((pre, n), out var hit)) {
        return hit;
      }
    }
    return null;
  }

  /// <summary>
  ///   The prefixes that hold references in one country, most common
  ///   first.
  /// </summary>
  public static IReadOnlyList<string> PrefixesFor(RefProgram p, int dxcc) =>
    Get(p) is { } l && l.PrefixesByDxcc.TryGetValue(dxcc, out var v)
      ? v : Array.Empty<string>();

  /// <summary>
  ///   A reference as the user typed it, plus the country the callsign
  ///   came from.<br/>
  ///   Reads, in order: the full reference as written; the prefix and
  ///   number; the reference without its hyphen; and, for a bare number,
  ///   each prefix the callsign's country holds.
  /// </summary>
  /// <param name="prefixChoice">
  ///   Which of the country's prefixes to try first for a bare number.
  /// </param>
  public static RefEntry? Resolve(RefProgram p, string item, int dxcc, int prefixChoice = 0) {
    var l = Get(p);
    if (l == null) return null;
    var s = item.Trim().ToUpperInvariant();
    if (s.Length == 0) return null;
    if (l.ByRef.TryGetValue(Refs.Bare(s), out var hit)) return hit;

    var r = SplitRef(s);
    if (r is { } rr && l.ByNumber.TryGetValue(rr, out var byNumber)) return byNumber;

    // A reference typed without its hyphen, if the list has it.
    if (Undashed(l, Refs.Bare(s)) is { } u) return u;

    // Without a country there is no prefix to try for a bare number or a region.
    if (dxcc <= 0) return null;
    var bases = PrefixesFor(p, dxcc);
    if (s.All(char.IsDigit) && int.TryParse(s, out var n)) {
      if (bases.Count == 0) return null;
      // Every prefix of the country, starting from the chosen one.
      var order = bases.Skip(prefixChoice % bases.Count).Concat(bases.Take(prefixChoice % bases.Count));
      foreach (var b in order) {
        if (l.ByNumber.TryGetValue((b, n), out var h)) return h;
      }
      return null;
    }

    // A region and a number, "LD-1": only among this country's prefixes
    // that end in that region.
    var m = System.Text.RegularExpressions.Regex.Match(s, @"^([A-Z0-9]+)-?(\d+)$");
    if (m.Success && int.TryParse(m.Groups[2].Value, out var num)) {
      // Only prefixes ending in "/" plus the region are tried, so "LD-1" finds "G/LD" with number
      // 1 when the country holds that prefix.
      foreach (var q in bases.Where(x => x.EndsWith("/" + m.Groups[1].Value, StringComparison.Ordinal))) {
        if (l.ByNumber.TryGetValue((q, num), out var h)) return h;
      }
    }
    return null;
  }

  //--- Downloading ------------------------------------------------------------

  /// <summary>
  ///   Replaces the list from the program's own endpoint. Returns what
  ///   it did, so a button can show it.<br/>
  ///   The old list is only replaced once the new one has been parsed
  ///   and is a sensible size, so a bad day at the source cannot empty
  ///   the list of references.
  /// </summary>
  public static async Task<string> UpdateAsync(RefProgram p, CancellationToken ct = default) {
    var src = SourceOf(p);
    try {
      var bytes = await Http.GetByteArrayAsync(WebBase.Of(src.Url), ct).ConfigureAwait(false);
      return Store(p, Decode(bytes), src.Url);
    } catch (Exception e) {
      AppLogger.App.Warn($"Reference list {src.Name}: download failed ({e.Message})");
      return $"{src.Name}: download failed ({e.Message})";
    }
  }

  /// <summary>Takes a downloaded list (CSV or JSON, the source's raw format).</summary>
  public static string ImportFile(string path) {
    try {
      var text = Decode(File.ReadAllBytes(path));
      var p = Detect(text);
      if (p == null) {
        return $"{Path.GetFileName(path)}: not a POTA, WWFF, SOTA or IOTA list";
      }
      // A compact file goes in as it is - it is already the format.
      if (text.StartsWith(Magic, StringComparison.Ordinal)) {
        Directory.CreateDirectory(Folder);
        File.WriteAllText(FileOf(p.Value), text, new System.Text.UTF8Encoding(false));
        Forget(p.Value);
        Changed?.Invoke(p.Value);
        return FormattableString.Invariant(
          $"{SourceOf(p.Value).Name}: {ReadCompact(FileOf(p.Value)).Count:N0} references imported");
      }
      return Store(p.Value, text, Path.GetFileName(path));
    } catch (Exception e) {
      return Path.GetFileName(path) + ": " + e.Message;
    }
  }

  static string Store(RefProgram p, string text, string from) {
    var name = SourceOf(p).Name;
    var entries = Parse(p, text);
    // Fewer than 100 entries is taken as a broken download or the wrong file, and the current list
    // stays.
    if (entries.Count < 100) {
      return $"{name}: the list looks wrong ({entries.Count} references) - the old one is kept";
    }
    // This is read before the file is replaced, so the change in size can be reported.
    var before = Get(p)?.Count ?? 0;
    Directory.CreateDirectory(Folder);
    // The new list is written beside the old file and then moved over it, so Get and ReadCompact
    // never read a half-written list.
    var tmp = FileOf(p) + ".new";
    var sb = new System.Text.StringBuilder();
    // Detect reads the program name from the second field of this header line, and ReadCompact
    // skips the line because it starts with '#'.
    sb.Append(Magic).Append('\t').Append(name).Append('\t')
      .Append(DateTime.UtcNow.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture))
      .Append('\t').Append(from).Append('\n');
    foreach (var r in entries) {
      // A tab or line break inside a field would shift the columns or split the line, so each
      // becomes a space.
      sb.Append(Clean(r.Ref)).Append('\t').Append(Clean(r.Name)).Append('\t')
        .Append(r.Dxcc.ToString(CultureInfo.InvariantCulture)).Append('\t')
        .Append(Clean(r.Location)).Append('\t').Append(Clean(r.Grid)).Append('\t')
        .Append(r.Lat.ToString("0.#####", CultureInfo.InvariantCulture)).Append('\t')
        .Append(r.Lon.ToString("0.#####", CultureInfo.InvariantCulture)).Append('\t')
        .Append(r.Active ? '1' : '0').Append('\t')
        .Append(r.Points.ToString(CultureInfo.InvariantCulture)).Append('\n');
    }
    File.WriteAllText(tmp, sb.ToString(), new System.Text.UTF8Encoding(false));
    File.Move(tmp, FileOf(p), true);
    // Forget must come before Changed. Otherwise, within the three-second recheck, Get would hand
    // a handler the old cached list.
    Forget(p);
    Changed?.Invoke(p);
    var delta = entries.Count - before;
    return before == 0
      ? FormattableString.Invariant($"{name}: {entries.Count:N0} references")
      : delta == 0 ? FormattableString.Invariant($"{name}: {entries.Count:N0} references, no change")
        : FormattableString.Invariant($"{name}: {entries.Count:N0} references ({delta:+#,0;-#,0})");
  }

  static void Forget(RefProgram p) {
    lock (Gate) { Cache.Remove(p); LastLook.Remove(p); }
  }

  static string Clean(string s) => s.Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ').Trim();

  /// <summary>
  ///   The names are not all ASCII, so the bytes are decoded as UTF-8
  ///   first and only read as Latin-1 when they are not valid UTF-8.
  /// </summary>
  static string Decode(byte[] b) {
    try {
      // Throwing on invalid bytes is what triggers the Latin-1 fallback. A byte order mark
      // survives decoding, so it is removed here. Latin-1 maps every byte, so the fallback cannot
      // throw.
      return new System.Text.UTF8Encoding(false, true).GetString(b).TrimStart('\uFEFF');
    } catch (System.Text.DecoderFallbackException) {
      return System.Text.Encoding.Latin1.GetString(b);
    }
  }

  //--- Parsing ----------------------------------------------------------------

  /// <summary>The program a file is from, no matter what it is called.</summary>
  internal static RefProgram? Detect(string text) {
    if (text.StartsWith(Magic + "\t", StringComparison.Ordinal)) {
      // The second tab-separated field of the header is the program name that Store wrote.
      var name = text.Split('\t', '\n')[1];
      return Sources.FirstOrDefault(s => s.Name == name)?.Program;
    }
    // Only the start of the text is examined, which covers the header line or the first JSON
    // object.
    var head = text.Length > 600 ? text[..600] : text;
    // IOTA's full list is a JSON array; the others are told apart by
    // their column names.
    if (head.TrimStart().StartsWith("[") && head.Contains("\"refno\"")) return RefProgram.Iota;
    if (head.Contains("SummitCode")) return RefProgram.Sota;
    if (head.Contains("dxccEnum") && head.Contains("program")) return RefProgram.Wwff;
    if (head.Contains("\"reference\"") && head.Contains("entityId")) return RefProgram.Pota;
    return null;
  }

  /// <summary>
  ///   The entries of a raw list. SOTA's CSV may put a title line before
  ///   the header, which is skipped.
  /// </summary>
  internal static List<RefEntry> Parse(RefProgram p, string text) {
    return p switch {
      RefProgram.Pota => FromCsv(text, 0, r => new RefEntry(r["reference"], r["name"],
        Int(r["entityId"]), r["locationDesc"], r["grid"], Dbl(r["latitude"]), Dbl(r["longitude"]),
        r["active"] == "1", 0)),
      RefProgram.Wwff => FromCsv(text, 0, r => r["reference"].Length == 0 ? null
        : new RefEntry(r["reference"], r["name"], Int(r["dxccEnum"]), r["state"], r["iaruLocator"],
          Dbl(r["latitude"]), Dbl(r["longitude"]), r["status"] != "deleted", 0)),
      RefProgram.Sota => FromCsv(text, text.StartsWith("SOTA", StringComparison.Ordinal) ? 1 : 0, r =>
        new RefEntry(r["SummitCode"], r["SummitName"], 0, r["RegionName"], "",
          Dbl(r["Latitude"]), Dbl(r["Longitude"]), !Expired(r["ValidTo"]),
          Int(r.GetValueOrDefault("Points")))),
      _ => FromIota(text),
    };
  }

  static List<RefEntry> FromIota(string json) {
    var rows = new List<RefEntry>();
    foreach (var it in JArray.Parse(json)) {
      var code = (string?)it["refno"] ?? "";
      if (code.Length == 0) continue;
      // The list gives a range, not a point; the middle is what the map uses.
      double lat = (Dbl((string?)it["latitude_max"]) + Dbl((string?)it["latitude_min"])) / 2,
             lon = (Dbl((string?)it["longitude_max"]) + Dbl((string?)it["longitude_min"])) / 2;
      rows.Add(new RefEntry(code, (string?)it["name"] ?? "", Int((string?)it["dxcc_num"]),
        "", "", lat, lon, true, 0));
    }
    return rows;
  }

  /// <summary>dd/MM/yyyy, empty when the summit has no end date.</summary>
  static bool Expired(string ddmmyyyy) =>
    DateTime.TryParseExact(ddmmyyyy, "dd/MM/yyyy", CultureInfo.InvariantCulture,
      DateTimeStyles.None, out var end) && end < DateTime.UtcNow.Date;

  static int Int(string s) =>
    int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : 0;

  static double Dbl(string s) =>
    double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var n) ? n : 0;

  static List<RefEntry> FromCsv(string text, int skipLines,
      Func<Dictionary<string, string>, RefEntry?> make) {
    var rows = CsvRows(text).Skip(skipLines).ToList();
    var rich = new List<RefEntry>();
    if (rows.Count == 0) return rich;
    var h = rows[0];
    foreach (var r in rows.Skip(1)) {
      var m = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
      // Columns are matched by header name regardless of case. A short row gets empty cells for
      // the columns it lacks.
      for (var i = 0; i < h.Count; i++) m[h[i]] = i < r.Count ? r[i].Trim() : "";
      RefEntry? e;
      // A missing column throws here, and the whole list then comes back empty. Store rejects that
      // as too small, so a changed header cannot replace a good list with a partial one.
      try { e = make(m); } catch (KeyNotFoundException) { return new(); }
      // References are stored upper-case so they match the upper-cased input in Resolve.
      if (e != null && e.Ref.Length > 0) rich.Add(e with { Ref = e.Ref.ToUpperInvariant() });
    }
    return rich;
  }

  /// <summary>RFC 4180: "" is a quote, quoted cells may hold commas.</summary>
  static IEnumerable<List<string>> CsvRows(string text) {
    var row = new List<string>();
    var cell = new System.Text.StringBuilder();
    var q = false;
    for (var i = 0; i < text.Length; i++) {
      var c = text[i];
      if (q) {
        if (c == '"') {
          if (i + 1 < text.Length && text[i + 1] == '"') { cell.Append('"'); i++; }
          else q = false;
        } else cell.Append(c);
      } else if (c == '"') q = true;
      else if (c == ',') { row.Add(cell.ToString()); cell.Clear(); }
      else if (c is '\n' or '\r') {
        // CRLF counts as a single line break.
        if (c == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++;
        row.Add(cell.ToString()); cell.Clear();
        // A blank line parses as one empty cell and is dropped.
        if (row.Count > 1 || row[0].Length > 0) yield return row;
        row = new List<string>();
      } else cell.Append(c);
    }
    // This emits the last row when the text does not end in a line break.
    if (cell.Length > 0 || row.Count > 0) { row.Add(cell.ToString()); yield return row; }
  }

  /// <summary>
  ///   Built once per version of the file, and reused: the lookups by
  ///   reference and by prefix and number, and each country's prefixes.
  /// </summary>
  static RefList Build(RefProgram p, List<RefEntry> entries, time stamp) {
    // SOTA's list carries no country; every summit takes the country of
    // its own association before the prefixes are counted.
    if (p == RefProgram.Sota) {
      var byAssoc = new Dictionary<string, int>(StringComparer.Ordinal);
      for (var i = 0; i < entries.Count; i++) {
        var a = entries[i].Ref.Split('/')[0];
        // Each association is looked up only once. If no lookup is set, the country is 0.
        if (!byAssoc.TryGetValue(a, out var d))
          byAssoc[a] = d = DxccOfAssociation?.Invoke(a) ?? 0;
        // This replaces entries in the caller's list in place.
        entries[i] = entries[i] with { Dxcc = d };
      }
    }
    var all = new Dictionary<string, RefEntry>(StringComparer.Ordinal);
    var byNo = new Dictionary<(string, int), RefEntry>();
    var count = new Dictionary<int, Dictionary<string, int>>();
    foreach (var r in entries) {
      all[r.Ref] = r;
      if (SplitRef(r.Ref) is (var pre, var n)) {
        // TryAdd keeps the first entry for a prefix and number, while ByRef keeps the last. If one
        // list holds both "K-0001" and "K-1", ByRef keeps both, but only the first is found by
        // number.
        byNo.TryAdd((pre, n), r);
        if (!count.TryGetValue(r.Dxcc, out var d)) count[r.Dxcc] = d = new Dictionary<string, int>(StringComparer.Ordinal);
        d[pre] = d.GetValueOrDefault(pre) + 1;
      }
    }
    return new RefList {
      Program = p, Updated = stamp, ByRef = all, ByNumber = byNo,
      PrefixesByDxcc = count.ToDictionary(kv => kv.Key,
        kv => kv.Value.OrderByDescending(x => x.Value).Select(x => x.Key).ToList()),
    };
  }

  /// <summary>The country of a SOTA association, by the association's code.</summary>
  public static Func<string, int>? DxccOfAssociation { get; set; }

  //--- The compact file -----------------------------------------------------

  const string Magic = "#SA-REFS";

  /// <remarks>
  ///   One line per reference: ref, name, DXCC, location, grid, lat, lon,
  ///   active, points. Lines starting with '#' are skipped.
  /// </remarks>
  static List<RefEntry> ReadCompact(string file) {
    var all = new List<RefEntry>();
    foreach (var line in File.ReadLines(file, System.Text.Encoding.UTF8)) {
      if (line.Length == 0 || line[0] == '#') continue;
      var f = line.Split('\t');
      // A line needs at least the eight fields up to "active". Without a ninth field, points is 0.
      if (f.Length < 8) continue;
      all.Add(new RefEntry(f[0], f[1], Int(f[2]), f[3], f[4],
        Dbl(f[5]), Dbl(f[6]), f[7] == "1", f.Length > 8 ? Int(f[8]) : 0));
    }
    return all;
  }
}
