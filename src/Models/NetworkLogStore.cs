namespace ShackAssistant.Models;

/// <summary>Where a logbook database is, how to reach it and how it is protected.  Uri carries the
/// address without the password, for handing a logbook to another machine.</summary>
public sealed record NetworkTarget(string Host, int Port, string User, string Password, string Database)
{
    /// <summary>The same server without a logbook chosen, so the list of them can be asked for.</summary>
    public NetworkTarget Server() => this with { Database = "" };

    /// <summary>Built field by field, because a password holds whatever characters it likes and would
    /// break a string spliced together by hand.</summary>
    public string ConnectionString => new MySqlConnector.MySqlConnectionStringBuilder
    {
        Server = Host, Port = (uint)Port, UserID = User, Password = Password,
        Database = Database, ConnectionTimeout = 6, Pooling = true
    }.ConnectionString;

    /// <summary>What the title bar shows: the logbook's name, and the server it is on.</summary>
    public string Display => Database.Length > 0 ? NetworkLogStore.NiceName(Database) + " on " + Host : Host;

    /// <summary>A web address for this logbook.  The password is left out of it: anything put in one of
    /// these is sent to whatever the link is posted to.</summary>
    public string Uri => $"mysql://{User}@{Host}:{Port}/{Database}";

    public static bool IsUri(string s) => s.StartsWith("mysql://", StringComparison.OrdinalIgnoreCase);

    /// <returns>The target, or null if <paramref name="uri"/> is not one of these</returns>
    public static NetworkTarget? Parse(string uri, string password = "")
    {
        if (!IsUri(uri)) return null;
        try
        {
            var u = new System.Uri(uri);
            string database = u.AbsolutePath.Trim('/');
            // When no port is given, System.Uri reports -1, so 3306 is used instead. The user name
            // is percent-decoded, and the password always comes from the separate argument.
            return new NetworkTarget(u.Host, u.Port > 0 ? u.Port : 3306, System.Uri.UnescapeDataString(u.UserInfo), password, database);
        }
        catch { return null; }
    }
}

/// <summary>One logbook on a server, for asking a host's shacklog_ databases what they hold.</summary>
public sealed record NetworkLogbook(string Database, int Qsos, string Callsign, string Contest = "", string Start = "")
{
    public bool IsContest => Contest.Length > 0;

    /// <summary>The moment the logbook was opened, with the seconds left off.</summary>
    public string StartShown => Start.Length >= 16 && Start[10] == ' ' ? Start[..16] : Start;
    public string Name => NetworkLogStore.NiceName(Database);
    public override string ToString() => Callsign.Length > 0 ? $"{Name}   ({Qsos} QSOs, {Callsign})" : $"{Name}   ({Qsos} QSOs)";
}

public sealed partial class NetworkLogStore
{
    /// <summary>How often a write is tried when the server fails it for a passing reason.</summary>
    private const int Tries = 3;

    /// <summary>Runs <paramref name="work"/>, and runs it again when the server failed it for a
    /// passing reason - a deadlock, a lock wait that timed out, or the link lost on the way.
    /// Anything else, and the last failure, goes to the caller.</summary>
    private static void Retrying(Action work)
    {
        for (int attempt = 1; ; attempt++)
        {
            try { work(); return; }
            catch (MySqlConnector.MySqlException ex) when (attempt < Tries && (LostConnection(ex)
                || ex.ErrorCode is MySqlConnector.MySqlErrorCode.LockDeadlock or MySqlConnector.MySqlErrorCode.LockWaitTimeout))
            {
                Thread.Sleep(200 * attempt);
            }
        }
    }
}
