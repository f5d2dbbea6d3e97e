using Microsoft.Win32;
using Newtonsoft.Json;
using ShackAssistant.Forms;
using ShackAssistant.Helpers;
using ShackAssistant.Helpers.IcomLan;
using System;
using System.Drawing;
using System.Linq;
using System.Net.Sockets;
using System.Windows.Forms;
using static ShackAssistant.Forms.Dialogs;

namespace ShackAssistant
{
    public partial class MainForm : Form
    {
        internal enum NewLocalKind { Regular, Contest }

        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential)]
        private struct ThumbRect { public int Left, Top, Right, Bottom; }

        private sealed partial class gv
        {
            /// <summary>
            /// Lays out the strip: frame and pop sizes, the Mode and Band side panels, the feature
            /// rows centred between them, the leftover frames, then the form's minimum size and the
            /// strip height. Moving and sizing controls can raise Layout again, which re-enters
            /// through OnStripLayout; the laying flag turns that call away, and finally clears it
            /// even when a step throws.
            /// </summary>
            internal void LayOutStrip()
            {
                if (laying)
                {
                    return;
                }
                laying = true;
                try
                {
                    int rowH = dun(ScopeHeaderH), gap = dun(2), outer = dun(6), colGap = dun(6), frameTop = dun(17), side = dun(6), bottom = dun(6), btnW = dun(118), btnH = dun(64);
                    foreach (var (Frame, Lines, Gap) in frames)
                    {
                        // Frames flagged Gap start their first line at the small gap; the rest
                        // start at frameTop.
                        Frame.Size = MeasureLines(Lines, Gap ? gap : frameTop);
                    }
                    foreach (var (Pop, Host, Lines) in pops)
                    {
                        Size sz = MeasureLines(Lines, side);
                        Pop.Size = sz;
                        // The host gets the pop's size so the pop fits it exactly.
                        Host.Size = sz;
                    }
                    int total = ((System.Windows.Forms.Control)strip).ClientSize.Width;
                    var used = new System.Collections.Generic.List<System.Drawing.Rectangle>();
                    // Rows from top to bottom. A title that matches no frame is skipped, and a row
                    // with no frames takes no space.
                    string[][] feat = {new[] {"Meters"},
                                       new[] {"VFO", "Filter", "Antenna", "TX", "Duplex / Tone", "Tone"},
                                       new[] {"Receive / Transmit", "Notch", "RIT / XIT"}};
                    int extra = 0, top = 0;
                    // Mode goes in w.Side and Band in w.SideRight. Without its frame a panel is 0
                    // wide unless the volume box widens it.
                    foreach (var (Title, Side) in new[] {("Mode", w.Side), ("Band", w.SideRight)})
                    {
                        var lbl = FindFrame(Title);
                        int panW = 0;
                        if (lbl != null)
                        {
                            lbl.Location = new System.Drawing.Point(outer, outer);
                            panW = lbl.Right + outer;
                            top = Math.Max(top, lbl.Bottom + outer);
                        }
                        if (Side == w.Side && dul._volBox is { } vb && !vb.IsDisposed && vb.Parent == strip)
                        {
                            panW = Math.Max(panW, dun(VolumeW) + 2 * outer);   // volume beside the Mode panel, not above Transmitting
                        }
                        if (Side.Width != panW)
                        {
                            Side.Width = panW;
                        }
                        extra += panW;                 // the side panels' width comes straight off the row budget
                    }
                    int wl = w.Side.Width, wr = w.SideRight.Width;
                    // Centre of the gap between the side panels, e.g. total 1000, wl 200, wr 100
                    // gives 200 + 700 / 2 = 550.
                    int rowLeft = wl + (total - wl - wr) / 2;
                    var vbx = dul._volBox;
                    int rowStart = vbx != null && !vbx.IsDisposed && vbx.Parent == strip ? wl + outer : outer;  // below volume, not the Mode panel
                    int headerY = outer, totalNeed = 0;
                    for (int g = 0; g < feat.Length; g++)
                    {
                        var cv = feat[g].Select(FindFrame).Where(b => b != null).ToList();
                        if (cv.Count == 0)
                        {
                            continue;
                        }
                        // Row width with colGap between frames, e.g. 100, 120 and 80 with colGap 6
                        // gives 312.
                        int wsum = cv.Sum(b => b.Width) + colGap * (cv.Count - 1);
                        int bigW = g == feat.Length - 1 ? colGap + btnW : 0;  // bigger gap between feature panes before Rx/Tx
                        // Centring must clear both side panels
                        totalNeed = Math.Max(totalNeed, Math.Max(wsum + 2 * outer - wl + wr, wl - wr + wsum + 2 * bigW + 2 * outer));
                        if (g == 0 && dul._lblRxInd != null && dul._lblTxInd != null)
                        {
                            // Rx/Tx indicators beside the band buttons, outside both button borders
                            totalNeed = Math.Max(totalNeed, wl + wr + 2 * (outer + dul._lblRxInd.Width + dul._lblTxInd.Width + colGap) + wsum);
                        }
                        totalNeed = Math.Max(totalNeed, rowStart + wsum + outer + bigW);
                        // Centred on rowLeft, pulled left so the row and the bigW reserve end
                        // outer short of the right edge. rowStart wins when the two conflict.
                        int x0 = Math.Max(rowStart, Math.Min(rowLeft - wsum / 2, total - outer - bigW - wsum));  // clear of both side panels
                        // Every frame in a row takes the tallest frame's height.
                        int rh = cv.Max(b => b.Height);
                        foreach (var b in cv)
                        {
                            if (b.Height != rh)
                            {
                                b.Height = rh;
                            }
                        }
                        int cur = x0, hdrH = 0;
                        foreach (var b in cv)
                        {
                            b.Location = new System.Drawing.Point(cur, headerY);
                            // used collects every placed rectangle; its lowest bottom sets the
                            // strip height.
                            used.Add(b.Bounds);
                            cur = b.Right + colGap;
                            hdrH = Math.Max(hdrH, b.Height);
                        }
                        if (g == 0 && dul._lblRxInd != null && dul._lblTxInd != null)
                        {
                            int iy = headerY + Math.Max(0, (hdrH - dul._lblRxInd.Height) / 2);   // hard against the band buttons, vertically centred
                            dul._lblRxInd.Location = new System.Drawing.Point(wl + outer, iy);
                            dul._lblTxInd.Location = new System.Drawing.Point(dul._lblRxInd.Right, iy);
                            used.Add(System.Drawing.Rectangle.Union(dul._lblRxInd.Bounds, dul._lblTxInd.Bounds));
                        }
                        // The next row starts colGap below this one.
                        headerY += hdrH + colGap;
                    }
                    foreach (var (Frame, Lines, Gap) in frames)
                    {
                        var fc = Frame;
                        if (sideFrames.Contains(fc.Text) || feat.Any(r => r.Contains(fc.Text)))
                        {
                            continue;   // side panels; row frames already placed
                        }
                        // Frames outside the side panels and the rows stack down the left edge
                        // below the last row.
                        fc.Location = new System.Drawing.Point(outer, headerY);
                        used.Add(fc.Bounds);
                        headerY = fc.Bounds.Bottom + colGap;
                        totalNeed = Math.Max(totalNeed, fc.Right + outer);
                    }
                    // Strip height is the lowest placed bottom plus outer, but never less than the
                    // PTT button plus its margins. With nothing placed the first term is just
                    // outer.
                    int tb = Math.Max(used.Select(r => r.Bottom).DefaultIfEmpty(0).Max() + outer, outer + btnH + bottom);
                    // Header width: the Scope…Dock buttons (missing ones count 0), the live scope
                    // keys and a small pad.
                    int stripW = new System.Windows.Forms.Control[] {
                        dul._btnScope, dul._btnSpan, dul._btnStep, dul._btnRx, dul._btnDock}.Sum(c => c?.Width ?? 0)
                        + dul._hdrScopeKeys.Where(c => !c.IsDisposed).Sum(c => c.Width) + dun(12);
                    // MinimumSize is a window size, so the border and caption difference is added
                    // to the client need.
                    int minW = Math.Max(totalNeed, extra + Math.Max(dun(300), stripW)) + (w.Width - w.ClientSize.Width);
                    int minH = Math.Max((dul._scope?.Top ?? dun(ScopeHeaderH)) + dun(150), top) + tb + (w.Height - w.ClientSize.Height);
                    if (w.MinimumSize.Width != minW || w.MinimumSize.Height != minH)
                    {
                        if (w.IsHandleCreated)
                        {
                            // Posted rather than set here, so the resize this can cause runs after
                            // the pass, once laying is clear. Before the handle exists nothing is
                            // set, and a later pass applies it.
                            w.BeginInvoke(new System.Action(() =>
                            {
                                if (!w.IsDisposed)
                                {
                                    w.MinimumSize = new System.Drawing.Size(minW, minH);
                                    KeepOnScreen(w);    // must stay inside the screen: SM launches at MinimumSize
                                }
                            }));
                        }
                    }
                    dul._btnScopePtt.SetBounds(total - outer - btnW, tb - outer - btnH, btnW, btnH);   // level with Scope…Dock
                    var vb2 = dul._volBox;
                    if (vb2 != null && !vb2.IsDisposed && vb2.Parent == strip)
                    {
                        int vw = dun(VolumeW), vt = dul._lblRxInd?.Top ?? outer;      // top level with Rx/Tx, flush left of Rx meter
                        // Centred in the left panel width and running down to outer above the
                        // strip bottom. Max(0) stops a negative height.
                        vb2.SetBounds(Math.Max(outer, (wl - vw) / 2), vt, vw, Math.Max(0, tb - vt - outer));
                    }
                    if (strip.Height != tb)
                    {
                        if (strip.IsHandleCreated)
                        {
                            // Deferred for the same reason as MinimumSize. Without a handle no
                            // layout pass can follow, so the height is set at once.
                            strip.BeginInvoke(new System.Action(() => { if (!strip.IsDisposed) { strip.Height = tb; } }));
                        }
                        else
                        {
                            strip.Height = tb;
                        }
                    }

                    // Places each line left to right and returns the size that holds them.
                    // Example: two 20-high lines, gap 2, y0 17 and bottom 6 give height 17 + 22 +
                    // 22 − 2 + 6 = 59.
                    System.Drawing.Size MeasureLines(System.Collections.Generic.List<System.Windows.Forms.Control[]> lines, int y0)
                    {
                        int capW = lines.SelectMany(l => l.OfType<System.Windows.Forms.Label>()).Where(av.dds.djc).Select(CaptionWidth).DefaultIfEmpty(0).Max();   // captions share one right edge
                        // This btnW shadows the outer one: it is the widest button across these
                        // lines.
                        int btnW = lines.SelectMany(l => l.OfType<System.Windows.Forms.Button>()).Select(b => dwh(b, capW)).DefaultIfEmpty(0).Max();   // and all buttons one width
                        int y = y0, maxR = 0;
                        foreach (var l in lines)
                        {
                            // A line is at least rowH tall, and an empty line takes exactly rowH.
                            int x = side, rH = Math.Max(rowH, l.Select(RowHeight).DefaultIfEmpty(rowH).Max());                // prefs left pad = same as Scope…Dock
                            foreach (var c in l)
                            {
                                // Here w is a control width, not the form.
                                int w = c is System.Windows.Forms.Button ? btnW : dwh(c, capW), h = RowHeight(c);
                                // Each control is centred vertically in its line.
                                c.SetBounds(x, y + (rH - h) / 2, w, h);
                                x += w + gap;
                            }
                            // x − gap drops the trailing gap after the last control.
                            maxR = Math.Max(maxR, x - gap + side);
                            y += rH + gap;
                        }
                        return new System.Drawing.Size(maxR, y - gap + bottom);
                    }

                    // Sliders, meters and the dial get fixed heights. Input boxes keep their own
                    // height, and everything else takes rowH.
                    int RowHeight(System.Windows.Forms.Control c) => c is System.Windows.Forms.TrackBar ? dun(22)     // vertical sliders: equal gap at the row's top
                                                                    : c is ShackAssistant.Forms.MeterBar ? dun(14)
                                                                    : c is ShackAssistant.Forms.SMeterDial ? dun(94)
                                                                    : c is System.Windows.Forms.NumericUpDown or System.Windows.Forms.ComboBox or System.Windows.Forms.TextBox
                                                                        ? c.Height : rowH;
                }
                finally
                {
                    laying = false;
                }
            }
            internal int CaptionWidth(System.Windows.Forms.Label l)
                => System.Windows.Forms.TextRenderer.MeasureText(l.Text, font).Width + dun(4);
            internal System.Windows.Forms.Control FindFrame(string t)
                => frames.Select(f => f.Frame).FirstOrDefault(b => b.Text == t);
            internal void OnStripLayout(object s, System.EventArgs e)
            {
                LayOutStrip();
            }
            /// <summary>
            /// Runs TakeSetting through dul's BeginInvoke, whatever thread calls this. Before the
            /// handle exists, or if posting throws, the value is dropped.
            /// </summary>
            internal void OnRigSetting(RigSetting k, int v)
            {
                if (dul.IsHandleCreated)
                {
                    try
                    {
                        dul.BeginInvoke(new System.Action(() => dul.TakeSetting(k, v)));
                    }
                    catch { }
                }
            }
            /// <summary>
            /// Same hand-off and dropping as OnRigSetting, for meter readings.
            /// </summary>
            internal void OnRigMeter(RigMeter m, int v)
            {
                if (dul.IsHandleCreated)
                {
                    try
                    {
                        dul.BeginInvoke(new System.Action(() => dul.TakeMeter(m, v)));
                    }
                    catch { }
                }
            }
            /// <summary>
            /// Frequency and Rx/Tx refresh every tick, band and PTT every third. The counter only
            /// advances on the last test, so the first tick (0) does both the band and the
            /// other-frequency read. The full read fires when the count reaches 20, 40 and so on.
            /// </summary>
            internal void OnRigTimer(object s, System.EventArgs e)
            {
                dul.ShowRigFreq(false);
                dul.ShowRxTx();
                if (dul._rigTicks % 3 == 0)
                {
                    dul.ShowBand();
                    dul.ShowScopePtt();
                }
                if (dul._rigTicks % 5 == 0 && w.Visible && IcomLanScope.IsAvailable)
                {
                    IcomLanControl.RequestRead(new[] { RigSetting.OtherFreq });
                }
                if (++dul._rigTicks % 20 == 0 && w.Visible && IcomLanScope.IsAvailable)
                {
                    IcomLanControl.RequestRead();
                }
            }
        }
    }
}
