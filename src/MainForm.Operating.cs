using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Forms;
using ShackAssistant.Forms;
using ShackAssistant.Helpers;
using ShackAssistant.Models;

namespace ShackAssistant;

public partial class MainForm
{
    // --- Logbook file ---------------------------------------------------
    private void BackupAndSave(QsoRecord? logged = null)
    {
        try
        {
            string? backupFolder = _settings.BackupFolder;
            if (!string.IsNullOrEmpty(backupFolder))
            {
                // A store without a file path can't be copied with File.Copy, so it writes its own
                // backup under BackupName. Either branch runs at most once per calendar day, and
                // always before the save below, so the copy holds the previously saved state.
                if (_logStore is { Path: null } && DateTime.Today > _lastBackupDate)
                {
                    WriteBackupCopy(_logbook, _logStore.BackupName);
                    _lastBackupDate = DateTime.Today;
                }
                else if (File.Exists(_logbookPath) && DateTime.Today > _lastBackupDate)
                {
                    Directory.CreateDirectory(backupFolder);
                    string stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
                    // A logbook "field.db" becomes "field_<yyyyMMdd_HHmmss>.db" in the backup
                    // folder.
                    string backupName = Path.GetFileNameWithoutExtension(_logbookPath) + "_" + stamp
                                        + Path.GetExtension(_logbookPath);
                    string backupPath = Path.Combine(backupFolder, backupName);
                    // Overwrite means a name clash replaces the older copy instead of throwing.
                    File.Copy(_logbookPath, backupPath, overwrite: true);
                    _lastBackupDate = DateTime.Today;
                    AppLogger.App.Info("Daily backup created: " + backupPath);
                    // Old backups are pruned only in the file-copy branch.
                    RunBackupCleanup();
                }
            }

            // When a QSO was just added, only that one is saved; otherwise the whole logbook.
            if (logged != null) _logStore?.Added(_logbook, logged);
            else _logStore?.SaveAsync(_logbook);
            // Checked after the save call, so the message reflects whether that save could reach
            // the server.
            if (_logStore is NetworkLogStore held && held.Unsent)
                SetStatusLeft("Logbook server not reachable - QSO kept here, it goes up when the connection is back");
            else AppLogger.App.Info($"Logbook saved: {_logbook.Records.Count} QSOs → {_logStore?.Display}");
        }
        catch (Exception ex)
        {
            // This also catches a failed backup. In that case the save in this try block doesn't
            // run.
            AppLogger.App.Exception("Logbook save failed", ex);
            MessageBox.Show(this, "Save error: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private void WipeFields(bool clearSpot = true, bool keepPath = false)
    {
        txtCallsign.Text = "";
        txtName.Text = "";
        _qrzCall = "";
        txtQslVia.Text = "";
        txtComment.Text = "";
        txtLocator.Text = "";
        txtRcvEx.Text = "";
        Contest.DropReservation();
        // Taken before RefreshSentExchange, so the box keeps the last confirmed number after the
        // reservation is dropped.
        _sentExAuto = txtSentEx.Text;        // last confirmed number, is what stays in the box
        RefreshSentExchange();
        // Only text-box contest fields are cleared; other inputs keep their values for the next
        // QSO.
        foreach ((Label _, Control inputControl, bool textBox, _, _) in _contestFields)
            if (textBox)
                ((TextBox)inputControl).Text = "";
        // keepPath leaves the satellite and propagation choices as they are for the next QSO.
        if (!keepPath)
        {
            if (cmbSatellite.Items.Count > 0) cmbSatellite.SelectedIndex = 0;
            if (cmbPropagation.Items.Count > 0) cmbPropagation.SelectedIndex = 0;
        }
        // Runs after the satellite choice may have changed, so the dependent fields follow it.
        ApplyQoSatFields();
        // Submode resets to (none) every time
        if (cmbSubmode.Items.Count > 0) cmbSubmode.SelectedIndex = 0;
        lblStatusLeft.Text = "";
        ClearDxccDisplay();
        // Default reports for the current mode
        string defaultRst = Rst.DefaultFor(cmbMode.SelectedItem?.ToString());
        txtSent.Text = defaultRst;
        txtReceived.Text = defaultRst;
        if (clearSpot && _dxClusterWindow != null && !_dxClusterWindow.IsDisposed)
            _dxClusterWindow.SetSpottingFields("", "", "");   // clear spotting data after logging
        UpdateWorkedBefore();
    }

    // The folder of the last logbook, or the default log folder when that is gone.
    internal string LogbookStartFolder
    {
        get
        {
            // An empty path has no directory, so with no last logbook the default log folder is
            // used.
            string? dir = Path.GetDirectoryName(_settings.LastLogbookPath ?? "");
            return !string.IsNullOrEmpty(dir) && Directory.Exists(dir) ? dir : AppSettings.LogFolder;
        }
    }

    private void NewLogbook()
    {
        if (AskNewLogbookKind() is not { } kind)
        {
            return;
        }

        ContestProfile? contest = null;
        string suggest = "";
        if (kind == NewLocalKind.Contest)
        {
            using NewContestLogForm form = new(_settings);
            if (form.ShowDialog(this) != DialogResult.OK)
            {
                return;
            }

            if (form.Contest.Name.Trim().Length == 0)
            {
                MessageBox.Show(this, "That contest has no name. Choose a definition from the contest folder first.",
                    "New contest log", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            contest = form.Contest;
            // The suggestion is the station callsign, the contest name and the UTC year joined by
            // hyphens, e.g. CALL-NAME-YYYY.
            suggest = $"{_settings.StationCallsign}-{contest.Name}-{DateTime.UtcNow:yyyy}";
        }

        Dictionary<string, string>? station = AskStationForNew(kind != NewLocalKind.Plain);
        if (station == null)
        {
            return;
        }

        using SaveFileDialog dlg = NewLogbookFileDialog(SqliteLogStore.EngineVersion.Length > 0, kind == NewLocalKind.Plain, suggest, LogbookStartFolder);
        if (dlg.ShowDialog(this) == DialogResult.OK)
        {
            StartNewLogbook(dlg.FileName, contest, station);
        }
    }

    // Station details for a new logbook, or null when cancelled or incomplete. A plain log
    // drops the ARRL section.
    private Dictionary<string, string>? AskStationForNew(bool contestLog = false)
    {
        // The upload passwords are not carried over: a new logbook is a new place, and each
        // of its servers gets asked for afresh.
        var station = StationSetupForm.WithoutUploads(_logbook.Station);
        // A missing key reads as empty, so it counts as not filled in.
        string V(string k) => station.TryGetValue(k, out string? s) ? s : "";
        if (!contestLog)
        {
            station.Remove("ARRL Section");
        }

        using (var detail = new StationSetupForm(station, contestLog))
        {
            if (detail.ShowDialog(this) != DialogResult.OK)
            {
                return null;
            }

            // Checked on the same dictionary the dialog was given, after it has closed.
            string[] missing = StationSetupForm.MissingRequired(
                V("Callsign"), V("Operator"), V("Locator"), V("Location"));
            if (missing.Length == 0)
            {
                return station;
            }

            MessageBox.Show(this,
                StationSetupForm.WhatIsMissing(missing) + Environment.NewLine + Environment.NewLine
                + "No logbook was made.", UITheme.WindowTitle("New logbook"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return null;
        }
    }

    // File dialogs for a logbook file: the extension and filter follow whether the database
    // engine is available, and the suggested name gets that extension.
    internal static SaveFileDialog SaveLogbookAsDialog(bool databaseAvailable, string suggest, string folder)
    {
        string ext = LogStores.NewExtension(databaseAvailable);
        var dlg = new SaveFileDialog
        {
            Title = "Save Logbook As",
            Filter = LogStores.SaveFilter,
            FilterIndex = LogStores.NewFilterIndex(databaseAvailable),
            DefaultExt = ext.TrimStart('.'),
            InitialDirectory = folder,
            FileName = suggest.Length > 0 ? suggest + ext : "",
        };
        return dlg;
    }

    internal static SaveFileDialog NewLogbookFileDialog(bool databaseAvailable, bool plain, string suggest, string folder)
    {
        string ext = LogStores.NewExtension(databaseAvailable);
        var dlg = new SaveFileDialog
        {
            Title = plain ? "New Logbook" : "New Contest Log",
            Filter = LogStores.SaveFilter,
            FilterIndex = LogStores.NewFilterIndex(databaseAvailable),
            DefaultExt = ext.TrimStart('.'),
            InitialDirectory = folder,
            FileName = suggest.Length > 0 ? suggest + ext : "",
        };
        return dlg;
    }

    // A brand-new logbook, around the contest just asked about (null for a plain one), with
    // the given station details.
    private void StartNewLogbook(string path, ContestProfile? contest, IReadOnlyDictionary<string, string> station)
    {
        // The logbook window belongs to the old logbook, so it is closed before _logbook is
        // replaced.
        _logbookWindow?.Close();
        _logbook = LogBook.New();
        _logbook.Contest = contest;
        foreach (var field in station)
        {
            _logbook.Station[field.Key] = field.Value;
        }
        _sessionLastWorked = "";          // last-worked is per logbook: a new one starts fresh
        _logStore = LogStores.ForName(path);
        // The new file is written before it is recorded as the last logbook.
        _logStore.Save(_logbook);
        _settings.LastLogbookPath = path;
        using var hold = FreezeDrawing();   // so the form is redrawn once at the end
        ApplyStationFromLogbook();
        _settings.Save();
        mnuStationSetup.Enabled = true;
        mnuSaveAs.Enabled = true;
        UpdateTitle();
        UpdateMyStationDisplay();
        PushUdpStatus();
        UpdateWorkedBefore();
        ContestLogbookChanged(forceSend: false);  // a new logbook may come with settings to ask about
    }

    // Applies what the setup wizard settled. Returns the reason a logbook could not be opened,
    // or null.
    private string? ApplyFirstRun(FirstRunChoice c)
    {
        try
        {
            switch (c.Home)
            {
                case LogbookHome.ThisComputer:
                    // LocalPath and Station are taken as filled in whenever this home was chosen.
                    string? conflict = FirstRunForm.LocalConflict(c.LocalPath!);
                    if (conflict != null)
                    {
                        return conflict;
                    }

                    StartNewLogbook(c.LocalPath!, null, c.Station!);
                    break;
                case LogbookHome.Server:
                    NetworkServer? server = NetworkServers.Load(_settings)
                        .FirstOrDefault(x => string.Equals(x.Name, c.ServerName, StringComparison.OrdinalIgnoreCase));
                    if (server == null)
                    {
                        return $"There is no server called {c.ServerName} any more.";
                    }

                    // The port is forced into 1..65535. A stored 0 becomes 1, and 70000 becomes
                    // 65535.
                    var target = new NetworkTarget(server.Host.Trim(), Math.Clamp(server.Port, 1, 65535),
                        server.User.Trim(), server.Password, "");
                    // Only a NEW log on it gets these: an existing one keeps its own details.
                    var seed = LogBook.New();
                    foreach (var f in c.Station!)
                    {
                        seed.Station[f.Key] = f.Value;
                    }
                    // A non-null refusal ends the setup here, before the session server or the
                    // settings are touched.
                    var (name, refused) = NetworkLogbookForm.Create(target, c.ServerLogbook, seed);
                    if (refused != null)
                    {
                        return refused;
                    }

                    // The store opens the logbook name the server returned, not necessarily the
                    // name typed in the wizard.
                    target = target with { Database = name };
                    var net = new NetworkLogStore(target);
                    // Only a DIFFERENT server counts as a switch; choosing the one already in use
                    // leaves the session's server as it is.
                    if (!string.Equals(server.Name, SessionServer?.Name, StringComparison.OrdinalIgnoreCase))
                    {
                        // Chosen from the list: it stays the active server for the session.
                        _sessionServer = server;
                        _sessionServerRead = true;
                        _settings.ActiveServerName = server.Name;
                    }
                    OpenStore(net, target.Uri, false);
                    break;
                case LogbookHome.KeepCurrent:
                    break;
            }

            // Rig choices are applied and saved for every home. An early return above skips them.
            _settings.RigctldServerEnabled = c.RigctldEnabled;
            _settings.RigctldServerPort = c.RigctldPort;
            _settings.RigAutoConnect = c.RigAtStartup;
            // Connecting at startup only turns the rig link on when a port is configured.
            if (c.RigAtStartup && _settings.RigPort.Trim().Length > 0)
            {
                _settings.HamlibEnabled = true;
            }

            _settings.Save();
            chkRigAutoConnect.Checked = _settings.RigAutoConnect;
            return null;
        }
        catch (Exception ex)
        {
            AppLogger.App.Exception("Setup wizard", ex);
            // The message goes back as the reason no logbook could be opened.
            return ex.Message;
        }
    }

    // --- New logbook -----------------------------------------------------

    // Asks whether the new logbook is a regular one or a contest log.
    internal static Form BuildNewLogbookDialog(int deviceDpi)
    {
        // Scales a 96-DPI layout size to the screen, truncating. At 144 DPI, P(380) = 570; at 120
        // DPI, P(90) = 112.
        int P(int px) => (int)(deviceDpi / 96f * px);

        var form = new Form
        {
            Text = UITheme.WindowTitle("New logbook"), Icon = UITheme.AppIcon,
            FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false,
            StartPosition = FormStartPosition.CenterParent, AutoScaleMode = AutoScaleMode.None,
            ClientSize = new Size(P(380), P(120)), Font = new Font("Arial", 9)
        };
        var rbPlain = new RadioButton
        {
            Name = KindRegular, Text = "Create new empty regular log", Left = P(16), Top = P(14),
            Width = P(348), Height = P(20), Checked = true
        };
        var rbContest = new RadioButton
        {
            Name = KindContest, Text = "Create new empty contest log", Left = P(16), Top = P(VolumeW),
            Width = P(348), Height = P(20)
        };
        var btnOK = new Button { Name = KindOk, Text = "Continue…", Left = P(182), Top = P(80), Width = P(90), Height = P(28), DialogResult = DialogResult.OK };
        var btnCancel = new Button { Text = "Cancel", Left = P(276), Top = P(80), Width = P(90), Height = P(28), DialogResult = DialogResult.Cancel };
        form.Controls.AddRange(new Control[] { rbPlain, rbContest, btnOK, btnCancel });
        form.AcceptButton = btnOK;
        form.CancelButton = btnCancel;
        var tip = new ToolTip();
        tip.Tip(rbPlain, "An everyday logbook: you are asked where to put it and for your station details, and that is all.");
        tip.Tip(rbContest, "A logbook that IS one contest. Which contest, the categories and the call history are asked next and written into the file, so opening it later is all it takes to be in that contest.");

        return form;
    }

    private NewLocalKind? AskNewLogbookKind()
    {
        using Form form = BuildNewLogbookDialog(DeviceDpi);
        // The button is found by Name. BuildNewLogbookDialog always adds it, so index 0 exists.
        var rbContest = (RadioButton)form.Controls.Find(KindContest, true)[0];
        // OK with the contest button checked gives Contest, OK otherwise gives Plain, and a cancel
        // gives null.
        return form.ShowDialog(this) == DialogResult.OK ? rbContest.Checked ? NewLocalKind.Contest : NewLocalKind.Plain : null;
    }

    // --- Load Logbook ---------------------------------------------------
    private void LoadLogbook()
    {
        using OpenFileDialog dlg = new()
        {
            Title = "Load Logbook",
            Filter = LogStores.OpenFilter,
            InitialDirectory = LogbookStartFolder
        };
        if (dlg.ShowDialog(this) == DialogResult.OK)
            LoadLogbookFile(dlg.FileName);
    }

    // Writes the open logbook to another file and switches to it. The file is written under a
    // scratch name first and then moved into place, so a failed write never destroys the
    // target. Returns the kind of store the logbook came from.
    private LogStoreKind WriteLogbookTo(string target)
    {
        // Read before _logStore is replaced below, so the caller can tell whether the logbook was
        // converted.
        LogStoreKind source = _logStore!.Kind;
        // The scratch file sits in the target's own folder, so the later move stays on the same
        // volume. It keeps the target's extension, so ForName treats the scratch file and the
        // target alike. The name is "~sa_", 32 hex digits, then that extension. A root path has no
        // directory, which falls back to ".".
        string temp = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(target)) ?? ".",
            "~sa_" + Guid.NewGuid().ToString("N") + Path.GetExtension(target));
        try
        {
            LogStores.ForName(temp).Save(_logbook);
            File.Move(temp, target, overwrite: true);
        }
        catch
        {
            // A failure to delete the scratch file is ignored, and the bare throw re-raises the
            // original write error with its stack.
            try { File.Delete(temp); } catch { }
            throw;
        }

        // The open store switches only after the move has succeeded. After a failed write the old
        // logbook stays the one in use.
        _logStore = LogStores.ForName(target);
        _settings.LastLogbookPath = target;
        _settings.Save();
        return source;
    }

    private void SaveLogbookAs()
    {
        if (_logStore == null)
        {
            MessageBox.Show(this, "Open or create a logbook first.", "Save Logbook As",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        using var dlg = SaveLogbookAsDialog(SqliteLogStore.EngineVersion.Length > 0,
            Path.GetFileNameWithoutExtension(_logStore.Path ?? "logbook"), LogbookStartFolder);
        if (dlg.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }

        string target = dlg.FileName;
        // Full paths are compared ignoring case, so a relative or differently cased name for the
        // open file is still caught. A store without a path skips the check.
        if (_logStore.Path != null && string.Equals(Path.GetFullPath(_logStore.Path), Path.GetFullPath(target), StringComparison.OrdinalIgnoreCase))
        {
            MessageBox.Show(this, "That is the logbook that is already open.", "Save Logbook As",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        LogStoreKind source;
        try
        {
            Cursor = Cursors.WaitCursor;
            source = WriteLogbookTo(target);
        }
        catch (Exception ex)
        {
            AppLogger.App.Exception("Save logbook as", ex);
            MessageBox.Show(this, "Could not write the logbook:\n" + ex.Message, "Save Logbook As",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }
        finally
        {
            Cursor = Cursors.Default;
        }

        // The kind of the newly written store, compared with the source to word the message as a
        // copy or a conversion.
        LogStoreKind kind = _logStore.Kind;
        UpdateTitle();
        // Closed because it may be showing the logbook from the previous store.
        _logbookWindow?.Close();
        AppLogger.App.Info($"Logbook written as {kind}: {target}");
        lblStatusLeft.Text = "Now logging to " + Path.GetFileName(target);
        MessageBox.Show(this,
            (source == kind ? $"{_logbook.Records.Count} QSO(s) written to:" : $"{_logbook.Records.Count} QSO(s) converted from {LogStores.Describe(source)} to {LogStores.Describe(kind)}:")
            + $"\n{target}\n\nYou are now logging to this one. The logbook you came from is untouched.",
            "Save Logbook As", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    // --- Server watch ------------------------------------------------------
    // Rather than reading the whole logbook off the server each time, this asks ONE small
    // request each poll, and does work only when the answer shows someone else's save.
    private void UpdateNetworkWatch()
    {
        // The contest network state is refreshed first, then the watch follows the kind of store.
        UpdateContestNetwork();
        if (_logStore is NetworkLogStore)
        {
            // The timer is created once. Removing the handler before adding it means repeated
            // calls never attach NetWatch_Tick twice.
            _netWatch ??= new System.Windows.Forms.Timer { Interval = NetWatchMs };
            _netWatch.Tick -= NetWatch_Tick;
            _netWatch.Tick += NetWatch_Tick;
            _netWatch.Start();
        }
        else
        {
            _netWatch?.Stop();
        }
    }

    private void NetWatch_Tick(object? sender, EventArgs e)
    {
        // _netBusy keeps polls from overlapping. Every early exit inside the task below clears it
        // again.
        if (_netBusy || _logStore is not NetworkLogStore net)
        {
            return;
        }

        _netBusy = true;
        // The report is taken here on the UI thread, because the controls can't be read from the
        // worker task. With beat % 5 == 1 it goes out on polls 1, 6, 11 and so on, so the very
        // first poll already reports.
        int beat = ++_netBeat;
        // Every fifth poll says who is logging. It rides the poll rather than running on its own
        // timer so the two stop and start as one.
        (string Call, string Op, string Band, string Mode, string Contest, string Version, string Serial, string Rules, string Running)? here =
            beat % 5 == 1 ? (_settings.StationCallsign, _settings.StationOperator,
                cmbBand.Text, cmbMode.Text, Contest.Name, VERSION,
                ContestFingerprint.Serial(Contest.Current), ContestFingerprint.Rules(Contest.Current),
                Contest.RunningLabel) : null;
        Task.Run(() =>
        {
            // An offline store sends no heartbeat but still polls.
            if (here is { } report && !net.Offline)
            {
                net.Heartbeat(report.Call, report.Op, report.Band, report.Mode, report.Contest,
                    report.Version, report.Serial, report.Rules, report.Running);
                ServeDefinitions(net);
            }
            NetworkLogStore.Update news;
            try
            {
                news = net.Poll();
            }
            catch (Exception ex)
            {
                // A server that is down is logged once per outage, not on every poll.
                if (!_netWatchQuiet)
                {
                    AppLogger.App.Exception("Logbook server watch", ex);
                    _netWatchQuiet = true;
                }
                _netBusy = false;
                return;
            }

            _netWatchQuiet = false;   // reachable again, so the next outage is news worth a log line
            // BeginInvoke needs a window handle. Without one, the result is dropped and the next
            // tick tries again.
            if (!IsHandleCreated)
            {
                _netBusy = false;
                return;
            }
            try
            {
                BeginInvoke(() =>
                {
                    // A poll that finishes after the user has opened another logbook must not
                    // apply its news to that one.
                    if (!ReferenceEquals(_logStore, net))
                    {
                        _netBusy = false;   // switched to another logbook while this poll was in flight
                        return;
                    }
                    TakeFromServer(news);
                    // The server is reachable again: send what was kept locally meanwhile.
                    if (net.Unsent)
                    {
                        // The whole logbook is sent, so anything kept locally goes up in one save.
                        net.SaveAsync(_logbook);
                        SetStatusLeft("Logbook server reachable again - sending what was kept here");
                    }
                });
            }
            catch
            {
                _netBusy = false;   // form disposed between check and invocation
            }
        });
    }

    // --- Network stations ---------------------------------------------------

    // Shows the window listing the stations on the network, or brings it to the front.
    private void OpenNetworkStations()
    {
        // Only one window is kept open; a second request just brings it forward.
        if (_netStationsWindow is { IsDisposed: false } open)
        {
            open.Activate();
            return;
        }

        // With a peer link, its own station list is shown; otherwise the logbook server's.
        if (_peers is { } peerLink)
        {
            _netStationsWindow = new NetworkStationsForm(peerLink.Stations, _settings, ContestNetworkName(),
                Wanted(Contest.Current), null, _notes, new NetworkStationsForm.Doing(
                    ResetSerialsEverywhere,
                    ResyncAll,
                    SyncClockToNetwork,
                    () => Contest.On,
                    () => _cluster?.Master ?? "",
                    ChooseClusterMaster));
        }
        else if (_logStore is NetworkLogStore net)
        {
            _netStationsWindow = new NetworkStationsForm(net.Stations, _settings, net.Display,
                Wanted(Contest.Current), Fetcher(net));
        }
        else
        {
            return;
        }

        // Forgetting the closed window lets the next call build a fresh one.
        _netStationsWindow.FormClosed += (_, _) => _netStationsWindow = null;
        _netStationsWindow.Show();
    }

    // Kept in step with the network itself: the entry exists exactly while there are stations to
    // show, so the menu never lists it for a local logbook.
    private void ShowNetworkStationsEntry()
    {
        // Available also removes the item from the menu layout, not only from view.
        mnuNetStations.Available = _logStore is NetworkLogStore || _peers != null;
        if (!mnuNetStations.Available && _netStationsWindow is { IsDisposed: false } open)
        {
            open.Close();
        }
    }

    // The standings document for a callsign, or null when there is no contest or it cannot be scored.
    private string? CosDocument(string call)
    {
        ContestProfile? profile = Contest.Current;
        if (profile == null || !Contest.CanScore)
        {
            return null;
        }

        ContestScore? score = ScoreOf(_logbook.Records);
        // A logbook that yields no score posts nothing.
        return score == null ? null : CosScore.Build(score, profile, _logbook.Station, call,
            "ShackAssistant", VERSION, DateTime.UtcNow);
    }

    // Contest Online ScoreBoard --------------------------------------------

    // A scoreboard setting from the logbook's station details, trimmed; empty when not set.
    private string CosValue(string key) =>
        _logbook.Station.TryGetValue(key, out string? v) ? v.Trim() : "";

    // The callsign the scoreboard names the scores by: its own override, else the station's.
    private string CosCallsign()
    {
        string own = CosValue("CosCallsign");
        return own.Length > 0 ? own : CosValue("Callsign");
    }

    /// <summary>
    /// Any casing of "True" turns the upload on; any other value leaves it off.
    /// </summary>
    private bool CosOn => CosValue("CosUpload").Equals("True", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Taken exactly as stored, without the trimming CosValue applies.
    /// </summary>
    private string CosPassword => _logbook.Station.TryGetValue("CosPassword", out string? v) ? v : "";

    // The delay between posts in minutes, clamped to 1..60; 5 when not set.
    private int CosMinutes =>
        int.TryParse(CosValue("CosInterval"), out int m) ? Math.Clamp(m, 1, 60) : 5;

    // Posting runs while a contest log is open in a contest, with the upload ticked, a password
    // and a callsign; otherwise it stops.
    private void UpdateCosPosting()
    {
        if (_logbook.IsContestLog && Contest.On && CosOn && CosPassword.Length > 0 && CosCallsign().Length > 0)
        {
            // The value is in milliseconds: 5 minutes is 300,000 and the 60-minute cap is
            // 3,600,000.
            int interval = CosMinutes * 60_000;
            _cosTick ??= new System.Windows.Forms.Timer();
            // Set on every call, so a changed interval takes effect on a timer that is already
            // running.
            _cosTick.Interval = interval;
            _cosTick.Tick -= CosTick_Tick;
            _cosTick.Tick += CosTick_Tick;
            _cosTick.Start();
        }
        else
        {
            _cosTick?.Stop();
            // Cleared so the first answer of the next posting session is shown again.
            _cosSaid = "";
        }
    }

    private void CosTick_Tick(object? sender, EventArgs e) => PostCos();

    // Post the score. The site's answer is shown once per distinct answer, not on every post.
    private async void PostCos()
    {
        // One posting at a time: a slow network must not put two in the air at once.
        if (_cosBusy)
        {
            return;
        }
        string call = CosCallsign();
        string? xml = CosDocument(call);
        // With nothing to score, _cosBusy is never set, so the next tick simply tries again.
        if (xml is null)
        {
            return;
        }

        _cosBusy = true;
        try
        {
            var (ok, status, reply) = await CosService.PostAsync(xml, call, CosPassword);
            string said = ok ? "Score posted to Contest Online ScoreBoard."
                : $"Contest Online ScoreBoard refused the score ({status}): {reply}";
            // The same answer on later posts stays silent; a change, such as a refusal after
            // acceptance, is shown and logged.
            if (said != _cosSaid)
            {
                _cosSaid = said;
                AppLogger.App.Info("COS: " + (ok ? "accepted" : $"{status} {reply}"));
                SetStatusLeft(said);
            }
        }
        finally
        {
            // Cleared in finally, so a failed request doesn't block every later post.
            _cosBusy = false;
        }
    }

    private void UpdateContestNetwork()
    {
        try
        {
            // The finally keeps the menu entry and the score posting in step even if the update
            // throws.
            UpdateContestNetworkNow();
        }
        finally
        {
            ShowNetworkStationsEntry();
            UpdateCosPosting();
        }
    }

}
