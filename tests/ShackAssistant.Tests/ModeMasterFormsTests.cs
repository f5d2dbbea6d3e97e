/*
 * Opens each of Mode Master's editor forms directly and sets private controls found by reflection.
 * It presses buttons by their caption, then loads what the form persisted through a fresh store
 * and checks it. The recorder test also points capture at a generated WAV through SHACK_WAVE_IN
 * and answers a modal save dialog from a timer.
 */
using System.Diagnostics;
using System.Reflection;
using System.Windows.Forms;
using ShackAssistant.Forms;
using ShackAssistant.Helpers;
using ShackAssistant.Helpers.Audio;
using ShackAssistant.Helpers.Audio.Sstv;

namespace ShackAssistant.Tests;

/// <summary>Mode Master's editors: what each saves.</summary>
public class ModeMasterFormsTests
{
    /// <summary>
    /// Reads a private instance field declared on the object's own runtime type; a missing name
    /// throws instead of giving a default, so a renamed field fails at once.
    /// </summary>
    private static T Field<T>(object o, string name) =>
        (T)o.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(o)!;

    /// <summary>
    /// Clicks the first button anywhere under root whose caption matches exactly; First throws when
    /// none does.
    /// </summary>
    private static void Press(Control root, string text) =>
        All(root).OfType<Button>().First(b => b.Text == text).PerformClick();

    /// <summary>
    /// Walks the whole control tree depth-first, yielding each child before its own descendants.
    /// </summary>
    private static IEnumerable<Control> All(Control c) => c.Controls.Cast<Control>().SelectMany(x => All(x).Prepend(x));

    [Fact]
    public void CwSettingsSaveAndATooNarrowWaterfallGoesBackToTheDefault()
    {
        var s = new AppSettings();
        using var form = new CwSettingsForm(s, CwColours.Load(s));
        form.Show();
        Field<CheckBox>(form, "_cutNumbers").Checked = true;
        Field<NumericUpDown>(form, "_wfMin").Value = 1000;
        // A 1000 to 1150 Hz span is refused on Apply, so both ends come back as 100 and 3000
        // instead of the typed values.
        Field<NumericUpDown>(form, "_wfMax").Value = 1150;
        Press(form, "Apply");
        form.Close();

        // A fresh AppSettings reads what Apply persisted, not the form's in-memory copy.
        var again = new AppSettings();
        Assert.True(again.GetBool("cw", "cut_numbers"));
        Assert.Equal((100, 3000), (again.GetInt("cw", "wf_min_hz", 0), again.GetInt("cw", "wf_max_hz", 0)));
        // Puts cut_numbers back to false and saves, so later runs start with the box unticked.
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

        // Reloads the set the editor was left on, so the check sees the stored keys and not the
        // form's list.
        var key = EntryMacros.Load(form.ActiveSet).Keys[2];
        Assert.Equal(("Test", "CQ TEST {MYCALL}"), (key.Label, key.Content));
    }

    [Fact]
    public void SstvTemplateEditorSavesATemplateWithATextLayer()
    {
        // Six characters of a new Guid keep the template name unique on every run.
        string name = "mmtest" + Guid.NewGuid().ToString("N").Substring(0, 6);
        using var form = new SstvEditorForm(new SstvTemplate { Name = name }, SstvModes.ByName("Robot 36"), t => t, (g, w, h) => { });
        form.Show();
        Press(form, "Add text");
        Field<TextBox>(form, "_txtText").Text = "CQ de N0CALL";
        Press(form, "Save");
        form.Close();

        var saved = SstvTemplate.Load(name);
        // The JSON is deleted before the asserts, so it goes even when they fail.
        File.Delete(Path.Combine(SstvTemplate.Folder, name + ".json"));
        Assert.NotNull(saved);
        Assert.Equal("CQ de N0CALL", Assert.Single(saved!.Layers).Text);
    }

    [Fact]
    public void VoiceRecorderRecordsTrimsAndSavesAWav()
    {
        // Half a second of silence, a second of tone, then silence: the trim keeps about the tone.
        var input = new short[48000 * 5];
        // At 48000 samples a second, indexes 24000 to 71999 are 0.5 s to 1.5 s: a 600 Hz tone at
        // 12000 of 32767.
        for (int i = 24000; i < 72000; i++) input[i] = (short)(12000 * Math.Sin(i * 2 * Math.PI * 600 / 48000));
        string inPath = Path.Combine(Path.GetTempPath(), $"mm-mic-{Guid.NewGuid():N}.wav");
        WavFile.Write(inPath, input.Select(v => v / 32768f).ToArray(), 48000);
        string outPath = Path.Combine(Path.GetTempPath(), $"mm-voice-{Guid.NewGuid():N}.wav");
        // While this names the WAV, the recorder captures from it; finally clears it because
        // environment variables are process-wide.
        Environment.SetEnvironmentVariable("SHACK_WAVE_IN", inPath);
        var s = new AppSettings();
        using var form = new VoiceRecorderForm(s);
        try
        {
            form.Show();
            Press(form, "Record");
            var clock = Stopwatch.StartNew();
            while (clock.ElapsedMilliseconds < 2500) { Application.DoEvents(); Thread.Sleep(10); }
            Press(form, "Stop");
            // The save dialog is modal: a timer types the name and presses Save.
            var answer = new System.Windows.Forms.Timer { Interval = 100 };
            answer.Tick += (_, _) =>
            {
                if (Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != form && All(f).OfType<ComboBox>().Any()) is not { } dlg) return;
                answer.Stop();
                All(dlg).OfType<ComboBox>().First(c => c.DropDownStyle == ComboBoxStyle.DropDown).Text = outPath;
                All(dlg).OfType<Button>().First(b => b.Text.Replace("&", "") == "Save").PerformClick();
            };
            answer.Start();
            // Blocks inside the modal dialog; the timer's ticks run in that dialog's message loop.
            Press(form, "Save...");
            answer.Dispose();
            form.Close();
        }
        finally { Environment.SetEnvironmentVariable("SHACK_WAVE_IN", null); File.Delete(inPath); }

        Assert.Equal(outPath, form.Saved);
        var (saved, rate) = WavFile.Read(outPath);
        File.Delete(outPath);
        // Between 0.9 and 1.6 seconds must remain, close to the one-second tone, so the silence on
        // either side was cut.
        Assert.InRange(saved.Length / (double)rate, 0.9, 1.6);
    }
}
