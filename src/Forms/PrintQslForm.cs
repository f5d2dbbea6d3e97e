/*
 * Loads the label template from its JSON file, falling back to a default, and keeps a deep copy as
 * the saved state. Each editor change updates the template, marks Save dirty only while it differs
 * from that copy, and rebuilds the label units for the preview. Print sends every unit in one call
 * and returns their QSOs.
 */
using ShackAssistant.Helpers;
using ShackAssistant.Models;

namespace ShackAssistant.Forms;

/// <summary>Prints the queued QSOs on single labels (a label printer's roll): one label a call and QSL route.</summary>
public sealed class PrintQslForm : QslPrintWindow
{
    internal const string TemplateFile = "qsl_label.json";
    private QslLabelTemplate _template;
    private QslLabelTemplate _stored;
    private List<QslLabelUnit> _units = new();

    public PrintQslForm(List<QsoRecord> records, AppSettings settings) : base(records, settings, "Print QSL labels")
    {
        _template = LoadTemplate(TemplateFile, QslLabelTemplate.Default11354);
        // A JSON round trip gives a separate copy, so edits to _template never reach _stored.
        _stored = Clone(_template);
        BuildTemplateFrame();
        Rebuild();
    }

    private static QslLabelTemplate Clone(QslLabelTemplate t) =>
        Newtonsoft.Json.JsonConvert.DeserializeObject<QslLabelTemplate>(Newtonsoft.Json.JsonConvert.SerializeObject(t))!;

    private void BuildTemplateFrame()
    {
        // Clamped because NumericUpDown throws when Value is outside 1..20; e.g. a stored 0 shows
        // as 1, while the template keeps 0 until the user edits.
        var rows = new NumericUpDown { Location = new Point(150, 24), Width = 60, Minimum = 1, Maximum = 20, Value = Math.Max(1, Math.Min(20, _template.MaxRowsPerLabel)) };
        var border = new ComboBox { Location = new Point(150, 56), Width = 120, DropDownStyle = ComboBoxStyle.DropDownList };
        border.Items.AddRange(Enum.GetNames(typeof(QslTableBorder)));
        // GetNames lists names in value order, so the index equals the value when the enum runs
        // from 0 without gaps.
        border.SelectedIndex = (int)_template.TableBorder;
        var rotate = new CheckBox { Text = "Rotate 90°", Location = new Point(10, 88), AutoSize = true, Checked = _template.Rotate90 };
        // DropDown allows a paper name the printer does not list; Text is set before the items are
        // added.
        var paper = new ComboBox { Location = new Point(150, 118), Width = 170, DropDownStyle = ComboBoxStyle.DropDown, Text = _template.PaperName };
        paper.Items.AddRange(QslLabelPrinter.PaperNames(PrinterName).ToArray<object>());
        var props = new Button { Text = "Printer properties…", Location = new Point(10, 152), Width = 150, Height = 26 };
        var save = PrintTabs.SaveButton();
        save.Location = new Point(10, 190);
        TemplateFrame.Controls.AddRange([
            new Label { Text = "QSOs per label", Location = new Point(10, 27), AutoSize = true }, rows,
            new Label { Text = "Table lines", Location = new Point(10, 59), AutoSize = true }, border,
            rotate, new Label { Text = "Paper", Location = new Point(10, 121), AutoSize = true }, paper, props, save]);
        // Applies the edit, then sets the dirty mark from a full comparison, so undoing an edit
        // clears the mark again.
        void Changed(Action edit) { edit(); PrintTabs.ShowDirty(save, PrintTabs.Differs(_template, _stored)); Rebuild(); }
        rows.ValueChanged += (_, _) => Changed(() => _template.MaxRowsPerLabel = (int)rows.Value);
        border.SelectedIndexChanged += (_, _) => Changed(() => _template.TableBorder = (QslTableBorder)border.SelectedIndex);
        rotate.CheckedChanged += (_, _) => Changed(() => _template.Rotate90 = rotate.Checked);
        paper.TextChanged += (_, _) => Changed(() => _template.PaperName = paper.Text);
        props.Click += (_, _) =>
        {
            // A null result leaves the template untouched; a new device mode is stored with the
            // printer it belongs to.
            if (PrinterProperties.Show(Handle, PrinterName, _template.DevModeBase64) is { } devMode)
                Changed(() => { _template.DevModeBase64 = devMode; _template.DevModePrinter = PrinterName; });
        };
        save.Click += (_, _) =>
        {
            SaveTemplate(TemplateFile, _template);
            // Copied again after saving so later comparisons are against what was written.
            _stored = Clone(_template);
            PrintTabs.ShowDirty(save, false);
        };
    }

    private void Rebuild()
    {
        _units = QslLabelPrinter.BuildLabelUnits(Records, _template);
        ShowPage();
    }

    public override int PageCount => _units.Count;
    public override Bitmap RenderPage(int page) => QslLabelPrinter.RenderPreview(_template, _units[page], Settings, PrinterName, 300, showMargins: true);
    protected override string PaperName => _template.PaperName;
    protected override string PaperSource => _template.PaperSource;

    /// <summary>
    /// The page is not used: all units are printed together.
    /// </summary>
    protected override List<QsoRecord> Print(string printer, int page)
    {
        QslLabelPrinter.Print(_units, _template, Settings, printer);
        return _units.SelectMany(u => u.Qsos).ToList();
    }
}
