/*
 * Holds the Decode Alert window's saved options (highlight rules, the Wanted list, confirmation
 * sources and display filters) as indented JSON in decode_alert.json. Load reads the file with
 * Newtonsoft and falls back to defaults when the file is missing, holds a JSON null or cannot be
 * read. It then always calls Merge, which lines the saved rules up with DefaultRules and restores
 * any null collections. Save writes the whole object back and only logs a failure.
 */
using Newtonsoft.Json;

namespace ShackAssistant.Helpers;

/// <summary>One highlight rule - appearance only.</summary>
public sealed class DecodeAlertRule
{
    /// <summary>
    /// Merge matches saved rules to the built-ins by this Id, so a loaded rule whose Id is not in
    /// DefaultRules is removed.
    /// </summary>
    public string Id      { get; set; } = "";
    public string Name    { get; set; } = "";
    public bool   Enabled { get; set; } = true;
    public string Fore    { get; set; } = "#000000";
    public string Back    { get; set; } = "#FFFFFF";
    public bool   Bold    { get; set; }
    public bool   Strike  { get; set; }
    /// <summary>
    /// Among the defaults, only the three NEWCALL rules set this.
    /// </summary>
    public bool   CqOnly  { get; set; }
}

/// <summary>The operator's Wanted list for the "Wanted" rule: what counts as wanted.</summary>
public sealed class DecodeAlertWanted
{
    public List<string> Calls     { get; set; } = new();         // callsigns
    public List<string> Prefixes  { get; set; } = new();         // WPX prefixes
    public List<string> Entities  { get; set; } = new();         // DXCC entities
    public List<string> Grids     { get; set; } = new();         // 4-char squares: EN34, JO23
    public List<string> CqZones   { get; set; } = new();         // CQ zone numbers: 37, 7, 30
}

public sealed class DecodeAlertSettings
{
    public bool ReplyOnDoubleClick { get; set; }

    /// <summary>Shows only CQ rows.</summary>
    public bool OnlyCq { get; set; }

    /// <summary>Shows only the rows with an alert verdict.</summary>
    public bool OnlyAlerts { get; set; }

    /// <summary>Keeps the Decode Alert window above every other window.</summary>
    public bool TopMost { get; set; }

    /// <summary>Confirmation sources, LOTW and PAPER by default.</summary>
    [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Replace)]
    public List<string> Sources { get; set; } = new() { "LOTW", "PAPER" };

    /// <summary>Clears the window on a band change.</summary>
    public bool ClearOnBandChange { get; set; } = true;

    /// <summary>"" = no filter; otherwise AF AN AS EU NA OC SA.</summary>
    public string Continent { get; set; } = "";

    /// <summary>The newest row on the top.</summary>
    public bool NewestOnTop { get; set; } = true;

    public bool LatestPeriodOnly { get; set; } = true;

    /// <summary>Rows kept in the list, at least 50.</summary>
    public int MaxRows { get; set; } = 500;

    /// <summary>
    /// The list starts empty, so deserialized rules land in it alone. Sources needs
    /// ObjectCreationHandling.Replace because Newtonsoft otherwise appends saved items to the
    /// existing LOTW/PAPER list.
    /// </summary>
    public List<DecodeAlertRule> Rules { get; set; } = new();
    public DecodeAlertWanted Wanted { get; set; } = new();

    /// <summary>Columns hidden from the grid, by their index name.</summary>
    public List<string> HiddenColumns { get; set; } = new();

    /// <summary>
    /// Uses the same seven codes that Continent accepts, paired with display names.
    /// </summary>
    public static readonly (string Code, string Name)[] Continents =
    {
        ("AF", "Africa"),     ("AN", "Antarctica"), ("AS", "Asia"),          ("EU", "Europe"),
        ("NA", "North America"), ("OC", "Oceania"), ("SA", "South America"),
    };

    /// <summary>
    /// Recomputed on each access from AppSettings.SettingsFolder, so it follows that folder if the
    /// folder changes.
    /// </summary>
    public static string FilePath => Path.Combine(AppSettings.SettingsFolder, "decode_alert.json");

    /// <summary>The built-in rules, strongest first.</summary>
    public static List<DecodeAlertRule> DefaultRules() => new()
    {
        R("TOME",         "To me",                              "#FFFFFF", "#C62828", bold: true),
        R("WANTED",       "Wanted",                             "#FFFFFF", "#7B1FA2", bold: true),
        R("NEWDXCC",      "New DXCC",                           "#FFFFFF", "#E65100", bold: true),
        R("NEWDXCCBAND",  "New DXCC on this band",              "#000000", "#FF9800", bold: true),
        R("NEWDXCCMODE",  "New DXCC in this mode",              "#000000", "#FFC107"),
        R("DXCCUNCFM",    "DXCC not confirmed on band",         "#000000", "#FFE0B2"),
        R("NOTFORME",     "CQ aimed elsewhere",                 "#9E9E9E", "#FFFFFF"),
        R("NEWCQZ",       "New CQ zone",                        "#000000", "#4FC3F7", bold: true),
        R("NEWCQZBAND",   "New CQ zone on this band",           "#000000", "#B3E5FC"),
        R("NEWITUZ",      "New ITU zone",                       "#000000", "#B3E5FC"),
        R("NEWCONTBAND",  "New continent on this band",         "#000000", "#81D4FA"),
        R("NEWGRIDBAND",  "New grid square on this band",       "#000000", "#C5E1A5"),
        R("NEWFIELD",     "New grid field (2 letters)",         "#000000", "#AED581"),
        R("NEWPFX",       "New prefix",                         "#000000", "#DCEDC8"),
        R("NEWPFXBAND",   "New prefix on this band",            "#000000", "#F1F8E9", enabled: false),
        R("NEWCALL",      "New call",                           "#000000", "#FFFFFF", bold: true, cqOnly: true),
        R("NEWCALLBAND",  "New call on this band",              "#000000", "#F5F5F5", cqOnly: true),
        R("NEWCALLMODE",  "New call in this mode",              "#000000", "#F5F5F5", cqOnly: true),
        R("WORKEDB4",     "Worked before (band + mode)",        "#9E9E9E", "#FFFFFF", strike: true),
    };

    /// <summary>
    /// Builds a rule with everything off except Enabled. Among the defaults, only NEWPFXBAND passes
    /// enabled: false.
    /// </summary>
    private static DecodeAlertRule R(string id, string name, string fore, string back,
        bool bold = false, bool strike = false, bool cqOnly = false, bool enabled = true) =>
        new()
        {
            Id = id, Name = name, Fore = fore, Back = back, Bold = bold, Strike = strike,
            CqOnly = cqOnly, Enabled = enabled,
        };

    /// <summary>The description of a rule, by its id.</summary>
    public static string Describe(string id) => id switch
    {
        "TOME" => "The message is addressed to you: your station callsign, your operator callsign or the callsign of this logbook.",
        "WANTED" => "The station matches your Wanted list (Settings > Wanted): a call, a prefix, a DXCC entity, a grid or a CQ zone.",
        "NEWDXCC" => "A DXCC entity you have never worked, on any band or in any mode.",
        "NEWDXCCBAND" => "A DXCC entity you have worked, but not yet on this band.",
        "NEWDXCCMODE" => "A DXCC entity you have worked, but not yet in this mode group (digital).",
        "DXCCUNCFM" => "You worked this DXCC entity on this band, but it is not confirmed yet\n(by the confirmations chosen in Settings > Options).",
        "NOTFORME" => "A directed CQ for another continent (CQ NA, CQ AS ...) while you are not there - not meant for you.",
        "NEWCQZ" => "A CQ zone you have never worked (WAZ).",
        "NEWCQZBAND" => "A CQ zone you have worked, but not yet on this band.",
        "NEWITUZ" => "An ITU zone you have never worked.",
        "NEWCONTBAND" => "A continent you have not yet worked on this band (WAC per band).",
        "NEWGRIDBAND" => "The 4-character grid square in the message (for example JO22) is new on this band (VUCC-style).\nOnly when the station sends its grid.",
        "NEWFIELD" => "The grid field - the first 2 letters of the locator (for example JO) - is new on every band (CQ DX Field).\nOnly when the station sends its grid.",
        "NEWPFX" => "A WPX prefix you have never worked.",
        "NEWPFXBAND" => "A WPX prefix you have worked, but not yet on this band.",
        "NEWCALL" => "A callsign you have never worked.",
        "NEWCALLBAND" => "A callsign you have worked, but not yet on this band.",
        "NEWCALLMODE" => "A callsign you have worked on this band, but not yet in this mode group.",
        "WORKEDB4" => "You have already worked this station on this band in this mode group (a dupe).",
        _ => "",
    };

    /// <summary>
    /// Never throws for a missing or unreadable file. The caller always gets merged settings.
    /// </summary>
    public static DecodeAlertSettings Load()
    {
        DecodeAlertSettings s;
        try
        {
            // The ?? new() covers a file whose whole content deserializes to null, such as the
            // literal null.
            s = File.Exists(FilePath)
                ? JsonConvert.DeserializeObject<DecodeAlertSettings>(File.ReadAllText(FilePath)) ?? new()
                : new();
        }
        catch (Exception ex)
        {
            // Covers both I/O and JSON errors. The broken file is left as it is until the next
            // Save overwrites it.
            AppLogger.App.Warn($"Decode Alert: {FilePath} could not be read ({ex.Message}) - defaults");
            s = new();
        }
        // Runs on every path. On fresh defaults Rules is empty, so Merge inserts all built-in
        // rules in their default order.
        s.Merge();
        return s;
    }

    /// <summary>Adds rules introduced since the user's file was written, drops unknown ones
    /// and refreshes the names of the saved ones - the colors stay the user's.</summary>
    public void Merge()
    {
        // DefaultRules builds new instances on each call, so the rules inserted below belong to
        // this object alone.
        var defaults = DefaultRules();
        Rules ??= new List<DecodeAlertRule>();
        // Drops null entries and ids that are no longer built in. This must run before the name
        // refresh, which relies on every remaining Id having a default.
        Rules.RemoveAll(r => r == null || !defaults.Any(d => d.Id == r.Id));
        for (int i = 0; i < defaults.Count; i++)
            if (!Rules.Any(r => r.Id == defaults[i].Id)) Rules.Insert(Math.Min(i, Rules.Count), defaults[i]);
        foreach (var r in Rules)                                 // name only: the colors are the user's
        {
            // First cannot throw here because unknown ids were removed above. Only the name is
            // reset; colors, flags and Enabled stay as loaded.
            r.Name = defaults.First(d => d.Id == r.Id).Name;
        }
        // An explicit null in the JSON sets these properties to null, so each one is rebuilt here.
        Wanted ??= new DecodeAlertWanted();
        Sources ??= new List<string> { "LOTW", "PAPER" };
        HiddenColumns ??= new List<string>();
        // Only a lower bound is enforced. For example, a saved 10 becomes 50, while larger values
        // are kept as they are.
        if (MaxRows < 50) MaxRows = 50;
    }

    public void Save()
    {
        // Overwrites the entire file. Errors are only logged, so the caller cannot tell whether
        // the save succeeded.
        try { File.WriteAllText(FilePath, JsonConvert.SerializeObject(this, Formatting.Indented)); }
        catch (Exception ex) { AppLogger.App.Warn($"Decode Alert: could not save {FilePath}: {ex.Message}"); }
    }
}
