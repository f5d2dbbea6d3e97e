using System.Reflection;
using System.Windows.Forms;
using ShackAssistant.Forms;
using ShackAssistant.Helpers;
using ShackAssistant.Models;

namespace ShackAssistant.Tests;

/// <summary>The logbook window's jobs, driven through its own grid, buttons and dialogs.</summary>
public class LogbookWindowTests : IDisposable
{
    private static IEnumerable<Control> All(Control c) => c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(All(x)));

    private static Button ButtonOf(Control form, string text) => All(form).OfType<Button>().First(b => b.Text == text);

    // Closing the window saves its bounds: the settings file is put back as it was.
    private readonly byte[]? _config = File.Exists(AppSettings.ConfigFile) ? File.ReadAllBytes(AppSettings.ConfigFile) : null;

    public void Dispose()
    {
        if (_config != null) File.WriteAllBytes(AppSettings.ConfigFile, _config);
        else File.Delete(AppSettings.ConfigFile);
    }

    private static QsoRecord Qso(string call, string date, string time, string mode, string name = "") =>
        new() { Callsign = call, Date = date, Time = time, Band = "20m", Mode = mode, Name = name };

    private static LogBook ThreeQsos()
    {
        var log = new LogBook();
        log.Records.AddRange([Qso("DL1ABC", "2024-01-02", "10:00", "CW"), Qso("G4BBB", "2024-01-03", "11:00", "SSB"), Qso("F5CCC", "2024-01-01", "09:00", "FT8")]);
        return log;
    }

    private static LogbookForm Open(LogBook log)
    {
        var settings = new AppSettings();
        var form = new LogbookForm(log, null, settings, null, new ContestState(settings));
        form.Show();
        return form;
    }

    private static void Call(LogbookForm form, string method, params object[] args) =>
        typeof(LogbookForm).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance, null, args.Select(a => a.GetType()).ToArray(), null)!.Invoke(form, args);

    /// <summary>Runs the action while a timer works the dialogs it opens: message boxes are
    /// answered Yes (or OK), and a dialog whose title starts with a key is handed to its step.</summary>
    private static void Modal(Action action, params (string Title, Action<Form> Step)[] dialogs)
    {
        var seen = new HashSet<Form>();
        using var timer = new System.Windows.Forms.Timer { Interval = 50 };
        timer.Tick += (_, _) =>
        {
            foreach (var f in Application.OpenForms.Cast<Form>().Where(f => f.Visible && seen.Add(f)).ToList())
            {
                if (f.GetType().Name.Contains("MessageBox"))
                    f.BeginInvoke(() => All(f).OfType<Button>().First(b => b.Text.Replace("&", "") is "Yes" or "OK").PerformClick());
                else if (dialogs.FirstOrDefault(d => f.Text.StartsWith(d.Title)) is { Step: { } step })
                    f.BeginInvoke(() => step(f));
                else
                    seen.Remove(f);
            }
        };
        timer.Start();
        action();
    }

    [Fact]
    public void OpensSearchesByCallAndSortsByDate()
    {
        using var form = Open(ThreeQsos());
        var grid = All(form).OfType<DataGridView>().Single();
        string Calls() => string.Join(" ", Enumerable.Range(0, grid.RowCount).Select(r => grid[2, r].Value));
        Assert.Equal("G4BBB DL1ABC F5CCC", Calls());

        All(form).OfType<TextBox>().Single().Text = "dl1";
        ButtonOf(form, "Search").PerformClick();
        Assert.Equal("DL1ABC", Calls());

        ButtonOf(form, "Reset").PerformClick();
        Call(form, "SortByColumn", 0);
        Assert.Equal("F5CCC DL1ABC G4BBB", Calls());
    }

    [Fact]
    public void EditSavesTheReportAndRefusesAnEmptyCallsign()
    {
        var qso = Qso("DL1ABC", "2024-01-02", "10:00", "CW");
        using var edit = new EditQsoForm(qso);
        edit.Show();
        var boxes = All(edit).OfType<TextBox>().ToList();
        var call = boxes.First(b => b.Text == "DL1ABC");
        var sent = boxes.First(b => b.Text == "59");

        call.Text = "";
        Modal(() => ButtonOf(edit, "Save").PerformClick());
        Assert.Null(edit.Result);

        call.Text = "DL1ABC";
        sent.Text = "57";
        ButtonOf(edit, "Save").PerformClick();
        Assert.Equal(DialogResult.OK, edit.DialogResult);
        Assert.Equal(("DL1ABC", "57"), (edit.Result!.Callsign, edit.Result.Sent));
    }

    [Fact]
    public void BulkEditSetsTheModeOfTheSelectedQsos()
    {
        var log = ThreeQsos();
        using var form = Open(log);
        var grid = All(form).OfType<DataGridView>().Single();
        grid.ClearSelection();
        grid.Rows[0].Selected = grid.Rows[1].Selected = true;

        Modal(() => Call(form, "BulkEdit"), ("Bulk Edit", dlg =>
        {
            var mode = All(dlg).OfType<CheckBox>().First(c => c.Text == "Mode");
            mode.Checked = true;
            var box = All(dlg).OfType<ComboBox>().First(c => c.Location.Y == mode.Location.Y && c.Left > mode.Left);
            box.SelectedItem = "RTTY";
            ButtonOf(dlg, "Apply").PerformClick();
        }));

        Assert.Equal("RTTY RTTY FT8", string.Join(" ", log.Records.OrderByDescending(r => r.Date).Select(r => r.Mode)));
    }

    [Fact]
    public void DuplicatesKeepTheFullerRecord()
    {
        var log = ThreeQsos();
        log.Records.Add(Qso("G4BBB", "2024-01-03", "11:00", "SSB", "Bob"));
        using var form = Open(log);

        Modal(() => Call(form, "FindDuplicates", true, true, false), ("Find Duplicates", dlg =>
        {
            Assert.Equal(2, All(dlg).OfType<DataGridView>().Single().RowCount);
            ButtonOf(dlg, "Keep Most Complete").PerformClick();
        }));

        Assert.Equal(3, log.Records.Count);
        Assert.Equal("Bob", log.Records.Single(r => r.Callsign == "G4BBB").Name);
    }

    [Fact]
    public void AdifImportSkipsWhatIsInTheLogAndExportReadsBack()
    {
        var log = ThreeQsos();
        using var form = Open(log);
        string adif = AdifHelper.Export([Qso("DL1ABC", "2024-01-02", "10:00", "CW"), Qso("OK1XYZ", "2024-02-01", "12:30", "CW", "Jan")], "PA3TST");

        Modal(() => Call(form, "ImportAdif", adif), ("Import ADIF", dlg => ButtonOf(dlg, "Skip Dupes").PerformClick()));

        Assert.Equal(4, log.Records.Count);
        var added = log.Records.Single(r => r.Callsign == "OK1XYZ");
        Assert.Equal(("Jan", "12:30"), (added.Name, added.Time.Substring(0, 5)));
        Assert.Equal(4, AdifHelper.Import(AdifHelper.Export(log.Records, "PA3TST")).Count);
    }

    [Fact]
    public void TheMainWindowsLogbookMenuOpensTheWindowOnItsLogbook()
    {
        string path = Path.Combine(Path.GetTempPath(), $"lb-{Guid.NewGuid():N}{Branding.LogbookExtension}");
        ThreeQsos().Save(path);
        var s = new AppSettings();
        s.Set("General", "setup_done", true);
        s.Set("General", "exit_without_confirm", true);
        s.CheckUpdates = false;
        s.Set("hamlib_settings", "enable_radio", false);
        s.Save();
        using var main = new MainForm();
        main.Show();
        typeof(MainForm).GetMethod("LoadLogbookFile", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(main, [path, true]);

        ((ToolStripMenuItem)typeof(MainForm).GetField("mnuLogbook", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(main)!).PerformClick();

        var window = Application.OpenForms.OfType<LogbookForm>().Last();
        Assert.Equal(3, All(window).OfType<DataGridView>().Single().RowCount);
        window.Close();
        main.Close();
        File.Delete(path);
    }
}
