/*
 * Settings page for the server that SSTV pictures are uploaded to. The constructor reads the
 * stored values through SstvUploadConfig.Read and the auto-upload flags through SstvUpload, fills
 * the controls, and ties the port to the protocol's default port. Store writes every control back
 * into the SstvUploadConfig.Section of the settings under fixed keys. It does not save; the owning
 * form does that after calling Store, and until then nothing is written.
 */
using System.Drawing;
using System.Windows.Forms;
using ShackAssistant.Helpers;
using ShackAssistant.Helpers.Audio.Sstv;

namespace ShackAssistant.Forms;

/// <summary>The Upload tab of the SSTV settings: the FTP, FTPS or SFTP server pictures go to, the
/// folders for received and sent ones, and whether they go up by themselves. Store writes the
/// values into the sstv_upload section; the form saves.</summary>
public sealed class SstvUploadPage : UserControl
{
    private readonly AppSettings _s;
    private readonly ComboBox _protocol = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 80 };
    private readonly TextBox _host = new() { Width = 220 }, _user = new() { Width = 160 },
        _password = new() { Width = 160, UseSystemPasswordChar = true },
        _folderRx = new() { Width = 220 }, _folderTx = new() { Width = 220 };
    private readonly NumericUpDown _port = new() { Minimum = 1, Maximum = 65535, Width = 70 },
        _keep = new() { Minimum = 0, Maximum = SstvUploadConfig.MaxKeep, Width = 70 };
    private readonly CheckBox _latest = new() { Text = "Also keep a copy named latest_…", AutoSize = true },
        _info = new() { Text = "Upload the picture's info file too", AutoSize = true },
        _autoRx = new() { Text = "Upload received pictures by themselves", AutoSize = true },
        _autoTx = new() { Text = "Upload sent pictures by themselves", AutoSize = true };

    public SstvUploadPage(AppSettings s)
    {
        _s = s;
        AutoSize = true;
        var c = SstvUploadConfig.Read(s);
        _protocol.Items.AddRange(SstvUploadConfig.Protocols);
        // A stored protocol that isn't in the list leaves nothing selected; Store then writes
        // "SFTP".
        _protocol.SelectedItem = c.Protocol;
        // The port is clamped because NumericUpDown.Value throws outside 1..65535.
        _host.Text = c.Host; _port.Value = Math.Clamp(c.Port, 1, 65535); _user.Text = c.User; _password.Text = c.Password;
        _folderRx.Text = c.FolderRx; _folderTx.Text = c.FolderTx; _latest.Checked = c.Latest;
        _keep.Value = c.KeepMax; _info.Checked = c.Info;
        _autoRx.Checked = SstvUpload.AutoRx(s); _autoTx.Checked = SstvUpload.AutoTx(s);
        // A new protocol brings its own port when the port was the old protocol's default.
        string was = c.Protocol;
        _protocol.SelectedIndexChanged += (_, _) =>
        {
            // A missing selection counts as SFTP, the same fallback Store uses.
            string now = _protocol.SelectedItem as string ?? "SFTP";
            if ((int)_port.Value == SstvUploadConfig.DefaultPort(was)) _port.Value = SstvUploadConfig.DefaultPort(now);
            was = now;
        };

        var t = new TableLayoutPanel { AutoSize = true, ColumnCount = 2 };
        void Row(string label, Control ctl) { t.Controls.Add(new Label { Text = label, AutoSize = true, Margin = new Padding(3, 7, 3, 0) }); t.Controls.Add(ctl); }
        Row("Protocol", _protocol); Row("Server", _host); Row("Port", _port); Row("User", _user); Row("Password", _password);
        Row("Folder, received", _folderRx); Row("Folder, sent", _folderTx); Row("Keep at most (0 = all)", _keep);
        foreach (var ctl in new Control[] { _latest, _info, _autoRx, _autoTx }) { t.Controls.Add(ctl); t.SetColumnSpan(ctl, 2); }
        Controls.Add(t);
    }

    public void Store()
    {
        const string sec = SstvUploadConfig.Section;
        // Same SFTP fallback as the protocol handler when nothing is selected.
        _s.Set(sec, "protocol", _protocol.SelectedItem as string ?? "SFTP");
        _s.Set(sec, "host", _host.Text.Trim());
        _s.Set(sec, "port", (int)_port.Value);
        _s.Set(sec, "user", _user.Text.Trim());
        // The password is stored as typed; unlike host, user and folders it isn't trimmed, so
        // leading or trailing spaces are kept.
        _s.Set(sec, "password", _password.Text);
        _s.Set(sec, "folder_rx", _folderRx.Text.Trim());
        _s.Set(sec, "folder_tx", _folderTx.Text.Trim());
        _s.Set(sec, "latest", _latest.Checked);
        // 0 stands for keeping all pictures, as the row label says.
        _s.Set(sec, "keep_max", (int)_keep.Value);
        _s.Set(sec, "info", _info.Checked);
        _s.Set(sec, "auto_rx", _autoRx.Checked);
        _s.Set(sec, "auto_tx", _autoTx.Checked);
    }
}
