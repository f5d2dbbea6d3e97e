/*
 * Base window shared by the label, label-sheet and card print screens. The constructor builds a
 * Print tab (printer, page, and the mark-sent options) beside a Template tab that subclasses fill
 * through TemplateFrame. It hooks printer changes, page changes and Load to ShowPage. Subclasses
 * supply the page count, page rendering, paper name and source, and the job itself; ShowPage and
 * PrintNow call these and never reach the printer directly. After printing, the caller reads
 * Printed, PrintedRecords and the mark-sent properties. Templates are kept as indented JSON in the
 * settings folder.
 */
using System.Drawing.Printing;
using Newtonsoft.Json;
using ShackAssistant.Helpers;
using ShackAssistant.Models;

namespace ShackAssistant.Forms;

/// <summary>
/// What the label, label-sheet and card print screens share: the QSOs handed over by the QSL
/// queue, the printer, a page-by-page preview, the Print button with its notice, and the
/// "mark QSL sent" choice the queue reads back afterwards.
/// </summary>
public abstract class QslPrintWindow : Form
{
    protected readonly List<QsoRecord> Records;
    protected readonly AppSettings Settings;
    /// <summary>
    /// This frame is left empty here; subclasses add their template controls to it in their own
    /// constructors.
    /// </summary>
    protected readonly GroupBox TemplateFrame = new() { Size = new Size(330, 250) };
    private readonly ComboBox _cboPrinter = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 200 };
    private readonly NumericUpDown _numPage = new() { Minimum = 1, Maximum = 1, Width = 60 };
    private readonly Label _lblPages = new() { AutoSize = true };
    private readonly PictureBox _preview = new() { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.FromArgb(232, 232, 235) };
    private readonly CheckBox _chkMark = new() { Text = "Mark the QSOs QSL sent", AutoSize = true };
    private readonly TextBox _txtDate = new() { Width = 100 };
    private readonly ComboBox _cboVia = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 110 };

    /// <summary>Did any print job go out?</summary>
    public bool Printed { get; private set; }
    /// <summary>The QSOs on what was printed.</summary>
    public List<QsoRecord> PrintedRecords { get; } = new();
    public bool MarkQslSent => _chkMark.Checked;
    public string QslSentDate => _txtDate.Text.Trim();
    public string QslSentVia => _cboVia.Text;
    public string PrinterName => _cboPrinter.Text;

    protected QslPrintWindow(List<QsoRecord> records, AppSettings settings, string title)
    {
        Records = records;
        Settings = settings;
        Text = UITheme.WindowTitle(title);
        Icon = UITheme.AppIcon;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(900, 560);
        MinimumSize = new Size(760, 460);
        Font = new Font("Arial", 9f);

        var print = new GroupBox { Size = new Size(330, 250) };
        // Row places controls top to bottom and moves y down 32 pixels each time, so rows appear
        // in the order they are added.
        int y = 22;
        void Row(string label, Control c)
        {
            print.Controls.Add(new Label { Text = label, Location = new Point(10, y + 3), AutoSize = true });
            c.Location = new Point(110, y);
            print.Controls.Add(c);
            y += 32;
        }
        // If printer enumeration fails, the list stays empty instead of stopping the window; no
        // printer is then selected and PrinterName is empty.
        try { foreach (string p in PrinterSettings.InstalledPrinters) _cboPrinter.Items.Add(p); } catch { }
        // The system default printer is chosen when it is in the list; otherwise the first
        // installed printer is used.
        _cboPrinter.SelectedItem = new PrinterSettings().PrinterName;
        if (_cboPrinter.SelectedIndex < 0 && _cboPrinter.Items.Count > 0) _cboPrinter.SelectedIndex = 0;
        Row("Printer", _cboPrinter);
        Row("Page", _numPage);
        // y has already moved 32 past the Page row, so y - 29 puts the "of N" label beside the
        // page box.
        _lblPages.Location = new Point(180, y - 29);
        print.Controls.Add(_lblPages);
        _chkMark.Location = new Point(10, y);
        _chkMark.Checked = true;
        print.Controls.Add(_chkMark);
        y += 30;
        _txtDate.Text = DateTime.Now.ToString("yyyy-MM-dd");
        Row("Sent date", _txtDate);
        _cboVia.Items.AddRange(["", "Bureau", "Direct", "Electronic", "Manager"]);
        _cboVia.SelectedItem = "Bureau";
        Row("Sent via", _cboVia);

        var tabs = new TabControl { Dock = DockStyle.Left, Width = 350 };
        var btnPrint = new Button { Text = "Print", Size = new Size(100, 30), BackColor = Color.LimeGreen };
        var btnClose = new Button { Text = "Close", Size = new Size(90, 30), DialogResult = DialogResult.OK };
        var bottom = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 42, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(6) };
        bottom.Controls.AddRange([btnClose, btnPrint]);
        Controls.AddRange([_preview, tabs, bottom]);
        CancelButton = btnClose;
        PrintTabs.FramesFirst(tabs, (print, "Print"), (TemplateFrame, "Template"));

        _cboPrinter.SelectedIndexChanged += (_, _) => ShowPage();
        _numPage.ValueChanged += (_, _) => ShowPage();
        btnPrint.Click += (_, _) => PrintNow();
        // The first preview waits for Load because the base constructor runs before a subclass has
        // set its fields, and PageCount and RenderPage depend on those fields.
        Load += (_, _) => ShowPage();
    }

    /// <summary>How many pages (labels, sheets, cards) the QSOs make.</summary>
    public abstract int PageCount { get; }
    /// <summary>Page <paramref name="page"/> (from 0) as the printer would put it on paper.</summary>
    public abstract Bitmap RenderPage(int page);
    protected abstract string PaperName { get; }
    protected abstract string PaperSource { get; }
    /// <summary>Sends the job; returns the QSOs on what went out.</summary>
    protected abstract List<QsoRecord> Print(string printer, int page);

    /// <summary>
    /// Zero-based page index; the box shows it one higher.
    /// </summary>
    protected int CurrentPage => (int)_numPage.Value - 1;

    /// <summary>Shows the page again after the template or the QSOs on it changed.</summary>
    protected void ShowPage()
    {
        int pages = PageCount;
        // The maximum is kept at least 1 so the box stays valid when there are no pages; the label
        // still reads "of 0".
        _numPage.Maximum = Math.Max(1, pages);
        _lblPages.Text = $"of {pages}";
        // The old bitmap is disposed only after the new one is in place, so the PictureBox never
        // shows a disposed image.
        var old = _preview.Image;
        try { _preview.Image = pages == 0 ? null : RenderPage(CurrentPage); }
        catch (Exception ex) { _preview.Image = null; AppLogger.App.Exception("QSL print preview", ex); }
        old?.Dispose();
    }

    private void PrintNow()
    {
        // Nothing is printed when there are no pages or the notice is declined; the notice counts
        // all handed-over records, not only the current page.
        if (PageCount == 0 || !PrintNotice.Confirm(this, Text, $"{Records.Count} QSO(s) are about to be printed.",
                PrinterName, PaperName, PaperSource, "Check that the right paper is in the printer."))
            return;
        try
        {
            var done = Print(PrinterName, CurrentPage);
            // OR-ing keeps Printed true once any job has sent something, even if a later job
            // returns no QSOs.
            Printed |= done.Count > 0;
            // The Contains check keeps PrintedRecords free of duplicates when the same QSOs are
            // printed more than once.
            foreach (var r in done) if (!PrintedRecords.Contains(r)) PrintedRecords.Add(r);
        }
        catch (Exception ex)
        {
            AppLogger.App.Exception("QSL print", ex);
            MessageBox.Show(this, ex.Message, "Printing failed", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>A template kept as JSON in the settings folder, or <paramref name="fallback"/>.</summary>
    protected static T LoadTemplate<T>(string file, Func<T> fallback)
    {
        try
        {
            var path = Path.Combine(AppSettings.SettingsFolder, file);
            // A missing file, or JSON that deserializes to null, falls through to the fallback; a
            // file that can't be read or parsed is logged and also falls back.
            if (File.Exists(path) && JsonConvert.DeserializeObject<T>(File.ReadAllText(path)) is { } t) return t;
        }
        catch (Exception ex) { AppLogger.App.Exception("QSL template " + file, ex); }
        return fallback();
    }

    protected static void SaveTemplate(string file, object template)
    {
        // The folder is created first so the first save works; write errors are not caught here
        // and reach the caller.
        Directory.CreateDirectory(AppSettings.SettingsFolder);
        File.WriteAllText(Path.Combine(AppSettings.SettingsFolder, file), JsonConvert.SerializeObject(template, Formatting.Indented));
    }
}
