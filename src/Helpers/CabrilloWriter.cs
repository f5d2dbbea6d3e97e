/*
 * Turns a contest log into Cabrillo 3.0 text. HeaderFor gathers the header fields from the contest
 * profile and the station details. Write emits START-OF-LOG, the header tags (leaving out empty
 * ones), one QSO: line per usable contact sorted by date and time, and END-OF-LOG. It returns the
 * text together with counts of skipped or patched QSOs for the export dialog. ModeOf and
 * FrequencyOf map the logged mode and the frequency or band onto Cabrillo columns.
 */
using System.Globalization;
using System.Text;
using ShackAssistant.Models;

namespace ShackAssistant.Helpers;

/// <summary>Writes a contest log as a Cabrillo 3.0 file: the header, one QSO: line per contact
/// and the counts the export dialog reports.</summary>
public static class CabrilloWriter
{
    /// <summary>The header of a contest log: the contest profile's categories and the station's
    /// own details.</summary>
    public static CabrilloHeader HeaderFor(LogBook log, ContestProfile contest, string claimedScore = "")
    {
        // Station values are trimmed; a missing key gives an empty string.
        string S(string key) => log.StationGet(key, "").Trim();
        return new CabrilloHeader
        {
            Contest = (contest.ContestId.Length > 0 ? contest.ContestId : contest.CabrilloName.Length > 0 ? contest.CabrilloName : contest.Name).Trim().ToUpperInvariant(),
            Callsign = S("Callsign").ToUpperInvariant(),
            CategoryOperator = contest.CatOperator, CategoryAssisted = contest.CatAssisted, CategoryBand = contest.CatBand,
            CategoryMode = contest.CatMode, CategoryPower = contest.CatPower, CategoryStation = contest.CatStation,
            CategoryTransmitter = contest.CatTransmitter, CategoryOverlay = contest.CatOverlay, CategoryTime = contest.CatTime,
            ClaimedScore = claimedScore, Operators = contest.Operators.Length > 0 ? contest.Operators : S("Operator"),
            Club = contest.Club, Soapbox = contest.Soapbox, Location = S("Location"), GridLocator = S("Locator"),
            Name = S("Name"), Address = S("Street"), AddressCity = S("City"), AddressPostalcode = S("Postalcode"),
            AddressCountry = S("Country"), Email = S("Email"),
        };
    }

    /// <summary>The Cabrillo text of the given QSOs, oldest first. QSOs without a date or time are
    /// left out; an unknown mode, an empty received exchange or a missing frequency is written as
    /// well as it can be and counted.</summary>
    public static CabrilloResult Write(IEnumerable<QsoRecord> qsos, CabrilloHeader header, LocationColumn? location = null)
    {
        var sb = new StringBuilder();
        // A tag whose value is blank is left out altogether; every line ends in CRLF.
        void Line(string tag, string value) { if (value.Trim().Length > 0) sb.Append(tag).Append(": ").Append(value.Trim()).Append("\r\n"); }
        sb.Append("START-OF-LOG: 3.0\r\n");
        Line("CREATED-BY", "ShackAssistant " + AppVersion.Display);
        Line("CONTEST", header.Contest);
        Line("CALLSIGN", header.Callsign);
        // A location column's own value, when set, replaces the header's location.
        Line("LOCATION", location?.Mine.Length > 0 ? location.Mine : header.Location);
        Line("CATEGORY-OPERATOR", header.CategoryOperator);
        Line("CATEGORY-ASSISTED", header.CategoryAssisted);
        Line("CATEGORY-BAND", header.CategoryBand);
        Line("CATEGORY-MODE", header.CategoryMode);
        Line("CATEGORY-POWER", header.CategoryPower);
        Line("CATEGORY-STATION", header.CategoryStation);
        Line("CATEGORY-TRANSMITTER", header.CategoryTransmitter);
        Line("CATEGORY-OVERLAY", header.CategoryOverlay);
        Line("CATEGORY-TIME", header.CategoryTime);
        Line("CLAIMED-SCORE", header.ClaimedScore);
        Line("OPERATORS", header.Operators);
        Line("CLUB", header.Club);
        Line("GRID-LOCATOR", header.GridLocator);
        Line("NAME", header.Name);
        Line("ADDRESS", header.Address);
        Line("ADDRESS-CITY", header.AddressCity);
        Line("ADDRESS-STATE-PROVINCE", header.AddressState);
        Line("ADDRESS-POSTALCODE", header.AddressPostalcode);
        Line("ADDRESS-COUNTRY", header.AddressCountry);
        Line("EMAIL", header.Email);
        // Each soapbox line gets its own SOAPBOX tag; blank lines are dropped by Line, and a
        // trailing \r is removed by its trim.
        foreach (var soap in header.Soapbox.Split('\n'))
            Line("SOAPBOX", soap);

        // A transmitter column is added only when a transmitter category is set and isn't ONE;
        // with "TWO", each QSO line ends in its transmitter id or 0.
        bool multiTx = header.CategoryTransmitter.Trim().Length > 0 && !header.CategoryTransmitter.Trim().Equals("ONE", StringComparison.OrdinalIgnoreCase);
        int written = 0, noDateTime = 0, unknownMode = 0, emptyExchange = 0, noFrequency = 0, noTx = 0;
        // Ordinal sorting gives time order because dates are fixed-width yyyy-MM-dd strings and
        // times are zero-padded digits.
        foreach (var q in qsos.OrderBy(q => q.Date, StringComparer.Ordinal).ThenBy(q => q.Time, StringComparer.Ordinal))
        {
            // Only the first four digits of the time are kept: "14:35:20" becomes "1435"; a date
            // that isn't 10 characters, or fewer than four time digits, skips the QSO and counts
            // it.
            string date = q.Date.Trim(), time = new string(q.Time.Where(char.IsDigit).Take(4).ToArray());
            if (date.Length != 10 || time.Length != 4) { noDateTime++; continue; }
            string? mode = ModeOf(q.Mode);
            // An unknown mode is counted and written as CW so that the line still has a mode.
            if (mode == null) { unknownMode++; mode = "CW"; }
            string freq = FrequencyOf(q.Frequency, q.Band);
            // A QSO with no frequency is still written, with a blank five-character column, and is
            // counted.
            if (freq.Length == 0) noFrequency++;
            string sent = Join(q.Sent, q.SentExchange);
            // The station's own location is appended to the sent exchange through
            // CabrilloSection.Append.
            if (location?.Mine.Length > 0) sent = CabrilloSection.Append(sent, location.Mine);
            string rcvd = Join(q.Received, q.ReceivedExchange);
            // The count looks only at the received exchange, so a QSO with an RST but no exchange
            // still counts as empty.
            if (q.ReceivedExchange.Trim().Length == 0) emptyExchange++;
            // Fixed columns: frequency right-aligned in 5, both calls left-aligned in 13, sent
            // exchange left-aligned in 10; a 14.025 MHz CW QSO starts "QSO: 14025 CW".
            sb.Append($"QSO: {freq,5} {mode} {date} {time} {header.Callsign,-13} {sent,-10} {q.Callsign.Trim().ToUpperInvariant(),-13} {rcvd}");
            if (multiTx)
            {
                if (q.Transmitter.Trim().Length == 0) noTx++;
                // A missing transmitter id is counted and written as 0.
                sb.Append(' ').Append(q.Transmitter.Trim().Length > 0 ? q.Transmitter.Trim() : "0");
            }
            sb.Append("\r\n");
            written++;
        }
        sb.Append("END-OF-LOG:\r\n");
        return new CabrilloResult(sb.ToString(), written, noDateTime, unknownMode, emptyExchange, noFrequency, NoTransmitter: noTx);
    }

    /// <summary>
    /// Blank parts are dropped: "599" with an empty exchange gives "599", and "599" with "15" gives
    /// "599 15".
    /// </summary>
    private static string Join(string rst, string exchange) =>
        string.Join(" ", new[] { rst.Trim(), exchange.Trim() }.Where(s => s.Length > 0)).ToUpperInvariant();

    /// <summary>The Cabrillo mode of a logged mode: CW, PH, FM, RY or DG; null when unknown.</summary>
    internal static string? ModeOf(string mode) => mode.Trim().ToUpperInvariant() switch
    {
        "CW" => "CW",
        "SSB" or "USB" or "LSB" or "AM" or "PH" => "PH",
        "FM" => "FM",
        "RTTY" or "RY" => "RY",
        "FT8" or "FT4" or "PSK" or "PSK31" or "PSK63" or "JT65" or "JT9" or "MFSK" or "OLIVIA" or "DIGI" or "DG" or "DATA" => "DG",
        _ => null,
    };

    /// <summary>The frequency column: kHz below 30 MHz (the band's lower edge when the QSO has no
    /// frequency), the band in MHz above; empty when neither is known.</summary>
    private static string FrequencyOf(string frequency, string band)
    {
        // The frequency is in MHz; a comma is accepted as the decimal point, and zero or text
        // falls through to the band lookup.
        if (double.TryParse(frequency.Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out double mhz) && mhz > 0)
        {
            // Below 30 MHz the column is kHz: 14.074 becomes 14074.
            if (mhz < 30) return ((int)Math.Round(mhz * 1000)).ToString(CultureInfo.InvariantCulture);
            // Above 30 MHz the first band whose edge is at most the frequency and more than 1/1.6
            // of it names the column: 435 is within 420..672 and gives "432"; when no band
            // matches, as for 2400, the whole MHz is written.
            return BandEdges.FirstOrDefault(b => mhz >= b.Mhz && mhz < b.Mhz * 1.6).Column ?? ((int)mhz).ToString(CultureInfo.InvariantCulture);
        }
        // With no usable frequency, the band name is matched regardless of case: "40m" gives 7000,
        // "70cm" gives "432", and an unknown band gives an empty column because the default
        // tuple's Band is null.
        var edge = BandEdges.FirstOrDefault(b => b.Band.Equals(band.Trim(), StringComparison.OrdinalIgnoreCase));
        return edge.Band == null ? "" : edge.Mhz < 30 ? ((int)(edge.Mhz * 1000)).ToString(CultureInfo.InvariantCulture) : edge.Column;
    }

    /// <summary>
    /// HF entries have no column text because their column is computed in kHz from the band's lower
    /// edge.
    /// </summary>
    private static readonly (string Band, double Mhz, string Column)[] BandEdges =
    [
        ("160m", 1.8, ""), ("80m", 3.5, ""), ("40m", 7.0, ""), ("20m", 14.0, ""), ("15m", 21.0, ""), ("10m", 28.0, ""),
        ("6m", 50, "50"), ("4m", 70, "70"), ("2m", 144, "144"), ("1.25m", 222, "222"), ("70cm", 420, "432"),
        ("33cm", 902, "902"), ("23cm", 1240, "1.2G"),
    ];
}
