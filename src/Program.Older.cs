/*
 * Starts the app as a single instance, since a second launch finds the named mutex already owned
 * and exits after a notice. Exception handlers, theme and startup log lines come next, and a
 * message from HamlibUpdater.ApplyPending is logged if one is returned. A splash shows until the
 * main form first appears, and after the message loop ends the process waits briefly for rig
 * shutdown before logging exit.
 */
using ShackAssistant.Forms;
using ShackAssistant.Helpers;
using System.Threading;

namespace ShackAssistant;

internal static class Program
{
    /// <summary>
    /// Kept in a static field so the mutex stays referenced for as long as Main runs.
    /// </summary>
    private static Mutex? _mutex;

    [STAThread]
    static void Main()
    {
        // Single-instance guard.
        _mutex = new Mutex(true, "ShackAssistant_SingleInstance", out bool createdNew);
        if (!createdNew)
        {
            MessageBox.Show("ShackAssistant is already running.", "ShackAssistant",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        ApplicationConfiguration.Initialize();
        // CatchException sends UI-thread exceptions to ThreadException instead of ending the
        // process; other threads reach the AppDomain handler, whose ExceptionObject may not be an
        // Exception.
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        Application.ThreadException += (_, e) => ReportFatal("UI thread exception", e.Exception);
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            ReportFatal("Unhandled exception", e.ExceptionObject as Exception);

        // Log the folders up front — helps people find the files.
        AppTheme.Install(new AppSettings().Theme);
        AppLogger.App.Info($"=== ShackAssistant started ({ShackAssistant.AppVersion.Display}) ===");
        AppLogger.App.Info($"Logbook folder:  {AppSettings.LogFolder}");
        AppLogger.App.Info($"Debug folder:    {AppSettings.DebugFolder}");
        AppLogger.App.Info($"AppData folder:  {AppSettings.AppDataBase}");
        AppLogger.App.Info($"Settings folder: {AppSettings.SettingsFolder}");
        var hamlibVerMsg = HamlibUpdater.ApplyPending();
        if (hamlibVerMsg != null) AppLogger.App.Info(hamlibVerMsg);

        SplashForm.Begin(new AppSettings());
        var main = new MainForm();
        // Close the splash only once the main window has come up.
        main.Shown += (_, _) => SplashForm.End();
        OnScreen.Install();
        Application.Run(main);
        // Called again after the loop in case Shown never fired.
        SplashForm.End();
        // Wait for the rig shutdown before the process ends, bounded so closing
        // can never hang.
        try { MainForm.RigShutdown?.Wait(TimeSpan.FromSeconds(6)); } catch { }
        AppLogger.App.Info("=== ShackAssistant exited ===");
    }

    /// <summary>
    /// Logging and the message box each get their own empty catch, so a failure in either cannot
    /// throw from inside a handler; a null exception is logged as a generic one.
    /// </summary>
    private static void ReportFatal(string context, Exception? ex)
    {
        try { AppLogger.App.Exception(context, ex ?? new Exception("unknown error")); } catch { }
        try
        {
            MessageBox.Show(
                $"An unexpected error occurred:\n\n{ex?.Message}\n\nDetails have been written to ShackAssistant.log. The program will try to continue.",
                "ShackAssistant — Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        catch { }
    }
}
