/*
 * Builds the settings tabs for UDP radio status and the ADIF receive port, QSL auto-queueing, QRZ
 * lookup and LoTW/TQSL, and runs the Hamlib library update, install-from-file and restore actions.
 * Each Build…Tab method places its controls in group boxes, stores the inputs in form fields and
 * ends with ResetChildFonts. UDP destinations are held only as ListView rows. A row's checkbox is
 * the Enabled flag, and sub-items 1 to 3 hold name, IP and port. Add and Edit both go through one
 * validating modal dialog. Hamlib updates run check, confirm, download, stage as pending and
 * report, and the staged files take effect only after a restart.
 */
using ShackAssistant.Helpers;

namespace ShackAssistant.Forms;

public partial class SettingsForm : Form
{
    /// <summary>
    /// Lays out two group boxes, one for the status output (enable flag, destination list,
    /// interval) and one for the ADIF receive port.
    /// </summary>
    private void BuildUdpTab(TabPage tab)
    {
        GroupBox grpStatus = new()
        {
            Text = "UDP Radio Status (N1MM + ShackAssistant)",
            Font = new Font("Arial", 9f, FontStyle.Bold),
            Left = u(8), Top = u(8), Width = u(604), Height = u(230)
        };

        // Kept in a field rather than a local, unlike the labels, so the value can be loaded and
        // read outside this builder.
        _chkUdpStatusEnabled = new CheckBox
        {
            Text = "Enable UDP Radio Status output",
            Left = u(8), Top = u(20), AutoSize = true
        };
        grpStatus.Controls.Add(_chkUdpStatusEnabled);

        grpStatus.Controls.Add(new Label
        {
            Text = "Destinations:",
            Left = u(8), Top = u(48), AutoSize = true
        });

        // CheckBoxes puts a checkbox in each row's first cell, which stands for the destination's
        // Enabled flag. MultiSelect is off, so SelectedItems[0] is the only selection that Edit
        // and Remove ever act on.
        _lvUdpDest = new ListView
        {
            Left = u(8), Top = u(68), Width = u(470), Height = u(120),
            View = View.Details, FullRowSelect = true, CheckBoxes = true,
            HeaderStyle = ColumnHeaderStyle.Nonclickable, MultiSelect = false,
            Font = new Font("Arial", 9f)
        };
        // The column order fixes the sub-item indexes: 1 is name, 2 is IP and 3 is port.
        // AddDestRow and EditSelectedDestination both depend on these indexes.
        _lvUdpDest.Columns.Add("On", u(34));
        _lvUdpDest.Columns.Add("Name", u(190));
        _lvUdpDest.Columns.Add("IP address", u(150));
        _lvUdpDest.Columns.Add("Port", u(80));
        // Double-clicking a row does the same as the Edit button.
        _lvUdpDest.DoubleClick += (_, _) => EditSelectedDestination();
        UITheme.ApplyListHeader(_lvUdpDest, false);

        grpStatus.Controls.Add(_lvUdpDest);

        int right = u(486);
        Button btnAdd = new Button { Text = "Add…", Left = right, Top = u(68), Width = u(100), Height = u(26), Font = new Font("Arial", 9f) };
        Button btnEdit = new Button { Text = "Edit…", Left = right, Top = u(100), Width = u(100), Height = u(26), Font = new Font("Arial", 9f) };
        Button btnRemove = new Button { Text = "Remove", Left = right, Top = u(132), Width = u(100), Height = u(26), Font = new Font("Arial", 9f) };

        // Passing null opens the dialog in add mode. A null result means the user cancelled, so no
        // row is added. A new destination comes back with Enabled set to true.
        btnAdd.Click += (_, _) =>
        {
            var created = EditDestinationDialog(null);
            if (created != null)
                AddDestRow(created);
        };
        btnEdit.Click += (_, _) => EditSelectedDestination();
        // Does nothing when no row is selected. The row is removed without asking for
        // confirmation.
        btnRemove.Click += (_, _) =>
        {
            if (_lvUdpDest.SelectedItems.Count > 0)
                _lvUdpDest.Items.Remove(_lvUdpDest.SelectedItems[0]);
        };

        grpStatus.Controls.Add(btnAdd);
        grpStatus.Controls.Add(btnEdit);
        grpStatus.Controls.Add(btnRemove);

        grpStatus.Controls.Add(new Label
        {
            Text = "Interval:",
            Left = u(8), Top = u(200), AutoSize = true
        });

        // DropDownList stops free typing, so the value is always one of the strings below or
        // nothing at all.
        _cmbUdpStatusInterval = new ComboBox
        {
            Left = u(90), Top = u(197), Width = u(70),
            DropDownStyle = ComboBoxStyle.DropDownList, Font = new Font("Arial", 9f)
        };
        // The fixed choices are whole numbers of seconds, stored as strings.
        foreach (string v in new[] { "1", "2", "5", "10", "15", "30", "60" })
            _cmbUdpStatusInterval.Items.Add(v);

        grpStatus.Controls.Add(_cmbUdpStatusInterval);

        grpStatus.Controls.Add(new Label
        {
            Text = "seconds",
            Left = u(166), Top = u(200), AutoSize = true
        });

        tab.Controls.Add(grpStatus);

        // The receive port is plain text. No range check is done here, unlike the destination port
        // in the dialog.
        GroupBox grpUdpSend = new()
        {
            Text = "UDP Receive ADIF QSO Record",
            Font = new Font("Arial", 9f, FontStyle.Bold),
            Left = u(8), Top = u(246), Width = u(604), Height = u(50)
        };

        grpUdpSend.Controls.Add(new Label
        {
            Text = "Port:",
            Left = u(6), Top = u(20), AutoSize = true
        });

        _txtUdpPort = new TextBox
        {
            Left = u(40), Top = u(17), Width = u(80),
            Font = new Font("Arial", 9f)
        };
        grpUdpSend.Controls.Add(_txtUdpPort);

        tab.Controls.Add(grpUdpSend);

        // Called last, after every control has been added to the tab.
        ResetChildFonts(tab);
    }

    /// <summary>
    /// The first cell gets empty text because its checkbox carries Enabled. The other values are
    /// added as sub-items in column order, with the port turned into text.
    /// </summary>
    private void AddDestRow(AppSettings.UdpDestination d)
    {
        var row = new ListViewItem("") { Checked = d.Enabled };
        row.SubItems.Add(d.Name);
        row.SubItems.Add(d.Ip);
        row.SubItems.Add(d.Port.ToString());
        _lvUdpDest.Items.Add(row);
    }

    /// <summary>
    /// Rebuilds a UdpDestination from the selected row's cell text, hands it to the dialog and
    /// writes the result back into the same row. Checked is left alone, because the dialog returns
    /// the Enabled value it was given.
    /// </summary>
    private void EditSelectedDestination()
    {
        if (_lvUdpDest.SelectedItems.Count == 0)
            return;
        var row = _lvUdpDest.SelectedItems[0];
        // If the port cell does not parse, port stays 0. The dialog then shows "0" and rejects OK
        // until a valid port is entered.
        int.TryParse(row.SubItems[3].Text, out int port);
        var current = new AppSettings.UdpDestination(row.SubItems[1].Text, row.SubItems[2].Text, port, row.Checked);
        var edited = EditDestinationDialog(current);
        if (edited == null)
            return;
        row.SubItems[1].Text = edited.Name;
        row.SubItems[2].Text = edited.Ip;
        row.SubItems[3].Text = edited.Port.ToString();
    }

    /// <summary>
    /// Shows a modal add/edit dialog and returns the entered destination, or null when cancelled.
    /// After a validation failure it shows the same dialog again, so the typed text is kept.
    /// </summary>
    private AppSettings.UdpDestination? EditDestinationDialog(AppSettings.UdpDestination? existing)
    {
        // A form closed after ShowDialog is hidden, not disposed, so the loop below can show it
        // again. The using disposes it once the method returns.
        using var dlg = new Form
        {
            Text = existing == null ? "Add UDP destination" : "Edit UDP destination",
            Icon = UITheme.AppIcon,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            StartPosition = FormStartPosition.CenterParent,
            MinimizeBox = false, MaximizeBox = false, ShowInTaskbar = false,
            AutoScaleMode = AutoScaleMode.None,
            ClientSize = new Size(u(300), u(150)),
            Font = new Font("Arial", 9f),
        };

        var txtName = new TextBox { Left = u(90), Top = u(12), Width = u(195) };
        var txtIp = new TextBox { Left = u(90), Top = u(44), Width = u(195) };
        var txtPort = new TextBox { Left = u(90), Top = u(76), Width = u(90) };

        // The labels sit 80 units to the left of the text boxes' left edge.
        dlg.Controls.Add(new Label { Text = "Name:", Left = u(90 - 80), Top = u(15), AutoSize = true });
        dlg.Controls.Add(new Label { Text = "IP address:", Left = u(90 - 80), Top = u(47), AutoSize = true });
        dlg.Controls.Add(new Label { Text = "Port:", Left = u(90 - 80), Top = u(79), AutoSize = true });
        dlg.Controls.Add(txtName);
        dlg.Controls.Add(txtIp);
        dlg.Controls.Add(txtPort);

        // Each button's DialogResult closes the dialog with that result. AcceptButton and
        // CancelButton make Enter and Esc do the same.
        var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Left = u(120), Top = u(110), Width = u(80), Height = u(28) };
        var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Left = u(205), Top = u(110), Width = u(80), Height = u(28) };
        dlg.Controls.Add(ok);
        dlg.Controls.Add(cancel);
        dlg.AcceptButton = ok;
        dlg.CancelButton = cancel;

        // In edit mode the boxes are filled before the first display. In add mode they start
        // empty.
        if (existing != null)
        {
            txtName.Text = existing.Name;
            txtIp.Text = existing.Ip;
            txtPort.Text = existing.Port.ToString();
        }

        // Each continue goes back to ShowDialog. Only Cancel, closing the window or passing
        // validation leaves the loop.
        while (true)
        {
            if (dlg.ShowDialog(this) != DialogResult.OK)
                return null;

            // Only emptiness is checked for the IP after trimming. Its format is not checked.
            string ip = txtIp.Text.Trim();
            if (ip.Length == 0)
            {
                MessageBox.Show(dlg, "Enter an IP address (e.g. 127.0.0.1 or 255.255.255.255).",
                    "ShackAssistant", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                continue;
            }
            // Accepts whole numbers from 1 to 65535. For example, "0", "70000" and "abc" all show
            // the warning and reopen the dialog.
            if (!int.TryParse(txtPort.Text.Trim(), out int port) || port < 1 || port > 65535)
            {
                MessageBox.Show(dlg, "Enter a valid port (1-65535).",
                    "ShackAssistant", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                continue;
            }

            string name = txtName.Text.Trim();
            if (name.Length == 0)
                name = ip + ":" + port;

            // Editing keeps the existing Enabled flag, and a new destination starts enabled.
            return new AppSettings.UdpDestination(name, ip, port, existing?.Enabled ?? true);
        }
    }

    // ──────────────────────────────────────────────
    // Hamlib — rig-control library
    // ──────────────────────────────────────────────

    private void RefreshHamlibInfo()
    {
        // An empty or null version string means no library was found. The label then reads "not
        // installed" in red instead of the version.
        string version = HamlibNative.VersionString();
        _lblHamlibVersion.Text = string.IsNullOrEmpty(version) ? "not installed" : version;
        _lblHamlibVersion.ForeColor = string.IsNullOrEmpty(version)
            ? System.Drawing.Color.Firebrick : SystemColors.ControlText;
        _lblHamlibPath.Text = HamlibNative.HamlibFolder;
        // Restore is clickable only while LatestBackup returns a backup.
        _btnHamlibRestore.Enabled = HamlibUpdater.LatestBackup() != null;
        // A staged update found here sets the green status line. Otherwise the status label is
        // left as it was.
        if (HamlibUpdater.HasPending)
            HamlibStatus("Update ready — active after restart", System.Drawing.Color.FromArgb(20, 110, 20));

        // The version tooltip follows the same empty-or-not test as the label above.
        _tips.Tip(_lblHamlibVersion, string.IsNullOrEmpty(version)
            ? "No Hamlib library found in the folder below."
            : "Reported by the library itself: " + version);
        _tips.Tip(_lblHamlibPath, "Folder the rig-control DLLs are loaded from.");
        _tips.Tip(_btnHamlibCheck, "Ask the official Hamlib project for the latest Windows build and install it. " +
            "Only runs when you press it — ShackAssistant never checks by itself.");
        _tips.Tip(_btnHamlibFile, "Install a hamlib-w64 zip you downloaded yourself — use this when a proxy or firewall blocks the direct download.");
        _tips.Tip(_btnHamlibRestore, "Put the previous Hamlib version back. Available as long as ShackAssistant still has a backup of it; takes effect after a restart.");
    }

    private void HamlibRestore()
    {
        // The backup is looked up again on click, and a missing one gives a message instead of an
        // error.
        var backup = HamlibUpdater.LatestBackup();
        if (backup == null)
        {
            MessageBox.Show(this, "There is no previous Hamlib version stored — nothing to restore.",
                "Restore previous", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        // The confirmation shows the backup value returned above. Any answer except Yes stops
        // here.
        if (MessageBox.Show(this,
                "Put the previous Hamlib version back?" + Environment.NewLine + backup + Environment.NewLine +
                Environment.NewLine + "It becomes active after a restart.",
                "Restore previous", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            return;
        try
        {
            // The status changes only when RestorePrevious returns true. A false result leaves the
            // status as it was and shows no message.
            if (HamlibUpdater.RestorePrevious())
                HamlibStatus("Rollback ready — active after restart", System.Drawing.Color.FromArgb(20, 110, 20));
        }
        catch (Exception ex)
        {
            // A failure is logged and then shown to the user with the exception's message.
            AppLogger.App.Exception("Hamlib rollback", ex);
            MessageBox.Show(this, ex.Message, "Restore failed", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    private void HamlibStatus(string text, System.Drawing.Color? colour = null)
    {
        _lblHamlibStatus.Text = text;
        // With no colour given, the text is drawn in the system grey.
        _lblHamlibStatus.ForeColor = colour ?? SystemColors.GrayText;
    }

    /// <summary>
    /// Runs the whole online update. Both install buttons are disabled while it runs so that no
    /// second download or file install can start. The finally block turns them back on on every
    /// path, including the early returns and any exception.
    /// </summary>
    private async Task HamlibCheckAsync()
    {
        _btnHamlibCheck.Enabled = _btnHamlibFile.Enabled = false;
        try
        {
            HamlibStatus("Checking…");
            var release = await HamlibUpdater.CheckLatestAsync();
            // A null release means no Windows build was found. The run ends with a red status.
            if (release == null)
            {
                HamlibStatus("No Windows build in the latest release.", System.Drawing.Color.Firebrick);
                return;
            }
            string installed = HamlibNative.VersionString();
            // Size is shown in whole megabytes by integer division. For example, 5,500,000 bytes
            // gives 5,500,000 / 1024 = 5371, then 5371 / 1024 = 5 MB.
            if (MessageBox.Show(this,
                    $"Installed:  {(string.IsNullOrEmpty(installed) ? "none" : installed)}{Environment.NewLine}" +
                    $"Available:  Hamlib {release.Version}{Environment.NewLine}{Environment.NewLine}" +
                    $"Download {release.AssetName} ({release.SizeBytes / 1024 / 1024} MB) and install it?{Environment.NewLine}{Environment.NewLine}" +
                    "The new version becomes active the next time ShackAssistant starts.",
                    "Hamlib update", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            {
                // Declining clears the "Checking…" text.
                HamlibStatus("");
                return;
            }

            // Progress<int> is created on the UI thread, so its callbacks run there and can update
            // the status label.
            var progress = new Progress<int>(pct => HamlibStatus($"Downloading… {pct}%"));
            string path = await HamlibUpdater.DownloadAsync(release, progress);
            HamlibStatus("Unpacking…");
            // The downloaded package is staged as pending before the temporary file is deleted.
            int files = HamlibUpdater.StagePending(path);
            // A failed delete is ignored, since the files are already staged.
            try { File.Delete(path); } catch { /* temp file */ }
            HamlibReady(files, release.Version);
        }
        catch (Exception ex)
        {
            // Any failure in check, download or staging ends here. It is logged, the status turns
            // red and the message is shown.
            AppLogger.App.Exception("Hamlib update", ex);
            HamlibStatus("Failed — see ShackAssistant.log", System.Drawing.Color.Firebrick);
            MessageBox.Show(this, ex.Message, "Hamlib update failed", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        finally
        {
            _btnHamlibCheck.Enabled = _btnHamlibFile.Enabled = true;
        }
    }

    /// <summary>
    /// Installs a zip the user picked through the same staging step as the online update. No
    /// version is known, so HamlibReady gets its default empty version.
    /// </summary>
    private void HamlibInstallFromFile()
    {
        using var dlg = new OpenFileDialog
        {
            Title = "Select a Hamlib Windows package",
            Filter = "Hamlib zip (*.zip)|*.zip|All files (*.*)|*.*",
        };
        if (dlg.ShowDialog(this) != DialogResult.OK)
            return;
        try
        {
            // This runs synchronously on the UI thread, so the buttons are not disabled.
            int files = HamlibUpdater.StagePending(dlg.FileName);
            HamlibReady(files);
        }
        catch (Exception ex)
        {
            AppLogger.App.Exception("Hamlib install from file", ex);
            HamlibStatus("Refused — see the message", System.Drawing.Color.Firebrick);
            MessageBox.Show(this, ex.Message, "Hamlib update failed", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>
    /// Shared end step for online and file installs. It sets the green status, logs the file count
    /// and pending folder, and tells the user a restart is needed.
    /// </summary>
    private void HamlibReady(int files, string version = "")
    {
        HamlibStatus("Ready — active after restart", System.Drawing.Color.FromArgb(20, 110, 20));
        // With an empty version the log reads, for example, "Hamlib  staged (12 files) in …", with
        // a double space.
        AppLogger.App.Info($"Hamlib {version} staged ({files} files) in {HamlibUpdater.PendingFolder}");
        MessageBox.Show(this,
            $"{files} file(s) are ready in:{Environment.NewLine}{HamlibUpdater.PendingFolder}" +
            $"{Environment.NewLine}{Environment.NewLine}" +
            "ShackAssistant installs them the next time it starts — the library is in use right now " +
            "and cannot be replaced while running.",
            "Hamlib update ready", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    /// <summary>
    /// Builds a master checkbox and five indented source options that decide which logged QSOs are
    /// queued for QSL printing.
    /// </summary>
    private void BuildQslTab(TabPage tab)
    {
        GroupBox grp = new GroupBox
        {
            Text = "Automatically queue new QSOs for QSL",
            Font = new Font("Arial", 9f, FontStyle.Bold),
            Left = u(8), Top = u(8), Width = u(590), Height = u(202)
        };
        _chkAutoQueue = new CheckBox
        {
            Text = "Add logged QSOs to the QSL print queue",
            Left = u(10), Top = u(24), AutoSize = true
        };
        grp.Controls.Add(_chkAutoQueue);

        _chkAutoQueueManual = new CheckBox { Text = "Manually logged QSOs", Left = u(32), Top = u(52), AutoSize = true };
        _chkAutoQueueCw = new CheckBox { Text = "QSOs logged in the Key Master window (CW and RTTY)", Left = u(32), Top = u(78), AutoSize = true };
        _chkAutoQueueUdp = new CheckBox { Text = "QSOs received over UDP (WSJT-X, …)", Left = u(32), Top = u(104), AutoSize = true };
        _chkAutoQueueAdif = new CheckBox { Text = "QSOs from ADIF import", Left = u(32), Top = u(130), AutoSize = true };
        _chkAutoQueueContests = new CheckBox { Text = "Contests (QSOs carrying a contest name)", Left = u(32), Top = u(156), AutoSize = true };

        grp.Controls.AddRange(new Control[]
        {
            _chkAutoQueueManual, _chkAutoQueueCw, _chkAutoQueueUdp,
            _chkAutoQueueAdif, _chkAutoQueueContests
        });

        // UpdateQslHandlingEnabled runs only when Checked changes, so it is not called while the
        // tab is being built.
        _chkAutoQueue.CheckedChanged += (_, _) => UpdateQslHandlingEnabled();
        tab.Controls.Add(grp);
        ResetChildFonts(tab);
    }

    /// <summary>
    /// Enables or disables all five source options together to match the master checkbox.
    /// </summary>
    private void UpdateQslHandlingEnabled()
    {
        bool on = _chkAutoQueue.Checked;
        _chkAutoQueueManual.Enabled = _chkAutoQueueCw.Enabled = _chkAutoQueueUdp.Enabled =
            _chkAutoQueueAdif.Enabled = _chkAutoQueueContests.Enabled = on;
    }

    /// <summary>
    /// Builds the QRZ lookup group: an enable checkbox, username, a masked password and a Show/Hide
    /// toggle.
    /// </summary>
    private void BuildQrzTab(TabPage tab)
    {
        GroupBox grp = new()
        {
            Text = "QRZ Lookup Settings",
            Font = new Font("Arial", 9f, FontStyle.Bold),
            Left = u(8), Top = u(8), Width = u(590), Height = u(130)
        };

        _chkUseQrz = new CheckBox
        {
            Text = "Use QRZ Lookup",
            Left = u(8), Top = u(22), AutoSize = true
        };
        grp.Controls.Add(_chkUseQrz);

        grp.Controls.Add(new Label
        {
            Text = "Username:",
            Left = u(6), Top = u(50), AutoSize = true
        });
        _txtQrzUser = new TextBox
        {
            Left = u(78), Top = u(47), Width = u(180),
            Font = new Font("Arial", 9f)
        };
        grp.Controls.Add(_txtQrzUser);

        grp.Controls.Add(new Label
        {
            Text = "Password:",
            Left = u(6), Top = u(78), AutoSize = true
        });
        _txtQrzPass = new TextBox
        {
            Left = u(78), Top = u(75), Width = u(180),
            PasswordChar = '*', Font = new Font("Arial", 9f)
        };
        grp.Controls.Add(_txtQrzPass);

        _btnShowPw = new Button
        {
            Text = "Show",
            Left = u(262), Top = u(73), Width = u(50), Height = u(26)
        };
        _btnShowPw.Click += (_, _) =>
        {
            // The toggle tests for '*'. Setting PasswordChar to '\0' shows the plain text, and
            // setting it back to '*' masks it again.
            if (_txtQrzPass.PasswordChar == '*')
            {
                _txtQrzPass.PasswordChar = '\0';
                _btnShowPw.Text = "Hide";
            }
            else
            {
                _txtQrzPass.PasswordChar = '*';
                _btnShowPw.Text = "Show";
            }
        };
        grp.Controls.Add(_btnShowPw);

        // The three credential controls follow the checkbox, but only when its Checked value
        // changes.
        _chkUseQrz.CheckedChanged += (_, _) =>
        {
            _txtQrzUser.Enabled = _chkUseQrz.Checked;
            _txtQrzPass.Enabled = _chkUseQrz.Checked;
            _btnShowPw.Enabled = _chkUseQrz.Checked;
        };

        tab.Controls.Add(grp);
        ResetChildFonts(tab);
    }

    /// <summary>
    /// Builds two groups: the tqsl.exe path with a Browse button, and the LoTW account used to
    /// download confirmations.
    /// </summary>
    private void BuildLotwTab(TabPage tab)
    {
        GroupBox grp = new()
        {
            Text = "TrustedQSL (TQSL)",
            Font = new Font("Arial", 9f, FontStyle.Bold),
            Left = u(8), Top = u(8), Width = u(604), Height = u(76)
        };

        grp.Controls.Add(new Label
        {
            Text = "tqsl.exe:",
            Left = u(6), Top = u(24), AutoSize = true
        });
        _txtTqslPath = new TextBox
        {
            Left = u(72), Top = u(21), Width = u(280),
            Font = new Font("Arial", 9f)
        };
        grp.Controls.Add(_txtTqslPath);

        Button btnBrowse = new()
        {
            Text = "Browse",
            Left = u(358), Top = u(19), Width = u(70), Height = u(26)
        };
        btnBrowse.Click += (_, _) =>
        {
            // The first filter entry matches only files named tqsl.exe. The second allows any
            // .exe.
            using var dlg = new OpenFileDialog
            {
                Title = "Select tqsl.exe",
                Filter = "tqsl.exe|tqsl.exe|Executable|*.exe"
            };
            // The browser opens in the folder of the current path. GetDirectoryName can return
            // null, which is replaced by an empty string.
            if (!string.IsNullOrEmpty(_txtTqslPath.Text))
                dlg.InitialDirectory = Path.GetDirectoryName(_txtTqslPath.Text) ?? "";
            if (dlg.ShowDialog(this) == DialogResult.OK)
                _txtTqslPath.Text = dlg.FileName;
        };
        grp.Controls.Add(btnBrowse);

        grp.Controls.Add(new Label
        {
            Text = "TQSL must be installed separately. Download at lotw.arrl.org",
            Font = new Font("Arial", 8f), ForeColor = Color.Gray,
            Left = u(6), Top = u(52), AutoSize = true
        });

        tab.Controls.Add(grp);

        GroupBox grpLotw = new()
        {
            Text = "LoTW Account (for checking confirmations)",
            Font = new Font("Arial", 9f, FontStyle.Bold),
            Left = u(8), Top = u(92), Width = u(604), Height = u(110)
        };

        grpLotw.Controls.Add(new Label
        {
            Text = "Username:",
            Left = u(6), Top = u(24), AutoSize = true
        });
        _txtLotwUser = new TextBox
        {
            Left = u(80), Top = u(21), Width = u(200),
            Font = new Font("Arial", 9f)
        };
        grpLotw.Controls.Add(_txtLotwUser);

        grpLotw.Controls.Add(new Label
        {
            Text = "Password:",
            Left = u(6), Top = u(54), AutoSize = true
        });
        _txtLotwPass = new TextBox
        {
            Left = u(80), Top = u(51), Width = u(200),
            PasswordChar = '*', Font = new Font("Arial", 9f)
        };
        grpLotw.Controls.Add(_txtLotwPass);

        _btnShowLotwPw = new Button
        {
            Text = "Show",
            Left = u(286), Top = u(49), Width = u(50), Height = u(26)
        };
        // Same Show/Hide toggle as the QRZ password, applied to the LoTW password.
        _btnShowLotwPw.Click += (_, _) =>
        {
            if (_txtLotwPass.PasswordChar == '*')
            {
                _txtLotwPass.PasswordChar = '\0';
                _btnShowLotwPw.Text = "Hide";
            }
            else
            {
                _txtLotwPass.PasswordChar = '*';
                _btnShowLotwPw.Text = "Show";
            }
        };
        grpLotw.Controls.Add(_btnShowLotwPw);

        grpLotw.Controls.Add(new Label
        {
            Text = "Used to download QSL confirmations from LoTW.",
            Font = new Font("Arial", 8f), ForeColor = Color.Gray,
            Left = u(6), Top = u(84), AutoSize = true
        });

        tab.Controls.Add(grpLotw);

        ResetChildFonts(tab);
    }
}
