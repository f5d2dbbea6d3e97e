/*
 * Builds and runs two settings tabs. The Network tab edits a list of database server entries held
 * in _netServers. FillNetServers loads that list from the settings, PaintNetServers mirrors it
 * into the ListView, and LoadNetServer puts the highlighted entry into the edit boxes. Each edit
 * is copied back into the list and its row as it is typed. Three flags (_netQuiet, _netLoading and
 * _netFilling) keep the control events raised by these programmatic updates from feeding back into
 * the handlers. The Shortcuts tab shows each action in _keys with its key and sets new keys
 * through a read-only capture box.
 */
namespace ShackAssistant.Forms;


using System.Drawing;

using System.Linq;

using System.Windows.Forms;

using ShackAssistant.Helpers;

using ShackAssistant.Models;



public partial class SettingsForm : Form
{

    /// <summary>
    /// Group boxes are given a bold font for their captions, and child controls without a font of
    /// their own take it from them. This walk sets every bold child back to regular. Group boxes
    /// and tab controls keep their bold, but their children are still visited.
    /// </summary>
    static void ResetChildFonts(Control c)
    {

        foreach (Control child in c.Controls)
        {

            if (child is GroupBox or TabControl) { ResetChildFonts(child); continue; }

            if (child.Font.Bold) child.Font = new Font(child.Font.FontFamily, child.Font.Size, FontStyle.Regular);

            ResetChildFonts(child);

        }

    }



    // ------ Network tab ---------------------------------------------------

    void BuildNetworkTab(TabPage tab)

    {

        // All sizes and positions go through u(...), so the whole layout scales the same way.
        var gb = new GroupBox
        {

            Text = "MySQL / MariaDB server", Font = new Font("Arial", 9f, FontStyle.Bold),

            Left = u(8), Top = u(8), Width = u(590), Height = u(288)

        };

        _lstNetServers = new ListView

        {

            Left = u(6), Top = u(22), Width = u(470), Height = u(120),

            View = View.Details, FullRowSelect = true, MultiSelect = false, HideSelection = false,

            HeaderStyle = ColumnHeaderStyle.Nonclickable, Font = new Font("Arial", 9f)

        };

        _lstNetServers.Columns.Add("In use", u(48), HorizontalAlignment.Center);

        _lstNetServers.Columns.Add("Name", u(140), HorizontalAlignment.Left);

        _lstNetServers.Columns.Add("Host", u(150), HorizontalAlignment.Left);

        _lstNetServers.Columns.Add("Port", u(48), HorizontalAlignment.Right);

        _lstNetServers.Columns.Add("Username", u(80), HorizontalAlignment.Left);

        UITheme.ApplyListHeader(_lstNetServers, false);

        // PaintNetServers raises this event while it clears and refills the rows; _netQuiet drops
        // those calls so the rebuild is not treated as the user choosing a row.
        _lstNetServers.SelectedIndexChanged += (_, _) =>
        {
            if (_netQuiet) return;
            SelectNetServer(_lstNetServers.SelectedIndices.Count > 0 ? _lstNetServers.SelectedIndices[0] : -1);
        };

        gb.Controls.Add(_lstNetServers);

        _btnNetNew = new Button { Text = "New", Left = u(482), Top = u(22), Width = u(100), Height = u(26) };

        _btnNetNew.Click += (_, _) => NewNetServer();

        gb.Controls.Add(_btnNetNew);



        _btnNetRename = new Button { Text = "Rename", Left = u(482), Top = u(52), Width = u(100), Height = u(26) };

        _btnNetRename.Click += (_, _) => RenameNetServer();

        gb.Controls.Add(_btnNetRename);



        _btnNetDel = new Button { Text = "Delete", Left = u(482), Top = u(82), Width = u(100), Height = u(26) };

        _btnNetDel.Click += (_, _) => DeleteNetServer();

        gb.Controls.Add(_btnNetDel);



        gb.Controls.Add(new Label { Text = "Host:", Left = u(6), Top = u(155), AutoSize = true });

        _txtNetHost = new TextBox { Left = u(78), Top = u(152), Width = u(230), Font = new Font("Arial", 9f) };

        gb.Controls.Add(_txtNetHost);

        gb.Controls.Add(new Label { Text = "Port:", Left = u(324), Top = u(155), AutoSize = true });

        // 1 to 65535 is the full TCP port range. LoadNetServer clamps into it, because a
        // NumericUpDown value outside Minimum and Maximum is rejected.
        _numNetPort = new NumericUpDown

        {

            Left = u(374), Top = u(152), Width = u(80), Minimum = 1, Maximum = 65535, Value = 3306,

            Font = new Font("Arial", 9f)

        };

        gb.Controls.Add(_numNetPort);



        gb.Controls.Add(new Label { Text = "Username:", Left = u(6), Top = u(185), AutoSize = true });

        _txtNetUser = new TextBox { Left = u(78), Top = u(182), Width = u(180), Font = new Font("Arial", 9f) };

        gb.Controls.Add(_txtNetUser);



        gb.Controls.Add(new Label { Text = "Password:", Left = u(6), Top = u(215), AutoSize = true });

        _txtNetPass = new TextBox

        {

            Left = u(78), Top = u(212), Width = u(180),

            PasswordChar = '*', Font = new Font("Arial", 9f)

        };

        gb.Controls.Add(_txtNetPass);



        // All four boxes share one handler. It ignores the changes LoadNetServer makes itself
        // while _netFilling is set.
        _txtNetHost.TextChanged += (_, _) => NetBoxChanged();

        _numNetPort.ValueChanged += (_, _) => NetBoxChanged();

        _txtNetUser.TextChanged += (_, _) => NetBoxChanged();

        _txtNetPass.TextChanged += (_, _) => NetBoxChanged();



        _btnNetShow = new Button { Text = "Show", Left = u(262), Top = u(210), Width = u(50), Height = u(26) };

        _btnNetShow.Click += (s, e) =>

        {

            // A PasswordChar of '\0' shows the text in plain form; the button caption always names
            // the action the next click will take.
            if (_txtNetPass.PasswordChar == '*') { _txtNetPass.PasswordChar = '\0'; _btnNetShow.Text = "Hide"; }

            else { _txtNetPass.PasswordChar = '*'; _btnNetShow.Text = "Show"; }
        };

        gb.Controls.Add(_btnNetShow);



        _btnNetTest = new Button { Text = "Test connection", Left = u(78), Top = u(246), Width = u(120), Height = u(26) };

        _btnNetTest.Click += (s, e) => TestNetwork();

        gb.Controls.Add(_btnNetTest);



        _lblNetTest = new Label

        {

            Left = u(206), Top = u(251), Width = u(370), Height = u(20), AutoSize = false, AutoEllipsis = true,

            Font = new Font("Arial", 9f)

        };

        gb.Controls.Add(_lblNetTest);

        tab.Controls.Add(gb);

        _tips.Tip(_txtNetHost, "The machine the database runs on: a name or an address.");
        _tips.Tip(_numNetPort, "3306 unless the server was set up on another port.");
        _tips.Tip(_txtNetUser,
            "The database account. It needs rights on the logbook databases, whose names all begin with "
            + "sa_ - a grant limited to those keeps ShackAssistant out of everything else on the server.");
        _tips.Tip(_btnNetTest,
            "Asks the server whether these four are right. Nothing is written and no logbook is opened; "
            + "what comes back is the server's own answer.");
        // Runs after every control is in place, so labels, boxes and buttons that would inherit
        // the group box's bold font become regular.
        ResetChildFonts(tab);

    }

    // Loads every server into the list and selects the one in use.

    void FillNetServers()

    {

        _netServers = NetworkServers.Load(_settings);

        // Matches the saved active name without regard to case. If nothing matches, the first
        // server is shown; an empty list leaves i at -1, so nothing is selected and the boxes are
        // blank and disabled.
        int i = _netServers.FindIndex(x => string.Equals(x.Name, _settings.ActiveServerName, StringComparison.OrdinalIgnoreCase));

        if (i < 0 && _netServers.Count > 0) i = 0;

        // _netLoading makes SelectNetServer ignore the selection PaintNetServers sets, so the
        // boxes are filled only once, by the LoadNetServer call below.
        _netLoading = true;

        PaintNetServers(i);

        _netLoading = false;

        _netIndex = -1;
        LoadNetServer(i);

        MarkInUse();

    }



    // Copies the boxes back into the server being shown.

    void FlushNetServer()

    {

        // Does nothing when no server is shown (-1) or the index points past the end of the list.
        if (_netIndex < 0 || _netIndex >= _netServers.Count) return;

        // Entries are replaced with a 'with' copy rather than changed in place. Host and user are
        // trimmed; the password is kept exactly as typed.
        _netServers[_netIndex] = _netServers[_netIndex] with

        {

            Host = _txtNetHost.Text.Trim(),

            Port = (int)_numNetPort.Value,

            User = _txtNetUser.Text.Trim(),

            Password = _txtNetPass.Text

        };

    }



    // A box changed: copy it into the server being shown, and refresh its row.

    void NetBoxChanged()

    {

        // Besides the _netFilling guard, both the list and the ListView must still hold a row at
        // _netIndex before the row text can be rewritten.
        if (_netFilling || _netIndex < 0 || _netIndex >= _netServers.Count || _netIndex >= _lstNetServers.Items.Count) return;

        FlushNetServer();

        NetworkServer s = _netServers[_netIndex];

        ListViewItem it = _lstNetServers.Items[_netIndex];

        // Sub-items 2 to 4 are Host, Port and Username; the Name column (1) and the in-use marker
        // (0) are not touched here.
        it.SubItems[2].Text = s.Host;

        it.SubItems[3].Text = s.Port.ToString();

        it.SubItems[4].Text = s.User;

    }



    // Puts a server into the boxes, or into nowhere at all.

    void LoadNetServer(int i)

    {

        // _netIndex is set before the boxes are filled, so any later flush writes into this server
        // and not the previous one.
        _netIndex = i;

        NetworkServer? s = i >= 0 && i < _netServers.Count ? _netServers[i] : null;

        // Setting Text and Value raises the change events. The flag makes NetBoxChanged skip them,
        // and the finally clears it even if an assignment throws.
        _netFilling = true;

        try

        {

            _txtNetHost.Text = s?.Host ?? "";

            // A null server falls back to 3306; e.g. a stored port of 0 is clamped up to 1 instead
            // of failing the assignment.
            _numNetPort.Value = Math.Clamp(s?.Port ?? 3306, 1, 65535);

            _txtNetUser.Text = s?.User ?? "";

            _txtNetPass.Text = s?.Password ?? "";

        }

        finally { _netFilling = false; }



        // Clears any earlier test result, since it belonged to the server that was shown before.
        _lblNetTest.Text = "";

        // With no server shown, every editing and test control is disabled, so the empty boxes
        // cannot be typed into.
        bool has = s != null;

        _txtNetHost.Enabled = _numNetPort.Enabled = _txtNetUser.Enabled = _txtNetPass.Enabled =

            _btnNetRename.Enabled = _btnNetDel.Enabled = has;

        _btnNetShow.Enabled = _btnNetTest.Enabled = has;

    }



    void SelectNetServer(int i)

    {

        // Ignored during a rebuild, or when the same row is picked again, so the boxes are not
        // reloaded over themselves.
        if (_netLoading || i == _netIndex) return;

        // Must run before LoadNetServer changes _netIndex; after that, the boxes would be written
        // into the newly chosen entry.
        FlushNetServer();             // what has been typed against the server being left

        LoadNetServer(i);

        MarkInUse();

    }



    void NewNetServer()

    {

        // A null result is taken as a cancelled prompt. A non-null text from WhyNotName is the
        // reason the name is refused, and it is shown to the user.
        string? name = PromptText("New Server", "Enter a name for this server:");

        if (name == null) return;

        string? why = NetworkServers.WhyNotName(_netServers, name, null);

        if (why != null) { MessageBox.Show(this, why, "New Server", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }

        FlushNetServer();

        // New entries start with an empty host, port 3306 and empty credentials. The row is
        // appended, so its index is Count - 1.
        _netServers.Add(new NetworkServer(name.Trim(), "", 3306, "", ""));

        RebuildNetCombo(_netServers.Count - 1);

        _txtNetHost.Focus();          // a server is useless until it has a host - go there directly

    }



    void RenameNetServer()

    {

        if (_netIndex < 0) return;

        string name = _netServers[_netIndex].Name;

        string? typed = PromptText("Rename Server", "Enter a name for this server:");

        // The comparison is case-sensitive on the trimmed text, so only a change of case still
        // goes through the name check.
        if (typed == null || typed.Trim() == name) return;

        // The current name is passed as the third argument, where NewNetServer passes null.
        string? why = NetworkServers.WhyNotName(_netServers, typed, name);

        if (why != null) { MessageBox.Show(this, why, "Rename Server", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }

        FlushNetServer();             // keep what is in the boxes, under the new name

        _netServers[_netIndex] = _netServers[_netIndex] with { Name = typed.Trim() };

        RebuildNetCombo(_netIndex);

    }



    void DeleteNetServer()

    {

        if (_netIndex < 0) return;

        NetworkServer target = _netServers[_netIndex];

        // Button2 (No) is the default, so pressing Enter does not delete.
        var confirm = MessageBox.Show(this,

            "Remove " + target.Name + " from the list of servers?\n\n" +

            "Nothing on the server itself is touched - only ShackAssistant forgets how to reach it.",

            "Delete Server", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2);

        if (confirm != DialogResult.Yes) return;

        _netServers.RemoveAt(_netIndex);

        _netIndex = -1;               // deleting shifts the ones below; none of what is shown refers to a place in the list

        // Math.Min(0, Count - 1) is 0 while any server is left and -1 when the list is now empty;
        // e.g. with 3 servers left the first row is selected.
        RebuildNetCombo(Math.Min(0, _netServers.Count - 1));

    }



    void RebuildNetCombo(int select)

    {

        // Clamps the request into range: asking for row 5 with 3 servers selects row 2, and an
        // empty list selects nothing (-1).
        _netLoading = true;

        PaintNetServers(_netServers.Count == 0 ? -1 : Math.Clamp(select, 0, _netServers.Count - 1));

        _netLoading = false;

        // Reads the selection back from the ListView rather than trusting the argument, so the
        // boxes always match the row that is highlighted.
        LoadNetServer(NetPicked());

        MarkInUse();

    }



    // Where the list's one highlighted row is - -1 in an empty one.

    int NetPicked() => _lstNetServers.SelectedIndices.Count > 0 ? _lstNetServers.SelectedIndices[0] : -1;



    // The list rebuilt from the array. BeginUpdate/EndUpdate hold the repaint while the
    // rows are replaced one by one, and _netQuiet stops that rebuild from being taken for
    // a change of selection.

    void PaintNetServers(int select)

    {

        // BeginUpdate and _netQuiet are undone in the same order they were set; an exception
        // thrown between them would leave both in force.
        _netQuiet = true;

        _lstNetServers.BeginUpdate();

        _lstNetServers.Items.Clear();

        // Column 0 starts blank; MarkInUse fills in the arrow and the bold font once the rows
        // exist.
        foreach (NetworkServer s in _netServers)

            _lstNetServers.Items.Add(new ListViewItem(["", s.Name, s.Host, s.Port.ToString(), s.User]));

        MarkInUse();

        // An out-of-range select, including -1, leaves no row highlighted.
        if (select >= 0 && select < _lstNetServers.Items.Count)

        {

            _lstNetServers.Items[select].Selected = true;

            _lstNetServers.Items[select].EnsureVisible();

        }

        _lstNetServers.EndUpdate();

        _netQuiet = false;

    }



    // Marks the server the session logged onto with an arrow and a bold row. Refreshed
    // rather than rebuilt: the rows stay where they are.
    void MarkInUse()

    {

        // Can be called through SessionServerChanged before the Network tab has been built, when
        // the ListView does not yet exist.
        if (_lstNetServers == null) return;

        string inUse = SessionServerName;

        // Bounded by both counts, in case the list and the rows differ in length.
        for (int i = 0; i < _lstNetServers.Items.Count && i < _netServers.Count; i++)

        {

            // An empty session name marks no row. Names are compared without regard to case, the
            // same way FillNetServers finds the active server.
            bool sel = inUse.Length > 0 && string.Equals(_netServers[i].Name, inUse, StringComparison.OrdinalIgnoreCase);

            ListViewItem it = _lstNetServers.Items[i];

            it.SubItems[0].Text = sel ? "→" : "";

            it.Font = sel ? new Font(_lstNetServers.Font, FontStyle.Bold) : _lstNetServers.Font;

        }

    }



    // The server in use may change while this window is open, and its list should not stand still.

    internal void SessionServerChanged(string name)

    {

        // Updates only the marker; the selection and the edit boxes are left as they are.
        SessionServerName = name;

        MarkInUse();

    }



    void TestNetwork()

    {

        // The target is built from the boxes as they are now, so a test works on unsaved edits
        // without changing _netServers.
        var t = new NetworkTarget(_txtNetHost.Text.Trim(), (int)_numNetPort.Value, _txtNetUser.Text.Trim(),

            _txtNetPass.Text, "");

        // An empty host is caught here and never sent to TestConnection.
        if (t.Host.Length == 0) { _lblNetTest.ForeColor = Color.Firebrick; _lblNetTest.Text = "Fill in a host first."; return; }

        // The test runs on the UI thread and blocks it. The disabled button stops a second click,
        // and finally always restores the button and the cursor.
        Cursor = Cursors.WaitCursor; _btnNetTest.Enabled = false;

        try

        {

            string? err = NetworkLogStore.TestConnection(t);

            // A null result from TestConnection means success. Any other text is the error, and it
            // is shown as it came back, in red.
            _lblNetTest.ForeColor = err == null ? Color.FromArgb(20, 110, 20) : Color.Firebrick;

            _lblNetTest.Text = err ?? "Connected to " + t.Host + ".";
        }

        catch (Exception ex) { _lblNetTest.ForeColor = Color.Firebrick; _lblNetTest.Text = ex.Message; }

        finally { _btnNetTest.Enabled = true; Cursor = Cursors.Default; }
    }

    // The shortcuts tab: one row per action, and a box that takes the new keys.

    void BuildKeysTab(TabPage tab)

    {

        var gb = new GroupBox
        {

            Text = "Shortcuts", Font = new Font("Arial", 9f, FontStyle.Bold),

            Left = u(10), Top = u(10), Width = u(590), Height = u(430)

        };

        tab.Controls.Add(gb);

        _lvKeys = new ListView

        {

            Left = u(12), Top = u(24), Width = u(566), Height = u(240), View = View.Details,

            FullRowSelect = true, MultiSelect = false, HideSelection = false,

            HeaderStyle = ColumnHeaderStyle.Nonclickable, Font = new Font("Arial", 9f),

            GridLines = true

        };

        _lvKeys.Columns.Add("Action", u(330));

        _lvKeys.Columns.Add("Shortcut", u(210));

        UITheme.ApplyListHeader(_lvKeys, false);

        gb.Controls.Add(_lvKeys);



        gb.Controls.Add(new Label

        {

            Text = "New shortcut — click below, then press the keys:",

            Left = u(12), Top = u(276), Width = u(400), Height = u(18), AutoSize = false,

            Font = new Font("Arial", 9f)

        });

        _txtCapture = new TextBox

        {

            Left = u(12), Top = u(298), Width = u(280), Height = u(24), ReadOnly = true,

            Font = new Font("Arial", 10f, FontStyle.Bold), TabStop = true, Text = "",

            BackColor = SystemColors.Window

        };

        // Keys are read from KeyDown, not from typed text, so ReadOnly does not stop the capture.
        _txtCapture.KeyDown += CaptureKey;

        gb.Controls.Add(_txtCapture);



        var btnNone = new Button

        {

            Text = "No shortcut", Left = u(300), Top = u(296), Width = u(110), Height = u(28)

        };

        btnNone.Click += (s, e) => AssignKey(Keys.None);

        gb.Controls.Add(btnNone);



        var btnDefaults = new Button

        {

            Text = "Defaults", Left = u(468), Top = u(296), Width = u(110), Height = u(28)

        };

        // Replaces every binding at once, without a conflict check or confirmation.
        btnDefaults.Click += (s, e) => { _keys!.SetDefaults(); RefreshKeyList(); _lblKeyHint.Text = "All shortcuts back to their defaults."; };

        gb.Controls.Add(btnDefaults);



        _lblKeyHint = new Label

        {

            Left = u(12), Top = u(334), Width = u(566), Height = u(36), AutoSize = false,

            Font = new Font("Arial", 8f), ForeColor = SystemColors.GrayText

        };

        gb.Controls.Add(_lblKeyHint);

        gb.Controls.Add(new Label

        {

            Text = "A plain letter or digit cannot be a shortcut on its own — it would fire while typing a callsign. " +

                "Use a function key, or hold Ctrl or Alt.",

            Left = u(12), Top = u(374), Width = u(566), Height = u(40), AutoSize = false,

            Font = new Font("Arial", 8f), ForeColor = SystemColors.GrayText

        });



        // Choosing another action clears the capture box so it does not show the keys of the
        // previous action.
        _lvKeys.SelectedIndexChanged += (s, e) =>

        {

            _lblKeyHint.Text = _lvKeys.SelectedItems.Count > 0

                ? "Click the box and press the new keys for “" + _lvKeys.SelectedItems[0].Text + "”."

                : "";

            _txtCapture.Text = "";

        };

    }

    void CaptureKey(object? sender, KeyEventArgs e)
    {
        // SuppressKeyPress keeps the key from reaching the read-only box or the form, so a
        // combination already bound elsewhere does not fire while it is being captured.
        e.SuppressKeyPress = e.Handled = true;

        // Bare modifier: wait for the rest of the combination rather than refusing.
        Keys code = e.KeyData & Keys.KeyCode;
        // Keys.Menu is Alt. F1 stands in for the missing key so Format can write the modifiers,
        // and the 'F1' it produces is then replaced by an ellipsis.
        if (code is Keys.ControlKey or Keys.ShiftKey or Keys.Menu)
        { _txtCapture.Text = KeyBindings.Format(e.KeyData & ~Keys.KeyCode | Keys.F1).Replace("F1", "…"); return; }

        // IsBindable decides which combinations are refused; a refused one clears the box and
        // names the keys in the hint.
        if (!KeyBindings.IsBindable(e.KeyData))
        { _txtCapture.Text = ""; _lblKeyHint.Text = KeyBindings.Format(e.KeyData) + " cannot be a shortcut here."; return; }

        AssignKey(e.KeyData);
    }

    void AssignKey(Keys keyData)

    {

        if (_lvKeys.SelectedItems.Count == 0)

        {

            _lblKeyHint.Text = "Pick an action in the list first.";

            return;

        }

        // Each row's Tag holds the action id that RefreshKeyList stored there.
        string id = (string)_lvKeys.SelectedItems[0].Tag!;

        // Keys.None removes a shortcut, so it skips the conflict check; many actions can have
        // none.
        if (keyData != Keys.None)

        {

            // Holder is given the action's own id and returns the id of an action already using
            // these keys, or null. A clash is refused and nothing is changed.
            string? holder = _keys!.Holder(keyData, id);

            if (holder != null)

            {

                string name = KeyBindings.Actions.First(a => a.Id == holder).Caption;

                _lblKeyHint.Text = KeyBindings.Format(keyData) + " already belongs to “" + name + "”. Give that one another shortcut first.";

                return;

            }

        }

        // The change goes only to _keys here; the hint says it is kept when Save is pressed.
        _keys!.Set(id, keyData);

        _txtCapture.Text = KeyBindings.Format(keyData);

        RefreshKeyList();

        _lblKeyHint.Text = keyData == Keys.None ? "Shortcut removed. The button itself keeps working." : "Saved when you press Save.";

    }

    void RefreshKeyList()

    {

        // The selected id is noted before the rows are cleared, so the same action can be
        // highlighted again after the rebuild.
        string? marked = _lvKeys.SelectedItems.Count > 0 ? (string)_lvKeys.SelectedItems[0].Tag! : null;

        _lvKeys.BeginUpdate();

        _lvKeys.Items.Clear();

        // Rows follow the order of KeyBindings.Actions, and each shows the key _keys now holds for
        // that action, formatted by KeyBindings.Format.
        foreach (KeyBindings.Act a in KeyBindings.Actions)

        {

            var it = new ListViewItem(a.Caption) { Tag = a.Id };

            it.SubItems.Add(KeyBindings.Format(_keys!.For(a.Id)));

            if (a.Id == marked) it.Selected = true;

            _lvKeys.Items.Add(it);

        }

        _lvKeys.EndUpdate();

    }
}
