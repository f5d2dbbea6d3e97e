/*
 * Holds the table of encodable SSTV modes and lookups over it. All lists the analog modes with a
 * name, a number, a layout and the numeric parameters passed to SstvMode. Digital lists four
 * entries with the Digital layout, for which SstvEncoder.Encode has no line writer. IsFourLevel
 * and IsConv classify a mode purely by a prefix or suffix of its name, so renaming an entry
 * changes its classification.
 */
using System.Linq;

namespace ShackAssistant.Helpers.Audio.Sstv;

public static class SstvModes
{
    public static bool IsFourLevel(SstvMode m) => m.Name.StartsWith("4L", StringComparison.Ordinal);

    public static bool IsConv(SstvMode m) => m.Name.EndsWith(" Conv", StringComparison.Ordinal);

    public static readonly IReadOnlyList<SstvMode> All = new SstvMode[]
    {
        new("Scottie S1",     60, SstvLayout.Scottie, 320, 256,   9, 1.5, 138.24),
        new("Scottie S2",     56, SstvLayout.Scottie, 320, 256,   9, 1.5,  88.064),
        new("Scottie DX",     76, SstvLayout.Scottie, 320, 256,   9, 1.5, 345.6),
        new("Martin M1",      44, SstvLayout.Martin,  320, 256, 4.862, 0.572, 146.432),
        new("Martin M2",      40, SstvLayout.Martin,  320, 256, 4.862, 0.572,  73.216),
        new("PD50",           93, SstvLayout.Pd,      320, 256,  20,  2.08,  91.52),
        new("PD90",           99, SstvLayout.Pd,      320, 256,  20,  2.08, 170.24),
        new("PD120",          95, SstvLayout.Pd,      640, 496,  20,  2.08, 121.6),
        new("PD160",          98, SstvLayout.Pd,      512, 400,  20,  2.08, 195.584),
        new("PD180",          96, SstvLayout.Pd,      640, 496,  20,  2.08, 183.04),
        new("PD240",          97, SstvLayout.Pd,      640, 496,  20,  2.08, 244.48),
        new("PD290",          94, SstvLayout.Pd,      800, 616,  20,  2.08, 228.8),
        new("Wraase SC2-120", 63, SstvLayout.Wraase,  320, 256, 5.5225, 0.5, 156.502506),
        new("Wraase SC2-180", 55, SstvLayout.Wraase,  320, 256, 5.5225, 0.5, 235),
        new("Pasokon P3",    113, SstvLayout.Pasokon, 640, 496, 5.208, 1.042, 133.333),
        new("Pasokon P5",    114, SstvLayout.Pasokon, 640, 496, 7.813, 1.563, 200),
        new("Pasokon P7",    115, SstvLayout.Pasokon, 640, 496, 10.417, 2.083, 266.666),
        new("Robot 36",        8, SstvLayout.Robot36, 320, 240,   9,  3,   88, 44),
        new("Robot 72",       12, SstvLayout.Robot72, 320, 240,   9,  3,  138, 69),
    };

    public static readonly IReadOnlyList<SstvMode> Digital = new SstvMode[]
    {
        new("MSK",      -1, SstvLayout.Digital, 320, 240),
        new("MSK Conv", -1, SstvLayout.Digital, 320, 240),
        new("4L-FSK",      -1, SstvLayout.Digital, 320, 240),
        new("4L-FSK Conv", -1, SstvLayout.Digital, 320, 240),
    };

    /// <summary>
    /// Trims the name and compares it case-insensitively across both lists. An unknown or null name
    /// falls back to All[0], Scottie S1, so callers never receive null.
    /// </summary>
    public static SstvMode ByName(string name) =>
        All.Concat(Digital).FirstOrDefault(m => m.Name.Equals(name?.Trim(), StringComparison.OrdinalIgnoreCase)) ?? All[0];
}
