/*
 * Reads a contest definition made of key=value lines into a case-insensitive dictionary, then
 * derives entry boxes, their labels and the ADIF fields they fill from EntryWindowInfo, FrameText,
 * ZoneType and MultWindowType. Parse must fill Raw before BuildFields runs, and BuildFields calls
 * AssignFeeds once Fields exists; the public properties re-read Raw through Get on every access.
 * Keys that nothing acts on land in NotUnderstood, zone and section mismatches are explained in
 * Notes, and Report renders all of this as text. Static helpers list, resolve and migrate
 * definition files and folders on disk, logging failures instead of throwing them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace ShackAssistant.Helpers
{
    public sealed class CtdFile
    {
        /// <summary>
        /// Keys compare ignoring case, and for a repeated key the last line read wins.
        /// </summary>
        public Dictionary<string, string> Raw { get; } = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Stays empty for definitions built by Parse; only Load sets it, to the file name without
        /// its folder.
        /// </summary>
        public string SourceFile { get; private set; } = "";
        public List<ContestField> Fields { get; } = new();
        public List<string> NotUnderstood { get; } = new();
        /// <summary>
        /// Filled by AssignFeeds when a zone or section box cannot be mapped, and shown as note
        /// lines in Report.
        /// </summary>
        public List<string> Notes { get; } = new();

        public string Id => Get("Name");
        /// <summary>
        /// An empty or whitespace-only DisplayName falls back to the Name key.
        /// </summary>
        public string DisplayName => Get("DisplayName") is { Length: > 0 } n ? n : Id;
        public string CabrilloName => Get("CabrilloName");
        public string Mode => Get("Mode");
        public string Revision => Get("Revision");

        // case-insensitive lookup - the files are not consistent about it
        private string Get(string key) =>
            Raw.TryGetValue(key, out var v) ? v.Trim() : "";

        public string SendTemplate
        {
            get
            {
                // "{SERIAL}" is returned when the example starts with a serial, e.g. "001 5" gives
                // "{SERIAL}", while "599 CA" gives "" because 599 has no leading zero; a missing
                // example also gives "{SERIAL}".
                var e = Get("DefaultContestExchange");
                if (e.Length == 0) return "{SERIAL}";
                var first = e.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                return first.Length > 0 && IsSerialToken(first[0]) ? "{SERIAL}" : "";
            }
        }

        public string ExchangeExample => Get("DefaultContestExchange");

        // A serial number as N1MM writes it: digits with a leading zero, at
        // most five of them, or a run of '#'.
        internal static bool IsSerialToken(string t)
        {
            if (t.Length == 0) return false;
            // "00001" and "###" pass; "123" fails for lacking a leading zero, and "000000" fails
            // for having six digits.
            if (t.All(char.IsDigit) && t.StartsWith('0') && t.Length <= 5) return true;
            return t.All(c => c == '#');
        }

        /// <summary>
        /// A missing, non-numeric or out-of-range value (outside 1 to 4) falls back to 3, which
        /// Report shows as per band and mode.
        /// </summary>
        public int DupeType => int.TryParse(Get("DupeType"), out int n) && n >= 1 && n <= 4 ? n : 3;

        // QsoErrorString   "String_not_Empty" = these fields are required
        public bool RequireFields => Get("QsoErrorString").EndsWith("_not_Empty", StringComparison.OrdinalIgnoreCase);
        /// <summary>
        /// Both flags are independent, so a value such as "Numeric_not_Empty" makes both true.
        /// </summary>
        public bool NumericFields => Get("QsoErrorString").StartsWith("Numeric", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Returns paths relative to folder, subfolders included, sorted ignoring case; a blank or
        /// missing folder gives an empty list.
        /// </summary>
        public static List<string> FilesIn(string folder)
        {
            var files = new List<string>();
            if (folder.Trim().Length == 0 || !Directory.Exists(folder)) return files;
            foreach (var f in Directory.GetFiles(folder, "*.ctd", SearchOption.AllDirectories))
                files.Add(Path.GetRelativePath(folder, f));
            files.Sort(StringComparer.OrdinalIgnoreCase);
            return files;
        }

        // Where a saved/imported definition filename lives: its own folder.
        public static string FolderOf(string root, string relative)
        {
            // For root "root" and relative "sub/x.ctd" this returns "root/sub"; a blank argument
            // returns root unchanged.
            if (root.Trim().Length == 0 || relative.Trim().Length == 0) return root;
            return Path.GetDirectoryName(Path.Combine(root, relative)) ?? root;
        }

        // Resolve a remembered filename to one that is on disk right now:
        // exact, else by its base name (the app or the operator renamed one),
        // else null - not a guess at what the operator replaced it with.
        public static string? Resolve(
            string root,
            string remembered,
            IEnumerable<string> known)
        {
            var n = remembered.Trim();
            if (n.Length == 0) return null;
            // Order of known matters: the first match wins, so callers should pass a stable,
            // sorted list.
            foreach (var k in known)
                if (k.Equals(n, StringComparison.OrdinalIgnoreCase)) return k;
            // The base name drops the folder as well as the extension, so "old.udc" matches
            // "sub/old.ctd", and two files with one base name in different folders resolve to
            // whichever comes first.
            var baseName = Path.GetFileNameWithoutExtension(n);
            foreach (var k in known)
                if (Path.GetFileNameWithoutExtension(k)
                        .Equals(baseName, StringComparison.OrdinalIgnoreCase))
                    return k;
            return null;
        }

        // Did the contest folder hold files before they were .ctd everywhere?
        // Returns how many were renamed.
        public static int MigrateContestFiles(string folder)
        {
            var n = 0;
            if (folder.Trim().Length == 0 || !Directory.Exists(folder)) return 0;
            foreach (var pat in new[] { "*.udc", "*.contest" })
                foreach (var f in Directory.GetFiles(folder, pat,
                    SearchOption.AllDirectories))
                {
                    var dest = Path.ChangeExtension(f, ".ctd");
                    // An existing .ctd is never overwritten; the old file is left in place under
                    // its old extension.
                    if (File.Exists(dest)) continue;
                    try
                    {
                        File.Move(f, dest);
                        n++;
                    }
                    catch (Exception ex)
                    {
                        // A failed rename is logged and the loop goes on with the remaining files,
                        // so the count covers only successes.
                        AppLogger.App.Exception("Contest definition rename", ex);
                    }
                }
            if (n > 0)
                AppLogger.App.Info($"Contest definitions: {n} renamed to .ctd in {folder}");
            return n;
        }

        // Move an old settings folder into a new one, keeping what is there:
        // a rename should not look like a settings loss. A folder that already
        // exists wins - the new one may already hold contest work.
        public static int MigrateFolder(string oldFolder, string newFolder)
        {
            // Only the top level is moved: whole subfolders and files, each counted as one item.
            var moved = 0;
            if (oldFolder.Trim().Length == 0 || newFolder.Trim().Length == 0) return 0;
            if (!Directory.Exists(oldFolder) ||
                oldFolder.Equals(newFolder, StringComparison.OrdinalIgnoreCase))
                return 0;
            try
            {
                Directory.CreateDirectory(newFolder);
                foreach (var dir in Directory.GetDirectories(oldFolder))
                {
                    var dest = Path.Combine(newFolder, Path.GetFileName(dir));
                    // Skipped items stay in the old folder, which then keeps it from being deleted
                    // below.
                    if (Directory.Exists(dest)) continue;
                    Directory.Move(dir, dest);
                    moved++;
                }
                foreach (var f in Directory.GetFiles(oldFolder))
                {
                    var dest = Path.Combine(newFolder, Path.GetFileName(f));
                    if (File.Exists(dest)) continue;
                    File.Move(f, dest);
                    moved++;
                }
                // leave the old folder only if it still has something in it
                if (Directory.GetFileSystemEntries(oldFolder).Length == 0)
                    Directory.Delete(oldFolder);
            }
            catch (Exception ex)
            {
                // One failure ends the whole move, leaving some items moved; the count returned is
                // what was moved before it.
                AppLogger.App.Exception("Contest folder move", ex);
            }
            if (moved > 0)
                AppLogger.App.Info($"Contest folder: {moved} item(s) moved to {newFolder}");
            return moved;
        }

        /// <summary>
        /// Unlike FilesIn, this looks only in the top level and returns bare file names.
        /// </summary>
        private static List<string> Named(string folder, string pattern)
        {
            var files = new List<string>();
            if (folder.Trim().Length == 0 || !Directory.Exists(folder)) return files;
            foreach (var f in Directory.GetFiles(folder, pattern))
                files.Add(Path.GetFileName(f));
            files.Sort(StringComparer.OrdinalIgnoreCase);
            return files;
        }

        public static CtdFile Load(string path)
        {
            // File errors from reading are not caught here and reach the caller.
            var c = Parse(File.ReadAllLines(path));
            c.SourceFile = Path.GetFileName(path);
            return c;
        }

        public static CtdFile Parse(IEnumerable<string> lines)
        {
            var c = new CtdFile();
            foreach (var raw in lines)
            {
                var line = raw.Trim();
                // Blank lines, ';' and '#' comments and '[section]' headers are skipped, so keys
                // from all sections share one dictionary.
                if (line.Length == 0 || line.StartsWith(';') || line.StartsWith('#') || line.StartsWith('[')) continue;
                var eq = line.IndexOf('=');
                // A line with no '=' or beginning with '=' has no key and is dropped.
                if (eq <= 0) continue;
                var key = line[..eq].Trim();
                if (key.Length == 0) continue;
                // Only the first '=' splits, so "A=b=c" stores key A with value "b=c".
                c.Raw[key] = line[(eq + 1)..].Trim();
            }
            // Fields are built only after every line is in Raw, since labels and feeds read
            // several keys together.
            c.BuildFields();
            return c;
        }

        void BuildFields()
        {
            var entry = Get("EntryWindowInfo");
            // FrameText labels split on spaces as well as commas, so a single label cannot contain
            // a space.
            var labels = Get("FrameText").Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(l => l.Trim()).Where(l => l.Length > 0).ToList();

            // "Call" labels the callsign entry box, which N1MM draws itself;
            // it is not one of FrameText's names for an entry box
            var tokens = entry.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(p => p.Trim()).ToList();
            // Tokens starting with a digit are widths, not box names. Example:
            // "SntText,3,RcvText,3" has two boxes; with FrameText "Call Snt Rcv" the three labels
            // exceed two by one and "Call" is dropped.
            var entryCount = tokens.Count(x => x.Length > 0 && !char.IsDigit(x[0]));
            if (labels.Count == entryCount + 1 && labels[0].Equals("Call", StringComparison.OrdinalIgnoreCase))
                labels.RemoveAt(0);

            int labelIdx = 0;
            for (int i = 0; i < tokens.Count; i++)
            {
                var name = tokens[i];
                if (name.Length == 0 || char.IsDigit(name[0])) continue;
                // The width is the token after the name when it parses as a number, otherwise 0.
                int width = (i + 1 < tokens.Count && int.TryParse(tokens[i + 1], out var w)) ? w : 0;
                var key = KeyFor(name);
                if (key.Length == 0)
                {
                    NotUnderstood.Add("EntryWindowInfo: " + name);
                    if (IsEntryBox(name))
                        labelIdx++;          // it still occupied a FrameText slot
                    continue;
                }
                Fields.Add(new ContestField
                {
                    Key = key,
                    Label = labelIdx < labels.Count ? labels[labelIdx] : DefaultLabel(key),
                    Width = width
                });
                // The label index moves only past boxes that produced a field, keeping labels
                // aligned with the boxes.
                labelIdx++;
            }
            AssignFeeds();

            // whole-file documentation is not part of any one definition
            foreach (var (k, v) in Raw)
            {
                // Keys already acted on, documentation keys and empty values are not reported as
                // misunderstood.
                if (v.Length == 0 || Acted.Contains(k) || IsDocumentation(k)) continue;
                if (k.StartsWith("SA", StringComparison.OrdinalIgnoreCase)) continue;   // N1MM scoring-window config
                if (k.StartsWith("MB", StringComparison.OrdinalIgnoreCase)) continue;   // N1MM separate-multiplier-band defs
                NotUnderstood.Add(k);
            }
            // Sorting ignoring case keeps the report's list stable whatever the file order was.
            NotUnderstood.Sort(StringComparer.OrdinalIgnoreCase);
        }

        private void AssignFeeds() =>
            AssignFeeds(Raw, Fields, Notes);

        /// <summary>
        /// Static so it can be rerun on edited fields; each field's Feeds is reset first, so an
        /// earlier assignment never survives.
        /// </summary>
        public static void AssignFeeds(
            IReadOnlyDictionary<string, string> raw,
            IEnumerable<ContestField> fields,
            List<string>? notes = null)
        {
            // Lookups use raw's own comparer, which is case-insensitive when called with a
            // CtdFile's Raw.
            string Key(string i) => raw.TryGetValue(i, out var v) ? v.Trim() : "";
            var zoneType = Key("ZoneType").ToUpperInvariant();
            var sectionField = SectionField(Key("MultWindowType"));
            foreach (var f in fields)
            {
                f.Feeds = "";
                // Only letters count, so labels "CQ Zone" and "CQ-ZONE" both become "CQZONE".
                var letters = new string(f.Label.Where(char.IsLetter).ToArray())
                    .ToUpperInvariant();
                bool isCq = letters.Contains("CQZONE", StringComparison.Ordinal),
                     isIaru = letters.Contains("IARUZONE", StringComparison.Ordinal);
                // A zone label takes precedence over the box's key, and CQ wins if a label names
                // both zones.
                if (isCq || isIaru)
                {
                    var wanted = isCq ? "CQ" : "IARU";
                    // ZoneType must be exactly CQ or IARU after upper-casing to match; otherwise
                    // the box feeds nothing and a note explains why.
                    if (zoneType == wanted)
                        f.Feeds = isCq ? "CQZ" : "ITUZ";
                    else
                        notes?.Add(
                            $"FrameText \"{f.Label}\" names a {wanted} zone, but ZoneType is " +
                            $"{(zoneType.Length == 0 ? "not set" : zoneType)} - the box is NOT read " +
                            "as a zone (N1MM needs both).");
                    continue;
                }
                switch (f.Key)
                {
                    case "Section":
                        // The label never carried this: MultWindowType is what
                        // says what the box means.
                        f.Feeds = sectionField;
                        // An unmapped MultWindowType leaves the box feeding nothing, with a note
                        // naming the value or saying it is unset.
                        if (sectionField.Length == 0)
                        {
                            var key = Key("MultWindowType");
                            notes?.Add(
                                $"the {f.Label} box holds " +
                                (key.Length == 0 ? "a section of no stated kind (MultWindowType is not set)" :
                                 $"{key}, for which ADIF has no field of its own") +
                                " - it stays in the received exchange, and in no enumerated field.");
                        }
                        break;
                    case "Locator":
                        f.Feeds = "Locator"; break;
                    case "Name":
                        f.Feeds = "Name"; break;
                }
            }
        }

        // N1MM sorts a section box by MultWindowType: "Section" is the ARRL
        // list, "State" is states and provinces.
        public static string SectionField(string multWindowType) =>
            multWindowType.Trim().ToUpperInvariant() switch
            {
                "STATE" or "STATEPROVINCE" or "PROVINCE" or "PROVINCIE" or "OBLAST" => "State",
                "SECTION" => "ArrlSect",
                _ => "",
            };

        /// <summary>
        /// ArrlSect for "Section", State for the state-like kinds, and empty for anything else.
        /// </summary>
        public string SectionFeedsField => SectionField(Get("MultWindowType"));

        /// <summary>
        /// Keys this class reads itself; they never appear in NotUnderstood even when non-empty.
        /// </summary>
        static readonly HashSet<string> Acted = new(StringComparer.OrdinalIgnoreCase)
        {
            "Name", "DisplayName", "CabrilloName", "Mode", "Revision",
            "EntryWindowInfo", "FrameText", "DefaultContestExchange", "DupeType", "QsoErrorString",
            "ZoneType", "MultWindowType"
        };

        internal static bool IsDocumentation(string key)
        {
            // The prefix test covers numbered keys such as Comment1 and Comment2.
            if (key.StartsWith("Comment", StringComparison.OrdinalIgnoreCase)) return true;
            return new[] { "Description", "AuthorName", "Callsign", "Email", "EMailAddress", "LastUpdate" }
                .Contains(key, StringComparer.OrdinalIgnoreCase);
        }

        static bool IsEntryBox(string name) =>
            name.Trim().ToUpperInvariant() is
                "SNTTEXT" or "RCVTEXT" or "NAMETEXT" or "MISCTEXT" or "SECTTEXT"
                or "COMMENTTEXT" or "SNTNRTEXT" or "RCVNRTEXT" or "EXCHANGE1TEXT"
                or "GRIDSQUARETEXT";

        /// <summary>
        /// Names match ignoring case and surrounding spaces; any other name returns "" and is
        /// recorded as not understood.
        /// </summary>
        static string KeyFor(string ctdName) =>
            ctdName.Trim().ToUpperInvariant() switch
            {
                "SNTTEXT" => "SentRst",
                "RCVTEXT" => "RcvRst",
                "SNTNRTEXT" => "SentExchange",
                "RCVNRTEXT" => "RcvExchange",
                "EXCHANGE1TEXT" => "Exchange1",
                "NAMETEXT" => "Name",
                "COMMENTTEXT" => "Comment",
                "GRIDSQUARETEXT" => "Locator",
                "MISCTEXT" => "Misc",
                "SECTTEXT" => "Section",
                _ => "",
            };

        /// <summary>
        /// Keys without a short form use the key itself as label, e.g. "Locator" or "Misc".
        /// </summary>
        static string DefaultLabel(string key) =>
            key switch
            {
                "SentRst" => "Sent",
                "RcvRst" => "Rcvd",
                "SentExchange" => "Sent #",
                "RcvExchange" => "Rcv #",
                "Exchange1" => "Exchange",
                "Section" => "Sect",
                _ => key,
            };

        /// <summary>
        /// Builds three sections: what is used now, what is read but not yet acted on, and keys
        /// stored verbatim.
        /// </summary>
        public string Report()
        {
            var sb = new StringBuilder();
            sb.AppendLine($"{DisplayName} ({Id})");
            if (Revision.Length > 0) sb.AppendLine($"Revision {Revision}");
            sb.AppendLine();
            sb.AppendLine("In use:");
            sb.AppendLine($"  sends       {(SendTemplate.Length == 0 ? "(nothing yet — type your own)" : SendTemplate)}");
            var ex = ExchangeExample;
            // The example line is shown only when it differs from the send template, so a plain
            // "{SERIAL}" is not printed twice.
            if (ex.Length > 0 && !string.Equals(ex, SendTemplate, StringComparison.OrdinalIgnoreCase))
                sb.AppendLine($"  example     {ex}   <- the file's own example; type YOUR data instead");
            sb.AppendLine($"  fields      {(Fields.Count == 0 ? "(none)" : string.Join(", ", Fields.Select(f => f.Label + " [" + f.Key + "]")))}");
            if (RequireFields)
                sb.AppendLine("  those fields must be filled before a QSO can be logged");
            // One scoring line per pair from ContestExtras.From, showing only the pair's key.
            foreach (var pair in ContestExtras.From(Raw))
                sb.AppendLine($"  scoring     {pair.Key}");
            sb.AppendLine();

            sb.AppendLine("Read and kept, not acted on yet:");
            sb.AppendLine($"  dupes       {DupeType switch { 1 => "all bands", 2 => "per band", 4 => "not checked", _ => "per band and mode" }}");
            if (NumericFields)
                sb.AppendLine("  those fields take digits only");
            if (CabrilloName.Length > 0)
                sb.AppendLine($"  cabrillo    {CabrilloName}");
            var mine = Fields.Where(f => f.Feeds.Length > 0).ToList();
            // Lists only fields whose Feeds is set, e.g. "Sect -> ArrlSect"; the others go into
            // the received exchange.
            sb.AppendLine($"  own fields  {(mine.Count == 0 ? "(none - every box goes into the exchange)" : string.Join(", ", mine.Select(f => f.Label + " -> " + f.Feeds)))}");
            foreach (var n in Notes)
                sb.AppendLine($"  note        {n}");
            sb.AppendLine();
            sb.AppendLine($"Stored verbatim, not translated ({NotUnderstood.Count}):");
            sb.AppendLine("  " + (NotUnderstood.Count == 0 ? "(nothing)" : string.Join(", ", NotUnderstood)));
            return sb.ToString();
        }
    }
}
