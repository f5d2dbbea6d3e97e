/*
 * Fetches the newest Hamlib release from the GitHub API, downloads its hamlib-w64 zip to the temp
 * folder and stages the zip's DLLs in a _pending folder. ApplyPending copies that stage over the
 * live DLLs at the next launch. The stage lives under TargetFolder, which is the Hamlib folder
 * when it can be written to and a folder under local application data otherwise; ApplyPending and
 * LatestBackup look in both, the Hamlib folder first. Each apply copies the live DLLs into a
 * timestamped backup- folder and keeps the two newest, and RestorePrevious stages the newest
 * backup through the same pending route.
 */
using System.IO.Compression;
using System.Net.Http.Headers;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace ShackAssistant.Helpers;

/// <summary>
/// Downloads and installs a newer Hamlib.
///
/// Two rules:
///   1. Never overwrite a DLL that is in use.
///   2. Never ask for elevation. Both are solved by staging the new build in a
///      <c>_pending</c> folder and swapping it in at next launch, before Hamlib
///      has loaded any of it.
///
/// The pending build goes into the folder the old one was loaded FROM, which
/// after an upgrade is the shared Hamlib folder — so the new DLLs sit next to
/// the new rigctld and nothing is mixed.
/// </summary>
public static class HamlibUpdater
{
    /// <summary>
    /// Unauthenticated GitHub API call; only the latest release is looked at, never older ones.
    /// </summary>
    private const string Api = "https://api.github.com/repos/Hamlib/Hamlib/releases/latest";
    /// <summary>
    /// The core library; a zip or stage without it is rejected or ignored, and its presence is what
    /// marks a live install or a usable backup.
    /// </summary>
    private const string Dll = "libhamlib-4.dll";

    /// <summary>
    /// Subfolder name for the stage under each candidate root.
    /// </summary>
    public const string Pending = "_pending";
    /// <summary>
    /// Prefix of the timestamped backup folders; the stamp after it is what makes name order match
    /// time order.
    /// </summary>
    public const string BackupPrefix = "backup-";

    /// <summary>Where a freshly downloaded build should go. Writable only.</summary>
    public static string TargetFolder =>
        CanWrite(HamlibNative.HamlibFolder)
            ? HamlibNative.HamlibFolder
            : Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "ShackAssistant", "hamlib");

    /// <summary>Where an update or rollback is staged until the next launch.</summary>
    public static string PendingFolder => Path.Combine(TargetFolder, Pending);

    /// <summary>
    /// Only the core DLL marks a stage as complete, so a pending folder holding other files but not
    /// libhamlib-4.dll is ignored here and by ApplyPending.
    /// </summary>
    public static bool HasPending => File.Exists(Path.Combine(PendingFolder, Dll));

    /// <summary>
    /// Probes by really creating and deleting a file, since folder permissions alone do not show
    /// whether a write will succeed. Any failure, including a folder that cannot be created, counts
    /// as not writable.
    /// </summary>
    public static bool CanWrite(string folder)
    {
        try
        {
            // Creates a missing folder first, so the probe also tests that the folder can be made;
            // a created folder stays even if the write then fails.
            Directory.CreateDirectory(folder);
            // A fixed probe name; an existing file of that name is overwritten and then deleted.
            var t = Path.Combine(folder, ".writetest");
            File.WriteAllText(t, "x");
            File.Delete(t);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// GitHub rejects API requests without a User-Agent, and the Accept header asks for its JSON
    /// media type. A new client per call, disposed after use.
    /// </summary>
    private static HttpClient NewClient() => new()
    {
        Timeout = TimeSpan.FromSeconds(30),
        DefaultRequestHeaders =
        {
            UserAgent = { new ProductInfoHeaderValue("ShackAssistant", AppVersion.Current.TrimStart('v')) },
            Accept    = { new MediaTypeWithQualityHeaderValue("application/vnd.github+json") },
        },
    };

    /// <summary>
    /// Returns null when the latest release has no usable 64-bit Windows zip; a failed request or a
    /// non-success status throws instead, so "unreachable" and "nothing suitable" stay distinct.
    /// </summary>
    public static async Task<HamlibRelease?> CheckLatestAsync(CancellationToken ct = default)
    {
        using var http = NewClient();
        // JObject.Parse throws when the body is not a JSON object, so a malformed answer also
        // surfaces as an exception.
        var json = JObject.Parse(await http.GetStringAsync(WebBase.Of(Api), ct));

        // Falls back to the release name, then to an empty tag, which CleanVersion then replaces
        // from the asset name.
        string tag = json["tag_name"]?.Value<string>() ?? json["name"]?.Value<string>() ?? "";

        // The first asset named hamlib-w64-*.zip with a download URL wins; a release with none
        // gives null, as does one with no assets array.
        foreach (var a in json["assets"] as JArray ?? [])
        {
            string name = a["name"]?.Value<string>() ?? "";
            if (!name.StartsWith("hamlib-w64-", StringComparison.OrdinalIgnoreCase) ||
                !name.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)) continue;

            string url  = a["browser_download_url"]?.Value<string>() ?? "";
            long   size = a["size"]?.Value<long>() ?? 0L;
            // An asset without a download URL is skipped and the search continues.
            if (url.Length == 0) continue;

            // The size is the asset's advertised byte count, or 0 when absent; DownloadAsync falls
            // back to it only when the server sends no length.
            return new HamlibRelease(CleanVersion(tag, name), name, url, size);
        }
        return null;
    }

    /// <summary>
    /// Get x.y.z out of a tag. Falls back on the asset name.
    /// </summary>
    private static string CleanVersion(string tag, string assetName)
    {
        // For example "Hamlib-4.6.2" and "v4.6.2" both become "4.6.2".
        string t = tag.Replace("Hamlib-", "", StringComparison.OrdinalIgnoreCase)
                      .TrimStart('v', 'V').Trim();
        // Accepted only when what is left starts with a digit; a tag such as "release" falls
        // through to the asset name.
        if (t.Length > 0 && char.IsDigit(t[0])) return t;

        // Takes the first dotted number in the asset name, e.g. "4.6" or "4.6.2"; if that fails
        // too, the raw tag comes back unchanged.
        var m = Regex.Match(assetName, @"(\d+\.\d+(\.\d+)?)");
        return m.Success ? m.Groups[1].Value : tag;
    }

    // ── Download ──────────────────────────────────────────────────────────────

    public static async Task<string> DownloadAsync(
        HamlibRelease rel,
        IProgress<int>? progress = null,
        CancellationToken ct = default)
    {
        // Named after the asset, so a second download of the same release overwrites the earlier
        // temp file.
        string tmp = Path.Combine(Path.GetTempPath(), rel.AssetName);
        using var http = NewClient();
        // ResponseHeadersRead lets the body stream in chunks for progress instead of being
        // buffered whole.
        using var resp = await http.GetAsync(WebBase.Of(rel.Url), HttpCompletionOption.ResponseHeadersRead, ct);
        // Throws on a non-success status before any temp file is created.
        resp.EnsureSuccessStatusCode();

        // The advertised size from the release is the fallback when the server sends no length;
        // with neither, no progress is reported.
        long total = resp.Content.Headers.ContentLength ?? rel.SizeBytes;
        await using var src = await resp.Content.ReadAsStreamAsync(ct);
        // File.Create truncates an existing file of that name; the stream is disposed before the
        // returned task completes, so the caller can open the path.
        await using var dst = File.Create(tmp);

        // Reads in 80 KB chunks; each progress report follows one written chunk.
        var buf  = new byte[81920];
        long done = 0;
        int  n;
        while ((n = await src.ReadAsync(buf, ct)) > 0)
        {
            await dst.WriteAsync(buf.AsMemory(0, n), ct);
            done += n;
            // Multiplied before dividing so small downloads do not round to 0; e.g. 40 MB of 80 MB
            // reports 50.
            if (total > 0) progress?.Report((int)(done * 100 / total));
        }
        // The caller hands this path to StagePending; the temp file is not deleted here.
        return tmp;
    }

    // ── Stage (no elevation, no locking) ─────────────────────────────────────

    /// <summary>
    /// Pull the DLLs out of the zip into <c>_pending</c>. Returns the number of
    /// files staged. Throws if the zip is not a 64-bit build, so a 32-bit one
    /// can never be staged in place of the 64-bit library.
    /// </summary>
    public static int StagePending(string zipPath)
    {
        // Opened read-only and disposed when the method ends, after extraction.
        using var archive = ZipFile.OpenRead(zipPath);

        // Prefer DLLs under a bin folder; only if there are none does every DLL in the zip count.
        // Entries are flattened to their file name, so same-named DLLs in different folders
        // overwrite each other.
        var dlls = archive.Entries
            .Where(e => e.Name.EndsWith(".dll", StringComparison.OrdinalIgnoreCase)
                     && e.FullName.Replace('\\', '/').Contains("/bin/", StringComparison.OrdinalIgnoreCase))
            .ToList();
        // Only when no DLL sits under a bin folder does every DLL in the zip count, as in a flat
        // package.
        if (dlls.Count == 0)
            dlls = archive.Entries.Where(e => e.Name.EndsWith(".dll", StringComparison.OrdinalIgnoreCase)).ToList();

        // Searched only within the chosen list, so a zip whose bin folder holds other DLLs but not
        // the core one is rejected even if the core DLL exists elsewhere.
        var core = dlls.FirstOrDefault(e => e.Name.Equals(Dll, StringComparison.OrdinalIgnoreCase))
                   ?? throw new InvalidOperationException(
                        "This zip does not contain libhamlib-4.dll — is it a Hamlib Windows build?");

        // PE machine type: 0x8664 is x64, 0x14c is x86.
        using (var ms = new MemoryStream())
        {
            // The entry is read into memory because a zip entry stream cannot seek to the PE
            // header offset.
            using (var s = core.Open()) s.CopyTo(ms);
            // Checked before the pending folder is touched, so a rejected zip leaves any earlier
            // stage intact.
            if (!IsX64(ms.ToArray()))
                throw new InvalidOperationException(
                    "libhamlib-4.dll in this zip is not a 64-bit build. "
                  + "ShackAssistant runs as a 64-bit process, so it needs the hamlib-w64 package.");
        }

        string dir = PendingFolder;
        // Any earlier stage, update or rollback, is wiped so files from two builds never mix.
        if (Directory.Exists(dir)) Directory.Delete(dir, recursive: true);
        Directory.CreateDirectory(dir);

        // Extracts every chosen DLL, not just the core library.
        foreach (var e in dlls)
            e.ExtractToFile(Path.Combine(dir, e.Name), overwrite: true);

        AppLogger.App.Info($"Hamlib update staged: {dlls.Count} file(s) in {dir}");
        // Counts chosen entries, so same-named entries that overwrote each other are each counted.
        return dlls.Count;
    }

    /// <summary>
    /// Any read outside the array throws and is caught as false; a non-PE file and a 32-bit build
    /// both give false.
    /// </summary>
    private static bool IsX64(byte[] pe)
    {
        try
        {
            // Too short, or no MZ signature, means not a PE file.
            if (pe.Length < 64 || pe[0] != 'M' || pe[1] != 'Z') return false;
            // Offset 0x3C of the DOS header holds the position of the PE header.
            int eLfanew = BitConverter.ToInt32(pe, 0x3C);
            // The PE signature plus the 2-byte machine field must fit inside the buffer.
            if (eLfanew <= 0 || eLfanew + 6 > pe.Length) return false;
            if (pe[eLfanew] != 'P' || pe[eLfanew + 1] != 'E') return false;
            // The machine field sits right after the 4-byte "PE\0\0" signature.
            ushort machine = BitConverter.ToUInt16(pe, eLfanew + 4);
            // Only the x64 machine type passes; x86 and any other type give false.
            return machine == 0x8664;
        }
        catch { return false; }
    }

    // ── Apply at startup / roll back ─────────────────────────────────────────

    /// <summary>
    /// Folders to look in for a pending update or a backup. The shared Hamlib
    /// folder is first because that is where the running rigctld lives after an
    /// update, so a backup found there is the one actually worth restoring.
    /// </summary>
    private static IEnumerable<string> CandidateFolders()
    {
        // Yielded even if it does not exist; callers check existence themselves.
        yield return HamlibNative.HamlibFolder;
        string local = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "ShackAssistant", "hamlib");
        // Skipped when both paths are the same, so one folder is never processed twice.
        if (!string.Equals(local, HamlibNative.HamlibFolder, StringComparison.OrdinalIgnoreCase))
            yield return local;
    }

    /// <summary>
    /// Call once, very early in Main, before Hamlib is touched. Safe to call when
    /// there is nothing pending.
    /// </summary>
    public static string? ApplyPending()
    {
        // Only the first folder with a complete stage is applied; a second one waits for the next
        // launch.
        foreach (string root in CandidateFolders())
        {
            string pending = Path.Combine(root, Pending);
            if (!File.Exists(Path.Combine(pending, Dll))) continue;

            try
            {
                // Local time to the second, so the names sort in date order as plain strings; that
                // ordering is what PruneBackups and LatestBackup rely on.
                string stamp  = DateTime.Now.ToString("yyyyMMdd_HHmmss");
                string backup = Path.Combine(root, BackupPrefix + stamp);
                // Listed before any copy, so the count in the message is what was staged.
                var    incoming = Directory.GetFiles(pending, "*.dll");

                // Only back up when there is a real Hamlib here to preserve. A
                // fresh install staging an update has nothing old to keep.
                if (File.Exists(Path.Combine(root, Dll)))
                {
                    // Reached only when the core DLL is live here; otherwise no backup folder is
                    // made.
                    Directory.CreateDirectory(backup);
                    // Copies rather than moves, so the current DLLs stay in place if the copy
                    // fails partway.
                    foreach (var f in Directory.GetFiles(root, "*.dll"))
                        File.Copy(f, Path.Combine(backup, Path.GetFileName(f)), overwrite: true);
                }

                // Overwrites DLLs of the same name only; a DLL that the new build no longer ships
                // stays behind.
                foreach (var f in incoming)
                    File.Copy(f, Path.Combine(root, Path.GetFileName(f)), overwrite: true);

                // Removed only after every copy succeeded; on an exception the stage survives and
                // is tried again at the next launch.
                Directory.Delete(pending, recursive: true);
                // Pruned after this apply's backup exists, so it is one of the two kept.
                PruneBackups(root);

                // When nothing was backed up, the message still names the stamp, though no such
                // folder was created.
                var msg = $"Hamlib updated: {incoming.Length} file(s) into {root} "
                        + $"(previous kept in {Path.GetFileName(backup)})";
                AppLogger.App.Info(msg);
                return msg;
            }
            catch (Exception ex)
            {
                AppLogger.App.Exception("Hamlib update could not be applied", ex);
                // Returns a message for the user instead of throwing, so a failed update never
                // stops startup.
                return "Hamlib update could not be applied — see ShackAssistant.log";
            }
        }
        // Null means no candidate folder held a complete stage.
        return null;
    }

    /// <summary>Keep only the last two backups, so a bad update can be undone once or twice.</summary>
    private static void PruneBackups(string root)
    {
        try
        {
            // Names compare as strings, which matches date order given the stamp format; all but
            // the newest two are deleted. Failures are ignored, so stale backups can remain.
            foreach (var dir in Directory.GetDirectories(root, BackupPrefix + "*")
                                         .OrderByDescending(d => d)
                                         .Skip(2)
                                         .ToList())
                Directory.Delete(dir, recursive: true);
        }
        catch { }
    }

    /// <summary>The most recent backup, or null if there is none.</summary>
    public static string? LatestBackup()
    {
        // Searches the Hamlib folder first, then the folder under local application data.
        foreach (string root in CandidateFolders())
        {
            if (!Directory.Exists(root)) continue;

            // Only the newest backup per folder is considered; if it lacks the core DLL, the next
            // folder is tried rather than an older backup.
            var dir = Directory.GetDirectories(root, BackupPrefix + "*")
                               .OrderByDescending(d => d)
                               .FirstOrDefault();
            if (dir is not null && File.Exists(Path.Combine(dir, Dll))) return dir;
        }
        return null;
    }

    /// <summary>
    /// Roll back by the same staging route an update uses, so a DLL that is in
    /// use is never overwritten. Restarting is the user's job.
    /// </summary>
    public static bool RestorePrevious()
    {
        var dir = LatestBackup();
        if (dir is null) return false;

        // The backup's parent folder, so the rollback lands where that backup was taken, which may
        // differ from TargetFolder.
        string target  = Path.GetDirectoryName(dir)!;
        // The stage goes beside the backup's own folder, which ApplyPending will find because it
        // is a candidate folder.
        string pending = Path.Combine(target, Pending);

        // Replaces any staged update, so a pending update and a rollback never coexist.
        if (Directory.Exists(pending)) Directory.Delete(pending, recursive: true);
        // Every DLL of the backup is staged, not just the core library, so the whole set returns
        // together.
        Directory.CreateDirectory(pending);
        foreach (var f in Directory.GetFiles(dir, "*.dll"))
            File.Copy(f, Path.Combine(pending, Path.GetFileName(f)), overwrite: true);

        AppLogger.App.Info($"Hamlib rollback staged from {dir}");
        return true;
    }

    /// <summary>
    /// Clears only the stage under TargetFolder; a stage under the other candidate folder is left
    /// and would still be applied at the next launch.
    /// </summary>
    public static void ClearPending()
    {
        // Best effort: a failure leaves the stage in place to be applied at next launch.
        try { if (Directory.Exists(PendingFolder)) Directory.Delete(PendingFolder, recursive: true); }
        catch { }
    }
}
