/*
 * Builds the radio control strip's buttons, drop-downs and track bars, handles their events, and
 * sizes their layout cells, working on the main form's fields from a nested helper. Most handlers
 * read the last known radio value from form._rig, work out the next value and send it with
 * IcomLanControl.Request or IcomLanScope. Value-changed handlers skip sending while
 * form._rxFilling is set, so filling a control from radio state is not sent back to the radio. The
 * PTT handlers share the held flag, so each MicPtt(true) gets exactly one matching MicPtt(false).
 * CaptionsOf and CellWidth work together to give each control a cell wide enough for every text it
 * may show.
 */
using System.Media;
using ShackAssistant.Helpers;
using ShackAssistant.Helpers.IcomLan;
using ShackAssistant.Forms;
using Icom = ShackAssistant.Helpers.IcomLan.RigSetting;

namespace ShackAssistant;

public partial class MainForm
{
    private sealed partial class RigStripHandlers
    {
        // One button per input the radio offers. With more than six inputs the "+" combos and
        // the plain ones get separate rows; a combo row goes without a caption.
        internal Control[] RigStep(Icom s, string caption, string tip, bool combos = false)
        {
            // A radio without this setting gets no row at all, not even the caption.
            if (!IcomLanControl.Has(s)) return [];
            var stack = feat.Inputs.Length > 6;
            // Combo rows exist only when stacking; with six or fewer inputs the plain call already
            // includes the "+" inputs.
            if (combos && !stack) return [];
            List<Control> row = [duv(combos ? "" : caption)];
            foreach (var (name, value) in feat.Inputs)
            {
                // When stacking, a row keeps only the inputs whose "+" matches the row type;
                // otherwise every input lands in the single row.
                if (stack && name.Contains('+') != combos) continue;
                var b = dut(name, tip);
                b.Click += (_, _) => IcomLanControl.Request(s, value);
                // Each button is recorded with its setting and value in form._rigChoices.
                form._rigChoices.Add((s, b, value));
                row.Add(b);
            }
            return [.. row];
        }

        internal void ToggleData(object s, EventArgs e)
        {
            // Data is on when the value's high byte is nonzero; an unknown value counts as off.
            var on = form._rig.TryGetValue(Icom.Data, out var data) && data >> 8 != 0;
            // The filter comes from Mode's low byte, clamped to 1..3, and is 1 if Mode is unknown.
            // For example, Mode 0x0102 with data off sends 0x100 | 2 = 0x102, and data on sends 0.
            var filter = form._rig.TryGetValue(Icom.Mode, out var mode) ? Math.Clamp(mode & 0xff, 1, 3) : 1;
            IcomLanControl.Request(Icom.Data, on ? 0 : 0x100 | filter);
        }

        internal void WidthChanged(object s, EventArgs e)
        {
            // The mode number is Mode's high byte, or 1 if unknown, and it feeds the width
            // conversion for the label.
            var mode = form._rig.TryGetValue(Icom.Mode, out var mv) ? mv >> 8 : 1;
            form._lblWidth.Text = IcomLanControl.WidthText(IcomLanControl.WidthHz(form._tbWidth.Value, mode));
            // The label updates on every change, but a request goes out only when the move did not
            // come from filling.
            if (!form._rxFilling)
                IcomLanControl.Request(Icom.Width, form._tbWidth.Value);
        }

        /// <summary>
        /// Sends 0 only when the current shape is exactly 1; any other or unknown value sends 1.
        /// </summary>
        internal void ToggleShape(object s, EventArgs e) =>
            IcomLanControl.Request(Icom.Shape, form._rig.TryGetValue(Icom.Shape, out var v) && v == 1 ? 0 : 1);

        internal TrackBar PbtBar(Icom set, Label val)
        {
            // The full 0–255 range goes straight to the radio, and PbtText turns the raw position
            // into the shown text.
            var bar = new TrackBar { AutoSize = false, Minimum = 0, Maximum = 255, TickStyle = TickStyle.None, SmallChange = 4, LargeChange = 16 };
            bar.ValueChanged += (_, _) =>
            {
                val.Text = PbtText(bar.Value);
                if (!form._rxFilling)
                    IcomLanControl.Request(set, bar.Value);
            };
            ToolTipExtensions.Tip(form._scopeTips, bar, "Twin PBT: the middle (0) is no shift; both together narrow or move the passband.");
            return bar;
        }

        internal bool NotShapeOrPbt(Control c) => c != form._btnShape && c != pbt;

        internal Button VfoKey(string text, int sel, string tip)
        {
            var b = dut(text, tip);
            b.Click += (_, _) => IcomLanControl.Request(Icom.Vfo, sel);
            // The key and its selector are stored in form._vfoKeys.
            form._vfoKeys.Add((b, sel));
            return b;
        }

        // The wheel steps through the memory banks, wrapping at either end.
        internal void BankWheel(object s, MouseEventArgs e)
        {
            var banks = IcomLanScope.Banks;
            var i = Array.IndexOf(banks, form._memBank);
            // A bank not in the list jumps to the first one whatever the wheel direction. Adding
            // Length keeps the modulo non-negative: with 4 banks at index 0, scrolling down gives
            // (0 - 1 + 4) % 4 = 3.
            i = i < 0 ? 0 : (i + (e.Delta > 0 ? 1 : -1) + banks.Length) % banks.Length;
            IcomLanScope.RequestBank(banks[i]);
        }

        /// <summary>
        /// Cycles 1→2→3→1 through v % 3 + 1, so 3 becomes 1; an unknown AGC value sends 2.
        /// </summary>
        internal void CycleAgc(object s, EventArgs e) =>
            IcomLanControl.Request(Icom.Agc, form._rig.TryGetValue(Icom.Agc, out var v) ? v % 3 + 1 : 2);

        internal void PreampClick(object s, EventArgs e)
        {
            // The step menus are rebuilt before every drop-down.
            form.BuildStepMenus();
            ShowDropInside(form._preampMenu, form._btnPreamp);
        }

        internal void AttClick(object s, EventArgs e)
        {
            form.BuildStepMenus();
            ShowDropInside(form._attMenu, form._btnAtt);
        }

        internal void SetRfGain(int v)
        {
            IcomLanScope.RequestLevel(RxLevel.RfGain, v);
            // The level is requested from the radio and then mirrored on the form immediately.
            form.MirrorLevel(RxLevel.RfGain, v);
        }

        internal void SetSquelch(int v)
        {
            IcomLanScope.RequestLevel(RxLevel.Squelch, v);
            form.MirrorLevel(RxLevel.Squelch, v);
        }

        /// <summary>
        /// The Antenna value packs TX in bit 0 and RX in the high byte; both read as 0 when
        /// unknown.
        /// </summary>
        internal int AntennaTx() => form._rig.TryGetValue(Icom.Antenna, out var v) ? v & 1 : 0;

        internal int AntennaRx() => form._rig.TryGetValue(Icom.Antenna, out var v) ? v >> 8 : 0;

        /// <summary>
        /// Flips only the TX bit and keeps the RX byte, e.g. 0x0100 becomes 0x0101.
        /// </summary>
        internal void ToggleAntenna(object s, EventArgs e) =>
            IcomLanControl.Request(Icom.Antenna, AntennaRx() << 8 | AntennaTx() ^ 1);

        internal Button ToneDrop(Icom set, string name, string tip)
        {
            var b = dut(name + " 88.5 ▾", tip);
            var menu = new ContextMenuStrip();
            foreach (var tone in IcomLanControl.CtcssTones)
            {
                // The tone value kept in Tag is what the Opening handler compares against.
                var item = new ToolStripMenuItem(IcomLanControl.ToneText(tone) + " Hz") { Tag = tone };
                item.Click += (_, _) => IcomLanControl.Request(set, tone);
                menu.Items.Add(item);
            }
            menu.Opening += (_, _) =>
            {
                // An unknown setting uses -1, so no entry is checked unless a tone equals it.
                var current = form._rig.TryGetValue(set, out var v) ? v : -1;
                foreach (ToolStripMenuItem entry in menu.Items)
                    entry.Checked = (int)entry.Tag! == current;
            };
            // The menu is also kept in form._stripPops.
            form._stripPops.Add(menu);
            b.Click += (_, _) => ShowDropInside(menu, b);
            return b;
        }

        internal void TxBarsInvalidated(object s, InvalidateEventArgs e) => form._txBarsRepaint?.Invoke(s, e);

        internal void SDialInvalidated(object s, InvalidateEventArgs e) => form._sDialRepaint?.Invoke(s, e);

        // Enter tunes the typed frequency (a beep if it doesn't parse); Escape restores the radio's.
        internal void RigFreqKeyDown(object s, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Enter)
            {
                // Suppressing the key press stops the text box from handling Enter itself.
                e.SuppressKeyPress = true;
                if (ParseFreqEntry(form._txtRigFreq.Text) is { } hz)
                {
                    form.TuneDisplayed(hz);
                    // After tuning, the box is rewritten in the standard FreqText form of the
                    // parsed value.
                    form._txtRigFreq.Text = FreqText(hz);
                }
                else
                    SystemSounds.Beep.Play();
                form._txtRigFreq.SelectAll();
                return;
            }
            if (e.KeyCode == Keys.Escape)
            {
                e.SuppressKeyPress = true;
                // The shown-text record is cleared before ShowRigFreq(true) refills the box with
                // the radio's frequency.
                form._rigFreqShown = "";
                form.ShowRigFreq(true);
                form._txtRigFreq.SelectAll();
            }
        }

        /// <summary>
        /// BeginInvoke delays SelectAll until the focus change has finished, so a click that gave
        /// the box focus does not undo the selection.
        /// </summary>
        internal void RigFreqEnter(object s, EventArgs e) => form.BeginInvoke(new Action(SelectRigFreqText));

        internal void SelectRigFreqText() => form._txtRigFreq?.SelectAll();

        internal void RigFreqLeave(object s, EventArgs e)
        {
            form._rigFreqShown = "";
            form.ShowRigFreq(true);
        }

        internal void ToggleScopePause(object s, EventArgs e)
        {
            // Flipping the pause flag is followed by refreshing both the scope block and the rig
            // settings.
            form._scopePaused = !form._scopePaused;
            form.ShowScopeBlock();
            form.ShowRigSettings();
        }

        internal void CycleScopeMode(object s, EventArgs e)
        {
            // When the radio lists scope modes the value steps through their indices, so with 3
            // modes a current value of 2 wraps to 0. With no list it toggles between 0 and 1.
            var modes = RigFeatures.For(form._stripRadio ?? "").ScopeModes;
            var current = form._rig.TryGetValue(Icom.ScopeFixed, out var v) ? v : 0;
            IcomLanControl.Request(Icom.ScopeFixed, modes != null ? (current + 1) % modes.Length : current == 1 ? 0 : 1);
        }

        internal void ScopeRefChanged(object s, EventArgs e)
        {
            // The reference level goes out in hundredths, e.g. -20.5 becomes -2050.
            if (!form._rxFilling)
                IcomLanControl.Request(Icom.ScopeRef, (int)(form._nudRef.Value * 100));
        }

        internal void ToggleVbw(object s, EventArgs e) =>
            IcomLanControl.Request(Icom.ScopeVbw, form._rig.TryGetValue(Icom.ScopeVbw, out var v) && v == 1 ? 0 : 1);

        // The scope's PTT button keys only while the left button is held on it.
        internal void ReleasePtt()
        {
            // The held guard makes release safe to call from mouse-up, capture loss and hiding
            // alike; only the first call unkeys.
            if (!held) return;
            held = false;
            form.MicPtt(false);
        }

        internal void PttMouseDown(object s, MouseEventArgs e)
        {
            // Other buttons and repeated presses while already keyed are ignored.
            if (e.Button != MouseButtons.Left || held) return;
            held = true;
            form.MicPtt(true);
        }

        internal void PttMouseUp(object s, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left) ReleasePtt();
        }

        internal void PttCaptureChanged(object s, EventArgs e)
        {
            // Losing mouse capture, for example when focus moves away mid-press, unkeys just as a
            // mouse-up would.
            if (!form._btnScopePtt.Capture) ReleasePtt();
        }

        internal void PttVisibleChanged(object s, EventArgs e)
        {
            if (!form._btnScopePtt.Visible) ReleasePtt();
        }

        internal Label HeaderLabel(string t) => new()
        {
            Text = t,
            AutoSize = false,
            TextAlign = ContentAlignment.MiddleCenter,
            Font = new Font("Arial", 10f, FontStyle.Bold),
            BorderStyle = BorderStyle.FixedSingle,
            Size = new Size(Dun(VolumeW), Dun(ScopeHeaderH)),
        };

        // Every text a button may show, so its cell fits the widest.
        internal string[] CaptionsOf(Control c)
        {
            if (c == form._btnAgc) return ["AGC-FAST", "AGC-MID", "AGC-SLOW"];
            // Lists pair every possible caption with the fallback caption, so the cell fits
            // whichever is widest.
            if (c == form._btnPreamp) return [.. IcomLanScope.Caps.Preamps.Select(p => p + " ▾").Append("P.AMP ▾")];
            if (c == form._btnAtt) return [.. IcomLanScope.Caps.AttDb.Select(d => "ATT " + d + " dB ▾").Append("ATT ▾")];
            if (c == form._btnScopeOn) return ["Scope ON", "Scope OFF"];
            if (c == form._btnScopeFixed) return RigFeatures.For(form._stripRadio ?? "").ScopeModes ?? new[] { "CENTER", "FIXED" };
            if (c == form._btnVbw) return ["VBW NAR", "VBW WIDE"];
            if (c == form._btnShape) return ["SHARP", "SOFT"];
            if (c == form._btnToneFreq) return ["Tone 254.1 ▾"];
            if (c == form._btnTsqlFreq) return ["TSQL 254.1 ▾"];
            if (c == form._btnRoof)
                return [.. (RigFeatures.For(form._stripRadio ?? "").Roofings ?? Array.Empty<(string, int)>())
                    .Select(r => "R.FIL " + r.Item1 + " ▾").Append("R.FIL ▾")];
            // Any other control only ever shows its current text.
            return [c.Text];
        }

        internal int CellWidth(Control c, int capW)
        {
            switch (c)
            {
                case TrackBar:
                    return Dun(110);
                case MeterBar:
                    return Dun(100);
                case NumericUpDown nud:
                    // The RIT box is sized for "-9990" and the others for "-20.0", plus room for
                    // the spin buttons.
                    return TextRenderer.MeasureText(nud == form._nudRit ? "-9990" : "-20.0", font).Width + Dun(26);
                case ComboBox combo:
                    // DefaultIfEmpty keeps Max from throwing on an empty combo; the items must be
                    // strings.
                    return combo.Items.Cast<string>().DefaultIfEmpty("").Max(text => TextRenderer.MeasureText(text, font).Width) + Dun(DeafSeconds);
                case Label { Tag: "caption" }:
                    return capW;
                case Label { Tag: "gap" }:
                    return Dun(8);
                case Label lbl when lbl == form._lblMemCh:
                    return TextRenderer.MeasureText("Ch 999", lbl.Font).Width + Dun(4);
                case Label lbl when lbl == form._lblVfoMine || lbl == form._lblVfoOther:
                    return new[] { "VFO B", "MAIN", "Ch 999", IcomLanScope.HasBanks ? "Bk 99  Ch 99" : "" }
                        .Max(text => TextRenderer.MeasureText(text, lbl.Font).Width) + Dun(10);
                case Label lbl:
                    // A plain label is sized for the sample text in its Tag, or for "100%" when
                    // Tag is not a string.
                    return TextRenderer.MeasureText(lbl.Tag as string ?? "100%", font).Width + Dun(4);
                case SMeterDial:
                    return Dun(210);
                case TextBox box when box == form._txtRigFreq || box == form._txtOther:
                    return form.FreqBoxW(box.Font);
                default:
                    // Other controls get the widest of their possible captions plus padding.
                    return CaptionsOf(c).Max(text => TextRenderer.MeasureText(text, c.Font).Width) + Dun(12);
            }
        }

        /// <summary>
        /// Measures with the strip's own font rather than a control's font.
        /// </summary>
        internal int TextWidth(string t) => TextRenderer.MeasureText(t, font).Width;
    }
}
