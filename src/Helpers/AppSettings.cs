/*
 * Resolves where the program keeps its settings, reference data, logs and per-operator files, and
 * stores its settings as INI-style sections of key/value text. The static part picks folders,
 * probing Documents locations for write access with a fallback to local application data. It also
 * keeps the active operator in a static property shared by every instance and moves files from
 * older locations into that operator's folder. An instance creates the folders, copies shipped
 * data files, runs that migration and then loads the settings file into an in-memory map of
 * sections. Typed properties read and write that map through Get and Set with per-key defaults;
 * Set only changes memory, so callers must call Save, apart from the few methods that save on
 * their own.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Linq;

namespace ShackAssistant.Helpers;

/// <summary>
/// Static fields initialise in declaration order, and later ones such as OldWavFolder and
/// OldContestFolder are built from earlier ones. Every PickDocsFolder call creates its folder and
/// writes a probe file while the type initialises.
/// </summary>
public class AppSettings
{
   /// <summary>
   /// Roaming application-data base for the settings folder. It is not probed for write access; the
   /// constructor creates it implicitly when it creates SettingsFolder.
   /// </summary>
   public static readonly string AppDataBase = Path.Combine(
Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
"ShackAssistant");

    public static readonly string SettingsFolder = Path.Combine(
        AppDataBase, "settings");

    /// <summary>
    /// Machine-wide data folder. The constructor creates it and seeds cty.dat and the prefix table
    /// into it.
    /// </summary>
    public static readonly string DataFolder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "ShackAssistant", "data");

    public static readonly string HamlibFolder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "ShackAssistant", "hamlib");

    /// <summary>
    /// Read from the program's install folder, not from a user folder.
    /// </summary>
    public static readonly string FlagsFolder = Path.Combine(
        AppDomain.CurrentDomain.BaseDirectory,
        "data", "flags");

    /// <summary>
    /// Log folder under Documents, without the write-access fallback that PickDocsFolder gives the
    /// folders below.
    /// </summary>
    public static readonly string LogFolder = Path.Combine(
    Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
    "ShackAssistant", "logs");

    public static readonly string DefaultHistoryFolder = PickDocsFolder("history");

    public static readonly string DefaultCtdFolder = PickDocsFolder("CTD");

    /// <summary>
    /// Parent of every operator's folder. UserFolder combines it with a cleaned call sign, and
    /// KnownUsers lists its subfolders.
    /// </summary>
    public static readonly string UserFilesFolder = PickDocsFolder("UserFiles");

    /// <summary>The one folder exports go to, each kind in its own subfolder (see ExportFolders).</summary>
    public static readonly string ExportFolder = PickDocsFolder("Export");

    /// <summary>
    /// Name of the shared fallback operator folder. CleanUser maps blank input and any casing of
    /// this word to exactly this spelling.
    /// </summary>
    public const string DefaultUser = "Default";

    /// <summary>
    /// Static, so every AppSettings instance shares one active operator. It only ever holds a
    /// CleanUser result, which is why UserFolder uses it without cleaning it again.
    /// </summary>
    public static string ActiveUser { get; private set; } = DefaultUser;

    /// <summary>
    /// Section that holds the PTT mode and port behind the PttMode and PttPort properties, and the
    /// split_v2 flag.
    /// </summary>
    public const string PttDvkSection = "ptt";

    public static string CleanUser(string? call)
    {
        // Upper-casing with the invariant culture makes "x/y" and "X/Y" map to one folder.
        string c = (call ?? "").Trim().ToUpperInvariant();
        // Each character the file system rejects becomes a dash, so "x/y" becomes "X-Y".
        foreach (char bad in Path.GetInvalidFileNameChars()) c = c.Replace(bad, '-');
        // Leading and trailing spaces and dots are stripped, so "." and ".." end up empty and fall
        // back to Default. No input can therefore point UserFolder at UserFilesFolder or its
        // parent.
        c = c.Trim(' ', '.');
        // Null, empty, whitespace-only or punctuation-only input such as "--" has no letter or
        // digit, so it uses the Default folder.
        if (!c.Any(char.IsLetterOrDigit)) return DefaultUser;
        // Because c is already upper-case, "default" arrives as "DEFAULT" and is returned in the
        // constant's own spelling, so it keeps a single folder.
        return c.Equals(DefaultUser, StringComparison.OrdinalIgnoreCase) ? DefaultUser : c;
    }

    public static void UseOperator(string? call)
    {
        string c = CleanUser(call);
        // An unchanged operator returns early, so repeated calls neither create folders nor log
        // again.
        if (string.Equals(c, ActiveUser, StringComparison.Ordinal)) return;
        // ActiveUser changes even when EnsureUser then fails to create the folder, so later path
        // lookups still point into the new operator's folder.
        ActiveUser = c;
        EnsureUser(c);
        AppLogger.App.Info("UserFiles: de operator is nu " + c);
    }

    /// <summary>
    /// Null means the active operator. Any other value, including an empty string, goes through
    /// CleanUser, so "" yields the Default folder.
    /// </summary>
    public static string UserFolder(string? call = null)
        => Path.Combine(UserFilesFolder, call == null ? ActiveUser : CleanUser(call));

    public static string UserWavFolder(string? call = null) => Path.Combine(UserFolder(call), "wav");

    public static string UserMessagesFolder(string? call = null) => Path.Combine(UserFolder(call), "messages");

    public static string UserCwMacroFile(string? call = null) => Path.Combine(UserFolder(call), "cw_macros.json");

    public static string CwMacroFileToRead()
    {
        string mine = UserCwMacroFile();
        // The Default path is returned even when that file is missing too, so callers must still
        // handle a missing file.
        return File.Exists(mine) ? mine : UserCwMacroFile(DefaultUser);
    }

    /// <summary>
    /// Unlike CwMacroFileToRead this has no Default fallback; the path is always in the active
    /// operator's wav folder.
    /// </summary>
    public static string WavToRead(string name) => Path.Combine(UserWavFolder(), name);

    /// <summary>
    /// Returns false only when the operator folder itself cannot be created. Failures on the wav
    /// and messages subfolders are ignored.
    /// </summary>
    public static bool EnsureUser(string? call = null)
    {
        string f = UserFolder(call);
        if (!EnsureFolder(f)) return false;
        EnsureFolder(Path.Combine(f, "wav"));
        EnsureFolder(Path.Combine(f, "messages"));
        return true;
    }

    /// <summary>
    /// Lists operator folders by name, excluding Default in any casing, sorted case-insensitively.
    /// Any file-system error is logged and yields an empty list.
    /// </summary>
    public static List<string> KnownUsers()
    {
        try
        {
            if (!Directory.Exists(UserFilesFolder)) return new();
            // Folder names come back as they are on disk and are not passed through CleanUser.
            return Directory.GetDirectories(UserFilesFolder).Select(Path.GetFileName).Where(n => !string.IsNullOrWhiteSpace(n)
                && !n.Equals(DefaultUser, StringComparison.OrdinalIgnoreCase)).Select(n => n!).OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList();
        }
        catch (Exception ex)
        {
            AppLogger.App.Exception("UserFiles: could not list " + UserFilesFolder, ex);
            return new();
        }
    }

    /// <summary>
    /// Evaluated on every read, so it follows changes to ActiveUser.
    /// </summary>
    public static string DefaultWavFolder => UserWavFolder();

    /// <summary>
    /// Tries Documents\ShackAssistant\leaf, then the profile's own Documents folder, then local
    /// application data. It takes the first one where a probe file can be written.
    /// </summary>
    private static string PickDocsFolder(string leaf)
    {
        string mine = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "ShackAssistant", leaf);
        if (CanUseFolder(mine)) return mine;

        string profile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Documents", "ShackAssistant", leaf);
        // When MyDocuments already resolves to the profile's Documents folder, the same path is
        // not probed twice.
        if (!profile.Equals(mine, StringComparison.OrdinalIgnoreCase) && CanUseFolder(profile)) return profile;

        string last = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ShackAssistant", leaf);
        // The last candidate is returned even if its probe fails, so the result is never null but
        // may not be writable.
        CanUseFolder(last);
        return last;
    }

    /// <summary>
    /// Same probing as PickDocsFolder for the debug folder, but without the profile Documents step
    /// in between.
    /// </summary>
    private static string PickDebugFolder()
    {
        string mine = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "ShackAssistant", "debug");
        if (CanUseFolder(mine)) return mine;
        string last = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ShackAssistant", "debug");
        CanUseFolder(last);
        return last;
    }

    /// <summary>
    /// Returns true only when the folder exists afterwards. Any exception, such as a bad path or
    /// missing rights, yields false instead of propagating.
    /// </summary>
    public static bool EnsureFolder(string path)
    {
        try
        {
            Directory.CreateDirectory(path);
            return Directory.Exists(path);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// A folder that can be created may still refuse writes, so this also writes and deletes a
    /// small file.
    /// </summary>
    private static bool CanUseFolder(string folder)
    {
        try
        {
            Directory.CreateDirectory(folder);
            string probe = Path.Combine(folder, ".writetest");
            // If the write or the delete throws, the folder counts as unusable. When only the
            // delete failed, the probe file can remain.
            File.WriteAllText(probe, "x");
            File.Delete(probe);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// A wav folder beside UserFilesFolder under the same parent; MigrateUserFiles moves it into
    /// the active operator's folder.
    /// </summary>
    public static readonly string OldWavFolder = Path.Combine(Path.GetDirectoryName(UserFilesFolder) ?? "", "wav");
    public static readonly string DefaultReceivedFolder = PickDocsFolder("received");

    /// <summary>
    /// Both are built from the parent of DefaultCtdFolder, so they sit beside the CTD folder in
    /// whichever location PickDocsFolder chose.
    /// </summary>
    public static readonly string OldContestFolder = Path.Combine(Path.GetDirectoryName(DefaultCtdFolder) ?? "", "contest");
    public static readonly string OldUdcFolder = Path.Combine(Path.GetDirectoryName(DefaultCtdFolder) ?? "", "UDC");

    public static readonly string ConfigFile = Path.Combine(SettingsFolder, "ShackAssistant.ini");

    public static readonly string CtyDatFile = Path.Combine(DataFolder, "cty.dat");
    public static readonly string PrefixDxccFile = Path.Combine(DataFolder, "prefix_to_dxcc.json");
    public static readonly string SatelliteFile = Path.Combine(DataFolder, "satellites.txt");
    /// <summary>
    /// Resolved once during type initialisation, so a later change of the Documents location has no
    /// effect until restart.
    /// </summary>
    public static readonly string DebugFolder = PickDebugFolder();

    /// <summary>
    /// Moves files from older locations into the active operator's folder. MoveOnce never
    /// overwrites a destination, so running this on every start moves each old item at most once.
    /// </summary>
    private static void MigrateUserFiles()
    {
        // If the operator folder cannot be created, nothing is moved and the old files stay where
        // they are.
        if (!EnsureFolder(UserFolder())) return;
        MoveOnce(OldWavFolder, UserWavFolder());
        MoveOnce(Path.Combine(SettingsFolder, "messages"), UserMessagesFolder());
        MoveOnce(Path.Combine(SettingsFolder, "cw_macros.json"), UserCwMacroFile());
    }

    /// <summary>
    /// Moves a file or folder without overwriting anything already at the destination. Errors are
    /// logged, not thrown.
    /// </summary>
    public static void MoveOnce(string from, string to)
    {
        try
        {
            // A file moves only when the destination is free; otherwise the source stays and
            // nothing is logged.
            if (File.Exists(from))
            {
                if (!File.Exists(to)) File.Move(from, to);
                return;
            }
            if (!Directory.Exists(from)) return;
            // A missing destination folder lets the whole tree move in one step, subfolders
            // included.
            if (!Directory.Exists(to)) { Directory.Move(from, to); return; }
            int stayed = 0;
            // When both folders exist, only top-level files are merged; subfolders of from are
            // left in place.
            foreach (string f in Directory.GetFiles(from))
            {
                string dest = Path.Combine(to, Path.GetFileName(f));
                // Files already present at the destination, and files that fail to move, stay
                // behind and are counted.
                if (File.Exists(dest)) { stayed++; continue; }
                try { File.Move(f, dest); } catch { stayed++; }
            }
            // Any leftover keeps the source folder, so no file is lost. With two clashes the
            // warning reads "2 file(s) stayed behind".
            if (stayed > 0)
            {
                AppLogger.App.Warn($"UserFiles: {stayed} file(s) stayed behind in {from} — {to} already had them");
                return;
            }
            // The source is deleted only when it is fully empty, which also keeps it while it
            // still has subfolders. A failure here is ignored.
            try { if (!Directory.EnumerateFileSystemEntries(from).Any()) Directory.Delete(from); } catch { }
        }
        catch (Exception ex)
        {
            AppLogger.App.Exception("UserFiles: could not move " + from + " to " + to, ex);
        }
    }

    /// <summary>
    /// Maps section name to key to value, with both levels compared case-insensitively, so
    /// [General] and [general] share one dictionary.
    /// </summary>
    private readonly Dictionary<string, Dictionary<string, string>> _data = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// These station properties are plain fields, not entries in _data, so Save does not write them
    /// and Load does not restore them.
    /// </summary>
    public string StationCallsign { get; set; } = "";
    /// <summary>
    /// Backing field for StationOperator, whose setter also switches the static active operator.
    /// </summary>
    private string _stationOperator = "";
    public string StationLocator { get; set; } = "";
    public string StationLocation { get; set; } = "";
    public string StationSection { get; set; } = "";

    /// <summary>
    /// The order matters. Folders are created first so the seed copies and migration have somewhere
    /// to go, then the Default operator folder and the migration follow, and Load runs last.
    /// </summary>
    public AppSettings()
    {
        EnsureFolder(SettingsFolder);
        EnsureFolder(DataFolder);
        // A fresh install gets the cty.dat and prefix table shipped with the program, so DXCC
        // lookup works before the first download.
        foreach (string file in new[] { CtyDatFile, PrefixDxccFile })
        {
            // The shipped copy is looked up by the same file name in the program's own data
            // folder.
            string shipped = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", Path.GetFileName(file));
            // Copying only when the target is missing keeps any newer downloaded file. IO and
            // access errors are ignored, so a failed copy just means no seed file.
            try { if (!File.Exists(file) && File.Exists(shipped)) File.Copy(shipped, file); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
        EnsureFolder(LogFolder);
        EnsureFolder(DebugFolder);

        EnsureFolder(DefaultHistoryFolder);
        EnsureFolder(DefaultCtdFolder);
        EnsureFolder(DefaultReceivedFolder);
        // the old wav folder is moved inside
        // the user folder in the migration below.
        EnsureUser(DefaultUser);
        // The migration targets ActiveUser, which is Default unless UseOperator already ran in
        // this process.
        MigrateUserFiles();

        // Load replaces whatever is in memory with the file's contents.
        Load();
    }

    public void Load()
    {
        // Clearing first means keys deleted from the file do not survive a reload.
        _data.Clear();
        // We never leave the user with nothing: if the settings file is
        // empty or broken, read the previous good copy instead.
        string src = FileToRead(ConfigFile, PreviousConfigFile);
        // FileToRead returns the previous copy only when the main file lacks a section header and
        // the copy has one. The warning is wrapped in try, so a logging failure cannot stop the
        // load.
        if (src != ConfigFile)
        {
            try { AppLogger.App.Warn($"Settings: {ConfigFile} was empty or missing - read the previous copy {src} instead"); }
            catch { }
        }
        // With neither file present the settings stay empty, and every getter returns its default.
        if (!File.Exists(src)) return;
        string? current = null;
        foreach (string line in File.ReadAllLines(src))
        {
            string trimmed = line.Trim();
            // A header is any trimmed line in brackets. "[ hamlib_settings ]" names the section
            // hamlib_settings because the inner text is trimmed too; a repeated header merges into
            // the existing section.
            if (trimmed.StartsWith('[') && trimmed.EndsWith(']'))
            {
                current = trimmed[1..^1].Trim();
                if (!_data.ContainsKey(current))
                    _data[current] = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                continue;
            }
            // Lines before the first header, lines without '=', and lines starting with ';' are
            // skipped.
            if (current == null || !trimmed.Contains('=') || trimmed.StartsWith(';')) continue;
            // The split is at the first '=', so "a = b=c" stores key a with value "b=c". Both
            // sides are trimmed, which drops leading and trailing spaces of a value; a later
            // duplicate key overwrites the earlier one.
            int idx = trimmed.IndexOf('=');
            string k = trimmed[..idx].Trim();
            string v = trimmed[(idx + 1)..].Trim();
            _data[current][k] = v;
        }
    }

    /// <summary>
    /// Writes every section, empty ones included, as a header, "key = value" lines and a blank
    /// line, the format Load reads back.
    /// </summary>
    public void Save()
    {
        var lines = new List<string>();
        foreach (var (section, entries) in _data)
        {
            lines.Add($"[{section}]");
            foreach (var (k, v) in entries)
                lines.Add($"{k} = {v}");
            lines.Add("");
        }
        // Exceptions from writing the temporary file or from the final copy are not caught here
        // and reach the caller.
        WriteAtomic(ConfigFile, PreviousConfigFile, lines);
    }

    /// <summary>
    /// Backup that WriteAtomic refreshes before each save and that Load falls back to.
    /// </summary>
    public static string PreviousConfigFile => ConfigFile + ".previous";

    /// <summary>
    /// Prefers the main file when it has a section header, then the backup. If neither has one it
    /// returns the main file, which Load then treats as empty or missing.
    /// </summary>
    internal static string FileToRead(string file, string previous)
    {
        if (HasSections(file)) return file;
        return HasSections(previous) ? previous : file;
    }

    /// <summary>
    /// Writes to file.tmp first, so an interrupted write leaves the old file intact, and only then
    /// replaces the target.
    /// </summary>
    internal static void WriteAtomic(string file, string previous, IEnumerable<string> lines)
    {
        string tmp = file + ".tmp";
        // FileShare.None keeps others from opening the temporary file while it is written. The
        // encoding writes no byte-order mark.
        using (var stream = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
        using (var writer = new StreamWriter(stream, new UTF8Encoding(false)))
        {
            foreach (var line in lines) writer.WriteLine(line);
            writer.Flush();
            // Flush(true) also flushes the operating system's buffers to disk, so the rename below
            // exposes complete data.
            stream.Flush(true);
        }
        // The backup is refreshed only from a file that has a section header, so an empty or
        // damaged file never overwrites the last good copy. A failed copy is ignored.
        if (HasSections(file))
        {
            try { File.Copy(file, previous, true); } catch { }
        }
        try
        {
            // Move with overwrite replaces the target in one step. If it throws an IO or access
            // error, the copy-and-delete below is used instead, and an error there propagates.
            File.Move(tmp, file, true);
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            File.Copy(tmp, file, true);
            try { File.Delete(tmp); } catch { }
        }
    }

    /// <summary>
    /// True only for a non-empty, readable file with at least one bracketed line. Read errors count
    /// as false.
    /// </summary>
    internal static bool HasSections(string path)
    {
        try
        {
            if (!File.Exists(path) || new FileInfo(path).Length == 0) return false;
            foreach (var line in File.ReadLines(path))
            {
                string t = line.Trim();
                if (t.StartsWith('[') && t.EndsWith(']')) return true;
            }
        }
        catch { }
        return false;
    }

    /// <summary>
    /// A missing section or key returns defaultValue. A key that is present with an empty value
    /// returns the empty string, not the default.
    /// </summary>
    public string Get(string section, string key, string defaultValue = "")
        => _data.TryGetValue(section, out var s) && s.TryGetValue(key, out var v) ? v : defaultValue;

    public bool GetBool(string section, string key, bool defaultValue = false)
    {
        // The default is turned into "true" or "false", so a missing key gives back the default
        // through the check below.
        string raw = Get(section, key, defaultValue.ToString().ToLower());
        // Only these four spellings count as true. "TRUE", "on" or "Yes" read as false, even when
        // the default is true.
        return raw is "1" or "true" or "True" or "yes";
    }

    /// <summary>
    /// A missing key and text that does not parse as an int both give defaultValue.
    /// </summary>
    public int GetInt(string section, string key, int defaultValue = 0)
        => int.TryParse(Get(section, key, ""), out int v) ? v : defaultValue;

    /// <summary>
    /// Creates the section on first use. Changes stay in memory until Save.
    /// </summary>
    public void Set(string section, string key, string value)
    {
        if (!_data.ContainsKey(section))
            _data[section] = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        _data[section][key] = value;
    }

    /// <summary>
    /// Booleans are stored as "true" or "false", both of which GetBool accepts.
    /// </summary>
    public void Set(string section, string key, bool value) => Set(section, key, value ? "true" : "false");
    public void Set(string section, string key, int value) => Set(section, key, value.ToString());

    /// <summary>
    /// Returns the section's live key collection, so changing that section while enumerating the
    /// result throws. A missing section gives an empty array.
    /// </summary>
    public IEnumerable<string> GetSectionKeys(string section)
        => _data.TryGetValue(section, out var entries) ? entries.Keys : Array.Empty<string>();

    /// <summary>A stable, order-independent text of the named sections (for detecting unsaved changes).</summary>
    public string SectionFingerprint(params string[] sections)
    {
        // Each key becomes "section|key=value" plus a newline. For example, keys b=2 then a=1 in
        // section cw give "cw|a=1\ncw|b=2\n"; the sections keep the order they are passed in.
        var sb = new StringBuilder();
        foreach (var s in sections)
        {
            foreach (var k in GetSectionKeys(s).OrderBy(k => k, StringComparer.OrdinalIgnoreCase))
                sb.Append(s).Append('|').Append(k).Append('=').Append(Get(s, k, "")).Append('\n');
        }
        return sb.ToString();
    }

    public void RemoveSection(string section) => _data.Remove(section);

    public void RemoveKey(string section, string key)
    {
        if (_data.TryGetValue(section, out var entries))
            entries.Remove(key);
    }

    /// <summary>
    /// Stored trimmed; null becomes an empty string.
    /// </summary>
    public string Transmitter { get => Get("contest", "transmitter"); set => Set("contest", "transmitter", (value ?? "").Trim()); }

    /// <summary>
    /// Preset names are the keys of [rig_presets]. Each value is the pipe-separated text that
    /// ApplyPreset reads.
    /// </summary>
    public string[] GetPresetNames()
    {
        var keys = GetSectionKeys("rig_presets").ToArray();
        Array.Sort(keys, StringComparer.OrdinalIgnoreCase);
        return keys;
    }

    public string GetPresetRaw(string name) => Get("rig_presets", name);
    public void SetPresetRaw(string name, string value) => Set("rig_presets", name, value);
    public void DeletePreset(string name) => RemoveKey("rig_presets", name);
    public string LastPreset { get => Get("hamlib_settings", "last_preset"); set => Set("hamlib_settings", "last_preset", value); }

    /// <summary>
    /// The mode is one of "trv", "qo100" or "off", and the older trv_on flag is kept in step with
    /// it.
    /// </summary>
    public string TrvMode
    {
        get
        {
            string m = Get("hamlib_settings", "trv_mode").Trim().ToLowerInvariant();
            // A missing or unknown trv_mode falls back to the boolean trv_on, so files that have
            // only trv_on still read as trv or off.
            if (m == "trv" || m == "qo100" || m == "off") return m;
            return GetBool("hamlib_settings", "trv_on") ? "trv" : "off";
        }
        set
        {
            // Any value is stored lower-cased, even one the getter does not accept. Such a value
            // later reads as "off", because trv_on is written as false.
            string m = (value ?? "off").Trim().ToLowerInvariant();
            Set("hamlib_settings", "trv_mode", m);
            // trv_on is true only for "trv", so "qo100" leaves it false.
            Set("hamlib_settings", "trv_on", m == "trv");
        }
    }

    /// <summary>
    /// Parsed with the invariant culture and only a leading sign allowed, so "-100" parses while
    /// "1,000" or "1e3" gives 0.
    /// </summary>
    public long TrvIfStartHz { get => long.TryParse(Get("hamlib_settings", "trv_if_start_hz", "0"), System.Globalization.NumberStyles.AllowLeadingSign, System.Globalization.CultureInfo.InvariantCulture, out long v) ? v : 0L; set => Set("hamlib_settings", "trv_if_start_hz", value.ToString(System.Globalization.CultureInfo.InvariantCulture)); }
    /// <summary>
    /// Setting false moves any mode, qo100 included, to off.
    /// </summary>
    public bool TrvOn { get => TrvMode == "trv"; set => TrvMode = value ? "trv" : "off"; }
    public string TrvIfBand { get => Get("hamlib_settings", "trv_if_band", ""); set => Set("hamlib_settings", "trv_if_band", (value ?? "").Trim()); }
    public long TrvOffsetHz { get => long.TryParse(Get("hamlib_settings", "trv_offset_hz", "0"), System.Globalization.NumberStyles.AllowLeadingSign, System.Globalization.CultureInfo.InvariantCulture, out long v) ? v : 0L; set => Set("hamlib_settings", "trv_offset_hz", value.ToString(System.Globalization.CultureInfo.InvariantCulture)); }

    /// <summary>
    /// Copies a preset's fields into [hamlib_settings]. It needs at least ten fields and otherwise
    /// returns false without changing anything.
    /// </summary>
    public bool ApplyPreset(string name)
    {
        string raw = GetPresetRaw(name);
        if (string.IsNullOrEmpty(raw)) return false;
        var f = raw.Split('|');
        if (f.Length < 10) return false;
        Set("hamlib_settings", "rig_model", f[0]);
        Set("hamlib_settings", "rig_port", f[1]);
        Set("hamlib_settings", "rig_baud", f[2]);
        Set("hamlib_settings", "rig_data_bits", f[3]);
        Set("hamlib_settings", "rig_stop_bits", f[4]);
        Set("hamlib_settings", "rig_handshake", f[5]);
        Set("hamlib_settings", "rig_dtr", f[6]);
        Set("hamlib_settings", "rig_rts", f[7]);
        Set("hamlib_settings", "rig_host", f[8]);
        Set("hamlib_settings", "rig_net_port", f[9]);
        // The poll interval changes only when the preset has it. Every later field that is absent
        // resets its key to a default instead of keeping the current value.
        if (f.Length > 10) Set("hamlib_settings", "hamlib_poll_interval_ms", f[10]);
        // For example, a twelve-field preset with field 11 "true" sets trv_on true, trv_mode trv,
        // trv_offset_hz 0, rig_lan false and rig_lan_port 50001.
        Set("hamlib_settings", "trv_on", f.Length > 11 ? f[11] : "false");
        Set("hamlib_settings", "trv_if_band", f.Length > 12 ? f[12] : "");
        Set("hamlib_settings", "trv_offset_hz", f.Length > 13 ? f[13] : "0");
        // An empty or absent field 14 derives the mode from field 11, compared case-insensitively
        // here.
        Set("hamlib_settings", "trv_mode", f.Length > 14 && f[14].Length > 0 ? f[14] : (f.Length > 11 && f[11].Equals("true", StringComparison.OrdinalIgnoreCase) ? "trv" : "off"));
        Set("hamlib_settings", "trv_if_start_hz", f.Length > 15 ? f[15] : "0");
        Set("hamlib_settings", "rig_lan", f.Length > 16 ? f[16] : "false");
        Set("hamlib_settings", "rig_lan_host", f.Length > 17 ? f[17] : "");
        // Empty port, scope, retransmit, rx-on and tx-on fields fall back to their defaults
        // instead of being stored empty.
        Set("hamlib_settings", "rig_lan_port", f.Length > 18 && f[18].Length > 0 ? f[18] : "50001");
        Set("hamlib_settings", "rig_lan_user", f.Length > 19 ? f[19] : "");
        Set("hamlib_settings", "rig_lan_password", f.Length > 20 ? f[20] : "");
        Set("hamlib_settings", "rig_lan_civ_port", f.Length > 21 ? f[21] : "");
        Set("hamlib_settings", "rig_lan_audio_port", f.Length > 22 ? f[22] : "");
        Set("hamlib_settings", "rig_lan_audio_format", f.Length > 23 ? f[23] : "");
        Set("hamlib_settings", "rig_lan_scope", f.Length > 24 && f[24].Length > 0 ? f[24] : "true");
        Set("hamlib_settings", "rig_lan_tx_format", f.Length > 25 ? f[25] : "");
        Set("hamlib_settings", "rig_lan_rx_prebuffer", f.Length > 26 ? f[26] : "");
        Set("hamlib_settings", "rig_lan_tx_prebuffer", f.Length > 27 ? f[27] : "");
        Set("hamlib_settings", "rig_lan_retransmit", f.Length > 28 && f[28].Length > 0 ? f[28] : "true");
        Set("hamlib_settings", "rig_lan_rx_on", f.Length > 29 && f[29].Length > 0 ? f[29] : "true");
        Set("hamlib_settings", "rig_lan_tx_on", f.Length > 30 && f[30].Length > 0 ? f[30] : "true");
        // Nothing here saves, so the caller must call Save to keep the applied preset.
        LastPreset = name;
        return true;
    }

    /// <summary>
    /// Setting the operator also switches the static ActiveUser, and with it every user folder
    /// path.
    /// </summary>
    public string StationOperator
    {
        get => _stationOperator;
        set
        {
            // Stored trimmed. UseOperator receives the same text and cleans it further for the
            // folder name, so an empty operator switches to Default.
            _stationOperator = (value ?? "").Trim();
            UseOperator(_stationOperator);
        }
    }

    public string HamlibIp { get => Get("hamlib_settings", "hamlib_ip", "127.0.0.1"); set => Set("hamlib_settings", "hamlib_ip", value); }

    public int HamlibPort { get => GetInt("hamlib_settings", "hamlib_port", 4532); set => Set("hamlib_settings", "hamlib_port", value); }

    public bool HamlibEnabled { get => GetBool("hamlib_settings", "enable_radio", false); set => Set("hamlib_settings", "enable_radio", value); }

    public int RigModel { get => GetInt("hamlib_settings", "rig_model", 1); set => Set("hamlib_settings", "rig_model", value); }
    public string RigPort { get => Get("hamlib_settings", "rig_port", "COM1"); set => Set("hamlib_settings", "rig_port", value); }
    public int RigBaud { get => GetInt("hamlib_settings", "rig_baud", 9600); set => Set("hamlib_settings", "rig_baud", value); }

    /// <summary>
    /// Reads a section's mode key. Anything other than cat, rts or dtr in any casing, or a missing
    /// key, means None.
    /// </summary>
    public PttMode PttModeOf(string section)
        => Get(section, "mode", "none").Trim().ToLowerInvariant() switch
        {
            "cat" => PttMode.Cat,
            "rts" => PttMode.Rts,
            "dtr" => PttMode.Dtr,
            _ => PttMode.None
        };

    public void SetPttMode(string section, PttMode value)
        => Set(section, "mode", value switch
        {
            PttMode.Cat => "cat",
            PttMode.Rts => "rts",
            PttMode.Dtr => "dtr",
            _ => "none"
        });

    public string PttPortOf(string section) => Get(section, "port", "");

    public void SetPttPort(string section, string value) => Set(section, "port", value);

    public PttMode PttMode { get => PttModeOf(PttDvkSection); set => SetPttMode(PttDvkSection, value); }
    public string PttPort { get => PttPortOf(PttDvkSection); set => SetPttPort(PttDvkSection, value); }

    /// <summary>
    /// One-time split of the shared PTT settings into per-mode sections. It returns true when it
    /// changed something, and the caller must then Save.
    /// </summary>
    public bool AdoptPttSections()
    {
        // The split_v2 flag marks the split as done, so later calls change nothing.
        if (GetBool(PttDvkSection, "split_v2", false)) return false;
        foreach (string section in new[] { "ptt_cw", "ptt_rtty" })
        {
            // Both ptt_cw and ptt_rtty receive the shared mode and port, overwriting any values
            // already there.
            SetPttMode(section, PttModeOf(PttDvkSection));
            SetPttPort(section, PttPortOf(PttDvkSection));
        }
        // RTTY takes over the CW timing, using 120 ms and 300 ms when CW has no value.
        Set("rtty", "tx_delay_ms", GetInt("cw", "tx_delay_ms", 120));
        Set("rtty", "ptt_tail_ms", GetInt("cw", "ptt_tail_ms", 300));
        Set(PttDvkSection, "split_v2", true);
        return true;
    }

    public bool RigAutoConnect { get => GetBool("hamlib_settings", "rig_auto_connect", false); set => Set("hamlib_settings", "rig_auto_connect", value); }
    public bool SpotSetsMode { get => GetBool("hamlib_settings", "spot_sets_mode", true); set => Set("hamlib_settings", "spot_sets_mode", value); }
    public bool SpotDataAsPkt { get => GetBool("hamlib_settings", "spot_data_pktusb", true); set => Set("hamlib_settings", "spot_data_pktusb", value); }
    /// <summary>
    /// When rtty afsk is not set, key_output 0 means AFSK keying. An explicit afsk value always
    /// overrides it.
    /// </summary>
    public bool RttyKeysFsk => !GetBool("rtty", "afsk", GetInt("rtty", "key_output", 0) == 0);
    /// <summary>
    /// An explicit cw afsk key wins. Without one, AFSK is on when key_mode is CwAfsk in any casing.
    /// </summary>
    public bool CwKeysAfsk => GetBool("cw", "afsk", Get("cw", "key_mode").Trim().Equals("CwAfsk", StringComparison.OrdinalIgnoreCase));
    public bool AfskToneOffset { get => GetBool("hamlib_settings", "afsk_tone_offset", true); set => Set("hamlib_settings", "afsk_tone_offset", value); }
    public bool RttySpotIsMark { get => GetBool("rtty", "spot_is_mark", false); set => Set("rtty", "spot_is_mark", value); }

    /// <summary>
    /// Parsed with the invariant culture; zero, negative or unparsable text gives the fallback.
    /// </summary>
    private static double Hz(string s, double fallback)
        => double.TryParse(s, System.Globalization.NumberStyles.Float,
               System.Globalization.CultureInfo.InvariantCulture, out double v) && v > 0 ? v : fallback;
    public double CwCursorHz => Hz(Get("cw", "cursor_hz", ""), 700);
    public double RttyShiftHz => Hz(Get("rtty", "shift_hz", ""), 170);
    /// <summary>
    /// Without centre_hz the centre is the pitch plus half the shift. With no keys at all that is
    /// 2125 + 170 / 2 = 2210 Hz.
    /// </summary>
    public double RttyCentreHz => Hz(Get("rtty", "centre_hz", ""),
        Hz(Get("rtty", "cat_pitch_hz", ""), 2125) + RttyShiftHz / 2);
    public bool RttyAfskUsb
    {
        // Only PKTUSB in any casing counts as USB; the default PKTLSB and any other text read as
        // false.
        get => Get("rtty", "afsk_rig_mode", "PKTLSB").Trim().Equals("PKTUSB",
           StringComparison.OrdinalIgnoreCase);
        set => Set("rtty", "afsk_rig_mode", value ? "PKTUSB" : "PKTLSB");
    }

    public bool RigLan { get => GetBool("hamlib_settings", "rig_lan", false); set => Set("hamlib_settings", "rig_lan", value); }
    public string RigLanHost { get => Get("hamlib_settings", "rig_lan_host", ""); set => Set("hamlib_settings", "rig_lan_host", value); }
    public int RigLanPort
    {
        // Valid ports are 1 to 65535; any other value reads as 50001.
        get => int.TryParse(Get("hamlib_settings", "rig_lan_port", "50001"), out int v) && v > 0 && v < 65536 ? v : 50001;
        set => Set("hamlib_settings", "rig_lan_port", value.ToString());
    }

    public int RigLanCivPort
    {
        get => int.TryParse(Get("hamlib_settings", "rig_lan_civ_port", ""), out int v) && v > 0 && v < 65536 ? v : 0;
        // Zero or negative values are stored as an empty string, which reads back as 0.
        set => Set("hamlib_settings", "rig_lan_civ_port", value > 0 ? value.ToString() : "");
    }

    public string RigLanAudioFormat
    {
        // Returns the Key of the format that IcomLanAudioFormat.For resolves from the stored text,
        // not the stored text itself.
        get => Helpers.IcomLan.IcomLanAudioFormat.For(Get("hamlib_settings", "rig_lan_audio_format", "")).Key;
        set => Set("hamlib_settings", "rig_lan_audio_format", value);
    }

    public Helpers.IcomLan.IcomLanAudioSetup RigLanAudioSetup
    {
        get
        {
            // A prebuffer that parses is passed through IcomLanAudioSetup.Clamp. A missing or
            // unparsable one takes its value from IcomLanAudioSetup.Default.
            int ms(string key, int def) => int.TryParse(Get("hamlib_settings", key, ""), out int v)
                ? Helpers.IcomLan.IcomLanAudioSetup.Clamp(v) : def;
            // A missing key counts as on; only "false" in any casing switches a stream off.
            bool on(string key) => !Get("hamlib_settings", key, "true").Equals("false", StringComparison.OrdinalIgnoreCase);
            var rx = Helpers.IcomLan.IcomLanAudioFormat.For(Get("hamlib_settings", "rig_lan_audio_format", ""));
            string txKey = Get("hamlib_settings", "rig_lan_tx_format", "");
            // Without a stored transmit format, one is built from the receive format's rate with
            // IcomLanAudioFormat.Of.
            var tx = txKey.Length > 0
                ? Helpers.IcomLan.IcomLanAudioFormat.For(txKey)
                : Helpers.IcomLan.IcomLanAudioFormat.Of(rx.Rate, 4);
            var d = Helpers.IcomLan.IcomLanAudioSetup.Default;
            return new Helpers.IcomLan.IcomLanAudioSetup(
                on("rig_lan_rx_on"), rx, ms("rig_lan_rx_prebuffer", d.RxPrebufferMs),
                on("rig_lan_tx_on"), tx, ms("rig_lan_tx_prebuffer", d.TxPrebufferMs),
                on("rig_lan_retransmit"));
        }
        set
        {
            // The setter always stores an explicit transmit key, so the derived transmit format
            // above applies only until this setter runs.
            Set("hamlib_settings", "rig_lan_audio_format", value.Rx.Key);
            Set("hamlib_settings", "rig_lan_tx_format", value.Tx.Key);
            Set("hamlib_settings", "rig_lan_rx_prebuffer", value.RxPrebufferMs.ToString());
            Set("hamlib_settings", "rig_lan_tx_prebuffer", value.TxPrebufferMs.ToString());
            Set("hamlib_settings", "rig_lan_retransmit", value.Retransmit ? "true" : "false");
            Set("hamlib_settings", "rig_lan_rx_on", value.RxOn ? "true" : "false");
            Set("hamlib_settings", "rig_lan_tx_on", value.TxOn ? "true" : "false");
        }
    }

    /// <summary>
    /// A missing key, or any value other than "false", means on.
    /// </summary>
    public bool RigLanScope { get => !Get("hamlib_settings", "rig_lan_scope", "true").Equals("false", StringComparison.OrdinalIgnoreCase); set => Set("hamlib_settings", "rig_lan_scope", value ? "true" : "false"); }
    public int RigLanAudioPort
    {
        // Same rule as RigLanCivPort: 1 to 65535, otherwise 0, with 0 stored as empty.
        get => int.TryParse(Get("hamlib_settings", "rig_lan_audio_port", ""), out int v) && v > 0 && v < 65536 ? v : 0;
        set => Set("hamlib_settings", "rig_lan_audio_port", value > 0 ? value.ToString() : "");
    }

    public string RigLanUser { get => Get("hamlib_settings", "rig_lan_user", ""); set => Set("hamlib_settings", "rig_lan_user", value); }
    public string RigLanPassword { get => Get("hamlib_settings", "rig_lan_password", ""); set => Set("hamlib_settings", "rig_lan_password", value); }

    public string RigHost { get => Get("hamlib_settings", "rig_host", "localhost"); set => Set("hamlib_settings", "rig_host", value); }
    public int RigNetPort { get => GetInt("hamlib_settings", "rig_net_port", 4532); set => Set("hamlib_settings", "rig_net_port", value); }
    /// <summary>
    /// These three default to the text of DefaultUser when the key is missing.
    /// </summary>
    public string RigDataBits { get => Get("hamlib_settings", "rig_data_bits", DefaultUser); set => Set("hamlib_settings", "rig_data_bits", value); }
    public string RigStopBits { get => Get("hamlib_settings", "rig_stop_bits", DefaultUser); set => Set("hamlib_settings", "rig_stop_bits", value); }
    public string RigHandshake { get => Get("hamlib_settings", "rig_handshake", DefaultUser); set => Set("hamlib_settings", "rig_handshake", value); }
    public string RigDtr { get => Get("hamlib_settings", "rig_dtr", "Low"); set => Set("hamlib_settings", "rig_dtr", value); }
    public string RigRts { get => Get("hamlib_settings", "rig_rts", "Low"); set => Set("hamlib_settings", "rig_rts", value); }
    public int HamlibPollInterval { get => GetInt("hamlib_settings", "hamlib_poll_interval_ms", 100); set => Set("hamlib_settings", "hamlib_poll_interval_ms", value); }

    public bool UdpStatusEnabled { get => GetBool("udp_status", "enabled", false); set => Set("udp_status", "enabled", value); }

    public string UdpStatusDestinationsRaw { get => Get("udp_status", "destinations", ""); set => Set("udp_status", "destinations", value); }

    /// <summary>
    /// One UDP status target. Enabled lets a target stay in the list without being sent to.
    /// </summary>
    public sealed record UdpDestination(string Name, string Ip, int Port, bool Enabled);

    /// <summary>
    /// Reads the list in the current "enabled|name|ip|port;..." form. When the raw text has no '|',
    /// it reads one of two older forms instead.
    /// </summary>
    public List<UdpDestination> GetUdpDestinationList()
    {
        string raw = UdpStatusDestinationsRaw;
        var list = new List<UdpDestination>();
        // Any '|' in the raw text selects the current format, even if none of its entries turns
        // out valid.
        if (!string.IsNullOrWhiteSpace(raw) && raw.Contains('|'))
        {
            foreach (var part in raw.Split(';', StringSplitOptions.RemoveEmptyEntries))
            {
                var f = part.Split('|');
                // Entries with fewer than four fields, an empty IP or a port outside 1 to 65535
                // are dropped, and extra fields are ignored. For example, "1|A|h1|2333;0||h2|9000"
                // gives A enabled and an unnamed, disabled h2.
                if (f.Length < 4) continue;
                bool Enabled = f[0].Trim() is "1" or "true" or "True" or "yes";
                string Name = f[1].Trim();
                string Ip = f[2].Trim();
                if (Ip.Length == 0) continue;
                if (int.TryParse(f[3].Trim(), out int p) && p > 0 && p <= 65535)
                    list.Add(new UdpDestination(Name, Ip, p, Enabled));
            }
            return list;
        }
        // migration from the old comma list (no names, all enabled)
        var legacy = string.IsNullOrWhiteSpace(raw) ? LegacySingleDestination() : ParseUdpDestinations(raw);
        // Old entries get numbered names ("Destination 1", "Destination 2", ...) and are all
        // enabled. An empty raw value reads the older single ip and port keys instead.
        int n = 1;
        foreach (var (Ip, Port) in legacy)
            list.Add(new UdpDestination($"Destination {n++}", Ip, Port, true));
        return list;
    }

    /// <summary>
    /// Removes the two separators used by the stored list, so a name cannot split an entry.
    /// </summary>
    internal static string StripSeparators(string? s) => (s ?? "").Replace("|", "").Replace(";", "").Trim();

    /// <summary>
    /// Only names are stripped; IPs are trimmed and ports written as numbers. An empty list stores
    /// an empty string, which GetUdpDestinationList then reads through LegacySingleDestination.
    /// </summary>
    public void SetUdpDestinationList(IEnumerable<UdpDestination> list)
        => UdpStatusDestinationsRaw = string.Join(";", list.Select(d => $"{(d.Enabled ? "1" : "0")}|{StripSeparators(d.Name)}|{d.Ip.Trim()}|{d.Port}"));

    /// <summary>
    /// Yields one destination only when the old ip is set and the port is positive; otherwise none.
    /// </summary>
    private List<(string Ip, int Port)> LegacySingleDestination()
    {
        string ip = Get("udp_status", "ip", "");
        int port = GetInt("udp_status", "port", 0);
        if (string.IsNullOrWhiteSpace(ip) || port <= 0)
            return new List<(string, int)>();
        return new List<(string, int)> { (ip.Trim(), port) };
    }

    public List<(string Ip, int Port)> GetUdpDestinations()
        => GetUdpDestinationList().Where(d => d.Enabled).Select(d => (d.Ip, d.Port)).ToList();

    /// <summary>
    /// Parses the older "host:port" list, separated by commas, semicolons or line breaks.
    /// </summary>
    public static List<(string Ip, int Port)> ParseUdpDestinations(string raw)
    {
        var list = new List<(string, int)>();
        if (string.IsNullOrWhiteSpace(raw))
            return list;

        foreach (var item in raw.Split(new[] { ',', ';', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
        {
            string entry = item.Trim();
            if (entry.Length == 0)
                continue;

            // Splitting at the last colon means "::1:2237" gives host "::1" and port 2237. Entries
            // whose colon comes first or last are skipped.
            int sep = entry.LastIndexOf(':');
            if (sep <= 0 || sep >= entry.Length - 1)
                continue;

            string ip = entry[..sep].Trim();
            if (!int.TryParse(entry[(sep + 1)..].Trim(), out int port))
                continue;
            // Ports outside 1 to 65535 and empty hosts are skipped, so "h1:2237,bad,h2:0" yields
            // only h1 at 2237.
            if (port <= 0 || port > 65535 || ip.Length == 0)
                continue;
            list.Add((ip, port));
        }

        return list;
    }

    public int UdpStatusInterval { get => GetInt("udp_status", "interval_seconds", 1); set => Set("udp_status", "interval_seconds", value); }

    /// <summary>One WSJT-X the program can listen to: a name and its UDP Server port.</summary>
    public sealed record WsjtxInstance(string Name, int Port)
    {
        /// <summary>
        /// Display text, for example "Default (2237)".
        /// </summary>
        public override string ToString() => $"{Name} ({Port})";
    }

    public bool WsjtxFollow { get => GetBool("wsjtx", "follow", false); set => Set("wsjtx", "follow", value); }
    public bool WsjtxLogQrz { get => GetBool("wsjtx", "log_qrz", false); set => Set("wsjtx", "log_qrz", value); }
    public int WsjtxFollowPort { get => GetInt("wsjtx", "follow_port", 2237); set => Set("wsjtx", "follow_port", value); }

    /// <summary>
    /// Stored as "name|port;name|port". WSJT-X's own default port 2237 is always in the list, first
    /// when it had to be added.
    /// </summary>
    public List<WsjtxInstance> WsjtxInstances
    {
        // Splits each entry at its last '|' and keeps ports 1 to 65535. An entry whose port is
        // already listed is dropped, so the first of two entries with one port wins.
        get
        {
            var list = new List<WsjtxInstance>();
            foreach (var part in Get("wsjtx", "instances").Split(';', StringSplitOptions.RemoveEmptyEntries))
            {
                int bar = part.LastIndexOf('|');
                if (bar > 0 && int.TryParse(part[(bar + 1)..].Trim(), out int port) && port is > 0 and < 65536
                    && !list.Any(i => i.Port == port))
                    list.Add(new WsjtxInstance(part[..bar].Trim(), port));
            }
            // For example, stored "Rig2|2238" reads as Default (2237) followed by Rig2 (2238).
            if (!list.Any(i => i.Port == 2237)) list.Insert(0, new WsjtxInstance("Default", 2237));
            return list;
        }
        // The setter writes the list as given, duplicates included; duplicate ports are removed
        // only when reading.
        set => Set("wsjtx", "instances", string.Join(";", value.Select(i => $"{StripSeparators(i.Name)}|{i.Port}")));
    }

    // Yaesu SCU-LAN10: per-channel ports (0 = the control port + channel) and the audio buffers.
    public int ScuCatPort { get => GetInt("hamlib_settings", "scu_cat_port", 0); set => Set("hamlib_settings", "scu_cat_port", value); }
    public int ScuAudioPort { get => GetInt("hamlib_settings", "scu_audio_port", 0); set => Set("hamlib_settings", "scu_audio_port", value); }
    public int ScuScopePort { get => GetInt("hamlib_settings", "scu_scope_port", 0); set => Set("hamlib_settings", "scu_scope_port", value); }
    public YaesuLan.ScuAudioFormat ScuAudioFormat
    {
        // Enum.TryParse here is case-sensitive. A missing or unrecognised value gives Pcm16k.
        get => Enum.TryParse(Get("hamlib_settings", "scu_audio_format"), out YaesuLan.ScuAudioFormat f) ? f : YaesuLan.ScuAudioFormat.Pcm16k;
        set => Set("hamlib_settings", "scu_audio_format", value.ToString());
    }
    public int ScuSendBufferMs { get => GetInt("hamlib_settings", "scu_send_buffer_ms", 200); set => Set("hamlib_settings", "scu_send_buffer_ms", value); }
    public int ScuReceiveBufferMs { get => GetInt("hamlib_settings", "scu_receive_buffer_ms", 100); set => Set("hamlib_settings", "scu_receive_buffer_ms", value); }

    // rigctld server (compatibility)
    public bool RigctldServerEnabled { get => GetBool("rigctld_server", "enabled", false); set => Set("rigctld_server", "enabled", value); }
    public int RigctldServerPort { get => GetInt("rigctld_server", "port", 4532); set => Set("rigctld_server", "port", value); }
    public bool RigctldTraceEnabled { get => GetBool("rigctld_server", "trace", false); set => Set("rigctld_server", "trace", value); }

    public string QrzUsername { get => Get("QRZ", "username"); set => Set("QRZ", "username", value); }
    public string QrzPassword { get => Get("QRZ", "password"); set => Set("QRZ", "password", value); }

    public bool AutoQueue { get => GetBool("qsl_handling", "auto_queue", false); set => Set("qsl_handling", "auto_queue", value); }
    public bool AutoQueueManual { get => GetBool("qsl_handling", "auto_queue_manual", true); set => Set("qsl_handling", "auto_queue_manual", value); }
    public bool AutoQueueCw { get => GetBool("qsl_handling", "auto_queue_cw", true); set => Set("qsl_handling", "auto_queue_cw", value); }
    public bool AutoQueueUdp { get => GetBool("qsl_handling", "auto_queue_udp", true); set => Set("qsl_handling", "auto_queue_udp", value); }
    public bool AutoQueueAdif { get => GetBool("qsl_handling", "auto_queue_adif", false); set => Set("qsl_handling", "auto_queue_adif", value); }
    public bool AutoQueueContests { get => GetBool("qsl_handling", "auto_queue_contests", false); set => Set("qsl_handling", "auto_queue_contests", value); }
    public bool UseQrzLookup { get => GetBool("QRZ", "use_qrz_lookup", false); set => Set("QRZ", "use_qrz_lookup", value); }
    public bool QrzFillStation { get => GetBool("QRZ", "fill_station", false); set => Set("QRZ", "fill_station", value); }
    public bool RefListsAuto { get => GetBool("reference_lists", "auto_update", false); set => Set("reference_lists", "auto_update", value); }
    public string UpdateSkipVersion { get => Get("General", "update_skip_version"); set => Set("General", "update_skip_version", value); }

    public string TqslPath { get => Get("lotw", "tqsl_path"); set => Set("lotw", "tqsl_path", value); }
    public string LotwUsername { get => Get("lotw", "username"); set => Set("lotw", "username", value); }

    public string NetworkHost { get => Get("network", "host"); set => Set("network", "host", value); }
    public int NetworkPort { get => GetInt("network", "port", 3306); set => Set("network", "port", value); }
    public string NetworkUser { get => Get("network", "user"); set => Set("network", "user", value); }
    public string NetworkPassword { get => Get("network", "password"); set => Set("network", "password", value); }
    public string ActiveServerName { get => Get("network", "active"); set => Set("network", "active", value); }

    public string LotwPassword { get => Get("lotw", "password"); set => Set("lotw", "password", value); }
    public string LotwLastChecked { get => Get("lotw", "last_checked"); set => Set("lotw", "last_checked", value); }

    public string LastLogbookPath { get => Get("General", "last_loaded_logbook"); set => Set("General", "last_loaded_logbook", value); }
    public bool ReloadLastLogbook { get => GetBool("General", "reload_last_logbook", true); set => Set("General", "reload_last_logbook", value); }
    public string Theme { get => Get("General", "theme", "light"); set => Set("General", "theme", value); }
    public bool ShowSplash { get => GetBool("General", "show_splash", true); set => Set("General", "show_splash", value); }
    public bool CheckUpdates { get => GetBool("General", "check_updates", true); set => Set("General", "check_updates", value); }
    public bool AutoStartDxCluster { get => GetBool("General", "auto_start_dxcluster", false); set => Set("General", "auto_start_dxcluster", value); }
    public bool AutoStartLogbook { get => GetBool("General", "auto_start_logbook", false); set => Set("General", "auto_start_logbook", value); }
    public bool AutoStartKeyMaster { get => GetBool("General", "auto_start_key_master", false); set => Set("General", "auto_start_key_master", value); }

    // callsign history lives in user documents (portable app folder may be read-only)
    public string CallHistoryFolder => DefaultHistoryFolder;
    /// <summary>
    /// These folder properties are paths fixed at start-up, not stored settings; only BackupFolder
    /// below comes from the file.
    /// </summary>
    public string CtdFolder => DefaultCtdFolder;

    public string WavFolder => DefaultWavFolder;
    public string ReceivedFolder => DefaultReceivedFolder;
    /// <summary>
    /// The default backup folder sits under Documents, without the write-access probe used for the
    /// other Documents folders.
    /// </summary>
    public string BackupFolder { get => Get("General", "backup_folder", Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "ShackAssistant", "backup")); set => Set("General", "backup_folder", value); }
    public bool BackupAutoClean { get => GetBool("General", "backup_auto_clean", true); set => Set("General", "backup_auto_clean", value); }
    public int BackupKeepDays { get => GetInt("General", "backup_keep_days", 7); set => Set("General", "backup_keep_days", value); }
    public int BackupKeepPerLogbook { get => GetInt("General", "backup_keep_per_logbook", 5); set => Set("General", "backup_keep_per_logbook", value); }

    /// <summary>
    /// One-time update of the backup retention values, guarded by backup_defaults_v2.
    /// </summary>
    public void MigrateBackupDefaults()
    {
        if (GetBool("General", "backup_defaults_v2", false)) return;

        // The current values, or 7 and 5 when unset, go through BackupCleanup.AdoptedDefaults, and
        // its results are stored.
        var (days, perLb) = BackupCleanup.AdoptedDefaults(
            GetInt("General", "backup_keep_days", 7),
            GetInt("General", "backup_keep_per_logbook", 5));
        BackupKeepDays = days;
        BackupKeepPerLogbook = perLb;
        Set("General", "backup_defaults_v2", true);
        // Unlike most setters this saves at once, so the flag and new values persist even if the
        // caller never saves.
        Save();
    }

    public bool EventPeriodEnabled { get => GetBool("event_period", "enabled", false); set => Set("event_period", "enabled", value); }
    /// <summary>
    /// Without a stored date, each read returns the current UTC date as yyyy-MM-dd, so this default
    /// moves with the clock.
    /// </summary>
    public string EventPeriodStart { get => Get("event_period", "start", DateTime.UtcNow.ToString("yyyy-MM-dd")); set => Set("event_period", "start", value); }
    public string EventPeriodEnd { get => Get("event_period", "end", DateTime.UtcNow.ToString("yyyy-MM-dd")); set => Set("event_period", "end", value); }

    // Window bounds together with the DPI they were saved at. System.Drawing
    // form sizes are device pixels, so a window moved to a bigger monitor grows
    // on every restart.
    public void SaveWindowBounds(string name, System.Drawing.Rectangle bounds, int dpi)
    {
        // Each window gets five keys in [Windows], built from its name plus _x, _y, _width,
        // _height and _dpi.
        Set("Windows", name + "_x", bounds.X);
        Set("Windows", name + "_y", bounds.Y);
        Set("Windows", name + "_width", bounds.Width);
        Set("Windows", name + "_height", bounds.Height);
        Set("Windows", name + "_dpi", dpi);
        // Saves immediately, which also writes every other pending change.
        Save();
    }

    /// <summary>
    /// Returns the stored rectangle in device pixels together with its DPI, or null when the record
    /// is incomplete or off every screen.
    /// </summary>
    public (System.Drawing.Rectangle Bounds, int Dpi)? LoadWindowBounds(string name)
    {
        int dpi = GetInt("Windows", name + "_dpi", 0);
        if (dpi == 0) return null;   // saved by an older build: will come back wrong-sized
        int x = GetInt("Windows", name + "_x", -1), y = GetInt("Windows", name + "_y", -1);
        int w = GetInt("Windows", name + "_width", -1), h = GetInt("Windows", name + "_height", -1);
        // A missing x, or a width or height that is not positive, gives null.
        if (x == -1 || w <= 0 || h <= 0) return null;

        // Only the title bar has to stay reachable.
        var titleCenter = new System.Drawing.Point(x + w / 2, y + 10);
        // The point tested is the horizontal centre, 10 px below the top edge. With x 100, y 50
        // and width 800 it is (500, 60), and that point must lie in some screen's working area.
        if (!System.Windows.Forms.Screen.AllScreens.Any(s => s.WorkingArea.Contains(titleCenter))) return null;

        // The bounds are returned unscaled, and combining them with the returned DPI is left to
        // the caller.
        return (new System.Drawing.Rectangle(x, y, w, h), dpi);
    }
}
