/*
 * Holds one logged contact as a mutable record. Its string fields default to "", except Sent and
 * Received, which start at "59". JsonProperty fixes each field's JSON name, and fields marked
 * DefaultValueHandling.Ignore are left out of the JSON while they hold their default. QsoColumns
 * reflects over these same properties to build its table columns. It takes every read-write one
 * with JsonProperty and no JsonIgnore, except Uid, Origin and OriginSeq, so adding or renaming
 * such a property changes the table too. Static helpers tidy band names and reduce a slashed
 * callsign to its station part.
 */
using System.ComponentModel;
using System.Globalization;
using Newtonsoft.Json;

namespace ShackAssistant.Models;

/// <summary>One logged contact, as stored and as serialised to JSON.</summary>
public class QsoRecord
{
    /// <summary>
    /// The short key "U", with [DefaultValue("")] and Ignore, keeps an empty Uid out of the JSON.
    /// Uid, Origin and OriginSeq are the identity fields QsoColumns skips, so none of them becomes
    /// an ordinary column.
    /// </summary>
    [JsonProperty("U", DefaultValueHandling = DefaultValueHandling.Ignore)]
    [DefaultValue("")]
    public string Uid { get; set; } = "";

    [JsonProperty("OG", DefaultValueHandling = DefaultValueHandling.Ignore)]
    [DefaultValue("")]
    public string Origin { get; set; } = "";

    /// <summary>
    /// With no DefaultValue attribute, Ignore compares against the long default 0, so OriginSeq is
    /// omitted from the JSON while it is zero.
    /// </summary>
    [JsonProperty("OS", DefaultValueHandling = DefaultValueHandling.Ignore)]
    public long OriginSeq { get; set; }

    /// <summary>yyyy-MM-dd</summary>
    [JsonProperty("Date")] public string Date { get; set; } = "";
    /// <summary>HH:mm:ss or HH:mm</summary>
    [JsonProperty("Time")] public string Time { get; set; } = "";
    [JsonProperty("Callsign")] public string Callsign { get; set; } = "";
    [JsonProperty("Name")] public string Name { get; set; } = "";
    [JsonProperty("Country")] public string Country { get; set; } = "";
    /// <summary>e.g. "20m"</summary>
    [JsonProperty("Band")] public string Band { get; set; } = "";
    [JsonProperty("Mode")] public string Mode { get; set; } = "";
    [JsonProperty("Submode")] public string Submode { get; set; } = "";
    [JsonProperty("Frequency")] public string Frequency { get; set; } = "";
    /// <summary>
    /// Sent and Received start at "59" in a new record and, lacking Ignore, are always written to
    /// the JSON, like the other plain fields.
    /// </summary>
    [JsonProperty("Sent")] public string Sent { get; set; } = "59";
    [JsonProperty("Received")] public string Received { get; set; } = "59";
    [JsonProperty("Locator")] public string Locator { get; set; } = "";
    /// <summary>
    /// Comment is the one name in the QsoColumns Long set, so it alone becomes plain TEXT instead
    /// of VARCHAR(255) on MySQL, with no NOT NULL DEFAULT ''.
    /// </summary>
    [JsonProperty("Comment")] public string Comment { get; set; } = "";
    [JsonProperty("Satellite")] public string Satellite { get; set; } = "";
    /// <summary>
    /// The JSON key is "Prop", but QsoColumns names columns from the property name, so this column
    /// is "propagation". Renaming the property renames the column without touching the JSON.
    /// </summary>
    [JsonProperty("Prop")] public string Propagation { get; set; } = "";
    [JsonProperty("dxcc")] public string Dxcc { get; set; } = "";
    /// <summary>
    /// Snake turns CqZone into "cq_zone" and ItuZone into "itu_zone", since a capital after a
    /// lower-case letter gets an underscore.
    /// </summary>
    [JsonProperty("CQZ")] public string CqZone { get; set; } = "";
    [JsonProperty("ITUZ")] public string ItuZone { get; set; } = "";
    [JsonProperty("ST", DefaultValueHandling = DefaultValueHandling.Ignore)] [DefaultValue("")]
    public string State { get; set; } = "";
    /// <summary>ARRL section</summary>
    [JsonProperty("AS", DefaultValueHandling = DefaultValueHandling.Ignore)] [DefaultValue("")]
    public string ArrlSect { get; set; } = "";
    [JsonProperty("STX")] public string SentExchange { get; set; } = "";
    /// <summary>What the other station sent</summary>
    [JsonProperty("SRX")] public string ReceivedExchange { get; set; } = "";
    [JsonProperty("My Callsign")] public string MyCallsign { get; set; } = "";
    [JsonProperty("My Operator")] public string MyOperator { get; set; } = "";
    [JsonProperty("My Locator")] public string MyLocator { get; set; } = "";
    [JsonProperty("My Location")] public string MyLocation { get; set; } = "";
    [JsonProperty("MYAS", DefaultValueHandling = DefaultValueHandling.Ignore)] [DefaultValue("")]
    public string MyArrlSect { get; set; } = "";
    [JsonProperty("TX", DefaultValueHandling = DefaultValueHandling.Ignore)] [DefaultValue("")]
    public string Transmitter { get; set; } = "";
    [JsonProperty("SN", DefaultValueHandling = DefaultValueHandling.Ignore)] [DefaultValue("")]
    public string StationName { get; set; } = "";
    [JsonProperty("RN", DefaultValueHandling = DefaultValueHandling.Ignore)] [DefaultValue("")]
    public string RadioNr { get; set; } = "";
    /// <summary>
    /// Omitted from the JSON when empty; Snake makes its column "frequency_rx".
    /// </summary>
    [JsonProperty("FreqRx", DefaultValueHandling = DefaultValueHandling.Ignore)] [DefaultValue("")]
    public string FrequencyRx { get; set; } = "";
    [JsonProperty("BandRx", DefaultValueHandling = DefaultValueHandling.Ignore)] [DefaultValue("")]
    public string BandRx { get; set; } = "";
    /// <summary>
    /// The QSL and LoTW status fields lack Ignore, so they appear in the JSON even when empty.
    /// </summary>
    [JsonProperty("QS")] public string QslSent { get; set; } = "";
    [JsonProperty("QSD")] public string QslSentDate { get; set; } = "";
    [JsonProperty("QSV")] public string QslSentVia { get; set; } = "";
    [JsonProperty("QR")] public string QslReceived { get; set; } = "";
    [JsonProperty("QRD")] public string QslReceivedDate { get; set; } = "";
    [JsonProperty("QRV")] public string QslReceivedVia { get; set; } = "";
    [JsonProperty("QVI")] public string QslVia { get; set; } = "";
    [JsonProperty("QUP", DefaultValueHandling = DefaultValueHandling.Ignore)] [DefaultValue("")]
    public string QslQueuePrinted { get; set; } = "";
    /// <summary>
    /// A false QslQueued is left out of the JSON. As a bool it becomes a TINYINT column, which
    /// QsoColumns writes as 1 or 0 and reads back as true for any non-zero value.
    /// </summary>
    [JsonProperty("QU", DefaultValueHandling = DefaultValueHandling.Ignore)]
    public bool QslQueued { get; set; }
    [JsonProperty("CT", DefaultValueHandling = DefaultValueHandling.Ignore)] [DefaultValue("")]
    public string Contest { get; set; } = "";
    [JsonProperty("LWS")] public string LotwSent { get; set; } = "";
    [JsonProperty("LWSD")] public string LotwSentDate { get; set; } = "";
    [JsonProperty("LWR")] public string LotwReceived { get; set; } = "";
    [JsonProperty("LWRD")] public string LotwReceivedDate { get; set; } = "";
    [JsonProperty("EQS", DefaultValueHandling = DefaultValueHandling.Ignore)] [DefaultValue("")]
    public string EqslSent { get; set; } = "";
    [JsonProperty("EQSD", DefaultValueHandling = DefaultValueHandling.Ignore)] [DefaultValue("")]
    public string EqslSentDate { get; set; } = "";
    [JsonProperty("EQR", DefaultValueHandling = DefaultValueHandling.Ignore)] [DefaultValue("")]
    public string EqslReceived { get; set; } = "";
    [JsonProperty("EQRD", DefaultValueHandling = DefaultValueHandling.Ignore)] [DefaultValue("")]
    public string EqslReceivedDate { get; set; } = "";
    /// <summary>"Y" when the eQSL came from an Authenticity Guaranteed member</summary>
    [JsonProperty("EQAG", DefaultValueHandling = DefaultValueHandling.Ignore)] [DefaultValue("")]
    public string EqslAg { get; set; } = "";
    /// <summary>"Y" when Club Log matched the QSO</summary>
    [JsonProperty("CLM", DefaultValueHandling = DefaultValueHandling.Ignore)] [DefaultValue("")]
    public string ClubLogMatch { get; set; } = "";
    [JsonProperty("CLMD", DefaultValueHandling = DefaultValueHandling.Ignore)] [DefaultValue("")]
    public string ClubLogMatchDate { get; set; } = "";
    /// <summary>The other station's references, each a comma list (see Refs)</summary>
    [JsonProperty("POTA", DefaultValueHandling = DefaultValueHandling.Ignore)] [DefaultValue("")]
    public string PotaRef { get; set; } = "";
    [JsonProperty("WWFF", DefaultValueHandling = DefaultValueHandling.Ignore)] [DefaultValue("")]
    public string WwffRef { get; set; } = "";
    [JsonProperty("SOTA", DefaultValueHandling = DefaultValueHandling.Ignore)] [DefaultValue("")]
    public string SotaRef { get; set; } = "";
    [JsonProperty("IOTA", DefaultValueHandling = DefaultValueHandling.Ignore)] [DefaultValue("")]
    public string IotaRef { get; set; } = "";
    /// <summary>Our own references while activating (see MyRefs)</summary>
    [JsonProperty("MYPOTA", DefaultValueHandling = DefaultValueHandling.Ignore)] [DefaultValue("")]
    public string MyPotaRef { get; set; } = "";
    [JsonProperty("MYWWFF", DefaultValueHandling = DefaultValueHandling.Ignore)] [DefaultValue("")]
    public string MyWwffRef { get; set; } = "";
    [JsonProperty("MYSOTA", DefaultValueHandling = DefaultValueHandling.Ignore)] [DefaultValue("")]
    public string MySotaRef { get; set; } = "";
    [JsonProperty("MYIOTA", DefaultValueHandling = DefaultValueHandling.Ignore)] [DefaultValue("")]
    public string MyIotaRef { get; set; } = "";

    /// <summary>The band name trimmed and in lower case; "" when blank.</summary>
    public static string NormalizeBand(string band) =>
        string.IsNullOrWhiteSpace(band) ? "" : band.Trim().ToLowerInvariant();

    /// <summary>
    /// The station part of a slashed callsign: with two parts, the second when the first is
    /// at most two characters long, else the first; with more parts, the second.
    /// </summary>
    public static string BaseOf(string callsign)
    {
        // A null callsign becomes "", which Split returns as one empty part, so BaseOf then
        // returns "".
        var parts = (callsign ?? "").Split('/');
        // The guarded two-part case must come before the plain one. Traces: "F/G4ABC" gives
        // "G4ABC" because "F" is one character, and "G4ABC/P" gives "G4ABC". "EA8/G4ABC/P" has
        // three parts and gives the second, "G4ABC".
        return parts.Length switch
        {
            1 => parts[0],
            2 when parts[0].Length <= 2 => parts[1],
            2 => parts[0],
            _ => parts[1],
        };
    }

    [JsonIgnore]
    public DateTime? QsoDateTime
    {
        get
        {
            // The time with seconds is tried first. "2024-05-01 14:30" fails that pattern and
            // matches the HH:mm one. The invariant culture is used whatever the current culture.
            if (DateTime.TryParseExact(Date + " " + Time,
                    "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out var dt))
                return dt;
            if (DateTime.TryParseExact(Date + " " + Time,
                    "yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out dt))
                return dt;
            // Reached when neither pattern fits the joined text, e.g. a blank Date, a Time of
            // "1430", or a date written "01/05/2024".
            return null;
        }
    }

    /// <summary>
    /// Recomputed from Callsign on each read. It has no setter and is JsonIgnore, so neither the
    /// JSON nor QsoColumns picks it up.
    /// </summary>
    [JsonIgnore]
    public string BaseCallsign => BaseOf(Callsign);

    /// <summary>
    /// Has no initializer, so it is null on a new record. With JsonIgnore it is never serialised
    /// and never becomes a column.
    /// </summary>
    [JsonIgnore]
    public Dictionary<string, string> RawFields { get; set; }

    /// <summary>
    /// MemberwiseClone is shallow. Reassigning a field on the clone leaves the original alone, but
    /// both share the same RawFields dictionary.
    /// </summary>
    public QsoRecord Clone() => (QsoRecord)MemberwiseClone();
}
