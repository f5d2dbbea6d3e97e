using System.Reflection;
using System.Windows.Forms;
using ShackAssistant.Forms;
using ShackAssistant.Helpers;
using ShackAssistant.Helpers.Audio.Sstv;

namespace ShackAssistant.Tests;

/// <summary>Mode Master's editors: what each saves.</summary>
public class ModeMasterFormsTests
{
    private static T Field<T>(object o, string name) =>
        (T)o.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(o)!;

    private static void Press(Control root, string text) =>
        All(root).OfType<Button>().First(b => b.Text == text).PerformClick();

    private static IEnumerable<Control> All(Control c) => c.Controls.Cast<Control>().SelectMany(x => All(x).Prepend(x));

    [Fact]
    public void CwSettingsSaveAndATooNarrowWaterfallGoesBackToTheDefault()
    {
        var s = new AppSettings();
        using var form = new CwSettingsForm(s, CwColours.Load(s));
        form.Show();
        Field<CheckBox>(form, "_cutNumbers").Checked = true;
        Field<NumericUpDown>(form, "_wfMin").Value = 1000;
        Field<NumericUpDown>(form, "_wfMax").Value = 1150;
        Press(form, "Apply");
        form.Close();

        var again = new AppSettings();
        Assert.True(again.GetBool("cw", "cut_numbers"));
        Assert.Equal((100, 3000), (again.GetInt("cw", "wf_min_hz", 0), again.GetInt("cw", "wf_max_hz", 0)));
        again.Set("cw", "cut_numbers", false);
        again.Save();
    }

    [Fact]
    public void MessageKeyEditorSavesASet()
    {
        var s = new AppSettings();
        using var form = new EntryMacroForm(EntryMacros.Load(), s);
        form.Show();
        Field<ListBox>(form, "_list").SelectedIndex = 2;
        Field<TextBox>(form, "_txtLabel").Text = "Test";
        Field<TextBox>(form, "_txtBody").Text = "CQ TEST {MYCALL}";
        Press(form, "Save");

        var key = EntryMacros.Load(form.ActiveSet).Keys[2];
        Assert.Equal(("Test", "CQ TEST {MYCALL}"), (key.Label, key.Content));
    }

    [Fact]
    public void SstvTemplateEditorSavesATemplateWithATextLayer()
    {
        string name = "mmtest" + Guid.NewGuid().ToString("N").Substring(0, 6);
        using var form = new SstvEditorForm(new SstvTemplate { Name = name }, SstvModes.ByName("Robot 36"), t => t, (g, w, h) => { });
        form.Show();
        Press(form, "Add text");
        Field<TextBox>(form, "_txtText").Text = "CQ de N0CALL";
        Press(form, "Save");
        form.Close();

        var saved = SstvTemplate.Load(name);
        File.Delete(Path.Combine(SstvTemplate.Folder, name + ".json"));
        Assert.NotNull(saved);
        Assert.Equal("CQ de N0CALL", Assert.Single(saved!.Layers).Text);
    }
}
