namespace ShackAssistant.Forms;

using System.Diagnostics;
using ShackAssistant.Helpers;
using ShackAssistant.Models;

/// <summary>
/// The QRZ XML answer for a callsign: its photo, card and all, with every field beneath it so nothing
/// the lookup returned is out of reach. Nothing is filled in - this is read, not typed.
/// </summary>
public class QrzLookupForm : Form
{
    static readonly string[] HeadFields = { "call", "name_fmt", "land", "grid", "cqzone", "ituzone" };
    /// <summary>
    /// Keys here never get a row, whatever case QRZ sends them in.
    /// </summary>
    static readonly string[] Hidden = { "image", "imageinfo" };     // the photo gets its own box at the side

    readonly QrzInfo _info;
    private PictureBox _photo;
    private Panel _head;
    private Panel _rest;
    /// <summary>
    /// Each row holds a function for its width, so the value is read again at every layout and
    /// follows resizes.
    /// </summary>
    readonly List<(Control Host, Label L, TextBox T, Func<int> Width)> _rows = new();

    public QrzLookupForm(QrzInfo info)
    {
        _info = info;
        BuildUi();
        Fill();
        _ = LoadPhotoAsync();
    }

    /// <summary>A logical (96 DPI) pixel count scaled to this form's DPI.</summary>
    int u(int px) => (int)(DeviceDpi / 96f * px);

    void BuildUi()
    {

        SuspendLayout();
        AutoScaleDimensions = new SizeF(96F, 96F);
        AutoScaleMode       = AutoScaleMode.Dpi;
        Text = "QRZ lookup - " + _info.Call;
        Icon = UITheme.AppIcon;
        StartPosition   = FormStartPosition.CenterParent;
        ClientSize      = new Size(600, 560);
        MinimumSize     = new Size(480, 360);
        Font            = new Font("Arial", 9);
        ShowInTaskbar   = false;

        // ---------------------------------------------------------------- buttons --
        var bar = new Panel { Dock = DockStyle.Bottom, Height = 44 };
        var open  = new Button { Text = "Open QRZ page", Width = 130, Height = 28, Top = 8, Left = 10 };
        var close = new Button { Text = "Close", Width = 90, Height = 28, Top = 8 };
        close.Click += (_, _) => Close();
        open.Click  += (_, _) => OpenPage();
        bar.Controls.AddRange(new Control[] { open, close });
        // Keeps Close pinned 10 logical pixels from the right edge as the bar resizes.
        bar.Resize  += (_, _) => close.Left = bar.ClientSize.Width - close.Width - bar.LogicalToDeviceUnits(10);
        CancelButton = close;

        // ----------------------------------------------------------- head: photo + the card's own fields --
        _photo = new PictureBox
        {
            Size     = new Size(176, 118),
            SizeMode = PictureBoxSizeMode.Zoom,            // letterboxes rather than stretching someone's face
            BorderStyle = BorderStyle.FixedSingle,
            BackColor = Color.White
        };

        _head = new Panel { Dock = DockStyle.Top, Height = 172, Padding = new Padding(10, 8, 10, 4) };
        _head.Controls.Add(_photo);
        // Pins the photo to the right; the left edge never goes below 0 on a narrow head.
        _head.Resize += (_, _) => _photo.Left = Math.Max(0, _head.ClientSize.Width - _photo.Width - _head.LogicalToDeviceUnits(10));
        _photo.Top = 8;

        // ----------------------------------------------------- everything else, under the head ----
        _rest = new Panel { Dock = DockStyle.Fill, AutoScroll = true, Padding = new Padding(10, 4, 10, 8) };

        Controls.Add(_rest);                       // Fill first so the docked head lays out around it
        Controls.Add(_head);
        Controls.Add(bar);
        // Row widths depend on the panels' client sizes, so layout is redone whenever either one
        // or the form changes.
        _head.Resize += (_, _) => LayoutFields();
        _rest.Resize += (_, _) => LayoutFields();
        Load         += (_, _) => LayoutFields();
        UITheme.Apply(this);
        ResumeLayout(false);
    }

    void Fill()
    {
        // Case-insensitive, so a key sent twice in different case still shows only once.
        var shown = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Head block: the lookup itself (with a name assembled when QRZ's own "name_fmt" is absent),
        // then where they are.
        int y = u(8);
        foreach (string key in HeadFields)
        {
            string v = _info.Get(key);
            // The lookup's own call stands in when the answer has no call field.
            if (key.Equals("call", StringComparison.OrdinalIgnoreCase) && v.Length == 0) v = _info.Call;
            if (v.Length == 0) continue;

            shown.Add(key);
            AddRow(_head, QrzInfo.Caption(key), QrzInfo.Pretty(key, v), u(10), y,
                   () => _head.ClientSize.Width - _photo.Width - u(28));
            y += u(26);
        }

        if (!shown.Contains("name_fmt"))
        {
            // Trim drops the spare space when either part is empty.
            string name = (_info.Get("fname") + " " + _info.Get("name")).Trim();
            if (name.Length > 0)
            {
                // Marked shown so the parts do not repeat below.
                shown.Add("fname"); shown.Add("name");
                AddRow(_head, "Name", name, u(10), y, () => _head.ClientSize.Width - _photo.Width - u(28));
                y += u(26);
            }
        }
        // Tall enough for the photo even when few head fields are present.
        _head.Height = Math.Max(_photo.Bottom + u(10), y + u(6));

        // Everything else the card sent, in the order QRZ sent it.
        y = u(6);
        foreach (var (key, value) in _info.Fields)
        {
            // Empty values, hidden keys and anything already shown get no row.
            if (shown.Contains(key) || Hidden.Contains(key, StringComparer.OrdinalIgnoreCase) || value.Length == 0) continue;
            shown.Add(key);
            AddRow(_rest, QrzInfo.Caption(key), QrzInfo.Pretty(key, value), u(10), y, () => _rest.ClientSize.Width - u(28));
            y += u(26);
        }

        LayoutFields();

        // Empty only when every field was shown above, hidden or blank.
        if (_rest.Controls.Count == 0)
            _rest.Controls.Add(new Label
            {
                Text = "QRZ sent nothing beyond what is above.", Left = u(10), Top = u(8),
                AutoSize = true, ForeColor = SystemColors.GrayText
            });
    }

    /// <summary>A read-only value field as large as its text, with the column that holds the longest caption.</summary>
    void AddRow(Control host, string caption, string value, int x, int y, Func<int> width)
    {
        // Offset 3 so the caption sits centred against its text box.
        var label = new Label { Text = caption + ":", Left = x, Top = y + u(3), AutoSize = false, Height = u(18),
                                TextAlign = ContentAlignment.MiddleLeft };
        var box = new TextBox { Text = value, Top = y, ReadOnly = true, BackColor = Color.White,
                                Font = new Font("Arial", 9) };
        host.Controls.AddRange(new Control[] { label, box });
        _rows.Add((host, label, box, width));
    }

    /// <summary>
    /// One column for all the captions, sized to the longest of them, and then every value field spanning
    /// what is left. This is what makes the window fill its width instead of reading as a form swimming
    /// in the middle of it.
    /// </summary>
    void LayoutFields()
    {
        if (_rows.Count == 0) return;

        int column = _rows.Max(r => TextRenderer.MeasureText(r.L.Text, r.L.Font).Width) + u(8);
        // The narrowest host sets one caption column shared by the head and the rest.
        int width  = _rows.Min(r => r.Width());
        // Values win the width: a cap on it would leave them floating at their own left edge with the
        // rest of the panel bare, which is exactly what reads as DPI-broken. Shrink the column instead.
        column     = Math.Min(column, Math.Max(u(60), width / 2));

        foreach (var r in _rows)
        {
            r.L.Width      = column;
            r.L.AutoEllipsis = true;

            r.T.Left       = r.L.Left + column + u(4);
            // Never narrower than 30, even when the column takes nearly everything.
            r.T.Width      = Math.Max(u(30), r.Width() - column - u(4));
        }
    }

    async Task LoadPhotoAsync()
    {
        string url = _info.Get("image");
        if (url.Length == 0) return;
        try
        {
            // Bounds the wait on a slow server to 8 seconds.
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
            http.DefaultRequestHeaders.Add("User-Agent", "ShackAssistant");
            byte[] data = await http.GetByteArrayAsync(url);

            // The stream is left open: an image read from one needs it for as long as it lives.
            Image img = Image.FromStream(new MemoryStream(data));

            // BeginInvoke needs a window handle; an image with nowhere to go is released here.
            if (IsDisposed || !IsHandleCreated) { img.Dispose(); return; }
            BeginInvoke(() =>
            {
                if (IsDisposed) { img.Dispose(); return; }   // closed while the photo was downloading
                // Releases any image already in the box before it is replaced.
                _photo.Image?.Dispose();
                _photo.Image = img;
            });
        }
        catch (Exception ex)
        {
            // A missing photo must never trouble the lookup itself.
            AppLogger.QrzLookup.Info("No photo for " + _info.Call + ": " + ex.Message);
        }
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        // The image is released here instead of waiting for the finalizer.
        _photo.Image?.Dispose();
        _photo.Image = null;
        base.OnFormClosed(e);
    }

    void OpenPage()
    {
        string call = _info.Call.Trim();
        // With no call there is no page to open.
        if (call.Length == 0) return;
        try
        {
            // UseShellExecute lets the system open the address in the default browser.
            Process.Start(new ProcessStartInfo("https://www.qrz.com/db/" + call) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            AppLogger.App.Exception("QRZ page", ex);
        }
    }
}
