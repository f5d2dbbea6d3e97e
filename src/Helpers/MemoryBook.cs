using System.Globalization;
using Newtonsoft.Json;

namespace ShackAssistant.Helpers;

/// <summary>One memory: a named frequency and mode, in a group ("" for none).</summary>
public sealed class MemoryEntry
{
    public string Name { get; set; } = "";
    public string Group { get; set; } = "";
    public long Hz { get; set; }
    /// <summary>The mode the radio is put in; empty keeps the radio's own.</summary>
    public string Mode { get; set; } = "";
    public string Note { get; set; } = "";

    public MemoryEntry Clone() => (MemoryEntry)MemberwiseClone();

    /// <summary>The name, or the frequency where there is none.</summary>
    [JsonIgnore]
    public string Shown => Name.Length > 0 ? Name : MemoryBook.FormatMHz(Hz) + " MHz";
}

/// <summary>
/// The Memory Manager's memories and their groups, kept in memories.json in the settings folder.
/// A file that cannot be read is put aside, named in <see cref="Problem"/>, and the book starts empty.
/// </summary>
public sealed class MemoryBook
{
    public List<MemoryEntry> Entries { get; set; } = [];
    public List<string> Groups { get; set; } = [];

    /// <summary>Where an unreadable file was put aside; null when the file read well.</summary>
    [JsonIgnore]
    public string? Problem { get; private set; }

    private string _file = "";

    public static string DefaultFile => Path.Combine(AppSettings.SettingsFolder, "memories.json");

    public static MemoryBook Load(string? file = null)
    {
        file ??= DefaultFile;
        MemoryBook book;
        string? problem = null;
        try
        {
            book = File.Exists(file) ? JsonConvert.DeserializeObject<MemoryBook>(File.ReadAllText(file)) ?? new() : new();
        }
        catch (Exception ex)
        {
            problem = file + ".bad";
            AppLogger.App.Warn($"Memories: {file} could not be read ({ex.Message}) - put aside as {problem}");
            try { File.Copy(file, problem, true); File.Delete(file); } catch { }
            book = new();
        }
        book.Entries ??= [];
        book.Groups ??= [];
        book.Entries.RemoveAll(e => e == null);
        foreach (var e in book.Entries)
        {
            e.Name ??= ""; e.Group ??= ""; e.Mode ??= ""; e.Note ??= "";
            if (e.Group.Length > 0) book.AddGroup(e.Group);
        }
        book._file = file;
        book.Problem = problem;
        return book;
    }

    public void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_file))!);
        File.WriteAllText(_file, JsonConvert.SerializeObject(this, Formatting.Indented));
    }

    /// <summary>How many memories are in the group; "" counts those without one.</summary>
    public int Count(string group) => Entries.Count(e => e.Group.Equals(group, StringComparison.OrdinalIgnoreCase));

    private bool HasGroup(string name) => Groups.Any(g => g.Equals(name, StringComparison.OrdinalIgnoreCase));

    /// <summary>False when there is a group of that name already.</summary>
    public bool AddGroup(string name)
    {
        name = name.Trim();
        if (name.Length == 0 || HasGroup(name)) return false;
        Groups.Add(name);
        return true;
    }

    /// <summary>Renames the group and moves its memories along; false when the new name is taken.</summary>
    public bool RenameGroup(string from, string to)
    {
        to = to.Trim();
        if (to.Length == 0 || (!to.Equals(from, StringComparison.OrdinalIgnoreCase) && HasGroup(to))) return false;
        int i = Groups.FindIndex(g => g.Equals(from, StringComparison.OrdinalIgnoreCase));
        if (i >= 0) Groups[i] = to; else Groups.Add(to);
        foreach (var e in Entries.Where(e => e.Group.Equals(from, StringComparison.OrdinalIgnoreCase))) e.Group = to;
        return true;
    }

    /// <summary>Deletes the group, with its memories or leaving them without a group.</summary>
    public void DeleteGroup(string group, bool withMemories)
    {
        Groups.RemoveAll(g => g.Equals(group, StringComparison.OrdinalIgnoreCase));
        if (withMemories) Entries.RemoveAll(e => e.Group.Equals(group, StringComparison.OrdinalIgnoreCase));
        else foreach (var e in Entries.Where(e => e.Group.Equals(group, StringComparison.OrdinalIgnoreCase))) e.Group = "";
    }

    /// <summary>Hz as MHz, to the hertz where needed: 14230000 gives "14.230".</summary>
    public static string FormatMHz(long hz) => (hz / 1_000_000m).ToString("0.000###", CultureInfo.InvariantCulture);

    /// <summary>
    /// A typed frequency: with a decimal point (or comma) in MHz, "14.230"; a whole number below
    /// 1000 in MHz too, "144"; up to six digits in kHz, "14230"; longer in Hz, "14230000". A unit
    /// written after it (MHz, kHz, Hz) wins. False for anything that is not a frequency above 0.
    /// </summary>
    public static bool TryParseFrequency(string? text, out long hz)
    {
        hz = 0;
        string t = (text ?? "").Trim().Replace(',', '.');
        decimal scale = 0;
        foreach (var (unit, mult) in new[] { ("mhz", 1_000_000m), ("khz", 1_000m), ("hz", 1m) })
            if (t.EndsWith(unit, StringComparison.OrdinalIgnoreCase)) { scale = mult; t = t[..^unit.Length].Trim(); break; }
        if (!decimal.TryParse(t, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out decimal v) || v <= 0)
            return false;
        if (scale == 0)
            scale = t.IndexOf('.') >= 0 || v < 1000 ? 1_000_000m : v < 1_000_000 ? 1_000m : 1m;
        hz = (long)decimal.Round(v * scale);
        return hz > 0;
    }
}
