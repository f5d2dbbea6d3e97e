/*
 * Carries a contest's computed totals and per-QSO detail, and derives the dupe count from that
 * detail.
 */
using System.Collections.Generic;
using System.Linq;

namespace ShackAssistant.Helpers;

/// <summary>The math for a contest.</summary>
public sealed record ContestScore(
    int Qsos,
    int Points,
    int Multipliers,
    long Total,
    IReadOnlyList<string> NotSupported,
    IReadOnlyList<string> MultipliersFound,
    IReadOnlyList<ScoredQso> Detail)
{
    /// <summary>
    /// Recounted from Detail on each access, so an empty Detail gives zero.
    /// </summary>
    public int Dupes => Detail.Count(d => d.IsDupe);
}
