namespace ShackAssistant.Helpers;

/// <summary>
/// Central branding constants. Change these to rebrand the application.
/// </summary>
internal static class Branding
{
    /// <summary>Full application name used in titles, dialogs, and about screen.</summary>
    public const string AppName = "ShackAssistant";

    /// <summary>Short uppercase identifier — mutex names, SQL table prefixes, CTD keys, ADIF tags.</summary>
    public const string AppNameUpper = "SHACKASSISTANT";

    /// <summary>Short code for file naming prefixes (backup files, temp files, SQL tables).</summary>
    public const string ShortCode = "sa";

    /// <summary>Uppercase short code for special suffixes and CTD temp file patterns.</summary>
    public const string ShortCodeUpper = "SA";

    /// <summary>Default extension WITHOUT the dot — pass as defaultExt: param.</summary>
    public const string LogbookDefaultExt  = "sak";

    /// <summary>Logbook file extension WITH the dot — pass to FileDialog.Filter, new FileInfo, etc.</summary>
    public const string LogbookExtension   = "." + LogbookDefaultExt;

    // Legacy values for code that needs to recognise pre-rename files and fields.
    internal static class Legacy
    {
        /// <summary>
        /// BackupCleanup strips the dot and joins this into its regex alternation without escaping,
        /// so the value must stay plain letters. While it is listed there, backups of pre-rename
        /// logbooks keep being trimmed.
        /// </summary>
        public const string LogbookExtension   = ".mbk";  // MiniBook's logbook extension
        /// <summary>
        /// Changing this value would stop matching fields written under the old name. It is spelled
        /// out in full because it cannot be built from AdifFieldPrefix, which yields
        /// APP_SHACKASSISTANT_ names.
        /// </summary>
        public const string AdifLocationField  = "APP_MINIBOOK_MY_LOCATION"; // location field under the MiniBook name
    }

    /// <summary>Default extension WITHOUT the dot — pass as defaultExt: param.</summary>
    public const string DatabaseDefaultExt = "sadb";

    /// <summary>Database file extension WITH the dot — check before logbook, append for unknown db files.</summary>
    public const string DatabaseExtension  = "." + DatabaseDefaultExt;

    /// <summary>VendorStorage folder under %APPDATA% / ~/Library/Application Support.</summary>
    public const string StorageFolderName = "ShackAssistant";
    /// <summary>INI file name.</summary>
    public const string IniFileName = "ShackAssistant.ini";
    /// <summary>Application log file name.</summary>
    public const string LogFileName = "ShackAssistant.log";
    /// <summary>External rig-control process (rigctld) trace log file name.</summary>
    public const string RigctldTraceFileName = "ShackAssistant_rigctld.log";
    /// <summary>App icon file name (next to the EXE).</summary>
    public const string IconFileName = "ShackAssistant.ico";
    /// <summary>Single-instance mutex name.</summary>
    public const string MutexName = "ShackAssistant_SingleInstance";
    /// <summary>Temp backup prefix used by <c>BackupFile</c>.</summary>
    public const string TempFilePrefix = "~" + ShortCode + "_";
    /// <summary>SQL table prefix.</summary>
    public const string SqlTablePrefix = ShortCode + "_";
    /// <summary>Contest Type Definitions registry/INI key prefix.</summary>
    public const string CtdKeyPrefix = ShortCodeUpper;
    /// <summary>Author name stored in newly saved Contest Type Definition (.ctd) files.</summary>
    public const string CtdAuthorName = AppName;
    /// <summary>ADIF custom field prefix.</summary>
    public const string AdifFieldPrefix = "APP_" + AppNameUpper + "_";
    /// <summary>
    /// ADIF ⟨PROGRAMID⟩ value, computed from the program name.
    /// </summary>
    public static string AdifProgramIdTag => $"<PROGRAMID:{AppName.Length}>{AppName}";
    /// <summary>Outbound QRZ User-Agent string.</summary>
    public const string QrzAgent = AppName;
    /// <summary>UDP logger protocol application name.</summary>
    public const string UdpAppName = AppName;
    /// <summary>Project website.</summary>
    public const string Website = "https://www.dordemex.com";
    /// <summary>Publishing handle.</summary>
    public const string Publisher = "TORVEVO";
    /// <summary>Author display string used in the splash header.</summary>
    public const string Author = "Pelrodex Galrotor - TORVEVO";
    /// <summary>Tagline shown in About and splash screens.</summary>
    public const string Tagline = "Complete workflow for Ham Radio Operators";

    /// <summary>Window title for the About / splash screen.</summary>
    public const string AboutTitle = "About " + AppName;
}
