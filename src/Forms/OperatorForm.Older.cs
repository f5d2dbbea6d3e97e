/*
 * Lets the user type or pick an operator callsign, shows which folder under UserFiles it maps to,
 * and closes with OK only once that folder has been made. Each edit of the box runs ShowFolder,
 * which enables the buttons and asks FolderNote for the note text. Open folder and OK both trim
 * the text and call AppSettings.EnsureUser before going on. The caller reads Callsign after the
 * dialog returns OK.
 */
using ShackAssistant.Helpers;

namespace ShackAssistant.Forms;

/// <summary>
/// Switching operators. Each operator has his own folder, so this picks the
/// callsign and makes sure that folder exists.
/// </summary>
internal sealed class OperatorForm : Form
{
    private readonly ComboBox _call;
    private readonly Label _where;
    private readonly Button _ok;
    private readonly Button _open;

    /// <summary>
    /// Stays empty unless Accept succeeded, so it should only be read after an OK result.
    /// </summary>
    public string Callsign { get; private set; } = "";

    public OperatorForm(string current)
    {
        SuspendLayout();
        AutoScaleDimensions = new SizeF(96F, 96F);
        AutoScaleMode = AutoScaleMode.Dpi;
        Text = "Operator";
        Icon = UITheme.AppIcon;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        Font = new Font("Arial", 10F);
        ClientSize = new Size(420, 152);

        Controls.Add(new Label
        {
            Text = "Callsign:",
            Left = 12,
            Top = 15,
            Width = 74,
            Height = 26,
            TextAlign = ContentAlignment.MiddleLeft,
            AutoSize = false
        });
        // Width works out to 420 - 24 - 74 - 6 = 316, so the box runs from 92 to 408 and leaves a
        // 12-pixel right margin like the label's left one.
        _call = new ComboBox
        {
            Left = 92,
            Top = 12,
            Width = ClientSize.Width - 24 - 74 - 6,
            Height = 26,
            DropDownStyle = ComboBoxStyle.DropDown,
            Font = new Font("Arial", 11F, FontStyle.Bold),
            AutoCompleteMode = AutoCompleteMode.SuggestAppend,
            AutoCompleteSource = AutoCompleteSource.ListItems
        };
        // The known users fill the list so that autocomplete from ListItems can suggest them.
        foreach (string k in AppSettings.KnownUsers()) { _call.Items.Add(k); }
        // A null current callsign shows as an empty box.
        _call.Text = (current ?? "").Trim().ToUpperInvariant();
        Controls.Add(_call);

        _where = new Label
        {
            Left = 92,
            Top = 46,
            Width = ClientSize.Width - 24 - 74 - 6,
            Height = 50,
            ForeColor = SystemColors.GrayText,
            AutoSize = false,
            TextAlign = ContentAlignment.TopLeft
        };
        Controls.Add(_where);

        // DialogResult is None so that clicking OK does not close the dialog by itself. Accept
        // sets it only after the folder is made. OK sits at 420 - 12 - 90 - 6 - 90 = 222, just
        // left of Cancel at 318.
        _ok = new Button { Text = "OK", Width = 90, Height = 28, Left = ClientSize.Width - 12 - 90 - 6 - 90, Top = ClientSize.Height - 12 - 28, DialogResult = DialogResult.None };
        _ok.Click += (_, _) => Accept();
        Controls.Add(_ok);
        var cancel = new Button { Text = "Cancel", Width = 90, Height = 28, Left = ClientSize.Width - 12 - 90, Top = ClientSize.Height - 12 - 28, DialogResult = DialogResult.Cancel };
        Controls.Add(cancel);
        _open = new Button { Text = "Open folder", Width = 110, Height = 28, Left = 12, Top = ClientSize.Height - 12 - 28 };
        _open.Click += (_, _) => OpenFolder();
        Controls.Add(_open);

        // Enter goes through Accept, and Escape closes with Cancel.
        AcceptButton = _ok;
        CancelButton = cancel;

        // The text was set before this handler was attached, so the explicit call below sets the
        // first note and button state.
        _call.TextChanged += (_, _) => ShowFolder();
        ShowFolder();
        ResumeLayout();
    }

    /// <summary>
    /// Says where the operator's things will live, before he commits to it.
    /// </summary>
    private void ShowFolder()
    {
        string call = _call.Text.Trim();
        // A blank or all-space callsign disables both OK and Open folder.
        _ok.Enabled = _open.Enabled = call.Length > 0;
        if (call.Length == 0)
        {
            _where.Text = "";
            return;
        }
        _where.Text = FolderNote(call);
    }

    /// <summary>
    /// Says where an operator's things will live, whether that folder is
    /// already there, and how the callsign is spelled as a folder name.
    /// </summary>
    internal static string FolderNote(string typed)
    {
        typed = (typed ?? "").Trim();
        if (typed.Length == 0)
        {
            return "";
        }
        string name = AppSettings.CleanUser(typed);
        // The existence check uses the folder for the typed text, while the note shows the cleaned
        // name.
        bool there = Directory.Exists(AppSettings.UserFolder(typed));
        // The second line is added only when the cleaned name differs from the typed text by more
        // than letter case.
        return "Folder:  UserFiles\\" + name + (there ? "   (already there)" : "   (will be made)")
            + (name.Equals(typed, StringComparison.OrdinalIgnoreCase)
                ? "" : "\nA callsign is not a folder name, so it is spelled this way.");
    }

    private void OpenFolder()
    {
        string call = _call.Text.Trim();
        if (call.Length == 0) { return; }
        string folder = AppSettings.UserFolder(call);
        // Explorer is started only if EnsureUser reports success and the folder is then really
        // there.
        if (!AppSettings.EnsureUser(call) || !Directory.Exists(folder))
        {
            MessageBox.Show(this, "That operator's folder could not be made:" + Environment.NewLine + Environment.NewLine + folder,
                "Operator", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        // Refreshes the note so it now says the folder is already there.
        ShowFolder();
        System.Diagnostics.Process.Start("explorer.exe", folder);
    }

    private void Accept()
    {
        string call = _call.Text.Trim();
        if (call.Length == 0) { return; }
        // On failure the dialog stays open with Callsign unchanged.
        if (!AppSettings.EnsureUser(call))
        {
            MessageBox.Show(this, "That operator's folder could not be made:"
                    + Environment.NewLine + Environment.NewLine + AppSettings.UserFolder(call)
                    + Environment.NewLine + Environment.NewLine
                    + "Switching anyway would put his recordings and macros nowhere.",
                    "Operator", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        // The stored callsign is upper-cased, while EnsureUser was given the trimmed text as
        // typed.
        Callsign = call.ToUpperInvariant();
        DialogResult = DialogResult.OK;
    }
}
