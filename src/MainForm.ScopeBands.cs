using System.Runtime.InteropServices;
using System.Text.Json;
using FlashCap;
using ShackAssistant.Forms;
using Renci.SshNet;
namespace ShackAssistant;

public partial class MainForm : Form
{
    internal static ScopeBand[] BandsFor(string radio)
    {
        // A null name becomes empty and falls through to the default filter.
        var up = (radio ?? "").ToUpperInvariant();
        if (up.Contains("9700"))
            return ScopeBands.Where(b => b.Low >= 144_000_000).ToArray();
        if (up.Contains("705"))
            return ScopeBands.Where(b => b.Low < 1_000_000_000
                                         && b.Label != "70").ToArray();
        // This returns the shared array itself, not a filtered copy.
        if (up.Contains("R8600"))
            return ScopeBands;
        // Only FTDX10 names keep the band labelled "70"; any other radio reaching here gets bands
        // below 100 MHz without it.
        var fourM = up.Contains("FTDX10");
        return ScopeBands.Where(b => b.Low < 100_000_000
                                     && (fourM || b.Label != "70"))
                         .ToArray();
    }

    /// <summary>This rig's reading, asked live whether or not the
    /// scope is listening (so setting a band while it's idle still
    /// lands on what the rig is actually on).</summary>
    private long RigHzNow() => _scope?.RigHz?.Invoke() ?? 0;

    /// <summary>
    /// Reversed codes such as 7 give "?" here; ModeCodes folds them into their base mode.
    /// </summary>
    private static string ModeName(int code) => code switch
    {
        0 => "LSB", 1 => "USB", 2 => "AM",
        3 => "CW", 4 => "RTTY", 5 => "FM",
        18 => "PSK", 23 => "DV", 6 => "WFM",
        _ => "?",
    };
    /// <summary>All the rig codes that count as one of our modes --
    /// CW-R is still CW, RTTY-R is still RTTY, PSK-L is still PSK.
    /// </summary>
    private static int[] ModeCodes(int code) => code switch
    {
        3 => new[] { 3, 7 },
        4 => new[] { 4, 8 },
        18 => new[] { 18, 19 },
        _ => new[] { code },
    };
}
