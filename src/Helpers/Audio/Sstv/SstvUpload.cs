/*
 * Reads the upload settings and sends a picture, plus its info sidecar when enabled, to an FTP,
 * FTPS or SFTP server. UploadAsync lets only one upload run at a time, picks the protocol path,
 * logs the outcome and turns any exception into a failed Result. Each protocol path connects while
 * checking a pinned certificate or host key, then uploads each file. When KeepMax is set, a file
 * goes up under a temp name, Shift works out the deletes and renames that move older numbered
 * copies one slot on, and the temp file is renamed onto _001. When Latest is set, a latest_ copy
 * is overwritten as well.
 */
using System.Security.Cryptography;
using FluentFTP;
using Renci.SshNet;

namespace ShackAssistant.Helpers.Audio.Sstv;

/// <summary>
/// KeepMax 0 means no numbered history is kept: files go up under their own names.
/// </summary>
internal sealed record SstvUploadConfig(string Protocol, string Host, int Port, string User,
    string Password, string FolderRx, string FolderTx, bool Latest, string HostKey, int KeepMax = 0,
    bool Info = false)
{
    /// <summary>
    /// Upper bound for keep_max in Read, which fits the three-digit numbering that Numbered and
    /// Shift use.
    /// </summary>
    public const int MaxKeep = 999;

    public const string Section = "sstv_upload";
    public static readonly string[] Protocols = ["FTP", "FTPS", "SFTP"];

    /// <summary>
    /// FTP and FTPS share port 21 because FTPS here is explicit, so TLS is negotiated on the normal
    /// control port.
    /// </summary>
    public static int DefaultPort(string protocol) => protocol == "SFTP" ? 22 : 21;

    /// <summary>
    /// A host or user of only whitespace counts as unset, and UploadAsync then refuses with "No
    /// server set".
    /// </summary>
    public bool Usable => Host.Trim().Length > 0 && User.Trim().Length > 0;

    public static SstvUploadConfig Read(AppSettings s)
    {
        // Unknown protocols fall back to SFTP before the default port is chosen. So "ftp" becomes
        // FTP with port 21, while an unrecognised value becomes SFTP with port 22.
        string protocol = s.Get(Section, "protocol", "SFTP").ToUpperInvariant();
        if (Array.IndexOf(Protocols, protocol) < 0)
            protocol = "SFTP";
        // keep_max is clamped, so -5 becomes 0 and 5000 becomes 999. The password is the only text
        // value that is not trimmed.
        return new SstvUploadConfig(protocol,
            s.Get(Section, "host", "").Trim(),
            s.GetInt(Section, "port", DefaultPort(protocol)),
            s.Get(Section, "user", "").Trim(),
            s.Get(Section, "password", ""),
            s.Get(Section, "folder_rx", "sstv/rx").Trim(),
            s.Get(Section, "folder_tx", "sstv/tx").Trim(),
            s.GetBool(Section, "latest", true),
            s.Get(Section, "sftp_hostkey", ""),
            Math.Clamp(s.GetInt(Section, "keep_max", 0), 0, MaxKeep),
            s.GetBool(Section, "info", false));
    }

    /// <summary>The key pinned for this server - empty when it has none, or when it was taken for a different one.</summary>
    public string KeyForThisServer
    {
        get
        {
            // HostKey holds "host:port|key". For "myhost:22|AB12", Host myhost and Port 22 give
            // "AB12", but port 2222 gives "". A missing or leading '|' also gives "", which means
            // nothing is pinned.
            int at = HostKey.IndexOf('|');
            if (at <= 0 || !HostKey[..at].Equals($"{Host}:{Port}", StringComparison.OrdinalIgnoreCase))
                return "";
            return HostKey[(at + 1)..];
        }
    }
}

internal static class SstvUpload
{
    /// <summary>One upload at a time - a second one waits for the first to finish.</summary>
    private static readonly SemaphoreSlim One = new(1, 1);

    /// <summary>
    /// SeenKey carries the certificate or host-key fingerprint seen during connect, so the caller
    /// can show it even on refusal.
    /// </summary>
    public sealed record Result(bool Ok, string Message, string SeenKey = "");

    public const string WantsTls = "The server wants encryption - choose FTPS.";

    /// <summary>
    /// Read from the same settings section and off by default; UploadAsync itself does not consult
    /// these flags.
    /// </summary>
    public static bool AutoRx(AppSettings s) => s.GetBool(SstvUploadConfig.Section, "auto_rx", false);

    public static bool AutoTx(AppSettings s) => s.GetBool(SstvUploadConfig.Section, "auto_tx", false);

    /// <summary>
    /// Uploads the picture - or, when <paramref name="test"/> is true, only logs in and makes sure the
    /// folder is there, creating it when missing, without sending any picture.
    /// Never throws - a failure comes back as the result.
    /// </summary>
    public static async Task<Result> UploadAsync(SstvUploadConfig c, string localPath, bool rx, bool test = false,
                                                 CancellationToken ct = default)
    {
        // Checked before waiting on the semaphore, so a bad setup fails at once instead of
        // queueing behind another upload.
        if (!c.Usable)
            return new Result(false, "No server set");
        // A test sends no file, so localPath may be null or missing then.
        if (!test && (localPath is null || !File.Exists(localPath)))
            return new Result(false, "File not found");

        // Acquired outside the try, so the finally releases only a slot that was actually taken.
        await One.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // "sstv\rx\" becomes "sstv/rx". An empty value or "/" becomes "", which Join and the
            // listings treat as the login folder.
            string folder = (rx ? c.FolderRx : c.FolderTx).Replace('\\', '/').TrimEnd('/');
            // The SFTP client is synchronous, so it runs on the thread pool. The token only stops
            // that task from starting; it cannot interrupt the blocking calls.
            Result result = c.Protocol == "SFTP"
                ? await Task.Run(() => Sftp(c, localPath, folder, test), ct).ConfigureAwait(false)
                : await Ftp(c, localPath, folder, test, ct).ConfigureAwait(false);
            AppLogger.SstvUpload.Info($"{c.Protocol} {c.User}@{c.Host}:{c.Port} {(test ? "test" : Path.GetFileName(localPath))} -> {(folder.Length > 0 ? folder : "(login folder)")}: {(result.Ok ? "OK" : "FAILED")} {result.Message}");
            return result;
        }
        catch (Exception ex)
        {
            AppLogger.SstvUpload.Exception($"{c.Protocol} {c.User}@{c.Host}:{c.Port}", ex);
            // The shortened message is checked for TLS wording, so a plain-FTP login refused for
            // lack of encryption suggests FTPS instead of looking like a bad password.
            return new Result(false, TlsRequired(Short(ex)) ? WantsTls : Short(ex));
        }
        finally
        {
            One.Release();
        }
    }

    /// <summary>
    /// Uses the inner exception's message when there is one and keeps only its first line, so
    /// "a\r\nb" becomes "a".
    /// </summary>
    private static string Short(Exception ex)
    {
        string text = (ex.InnerException ?? ex).Message.Trim();
        int newline = text.IndexOfAny(['\r', '\n']);
        return newline > 0 ? text[..newline] : text;
    }

    /// <summary>Ports are not 'the encrypted one' - a server insists per port, and choosing wrongly reads as a password failure.</summary>
    public static bool TlsRequired(string message) =>
        (message.Contains("TLS", StringComparison.OrdinalIgnoreCase)
         || message.Contains("SSL", StringComparison.OrdinalIgnoreCase))
        && (message.Contains("requir", StringComparison.OrdinalIgnoreCase)
            || message.Contains("must", StringComparison.OrdinalIgnoreCase)
            || message.Contains("only", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// With no folder, names stay relative to the login directory.
    /// </summary>
    private static string Join(string folder, string name) => folder.Length > 0 ? folder + "/" + name : name;

    private static async Task<Result> Ftp(SstvUploadConfig c, string local, string folder, bool test,
                                          CancellationToken ct)
    {
        using var client = new AsyncFtpClient(c.Host, c.User, c.Password, c.Port);
        // FTPS means explicit TLS on the control connection; FTP stays unencrypted.
        client.Config.EncryptionMode = c.Protocol == "FTPS" ? FtpEncryptionMode.Explicit : FtpEncryptionMode.None;
        // The four timeouts are in milliseconds: 15 s to connect and 30 s to read, for both the
        // control and data connections.
        client.Config.ConnectTimeout = 15_000;
        client.Config.ReadTimeout = 30_000;
        client.Config.DataConnectionConnectTimeout = 15_000;
        client.Config.DataConnectionReadTimeout = 30_000;

        // A changed certificate is refused rather than asked about; the fingerprint is returned
        // so it can be shown, with Forget key to take over.
        string known = c.KeyForThisServer;
        // Stays empty when no certificate is checked, as with plain FTP.
        string seen = "";
        bool refused = false;
        client.ValidateCertificate += (_, e) =>
        {
            // The fingerprint is the hex SHA-256 hash of the whole certificate.
            seen = Convert.ToHexString(e.Certificate.GetCertHash(HashAlgorithmName.SHA256));
            // A certificate without policy errors is accepted even if it differs from the pin, so
            // the pin only decides for certificates that fail normal validation. Those are
            // accepted when nothing is pinned or when the pin matches, ignoring case.
            e.Accept = e.PolicyErrors == 0 || known.Length == 0 || known.Equals(seen, StringComparison.OrdinalIgnoreCase);
            refused = !e.Accept;
        };

        try
        {
            // Only a connect failure that follows a refusal in the handler is mapped below; other
            // errors reach UploadAsync's catch.
            await client.Connect(ct).ConfigureAwait(false);
        }
        catch when (refused)
        {
            return new Result(false, "The server's certificate changed - refused. Use Forget key if that is expected.", seen);
        }
        try
        {
            if (test)
            {
                // The test creates missing parent folders too.
                if (folder.Length > 0 && !await client.DirectoryExists(folder, ct).ConfigureAwait(false))
                    await client.CreateDirectory(folder, true, ct).ConfigureAwait(false);
                return new Result(true, "Logged in, folder OK", seen);
            }
            foreach (string file in Files(c, local))
            {
                // With history on, the file first lands under a temp name, so existing numbered
                // copies are never overwritten before they have moved.
                string name = c.KeepMax > 0 ? TempName(file) : Path.GetFileName(file);
                // Only a Failed status stops the loop, returning before the sidecar is tried.
                if (await client.UploadFile(file, Join(folder, name), FtpRemoteExists.Overwrite, createRemoteDir: true,
                                            verifyOptions: FtpVerify.None, token: ct).ConfigureAwait(false)
                    == FtpStatus.Failed)
                    return new Result(false, "Upload refused");
                if (c.KeepMax > 0)
                {
                    // "." lists the login folder when no folder is set.
                    var listing = await client.GetListing(folder.Length > 0 ? folder : ".", ct).ConfigureAwait(false);
                    var (deletes, renames) = Shift(listing.Where(i => i.Type == FtpObjectType.File).Select(i => i.Name),
                                                   Prefix(file), Path.GetExtension(file), c.KeepMax);
                    // The order matters: drop what falls off the end, rename highest first, and
                    // only then claim _001.
                    foreach (string old in deletes)
                        await client.DeleteFile(Join(folder, old), ct).ConfigureAwait(false);
                    foreach ((string oldName, string newName) in renames)
                        await client.MoveFile(Join(folder, oldName), Join(folder, newName), FtpRemoteExists.Overwrite, ct)
                            .ConfigureAwait(false);
                    await client.MoveFile(Join(folder, name), Join(folder, Numbered(file, 1)), FtpRemoteExists.Overwrite,
                                          ct).ConfigureAwait(false);
                }
                // Uploaded again from the local file rather than copied on the server, and
                // overwritten each time.
                if (c.Latest)
                    await client.UploadFile(file, Join(folder, LatestName(file)), FtpRemoteExists.Overwrite,
                                            createRemoteDir: true, verifyOptions: FtpVerify.None, token: ct)
                        .ConfigureAwait(false);
            }
            return new Result(true, "Uploaded", seen);
        }
        finally
        {
            // Disconnect errors are swallowed so they cannot replace the result already returned.
            try { await client.Disconnect(ct).ConfigureAwait(false); } catch { }
        }
    }

    /// <summary>rx_ or tx_, so the two can be kept separately.</summary>
    private static string Prefix(string local) =>
        Path.GetFileName(Path.GetDirectoryName(local) ?? "").Equals("tx", StringComparison.OrdinalIgnoreCase)
            ? "tx" : "rx";

    /// <summary>
    /// A file in a folder named tx, in any case, called "Pic.PNG" with n 1 gives "tx_001.png"; any
    /// other parent folder gives rx_.
    /// </summary>
    internal static string Numbered(string local, int n) => $"{Prefix(local)}_{n:000}{Path.GetExtension(local).ToLowerInvariant()}";

    /// <summary>What goes up first - renamed onto the newest slot only once the old ones have made way, so a dead link never leaves a hole at 001.</summary>
    private static string TempName(string local) => Prefix(local) + "_upload" + Path.GetExtension(local).ToLowerInvariant() + ".tmp";

    /// <summary>
    /// The picture always comes first. The sidecar path from SstvInfo.SidecarOf follows only when
    /// Info is set and that file exists locally; its own extension gives it a separate numbered
    /// series.
    /// </summary>
    private static IEnumerable<string> Files(SstvUploadConfig c, string picture)
    {
        yield return picture;
        string info = SstvInfo.SidecarOf(picture);
        if (c.Info && File.Exists(info))
            yield return info;
    }

    /// <summary>
    /// What to do on the server once a new picture is already up as the temp name: which numbers to
    /// delete, and the from,to renames that move the rest one number on, highest first, so that
    /// _001 always means the newest and at most <paramref name="max"/> are kept.
    /// </summary>
    internal static (List<string> Deletes, List<(string From, string To)> Renames) Shift(
        IEnumerable<string> names, string prefix, string ext, int max)
    {
        // Lowercased to match the names Numbered produces; the end match below ignores case
        // anyway.
        ext = ext.ToLowerInvariant();
        var taken = new SortedSet<int>();
        foreach (string name in names)
        {
            // The prefix must match exactly in case; "RX_001.png" is left alone.
            if (!name.StartsWith(prefix + "_", StringComparison.Ordinal)
                || !name.EndsWith(ext, StringComparison.OrdinalIgnoreCase))
                continue;
            string digits = name[(prefix.Length + 1)..^ext.Length];
            // Only exactly three ASCII digits from 001 up count, so rx_000, rx_1234 and the .tmp
            // upload are ignored.
            if (digits.Length == 3 && digits.All(char.IsAsciiDigit) && int.TryParse(digits, out int n) && n >= 1)
                taken.Add(n);
        }
        // With max 3 and existing 1, 2, 3 and 5, the deletes are 003 and 005, the renames are
        // 002→003 and 001→002, and the temp file then becomes 001.
        var deletes = taken.Where(k => k >= max).Select(k => $"{prefix}_{k:000}{ext}").ToList();
        string Name(int k) => $"{prefix}_{k:000}{ext}";
        // Working from the highest number down means no rename lands on a name still in use. Gaps
        // stay: with 1 and 3 and max 5, the renames are 3→4 and 1→2.
        var renames = taken.Reverse().Where(k => k < max).Select(k => (Name(k), Name(k + 1))).ToList();
        return (deletes, renames);
    }

    /// <summary>
    /// Unlike Numbered, this keeps the extension's case, e.g. "latest_rx.PNG".
    /// </summary>
    private static string LatestName(string local) => "latest_" + Prefix(local) + Path.GetExtension(local);

    /// <summary>
    /// Mirrors Ftp step by step, but uses blocking calls and an SSH host key instead of a
    /// certificate.
    /// </summary>
    private static Result Sftp(SstvUploadConfig c, string local, string folder, bool test)
    {
        string known = c.KeyForThisServer;
        string seen = "";
        using var client = new SftpClient(c.Host, c.Port, c.User, c.Password);
        client.ConnectionInfo.Timeout = TimeSpan.FromSeconds(15);
        client.OperationTimeout = TimeSpan.FromSeconds(30);
        client.HostKeyReceived += (_, e) =>
        {
            seen = e.FingerPrintSHA256;
            // Accepted when nothing is pinned or the SHA-256 fingerprint matches exactly; unlike
            // the FTPS check, case counts here.
            e.CanTrust = known.Length == 0 || known == seen;
        };
        try
        {
            client.Connect();
        }
        catch (Renci.SshNet.Common.SshConnectionException) when (known.Length > 0 && seen.Length > 0 && seen != known)
        {
            return new Result(false, "The server's host key changed - refused. Use Forget key if that is expected.", seen);
        }
        try
        {
            // Folders are made before the test return, so a test and a real upload both create
            // them.
            if (folder.Length > 0)
                MakeFolders(client, folder);
            if (test)
                return new Result(true, "Logged in, folder OK", seen);
            foreach (string file in Files(c, local))
            {
                string name = c.KeepMax > 0 ? TempName(file) : Path.GetFileName(file);
                // The stream is closed before the next upload or rename of the same file.
                using (var stream = File.OpenRead(file))
                    client.UploadFile(stream, Join(folder, name), canOverride: true);
                if (c.KeepMax > 0)
                {
                    var (deletes, renames) = Shift(
                        client.ListDirectory(folder.Length > 0 ? folder : ".").Where(i => i.IsRegularFile).Select(i => i.Name),
                        Prefix(file), Path.GetExtension(file), c.KeepMax);
                    foreach (string old in deletes)
                        client.DeleteFile(Join(folder, old));
                    foreach ((string oldName, string newName) in renames)
                        client.RenameFile(Join(folder, oldName), Join(folder, newName));
                    client.RenameFile(Join(folder, name), Join(folder, Numbered(file, 1)));
                }
                if (c.Latest)
                    using (var stream = File.OpenRead(file))
                        client.UploadFile(stream, Join(folder, LatestName(file)), canOverride: true);
            }
            return new Result(true, "Uploaded", seen);
        }
        finally
        {
            try { client.Disconnect(); } catch { }
        }
    }

    /// <summary>
    /// Creates each missing level in turn: "/a/b" checks "/a" then "/a/b", and "a/b" checks "a"
    /// then "a/b". A leading slash starts the path at "" so the first part becomes absolute.
    /// </summary>
    private static void MakeFolders(SftpClient client, string folder)
    {
        string path = folder.StartsWith('/') ? "" : null;
        foreach (string part in folder.Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            path = path is null ? part : path + "/" + part;
            if (!client.Exists(path))
                client.CreateDirectory(path);
        }
    }
}
