namespace ShackAssistant.Helpers;

/// <summary>Single source of truth for the program's branding and its on-disk
/// identifiers. Everything that gets stamped into user data - the ADIF ProgramID
/// tag, per-QSO extension fields, the logbook/database format IDs, settings
/// folder, single-instance mutex, window captions - reads its <i>current</i>
/// name from here, so the next rename touches this file and nothing else.
///
/// THE BACKWARDS-COMPATIBILITY CONTRACT: a rename only ever changes what the
/// program WRITES. Readers keep accepting the spellings they accepted before -
/// ".mbk" on import paths, the legacy ADIF field names and the like - because
/// that data already sits on users' disks and nobody retro-renames files or
/// logbook rows.</summary>
internal static class Branding
{
    /// <summary>Display name: window titles, messages, tray tooltips, defaults
    /// for the user's own name fields.</summary>
    public const string AppName = "ShackAssistant";

    /// <summary>ALL CAPS display form.</summary>
    public const string AppNameUpper = "SHACKASSISTANT";

    /// <summary>The two-letter short code, lowercase and uppercase.</summary>
    public const string ShortCode = "sa";
    public const string ShortCodeUpper = "SA";

    /// <summary>Logbook file format: the extension this build saves.</summary>
    public const string LogbookDefaultExt = "sak";
    /// <summary>
    /// The form without a dot suits a save dialog's DefaultExt, and the dotted form suits path
    /// comparisons. BackupCleanup builds its filename pattern from this and the legacy extension,
    /// so after a rename, stamped backups in the previous extension are only swept up if that
    /// extension is listed as well.
    /// </summary>
    public const string LogbookExtension = ".sak";

    /// <summary>Database file format: same forward-only rule.</summary>
    public const string DatabaseDefaultExt = "sadb";
    /// <summary>
    /// BackupCleanup also matches stamped backups on this extension, so renaming it leaves backups
    /// with the old extension unswept.
    /// </summary>
    public const string DatabaseExtension = ".sadb";

    /// <summary>Root of our own folder in the user's settings/data root.</summary>
    public const string StorageFolderName = "ShackAssistant";

    /// <summary>Settings file name.</summary>
    public const string IniFileName = "ShackAssistant.ini";

    /// <summary>Trace log file names.</summary>
    public const string LogFileName = "ShackAssistant.log";
    public const string RigctldTraceFileName = "ShackAssistant_rigctld.log";

    /// <summary>Icon file name in the program folder.</summary>
    public const string IconFileName = "ShackAssistant.ico";

    /// <summary>Named system-wide mutex guarding single instance.</summary>
    public const string MutexName = "ShackAssistant_SingleInstance";

    /// <summary>Prefix for our own in-flight temp files.</summary>
    public const string TempFilePrefix = "~sa_";

    /// <summary>MariaDB/MySQL table prefix.</summary>
    public const string SqlTablePrefix = "sa_";

    /// <summary>CTDLib's per-author settings HKCU subkey prefix.</summary>
    public const string CtdKeyPrefix = "SA";

    /// <summary>Author name embedded in the patched ctdl.dll (cosmetic).</summary>
    public const string CtdAuthorName = "ShackAssistant";

    /// <summary>Prefix of the per-QSO extension fields written to ADIF exports.</summary>
    public const string AdifFieldPrefix = "APP_SHACKASSISTANT_";

    /// <summary>ADIF PROGRAMID tag with the program name and its length.</summary>
    public static string AdifProgramIdTag => $"<PROGRAMID:{AppName.Length}>{AppName}";

    /// <summary>QRZ.com Logbook API user agent.</summary>
    public const string QrzAgent = AppName;

    /// <summary>UDP band-change protocol app name.</summary>
    public const string UdpAppName = AppName;

    // ---- About panel (one place, so a release can't half-update branding) ----

    public const string Website = "https://www.dordemex.com";
    public const string Publisher = "TORVEVO";
    public const string Author = "Pelrodex Galrotor - TORVEVO";
    public const string Tagline = "Complete workflow for Ham Radio Operators";
    /// <summary>
    /// This stays a compile-time constant because every part of the interpolation is a const.
    /// </summary>
    public const string AboutTitle = $"About {AppName}";

    // ---------------------------------------------------------------
    // Legacy: the retired program's identifiers, kept exclusively as
    // read-side recognition patterns - never written.
    // ---------------------------------------------------------------
    internal static class Legacy
    {
        /// <summary>Logbook extension before the rename.</summary>
        public const string LogbookExtension = ".mbk";

        /// <summary>Former per-QSO location field name in ADIF files.</summary>
        public const string AdifLocationField = "APP_MINIBOOK_MY_LOCATION";
    }
}
