using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace ShackAssistant.Helpers
{
    /// <summary>
    /// How to tell two contest definitions apart, and what to call one.
    /// </summary>
    /// <remarks>
    /// <para><see cref="Serial"/> hashes what numbers the QSOs: the send template and
    /// the <c>QsoNumbersByBand</c> key. <see cref="Rules"/> hashes what decides what counts:
    /// the dupe rule, the field flags, the fields, and every other non-empty key that is
    /// not documentation.</para>
    /// </remarks>
    public static class ContestFingerprint
    {
        // A character written into neither field, so that two different values cannot
        // be glued into the same text by running them together.
        private const char Sep = '\u0001';

        /// <summary>
        /// A short hash of the send template and the <c>QsoNumbersByBand</c> key.
        /// Empty for no contest.
        /// </summary>
        public static string Serial(ContestProfile? c)
        {
            if (c == null) return "";
            // Sep keeps template "A1" with key "" apart from template "A" with key "1", which
            // would otherwise hash alike.
            return Short(c.SendTemplate + Sep + RawOf(c, "QsoNumbersByBand"));
        }

        /// <summary>
        /// The part that decides what counts: dupe rule, field flags, the fields, and
        /// every non-empty key other than documentation and <c>QsoNumbersByBand</c>.
        /// </summary>
        public static string Rules(ContestProfile? c)
        {
            if (c == null) return "";
            var sb = new StringBuilder();
            // The fixed fields come first and one extra Sep ends the field list, so a field entry
            // cannot be read as a raw key.
            sb.Append(c.DupeType.ToString(CultureInfo.InvariantCulture)).Append(Sep);
            sb.Append(c.RequireFields ? '1' : '0').Append(c.NumericFields ? '1' : '0').Append(Sep);
            foreach (var f in c.Fields) sb.Append(f.Key).Append('=').Append(f.Label).Append(Sep);
            sb.Append(Sep);
            foreach (var kv in c.Raw
                .Where(kv => kv.Value.Trim().Length > 0 && !CtdFile.IsDocumentation(kv.Key))
                .Where(kv => !kv.Key.Equals("QsoNumbersByBand", StringComparison.OrdinalIgnoreCase))
                .OrderBy(kv => kv.Key, StringComparer.OrdinalIgnoreCase))
                sb.Append(kv.Key).Append('=').Append(kv.Value.Trim()).Append(Sep);
            return Short(sb.ToString());
        }

        /// <summary>
        /// The name the operator picks a contest out by: the file name without its
        /// folder and <c>.ctd</c> extension, followed by the revision when there is one.
        /// </summary>
        public static string Label(ContestProfile? c, string? revision = null)
        {
            if (c == null) return "";
            var file = (c.SourceFile ?? "").Trim();
            if (file.Length == 0) return "";
            var slash = file.LastIndexOfAny(new[] { '/', '\\' });
            if (slash >= 0) file = file[(slash + 1)..];
            // The match ignores case, so "CQWW.CTD" also becomes "CQWW"; other extensions stay.
            if (file.EndsWith(".ctd", StringComparison.OrdinalIgnoreCase)) file = file[..^4];
            // An explicit revision, even blank, takes the place of the profile's own; "" then
            // shows the bare name.
            var rev = (revision ?? c.SourceRevision ?? "").Trim();
            return rev.Length > 0 ? file + " " + rev : file;
        }

        /// <summary>
        /// The bare file name behind <see cref="Label"/>, for writing into a log so that
        /// a reader can tell <c>CQWW_SSB-2026</c> from <c>UBASTRAL</c> without opening
        /// the programme. Empty when the contest did not come from a named file at all.
        /// </summary>
        public static string FileName(ContestProfile? c)
        {
            var file = (c?.SourceFile ?? "").Trim();
            if (file.Length == 0) return "";
            var slash = file.LastIndexOfAny(new[] { '/', '\\' });
            return slash >= 0 ? file[(slash + 1)..] : file;
        }

        private static string Short(string s)
            => Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(s))).Substring(0, 8);

        private static string RawOf(ContestProfile c, string key)
            => !c.Raw.TryGetValue(key, out var v) ? "" : v.Trim();
    }
}
