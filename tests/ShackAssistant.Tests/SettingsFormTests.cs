/*
 * Drives the settings window and the first-run wizard through their own controls. One test opens
 * every page by name. Another changes the rig model, the account user name and a hot key, saves,
 * then rereads the INI file. A third walks the wizard to create a logbook in a temp folder.
 * Controls are reached by walking the control tree or by reading private fields through
 * reflection, so renaming those fields breaks the tests.
 */
using System.Reflection;
using System.Windows.Forms;
using ShackAssistant.Forms;
using ShackAssistant.Helpers;
using ShackAssistant.Models;

namespace ShackAssistant.Tests;

/// <summary>The Settings window and the setup wizard, driven through their own controls.</summary>
public class SettingsFormTests
{
    /// <summary>
    /// Lists every descendant depth-first, each control before its children, so controls inside tab
    /// pages and panels are found too.
    /// </summary>
    private static IEnumerable<Control> All(Control c) => c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(All(x)));

    /// <summary>
    /// Reads a private instance field by name. If the field is missing, the null-forgiving
    /// operators make this throw instead of returning null.
    /// </summary>
    private static T Field<T>(object o, string name) =>
        (T)o.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(o)!;

    [Fact]
    public void SettingsOpensOnEachPage()
    {
        // A page passes if either the selected tab's Text or its Name equals the string.
        foreach (var page in new[] { "Rig Control", "Rig Profile", "Rig options", "UDP", "QSL", "QRZ", "LoTW", "Network Logbook", "Keys", "General" })
        {
            using var form = new SettingsForm(new AppSettings(), page);
            form.Show();
            var tab = All(form).OfType<TabControl>().First().SelectedTab!;
            Assert.True(tab.Text == page || tab.Name == page, page);
            form.Close();
        }
    }

    [Fact]
    public void RigModelQrzUserAndHotKeyAreKeptInTheIniFile()
    {
        // The real config file is kept as bytes, or noted as absent, so the finally block can put
        // it back exactly.
        var before = File.Exists(AppSettings.ConfigFile) ? File.ReadAllBytes(AppSettings.ConfigFile) : null;
        try
        {
            using (var form = new SettingsForm(new AppSettings(), "Keys"))
            {
                form.Show();
                var model = Field<ComboBox>(form, "_cmbRigModel");
                // The combo holds RigEntry items. The entry with Model 2 is chosen so that the
                // reread can check RigModel.
                model.SelectedItem = model.Items.Cast<RigEntry>().First(r => r.Model == 2);
                Field<TextBox>(form, "_txtQrzUser").Text = "pa3tst";
                var keys = Field<ListView>(form, "_lvKeys");
                keys.Items.Cast<ListViewItem>().First(i => (string)i.Tag == "lookup").Selected = true;
                // OnKeyDown is protected, so it is invoked through reflection on the capture box.
                // This records Ctrl+Shift+Q for the selected "lookup" action as a real key press
                // would.
                typeof(Control).GetMethod("OnKeyDown", BindingFlags.Instance | BindingFlags.NonPublic)!
                    .Invoke(Field<TextBox>(form, "_txtCapture"), new object[] { new KeyEventArgs(Keys.Control | Keys.Shift | Keys.Q) });
                // Save sits in the form's only top-level FlowLayoutPanel. Clicking it should close
                // the form with OK and write the file.
                form.Controls.OfType<FlowLayoutPanel>().Single().Controls.OfType<Button>().First(b => b.Text == "Save").PerformClick();
                Assert.Equal(DialogResult.OK, form.DialogResult);
            }
            // A new AppSettings is read from the file, so these checks show that the values were
            // written out and not only held in memory.
            var reread = new AppSettings();
            Assert.Equal(2, reread.RigModel);
            Assert.Equal("pa3tst", reread.QrzUsername);
            Assert.Equal(Keys.Control | Keys.Shift | Keys.Q, KeyBindings.Load(reread).For("lookup"));
        }
        finally
        {
            if (before != null) File.WriteAllBytes(AppSettings.ConfigFile, before);
            else File.Delete(AppSettings.ConfigFile);
        }
    }


    [Fact]
    public void SetupWizardCreatesALocalLogbook()
    {
        string folder = Path.Combine(Path.GetTempPath(), "sa-wizard-" + Guid.NewGuid().ToString("N"));
        using var wizard = new FirstRunForm(new AppSettings());
        // Apply is replaced so that Finish only writes a new logbook, holding the wizard's station
        // fields, at LocalPath. Returning null counts as success, since DialogResult then ends as
        // OK.
        wizard.Apply = c =>
        {
            var book = LogBook.New();
            foreach (var kv in c.Station) book.Station[kv.Key] = kv.Value;
            LogStores.ForName(c.LocalPath!).Save(book);
            return null;
        };
        wizard.Show();
        TextBox Box(string name) => All(wizard).OfType<TextBox>().Single(t => t.Name == name);
        Button Btn(string name) => All(wizard).OfType<Button>().Single(b => b.Name == name);
        Btn(FirstRunForm.BtnNext).PerformClick();
        Box(FirstRunForm.BoxCall).Text = "PA3TST";
        Box(FirstRunForm.BoxOperator).Text = "PA3TST";
        Box(FirstRunForm.BoxLocator).Text = "JO22";
        Box(FirstRunForm.BoxLocation).Text = "Delft";
        Btn(FirstRunForm.BtnNext).PerformClick();
        Box(FirstRunForm.BoxName).Text = "Home";
        Box(FirstRunForm.BoxFolder).Text = folder;
        Btn(FirstRunForm.BtnNext).PerformClick();
        Assert.False(Directory.Exists(folder));   // the folder is made at Finish, not as it is typed
        Btn(FirstRunForm.BtnNext).PerformClick();
        Btn(FirstRunForm.BtnFinish).PerformClick();

        Assert.Equal(DialogResult.OK, wizard.DialogResult);
        // Exactly one file is expected in the new folder. Loading it through the store chosen for
        // its name gives back the Locator typed earlier.
        var made = Assert.Single(Directory.GetFiles(folder));
        Assert.Equal("JO22", LogStores.ForName(made).Load()!.Station["Locator"]);
        Directory.Delete(folder, true);
    }

}
