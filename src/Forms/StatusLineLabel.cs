namespace ShackAssistant.Forms;

/// <summary>
/// The status line of the main window. Every message it shows is also kept, with its time,
/// for the Status messages window.
/// </summary>
internal sealed class StatusLineLabel : ToolStripStatusLabel
{
    private const int Kept = 500;
    private static readonly List<string> _lines = new();

    /// <summary>Raised with each new line, on the thread that set the text.</summary>
    public static event Action<string>? LineAdded;

    public static string[] Lines { get { lock (_lines) return _lines.ToArray(); } }

    public StatusLineLabel()
    {
        Spring = true;
        IsLink = false;
    }

    public override string? Text
    {
        get => base.Text;
        set
        {
            base.Text = value;
            if (string.IsNullOrWhiteSpace(value)) return;
            string line = $"{DateTime.Now:HH:mm:ss}  {value}";
            lock (_lines)
            {
                _lines.Add(line);
                if (_lines.Count > Kept) _lines.RemoveAt(0);
            }
            LineAdded?.Invoke(line);
        }
    }
}

/// <summary>A small coloured tag on the status strip, such as an upload service's state.</summary>
internal sealed class StatusTag : ToolStripStatusLabel
{
    public static readonly Color Idle = Color.FromArgb(200, 200, 200);

    public StatusTag(string text) : base(text)
    {
        BackColor = Idle;
        ForeColor = Color.Black;
        BorderSides = ToolStripStatusLabelBorderSides.All;
        BorderStyle = Border3DStyle.Flat;
        Margin = new Padding(2, 3, 2, 2);
    }
}
