/*
 * Lays out the rig control strip: LayDials sizes every dial frame and pop-up panel, places the
 * Mode and Band frames in the two side boxes, centres the linked rows between them and stacks the
 * remaining frames below at the left edge. It then derives w's minimum size and the strip height.
 * The small handler classes each hold the values one event needs, such as a band, filter or
 * antenna, plus a reference back to the RigStripState. Rig updates that arrive through
 * OnSettingChanged and OnMeterChanged are passed to cah with BeginInvoke. OnRigTick uses the
 * shared cah._rigTicks counter to refresh some displays and rig reads less often than others.
 */
using ShackAssistant.Forms;
using ShackAssistant.Helpers.IcomLan;
using System.ComponentModel;

namespace ShackAssistant
{
    public partial class MainForm : Form
    {
        private sealed partial class RigStripState
        {
            internal void LayDials()
            {
                // A call made while a layout pass is running returns at once, and the finally
                // block clears the flag, so an exception cannot leave layout switched off.
                if (laying) return;
                laying = true;
                try
                {
                    var rowH = Dun(ScopeHeaderH);
                    var gap = Dun(2);
                    int side = Dun(6), space = Dun(6), captionTop = Dun(17);
                    int inner = Dun(6), bottom = Dun(6);
                    var pttW = Dun(118);
                    var pttH = Dun(64);
                    foreach (var (frame, frameLines, uniform) in frames)
                        frame.Size = DialFrameSize(frameLines, uniform ? gap : captionTop);
                    foreach (var (panel, host, popLines) in pops)
                    {
                        // A pop-up panel and its host get the same size, so the host fits the
                        // panel exactly.
                        var popSize = DialFrameSize(popLines, inner);
                        panel.Size = popSize;
                        host.Size = popSize;
                    }
                    var width = strip.ClientSize.Width;
                    var freqBox = new List<Rectangle>();
                    var linkKeys = new[] { new[] { "Meters" }, new[] { "VFO", "Filter", "Antenna", "TX", "Duplex / Tone", "Tone" }, new[] { "Receive / Transmit" } };
                    // Mode and Band are fixed-size: just their contents' width.
                    int sumW = 0, contentH = 0;
                    foreach (var (fk, box) in new[] { ("Mode", w.Side), ("Band", w.SideRight) })
                    {
                        int fw = 0;
                        if (FrameByText(fk) is { } m)
                        {
                            m.Location = new Point(side, side);
                            // The box width is side + frame width + side, because the frame sits
                            // at x = side.
                            fw = m.Right + side;
                            contentH = Math.Max(contentH, m.Bottom + side);
                        }
                        if (box == w.Side && cah._volBox is { IsDisposed: false } vb && vb.Parent == strip)
                            fw = Math.Max(fw, Dun(VolumeW) + 2 * side);
                        if (box.Width != fw) box.Width = fw;
                        sumW += fw;
                    }
                    // The rows are centred between the two side boxes.
                    int sideW = w.Side.Width, rightW = w.SideRight.Width;
                    // For example, width 800, sideW 100 and rightW 120 give middleX = 100 + 580 /
                    // 2 = 390.
                    int middleX = sideW + (width - sideW - rightW) / 2;
                    // Rows start right of the left box when the volume box occupies it, and at the
                    // plain margin otherwise.
                    int volLeft = cah._volBox is { IsDisposed: false } vb2 && vb2.Parent == strip ? sideW + side : side;
                    var y = side;
                    // The linked rows: Meters / VFO row / Receive-Transmit.
                    int minContentW = 0;
                    for (int r = 0; r < linkKeys.Length; r++)
                    {
                        var row = linkKeys[r].Select(FrameByText).
                            Where(b => b != null).Select(b => b!).ToList();
                        if (row.Count == 0) continue;
                        var rowW = row.Sum(b => b.Width) + space * (row.Count - 1);
                        // Only the last row keeps room at its right end for the PTT button.
                        int reserve = r == linkKeys.Length - 1 ? space + pttW : 0;
                        // The row must fit between the two side boxes, and also fit centred with
                        // the PTT reserve counted on both sides.
                        minContentW = Math.Max(minContentW, Math.Max(rowW + 2 * side - sideW + rightW, sideW - rightW + rowW + 2 * reserve + 2 * side));
                        if (r == 0 && cah._lblRxInd != null && cah._lblTxInd != null)
                            minContentW = Math.Max(minContentW, sideW + rightW + 2 * (side + cah._lblRxInd.Width + cah._lblTxInd.Width + space) + rowW);
                        minContentW = Math.Max(minContentW, volLeft + rowW + side + reserve);
                        // The row is centred on middleX but pulled left so it does not reach the
                        // reserve, and never starts before volLeft. With rowW 300, middleX 390,
                        // width 800, side 6 and no reserve: min(240, 494) = 240, then max(106,
                        // 240) = 240.
                        int x = Math.Max(volLeft, Math.Min(middleX - rowW / 2, width - side - reserve - rowW)), rowH2 = 0;
                        foreach (var b in row)
                        {
                            b.Location = new Point(x, y);
                            freqBox.Add(b.Bounds);
                            x = b.Right + space;
                            rowH2 = Math.Max(rowH2, b.Height);
                        }
                        if (r == 0 && cah._lblRxInd != null && cah._lblTxInd != null)
                        {
                            // The indicators are centred vertically in row 0, placed just right of
                            // the left box, with TX directly after RX.
                            var ry = y + Math.Max(0, (rowH2 - cah._lblRxInd.Height) / 2);
                            cah._lblRxInd.Location = new Point(sideW + side, ry);
                            cah._lblTxInd.Location = new Point(cah._lblRxInd.Right, ry);
                            freqBox.Add(Rectangle.Union(cah._lblRxInd.Bounds, cah._lblTxInd.Bounds));
                        }
                        y += rowH2 + space;
                    }
                    // Every other frame is stacked below, at the left edge.
                    foreach (var (b, _, _) in frames)
                    {
                        // This skips frames that are already placed in the side boxes or in the
                        // linked rows.
                        if (sideFrames.Contains(b.Text) || linkKeys.Any(k => k.Contains(b.Text))) continue;
                        b.Location = new Point(side, y);
                        freqBox.Add(b.Bounds);
                        y = b.Bottom + space;
                        minContentW = Math.Max(minContentW, b.Right + side);
                    }
                    // The strip is as tall as the lowest placed item plus a margin, and never
                    // shorter than the PTT button with margins. DefaultIfEmpty covers the case
                    // where nothing was placed.
                    var total = Math.Max(freqBox.Select(f => f.Bottom).DefaultIfEmpty(0).Max() + side,
                        side + pttH + side);
                    var scopeCtls = new Control[] { cah._btnScope, cah._btnSpan, cah._btnStep, cah._btnRx, cah._btnDock };
                    // Buttons that are null count as zero width, and disposed header keys are left
                    // out.
                    var scopeSplit = scopeCtls.Sum(c => c?.Width ?? 0) +
                        cah._hdrScopeKeys.Where(c => !c.IsDisposed).Sum(c => c.Width) + Dun(12);
                    var minW = Math.Max(minContentW, sumW + Math.Max(Dun(300), scopeSplit)) +
                               (w.Width - w.ClientSize.Width);
                    var minH = Math.Max((cah._scope?.Top ?? Dun(ScopeHeaderH)) + Dun(150), contentH) +
                               total + (w.Height - w.ClientSize.Height);
                    if (w.MinimumSize.Width != minW || w.MinimumSize.Height != minH)
                    {
                        // The new minimum is posted with BeginInvoke so it is applied after this
                        // pass returns, and the laying guard does not swallow any layout it
                        // causes. Without a handle it is not applied here; LayOnHandleCreated runs
                        // layout again once the handle exists.
                        if (w.IsHandleCreated)
                            w.BeginInvoke(() =>
                            {
                                if (w.IsDisposed) return;
                                w.MinimumSize = new Size(minW, minH);
                                KeepOnScreen(w);
                            });
                    }
                    // The PTT button is anchored in the bottom-right corner, inside the side
                    // margins.
                    cah._btnScopePtt.SetBounds(width - side - pttW, total - side - pttH, pttW, pttH);
                    if (cah._volBox is { IsDisposed: false } volBox && volBox.Parent == strip)
                    {
                        var volW = Dun(VolumeW);
                        var volY = cah._lblRxInd?.Top ?? side;
                        // The volume box runs from the RX indicator's top, or the margin, down to
                        // the bottom margin, clamped to zero height.
                        var volH = Math.Max(0, total - volY - side);
                        volBox.SetBounds(Math.Max(side, (sideW - volW) / 2), volY, volW, volH);
                    }
                    if (strip.Height != total)
                    {
                        // After the handle exists, the height change is posted so it runs outside
                        // this pass. Before that, it is set directly.
                        if (strip.IsHandleCreated) strip.BeginInvoke(() => { if (!strip.IsDisposed) strip.Height = total; });
                        else strip.Height = total;
                    }

                    // Rows of controls share a left edge; labels take the widest caption,
                    // buttons the widest button of the frame.
                    Size DialFrameSize(List<Control[]> lines, int y0)
                    {
                        // capW is the widest measured caption among the labels the filter keeps;
                        // it is zero when there are none.
                        var capW = lines.SelectMany(l => l).OfType<Label>().Where(ao.bnj.brv).Select(MeasureLabel).DefaultIfEmpty(0).Max();
                        int btnW = lines.SelectMany(l => l).OfType<Button>().Select(bt => cbz(bt, capW)).DefaultIfEmpty(0).Max();
                        var top = y0;
                        int frameW = 0;
                        foreach (var line in lines)
                        {
                            int left = inner;
                            // Each line is at least rowH tall, and each control is centred
                            // vertically within it.
                            int lineH = Math.Max(rowH, line.Select(DialControlH).DefaultIfEmpty(rowH).Max());
                            foreach (var ctl in line)
                            {
                                var cw = ctl is Button ? btnW : cbz(ctl, capW);
                                var ch = DialControlH(ctl);
                                ctl.SetBounds(left, top + (lineH - ch) / 2, cw, ch);
                                left += cw + gap;
                            }
                            // The last gap is removed, so the frame is inner + controls and gaps +
                            // inner wide.
                            frameW = Math.Max(frameW, left - gap + inner);
                            top += lineH + gap;
                        }
                        // For example, two lines of height 20 with gap 2, y0 17 and bottom 6 give
                        // tops 17 and 39, so the height is 61 - 2 + 6 = 65. An empty list gives
                        // width 0.
                        return new Size(frameW, top - gap + bottom);
                    }

                    // Preferred height for each control type in a dial frame.
                    int DialControlH(Control ctl) => ctl switch
                    {
                        TrackBar => Dun(22),
                        MeterBar => Dun(14),
                        SMeterDial => Dun(94),
                        NumericUpDown or ComboBox or TextBox => ctl.Height,
                        _ => rowH
                    };
                }
                finally { laying = false; }
            }

            /// <summary>
            /// The text width in the state's font, plus a small padding.
            /// </summary>
            internal int MeasureLabel(Label l) => TextRenderer.MeasureText(l.Text, font).Width + Dun(4);

            /// <summary>
            /// Matches on the frame's Text; if several match, the first in frames order wins, and
            /// null means none.
            /// </summary>
            internal Control? FrameByText(string t) => frames.Select(f => f.Item1).FirstOrDefault(b => b.Text == t);

            internal void OnStripResize(object? s, EventArgs e) => LayDials();

            internal void OnSettingChanged(RigSetting k, int v)
            {
                // BeginInvoke needs a handle, so updates that arrive before it exists are dropped.
                if (!cah.IsHandleCreated) return;
                try
                {
                    // The value is passed to TakeSetting on cah's thread. If BeginInvoke throws,
                    // for example because the handle was destroyed after the check, the update is
                    // silently lost.
                    cah.BeginInvoke(() => cah.TakeSetting(k, v));
                }
                catch
                {
                }
            }

            internal void OnMeterChanged(RigMeter m, int v)
            {
                if (!cah.IsHandleCreated) return;
                try
                {
                    // Works like OnSettingChanged, but sends the value to TakeMeter.
                    cah.BeginInvoke(() => cah.TakeMeter(m, v));
                }
                catch
                {
                }
            }

            internal void OnRigTick(object? s, EventArgs e)
            {
                cah.ShowRigFreq(false);
                cah.ShowRxTx();
                // The first two checks use the counter before it is incremented, and the last uses
                // it after. At count 0, band, PTT and the other-frequency read all run; at count
                // 19 the increment makes 20, so the full read runs.
                if (cah._rigTicks % 3 == 0)
                {
                    cah.ShowBand();
                    cah.ShowScopePtt();
                }
                // Rig reads are requested only while w is visible and the scope reports it is
                // available.
                if (cah._rigTicks % 5 == 0 && w.Visible && IcomLanScope.IsAvailable)
                    IcomLanControl.RequestRead(new[] { RigSetting.OtherFreq });
                if (++cah._rigTicks % 20 == 0 && w.Visible && IcomLanScope.IsAvailable)
                    IcomLanControl.RequestRead();
            }
        }

        private sealed class SettingsDropClick
        {
            public ToolStripDropDown drop;
            public Button button;
            public RigStripState owner;

            internal void OnClick(object? s, EventArgs e)
            {
                // ShowRigSettings runs first, then the drop-down is shown on the button.
                owner.cah.ShowRigSettings();
                ShowDropInside(drop, button);
            }
        }

        private sealed class BandClick
        {
            public ScopeBand band;
            public RigStripState owner;

            internal void OnClick(object? s, EventArgs e) => owner.cah.GoToBand(band);
        }

        private sealed class BankMenuHandlers
        {
            public ContextMenuStrip bankMenu;
            public Button bankKey;
            public RigStripState owner;

            internal void OnOpening(object? s, CancelEventArgs e)
            {
                foreach (ToolStripMenuItem item in bankMenu.Items)
                    item.Checked = (int)item.Tag! == owner.cah._memBank;
            }

            internal void OnClick(object? s, EventArgs e) => ShowDropInside(bankMenu, bankKey);
        }

        private sealed class AntennaClick
        {
            public int antenna;
            public RigStripState owner;

            internal void OnClick(object? s, EventArgs e) =>
                IcomLanControl.Request(RigSetting.Antenna, antenna << 8 | owner.cbi());
        }

        private sealed class ControlTextMeasure
        {
            public Control control;

            /// <summary>
            /// Gives the raw text width in the control's font, without the padding MeasureLabel
            /// adds.
            /// </summary>
            internal int Measure(string t) => TextRenderer.MeasureText(t, control.Font).Width;
        }

        private sealed class LabelTextMeasure
        {
            public Label label;

            /// <summary>
            /// Same measurement as ControlTextMeasure, but it uses the label's font.
            /// </summary>
            internal int Measure(string t) => TextRenderer.MeasureText(t, label.Font).Width;
        }

        private sealed class LayOnHandleCreated
        {
            public EventHandler once;
            public RigStripState owner;

            internal void OnHandleCreated(object? s, EventArgs e)
            {
                // The handler removes itself using the delegate stored in once, so it runs only
                // one time. Once must be the delegate that was subscribed.
                owner.w.HandleCreated -= once;
                if (!owner.strip.IsDisposed) owner.LayDials();
            }
        }

        private sealed class ModeClick
        {
            public int[] codes;
            public RigStripState owner;

            /// <summary>
            /// Only the first code is sent, even if the array holds more.
            /// </summary>
            internal void OnClick(object? s, EventArgs e) => owner.cah.SetRigMode(codes[0]);
        }

        private sealed class FilterClick
        {
            public int filter;
            public RigStripState owner;

            // In data mode the filter goes with the data setting, otherwise with the mode.
            internal void OnClick(object? s, EventArgs e)
            {
                // Nothing is sent until a mode value has been read from the rig.
                if (!owner.cah._rig.TryGetValue(RigSetting.Mode, out int mode)) return;
                if (owner.cah._rig.TryGetValue(RigSetting.Data, out int data) && data >> 8 != 0)
                {
                    // The low byte carries the filter and the high byte keeps the current mode or
                    // data value. For example, data 0x0102 with filter 3 sends 0x0103.
                    IcomLanControl.Request(RigSetting.Data, data & 0xFF00 | filter);
                    return;
                }
                // As in the data case, the high byte is kept and the filter replaces the low byte:
                // mode 0x0501 with filter 2 sends 0x0502.
                IcomLanControl.Request(RigSetting.Mode, mode & 0xFF00 | filter);
            }
        }

        internal enum NewLocalKind
        {
            Regular = 0,
            Contest = 1,
        }

        private struct ThumbRect
        {
            /// <summary>
            /// Stores the four edges, not a width and height.
            /// </summary>
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }
    }
}
