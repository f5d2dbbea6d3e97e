/*
 * Reads and writes WSJT-X UDP datagrams and pulls calls and reports out of message text. Each
 * parser walks the bytes with a cursor p and local big-endian readers, checks the magic and the
 * message type, and returns null when the type differs. Running past the end or reading a bad
 * length raises index, argument or overflow errors, which are caught and also give null. The
 * builders write the same header of magic, schema 2, type and length-prefixed id. SentReport,
 * HeardReport and CallIn split a message on spaces and share the Report and CallShape patterns.
 */
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

namespace ShackAssistant.Helpers;

public sealed record WsjtxDecode(
    string Id, bool New, uint TimeMs, int Snr, double Dt, uint Df,
    string Mode, string Message, bool LowConfidence, bool OffAir);

public static class Wsjtx
{
    /// <summary>
    /// Every parser checks this first and every builder writes it first; a datagram without it is
    /// rejected.
    /// </summary>
    private const uint Magic = 0xADBCCBDA; // "\xad\xbc\xcb\xda"

    // A name and grid from the entry only help a record that's missing them.
    public static void AddFromEntry(Models.QsoRecord rec, string entryCall,
        string entryName, string entryLocator)
    {
        // Acts only when the record's call equals the entry call, ignoring case and outer spaces,
        // so " k1abc" matches "K1ABC". Only blank fields are filled, so a name or locator already
        // on the record is kept.
        var rcall = (rec.Callsign ?? "").Trim();
        if (!rcall.Equals((entryCall ?? "").Trim(), StringComparison.OrdinalIgnoreCase))
            return;
        if (string.IsNullOrWhiteSpace(rec.Name))
            rec.Name = (entryName ?? "").Trim();
        if (string.IsNullOrWhiteSpace(rec.Locator))
            rec.Locator = (entryLocator ?? "").Trim().ToUpperInvariant();
    }

    public static WsjtxStatus? ParseStatus(byte[] d)
    {
        try
        {
            int p = 0;
            // Reads four bytes most significant first and advances p; bytes 00 00 00 01 give 1.
            uint U32() { uint v = (uint)((d[p] << 24) | (d[p + 1] << 16) | (d[p + 2] << 8) | d[p + 3]); p += 4; return v; }
            bool Bool() => d[p++] != 0;
            // A length of 0xFFFFFFFF gives "" and consumes no text bytes; a length past the end
            // makes GetString throw, which the catch turns into null.
            string Str() { uint n = U32(); if (n == 0xFFFFFFFF) return ""; string s = Encoding.UTF8.GetString(d, p, (int)n); p += (int)n; return s; }

            // Twelve bytes cover the magic, schema and type words read next.
            if (d.Length < 12 || U32() != Magic) return null;
            U32();                // schema
            // Type 1 is Status; any other type returns null so the listener can try the next
            // parser.
            if (U32() != 1) return null;
            string id = Str();
            // The frequency comes as two words, high first: high 0 and low 7074000 give 7074000.
            long freq = (long)U32() << 32 | U32();
            string mode = Str();
            string dxCall = Str();
            Str();                // report
            Str();                // tx mode
            Bool();               // tx enabled
            bool transmitting = Bool();
            Bool();               // decoding
            // Skipped fields must match the sender's layout exactly, or every later string is read
            // from the wrong offset.
            p += 8;               // rx df, tx df
            string de = Str();
            string deGrid = Str();
            string dxGrid = Str();
            Bool();               // tx watchdog
            Str();                // sub-mode
            Bool();               // fast mode
            p++;                  // special operation mode
            p += 8;               // frequency tolerance, T/R period
            Str();                // configuration name
            // The Tx message is read only when bytes remain, so a status ending after the
            // configuration name still parses with an empty message.
            string msg = p < d.Length ? Str() : "";
            return new WsjtxStatus(de, dxCall, dxGrid, transmitting, msg.Trim(), freq, mode, id, deGrid);
        }
        catch (Exception e) when (e is IndexOutOfRangeException or ArgumentException or OverflowException) { return null; }
    }

    /// <summary>A Decode (type 2): time, SNR, DT, DF and the message, for the cue card.</summary>
    public static WsjtxDecode ParseDecodeFull(byte[] d)
    {
        try
        {
            int p = 0;
            uint U32() { uint v = (uint)((d[p] << 24) | (d[p + 1] << 16) | (d[p + 2] << 8) | d[p + 3]); p += 4; return v; }
            string Str() { uint n = U32(); if (n == 0xFFFFFFFF) return ""; var s = Encoding.UTF8.GetString(d, p, (int)n); p += (int)n; return s; }

            if (d.Length < 12 || U32() != Magic) return null;
            U32();                // schema
            if (U32() != 2) return null;
            string id = Str();
            // The new flag is a single byte; any non-zero value counts as true.
            bool nw = d[p++] != 0;
            uint time = U32();
            int snr = (int)U32();
            var db = new byte[8];
            // DT is an eight-byte big-endian double; it is reversed on little-endian hosts before
            // BitConverter reads it.
            Array.Copy(d, p, db, 0, 8); p += 8;
            if (BitConverter.IsLittleEndian) Array.Reverse(db);
            double dt = BitConverter.ToDouble(db, 0);
            uint df = U32();
            string mode = Str();
            string msg = Str();
            // Low confidence and off-air are optional trailing bytes; when absent they read as
            // false.
            bool low = p < d.Length && d[p++] != 0;
            bool offAir = p < d.Length && d[p++] != 0;
            return new WsjtxDecode(id, nw, time, snr, dt, df, mode, msg.Trim(), low, offAir);
        }
        catch (Exception e) when (e is IndexOutOfRangeException or ArgumentException or OverflowException) { return null; }
    }

    public static string? ParseClear(byte[] d)
    {
        try
        {
            uint U32(int at) => ((uint)d[at] << 24) | ((uint)d[at + 1] << 16) | ((uint)d[at + 2] << 8) | d[at + 3];
            // Reads the magic at offset 0 and the type at offset 8, skipping the schema; the id
            // length sits at 12 and its text starts at 16.
            if (d.Length < 12 || U32(0) != Magic || U32(8) != 3) return null;
            int p = 12;
            uint n = U32(p);
            return n == 0xFFFFFFFF ? "" : Encoding.UTF8.GetString(d, 16, (int)n);
        }
        catch (Exception e) when (e is IndexOutOfRangeException or ArgumentException or OverflowException) { return null; }
    }

    /// <summary>
    /// Writes the decode fields in the order ParseDecodeFull reads them, but without the new flag
    /// and ending with the modifiers byte instead of off-air.
    /// </summary>
    public static byte[] BuildReply(WsjtxDecode dec, byte modifiers = 0)
    {
        var ms = new MemoryStream();
        void U32(uint v) { ms.WriteByte((byte)(v >> 24)); ms.WriteByte((byte)(v >> 16)); ms.WriteByte((byte)(v >> 8)); ms.WriteByte((byte)v); }
        // Writes the UTF-8 byte count, not the character count; a null string is sent as length 0,
        // not 0xFFFFFFFF.
        void Str(string s) { var b = Encoding.UTF8.GetBytes(s ?? ""); U32((uint)b.Length); ms.Write(b, 0, b.Length); }
        U32(Magic);
        U32(2);                // schema
        U32(4);                // Reply
        Str(dec.Id);
        U32(dec.TimeMs);
        U32((uint)dec.Snr);
        var db = BitConverter.GetBytes(dec.Dt);
        if (BitConverter.IsLittleEndian) Array.Reverse(db);
        ms.Write(db); // 8
        U32(dec.Df);
        Str(dec.Mode);
        Str(dec.Message);
        ms.WriteByte((byte)(dec.LowConfidence ? 1 : 0));
        ms.WriteByte(modifiers);
        return ms.ToArray();
    }

    /// <summary>
    /// Returns the stream positioned after the id so the caller appends its own body.
    /// </summary>
    static MemoryStream Head(uint type, string id)
    {
        var ms = new MemoryStream();
        void U32(uint v) { ms.WriteByte((byte)(v >> 24)); ms.WriteByte((byte)(v >> 16)); ms.WriteByte((byte)(v >> 8)); ms.WriteByte((byte)v); }
        U32(Magic);
        U32(2);
        U32(type);
        var b = Encoding.UTF8.GetBytes(id ?? "");
        U32((uint)b.Length);
        ms.Write(b, 0, b.Length);
        return ms;
    }

    public static byte[] BuildHaltTx(string id, bool autoTxOnly)
    {
        var ms = Head(8, id);   // HaltTx
        ms.WriteByte(autoTxOnly ? (byte)1 : (byte)0);
        return ms.ToArray();
    }

    /// <summary>Clear (type 3): window 0 = band activity, 1 = RX frequency.</summary>
    public static byte[] BuildClear(string id, byte window)
    {
        var ms = Head(3, id);
        ms.WriteByte(window);
        return ms.ToArray();
    }

    /// <summary>
    /// Returns the message only for new decodes; the 20 skipped bytes are the fixed-width time,
    /// SNR, DT and DF.
    /// </summary>
    public static string? ParseDecode(byte[] d)
    {
        try
        {
            int p = 0;
            uint U32() { uint v = (uint)((d[p] << 24) | (d[p + 1] << 16) | (d[p + 2] << 8) | d[p + 3]); p += 4; return v; }
            string Str() { uint n = U32(); if (n == 0xFFFFFFFF) return ""; var s = Encoding.UTF8.GetString(d, p, (int)n); p += (int)n; return s; }
            if (d.Length < 12 || U32() != Magic) return null;
            U32();                          // schema
            if (U32() != 2) return null;
            Str();                         // id
            bool nw = d[p++] != 0;          // new = a fresh decode this period
            p += 4 + 4 + 8 + 4;             // time, snr, dt, df
            Str();                          // mode
            string msg = Str();
            return nw ? msg.Trim() : null;
        }
        catch (Exception e) when (e is IndexOutOfRangeException or ArgumentException or OverflowException) { return null; }
    }

    public static string SentReport(string message)
    {
        // Example: "K1ABC W9XYZ R-07" gives "-07"; "K1ABC W9XYZ RR73" gives "" because the third
        // word has no sign and two digits.
        var w = (message ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (w.Length >= 3)   // "TheirCall ThisCall -rr"
        {
            var m = Report.Match(w[2]);
            if (m.Success) return m.Groups[1].Value;
        }
        return "";
    }

    /// <summary>What a station sends me: "MyCall TheirCall [R]-rr". Returns
    /// (call, report), or null when the call isn't in it.</summary>
    public static (string call, string report)? HeardReport(string message, string de)
    {
        var w = (message ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (w.Length < 3) return null;
        // Angle brackets around my call are dropped before comparing, ignoring case.
        if (!w[0].Trim('<', '>').Equals((de ?? "").Trim(), StringComparison.OrdinalIgnoreCase)) return null;
        var call = w[1].Trim('<', '>').ToUpperInvariant();
        // Rejects words that aren't call-shaped, such as "CQ".
        if (!CallShape.IsMatch(call)) return null;
        var m = Report.Match(w[2]);
        return m.Success ? (call, m.Groups[1].Value) : null;
    }

    public static string? CallIn(string message, string de)
    {
        static string Clean(string s) => s.Trim('<', '>').ToUpperInvariant();
        var w = (message ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries);

        // Calling form: "THEIRCALL MYCALL ..." — them at [0], me at [1]
        if (w.Length < 2) return null;

        string me = Clean(de ?? "");
        string them = Clean(w[0]);
        // Example: "K1ABC W9XYZ -12" with de "w9xyz" gives "K1ABC"; "CQ W9XYZ EN52" gives null
        // because "CQ" fails CallShape. An empty de also gives null.
        if (me.Length == 0 || Clean(w[1]) != me || them == me) return null;
        if (!CallShape.IsMatch(them)) return null;
        return them;
    }

    /// <summary>
    /// An optional R, a sign and exactly two digits; group 1 keeps the report without the R.
    /// </summary>
    static readonly Regex Report = new(@"^R?([+-]\d\d)$", RegexOptions.Compiled);
    /// <summary>
    /// At least three characters from A-Z, digits and "/", with at least one digit and one letter;
    /// "K1ABC" passes and "CQ" fails.
    /// </summary>
    static readonly Regex CallShape = new(@"^(?=.*\d)(?=.*[A-Z])[A-Z0-9/]{3,}$", RegexOptions.Compiled);
}
