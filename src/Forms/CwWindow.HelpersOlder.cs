using ShackAssistant.Controls;
using ShackAssistant.Helpers;
using ShackAssistant.Helpers.Audio;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace ShackAssistant.Forms;

/// <summary>
/// CW window: decoded text with right-click quick actions, receive and transmit level meters,
/// and the waterfall's appearance settings.
/// </summary>
public sealed partial class CwWindow : Form
{
    private void OpenSoundSettings()
    {
        // Gain belongs in Windows - we never ask the soundcard for a volume it may not impose.
        try { Process.Start(new ProcessStartInfo("control.exe", "mmsys.cpl") { UseShellExecute = true }); }
        catch (Exception ex) { SetStatus($"Could not open the Windows sound settings: {ex.Message}"); }
    }

    private void LayOutMeters(TabPage tab, Label capRx, Label capTx, Button btnSound)
    {
        int w = tab.ClientSize.Width, h = tab.ClientSize.Height;
        // Too small to hold the meters; laying out would give negative sizes, so the last layout
        // is kept.
        if (w < S(40) || h < S(80)) return;

        // Each channel column gets half of what is left after S(12).
        int half = (w - S(12)) / 2;
        int noteH = S(58);
        int soundH = S(24);
        int barTop = S(46);

        // The two bars stretch with the tab; the note and the button sit under them.
        int barH   = Math.Max(S(60), h - soundH - S(4) - noteH - S(6) - barTop);

        capRx.Location = new Point(S(4), S(4));
        capRx.Size     = new Size(half, S(LabH));
        capTx.Location = new Point(S(8) + half, S(4));
        capTx.Size     = new Size(half, S(LabH));
        _lblRxLevel.Location = new Point(S(4), S(24));
        _lblRxLevel.Size     = new Size(half, S(LabH));
        _lblDrive.Location    = new Point(S(8) + half, S(24));
        _lblDrive.Size        = new Size(half, S(LabH));

        // Each slider and its bar form a pair, centred under its own channel caption.
        int sliderW = S(45);
        int barW = S(14);
        int gap = S(6);
        int pair = sliderW + gap + barW;
        // The right pair uses the same S(8) + half origin as the transmit caption, so both pairs
        // line up under their captions.
        int pairLeft = S(4) + (half - pair) / 2,
            rightPairLeft = S(8) + half + (half - pair) / 2;

        _tbRxLevel.Location = new Point(pairLeft, barTop);     _tbRxLevel.Size = new Size(sliderW, barH);
        // The bar starts S(4) lower and is S(8) shorter than its slider, which centres it on the
        // slider's height.
        _barRx.Location     = new Point(pairLeft + sliderW + gap,  barTop + S(4)); _barRx.Size = new Size(barW, barH - S(8));
        _tbDrive.Location   = new Point(rightPairLeft, barTop); _tbDrive.Size   = new Size(sliderW, barH);
        _barTx.Location     = new Point(rightPairLeft + sliderW + gap,  barTop + S(4)); _barTx.Size = new Size(barW, barH - S(8));
        _lblRxNote.Location  = new Point(S(4), barTop + barH + S(4));
        _lblRxNote.Size      = new Size(w - S(8), noteH);

        // Placed from the note's Bottom, so it follows any change to noteH.
        btnSound.Location = new Point(S(4), _lblRxNote.Bottom);
        btnSound.Size     = new Size(w - S(8), soundH);
    }

    #region Right-click quick actions

    private void BuildTextContextMenu()
    {
        var ctx = new ContextMenuStrip();
        _cwTextCtx = ctx;

        var noCall = new ToolStripMenuItem("No callsign");
        ctx.Items.Add(noCall);

        var miCopy = ctx.Items.Add("Copy", null, (s, e) =>
        {
            // Prefer a selection; otherwise take the token under the pointer.
            var t = _txtDecoded.SelectedText.Length > 0 ? _txtDecoded.SelectedText : _clickedWord;
            // Clipboard.SetText throws on an empty string, so nothing is copied when there is
            // neither a selection nor a word under the pointer.
            if (t.Length > 0) Clipboard.SetText(t);
        });

        ToolStripItem Set(string label, Action<string> set) => ctx.Items.Add(label, null, (s, e) =>
        {
            // With no word under the pointer the field is left as it was rather than cleared.
            if (_clickedWord.Length == 0) return;
            set(_clickedWord);
            SetStatus($"{label}: {_clickedWord}");
        });

        var miName     = Set("Name",           w => _qName.Text = w);
        var miLocator  = Set("Locator",        w => _qLocator.Text = w.ToUpperInvariant());
        var miRstR     = Set("Received (RST)",  w => _qRstR.Text = NormaliseShorthand(w));
        var miRstS     = Set("Sent (RST)", w => _qRstS.Text = NormaliseShorthand(w));
        var miRcvdExch = Set("Rcvd Exch",    w => _qExR.Text = w.ToUpperInvariant());
        var miSentExch = Set("Sent Exch",     w => _qExS.Text = w.ToUpperInvariant());
        // Remarks accumulate: each pick is appended after a single space instead of replacing the
        // text.
        var miRemarks  = Set("Remarks",        w => _qComment.Text = _qComment.TextLength == 0 ? w : _qComment.Text + " " + w);

        var miAlert    = ctx.Items.Add("Add Alert",           null, (s, e) =>
        {
            if (_clickedWord.Length == 0) return;
            // With no alert handler attached, nothing is added.
            _addAlert?.Invoke(_clickedWord);
            SetStatus($"Alert added for {_clickedWord}");
        });
        // EscapeDataString keeps a portable call such as a slash form in one path segment, because
        // "/" becomes "%2F".
        var miQrz      = ctx.Items.Add("Lookup QRZ",          null, (s, e) =>
            OpenUrl($"https://www.qrz.com/db/{Uri.EscapeDataString(_clickedWord)}"));

        ctx.Opening += (s, e) =>
        {
            bool hasToken = _clickedWord.Length > 0;
            // Copy stays enabled without a token because it can still use a text selection.
            foreach (var o in ctx.Items)
                if (o is ToolStripMenuItem mi) mi.Enabled = hasToken || mi.Text == "Copy";
            ctx.Text = _clickedWord;   // never shown

            // The callsign and exchange-field items are rebuilt on every opening, so the previous
            // ones are removed and disposed first, or they would pile up.
            foreach (var i in _callItems) { ctx.Items.Remove(i); i.Dispose(); }
            _callItems.Clear();
            foreach (var i in _fieldItems) { ctx.Items.Remove(i); i.Dispose(); }
            _fieldItems.Clear();

            // The callsign candidates first.  With none, the clicked word itself is offered - but
            // only if it passes the same plausibility test as a decode.
            var trimmedWord = CwCallsign.TrimEnds(_clickedWord.Trim().ToUpperInvariant());
            // A word carrying a signal report, or one that fails the callsign test, is dropped so
            // it is never offered as a call.
            if (CwCallsign.CarriesReport(trimmedWord) || !CwCallsign.LooksReal(trimmedWord)) trimmedWord = "";
            var candidates = _callCandidates.Count > 0
                ? _callCandidates
                : (trimmedWord.Length > 0 ? [trimmedWord] : (List<string>)[]);
            int at = 0;
            foreach (var c in candidates)
            {
                var cMi = new ToolStripMenuItem($"Callsign: {c}");
                cMi.Click += (s2, e2) => TakeCallsign(c);
                // Inserting at a rising index keeps the candidates in list order at the very top
                // of the menu.
                ctx.Items.Insert(at++, cMi);
                _callItems.Add(cMi);
            }
            noCall.Available = candidates.Count == 0;
            noCall.Enabled = false;   // disabled by design - it is a reading of the lists, not an action

            // In a contest only the locator, the received report and the received exchange stay on offer.
            bool contestOn = ContestOn;
            foreach (ToolStripItem item in ctx.Items)
                if (item != noCall && !(item is ToolStripMenuItem m2 && _callItems.Contains(m2))
                    && !(item is ToolStripMenuItem m3 && _fieldItems.Contains(m3)))
                    item.Available = item is ToolStripSeparator
                        ? !contestOn
                        : !contestOn || item.Text is "Locator" or "Received (RST)" or "Rcvd Exch";

            // With a call already in the quick log, Rcvd Exch moves to the top.
            ctx.Items.Remove(miRcvdExch);
            // Rcvd Exch was removed first, so IndexOf(miSentExch) finds its old neighbour and the
            // item goes back just above Sent Exch.
            if (_qCall.Text.Trim().Length > 0) ctx.Items.Insert(0, miRcvdExch);
            else ctx.Items.Insert(ctx.Items.IndexOf(miSentExch), miRcvdExch);

            // One item per field of the contest's exchange, right after Rcvd Exch.
            int j = ctx.Items.IndexOf(miRcvdExch) + 1;
            foreach (var (label, target) in _quickLog.ContestBoxes)
            {
                var mi = new ToolStripMenuItem(label);
                mi.Click += (s2, e2) => target.Text = _clickedWord.Trim().ToUpperInvariant();
                // These items are created after the enable pass above, so they take the token rule
                // themselves.
                mi.Enabled = hasToken;
                ctx.Items.Insert(j++, mi);
                _fieldItems.Add(mi);
            }
        };

        _txtDecoded.ContextMenuStrip = new ContextMenuStrip();  // keeps the default text-box menu away
    }

    #endregion

    // ---- Waterfall appearance sliders ----------------------------------------------------------
    private GroupBox BuildWaterfallTab()
    {
        var box = new GroupBox { Dock = DockStyle.Fill, Padding = new Padding(Scale(8)) };
        var bar = new Panel { Dock = DockStyle.Top, Height = Scale(26) };
        box.Controls.Add(bar);

        // Orientation: two mutually exclusive toggle buttons, vertical on the left,
        // horizontal on the right.
        _chkVertical    = Button("Vertical",    90);
        _chkHorizontal  = Button("Horizontal",  90);
        _chkAutoContrast = Button("Auto-normalize", 100, wrap: true, h: 22);
        _chkAutoContrast.Dock = DockStyle.Left;
        _chkAutoContrast.Checked = true;
        _chkVertical.Checked     = !_waterfall.Horizontal;
        _chkHorizontal.Checked   = _waterfall.Horizontal;
        _chkAutoContrast.CheckedChanged += (s, e) => _waterfall.AutoNormalise = _chkAutoContrast.Checked;
        // Unchecking also fires this handler; only the button being checked switches the
        // orientation.
        _chkVertical.CheckedChanged     += (s, e) => { if (!_loadingColours) { if (_chkVertical.Checked) SetHorizontal(false); else ShowColourRow(); } };
        _chkHorizontal.CheckedChanged   += (s, e) => { if (!_loadingColours) { if (_chkHorizontal.Checked) SetHorizontal(true); else ShowColourRow(); } };
        bar.Controls.Add(_chkAutoContrast);
        bar.Controls.Add(Divider());
        bar.Controls.Add(_chkVertical);
        bar.Controls.Add(_chkHorizontal);

        // How fast the horizontal waterfall advances, in columns per second.
        var lblWfSpeed = new Label { AutoSize = true, Text = "Speed:", Anchor = AnchorStyles.Right };
        _cboWfSpeed = new ComboBox
        {
            Width = Scale(48), DropDownStyle = ComboBoxStyle.DropDownList,
            Anchor = AnchorStyles.Right,
        };
        foreach (var sp in WfSpeeds) _cboWfSpeed.Items.Add($"{sp}/s");
        int si = Array.IndexOf(WfSpeeds, _hColsPerSec);
        // Reads the stored rate; if it is not one of WfSpeeds, 30/s is selected.
        _cboWfSpeed.SelectedIndex = si < 0 ? Array.IndexOf(WfSpeeds, 30) : si;   // an unknown stored rate falls back to 30/s
        _cboWfSpeed.SelectedIndexChanged += (s, e) =>
        {
            // Ignores the empty selection (-1) and changes made while stored settings are being
            // loaded.
            if (_loadingColours || _cboWfSpeed.SelectedIndex < 0) return;
            _hColsPerSec = WfSpeeds[_cboWfSpeed.SelectedIndex];
            // Step is samples per column, e.g. 8000 samples/s at 30/s gives 266. Max(1) keeps it
            // at least one sample when the rate is higher than the sample rate.
            if (_hPace != null) _hPace.Step = Math.Max(1, _hPace.SampleRate / _hColsPerSec);
            _settings.Set("cw", "wf_cols_per_sec", _hColsPerSec);
            _settings.Save();
        };
        var divOrient  = Divider();   // sets the V/H pair off
        var divWfSpeed    = Divider();   // Speed opens its own group, set off from the orientation pair
        lblWfSpeed.Left = divWfSpeed.Left + S(2);
        bar.Controls.Add(divOrient);
        bar.Controls.Add(divWfSpeed);
        bar.Controls.Add(lblWfSpeed);
        bar.Controls.Add(_cboWfSpeed);
        void LayOut()
        {
            int gap = LogicalToDeviceUnits(2), divPad = LogicalToDeviceUnits(8);
            // The V/H pair never moves left of Auto-normalize.
            int stacked = _chkAutoContrast.Right + LogicalToDeviceUnits(16) + _chkVertical.Width + gap;
            int speedWidthGroup = divPad * 2 + lblWfSpeed.Width + gap + _cboWfSpeed.Width;
            // Room is kept at the right edge for the divider and the Speed label and box.
            _chkHorizontal.Left = Math.Max(stacked, bar.ClientSize.Width - divPad - _chkHorizontal.Width-speedWidthGroup);   // right-justified
            _chkVertical.Left   = _chkHorizontal.Left - gap - _chkVertical.Width;
            divOrient.Left = _chkVertical.Left - divPad;
            divWfSpeed.Left    = _chkHorizontal.Right + divPad;
            lblWfSpeed.Left    = divWfSpeed.Left + divPad;
            _cboWfSpeed.Left   = lblWfSpeed.Right + gap;
        }
        // Runs once now and again on every resize of the bar.
        EventHandler layout = delegate { LayOut(); };
        bar.SizeChanged += layout;
        LayOut();

        // Colour scheme, stored separately for the vertical and the horizontal waterfall.
        _cboPalette = new ComboBox { Width = Scale(155), DropDownStyle = ComboBoxStyle.DropDownList };
        foreach (var (name, _) in Palettes.All) _cboPalette.Items.Add(name);
        _cboPalette.SelectedIndexChanged += (s, e) =>
        {
            if (_loadingColours || _cboPalette.SelectedItem is not string name) return;
            _waterfall.Palette = name;
            // Vertical and horizontal keep separate palette keys, so switching orientation does
            // not overwrite the other's scheme.
            _settings.Set("cw", _waterfall.Horizontal ? "wf_palette_h" : "wf_palette", name);
            _settings.Save();
        };
        bar.Controls.Add(SliderLabel("Colours:", Scale(58)));
        bar.Controls.Add(_cboPalette);

        // The waterfall's curve in dB, read live on every column.
        _tbCurve = new VerticalSlider(CwWaterfall.MinimumCurveDb, CwWaterfall.MaximumCurveDb, 30, 48, (s, e) =>
        {
            // The caption follows the slider even while loading; only the waterfall and settings
            // writes are skipped.
            _lblCurve.Text = $"Curve {_tbCurve.Value} dB";
            if (_loadingColours) return;
            _waterfall.CurveDb = _tbCurve.Value;
            _settings.Set("cw", "wf_curve_db", _tbCurve.Value);
            _settings.Save();
        });
        _lblCurve = SliderLabel("Curve 30 dB");

        // Background, as a percentage.
        _tbBackground = new VerticalSlider(0, 100, 30, 80, (s, e) =>
        {
            _lblBackground.Text = $"Background {_tbBackground.Value}%";
            if (_loadingColours) return;
            // Stored as a whole percentage and applied as a fraction, e.g. 30 becomes 0.3f.
            _waterfall.Background = _tbBackground.Value / 100f;
            _settings.Set("cw", "wf_background", _tbBackground.Value);
            _settings.Save();
        }) { PartialDrag = true };
        _lblBackground = SliderLabel($"Background {_tbBackground.Value}%");

        GroupBox Group(string caption, params Control[] controls)
        {
            var g = new GroupBox { Width = Scale(142), Dock = DockStyle.Left, Padding = new Padding(Scale(4), Scale(4), Scale(2), Scale(2)) };
            foreach (var c in controls) g.Controls.Add(c);
            return g;
        }
        var grp = Group("Curve", _lblCurve, _tbCurve);
        var grp2 = Group("Background", _lblBackground, _tbBackground);

        // Docked Bottom, so the strip keeps its height.
        var strip = new Panel { Dock = DockStyle.Bottom, Height = Scale(168) };
        DlgUnits(strip, 144);

        // Docked Left: the group added last takes the left edge.
        strip.Controls.Add(grp2);
        // Added last, Curve takes the left edge and Background sits to its right.
        strip.Controls.Add(grp);

        box.PerformLayout();   // the waterfall's parent must be final before we measure it
        _lastBackgroundBottom = box.Bottom;
        box.Controls.Add(strip);
        return box;
    }

    private static void Recolour(ToggleKey key)
    {
        // The hover and press shades are read from Checked only when this runs, so it must be
        // called again after Checked changes.
        key.FlatAppearance.MouseOverBackColor = key.Checked ? ToggleOver : Color.FromArgb(229, 241, 251);
        key.FlatAppearance.MouseDownBackColor  = key.Checked ? ToggleDown : Color.FromArgb(204, 228, 247);
    }
}
