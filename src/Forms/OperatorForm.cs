using ShackAssistant.Helpers;

namespace ShackAssistant.Forms;

/// <summary>
/// Puts the operator's callsign in by hand. The names already in use are
/// offered, so an existing operator's folder is picked up rather than a new
/// one being started.
/// </summary>
internal sealed class OperatorForm : Form
{
  private readonly ComboBox _call;
  private readonly Label _where;
  private readonly Button _ok, _open;

  public string Callsign { get; private set; } = "";

  public OperatorForm(string current)
  {
    SuspendLayout();
    AutoScaleDimensions = new SizeF(96F, 96F);
    AutoScaleMode = AutoScaleMode.Dpi;
    Text            = "Operator";
    Icon            = UITheme.AppIcon;
    FormBorderStyle = FormBorderStyle.FixedDialog;
    MaximizeBox = MinimizeBox = ShowInTaskbar = false;
    StartPosition   = FormStartPosition.CenterParent;
    Font            = new Font("Arial", 10F);
    ClientSize      = new Size(480, 152);

    Controls.Add(new Label
    {
      Text = "Operator Callsign:", Left = 12, Top = 15,
      Width = 136, Height = 26, TextAlign = ContentAlignment.MiddleRight, AutoSize = false,
    });
    // The box starts at 154 (12 margin + 136 label + 6 gap) and is 480 - 24 - 136 - 6 = 314 wide,
    // so it ends 12 from the right edge.
    _call = new ComboBox
    {
      Left = 154, Top = 12, Width = ClientSize.Width - 24 - 136 - 6, Height = 26,
      DropDownStyle = ComboBoxStyle.DropDown,
      Font = new Font("Arial", 11F, FontStyle.Bold),
      AutoCompleteMode = AutoCompleteMode.SuggestAppend, AutoCompleteSource = AutoCompleteSource.ListItems,
    };
    foreach (string u in AppSettings.KnownUsers())
    {
      _call.Items.Add(u);
    }
    // A null current callsign shows as an empty box. That leaves OK and Open folder disabled.
    _call.Text = (current ?? "").Trim().ToUpperInvariant();
    Controls.Add(_call);

    _where = new Label
    {
      Left = 154, Top = 46, Width = ClientSize.Width - 24 - 136 - 6, Height = 50,
      ForeColor = SystemColors.GrayText, AutoSize = false, TextAlign = ContentAlignment.TopLeft,
    };
    Controls.Add(_where);

    // OK does not close the dialog by itself, so Accept can refuse a bad callsign and keep the
    // dialog open. Only Accept sets DialogResult to OK. With a 480 x 152 client area, this places
    // OK at left 282 and top 112, just left of Cancel.
    _ok = new Button { Text = "OK", Width = 90, Height = 28, Left = ClientSize.Width - 12 - 90 - 6 - 90, Top = ClientSize.Height - 12 - 28, DialogResult = DialogResult.None };
    _ok.Click += (_, _) => Accept();
    Controls.Add(_ok);

    Button cancel = new() { Text = "Cancel", Width = 90, Height = 28, Left = ClientSize.Width - 12 - 90, Top = ClientSize.Height - 12 - 28, DialogResult = DialogResult.Cancel };
    Controls.Add(cancel);

    _open = new Button { Text = "Open folder", Width = 110, Height = 28, Left = 12, Top = ClientSize.Height - 12 - 28 };
    _open.Click += (_, _) => OpenFolder();
    Controls.Add(_open);

    // Enter goes through Accept, so it runs the same callsign and folder checks as clicking OK.
    AcceptButton = _ok;
    CancelButton = cancel;

    // This is hooked only after the buttons exist, because ShowFolder sets their Enabled state.
    // The direct call covers the text already put in the box.
    _call.TextChanged += (_, _) => ShowFolder();
    ShowFolder();

    ResumeLayout();
  }

  /// <summary>Shows what folder the typed callsign will use, and enables the
  /// buttons only while something is typed.</summary>
  private void ShowFolder()
  {
    string typed = _call.Text.Trim();
    _ok.Enabled = _open.Enabled = typed.Length > 0;
    if (typed.Length == 0)
    {
      _where.Text = "";
      return;
    }

    _where.Text = FolderNote(typed);
  }

  /// <summary>The lines under the box while a callsign is typed: the folder it
  /// maps to, whether that folder exists, and a note when the callsign had to
  /// be rewritten to make a folder name.</summary>
  internal static string FolderNote(string typed)
  {
    typed = (typed ?? "").Trim();
    if (typed.Length == 0)
    {
      return "";
    }

    string clean = AppSettings.CleanUser(typed);
    bool exists = Directory.Exists(AppSettings.UserFolder(typed));
    // The comparison ignores case, so a callsign that differs from its folder name only in case
    // gets no rewrite note.
    return "Folder:  UserFiles\\" + clean + (exists ? "   (already there)" : "   (will be made)")
      + (clean.Equals(typed, StringComparison.OrdinalIgnoreCase)
        ? ""
        : "\nA callsign is not a folder name, so it is spelled this way.");
  }

  private void OpenFolder()
  {
    string typed = _call.Text.Trim();
    if (typed.Length == 0)
    {
      return;
    }

    string folder = AppSettings.UserFolder(typed);
    // Explorer is started only when the helper reports success and the folder is actually on disk.
    if (!AppSettings.EnsureUser(typed) || !Directory.Exists(folder))
    {
      MessageBox.Show(this, "That operator's folder could not be made:"
        + Environment.NewLine + Environment.NewLine + folder,
        "Operator", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
      return;
    }

    // Refreshes the note, so "(will be made)" now reads "(already there)".
    ShowFolder();
    MainForm.OpenFolder(folder);
  }

  private void Accept()
  {
    string typed = _call.Text.Trim();
    if (typed.Length == 0)
    {
      return;
    }

    // The same callsign check the rest of the program applies to an operator.
    string problem = QsoFormat.Problem(QsoFormat.Kind.Operator, "Operator Callsign", typed);
    if (problem != null)
    {
      MessageBox.Show(this, problem, "Operator", MessageBoxButtons.OK, MessageBoxIcon.Warning);
      _call.Focus(); _call.SelectAll();
      return;
    }

    // The folder is made before switching, so the first QSO never finds it
    // missing. If it cannot be made, the operator is not switched at all.
    if (!AppSettings.EnsureUser(typed))
    {
      MessageBox.Show(this, "That operator's folder could not be made:"
        + Environment.NewLine + Environment.NewLine + AppSettings.UserFolder(typed)
        + Environment.NewLine + Environment.NewLine
        + "Switching anyway would put his recordings and macros nowhere.",
        "Operator", MessageBoxButtons.OK, MessageBoxIcon.Warning);
      return;
    }

    // The callsign is passed on upper-cased, whatever case was typed.
    Callsign = typed.ToUpperInvariant();
    DialogResult = DialogResult.OK;
  }
}
