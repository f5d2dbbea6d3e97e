/*
 * Defines the confirmation sources a QSO record can be checked against; each source reads its own
 * received flag and date fields from the record. All holds the five sources with Ranks 1 to 5, and
 * ById finds one by its Id. The shared helpers normalize ADIF-style flags, and each Date returns
 * an empty string when the record holds no date.
 */
using ShackAssistant.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ShackAssistant.Helpers.Awards
{
    /// <summary>
    /// Catalog of every confirmation data source the award engine can use. Each
    /// source knows how to decide whether a QSO counts as confirmed for it.
    /// </summary>
    public static class ConfirmSources
    {
        public static readonly IReadOnlyList<IConfirmSource> All = new IConfirmSource[]
        {
            new Lotw(),
            new Paper(),
            new EqslAg(),
            new Eqsl(),
            new ClubLog(),
        };

        public static IConfirmSource ById(string id)
        {
            // Only the argument is trimmed before the case-insensitive match, so " lotw " finds
            // LOTW. The id must not be null, and the result is null when no Id matches.
            return All.FirstOrDefault(s => s.Id.Equals(id.Trim(), StringComparison.OrdinalIgnoreCase))!;
        }

        // ---- shared parsing -------------------------------------------------

        /// <summary>ADIF-style yes: "Y"/"YES", "1" or "TRUE".</summary>
        internal static bool IsYes(string? v)
        {
            // Trimming and upper-casing first means " yes " and "true" both count as yes.
            var t = (v ?? "").Trim().ToUpperInvariant();
            return t == "Y" || t == "YES" || t == "1" || t == "TRUE";
        }

        /// <summary>
        /// ADIF received flag: a yes value, or "V" (verified).
        /// </summary>
        public static bool IsReceived(string? v) => IsYes(v) || (v ?? "").Trim().Equals("V", StringComparison.OrdinalIgnoreCase);

        // ---- the sources ----------------------------------------------------

        sealed class Lotw : IConfirmSource
        {
            /// <summary>
            /// Each source keeps its Id, display Name, one-letter code and Rank on a single line.
            /// </summary>
            public string Id => "LOTW"; public string Name => "LoTW"; public string Letter => "L"; public int Rank => 1;
            public bool IsConfirmed(QsoRecord r) => IsReceived(r.LotwReceived);
            public string Date(QsoRecord r) => r.LotwReceivedDate ?? "";
        }

        sealed class Paper : IConfirmSource
        {
            public string Id => "PAPER"; public string Name => "Paper QSL"; public string Letter => "P"; public int Rank => 2;
            public bool IsConfirmed(QsoRecord r) => IsReceived(r.QslReceived);
            public string Date(QsoRecord r) => r.QslReceivedDate ?? "";
        }

        sealed class EqslAg : IConfirmSource
        {
            public string Id => "EQSL_AG"; public string Name => "eQSL (AG)"; public string Letter => "A"; public int Rank => 3;
            /// <summary>
            /// This check is stricter than Eqsl's: it also needs the AG flag to be exactly "Y", so
            /// "YES" fails here. Any record that passes it also passes Eqsl.
            /// </summary>
            public bool IsConfirmed(QsoRecord r) =>
                IsReceived(r.EqslReceived) && (r.EqslAg ?? "").Trim().Equals("Y", StringComparison.OrdinalIgnoreCase);

            public string Date(QsoRecord r) => r.EqslReceivedDate ?? "";
        }

        sealed class Eqsl : IConfirmSource
        {
            public string Id => "EQSL"; public string Name => "eQSL"; public string Letter => "E"; public int Rank => 4;
            public bool IsConfirmed(QsoRecord r) => IsReceived(r.EqslReceived);
            public string Date(QsoRecord r) => r.EqslReceivedDate ?? "";
        }

        sealed class ClubLog : IConfirmSource
        {
            public string Id => "CLUBLOG"; public string Name => "Club Log match"; public string Letter => "C"; public int Rank => 5;
            /// <summary>
            /// This uses IsYes, not IsReceived, so a match value of "V" does not count as
            /// confirmed.
            /// </summary>
            public bool IsConfirmed(QsoRecord r) => IsYes(r.ClubLogMatch);
            public string Date(QsoRecord r) => r.ClubLogMatchDate ?? "";
        }
    }
}
