/*
 * Builds the QSL, QRZ, LoTW and database-server tabs of the settings form and stages a Hamlib
 * package chosen from disk. The server tab edits an in-memory list, _netServers, whose rows the
 * list view mirrors by index, while _netIndex names the entry the four input boxes currently edit.
 * Box edits are copied back into that entry with a record `with` copy before the selection moves,
 * a server is added or renamed, or the list is repainted. Three flags keep control events from
 * feeding back: _netFilling while boxes are loaded, _netLoading while rows are repainted, and
 * _netQuiet while selection changes are made in code. FillNetServers has to run before the server
 * list is shown, because it fills _netServers and loads the first selection.
 */
using ShackAssistant.Forms;
using ShackAssistant.Helpers;

namespace ShackAssistant.Forms
{
    public partial class SettingsForm : Form
    {
        // -------- Hamlib ----------------------------------------------------------

        /// <summary>Stages a Hamlib package the operator fetched from the Hamlib website himself.</summary>
        private void HamlibInstallFromFile()
        {
            // The dialog is disposed when the method returns. Cancelling it leaves the status and
            // the pending folder untouched.
            using var d = new OpenFileDialog { Title = "Select a Hamlib Windows package", Filter = "Hamlib zip (*.zip)|*.zip|All files (*.*)|*.*" };
            if (d.ShowDialog(this) != DialogResult.OK) return;
            // StagePending returns the number of files it staged, and that count goes into the
            // ready message. The version is passed as an empty string, so the log line has no
            // version number.
            try { HamlibReady(HamlibUpdater.StagePending(d.FileName), ""); }
            catch (Exception ex)
            {
                // Any failure in staging is logged, shown in red in the status line and reported
                // to the operator with the exception's own message. Nothing is rethrown.
                AppLogger.App.Exception("Hamlib install from file", ex);
                HamlibStatus("Refused — see the message", Color.Firebrick);
                MessageBox.Show(this, ex.Message, "Hamlib update failed", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Called only after staging has succeeded. It reports the file count and the pending
        /// folder, and explains that the library is swapped in at the next start rather than now.
        /// </summary>
        private void HamlibReady(int files, string version)
        {
            HamlibStatus("Ready — active after restart", Color.FromArgb(20, 110, 20));
            AppLogger.App.Info($"Hamlib {version} staged ({files} files) in {HamlibUpdater.PendingFolder}");
            MessageBox.Show(this,
                $"{files} file(s) are ready in:{Environment.NewLine}{HamlibUpdater.PendingFolder}{Environment.NewLine}{Environment.NewLine}" +
                "ShackAssistant installs them the next time it starts — the library is in use right now and cannot be replaced while running.",
                "Hamlib update ready", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        private void BuildQslTab(TabPage tab)
        {
            var gbAuto = new GroupBox { Text = "Automatic QSL queue", Font = new Font("Arial", 9, FontStyle.Bold),
                Left = U(8), Top = U(8), Width = U(590), Height = U(202) };
            // The master switch for the queue. The five boxes below are indented under it as
            // per-source options.
            _chkAutoQueue = new CheckBox { Text = "Queue new QSOs for printing", Left = U(10), Top = U(24), AutoSize = true };
            gbAuto.Controls.Add(_chkAutoQueue);
            _chkAutoQueueManual   = new CheckBox { Text = "Manual QSOs",                Left = U(32), Top = U(52), AutoSize = true };
            _chkAutoQueueCw       = new CheckBox { Text = "Mode Master QSOs",           Left = U(32), Top = U(78), AutoSize = true };
            _chkAutoQueueUdp      = new CheckBox { Text = "UDP QSOs (WSJT-X, …)",       Left = U(32), Top = U(104), AutoSize = true };
            _chkAutoQueueAdif     = new CheckBox { Text = "ADIF imports",               Left = U(32), Top = U(130), AutoSize = true };
            _chkAutoQueueContests = new CheckBox { Text = "Contest QSOs",               Left = U(32), Top = U(156), AutoSize = true };
            gbAuto.Controls.AddRange(new Control[] { _chkAutoQueueManual, _chkAutoQueueCw, _chkAutoQueueUdp, _chkAutoQueueAdif, _chkAutoQueueContests });
            // The handler fires only when Checked changes, so the sub-options follow the master
            // box only after a change or a direct call to UpdateQslHandlingEnabled.
            _chkAutoQueue.CheckedChanged += (_, __) => UpdateQslHandlingEnabled();
            tab.Controls.Add(gbAuto);
            // Runs after every control has been added to the tab, so the whole tree below the bold
            // group box is reset in one pass.
            ResetChildFonts(tab);
        }

        private void UpdateQslHandlingEnabled()
        {
            // The source options are greyed out but keep their checked state while the queue is
            // off, so turning the queue back on restores them.
            bool on = _chkAutoQueue.Checked;
            _chkAutoQueueManual.Enabled = _chkAutoQueueCw.Enabled = _chkAutoQueueUdp.Enabled =
                _chkAutoQueueAdif.Enabled = _chkAutoQueueContests.Enabled = on;
        }

        // ---- QRZ tab ----

        private void BuildQrzTab(TabPage tab)
        {
            var gbQrz = new GroupBox { Text = "QRZ Lookup Settings", Font = new Font("Arial", 9, FontStyle.Bold),
                Left = U(8), Top = U(8), Width = U(590), Height = U(140) };
            _chkUseQrz = new CheckBox { Text = "Use QRZ Lookup", Left = U(8), Top = U(22), AutoSize = true };
            gbQrz.Controls.Add(_chkUseQrz);

            gbQrz.Controls.Add(new Label { Text = "Username:", Left = U(6), Top = U(50), AutoSize = true });
            _txtQrzUser = new TextBox { Left = U(78), Top = U(47), Width = U(180), Font = new Font("Arial", 9) };
            gbQrz.Controls.Add(_txtQrzUser);

            gbQrz.Controls.Add(new Label { Text = "Password:", Left = U(6), Top = U(78), AutoSize = true });
            // '*' masks the password. The Show button below switches between '*' and '\0', which
            // displays the text in clear.
            _txtQrzPass = new TextBox { Left = U(78), Top = U(75), Width = U(180), PasswordChar = '*', Font = new Font("Arial", 9) };
            gbQrz.Controls.Add(_txtQrzPass);
            _btnShowPw = new Button { Text = "Show", Left = U(262), Top = U(73), Width = U(50), Height = U(26) };
            _btnShowPw.Click += (_, __) => {
                if (_txtQrzPass.PasswordChar == '*') { _txtQrzPass.PasswordChar = '\0'; _btnShowPw.Text = "Hide"; }
                else { _txtQrzPass.PasswordChar = '*'; _btnShowPw.Text = "Show"; }
            };
            gbQrz.Controls.Add(_btnShowPw);

            _chkQrzFillStation = new CheckBox { Text = "Also fill State, CQ zone and ITU zone (QSO Entry, Station tab)", Left = U(8), Top = U(108), AutoSize = true };
            gbQrz.Controls.Add(_chkQrzFillStation);
            _tips.Tip(_chkQrzFillStation,
                "Put QRZ's state and zones on the Station tab, in grey, as cty.dat's zones are.\n" +
                "What you type there yourself still wins. Off by default: QRZ's state is the mailing address,\n" +
                "which is not always where the station operates.");

            // Like the QSL master box, this sets the enabled state only on a change of Checked.
            // The initial state of the four dependent controls is whatever they had before that.
            _chkUseQrz.CheckedChanged += (_, __) => {
                bool en = _chkUseQrz.Checked;
                _txtQrzUser.Enabled = _txtQrzPass.Enabled = _btnShowPw.Enabled = _chkQrzFillStation.Enabled = en;
            };

            tab.Controls.Add(gbQrz);
            ResetChildFonts(tab);
        }

        // ---- LoTW tab ----

        private void BuildLotwTab(TabPage tab)
        {
            var gbTqsl = new GroupBox { Text = "TrustedQSL (TQSL)", Font = new Font("Arial", 9, FontStyle.Bold),
                Left = U(8), Top = U(8), Width = U(604), Height = U(76) };
            gbTqsl.Controls.Add(new Label { Text = "tqsl.exe:", Left = U(6), Top = U(24), AutoSize = true });
            _txtTqslPath = new TextBox { Left = U(72), Top = U(21), Width = U(280), Font = new Font("Arial", 9) };
            gbTqsl.Controls.Add(_txtTqslPath);
            var btnBrowse = new Button { Text = "Browse", Left = U(358), Top = U(19), Width = U(70), Height = U(26) };
            btnBrowse.Click += (_, __) => {
                using var d = new OpenFileDialog { Title = "Select tqsl.exe", Filter = "tqsl.exe|tqsl.exe|Executable|*.exe" };
                // Opens the dialog in the folder of the path already typed. A path with no
                // directory part gives null, which becomes an empty string and leaves the dialog's
                // default folder in place.
                if (!string.IsNullOrEmpty(_txtTqslPath.Text)) d.InitialDirectory = Path.GetDirectoryName(_txtTqslPath.Text) ?? "";
                // Cancelling keeps the existing path. The filter only guides the choice, because
                // "Executable|*.exe" allows any program to be picked.
                if (d.ShowDialog(this) == DialogResult.OK) _txtTqslPath.Text = d.FileName;
            };
            gbTqsl.Controls.Add(btnBrowse);
            gbTqsl.Controls.Add(new Label { Text = "Requires TQSL, available at lotw.arrl.org",
                Font = new Font("Arial", 8), ForeColor = Color.Gray, Left = U(6), Top = U(52), AutoSize = true });
            tab.Controls.Add(gbTqsl);

            var gbLotw = new GroupBox { Text = "LoTW Account", Font = new Font("Arial", 9, FontStyle.Bold),
                Left = U(8), Top = U(92), Width = U(604), Height = U(110) };
            gbLotw.Controls.Add(new Label { Text = "Username:", Left = U(6), Top = U(24), AutoSize = true });
            _txtLotwUser = new TextBox { Left = U(80), Top = U(21), Width = U(200), Font = new Font("Arial", 9) };
            gbLotw.Controls.Add(_txtLotwUser);
            gbLotw.Controls.Add(new Label { Text = "Password:", Left = U(6), Top = U(54), AutoSize = true });
            _txtLotwPass = new TextBox { Left = U(80), Top = U(51), Width = U(200), PasswordChar = '*', Font = new Font("Arial", 9) };
            gbLotw.Controls.Add(_txtLotwPass);
            _btnShowLotwPw = new Button { Text = "Show", Left = U(286), Top = U(49), Width = U(50), Height = U(26) };
            _btnShowLotwPw.Click += (_, __) => {
                if (_txtLotwPass.PasswordChar == '*') { _txtLotwPass.PasswordChar = '\0'; _btnShowLotwPw.Text = "Hide"; }
                else { _txtLotwPass.PasswordChar = '*'; _btnShowLotwPw.Text = "Show"; }
            };
            gbLotw.Controls.Add(_btnShowLotwPw);
            gbLotw.Controls.Add(new Label { Text = "Used to download confirmations.",
                Font = new Font("Arial", 8), ForeColor = Color.Gray, Left = U(6), Top = U(84), AutoSize = true });
            tab.Controls.Add(gbLotw);
            ResetChildFonts(tab);
        }

        /// <summary>
        /// Group boxes use a bold font for their captions, and WinForms children without a font of
        /// their own inherit it from the parent. This walk sets every bold descendant back to
        /// regular, keeping only the same family and size. GroupBox and TabControl are skipped, so
        /// their own text stays bold, but the walk still descends into them. Controls created with
        /// an explicit regular font are already not bold and stay as they are.
        /// </summary>
        private static void ResetChildFonts(Control c)
        {
            foreach (Control child in c.Controls)
            {
                if (child is GroupBox or TabControl) { ResetChildFonts(child); continue; }
                if (child.Font.Bold) child.Font = new Font(child.Font.FontFamily, child.Font.Size, FontStyle.Regular);
                ResetChildFonts(child);
            }
        }

        // ---- Network tab ----

        private void BuildNetworkTab(TabPage tab)
        {
            var gbDb = new GroupBox { Text = "MySQL / MariaDB server", Font = new Font("Arial", 9, FontStyle.Bold),
                Left = U(8), Top = U(8), Width = U(590), Height = U(288) };
            // Single selection only, because every handler below works on one index, the first
            // selected row.
            _lstNetServers = new ListView { Left = U(6), Top = U(22), Width = U(470), Height = U(120), View = View.Details,
                FullRowSelect = true, MultiSelect = false, HideSelection = false,
                HeaderStyle = ColumnHeaderStyle.Nonclickable, Font = new Font("Arial", 9) };
            // Column order sets the sub-item indexes used elsewhere: 0 In use, 1 Name, 2 Host, 3
            // Port, 4 Username. NetBoxChanged and MarkInUse write to them by number.
            _lstNetServers.Columns.Add("In use", U(48), HorizontalAlignment.Center);
            _lstNetServers.Columns.Add("Name", U(140), HorizontalAlignment.Left);
            _lstNetServers.Columns.Add("Host", U(150), HorizontalAlignment.Left);
            _lstNetServers.Columns.Add("Port", U(48), HorizontalAlignment.Right);
            _lstNetServers.Columns.Add("Username", U(80), HorizontalAlignment.Left);
            UITheme.ApplyListHeader(_lstNetServers, false);
            // While _netQuiet is set, selection changes made by PaintNetServers are ignored. Only
            // clicks by the operator reach SelectNetServer, which gets -1 when nothing is
            // selected.
            _lstNetServers.SelectedIndexChanged += (_, _) => { if (!_netQuiet) SelectNetServer(_lstNetServers.SelectedIndices.Count > 0 ? _lstNetServers.SelectedIndices[0] : -1); };
            gbDb.Controls.Add(_lstNetServers);
            _btnNetNew = new Button { Text = "New", Left = U(482), Top = U(22), Width = U(100), Height = U(26) };
            _btnNetNew.Click += (_, _) => NewNetServer();
            gbDb.Controls.Add(_btnNetNew);
            _btnNetRename = new Button { Text = "Rename", Left = U(482), Top = U(52), Width = U(100), Height = U(26) };
            _btnNetRename.Click += (_, _) => RenameNetServer();
            gbDb.Controls.Add(_btnNetRename);
            _btnNetDel = new Button { Text = "Delete", Left = U(482), Top = U(82), Width = U(100), Height = U(26) };
            _btnNetDel.Click += (_, _) => DeleteNetServer();
            gbDb.Controls.Add(_btnNetDel);

            gbDb.Controls.Add(new Label { Text = "Host:", Left = U(6), Top = U(155), AutoSize = true });
            _txtNetHost = new TextBox { Left = U(78), Top = U(152), Width = U(230), Font = new Font("Arial", 9) };
            gbDb.Controls.Add(_txtNetHost);
            gbDb.Controls.Add(new Label { Text = "Port:", Left = U(324), Top = U(155), AutoSize = true });
            // The range matches the valid TCP port numbers. 3306 is only the value shown before
            // any server is loaded.
            _numNetPort = new NumericUpDown { Left = U(374), Top = U(152), Width = U(80), Minimum = 1, Maximum = 65535,
                Value = 3306, Font = new Font("Arial", 9) };
            gbDb.Controls.Add(_numNetPort);

            gbDb.Controls.Add(new Label { Text = "Username:", Left = U(6), Top = U(185), AutoSize = true });
            _txtNetUser = new TextBox { Left = U(78), Top = U(182), Width = U(180), Font = new Font("Arial", 9) };
            gbDb.Controls.Add(_txtNetUser);
            gbDb.Controls.Add(new Label { Text = "Password:", Left = U(6), Top = U(215), AutoSize = true });
            _txtNetPass = new TextBox { Left = U(78), Top = U(212), Width = U(180), PasswordChar = '*',
                Font = new Font("Arial", 9), PlaceholderText = "empty: ask once per session" };
            gbDb.Controls.Add(_txtNetPass);
            _tips.Tip(_txtNetPass, "Leave this empty on a computer where the password should not be stored: " +
                "ShackAssistant then asks for it the first time it connects, keeps it until it closes, and never writes it to disk. " +
                "An account without a password keeps working.");

            // All four boxes route into NetBoxChanged, so each keystroke is copied into the
            // current server and its row at once.
            _txtNetHost.TextChanged += (_, _) => NetBoxChanged();
            _numNetPort.ValueChanged += (_, _) => NetBoxChanged();
            _txtNetUser.TextChanged += (_, _) => NetBoxChanged();
            _txtNetPass.TextChanged += (_, _) => NetBoxChanged();
            _btnNetShow = new Button { Text = "Show", Left = U(262), Top = U(210), Width = U(50), Height = U(26) };
            _btnNetShow.Click += (_, __) => {
                if (_txtNetPass.PasswordChar == '*') { _txtNetPass.PasswordChar = '\0'; _btnNetShow.Text = "Hide"; }
                else { _txtNetPass.PasswordChar = '*'; _btnNetShow.Text = "Show"; }
            };
            gbDb.Controls.Add(_btnNetShow);

            _btnNetTest = new Button { Text = "Test connection", Left = U(78), Top = U(246), Width = U(120), Height = U(26) };
            _btnNetTest.Click += (_, __) => TestNetwork();
            gbDb.Controls.Add(_btnNetTest);
            _lblNetTest = new Label { Left = U(206), Top = U(251), Width = U(370), Height = U(20), AutoSize = false,
                AutoEllipsis = true, Font = new Font("Arial", 9) };
            gbDb.Controls.Add(_lblNetTest);
            tab.Controls.Add(gbDb);
            _tips.Tip(_txtNetHost, "The machine the database runs on: a name or an address.");
            _tips.Tip(_numNetPort, "3306 unless the server was set up on another port.");
            _tips.Tip(_txtNetUser, "The database account. It needs rights on the logbook databases, whose names all begin with sa_ - " +
                "a grant limited to those keeps ShackAssistant out of everything else on the server.");
            _tips.Tip(_btnNetTest, "Asks the server whether these four are right. Nothing is written and no logbook is opened; " +
                "what comes back is the server's own answer.");
            ResetChildFonts(tab);
        }

        private void FillNetServers() {
            // The active server is looked up by name, ignoring case. If no entry matches, the
            // first entry is chosen. An empty list gives -1, which loads empty, disabled boxes.
            _netServers = NetworkServers.Load(_settings);
            int pick = _netServers.FindIndex(x => string.Equals(x.Name, _settings.ActiveServerName, StringComparison.OrdinalIgnoreCase));
            if (pick < 0 && _netServers.Count > 0) pick = 0;
            _netLoading = true; PaintNetServers(pick); _netLoading = false;
            // MarkInUse runs last, after the rows exist, so the arrow can be placed on them.
            _netIndex = -1; LoadNetServer(pick); MarkInUse();
        }

        private void FlushNetServer()
        {
            // Does nothing when no server is being edited, for example right after a delete set
            // _netIndex to -1.
            if (_netIndex < 0 || _netIndex >= _netServers.Count) return;
            // Host and user are trimmed, but the password is stored exactly as typed. The port is
            // converted from the NumericUpDown's decimal, which is already limited to 1..65535.
            _netServers[_netIndex] = _netServers[_netIndex] with { Host = _txtNetHost.Text.Trim(), Port = (int)_numNetPort.Value,
                User = _txtNetUser.Text.Trim(), Password = _txtNetPass.Text };
        }

        /// <summary>Typing in one of the four boxes changes the server they are written into - keep the row beside it on screen up to date.</summary>
        private void NetBoxChanged()
        {
            // _netFilling stops the writes made by LoadNetServer from flushing here. Without it,
            // setting the host box would fire this handler while the other boxes still hold the
            // previous server's values, and those values would be copied into the newly loaded
            // entry. The count checks also cover the moment after a delete, when the list and the
            // rows can differ.
            if (_netFilling || _netIndex < 0 || _netIndex >= _netServers.Count || _netIndex >= _lstNetServers.Items.Count) return;
            FlushNetServer();
            var s = _netServers[_netIndex];
            var item = _lstNetServers.Items[_netIndex];
            item.SubItems[2].Text = s.Host;
            item.SubItems[3].Text = s.Port.ToString();
            item.SubItems[4].Text = s.User;
        }

        /// <summary>
        /// _netIndex is set before the boxes are filled, so it already names the new entry. The
        /// _netFilling guard is what keeps the fill from being flushed into it.
        /// </summary>
        private void LoadNetServer(int i)
        {
            _netIndex = i;
            NetworkServer? s = i >= 0 && i < _netServers.Count ? _netServers[i] : null;
            _netFilling = true;
            try
            {
                _txtNetHost.Text = s?.Host ?? "";
                // Setting a NumericUpDown's Value outside Minimum..Maximum throws, so a stored
                // port is clamped first: 0 shows as 1 and 70000 shows as 65535. A missing server
                // shows 3306.
                _numNetPort.Value = Math.Clamp(s?.Port ?? 3306, 1, 65535);
                _txtNetUser.Text = s?.User ?? "";
                _txtNetPass.Text = s?.Password ?? "";
            }
            finally { _netFilling = false; }
            _lblNetTest.Text = "";
            // With no server selected, every editing button and box is disabled. The New button
            // stays enabled, so there is always a way to add an entry.
            bool have = s is not null;
            _txtNetHost.Enabled = _numNetPort.Enabled = _txtNetUser.Enabled = _txtNetPass.Enabled =
                _btnNetRename.Enabled = _btnNetDel.Enabled = _btnNetTest.Enabled = _btnNetShow.Enabled = have;
        }

        private void SelectNetServer(int i)
        {
            // Clicking the row already being edited does nothing, so the boxes are not reloaded
            // over themselves.
            if (_netLoading || i == _netIndex) return;
            // The order matters: the boxes still hold the previous server's edits and must be
            // saved before LoadNetServer overwrites them.
            FlushNetServer();
            LoadNetServer(i);
            MarkInUse();
        }

        private void NewNetServer()
        {
            string? name = PromptText("New Server", "Enter a name for this server:");
            if (name == null) return;
            // WhyNotName returns null when the name is acceptable and otherwise a message to show.
            // Null as the third argument marks a new entry, where a rename passes the current
            // name.
            string? taken = NetworkServers.WhyNotName(_netServers, name, null);
            if (taken != null) { MessageBox.Show(this, taken, "New Server", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            // RebuildNetCombo does not flush, so the server being edited is saved here before its
            // boxes are replaced by the new entry's empty ones.
            FlushNetServer();
            // The new entry is stored under the trimmed name with port 3306 and empty host, user
            // and password. It is appended, so its index is Count - 1.
            _netServers.Add(new NetworkServer(name.Trim(), "", 3306, "", ""));
            RebuildNetCombo(_netServers.Count - 1);
            _txtNetHost.Focus();
        }

        private void RenameNetServer()
        {
            if (_netIndex < 0) return;
            string current = _netServers[_netIndex].Name;
            string? name = PromptText("Rename Server", "Enter a name for this server:");
            // Cancelling, or entering the same name again after trimming, changes nothing and
            // shows no message.
            if (name == null || name.Trim() == current) return;
            string? taken = NetworkServers.WhyNotName(_netServers, name, current);
            if (taken != null) { MessageBox.Show(this, taken, "Rename Server", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            FlushNetServer();
            // The flush just before puts any pending box edits into the entry, so this copy keeps
            // them along with the new name.
            _netServers[_netIndex] = _netServers[_netIndex] with { Name = name.Trim() };
            RebuildNetCombo(_netIndex);
        }

        private void DeleteNetServer()
        {
            if (_netIndex < 0) return;
            NetworkServer gone = _netServers[_netIndex];
            if (MessageBox.Show(this, "Remove " + gone.Name + " from the list of servers?\n\n" +
                "Nothing on the server itself is touched - only ShackAssistant forgets how to reach it.", "Delete Server",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
            _netServers.RemoveAt(_netIndex);
            _netIndex = -1;                                       // already taken out of the list
            // Math.Min(0, Count - 1) is 0 when entries remain and -1 when the list is now empty.
            // For example, with three servers and the second one deleted, two remain, Min(0, 1) is
            // 0, and the first row is selected.
            RebuildNetCombo(Math.Min(0, _netServers.Count - 1));
        }

        private void RebuildNetCombo(int select)
        {
            _netLoading = true;
            // Clamping keeps an index that is too large inside the list, and an empty list passes
            // -1 so that no row is selected.
            PaintNetServers(_netServers.Count == 0 ? -1 : Math.Clamp(select, 0, _netServers.Count - 1));
            _netLoading = false;
            // The index is read back from the list view instead of using select, so the boxes
            // always show the row that is actually highlighted.
            LoadNetServer(NetPicked());
            MarkInUse();
        }

        private int NetPicked() => _lstNetServers.SelectedIndices.Count > 0 ? _lstNetServers.SelectedIndices[0] : -1;

        private void PaintNetServers(int select)
        {
            // Clearing and re-selecting rows raises SelectedIndexChanged. _netQuiet makes the
            // handler ignore those events, and BeginUpdate/EndUpdate repaint the list only once.
            _netQuiet = true;
            _lstNetServers.BeginUpdate();
            _lstNetServers.Items.Clear();
            foreach (var s in _netServers)                          // one row for each server, each column its own cell
                _lstNetServers.Items.Add(new ListViewItem(new[] { "", s.Name, s.Host, s.Port.ToString(), s.User }));
            // Every row is new and blank in the In use column, so the arrow and bold font are
            // applied again before the selection is set.
            MarkInUse();
            if (select >= 0 && select < _lstNetServers.Items.Count)
            { _lstNetServers.Items[select].Selected = true; _lstNetServers.Items[select].EnsureVisible(); }
            _lstNetServers.EndUpdate();
            _netQuiet = false;
        }

        /// <summary>Marks the row the session is connected to with "→" under In use and puts it in bold.</summary>
        private void MarkInUse()
        {
            // Returns early when the network tab has not been built yet, because
            // SessionServerChanged can be called at any time.
            if (_lstNetServers == null) return;
            string active = SessionServerName;
            // Bounded by both counts, because the rows and _netServers can differ briefly while
            // they are being rebuilt.
            for (int i = 0; i < _lstNetServers.Items.Count && i < _netServers.Count; i++)
            {
                // An empty session name marks no row, even if an entry's name is empty too. The
                // match ignores case, as FillNetServers does.
                bool inUse = active.Length > 0 && string.Equals(_netServers[i].Name, active, StringComparison.OrdinalIgnoreCase);
                var item = _lstNetServers.Items[i];
                item.SubItems[0].Text = inUse ? "→" : "";
                // Rows that are not in use take the list's own font, so a row that was bold before
                // is reset.
                item.Font = inUse ? new Font(_lstNetServers.Font, FontStyle.Bold) : _lstNetServers.Font;
            }
        }

        /// <summary>Lights the In use arrow on the server the logbook connected to.</summary>
        internal void SessionServerChanged(string name) { SessionServerName = name; MarkInUse(); }
    }
}
