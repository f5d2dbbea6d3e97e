using ShackAssistant.Helpers;
using ShackAssistant.Models;

namespace ShackAssistant.Forms;

/// <summary>
/// The password of a logbook server, asked for before anything connects when neither the
/// settings nor this session hold one. What is typed is kept for this session only
/// (<see cref="NetworkServers.Remember"/>), never written anywhere, until the server refuses it
/// (<see cref="NetworkServers.Refused"/>).
/// </summary>
public static class ServerLogin
{
    /// <summary>Whether opening <paramref name="target"/> would go without a password: none
    /// saved with it, and none typed this session.</summary>
    public static bool NeedsAsking(NetworkTarget? target) => target != null && Known(target).Password.Length == 0;

    /// <summary>The target with its password - the one it carries, the session's, or one asked
    /// for now. Null when the question was cancelled: nothing is to be opened then.</summary>
    public static NetworkTarget? Ensure(IWin32Window? owner, NetworkTarget target)
    {
        var known = Known(target);
        if (known.Password.Length > 0) return known;
        var typed = Ask(owner, known);
        if (typed == null) return null;
        NetworkServers.Remember(known.Host, known.Port, known.User, typed);
        return known with { Password = typed };
    }

    /// <summary>As <see cref="Ensure"/>, for a caller that awaits it.</summary>
    public static Task<NetworkTarget?> EnsureAsync(IWin32Window? owner, NetworkTarget target)
        => Task.FromResult(Ensure(owner, target));

    private static NetworkTarget Known(NetworkTarget t) => t.Password.Length > 0 ? t
        : t with { Password = NetworkServers.PasswordFor(t.Host, t.Port, t.User, "") };

    /// <summary>The password typed, or null when cancelled.</summary>
    private static string? Ask(IWin32Window? owner, NetworkTarget t)
    {
        using var dlg = new Form
        {
            Text = UITheme.WindowTitle("Logbook server password"),
            Icon = UITheme.AppIcon,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false,
            MinimizeBox = false,
            StartPosition = owner == null ? FormStartPosition.CenterScreen : FormStartPosition.CenterParent,
            ClientSize = new Size(360, 110),
            Font = new Font("Arial", 9f)
        };
        var caption = new Label { Text = $"Password for {t.User}@{t.Host}:{t.Port}", Left = 12, Top = 12, Width = 336, Height = 18 };
        var box = new TextBox { Left = 12, Top = 36, Width = 336, UseSystemPasswordChar = true };
        var ok = new Button { Text = "OK", Left = 162, Top = 72, Width = 90, Height = 28, DialogResult = DialogResult.OK };
        var cancel = new Button { Text = "Cancel", Left = 258, Top = 72, Width = 90, Height = 28, DialogResult = DialogResult.Cancel };
        dlg.Controls.AddRange(new Control[] { caption, box, ok, cancel });
        dlg.AcceptButton = ok;
        dlg.CancelButton = cancel;
        UITheme.Apply(dlg);
        return dlg.ShowDialog(owner) == DialogResult.OK ? box.Text : null;
    }
}
