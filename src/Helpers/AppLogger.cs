/*
 * Creates one shared log per area, each writing to its own file in the debug folder, when the
 * static constructor runs on first use of any field. It then moves existing log files of the first
 * six names below, with their ".1" to ".3" copies, plus a rigctld log from the system temp folder,
 * from older locations into the debug folder.
 */
using System.IO;

namespace ShackAssistant.Helpers
{
    public static class AppLogger
    {
        public static readonly AppLog App;
        public static readonly AppLog Hamlib;
        public static readonly AppLog Lotw;
        public static readonly AppLog QrzLookup;
        public static readonly AppLog QrzUpload;
        public static readonly AppLog ClubLog;
        public static readonly AppLog Eqsl;
        public static readonly AppLog HrdLog;
        public static readonly AppLog SstvUpload;
        public static readonly AppLog QslPrint;

        /// <summary>
        /// The runtime runs this static constructor once, before any field here is first read.
        /// </summary>
        static AppLogger()
        {
            App = new AppLog(Path.Combine(AppSettings.DebugFolder, "ShackAssistant.log"));
            Hamlib = new AppLog(Path.Combine(AppSettings.DebugFolder, "Hamlib.log"));
            Lotw = new AppLog(Path.Combine(AppSettings.DebugFolder, "LoTW.log"));
            QrzLookup = new AppLog(Path.Combine(AppSettings.DebugFolder, "QRZ_Lookup.log"));
            QrzUpload = new AppLog(Path.Combine(AppSettings.DebugFolder, "QRZ_Upload.log"));
            ClubLog = new AppLog(Path.Combine(AppSettings.DebugFolder, "ClubLog.log"));
            Eqsl = new AppLog(Path.Combine(AppSettings.DebugFolder, "eQSL.log"));
            HrdLog = new AppLog(Path.Combine(AppSettings.DebugFolder, "HRDLog.log"));
            SstvUpload = new AppLog(Path.Combine(AppSettings.DebugFolder, "SSTV_Upload.log"));
            QslPrint = new AppLog(Path.Combine(AppSettings.DebugFolder, "QSL_Print.log"));
            try
            {
                string[] bases = { "ShackAssistant.log", "Hamlib.log", "LoTW.log", "QRZ_Lookup.log", "QRZ_Upload.log", "ClubLog.log" };
                string[] suffixes = { "", ".1", ".2", ".3" };
                // Six base names times four suffixes gives 24 candidate moves, for example
                // "LoTW.log" plus ".2" as "LoTW.log.2".
                foreach (string b in bases)
                    foreach (string s in suffixes)
                    {
                        string oldP = Path.Combine(AppSettings.LogFolder, b + s);
                        string newP = Path.Combine(AppSettings.DebugFolder, b + s);
                        // A file moves only if it exists and nothing with that name is in the
                        // debug folder yet, so no debug file is overwritten. Each failure is
                        // swallowed alone, so one locked file does not stop the other moves.
                        try { if (File.Exists(oldP) && !File.Exists(newP)) File.Move(oldP, newP); } catch { }
                    }
                // This log is looked for in the system temp folder, not in the log folder.
                string oldR = Path.Combine(Path.GetTempPath(), "ShackAssistant_rigctld.log");
                string newR = Path.Combine(AppSettings.DebugFolder, "ShackAssistant_rigctld.log");
                try { if (File.Exists(oldR) && !File.Exists(newR)) File.Move(oldR, newR); } catch { }
            }
            catch { } // Never let logger setup break app startup
        }
    }
}
