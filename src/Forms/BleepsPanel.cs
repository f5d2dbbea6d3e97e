/*
 * The pane keeps its speed, tone and free-spot choice in the bleeps section of AppSettings and
 * reaches its owner only through public callback fields. Typing, the buttons and the chat view's
 * clicks go out as SendRequested, StopRequested, PingRequested, RemoveQueued and the rest. The
 * owner pushes status, progress, the queued lines and decoded entries back in through the Set,
 * AddOwn, HeardBack and Show methods. BleepsAudioMeter is a separate owner-drawn status-strip
 * label for the input level.
 */
using System.Drawing;
using System.Windows.Forms;
using ShackAssistant.Helpers;
using ShackAssistant.Helpers.Audio.Bleeps;

namespace ShackAssistant.Forms;

/// <summary>
/// The Bleeps chat pane of Mode Master: the conversation (ChatView), a line to type in with Send,
/// Stop and Ping, the speed and the transmit tone, and a status line with the send progress. It
/// only shows and asks; the window does the sending through the callbacks. Speed, tone and the
/// free-spot choice are kept in the bleeps settings.
/// </summary>
internal sealed class BleepsPanel : UserControl
{
    private readonly AppSettings _s;
    private readonly ChatView _chat;
    private readonly TextBox _input = new() { Dock = DockStyle.Fill };
    private readonly Button _send = new() { Text = "Send", Width = 64, Dock = DockStyle.Right };
    private readonly Button _stop = new() { Text = "Stop", Width = 56, Dock = DockStyle.Right, Enabled = false };
    private readonly Button _ping = new() { Text = "Ping…", Width = 56, Dock = DockStyle.Right };
    private readonly ComboBox _speed = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 80 };
    /// <summary>
    /// The tone control accepts 200 to 3000 Hz, and every path that writes it clamps to that range
    /// first, because NumericUpDown throws on a value outside Minimum..Maximum.
    /// </summary>
    private readonly NumericUpDown _txHz = new() { Minimum = 200, Maximum = 3000, Increment = 10, Width = 70 };
    private readonly CheckBox _auto = new() { Text = "Free spot", AutoSize = true };
    private readonly Button _find = new() { Text = "Find free", AutoSize = true };
    private readonly Label _status = new() { AutoSize = true, Margin = new Padding(8, 6, 0, 0) };
    private readonly ProgressBar _progress = new() { Width = 120, Height = 14, Margin = new Padding(8, 7, 0, 0), Visible = false };
    private bool _loading;

    public BleepsPanel(AppSettings s)
    {
        _s = s;
        _chat = new ChatView(s) { Dock = DockStyle.Fill };
        _speed.Items.AddRange(BleepsSpeed.All);
        _loading = true;
        // A saved speed name that matches no entry falls back to Normal.
        _speed.SelectedItem = BleepsSpeed.All.FirstOrDefault(x => x.Name == s.Get("bleeps", "speed", "Normal")) ?? BleepsSpeed.Normal;
        // The saved tone is clamped first so that a bad stored value cannot make the control
        // throw.
        _txHz.Value = Math.Clamp(s.GetInt("bleeps", "tx_hz", 1000), 200, 3000);
        _auto.Checked = s.GetBool("bleeps", "auto_spot", false);
        _loading = false;

        // All three parts are docked, and docking starts from the last one added. The input line
        // lands at the very bottom, the option bar sits above it, and the chat fills what is left.
        var line = new Panel { Dock = DockStyle.Bottom, Height = 26 };
        line.Controls.Add(_input);
        line.Controls.Add(_send);
        line.Controls.Add(_stop);
        line.Controls.Add(_ping);
        var bar = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 28, WrapContents = false };
        bar.Controls.Add(new Label { Text = "Speed", AutoSize = true, Margin = new Padding(4, 6, 2, 0) });
        bar.Controls.Add(_speed);
        bar.Controls.Add(new Label { Text = "TX Hz", AutoSize = true, Margin = new Padding(8, 6, 2, 0) });
        bar.Controls.Add(_txHz);
        bar.Controls.Add(_find);
        bar.Controls.Add(_auto);
        bar.Controls.Add(_progress);
        bar.Controls.Add(_status);
        Controls.Add(_chat);
        Controls.Add(bar);
        Controls.Add(line);

        _send.Click += (_, _) => Send();
        // SuppressKeyPress stops the Enter key from reaching the text box, so Enter sends instead.
        _input.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; Send(); } };
        _stop.Click += (_, _) => StopRequested?.Invoke();
        // The button pings with no call; the chat view's per-call ping passes the clicked call.
        _ping.Click += (_, _) => PingRequested?.Invoke(null);
        _find.Click += (_, _) =>
        {
            // No owner, or a null answer, means no free spot was found. A tone that is found goes
            // through SetTxHz, which rounds and clamps it and, through ValueChanged, saves it and
            // raises TxHzChanged.
            if (FreeSpotSource?.Invoke() is double hz) SetTxHz(hz);
            else SetStatus("No free spot found");
        };
        // A speed change is also reported through TxHzChanged, with the current tone, so the owner
        // hears about speed and tone changes through the same callback.
        _speed.SelectedIndexChanged += (_, _) => { if (!_loading) { _s.Set("bleeps", "speed", Speed.Name); _s.Save(); TxHzChanged?.Invoke(TxHz); } };
        _txHz.ValueChanged += (_, _) => { if (!_loading) { _s.Set("bleeps", "tx_hz", (int)_txHz.Value); _s.Save(); TxHzChanged?.Invoke(TxHz); } };
        _auto.CheckedChanged += (_, _) => { if (!_loading) { _s.Set("bleeps", "auto_spot", _auto.Checked); _s.Save(); OptionsChanged?.Invoke(); } };
        // A clicked call is put in front of what is already typed: with "hello" in the box, call X
        // gives "X hello".
        _chat.CallClicked = call => { _input.Text = call + " " + _input.Text; _input.Focus(); };
        _chat.PingCall = call => PingRequested?.Invoke(call);
        // The chat view can move the transmit tone, and that goes through the same rounding and
        // clamp.
        _chat.TxNear = SetTxHz;
        _chat.RemoveWaiting = i => RemoveQueued?.Invoke(i);
    }

    /// <summary>
    /// These are callback fields, not events: each holds at most one handler, and a null one is
    /// skipped.
    /// </summary>
    public Action<string>? SendRequested;
    public Action? StopRequested;
    public Action<int>? RemoveQueued;
    public Action<string?>? PingRequested;
    public Func<double?>? FreeSpotSource;
    public Action<double>? TxHzChanged;
    public Action? OptionsChanged;

    /// <summary>
    /// Falls back to Normal when nothing is selected.
    /// </summary>
    public BleepsSpeed Speed => _speed.SelectedItem as BleepsSpeed ?? BleepsSpeed.Normal;
    /// <summary>The lowest tone of the signal, in Hz.</summary>
    public double TxHz => (double)_txHz.Value;
    /// <summary>Look for a free spot before each send.</summary>
    public bool AutoFreeSpot => _auto.Checked;

    /// <summary>
    /// Rounds to whole Hz and then clamps, so 1234.6 becomes 1235, 150 becomes 200 and 3500 becomes
    /// 3000.
    /// </summary>
    public void SetTxHz(double hz) => _txHz.Value = (decimal)Math.Clamp(Math.Round(hz), 200, 3000);
    public void SetStatus(string text) => _status.Text = text;
    public void SetQueued(IReadOnlyList<string> texts) => _chat.SetWaiting(texts);
    /// <summary>
    /// Stop and the progress bar are live only while sending; when sending ends, the bar is emptied
    /// for the next send.
    /// </summary>
    public void SetSending(bool on)
    {
        _stop.Enabled = on;
        _progress.Visible = on;
        if (!on) _progress.Value = 0;
    }
    /// <summary>
    /// Gives the percentage already played and treats a zero or negative total as 0. For example, 3
    /// s played of 12 gives 25, and an overrun is held at 100.
    /// </summary>
    public void SetProgress(double played, double total) =>
        _progress.Value = total <= 0 ? 0 : (int)Math.Clamp(played / total * 100, 0, 100);
    public long AddOwn(string? call, string text, double hz, string speed) => _chat.AddOwn(call, text, hz, speed);
    public void HeardBack(long id, bool finished, bool complete, double db) => _chat.HeardBack(id, finished, complete, db);
    public Color ColourOf(string? call) => _chat.ColourOf(call);
    /// <summary>Decoded messages, new or grown.</summary>
    public void Show(IReadOnlyList<ChatView.Entry> entries) => _chat.Upsert(entries);

    /// <summary>
    /// Blank input sends nothing and leaves the box untouched. Otherwise the box is cleared and the
    /// owner receives the trimmed text.
    /// </summary>
    private void Send()
    {
        string text = _input.Text.Trim();
        if (text.Length == 0) return;
        _input.Clear();
        SendRequested?.Invoke(text);
    }
}

/// <summary>The input level in Mode Master's status strip while Bleeps listens: a bar from -60 to
/// 0 dB with its figure, or a message when there is no input.</summary>
internal sealed class BleepsAudioMeter : ToolStripStatusLabel
{
    /// <summary>
    /// A null _db draws "--" over an empty bar, while a non-null _message replaces the whole meter
    /// with red text.
    /// </summary>
    private float? _db;
    private string? _message;

    public BleepsAudioMeter() { AutoSize = false; Visible = false; }

    /// <summary>Wide enough for the bar and the widest figure.</summary>
    public static int PreferredWidth(Font font, int barWidth, int pad) =>
        barWidth + pad + TextRenderer.MeasureText("No audio input", font).Width;

    /// <summary>
    /// Repaints only when the message actually changes.
    /// </summary>
    public string? Message { get => _message; set { if (_message == value) return; _message = value; Invalidate(); } }

    /// <summary>The peak since the last tick; null when no audio came.</summary>
    public void Update(float? db) { _db = db; Invalidate(); }

    /// <summary>
    /// The bar gets the width that is left after room for "-99 dB". It is empty at -60 dB or lower
    /// and full at 0 dB, so -15 dB fills (-15+60)/60 = 75 %. The colour is gold up to -20 dB, green
    /// above that up to -3 dB, and red above -3 dB.
    /// </summary>
    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        var r = new Rectangle(Point.Empty, Size);
        if (_message != null) { TextRenderer.DrawText(g, _message, Font, r, Color.Firebrick, TextFormatFlags.VerticalCenter); return; }
        string text = _db is float d ? $"{d:0} dB" : "--";
        int textW = TextRenderer.MeasureText("-99 dB", Font).Width;
        // Math.Max keeps the bar at least 4 pixels wide and high when the label is very small.
        var bar = new Rectangle(2, 4, Math.Max(4, r.Width - textW - 6), Math.Max(4, r.Height - 8));
        g.FillRectangle(SystemBrushes.ControlDark, bar);
        if (_db is float v)
        {
            float f = Math.Clamp((v + 60) / 60f, 0, 1);
            using var b = new SolidBrush(v > -3 ? Color.Red : v > -20 ? Color.LimeGreen : Color.Gold);
            g.FillRectangle(b, bar.X, bar.Y, bar.Width * f, bar.Height);
        }
        TextRenderer.DrawText(g, text, Font, new Rectangle(bar.Right + 2, 0, textW + 2, r.Height), ForeColor, TextFormatFlags.VerticalCenter);
    }
}
