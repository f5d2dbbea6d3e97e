/*
 * Lets the user pick a saved database server, list the logbooks on it, and then open one, make a
 * new one, delete one or rename one. The constructor fills the server drop-down, and on Load the
 * form connects by itself when the chosen server has a host and a user. Connect asks the server
 * for its logbooks on a worker thread, and Connected fills the list back on the UI thread. Every
 * action rebuilds its connection through Server() from the selected drop-down entry, and _servers
 * must stay index-aligned with the drop-down items. The result is handed back through Chosen,
 * ChosenServer and DialogResult.OK, and the pure checks are static so they can be called without a
 * window.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using ShackAssistant.Helpers;

using ShackAssistant.Models;



namespace ShackAssistant.Forms;



/// <summary>

/// Open, or make, a logbook that lives on a MySQL server rather than in a file - the way more

/// than one machine comes to log into the same logbook, QSO's going to all of them at once.

///

/// Reached from File - Logbook - New and Open. Two things are on it, because a server is two

/// things: the server itself, and the logbook inside it. The server part is a choice of the

/// named servers set up under Settings - Network Logbook.

/// </summary>
public sealed class NetworkLogbookForm : Form
{
    /// <summary>
    /// Settings the saved servers are loaded from, and which are passed on to the contest dialog.
    /// </summary>
    private readonly AppSettings _settings;
    /// <summary>
    /// Logbook open in the main window, or null. Only the Copy kind of New writes its records to
    /// the server.
    /// </summary>
    private readonly LogBook _open;
    /// <summary>
    /// Name put into the New dialog's name box when it opens.
    /// </summary>
    private readonly string _suggest;
    /// <summary>
    /// Connection of the logbook open in the main window when that logbook is on a server,
    /// otherwise null. IsOpen matches list rows against it.
    /// </summary>
    private readonly NetworkTarget _openBook;
    private Label _lblWho;
    private GroupBox _grpServer;
    private Button _connect;
    private Button _ok;
    private Button _new;
    private Button _del;
    private Button _ren;
    private ListView _list;
    /// <summary>
    /// Column widths in 96-DPI pixels. ColumnWidths scales them to the window's DPI and gives Name
    /// the space that is left.
    /// </summary>
    private const int InUseW = 48;
    private const int NameW = 214;
    private const int QsosW = 60;
    private const int TestW = 56;
    private const int StartW = 124;
    private const int CallW = 84;
    /// <summary>
    /// Marker shown in the "In use" column on the row of the logbook that is open here.
    /// </summary>
    private const string Arrow = "→";
    /// <summary>
    /// Marker shown in the Contest column for contest logbooks.
    /// </summary>
    private const string Tick = "✓";
    private Label _status;
    /// <summary>
    /// True while a listing runs in the background. Connect ignores presses until Connected, or the
    /// branch that drops a stale result, clears it.
    /// </summary>
    private bool _connecting;

    /// <summary>
    /// Asks for the station the new logbook is written with (true for a contest logbook); null when
    /// the question was cancelled, which drops the New.
    /// </summary>
    public Func<bool, Dictionary<string, string>> AskStation;

    /// <summary>
    /// Closes the logbook that is open in the main window - for Rename, when the chosen logbook is the
    /// open one. Without it that logbook cannot be renamed here.
    /// </summary>
    public Action CloseOpen;

    private ComboBox _cboServer;
    /// <summary>
    /// Set while FillServers changes the selection in code, so ServerChosen does not clear the list
    /// or overwrite the status text.
    /// </summary>
    private bool _quietServer;
    /// <summary>
    /// Control names the dialog builders give their controls. AskNew and AskRename find the
    /// controls again by these names.
    /// </summary>
    internal const string RenameBox = "rn_name";
    internal const string RenameOk = "rn_ok";
    internal const string NameBox = "nb_name";
    internal const string EmptyBtn = "nb_empty";
    internal const string CopyBtn = "nb_copy";
    internal const string ContestBtn = "nb_contest";
    internal const string CreateBtn = "nb_create";

    /// <summary>
    /// Returns the logbook behind the single selected row, or null when nothing is selected.
    /// MultiSelect is off, so index 0 is the only choice.
    /// </summary>
    private NetworkLogbook Picked()
    {
        if (_list.SelectedItems.Count <= 0)
        {
            return null;
        }
        return _list.SelectedItems[0].Tag as NetworkLogbook;
    }

    /// <summary>
    /// Connection of the logbook to open, with its Database filled in. It is set by Take, MakeNew
    /// and Reopen before the form closes with OK.
    /// </summary>
    public NetworkTarget Chosen { get; private set; }

    /// <summary>
    /// Drop-down entry of the selected server. It is null before the drop-down exists, when nothing
    /// is selected, or when the index falls outside _servers.
    /// </summary>
    private NetworkServer _server
    {
        get
        {
            if (_cboServer == null || _cboServer.SelectedIndex < 0 || _cboServer.SelectedIndex >= _servers.Count)
            {
                return null;
            }
            return _servers[_cboServer.SelectedIndex];
        }
    }

    /// <summary>
    /// Server entry the chosen logbook lives on. Take and Reopen set it, and MakeNew leaves it as
    /// it was.
    /// </summary>
    public NetworkServer ChosenServer { get; private set; }

    private readonly ToolTip _tip = new ToolTip();
    private readonly List<NetworkServer> _servers = new List<NetworkServer>();

    /// <param name="suggest">A name to start from (the one the open logbook already has) - the New

    /// dialog opens with it in the name box.</param>
    public NetworkLogbookForm(AppSettings settings, NetworkServer server, LogBook open = null, string suggest = "", NetworkTarget openBook = null)
    {
        _settings = settings;
        _open = open;
        _suggest = suggest;
        _openBook = openBook;
        BuildUi();
        FillServers(server);
        UITheme.Apply(this);
        // Layout, column sizing and the first connect wait for Load, when the window has its
        // handle and its final DeviceDpi.
        Load += (_, _) =>
        {
            LayoutServer();
            SizeColumns();
            Fill();
        };
    }

    private void BuildUi()
    {
        Text = UITheme.WindowTitle("Open logbook on the server");
        Icon = UITheme.AppIcon;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        SuspendLayout();
        // Sizes below are in 96-DPI pixels, and Dpi auto-scaling stretches them on higher-DPI
        // screens.
        AutoScaleDimensions = new SizeF(96f, 96f);
        AutoScaleMode = AutoScaleMode.Dpi;
        ClientSize = new Size(652, 372);
        Font = new Font("Arial", 9f);

        var grpServer = new GroupBox { Text = "Server", Font = new Font("Arial", 9f, FontStyle.Bold), Left = 8, Top = 8, Width = 636, Height = 100 };
        _lblWho = CaptionLabel("Server:", 12, 22, 70);
        _cboServer = new ComboBox { Left = 88, Top = 22, Width = 220, Font = new Font("Arial", 9f), DropDownStyle = ComboBoxStyle.DropDownList };
        _cboServer.SelectedIndexChanged += (_, _) => ServerChosen();
        grpServer.Controls.AddRange(new Control[] { _lblWho, _cboServer });
        _grpServer = grpServer;
        _connect = new Button { Text = "Connect", Left = 88, Top = 50, Width = 100, Height = 26 };
        _connect.Click += (_, _) => Connect();
        grpServer.Controls.Add(_connect);
        _status = new Label { Left = 196, Top = 50, Width = 286, Height = 40, AutoSize = false, Font = new Font("Arial", 9f), ForeColor = SystemColors.GrayText };
        grpServer.Controls.Add(_status);
        Controls.Add(grpServer);
        // Runs here and again on Load. The Load pass measures with the final font and DPI.
        LayoutServer();

        var grpBooks = new GroupBox { Text = "Logbooks on this server", Font = new Font("Arial", 9f, FontStyle.Bold), Left = 8, Top = 116, Width = 636, Height = 210 };
        _list = new ListView
        {
            Left = 12,
            Top = 22,
            Width = 612,
            Height = 176,
            Font = new Font("Arial", 9f),
            View = View.Details,
            FullRowSelect = true,
            MultiSelect = false,
            HideSelection = false,
            HeaderStyle = ColumnHeaderStyle.Nonclickable,
            GridLines = true
        };
        _list.Columns.Add("In use", InUseW, HorizontalAlignment.Center);
        _list.Columns.Add("Name", NameW, HorizontalAlignment.Left);
        _list.Columns.Add("QSO's", QsosW, HorizontalAlignment.Right);
        _list.Columns.Add("Contest", TestW, HorizontalAlignment.Center);
        _list.Columns.Add("Start", StartW, HorizontalAlignment.Left);
        _list.Columns.Add("Callsign", CallW, HorizontalAlignment.Left);
        UITheme.ApplyListHeader(_list, false);
        // Open, Delete and Rename are usable only while a row is selected. Selecting the open
        // logbook from code in Connected also triggers this.
        _list.SelectedIndexChanged += (_, _) =>
        {
            _ok.Enabled = _del.Enabled = _ren.Enabled = Picked() != null;
        };
        _list.DoubleClick += (_, _) =>
        {
            // A double-click does nothing unless Open is enabled, so it cannot close the form
            // without a logbook picked.
            if (_ok.Enabled)
            {
                _ok.PerformClick();
            }
        };
        grpBooks.Controls.Add(_list);
        Controls.Add(grpBooks);

        // New stays off until a connect succeeds, because a logbook can only be made on a server
        // that has answered.
        _new = new Button { Text = "New…", Left = 8, Top = 334, Width = 90, Height = 28, Enabled = false };
        _new.Click += (_, _) => MakeNew();
        _del = new Button { Text = "Delete…", Left = 104, Top = 334, Width = 90, Height = 28, Enabled = false };
        _del.Click += (_, _) => DeleteChosen();
        _ren = new Button { Text = "Rename…", Left = 200, Top = 334, Width = 90, Height = 28, Enabled = false };
        _ren.Click += (_, _) => RenameChosen();
        Controls.AddRange(new Control[] { _new, _del, _ren });

        // DialogResult OK makes the click close the form, and Take first records the picked
        // logbook in Chosen.
        _ok = new Button { Text = "Open", Left = 454, Top = 334, Width = 90, Height = 28, DialogResult = DialogResult.OK, Enabled = false };
        _ok.Click += (_, _) => Take();
        var cancel = new Button { Text = "Cancel", Left = 554, Top = 334, Width = 90, Height = 28, DialogResult = DialogResult.Cancel };
        Controls.AddRange(new Control[] { _ok, cancel });
        CancelButton = cancel;

        var tip = new ToolTip();
        tip.Tip(_connect, "Asks the server which databases hold a ShackAssistant logbook. Nothing is written; if the account cannot get in, the server's own words say why.");
        tip.Tip(_new, "Makes a logbook on the server - empty, or holding the QSOs of the logbook that is open now. This is the way one gets onto the server; Save Logbook As writes files.");
        tip.Tip(_del, "Throws the chosen logbook off the server for good, and for every machine that uses it. There is no backup of it - ShackAssistant backs up files, and this is not one. It asks first.");
        tip.Tip(_ren, "Gives the chosen logbook another name on the server - for every machine that uses it. Nothing is copied: the tables move to the new name. Refused while another machine has it open; the one you have open here is closed and opened again.");
        tip.Tip(_list, "What is on the server. A database without a logbook in it does not appear here - the same rule the files follow: what it IS, not what it is called.");
        ResumeLayout(false);
        PerformLayout();
    }

    /// <summary>
    /// Fits the caption to its measured text and gives the drop-down the rest of the group width.
    /// For example, text measured at 44 px gives a 46 px label at left 8, so the drop-down starts
    /// at 62 and ends 8 px short of the group's right edge, but it is never narrower than 80
    /// logical pixels.
    /// </summary>
    private void LayoutServer()
    {
        int margin = this.LogicalToDeviceUnits(8);
        int gap = this.LogicalToDeviceUnits(8);
        int right = _grpServer.ClientSize.Width - margin;
        _lblWho.Left = margin;
        _lblWho.Width = TextRenderer.MeasureText(_lblWho.Text, _lblWho.Font).Width + 2;
        // BuildUi calls this before the drop-down may exist, so only the label is placed in that
        // case.
        if (_cboServer == null)
        {
            return;
        }
        _cboServer.Left = _lblWho.Right + gap;
        _cboServer.Width = Math.Max(this.LogicalToDeviceUnits(80), right - _cboServer.Left);
    }

    /// <summary>
    /// Runs once on Load. A server with both a host and a user is connected to straight away.
    /// Otherwise the status line says why nothing is listed.
    /// </summary>
    private void Fill()
    {
        ShowServerAddress();
        NetworkTarget target = Server();
        if (target.Host.Length > 0 && target.User.Length > 0)
        {
            Connect();
            return;
        }
        Say(_servers.Count == 0 ? "No server set up yet - add one under Settings -> Network Logbook." : "Pick a server and press Connect.", true);
    }

    /// <summary>
    /// Loads the saved servers into _servers and the drop-down in the same order, so one index
    /// addresses both.
    /// </summary>
    private void FillServers(NetworkServer start)
    {
        _servers.Clear();
        _servers.AddRange(NetworkServers.Load(_settings));
        _cboServer.Items.Clear();
        foreach (NetworkServer s in _servers)
        {
            _cboServer.Items.Add(s.Name);
        }
        // Finds the server to start on by name, ignoring case, so a passed-in entry matches its
        // saved copy.
        int index = start == null ? -1 : _servers.FindIndex(s => string.Equals(s.Name, start.Name, StringComparison.OrdinalIgnoreCase));
        // A start server not among the saved ones is put in front of both lists, at index 0 in
        // each, so the two stay aligned.
        if (index < 0 && start != null)
        {
            _servers.Insert(0, start);
            _cboServer.Items.Insert(0, start.Name);
            index = 0;
        }
        // With no start server, the first saved one is selected. With none saved, the index stays
        // -1 and nothing is selected.
        if (index < 0 && _servers.Count > 0)
        {
            index = 0;
        }
        _quietServer = true;
        _cboServer.SelectedIndex = index;
        _quietServer = false;
    }

    /// <summary>
    /// A different server makes the current list and buttons meaningless, so they are cleared until
    /// Connect is pressed again.
    /// </summary>
    private void ServerChosen()
    {
        if (_quietServer)
        {
            return;
        }
        _list.Items.Clear();
        _ok.Enabled = _del.Enabled = _ren.Enabled = _new.Enabled = false;
        ShowServerAddress();
        Say("Press Connect to see the logbooks on this server.", false);
    }

    private void ShowServerAddress()
    {
        NetworkTarget target = Server();
        // Puts the user, host and port of the selected server into the drop-down's tooltip, or a
        // note that none is set up.
        _tip.Tip(_cboServer, (target.Host.Length == 0 ? "No server set up yet." : $"{target.User}@{target.Host}:{target.Port}") + " Change what is IN a server under Settings -> Network Logbook - it is a setting, so it is kept in one place rather than typed in here.");
    }

    /// <summary>Work out the connection of the chosen server - the port kept to a valid number, blanks when none is chosen.</summary>
    private NetworkTarget Server()
    {
        if (_server != null)
        {
            // Host and user are trimmed and the port is clamped: 0 becomes 1 and 70000 becomes
            // 65535. The password comes from NetworkServers.PasswordFor.
            return new NetworkTarget(_server.Host.Trim(), Math.Clamp(_server.Port, 1, 65535), _server.User.Trim(), NetworkServers.PasswordFor(_server), "");
        }
        // Blank target with the default MySQL port. Callers test Host.Length to spot it.
        return new NetworkTarget("", 3306, "", "", "");
    }

    /// <summary>The list's column widths at <paramref name="scale"/>: the Name column takes what the others leave.</summary>
    internal static int[] ColumnWidths(int room, int scrollBar, float scale)
    {
        // At scale 1 with room 612 and a 17 px scroll bar, the fixed columns take 48+60+56+124+84
        // = 372, so Name gets max(120, 612-17-372) = 223.
        int Scaled(int px) => (int)(px * scale);
        int fixedWidth = Scaled(InUseW) + Scaled(QsosW) + Scaled(TestW) + Scaled(StartW) + Scaled(CallW);
        int nameWidth = Math.Max(Scaled(120), room - scrollBar - fixedWidth);
        return new[] { Scaled(InUseW), nameWidth, Scaled(QsosW), Scaled(TestW), Scaled(StartW), Scaled(CallW) };
    }

    private void SizeColumns()
    {
        int[] widths = ColumnWidths(_list.ClientSize.Width, SystemInformation.VerticalScrollBarWidth, this.DeviceDpi / 96f);
        // Stops at the shorter of the two lengths, so a column count that differs from the width
        // array cannot index out of range.
        for (int i = 0; i < widths.Length && i < _list.Columns.Count; i++)
        {
            _list.Columns[i].Width = widths[i];
        }
    }

    /// <summary>
    /// Clears the list and the buttons, makes sure a password is at hand, then lists the server's
    /// logbooks on a worker thread. The result is passed to Connected on the UI thread.
    /// </summary>
    private void Connect()
    {
        if (_connecting)
        {
            return;
        }
        _list.Items.Clear();
        _ok.Enabled = _del.Enabled = _ren.Enabled = false;
        _new.Enabled = false;
        NetworkTarget server = Server();
        if (server.Host.Length == 0)
        {
            Say("No server set yet - fill it in under Settings -> Network Logbook.", true);
            return;
        }
        // ServerLogin.Ensure may show a prompt. A null return means no password came back, and
        // nothing is attempted.
        server = ServerLogin.Ensure(this, server);
        if (server == null)
        {
            Say("No password given.", true);
            return;
        }
        _connecting = true;
        _connect.Enabled = false;
        // Remembers which drop-down entry this listing is for, so a result that arrives after the
        // user has switched servers can be recognised.
        NetworkServer asked = _server;
        Say("Connecting to " + server.Host + "...", false);
        Task.Run(() =>
        {
            IReadOnlyList<NetworkLogbook> books = null;
            string why = null;
            try
            {
                // Blocking network call, kept off the UI thread. On failure, books stays null and
                // why holds the exception's message.
                books = NetworkLogStore.List(server);
            }
            catch (Exception ex)
            {
                NetworkServers.Refused(server, ex);
                why = ex.Message;
            }
            // The form may have been closed while the server was being asked, and then there is no
            // window left to report to.
            if (!IsHandleCreated || IsDisposed)
            {
                return;
            }
            try
            {
                BeginInvoke(new Action(() =>
                {
                    // A list for a server that is no longer the chosen one is dropped. The entry is
                    // compared, not its target, whose password a refusal has just forgotten.
                    if (asked != _server)
                    {
                        _connecting = false;
                        _connect.Enabled = true;
                        return;
                    }
                    Connected(books, why);
                }));
            }
            catch (ObjectDisposedException)
            {
            }
        });
    }

    /// <summary>
    /// Runs on the UI thread. It clears the busy state, then shows either the error or one row per
    /// logbook, with the open one marked, bolded and selected.
    /// </summary>
    private void Connected(IReadOnlyList<NetworkLogbook> books, string why)
    {
        _connecting = false;
        _connect.Enabled = true;
        if (books == null)
        {
            // A null list means the listing failed, and a failure without a message still gets a
            // status line.
            Say(why ?? "Could not reach the server.", true);
            return;
        }
        try
        {
            _list.BeginUpdate();
            foreach (NetworkLogbook book in books)
            {
                bool open = IsOpen(book);
                var item = new ListViewItem(new[] { open ? Arrow : "", book.Name, book.Qsos.ToString(), book.IsContest ? Tick : "", book.StartShown, book.Callsign }) { Tag = book };
                if (open)
                {
                    item.Font = new Font(_list.Font, FontStyle.Bold);
                }
                _list.Items.Add(item);
            }
            _list.EndUpdate();
            _new.Enabled = true;
            // Selecting the open logbook fires SelectedIndexChanged, which turns on Open, Delete
            // and Rename for it.
            foreach (ListViewItem item in _list.Items)
            {
                if (item.Tag is NetworkLogbook book && IsOpen(book))
                {
                    item.Selected = true;
                    item.EnsureVisible();
                    break;
                }
            }
            // IsOpen can only be true when _openBook is set, because SameBook requires it. So
            // _openBook.Database is read only in that case.
            string openNote = books.Any(IsOpen) ? " You have " + NetworkLogStore.NiceName(_openBook.Database) + " open." : "";
            Say(books.Count == 0 ? "Connected. No logbooks on this server yet - press New to make one." : $"Connected. {books.Count} logbook(s)." + openNote, books.Count == 0);
        }
        catch (Exception ex)
        {
            Say(ex.Message, true);
        }
    }

    /// <summary>
    /// Writes the status line, dark red for a warning and grey otherwise.
    /// </summary>
    private void Say(string text, bool warn)
    {
        _status.Text = text;
        _status.ForeColor = warn ? Color.FromArgb(180, 40, 40) : SystemColors.GrayText;
    }

    /// <summary>
    /// Copying needs a logbook open in the main window that is not itself on a server.
    /// </summary>
    private bool CanCopy => _open != null && _openBook == null;

    /// <summary>
    /// Asks for a name and a kind, builds the logbook to write (the open one, a new contest one, or
    /// a new empty one) and creates it on the server. On success the form closes with the new
    /// database as Chosen.
    /// </summary>
    private void MakeNew()
    {
        var (name, kind) = AskNew();
        if (name == null)
        {
            return;
        }
        LogBook fill = kind == NewKind.Copy ? _open : null;
        // A contest logbook needs a contest definition first. Cancelling that dialog, or picking
        // one with a blank name, stops the New.
        if (kind == NewKind.Contest)
        {
            using (var contestForm = new NewContestLogForm(_settings, null))
            {
                if (contestForm.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }
                if (contestForm.Contest.Name.Trim().Length == 0)
                {
                    Say("That contest has no name. Choose a definition from the contest folder first.", true);
                    return;
                }
                fill = LogBook.New();
                fill.Contest = contestForm.Contest;
            }
        }
        // Only new logbooks get station details. A copy keeps the station of the logbook it comes
        // from.
        if (kind != NewKind.Copy)
        {
            // When AskStation is not set, the null-conditional gives null too, and the New stops
            // just as if the question had been cancelled.
            Dictionary<string, string> station = AskStation?.Invoke(fill?.Contest != null);
            if (station == null)
            {
                return;
            }
            if (fill == null)
            {
                fill = LogBook.New();
            }
            // Station values are copied key by key into the logbook's Station, and a key already
            // there is overwritten.
            foreach (KeyValuePair<string, string> pair in station)
            {
                fill.Station[pair.Key] = pair.Value;
            }
        }
        try
        {
            // The server is asked for the first time here. Name validation, the existence check
            // and the write all happen inside CreateWatched.
            var (database, error) = CreateWatched(Server(), name, fill);
            if (error != null)
            {
                Say(error, true);
                return;
            }
            Chosen = Server() with { Database = database };
            DialogResult = DialogResult.OK;
            Close();
        }
        finally
        {
            Cursor = Cursors.Default;
        }
    }

    /// <summary>

    /// Is <paramref name="book"/> the logbook that is open in the main window? The database and the

    /// server it is on - never by name alone: two servers may each have one called sa_logbook.

    /// Public so the question can be tested.

    /// </summary>
    public static bool SameBook(NetworkLogbook book, NetworkTarget open, NetworkTarget server)
    {
        // The user is not compared, only database, host and port. sa_logbook on one host at ports
        // 3306 and 3307 counts as two different logbooks.
        return book != null
            && open != null
            && string.Equals(book.Database, open.Database, StringComparison.OrdinalIgnoreCase)
            && string.Equals(server.Host, open.Host, StringComparison.OrdinalIgnoreCase)
            && server.Port == open.Port;
    }

    /// <summary>

    /// Why this logbook may NOT be deleted, or null when it may. Two things, caught before the server

    /// is asked: nothing is chosen, and the logbook that is open here.

    /// </summary>
    public static string WhyNotDelete(NetworkLogbook book, NetworkTarget open, NetworkTarget server)
    {
        // A logbook that is not the open one returns null, meaning it may be deleted. The server
        // has not been asked anything at this point.
        if (book == null)
        {
            return "Pick a logbook first.";
        }
        if (!SameBook(book, open, server))
        {
            return null;
        }
        return "That is the logbook you are logging into. Open another one first.";
    }

    private bool IsOpen(NetworkLogbook book)
    {
        return SameBook(book, _openBook, Server());
    }

    /// <summary>
    /// Checks the choice, asks for confirmation with No as the default button, drops the database,
    /// and then lists the server again.
    /// </summary>
    private void DeleteChosen()
    {
        NetworkLogbook book = Picked();
        string why = WhyNotDelete(book, _openBook, Server());
        if (why != null)
        {
            Say(why, true);
            return;
        }
        string call = book.Callsign.Length > 0 ? " (" + book.Callsign + ")" : "";
        if (MessageBox.Show(this,
                $"Delete the logbook {book.Name}{call} from {Server().Host}?\n\n" +
                $"It holds {book.Qsos} QSO(s), and they go with it.\n\n" +
                "This is for EVERY machine that uses this server, not just this one, and it cannot be undone - a logbook on a server has no backup of itself; ShackAssistant only backs up files.\n\nTo keep a copy, open it first and use File -> Save Logbook As.",
                "Delete logbook on the server", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
        {
            return;
        }
        Cursor = Cursors.WaitCursor;
        try
        {
            NetworkLogStore.DropDatabase(Server(), book.Database);
            AppLogger.App.Info($"Logbook deleted from the server: {book.Database} ({book.Qsos} QSOs)");
            // Connect runs in the background, so the "deleted" note below stays until the new
            // listing writes its own status.
            Connect();
            Say(book.Name + " deleted.", false);
        }
        catch (Exception ex)
        {
            AppLogger.App.Exception("Delete logbook on the server", ex);
            Say(ex.Message, true);
        }
        finally
        {
            Cursor = Cursors.Default;
        }
    }

    /// <summary>

    /// Why this logbook may NOT be renamed to <paramref name="newName"/> - or null when it may. Checked

    /// BEFORE the server is asked, like WhyNotDelete: nothing chosen, a name with nothing a database

    /// can use, or the name it already has.

    /// </summary>
    public static string WhyNotRename(NetworkLogbook book, string newName)
    {
        // Validation only needs the new name's database form, so it runs as the user types without
        // any server round trip.
        if (book == null)
        {
            return "Pick a logbook first.";
        }
        string database = NetworkLogStore.DatabaseNameFor(newName);
        // A database name no longer than the three characters of "sa_" is refused.
        if (database.Length <= "sa_".Length)
        {
            return "That name has nothing a database can use - try letters or digits.";
        }
        // The comparison ignores case, so a new name that differs only in case from the current
        // database is refused as the same name.
        if (string.Equals(database, book.Database, StringComparison.OrdinalIgnoreCase))
        {
            return "That is already its name (" + NetworkLogStore.NiceName(database) + ").";
        }
        return null;
    }

    /// <summary>
    /// Steps run in a fixed order. The choice and the name are checked first, then the server is
    /// asked whether another machine has the logbook open and whether the target exists. Only after
    /// that is the open logbook closed, renamed and reopened. Failing at any step before the close
    /// leaves everything as it was.
    /// </summary>
    private void RenameChosen()
    {
        NetworkLogbook book = Picked();
        if (book == null)
        {
            Say("Pick a logbook first.", true);
            return;
        }
        bool open = IsOpen(book);
        // Renaming the open logbook means closing it in the main window first, and without
        // CloseOpen there is no way to do that from here.
        if (open && CloseOpen == null)
        {
            Say("That is the logbook you are logging into. Open another one first.", true);
            return;
        }
        string newName = AskRename(book);
        if (newName == null)
        {
            return;
        }
        string why = WhyNotRename(book, newName);
        if (why != null)
        {
            Say(why, true);
            return;
        }
        string database = NetworkLogStore.DatabaseNameFor(newName);
        Cursor = Cursors.WaitCursor;
        try
        {
            // Both server checks run before anything is closed, so a refusal here leaves the open
            // logbook untouched.
            IReadOnlyList<string> others = NetworkLogStore.OthersIn(Server(), book.Database);
            if (others.Count > 0)
            {
                Say(book.Name + " is open on " + string.Join(", ", others) + ". Close it there first.", true);
                return;
            }
            if (NetworkLogStore.DatabaseExists(Server(), database))
            {
                Say("There is already a logbook called " + NetworkLogStore.NiceName(database) + " on this server.", true);
                return;
            }
        }
        catch (Exception ex)
        {
            Say(ex.Message, true);
            return;
        }
        finally
        {
            Cursor = Cursors.Default;
        }
        if (open)
        {
            if (MessageBox.Show(this,
                    $"{book.Name} is the logbook you are logging into.\n\n" +
                    $"It is closed, renamed to {NetworkLogStore.NiceName(database)}, and opened again.",
                    "Rename logbook on the server", MessageBoxButtons.OKCancel, MessageBoxIcon.Information) != DialogResult.OK)
            {
                return;
            }
            // From here on the main window has no logbook open, so every path below ends in
            // Reopen.
            CloseOpen.Invoke();
        }
        Cursor = Cursors.WaitCursor;
        try
        {
            NetworkLogStore.RenameDatabase(Server(), book.Database, database);
            AppLogger.App.Info("Logbook renamed on the server: " + book.Database + " -> " + database);
            if (open)
            {
                // Reopen closes this form with the new database as Chosen, so the main window
                // opens it under its new name.
                Reopen(database);
                return;
            }
            Connect();
            Say(book.Name + " is now " + NetworkLogStore.NiceName(database) + ".", false);
        }
        catch (Exception ex)
        {
            AppLogger.App.Exception("Rename logbook on the server", ex);
            if (!open)
            {
                Say(ex.Message, true);
                return;
            }
            MessageBox.Show(this, book.Name + " could not be renamed:\n\n" + ex.Message + "\n\nIt is opened again under its old name.", "Rename logbook on the server", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            // The rename failed after the close, so the logbook is reopened under its old database
            // name.
            Reopen(book.Database);
        }
        finally
        {
            Cursor = Cursors.Default;
        }
    }

    /// <summary>
    /// Hands a database on the current server back as the result and closes the form with OK.
    /// </summary>
    private void Reopen(string database)
    {
        Chosen = Server() with { Database = database };
        ChosenServer = _server;
        DialogResult = DialogResult.OK;
        Close();
    }

    /// <summary>
    /// Builds the rename dialog without showing it. The text box and the OK button carry the
    /// RenameBox and RenameOk names so callers can find them.
    /// </summary>
    internal Form BuildRenameDialog(NetworkLogbook book)
    {
        int Scaled(int px) => (int)(this.DeviceDpi / 96f * px);

        var dlg = new Form
        {
            Text = UITheme.WindowTitle("Rename logbook on the server"),
            Icon = UITheme.AppIcon,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false,
            MinimizeBox = false,
            StartPosition = FormStartPosition.CenterParent,
            AutoScaleMode = AutoScaleMode.None,
            ClientSize = new Size(Scaled(430), Scaled(112)),
            Font = new Font("Arial", 9f)
        };
        var caption = new Label { Text = "Name:", Left = Scaled(12), Top = Scaled(18), Width = Scaled(60), Height = Scaled(18), TextAlign = ContentAlignment.MiddleLeft };
        var box = new TextBox { Name = RenameBox, Left = Scaled(76), Top = Scaled(15), Width = Scaled(340), Font = new Font("Arial", 9f), Text = book.Name };
        var hint = new Label { Left = Scaled(76), Top = Scaled(42), Width = Scaled(340), Height = Scaled(18), ForeColor = SystemColors.GrayText, AutoEllipsis = true };
        var ok = new Button { Name = RenameOk, Text = "Rename", Left = Scaled(232), Top = Scaled(74), Width = Scaled(90), Height = Scaled(28), DialogResult = DialogResult.OK };
        var cancel = new Button { Text = "Cancel", Left = Scaled(326), Top = Scaled(74), Width = Scaled(90), Height = Scaled(28), DialogResult = DialogResult.Cancel };

        // Runs on each edit. Rename is enabled only when WhyNotRename finds nothing. The hint
        // shows the refusal or the resulting database name, and stays blank when the box is blank.
        void Check(object sender, EventArgs e)
        {
            string why = WhyNotRename(book, box.Text);
            hint.Text = box.Text.Trim().Length == 0
                ? ""
                : why ?? "on the server: " + NetworkLogStore.NiceName(NetworkLogStore.DatabaseNameFor(box.Text));
            ok.Enabled = why == null;
        }

        box.TextChanged += Check;
        // Running the check once before showing makes the button and hint match the starting text,
        // which is the current name.
        Check(null, EventArgs.Empty);
        dlg.Controls.AddRange(new Control[] { caption, box, hint, ok, cancel });
        dlg.AcceptButton = ok;
        dlg.CancelButton = cancel;
        return dlg;
    }

    private string AskRename(NetworkLogbook book)
    {
        using (Form dlg = BuildRenameDialog(book))
        {
            var box = (TextBox)dlg.Controls.Find(RenameBox, true)[0];
            // The text is selected on Shown so typing replaces the old name at once.
            dlg.Shown += (_, _) => box.SelectAll();
            return dlg.ShowDialog(this) == DialogResult.OK ? box.Text.Trim() : null;
        }
    }

    /// <summary>
    /// Creates the logbook through Create. With records to write, a progress window is shown and
    /// the UI keeps pumping messages while the copy runs on a worker thread.
    /// </summary>
    private (string Database, string Error) CreateWatched(NetworkTarget server, string name, LogBook fill)
    {
        int Scaled(int px) => (int)(this.DeviceDpi / 96f * px);

        // Nothing to copy, so the create runs directly on the UI thread under a wait cursor.
        if (fill == null || fill.Records.Count == 0)
        {
            Cursor = Cursors.WaitCursor;
            try
            {
                return Create(server, name, fill, null);
            }
            finally
            {
                Cursor = Cursors.Default;
            }
        }

        // ControlBox is off, so the progress window has no close button while the copy runs.
        using var wnd = new Form
        {
            Text = UITheme.WindowTitle("Copying to the server"),
            Icon = UITheme.AppIcon,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false,
            MinimizeBox = false,
            ControlBox = false,
            StartPosition = FormStartPosition.CenterParent,
            AutoScaleMode = AutoScaleMode.None,
            ClientSize = new Size(Scaled(440), Scaled(110)),
            Font = new Font("Arial", 9f)
        };
        var caption = new Label { Text = $"Writing {fill.Records.Count} QSO(s) to {Server().Host}...", Location = new Point(Scaled(12), Scaled(12)), AutoSize = true };
        var count = new Label { Text = $"0 / {fill.Records.Count}", Location = new Point(Scaled(12), Scaled(36)), AutoSize = true };
        var bar = new ProgressBar { Location = new Point(Scaled(12), Scaled(60)), Size = new Size(Scaled(416), Scaled(22)), Maximum = fill.Records.Count };
        wnd.Controls.AddRange(new Control[] { caption, count, bar });
        wnd.Show(this);
        wnd.Refresh();

        // Called from the worker thread, so the update is posted to the window's thread. Counts
        // past the maximum are clamped, and a failed post is ignored.
        void Progress(int done, int total)
        {
            if (!wnd.IsHandleCreated)
            {
                return;
            }
            try
            {
                wnd.BeginInvoke(new Action(() =>
                {
                    bar.Value = Math.Min(done, bar.Maximum);
                    count.Text = $"{Math.Min(done, total)} / {total}";
                }));
            }
            catch
            {
            }
        }

        (string Database, string Error) result = ("", "the copy did not run");
        try
        {
            // The lambda stores Create's result in the outer variable. Create catches its own
            // exceptions and returns them as an error, so result normally ends as Create's answer.
            Task<(string, string)> copy = Task.Run(() => result = Create(server, name, fill, Progress));
            // The UI thread polls every 25 ms and calls DoEvents, which keeps the progress window
            // painting the posted updates until the task completes.
            while (!copy.IsCompleted)
            {
                Application.DoEvents();
                Thread.Sleep(25);
            }
            // Rethrows anything the task itself threw, once the progress window's finally has
            // closed it.
            copy.GetAwaiter().GetResult();
        }
        finally
        {
            wnd.Close();
        }
        return result;
    }

    /// <summary>

    /// Makes a logbook on the server under <paramref name="name"/>: the database is created and the

    /// logbook written into it. Returns the database name, and why it failed or null.

    /// </summary>

    /// <param name="name">What the logbook is called - it becomes a database name, so it is cleaned

    /// to letters, digits and underscores.</param>

    /// <param name="fill">A logbook to start it with. Null writes it EMPTY.</param>
    public static (string Database, string Error) Create(NetworkTarget server, string name, LogBook fill, Action<int, int> progress = null)
    {
        // The database name is returned even on failure, so callers can name it in messages.
        string database = NetworkLogStore.DatabaseNameFor(name);
        if (database.Length <= "sa_".Length)
        {
            return (database, "That name has nothing a database can use - try letters or digits.");
        }
        try
        {
            // An existing database is never overwritten. The check comes before CREATE, and the
            // error names the logbook.
            if (NetworkLogStore.DatabaseExists(server, database))
            {
                return (database, "There is already a logbook called " + NetworkLogStore.NiceName(database) + " on this server.");
            }
            NetworkLogStore.CreateDatabase(server, database);
            NetworkTarget target = server with { Database = database };
            // A null fill writes a fresh empty logbook, so the new database always holds a
            // logbook.
            new NetworkLogStore(target).Save(fill ?? LogBook.New(), progress);
            return (database, null);
        }
        catch (Exception ex)
        {
            AppLogger.App.Exception("New logbook on the server", ex);
            // The failure is passed to NetworkServers.Refused along with the connection that was
            // used.
            NetworkServers.Refused(server, ex);
            return (database, ex.Message);
        }
    }

    /// <summary>

    /// Ask for the name and the kind of new logbook. Every size is worked out from the DPI of this

    /// window, as the dialog does not scale itself.

    /// </summary>
    internal Form BuildNewDialog()
    {
        int Scaled(int px) => (int)(this.DeviceDpi / 96f * px);

        var dlg = new Form
        {
            Text = UITheme.WindowTitle("New logbook on the server"),
            Icon = UITheme.AppIcon,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false,
            MinimizeBox = false,
            StartPosition = FormStartPosition.CenterParent,
            AutoScaleMode = AutoScaleMode.None,
            ClientSize = new Size(Scaled(430), Scaled(192)),
            Font = new Font("Arial", 9f)
        };
        var caption = new Label { Text = "Name:", Left = Scaled(12), Top = Scaled(18), Width = Scaled(60), Height = Scaled(18), TextAlign = ContentAlignment.MiddleLeft };
        var box = new TextBox { Name = NameBox, Left = Scaled(76), Top = Scaled(15), Width = Scaled(340), Font = new Font("Arial", 9f), Text = _suggest };
        var hint = new Label { Left = Scaled(76), Top = Scaled(42), Width = Scaled(340), Height = Scaled(18), ForeColor = SystemColors.GrayText, AutoEllipsis = true };
        // Copy is enabled and pre-checked only when CanCopy holds. Its text says why it is
        // unavailable: nothing open, or the open logbook is already on a server.
        var copy = new RadioButton
        {
            Name = CopyBtn,
            Left = Scaled(16),
            Top = Scaled(70),
            Width = Scaled(400),
            Height = Scaled(20),
            Enabled = CanCopy,
            Checked = CanCopy,
            Text = CanCopy
                ? $"Create log of currently opened log (contest/regular) - {_open.Records.Count} QSO(s)"
                : _open == null
                    ? "Create log of currently opened log (none is open)"
                    : "Create log of currently opened log (the one that is open is already on a server)"
        };
        // Empty is checked whenever Copy is not, so one radio is always checked when the dialog
        // opens.
        var empty = new RadioButton { Name = EmptyBtn, Text = "Create new empty regular log", Left = Scaled(16), Top = Scaled(94), Width = Scaled(400), Height = Scaled(20), Checked = !CanCopy };
        var contest = new RadioButton { Name = ContestBtn, Text = "Create new empty contest log", Left = Scaled(16), Top = Scaled(118), Width = Scaled(400), Height = Scaled(20) };
        int buttonTop = Scaled(156);
        var ok = new Button { Name = CreateBtn, Text = "Create", Left = Scaled(232), Top = buttonTop, Width = Scaled(90), Height = Scaled(28), DialogResult = DialogResult.OK };
        var cancel = new Button { Text = "Cancel", Left = Scaled(326), Top = buttonTop, Width = Scaled(90), Height = Scaled(28), DialogResult = DialogResult.Cancel };

        // Widens the dialog to fit the longest radio text. The 16 px left edge plus 24 px for the
        // radio glyph and padding make the furniture.
        int growth = NewDialogGrowth(
            new[] { copy, empty, contest }.Max(r => TextRenderer.MeasureText(r.Text, dlg.Font).Width),
            Scaled(400),
            Scaled(16) + Scaled(24));
        if (growth > 0)
        {
            // Every control right of the radios moves or widens by the same amount, so the layout
            // keeps its right margin.
            dlg.ClientSize = new Size(dlg.ClientSize.Width + growth, dlg.ClientSize.Height);
            foreach (RadioButton radio in new[] { empty, copy, contest })
            {
                radio.Width += growth;
            }
            box.Width += growth;
            hint.Width += growth;
            ok.Left += growth;
            cancel.Left += growth;
        }

        // Create is enabled only while the name gives a database longer than "sa_". The server is
        // not asked here, and Create checks for an existing database later.
        void Check(object sender, EventArgs e)
        {
            string database = NetworkLogStore.DatabaseNameFor(box.Text);
            hint.Text = box.Text.Trim().Length == 0 ? "" : "on the server: " + NetworkLogStore.NiceName(database);
            ok.Enabled = database.Length > "sa_".Length;
        }

        box.TextChanged += Check;
        Check(null, EventArgs.Empty);
        dlg.Controls.AddRange(new Control[] { caption, box, hint, copy, empty, contest, ok, cancel });
        dlg.AcceptButton = ok;
        dlg.CancelButton = cancel;
        var tip = new ToolTip();
        tip.Tip(box, "What the logbook is called. It becomes a database on the server, so anything a database cannot take becomes an underscore - the line underneath shows what it will actually be called.");
        tip.Tip(copy, "Writes the QSOs that are open now into the new logbook on the server. The one you came from stays exactly as it is. This is the way onto the server, so it asks for a LOCAL logbook - one that is already on a server has been that way.");
        tip.Tip(contest, "A logbook for one contest, worked from more than one machine at once: the QSOs appear on all of them, and the serial numbers are handed out by the server so two operators never send the same one. Which contest is asked next.\n\nExample: two stations on one contest call, each with its own radio.");
        return dlg;
    }

    /// <summary>

    /// How much wider the New dialog has to become for its widest radio text - nothing when the

    /// text fits in <paramref name="room"/> with the radio's own <paramref name="furniture"/>.

    /// </summary>
    internal static int NewDialogGrowth(int widestCaption, int room, int furniture)
    {
        // Widest text 430, room 400, furniture 40: 430 + 40 - 400 = 70 px more width. Text that
        // fits gives 0, never a negative value.
        return Math.Max(0, widestCaption + furniture - room);
    }

    /// <summary>
    /// Shows the New dialog and returns the trimmed name and the kind chosen, or a null name on
    /// Cancel. Contest wins over Copy, and anything else is Empty.
    /// </summary>
    private (string Name, NewKind Kind) AskNew()
    {
        using (Form dlg = BuildNewDialog())
        {
            var box = (TextBox)dlg.Controls.Find(NameBox, true)[0];
            var copy = (RadioButton)dlg.Controls.Find(CopyBtn, true)[0];
            var contest = (RadioButton)dlg.Controls.Find(ContestBtn, true)[0];
            return dlg.ShowDialog(this) == DialogResult.OK
                ? (box.Text.Trim(), contest.Checked ? NewKind.Contest : copy.Checked ? NewKind.Copy : NewKind.Empty)
                : (null, NewKind.Empty);
        }
    }

    /// <summary>
    /// Click handler of Open. The button's DialogResult closes the form afterwards, so this only
    /// records the picked logbook and its server.
    /// </summary>
    private void Take()
    {
        NetworkLogbook book = Picked();
        if (book != null)
        {
            Chosen = Server() with { Database = book.Database };
            ChosenServer = _server;
        }
    }

    /// <summary>
    /// The label sits 3 px below y, and its text is vertically centred.
    /// </summary>
    internal static Label CaptionLabel(string text, int x, int y, int width = 70)
    {
        return new Label { Text = text, Left = x, Top = y + 3, Width = width, Height = 18, AutoSize = false, Font = new Font("Arial", 9f), TextAlign = ContentAlignment.MiddleLeft };
    }

    /// <summary>Which kind of New is wanted - the radio the dialog showed.</summary>
    public enum NewKind
    {
        Empty = 0,
        Copy = 1,
        Contest = 2,
    }
}
