using System.Text;
using System.Text.RegularExpressions;
using ShackAssistant.Models;

namespace ShackAssistant.Helpers;

public static class AdifHelper
{
    /// <summary>
    /// Map internal mode/submode to ADIF primary mode + submode.
    /// Sideband-specific modes → SSB with USB/LSB submode.
    /// Unknown modes pass through unchanged.
    /// </summary>
    internal static (string mode, string submode) AdifMode(string mode, string submode)
    {
        // Null mode or submode is treated as empty, so the result never holds null.
        var m = (mode ?? "").Trim();
        var s = (submode ?? "").Trim();
        switch (m.ToUpperInvariant())
        {
            case "USB":
            case "LSB":
                // With no submode given, the sideband name becomes the submode: ("usb", "") gives
                // ("SSB", "USB").
                return ("SSB", s.Length > 0 ? s : m.ToUpperInvariant());
            case "CWR":
                return ("CW", s);
            case "RTTYR":
                return ("RTTY", s);
            case "FT4":
            case "JS8":
            case "Q65":
            case "FST4W":
            case "FST4":
            case "JTTY":
                // These modes go out under the MFSK parent mode, with the mode name kept as the
                // submode unless one is already set.
                return ("MFSK", s.Length > 0 ? s : m.ToUpperInvariant());
            case "PSK31":
            case "PSK63":
            case "PSK125":
                return ("PSK", s.Length > 0 ? s : m.ToUpperInvariant());
            default:
                // Unknown modes keep their trimmed text and original case.
                return (m, s);
        }
    }

    /// <summary>ADIF export flavor.</summary>
    public enum ExportFormat
    {
        Normal,
        Pota,
        Wwff,
    }

    /// <summary>Export single logbook entry ADIF string.</summary>
    /// <summary>The sent report as the ADIF export writes it (RST_SENT): the report as logged.</summary>
    public static string RstForExport(string? rst) => rst ?? "";

    public static string ExportSingle(QsoRecord record, string myCallsign)
        => RecordToAdif(record, myCallsign, ExportFormat.Normal);

    /// <summary>Export multiple logbook entries as an ADIF file with header.</summary>
    public static string Export(IEnumerable<QsoRecord> records, string myCallsign, ExportFormat format = ExportFormat.Normal)
    {
        var sb = new StringBuilder();
        sb.AppendLine("ShackAssistant ADIF Export");
        // The length prefix is computed from the version string itself, so it stays correct if the
        // string changes.
        sb.AppendLine($"<ADIF_VER:{"3.1.5".Length}>{"3.1.5"}");
        // The length is fixed at 15 because the format "yyyyMMdd HHmmss" always yields 15
        // characters.
        sb.AppendLine($"<CREATED_TIMESTAMP:15>{DateTime.UtcNow:yyyyMMdd HHmmss}");
        sb.AppendLine(Branding.AdifProgramIdTag);
        sb.AppendLine("<EOH>");
        // Each record follows on its own line after the blank line that ends the header.
        sb.AppendLine();

        foreach (var r in records)
            sb.AppendLine(RecordToAdif(r, myCallsign, format));

        return sb.ToString();
    }

    /// <summary>Resolved tags for state/section: the standard ADIF values plus our own tags for
    /// values that are not valid in the standard ones.</summary>
    internal readonly record struct SectionOut(string State, string ArrlSect, string OwnState, string OwnSection);

    /// <summary>Resolve the QSO-side subdivision or section tag for an export. ARRL_SECT is checked
    /// first; a section value that is really a subdivision of the DXCC entity moves over to STATE
    /// when no state is set. State is validated for countries whose subdivisions are known; values
    /// for other countries pass through. Anything not valid goes out in our own tags.</summary>
    internal static SectionOut SectionTags(string? dxcc, string? state, string? arrlSect)
    {
        var st = (state ?? "").Trim();
        var sec = (arrlSect ?? "").Trim();
        // Only a value that is a valid section ever reaches ARRL_SECT.
        var sectOk = AdifEnums.IsArrlSection(sec);
        var part = sectOk ? sec : "";
        // A section value is reused as the state only when no valid section and no state are set.
        // For example, a section holding a subdivision of the entity with an empty state exports
        // as STATE.
        if (part.Length == 0 && st.Length == 0 && AdifEnums.IsSubdivision(dxcc, sec))
        {
            st = sec;
            sec = "";
        }
        // The state is passed through unchecked for entities without a known subdivision list. It
        // goes out in its export form when valid and is blanked otherwise.
        var stOk = st.Length == 0
            ? ""
            : !AdifEnums.KnowsSubdivisions(dxcc)  ? st
            : AdifEnums.IsSubdivision(dxcc, st)   ? AdifEnums.ExportSubdivision(dxcc, st)
            : "";
        // Each value lands in exactly one place: the standard tag when valid, otherwise the
        // matching own tag. A rejected state keeps its trimmed text in OwnState.
        return new SectionOut(stOk, part, stOk.Length == 0 ? st : "", part.Length == 0 ? sec : "");
    }

    /// <summary>Station location: a valid ARRL section goes to MY_ARRL_SECT; anything
    /// else goes out in our own tag.</summary>
    internal static (string arrlSect, string ownSection) MySectionTags(string? mySection)
    {
        var v = (mySection ?? "").Trim();
        return AdifEnums.IsArrlSection(v) ? (v, "") : ("", v);
    }

    private static string RecordToAdif(QsoRecord r, string myCallsign, ExportFormat format)
    {
        var sb = new StringBuilder();

        // Empty or null values produce no tag at all. The length prefix is the string length of
        // the value.
        void A(string tag, string? value)
        {
            if (!string.IsNullOrEmpty(value))
                sb.Append($"<{tag}:{value.Length}>{value} ");
        }

        A("CALL", r.Callsign);
        // Dates are stored as YYYY-MM-DD and times as HH:MM[:SS]. Removing the separators gives
        // ADIF's YYYYMMDD and HHMM[SS].
        A("QSO_DATE", r.Date.Replace("-", ""));
        A("TIME_ON", r.Time.Replace(":", "").Replace(" ", ""));
        A("BAND", r.Band);
        var (mode, submode) = AdifMode(r.Mode, r.Submode);
        A("MODE", mode);
        A("SUBMODE", submode);
        A("FREQ", r.Frequency);
        A("FREQ_RX", r.FrequencyRx);
        A("BAND_RX", r.BandRx);
        A("RST_SENT", r.Sent);
        A("RST_RCVD", r.Received);
        A("NAME", r.Name);
        A("GRIDSQUARE", r.Locator);
        A("COMMENT", r.Comment);
        A("COUNTRY", r.Country);
        A("DXCC", r.Dxcc);
        A("CQZ", r.CqZone);
        A("ITUZ", r.ItuZone);
        // Section resolution depends on DXCC, so the entity must be known when these tags are
        // built.
        var qso = SectionTags(r.Dxcc, r.State, r.ArrlSect);
        A("STATE", qso.State);
        A("ARRL_SECT", qso.ArrlSect);
        A("APP_SHACKASSISTANT_STATE", qso.OwnState);
        A("APP_SHACKASSISTANT_SECTION", qso.OwnSection);
        A("PROP_MODE", r.Propagation);
        A("SAT_NAME", r.Satellite);

        A("STATION_CALLSIGN", myCallsign);
        A("OPERATOR", r.MyOperator);
        A("MY_GRIDSQUARE", r.MyLocator);
        A("APP_SHACKASSISTANT_MY_LOCATION", r.MyLocation);
        var my = MySectionTags(r.MyArrlSect);
        A("MY_ARRL_SECT", my.arrlSect);
        A("APP_SHACKASSISTANT_MY_SECTION", my.ownSection);

        A("APP_SHACKASSISTANT_TRANSMITTER", r.Transmitter);
        A("APP_SHACKASSISTANT_STATION", r.StationName);
        A("APP_SHACKASSISTANT_RADIO", r.RadioNr);

        A("QSL_SENT", r.QslSent);
        A("QSL_SENT_VIA", r.QslSentVia);
        A("QSL_VIA", r.QslVia);
        A("QSL_RCVD", r.QslReceived);
        A("QSL_RCVD_VIA", r.QslReceivedVia);
        A("QSLSDATE", r.QslSentDate?.Replace("-", ""));
        A("QSLRDATE", r.QslReceivedDate?.Replace("-", ""));
        A("LOTW_QSL_SENT", r.LotwSent);
        A("LOTW_QSL_RCVD", r.LotwReceived);
        A("LOTW_QSLSDATE", r.LotwSentDate?.Replace("-", ""));
        A("LOTW_QSLRDATE", r.LotwReceivedDate?.Replace("-", ""));
        A("EQSL_QSL_SENT", r.EqslSent);
        A("EQSL_QSL_RCVD", r.EqslReceived);
        A("EQSL_QSLSDATE", r.EqslSentDate?.Replace("-", ""));
        A("EQSL_QSLRDATE", r.EqslReceivedDate?.Replace("-", ""));
        A("EQSL_AG", r.EqslAg);
        A("POTA_REF", r.PotaRef);
        A("WWFF_REF", r.WwffRef);
        A("SOTA_REF", r.SotaRef);
        A("IOTA", r.IotaRef);
        A("MY_POTA_REF", r.MyPotaRef);
        A("MY_WWFF_REF", r.MyWwffRef);
        A("MY_SOTA_REF", r.MySotaRef);
        A("MY_IOTA", r.MyIotaRef);

        // Contest exchange: purely numeric values go to STX/SRX, anything else to
        // STX_STRING/SRX_STRING.
        var sentIsNumber = r.SentExchange.Trim().Where(ch => !char.IsDigit(ch)).Any() == false;
        // An empty or whitespace-only exchange counts as numeric here, but A then writes nothing
        // for an empty value. The test trims the value while the untrimmed text is written.
        var rcvIsNumber = r.ReceivedExchange.Trim().Where(ch => !char.IsDigit(ch)).Any() == false;
        A(sentIsNumber ? "STX" : "STX_STRING", r.SentExchange);
        A(rcvIsNumber ? "SRX" : "SRX_STRING", r.ReceivedExchange);
        A("CONTEST_ID", r.Contest);

        // <EOR> closes the record. Import splits records on this marker.
        sb.Append("<EOR>");
        return sb.ToString();
    }


    /// <summary>Import ADIF records from string. Records without a callsign are skipped.</summary>
    public static List<QsoRecord> Import(string adifText)
    {
        var records = new List<QsoRecord>();

        // Everything up to and including <EOH> is header. The offset 5 is the length of "<EOH>".
        // Text with no header is parsed from the start.
        var eohIdx = adifText.IndexOf("<EOH>", StringComparison.OrdinalIgnoreCase);
        if (eohIdx >= 0)
            adifText = adifText[(eohIdx + 5)..];

        var parts = Regex.Split(adifText, @"<EOR>", RegexOptions.IgnoreCase);

        foreach (var part in parts)
        {
            // The final split part after the last <EOR> is usually blank and is skipped here.
            if (string.IsNullOrWhiteSpace(part)) continue;
            var rec = ParseAdifRecord(part);
            // Blocks without a CALL tag are dropped silently.
            if (!string.IsNullOrEmpty(rec.Callsign))
                records.Add(rec);
        }

        return records;
    }

    private static QsoRecord ParseAdifRecord(string block)
    {
        var r = new QsoRecord();
        var raw = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        // Match <TAG:len[:type]>value. An optional type indicator is ignored; the value runs up to
        // the next '<' and is trimmed.
        foreach (Match m in Regex.Matches(block, @"<(\w+):(\d+)(?::\w+)?>([^<]*)", RegexOptions.IgnoreCase))
        {
            // Tags are upper-cased so the switch matches regardless of the case used in the file.
            var tag = m.Groups[1].Value.ToUpper();
            var val = m.Groups[3].Value.Trim();
            // A repeated tag overwrites the earlier value, so the last occurrence wins in
            // RawFields.
            raw[tag] = val;

            switch (tag)
            {
                case "CALL": r.Callsign = val.ToUpper(); break;
                case "QSO_DATE": r.Date = FormatDate(val); break;
                // When both tags are present, TIME_ON always sets the time. TIME_OFF only fills an
                // empty time, so if TIME_ON comes first, TIME_OFF is ignored.
                case "TIME_ON": r.Time = FormatTime(val); break;
                case "TIME_OFF": if (string.IsNullOrEmpty(r.Time)) r.Time = FormatTime(val); break;
                case "BAND": r.Band = QsoRecord.NormalizeBand(val); break;
                case "MODE": r.Mode = val; break;
                case "SUBMODE": r.Submode = val; break;
                case "FREQ": r.Frequency = val; break;
                case "FREQ_RX": r.FrequencyRx = val; break;
                case "BAND_RX": r.BandRx = val; break;
                case "RST_SENT": r.Sent = val; break;
                case "RST_RCVD": r.Received = val; break;
                case "NAME": r.Name = val; break;
                case "GRIDSQUARE": r.Locator = val; break;
                case "COMMENT":
                // NOTES and COMMENT share one field; whichever comes later wins.
                case "NOTES": r.Comment = val; break;
                case "COUNTRY": r.Country = val; break;
                case "DXCC": r.Dxcc = val; break;
                case "CQZ": r.CqZone = val; break;
                case "ITUZ": r.ItuZone = val; break;
                case "STATE": r.State = val; break;
                case "ARRL_SECT": r.ArrlSect = val; break;
                case "PROP_MODE": r.Propagation = val; break;
                case "SAT_NAME": r.Satellite = val; break;

                case "MY_GRIDSQUARE": r.MyLocator = val; break;
                case "MY_ARRL_SECT": r.MyArrlSect = val; break;
                case "STATION_CALLSIGN": r.MyCallsign = val; break;
                // The first OPERATOR wins; later repeats are ignored.
                case "OPERATOR": if (string.IsNullOrEmpty(r.MyOperator)) r.MyOperator = val; break;
                // Our own section tags only fill in values not already set by the standard tags.
                case "APP_SHACKASSISTANT_MY_SECTION":
                    // These fill a value only if no standard tag has set it yet. A standard tag
                    // appearing later still overwrites it.
                    if (r.MyArrlSect.Length == 0) r.MyArrlSect = val; break;

                case "APP_SHACKASSISTANT_STATE":
                    if (r.State.Length == 0) r.State = val; break;
                case "APP_SHACKASSISTANT_SECTION":
                    if (r.ArrlSect.Length == 0) r.ArrlSect = val; break;

                case "APP_SHACKASSISTANT_TRANSMITTER": r.Transmitter = val; break;
                case "APP_SHACKASSISTANT_STATION": r.StationName = val; break;
                case "APP_SHACKASSISTANT_RADIO": r.RadioNr = val; break;
                // N1MM carries station and radio via APP_N1MM_NETBIOSNAME and APP_N1MM_RADIO_NR;
                // fall back to those when no value is set yet.
                case "APP_N1MM_NETBIOSNAME":
                    if (r.StationName.Length == 0) r.StationName = val; break;
                case "APP_N1MM_RADIO_NR":
                    if (r.RadioNr.Length == 0) r.RadioNr = val; break;
                case "APP_N1MM_RUN1RUN2":
                    // 1 = running, 2 = S&P; used only when no transmitter is set yet.
                    if (r.Transmitter.Length == 0 && (val.Trim() == "1" || val.Trim() == "2"))
                        r.Transmitter = val.Trim() == "1" ? "0" : "1";
                    break;

                case "APP_MINIBOOK_MY_LOCATION":
                case "APP_SHACKASSISTANT_MY_LOCATION": r.MyLocation = val; break;

                case "QSL_SENT": r.QslSent = val; break;
                case "QSL_SENT_VIA": r.QslSentVia = val; break;
                case "QSL_VIA": r.QslVia = val; break;
                case "QSL_RCVD": r.QslReceived = val; break;
                case "QSL_RCVD_VIA": r.QslReceivedVia = val; break;
                case "QSLSDATE": r.QslSentDate = FormatDate(val); break;
                case "QSLRDATE": r.QslReceivedDate = FormatDate(val); break;
                case "LOTW_QSL_SENT": r.LotwSent = val; break;
                case "LOTW_QSL_RCVD": r.LotwReceived = val; break;
                case "LOTW_QSLSDATE": r.LotwSentDate = FormatDate(val); break;
                case "LOTW_QSLRDATE": r.LotwReceivedDate = FormatDate(val); break;
                case "EQSL_QSL_SENT": r.EqslSent = val; break;
                case "EQSL_QSL_RCVD": r.EqslReceived = val; break;
                case "EQSL_QSLSDATE": r.EqslSentDate = FormatDate(val); break;
                case "EQSL_QSLRDATE": r.EqslReceivedDate = FormatDate(val); break;
                case "EQSL_AG": r.EqslAg = val; break;
                case "POTA_REF": r.PotaRef = Refs.Join(val); break;
                case "WWFF_REF": r.WwffRef = Refs.Join(val); break;
                case "SOTA_REF": r.SotaRef = Refs.Join(val); break;
                case "IOTA": r.IotaRef = Refs.Join(val); break;
                case "MY_POTA_REF": r.MyPotaRef = Refs.Join(val); break;
                case "MY_WWFF_REF": r.MyWwffRef = Refs.Join(val); break;
                case "MY_SOTA_REF": r.MySotaRef = Refs.Join(val); break;
                case "MY_IOTA": r.MyIotaRef = Refs.Join(val); break;

                // Sent and received exchange, including the N1MM variants.
                case "STX_STRING":
                case "STX":
                // All of these tags write the same field, so the last one in the record wins.
                case "APP_N1MM_SNTNR": r.SentExchange = val; break;
                case "SRX_STRING":
                case "SRX":
                case "APP_N1MM_RCVNR":
                case "APP_N1MM_EXCHANGE1": r.ReceivedExchange = val; break;
                case "CONTEST_ID": r.Contest = val; break;
            }
        }

        // keep everything for lookup
        r.RawFields = raw;

        return r;
    }

    private static string FormatDate(string adifDate)
    {
        // YYYYMMDD -> YYYY-MM-DD
        adifDate = adifDate.Trim();
        // "12345678" becomes "1234-56-78". Any other length, or a value that already contains a
        // dash, is returned trimmed but otherwise unchanged.
        if (adifDate.Length == 8 && !adifDate.Contains('-'))
            return $"{adifDate[..4]}-{adifDate[4..6]}-{adifDate[6..]}";
        return adifDate;
    }

    private static string FormatTime(string adifTime)
    {
        adifTime = adifTime.Trim().Replace(":", "");
        // Values shorter than four digits are returned without colons.
        if (adifTime.Length < 4) return adifTime;
        // "1234" becomes "12:34:00" and "123456" becomes "12:34:56". Digits beyond the sixth are
        // dropped.
        return adifTime[..2] + ":" + adifTime[2..4] + (adifTime.Length >= 6 ? ":" + adifTime[4..6] : ":00");
    }
}
