using System.Globalization;
using System.Text.RegularExpressions;
using ShackAssistant.Models;

namespace ShackAssistant.Helpers
{
    /// <summary>
    /// A contest definition, read from a .CTD file or entered by hand.
    /// </summary>
    public sealed class ContestProfile
    {
        public bool RequireFields { get; set; }
        public bool NumericFields { get; set; }
        /// <summary>
        /// A shallow copy: Fields and Raw are shared with the original, so editing them through the
        /// clone changes both.
        /// </summary>
        public ContestProfile Clone() => (ContestProfile)MemberwiseClone();

        public string Name { get; set; } = "";
        /// <summary>
        /// The exchange sent, with the serial as {SERIAL}. A template with no serial
        /// in it is a <see cref="ContestProfiles.FixedSent"/> contest.
        /// </summary>
        public string SendTemplate { get; set; } = "{SERIAL}";
        public string NextSerial { get; set; } = "001";
        public string HistoryFile { get; set; } = "";

        /// <summary>The short name the Cabrillo CONTEST: field takes.</summary>
        public string ContestId { get; set; } = "";
        /// <summary>The CONTEST: name, for a form that already uses one.</summary>
        public string CabrilloName { get; set; } = "";
        /// <summary>The contest's mode, or empty for any.</summary>
        public string ContestMode { get; set; } = "";
        /// <summary>The received exchange fields.</summary>
        public List<ContestField> Fields { get; set; } = new();
        /// <summary>The dupe rule, as a number.</summary>
        public int DupeType { get; set; } = 3;
        /// <summary>Where the file came from, or empty for a contest entered by hand.</summary>
        public string SourceFile { get; set; } = "";
        /// <summary>
        /// Which revision of the file this is, or empty when it carries none.
        /// Shown by <see cref="ContestFingerprint.Label"/>.
        /// </summary>
        public string SourceRevision { get; set; } = "";
        /// <summary>Every key on the file's left as it was written, so a key this class does not name is still there for a viewer to use.</summary>
        public Dictionary<string, string> Raw { get; set; } = new();

        /// <summary>
        /// The macro set the file names, or empty for none.
        /// </summary>
        public string MacroSet { get; set; } = "";
        public string StartDate { get; set; } = "";

        // The Cabrillo category header fields.
        public string CatOperator { get; set; } = "SINGLE-OP";
        public string CatBand { get; set; } = "ALL";
        public string CatPower { get; set; } = "LOW";
        public string CatMode { get; set; } = "MIXED";
        public string CatOverlay { get; set; } = "";
        public string CatStation { get; set; } = "FIXED";
        public string CatAssisted { get; set; } = "NON-ASSISTED";
        public string CatTransmitter { get; set; } = "ONE";
        public string CatTime { get; set; } = "";
        public string Operators { get; set; } = "";
        public string Club { get; set; } = "";
        public string Soapbox { get; set; } = "";
    }

    /// <summary>
    /// The send template's serial: rendering it, stepping it, and reading it back
    /// out of exchanges already sent.
    /// </summary>
    public static class ContestProfiles
    {
        public const string SerialTag = "{SERIAL}";

        /// <summary>
        /// An all-digit received exchange without its leading zeros (<c>005</c> → <c>5</c>,
        /// <c>000</c> → <c>0</c>); anything else only trimmed.
        /// </summary>
        public static string NormaliseReceived(string exchange)
        {
            var e = (exchange ?? "").Trim();
            // Non-digit exchanges such as "59 014" or "-5" are only trimmed, never stripped of
            // zeros.
            if (e.Length == 0 || !e.All(char.IsDigit)) return e;
            var trimmed = e.TrimStart('0');
            return trimmed.Length > 0 ? trimmed : "0";
        }

        public static bool HasSerial(string template)
            => template.Contains(SerialTag, StringComparison.OrdinalIgnoreCase);

        /// <summary>The fixed exchange of a template without a serial, or empty.</summary>
        public static string FixedSent(ContestProfile? p)
        {
            var t = (p?.SendTemplate ?? "").Trim();
            return t.Length > 0 && !HasSerial(t) ? t : "";
        }

        public static string Render(string template, string nextSerial)
            => template.Replace(SerialTag, nextSerial, StringComparison.OrdinalIgnoreCase);

        public static string Render(ContestProfile p) => Render(p.SendTemplate, p.NextSerial);

        /// <summary>
        /// An all-digit serial moved by <paramref name="by"/>, never below zero, keeping
        /// its width. Anything else comes back unchanged.
        /// </summary>
        public static string Step(string serial, int by)
        {
            var s = serial.Trim();
            // The parse guard covers digit strings too long for a long, which come back untouched
            // rather than throwing.
            if (s.Length == 0 || !s.All(char.IsDigit) || !long.TryParse(s, out var n)) return serial;
            n = Math.Max(0, n + by);
            // The zero pattern keeps the width, but a carry widens it: "099" stepped by 1 gives
            // "100", "999" gives "1000".
            return n.ToString(new string('0', s.Length));
        }

        /// <summary>A number written as wide as <paramref name="like"/>, at least one digit.</summary>
        public static string Format(long n, string like)
        {
            var width = Math.Max(1, (like ?? "").Trim().Length);
            return Math.Max(0, n).ToString(new string('0', width), CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The serial after the highest one found in the exchanges already sent, or
        /// <c>001</c> when there is none.
        /// </summary>
        public static string NextFromExchanges(string template, IEnumerable<string> sentExchanges)
        {
            var re = Matcher(template);
            if (re == null) return "001";
            long highest = 0;
            int width = 3;
            foreach (var sent in sentExchanges)
            {
                var m = re.Match((sent ?? "").Trim());
                // Only a strictly higher number replaces the width, so "7" then "007" keeps width
                // 1.
                if (m.Success && long.TryParse(m.Groups[1].Value, out var n) && n > highest)
                {
                    highest = n;
                    width = m.Groups[1].Value.Length;
                }
            }
            // The width comes from the highest serial found, so "0042" seen last as highest yields
            // "0043". A highest of 0 restarts at "001".
            return highest > 0 ? Step(highest.ToString(new string('0', width)), 1) : "001";
        }

        private static Regex? Matcher(string template)
        {
            var at = (template ?? "").IndexOf(SerialTag, StringComparison.OrdinalIgnoreCase);
            if (at < 0) return null;
            // The text around the tag is trimmed and any spacing is allowed either side, so "5NN
            // {SERIAL}" matches "5NN 014" and "5NN014".
            return new Regex("^" + Regex.Escape(template.Substring(0, at).Trim()) + @"\s*(\d+)\s*"
                + Regex.Escape(template.Substring(at + SerialTag.Length).Trim()) + "$", RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// Reads the serial back out of a sent exchange; null when the template has
        /// no serial or the exchange does not carry a positive one.
        /// </summary>
        public static Func<string, long?> SerialReader(string template)
        {
            var re = Matcher(template);
            return s =>
            {
                // The check runs on each call so a template without a serial still gives a reader,
                // one that always answers null.
                if (re == null) return null;
                var m = re.Match((s ?? "").Trim());
                // A serial of zero is treated as not sent, matching NextFree and
                // NextFromExchanges, which both start counting at 1.
                if (!m.Success || !long.TryParse(m.Groups[1].Value, out var n) || n <= 0) return null;
                return n;
            };
        }

        /// <summary>
        /// The next serial a contest sends on, above everything it has already sent.
        /// </summary>
        public static long NextFree(IEnumerable<long> taken)
        {
            // Past the highest, not past the first gap.
            long highest = 0;
            // A list of 1, 2, 5 gives 6; an empty or all-negative list gives 1.
            foreach (var n in taken) if (n > highest) highest = n;
            return highest + 1;
        }
    }

    /// <summary>
    /// One scored QSO: its points, whether it is a dupe, and up to three multipliers.
    /// </summary>
    public sealed record ScoredQso(QsoRecord Qso, int Points,
        bool IsMultiplier, string MultiplierValue, bool IsDupe,
        bool IsMultiplier2 = false, string Multiplier2Value = "",
        bool IsMultiplier3 = false, string Multiplier3Value = "");
}
