using ShackAssistant.Helpers;

namespace ShackAssistant.Forms;

/// <summary>
/// The window shown while the main window is built: the program's name and one line that
/// says what the start is doing. Begin shows it at once; End closes it and may be called twice.
/// </summary>
internal sealed class SplashForm : Form
{
    private static SplashForm? _current;
    private readonly Label _doing;

    private SplashForm()
    {
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterScreen;
        ShowInTaskbar = false;
        TopMost = true;
        Size = new Size(420, 150);
        BackColor = AppTheme.Pick(Color.White, Color.FromArgb(32, 32, 32));
        var title = new Label
        {
            Text = Branding.AppName, Dock = DockStyle.Top, Height = 90,
            TextAlign = ContentAlignment.MiddleCenter, Font = new Font("Arial", 22, FontStyle.Bold),
            ForeColor = AppTheme.Pick(Color.Navy, Color.White)
        };
        _doing = new Label
        {
            Text = "Starting…", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter,
            Font = new Font("Arial", 9), ForeColor = AppTheme.Pick(Color.DimGray, Color.Silver)
        };
        Controls.Add(_doing);
        Controls.Add(title);
    }

    public static void Begin(AppSettings settings)
    {
        if (_current != null || !settings.ShowSplash) return;
        _current = new SplashForm();
        _current.Show();
        Application.DoEvents();
        _current.Refresh();
    }

    public static void Say(string text)
    {
        if (_current is not { IsDisposed: false } splash) return;
        splash._doing.Text = text;
        splash._doing.Refresh();
    }

    public static void End()
    {
        var splash = _current;
        _current = null;
        if (splash is { IsDisposed: false })
        {
            splash.Close();
            splash.Dispose();
        }
    }
}
