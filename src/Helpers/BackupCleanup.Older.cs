namespace ShackAssistant.Helpers;

using System.Text.RegularExpressions;

/// <summary>
/// <para>Version-housekeeping for our own backup folder (<see cref="BackupFile.BackupDir"/>),
/// so it doesn't grow without bound. The newest backup of each logbook is always kept; any other
/// backup is kept only while it is among the newest <see cref="FloorPerLogbook"/> of its logbook
/// AND inside the <see cref="KeepDays"/> window.</para>
///
/// <para>Two backup-file name forms are classified:
/// PREFIX form <c>{yyyyMMdd_HHmmss}_{file-base}.{ext}</c> and SUFFIX form
/// <c>{base}_backup_{yyyyMMdd_HHmmss}.{ext}</c>.</para>
/// </summary>
public static class BackupCleanup
{
    /// <summary>How many of the newest backup files of <b>each</b> logbook may be kept. Not a user setting.</summary>
    public const int FloorPerLogbook = 5;

    /// <summary>Backups older than this many days are deleted (the newest backup of each logbook excepted).
    /// See <see cref="FloorPerLogbook"/>.</summary>
    public const int KeepDays = 7;

    // The earlier product defaults, migrated by AdoptedDefaults.
    internal const int OldFloorPerLogbook = 10;
    /// <summary>
    /// A user who deliberately chose 30 cannot be told apart from the untouched old default, so
    /// that choice is also migrated to 7.
    /// </summary>
    internal const int OldKeepDays = 30;

    /// <summary><b>One-time adoption of the product default on upgrade</b>:
    /// a stored value that EQUALS the OLD default is migrated to the NEW one; anything else is KEPT as the
    /// user's explicit choice.</summary>
    internal static (int Days, int PerLogbook) AdoptedDefaults(int storedDays, int storedPerLogbook)
        => (storedDays == OldKeepDays ? KeepDays : storedDays,
            storedPerLogbook == OldFloorPerLogbook ? FloorPerLogbook : storedPerLogbook);

    // Extensions that can be the logbook on disk (including the legacy ".mbk" — pre-rename data) and
    // the other backup kinds we write.
    private static readonly string Exts = string.Join("|",
        Branding.LogbookExtension.TrimStart('.'), Branding.DatabaseExtension.TrimStart('.'),
        "json", Branding.Legacy.LogbookExtension.TrimStart('.'));

    // PREFIX form: YYYYMMDD_HHMMSS_<file-base>.<ext>
    private static readonly Regex PrefixForm = new(
        @"^(\d{8}_\d{6})_(.+)\.(" + Exts + ")$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    // SUFFIX form: <base>_backup_YYYYMMDD_HHMMSS.<ext> (base keeps its own underscores intact — anchored
    // at the END so an underscore inside the callsign never moves the timestamp).
    private static readonly Regex SuffixForm = new(
        @"^(.+)_(\d{8}_\d{6})\.(" + Exts + ")$", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>Runs one cleanup pass over <paramref name="folder"/>. Only files recognized as ours are
    /// considered. Returns the count and bytes deleted.</summary>
    /// <remarks>Per logbook, the newest backup is never deleted; any other backup is deleted when it is
    /// OLDER than <paramref name="keepDays"/> OR not among the newest <paramref name="floorPerLogbook"/>.
    /// Every age decision takes an explicit <paramref name="now"/> when given.</remarks>
    public static (int Deleted, long Bytes) Run(string folder,
        int keepDays, int floorPerLogbook = FloorPerLogbook, DateTime? now = null)
    {
        int deleted = 0;
        long bytes = 0;
        // A zero or negative day count turns cleanup off entirely, as does a missing folder, so
        // nothing is deleted and (0, 0) is returned.
        if (keepDays < 1 || string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
            return (0, 0);
        // A floor below 1 acts as 1, which leaves only the newest backup of each logbook. With the
        // defaults, ranks 2 to 5 are kept only while inside the 7-day window, and rank 6 and later
        // are always deleted.
        floorPerLogbook = Math.Max(1, floorPerLogbook);
        // A stamp exactly at the cutoff is still inside the window because the test is >=. With
        // keepDays 7 at 10:00, the cutoff is 10:00 seven days earlier.
        var ageCutoff = (now ?? DateTime.Now).AddDays(-keepDays);

        // logbookName → its backups with their stamp DateTime, newest first.
        var groups = new Dictionary<string, List<(string Path, DateTime Stamp, long Bytes)>>(
            System.StringComparer.OrdinalIgnoreCase);
        foreach (string path in Directory.EnumerateFiles(folder))
        {
            string fileName = Path.GetFileName(path);
            string stamp, logbookName;
            // The prefix form is tried first, so a name that fits both forms is grouped by its
            // file base.
            var m = PrefixForm.Match(fileName);
            if (m.Success)
            {
                stamp = m.Groups[1].Value;
                logbookName = m.Groups[2].Value; // the FILE BASE
            }
            else
            {
                m = SuffixForm.Match(fileName);
                if (!m.Success) continue; // not one of our forms → not ours to judge
                // This key keeps the "_backup" part of the name, because the pattern only splits
                // off the trailing timestamp.
                logbookName = m.Groups[1].Value;
                stamp = m.Groups[2].Value;
            }
            // A name that fits a form but holds an impossible stamp, such as month 13, is skipped
            // and never deleted.
            if (!DateTime.TryParseExact(stamp, "yyyyMMdd_HHmmss", null,
                    System.Globalization.DateTimeStyles.None, out var when)) continue;
            // Keys compare case-insensitively, so names differing only in letter case share one
            // group and one floor.
            if (!groups.TryGetValue(logbookName, out var list)) groups[logbookName] = list = new();
            // An unreadable size counts as 0, so the reported bytes can be lower than what was
            // actually freed.
            long size = 0; try { size = new FileInfo(path).Length; } catch { } // a locked/vanished file must not stop the pass
            list.Add((path, when, size));
        }
        foreach (var list in groups.Values)
        {
            // Age comes from the stamp in the name, not from file times. The order among equal
            // stamps is not defined.
            list.Sort((a, b) => b.Stamp.CompareTo(a.Stamp)); // newest first
            for (int i = 0; i < list.Count; i++)
            {
                if (i == 0) continue; // the newest backup of a logbook is never deleted
                if (i < floorPerLogbook && list[i].Stamp >= ageCutoff) continue; // within the floor and inside the days window: spared
                // A delete that fails is not counted, and the file stays until a later pass.
                try { File.Delete(list[i].Path); deleted++; bytes += list[i].Bytes; } catch { }
            }
        }
        return (deleted, bytes);
    }
}
