namespace ShackAssistant.Helpers;

/// <summary>
/// One MySQL logbook server: where it is, and how to sign in. The name is what
/// the server lists show.
/// </summary>
public sealed record NetworkServer(string Name, string Host, int Port, string User, string Password)
{
    /// <summary>"user@host:port", or the name when there is no host.</summary>
    public string Display => Host.Length == 0 ? Name : $"{User}@{Host}:{Port}";
}

/// <summary>
/// The named MySQL logging servers, stored as sections network_server_1 ..
/// network_server_32, with the old single-server settings moved in once. A
/// password typed for a session is held in memory (Remember below) and never
/// written anywhere.
/// </summary>
public static class NetworkServers
{
    public const int Max = 32;
    /// <summary>
    /// Moved names the flag in the network group that marks the single-server migration as done.
    /// </summary>
    private const string Group = "network", Section = "network_server_", Moved = "servers_v2";

    /// <summary>The configured servers in stored order, migrating the old single server first.</summary>
    public static List<NetworkServer> Load(AppSettings s)
    {
        // Migration runs before the read, so the old single server appears on the first load.
        MigrateSingle(s);
        var list = new List<NetworkServer>();
        for (int n = 1; n <= Max; n++)
        {
            string sec = Section + n;
            string host = s.Get(sec, "host", "").Trim(), name = s.Get(sec, "name", "").Trim();
            // A section counts when it has a host or a name, and gaps do not stop the scan. A
            // section with a name but no host shows under that name.
            if (host.Length != 0 || name.Length != 0)
                list.Add(new(name.Length > 0 ? name : host, host,
                    Math.Clamp(s.GetInt(sec, "port", 3306), 1, 65535),
                    s.Get(sec, "user", "").Trim(), s.Get(sec, "password", "")));
        }
        return list;
    }

    /// <summary>Replace the stored servers, clearing the active name when it no longer exists.</summary>
    public static void Save(AppSettings s, IReadOnlyList<NetworkServer> servers)
    {
        // All 32 sections are removed first, so a shorter list leaves no stale servers behind.
        for (int n = 1; n <= Max; n++) s.RemoveSection(Section + n);
        int n0 = 0;
        foreach (var srv in servers.Take(Max)) // the 32-server cap
        {
            // The servers are renumbered from 1 with no gaps.
            string sec = Section + ++n0;
            s.Set(sec, "name", srv.Name);
            s.Set(sec, "host", srv.Host);
            s.Set(sec, "port", srv.Port);
            s.Set(sec, "user", srv.User);
            s.Set(sec, "password", srv.Password);
        }
        if (!servers.Any(x => Same(x.Name, s.ActiveServerName))) s.ActiveServerName = "";
        // Saving also marks the migration done, so a later Load never imports the old single
        // server over this list.
        s.Set(Group, Moved, true);
    }

    /// <summary>The active server by name, else the first one, else null when none is configured.</summary>
    public static NetworkServer? Active(AppSettings s)
    {
        var servers = Load(s);
        if (servers.Count == 0) return null;
        string want = s.ActiveServerName;
        // An empty or unknown active name falls back to the first server.
        return servers.FirstOrDefault(x => Same(x.Name, want)) ?? servers[0];
    }

    /// <summary>Matched by host, port and user.</summary>
    public static NetworkServer? Find(AppSettings s, string host, int port, string user) =>
        Load(s).FirstOrDefault(x => Same(x.Host, host) && x.Port == port && x.User == user);

    /// <summary>The configured server a connect address refers to, or why there is none.</summary>
    public static (NetworkServer? Server, string? Why) ForAddress(AppSettings s, string uri)
    {
        var t = Models.NetworkTarget.Parse(uri);
        if (t is null) return (null, "that address cannot be read");
        // The match uses host, port and user only. The host is compared ignoring case, the user
        // exactly.
        var srv = Find(s, t.Host, t.Port, t.User);
        return srv is not null ? (srv, null)
            : (null, $"no server for {t.User}@{t.Host}:{t.Port} under Settings > Network Logbook");
    }

    /// <summary>
    /// Adds " (2)", " (3)" and so on until no name matches, ignoring case. An empty wish becomes
    /// "Server". Example: with Home and Home (2) taken, the result is Home (3).
    /// </summary>
    public static string FreeName(IEnumerable<NetworkServer> servers, string wanted)
    {
        var names = servers.Select(x => x.Name).ToList();
        var baseName = wanted.Trim();
        if (baseName.Length == 0) baseName = "Server";
        if (!names.Any(t => Same(t, baseName))) return baseName;
        for (int n = 2; ; n++)
        {
            string candidate = $"{baseName} ({n})";
            if (!names.Any(t => Same(t, candidate))) return candidate;
        }
    }

    /// <summary>What is wrong with this name, or null when it will do.</summary>
    public static string? WhyNotName(IEnumerable<NetworkServer> servers, string name, string? except = null)
    {
        var wanted = name.Trim();
        if (wanted.Length == 0) return "A server needs a name.";
        // except lets a rename keep its own name. A null except is replaced by a NUL string, so
        // Same always gets a value.
        return servers.Any(x => Same(x.Name, wanted) && !Same(x.Name, except ?? "\0"))
            ? "There is already a server called " + wanted + "." : null;
    }

    /// <summary>
    /// Names and hosts are compared ordinally, ignoring case.
    /// </summary>
    private static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    /// <summary>The host, port and user as a session key (password deliberately left out).</summary>
    static string Key(string host, int port, string user) => $"{host.Trim().ToLowerInvariant()}:{port}:{user.Trim()}";

    /// <summary>Whether a password was remembered this session for host:port:user.</summary>
    public static bool InSession(string host, int port, string user) { lock (_sessionLock) return _session.ContainsKey(Key(host, port, user)); }

    /// <summary>
    /// The password is held for this process only. Remembering the same host, port and user again
    /// replaces it, and null is kept as empty.
    /// </summary>
    public static void Remember(string host, int port, string user, string password)
    {
        lock (_sessionLock) _session[Key(host, port, user)] = password ?? "";
    }

    public static void Forget(string host, int port, string user) { lock (_sessionLock) _session.Remove(Key(host, port, user)); }

    /// <summary>A password the server refused (MySQL error 1045, access denied) is forgotten, so the next try asks again.</summary>
    public static void Refused(Models.NetworkTarget t, Exception ex)
    {
        if (ex is MySqlConnector.MySqlException { ErrorCode: MySqlConnector.MySqlErrorCode.AccessDenied }) Forget(t.Host, t.Port, t.User);
    }

    /// <summary>The stored password, else the one remembered this session for host:port:user, else empty.</summary>
    public static string PasswordFor(string host, int port, string user, string stored)
    {
        // A stored password always wins; the session is only asked when nothing is stored.
        if (!string.IsNullOrEmpty(stored)) return stored;
        lock (_sessionLock) return _session.TryGetValue(Key(host, port, user), out var p) ? p : "";
    }

    public static string PasswordFor(NetworkServer srv) => PasswordFor(srv.Host, srv.Port, srv.User, srv.Password);

    /// <summary>Once: move the old single-server settings into the first server section and make it active.</summary>
    static void MigrateSingle(AppSettings s)
    {
        // The flag is set before anything moves, so this runs at most once, even when there is no
        // old host.
        if (s.GetBool(Group, Moved, false)) return;
        s.Set(Group, Moved, true);
        var host = s.NetworkHost.Trim();
        if (host.Length == 0) return; // nothing to move; the plural reads as empty already
        s.Set(Section + 1, "name", host);
        s.Set(Section + 1, "host", host);
        s.Set(Section + 1, "port", Math.Clamp(s.NetworkPort, 1, 65535));
        s.Set(Section + 1, "user", s.NetworkUser.Trim());
        s.Set(Section + 1, "password", s.NetworkPassword);
        // The host also became the section's name, so Active finds it by this name.
        s.ActiveServerName = host;
    }

    // Passwords typed this session, keyed by host:port:user.
    static readonly Dictionary<string, string> _session = new(StringComparer.Ordinal);
    /// <summary>
    /// Every read and write of _session takes this lock.
    /// </summary>
    static readonly object _sessionLock = new();
}
