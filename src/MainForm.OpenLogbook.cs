/*
 * Opens, closes and refreshes the logbook that the main form works on, from either a local file or
 * a logbook server, and keeps the station, contest, status line and windows in step with it. Every
 * open path loads a book through a store. It then swaps `_logbook` and `_logStore` together,
 * remembers the path in settings, and refreshes the UI inside `FreezeDrawing`. Server updates
 * arrive through `TakeFromServer`, which may first replace the station and contest block and then
 * merges the QSO changes. When a network logbook needs a contest definition this machine lacks,
 * the user can open a window of other stations, fetch the files and retry the same open.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using ShackAssistant.Forms;
using ShackAssistant.Helpers;
using ShackAssistant.Models;

namespace ShackAssistant
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Keeps at most one stations window by closing any open one first. Once a definition has
        /// been fetched, it retries `OpenStore` with the same remembered key.
        /// </summary>
        private void ShowStationsFor(NetworkLogStore net, ContestProfile? contest, string remembered)
        {
            var open = _netStationsWindow;
            if (open != null && !open.IsDisposed) open.Close();
            var w = new NetworkStationsForm(
                () => net.Stations(), _settings, net.Display, Wanted(contest), Fetcher(net));
            _netStationsWindow = w;
            // Clears the field only if it still points at this window, so closing an older window
            // cannot forget a newer one.
            w.FormClosed += (_, _) => { if (_netStationsWindow == w) _netStationsWindow = null; };
            // `BeginInvoke` queues the close and the reopen on the form's message loop instead of
            // running them inside the window's own event.
            w.Fetched += () => BeginInvoke(new Action(() =>
            {
                if (!w.IsDisposed) w.Close();
                OpenStore(net, remembered);
            }));
            w.Show(this);
        }
        /// <summary>
        /// Returns null when there is no contest or the fingerprint gives an empty file name, so
        /// the stations window then has no particular definition to look for.
        /// </summary>
        private static NetworkStationsForm.Wanted? Wanted(ContestProfile? c)
        {
            if (c == null || ContestFingerprint.FileName(c).Length == 0) return null;
            return new NetworkStationsForm.Wanted(
                CtdShare.FolderOf(c.SourceFile), ContestFingerprint.FileName(c),
                ContestFingerprint.Label(c, null));
        }
        /// <summary>
        /// Bundles four callbacks for the stations window. Three of them go through the network
        /// store to request, collect and withdraw a request, and the fourth writes the received
        /// files under the local definition folder.
        /// </summary>
        private NetworkStationsForm.Fetcher Fetcher(NetworkLogStore net) =>
            new NetworkStationsForm.Fetcher(
                (owner, name) => net.AskFor(owner, name),
                owner => net.Collect(owner),
                owner => net.Unask(owner),
                (folder, files) => CtdShare.Write(_settings.CtdFolder, folder, files));
        /// <summary>
        /// Answers every pending definition request from other stations. For each one it reads the
        /// requested folder under `CtdFolder` and sends either the files or the `why` text. An
        /// exception ends the loop for the rest of the requests and is only logged.
        /// </summary>
        private void ServeDefinitions(NetworkLogStore net)
        {
            try
            {
                foreach (var (owner, folder) in net.Requests())
                {
                    var files = CtdShare.Read(_settings.CtdFolder, folder, out var why);
                    net.Answer(owner, folder, files, why);
                    AppLogger.App.Info($"Definition {folder} for {owner}: " +
                        (files == null ? why : $"{files.Count} files"));
                }
            }
            catch (Exception ex) { AppLogger.App.Warn("Sharing a definition: " + ex.Message); }
        }
        /// <summary>
        /// Applies the head before merging changes, so the station and contest block is current
        /// when the contest code recomputes from the merged log.
        /// </summary>
        private void TakeFromServer(NetworkLogStore.Update update)
        {
            _netBusy = false;
            if (update.HeadChanged) TakeHeadFromServer();
            // `keep` is false because these changes came from the server and are not written back
            // through the store.
            TakeFromElsewhere(update.Changes, "another station", keep: false);
        }
        /// <summary>
        /// Merges changes made elsewhere into the open logbook, then refreshes the logbook window
        /// buttons, the status line and the contest state. `keep` decides whether the merged book
        /// is saved through the current store, and that save is not awaited.
        /// </summary>
        private void TakeFromElsewhere(IReadOnlyList<LogChange> changes, string who, bool keep)
        {
            if (changes.Count == 0) return;
            var done = LogMerge.Apply(_logbook, changes);
            // A merge that changed nothing stops here, so no refresh, save or status message
            // happens.
            if (done.Nothing && changes.Count > 0) return;
            LogbookContentsChanged();
            _logbookWindow?.RefreshGrid();
            _logbookWindow?.UpdateQueueButton();
            _logbookWindow?.UpdateLotwButton();
            if (keep) _logStore?.SaveAsync(_logbook);
            Say(done + " on " + who);
            if (Contest.On)
            {
                Contest.ProvisionalFromLog();
                RefreshSentExchange();
            }
            // The serial line is rewritten only while the status bar still shows the last serial
            // message. Any other message shown since then is left alone.
            if (Contest.On && _serialSaid.Length > 0 && lblStatusLeft.Text == _serialSaid)
            {
                var line = Contest.SerialLineNow();
                if (line != null) lblStatusLeft.Text = _serialSaid = line;
            }
        }
        /// <summary>
        /// Reads the station dictionary and contest from the server and replaces the local ones
        /// with them. A read failure is logged and leaves the local state untouched.
        /// </summary>
        private void TakeHeadFromServer()
        {
            if (_logStore is not NetworkLogStore net) return;
            Dictionary<string, string> station; ContestProfile? contest;
            try { (station, contest) = net.ReadHead(); }
            catch (Exception ex)
            {
                AppLogger.App.Exception("Logbook server: reading the contest and station block", ex);
                return;
            }
            // Clearing before copying makes keys that were removed on the server disappear locally
            // too.
            _logbook.Station.Clear();
            foreach (var kv in station) _logbook.Station[kv.Key] = kv.Value;
            _logbook.Contest = contest;
            ApplyStationFromLogbook();
            // A typed callsign or a held reservation counts as an entry in progress, so `Follow`
            // is asked not to switch the rules immediately.
            var editingAnEntry = txtCallsign.Text.Trim().Length > 0 || Contest.HasReservation;
            var kept = Contest.Follow(contest, now: !editingAnEntry);
            PushUdpStatus();
            UpdateTitle();
            // `kept` false means the contest itself did not change, so only the station details
            // are reported. `RulesPending` means the switch waits until the current QSO is done.
            var detail = !kept ? "Station details changed on another station."
                : Contest.RulesPending ? "The contest was changed on another station - it takes effect after this QSO."
                : "The contest was changed on another station.";
            lblStatusLeft.Text = detail;
            AppLogger.App.Info("Logbook server: " + detail);
        }
        /// <summary>
        /// A file-backed store gives its file name without extension, so a path ending in
        /// `main.json` gives "main". Without a path, the station callsign is used, or "" if there
        /// is none.
        /// </summary>
        private string CurrentLogbookName
        {
            get
            {
                var path = _logStore?.Path;
                if (path == null)
                    return _logbook.Station.TryGetValue("Callsign", out var sc) ? sc : "";
                return Path.GetFileNameWithoutExtension(path);
            }
        }
        /// <summary>
        /// Looks up the active server once and caches it. `_sessionServerRead` lets a null result
        /// be cached as well, so the lookup is not repeated.
        /// </summary>
        internal NetworkServer? SessionServer
        {
            get
            {
                if (_sessionServerRead) return _sessionServer;
                _sessionServer = NetworkServers.Active(_settings);
                _sessionServerRead = true;
                return _sessionServer;
            }
        }
        /// <summary>
        /// Does nothing when no server is chosen or the chosen name matches the session server,
        /// ignoring case. Otherwise an open network logbook is closed before the session moves to
        /// the new server.
        /// </summary>
        private void SwitchServerIfChosen()
        {
            var chosen = NetworkServers.Active(_settings);
            if (chosen == null || string.Equals(chosen.Name, SessionServer?.Name, StringComparison.OrdinalIgnoreCase)) return;
            var held = _logStore is NetworkLogStore;
            if (held) CloseLogbook();
            _sessionServer = chosen;
            _sessionServerRead = true;
            SetStatusLeft("Server: " + chosen.Name);
            AppLogger.App.Info($"Logbook server switched to {chosen.Name} ({chosen.User}@{chosen.Host}:{chosen.Port})" +
                (held ? ", closing the logbook that was open" : ""));
        }
        /// <summary>
        /// Resets the form to an empty new logbook. Clearing `LastLogbookPath` and saving means no
        /// logbook is remembered as the last one opened.
        /// </summary>
        private void CloseLogbook()
        {
            _logbookWindow?.Close();
            _logStore = null;
            _logbook = LogBook.New();
            _sessionLastWorked = "";
            ResetRetains();
            _settings.LastLogbookPath = "";
            _settings.Save();
            // The refresh calls run inside `FreezeDrawing` so the form redraws once after all of
            // them.
            using (FreezeDrawing())
            {
                ApplyStationFromLogbook();
                UpdateMyStationDisplay();
                PushUdpStatus();
                ContestLogbookChanged();
                LogbookContentsChanged();
            }
        }
        /// <summary>
        /// The dialog gets callbacks so it can ask for station details for a new logbook and close
        /// the current one itself.
        /// </summary>
        private void OpenNetworkLogbook()
        {
            using var dlg = new NetworkLogbookForm(_settings, SessionServer, _logbook, CurrentLogbookName,
                (_logStore as NetworkLogStore)?.Target);
            dlg.AskStation = AskStationForNew;
            dlg.CloseOpen = CloseLogbook;
            if (dlg.ShowDialog(this) != DialogResult.OK || dlg.Chosen is not { } chosen) return;
            // A logbook opened on a different server makes that server the session server and the
            // saved active server.
            if (dlg.ChosenServer is { } server && !string.Equals(server.Name, SessionServer?.Name, StringComparison.OrdinalIgnoreCase))
            {
                _sessionServer = server;
                _sessionServerRead = true;
                _settings.ActiveServerName = server.Name;
                _settings.Save();
                AppLogger.App.Info("Session server is now " + server.Name + " - a logbook was opened on it");
            }
            OpenStore(new NetworkLogStore(chosen), chosen.Uri);
        }
        /// <summary>
        /// `async void` lets the form continue while the login prompt is awaited. `IsDisposed` is
        /// checked afterwards because the form may have closed in the meantime.
        /// </summary>
        private async void ReopenWithPassword(string last, NetworkTarget target)
        {
            var chosen = await ServerLogin.EnsureAsync(this, target);
            if (IsDisposed) return;
            if (chosen == null)
            {
                lblStatusLeft.Text = $"Logbook not opened: no password given for {target.User}@{target.Host} " +
                    "- File > Network Logbook asks again";
                AppLogger.App.Info("Last logbook not opened: " + last + " - no password given");
                return;
            }
            OpenStore(new NetworkLogStore(chosen), last, quiet: true);
        }
        /// <summary>
        /// A server URI is shown by its display name, falling back to the raw text if parsing gives
        /// null. A local path is shown by its file name only.
        /// </summary>
        private void NoLastLogbook(string what, string? why = null)
        {
            var name = NetworkTarget.IsUri(what) ? NetworkTarget.Parse(what)?.Display ?? what : Path.GetFileName(what);
            lblStatusLeft.Text = $"Logbook not found: {name}";
            AppLogger.App.Warn($"Last logbook not opened: {what}" + (why is { Length: > 0 } ? " - " + why : ""));
        }
        /// <summary>
        /// Loads a book from any store and installs it as the open logbook. A null load result ends
        /// the method with nothing changed, and the `finally` still restores the cursor. `quiet`
        /// turns message boxes into status-line text.
        /// </summary>
        private void OpenStore(ILogStore store, string remembered, bool quiet = false)
        {
            try
            {
                Cursor = Cursors.WaitCursor;
                var book = store.Load(this);
                if (book == null) return;
                // A contest logbook whose definition this machine cannot run is refused before any
                // state is replaced, so the logbook that was open stays open.
                if (ContestState.CannotRun(book.Contest, _settings.CtdFolder))
                {
                    var c = book.Contest!;
                    var msg = $"This logbook is for the contest {c.Name}, which uses " +
                        $"{ContestFingerprint.FileName(c)}" +
                        (c.SourceRevision.Trim().Length > 0 ? $" revision {c.SourceRevision}" : "") +
                        $".\n\nThat definition is not in:\n{_settings.CtdFolder}\n\n" +
                        "This logbook does not carry the rules itself - it was made before a contest logbook " +
                        "did that - so without the file this machine has no entry boxes, no points and no " +
                        "multipliers, and the logbook is not opened. Copy the definition from a machine that " +
                        "has it and try again.";
                    AppLogger.App.Warn($"Logbook not opened: {store.Display} needs {c.SourceFile}");
                    if (quiet) { lblStatusLeft.Text = $"{store.Display} needs {ContestFingerprint.FileName(c)}."; return; }
                    // Only a network store offers the stations window, because fetching a
                    // definition goes through that store.
                    if (store is NetworkLogStore local_station)
                    {
                        if (MessageBox.Show(this, msg + "\n\nShow the machines on the network, so you can " +
                            "fetch it from one that has it?", "Cannot open this logbook",
                            MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
                            ShowStationsFor(local_station, book.Contest, remembered);
                    }
                    else MessageBox.Show(this, msg, "Cannot open this logbook", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                // A store without a local path gets a JSON copy written to the backup folder,
                // because there is no file to copy as in `CreateOpenBackup`.
                if (store.Path == null) WriteBackupCopy(book, store.BackupName);
                _logbookWindow?.Close();
                _logbook = book;
                _sessionLastWorked = "";
                ResetRetains();
                MyRefsLogbookOpened();
                _logStore = store;
                // `remembered` is stored rather than a path, so a network logbook is remembered by
                // its URI.
                _settings.LastLogbookPath = remembered;
                _settings.Save();
                using (FreezeDrawing())
                {
                    ApplyStationFromLogbook();
                    mnuStationSetup.Enabled = true;
                    mnuSaveAs.Enabled = true;
                    mnuOpenLogbookLocation.Enabled = store.Path != null;
                    UpdateTitle();
                    UpdateMyStationDisplay();
                    PushUdpStatus();
                    AppLogger.App.Info($"Logbook opened: {_logbook.Records.Count} QSOs from {store.Display}");
                    lblStatusLeft.Text = $"Loaded {_logbook.Records.Count} QSOs from {store.Display}";
                    ResetUploadBullets();
                    UpdateUploadLabels();
                    UpdateWorkedBefore();
                    ContestLogbookChanged(quiet);
                }
            }
            catch (Exception ex)
            {
                // The server is told of the failure before the `quiet` branch, so both the quiet
                // and the interactive path report it.
                if (store is NetworkLogStore refused) NetworkServers.Refused(refused.Target, ex);
                if (quiet) { NoLastLogbook(remembered, ex.Message); return; }
                AppLogger.App.Exception("Logbook open failed", ex);
                MessageBox.Show(this, "Could not open the logbook:\n" + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally { Cursor = Cursors.Default; }
        }
        /// <summary>
        /// Compares the file's directory with the backup folder after normalizing both and trimming
        /// a trailing separator. For example, a file in `C:\Backups` matches a backup folder given
        /// as `C:\Backups\`. Any path error counts as not being in the folder.
        /// </summary>
        private static bool InBackupFolder(string file, string backupDir)
        {
            try
            {
                var dir = Path.GetDirectoryName(Path.GetFullPath(file)) ?? "";
                return string.Equals(Path.GetFullPath(dir).TrimEnd(Path.DirectorySeparatorChar),
                    Path.GetFullPath(backupDir).TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }
        /// <summary>
        /// The name is the stamp `yyyyMMdd_HHmmss`, an underscore and the store's backup name. A
        /// destination that already exists is skipped rather than overwritten, so two opens within
        /// the same second write one copy.
        /// </summary>
        private void WriteBackupCopy(LogBook book, string name)
        {
            try
            {
                string dir = _settings.BackupFolder;
                // An empty backup folder setting or an empty name means no backup is made.
                if (string.IsNullOrEmpty(dir) || name.Length == 0) return;
                if (!AppSettings.EnsureFolder(dir)) return;
                string dest = Path.Combine(dir, DateTime.Now.ToString("yyyyMMdd_HHmmss") + "_" + name);
                if (File.Exists(dest)) return;
                new JsonLogStore(dest).Save(book);
                AppLogger.App.Info($"Open backup written: {dest} ({book.Records.Count} QSOs)");
                RunBackupCleanup();
            }
            catch (Exception ex) { AppLogger.App.Exception("Open backup failed", ex); }
        }
        /// <summary>
        /// Copies the opened file into the backup folder under a timestamped name. A file that
        /// already sits in the backup folder is not backed up again, and failures are only logged.
        /// </summary>
        private void CreateOpenBackup(string sourcePath)
        {
            try
            {
                string dir = _settings.BackupFolder;
                if (string.IsNullOrEmpty(dir) || !File.Exists(sourcePath)) return;
                if (InBackupFolder(sourcePath, dir)) { AppLogger.App.Info("Opened a backup; not making a backup of it"); return; }
                Directory.CreateDirectory(dir);
                string stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
                string dest = Path.Combine(dir, stamp + "_" + Path.GetFileName(sourcePath));
                File.Copy(sourcePath, dest, overwrite: false);
                AppLogger.App.Info("Open backup created: " + dest);
                RunBackupCleanup();
            }
            catch (Exception ex) { AppLogger.App.Exception("Open backup failed", ex); }
        }
        /// <summary>
        /// Removes old backups on a worker thread when auto clean is on. The settings are read into
        /// locals first, so the task does not touch `_settings`.
        /// </summary>
        private void RunBackupCleanup()
        {
            if (!_settings.BackupAutoClean) return;
            var folder = _settings.BackupFolder;
            // A setting of 0 or less is raised to 1. For example, keep days 0 cleans backups older
            // than 1 day.
            var days = Math.Max(1, _settings.BackupKeepDays);
            var floor = Math.Max(1, _settings.BackupKeepPerLogbook);
            Task.Run(() =>
            {
                try
                {
                    var (removed, freed) = BackupCleanup.Run(folder, days, floor);
                    if (removed > 0)
                        AppLogger.App.Info($"Backup cleanup: removed {removed} backup(s) older than {days} days " +
                            $"(keeping the newest {floor} per logbook), freed {freed / 1048576.0:0.0} MB");
                }
                catch (Exception ex) { AppLogger.App.Exception("Backup cleanup", ex); }
            });
        }
        /// <summary>
        /// Opens a local file using the store that `LogStores.For` picks for the path. The backup
        /// copy is taken only after a successful load and before the form's state is replaced.
        /// </summary>
        private void LoadLogbookFile(string path, bool quiet = false)
        {
            ResetClubLogBlocked();
            AppLogger.App.Info("Logbook load: " + path);
            try
            {
                var store = LogStores.For(path);
                var book = store.Load(this);
                if (book == null) { AppLogger.App.Warn("Logbook load aborted (user cancelled conversion)"); return; }
                CreateOpenBackup(path);
                _logbookWindow?.Close();
                _logbook = book;
                _sessionLastWorked = "";
                ResetRetains();
                MyRefsLogbookOpened();
                _logStore = store;
                _settings.LastLogbookPath = path;
                _settings.Save();
                // Records whose band case was corrected are saved right away, so the file matches
                // what is shown.
                var normalized = _logbook.NormalizeBands();
                if (normalized > 0)
                {
                    store.Save(_logbook);
                    AppLogger.App.Info($"Normalized band case on {normalized} record(s); logbook saved.");
                }
                using (FreezeDrawing())
                {
                    ApplyStationFromLogbook();
                    mnuStationSetup.Enabled = true;
                    mnuSaveAs.Enabled = true;
                    mnuOpenLogbookLocation.Enabled = true;
                    UpdateTitle();
                    UpdateMyStationDisplay();
                    PushUdpStatus();
                    AppLogger.App.Info($"Logbook loaded: {_logbook.Records.Count} QSOs from {Path.GetFileName(path)}");
                    lblStatusLeft.Text = $"Loaded {_logbook.Records.Count} QSOs from {Path.GetFileNameWithoutExtension(path)}";
                    ResetUploadBullets();
                    UpdateUploadLabels();
                    UpdateWorkedBefore();
                    ContestLogbookChanged(quiet);
                }
                // After the UI is refreshed, the status line reports either a contest whose rules
                // are missing or the state of the definition.
                var need = _logbook.Contest;
                if (need != null && Contest.RulesMissing) SayContestRulesMissing(need, quiet);
                else SayDefinitionState();
            }
            catch (Exception ex)
            {
                AppLogger.App.Exception("Logbook load failed", ex);
                MessageBox.Show(this, "Could not load logbook:\n" + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        /// <summary>
        /// When the contest took in its definition, the log is saved through `SaveLog` if that is
        /// set, so the logbook keeps the rules it now carries.
        /// </summary>
        private void SayDefinitionState()
        {
            if (Contest.TookInDefinition)
            {
                Contest.SaveLog?.Invoke();
                string how = ContestFingerprint.Label(Contest.Current!, Contest.HaveRevision);
                lblStatusLeft.Text = Contest.Name + ": took in " + how +
                    " - this logbook now carries its own rules.";
            }
            else if (Contest.DefinitionDiffers)
                lblStatusLeft.Text = Contest.DefinitionNote;
        }
        /// <summary>
        /// Always logs a warning and sets the status line. The explanation box is shown only when
        /// not `quiet`.
        /// </summary>
        private void SayContestRulesMissing(ContestProfile need, bool quiet)
        {
            var (say, why) = ContestRulesMissingText(need, _settings.CtdFolder, Contest.On);
            AppLogger.App.Warn($"Contest logbook {need.Name} opened as an ordinary logbook: " +
                $"{ContestFingerprint.FileName(need)} is not usable in {_settings.CtdFolder}");
            lblStatusLeft.Text = say;
            if (quiet) return;
            MessageBox.Show(this, why, "Contest logbook opened without its definition",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        /// <summary>
        /// `canLog` selects the text. When the contest cannot run, the logbook is described as
        /// ordinary. When it can, only scoring is said to be missing. A blank revision adds nothing
        /// after the file name.
        /// </summary>
        internal static (string Say, string Why) ContestRulesMissingText(
            ContestProfile need, string ctdFolder, bool canLog)
        {
            var file = ContestFingerprint.FileName(need);
            var revision = need.SourceRevision.Trim().Length > 0 ? $" revision {need.SourceRevision}" : "";
            var where = $"This is a contest logbook for {need.Name}, which uses {file}{revision}." +
                $"\n\nThat definition is not in:\n{ctdFolder}\n\n";
            if (!canLog)
                return ($"{need.Name} is a contest logbook - opened as an ordinary one, {file} is missing.",
                    where + "The logbook is open and every QSO in it is there, but as an ORDINARY logbook: no " +
                    "contest entry boxes, no duplicate check and no score. Copy the definition into that folder " +
                    "and open the logbook again to work the contest.");
            return ($"{need.Name}: logging as usual, but nothing is counted - {file} is missing.",
                where + "You can work the contest as usual: the entry boxes, their captions and the duplicate " +
                "check come from the logbook itself. What the definition holds is the SCORING, so until it is " +
                "in that folder there is no score, no new-multiplier colour and no Cabrillo file. Nothing is " +
                "lost - every QSO you log now counts as soon as the definition is back.");
        }
        /// <summary>
        /// Hands the logbook's contest to the contest state, then rebuilds the serials, menus and
        /// score button from it. `Fire` runs before the serial is synced from the log.
        /// </summary>
        private void ContestLogbookChanged(bool quiet = false)
        {
            Contest.Adopt(_logbook.Contest);
            if (!quiet && _logbook.IsContestLog)
            {
                var asked = _logbook.Contest!;
                // While drawing is frozen, and once the window handle exists (which `BeginInvoke`
                // needs), the transmitter check is queued until afterwards. Otherwise it runs
                // immediately.
                if (Frozen && IsHandleCreated) BeginInvoke(new Action(() => TransmitterForm.Ensure(this, asked, _settings)));
                else TransmitterForm.Ensure(this, asked, _settings);
            }
            _serials.Clear();
            NoteSerialTop();
            mnuContest.Enabled = _logbook.IsContestLog;
            if (_btnScore != null) _btnScore.Visible = _logbook.IsContestLog && Contest.CanScore;
            _scoreWindow?.Refresh_();
            Contest.Fire();
            if (Contest.On)
            {
                var said = Contest.SyncSerialFromLog();
                if (said != null) lblStatusLeft.Text = _serialSaid = said;
            }
            RefreshSentExchange();
            ApplyContestUi();
        }
        /// <summary>
        /// Copies five station fields from the logbook into settings, using "" for missing keys.
        /// Macros are reloaded only when the operator changed, ignoring case.
        /// </summary>
        private void ApplyStationFromLogbook()
        {
            var oldOperator = _settings.StationOperator;
            _settings.StationCallsign = _logbook.StationGet("Callsign", "");
            _settings.StationOperator = _logbook.StationGet("Operator", "");
            _settings.StationLocator = _logbook.StationGet("Locator", "");
            _settings.StationLocation = _logbook.StationGet("Location", "");
            _settings.StationSection = _logbook.StationGet("ARRL Section", "");
            if (!string.Equals(oldOperator, _settings.StationOperator, StringComparison.OrdinalIgnoreCase))
            {
                // The entry macro set is reloaded only if one was already loaded, and the QSO
                // entry layout is rebuilt to match it.
                if (_entryMacros != null)
                {
                    _entryMacros = LoadRememberedMacroSet();
                    LayoutQsoEntry();
                }
                _cwWindow?.ReloadMacroBook();
            }
        }
        /// <summary>
        /// Imports an ADIF file into the open logbook, skipping records that match an existing one
        /// on callsign, date, band and mode. Each accepted record is added before the next one is
        /// checked, so duplicates within the same file are skipped too.
        /// </summary>
        internal void ImportAdif()
        {
            using var dlg = new OpenFileDialog
            {
                Title = "Import ADIF",
                Filter = "ADIF Files (*.adi;*.adif)|*.adi;*.adif|All Files (*.*)|*.*",
                InitialDirectory = ExportFolders.Ensure(ExportTopic.Adif),
            };
            if (dlg.ShowDialog(this) != DialogResult.OK) return;
            AppLogger.App.Info("ADIF import: " + dlg.FileName);
            try
            {
                var records = AdifHelper.Import(File.ReadAllText(dlg.FileName));
                int added = 0;
                foreach (var rec in records)
                {
                    var exists = _logbook.Records.Any(r =>
                        r.Callsign == rec.Callsign && r.Date == rec.Date &&
                        r.Band == rec.Band && r.Mode == rec.Mode);
                    // Each new record is auto-queued according to the setting before it is added
                    // to the logbook.
                    if (!exists)
                    {
                        bool queue = _settings.AutoQueueAdif;
                        AutoQueue(rec, queue);
                        _logbook.AddRecord(rec);
                        added++;
                    }
                }
                // The logbook is saved once after the loop, and only if a store is open.
                _logStore?.Save(_logbook);
                _logbookWindow?.UpdateQueueButton();
                _logbookWindow?.UpdateLotwButton();
                // Duplicates are the total minus the added count. For example, 5 imported records
                // with 2 matches give 3 added and 2 skipped.
                AppLogger.App.Info($"ADIF import complete: {added} added, {records.Count - added} duplicates skipped");
                MessageBox.Show(this, $"Imported {added} QSOs ({records.Count - added} duplicates skipped).", "Import complete", MessageBoxButtons.OK, MessageBoxIcon.Information);
                LogbookContentsChanged();
            }
            catch (Exception ex)
            {
                AppLogger.App.Exception("ADIF import failed", ex);
                MessageBox.Show(this, "Import error:\n" + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
