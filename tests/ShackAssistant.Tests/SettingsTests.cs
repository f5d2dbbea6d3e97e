/*
 * Checks smaller dialogs and the settings helpers by filling their controls and pressing their
 * buttons: the operator switch, the RST picker, a one-field dialog with a check, hot-key
 * persistence, station setup, and the own-reference form whose result is stamped onto a QSO.
 * Controls are found by walking the control tree, by button caption, or by private field name
 * through reflection. Tests that create folders delete them at the end.
 */
using System.Windows.Forms;
using ShackAssistant.Forms;
using System.Reflection;
using ShackAssistant.Helpers;
using ShackAssistant.Models;

namespace ShackAssistant.Tests;

/// <summary>The settings and station screens, driven through their own controls.</summary>
public class SettingsTests
{
    private static IEnumerable<Control> All(Control c) => c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(All(x)));

    /// <summary>
    /// Returns the first button with a matching caption, and throws if there is none.
    /// </summary>
    private static Button ButtonOf(Control form, string text) => All(form).OfType<Button>().First(b => b.Text == text);

    private static T Field<T>(object o, string name) =>
        (T)o.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(o)!;

    [Fact]
    public void OperatorSwitchMakesTheFolderAndHandsOnTheCall()
    {
        // A random four-character part gives a new callsign on each run, so its user folder does
        // not exist beforehand.
        string call = "T" + Guid.NewGuid().ToString("N").Substring(0, 4).ToUpperInvariant().Replace('0', 'A') + "9X";
        using var form = new OperatorForm("");
        form.Show();
        // The call is typed in lower case, and the assertion below expects it back in upper case.
        All(form).OfType<ComboBox>().Single().Text = call.ToLowerInvariant();
        ButtonOf(form, "OK").PerformClick();

        Assert.Equal(DialogResult.OK, form.DialogResult);
        Assert.Equal(call, form.Callsign);
        // Confirming creates the user folder with a wav subfolder. The test then deletes the whole
        // folder.
        Assert.True(Directory.Exists(Path.Combine(AppSettings.UserFolder(call), "wav")));
        Directory.Delete(AppSettings.UserFolder(call), true);
    }

    [Fact]
    public void RstSelectorOpensOnTheEntryAndHandsBackThePick()
    {
        // The list opens with the passed current value, 59, selected. SelectedValue follows later
        // list changes without any button being pressed.
        using var dialog = new RstSelectorDialog(new[] { "55", "57", "59", "59+10dB" }, "59");
        dialog.Show();
        var list = All(dialog).OfType<ListBox>().Single();
        Assert.Equal("59", list.SelectedItem);
        list.SelectedItem = "57";
        Assert.Equal("57", dialog.SelectedValue);
    }

    [Fact]
    public void StationFieldKeepsTheDialogOpenWhileTheCheckRefuses()
    {
        // The check receives the trimmed value. Three spaces reach it as empty and are refused,
        // and " Mount Kemmel " comes back as "Mount Kemmel".
        using var dialog = new StationFieldForm("Station Location", "", 80, false,
            v => v.Length == 0 ? "A QSO location is required." : null);
        dialog.Show();
        var box = All(dialog).OfType<TextBox>().Single();
        box.Text = "   ";
        ButtonOf(dialog, "OK").PerformClick();
        // A refusal keeps the dialog open and shows the check's message in a label.
        Assert.NotEqual(DialogResult.OK, dialog.DialogResult);
        Assert.Contains(All(dialog).OfType<Label>(), l => l.Text == "A QSO location is required.");

        box.Text = " Mount Kemmel ";
        ButtonOf(dialog, "OK").PerformClick();
        Assert.Equal(DialogResult.OK, dialog.DialogResult);
        Assert.Equal("Mount Kemmel", dialog.Value);
    }

    [Fact]
    public void HotKeyIsReadBackAsWritten()
    {
        var settings = new AppSettings();
        var keys = KeyBindings.Load(settings);
        // Set changes only the in-memory bindings. Save writes them into the settings, and a new
        // Load reads them back.
        keys.Set("wipe", Keys.Control | Keys.Alt | Keys.W);
        keys.Save(settings);
        Assert.Equal(Keys.Control | Keys.Alt | Keys.W, KeyBindings.Load(settings).For("wipe"));
    }

    [Fact]
    public void StationSetupSavesCallLocatorAndZone()
    {
        var station = new Dictionary<string, string>();
        using var form = new StationSetupForm(station);
        form.Show();
        Field<TextBox>(form, "_txtCallsign").Text = "pa3tst";
        Field<TextBox>(form, "_txtOperator").Text = "pa3tst";
        Field<TextBox>(form, "_txtLocator").Text = "jo22tc";
        Field<TextBox>(form, "_txtLocation").Text = "Delft";
        Field<TextBox>(form, "_txtCqZone").Text = "14";
        // On save, the lower-case callsign and locator are stored upper-cased under their display
        // keys, and the zone text is stored as typed.
        All(form).OfType<Button>().First(b => b.Text == "Save").PerformClick();

        Assert.Equal(DialogResult.OK, form.DialogResult);
        Assert.Equal(("PA3TST", "JO22TC", "14"), (station["Callsign"], station["Locator"], station["CQ Zone"]));
        // FormatProblem names the field at fault. With a valid callsign and an all-digit operator
        // it reports Operator.
        Assert.Equal("Operator", StationSetupForm.FormatProblem("PA3TST", "1234")?.Field);
    }

    [Fact]
    public void MyRefsStampsThePotaReference()
    {
        using var form = new MyRefsForm(MyRefs.Active(new Dictionary<string, string>()), "PA3TST", 263, "Netherlands", true, "JO22");
        form.Show();
        var pota = All(form).OfType<TextBox>().First();
        pota.Text = "K1234X";
        // Accept refuses K1234X. "de-0007" passes and is kept upper-cased, as the stamped QSO
        // shows.
        Assert.False(form.Accept());
        // Shaped like a reference, and in the POTA list when one is loaded.
        pota.Text = "de-0007";
        Assert.True(form.Accept());

        // Stamp reads the POTA reference from the station map under the key that KeyOf returns and
        // copies it into MyPotaRef.
        var station = new Dictionary<string, string> { [MyRefs.KeyOf(RefProgram.Pota)] = form.Result[RefProgram.Pota] };
        var qso = new QsoRecord { Callsign = "DL1ABC" };
        MyRefs.Stamp(qso, station);
        Assert.Equal("DE-0007", qso.MyPotaRef);
    }
}
