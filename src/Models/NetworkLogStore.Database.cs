namespace ShackAssistant.Models;

using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MySqlConnector;
using Newtonsoft.Json;
using ShackAssistant.Helpers;

/// <summary>A log book kept on a network database instead of in this machine's one file.
/// Each machine keeps its own copy and this class copies in what the others have written.
/// A record can be re-sent without duplicating, and a deletion without resurrecting.</summary>
public sealed partial class NetworkLogStore : ILogStore
{
    /// <summary>Every database ShackAssistant creates on a server carries this.</summary>
    public const string Prefix = "sa_";

    /// <summary>The name shown to the operator: "<c>sa_fd2024</c>" becomes "fd2024", so the
    /// prefix never gets in the way of reading a name.  A database that does not have the
    /// prefix - one this program did not create - is shown as it is.</summary>
    public static string NiceName(string database)
        => database.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase)
            ? database[Prefix.Length..] : database;

    public NetworkLogStore(NetworkTarget target) { Target = target; }

    private static readonly JsonSerializer Json = JsonSerializer.CreateDefault();

    public NetworkTarget Target { get; }
    public LogStoreKind Kind => LogStoreKind.Network;
    public string? Path => null;
    public string Display => Target.Display;

    /// <summary>The name the logbook is backed up under, in the backups folder.</summary>
    public string BackupName => Target.Database + ".sak";

    /// <summary>The server's tables.  The qso table's record columns are filled in from
    /// QsoColumns, the same list the rest of the program uses.</summary>
    private const string Schema = """

        CREATE TABLE IF NOT EXISTS meta (
            `key` VARCHAR(64) NOT NULL PRIMARY KEY, value TEXT NOT NULL) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;
        CREATE TABLE IF NOT EXISTS seq (
            id TINYINT NOT NULL PRIMARY KEY, n BIGINT NOT NULL) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;
        CREATE TABLE IF NOT EXISTS station (
            `key` VARCHAR(64) NOT NULL PRIMARY KEY, value TEXT NOT NULL) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;
        CREATE TABLE IF NOT EXISTS contest (
            id INT NOT NULL PRIMARY KEY, rec LONGTEXT NOT NULL) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;
        CREATE TABLE IF NOT EXISTS station_seen (
            machine    VARCHAR(64) NOT NULL PRIMARY KEY,
            callsign   VARCHAR(32) NOT NULL DEFAULT '',
            `operator` VARCHAR(32) NOT NULL DEFAULT '',
            band       VARCHAR(16) NOT NULL DEFAULT '',
            mode       VARCHAR(16) NOT NULL DEFAULT '',
            contest    VARCHAR(64) NOT NULL DEFAULT '',
            version    VARCHAR(16) NOT NULL DEFAULT '',
            address    VARCHAR(45) NOT NULL DEFAULT '',
            fp_serial  VARCHAR(8)  NOT NULL DEFAULT '',
            fp_rules   VARCHAR(8)  NOT NULL DEFAULT '',
            definition VARCHAR(64) NOT NULL DEFAULT '',
            seen_utc   DATETIME NOT NULL) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;
        CREATE TABLE IF NOT EXISTS ctd_share (
            id       BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY,
            asked_by VARCHAR(64) NOT NULL,
            asked_of VARCHAR(64) NOT NULL,
            folder   VARCHAR(64) NOT NULL,
            name     VARCHAR(128) NOT NULL DEFAULT '',
            body     LONGTEXT NOT NULL,
            ready    TINYINT NOT NULL DEFAULT 0,
            at_utc   DATETIME NOT NULL,
            KEY ix_share (asked_by, folder)) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;
        CREATE TABLE IF NOT EXISTS serial_hold (
            n BIGINT NOT NULL PRIMARY KEY,
            origin VARCHAR(64) NOT NULL,
            held_utc DATETIME NOT NULL) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;
        CREATE TABLE IF NOT EXISTS qso (
            id          BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY,
            uid         CHAR(32) NOT NULL,
            change_seq  BIGINT NOT NULL,
            origin_seq  BIGINT NOT NULL DEFAULT 0,
            deleted     TINYINT NOT NULL DEFAULT 0,
            qso_utc     DATETIME NULL,
            origin      VARCHAR(64),
            created_utc DATETIME NULL,
        {FIELDS}
            UNIQUE KEY ux_uid (uid),
            KEY ix_seq (change_seq), KEY ix_call (callsign)) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;
        """;

    private static string SchemaSql()
        => Schema.Replace("{FIELDS}", string.Join("", QsoColumns.All.Select(c => $"    `{c.Name}` {QsoColumns.Type(c, true)},\n")));

    /// <summary>A database or table name as a quoted SQL identifier.</summary>
    private static string Quoted(string name) => "`" + (name ?? "").Replace("`", "``") + "`";

    private string? _address;

    /// <summary>The address this machine reaches the network through.  Connecting a socket
    /// out, without sending anything, leaves the choice to the routing table.  Cached,
    /// because every heartbeat asks.</summary>
    private string LocalAddress
    {
        get
        {
            // The first result is kept for the object's life, and a later change of interface is
            // not picked up.
            if (_address != null) return _address;
            try
            {
                using var s = new System.Net.Sockets.Socket(
                    System.Net.Sockets.AddressFamily.InterNetwork,
                    System.Net.Sockets.SocketType.Dgram, System.Net.Sockets.ProtocolType.Udp);
                // A UDP connect sends no packet. It only picks the local interface and address the
                // routing table would use to reach the server.
                s.Connect(Target.Host, Target.Port);
                _address = ((System.Net.IPEndPoint)s.LocalEndPoint!).Address.ToString();
            }
            catch { _address = ""; }
            return _address;
        }
    }

    private static string Origin => Environment.MachineName;
    private static string Write(object value)
    {
        using var sw = new System.IO.StringWriter();
        using (var jw = new JsonTextWriter(sw) { Formatting = Newtonsoft.Json.Formatting.None })
            Json.Serialize(jw, value);
        return sw.ToString();
    }

    private static T? Read<T>(string text)
    {
        using var r = new JsonTextReader(new System.IO.StringReader(text));
        return Json.Deserialize<T>(r);
    }

    private MySqlConnection Open()
    {
        var con = new MySqlConnection(Target.ConnectionString);
        con.Open();
        return con;
    }

    private static void Exec(MySqlConnection con, string sql, MySqlTransaction? tx = null)
    {
        using var cmd = new MySqlCommand(sql, con, tx);
        cmd.ExecuteNonQuery();
    }

    /// <summary>Creates anything this app's tables are missing; changes nothing already there.
    /// The change counter is seeded from the highest number already in use, so nothing here
    /// hands out numbers that clash with those.</summary>
    private static void EnsureSchema(MySqlConnection con)
    {
        // Splitting on ';' only works while no statement in Schema has a semicolon inside quotes.
        foreach (var stmt in SchemaSql().Split(';', StringSplitOptions.RemoveEmptyEntries))
            if (stmt.Trim().Length > 0) Exec(con, stmt);

        var have = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // An empty result can mean no table, or no rights to see it. RefuseIfOld tells these
        // apart.
        using (var cmd = new MySqlCommand(
            "SELECT column_name FROM information_schema.columns WHERE table_schema = DATABASE() AND table_name = 'qso'", con))
        using (var r = cmd.ExecuteReader())
            while (r.Read()) have.Add(r.GetString(0));

        RefuseIfOld(con, have);

        // Add what is missing: every record column this build has and the table does not,
        // with its type from the one list.
        foreach (var c in QsoColumns.All)
            if (!have.Contains(c.Name))
            {
                Exec(con, "ALTER TABLE qso ADD COLUMN `" + c.Name + "` " + QsoColumns.Type(c, true));
                AppLogger.App.Info("Logbook server: added column " + c.Name);
            }

        // ...and the station table's newer columns, for a database an earlier build made.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        using (var cmd = new MySqlCommand(
            "SELECT column_name FROM information_schema.columns WHERE table_schema = DATABASE() AND table_name = 'station_seen'",
            con))
        using (var r = cmd.ExecuteReader())
            while (r.Read()) seen.Add(r.GetString(0));
        // seen.Count is 0 when the table is not visible. In that case no ALTER is tried.
        foreach (var (col, type) in new[] { ("fp_serial", "VARCHAR(8)"), ("fp_rules", "VARCHAR(8)"),
                                            ("definition", "VARCHAR(64)"), ("address", "VARCHAR(45)") })
            if (seen.Count > 0 && !seen.Contains(col))
                Exec(con, $"ALTER TABLE station_seen ADD COLUMN `{col}` {type} NOT NULL DEFAULT ''");

        // A qso table from before origin_seq was kept gets it.
        if (have.Count > 0 && !have.Contains("origin_seq"))
            Exec(con, "ALTER TABLE qso ADD COLUMN origin_seq BIGINT NOT NULL DEFAULT 0");

        // INSERT IGNORE leaves an existing counter alone. It only seeds a missing row.
        using var seed = new MySqlCommand(
            "INSERT IGNORE INTO seq (id, n) SELECT 1, IFNULL(MAX(change_seq),0) FROM qso", con);
        seed.ExecuteNonQuery();
    }

    /// <summary>A database on a server that holds no logbook - nothing yet, or some other
    /// program's - gets an explanation that does not sound like something going wrong.</summary>
    private static void RefuseIfOld(MySqlConnection con, HashSet<string> have)
    {
        // A logbook of this build: it has a uid column and no rec column.
        if (!have.Contains("rec") && have.Contains("uid")) return;

        // Reaching here with no columns means the CREATE above did not produce a readable table.
        if (have.Count == 0)
        {
            // No columns seen is either a database this account cannot look into or one with
            // no logbook in it: MySQL shows a schema without rights as empty.
            long tables;
            using (var cmd = new MySqlCommand(
                       "SELECT COUNT(*) FROM information_schema.tables WHERE table_schema = DATABASE() AND table_name = 'qso'", con))
                tables = Convert.ToInt64(cmd.ExecuteScalar());
            throw new InvalidOperationException(tables > 0
                ? "The logbook is there, but this account may not read it." + Environment.NewLine + Environment.NewLine +
                  "ShackAssistant names its databases sa_..., so the account needs rights on those. " +
                  "On the server:" + Environment.NewLine +
                  "    GRANT ALL PRIVILEGES ON `sa\\_%`.* TO '<user>'@'%';" + Environment.NewLine +
                  "    FLUSH PRIVILEGES;" + Environment.NewLine + Environment.NewLine +
                  "Nothing here is changed or deleted."
                : "This database holds no logbook: it has no qso table." + Environment.NewLine + Environment.NewLine +
                  "Make one with File -> Network Logbook -> New. Nothing here is changed or deleted.");
        }
        throw new InvalidOperationException(
            "This logbook on the server was made by an older ShackAssistant and cannot be read." + Environment.NewLine + Environment.NewLine +
            "Make a new one (File -> Network Logbook -> New) and copy your logbook into it. " +
            "Nothing here is changed or deleted.");
    }


    /// <summary>Consecutive numbers for the stations to use: takes <paramref name="count"/>
    /// numbers from the server's counter and returns the last of them.</summary>
    private static long NextSeq(MySqlConnection con, MySqlTransaction tx, int count = 1)
    {
        // LAST_INSERT_ID(expr) stores the new value for this connection only, so the SELECT below
        // reads this station's own result even when others bump the counter at the same moment.
        // The row lock from the UPDATE keeps the increment atomic inside the transaction.
        using (var cmd = new MySqlCommand("UPDATE seq SET n = LAST_INSERT_ID(n + @c) WHERE id = 1", con, tx))
        {
            cmd.Parameters.AddWithValue("@c", count);
            // Zero rows affected means there is no counter row yet. INSERT IGNORE seeds it from
            // the highest change_seq already in qso, so new numbers never fall below ones already
            // written. If another station seeds it first, the insert is ignored and the retry
            // still finds the row.
            if (cmd.ExecuteNonQuery() == 0)
            {
                // No counter row yet: seed it from the table, then take the numbers.
                using var seed = new MySqlCommand(
                    "INSERT IGNORE INTO seq (id, n) SELECT 1, IFNULL(MAX(change_seq),0) FROM qso", con, tx);
                seed.ExecuteNonQuery();
                using var again = new MySqlCommand("UPDATE seq SET n = LAST_INSERT_ID(n + @c) WHERE id = 1", con, tx);
                again.Parameters.AddWithValue("@c", count);
                again.ExecuteNonQuery();
            }
        }
        using var last = new MySqlCommand("SELECT LAST_INSERT_ID()", con, tx);
        // By this point the UPDATE has run, so LAST_INSERT_ID holds the last number taken. The
        // fallback of 1 only covers a null scalar.
        return Convert.ToInt64(last.ExecuteScalar() ?? 1L, CultureInfo.InvariantCulture);
    }

    private static string NewUid() => Guid.NewGuid().ToString("N");

    /// <summary>The logbooks on a server - every database that carries this program's tables,
    /// whatever it is called and whoever made it.</summary>
    public static IReadOnlyList<NetworkLogbook> List(NetworkTarget server)
    {
        // Needs only a server and permission to look - no database, none to be known.
        var names = new List<string>();
        using var con = new MySqlConnection(server.Server().ConnectionString);
        con.Open();
        // A logbook is a database with both a qso and a meta table.
        using (var cmd = new MySqlCommand(
@"
SELECT table_schema FROM information_schema.tables
WHERE table_name IN ('qso','meta')
  AND table_schema NOT IN ('mysql','information_schema','performance_schema','sys')
GROUP BY table_schema HAVING COUNT(DISTINCT table_name) = 2
ORDER BY table_schema", con))
        using (var r = cmd.ExecuteReader())
            while (r.Read()) names.Add(r.GetString(0));

        var found = new List<NetworkLogbook>();
        foreach (var name in names)
        {
            int n = 0; string who = "", what = "", when = "";
            try
            {
                using (var cmd = new MySqlCommand("SELECT COUNT(*) FROM " + Quoted(name) + ".qso WHERE deleted=0", con))
                    n = Convert.ToInt32(cmd.ExecuteScalar() ?? 0, CultureInfo.InvariantCulture);
                using (var s = new MySqlCommand("SELECT value FROM " + Quoted(name) + ".station WHERE `key`='Callsign'", con))
                    who = s.ExecuteScalar()?.ToString() ?? "";
                using (var c = new MySqlCommand("SELECT rec FROM " + Quoted(name) + ".contest WHERE id=1", con))
                {
                    var rec = c.ExecuteScalar()?.ToString();
                    if (rec is { Length: > 0 })
                    {
                        var p = Read<ContestProfile>(rec);
                        what = p?.Name ?? ""; when = p?.StartDate ?? "";
                    }
                }
            }
            catch { }
            found.Add(new NetworkLogbook(name, n, who, what, when));
        }
        return found;
    }

    /// <summary>Makes an empty database on the server for a new logbook.</summary>
    public static void CreateDatabase(NetworkTarget server, string database)
    {
        // Connects to the server alone: opening the database itself would need rights on a
        // schema that does not exist yet.
        using var con = new MySqlConnection(server.Server().ConnectionString);
        con.Open();
        Exec(con, "CREATE DATABASE IF NOT EXISTS " + Quoted(database) + " CHARACTER SET utf8mb4");
    }

    /// <summary>Whether that name is on the server already - asked of the server, not
    /// from a list this session made, which would miss a database made in another.</summary>
    public static bool DatabaseExists(NetworkTarget server, string database)
    {
        using var con = new MySqlConnection(server.Server().ConnectionString);
        con.Open();
        using var cmd = new MySqlCommand(
            "SELECT COUNT(*) FROM information_schema.schemata WHERE schema_name=@n", con);
        cmd.Parameters.AddWithValue("@n", database);
        return Convert.ToInt32(cmd.ExecuteScalar() ?? 0, CultureInfo.InvariantCulture) > 0;
    }

    /// <summary>The database name for a logbook name: the prefix, then the name in lower case
    /// with anything but letters and digits made '_', at most 64 characters.</summary>
    public static string DatabaseNameFor(string logbookName)
    {
        var sb = new System.Text.StringBuilder(Prefix);
        foreach (var ch in logbookName.Trim().ToLowerInvariant())
            sb.Append(char.IsLetterOrDigit(ch) ? ch : '_');
        // For example, "FD 2024!" becomes "sa_fd_2024_" and then "sa_fd_2024". Trailing
        // underscores are trimmed before the length cut.
        var v = sb.ToString().TrimEnd('_');
        // 64 is MySQL's longest database name. The cut can leave a trailing underscore.
        return v.Length > 64 ? v[..64] : v;
    }

    /// <summary>Removes a logbook's database from the server.</summary>
    public static void DropDatabase(NetworkTarget server, string database)
    {
        using var con = new MySqlConnection(server.Server().ConnectionString);
        con.Open();
        Exec(con, "DROP DATABASE " + Quoted(database));
    }

    /// <summary>The other stations seen recently on a database, by machine and callsign.</summary>
    public static IReadOnlyList<string> OthersIn(NetworkTarget server, string database)
    {
        var found = new List<string>();
        using var con = new MySqlConnection(server.Server().ConnectionString);
        con.Open();
        try
        {
            using var cmd = new MySqlCommand(
                "SELECT machine, callsign FROM " + Quoted(database) + ".station_seen WHERE seen_utc > UTC_TIMESTAMP() - INTERVAL @s SECOND AND machine <> @m ORDER BY machine", con);
            cmd.Parameters.AddWithValue("@s", SeenSeconds);
            cmd.Parameters.AddWithValue("@m", Origin);
            using var r = cmd.ExecuteReader();
            while (r.Read())
                found.Add(r.GetString(1).Length > 0
                    ? r.GetString(0) + " (" + r.GetString(1) + ")" : r.GetString(0));
        }
        catch (MySqlException e) when (e.ErrorCode == MySqlErrorCode.NoSuchTable) { }
        return found;
    }


    /// <summary>Renames a logbook by moving it. MySQL cannot rename a database, so this makes
    /// the new one, moves every table across, and only then drops the old one.
    /// Refuses rather than renames onto one that is already there.</summary>
    public static void RenameDatabase(NetworkTarget server, string from, string to)
    {
        using var con = new MySqlConnection(server.Server().ConnectionString);
        con.Open();

        var tables = new List<string>();
        using (var cmd = new MySqlCommand(
            "SELECT table_name FROM information_schema.tables WHERE table_schema=@d AND table_type='BASE TABLE' ORDER BY table_name", con))
        {
            cmd.Parameters.AddWithValue("@d", from);
            using var r = cmd.ExecuteReader();
            while (r.Read()) tables.Add(r.GetString(0));
        }
        if (tables.Count == 0)
            throw new InvalidOperationException(NiceName(from) + " holds no tables.");
        // This check opens a second connection, and the target is created only after it.
        if (DatabaseExists(server, to))
            throw new InvalidOperationException("There is already a logbook called " + NiceName(to) + " on this server.");

        Exec(con, "CREATE DATABASE " + Quoted(to) + " CHARACTER SET utf8mb4");
        try
        {
            // A single RENAME TABLE statement moves every table. MySQL applies a multi-table
            // rename as one, so the tables move all together or not at all.
            Exec(con, "RENAME TABLE " + string.Join(", ",
                tables.Select(t => $"{Quoted(from)}.{Quoted(t)} TO {Quoted(to)}.{Quoted(t)}")));
        }
        catch
        {
            // The new database is dropped only when the move failed. A failure to drop is
            // swallowed so the rename error itself is rethrown.
            try { Exec(con, "DROP DATABASE " + Quoted(to)); } catch { }
            throw;
        }
        // An empty database left behind is no failure - the rename happened - but dead
        // weight on the server.  Named, so it can be seen and managed.
        try { Exec(con, "DROP DATABASE " + Quoted(from)); }
        catch (Exception e) { AppLogger.App.Warn("Rename: the empty database " + from + " stayed - " + e.Message); }
    }

    /// <summary>What a poll brought: the records changed elsewhere, and whether the station
    /// details or contest changed too.</summary>
    public sealed record Update(IReadOnlyList<LogChange> Changes, bool HeadChanged);

    /// <summary>Where to copy from next time - always what this machine has loaded or written.</summary>
    public long Watermark { get; private set; }

    /// <summary>The mark of each record as this machine last saw it, by uid - what tells a
    /// record changed here from one left alone.</summary>
    private readonly Dictionary<string, string> _known = new(StringComparer.Ordinal);

    /// <summary>Serialises this machine's own reads, saves and record writes, so the automatic
    /// copy cannot fire between a save's first write and its cleaning-up pass, which would
    /// then take the book back in half way through and undo what had just been written.</summary>
    private readonly object _gate = new();

    /// <summary>Change numbers this machine wrote itself, so a poll does not take them back
    /// as news.</summary>
    private readonly HashSet<long> _mine = new();

    /// <summary>A record's fingerprint, as LogIdentity makes it.</summary>
    private static string Mark(QsoRecord rec) => LogIdentity.Mark(rec);

    private static string Print(string head)
        => Convert.ToHexString(System.Security.Cryptography.MD5.HashData(System.Text.Encoding.UTF8.GetBytes(head)));

    /// <summary>What another station has sent since this machine last asked, and whether the
    /// station details changed too.</summary>
    public Update Poll()
    {
        lock (_gate)
        {
            try
            {
                var update = PollLocked();
                // Any successful poll clears offline. This is what lets heartbeats and Added write
                // again.
                _offline = false;
                return update;
            }
            catch (Exception ex) when (LostConnection(ex))
            {
                _offline = true;
                throw;
            }
        }
    }

    private volatile bool _offline;

    /// <summary>Whether the last attempt went unanswered and nothing has come back since.</summary>
    public bool Offline => _offline;

    /// <summary>A write was made while this machine could not reach the server, and is held
    /// here until a save reaches it again.</summary>
    private volatile bool _unsent;
    public bool Unsent => _unsent;

    /// <summary>The network having gone is the one excuse: the loss of the link, not a fault in
    /// the program.  A server that answered and refused goes the other way
    /// and is the operator's.</summary>
    internal static bool LostConnection(Exception ex) => ex is MySqlException ms
        && (ms.ErrorCode == MySqlErrorCode.UnableToConnectToHost || ms.IsTransient
            || ms.InnerException is System.IO.IOException or System.Net.Sockets.SocketException or TimeoutException);

    /// <summary>Holds a change the server could not be given, and says so once.</summary>
    private void Defer(string why)
    {
        _unsent = true;
        AppLogger.App.Warn("Logbook server: not reachable (" + why + ") - kept here, sent when it answers again");
    }

    private Update PollLocked()
    {
        var changes = new List<LogChange>();
        using var con = Open();

        // The header is a few hundred bytes, often unchanged, so whether it has altered is
        // learned from one value and the rows fetched only when it has.
        bool headChanged = false;
        using (var cmd = new MySqlCommand("SELECT value FROM meta WHERE `key`='head_rev'", con))
        {
            var rev = cmd.ExecuteScalar()?.ToString();
            // An empty or missing head_rev is never counted as a change. Only a value different
            // from the one last read or written sets headChanged.
            if (rev is { Length: > 0 } && rev != _headRev) { _headRev = rev; headChanged = true; }
        }

        using (var cmd = new MySqlCommand(
            @"SELECT change_seq, uid, deleted, origin, origin_seq, " + QsoColumns.NameList("") + @" FROM qso
WHERE change_seq > @s ORDER BY change_seq", con))
        {
            cmd.Parameters.AddWithValue("@s", Watermark);
            using var r = cmd.ExecuteReader();
            long newest = Watermark;
            while (r.Read())
            {
                newest = r.GetInt64(0);
                // A number this machine wrote is skipped, and removed so the set does not grow.
                // The watermark still moves past it, because newest was assigned first.
                if (_mine.Remove(newest)) continue;

                var uid = r.GetString(1);
                var from = r.IsDBNull(3) ? "" : r.GetString(3);
                var qseq = r.GetInt64(4);
                // A deleted row arrives as a change with no record, and is forgotten from _known.
                // Without that, a later save would see the uid as gone from the book and write a
                // second tombstone.
                if (r.GetInt32(2) != 0)
                { changes.Add(new LogChange(uid, null) { Origin = from, Seq = qseq }); _known.Remove(uid); continue; }

                var rec = ReadRow(r, 5);
                rec.Uid = uid; rec.Origin = from; rec.OriginSeq = qseq;
                changes.Add(new LogChange(uid, rec) { Origin = from, Seq = qseq });
                _known[uid] = Mark(rec);
            }
            // The watermark only moves forward, to the last change_seq read. The rows are ordered
            // by change_seq, so nothing below it is left unread.
            Watermark = newest;
        }

        return new Update(changes, headChanged);
    }

    /// <summary>Another station's work, for starting this one from theirs.</summary>
    public (Dictionary<string, string> Station, ContestProfile? Contest) ReadHead()
    {
        lock (_gate) return ReadHeadLocked();
    }

    private (Dictionary<string, string> Station, ContestProfile? Contest) ReadHeadLocked()
    {
        var station = new Dictionary<string, string>();
        ContestProfile? contest = null;
        using var con = Open();
        using (var cmd = new MySqlCommand("SELECT `key`, value FROM station", con))
        using (var r = cmd.ExecuteReader())
            while (r.Read()) station[r.GetString(0)] = r.GetString(1);
        using (var cmd = new MySqlCommand("SELECT rec FROM contest WHERE id=1", con))
        {
            var rec = cmd.ExecuteScalar()?.ToString();
            if (rec is { Length: > 0 }) contest = Read<ContestProfile>(rec);
        }
        return (station, contest);
    }

    /// <summary>Tells the others who is on this machine and what they are on - callsign,
    /// operator, band, mode and contest - with the contest definition's fingerprints and
    /// this machine's address.  Skipped while the server is not answering.</summary>
    public void Heartbeat(string callsign, string op, string band, string mode, string contest,
        string version, string fpSerial = "", string fpRules = "", string definition = "")
    {
        // The check runs outside the lock and without connecting. Only a poll clears the flag.
        if (_offline) return;   // not going to an answer that is not coming
        try
        {
            // The heartbeat takes the lock, so it waits behind a save in progress.
            lock (_gate) using (var con = Open())
            {
                using var cmd = new MySqlCommand(
                    @"INSERT INTO station_seen (machine,callsign,`operator`,band,mode,contest,version,fp_serial,fp_rules,definition,address,seen_utc)
VALUES (@m,@c,@o,@b,@d,@t,@v,@fs,@fr,@df,@ad,UTC_TIMESTAMP())
ON DUPLICATE KEY UPDATE callsign=VALUES(callsign), `operator`=VALUES(`operator`), band=VALUES(band),
 mode=VALUES(mode), contest=VALUES(contest), version=VALUES(version),
 fp_serial=VALUES(fp_serial), fp_rules=VALUES(fp_rules), definition=VALUES(definition), address=VALUES(address), seen_utc=VALUES(seen_utc)", con);
                cmd.Parameters.AddWithValue("@m", Origin);
                cmd.Parameters.AddWithValue("@c", Cut(callsign, 32));
                cmd.Parameters.AddWithValue("@o", Cut(op, 32));
                cmd.Parameters.AddWithValue("@b", Cut(band, 16));
                cmd.Parameters.AddWithValue("@d", Cut(mode, 16));
                cmd.Parameters.AddWithValue("@t", Cut(contest, 64));
                cmd.Parameters.AddWithValue("@v", Cut(version, 16));
                cmd.Parameters.AddWithValue("@fs", Cut(fpSerial, 8));
                cmd.Parameters.AddWithValue("@fr", Cut(fpRules, 8));
                cmd.Parameters.AddWithValue("@df", Cut(definition, 64));
                // Values are cut to the column widths, so a long value cannot fail the insert
                // under strict SQL mode.
                cmd.Parameters.AddWithValue("@ad", Cut(LocalAddress, 45));
                cmd.ExecuteNonQuery();
            }
        }
        catch (Exception ex) { AppLogger.App.Warn("Logbook server: heartbeat - " + ex.Message); }
    }

    private static string Cut(string? v, int n) { v ??= ""; return v.Length <= n ? v : v[..n]; }

    /// <summary>How long a station counts as present after its last heartbeat.</summary>
    private const int SeenSeconds = 60;

    /// <summary>One station on the network.</summary>
    public sealed record Seen(string Machine, string Callsign, string Operator, string Band,
        string Mode, string Contest, string Version, DateTime SeenUtc, string Holding,
        string FpSerial, string FpRules, string Definition, string Address,
        double Skew = 0, string Apart = "", string Transmitter = "")
    {
        /// <summary>
        /// The comparison ignores case, matching how machine names are compared on Windows.
        /// </summary>
        public bool Me => string.Equals(Machine, Environment.MachineName, StringComparison.OrdinalIgnoreCase);
        /// <summary>Whether the station is working with the others rather than apart.</summary>
        public bool Sharing => Apart.Length == 0;
    }

    /// <summary>Every station that has beaten recently, the rest included.</summary>
    public IReadOnlyList<Seen> Stations()
    {
        var found = new List<Seen>();
        lock (_gate) using (var con = Open())
        {
            // Makes the tables if they are missing, so a database just made shows an empty list.
            EnsureSchema(con);
            using var cmd = new MySqlCommand(
                @"SELECT s.machine, s.callsign, s.`operator`, s.band, s.mode, s.contest, s.version,
        s.seen_utc,
        (SELECT GROUP_CONCAT(h.n ORDER BY h.n) FROM serial_hold h WHERE h.origin = s.machine),
        s.fp_serial, s.fp_rules, s.definition, s.address
FROM station_seen s
WHERE s.seen_utc > UTC_TIMESTAMP() - INTERVAL @s SECOND ORDER BY s.machine", con);
            cmd.Parameters.AddWithValue("@s", SeenSeconds);
            using var r = cmd.ExecuteReader();
            while (r.Read())
                found.Add(new Seen(r.GetString(0), r.GetString(1), r.GetString(2), r.GetString(3),
                    r.GetString(4), r.GetString(5), r.GetString(6), r.GetDateTime(7),
                    r.IsDBNull(8) ? "" : r.GetString(8), r.GetString(9), r.GetString(10), r.GetString(11), r.GetString(12)));
        }
        return found;
    }

    /// <summary>Asks another machine to write its folder up to the network - how a station is
    /// reached now it cannot be dialled back.</summary>
    public void AskFor(string machine, string folder)
    {
        lock (_gate) using (var con = Open())
        {
            EnsureSchema(con); Sweep(con);
            // An earlier ask of this folder by this machine is removed first, so only one status
            // row exists per asker and folder, and old file rows cannot mix into the new answer.
            using var gone = new MySqlCommand("DELETE FROM ctd_share WHERE asked_by = @by AND folder = @f", con);
            gone.Parameters.AddWithValue("@by", Origin);
            gone.Parameters.AddWithValue("@f", folder);
            gone.ExecuteNonQuery();
            using var put = new MySqlCommand(
                "INSERT INTO ctd_share (asked_by, asked_of, folder, name, body, ready, at_utc) VALUES (@by, @of, @f, '', '', 0, UTC_TIMESTAMP())", con);
            put.Parameters.AddWithValue("@by", Origin);
            put.Parameters.AddWithValue("@of", machine);
            put.Parameters.AddWithValue("@f", folder);
            put.ExecuteNonQuery();
        }
    }

    /// <summary>Withdraws an ask that has been answered with nothing, so the requests list
    /// cleans itself up instead of waiting to go stale.</summary>
    public void Unask(string folder)
    {
        // Any failure is ignored; Sweep later removes stale asks after 5 minutes anyway.
        try { lock (_gate) using (var con = Open()) Drop(con, folder); } catch { }
    }

    /// <summary>What anyone has asked of this machine, and not yet been answered - an answered
    /// ask still sits there a while so the asker collects it, and must not be answered twice.</summary>
    public IReadOnlyList<(string? Who, string Folder)> Requests()
    {
        var found = new List<(string? Who, string Folder)>();
        lock (_gate) using (var con = Open())
        {
            EnsureSchema(con); Sweep(con);
            using var cmd = new MySqlCommand(
                "SELECT asked_by, folder FROM ctd_share WHERE asked_of = @me AND name = '' AND ready = 0", con);
            cmd.Parameters.AddWithValue("@me", Origin);
            using var r = cmd.ExecuteReader();
            while (r.Read()) found.Add((r.GetString(0), r.GetString(1)));
        }
        return found;
    }

    /// <summary>Writes this machine's answer - its files as one each and its word on how the
    /// folder went, or nothing at all when it has decided to let someone else answer.</summary>
    public void Answer(string who, string folder, IReadOnlyList<ShackAssistant.Helpers.CtdShare.Item>? files, string why)
    {
        lock (_gate) using (var con = Open())
        using (var tx = con.BeginTransaction())
        {
            if (files != null)
                foreach (var f in files)
                {
                    using var put = new MySqlCommand(
                        "INSERT INTO ctd_share (asked_by, asked_of, folder, name, body, ready, at_utc) VALUES (@by, @of, @f, @n, @b, 1, UTC_TIMESTAMP())", con, tx);
                    put.Parameters.AddWithValue("@by", who);
                    put.Parameters.AddWithValue("@of", Origin);
                    put.Parameters.AddWithValue("@f", folder);
                    put.Parameters.AddWithValue("@n", f.Name);
                    put.Parameters.AddWithValue("@b", ShackAssistant.Helpers.CtdShare.Pack(f.Body));
                    put.ExecuteNonQuery();
                }
            using var status = new MySqlCommand(
                "UPDATE ctd_share SET ready = 1, body = @w WHERE asked_by = @by AND folder = @f AND name = ''", con, tx);
            status.Parameters.AddWithValue("@w", why ?? "");
            status.Parameters.AddWithValue("@by", who);
            status.Parameters.AddWithValue("@f", folder);
            status.ExecuteNonQuery();
            tx.Commit();
        }
    }

    /// <summary>Picks up the answer to this machine's ask and clears it; null while there is
    /// no answer yet.</summary>
    public (IReadOnlyList<ShackAssistant.Helpers.CtdShare.Item> Files, string Why)? Collect(string folder)
    {
        lock (_gate) using (var con = Open())
        {
            object? why;
            using (var cmd = new MySqlCommand(
                "SELECT body FROM ctd_share WHERE asked_by = @by AND folder = @f AND name = '' AND ready = 1", con))
            {
                cmd.Parameters.AddWithValue("@by", Origin);
                cmd.Parameters.AddWithValue("@f", folder);
                why = cmd.ExecuteScalar();
            }
            // No ready status row means no answer yet. Files are not read until the status row is
            // ready.
            if (why == null) return null;
            var files = new List<ShackAssistant.Helpers.CtdShare.Item>();
            using (var cmd = new MySqlCommand(
                "SELECT name, body FROM ctd_share WHERE asked_by = @by AND folder = @f AND name <> '' ORDER BY name", con))
            {
                cmd.Parameters.AddWithValue("@by", Origin);
                cmd.Parameters.AddWithValue("@f", folder);
                using var r = cmd.ExecuteReader();
                while (r.Read()) files.Add(new ShackAssistant.Helpers.CtdShare.Item(r.GetString(0), ShackAssistant.Helpers.CtdShare.Unpack(r.GetString(1))));
            }
            // Everything for this ask is cleared once it is collected, so it cannot be picked up
            // twice.
            Drop(con, folder);
            return (files, why.ToString() ?? "");
        }
    }

    private void Drop(MySqlConnection con, string folder)
    {
        using var cmd = new MySqlCommand("DELETE FROM ctd_share WHERE asked_by = @by AND folder = @f", con);
        cmd.Parameters.AddWithValue("@by", Origin);
        cmd.Parameters.AddWithValue("@f", folder);
        cmd.ExecuteNonQuery();
    }

    /// <summary>Throws away asks that have been there too long - one where the network dropped
    /// mid-exchange would otherwise keep its slot for ever.</summary>
    private static void Sweep(MySqlConnection con)
        => Exec(con, "DELETE FROM ctd_share WHERE at_utc < UTC_TIMESTAMP() - INTERVAL " + ShareMinutes + " MINUTE");

    /// <summary>How long an ask is worth keeping - long past the half minute a live one answers in.</summary>
    private const int ShareMinutes = 5;

    /// <summary>Stops being one of the stations on the network - the others should not show
    /// its log as live, or count it, any more. Done when the program closes: a row left at the
    /// last beat would look alive for the best part of a minute. Failures are ignored; the row
    /// ages out by itself if the network has gone.</summary>
    public void Leave()
    {
        try
        {
            lock (_gate) using (var con = Open())
            {
                // Only this machine's row is removed.
                using var cmd = new MySqlCommand("DELETE FROM station_seen WHERE machine=@m", con);
                cmd.Parameters.AddWithValue("@m", Origin);
                cmd.ExecuteNonQuery();
            }
        }
        catch { }
    }

    public LogBook Load(System.Windows.Forms.IWin32Window? owner = null)
    {
        lock (_gate) return LoadLocked();
    }

    private LogBook LoadLocked()
    {
        using var con = Open();
        EnsureSchema(con);
        var book = new LogBook();

        using (var cmd = new MySqlCommand("SELECT value FROM meta WHERE `key`='book_version'", con))
        {
            var v = cmd.ExecuteScalar()?.ToString();
            // An unparseable or non-positive version leaves the book's default.
            if (v is { Length: > 0 } && double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out var bv) && bv > 0)
                book.Version = bv;
        }
        using (var cmd = new MySqlCommand("SELECT value FROM meta WHERE `key`='logbook_id'", con))
            book.LogbookId = cmd.ExecuteScalar()?.ToString() ?? "";

        using (var cmd = new MySqlCommand("SELECT `key`, value FROM station", con))
        using (var r = cmd.ExecuteReader())
            while (r.Read()) book.Station[r.GetString(0)] = r.GetString(1);

        using (var cmd = new MySqlCommand("SELECT rec FROM contest WHERE id=1", con))
        {
            var rec = cmd.ExecuteScalar()?.ToString();
            if (rec is { Length: > 0 }) book.Contest = Read<ContestProfile>(rec);
        }

        // The watermark must also cover tombstones, which the row loop below skips. Otherwise the
        // first poll would re-read every deletion. It is read before the tombstones and rows, so a
        // record committed in between is read with them and not passed over.
        long highest;
        using (var cmd = new MySqlCommand("SELECT IFNULL(MAX(change_seq),0) FROM qso", con))
            highest = Convert.ToInt64(cmd.ExecuteScalar() ?? 0L, CultureInfo.InvariantCulture);

        // Deleted records become Gone, so the deletion carries on to other copies.
        using (var cmd = new MySqlCommand("SELECT uid, origin, origin_seq FROM qso WHERE deleted=1 AND uid<>''", con))
        using (var r = cmd.ExecuteReader())
            while (r.Read())
                book.Gone.Add(new Tomb(r.GetString(0), r.IsDBNull(1) ? "" : r.GetString(1), r.GetInt64(2)));

        // The head revision is read with the head, so the next poll does not report it as a change.
        using (var cmd = new MySqlCommand("SELECT value FROM meta WHERE `key`='head_rev'", con))
            _headRev = cmd.ExecuteScalar()?.ToString() ?? "";

        // One query, newest contact first, each row read where it stands.
        // _known is rebuilt from the rows read. Anything not reloaded is not treated as known, and
        // a later save will not send a deletion for it.
        _known.Clear();
        using (var cmd = new MySqlCommand(
            "SELECT change_seq, uid, origin, origin_seq, " + QsoColumns.NameList("") + " FROM qso WHERE deleted=0 ORDER BY qso_utc DESC, id DESC", con))
        using (var r = cmd.ExecuteReader())
        {
            while (r.Read())
            {
                highest = Math.Max(highest, r.GetInt64(0));
                var rec = ReadRow(r, 4);
                rec.Uid = r.GetString(1);
                rec.Origin = r.IsDBNull(2) ? "" : r.GetString(2);
                rec.OriginSeq = r.GetInt64(3);
                book.Records.Add(rec);
                _known[rec.Uid] = Mark(rec);
            }
        }

        Watermark = highest;
        // After a full load every row is already in the book, so numbers awaiting a skip no longer
        // matter.
        _mine.Clear();

        return book;
    }

    /// <summary>One row back into a record - the same shape the save file keeps.</summary>
    private static QsoRecord ReadRow(MySqlDataReader r, int at)
    {
        var rec = new QsoRecord();
        for (int i = 0; i < QsoColumns.All.Count; i++)
            QsoColumns.All[i].Set(rec, r.IsDBNull(at + i) ? null : r.GetValue(at + i));
        return rec;
    }

    /// <summary>The highest change number written - how another station is checked for, before
    /// anything else is downloaded.</summary>
    public long HighestSeq()
    {
        // This does not take _gate, so it can run while a save holds the lock.
        using var con = Open();
        using var cmd = new MySqlCommand("SELECT IFNULL(MAX(change_seq),0) FROM qso", con);
        return Convert.ToInt64(cmd.ExecuteScalar() ?? 0L, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// A direct save writes under the lock on the calling thread. Unlike SaveAsync, it is not
    /// collapsed.
    /// </summary>
    public void Save(LogBook book)
        => Write(book, null, null);

    public void Save(LogBook book, Action<int, int> progress) => Write(book, progress, null);

    private int _savePending;

    /// <summary>Queues at most one save rather than one for every edit - each editor of the
    /// screen fields calls this. The next save carries the latest state anyway.</summary>
    public void SaveAsync(LogBook book)
    {
        LogBook snap;
        List<QsoRecord> live;
        HashSet<string> knewThen;
        lock (_gate)
        {
            // A copy of the book, and the records this machine knew of, taken under the lock. The
            // records are stamped first and copied, so the write never reads one the UI edits.
            snap = new LogBook { Version = book.Version, Contest = book.Contest, LogbookId = book.LogbookId };
            LogIdentity.Stamp(book.Records);
            live = book.Records.ToList();
            snap.Records.AddRange(live.Select(r => r.Clone()));
            foreach (var kv in book.Station) snap.Station[kv.Key] = kv.Value;
            knewThen = new HashSet<string>(_known.Keys, StringComparer.Ordinal);
        }
        // Only the first caller starts a task. Later calls return while one is pending, and their
        // changes ride on the next save. The snapshot is still taken first, but it is discarded.
        if (Interlocked.Exchange(ref _savePending, 1) == 1) return;
        // The flag is cleared before the attempt. A failure sets it again in Defer.
        _unsent = false;   // this one is the attempt - whatever it finds, it answers
        Task.Run(() =>
        {
            try
            {
                lock (_gate)
                {
                    Write(snap, null, knewThen);
                    // The book's own records take the stamps the write gave their copies.
                    for (int i = 0; i < live.Count; i++) { live[i].Origin = snap.Records[i].Origin; live[i].OriginSeq = snap.Records[i].OriginSeq; }
                }
            }
            catch (Exception ex) when (LostConnection(ex))
            {
                // No connection is no fault of the operator's: the work stays here, on this
                // machine, and goes when the server answers again.
                _offline = true;
                Defer(ex.Message);
            }
            catch (Exception ex) { AppLogger.App.Exception("Logbook server save", ex); }
            finally { Interlocked.Exchange(ref _savePending, 0); }
        });
    }

    /// <summary>How long logging a QSO waits for another write of this machine's to finish.</summary>
    private const int GateWaitMs = 2000;

    /// <summary>Stamps one record and writes just that row - what logging a QSO while others are
    /// on the network needs, without queueing a whole save and racing it against the next edit.
    /// When the server is offline or another write holds the lock too long, the record is held
    /// here and goes with the next save.</summary>
    public void Added(LogBook book, QsoRecord rec)
    {
        // Touch runs even when the write is deferred, so the record's mark already differs when
        // the next full save compares it.
        LogIdentity.Touch(book.Records, rec);   // every other mark moves too, or a change reads as theirs
        // The wait is brief: held up for the length of a TCP connect, the screen would stop
        // while the operator types.
        if (_offline || !Monitor.TryEnter(_gate, GateWaitMs)) { Defer("busy or offline"); return; }
        try { AddedLocked(rec); }
        catch (Exception ex) when (LostConnection(ex)) { _offline = true; Defer(ex.Message); }
        finally { Monitor.Exit(_gate); }
    }

    private void AddedLocked(QsoRecord rec)
    {
        // A uid is assigned before Retrying, so every attempt writes the same uid, and ON
        // DUPLICATE KEY keeps a retry after a lost commit from making a second row.
        if (rec.Uid.Length == 0) rec.Uid = NewUid();
        long seq = 0;
        Retrying(() =>
        {
            using var con = Open();
            EnsureSchema(con);
            using var tx = con.BeginTransaction();
            seq = NextSeq(con, tx);   // fresh each attempt, so a raced number is tried again and used
            Insert(con, tx, rec, seq);
            tx.Commit();
        });
        // Only the number of the attempt that committed is recorded.
        _mine.Add(seq);
        _known[rec.Uid] = Mark(rec);
    }

    /// <summary>Claims a serial and holds it in the server's table for at most
    /// <see cref="HoldMinutes"/> - so two stations asking at the same instant cannot be given
    /// the same number.  A claim that is never used is dropped by the sweep.  Returns 0 when
    /// none could be claimed.</summary>
    public long ClaimSerial(Func<string, long?> serialOf)
    {
        long got = 0;
        try
        {
            lock (_gate) Retrying(() =>
            {
                using var con = Open();
                EnsureSchema(con);
                // Up to 8 tries, each in its own transaction. Each try reads taken numbers again,
                // so a number another station has just claimed is skipped next time.
                for (int attempt = 0; attempt < 8; attempt++)
                {
                    using var tx = con.BeginTransaction();
                    // Expired holds are removed first, so their numbers are free to be picked
                    // again in the same pass.
                    using (var sweep = new MySqlCommand("DELETE FROM serial_hold WHERE held_utc < UTC_TIMESTAMP() - INTERVAL @m MINUTE", con, tx))
                    {
                        sweep.Parameters.AddWithValue("@m", HoldMinutes);
                        sweep.ExecuteNonQuery();
                    }
                    var taken = new List<long>();
                    // Numbers already sent in live contacts count as taken, together with current
                    // holds. serialOf returning null excludes an exchange with no serial.
                    using (var used = new MySqlCommand("SELECT sent_exchange FROM qso WHERE deleted = 0 AND sent_exchange <> ''", con, tx))
                    using (var r = used.ExecuteReader())
                        while (r.Read())
                            if (!r.IsDBNull(0) && serialOf(r.GetString(0)) is { } n0)
                                taken.Add(n0);
                    using (var held = new MySqlCommand("SELECT n FROM serial_hold", con, tx))
                    using (var r = held.ExecuteReader())
                        while (r.Read()) taken.Add(r.GetInt64(0));
                    var pick = ContestProfiles.NextFree(taken);
                    try
                    {
                        using var claim = new MySqlCommand("INSERT INTO serial_hold (n, origin, held_utc) VALUES (@n, @o, UTC_TIMESTAMP())", con, tx);
                        claim.Parameters.AddWithValue("@n", pick);
                        claim.Parameters.AddWithValue("@o", Origin);
                        claim.ExecuteNonQuery();
                        tx.Commit();
                        got = pick;
                        return;
                    }
                    catch (MySqlException e) when (e.Number == 1062)   // another station claimed the same one at that moment
                    {
                        tx.Rollback();
                    }
                }
            });
        }
        catch (Exception ex) { AppLogger.App.Warn("Logbook server: could not claim a serial - " + ex.Message); }
        // 0 here means all 8 tries collided, or the server failed.
        return got;
    }

    /// <summary>Gives back a serial that was claimed and will not be used, so the next station
    /// to ask gets it instead of leaving a hole.  Only this machine's own claims are touched,
    /// so a reused number is left with its user.</summary>
    public void ReleaseSerial(long n)
    {
        if (n <= 0) return;
        try
        {
            lock (_gate) Retrying(() =>
            {
                using var con = Open();
                // The origin check limits the delete to this machine's hold.
                using var cmd = new MySqlCommand("DELETE FROM serial_hold WHERE n = @n AND origin = @o", con);
                cmd.Parameters.AddWithValue("@n", n);
                cmd.Parameters.AddWithValue("@o", Origin);
                cmd.ExecuteNonQuery();
            });
        }
        catch (Exception ex) { AppLogger.App.Warn($"Logbook server: could not release serial {n} - {ex.Message}"); }
    }

    private const int HoldMinutes = 15;

    /// <summary>What is held on the server right now, and by whom - so the Roster can show a
    /// number in use as something other than a gap in the station list.</summary>
    public IReadOnlyList<(long N, string By)> HeldSerials()
    {
        var found = new List<(long, string)>();
        try
        {
            lock (_gate) using (var con = Open())
            {
                // The condition matches the sweep's cut-off, so a hold that a sweep would remove
                // is not shown, even if no sweep has run yet.
                using var cmd = new MySqlCommand("SELECT n, origin FROM serial_hold WHERE held_utc >= UTC_TIMESTAMP() - INTERVAL @m MINUTE ORDER BY n", con);
                cmd.Parameters.AddWithValue("@m", HoldMinutes);
                using var r = cmd.ExecuteReader();
                while (r.Read()) found.Add((r.GetInt64(0), r.GetString(1)));
            }
        }
        catch { }
        return found;
    }

    /// <summary>The head as last written, so an unchanged head is not written again.</summary>
    private string _head = "";

    /// <summary>The revision of the head last seen or written; a poll that finds another knows
    /// the head has changed.</summary>
    private string _headRev = "";

    /// <summary>Writes what has changed in the book since this machine last saw it - new
    /// records, changed ones and deletions - under the lock.</summary>
    private void Write(LogBook book, Action<int, int>? progress, HashSet<string>? knewThen = null)
    {
        lock (_gate) WriteLocked(book, progress, knewThen);
    }

    private void WriteLocked(LogBook book, Action<int, int>? progress, HashSet<string>? knewThen)
    {
        var records = book.Records;
        // Stamping comes before any comparison, so marks computed below reflect the book as it
        // will be written.
        LogIdentity.Stamp(book);

        // What is new, changed or gone is decided against what this machine already knows.
        var now = new Dictionary<string, QsoRecord>(StringComparer.Ordinal);
        // A record without a uid gets one here, before fresh is worked out. Since _known never
        // holds a new uid, such a record always counts as fresh.
        foreach (var r in records) { if (r.Uid.Length == 0) r.Uid = NewUid(); now[r.Uid] = r; }

        var fresh = records.Where(r => !_known.ContainsKey(r.Uid)).ToList();

        // Records whose mark has moved since this machine last saw them.
        var changed = records.Where(r => _known.TryGetValue(r.Uid, out var k) && k != Mark(r)).ToList();

        // The changed records this machine wrote itself.
        var ours = changed.Where(r => LogIdentity.SameWriter(_known[r.Uid], Mark(r))).ToList();

        // Deletions: what this machine knew when the save set out and the book no longer holds.
        var ids = knewThen ?? new HashSet<string>(_known.Keys, StringComparer.Ordinal);
        var gone = ids.Where(uid => !now.ContainsKey(uid)).ToList();

        // This machine's own changes are touched before they are written.
        LogIdentity.TouchAll(records, ours);

        int total = fresh.Count + changed.Count + gone.Count;
        long seq = 0;

        // The whole block is one transaction. If it is retried, a new connection reserves fresh
        // numbers, and a failed attempt's numbers are left unused.
        Retrying(() =>
        {
            var head = _head; var headRev = _headRev;
            try
            {
                using var con = Open();
                EnsureSchema(con);
                using var tx = con.BeginTransaction();
                // The head is stored as one value and not rewritten when nothing in it changed.
                WriteHead(con, tx, book);
                int done = 0;
                // NextSeq reserves all the numbers at once and returns the last one, so
                // subtracting total gives the number just before the block. Each write below takes
                // ++seq. For example, with the counter at 40 and total 3, NextSeq returns 43, seq
                // starts at 40, and the rows get 41, 42 and 43. When nothing is to be written, no
                // number is taken and seq stays 0.
                seq = total == 0 ? 0 : NextSeq(con, tx, total) - total;

                string cols = "uid,change_seq,origin_seq,deleted,qso_utc,origin,created_utc," + QsoColumns.NameList("");

                // One statement per hundred records instead of a round trip each.
                for (int at = fresh.Count - 1; at >= 0; at -= 100)
                {
                    var sb = new System.Text.StringBuilder($"INSERT INTO qso ({cols}) VALUES ");
                    using var cmd = new MySqlCommand { Connection = con, Transaction = tx };
                    int k = 0;
                    for (int i = at; i > at - 100 && i >= 0; i--)
                    {
                        var r = fresh[i];
                        if (k > 0) sb.Append(',');
                        sb.Append($"(@u{k},@s{k},@q{k},0,@d{k},@o{k},UTC_TIMESTAMP()");
                        cmd.Parameters.AddWithValue($"@u{k}", r.Uid);
                        cmd.Parameters.AddWithValue($"@s{k}", ++seq);
                        cmd.Parameters.AddWithValue($"@q{k}", r.OriginSeq);
                        cmd.Parameters.AddWithValue($"@d{k}", Utc(r));
                        // A record that came from another station keeps its origin. Only records
                        // with none are marked as this machine's.
                        cmd.Parameters.AddWithValue($"@o{k}", r.Origin.Length > 0 ? r.Origin : Origin);
                        for (int j = 0; j < QsoColumns.All.Count; j++)
                        {
                            sb.Append($",@f{k}_{j}");
                            cmd.Parameters.AddWithValue($"@f{k}_{j}", QsoColumns.Value(QsoColumns.All[j], r));
                        }
                        sb.Append(')');
                        k++;
                    }
                    if (k == 0) break;
                    // ON DUPLICATE KEY on uid makes a re-sent record overwrite its row rather than
                    // duplicate it. deleted=0 here also brings a tombstoned uid back when it is
                    // written again as new. origin_seq and created_utc are left as the first write
                    // set them.
                    sb.Append(" ON DUPLICATE KEY UPDATE change_seq=VALUES(change_seq), deleted=0, qso_utc=VALUES(qso_utc), origin=VALUES(origin), " +
                              string.Join(", ", QsoColumns.All.Select(c => $"`{c.Name}`=VALUES(`{c.Name}`)")));
                    cmd.CommandText = sb.ToString();
                    cmd.ExecuteNonQuery();
                    done += k;
                    progress?.Invoke(done, total);
                }

                // Changes: rewrite the fields and stamp with a higher number.
                foreach (var r in changed)
                {
                    using var cmd = new MySqlCommand(
                        "UPDATE qso SET change_seq=@s, origin_seq=@q, deleted=0, qso_utc=@d, origin=@o, "
                        + QsoColumns.SetList() + " WHERE uid=@u", con, tx);
                    cmd.Parameters.AddWithValue("@s", ++seq);
                    cmd.Parameters.AddWithValue("@q", r.OriginSeq);
                    cmd.Parameters.AddWithValue("@d", Utc(r));
                    cmd.Parameters.AddWithValue("@o", r.Origin.Length > 0 ? r.Origin : Origin);
                    for (int j = 0; j < QsoColumns.All.Count; j++)
                        cmd.Parameters.AddWithValue($"@f{j}", QsoColumns.Value(QsoColumns.All[j], r));
                    cmd.Parameters.AddWithValue("@u", r.Uid);
                    cmd.ExecuteNonQuery();
                    progress?.Invoke(++done, total);
                }

                // Deletions: a tombstone with a higher number, so every other copy takes it.
                foreach (var uid in gone)
                {
                    using var cmd = new MySqlCommand(
                        "UPDATE qso SET deleted=1, change_seq=@s WHERE uid=@u AND deleted=0", con, tx);
                    cmd.Parameters.AddWithValue("@s", ++seq);
                    cmd.Parameters.AddWithValue("@u", uid);
                    cmd.ExecuteNonQuery();
                    progress?.Invoke(++done, total);
                }
                tx.Commit();
            }
            catch { _head = head; _headRev = headRev; throw; }
        });

        // The numbers written here are this machine's own, so a poll skips them; the marks
        // now match the book.
        for (long s = seq - total + 1; s <= seq; s++) _mine.Add(s);
        // Removal comes before the refresh, so a uid both gone and present cannot happen, because
        // gone only holds uids missing from the book.
        foreach (var uid in gone) _known.Remove(uid);
        foreach (var r in records) if (r.Uid.Length > 0) _known[r.Uid] = Mark(r);

        if (total > 0)
            AppLogger.App.Info($"Logbook server: {fresh.Count} added, {changed.Count} changed, {gone.Count} deleted");
    }

    /// <summary>Writes the header - version, watermark, station, contest - but only the parts
    /// that have changed since last time. The station and contest blobs move together, so one
    /// change of either writes both; the head is rewritten rarely and copied rarely, while the
    /// rows are written and copied often.</summary>
    private void WriteHead(MySqlConnection con, MySqlTransaction tx, LogBook book)
    {
        // The small meta rows are cheap and were always written.
        using (var cmd = new MySqlCommand(
            "INSERT INTO meta (`key`,value) VALUES ('schema',@s),('book_version',@v),('logbook_id',@id) " +
            "ON DUPLICATE KEY UPDATE value=VALUES(value)", con, tx))
        {
            // The schema key is always written as "1", whatever the book holds.
            cmd.Parameters.AddWithValue("@s", 1.ToString(CultureInfo.InvariantCulture));
            cmd.Parameters.AddWithValue("@v", book.Version.ToString("G", CultureInfo.InvariantCulture));
            cmd.Parameters.AddWithValue("@id", book.LogbookId ?? "");
            cmd.ExecuteNonQuery();
        }

        // The station details and the contest, serialised, compared with what was last written.
        var sig = Write(book.Station) + "|" + (book.Contest == null ? "" : Write(book.Contest));
        // If the serialised station and contest match the last write, the head rows, head_rev and
        // the cost of rewriting them are all skipped. _head starts empty, so the first save of a
        // session always writes the head.
        if (sig == _head) return;

        // The tables are cleared and refilled inside the transaction, so a reader never sees a
        // half-replaced station list, and keys removed from the book are removed from the server
        // too.
        Exec(con, "DELETE FROM station", tx);
        foreach (var kv in book.Station)
        {
            using var cmd = new MySqlCommand("INSERT INTO station (`key`,value) VALUES (@k,@v)", con, tx);
            cmd.Parameters.AddWithValue("@k", kv.Key);
            cmd.Parameters.AddWithValue("@v", kv.Value ?? "");
            cmd.ExecuteNonQuery();
        }

        Exec(con, "DELETE FROM contest", tx);
        if (book.Contest != null)
        {
            using var cmd = new MySqlCommand("INSERT INTO contest (id,rec) VALUES (1,@r)", con, tx);
            cmd.Parameters.AddWithValue("@r", Write(book.Contest));
            cmd.ExecuteNonQuery();
        }

        // The revision is part of the head write, so a reader that sees it has already seen
        // the new head rows.
        _headRev = Print(sig);
        using (var rev = new MySqlCommand("INSERT INTO meta (`key`,value) VALUES ('head_rev',@r) ON DUPLICATE KEY UPDATE value=VALUES(value)", con, tx))
        {
            rev.Parameters.AddWithValue("@r", _headRev);
            rev.ExecuteNonQuery();
        }

        _head = sig;
    }

    private static void Insert(MySqlConnection con, MySqlTransaction tx, QsoRecord rec, long seq)
    {
        using var cmd = new MySqlCommand(
            "INSERT INTO qso (uid,change_seq,deleted,qso_utc,origin,created_utc," + QsoColumns.NameList("") + ") " +
            "VALUES (@u,@s,0,@d,@o,UTC_TIMESTAMP()," + QsoColumns.ParamList() + ") " +
            "ON DUPLICATE KEY UPDATE change_seq=VALUES(change_seq), deleted=0, qso_utc=VALUES(qso_utc), origin=VALUES(origin), " +
            string.Join(", ", QsoColumns.All.Select(c => $"`{c.Name}`=VALUES(`{c.Name}`)")),
            con, tx);

        cmd.Parameters.AddWithValue("@u", rec.Uid);
        cmd.Parameters.AddWithValue("@s", seq);
        cmd.Parameters.AddWithValue("@d", Utc(rec));
        // Unlike WriteLocked, this always stamps this machine as origin, and leaves origin_seq at
        // its default on insert.
        cmd.Parameters.AddWithValue("@o", Origin);
        for (int j = 0; j < QsoColumns.All.Count; j++)
            cmd.Parameters.AddWithValue($"@f{j}", QsoColumns.Value(QsoColumns.All[j], rec));
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// A record with no time is stored as NULL, which the qso_utc column allows.
    /// </summary>
    private static object Utc(QsoRecord r) => r.QsoDateTime is DateTime t ? t : (object)DBNull.Value;

    /// <returns>null when the server is reachable; otherwise the failure.</returns>
    public static string? TestConnection(NetworkTarget target)
    {
        try
        {
            // Opens the server alone, so a database nobody has made yet is not reported as
            // the server being wrong.
            using var con = new MySqlConnection(target.Server().ConnectionString);
            con.Open();
            // Not EnsureSchema: too much rights to ask of a first look, and the wrong answer
            // when a database belongs to another program - which MUST NOT be touched.
            return null;
        }
        catch (Exception ex) { NetworkServers.Refused(target, ex); return ex.Message; }
    }
}
