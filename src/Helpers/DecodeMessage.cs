using System.Text.RegularExpressions;
using ShackAssistant.Models;

namespace ShackAssistant.Helpers;

/// <summary>What a decoded line is, and where it stands - no DB, no UI.</summary>
public sealed record DecodeInfo(
    DecodeKind Kind,     // CQ, directed or other
    string? Call,        // CQ: the calling station; directed: the sender
    string? To,          // directed: who is being addressed; for every other kind - null
    string  Grid,        // 4-char locator inside THIS line (pair/CQ), or ""
    string  Modifier,    // CQ NA/DX/TEST..., or ""
    bool    ToMe,        // we are the destination (to me / my callsigns)
    string  Report);     // -03/R-03 inside this line, or ""

public static class DecodeMessage
{
    // structural filters, not a callsign database
    private static readonly Regex CallShape = new(
        @"^(?=.*\d)(?=.*[A-Z])[A-Z0-9/]{3,13}$", RegexOptions.Compiled);         // CALL or CALL/SF

    private static readonly Regex Grid4   = new(@"^[A-R]{2}[0-9]{2}$", RegexOptions.Compiled);
    /// <summary>
    /// Matches "-03", "+5" or "R-12": an optional R, a sign and one or two digits. "-123" and "73"
    /// fail.
    /// </summary>
    private static readonly Regex Report  = new(@"^R?[+-]\d{1,2}$",    RegexOptions.Compiled);

    private static string? CallOf(string token)
    {
        var c = token.Trim().ToUpperInvariant();
        // The brackets are stripped before the shape test, so "<K1ABC>" yields K1ABC.
        if (c.StartsWith('<') && c.EndsWith('>')) c = c[1..^1];                  // <CALL> = hashed call
        if (c == "..." || c.Length == 0) return null;
        return CallShape.IsMatch(c) ? c : null;
    }

    /// <summary>
    /// "RR73" has the shape of a square (R and R lie in A-R, then two digits), so it is excluded
    /// here or the sign-off would be read as a locator.
    /// </summary>
    private static bool IsGrid(string t) => Grid4.IsMatch(t) && t != "RR73";

    /// <summary>Parse a decoded line. <paramref name="myCalls"/> = the base callsigns that
    /// count as "addressed to me".</summary>
    public static DecodeInfo Parse(string? message, IReadOnlySet<string> myCalls)
    {
        var tokens = (message ?? "").Trim().ToUpperInvariant()
                                    .Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (tokens.Length == 0)
            return new DecodeInfo(DecodeKind.Other, null, null, "", "", false, "");

        // CQ [modifier] <call> <grid>
        if (tokens[0] is "CQ" or "QRZ")
        {
            int i = 1;
            string mod = "";
            // The second token is a modifier only when it is not call-shaped and more tokens
            // follow. "CQ DX K1ABC FN42" gives DX and K1ABC, "CQ K1ABC FN42" gives no modifier,
            // and "CQ DX" alone gives neither modifier nor call.
            if (tokens.Length > 2 && CallOf(tokens[1]) == null) { mod = tokens[1]; i = 2; }
            string? call = tokens.Length > i ? CallOf(tokens[i]) : null;
            string grid  = tokens.Length > i + 1 && IsGrid(tokens[i + 1]) ? tokens[i + 1] : "";
            return new DecodeInfo(DecodeKind.Cq, call, null, grid, mod, false, "");
        }

        // pair: <TO> <FROM> [grid | report | RR73/RRR/73]
        string? to   = CallOf(tokens[0]);
        string? from = tokens.Length > 1 ? CallOf(tokens[1]) : null;

        if (to != null && from != null)
        {
            string l3 = tokens.Length > 2 ? tokens[2] : "";
            string grid   = IsGrid(l3) ? l3 : "";
            string report = Report.IsMatch(l3) ? l3 : "";
            // Tokens are upper-cased, so myCalls must hold upper-case base calls unless its
            // comparer ignores case.
            bool toMe = myCalls.Contains(QsoRecord.BaseOf(to));
            return new DecodeInfo(DecodeKind.Directed, from, to, grid, "", toMe, report);
        }
        // a single call that is one of mine, followed by anything else
        if (to != null && myCalls.Contains(QsoRecord.BaseOf(to)))
            return new DecodeInfo(DecodeKind.Directed, null, to, "", "", true, "");

        return new DecodeInfo(DecodeKind.Other, null, null, "", "", false, "");
    }

    /// <summary>The message type: "CQ", "CQ &lt;modifier&gt;" or "QRZ" for calls; for directed
    /// lines RR73/RRR/73, "Rxx" for a rogered report, "Report", "Grid", "Exchange" or "Call";
    /// "Text" for anything else.</summary>
    public static string TypeOf(string? message, DecodeInfo info)
    {
        // Split exactly as in Parse, so f[2] is the token Parse read as the third field.
        var f = (message ?? "").Trim().ToUpperInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries);

        // A modifier wins over QRZ, so "QRZ DX K1ABC" is typed "CQ DX".
        if (info.Kind == DecodeKind.Cq)
            return info.Modifier.Length > 0 ? "CQ " + info.Modifier
                 : f.Length > 0 && f[0] == "QRZ" ? "QRZ" : "CQ";

        if (info.Kind != DecodeKind.Directed) return "Text";

        string l3 = f.Length > 2 ? f[2] : "";
        if (l3 is "RR73" or "RRR" or "73") return l3;                            // Roger / best regards
        // This must stay before the plain report test, because "R-03" also matches Report and
        // would come back as "Report".
        if (l3.StartsWith('R') && Report.IsMatch(l3)) return "R" + l3[1..];      // report rogered
        if (Report.IsMatch(l3)) return "Report";
        if (info.Grid.Length == 4) return "Grid";
        return l3.Length > 0 ? "Exchange" : "Call";
    }

    /// <summary>
    /// Only these codes count as aimed. DX, TEST, POTA and "" give null.
    /// </summary>
    private static readonly string[] Conts = { "NA", "SA", "EU", "AS", "AF", "OC", "AN" };

    /// <summary>Which continent a CQ modifier aims at: "CQ NA" is not for me if I am in EU.
    /// CQ DX, CQ TEST, CQ POTA are not directed - null.</summary>
    public static string? AimedAt(string modifier) =>
        Conts.Contains(modifier.ToUpperInvariant()) ? modifier.ToUpperInvariant() : null;
}
