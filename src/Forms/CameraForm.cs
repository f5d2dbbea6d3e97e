using ShackAssistant.Helpers;
using FlashCap;

namespace ShackAssistant.Forms;

/// <summary>
/// A camera preview and a Take button, for SSTV. There is no other control: pick the camera,
/// see the picture, take it. Taking closes the camera (so SSTV is not left holding it) and
/// gives back the picture the SSTV form puts on air.
/// </summary>
public sealed class CameraForm : Form
{
    readonly AppSettings _s;
    readonly ComboBox _cboCam;
    readonly PictureBox _view;
    readonly Button _btnTake;
    readonly Label _lblState;
    readonly ToolTip _tips = new();

    CaptureDeviceDescriptor[] _cams = [];
    CaptureDevice? _dev;
    int _opens;                  // counts closes, so a camera that finishes opening late is let go
    volatile bool _showing;      // one preview frame on screen at a time
    Bitmap? _last;  // the frame showing now - what Take keeps

    /// <summary>The picture, set when the operator takes one.</summary>
    public Bitmap? Picture { get; private set; }

    public CameraForm(AppSettings settings)
    {
        _s = settings;
        SuspendLayout();
        AutoScaleDimensions = new SizeF(96f, 96f);
        AutoScaleMode = AutoScaleMode.Dpi;
        Text = UITheme.WindowTitle("Camera");
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = MaximizeBox = false;
        ShowInTaskbar = false;
        ClientSize = new Size(680, 560);
        MinimumSize = new Size(420, 360);
        Font = new Font("Arial", 9F);

        var top = new FlowLayoutPanel
        {
            Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Padding = new Padding(8, 8, 8, 4), WrapContents = false,
        };
        _cboCam = new ComboBox { Width = 320, DropDownStyle = ComboBoxStyle.DropDownList, Margin = new Padding(0, 0, 8, 0) };
        _cboCam.SelectedIndexChanged += async (s, e) => await OpenSelected();
        _lblState = new Label { AutoSize = true, ForeColor = Color.DimGray, Margin = new Padding(0, 4, 0, 0) };
        top.Controls.AddRange([
            new Label { Text = "Camera:", AutoSize = true, Margin = new Padding(0, 4, 6, 0) },
            _cboCam, _lblState]);
        _tips.SetToolTip(_cboCam, "The camera to take the picture with.");

        _view = new PictureBox
        {
            Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.Black,
        };

        var bottom = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
            FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(8),
        };
        var btnCancel = new Button { Text = "Cancel", Size = new Size(90, 28), DialogResult = DialogResult.Cancel };
        _btnTake = new Button { Text = "Take", Size = new Size(90, 28), Enabled = false };
        _btnTake.Click += (s, e) => Take();
        bottom.Controls.AddRange([btnCancel, _btnTake]);
        _tips.SetToolTip(_btnTake, "Take the picture and use it.");

        AcceptButton = _btnTake;
        CancelButton = btnCancel;
        Controls.Add(_view);
        Controls.Add(bottom);
        Controls.Add(top);
        Load += (s, e) => FillCameras();
        FormClosing += async (s, e) => await CloseCamera();
        ResumeLayout(false);
        PerformLayout();
        UITheme.Apply(this);
    }

    void FillCameras()
    {
        try
        {
            // A connected camera can give no usable picture - pixel format unreadable. These are
            // listed the same, and fail when opened. Leave them out, so only working cameras show.
            _cams = new CaptureDevices().EnumerateDescriptors()
                .Where(d => d.Characteristics.Any(c => c.PixelFormat != FlashCap.PixelFormats.Unknown))
                .ToArray();
        }
        catch (Exception ex)
        {
            AppLogger.App.Exception("Camera list", ex);
            _cams = [];
        }
        _cboCam.Items.Clear();
        foreach (var d in _cams) _cboCam.Items.Add(d.Name);
        if (_cams.Length == 0)
        {
            _lblState.Text = "No camera found.";
            return;
        }
        var last = _s.Get("sstv", "camera", "");
        int at = Array.FindIndex(_cams, d => d.Name == last);
        // Falls back to the first camera when the saved name is blank or that camera is gone.
        // Setting the index raises SelectedIndexChanged, which opens it.
        _cboCam.SelectedIndex = at >= 0 ? at : 0;
    }

    /// <summary>The best format to preview in: the biggest there is that is not bigger than needed.</summary>
    internal static VideoCharacteristics? Choose(IEnumerable<VideoCharacteristics> all)
    {
        var list = all.Where(c => c.PixelFormat != FlashCap.PixelFormats.Unknown).ToList();
        if (list.Count == 0) return null;
        // About VGA is plenty to send; bigger only costs time. Fall back to the biggest there is.
        var sized = list.Where(c => c.Width >= 320 && c.Width <= 1280).ToList();
        // For example, from 640x480, 1280x720 and 1920x1080, the 1920 width is left out and
        // 1280x720 wins on area. Equal areas go to the higher frame rate.
        return (sized.Count > 0 ? sized : list)
            .OrderByDescending(c => c.Width * c.Height).ThenByDescending(c => (double)c.FramesPerSecond)
            .First();
    }

    async Task OpenSelected()
    {
        // Closing first means switching cameras never holds two open. Take stays off until the new
        // camera shows a frame.
        await CloseCamera();
        int gen = _opens;
        _btnTake.Enabled = false;
        int di = _cboCam.SelectedIndex;
        if (di < 0 || di >= _cams.Length) return;
        var desc = _cams[di];
        var fmt = Choose(desc.Characteristics);
        if (fmt == null)
        {
            _lblState.Text = "This camera gives no picture format we can read.";
            return;
        }
        _lblState.Text = $"{fmt.Width} x {fmt.Height}";
        try
        {
            var dev = await desc.OpenAsync(fmt, OnFrame);
            await dev.StartAsync();
            if (gen != _opens)
            {
                // Closed or switched while this camera was opening: it is no longer wanted.
                try { await dev.StopAsync(); } catch { /* already stopped */ }
                try { dev.Dispose(); } catch { /* best effort */ }
                return;
            }
            _dev = dev;
            // Saved only after the camera starts, so a camera that fails to open is not
            // remembered.
            _s.Set("sstv", "camera", desc.Name);
            _s.Save();
        }
        catch (Exception ex)
        {
            AppLogger.App.Exception("Camera open", ex);
            _lblState.Text = "The camera could not be opened: " + ex.Message;
        }
    }

    void OnFrame(PixelBufferScope scope)
    {
        if (_showing || IsDisposed) return;   // drop frames until the screen shows the last one
        // Copy to managed bytes in this callback - the buffer is only good while the callback runs.
        Bitmap bmp;
        try
        {
            using var ms = new MemoryStream(scope.Buffer.CopyImage());
            using var img = Image.FromStream(ms);
            bmp = new Bitmap(img);            // own copy: detach from the stream
        }
        catch { return; }
        // Set before posting, so frames arriving while this one waits for the UI thread are
        // dropped. The finally and the catch below both clear it; if either did not, the preview
        // would stop for good.
        _showing = true;
        try { BeginInvoke(() =>
        {
            try
            {
                // The form can close between posting and running, and then this frame has no
                // owner.
                if (IsDisposed) { bmp.Dispose(); return; }
                // Swap first, then dispose the old bitmap, so the view never paints a disposed
                // image. _last and the view always hold the same bitmap.
                var old = _last;
                _last = bmp;
                _view.Image = bmp;
                old?.Dispose();
                _btnTake.Enabled = true;
            }
            finally { _showing = false; }
        }); }
        catch { bmp.Dispose(); _showing = false; }
    }

    void Take()
    {
        if (_last == null) return;
        Picture = new Bitmap(_last);    // copy - kept after the camera closes and the view clears
        DialogResult = DialogResult.OK;
        Close();
    }

    async Task CloseCamera()
    {
        // Clear _dev before awaiting, so a second call (a camera change and the form closing)
        // finds null instead of stopping the same device twice.
        _opens++;
        var d = _dev;
        _dev = null;
        if (d == null) return;
        try { await d.StopAsync(); } catch { /* already stopped */ }
        try { d.Dispose(); } catch { /* best effort */ }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Detach the view before disposing the bitmap it shows. Picture is not disposed here;
            // the caller keeps it.
            _view.Image = null;
            _last?.Dispose();
            _tips.Dispose();
        }
        base.Dispose(disposing);
    }
}
