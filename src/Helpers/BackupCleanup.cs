using System.Globalization;
using System.Text.RegularExpressions;

namespace ShackAssistant.Helpers;

/// <summary>Automatic deletion of time‑stamped automatic backups.
///
/// Two filename layouts end up in the backup folder: older builds wrote the stamp last
/// (behind the logbook name: LOGBOOK_20260715_143210.sak), newer ones write it
/// first (before the logbook name: 20260715_143210_LOGBOOK.sak). Both carry the same
/// yyyyMMdd_HHmmss stamp and are treated exactly like each other here.
///
/// The regex deliberately never matches the manually named backups (PreCabrilloBackup,
/// BeforeSigEntry etc. carry no stamp at all): those are never swept up.</summary>
public static class BackupCleanup
{
    // Extensions of stamped backups: the current logbook and database formats,
    // JSON, and the legacy .mbk of older stamped backups.
    private static readonly string Exts = string.Join("|",
        new[] { Branding.LogbookExtension, Branding.DatabaseExtension, "json", Branding.Legacy.LogbookExtension }
            .Select(e => e.TrimStart('.')));
    /// <summary>
    /// The stamp-first layout is tried first, so a name that has a stamp at both ends is grouped by
    /// its leading stamp.
    /// </summary>
    private static readonly Regex PrefixForm = new(@"^(\d{8}_\d{6})_(.+)\.(" + Exts + @")$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// The greedy (.+) backtracks until the stamp is the last 15 characters before the extension,
    /// so logbook names may contain underscores.
    /// </summary>
    private static readonly Regex SuffixForm = new(@"^(.+)_(\d{8}_\d{6})\.(" + Exts + @")$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    public const int FloorPerLogbook = 5;   // keep at most this many per logbook
    public const int KeepDays = 7;          // older than this: deleted (the newest always stays)

    // The shipped defaults used to be 10 / 30. When adopting a settings file,
    // the two old defaults are caught and swapped for the new ones, one by one;
    // any other value survives, edited or deliberately typed.
    internal const int OldFloorPerLogbook = 10;
    internal const int OldKeepDays = 30;

    /// <summary>
    /// Each value is swapped on its own. For example, stored (30, 12) becomes (7, 12), and stored
    /// (30, 10) becomes (7, 5).
    /// </summary>
    internal static (int Days, int PerLogbook) AdoptedDefaults(int storedDays, int storedPerLogbook)
        => (storedDays == OldKeepDays ? KeepDays : storedDays,
            storedPerLogbook == OldFloorPerLogbook ? FloorPerLogbook : storedPerLogbook);

    /// <summary>Deletes time-stamped backups in the backup folder: per logbook,
    /// the newest always stays; beyond it, only backups within the first
    /// floorPerLogbook that are also newer than keepDays are kept; everything
    /// else gets deleted. Returns (deleted, bytes).</summary>
    public static (int Deleted, long Bytes) Run(string folder, int keepDays, int floorPerLogbook = FloorPerLogbook, DateTime? now = null)
    {
        int deleted = 0; long bytes = 0;
        // A keepDays below 1 turns the cleanup off, and nothing is deleted.
        if (keepDays < 1 || string.IsNullOrEmpty(folder) || !Directory.Exists(folder)) return (0, 0);
        // A floor below 1 would not change the result anyway, because index 0 is always kept.
        floorPerLogbook = Math.Max(1, floorPerLogbook);
        // Stamps are parsed without a time zone and compared against local time. With keepDays 7,
        // anything stamped more than seven days before now is past the cutoff.
        var cutoff = (now ?? DateTime.Now).AddDays(-keepDays);

        // Grouping ignores case, and both layouts of the same logbook name fall into one group, so
        // each logbook is counted once.
        var groups = new Dictionary<string, List<(string Path, DateTime Stamp, long Len)>>(StringComparer.OrdinalIgnoreCase);
        foreach (var path in Directory.EnumerateFiles(folder))
        {
            string name = Path.GetFileName(path), logbook;
            var m = PrefixForm.Match(name);
            string stampText;
            if (m.Success) { stampText = m.Groups[1].Value; logbook = m.Groups[2].Value; }
            else
            {
                m = SuffixForm.Match(name);
                if (!m.Success) continue;
                logbook = m.Groups[1].Value; stampText = m.Groups[2].Value;
            }
            // An impossible stamp, such as month 13, fails to parse. Such files are skipped and
            // never deleted.
            if (!DateTime.TryParseExact(stampText, "yyyyMMdd_HHmmss",
                    null, DateTimeStyles.None, out var stamp)) continue;
            if (!groups.TryGetValue(logbook, out var list)) groups[logbook] = list = [];
            long len = 0;
            // If the size cannot be read, the file still takes part and adds 0 to the byte total.
            try { len = new FileInfo(path).Length; } catch { }
            list.Add((path, stamp, len));
        }

        foreach (var list in groups.Values)
        {
            list.Sort((a, b) => b.Stamp.CompareTo(a.Stamp));   // newest first
            for (int i = 0; i < list.Count; i++)
            {
                // Example with floor 5 and eight recent backups: indices 5 to 7 are deleted. A
                // backup at index 1 that is older than the cutoff is also deleted, because the
                // floor only caps how many are kept.
                if (i == 0 || (i < floorPerLogbook && list[i].Stamp >= cutoff)) continue;
                // A file that fails to delete is not counted in either total, and the loop carries
                // on.
                try { File.Delete(list[i].Path); deleted++; bytes += list[i].Len; } catch { }
            }
        }
        return (deleted, bytes);
    }
}
