/*
 * Checks the latest Hamlib release on GitHub, downloads its 64-bit zip and stages its DLLs in a
 * _pending folder. That folder sits beside the loaded Hamlib, or under local application data when
 * that folder cannot be written, and its contents are copied over the live DLLs at the next start.
 * CheckLatestAsync yields a HamlibRelease, DownloadAsync saves it to the temp folder, and
 * StagePending checks that the zip holds a 64-bit libhamlib-4.dll before unpacking it.
 * ApplyPending must run before the DLL is loaded; it backs up the live DLLs into timestamped
 * backup- folders, copies the stage over them and prunes old backups. RestorePrevious stages the
 * newest backup the same way, and ClearPending discards whatever is staged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace ShackAssistant.Helpers
{
    /// <summary>
    /// Updates Hamlib without a reinstall.
    ///
    /// This module only DELIVERS. It does not declare a build safe; whether
    /// the rig still answers is decided elsewhere.
    ///
    /// The swap cannot be done while the DLL is loaded - Windows locks it for
    /// the life of the process. So it happens in two steps:
    ///
    ///   StagePending: unpacks the release into <Hamlib folder>\_pending.
    ///   ApplyPending: at the next start, before Hamlib is loaded, backs up
    ///         the live DLLs, copies the staged ones over them and deletes
    ///         the pending folder.
    /// </summary>
    public static class HamlibUpdater
    {
        /// <summary>The release we want.</summary>
        const string Api = "https://api.github.com/repos/Hamlib/Hamlib/releases/latest";

        /// <summary>What the process loads. A package without it is no
        /// package at all, whatever else is in the zip.</summary>
        const string Dll = "libhamlib-4.dll";

        /// <summary>
        /// Subfolder name that StagePending, ApplyPending and RestorePrevious share; the same name
        /// is looked for under every candidate folder.
        /// </summary>
        public const string Pending      = "_pending";
        /// <summary>
        /// Backup folders are this prefix plus a yyyyMMdd_HHmmss stamp, so their names sort as
        /// strings in time order; PruneBackups and LatestBackup both filter on it.
        /// </summary>
        public const string BackupPrefix = "backup-";

        /// <summary>
        /// The Hamlib folder when it can be written to, otherwise a folder
        /// under the user's local application data.
        /// </summary>
        public static string TargetFolder =>
            CanWrite(HamlibNative.HamlibFolder)
                ? HamlibNative.HamlibFolder
                : System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                         "ShackAssistant", "hamlib");

        /// <summary>The folder that outlives the process - the hand-off point.</summary>
        public static string PendingFolder => Path.Combine(TargetFolder, Pending);

        /// <summary>True when an update is staged and waiting for the next start.</summary>
        public static bool HasPending =>
            File.Exists(Path.Combine(PendingFolder, Dll));

        /// <summary>True when a file can be created and deleted in the folder.</summary>
        public static bool CanWrite(string folder)
        {
            // Probes by really creating and deleting a file; any exception, including a folder
            // that cannot be created, answers false.
            try
            {
                // Creates the folder when missing, so a probe of a new folder leaves that folder
                // behind even when the write then fails.
                Directory.CreateDirectory(folder);
                var t = Path.Combine(folder, ".writetest");
                File.WriteAllText(t, "x");
                File.Delete(t);
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// A fresh client per call with a 30 s timeout; each caller disposes it with using.
        /// </summary>
        static HttpClient NewClient()
        {
            var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
            // GitHub refuses a client that sends no User-Agent.
            http.DefaultRequestHeaders.UserAgent.Add(
                new ProductInfoHeaderValue("ShackAssistant", ShackVersion.Current.TrimStart('v')));
            // Asks GitHub for its JSON media type.
            http.DefaultRequestHeaders.Accept.Add(
                new MediaTypeWithQualityHeaderValue("application/vnd.github+json"));
            return http;
        }

        /// <summary>What the developer has published, or null if there is
        /// nothing suitable. Network failure comes back as an exception - the
        /// caller says so, rather than pretending Hamlib is already current.</summary>
        public static async Task<HamlibRelease?> CheckLatestAsync(CancellationToken ct = default)
        {
            using var http = NewClient();

            // GetStringAsync throws on a non-success status or a timeout, so trouble reaching the
            // API comes back as an exception, never as null.
            var rel = JObject.Parse(await http.GetStringAsync(Api, ct));
            // Falls back to the release name, then to an empty string, which CleanVersion replaces
            // from the asset name.
            var tag = rel["tag_name"]?.Value<string>() ?? rel["name"]?.Value<string>() ?? "";
            // A missing or non-array assets field is treated as an empty list, which gives null.
            foreach (var a in rel["assets"] as JArray ?? new JArray())
            {
                var name = a["name"]?.Value<string>() ?? "";
                // Only assets named hamlib-w64-*.zip qualify; the first one that also has a
                // download URL wins.
                if (!name.StartsWith("hamlib-w64-", StringComparison.OrdinalIgnoreCase)) continue;
                if (!name.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)) continue;

                var url  = a["browser_download_url"]?.Value<string>() ?? "";
                // A missing size becomes 0, which DownloadAsync treats as unknown when the server
                // sends no length either.
                var size = a["size"]?.Value<long>() ?? 0;
                if (url.Length == 0) continue;

                return new HamlibRelease(CleanVersion(tag, name), name, url, size);
            }
            return null;
        }

        /// <summary>The version from the tag, with "Hamlib-" and a leading v
        /// removed. Falls back to the version in the asset name, and then to
        /// the raw tag.</summary>
        static string CleanVersion(string tag, string assetName)
        {
            // For example, the tag "Hamlib-4.6" becomes "4.6", and "v4.6.2" becomes "4.6.2".
            var t = tag.Replace("Hamlib-", "", StringComparison.OrdinalIgnoreCase)
                       .TrimStart('v', 'V').Trim();
            if (t.Length > 0 && char.IsDigit(t[0])) return t;

            // First dotted number in the asset name, e.g. hamlib-w64-4.6.2.zip gives 4.6.2; with
            // no match the raw tag comes back unchanged, and it may be empty.
            var m = Regex.Match(assetName, @"(\d+\.\d+(\.\d+)?)");
            return m.Success ? m.Groups[1].Value : tag;
        }

        /// <summary>Fetches the asset to the temp folder, reporting 0-100.</summary>
        public static async Task<string> DownloadAsync(HamlibRelease rel,
            IProgress<int>? progress = null, CancellationToken ct = default)
        {
            // The temp file is named after the asset, so downloading the same release twice
            // overwrites it.
            var tmp = Path.Combine(Path.GetTempPath(), rel.AssetName);
            using var http = NewClient();
            // ResponseHeadersRead returns once the headers arrive, so the body can be streamed in
            // chunks with progress instead of being buffered whole.
            using var resp = await http.GetAsync(rel.Url, HttpCompletionOption.ResponseHeadersRead, ct);
            resp.EnsureSuccessStatusCode();

            // Falls back to the size the release advertised; when both are unknown (0), no
            // progress is reported.
            var total = resp.Content.Headers.ContentLength ?? rel.SizeBytes;
            await using var src = await resp.Content.ReadAsStreamAsync(ct);
            await using var dst = File.Create(tmp);

            var buf  = new byte[81920];
            long done = 0;
            int  n;
            while ((n = await src.ReadAsync(buf, ct)) > 0)
            {
                await dst.WriteAsync(buf.AsMemory(0, n), ct);
                done += n;
                // Multiplying before dividing keeps small fractions from rounding to 0; e.g. 30 MB
                // done of 60 MB reports 50.
                if (total > 0) progress?.Report((int)(done * 100 / total));
            }
            return tmp;
        }

        /// <summary>Unpacks a Hamlib w64 release into the pending folder.
        /// Every dll under bin\ is staged, not just Dll.
        ///
        /// Returns how many files were staged. Throws InvalidOperationException
        /// if the zip does not look like one - the caller reports it, the
        /// current Hamlib stays untouched.</summary>
        public static int StagePending(string zipPath)
        {
            // The archive stays open until the method ends, after all extraction.
            using var zip = ZipFile.OpenRead(zipPath);

            // The 64-bit build is bin\ - the 32-bit one is bin32\.
            var bin = zip.Entries.Where(e =>
                  e.Name.EndsWith(".dll", StringComparison.OrdinalIgnoreCase)
               && e.FullName.Replace('\\', '/').Contains("/bin/", StringComparison.OrdinalIgnoreCase)).ToList();

            // No bin\ folder at all - maybe a flat package. Stage the dlls we
            // find.
            if (bin.Count == 0)
                bin = zip.Entries.Where(e => e.Name.EndsWith(".dll", StringComparison.OrdinalIgnoreCase)).ToList();

            // Searched only within the chosen list, so a zip whose bin folder holds other DLLs but
            // not this one is rejected even if it exists elsewhere in the zip.
            var liveDll = bin.FirstOrDefault(e =>
                e.Name.Equals(Dll, StringComparison.OrdinalIgnoreCase))
                ?? throw new InvalidOperationException(
                    "This zip does not contain " + Dll + " — is it a Hamlib Windows build?");
            // IsX64 works on a byte array, so the whole entry is read into memory first.
            using (var ms = new MemoryStream())
            {
                using (var s = liveDll.Open()) s.CopyTo(ms);
                if (!IsX64(ms.ToArray()))
                    throw new InvalidOperationException(
                        $"{Dll} in this zip is not a 64-bit build. " +
                        "ShackAssistant runs as a 64-bit process, so it needs the hamlib-w64 package.");
            }

            // The 64-bit check has already passed by now, so a rejected zip never touches an
            // existing stage.
            var dest = PendingFolder;
            // Wipes any earlier stage, update or rollback, so files from two builds never mix.
            if (Directory.Exists(dest)) Directory.Delete(dest, true);
            Directory.CreateDirectory(dest);

            // Entries are flattened to their file names; same-named DLLs in different folders
            // leave only the last one extracted.
            foreach (var e in bin)
                e.ExtractToFile(Path.Combine(dest, e.Name), overwrite: true);

            AppLogger.App.Info($"Hamlib update staged: {bin.Count} file(s) in {dest}");
            return bin.Count;
        }

        /// <summary>True when a PE image is an x64 binary. A file that is not
        /// a PE image at all answers false too - the caller is deciding
        /// whether to run it as 64-bit, so "I don't know" and "no" must agree.</summary>
        static bool IsX64(byte[] pe)
        {
            try
            {
                // Too short for a DOS header, or no MZ signature: not a PE image.
                if (pe.Length < 64 || pe[0] != 'M' || pe[1] != 'Z') return false;

                // Offset 0x3C of the DOS header holds the file position of the PE header.
                int off = BitConverter.ToInt32(pe, 0x3C);
                // The "PE" signature at off and the 2-byte machine field at off + 4 must both lie
                // inside the buffer.
                if (off <= 0 || off + 6 > pe.Length)            return false;
                if (pe[off] != 'P' || pe[off + 1] != 'E')       return false;

                // IMAGE_FILE_MACHINE_AMD64
                return BitConverter.ToUInt16(pe, off + 4) == 0x8664;
            }
            catch { return false; }
        }

        /// <summary>
        /// Moves a staged update into place. MUST run before anything of ours
        /// has loaded Hamlib - once the DLL is loaded it cannot be overwritten.
        /// Returns a message for the user, or null when nothing was staged.
        /// </summary>
        public static string? ApplyPending()
        {
            // Only the first folder with a complete stage is applied; a stage in the other folder
            // waits for a later start.
            foreach (var folder in CandidateFolders())
            {
                var pending = Path.Combine(folder, Pending);
                // A stage counts only when it holds libhamlib-4.dll; a pending folder without it
                // is left alone.
                if (!File.Exists(Path.Combine(pending, Dll))) continue;

                try
                {
                    // Local time to the second; the fixed-width stamp sorts as a plain string in
                    // date order.
                    var stamp  = DateTime.Now.ToString("yyyyMMdd_HHmmss");
                    var backup = Path.Combine(folder, BackupPrefix + stamp);
                    // Listed before any copying, so the count in the message is the number staged.
                    var pendingFiles = Directory.GetFiles(pending, "*.dll");

                    // With no live Hamlib here nothing is backed up, and the message below still
                    // names the stamp.
                    if (File.Exists(Path.Combine(folder, Dll)))
                    {
                        // The live DLLs are backed up so they can be restored.
                        Directory.CreateDirectory(backup);
                        // Every DLL in the folder is copied, not only Hamlib's, and copied rather
                        // than moved, so the live files stay in place if a copy fails.
                        foreach (var p in Directory.GetFiles(folder, "*.dll"))
                            File.Copy(p, Path.Combine(backup, Path.GetFileName(p)), true);
                    }

                    // Overwrites same-named DLLs only; a DLL the new build no longer ships stays
                    // in place.
                    foreach (var p in pendingFiles)
                        File.Copy(p, Path.Combine(folder, Path.GetFileName(p)), true);

                    // Reached only after every copy has succeeded; on an exception the stage
                    // survives and is tried again at the next start.
                    Directory.Delete(pending, true);
                    // Runs after this apply's backup exists, so that backup is one of the two
                    // kept.
                    PruneBackups(folder);

                    var msg = $"Hamlib updated: {pendingFiles.Length} file(s) into {folder} " +
                              $"(previous kept in {Path.GetFileName(backup)})";
                    AppLogger.App.Info(msg);
                    return msg;
                }
                catch (Exception ex)
                {
                    AppLogger.App.Exception("Hamlib update could not be applied", ex);
                    // Returns a message instead of throwing, so a failed apply does not stop
                    // startup.
                    return "Hamlib update could not be applied — see ShackAssistant.log";
                }
            }
            // No candidate folder held a complete stage.
            return null;
        }

        /// <summary>
        /// Where to look for a staged update on this start: the folder that
        /// is actually loaded first, then the fallback folder under local
        /// application data when it differs.
        /// </summary>
        static IEnumerable<string> CandidateFolders()
        {
            // Yielded whether or not the folder exists; callers check that themselves.
            yield return HamlibNative.HamlibFolder;
            var old = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                   "ShackAssistant", "hamlib");
            // Skipped when both are the same path, so one folder is never handled twice.
            if (!string.Equals(old, HamlibNative.HamlibFolder, StringComparison.OrdinalIgnoreCase))
                yield return old;
        }

        /// <summary>
        /// Keeps the two newest backups and deletes the rest.
        /// </summary>
        static void PruneBackups(string root)
        {
            try
            {
                // Names order by their stamp; Skip(2) keeps the two newest and deletes the rest.
                // Errors are swallowed, so a failed prune never fails the apply.
                foreach (var old in Directory.GetDirectories(root, BackupPrefix + "*")
                                             .OrderByDescending(d => d).Skip(2))
                    Directory.Delete(old, true);
            }
            catch { }
        }

        /// <summary>
        /// The newest backup that holds the Hamlib DLL, wherever it lives.
        /// </summary>
        public static string? LatestBackup()
        {
            // The newest backup in the first existing folder that holds the core DLL wins, with
            // the Hamlib folder checked first.
            foreach (var folder in CandidateFolders())
            {
                if (!Directory.Exists(folder)) continue;
                var back = Directory.GetDirectories(folder, BackupPrefix + "*")
                                    .OrderByDescending(d => d).FirstOrDefault();
                // Only the newest backup in each folder is checked; if it lacks the DLL, the next
                // folder is tried rather than an older backup.
                if (back != null && File.Exists(Path.Combine(back, Dll))) return back;
            }
            return null;
        }

        /// <summary>
        /// Stages the newest backup for the next start the same way an update
        /// goes in. Returns false when there is nothing to roll back to.
        /// </summary>
        public static bool RestorePrevious()
        {
            var back = LatestBackup();
            if (back == null) return false;

            // The backup's parent folder, so the rollback is staged where that backup was taken,
            // which may differ from TargetFolder.
            var root    = Path.GetDirectoryName(back)!;
            var pending = Path.Combine(root, Pending);
            // Replaces any staged update, so an update and a rollback are never staged together.
            if (Directory.Exists(pending)) Directory.Delete(pending, true);
            Directory.CreateDirectory(pending);
            // A backup holds every DLL that folder had, so all of them are staged back together.
            foreach (var p in Directory.GetFiles(back, "*.dll"))
                File.Copy(p, Path.Combine(pending, Path.GetFileName(p)), true);

            AppLogger.App.Info("Hamlib rollback staged from " + back);
            return true;
        }

        /// <summary>
        /// Removes only the stage under TargetFolder; errors are ignored, leaving the stage in
        /// place to be applied at the next start.
        /// </summary>
        public static void ClearPending()
        {
            try
            {
                if (Directory.Exists(PendingFolder))
                    Directory.Delete(PendingFolder, true);
            }
            catch { }
        }
    }
}
