/*
 * These tests drive LogbookForm and the dialogs it opens. They use the form's own buttons, grid
 * and menus, and reach private methods through reflection. Modal dialogs would block the test
 * thread, so the Modal helper runs the action while a UI timer answers message boxes and hands
 * named dialogs to a step. Closing the window saves its bounds into the settings file. Each test
 * instance therefore snapshots that file when it is built and puts it back in Dispose, since xunit
 * makes a new instance per test.
 */
using System.Reflection;
using System.Windows.Forms;
using ShackAssistant.Forms;
using ShackAssistant.Helpers;
using ShackAssistant.Models;

namespace ShackAssistant.Tests;

/// <summary>The logbook window's jobs, driven through its own grid, buttons and dialogs.</summary>
public class LogbookWindowTests : IDisposable
{
    /// <summary>
    /// Depth-first list of every descendant control, each parent before its children.
    /// </summary>
    private static IEnumerable<Control> All(Control c) => c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(All(x)));

    /// <summary>
    /// Finds the first button whose text matches exactly, and throws if there is none.
    /// </summary>
    private static Button ButtonOf(Control form, string text) => All(form).OfType<Button>().First(b => b.Text == text);

    // Closing the window saves its bounds: the settings file is put back as it was.
    private readonly byte[]? _config = File.Exists(AppSettings.ConfigFile) ? File.ReadAllBytes(AppSettings.ConfigFile) : null;

    public void Dispose()
    {
        // Restores the settings file as it was, or deletes it if there was none before the test.
        if (_config != null) File.WriteAllBytes(AppSettings.ConfigFile, _config);
        else File.Delete(AppSettings.ConfigFile);
    }

    private static QsoRecord Qso(string call, string date, string time, string mode, string name = "") =>
        new() { Callsign = call, Date = date, Time = time, Band = "20m", Mode = mode, Name = name };

    private static LogBook ThreeQsos()
    {
        var log = new LogBook();
        // The dates are out of order on purpose, so both the default order and a sort show in the
        // grid.
        log.Records.AddRange([Qso("DL1ABC", "2024-01-02", "10:00", "CW"), Qso("G4BBB", "2024-01-03", "11:00", "SSB"), Qso("F5CCC", "2024-01-01", "09:00", "FT8")]);
        return log;
    }

    private static LogbookForm Open(LogBook log)
    {
        var settings = new AppSettings();
        // A fresh AppSettings is used, so the window opens with default settings.
        var form = new LogbookForm(log, null, settings, null, new ContestState(settings));
        form.Show();
        return form;
    }

    /// <summary>
    /// The method is found by name and by the runtime types of the arguments, so an int argument
    /// matches an int parameter. A null argument cannot be passed, because GetType would throw.
    /// </summary>
    private static void Call(LogbookForm form, string method, params object[] args) =>
        typeof(LogbookForm).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance, null, args.Select(a => a.GetType()).ToArray(), null)!.Invoke(form, args);

    /// <summary>Runs the action while a timer works the dialogs it opens: message boxes are
    /// answered Yes (or OK), and a dialog whose title starts with a key is handed to its step.</summary>
    private static void Modal(Action action, params (string Title, Action<Form> Step)[] dialogs)
    {
        // Forms already handled this call go in this set, so each dialog is answered only once.
        var seen = new HashSet<Form>();
        // A WinForms timer ticks on the UI thread, so it keeps running inside the modal message
        // loop that the action starts.
        using var timer = new System.Windows.Forms.Timer { Interval = 50 };
        timer.Tick += (_, _) =>
        {
            // Only visible forms not seen before are taken, and ToList copies them because the
            // loop may close forms.
            foreach (var f in Application.OpenForms.Cast<Form>().Where(f => f.Visible && seen.Add(f)).ToList())
            {
                // Message boxes are recognised by type name, and the button click drops the '&'
                // mnemonic marker before comparing with Yes or OK.
                if (f.GetType().Name.Contains("MessageBox"))
                    f.BeginInvoke(() => All(f).OfType<Button>().First(b => b.Text.Replace("&", "") is "Yes" or "OK").PerformClick());
                else if (dialogs.FirstOrDefault(d => f.Text.StartsWith(d.Title)) is { Step: { } step })
                    f.BeginInvoke(() => step(f));
                else
                    seen.Remove(f);
            }
        };
        // BeginInvoke above defers the click or step until the tick returns, so it runs inside the
        // dialog's own message loop. A form that matched nothing is taken out of the set, so it is
        // looked at again on the next tick.
        timer.Start();
        // The action runs synchronously, and the using disposes the timer once every dialog it
        // opened has closed.
        action();
    }

    [Fact]
    public void OpensSearchesByCallAndSortsByDate()
    {
        using var form = Open(ThreeQsos());
        var grid = All(form).OfType<DataGridView>().Single();
        // Column 2 of the grid holds the callsign.
        string Calls() => string.Join(" ", Enumerable.Range(0, grid.RowCount).Select(r => grid[2, r].Value));
        // By default the newest date is first: 01-03, 01-02, 01-01.
        Assert.Equal("G4BBB DL1ABC F5CCC", Calls());

        // The search matches part of a call regardless of case, so "dl1" finds DL1ABC.
        All(form).OfType<TextBox>().Single().Text = "dl1";
        ButtonOf(form, "Search").PerformClick();
        Assert.Equal("DL1ABC", Calls());

        ButtonOf(form, "Reset").PerformClick();
        // Sorting by column 0 puts the dates oldest first.
        Call(form, "SortByColumn", 0);
        Assert.Equal("F5CCC DL1ABC G4BBB", Calls());
    }

    [Fact]
    public void EditSavesTheReportAndRefusesAnEmptyCallsign()
    {
        var qso = Qso("DL1ABC", "2024-01-02", "10:00", "CW");
        qso.QslReceived = "B";
        qso.LotwReceived = "Y";
        using var edit = new EditQsoForm(qso);
        edit.Show();
        var boxes = All(edit).OfType<TextBox>().ToList();
        var call = boxes.First(b => b.Text == "DL1ABC");
        // The record has no sent report, so the form offers 59, which makes the report box easy to
        // find.
        var sent = boxes.First(b => b.Text == "59");

        call.Text = "";
        // An empty callsign brings up a message box, which Modal answers, and leaves Result null.
        Modal(() => ButtonOf(edit, "Save").PerformClick());
        Assert.Null(edit.Result);

        call.Text = "DL1ABC";
        sent.Text = "57";
        // A valid save opens no box, so it needs no Modal.
        ButtonOf(edit, "Save").PerformClick();
        Assert.Equal(DialogResult.OK, edit.DialogResult);
        Assert.Equal(("DL1ABC", "57"), (edit.Result!.Callsign, edit.Result.Sent));
        // The QSL codes B and Y pass through the form unchanged.
        Assert.Equal(("B", "Y"), (edit.Result.QslReceived, edit.Result.LotwReceived));   // the codes stay codes
    }

    [Fact]
    public void BulkEditFromTheContextMenuSetsTheModeAndQslCodeOfTheSelectedQsos()
    {
        var log = ThreeQsos();
        using var form = Open(log);
        var grid = All(form).OfType<DataGridView>().Single();
        grid.ClearSelection();
        // In newest-first order, rows 0 and 1 are G4BBB and DL1ABC.
        grid.Rows[0].Selected = grid.Rows[1].Selected = true;
        // A right-click on a selected row, as the mouse gives it, keeps both rows selected.
        var cell = grid.GetCellDisplayRectangle(2, 0, false);
        // The protected OnMouseDown is called directly with a right-click 5 pixels inside the
        // callsign cell of row 0, as the mouse would send it.
        typeof(DataGridView).GetMethod("OnMouseDown", BindingFlags.NonPublic | BindingFlags.Instance)!
            .Invoke(grid, [new MouseEventArgs(MouseButtons.Right, 1, cell.X + 5, cell.Y + 5, 0)]);
        Application.DoEvents();

        // The menu item opens the Bulk Edit dialog modally, and the step fills it in and applies
        // it.
        Modal(() => grid.ContextMenuStrip!.Items.Cast<ToolStripItem>().First(i => i.Text == "Bulk Edit...").PerformClick(), ("Bulk Edit", dlg =>
        {
            void Pick(string field, string value)
            {
                var check = All(dlg).OfType<CheckBox>().First(c => c.Text == field);
                check.Checked = true;
                // Each field's combo box sits on the same row as its check box, just to the right
                // of it.
                All(dlg).OfType<ComboBox>().First(c => c.Location.Y == check.Location.Y && c.Left > check.Left).SelectedItem = value;
            }
            Pick("Mode", "RTTY");
            Pick("QSL sent", "Queued");
            ButtonOf(dlg, "Apply").PerformClick();
        }));

        var byDate = log.Records.OrderByDescending(r => r.Date).ToList();
        // Sorted newest first, the two selected QSOs come first and only they are changed to RTTY.
        Assert.Equal("RTTY RTTY FT8", string.Join(" ", byDate.Select(r => r.Mode)));
        // "Queued" is stored as the code Q, and the unselected F5CCC keeps an empty value, hence
        // the trailing space.
        Assert.Equal("Q Q ", string.Join(" ", byDate.Select(r => r.QslSent)));
    }

    [Fact]
    public void DuplicatesKeepTheFullerRecord()
    {
        var log = ThreeQsos();
        // A second G4BBB at 11:00, with a name, duplicates the existing record that has none.
        log.Records.Add(Qso("G4BBB", "2024-01-03", "11:00", "SSB", "Bob"));
        log.Records.Add(Qso("G4BBB", "2024-01-03", "11:01", "SSB"));
        using var form = Open(log);

        // The window opens the dialog comparing hour and minute, so 11:01 is not a duplicate of 11:00.
        int found = 0;
        // The dialog shows both 11:00 G4BBB rows. Keeping the most complete drops the one without
        // a name.
        Modal(() => ButtonOf(form, "Duplicates...").PerformClick(), ("Find Duplicates", dlg =>
        {
            found = All(dlg).OfType<DataGridView>().Single().RowCount;
            ButtonOf(dlg, "Keep Most Complete").PerformClick();
        }));

        // Two duplicate rows were found, and five records shrink to four.
        Assert.Equal((2, 4), (found, log.Records.Count));
        Assert.Equal("Bob", log.Records.Single(r => r.Callsign == "G4BBB" && r.Time == "11:00").Name);
    }

    [Fact]
    public void ColumnsComeBackInTheSavedOrderAndResetToTheDefaults()
    {
        var settings = new AppSettings();
        // Saving writes the settings file that Dispose later restores.
        settings.Set("LogbookLayout", "visible_columns", "Mode,Callsign,Date");
        settings.Save();
        using var form = Open(ThreeQsos());
        var grid = All(form).OfType<DataGridView>().Single();
        string Shown() => string.Join(",", grid.Columns.Cast<DataGridViewColumn>().Where(c => c.Visible).OrderBy(c => c.DisplayIndex).Select(c => c.Name));
        // The three saved columns come first in their saved order, and further columns follow
        // them.
        Assert.Equal("Mode,Callsign,Date,QslVia,Contest,State,ArrlSect,MyArrlSect", Shown());

        // The column dialog is modal, so its reset runs through Modal.
        Modal(() => ButtonOf(form, "Columns...").PerformClick(), ("Customize Column Layout", dlg => ButtonOf(dlg, "Reset defaults").PerformClick()));

        Assert.Equal("Date,Time,Callsign,Name,Band,Mode,Frequency,Sent,Received,Locator,Country,QslSent,QslReceived,LotwReceived,Comment", Shown());
    }

    [Fact]
    public void EqslCheckWithABlankEqslUserLogsInAsTheStationAndMarksTheQso()
    {
        // Mono's WinForms posts each await's continuation to one control, made on the first thread
        // that made a form; xunit may run this test on another, so one is made on this thread.
        var here = new Control();
        here.CreateControl();
        // The private static field is set through reflection.
        typeof(WindowsFormsSynchronizationContext).GetField("invoke_control", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, here);
        using var web = OnlineTests.Web();
        // The inbox holds one ADIF confirmation that matches DL1ABC's date, time, band and mode.
        web.EqslInbox.Enqueue("<CALL:6>DL1ABC<QSO_DATE:8>20240102<TIME_ON:4>1000<BAND:3>20m<MODE:2>CW<QSL_RCVD:1>Y<EOR>");
        var log = ThreeQsos();
        // Only the station callsign and password are set, with no eQSL user, so the login has to
        // use the callsign.
        log.Station["Callsign"] = "PA3TST";
        log.Station["EqslPassword"] = "secret";
        using var form = Open(log);

        Modal(() =>
        {
            ButtonOf(form, "eQSL").PerformClick();
            // The check is async, so Pump keeps the message loop running until the first record,
            // DL1ABC, is marked.
            Assert.True(OnlineTests.Pump(() => log.Records[0].EqslReceived == "Y"));
        });

        // G4BBB has no confirmation in the inbox, so it stays unmarked.
        Assert.Equal("", log.Records[1].EqslReceived);
    }

    [Fact]
    public void AdifImportSkipsWhatIsInTheLogAndExportReadsBack()
    {
        var log = ThreeQsos();
        using var form = Open(log);
        // The ADIF text holds DL1ABC again, already in the log, plus the new OK1XYZ.
        string adif = AdifHelper.Export([Qso("DL1ABC", "2024-01-02", "10:00", "CW"), Qso("OK1XYZ", "2024-02-01", "12:30", "CW", "Jan")], "PA3TST");

        // ImportAdif is private and takes the text directly, and the duplicate dialog is told to
        // skip duplicates.
        Modal(() => Call(form, "ImportAdif", adif), ("Import ADIF", dlg => ButtonOf(dlg, "Skip Dupes").PerformClick()));

        // Only OK1XYZ is added: three records become four.
        Assert.Equal(4, log.Records.Count);
        var added = log.Records.Single(r => r.Callsign == "OK1XYZ");
        // Only hours and minutes are compared, since the stored time can carry more.
        Assert.Equal(("Jan", "12:30"), (added.Name, added.Time.Substring(0, 5)));
        // Exporting the log and importing it again must give back all four records.
        Assert.Equal(4, AdifHelper.Import(AdifHelper.Export(log.Records, "PA3TST")).Count);
    }

    [Fact]
    public void TheMainWindowsLogbookMenuOpensTheWindowOnItsLogbook()
    {
        // A random name in the temp folder keeps parallel or repeated runs from clashing.
        string path = Path.Combine(Path.GetTempPath(), $"lb-{Guid.NewGuid():N}{Branding.LogbookExtension}");
        ThreeQsos().Save(path);
        var s = new AppSettings();
        s.Set("General", "setup_done", true);
        s.Set("General", "exit_without_confirm", true);
        s.CheckUpdates = false;
        s.Set("hamlib_settings", "enable_radio", false);
        // The saved settings skip the setup wizard, the exit prompt, update checks and the radio,
        // so MainForm opens without dialogs.
        s.Save();
        using var main = new MainForm();
        main.Show();
        // The second argument is passed as true.
        typeof(MainForm).GetMethod("LoadLogbookFile", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(main, [path, true]);

        ((ToolStripMenuItem)typeof(MainForm).GetField("mnuLogbook", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(main)!).PerformClick();

        // The newest LogbookForm is the one the menu just opened.
        var window = Application.OpenForms.OfType<LogbookForm>().Last();
        Assert.Equal(3, All(window).OfType<DataGridView>().Single().RowCount);
        window.Close();
        main.Close();
        File.Delete(path);
    }
}
