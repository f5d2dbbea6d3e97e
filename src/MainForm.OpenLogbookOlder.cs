using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using ShackAssistant.Controls;
using ShackAssistant.Forms;
using ShackAssistant.Helpers;
using ShackAssistant.Helpers.Net;
using ShackAssistant.Models;
using static ShackAssistant.Helpers.ContestFingerprint;
using Message = ShackAssistant.Models.Message;

namespace ShackAssistant
{
    public partial class MainForm : Form
    {
        // ── Network logbook (session only; opening one never changes the server) ──

        /// <summary>Show the machines on the network so a missing contest
        /// definition can be fetched from one that has it; once it arrives the
        /// logbook is opened again.</summary>
        private void ShowStationsFor(NetworkLogStore net, ContestProfile? contest, string remembered)
        {
            // Only one stations window at a time; an earlier one is closed before the new one
            // replaces it.
            if (_netStationsWindow is { IsDisposed: false } open) open.Close();
            var w = new NetworkStationsForm(() => net.Stations(), _settings, net.Display,
                Wanted(contest), Fetcher(net), null, null);
            _netStationsWindow = w;
            // A later window may already have taken the field, so only clear it if it still points
            // at this one.
            w.FormClosed += (_, _) => { if (_netStationsWindow == w) _netStationsWindow = null; };
            // Fetched may be raised off the UI thread, so closing the window and reopening the
            // logbook are marshalled back with BeginInvoke.
            w.Fetched += () => BeginInvoke(new Action(() =>
            {
                // The operator may have closed the window already by the time the fetch finishes.
                if (!w.IsDisposed) w.Close();
                OpenStore(net, remembered);
            }));
            w.Show(this);
        }

        /// <summary>
        /// Null when there is no contest or its definition has no file name, and then the stations
        /// window has nothing specific to fetch.
        /// </summary>
        private static NetworkStationsForm.Wanted? Wanted(ContestProfile? c)
        {
            if (c != null && FileName(c).Length != 0)
                return new NetworkStationsForm.Wanted(CtdShare.FolderOf(c.SourceFile), FileName(c), Label(c, null));
            return null;
        }

        private NetworkStationsForm.Fetcher Fetcher(NetworkLogStore net) =>
            new(net.AskFor, net.Collect, net.Unask,
                (folder, files) => CtdShare.Write(_settings.CtdFolder, folder, files));

        /// <summary>Answer the other stations that asked this one for a contest
        /// definition.</summary>
        private void ServeDefinitions(NetworkLogStore net)
        {
            // One failing request stops the rest of this round but never escapes into the caller;
            // it is only logged.
            try
            {
                // Each request is answered even when the definition cannot be read: files is null
                // then and the reason goes back with the answer instead.
                foreach (var (who, folder) in net.Requests())
                {
                    var files = CtdShare.Read(_settings.CtdFolder, folder, out string? why);
                    net.Answer(who, folder, files, why);
                    AppLogger.App.Info($"Definition {folder} for {who}: " + (files == null ? why : $"{files.Count} files"));
                }
            }
            catch (Exception ex) { AppLogger.App.Warn("Sharing a definition: " + ex.Message); }
        }

        private void TakeFromServer(NetworkLogStore.Update update)
        {
            // The poll that produced this update has finished, so the next one may start.
            _netBusy = false;
            // The head is taken before the QSO changes, so the changes are merged under the
            // station block and contest they were made with.
            if (update.HeadChanged) TakeHeadFromServer();
            TakeFromElsewhere(update.Changes, "another station", false);
        }

        /// <summary>Merge QSOs changed somewhere else into the open logbook and
        /// bring the screen up to date with them.</summary>
        private void TakeFromElsewhere(IReadOnlyList<LogChange> changes, string who, bool keep)
        {
            // Nothing was sent, so the screen and the log are left exactly as they are.
            if (changes.Count == 0) return;
            var done = LogMerge.Apply(_logbook, changes);
            // Every change may already be present, and then there is nothing to redraw or
            // announce.
            if (done.Nothing) return;
            LogbookContentsChanged();
            _logbookWindow?.RefreshGrid();
            _logbookWindow?.UpdateQueueButton();
            _logbookWindow?.UpdateLotwButton();
            // Only callers that pass keep write the merged log back; server updates pass false
            // because those changes already live on the server.
            if (keep) _logStore?.SaveAsync(_logbook);
            Say(done + " on " + who, false);
            // Merged QSOs can move the provisional score and serial, so the sent exchange is
            // worked out again from the log.
            if (Contest.On)
            {
                Contest.ProvisionalFromLog();
                RefreshSentExchange();
            }
            // The serial line in the status bar follows the log, unless something
            // else has been said there since.
            if (Contest.On && _serialSaid.Length > 0 && lblStatusLeft.Text == _serialSaid)
            {
                // Null means there is no serial line to show, and then the old text stays.
                string? line = Contest.SerialLineNow();
                if (line != null) lblStatusLeft.Text = _serialSaid = line;
            }
        }

        /// <summary>The station block or the contest was changed on another
        /// station: take both over from the server.</summary>
        private void TakeHeadFromServer()
        {
            // Only a network logbook has a head on a server; for any other store this does
            // nothing.
            if (_logStore is not NetworkLogStore net) return;
            Dictionary<string, string> station;
            ContestProfile? contest;
            try
            {
                (station, contest) = net.ReadHead();
            }
            catch (Exception ex)
            {
                // A failed read leaves the station block and contest exactly as they were rather
                // than half replaced.
                AppLogger.App.Exception("Logbook server: reading the contest and station block", ex);
                return;
            }
            // Cleared first so keys deleted on the other station do not linger here.
            _logbook.Station.Clear();
            foreach (var kv in station) _logbook.Station[kv.Key] = kv.Value;
            _logbook.Contest = contest;
            ApplyStationFromLogbook();
            // A QSO being entered keeps the rules it was started under.
            bool busy = txtCallsign.Text.Trim().Length > 0 || Contest.HasReservation;
            // With a QSO in progress the new rules are held back (RulesPending) and only take
            // effect once that QSO is done.
            bool contestChanged = Contest.Follow(contest, !busy);
            PushUdpStatus();
            UpdateTitle();
            string said = !contestChanged ? "Station details changed on another station."
                : Contest.RulesPending ? "The contest was changed on another station - it takes effect after this QSO."
                : "The contest was changed on another station.";
            lblStatusLeft.Text = said;
            AppLogger.App.Info("Logbook server: " + said);
        }

        /// <summary>
        /// Without a store path, the station callsign stands in as the name, or an empty string
        /// when there is none.
        /// </summary>
        private string CurrentLogbookName
        {
            get
            {
                string? path = _logStore?.Path;
                if (path == null)
                    return _logbook.Station.TryGetValue("Callsign", out string? call) ? call : "";
                return Path.GetFileNameWithoutExtension(path);
            }
        }

        internal NetworkServer? SessionServer
        {
            get
            {
                // The active server is read from settings only once per session, because a
                // settings change alone must not move the session onto another network.
                if (!_sessionServerRead) { _sessionServer = NetworkServers.Active(_settings); _sessionServerRead = true; }
                return _sessionServer;
            }
        }

        /// <summary>The server panel has been switched to another network - take it
        /// up now, as at the start. Called when the panel is shown and again when
        /// it is left, because it only changes a setting, which only reaches the
        /// programme when something reads it. Switching discards the open network
        /// logbook, since it belongs to the network being left: working on it
        /// would put one network's QSOs on another. The panel's disk settings are
        /// left alone either way.</summary>
        private void SwitchServerIfChosen()
        {
            var chosen = NetworkServers.Active(_settings);
            // Nothing happens when no server is chosen or when the chosen one is the server
            // already in use, compared without regard to case.
            if (chosen is null || string.Equals(chosen.Name, SessionServer?.Name,
                StringComparison.OrdinalIgnoreCase)) return;
            // Pull the old QSOs off the screen FIRST, while the old log still knows
            // its own rules - then clear the contest state too, so the new
            // network's station never inherits a field layout and a score.
            bool hadNetworkLog = _logStore is NetworkLogStore;
            // Only a network logbook is closed; a local file does not belong to any network and
            // stays open.
            if (hadNetworkLog) CloseLogbook();
            // The session server moves here too, so later polling and opening use the new network.
            _sessionServer = chosen; _sessionServerRead = true;
            SetStatusLeft("Server: " + chosen.Name);
            AppLogger.App.Info($"Logbook server switched to {chosen.Name} ({chosen.User}@{chosen.Host}:{chosen.Port})"
                + (hadNetworkLog ? ", closing the logbook that was open" : ""));
        }

        /// <summary>Close the open logbook without touching the panel or the stored
        /// server: for when the network the log lived on is no longer the one in
        /// use. QSOs already saved are untouched; nothing is written back, and
        /// the logbook is no longer remembered as the last one opened.</summary>
        private void CloseLogbook()
        {
            _logbookWindow?.Close();
            _logStore = null;
            _logbook = LogBook.New();
            _sessionLastWorked = "";            // the work done belonged to the old log
            // Cleared so the next start does not try to reopen a logbook from the network just
            // left.
            _settings.LastLogbookPath = "";
            _settings.Save();
            // Everything that depends on the log is redrawn against the empty logbook in one pass
            // while drawing is frozen.
            using (FreezeDrawing()) { ApplyStationFromLogbook(); UpdateMyStationDisplay(); PushUdpStatus(); ContestLogbookChanged(); LogbookContentsChanged(); }
        }

        private void OpenNetworkLogbook()
        {
            // The currently open network target is passed so the dialog can tell which logbook is
            // already open.
            using var dlg = new NetworkLogbookForm(_settings, SessionServer, _logbook,
                CurrentLogbookName, (_logStore as NetworkLogStore)?.Target);
            // The dialog asks for a new logbook's station details here.
            dlg.AskStation = AskStationForNew;
            dlg.CloseOpen = CloseLogbook;
            if (dlg.ShowDialog(this) != DialogResult.OK) return;
            var logbook = dlg.Chosen;
            // OK with nothing chosen is treated like cancel.
            if (logbook is null) return;
            // Make sure the network in use is the one that was asked for, before
            // any polling starts against the wrong one.
            var srv = dlg.ChosenServer;
            if (srv is not null && !string.Equals(srv.Name, SessionServer?.Name, StringComparison.OrdinalIgnoreCase))
            {
                _sessionServer = srv; _sessionServerRead = true;
                // The choice is saved as the active server, so the next start goes to the same
                // network.
                _settings.ActiveServerName = srv.Name; _settings.Save();
                AppLogger.App.Info($"Session server is now {srv.Name} - a logbook was opened on it");
            }
            // The URI is what is remembered, so the next start reopens this same network logbook.
            OpenStore(new NetworkLogStore(logbook), logbook.Uri);
        }

        /// <summary>Say that the remembered logbook could not be opened, quietly.
        /// Without this a failed open left the previous screen up with nothing
        /// said, which read as the programme refusing to start properly.</summary>
        private void NoLastLogbook(string what, string? why = null)
        {
            // A network URI is shown by its display form, falling back to the raw text when it
            // cannot be parsed, and a file by its name alone.
            string file = NetworkTarget.IsUri(what)
                ? NetworkTarget.Parse(what)?.Display ?? what
                : Path.GetFileName(what);
            lblStatusLeft.Text = "Logbook not found: " + file;
            AppLogger.App.Warn("Last logbook not opened: " + what + (why is { Length: > 0 } ? " - " + why : ""));
        }

        /// <summary>Open whatever the store points at: local or network. Reloads
        /// of a changed network copy go through here too, so there is one place
        /// that knows how to tell them apart.</summary>
        private void OpenStore(ILogStore store, string remembered, bool quiet = false)
        {
            try
            {
                Cursor = Cursors.WaitCursor;
                var logbook = store.Load(this);
                // Null means the load was abandoned, and then the logbook already open stays in
                // use.
                if (logbook is null) return;
                // A contest logbook that cannot be worked without a definition
                // this machine does not have is not opened. Say so, and how to
                // get it (network logbooks know where it already is).
                if (ContestState.CannotRun(logbook.Contest, _settings.CtdFolder))
                {
                    var need = logbook.Contest!;
                    string wantMsg = $"This logbook is for the contest {need.Name}, which uses {FileName(need)}"
                        + (need.SourceRevision.Trim().Length > 0 ? $" revision {need.SourceRevision}" : "") + ".\n\n"
                        + $"That definition is not in:\n{_settings.CtdFolder}\n\n"
                        + "This logbook does not carry the rules itself - it was made before a contest logbook "
                        + "did that - so without the file this machine has no entry boxes, no points and no "
                        + "multipliers, and the logbook is not opened. Copy the definition from a machine that "
                        + "has it and try again.";
                    AppLogger.App.Warn($"Logbook not opened: {store.Display} needs {need.SourceFile}");
                    // A quiet open, such as at start-up, only writes to the status bar and shows
                    // no dialog.
                    if (quiet) { lblStatusLeft.Text = $"{store.Display} needs {FileName(need)}."; return; }
                    // Only a network store knows of other stations, so only then is fetching the
                    // definition offered.
                    if (store is NetworkLogStore netStore)
                    {
                        if (MessageBox.Show(this, wantMsg
                                + "\n\nShow the machines on the network, so you can fetch it from one that has it?",
                                "Cannot open this logbook", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
                            ShowStationsFor(netStore, logbook.Contest, remembered);
                    }
                    else MessageBox.Show(this, wantMsg, "Cannot open this logbook", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                // A logbook with no local file behind it gets a backup copy under
                // its own name, so its QSOs also exist on this machine.
                if (store.Path is null) WriteBackupCopy(logbook, store.BackupName);
                _logbookWindow?.Close();
                _logbook = logbook;
                _sessionLastWorked = "";
                _logStore = store;
                // The remembered string, not the store, is what the next start opens again.
                _settings.LastLogbookPath = remembered;
                _settings.Save();
                using (FreezeDrawing())
                {
                    ApplyStationFromLogbook();
                    mnuStationSetup.Enabled = true;
                    mnuSaveAs.Enabled = true;
                    mnuOpenLogbookLocation.Enabled = store.Path is not null;
                    UpdateTitle();
                    UpdateMyStationDisplay();
                    PushUdpStatus();
                    AppLogger.App.Info($"Logbook opened: {_logbook.Records.Count} QSOs from {store.Display}");
                    lblStatusLeft.Text = $"Loaded {_logbook.Records.Count} QSOs from {store.Display}";
                    ResetUploadBullets();
                    UpdateUploadLabels();
                    UpdateWorkedBefore();
                    // quiet is passed on so the start-up open shows no transmitter dialog.
                    ContestLogbookChanged(quiet);
                }
            }
            catch (Exception ex)
            {
                // A quiet open only reports in the status bar and log, with no message box.
                if (quiet) { NoLastLogbook(remembered, ex.Message); return; }
                AppLogger.App.Exception("Logbook open failed", ex);
                MessageBox.Show(this, "Could not open the logbook:\n" + ex.Message, "Error",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally { Cursor = Cursors.Default; }
        }

        /// <summary>True when the opened file is already inside the configured
        /// backup folder - opening a backup must not make a copy of it, because
        /// a backup of a backup would fill the folder with identical bytes and
        /// the repeated-content cleanup would immediately delete them again.</summary>
        private static bool InBackupFolder(string file, string backupDir)
        {
            try
            {
                // Both sides are made full and lose any trailing separator, so relative paths and
                // "dir\" still compare equal to "dir".
                string dir = Path.GetFullPath(Path.GetDirectoryName(Path.GetFullPath(file)) ?? "")
                                 .TrimEnd(Path.DirectorySeparatorChar);
                string backup = Path.GetFullPath(backupDir).TrimEnd(Path.DirectorySeparatorChar);
                return string.Equals(dir, backup, StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        /// <summary>Write <paramref name="book"/> as a backup copy next to the
        /// normal ones, timestamped and named <paramref name="name"/>. Used for
        /// logbooks that have no local file, such as those on a network
        /// logbook server. Nothing is written when there is no name.</summary>
        private void WriteBackupCopy(LogBook book, string name)
        {
            try
            {
                string dir = _settings.BackupFolder;
                // No folder or no name means no backup, and that is not treated as an error.
                if (string.IsNullOrEmpty(dir) || name.Length == 0) return;
                if (!AppSettings.EnsureFolder(dir)) return;
                // Backups are named by the second, for example 20240101_120000_name, so two opens
                // within one second would collide.
                string stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
                string dest = Path.Combine(dir, stamp + "_" + name);
                // The first copy from that second is kept rather than overwritten.
                if (File.Exists(dest)) return; // 1-second timestamp; open again later
                new JsonLogStore(dest).Save(book);
                AppLogger.App.Info($"Open backup written: {dest} ({book.Records.Count} QSOs)");
                // Only reached after a copy has been written, so cleanup runs only when the folder
                // has grown.
                RunBackupCleanup();
            }
            catch (Exception ex) { AppLogger.App.Exception("Open backup failed", ex); }
        }

        /// <summary>Copy a just-opened local logbook into the backup folder
        /// (timestamped, like the save-time backups) so every open event is a
        /// restore point - even if the logbook then sits unmodified and nothing
        /// else backs the same activity up. Best-effort: a locked or missing
        /// source file is logged and skipped, never blocks the open.</summary>
        private void CreateOpenBackup(string sourcePath)
        {
            try
            {
                string dir = _settings.BackupFolder;
                if (string.IsNullOrEmpty(dir) || !File.Exists(sourcePath)) return;
                // Opening a backup never makes a copy of itself, see InBackupFolder.
                if (InBackupFolder(sourcePath, dir))
                {
                    AppLogger.App.Info("Opened a backup; not making a backup of it");
                    return;
                }
                Directory.CreateDirectory(dir);
                string stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
                string name = Path.GetFileName(sourcePath);
                string dest = Path.Combine(dir, stamp + "_" + name);
                // With overwrite off, a second open within the same second throws, and that is
                // logged and skipped by the catch below.
                File.Copy(sourcePath, dest, overwrite: false);
                AppLogger.App.Info($"Open backup created: {dest}");
                RunBackupCleanup();
            }
            catch (Exception ex) { AppLogger.App.Exception("Open backup failed", ex); }
        }

        /// <summary>BackupCleanup.Run walks the whole backup folder; never block
        /// the UI thread on it.</summary>
        private void RunBackupCleanup()
        {
            if (!_settings.BackupAutoClean) return;
            string folder = _settings.BackupFolder;
            // Both limits are at least 1, so a zero or negative setting can never delete every
            // backup.
            int days = Math.Max(1, _settings.BackupKeepDays);
            int floor = Math.Max(1, _settings.BackupKeepPerLogbook);
            // The settings are copied into locals first, so the background task does not read them
            // while they are being changed.
            Task.Run(() =>
            {
                try
                {
                    (int removed, long freed) = BackupCleanup.Run(folder, days, floor);
                    if (removed > 0)
                        AppLogger.App.Info($"Backup cleanup: removed {removed} backup(s) older than {days} days "
                                           + $"(keeping the newest {floor} per logbook), freed {freed / 1048576.0:0.0} MB");
                }
                catch (Exception ex) { AppLogger.App.Exception("Backup cleanup", ex); }
            });
        }

        private void LoadLogbookFile(string path, bool quiet = false)
        {
            // A fresh logbook clears the Club Log block left from the previous one.
            ResetClubLogBlocked();
            AppLogger.App.Info($"Logbook load: {path}");
            try
            {
                ILogStore store = LogStores.For(path);
                LogBook? logbook = store.Load(this);
                if (logbook is null) { AppLogger.App.Warn("Logbook load aborted (user cancelled conversion)"); return; }
                // The backup copies the file as it is on disk, before the band fix below is saved
                // into it.
                CreateOpenBackup(path);
                _logbookWindow?.Close();
                _logbook = logbook;
                _sessionLastWorked = "";
                _logStore = store;
                _settings.LastLogbookPath = path;
                _settings.Save();
                // Older files hold bands in .NET's ToString() casing ("10meter").
                // Fix that on load so upload programs recognise every row.
                int normalized = _logbook.NormalizeBands();
                // Only written back when something actually changed, so a clean file is never
                // rewritten just by opening it.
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
                // Once the logbook is open, say what became of its contest
                // definition: missing here, taken into the logbook, or different
                // from the file.
                var own = _logbook.Contest;
                // A contest logbook without usable rules gets the missing-definition notice; every
                // other log gets the definition state.
                if (own is not null && Contest.RulesMissing)
                    SayContestRulesMissing(own, quiet);
                else SayDefinitionState();
            }
            catch (Exception ex)
            {
                AppLogger.App.Exception("Logbook load failed", ex);
                MessageBox.Show(this, "Could not load logbook:\n" + ex.Message,
                    "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>Say what happened to this logbook's definition, once, where
        /// the operator reads it - the status bar. Taking a rules file in is a
        /// change they should know about: the QSOs it is about to score are
        /// already there, and from here on the logbook agrees with the score.</summary>
        private void SayDefinitionState()
        {
            // Saved straight away, so other copies of the log also carry the rules it took in.
            if (Contest.TookInDefinition)
            {
                // The rules now live in the logbook itself; write it back
                // straight away so every other copy of it carries them too.
                Contest.SaveLog?.Invoke();
                string shown = Label(Contest.Current, Contest.HaveRevision);
                lblStatusLeft.Text = $"{Contest.Name}: took in {shown} - this logbook now carries its own rules.";
            }
            else if (Contest.DefinitionDiffers)
            {
                lblStatusLeft.Text = Contest.DefinitionNote;
            }
        }

        /// <summary>A contest logbook whose definition is not here opened as an
        /// ordinary logbook - its QSOs are all still there. What has to be said
        /// is what that means, and that it is recoverable: bringing the file
        /// back gives the contest engine back in full. Said once per load, not
        /// per QSO.</summary>
        private void SayContestRulesMissing(ContestProfile need, bool quiet)
        {
            (string status, string box) = ContestRulesMissingText(need, _settings.CtdFolder, Contest.On);
            AppLogger.App.Warn($"Contest logbook {need.Name} opened as an ordinary logbook: {FileName(need)} is not usable in {_settings.CtdFolder}");
            lblStatusLeft.Text = status;
            // The status line is always set; only the dialog is held back when quiet.
            if (quiet) return;   // loading a file at startup must not interrupt anyone
            MessageBox.Show(this, box, "Contest logbook opened without its definition",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>The two things that can be said when a contest's definition
        /// is not here - the status-bar line and the dialog. Which of the two is
        /// shown depends on whether the programme can work the contest at all.</summary>
        internal static (string Status, string Box) ContestRulesMissingText(ContestProfile need, string ctdFolder, bool canLog)
        {
            string file = FileName(need);
            string revision = need.SourceRevision.Trim().Length > 0 ? $" revision {need.SourceRevision}" : "";
            string where = $"That definition is not in:\n{ctdFolder}\n\n";
            // canLog decides the wording: with it the contest is worked as usual and only scoring
            // is missing, without it the log is opened as an ordinary one.
            if (!canLog)
                return (need.Name + " is a contest logbook - opened as an ordinary one, " + file + " is missing.",
                    $"This is a contest logbook for {need.Name}, which uses {file}{revision}.\n\n"
                    + where
                    + "The logbook is open and every QSO in it is there, but as an ORDINARY logbook: "
                    + "no contest entry boxes, no duplicate check and no score. Copy the definition into "
                    + "that folder and open the logbook again to work the contest.");
            return (need.Name + ": logging as usual, but nothing is counted - " + file + " is missing.",
                $"This is a contest logbook for {need.Name}, which uses {file}{revision}.\n\n"
                + where
                + "You can work the contest as usual: the entry boxes, their captions and the duplicate "
                + "check come from the logbook itself. What the definition holds is the SCORING, so "
                + "until it is in that folder there is no score, no new-multiplier colour and no "
                + "Cabrillo file. Nothing is lost - every QSO you log now counts as soon as the "
                + "definition is back.");
        }

        /// <summary>A different log is now in use, or its station details or
        /// contest changed: take over its contest rules, or let go of them.
        /// Called on every path that opens, reloads or replaces the log - and
        /// once at start-up, which must not open a rig dialog before anyone has
        /// asked for one.</summary>
        private void ContestLogbookChanged(bool quiet = false)
        {
            // A null contest lets go of any contest rules still held from the previous log.
            Contest.Adopt(_logbook.Contest);
            // A contest logbook makes sure a transmitter is set up, rather than
            // finding out only when CW is pressed mid-pileup. While drawing is
            // frozen the check waits until the form has been drawn again.
            if (!quiet && _logbook.IsContestLog)
            {
                ContestProfile asked = _logbook.Contest!;
                // While drawing is frozen the check is deferred until the freeze has ended, and
                // only if a handle exists to BeginInvoke on.
                if (Frozen && IsHandleCreated) BeginInvoke(new Action(() => TransmitterForm.Ensure(this, asked, _settings, staying: false)));
                else TransmitterForm.Ensure(this, asked, _settings, staying: false);
            }
            // serial keys are the records already logged; a different log is a different numbering
            _serials.Clear();
            NoteSerialTop();
            mnuContest.Enabled = _logbook.IsContestLog;
            if (_btnScore != null) _btnScore.Visible = _logbook.IsContestLog && Contest.CanScore;
            _scoreWindow?.Refresh_();
            Contest.Fire();
            // A serial contest needs its own number per log; when the log already
            // says where it got to, start there rather than writing a number the
            // log has to be edited to correct.
            if (Contest.On)
            {
                // Null means the log does not say where the serial got to, and then the status bar
                // is left as it is.
                string? start = Contest.SyncSerialFromLog();
                if (start != null) lblStatusLeft.Text = _serialSaid = start;
            }
            RefreshSentExchange();
            ApplyContestUi();
        }

        private void ApplyStationFromLogbook()
        {
            string priorOperator = _settings.StationOperator;
            _settings.StationCallsign  = _logbook.StationGet("Callsign", "");
            _settings.StationOperator  = _logbook.StationGet("Operator", "");
            _settings.StationLocator   = _logbook.StationGet("Locator", "");
            _settings.StationLocation  = _logbook.StationGet("Location", "");
            _settings.StationSection   = _logbook.StationGet("ARRL Section", "");
            // Macro sets are remembered per operator, so they are only reloaded when the operator
            // really changes, compared without regard to case.
            if (!string.Equals(priorOperator, _settings.StationOperator, StringComparison.OrdinalIgnoreCase))
            {
                // If the entry macros were never built, there is nothing to rebuild yet.
                if (_entryMacros != null)
                {
                    _entryMacros = LoadRememberedMacroSet();
                    LayoutQsoEntry();
                }
                _cwWindow?.ReloadMacroBook();
            }
        }

        internal void ImportAdif()
        {
            using var dlg = new OpenFileDialog { Title = "Import ADIF", Filter = "ADIF Files (*.adi;*.adif)|*.adi;*.adif|All Files (*.*)|*.*" };
            if (dlg.ShowDialog(this) != DialogResult.OK) return;
            AppLogger.App.Info($"ADIF import: {dlg.FileName}");
            try
            {
                var imported = AdifHelper.Import(File.ReadAllText(dlg.FileName));
                int added = 0;
                foreach (var rec in imported)
                {
                    // A duplicate needs the same callsign, date, band and mode; a second QSO on
                    // another band or mode is still imported.
                    bool dup = _logbook.Records.Any(r => r.Callsign == rec.Callsign && r.Date == rec.Date && r.Band == rec.Band && r.Mode == rec.Mode);
                    if (!dup)
                    {
                        // Queued before the record is added, so the upload setting is applied
                        // while the record is new.
                        AutoQueue(rec, _settings.AutoQueueAdif);
                        _logbook.AddRecord(rec);
                        added++;
                    }
                }
                // Saved once after the whole import, not once per record.
                _logStore?.Save(_logbook);
                _logbookWindow?.UpdateQueueButton();
                _logbookWindow?.UpdateLotwButton();
                AppLogger.App.Info($"ADIF import complete: {added} added, {imported.Count - added} duplicates skipped");
                MessageBox.Show(this, $"Imported {added} QSOs ({imported.Count - added} duplicates skipped).", "Import complete", MessageBoxButtons.OK, MessageBoxIcon.Information);
                LogbookContentsChanged();
            }
            catch (Exception ex)
            {
                AppLogger.App.Exception("ADIF import failed", ex);
                MessageBox.Show(this, "Import error:\n" + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void QrzUploadAsync(QsoRecord rec)
        {
            // Uploads happen only when the logbook's own QRZUpload flag reads True, in any case.
            if (!_logbook.StationGet("QRZUpload", "").Equals("True", StringComparison.OrdinalIgnoreCase)) return;
            string apiKey = _logbook.StationGet("QRZAPI", "").Trim();
            if (string.IsNullOrEmpty(apiKey)) { AppLogger.QrzUpload.Warn("Upload skipped — API key not configured"); return; }
            // The ADIF text and callsign are taken on the UI thread before the task starts, so the
            // task never touches the record or settings.
            string adif = AdifHelper.ExportSingle(rec, _settings.StationCallsign);
            string callsign = rec.Callsign;
            Task.Run(async () =>
            {
                try
                {
                    AppLogger.QrzUpload.Info($"Uploading {callsign}");
                    string result = await QrzService.UploadQsoAsync(adif, apiKey);
                    // Success is read only from this result prefix; any other text counts as a
                    // failure.
                    bool ok = result.StartsWith("QRZ upload OK");
                    if (ok) AppLogger.QrzUpload.Info($"Upload OK: {callsign}");
                    else AppLogger.QrzUpload.Warn($"Upload failed: {callsign} — {result}");
                    Invoke(() =>
                    {
                        // Only the first failure in a session raises a dialog; later ones only
                        // turn the bullet red.
                        if (ok) SetQrzBullet(Color.LimeGreen);
                        else { SetQrzBullet(Color.Red); if (!_qrzErrorShown) { _qrzErrorShown = true; MessageBox.Show(this, result, "QRZ Upload Error", MessageBoxButtons.OK, MessageBoxIcon.Warning); } }
                    });
                }
                catch (Exception ex)
                {
                    AppLogger.QrzUpload.Exception("Upload exception", ex);
                    Invoke(() => { SetQrzBullet(Color.Red); if (!_qrzErrorShown) { _qrzErrorShown = true; MessageBox.Show(this, ex.Message, "QRZ Upload Error", MessageBoxButtons.OK, MessageBoxIcon.Warning); } });
                }
            });
        }
    }
}
