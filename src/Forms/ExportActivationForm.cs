/*
 * Shows a checklist of the log's activations, computed once from the records passed in, with each
 * row tagged by its activation and ticked at the start only when that activation is valid. Export
 * walks the ticked rows, collects each activation's QSOs from the kept record list, and picks a
 * callsign. It writes one ADIF file per activation into the folder that ExportFolders.Ensure
 * returns and puts the result text in the status label.
 */
using ShackAssistant.Helpers;
using ShackAssistant.Models;

namespace ShackAssistant.Forms;

/// <summary>Lists the log's activations (POTA, WWFF, SOTA: one per reference and day) and writes
/// the ticked ones, each to its own ADIF file named the way its program asks, in the activations
/// export folder.</summary>
public sealed class ExportActivationForm : Form
{
    private readonly IReadOnlyList<QsoRecord> _records;
    private readonly AppSettings _settings;
    private readonly ListView _list;
    private readonly Label _status;
    private readonly List<MyRefs.Activation> _activations;

    public ExportActivationForm(IReadOnlyList<QsoRecord> records, AppSettings settings)
    {
        _records = records;
        _settings = settings;
        // The activation list is built once here, so rows reflect the records as they were when
        // the form opened.
        _activations = MyRefs.Activations(records.ToList());

        AutoScaleDimensions = new SizeF(96f, 96f);
        AutoScaleMode = AutoScaleMode.Dpi;
        Text = "Export Activation";
        Icon = UITheme.AppIcon;
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = false;
        ClientSize = new Size(560, 360);
        Font = new Font("Arial", 9F);

        _list = new ListView { View = View.Details, CheckBoxes = true, FullRowSelect = true, Dock = DockStyle.Fill };
        _list.Columns.Add("Program", 80);
        _list.Columns.Add("Reference", 120);
        _list.Columns.Add("Date", 100);
        _list.Columns.Add("QSOs", 60);
        _list.Columns.Add("", 160);
        foreach (var a in _activations)
        {
            // The fifth column stays blank for valid activations and otherwise names the program's
            // minimum; such rows start unticked, but the user can still tick and export them.
            var item = new ListViewItem(new[] { MyRefs.ProgramName(a.Program), a.Reference, a.Date, a.Qsos.ToString(),
                a.Valid ? "" : $"fewer than {MyRefs.Needed(a.Program)} QSOs" }) { Tag = a, Checked = a.Valid };
            _list.Items.Add(item);
        }

        _status = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft,
            Text = _activations.Count == 0 ? "The log holds no activation: no QSO carries an own POTA, WWFF or SOTA reference." : "" };
        // With no activations there are no rows, so Export is disabled and the status label
        // explains why.
        var export = new Button { Text = "Export", Dock = DockStyle.Right, Width = 90, Enabled = _activations.Count > 0 };
        var close = new Button { Text = "Close", Dock = DockStyle.Right, Width = 90, DialogResult = DialogResult.Cancel };
        export.Click += (_, _) => _status.Text = Export();
        var bottom = new Panel { Dock = DockStyle.Bottom, Height = 34, Padding = new Padding(6) };
        bottom.Controls.AddRange(new Control[] { _status, export, close });
        // The fill list is added before the bottom-docked panel so the panel takes its strip first
        // and the list fills the rest.
        Controls.Add(_list);
        Controls.Add(bottom);
        CancelButton = close;
    }

    /// <summary>Writes each ticked activation; returns what was written, for the status line.</summary>
    internal string Export()
    {
        // The folder is ensured before the loop, even when nothing is ticked.
        string folder = ExportFolders.Ensure(ExportTopic.Activations);
        int files = 0;
        foreach (ListViewItem item in _list.CheckedItems)
        {
            var a = (MyRefs.Activation)item.Tag!;
            var rows = MyRefs.RecordsOf(_records, a);
            // The callsign is the first non-blank trimmed MyCallsign among the activation's QSOs,
            // else the configured station callsign; rows with "" and " DL1ABC " give "DL1ABC".
            string call = rows.Select(r => r.MyCallsign.Trim()).FirstOrDefault(c => c.Length > 0) ?? _settings.StationCallsign;
            // File names come from MyRefs.FileName, so two ticked activations mapping to the same
            // name overwrite each other, and a write exception leaves the click handler uncaught.
            File.WriteAllText(Path.Combine(folder, MyRefs.FileName(a, call)), AdifHelper.Export(rows, call));
            files++;
        }
        return files == 0 ? "Nothing ticked." : $"{files} file(s) written to {folder}";
    }
}
