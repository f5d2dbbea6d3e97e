using System.Globalization;

namespace ShackAssistant.Helpers.Audio.Bleeps;

/// <summary>
/// Amateur bands, frequencies and suggested dials for Bleeps.
/// Nothing here touches the radio (ShackAssistant never tunes the rig): the user picks a dial and
/// sets it on the rig.
/// </summary>
public static class BleepsFrequencies
{
    /// <summary>
    /// Each dial here lies inside the Bands range of the same name, so BandOf(MHz × 1e6) returns
    /// its Band. Keep that true when adding or moving a dial.
    /// </summary>
    public static readonly IReadOnlyList<Entry> All = new Entry[]
    {
        new("80m",   3.570,     "digimodes, under FT8"),
        new("60m",   5.360,     "all-mode, above FT8"),
        new("40m",   7.051,     "digimodes, above FT4"),
        new("30m",   10.143,    "digimodes, above FT4"),
        new("20m",   14.071,    "digimodes, under FT8"),
        new("17m",   18.097,    "digimodes, under FT8"),
        new("15m",   21.071,    "digimodes, under FT8"),
        new("12m",   24.926,    "digimodes, above FT4/JS8"),
        new("10m",   28.071,    "digimodes, under FT8"),
        new("6m",    50.385,    "MGM, above meteor scatter"),
        new("4m",    70.270,    "MGM centre of activity"),
        new("2m",    144.605,   "data centre of activity"),
        new("70cm",  432.090,   "MGM, under SSB"),
        new("13cm",  2400.060,  "QO-100 uplink; downlink 10489.560 (digimodes 540-580)"),
    };

    /// <summary>The amateur bands (MHz edges), 2200 m – 3 cm. Used to recognise a band when the
    /// user types or varies a dial.</summary>
    public static readonly (string Band, double Low, double High)[] Bands = new (string, double, double)[]
    {
        ("2200m", 0.1357,   0.1378),
        ("630m",  0.472,    0.479),
        ("160m",  1.800,    2.000),
        ("80m",   3.500,    4.000),
        ("60m",   5.060,    5.450),
        ("40m",   7.000,    7.300),
        ("30m",   10.100,   10.150),
        ("20m",   14.000,   14.350),
        ("17m",   18.068,   18.168),
        ("15m",   21.000,   21.450),
        ("12m",   24.890,   24.990),
        ("10m",   28.000,   29.700),
        ("6m",    50.000,   54.000),
        ("4m",    70.000,   71.000),
        ("2m",    144.000,  148.000),
        ("1.25m", 222.000,  225.000),
        ("70cm",  420.000,  450.000),
        ("23cm",  1240.000, 1300.000),
        ("13cm",  2300.000, 2450.000),
        ("9cm",   3300.000, 3500.000),
        ("6cm",   5650.000, 5925.000),
        ("3cm",   10000.000, 10500.000),
    };

    /// <summary>Band a dial (Hz) sits in, e.g. "2m"; "" if it lies outside every listed band.</summary>
    public static string BandOf(double hz)
    {
        // Edges are inclusive and the ranges don't overlap, so the first hit is the only one. For
        // example, 144 605 000 Hz is 144.605 MHz, which is "2m". NaN fails every comparison and
        // gives "".
        double mhz = hz / 1_000_000.0;
        foreach (var b in Bands)
            if (mhz >= b.Low && mhz <= b.High) return b.Band;
        return "";
    }

    /// <summary>Human dial string for a raw Hz value: "146.430 625" (3 groups: MHz, kHz, Hz).</summary>
    public static string FormatDial(double hz)
    {
        // Rounding to whole Hz first keeps the three groups consistent: 146 430 625.4 Hz splits
        // into 146, 430 and 625 and prints as "146.430 625".
        long v = (long)Math.Round(hz);
        long mhz = v / 1_000_000, rest = v % 1_000_000;
        return string.Create(CultureInfo.InvariantCulture,
            $"{mhz}.{rest / 1000:000} {rest % 1000:000}");
    }

    public sealed record Entry(string Band, double MHz, string Note);
}
