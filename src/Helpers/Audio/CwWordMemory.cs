using System.Collections.Generic;
using System.Linq;

namespace ShackAssistant.Helpers.Audio
{
    /// <summary>
    /// Words the decoder has heard, with how often each came up, and a table
    /// of common CW abbreviations with their meanings.
    ///
    /// When the memory grows too large, words heard only once are forgotten.
    /// </summary>
    internal sealed class CwWordMemory
    {
        /// <summary>
        /// Maps each word to the times it was heard. Keys are exact uppercase spellings, and all
        /// access goes through _lock.
        /// </summary>
        private readonly Dictionary<string, int> _seen = new(StringComparer.Ordinal);
        private readonly object _lock = new();

        public static readonly Dictionary<string, string> Vocabulary = new(StringComparer.Ordinal)
        {
            ["BT"]  = "Separator between sentences or thoughts (=)",
            ["AR"]  = "End of message, wait for a reply (+)",
            ["K"]   = "Over — any station may go ahead",
            ["KN"]  = "Over — only the station called may reply",
            ["SK"]  = "End of the whole contact",
            ["BK"]  = "Break-in — a quick interruption or straight handover",
            ["AS"]  = "Wait a moment (stand by)",
            ["CQ"]  = "General call (Seek You)",
            ["DE"]  = "From",
            ["TNX"] = "Thanks", ["TKS"] = "Thanks", ["TU"] = "Thank you",
            ["PSE"] = "Please",
            ["OM"]  = "Fellow amateur (Old Man)",
            ["YL"]  = "Unmarried woman (Young Lady)",
            ["XYL"] = "Wife (Ex-Young Lady)",
            ["FB"]  = "Good, excellent (Fine Business)",
            ["WX"]  = "Weather",
            ["HR"]  = "Here",
            ["UR"]  = "Your / you are",
            ["RST"] = "Report (Readability, Strength, Tone)",
            ["RIG"] = "Radio equipment",
            ["ANT"] = "Antenna",
            ["PWR"] = "Power",
            ["ABT"] = "About",
            ["AGN"] = "Again",
            ["CUL"] = "See you later",
            ["DX"]  = "Long distance",
            ["ES"]  = "And",
            ["FER"] = "For",
            ["GUD"] = "Good",
            ["NAME"]= "Name",
            ["OP"]  = "Operator",
            ["OPR"] = "Operator",
            ["QRL"] = "Is this frequency in use? / The frequency is in use",
            ["QRM"] = "Man-made interference",
            ["QRN"] = "Natural, atmospheric noise",
            ["QRO"] = "High power / increase power",
            ["QRP"] = "Low power (5 watts or less)",
            ["QRS"] = "Send slower",
            ["QRT"] = "Stop sending",
            ["QRZ"] = "Who is calling me?",
            ["QSB"] = "The signal is fading",
            ["QSL"] = "Confirmation of receipt",
            ["QSO"] = "A contact",
            ["QSY"] = "Change frequency",
            ["QTH"] = "Location",
            ["55"]  = "Good luck",
            ["73"]  = "Best regards",
            ["88"]  = "Love and kisses",
            ["599"] = "Report: perfectly readable, strong, pure tone",
            ["5NN"] = "599 sent with cut numbers",
            ["R"]   = "Roger, received",
            ["RR"]  = "Roger roger, received",
            ["NR"]  = "Number",
            ["TEST"]= "Contest call",
            ["UP"]  = "Listening higher in the band",
            ["DWN"] = "Listening lower in the band",
            ["HW"]  = "How do you copy me?",
            ["GM"]  = "Good morning", ["GA"] = "Good afternoon", ["GE"] = "Good evening", ["GN"] = "Good night",
            ["GL"]  = "Good luck",
            ["CW"]  = "Morse",
        };

        /// <summary>
        /// Keys only, for membership checks, in the same uppercase ordinal spellings as Vocabulary.
        /// </summary>
        public static readonly HashSet<string> Standard = new(Vocabulary.Keys, StringComparer.Ordinal);
        /// <summary>
        /// Trims and uppercases before the lookup; an unknown word gives an empty string, not null.
        /// </summary>
        public static string Meaning(string word) => Vocabulary.TryGetValue(word.Trim().ToUpperInvariant(), out string m) ? m : "";

        private const int Capacity = 4000;
        private const int MinLength = 2;   // single letters are noise far too often

        public void Learn(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return;
            lock (_lock)
            {
                foreach (string w in Split(text))
                {
                    string clean = w.Trim().ToUpperInvariant();
                    // Only 2 to 16 characters are counted, so one-letter abbreviations such as K
                    // or R are known only through Standard.
                    if (clean.Length < MinLength || clean.Length > 16) continue;
                    // Only A-Z, 0-9 and '/'; a word with any other character, accented letters
                    // included, is dropped whole.
                    if (!clean.All(c => c is >= 'A' and <= 'Z' or >= '0' and <= '9' or '/')) continue;
                    _seen[clean] = _seen.TryGetValue(clean, out int n) ? n + 1 : 1;
                }
                // Above 4000, only words heard once are removed, and only as many as the overflow,
                // in dictionary order; with too few of them the memory stays above 4000. ToList is
                // needed because removing while enumerating the dictionary would throw.
                if (_seen.Count <= Capacity) return;
                // Forget words heard only once until the memory fits again.
                foreach (var k in _seen.Where(p => p.Value <= 1).Select(p => p.Key).Take(_seen.Count - Capacity).ToList())
                    _seen.Remove(k);
            }
        }

        public int TimesSeen(string word)
        {
            // Uppercased but not trimmed before the lookup.
            lock (_lock) return _seen.TryGetValue(word.ToUpperInvariant(), out int n) ? n : 0;
        }

        /// <summary>
        /// A word counts as known if it has been heard or it is one of the
        /// standard abbreviations.
        /// </summary>
        public bool IsKnown(string word) =>
            TimesSeen(word) > 0 || Standard.Contains(word.ToUpperInvariant());

        public int Count { get { lock (_lock) return _seen.Count; } }

        /// <summary>
        /// Every way to cut a run-together blob in two where at least one half
        /// is a known word, best first. A decoder that drops a space merges
        /// words; this ranks each cut by how often its halves have been heard,
        /// with extra weight for standard abbreviations and for cuts where
        /// both halves are known.
        /// </summary>
        public List<(string A, string B, int Score)> Splits(string blob)
        {
            var result = new List<(string, string, int)>();
            // Fewer than four characters: no cut is offered.
            if (blob.Length < 4) return result;
            blob = blob.ToUpperInvariant();

            for (int cut = 1; cut < blob.Length; cut++)
            {
                string head = blob[..cut], tail = blob[cut..];
                int a = TimesSeen(head), b = TimesSeen(tail);
                bool ha = a > 0 || Standard.Contains(head);
                bool hb = b > 0 || Standard.Contains(tail);
                if (!ha && !hb) continue;
                // An unheard standard word adds 1, a heard word adds its count, and two known
                // halves add 10. A standard head with a tail heard 3 times scores 1 + 3 + 10 = 14;
                // halves heard 2 and 5 times score 17.
                int score = (a != 0 || !Standard.Contains(head) ? 0 : 1)
                          + (b != 0 || !Standard.Contains(tail) ? 0 : 1)
                          + a + b;
                // Two real words are worth more than two sightings spread
                // over one.
                score += (ha && hb ? 10 : 0);
                result.Add((head, tail, score));
            }
            // Highest score first. List.Sort is not stable, so the order of equal scores is not
            // fixed.
            result.Sort((x, y) => y.Item3.CompareTo(x.Item3));
            return result;
        }

        /// <summary>
        /// A '&lt;' ends the current word and everything up to '&gt;' is skipped; an unclosed
        /// '&lt;' skips the rest. A lone '&gt;' is dropped without ending the word.
        /// </summary>
        private static IEnumerable<string> Split(string text)
        {
            var word = new System.Text.StringBuilder();
            bool inBrackets = false;
            foreach (char c in text)
            {
                if (c == '<') { inBrackets = true; if (word.Length > 0) { yield return word.ToString(); word.Clear(); } continue; }
                if (c == '>') { inBrackets = false; continue; }
                if (inBrackets) continue;
                if (char.IsWhiteSpace(c)) { if (word.Length > 0) { yield return word.ToString(); word.Clear(); } }
                else word.Append(c);
            }
            if (word.Length > 0) yield return word.ToString();
        }
    }
}
