/*
 * Prints the queued QSOs onto sheets of labels, and lets printing begin at any cell of a sheet
 * that is already partly used. The constructor loads the shared label template and the sheet
 * template from JSON and groups the records into label units once. It then wires the start-cell
 * box and the layout dialog so that both redraw the preview. Page count, preview and the print job
 * all pass the same sheet, units and zero-based start cell to QslSheetPrinter, so what is
 * previewed matches what goes out.
 */
using ShackAssistant.Helpers;
using ShackAssistant.Models;

namespace ShackAssistant.Forms;

/// <summary>Prints the queued QSOs on sheets of labels (an office printer), from any cell of a part-used sheet.</summary>
public sealed class PrintQslSheetForm : QslPrintWindow
{
    private const string SheetFile = "qsl_sheet.json";
    private readonly QslLabelTemplate _label;
    private QslSheetTemplate _sheet;
    private readonly List<QslLabelUnit> _units;
    /// <summary>
    /// The zero-based cell the first label goes into; the "Start at label" box shows it one higher,
    /// so a box value of 3 means cell 2.
    /// </summary>
    private int _startCell;

    public PrintQslSheetForm(List<QsoRecord> records, AppSettings settings) : base(records, settings, "Print QSL label sheets")
    {
        _label = LoadTemplate(PrintQslForm.TemplateFile, QslLabelTemplate.Default11354);
        _sheet = LoadTemplate(SheetFile, () => new QslSheetTemplate());
        // The units are built once from the records; a new sheet layout reuses them and only
        // changes where they land.
        _units = QslLabelPrinter.BuildLabelUnits(records, _label);

        var name = new Label { Location = new Point(10, 24), Size = new Size(310, 40), Text = _sheet.Name };
        // The maximum is kept at least 1 so that a sheet reporting zero cells still leaves the box
        // a valid range.
        var start = new NumericUpDown { Location = new Point(150, 70), Width = 60, Minimum = 1, Maximum = Math.Max(1, QslSheetGeometry.CellCount(_sheet)) };
        var layout = new Button { Text = "Sheet layout…", Location = new Point(10, 104), Width = 130, Height = 26 };
        TemplateFrame.Controls.AddRange([name, new Label { Text = "Start at label", Location = new Point(10, 73), AutoSize = true }, start, layout]);
        start.ValueChanged += (_, _) => { _startCell = (int)start.Value - 1; ShowPage(); };
        layout.Click += (_, _) =>
        {
            using var form = new SheetLayoutForm(_sheet, PrinterName, Settings);
            if (form.ShowDialog(this) != DialogResult.OK) return;
            // The sheet is replaced and saved only when the dialog ends with OK; the name, the
            // start-box maximum and the preview are then refreshed from it.
            _sheet = form.Result;
            SaveTemplate(SheetFile, _sheet);
            name.Text = _sheet.Name;
            start.Maximum = Math.Max(1, QslSheetGeometry.CellCount(_sheet));
            ShowPage();
        };
    }

    public override int PageCount => QslSheetPrinter.PageCount(_sheet, _units.Count, _startCell);
    public override Bitmap RenderPage(int page) => QslSheetPrinter.RenderPreview(_sheet, _label, _units, Settings, page, 100, _startCell);
    protected override string PaperName => _sheet.PaperName;
    protected override string PaperSource => _sheet.PaperSource;

    protected override List<QsoRecord> Print(string printer, int page)
    {
        QslSheetPrinter.Print(_sheet, _label, _units, Settings, printer, _startCell);
        // Every QSO of every unit is returned, so the queue counts the whole set as printed.
        return _units.SelectMany(u => u.Qsos).ToList();
    }
}
