using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ShackAssistant.Helpers
{
    /// <summary>
    /// CW sending macros — the CW half of Key Master. One stored book of named sets, and
    /// one set of tags that Expand fills in from the quick log, the rig and the station.
    ///
    /// {DATE}, {TIME} and the greetings are answers from the clock and are never cut;
    /// only the RST and exchange tags are.
    /// </summary>
    public static class CwMacros
    {
        public const string MyGroup = "My station";
        public const string HisGroup = "His station";
        public const string QsoGroup = "QSO";
        public const string ControlGroup = "Control";

        // What a saved set or book says about itself. Anything else is not a macro file,
        // and the error should say so rather than claim a date is not a set.
        public const string KindSet = "cw-macro-set";
        public const string KindBook = "cw-macro-sets";

        private static string FilePath() => AppSettings.UserCwMacroFile();

        // The RTTY set's own file, before Key Master held both. Folded into the book once;
        // the file is then set aside rather than deleted.
        private static string OldRttyPath()
            => System.IO.Path.Combine(AppSettings.SettingsFolder, "rtty_macros.json");

        // Colour is stored as a small number, not a hex string, so editing the file after
        // a redesign cannot leave macros carrying colours the app no longer knows.
        public static Color ColourOf(CwMacro m)
        {
            // Index 0 and anything outside the palette both give the Default colour, so a number
            // written by a later build with more colours, or a negative one typed by hand, still
            // shows a button.
            int i = m.Colour;
            return (i > 0 && i < Palette.Length) ? Palette[i].Colour : Palette[0].Colour;
        }

        // What a macro button shows. A backslash followed by a character that names one of
        // the button symbols is shown as that symbol. Anything else is left alone: a bare
        // backslash, or one followed by a character with no symbol, stays exactly as typed.
        public static string ButtonLabel(string raw)
        {
            if (string.IsNullOrEmpty(raw) || raw.IndexOf('\\') < 0) return raw ?? "";

            var sb = new StringBuilder(raw.Length);
            for (int i = 0; i < raw.Length; i++)
            {
                if (raw[i] != '\\' || i + 1 >= raw.Length) { sb.Append(raw[i]); continue; }

                // Two characters are always available here, because the check above has already
                // passed over a backslash that ends the string.
                string code = raw.Substring(i, 2);

                // \\ is a literal backslash, so the next character must not pair with it —
                // otherwise "\\^" would come back as a symbol when it is really \ then a caret.
                if (code == "\\\\") { sb.Append('\\'); i++; continue; }

                var hit = Array.Find(ButtonSymbols, x => x.Code == code);
                // No symbol for this pair: only the backslash is copied now, and the next
                // character is copied on its own pass. So "\q" stays "\q".
                if (hit.Glyph == null) { sb.Append(raw[i]); continue; }

                sb.Append(hit.Glyph);
                // Step past the code character as well, so "\>" becomes one "▶" and not "▶>".
                i++;                                   // the character that followed the backslash
            }
            return sb.ToString();
        }

        // A macro can ask the keyer to do something other than send the expanded text, by
        // containing one of the bracketed commands in ControlTags.
        public static bool IsControlTag(string tag)
            => Array.Exists(ControlTags, t => string.Equals(t.Tag, tag, StringComparison.OrdinalIgnoreCase));

        // Splits a macro's text into what to send and what to do, comparing each bracketed
        // run case-insensitively.
        //
        // Each command is recorded with its position in the text that is left, so it can be
        // carried out in order with the characters around it.
        //
        // What is NOT a command goes through untouched, and on purpose: a stray < with no
        // closing > has none in it, and "3<5>4" on the air is numbers, not an instruction
        // the keyer should obey.
        public static (string Text, List<(int Index, string what)> Commands) SplitControls(string text)
        {
            var commands = new List<(int, string)>();
            if (string.IsNullOrEmpty(text) || text.IndexOf('<') < 0) return (text ?? "", commands);

            var plain = new StringBuilder(text.Length);
            for (int i = 0; i < text.Length; i++)
            {
                if (text[i] != '<') { plain.Append(text[i]); continue; }

                // The tag runs to the first > after the <. In "<<STOP>" that gives "<<STOP>",
                // which is not a command, so the first < is kept as text and the scan carries on
                // from the second <, which then matches <STOP>.
                int close = text.IndexOf('>', i);
                if (close < 0) { plain.Append(text[i]); continue; }

                // Upper-cased so "<stop>" and "<Stop>" are recorded as "<STOP>", the form callers
                // compare against.
                string tag = text.Substring(i, close + 1 - i).ToUpperInvariant();
                if (!IsControlTag(tag))               { plain.Append(text[i]); continue; }

                // The index is the length of the plain text so far. In "CQ<STOP>DE" the command
                // sits at 2, between "CQ" and "DE" in the returned "CQDE".
                commands.Add((plain.Length, tag));
                // Jump to the >, and the loop's i++ moves past it, so none of the tag's characters
                // reach the plain text.
                i = close;
            }
            return (plain.ToString(), commands);
        }

        // Cut numbers: 9 becomes N and 0 becomes T, so "599" sends as "5NN". Off, or
        // empty text, passes through.
        private static string Cut(string s, bool on)
            => (on && s.Length > 0) ? s.Replace('9', 'N').Replace('0', 'T') : s;

        // An exchange is cut only when cut numbers are on AND it is all digits, so a call
        // or "PA3ABC" in the exchange field never comes out lettered.
        private static string CutSerial(string s, bool on)
            => (on && s.Length > 0 && s.All(char.IsDigit)) ? Cut(s, true) : s;

        // Letters the keyer cannot send. The special map handles those that do not
        // decompose; everything else loses its accents and keeps its base letter.
        public static string Fold(string text)
        {
            // Null and empty both come back as "", never null.
            if (string.IsNullOrEmpty(text)) return "";
            var sb = new StringBuilder(text.Length);
            foreach (char ch in text)
            {
                // The special map is applied first. Those letters have no decomposed form, so the
                // accent stripping below would leave them as they are.
                var hit = Array.Find(Special, x => x.Ch == ch);
                if (hit.Repl != null) sb.Append(hit.Repl);
                else sb.Append(ch);
            }
            // FormD splits an accented letter into its base letter plus combining marks, and the
            // marks are dropped. "é" becomes "e", and "Ærø" becomes "AEro" by way of the map and
            // then the strip.
            var d = new StringBuilder(sb.Length);
            foreach (char c in sb.ToString().Normalize(NormalizationForm.FormD))
                if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
                    d.Append(c);
            // Recomposed so that anything still decomposed is returned as single characters.
            return d.ToString().Normalize(NormalizationForm.FormC);
        }

        /// <summary>
        /// The hour decides the greeting: before 12 is morning, 12 to 17 is afternoon, 18 and later
        /// is evening.
        /// </summary>
        internal static string GreetingFor(DateTime local)
            => local.Hour < 12 ? "GOOD MORNING"
             : local.Hour < 18 ? "GOOD AFTERNOON"
             : "GOOD EVENING";

        /// <summary>
        /// The night runs across midnight: hours 22 to 3 give GN, 4 to 11 GM, 12 to 17 GA and 18 to
        /// 21 GE.
        /// </summary>
        internal static string ShortGreetingFor(DateTime local)
            => local.Hour < 4 ? "GN" : local.Hour < 12 ? "GM"
             : local.Hour < 18 ? "GA" : local.Hour < 22 ? "GE" : "GN";

        // Expands {TAGS}. Unknown {…} runs are left alone, found by walking to the next }
        // rather than a regex so a stray brace in operator text cannot swallow a tag.
        // For the keyer the result is folded and in capitals; text that goes out as it is typed
        // (Bleeps chat, SSTV captions) keeps its letters.
        public static string Expand(string text, CwMacroContext c, bool keyer = true)
        {
            if (string.IsNullOrEmpty(text)) return "";
            // Read once, so {DATE}, {TIME} and the greetings in one macro all agree, even if the
            // minute or the day turns over while it expands.
            var now = DateTime.UtcNow;
            var sb = new StringBuilder(text.Length + 32);

            for (int i = 0; i < text.Length; i++)
            {
                if (text[i] != '{') { sb.Append(text[i]); continue; }
                int close = text.IndexOf('}', i);
                // A { with no } after it anywhere stays as text.
                if (close < 0) { sb.Append(text[i]); continue; }

                // Case-insensitive: "{call}" matches "{CALL}".
                string tag = text.Substring(i, close - i + 1).ToUpperInvariant();
                string v = tag switch
                {
                    "{CALL}"            => c.Call,
                    "{NAME}"            => c.Name,
                    "{LOCATOR}"         => c.Locator,
                    "{RST_SENT}"        => Cut(c.RstSent, c.CutNumbers),
                    "{RST_RCVD}"        => Cut(c.RstReceived, c.CutNumbers),
                    "{STX}"             => CutSerial(c.ExchangeSent, c.CutNumbers),
                    "{SRX}"             => CutSerial(c.ExchangeReceived, c.CutNumbers),
                    "{COMMENT}"         => c.Comment,
                    "{BAND}"            => c.Band,
                    "{FREQ}"            => c.Frequency,
                    "{MODE}"            => c.Mode,
                    "{DATE}"            => now.ToString("yyyy-MM-dd"),
                    "{TIME}"            => now.ToString("HH:mm"),
                    "{GREETING}"        => GreetingFor(DateTime.Now),
                    "{HISGREETING}"      => GreetingFor(c.HisUtcOffset is { } h      ? now.AddHours(-h) : DateTime.Now),
                    "{HISGREETING_SHORT}" => ShortGreetingFor(c.HisUtcOffset is { } h2 ? now.AddHours(-h2) : DateTime.Now),
                    "{MYCALL}"          => c.MyCall,
                    "{MYOP}"            => c.MyOperator,
                    "{MYLOCATOR}"       => c.MyLocator,
                    "{MYLOCATION}"      => c.MyLocation,
                    "{MYNAME}"          => c.MyName,
                    "{MYFORENAME}"      => c.MyForename,
                    "{MYSURNAME}"       => c.MySurname,
                    "{MYSTREET}"        => c.MyStreet,
                    "{MYPOSTALCODE}"    => c.MyPostalcode,
                    "{MYCITY}"          => c.MyCity,
                    "{MYCOUNTY}"        => c.MyCounty,
                    "{MYCOUNTRY}"       => c.MyCountry,
                    "{MYCQZ}"           => c.MyCqZone,
                    "{MYITUZ}"          => c.MyItuZone,
                    _ => null
                };

                // An unknown tag copies only its {. The scan goes on from the next character, so
                // in "{X{CALL}" the inner {CALL} is still found and filled in.
                if (v == null) { sb.Append(text[i]); continue; }
                sb.Append(v);
                // Skip to the }, so the filled-in value is never scanned again. A value that
                // itself contains "{CALL}" is sent as it reads.
                i = close;
            }
            // Folding comes before upper-casing. So "ß" becomes "ss" and then "SS", and every
            // value leaves in capitals whatever case the log holds.
            return keyer ? Fold(sb.ToString()).ToUpperInvariant() : sb.ToString();
        }

        // ---------------- Storage ----------------

        public static CwMacroBook Load()
            => SeedContestSet(FoldInRtty(LoadInner()));

        // The old RTTY file is folded into this book, so CW and RTTY stop being separate
        // lists that have to be kept in step.
        //
        // A file that holds a bare array becomes one set named RTTY; a book brings its own
        // sets. Each is folded in once, under a name that cannot collide, and the file is
        // renamed rather than deleted so an update cannot lose anyone's macros.
        private static CwMacroBook FoldInRtty(CwMacroBook book)
        {
            string old = OldRttyPath();
            if (!System.IO.File.Exists(old)) return book;

            try
            {
                string file = System.IO.File.ReadAllText(old).TrimStart();
                var sets = file.StartsWith('[')
                    ? new List<CwMacroSet>
                      { new() { Name = "RTTY", Macros = JsonConvert.DeserializeObject<List<CwMacro>>(file) ?? new List<CwMacro>() } }
                    : JsonConvert.DeserializeObject<CwMacroBook>(file)?.Sets ?? new List<CwMacroSet>();

                // Only sets that actually hold macros are counted and added. Empty ones are
                // dropped without a word.
                int folded = 0;
                foreach (var s in sets)
                {
                    if (s.Macros.Count == 0) continue;
                    // A blank name falls back to RTTY, and FreeName keeps it from clashing with a
                    // set already in the book.
                    s.Name = FreeName(book, string.IsNullOrWhiteSpace(s.Name) ? "RTTY" : s.Name);
                    book.Sets.Add(s);
                    folded++;
                }

                // Saved before the file is moved, so a crash between the two cannot lose it.
                Save(book);
                // With overwrite on, a .merged file left from an earlier fold is replaced. If
                // anything above throws, the old file stays where it is and the fold is tried
                // again on the next load.
                System.IO.File.Move(old, old + ".merged", overwrite: true);
                AppLogger.App.Info($"Key Master macros: folded {folded} RTTY set(s) into the one book");
            }
            catch (Exception ex)
            {
                AppLogger.App.Exception("Key Master macros: RTTY merge", ex);
            }
            return book;
        }

        private static string FreeName(CwMacroBook book, string wanted)
        {
            // Names clash regardless of case, so "rtty" counts as taken when "RTTY" exists.
            bool Taken(string n) => book.Sets.Any(s => string.Equals(s.Name, n, StringComparison.OrdinalIgnoreCase));
            if (!Taken(wanted)) return wanted;
            // The first free suffix wins. With "RTTY" and "RTTY 2" taken, the result is "RTTY 3".
            // The count starts at 2, because the bare name is already the first.
            for (int i = 2; ; i++) if (!Taken($"{wanted} {i}")) return $"{wanted} {i}";
        }

        // The Contest set is added once, so there is something to switch to — and it stops
        // there, so a set that has been removed or changed is never put back.
        private static CwMacroBook SeedContestSet(CwMacroBook book)
        {
            // The flag is stored in the book and saved with it. Once set, deleting or renaming the
            // Contest set never brings it back.
            if (book.ContestSeeded) return book;
            book.ContestSeeded = true;

            // A set the operator already called Contest, in any case, is left alone, and no second
            // copy is added.
            if (!book.Sets.Any(s => string.Equals(s.Name, "Contest", StringComparison.OrdinalIgnoreCase)))
                book.Sets.Add(new CwMacroSet { Name = "Contest", Macros = ContestDefaults() });

            Save(book);
            return book;
        }

        // The CW macros a contest wants. SendNow is off on the two serial ones, which only
        // change the sent exchange.
        public static List<CwMacro> ContestDefaults() => new()
        {
            new CwMacro { Title = "CQ contest", Button = "CQ TEST", Colour = 2, ClearFirst = true,
                Text = "CQ TEST DE {MYCALL} {MYCALL} TEST" },
            new CwMacro { Title = "Exchange", Button = "EXCH", Colour = 1,
                Text = "{CALL} 599 {STX} {STX}" },
            new CwMacro { Title = "Thanks, next", Button = "TU QRZ", Colour = 4,
                Text = "TU DE {MYCALL} QRZ" },
            new CwMacro { Title = "Again please", Button = "AGN",
                Text = "AGN AGN" },
            new CwMacro { Title = "Number again", Button = "NR?",
                Text = "NR? NR?" },
            new CwMacro { Title = "His call", Button = "HIS",
                Text = "{CALL} " },
            new CwMacro { Title = "Serial back one", Button = "NR-", Colour = 5, SendNow = false,
                Text = "<SERIAL->" },
            new CwMacro { Title = "Serial forward one", Button = "NR+", Colour = 5, SendNow = false,
                Text = "<SERIAL+>" },
        };

        // A bare array of macros is the old single list and becomes one set holding them,
        // so updating the app does not erase macros the operator had already made.
        private static CwMacroBook LoadInner()
        {
            try
            {
                // A missing file gives the default book, which is not written out here.
                if (!System.IO.File.Exists(FilePath())) return DefaultBook();
                string file = System.IO.File.ReadAllText(FilePath()).TrimStart();

                if (file.StartsWith('['))
                {
                    var legacy = JsonConvert.DeserializeObject<List<CwMacro>>(file);
                    // An empty or null array is treated like a missing file and gives the default
                    // book, not an empty one.
                    if (legacy is { Count: > 0 })
                    {
                        AppLogger.App.Info($"CW macros: converted {legacy.Count} keys into a set named Default");
                        return new CwMacroBook
                        {
                            Active = "Default",
                            Sets = { new CwMacroSet { Name = "Default", Macros = legacy } },
                        };
                    }
                    return DefaultBook();
                }

                var b = JsonConvert.DeserializeObject<CwMacroBook>(file);
                // A book with no sets falls through to the default, so the window never opens onto
                // nothing.
                if (b is { Sets.Count: > 0 })
                {
                    // A set saved twice over is undoubled here, so the next save writes it
                    // back once.
                    foreach (var set in b.Sets) Undouble(set);
                    return b;
                }
            }
            catch (Exception ex)
            {
                AppLogger.App.Exception("CW macros load", ex);
                // The unreadable file is kept aside, so saving the default book cannot lose it.
                try { System.IO.File.Copy(FilePath(), FilePath() + ".damaged", overwrite: true); }
                catch (Exception cex) { AppLogger.App.Exception("CW macros keep damaged file", cex); }
            }
            return DefaultBook();
        }

        public static void Save(CwMacroBook book)
        {
            try
            {
                System.IO.Directory.CreateDirectory(AppSettings.SettingsFolder);
                System.IO.File.WriteAllText(FilePath(), JsonConvert.SerializeObject(book, Formatting.Indented));
            }
            catch (Exception ex) { AppLogger.App.Exception("CW macros save", ex); }
        }

        // ---------------- Sharing ----------------

        // A set written out, or a whole book. The kind is recorded so trying to import a
        // QSL template — also JSON — is refused with a sentence rather than parsed as an
        // empty book and reported as having found nothing.
        public static void ExportSet(CwMacroSet set, string path)
        {
            // The kind goes in as an extra property next to the set's own fields. Loading ignores
            // it, and import uses it to tell files apart.
            var o = JObject.FromObject(set);
            o["_kind"] = KindSet;
            System.IO.File.WriteAllText(path, o.ToString(Formatting.Indented));
        }

        public static void ExportBook(CwMacroBook book, string path)
        {
            var o = JObject.FromObject(book);
            o["_kind"] = KindBook;
            System.IO.File.WriteAllText(path, o.ToString(Formatting.Indented));
        }

        // Everything the file offered, in the order it offered it — a set brings one, a
        // book brings its own, and a bare array of macros brings the set it would have
        // become on load. Nothing here decides what to do with them.
        // Thrown with a sentence that is shown as it is: a file with the wrong insides
        // should say "that is a QSL template", not a parser's account of it.
        public static List<CwMacroSet> ImportSets(string path)
        {
            string file = System.IO.File.ReadAllText(path).TrimStart();

            // A bare array is how the file was before sets existed. It goes in under the
            // file's name.
            if (file.StartsWith('['))
            {
                var bare = JsonConvert.DeserializeObject<List<CwMacro>>(file);
                // Null and empty arrays both count as no macros.
                if (bare is not { Count: > 0 })
                    throw new System.IO.InvalidDataException("There are no macros in that file.");
                return new List<CwMacroSet> { new() { Name = System.IO.Path.GetFileNameWithoutExtension(path), Macros = bare } };
            }

            var o = JObject.Parse(file);
            // Files written before the kind was recorded have none, and they are judged by their
            // shape below.
            string kind = (string?)o["_kind"] ?? "";

            // A QSL template has no Macros, so without this it would be reported as a file
            // with no macros — true, and the wrong thing to say about it.
            if (kind.StartsWith("qsl-"))
                throw new System.IO.InvalidDataException("That is a QSL template, not a set of macros.");

            // The book test comes first. A file holding both Sets and Macros is read as a book.
            if (kind == KindBook || o["Sets"] is not null)
            {
                var b = o.ToObject<CwMacroBook>();
                if (b is not { Sets.Count: > 0 }) throw new System.IO.InvalidDataException("There are no macro sets in that file.");
                return b.Sets;
            }
            if (kind == KindSet || o["Macros"] is not null)
            {
                var s = o.ToObject<CwMacroSet>();
                if (s is not { Macros.Count: > 0 }) throw new System.IO.InvalidDataException("There are no macros in that file.");
                // A blank set name takes the file's name, in the same way a bare array does.
                if (s.Name.Trim().Length == 0) s.Name = System.IO.Path.GetFileNameWithoutExtension(path);
                return new List<CwMacroSet> { s };
            }
            throw new System.IO.InvalidDataException("That file does not hold macros.");
        }

        // A set saved twice over arrives as its macro list repeated. This finds that
        // pattern and gives up at the first place it stops fitting, so a set that happens
        // to have two SIMILAR macros is not mistaken for one written twice.
        private static void Undouble(CwMacroSet set)
        {
            // This repeats until the list stops halving. Eight macros in the pattern ABABABAB go
            // to ABAB and then AB. AB itself stops, because A and B differ.
            while (set.Macros.Count >= 2 && set.Macros.Count % 2 == 0)
            {
                // Every macro in the first half must match its partner at i + half. A single
                // mismatch returns and leaves the list whole.
                int half = set.Macros.Count / 2;
                for (int i = 0; i < half; i++)
                    if (!Same(set.Macros[i], set.Macros[i + half])) return;
                set.Macros.RemoveRange(half, half);
                AppLogger.App.Info($"CW macros: set '{set.Name}' held two copies of itself; kept {half} keys");
            }
        }

        /// <summary>
        /// Every stored field is compared, so two macros that differ only in colour or in being
        /// enabled are kept as separate macros.
        /// </summary>
        private static bool Same(CwMacro a, CwMacro b)
            => a.Title == b.Title && a.Button == b.Button && a.Text == b.Text &&
               a.SendNow == b.SendNow && a.NewLine == b.NewLine &&
               a.ClearFirst == b.ClearFirst && a.Enabled == b.Enabled && a.Colour == b.Colour;

        // The book a fresh install (or an explicit restore of the defaults) starts from —
        // one set, named and made active, so what the window then shows is true.
        public static CwMacroBook DefaultBook() => new()
        {
            Active = "Default",
            Sets = { new CwMacroSet { Name = "Default", Macros = Defaults() } },
        };

        // The set a fresh install holds.
        public static List<CwMacro> Defaults() => BaseDefaults();

        private static List<CwMacro> BaseDefaults() => new()
        {
            new CwMacro { Title = "CQ", Button = "CQ", Colour = 2, ClearFirst = true,
                Text = "CQ CQ CQ DE {MYCALL} {MYCALL} {MYCALL} PSE K" },
            new CwMacro { Title = "His call / mine", Button = "HIS/MY",
                Text = "{CALL} DE {MYCALL} " },
            new CwMacro { Title = "My call, short", Button = "MY SHORT",
                Text = "DE {MYCALL} K" },
            new CwMacro { Title = "My call, long", Button = "MY LONG",
                Text = "{CALL} {CALL} DE {MYCALL} {MYCALL} {MYCALL} K" },
            new CwMacro { Title = "Report", Button = "REPORT", Colour = 1, ClearFirst = true,
                Text = "{CALL} DE {MYCALL} = UR RST {RST_SENT} {RST_SENT} = OP {MYOP} = QTH {MYLOCATION} = HW? {CALL} DE {MYCALL} K" },
            new CwMacro { Title = "Report, short", Button = "RPRT SHORT", Colour = 1,
                Text = "UR RST {RST_SENT} {RST_SENT} = OP {MYOP} = QTH {MYLOCATION} K" },
            new CwMacro { Title = "Say again", Button = "?",
                Text = "?" },
            new CwMacro { Title = "73", Button = "73", Colour = 4,
                Text = "TNX FER NICE QSO = 73 ES GB = {CALL} DE {MYCALL} SK" },
            new CwMacro { Title = "Dit dit", Button = "dit dit",
                Text = "E E" },
        };

        // Stored as the index, so an update that adds a colour does not rewrite what was
        // already chosen.
        public static readonly (string Name, Color Colour)[] Palette = {
            ("Default", SystemColors.Control),
            ("Blue",    Color.FromArgb(203, 224, 248)),
            ("Green",   Color.FromArgb(205, 236, 205)),
            ("Yellow",  Color.FromArgb(248, 238, 186)),
            ("Orange",  Color.FromArgb(250, 219, 188)),
            ("Red",     Color.FromArgb(248, 205, 205)),
            ("Purple",  Color.FromArgb(225, 213, 243)),
            ("Grey",    Color.FromArgb(222, 222, 226)),
        };

        /// <summary>
        /// Codes are looked up as the backslash together with exactly one character, so each code
        /// must stay two characters long.
        /// </summary>
        public static readonly (string Code, string Glyph, string Meaning)[] ButtonSymbols = {
            // What a button label shows for each code.
            (@"\>",  "▶", "play"),
            (@"\<",  "◀", "back"),
            (@"\^",  "▲", "up"),
            (@"\v",  "▼", "down"),
            (@"\*",  "★", "star"),
            (@"\o",  "●", "dot"),
            (@"\x",  "■", "square"),
            (@"\-",  "—", "dash"),
        };

        /// <summary>
        /// Every tag that Expand fills in is listed here, along with the group it is shown under. A
        /// tag added to Expand and not here would work but not be listed.
        /// </summary>
        public static readonly (string Tag, string Meaning, string Group)[] Tags = {
            ("{MYCALL}",        "My callsign",                                          MyGroup),
            ("{MYOP}",          "My operator",                                          MyGroup),
            ("{MYLOCATOR}",     "My locator",                                           MyGroup),
            ("{MYLOCATION}",    "My location",                                          MyGroup),
            ("{MYNAME}",        "My name, as in Station Setup",                         MyGroup),
            ("{MYFORENAME}",    "My first name only",                                   MyGroup),
            ("{MYSURNAME}",     "My last name only",                                    MyGroup),
            ("{MYSTREET}",      "My street",                                            MyGroup),
            ("{MYPOSTALCODE}",  "My postcode",                                          MyGroup),
            ("{MYCITY}",        "My town or city",                                      MyGroup),
            ("{MYCOUNTY}",      "My county",                                            MyGroup),
            ("{MYCOUNTRY}",     "My country",                                           MyGroup),
            ("{MYCQZ}",         "My CQ zone",                                           MyGroup),
            ("{MYITUZ}",        "My ITU zone",                                          MyGroup),
            ("{RST_SENT}",      "RST sent — 5NN if cut numbers are on",                 MyGroup),
            ("{STX}",           "Sent exchange — cut only if it is all digits",         MyGroup),
            ("{CALL}",          "Callsign in the quick log",                            HisGroup),
            ("{NAME}",          "Operator name",                                        HisGroup),
            ("{LOCATOR}",       "Worked locator",                                       HisGroup),
            ("{RST_RCVD}",      "RST received — 5NN if cut numbers are on",             HisGroup),
            ("{SRX}",           "Received exchange — cut only if it is all digits",     HisGroup),
            ("{COMMENT}",       "Comment",                                              HisGroup),
            ("{HISGREETING}",       "Good Morning/Afternoon/Evening by HIS clock",      HisGroup),
            ("{HISGREETING_SHORT}", "GM/GA/GE/GN by HIS clock",                        HisGroup),
            ("{BAND}",          "Band from the rig",                                    QsoGroup),
            ("{FREQ}",          "Frequency from the rig",                               QsoGroup),
            ("{MODE}",          "Mode — CW or RTTY, whichever the window is copying",   QsoGroup),
            ("{DATE}",          "Today's date (UTC)",                                   QsoGroup),
            ("{TIME}",          "Time now (UTC, HH:mm)",                                QsoGroup),
            ("{GREETING}",      "Good Morning/Afternoon/Evening by YOUR clock",         QsoGroup),
        };

        // Bracketed commands a macro may contain, and what the window shows for each.
        public static readonly (string Tag, string Does)[] ControlTags = {
            ("<STOP>",      "Stop sending and go back to receive"),
            ("<LOG>",       "Log the contact from the quick log"),
            ("<CLEARLOG>",  "Empty the quick log, ready for the next station"),
            ("<CLEARTX>",   "Empty the send box — nothing after this goes out"),
            ("<CLEARRX>",   "Empty the received-text window"),
            ("<SERIAL+>",   "Add one to the sent exchange (contest serial)"),
            ("<SERIAL->",   "Take one off the sent exchange"),
        };

        // Letters that do not decompose into a base letter and an accent, so the accent
        // stripping in Fold cannot reach them.
        private static readonly (char Ch, string Repl)[] Special = {
            ('Ø',"O"),('ø',"o"),('Æ',"AE"),('æ',"ae"),('Œ',"OE"),('œ',"oe"),('ß',"ss"),
            ('Þ',"TH"),('þ',"th"),('Ð',"D"),('ð',"d"),('Đ',"D"),('đ',"d"),('Ł',"L"),('ł',"l"),
            ('Ħ',"H"),('ħ',"h"),
        };
    }
}
