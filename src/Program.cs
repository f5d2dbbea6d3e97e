/*
 * Starts the desktop program as a single instance, keeping a named mutex for the life of the
 * process. It installs crash reporting and the saved theme, logs the working folders and applies
 * any pending Hamlib update. The splash opens before the main form is built and closes from the
 * main form's Shown handler, which also asks the window to come forward. After the message loop
 * ends, it waits briefly for the radio shutdown task, releases the mutex and kills its own
 * process.
 */
using ShackAssistant.Forms;
using ShackAssistant.Helpers;

namespace ShackAssistant
{
    static class Program
    {
        /// <summary>
        /// Kept in a static field so the mutex stays owned until Main releases it after the message
        /// loop.
        /// </summary>
        private static System.Threading.Mutex? _mutex;

        // foreground window, for the start-certain bring-forward
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern System.IntPtr GetForegroundWindow();

        // Bring main front when the splash’s work is done
        private static void ComeForward(System.Windows.Forms.Form main)
        {
            try
            {
                if (main.WindowState == System.Windows.Forms.FormWindowState.Minimized)
                {
                    main.WindowState = System.Windows.Forms.FormWindowState.Normal;
                }
                main.Activate();
                // A one-shot WinForms timer ticks on the UI thread, so the check half a second
                // later can safely touch the form after activation has settled.
                var check = new System.Windows.Forms.Timer { Interval = 500 };
                check.Tick += (_, _) =>
                {
                    // Stopping and disposing on the first tick makes the check run exactly once.
                    check.Stop();
                    check.Dispose();
                    if (main.IsDisposed)
                    {
                        return;   // closed during the wait: nothing to forward
                    }
                    // Handle is read only after the IsDisposed test, so a form closed during the
                    // wait is never touched here.
                    bool front = GetForegroundWindow() == main.Handle;
                    AppLogger.App.Info($"Start: main window {(front ? "in front" : "NOT in front")}, state {main.WindowState}");
                    if (!front)
                    {
                        if (main.WindowState == System.Windows.Forms.FormWindowState.Minimized)
                        {
                            main.WindowState = System.Windows.Forms.FormWindowState.Normal;
                        }
                        main.TopMost = true;     // documented way to force the foreground
                        main.TopMost = false;
                        main.Activate();
                        AppLogger.App.Info("Start: brought forward, now "
                            + (GetForegroundWindow() == main.Handle ? "in front" : "still not in front"));
                    }
                };
                check.Start();
            }
            catch (System.Exception ex) { AppLogger.App.Exception("Start: main window forward", ex); }
        }

        [STAThread]
        static void Main()
        {
            // With initiallyOwned true, a false createdNew means another process already holds the
            // name, so this one leaves before any logging or UI.
            _mutex = new System.Threading.Mutex(true, "ShackAssistant_SingleInstance", out bool createdNew);
            if (!createdNew)
            {
                System.Windows.Forms.MessageBox.Show("ShackAssistant is already running.", "ShackAssistant",
                    System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
                return;
            }

            ApplicationConfiguration.Initialize();

            // Make UI-thread exceptions visible/graceful instead of a silent crash
            System.Windows.Forms.Application.SetUnhandledExceptionMode(System.Windows.Forms.UnhandledExceptionMode.CatchException);
            // ThreadException only covers the UI thread, and only because CatchException mode is
            // set first.
            System.Windows.Forms.Application.ThreadException += (_, e) => ReportFatal("UI thread exception", e.Exception);
            // ExceptionObject need not be an Exception, so the cast can yield null, which
            // ReportFatal handles.
            System.AppDomain.CurrentDomain.UnhandledException += (_, e) => ReportFatal("Unhandled exception", e.ExceptionObject as System.Exception);

            AppTheme.Install(new AppSettings().Theme);             // paint the splash in the user's theme

            AppLogger.App.Info("=== ShackAssistant started (vv1.0.807) ===");
            AppLogger.App.Info($"Logbook folder:  {AppSettings.LogFolder}");
            AppLogger.App.Info($"Debug folder:    {AppSettings.DebugFolder}");
            AppLogger.App.Info($"AppData folder:  {AppSettings.AppDataBase}");
            AppLogger.App.Info($"Settings folder: {AppSettings.SettingsFolder}");
            
            var hlMsg = HamlibUpdater.ApplyPending();              // finish a just-installed Hamlib update (at boot, before drivers start)
            if (hlMsg != null)
                AppLogger.App.Info(hlMsg);
            SplashForm.Begin(new AppSettings());                   // show immediately, before the heavy form build
            var main = new MainForm();
            // Shown fires after the first display, so the splash stays up through the whole main
            // form build.
            main.Shown += (_, _) => { ComeForward(main); SplashForm.End(); };
            OnScreen.Install();
            System.Windows.Forms.Application.Run(main);
            // Also called after Run, so the splash is ended even when Shown never fired.
            SplashForm.End();
            // Waits at most 6000 ms; a null task is skipped and any failure from the wait is
            // ignored.
            try { MainForm.RigShutdown?.Wait(6000); } catch { }    // let the radio restore finish, or Ctrl+C crashes (.NET 10) instead of closing
            AppLogger.App.Info("=== ShackAssistant exited ===");
            try { _mutex?.ReleaseMutex(); _mutex?.Dispose(); } catch { }
            System.Diagnostics.Process.GetCurrentProcess().Kill();          // belt and braces for .NET 10 crash
        }

        private static void ReportFatal(string context, System.Exception? ex)
        {
            // Each step has its own try, so a failing logger cannot stop the message box, and a
            // null exception is logged as a placeholder.
            try { AppLogger.App.Exception(context, ex ?? new System.Exception("unknown error")); } catch { }
            try
            {
                if (ex != null)
                    AppLogger.App.Error("  stack: " + string.Join(" | ", ex.ToString().Split(new[] { '\r', '\n' }, System.StringSplitOptions.RemoveEmptyEntries)));
            }
            catch { }
            try
            {
                System.Windows.Forms.MessageBox.Show("An unexpected error occurred:\n\n" + ex?.Message +
                    "\n\nDetails have been written to ShackAssistant.log. The program will try to continue.",
                    "ShackAssistant — Error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
            }
            catch { }
        }
    }
}
