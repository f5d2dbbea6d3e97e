using System.Globalization;

namespace ShackAssistant.Helpers
{
    /// <summary>
    /// Builds pskreporter.info map URLs for a callsign, its dial frequency
    /// and mode.
    /// </summary>
    public static class PskReporterMap
    {
        // Band labels with the upper edge of each range, 160m to 10Ghz.
        private static readonly (string label, long maxHz)[] Bands =
        [
            ("160m", 3_000_000), ("80m", 5_000_000), ("60m", 6_000_000), ("40m", 8_000_000),
            ("30m", 12_000_000), ("20m", 16_000_000), ("17m", 19_000_000), ("15m", 22_000_000),
            ("12m", 26_000_000), ("11m", 27_999_999), ("10m", 31_000_000), ("8m", 45_000_000),
            ("6m", 55_000_000), ("5m", 63_000_000), ("4m", 75_000_000), ("2m", 160_000_000),
            ("1.25m", 300_000_000), ("70cm", 480_000_000), ("33cm", 1_000_000_000),
            ("23cm", 1_400_000_000), ("2.4Ghz", 3_000_000_000), ("3.4Ghz", 4_000_000_000),
            ("5.8Ghz", 7_000_000_000), ("10Ghz", 12_000_000_000)
        ];

        /// <summary>
        /// This is the lower edge of the first band. Frequencies at or below it are out of band.
        /// </summary>
        private const long Floor = 600_000;

        /// <summary>The <c>lower-upper</c> band range covering
        /// <paramref name="hz"/>, or null when it lies outside every band.</summary>
        public static string? BandRange(long hz)
        {
            // Each range is lower-exclusive and upper-inclusive and starts where the previous one
            // ended. 14_074_000 gives "12000000-16000000", 12_000_000 falls in "8000000-12000000",
            // and anything above 12 GHz gives null.
            var lower = Floor;
            foreach (var (_, upper) in Bands)
            {
                if (hz > lower && hz <= upper)
                    return $"{lower}-{upper}";
                lower = upper;
            }
            return null;
        }

        // Zoom level used when the map is centred on a locator.
        const string Zoom = "2.335868054391283";

        /// <summary>Preset map URL for <paramref name="callsign"/> on the band
        /// of <paramref name="dialHz"/>; null when the call is empty or the
        /// dial frequency is out of band. When <paramref name="locator"/>
        /// yields a centre the view is centred on it.</summary>
        public static string? Url(string callsign, long dialHz, string? mode,
            string? locator = null)
        {
            // A null callsign counts as empty.
            callsign = (callsign ?? "").Trim().ToUpperInvariant();
            var band = BandRange(dialHz);
            if (callsign.Length == 0 || band == null)
                return null;

            var url = $"https://pskreporter.info/pskmap.html?preset"
                + $"&callsign={Uri.EscapeDataString(callsign)}&txrx=tx";
            mode = (mode ?? "").Trim().ToUpperInvariant();
            if (mode.Length > 0)
                url += $"&mode={Uri.EscapeDataString(mode)}";
            // The band parameter carries the numeric range from BandRange, not the label.
            url += $"&band={band}&timerange=900&distunit=km&showgrid=1&showsnr=1&showlines=1";

            // Centre on the locator (lat,lon,zoom) when one is known.
            if (LogMapPoints.LocatorCentre(locator) is var (lat, lon))
                url += $"&mapCenter="
                    + $"{lat.ToString("R", CultureInfo.InvariantCulture)},"
                    + $"{lon.ToString("R", CultureInfo.InvariantCulture)},{Zoom}";
            return url;
        }
    }
}
