using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Forms;
using ShackAssistant.Helpers;
using ShackAssistant.Models;

namespace ShackAssistant.Forms;

/// <summary>
/// Read-only window showing everything QRZ sent for a call: the callsign photo (from QRZ's image
/// URL, loaded asynchronously) with the station details beside and below it.
/// </summary>
public class QrzLookupForm : Form
{
    // Shown as the head block, in this order; reported fields missing here go below it.
    private static readonly string[] HeadFields =
        { "call", "name_fmt", "land", "grid", "cqzone", "ituzone" };

    // Not listed as rows: the photo's URL and its details. Everything else reported below is
    // shown the way QRZ reported it.
    private static readonly string[] Hidden =
        { "image", "imageinfo" };

    private readonly QrzInfo _info;
    private PictureBox _photo = null!;
    private Panel _head = null!;
    private Panel _rest = null!;

    // Caption label + value box per field row, with the width its head/rest host offers.
    // Laid out at open time AND on every resize, so widening the window widens the
    // value boxes instead of leaving blank space at the right.
    private readonly List<(Control host, Label cap, TextBox val, Func<int> width)> _rows = new();

    public QrzLookupForm(QrzInfo info)
    {
        _info = info;
        BuildUi();
        Fill();
        // Fire and forget: LoadPhotoAsync catches its own exceptions, and the window opens without
        // waiting for the download.
        _ = LoadPhotoAsync();
    }

    // Logical pixels to device pixels for the window's current DPI.
    private int u(int px) => (int)(DeviceDpi / 96f * px);

    private void BuildUi()
    {
        SuspendLayout();
        // Scaled by DPI from a 96 DPI basis.
        AutoScaleDimensions = new SizeF(96F, 96F);
        AutoScaleMode = AutoScaleMode.Dpi;

        Text = "QRZ lookup - " + _info.Call;
        Icon = UITheme.AppIcon;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(600, 560);
        MinimumSize = new Size(480, 360);
        Font = new Font("Arial", 9F);
        ShowInTaskbar = false;

        // The buttons stay put while the details scroll, so they live on a bottom bar.
        var bar = new Panel { Dock = DockStyle.Bottom, Height = 44 };
        var viewPage = new Button { Text = "Open QRZ page", Width = 130, Height = 28, Top = 8, Left = 10 };
        var close = new Button { Text = "Close", Width = 90, Height = 28, Top = 8 };
        close.Click += (_, __) => Close();
        viewPage.Click += (_, __) => OpenPage();
        bar.Controls.AddRange(new Control[] { viewPage, close });
        // Keeps Close at the right edge whatever the bar's width; only the left edge is fixed by
        // its position.
        bar.Resize += (_, __) => close.Left = bar.ClientSize.Width - close.Width - bar.LogicalToDeviceUnits(10);
        CancelButton = close;

        // Header: the photo, with the head fields beside it.
        _photo = new PictureBox
        {
            Size = new Size(176, 118),
            SizeMode = PictureBoxSizeMode.Zoom,
            BorderStyle = BorderStyle.FixedSingle,
            BackColor = Color.White,
        };
        _head = new Panel
        {
            Dock = DockStyle.Top,
            Height = 172,
            Padding = new Padding(10, 8, 10, 4),
        };
        _head.Controls.Add(_photo);
        // Photo pinned to the top right; never left of the panel's edge.
        _head.Resize += (_, __) => _photo.Left = Math.Max(0,
            _head.ClientSize.Width - _photo.Width - _head.LogicalToDeviceUnits(10));
        _photo.Top = 8;

        _rest = new Panel
        {
            Dock = DockStyle.Fill,
            AutoScroll = true,
            Padding = new Padding(10, 4, 10, 8),
        };
        // Docking works in reverse order of adding: the bar takes the bottom first, then the head
        // the top, and the rest fills what is left.
        Controls.Add(_rest);
        Controls.Add(_head);
        Controls.Add(bar);

        // Docked controls keep their size when the form resizes, so the value boxes would
        // stop at the width they were built with. Re-laying out on every size change means
        // widening the window gives the station details the room instead of blank space.
        _head.Resize += (_, __) => LayoutFields();
        _rest.Resize += (_, __) => LayoutFields();
        Load += (_, __) => LayoutFields();

        UITheme.Apply(this);
        ResumeLayout(false);
    }

    private void Fill()
    {
        var shown = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var y = u(8);
        foreach (var k in HeadFields)
        {
            var v = _info.Get(k);
            // name_fmt missing falls back below to fname + name; any other empty field is left
            // out.
            if (k.Equals("call", StringComparison.OrdinalIgnoreCase) && v.Length == 0)
                v = _info.Call;                           // the call always heads the block
            if (v.Length == 0) continue;
            shown.Add(k);
            AddRow(_head, QrzInfo.Caption(k), QrzInfo.Pretty(k, v), u(10), y,
                () => _head.ClientSize.Width - _photo.Width - u(28));
            y += u(26);
        }
        if (!shown.Contains("name_fmt"))
        {
            var name = (_info.Get("fname") + " " + _info.Get("name")).Trim();
            if (name.Length > 0)
            {
                // Marked as shown so the rest section does not list these parts again.
                shown.Add("fname");
                shown.Add("name");
                AddRow(_head, "Name", name, u(10), y,
                    () => _head.ClientSize.Width - _photo.Width - u(28));
                y += u(26);
            }
        }
        // The head is at least as tall as the photo, even when few rows fill it.
        _head.Height = Math.Max(_photo.Bottom + u(10), y + u(6));

        // Everything else QRZ sent, one column of rows below.
        var r = u(6);
        foreach (var (key, value) in _info.Fields)
        {
            // The set ignores case, so a field already in the head is skipped whatever case QRZ
            // used for its key.
            if (shown.Contains(key)) continue;
            if (Hidden.Contains(key, StringComparer.OrdinalIgnoreCase)) continue;
            if (value.Length == 0) continue;
            shown.Add(key);
            AddRow(_rest, QrzInfo.Caption(key), QrzInfo.Pretty(key, value), u(10), r,
                () => _rest.ClientSize.Width - u(28));
            r += u(26);
        }
        LayoutFields();
        // Checked after the rows are added, so the notice appears only when the rest section is
        // empty.
        if (_rest.Controls.Count == 0)
            _rest.Controls.Add(new Label
            {
                Text = "QRZ sent nothing beyond what is above.",
                Left = u(10), Top = u(8), AutoSize = true,
                ForeColor = SystemColors.GrayText,
            });
    }

    private void AddRow(Control host, string caption, string value, int x, int y, Func<int> width)
    {
        var cap = new Label
        {
            Text = caption + ":",
            Left = x, Top = y + u(3),
            AutoSize = false,
            Height = u(18),
            TextAlign = ContentAlignment.MiddleLeft,
        };
        var val = new TextBox
        {
            Text = value,
            Top = y,
            ReadOnly = true,
            BackColor = Color.White,
            Font = new Font("Arial", 9F),
        };
        host.Controls.AddRange(new Control[] { cap, val });
        _rows.Add((host, cap, val, width));
    }

    /// <summary>
    /// Lines names and boxes up in one column that fits the longest caption in
    /// this window, shared by the head and the rest rows.
    /// </summary>
    private void LayoutFields()
    {
        if (_rows.Count == 0) return;
        // One shared caption width across head and rest rows, so all value boxes start at the same
        // x.
        var col = _rows.Max(r => TextRenderer.MeasureText(r.cap.Text, r.cap.Font).Width) + u(8);
        // A window narrower than its captions would leave the value boxes no room, so the
        // caption column takes at most half the narrowest row's width, but never less than u(60).
        var cols = _rows.Min(r => r.width());
        // For example, a narrowest row of 300 allows captions at most 150; a row of 100 still gets
        // u(60).
        col = Math.Min(col, Math.Max(u(60), cols / 2));
        foreach (var (host, cap, val, width) in _rows)
        {
            cap.Width = col;                                   // captions match
            cap.AutoEllipsis = true;
            val.Left = cap.Left + col + u(4);
            // The value box keeps at least u(30) even when the caption column leaves less.
            val.Width = Math.Max(u(30), width() - col - u(4));
        }
    }

    private async Task LoadPhotoAsync()
    {
        var url = _info.Get("image");
        if (url.Length == 0) return;
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
            http.DefaultRequestHeaders.Add("User-Agent", "ShackAssistant");
            var bytes = await http.GetByteArrayAsync(url);

            // The window may have closed while the photo downloaded; the image is then dropped.
            // Otherwise the picture box takes it over, replacing and disposing any earlier one.
            var ms = new System.IO.MemoryStream(bytes);
            var img = Image.FromStream(ms);
            // Without a handle BeginInvoke would throw, so the image is dropped here.
            if (IsDisposed || !IsHandleCreated) { img.Dispose(); return; }
            BeginInvoke(new Action(() =>
            {
                // The check is repeated on the UI thread, since the form may close between the
                // post and the run.
                if (IsDisposed) { img.Dispose(); return; }
                _photo.Image?.Dispose();
                _photo.Image = img;
            }));
        }
        catch (Exception e)
        {
            // A station may simply have no photo; nothing to show.
            AppLogger.QrzLookup.Info("No photo for " + _info.Call + ": " + e.Message);
        }
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        // The picture box does not dispose its image, so the photo is freed here when the window
        // closes.
        _photo.Image?.Dispose();
        _photo.Image = null;
        base.OnFormClosed(e);
    }

    private void OpenPage()
    {
        var call = _info.Call.Trim();
        if (call.Length == 0) return;
        try
        {
            // UseShellExecute is needed on .NET for a URL to open in the default browser.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = "https://www.qrz.com/db/" + call,
                UseShellExecute = true,
            });
        }
        catch (Exception e)
        {
            AppLogger.App.Exception("QRZ page", e);
        }
    }
}
