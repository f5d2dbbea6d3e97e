/*
 * Builds the UDP tab of the settings dialog and holds the helpers its controls call. The tab has
 * three group boxes: outgoing radio-status destinations edited through a modal dialog, the port
 * for incoming ADIF QSO records, and a list of named WSJT-X instances with a combo that picks the
 * one to listen to. Destination rows keep their values only as cell text and check state, while
 * each WSJT-X row keeps its instance object in Tag, and the list view and combo are always
 * refilled together from one list. BuildUdpTab must run before the other helpers, because they
 * read the controls it stores in fields. Further helpers show Hamlib library details and run its
 * restore and online-update flows, reporting through a status label.
 */
using System.Windows.Forms;
using ShackAssistant.Helpers;

namespace ShackAssistant.Forms;

/// <summary>
/// Settings dialog.
/// </summary>
public partial class SettingsForm : Form
{
    // ---- UDP tab ------------------------------------------------------------

    private void BuildUdpTab(TabPage tab)
    {
        // Group box 1 - UDP Radio Status
        var gb1 = new GroupBox
        {
            Text = "UDP Radio Status",
            Font = new Font("Arial", 9f, FontStyle.Bold),
            Left = u(8), Top = u(8), Width = u(604), Height = u(230),
        };

        _chkUdpStatusEnabled = new CheckBox
        {
            Text = "Enable UDP Radio Status output",
            Left = u(8), Top = u(20), AutoSize = true,
        };
        gb1.Controls.Add(_chkUdpStatusEnabled);

        gb1.Controls.Add(new Label
        {
            Text = "Destinations:", Left = u(8), Top = u(48), AutoSize = true,
        });

        // The row checkboxes carry each destination's Enabled flag. The first column has empty
        // text and only shows that box, so sub-items 1 to 3 hold name, IP and port.
        _lvUdpDest = new ListView
        {
            Left = u(8), Top = u(68), Width = u(470), Height = u(120),
            View = View.Details, FullRowSelect = true, CheckBoxes = true,
            HeaderStyle = ColumnHeaderStyle.Nonclickable,
            MultiSelect = false,
            Font = new Font("Arial", 9f),
        };
        _lvUdpDest.Columns.Add("On", u(34));
        _lvUdpDest.Columns.Add("Name", u(190));
        _lvUdpDest.Columns.Add("IP address", u(150));
        _lvUdpDest.Columns.Add("Port", u(80));
        _lvUdpDest.DoubleClick += (_, _) => EditSelectedDestination();
        // A double-click opens the editor; the checkbox that it toggles on the way is put back.
        bool holdCheck = false;
        // Only the second click of a double-click sets the flag. MouseUp clears it again, so a
        // later single click on a checkbox toggles it as usual.
        _lvUdpDest.MouseDown += (_, e) => holdCheck = e.Clicks > 1;
        _lvUdpDest.MouseUp += (_, _) => holdCheck = false;
        // The flag is cleared before the check is flipped back, because setting Checked raises
        // ItemChecked again. Without that, the restore would itself be undone.
        _lvUdpDest.ItemChecked += (_, e) => { if (holdCheck) { holdCheck = false; e.Item.Checked = !e.Item.Checked; } };
        UITheme.ApplyListHeader(_lvUdpDest);
        gb1.Controls.Add(_lvUdpDest);

        // The buttons form a column just right of the list, which ends at 8 + 470 = 478.
        int bx = u(486);
        var btnAdd = new Button
        {
            Text = "Add…", Left = bx, Top = u(68), Width = u(100), Height = u(26), Font = new Font("Arial", 9f),
        };
        var btnEdit = new Button
        {
            Text = "Edit…", Left = bx, Top = u(100), Width = u(100), Height = u(26), Font = new Font("Arial", 9f),
        };
        var btnDel = new Button
        {
            Text = "Remove", Left = bx, Top = u(132), Width = u(100), Height = u(26), Font = new Font("Arial", 9f),
        };

        // Passing null opens the dialog empty with the Add title, and the new destination comes
        // back enabled.
        btnAdd.Click += (_, _) =>
        {
            var added = EditDestinationDialog(null);
            if (added == null) return;
            AddDestRow(added);
        };
        btnEdit.Click += (_, _) => EditSelectedDestination();
        // Removes nothing when no row is selected. MultiSelect is off, so index 0 is the only
        // selection.
        btnDel.Click += (_, _) =>
        {
            if (_lvUdpDest.SelectedItems.Count > 0) _lvUdpDest.Items.Remove(_lvUdpDest.SelectedItems[0]);
        };

        gb1.Controls.Add(btnAdd);
        gb1.Controls.Add(btnEdit);
        gb1.Controls.Add(btnDel);

        gb1.Controls.Add(new Label
        {
            Text = "Interval:", Left = u(8), Top = u(200), AutoSize = true,
        });

        // DropDownList allows only the listed second values. Nothing is selected here.
        _cmbUdpStatusInterval = new ComboBox
        {
            Left = u(90), Top = u(197), Width = u(70),
            DropDownStyle = ComboBoxStyle.DropDownList,
            Font = new Font("Arial", 9f),
        };
        foreach (var v in new[] { "1", "2", "5", "10", "15", "30", "60" })
            _cmbUdpStatusInterval.Items.Add(v);
        gb1.Controls.Add(_cmbUdpStatusInterval);

        gb1.Controls.Add(new Label
        {
            Text = "seconds", Left = u(166), Top = u(200), AutoSize = true,
        });

        tab.Controls.Add(gb1);

        // Group box 2 - UDP receive port
        var gb2 = new GroupBox
        {
            Text = "UDP Receive ADIF QSO Record",
            Font = new Font("Arial", 9f, FontStyle.Bold),
            Left = u(8), Top = u(246), Width = u(604), Height = u(50),
        };
        gb2.Controls.Add(new Label
        {
            Text = "Port:", Left = u(6), Top = u(20), AutoSize = true,
        });
        // The port is free text and is not checked on this tab.
        _txtUdpPort = new TextBox
        {
            Left = u(40), Top = u(17), Width = u(80), Font = new Font("Arial", 9f),
        };
        gb2.Controls.Add(_txtUdpPort);
        tab.Controls.Add(gb2);

        // WSJT-X - every instance you have, with a name; the entry window,
        // QRZ lookup and Decode Alert follow the one you pick.
        var gb3 = new GroupBox
        {
            Text = "WSJT-X",
            Font = new Font("Arial", 9f, FontStyle.Bold),
            Left = u(8), Top = u(302), Width = u(604), Height = u(178),
        };
        _chkWsjtxFollow = new CheckBox
        {
            Text = "Fill entry window from WSJT-X", Left = u(6), Top = u(19), AutoSize = true, Font = new Font("Arial", 9f),
        };
        gb3.Controls.Add(_chkWsjtxFollow);

        // Each control is placed after the measured width of the one before it plus a gap, so the
        // row follows the real text width at any scaling.
        var lblActive = new Label
        {
            Text = "Listen to:", Left = _chkWsjtxFollow.Left + _chkWsjtxFollow.PreferredSize.Width + u(16), Top = u(20), AutoSize = true, Font = new Font("Arial", 9f),
        };
        gb3.Controls.Add(lblActive);
        // The items are WsjtxInstance objects, so the combo shows each one's ToString text.
        _cmbWsjtxActive = new ComboBox
        {
            Left = lblActive.Left + lblActive.PreferredWidth + u(4), Top = u(16), Width = u(210),
            DropDownStyle = ComboBoxStyle.DropDownList, Font = new Font("Arial", 9f),
        };
        gb3.Controls.Add(_cmbWsjtxActive);
        _tips.Tip(_cmbWsjtxActive, "The WSJT-X to listen to. Entry window, QRZ lookup and Decode Alert all follow it.");

        _lvWsjtx = new ListView
        {
            Left = u(6), Top = u(70), Width = u(270), Height = u(98),
            View = View.Details, FullRowSelect = true, HideSelection = false,
            HeaderStyle = ColumnHeaderStyle.Nonclickable, MultiSelect = false,
            Font = new Font("Arial", 9f),
        };
        _lvWsjtx.Columns.Add("Name", u(180));
        _lvWsjtx.Columns.Add("Port", u(64));
        gb3.Controls.Add(_lvWsjtx);
        _tips.Tip(_lvWsjtx, "Your WSJT-X instances. Each needs its own UDP Server port (WSJT-X Settings > Reporting).");

        int fx = _lvWsjtx.Right + u(12);
        var lblName = new Label { Text = "Name:", Left = fx, Top = u(74), AutoSize = true, Font = new Font("Arial", 9f) };
        var lblPort = new Label { Text = "Port:", Left = fx, Top = u(102), AutoSize = true, Font = new Font("Arial", 9f) };
        // Both text boxes start after the wider of the two labels so they line up. For example,
        // label widths of 40 and 35 give ex = fx + 40 + u(6).
        int ex = fx + Math.Max(lblName.PreferredWidth, lblPort.PreferredWidth) + u(6);
        _txtWsjtxName = new TextBox { Left = ex, Top = u(71), Width = u(150), Font = new Font("Arial", 9f) };
        _txtWsjtxNewPort = new TextBox { Left = ex, Top = u(99), Width = u(70), Font = new Font("Arial", 9f) };
        var btnWsjtxAdd = new Button { Text = "Add", Left = ex, Top = u(130), Width = u(72), Height = u(26), Font = new Font("Arial", 9f) };
        var btnWsjtxDel = new Button { Text = "Delete", Left = ex + u(78), Top = u(130), Width = u(72), Height = u(26), Font = new Font("Arial", 9f) };
        gb3.Controls.AddRange(new Control[] { lblName, lblPort, _txtWsjtxName, _txtWsjtxNewPort, btnWsjtxAdd, btnWsjtxDel });
        _tips.Tip(_txtWsjtxName, "Name, e.g. IC-7610 or QO-100.");
        _tips.Tip(_txtWsjtxNewPort, "Its UDP Server port (WSJT-X Settings > Reporting).");
        _tips.Tip(btnWsjtxAdd, "Add to the list.");
        btnWsjtxAdd.Click += (_, _) => AddWsjtxInstance();
        _tips.Tip(btnWsjtxDel, "Remove the selected one. The last one stays.");
        btnWsjtxDel.Click += (_, _) => DeleteWsjtxInstance();
        _tips.Tip(_chkWsjtxFollow, "The entry window shows the station WSJT-X transmits to, and looks it up on QRZ. It only listens: nothing goes back to WSJT-X.");

        _chkWsjtxLogQrz = new CheckBox
        {
            Text = "Add QRZ data to logged QSOs", Left = u(6), Top = u(44), AutoSize = true, Font = new Font("Arial", 9f),
        };
        gb3.Controls.Add(_chkWsjtxLogQrz);
        // The QRZ option is usable only while following is on. The handler runs only when the
        // check state changes, so the first sync needs Checked to be set to a different value.
        _chkWsjtxFollow.CheckedChanged += (_, _) => _chkWsjtxLogQrz.Enabled = _chkWsjtxFollow.Checked;
        _tips.Tip(_chkWsjtxLogQrz, "Adds the name and locator from QRZ, the same two a QSO logged by hand gets. What WSJT-X sends always wins: its locator is what was on the air, and QRZ only fills in when WSJT-X has none. Not in a contest, and without QRZ lookup there is only what WSJT-X said itself.");

        tab.Controls.Add(gb3);
        ResetChildFonts(tab);
    }

    /// <summary>
    /// Reads the instances back from the row Tags in list order. The null-forgiving cast relies on
    /// every row having been added by FillWsjtxInstances.
    /// </summary>
    private List<AppSettings.WsjtxInstance> WsjtxListed() =>
        _lvWsjtx.Items.Cast<ListViewItem>().Select(i => (AppSettings.WsjtxInstance)i.Tag!).ToList();

    /// <summary>
    /// Rebuilds the list view and the combo from the same list, so both stay in the same order. The
    /// combo selects the instance whose port equals activePort, else the first one, else nothing
    /// when the list is empty. For example, ports 2237 and 2238 with activePort 2240 select 2237.
    /// </summary>
    private void FillWsjtxInstances(List<AppSettings.WsjtxInstance> list, int activePort)
    {
        _lvWsjtx.Items.Clear();
        foreach (var inst in list)
            _lvWsjtx.Items.Add(new ListViewItem(new[] { inst.Name, inst.Port.ToString() }) { Tag = inst });
        _cmbWsjtxActive.Items.Clear();
        foreach (var inst in list) _cmbWsjtxActive.Items.Add(inst);
        _cmbWsjtxActive.SelectedItem = list.FirstOrDefault(i => i.Port == activePort) ?? list.FirstOrDefault();
    }

    /// <summary>
    /// Returns 0 when no instance is selected.
    /// </summary>
    private int WsjtxActivePort() => (_cmbWsjtxActive.SelectedItem as AppSettings.WsjtxInstance)?.Port ?? 0;

    private void AddWsjtxInstance()
    {
        string name = _txtWsjtxName.Text.Trim();
        // The port is checked before anything else: "abc", 0 and 70000 all stop here with a
        // message.
        if (!int.TryParse(_txtWsjtxNewPort.Text.Trim(), out int port) || port is < 1 or > 65535)
        {
            MessageBox.Show(this, "The port is a number from 1 to 65535 - the UDP Server port of that WSJT-X.",
                "WSJT-X", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        var list = WsjtxListed();
        // Only ports must be unique; duplicate names are accepted.
        var clash = list.FirstOrDefault(i => i.Port == port);
        if (clash != null)
        {
            MessageBox.Show(this, $"Port {port} is already in the list, as {clash.Name}. Every WSJT-X needs its own port.",
                "WSJT-X", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        // A blank name becomes "WSJT-X".
        if (name.Length == 0) name = "WSJT-X";
        // Any vertical bar in the name is stored as a slash, so "IC|7610" becomes "IC/7610".
        list.Add(new AppSettings.WsjtxInstance(name.Replace("|", "/"), port));
        // The active port is read before FillWsjtxInstances clears the combo, since the argument
        // is evaluated first. This keeps the current choice across the refill.
        FillWsjtxInstances(list, WsjtxActivePort());
        _txtWsjtxName.Text = _txtWsjtxNewPort.Text = "";
    }

    private void DeleteWsjtxInstance()
    {
        if (_lvWsjtx.SelectedItems.Count == 0) return;
        var list = WsjtxListed();
        // The row on port 2237 is refused before the count check, so it can never be removed.
        if (((AppSettings.WsjtxInstance)_lvWsjtx.SelectedItems[0].Tag!).Port == 2237)
        {
            MessageBox.Show(this, "Default (2237) is WSJT-X's own default port and always stays in the list.",
                "WSJT-X", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        // At least one instance always remains.
        if (list.Count <= 1)
        {
            MessageBox.Show(this, "The last WSJT-X stays: there is always one to listen to.",
                "WSJT-X", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        // The list holds the same Tag objects, so Remove finds the selected instance.
        list.Remove((AppSettings.WsjtxInstance)_lvWsjtx.SelectedItems[0].Tag!);
        // If the deleted instance was the active one, its port no longer matches and the combo
        // falls back to the first entry.
        FillWsjtxInstances(list, WsjtxActivePort());
    }

    /// <summary>
    /// Gives one line per reference-list source. A missing list reads "not loaded yet"; otherwise
    /// the count and local date are formatted with the invariant culture, so 12345 shows as
    /// "12,345" on every machine.
    /// </summary>
    private static string RefListsStatus() =>
        string.Join("\n", RefLists.Sources.Select(s =>
        {
            var refList = RefLists.Get(s.Program);
            if (refList == null) return s.Name + ": not loaded yet";
            return FormattableString.Invariant(
                $"{s.Name}: {refList.Count:N0} references, {refList.Updated.ToLocalTime():yyyy-MM-dd}");
        }));

    /// <summary>
    /// The row's check state comes from Enabled, and the first cell stays blank for the checkbox
    /// column.
    /// </summary>
    private void AddDestRow(AppSettings.UdpDestination d)
    {
        var item = new ListViewItem("") { Checked = d.Enabled };
        item.SubItems.Add(d.Name);
        item.SubItems.Add(d.Ip);
        item.SubItems.Add(d.Port.ToString());
        _lvUdpDest.Items.Add(item);
    }

    private void EditSelectedDestination()
    {
        if (_lvUdpDest.SelectedItems.Count == 0) return;
        var item = _lvUdpDest.SelectedItems[0];
        // Text that does not parse leaves the port at 0. The dialog then shows "0" and rejects it
        // on OK.
        int.TryParse(item.SubItems[3].Text, out int port);
        var current = new AppSettings.UdpDestination(item.SubItems[1].Text, item.SubItems[2].Text, port, item.Checked);
        // The edited result keeps the existing Enabled value. Only the three text cells are
        // written back, so the row's checkbox is left as it was.
        var edited = EditDestinationDialog(current);
        if (edited == null) return;
        item.SubItems[1].Text = edited.Name;
        item.SubItems[2].Text = edited.Ip;
        item.SubItems[3].Text = edited.Port.ToString();
    }

    /// <summary>Modal dialog to add/edit one destination. Returns null if cancelled.</summary>
    private AppSettings.UdpDestination? EditDestinationDialog(AppSettings.UdpDestination? existing)
    {
        // The using statement disposes the form once the loop returns, on both OK and cancel.
        using var dlg = new Form
        {
            Text = existing == null ? "Add UDP destination" : "Edit UDP destination",
            Icon = UITheme.AppIcon,
            FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterParent,
            MinimizeBox = false, MaximizeBox = false, ShowInTaskbar = false,
            AutoScaleMode = AutoScaleMode.None, ClientSize = new Size(u(300), u(150)), Font = new Font("Arial", 9f),
        };
        var txtName = new TextBox { Left = u(90), Top = u(12), Width = u(195) };
        var txtIp   = new TextBox { Left = u(90), Top = u(44), Width = u(195) };
        var txtPort = new TextBox { Left = u(90), Top = u(76), Width = u(90) };
        dlg.Controls.Add(new Label { Text = "Name:", Left = u(10), Top = u(15), AutoSize = true });
        dlg.Controls.Add(new Label { Text = "IP address:", Left = u(10), Top = u(47), AutoSize = true });
        dlg.Controls.Add(new Label { Text = "Port:", Left = u(10), Top = u(79), AutoSize = true });
        dlg.Controls.Add(txtName);
        dlg.Controls.Add(txtIp);
        dlg.Controls.Add(txtPort);
        var ok = new Button
        {
            Text = "OK", DialogResult = DialogResult.OK, Left = u(120), Top = u(110), Width = u(80), Height = u(28),
        };
        var cancel = new Button
        {
            Text = "Cancel", DialogResult = DialogResult.Cancel, Left = u(205), Top = u(110), Width = u(80), Height = u(28),
        };
        dlg.Controls.Add(ok);
        dlg.Controls.Add(cancel);
        // Enter triggers OK and Esc triggers Cancel.
        dlg.AcceptButton = ok; dlg.CancelButton = cancel;

        if (existing != null)
        {
            txtName.Text = existing.Name;
            txtIp.Text   = existing.Ip;
            txtPort.Text = existing.Port.ToString();
        }
        // Each failed check shows a warning and opens the same form again, so the typed text is
        // kept. Any close other than OK returns null.
        for (;;)
        {
            if (dlg.ShowDialog(this) != DialogResult.OK) return null;
            var ip = txtIp.Text.Trim();
            // Only an empty IP is refused; its format is not checked.
            if (ip.Length == 0) {
                MessageBox.Show(dlg, "Enter an IP address (e.g. 127.0.0.1 or 255.255.255.255).",
                    "ShackAssistant", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                continue;
            }
            if (!int.TryParse(txtPort.Text.Trim(), out int p) || p <= 0 || p > 65535) {
                MessageBox.Show(dlg, "Enter a valid port (1-65535).", "ShackAssistant",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                continue;
            }
            string name = txtName.Text.Trim();
            if (name.Length == 0) name = $"{ip}:{p}";
            // An edit keeps its Enabled flag; a new destination starts enabled.
            return new AppSettings.UdpDestination(name, ip, p, existing?.Enabled ?? true);
        }
    }

    /// <summary>
    /// An empty version string from the library means it was not found: the label then reads "not
    /// installed" in red. Restore is enabled only while a backup exists.
    /// </summary>
    private void RefreshHamlibInfo()
    {
        string version = HamlibNative.VersionString();
        _lblHamlibVersion.Text = version.Length > 0 ? version : "not installed";
        _lblHamlibVersion.ForeColor = version.Length > 0 ? SystemColors.ControlText : Color.Firebrick;
        _lblHamlibPath.Text = HamlibNative.HamlibFolder;
        _btnHamlibRestore.Enabled = HamlibUpdater.LatestBackup() != null;

        // The status label is set only when an update is pending; otherwise it is left as it was.
        if (HamlibUpdater.HasPending)
            HamlibStatus("Update ready — active after restart", Color.FromArgb(20, 110, 20));

        _tips.Tip(_lblHamlibVersion, version.Length > 0
            ? "Reported by the library itself: " + version
            : "No Hamlib library found in the folder below.");
        _tips.Tip(_lblHamlibPath, "Folder the rig-control DLLs are loaded from.");
        _tips.Tip(_btnHamlibCheck,
            "Ask the official Hamlib project for the latest Windows build and install it. " +
            "Only runs when you press it — ShackAssistant never checks by itself.");
        _tips.Tip(_btnHamlibFile,
            "Install a hamlib-w64 zip you downloaded yourself — use this when a proxy or " +
            "firewall blocks the direct download.");
        _tips.Tip(_btnHamlibRestore,
            "Put the previous Hamlib version back. Available as long as ShackAssistant still has " +
            "a backup of it; takes effect after a restart.");
    }

    private void HamlibRestore()
    {
        // The restore runs only if a backup exists and the user answers Yes.
        string? latest = HamlibUpdater.LatestBackup();
        if (latest == null)
        {
            MessageBox.Show(this, "There is no previous Hamlib version stored — nothing to restore.",
                "Restore previous", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        if (MessageBox.Show(this,
                "Put the previous Hamlib version back?" + Environment.NewLine + latest +
                Environment.NewLine + Environment.NewLine +
                "It becomes active after a restart.",
                "Restore previous", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            return;
        try
        {
            // A false result sets no status and shows no message. Exceptions are logged and then
            // shown to the user.
            if (HamlibUpdater.RestorePrevious())
                HamlibStatus("Rollback ready — active after restart", Color.FromArgb(20, 110, 20));
        }
        catch (Exception ex)
        {
            AppLogger.App.Exception("Hamlib rollback", ex);
            MessageBox.Show(this, ex.Message, "Restore failed", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    private void HamlibStatus(string text, Color? colour = null)
    {
        _lblHamlibStatus.Text = text;
        // With no colour given, the status text is drawn in the system gray.
        _lblHamlibStatus.ForeColor = colour ?? SystemColors.GrayText;
    }

    private async Task HamlibCheckAsync()
    {
        // Both the check and file-install buttons stay disabled for the whole run. The finally
        // block turns them back on after success, an early return or a failure.
        _btnHamlibCheck.Enabled = _btnHamlibFile.Enabled = false;
        try
        {
            HamlibStatus("Checking…");
            var rel = await HamlibUpdater.CheckLatestAsync();
            // A null release means there is no Windows build, and the flow stops here.
            if (rel == null)
            {
                HamlibStatus("No Windows build in the latest release.", Color.Firebrick);
                return;
            }
            string installed = HamlibNative.VersionString();
            var go = MessageBox.Show(this,
                "Installed:  " + (installed.Length > 0 ? installed : "none") + Environment.NewLine +
                "Available:  Hamlib " + rel.Version + Environment.NewLine + Environment.NewLine +
                $"Download {rel.AssetName} ({rel.SizeBytes / 1024 / 1024} MB) and install it?" +
                Environment.NewLine + Environment.NewLine +
                "The new version becomes active the next time ShackAssistant starts.",
                "Hamlib update", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            // Declining clears the status text.
            if (go != DialogResult.Yes) { HamlibStatus(""); return; }

            // The Progress object captures the UI context it was created on, so each percentage
            // callback updates the label from that context.
            var progress = new Progress<int>(pct => HamlibStatus($"Downloading… {pct}%"));
            string zip = await HamlibUpdater.DownloadAsync(rel, progress);
            HamlibStatus("Unpacking…");
            int n = HamlibUpdater.StagePending(zip);
            // A failure to delete the downloaded zip is ignored. Staging has already returned by
            // this point.
            try { File.Delete(zip); } catch { }
            HamlibReady(n, rel.Version);
        }
        catch (Exception ex)
        {
            // Any failure from the check, download or staging is logged, noted in the status label
            // and shown in a message box.
            AppLogger.App.Exception("Hamlib update", ex);
            HamlibStatus("Failed — see ShackAssistant.log", Color.Firebrick);
            MessageBox.Show(this, ex.Message, "Hamlib update failed", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        finally
        {
            _btnHamlibCheck.Enabled = _btnHamlibFile.Enabled = true;
        }
    }
}
