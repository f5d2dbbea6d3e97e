using Microsoft.VisualBasic;
using ShackAssistant.Forms;
using ShackAssistant.Helpers;
using ShackAssistant.Models;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ShackAssistant;

public partial class MainForm : Form
{
    #region Logbook file / helpers

    private void BackupAndSave(QsoRecord? logged = null)
    {
        try
        {
            var dir = _settings.BackupFolder;

            // Take today's backup copy once per day, before any change. For a
            // logbook without a local file, the copy is written from the
            // logbook itself.
            if (!string.IsNullOrEmpty(dir) && _logStore is { Path: null } net && DateTime.Today > _lastBackupDate)
            {
                // Runs before the save below, so the day's copy holds the logbook as it was before
                // the first change of that day.
                WriteBackupCopy(_logbook, net.BackupName);
                _lastBackupDate = DateTime.Today;
            }
            else if (!string.IsNullOrEmpty(dir) && File.Exists(_logbookPath) && DateTime.Today > _lastBackupDate)
            {
                Directory.CreateDirectory(dir);
                var stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
                // The copy keeps the file's name and extension with _yyyyMMdd_HHmmss added, so
                // field.db becomes field_<stamp>.db. Copies from different days get different
                // names.
                var name = Path.GetFileNameWithoutExtension(_logbookPath) + "_" + stamp + Path.GetExtension(_logbookPath);
                var dest = Path.Combine(dir, name);
                File.Copy(_logbookPath, dest, true);
                _lastBackupDate = DateTime.Today;
                AppLogger.App.Info($"Daily backup created: {dest}");
                RunBackupCleanup();
            }

            // Write only what changed when it is only a QSO being added;
            // otherwise save the whole logbook.
            if (logged != null)
                _logStore?.Added(_logbook, logged);
            else
                _logStore?.SaveAsync(_logbook);
            // When the server is unreachable, the status line explains it and the saved line below
            // is not logged.
            if (_logStore is NetworkLogStore n && n.Unsent)
            {
                SetStatusLeft("Logbook server not reachable - QSO kept here, it goes up when the connection is back");
                return;
            }

            AppLogger.App.Info($"Logbook saved: {_logbook.Records.Count} QSOs → {_logStore?.Display}");
        }
        catch (Exception ex)
        {
            AppLogger.App.Exception("Logbook save failed", ex);
            MessageBox.Show(this, "Save error: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    // The wipe key of the worked-before row: the same as the wipe hot key.
    private void WipeEntry()
    {
        WipeFields();
        txtCallsign.Focus();
    }

    // Clears the single-QSO entry fields. With clearSpot the spotting fields
    // of the cluster window are cleared as well; keepPath keeps the satellite
    // tab as it is.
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
        // The sent exchange is taken as the automatic one before it is refreshed
        _sentExAuto = txtSentEx.Text;
        RefreshSentExchange();
        foreach (var f in _contestFields)
            if (f.Dynamic) ((TextBox)f.Value).Text = "";
        // keepPath or the retain box leaves the satellite tab as it is; the station tab is always
        // cleared.
        if (!keepPath && !chkRetainSat.Checked) WipeSatTab();
        WipeStationTab();
        if (!chkRetainQsl.Checked) WipeQslTab();
        WipeRefs();
        if (tabEntry.Visible && tabEntry.SelectedTab != pgEntryQso) tabEntry.SelectedTab = pgEntryQso;
        ApplyQoSatFields();
        if (cmbSubmode.Items.Count > 0) cmbSubmode.SelectedIndex = 0;
        lblStatusLeft.Text = "";
        ClearDxccDisplay();
        // RST fields start from the entry default for the current mode and
        // whether a contest is on.
        var entryDefault = Rst.EntryDefaultFor(cmbMode.SelectedItem?.ToString(), Contest.On);
        txtSent.Text = entryDefault;
        txtReceived.Text = entryDefault;
        if (clearSpot && _dxClusterWindow != null && !_dxClusterWindow.IsDisposed)
            _dxClusterWindow.SetSpottingFields("", "", "");
        // Runs last, after the callsign was cleared, so the worked-before display matches the
        // empty form.
        UpdateWorkedBefore();
    }
    #endregion

    #region New / load / save as (setup wizard)

    // Where New and Open both start. The folder of the logbook last loaded;
    // otherwise the default log folder.
    internal string LogbookStartFolder
    {
        get
        {
            // A missing last path, or one with no folder part, falls back to the default log
            // folder, as does a folder that no longer exists.
            var fromLast = string.IsNullOrEmpty(_settings.LastLogbookPath) ? null : Path.GetDirectoryName(_settings.LastLogbookPath);
            return !string.IsNullOrEmpty(fromLast) && Directory.Exists(fromLast) ? fromLast : AppSettings.LogFolder;
        }
    }

    // New logbook: ask whether it is an everyday one or a contest log (and
    // which contest), then the station details, then put up the save dialog.
    private void NewLogbook()
    {
        var kind = AskNewLogbookKind();
        if (kind is null)
            return;

        ContestProfile? contest = null;
        string suggest = "";
        if (kind == NewLocalKind.Contest)
        {
            using var cf = new NewContestLogForm(_settings, null);
            if (cf.ShowDialog(this) != DialogResult.OK)
                return;
            if (cf.Contest.Name.Trim().Length == 0)
            {
                MessageBox.Show(this, "That contest has no name. Choose a definition from the contest folder first.",
                    "New contest log", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            contest = cf.Contest;
            // The name suggested is the station callsign, the contest name and the UTC year,
            // joined by hyphens.
            suggest = $"{_settings.StationCallsign}-{contest.Name}-{DateTime.UtcNow:yyyy}";
        }

        var station = AskStationForNew(contestLog: contest is not null);
        if (station is null)
            return;

        // A non-empty engine version is taken to mean the database format can be offered.
        using var dlg = NewLogbookFileDialog(SqliteLogStore.EngineVersion.Length > 0, plain: contest is null, suggest, LogbookStartFolder);
        if (dlg.ShowDialog(this) != DialogResult.OK)
            return;

        StartNewLogbook(dlg.FileName, contest, station);
    }

    // The station block for a new logbook, with the upload settings left out.
    internal Dictionary<string, string>? AskStationForNew(bool contestLog = false)
    {
        var station = StationSetupForm.WithoutUploads(_logbook.Station);
        // V reads the same dictionary the form was given, so the check below sees the values as
        // they stand after the dialog.
        string V(string k) => station.TryGetValue(k, out var v) ? v : "";
        if (!contestLog)
            station.Remove("ARRL Section");     // only a contest log asks for the section

        using var st = new StationSetupForm(station, contestLog, false);
        if (st.ShowDialog(this) != DialogResult.OK)
            return null;
        // Callsign, operator, locator and location must all be given.
        var missing = StationSetupForm.MissingRequired(V("Callsign"), V("Operator"), V("Locator"), V("Location"), null);
        if (missing.Length == 0)
            return station;

        MessageBox.Show(this, StationSetupForm.WhatIsMissing(missing) + Environment.NewLine + Environment.NewLine +
            "No logbook was made.", UITheme.WindowTitle("New logbook"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
        return null;
    }

    // The save dialog for a new logbook. The suggested name gets the extension
    // of the format a new logbook is written in, and the type combo starts on
    // that format.
    internal static SaveFileDialog NewLogbookFileDialog(bool databaseAvailable, bool plain, string suggest, string folder) =>
        new()
        {
            Title = plain ? "New Logbook" : "New Contest Log",
            Filter = LogStores.SaveFilter,
            FilterIndex = LogStores.NewFilterIndex(databaseAvailable),
            DefaultExt = LogStores.NewExtension(databaseAvailable).TrimStart('.'),
            InitialDirectory = folder,
            FileName = suggest.Length > 0 ? suggest + LogStores.NewExtension(databaseAvailable) : ""
        };
    // The same dialog for writing the open logbook into another file.
    internal static SaveFileDialog SaveLogbookAsDialog(bool databaseAvailable, string suggest, string folder) =>
        new()
        {
            Title = "Save Logbook As",
            Filter = LogStores.SaveFilter,
            FilterIndex = LogStores.NewFilterIndex(databaseAvailable),
            DefaultExt = LogStores.NewExtension(databaseAvailable).TrimStart('.'),
            InitialDirectory = folder,
            FileName = suggest.Length > 0 ? suggest + LogStores.NewExtension(databaseAvailable) : ""
        };

    // Shared by New logbook and first-run helpers: start a logbook at `path`
    // with the given station details and make it current.
    private void StartNewLogbook(string path, ContestProfile? contest, IReadOnlyDictionary<string, string> station)
    {
        // The log view belongs to the old logbook, so it is closed before the logbook is replaced.
        _logbookWindow?.Close();
        _logbook = LogBook.New();
        _logbook.Contest = contest;
        foreach (var kv in station)
            _logbook.Station[kv.Key] = kv.Value;
        _sessionLastWorked = "";
        ResetRetains();
        _logStore = LogStores.ForName(path);
        // The file is written before LastLogbookPath points at it.
        _logStore.Save(_logbook);
        _settings.LastLogbookPath = path;
        using (FreezeDrawing())
        {
            ApplyStationFromLogbook();
            _settings.Save();
            mnuStationSetup.Enabled = true;
            mnuSaveAs.Enabled = true;
            mnuOpenLogbookLocation.Enabled = _logStore.Path != null;
            UpdateTitle();
            UpdateMyStationDisplay();
            PushUdpStatus();
            UpdateWorkedBefore();
            ContestLogbookChanged(false);
        }
    }

    // Writes the wizard's answers into settings and the freshly started logbook.
    // Keep current writes the station into the logbook that is open.
    private string? ApplyFirstRun(FirstRunChoice c)
    {
        try
        {
            // A failure in the logbook part returns its message before any rig setting below is
            // touched.
            switch (c.Home)
            {
                case LogbookHome.ThisComputer:
                    var conflict = FirstRunForm.LocalConflict(c.LocalPath);
                    if (conflict is not null) return conflict;
                    StartNewLogbook(c.LocalPath!, null, c.Station);
                    break;
                case LogbookHome.Server:
                    var s = NetworkServers.Load(_settings).FirstOrDefault(x =>
                        string.Equals(x.Name, c.ServerName, StringComparison.OrdinalIgnoreCase));
                    if (s is null) return $"There is no server called {c.ServerName} any more.";
                    // An out-of-range port is pulled into 1..65535: 0 becomes 1 and 70000 becomes
                    // 65535.
                    var t = ServerLogin.Ensure(this, new NetworkTarget(s.Host.Trim(), Math.Clamp(s.Port, 1, 65535), s.User.Trim(), NetworkServers.PasswordFor(s), ""));
                    if (t is null) return $"No password given for {s.User}@{s.Host} - nothing was made on the server.";
                    var made = t;
                    var b = LogBook.New();
                    foreach (var kv in c.Station)
                        b.Station[kv.Key] = kv.Value;
                    var (db, err) = NetworkLogbookForm.Create(made, c.ServerLogbook, b, null);
                    if (err is not null) return err;
                    var nt = made with { Database = db };
                    var net = new NetworkLogStore(nt);
                    // The wizard's server stands for the session; the saved default changes
                    // only when Settings is saved - same rule as what that form does
                    if (!string.Equals(s.Name, SessionServer?.Name, StringComparison.OrdinalIgnoreCase))
                    { _sessionServer = s; _sessionServerRead = true; _settings.ActiveServerName = s.Name; }
                    OpenStore(net, nt.Uri, false);
                    break;
                case LogbookHome.Keep:
                    foreach (var kv in c.Station)
                        _logbook.Station[kv.Key] = kv.Value;
                    ApplyStationSetup();
                    break;
            }
            _settings.RigctldServerEnabled = c.RigctldEnabled;
            _settings.RigctldServerPort = c.RigctldPort;
            _settings.RigAutoConnect = c.RigAtStartup;
            if (c.RigAtStartup && _settings.RigPort.Trim().Length > 0)
                _settings.HamlibEnabled = true;     // without this, the hamlib option is left unchecked on a Hamlib rig
            _settings.Save();
            chkRigAutoConnect.Checked = _settings.RigAutoConnect;
            return null;
        }
        catch (Exception ex)
        {
            AppLogger.App.Exception("Setup wizard", ex);
            // Any exception comes back to the wizard as its message; null means everything was
            // applied.
            return ex.Message;
        }
    }
    // The small dialog that asks for a regular or a contest log. The buttons
    // stay on the bottom edge where a dialog expects them.
    internal static Form BuildNewLogbookDialog(int deviceDpi)
    {
        // At 144 DPI Px(380) gives 570. AutoScaleMode is None, so this is the only scaling the
        // dialog gets.
        int Px(int v) => (int)(deviceDpi / 96f * v);        // fixed-size dialog, so scale the numbers by hand
        var f = new Form
        {
            Text = UITheme.WindowTitle("New logbook"), Icon = UITheme.AppIcon, FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false, MinimizeBox = false, StartPosition = FormStartPosition.CenterParent,
            AutoScaleMode = AutoScaleMode.None, ClientSize = new Size(Px(380), Px(120)), Font = new Font("Arial", 9f)
        };
        var rbLocal = new RadioButton { Name = KindRegular, Text = "Create new empty regular log", Left = Px(16), Top = Px(14), Width = Px(348), Height = Px(20), Checked = true };
        var rbContest = new RadioButton { Name = KindContest, Text = "Create new empty contest log", Left = Px(16), Top = Px(38), Width = Px(348), Height = Px(20) };
        var ok = new Button { Name = KindOk, Text = "Continue…", Left = Px(182), Top = Px(80), Width = Px(90), Height = Px(28), DialogResult = DialogResult.OK };
        var cancel = new Button { Text = "Cancel", Left = Px(276), Top = Px(80), Width = Px(90), Height = Px(28), DialogResult = DialogResult.Cancel };
        f.Controls.AddRange([rbLocal, rbContest, ok, cancel]);
        f.AcceptButton = ok;
        f.CancelButton = cancel;
        var tip = new ToolTip();
        tip.Tip(rbLocal, "An everyday logbook: you are asked where to put it and for your station details, and that is all.");
        tip.Tip(rbContest, "A logbook that IS one contest. Which contest, the categories and the call history are asked next and written into the file, so opening it later is all it takes to be in that contest.");
        return f;
    }
    // Returns what kind of new logbook was asked for, or null when cancelled.
    private NewLocalKind? AskNewLogbookKind()
    {
        using var f = BuildNewLogbookDialog(DeviceDpi);
        var contest = (RadioButton)f.Controls.Find(KindContest, true)[0];
        // The cast relies on the contest kind having the value 1 and the regular kind 0.
        return f.ShowDialog(this) == DialogResult.OK ? (NewLocalKind)(contest.Checked ? 1 : 0) : null;
    }

    // File > Open: pick a logbook file and load it.
    private void LoadLogbook()
    {
        using var dlg = new OpenFileDialog
        {
            Title = "Load Logbook",
            Filter = LogStores.OpenFilter,
            InitialDirectory = LogbookStartFolder
        };
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        LoadLogbookFile(dlg.FileName, false);
    }

    // Writes the open logbook into `target`'s engine. The whole thing only
    // becomes `target` once it is complete: a half-copied database must never
    // be the file the program reopens on the next start. Returns the engine
    // the logbook came from, for the message afterwards.
    private LogStoreKind WriteLogbookTo(string target)
    {
        var came = _logStore!.Kind;
        // The temporary file sits in the target's own folder, so the move is a rename on the same
        // volume. It keeps the target's extension, so ForName picks the same engine for it as for
        // the target.
        var tmp = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(target)) ?? ".",
            $"~sa_{Guid.NewGuid():N}{Path.GetExtension(target)}");
        try
        {
            var store = LogStores.ForName(tmp);
            store.Save(_logbook);
            File.Move(tmp, target, overwrite: true);
        }
        catch
        {
            // Cleanup is best effort, so the original exception is the one that reaches the
            // caller.
            try { File.Delete(tmp); } catch { }
            throw;
        }
        // _logStore and LastLogbookPath change only after the move succeeded; on any failure the
        // open store stays as it was.
        _logStore = LogStores.ForName(target);
        _settings.LastLogbookPath = target;
        _settings.Save();
        return came;
    }

    // File > Save Logbook As: write the open logbook into another file, in the
    // format chosen in the dialog, and go on logging to that one. The original
    // is left where it is.
    private void SaveLogbookAs()
    {
        if (_logStore == null)
        {
            MessageBox.Show(this, "Open or create a logbook first.", "Save Logbook As", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        using var dlg = SaveLogbookAsDialog(SqliteLogStore.EngineVersion.Length > 0,
            Path.GetFileNameWithoutExtension(_logStore.Path ?? "logbook"), LogbookStartFolder);
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        var target = dlg.FileName;
        // Full paths are compared case-insensitively, so a relative or differently cased name of
        // the open file is still caught. A store without a local path skips this check.
        if (_logStore.Path is { } mine && string.Equals(Path.GetFullPath(mine), Path.GetFullPath(target), StringComparison.OrdinalIgnoreCase))
        {
            MessageBox.Show(this, "That is the logbook that is already open.", "Save Logbook As", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        LogStoreKind came;
        try
        {
            Cursor = Cursors.WaitCursor;
            // Every failure returns from the catch, so came is always set past this block.
            came = WriteLogbookTo(target);
        }
        catch (Exception ex)
        {
            AppLogger.App.Exception("Save logbook as", ex);
            MessageBox.Show(this, "Could not write the logbook:\n" + ex.Message, "Save Logbook As", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }
        finally { Cursor = Cursors.Default; }

        // Read after WriteLogbookTo replaced the store, so comparing it with came tells a plain
        // copy from a conversion.
        var now = _logStore!.Kind;
        UpdateTitle();
        // The log view is of what was open, not of the new file. Closing it is
        // the same as when a new logbook is created or one is loaded.
        _logbookWindow?.Close();
        AppLogger.App.Info($"Logbook written as {now}: {target}");
        lblStatusLeft.Text = "Now logging to " + Path.GetFileName(target);
        MessageBox.Show(this, $"{_logbook!.Records.Count} QSO(s) " +
            (came == now ? "written to:" : $"converted from {LogStores.Describe(came)} to {LogStores.Describe(now)}:") +
            "\n" + target + "\n\nYou are now logging to this one. The logbook you came from is untouched.",
            "Save Logbook As", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }
    #endregion

    // The shared logbook's heartbeat and poll, on a timer while a logbook on
    // the server is open. A failed poll is reported once per incident and the
    // next tick tries again.
    private void UpdateNetworkWatch()
    {
        UpdateContestNetwork();
        // Without a logbook on the server the timer is stopped but kept, to be started again
        // later.
        if (_logStore is not NetworkLogStore)
        {
            _netWatch?.Stop();
            return;
        }
        _netWatch ??= new System.Windows.Forms.Timer { Interval = NetWatchMs };
        // As with the score timer, the handler is removed before it is added so it is attached
        // only once.
        _netWatch.Tick -= NetWatch_Tick;
        _netWatch.Tick += NetWatch_Tick;
        _netWatch.Start();
    }

    private void NetWatch_Tick(object? sender, EventArgs e)
    {
        // Only one poll is in flight at a time; a tick that comes while the last one is still
        // running is skipped.
        if (_netBusy || _logStore is not NetworkLogStore net) return;
        _netBusy = true;
        // The heartbeat goes with every fifth poll; the poll runs on every tick.
        var beat = ++_netBeat % HeartbeatEvery == 1
            ? (_settings.StationCallsign, _settings.StationOperator, cmbBand.Text, cmbMode.Text, Contest.Name, VERSION, ContestFingerprint.Serial(Contest.Current), ContestFingerprint.Rules(Contest.Current), Contest.RunningLabel)
            : ((string, string, string, string, string, string, string, string, string)?)null;
        Task.Run(() =>
        {
            if (beat != null && !net.Offline)
            {
                var b = beat.Value;
                net.Heartbeat(b.Item1, b.Item2, b.Item3, b.Item4, b.Item5, b.Item6, b.Item7, b.Item8, b.Item9);
                ServeDefinitions(net);
            }
            NetworkLogStore.Update news;
            try { news = net.Poll(); }
            catch (Exception ex)
            {
                // Logged once per incident, not every tick
                if (!_netWatchQuiet) AppLogger.App.Exception("Logbook server watch", ex);
                _netWatchQuiet = true;
                _netBusy = false;
                return;
            }
            _netWatchQuiet = false;
            // BeginInvoke needs a window handle, so without one the result is dropped and the busy
            // flag released here.
            if (!IsHandleCreated) { _netBusy = false; return; }
            try
            {
                BeginInvoke(() =>
                {
                    // The open logbook may have changed while the poll was running; news from a
                    // store that is no longer current is dropped.
                    if (!ReferenceEquals(_logStore, net)) { _netBusy = false; return; }
                    TakeFromServer(news);
                    // Back online: send what was kept locally meanwhile
                    if (net.Unsent)
                    {
                        net.SaveAsync(_logbook!);   // everything left behind while it was down goes up together
                        SetStatusLeft("Logbook server reachable again - sending what was kept here");
                    }
                });
            }
            catch { _netBusy = false; }
        });
    }

    // The stations table, either of the peer network or of the logbook on
    // the server. Reopening brings the same window back.
    private void OpenNetworkStations()
    {
        if (_netStationsWindow is { IsDisposed: false } open) { open.Activate(); return; }
        NetworkStationsForm.Doing Job(MainForm m) => new(() => m.ResetSerialsEverywhere(), () => m.ResyncAll(), () => m.SyncClockToNetwork(), () => Contest.On, () => m._cluster?.Master ?? "", m.ChooseClusterMaster);
        if (_peers is { } peers)
            _netStationsWindow = new NetworkStationsForm(() => peers.Stations(), _settings, ContestNetworkName(), Wanted(Contest.Current), null, _notes, Job(this));
        else if (_logStore is NetworkLogStore net)
            _netStationsWindow = new NetworkStationsForm(() => net.Stations(), _settings, net.Display, Wanted(Contest.Current), Fetcher(net), null, null);
        else return;
        // Clearing the field on close means the next open builds a new window.
        _netStationsWindow.FormClosed += (_, _) => _netStationsWindow = null;
        _netStationsWindow.Show();
    }
    private void ShowNetworkStationsEntry()
    {
        mnuNetStations.Available = _logStore is NetworkLogStore || _peers != null;
        if (mnuNetStations.Available) return;
        // When neither a peer network nor a server logbook is left, an open stations window is
        // closed with its menu entry.
        if (_netStationsWindow is { IsDisposed: false } w) w.Close();
    }

    // The open contest, as a Contest Online ScoreBoard document - or nothing
    // when there is no contest that can be scored or no score yet.
    private string? CosDocument(string call)
    {
        var contest = Contest.Current;
        if (contest is null || !Contest.CanScore) return null;
        var score = ScoreOf(_logbook.Records);
        if (score is null) return null;
        return CosScore.Build(score, contest, _logbook.Station, call, "ShackAssistant", VERSION, DateTime.UtcNow);
    }

    private string CosValue(string key)
        => _logbook.Station.TryGetValue(key, out var v) ? v.Trim() : "";
    /// <summary>
    /// An explicit CosCallsign takes precedence over the station callsign.
    /// </summary>
    private string CosCallsign() => CosValue("CosCallsign") is { Length: > 0 } own ? own : CosValue("Callsign");
    /// <summary>
    /// The comparison ignores case, so "true" also switches the upload on.
    /// </summary>
    private bool CosOn => CosValue("CosUpload").Equals("True", StringComparison.OrdinalIgnoreCase);
    private string CosPassword => _logbook.Station.TryGetValue("CosPassword", out var p) ? p : "";
    /// <summary>
    /// A missing or unreadable interval gives 5 minutes; values are held to 1..60, so 0 becomes 1
    /// and 90 becomes 60.
    /// </summary>
    private int CosMinutes => int.TryParse(CosValue("CosInterval"), out var min) ? Math.Clamp(min, 1, 60) : 5;

    // Posts the score, on the operator's interval, while this is a contest log
    // with the contest on, the upload switched on, and a password and callsign
    // given. Stopped otherwise.
    private void UpdateCosPosting()
    {
        if (!_logbook.IsContestLog || !Contest.On || !CosOn || CosPassword.Length <= 0
            || CosCallsign().Length <= 0)
        {
            _cosTick?.Stop();
            // Clearing the last line means the first result after posting resumes is shown again.
            _cosSaid = "";
            return;
        }
        // 5 minutes gives 300000 ms. The interval is set again on every call, so a changed setting
        // takes effect at once.
        var ms = CosMinutes * 60000;
        _cosTick ??= new System.Windows.Forms.Timer();
        _cosTick.Interval = ms;
        // Removing the handler before adding it keeps it attached exactly once, however often this
        // runs.
        _cosTick.Tick -= CosTick_Tick;
        _cosTick.Tick += CosTick_Tick;
        _cosTick.Start();
    }

    private void CosTick_Tick(object? sender, EventArgs e) => PostCos();

    private async void PostCos()
    {
        // The busy flag stops a new post from starting while an earlier one is still waiting for
        // an answer.
        if (_cosBusy) return;
        var call = CosCallsign();
        var doc = CosDocument(call);
        if (doc is null) return;
        _cosBusy = true;
        try
        {
            var (done, status, refusal) = await CosService.PostAsync(doc, call, CosPassword);
            var line = done ? "Score posted to Contest Online ScoreBoard."
                : $"Contest Online ScoreBoard refused the score ({status}): {refusal}";
            // The same outcome is logged and shown only once; a change between accepted and
            // refused shows again.
            if (line != _cosSaid)
            {
                _cosSaid = line;
                AppLogger.App.Info("COS: " + (done ? "accepted" : $"{status} {refusal}"));
                SetStatusLeft(line);
            }
        }
        finally { _cosBusy = false; }
    }

    // Brings the contest network up to date, then the menu entry and the
    // score posting that depend on it.
    private void UpdateContestNetwork()
    {
        try
        {
            UpdateContestNetworkNow();
        }
        finally
        {
            ShowNetworkStationsEntry();
            UpdateCosPosting();
        }
    }
}
