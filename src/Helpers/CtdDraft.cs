/*
 * Holds the answers for one N1MM contest definition (.ctd) and converts them to the file's text
 * and back. Build writes fixed header sections, then an entry-window layout derived from the
 * exchange flags, then the exchange, dupe, points and pass-through keys and up to three multiplier
 * pages, and finally appends Extra. Load parses key=value lines into the same fields. Any key it
 * cannot represent is recorded in _keep and its line is moved into Extra, so Build skips its own
 * version and echoes the file's line at the end instead. Layout serves both directions: Build
 * writes it, and Load compares a file's boxes against it to decide whether to keep the file's
 * layout.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace ShackAssistant.Helpers;
/// <summary>
/// A contest that N1MM does not carry, written down one question at a time.
/// </summary>
public sealed class CtdDraft
{
    /// <summary>
    /// Prefix for the private multiplier keys of slots 2 and 3, giving SAMult2 and SAMult3; slot 1
    /// uses the literal SAMult. WriteMult and ReadMult both build these names, so they must stay in
    /// step.
    /// </summary>
    private const string K = "SA";
    // PassThrough: N1MM keys read from a loaded file and written back as the file had them.
    public static readonly string[] PassThrough =
    {
        "PointsMultByMode", "PointsMultByContinent", "PowerMult", "BonusPoints",
        "BonusPoints2", "PointsMultByBand", "PointsMultByCountry", "PointsMultByCategory",
        "PointsMultAtTimeGMT", "PointsMultAtTimeLocal", "SAPointsMultPortable", "IsWorkable",
        "DupeSqlString", "DupeQSOMinutesAgo", "DoNotCountMultOnlyFor", "DoNotCountMultOnlyFor2",
        "DoNotCountMultOnlyFor3", "CountMultOnlyForSec", "CountMultOnlyForSec2",
        "CountMultOnlyForSec3", "DoNotCountMeAsMult2", "DoNotCountMeAsMult3",
        "CQZoneMultContest", "ZoneType", "UsesWAECountries", "QsoNumbersByBand",
        "MinimumOffTime", "SingleOpCountableBandChange", "MultiOpCountableBandChange",
        "CountBandOrModeChange", "SOBandChangeCountMax", "MOBandChangeCountMax",
        "SOBandChangeTimerDuration", "MOBandChangeTimerDuration",
        "CabrilloVersion", "CabrilloFormat", "CabrilloString", "SpecialInstructions",
    };
    // The keys this class reads from a file it adopts.  A key not in this
    // set is kept as Extra - nothing is lost.
    private static readonly HashSet<string> Owned = new(new[]
    {
        "AuthorName", "Revision", "LastUpdate", "Name", "DisplayName", "CabrilloName", "Mode",
        "WebAddress", "EntryWindowInfo", "FrameText", "DefaultContestExchange", "QsoErrorString",
        "DupeType", "PointsPerContact",
        "NumMults", "Multiplier1Name", "Multiplier2Name", "Multiplier3Name",
        "MultSqlString", "MultSqlString2", "MultSqlString3",
        "IsMultPer", "IsMult1Per", "IsMult2Per", "IsMult3Per",
        "DoNotCountMeAsMult", "DoNotCountMeAsMult2", "DoNotCountMeAsMult3",
        "CountMultOnlyFor", "CountMultOnlyFor2", "CountMultOnlyFor3",
        "SAMult", "SAMult2", "SAMult3", "MultWindowType", "SACallAreas",
    }.Concat(PassThrough), StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Returns "" for a key the draft does not hold, which Factor treats as blank and so does not
    /// write.
    /// </summary>
    public string Key(string k) => Keys.TryGetValue(k, out var v) ? v : "";
    public string Name = "";
    public string DisplayName = "";
    public string CabrilloName = "";
    /// <summary>
    /// Load maps any mode other than CW, SSB or RTTY to MIXED, so this is also the fallback for an
    /// unknown or missing Mode.
    /// </summary>
    public string Mode = "MIXED";
    public string WebAddress = "";
    public string Author = "";
    public bool SendSerial = true;
    public string SendFixed = "";
    /// <summary>
    /// Only RxSerial starts on; the other receive flags start off. With all three receive flags
    /// off, Layout still adds a received-number box.
    /// </summary>
    public bool RxSerial = true, RxLocator, RxOther, RxOtherNumeric, RxMayBeEmpty;
    public string RxSerialLabel = "", RxLocatorLabel = "", RxOtherLabel = "";
    public bool AskName, AskComment, AskMisc;
    /// <summary>
    /// Load replaces this only with a parsed value from 1 to 4; anything else leaves 2.
    /// </summary>
    public int DupeType = 2;
    public int FlatPoints = 1;
    public bool PointsByContinent;
    public int PtsMyCountry = 1, PtsSameContinent = 2, PtsOtherContinent = 3;
    public WizMult Mult1 = WizMult.None;
    public int Mult1Per = 1;
    public bool Mult1NotMine;
    public string Mult1Only = "";
    public bool Mult2On;
    public WizMult Mult2 = WizMult.CountryPrefix;
    public int Mult2Per = 1;
    public string Mult2Only = "";
    public bool Mult3On;
    public WizMult Mult3 = WizMult.CqZone;
    public int Mult3Per = 1;
    public string Mult3Only = "";
    public string MultListName = "";
    // Dictionary[] lines the page asks about - empty or N/A leaves N1MM's own default
    public readonly Dictionary<string, string> Keys = new(StringComparer.OrdinalIgnoreCase);
    // ONE line, taken whole - it needs no syntax of its own.  Blank writes nothing.
    public string CallAreas = "";
    // The standard call-area table.
    public const string StandardCallAreas =
        "K=W, VE=VE/VO/VY, JA=JA, CE=CE, LU=LU, PY=PY, VK=VK, ZS=ZS, ZL=ZL, UA9=UA";
    // Lines kept verbatim from a loaded file and written back out
    public readonly List<string> Extra = new();
    /// <summary>
    /// Keys whose values come from a loaded file untouched. Build checks this set before writing
    /// its own version of a key, and the file's line, already moved into Extra, is written instead.
    /// </summary>
    private readonly HashSet<string> _keep = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Set only by Load, so a fresh draft has null here and TargetPath falls back to a folder built
    /// from CleanName.
    /// </summary>
    public string? EditingPath { get; private set; }
    /// <summary>
    /// Upper-cases the trimmed Name and keeps only letters, digits, '-' and '_'. For example, " cq
    /// ww-dx 2 " becomes "CQWW-DX2". It is used for both the Name= line and the folder and file
    /// name.
    /// </summary>
    public string CleanName
    {
        get
        {
            var sb = new StringBuilder();
            foreach (var ch in Name.Trim().ToUpperInvariant())
                if (char.IsLetterOrDigit(ch) || ch == '-' || ch == '_') sb.Append(ch);
            return sb.ToString();
        }
    }
    /// The loaded file's own path, or a folder named after the contest's Name.
    public string TargetPath(string ctdRoot)
        => EditingPath ?? Path.Combine(ctdRoot, CleanName, CleanName + ".ctd");
    /// The whole file - every value taken from a written-down answer.
    public string Build()
    {
        // The header is always written fresh: Revision is always 1.00 and LastUpdate is today's
        // UTC date. A loaded file's own Revision and LastUpdate are not carried over.
        var o = new List<string>
        {
            "[Author]", "AuthorName=" + Author.Trim(),
            "[File]", "Revision=1.00", "LastUpdate=" + DateTime.UtcNow.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            "[Contest]",
            "Name=" + CleanName,
            "DisplayName=" + DisplayName.Trim(),
            "CabrilloName=" + CabrilloName.Trim().ToUpperInvariant(),
            "Mode=" + Mode.Trim().ToUpperInvariant(),
        };
        if (WebAddress.Trim().Length > 0)
            o.Add("WebAddress=" + WebAddress.Trim());
        // Blank lines only separate groups in the output.
        o.Add("");
        // Where a loaded file's own entry layout is kept, it is not written again.
        if (!_keep.Contains("EntryWindowInfo"))
        {
            var layout = Layout();
            // Writes box and width pairs. With SendSerial and RxSerial only, this gives "SNTText,
            // 450, RCVText, 450, SntNrText, 500, RcvNrText, 500", and FrameText gives "Snt Rcv
            // Nr-S Nr-R". Labels are space-joined, so OneWord keeps each one a single token; Load
            // relies on this to pair the Nth label with the Nth box.
            o.Add("EntryWindowInfo=" + string.Join(", ", layout.Select(x => x.Key + ", " + x.Width)));
            o.Add("FrameText=" + string.Join(" ", layout.Select(x => x.Label)));
        }
        // With a serial and SendFixed "5NN", the exchange is "001 5NN". Without a serial, it is
        // the fixed text alone, which may be blank.
        var snt = SendSerial ? "001" + (SendFixed.Trim().Length > 0 ? " " + SendFixed.Trim() : "") : SendFixed.Trim();
        o.Add("DefaultContestExchange=" + snt);
        // True unless a locator is received or a received "other" field is not numeric. Load reads
        // RxOtherNumeric back from a leading "Numeric".
        var contiguousNumeric = !RxLocator && !(RxOther && !RxOtherNumeric);
        // RxMayBeEmpty takes precedence and writes "Any". Otherwise the choice is
        // "Numeric_not_Empty" or "Any_not_Empty" from the test above.
        o.Add("QsoErrorString=" + (RxMayBeEmpty ? "Any" : (contiguousNumeric ? "Numeric_not_Empty" : "Any_not_Empty")));
        o.Add($"DupeType={DupeType}");
        o.Add("");
        // Skipped when Load could not read the file's points. In that case the original line sits
        // in Extra.
        if (!_keep.Contains("PointsPerContact"))
        {
            if (PointsByContinent)
            {
                // For example, 1, 2 and 3 give "MyCountry, 1, SameContinent, 2, OtherContinent,
                // 3". ReadPoints accepts exactly this six-token shape back.
                o.Add($"PointsPerContact=MyCountry, {PtsMyCountry}, " +
                      $"SameContinent, {PtsSameContinent}, " +
                      $"OtherContinent, {PtsOtherContinent}");
            }
            else
                o.Add($"PointsPerContact={FlatPoints}");   // a bare number is a flat value
            o.Add("");
        }
        // Written in PassThrough's array order. Keys absent from Keys come back as "" and are
        // skipped by Factor.
        foreach (var k in PassThrough)                 // N1MM's own text, echoed verbatim
            Factor(o, k, Key(k));
        // The call-area table is written only when a country-prefix multiplier is in slot 1 or in
        // an active slot 2, never for slot 3. It also needs a non-blank table and a file value not
        // already kept.
        if (!_keep.Contains("SACallAreas") && CallAreas.Trim().Length > 0 &&
            (Mult1 == WizMult.CountryPrefix || (Mult2On && Mult2 == WizMult.CountryPrefix)))
        {
            o.Add("; Counted once per call area, not once per country: K5AAA and N5ZZZ are both W5.");
            o.Add("SACallAreas=" + CallAreas.Trim());
        }
        if (!_keep.Contains("MultWindowType") && MultListName.Trim().Length > 0)
            o.Add("MultWindowType=" + MultListName.Trim());
        // A mult page kept from the file (k2/k3) is written back with Extra, and still counts.
        bool k2 = _keep.Contains("MultSqlString2"), k3 = _keep.Contains("MultSqlString3"),
             m2 = Mult2On && Mult2 != WizMult.None && !k2,
             m3 = Mult3On && Mult3 != WizMult.None && !k3;
        // A third page is dropped when slot 2 is neither written nor kept, so no third page is
        // written without a second.
        if (m3 && !m2 && !k2) m3 = false;
        // Counts written or kept pages. For example, an active slot 2 and no slot 3 gives
        // NumMults=2, and no extra pages gives 1.
        if (!_keep.Contains("NumMults")) o.Add($"NumMults={(m3 || k3 ? 3 : (m2 || k2 ? 2 : 1))}");
        // Slot 1 is always written unless kept, even when it is None; in that case WriteMult
        // writes N/A.
        if (!_keep.Contains("MultSqlString")) WriteMult(o, Mult1, Mult1Per, Mult1NotMine, Mult1Only, 1);
        if (m2) WriteMult(o, Mult2, Mult2Per, false, Mult2Only, 2);
        if (m3) WriteMult(o, Mult3, Mult3Per, false, Mult3Only, 3);
        // Extra holds comment lines, lines without '=', keys outside Owned and every kept key. All
        // of them go after the generated lines.
        if (Extra.Count > 0)
        {
            o.Add("; kept from the file as it was");
            o.AddRange(Extra);
        }
        // Lines are joined with CRLF and the text ends with one.
        return string.Join("\r\n", o) + "\r\n";
    }
    /// <summary>
    /// The fixed order here matters. Load compares a file's box sequence against this list, so a
    /// file Build wrote reads back without its layout being kept.
    /// </summary>
    private List<(string Key, int Width, string Label)> Layout()
    {
        var rows = new List<(string, int, string)>
        {
            ("SNTText", 450, "Snt"),
            ("RCVText", 450, "Rcv"),
        };
        if (SendSerial)
            rows.Add(("SntNrText", 500, "Nr-S"));
        if (RxSerial)
            rows.Add(("RcvNrText", 500, OneWord(RxSerialLabel, "Nr-R")));
        if (RxLocator)
            rows.Add(("GridSquareText", 700, OneWord(RxLocatorLabel, "Loc")));
        if (RxOther)
            rows.Add(("Exchange1Text", 500, OneWord(RxOtherLabel, "Exch")));
        if (AskName)
            rows.Add(("NameText", 500, "Name"));
        if (AskComment)
            rows.Add(("CommentText", 500, "Cmt"));
        if (AskMisc)
            rows.Add(("MiscText", 400, "Misc"));
        // A received-number box is still added last when nothing is received, so the layout always
        // has at least three boxes.
        if (!RxSerial && !RxLocator && !RxOther)
            rows.Add(("RcvNrText", 500, "Nr-R"));
        return rows;
    }
    ///<summary>
    /// Writes one key, unless the loaded file's own value is kept or the
    /// value is blank - blank means N1MM's default stands.
    ///</summary>
    private void Factor(List<string> o, string key, string value)
    {
        // Returns silently for kept or blank values. Nothing is written, so the file's line in
        // Extra or the program's own default applies.
        if (_keep.Contains(key) || value.Trim().Length == 0)
            return;                                     // the file's own value stands
        o.Add(key + "=" + value.Trim());
        o.Add("");
    }
    /// <summary>
    /// slot is 1, 2 or 3. Slot 1 uses the unsuffixed key names, such as MultSqlString and
    /// IsMultPer, while slots 2 and 3 append their number.
    /// </summary>
    private void WriteMult(List<string> o, WizMult m, int per, bool notMine, string only, int slot)
    {
        var suffix = slot == 1 ? "" : slot.ToString();
        if (m == WizMult.None)
        {
            // Only slot 1 writes anything when unused. Build does not call this for a None slot 2
            // or 3, since m2 and m3 require a type.
            if (slot == 1) { o.Add("MultSqlString=N/A"); o.Add("IsMultPer=0"); }
            return;        // a dead slot 2/3 writes no keys at all
        }
        // Grid and Grid6 both map to "Grid", and any value not listed falls to "CallSign". Grid6
        // is told apart only by the extra SAMult key written below.
        var sql = m switch
        {
            WizMult.CountryPrefix => "CountryPrefix",
            WizMult.WpxPrefix => "WPXPrefix",
            WizMult.Section => "Section",
            WizMult.Exchange => "Exchange",
            WizMult.Grid => "Grid",
            WizMult.Grid6 => "Grid",
            WizMult.CqZone => "CQZONE",
            WizMult.ItuZone => "IARUZONE",
            WizMult.TwoLetterPrefix => "2LPREFIX",
            WizMult.LastLetter => "LASTLETTER",
            WizMult.GridField => "FIELD",
            _ => "CallSign",
        };
        // The name key always carries the slot number, even for slot 1 (Multiplier1Name). Only the
        // SQL and per keys drop the suffix there.
        o.Add($"Multiplier{slot}Name={MultLabel(m)}");
        o.Add($"MultSqlString{suffix}={sql}");
        o.Add(slot == 1 ? $"IsMultPer={per}" : $"IsMult{slot}Per={per}");
        // Build passes notMine only for slot 1, so DoNotCountMeAsMult2 and DoNotCountMeAsMult3 are
        // never written from here.
        if (notMine) o.Add($"DoNotCountMeAsMult{suffix}=True");
        if (only.Trim().Length > 0) o.Add($"CountMultOnlyFor{suffix}=" + only.Trim());
        if (m == WizMult.Grid6)
        {
            o.Add("; The FULL six-character locator - ShackAssistant's own key, N1MM ignores it.");
            // ReadMult checks this same key before the SQL value, so a Grid6 page reads back as
            // Grid6 and not as Grid.
            o.Add(slot == 1 ? "SAMult=Grid6" : $"{K}Mult{slot}=Grid6");
        }
        o.Add("");
    }
    /// <summary>
    /// Exchange and Section take their labels from the user's own wording, through OneWord, with a
    /// fixed word as the fallback.
    /// </summary>
    private string MultLabel(WizMult m) => m switch
    {
        WizMult.Exchange => OneWord(RxOtherLabel, "Exchange"),
        WizMult.Grid or WizMult.Grid6 => "Locator",
        WizMult.CountryPrefix => "Country",
        WizMult.WpxPrefix => "Prefix",
        WizMult.Section => OneWord(MultListName, "Sect"),
        WizMult.CqZone => "CQZone",
        WizMult.ItuZone => "ITUZone",
        WizMult.TwoLetterPrefix => "Pfx",
        WizMult.LastLetter => "Letter",
        WizMult.GridField => "Field",
        _ => "Callsign",
    };
    private static string OneWord(string s, string fallback)
    {
        // Only spaces are replaced, one hyphen each. For example, "Zone no" becomes "Zone-no", and
        // a blank or all-space value returns the fallback.
        var w = s.Trim().Replace(' ', '-');
        return w.Length > 0 ? w : fallback;
    }
    public static CtdDraft Load(string path)
    {
        // EditingPath is set first, so TargetPath later writes back to the same file.
        var d = new CtdDraft { EditingPath = path };
        // Holds only Owned keys, compared case-insensitively. A repeated key keeps its last value.
        var raw = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var line in File.ReadAllLines(path))
        {
            var t = line.Trim();
            if (t.Length == 0) continue;
            // Comment lines survive only through Extra, in file order. Section headers are dropped
            // because Build writes its own.
            if (t.StartsWith(";") || t.StartsWith("'")) { d.Extra.Add(t); continue; }
            if (t.StartsWith("[")) continue;
            var eq = t.IndexOf('=');
            // A line with no '=' or starting with '=' has no key and is kept as it stands.
            if (eq <= 0) { d.Extra.Add(t); continue; }
            var key = t[..eq].Trim();
            var val = t[(eq + 1)..].Trim();
            // A foreign key is rebuilt as key=value with the spaces around '=' removed.
            if (Owned.Contains(key)) raw[key] = val; else d.Extra.Add(key + "=" + val);                                 // kept verbatim on the way out
        }
        string Get(string k) => raw.TryGetValue(k, out var v) ? v : "";
        // Records the key as kept and moves the file's line into Extra. For a key absent from the
        // file, it only records the key.
        void Keep(string k) { d._keep.Add(k); if (raw.TryGetValue(k, out var v)) d.Extra.Add(k + "=" + v); }
        d.Name = Get("Name");
        d.DisplayName = Get("DisplayName");
        d.CabrilloName = Get("CabrilloName");
        d.Author = Get("AuthorName");
        d.WebAddress = Get("WebAddress");
        // The value is upper-cased before matching, so "cw" becomes CW.
        d.Mode = Get("Mode").ToUpperInvariant() switch { "CW" => "CW", "SSB" => "SSB", "RTTY" => "RTTY", _ => "MIXED" };
        // Empty box names and the widths are filtered out.
        var boxes = Get("EntryWindowInfo").Split(',').Select(x => x.Trim()).Where(x => x.Length > 0 && !int.TryParse(x, out _)).ToList();
        string[] labels = Array.Empty<string>();
        bool HasBox(string b) => boxes.Any(x => x.Equals(b, StringComparison.OrdinalIgnoreCase));
        // Reads labels when called, not when defined, so it must be used after labels is filled
        // below. The label is the FrameText token at the box's position: boxes [SNTText, RCVText,
        // RcvNrText] with "Snt Rcv Nr" give RcvNrText the label "Nr".
        string LabelOf(string box)
        {
            var i = boxes.FindIndex(b => b.Equals(box, StringComparison.OrdinalIgnoreCase));
            return i >= 0 && i < labels.Length ? labels[i] : "";
        }
        // The serial flag comes from the presence of the sent-number box, not from the exchange
        // text.
        d.SendSerial = HasBox("SntNrText");
        d.AskName = HasBox("NameText");
        d.AskComment = HasBox("CommentText");
        d.AskMisc = HasBox("MiscText");
        var qso = Get("QsoErrorString");
        d.RxSerial = HasBox("RcvNrText");
        d.RxLocator = HasBox("GridSquareText");
        d.RxOther = HasBox("Exchange1Text");
        d.RxOtherNumeric = qso.StartsWith("Numeric", StringComparison.OrdinalIgnoreCase);
        // Values "Any" and any "..._or_Empty" count as may-be-empty. "Any_not_Empty" and
        // "Numeric_not_Empty" do not.
        d.RxMayBeEmpty = qso.Equals("Any", StringComparison.OrdinalIgnoreCase)
            || qso.EndsWith("_or_Empty", StringComparison.OrdinalIgnoreCase);
        labels = Get("FrameText").Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries);
        d.RxSerialLabel = LabelOf("RcvNrText");
        d.RxLocatorLabel = LabelOf("GridSquareText");
        d.RxOtherLabel = LabelOf("Exchange1Text");
        // A layout that differs from the one Build() would write is kept as the file has it.
        if (!boxes.Select(b => b.ToUpperInvariant()).SequenceEqual(d.Layout().Select(x => x.Key.ToUpperInvariant())))
        {
            Keep("EntryWindowInfo");
            Keep("FrameText");
        }
        // CtdFile.IsSerialToken decides which tokens are the serial. Those are removed, and the
        // remaining tokens are rejoined with single spaces as the fixed part.
        var snt = Get("DefaultContestExchange").Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // The serial token is recognised by test, not by equality.
        d.SendFixed = string.Join(" ", snt.Where(x => !CtdFile.IsSerialToken(x)));
        if (int.TryParse(Get("DupeType"), out var dt) && dt >= 1 && dt <= 4) d.DupeType = dt;
        // Call-area table: blank stays blank.  ONE line, taken whole.
        d.CallAreas = Get("SACallAreas");
        // N1MM's text is echoed verbatim - whichever ones the file carries.
        foreach (var k in PassThrough)
            if (Get(k).Length > 0 && !Get(k).Equals("N/A", StringComparison.OrdinalIgnoreCase))
                d.Keys[k] = Get(k);
        ReadPoints(d, Get("PointsPerContact"), Keep);
        ReadMult(d, raw, 1, Keep);
        // Slots 2 and 3 are active only when their SQL key holds something other than N/A. Each is
        // read independently of the other.
        d.Mult2On = IsSet("MultSqlString2");
        if (d.Mult2On) ReadMult(d, raw, 2, Keep);
        d.Mult3On = IsSet("MultSqlString3");
        if (d.Mult3On) ReadMult(d, raw, 3, Keep);
        return d;
        // Declared after the return. As a local function it is still callable above.
        bool IsSet(string key) => Get(key).Length > 0 && !Get(key).Equals("N/A", StringComparison.OrdinalIgnoreCase);
    }
    // Reads the file's points - a flat value or a MyCountry/SameContinent/OtherContinent
    // table; anything else is kept as the file wrote it.
    private static void ReadPoints(CtdDraft d, string spec, Action<string> keep)
    {
        // A blank or missing value leaves the defaults: flat, 1 point.
        var ln = spec.Trim();
        if (ln.Length == 0) return;
        // A plain integer such as "2" is a flat value, and PointsByContinent stays false.
        if (int.TryParse(ln, out var flat)) { d.FlatPoints = flat; return; }
        var g = ln.Split(',').Select(x => x.Trim()).ToArray();
        var byKey = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        // Pairs each name with the following token where that token is a number. For example,
        // "MyCountry, 0, SameContinent, 1, OtherContinent, 3" gives 0, 1 and 3.
        for (var i = 0; i + 1 < g.Length; i += 2)
            if (int.TryParse(g[i + 1], out var v)) byKey[g[i]] = v;
        // Exactly six tokens with exactly the three continent names are required. Any other shape,
        // or a non-numeric value, keeps the file's line.
        if (g.Length == 6 && byKey.Count == 3 && byKey.ContainsKey("MyCountry")
            && byKey.ContainsKey("SameContinent") && byKey.ContainsKey("OtherContinent"))
        { d.PointsByContinent = true; d.PtsMyCountry = byKey["MyCountry"];
          d.PtsSameContinent = byKey["SameContinent"]; d.PtsOtherContinent = byKey["OtherContinent"]; }
        else keep("PointsPerContact");
    }
    // Reads one of the three mult pages: read clean -> the page carries it;
    // not understood -> the lines go back verbatim, where the file defines them.
    private static void ReadMult(CtdDraft d, Dictionary<string, string> raw, int slot, Action<string> keep)
    {
        // Values are trimmed, and a missing key reads as "".
        string G(string j) => raw.TryGetValue(j, out var v) ? v.Trim() : "";
        var suffix = slot == 1 ? "" : slot.ToString();
        var sql = G("MultSqlString" + suffix);
        WizMult mt;
        // The Grid6 marker is checked before the SQL value, so it takes precedence over
        // MultSqlString for that slot.
        if (G(slot == 1 ? "SAMult" : $"{K}Mult{slot}").Equals("Grid6", StringComparison.OrdinalIgnoreCase))
            mt = WizMult.Grid6;
        else
            mt = sql.ToUpperInvariant() switch
            {
                "N/A" or "" => WizMult.None,
                "EXCHANGE" => WizMult.Exchange,
                "SECTION" => WizMult.Section,
                "GRID" => WizMult.Grid,
                "COUNTRYPREFIX" => WizMult.CountryPrefix,
                "WPXPREFIX" => WizMult.WpxPrefix,
                "CALLSIGN" => WizMult.CallSign,
                "CQZONE" => WizMult.CqZone,
                "IARUZONE" => WizMult.ItuZone,
                "2LPREFIX" => WizMult.TwoLetterPrefix,
                "LASTLETTER" => WizMult.LastLetter,
                "FIELD" => WizMult.GridField,
                _ => WizMult.None,
            };
        // An unrecognised rule hands the whole page back: its SQL key, the list name, and the
        // name, per, only and not-mine keys are all kept from the file as written.
        if (mt == WizMult.None && sql.Length > 0 && !sql.Equals("N/A", StringComparison.OrdinalIgnoreCase))
        {
            // A rule this page never heard of - hand the whole page back
            keep("MultSqlString" + suffix);
            if (raw.ContainsKey("MultWindowType")) keep("MultWindowType");
            // The page's keys are kept directly, only where the file has them.
            foreach (var k in new[] { $"Multiplier{slot}Name", slot == 1 ? "IsMultPer" : $"IsMult{slot}Per", "CountMultOnlyFor" + suffix, "DoNotCountMeAsMult" + suffix })
                if (raw.ContainsKey(k)) { d._keep.Add(k); d.Extra.Add(k + "=" + raw[k]); }
            if (slot > 1) d._keep.Add("MultSqlString" + suffix);   // a Mult2/3 of its own
            return;
        }
        // Slot 1 reads IsMultPer, or IsMult1Per when that is blank. Any value outside 1 to 4, such
        // as the 0 written for an empty slot 1, becomes 1.
        var per = int.TryParse(slot == 1 ? (G("IsMultPer").Length > 0 ? G("IsMultPer") : G("IsMult1Per")) : G($"IsMult{slot}Per"), out var pv) && pv >= 1 && pv <= 4 ? pv : 1;
        var only = G("CountMultOnlyFor" + suffix);
        var notMine = G("DoNotCountMeAsMult" + suffix).Equals("True", StringComparison.OrdinalIgnoreCase);
        // All slots share one MultWindowType key, so whichever slot reads it sets the same list
        // name.
        if (G("MultWindowType").Length > 0) d.MultListName = G("MultWindowType");
        if (slot == 1) { d.Mult1 = mt; d.Mult1Per = per; d.Mult1Only = only; d.Mult1NotMine = notMine; }
        else if (slot == 2) { d.Mult2 = mt; d.Mult2Per = per; d.Mult2Only = only; }
        else { d.Mult3 = mt; d.Mult3Per = per; d.Mult3Only = only; }
    }
}
