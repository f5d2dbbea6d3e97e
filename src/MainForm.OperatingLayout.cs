using System.Drawing;
using System.Windows.Forms;
using ShackAssistant.Helpers;
using ShackAssistant.Forms;

namespace ShackAssistant;

public partial class MainForm : System.Windows.Forms.Form
{
    private void LayoutMyStationFrame()
    {
        if (_contestState?.On ?? false) return; // contest strip is in charge

        Font lfont = lblMyCallsign.Font, bfont = txtMyCallsign.Font;
        int left = Px(8), gapCB = Px(6), gapBB = Px(10);
        // Rows are at least 20 px high; when two rows don't fit the frame, the
        // row gap goes and each row gets half the height.
        int labH = Math.Max(Px(20), TextRenderer.MeasureText("Wg", bfont).Height + Px(8));
        Rectangle fr = pnlMyStation.DisplayRectangle;
        int rowGap = Px(2);
        if (2 * labH + rowGap > fr.Height) { rowGap = 0; labH = fr.Height / 2; }
        // This centres the two rows vertically. For example, height 60, labH 24 and rowGap 2 give
        // y1 = top + 5 and y2 = y1 + 26.
        int y1 = fr.Top + Math.Max(0, (fr.Height - (2 * labH + rowGap)) / 2), y2 = y1 + labH + rowGap;
        // Row 1: Callsign | Operator; row 2: Locator | Location -- aligned columns,
        // the location button filling the space to the frame's edge.
        int lcW = TextW(new[] { lblMyCallsign.Text, lblMyLocator.Text }, lfont) + Px(4);
        int lrW = TextW(new[] { lblMyOperator.Text, lblMyLocation.Text }, lfont) + Px(4);
        int valW = TextW(new[] { "3DA0RS/MM", "JO00AA00", txtMyCallsign.Text, btnMyLocator.Text, btnMyOperator.Text }, bfont) + Px(10);
        int x0 = left, x1 = x0 + lcW + gapCB, x2 = x1 + valW + gapBB, x3 = x2 + lrW + gapCB;
        int frameW = pnlMyStation.Width - left;
        lblMyCallsign.SetBounds(x0, y1, lcW, labH);
        txtMyCallsign.SetBounds(x1, y1, valW, labH);
        lblMyOperator.SetBounds(x2, y1, lrW, labH);
        btnMyOperator.SetBounds(x3, y1, valW, labH);
        lblMyLocator.SetBounds(x0, y2, lcW, labH);
        btnMyLocator.SetBounds(x1, y2, valW, labH);
        lblMyLocation.SetBounds(x2, y2, lrW, labH);
        // The location button never goes below Px(40), even if that runs past the frame.
        btnMyLocation.SetBounds(x3, y2, Math.Max(Px(40), frameW - x3), labH);
        btnMyLocation.Text = FitWithEllipsis(_settings.StationLocation, bfont, btnMyLocation.Width - Px(8));
    }

    private static string FitWithEllipsis(string text, Font font, int width)
    {
        if (TextRenderer.MeasureText(text, font).Width <= width) return text;
        // Characters are dropped from the end one at a time, and trailing spaces are trimmed
        // before the ellipsis. If nothing fits, only "…" is returned.
        for (int n = text.Length - 1; n > 0; n--)
        {
            string s = text[..n].TrimEnd() + "…";
            if (TextRenderer.MeasureText(s, font).Width <= width) return s;
        }
        return "…";
    }

    private void MoveOperatingControls(bool toFrame)
    {
        Control to = toFrame ? pnlMyStation : grpQsoEntry;
        Control from = toFrame ? grpQsoEntry : pnlMyStation;
        // Only the first control is checked, since all of _operating move together; the list must
        // not be empty.
        if (_operating[0].Parent == to) return;
        foreach (Control c in _operating)
        {
            from.Controls.Remove(c);
            to.Controls.Add(c);
            // Moving back restores the font and bounds saved for each control; moving into the
            // frame leaves placement to LayoutOperatingFrame.
            if (!toFrame) { c.Font = _entryOrigFont[c]; c.Bounds = _entryOrigBounds[c]; }
        }
    }

    private void LayoutOperatingFrame()
    {
        // Two rows:
        //  1. Operator | Operator btn | operating info | transverter mark | Score
        //  2. Band | Mode | Frequency
        Font small = new("Arial", 9F), bold = new("Arial", 10F, FontStyle.Bold);
        foreach (Control c in _operating) c.Font = c is Label or CheckBox ? small : bold;
        // These are set after the loop so they override it if the controls are among _operating.
        chkTrackFreq.Font = new Font("Arial", 9F, FontStyle.Bold);
        lblTrvMark.Font = new Font("Arial", 9F, FontStyle.Bold);
        int left = Px(8), gap = Px(10), gapS = Px(6), labW = Px(20), scoreMin = Px(16), rowH = Px(24), row2 = Px(44), row2H = Px(24), labH = Px(18);

        // Cell widths follow the content: comboboxes exactly fit their longest
        // item, the frequency box the longest it might hold.
        int cbW = TextW(cmbBand.Items.Cast<object>().Select(o => o.ToString() ?? ""), bold) + labW;
        int mdW = TextW(cmbMode.Items.Cast<object>().Select(o => o.ToString() ?? ""), bold) + labW;
        int fqW = TextW(new[] { "1296.100.00" }, bold) + gapS + Px(6);
        int labelW = TextW(new[] { lblBand.Text }, small) + gapS;
        int modeLabW = TextW(new[] { lblMode.Text }, small) + gapS;
        int freqLabW = TextW(new[] { lblFreq.Text }, small) + gapS;
        // When band, mode and frequency don't fit the row, the band and mode boxes
        // share what is left in proportion, each at least the minimum box width.
        int avail = pnlMyStation.ClientSize.Width - 2 * left - (labelW + modeLabW + freqLabW) - 3 * Px(2) - 2 * gap;
        if (cbW + mdW + fqW > avail)
        {
            // The pool never drops below two minimum boxes, so on a narrow frame the row can run
            // past the edge. For example, cbW 120, mdW 180, fqW 100 and avail 300 give pool 200,
            // so cbW becomes 80 and mdW 120.
            int ms = Px(ContestBoxMin), pool = Math.Max(2 * ms, avail - fqW);
            cbW = Math.Max(ms, pool * cbW / Math.Max(1, cbW + mdW)); mdW = Math.Max(ms, pool - cbW);
        }
        int x = left;
        // Put moves x along through the closure and centres each label on its box's row.
        void Put(Label lab, Control val, int labW2, int valW2) { lab.SetBounds(x, row2 + (row2H - labH) / 2, labW2, labH); x += labW2 + Px(2); val.SetBounds(x, row2, valW2, row2H); x += valW2 + gap; }
        Put(lblBand, cmbBand, labelW, cbW);
        Put(lblMode, cmbMode, modeLabW, mdW);
        Put(lblFreq, txtFrequency, freqLabW, fqW);
        chkTrackFreq.Visible = false;

        // The Score button is created once and reused on every layout.
        _btnScore ??= MakeScoreKey();
        int scW = TextW(new[] { _btnScore.Text }, _btnScore.Font) + Px(18);
        _btnScore.SetBounds(pnlMyStation.ClientSize.Width - left - scW, scoreMin, scW, rowH);

        int opBtnW = TextW(new[] { btnMyOperator.Text, "PA/TORVEVO/P", "3DA0RS/MM" }, btnMyOperator.Font) + Px(10) + Px(4);
        int opLabW = TextW(new[] { lblMyOperator.Text }, small) + gapS;
        lblMyOperator.SetBounds(left, scoreMin + (rowH - labH) / 2, opLabW, labH);
        btnMyOperator.SetBounds(lblMyOperator.Right + Px(2), scoreMin, opBtnW, rowH);

        _lblOperating ??= new Label { AutoSize = false, AutoEllipsis = true, Font = new Font("Arial", 9F, FontStyle.Bold), TextAlign = ContentAlignment.MiddleLeft };
        // The label is added to the frame only once.
        if (_lblOperating.Parent == null) pnlMyStation.Controls.Add(_lblOperating);
        int rx = _btnScore.Left - gap;
        // The transverter mark takes space left of Score only when it has text.
        int trvW = lblTrvMark.Text.Length > 0 ? TextW(new[] { lblTrvMark.Text }, lblTrvMark.Font) + Px(8) : 0;
        if (trvW > 0) { lblTrvMark.SetBounds(rx - trvW, scoreMin + (rowH - labH) / 2, trvW, labH); rx = lblTrvMark.Left - gap; }
        int lx = btnMyOperator.Right + gap;
        // The operating info fills the space between the operator button and rx, and is at least
        // Px(40) wide.
        _lblOperating.SetBounds(lx, scoreMin, Math.Max(Px(40), rx - lx), rowH);
    }

    private Button MakeScoreKey()
    {
        var b = new Button { Text = "Score", Font = new Font("Arial", 9F, FontStyle.Bold), TabStop = false, UseVisualStyleBackColor = true };
        b.Click += (_, _) => OpenScore();
        pnlMyStation.Controls.Add(b); return b;
    }

    private void LogbookContentsChanged()
    {
        UpdateTitle();
        UpdateWorkedBefore();
        UpdateOperatingInfo();
        // The dupe check reruns on the current call box text, so a call typed earlier is checked
        // against the changed logbook.
        UpdateContestDupe(txtCallsign.Text);
        _scoreWindow?.Refresh_();
        ShoutMyChanges();
    }

    // Offers the running contest's sections as suggestions in the box;
    // without a section list the suggestions are switched off
    private void ApplySectionSuggestions(TextBox box)
    {
        var sections = Contest.On ? Contest.Sections : null;
        if (sections is not { Count: > 0 })
        {
            box.AutoCompleteMode = AutoCompleteMode.None;
            box.AutoCompleteSource = AutoCompleteSource.None;
            box.AutoCompleteCustomSource = null;
            return;
        }
        var coll = new AutoCompleteStringCollection();
        foreach (string code in sections.Values) coll.Add(code);
        box.AutoCompleteCustomSource = coll;
        box.AutoCompleteSource = AutoCompleteSource.CustomSource;
        box.AutoCompleteMode = AutoCompleteMode.Suggest;
    }

    private static void ClearSuggestions(TextBox box)
    {
        box.AutoCompleteMode = AutoCompleteMode.None;
        box.AutoCompleteSource = AutoCompleteSource.None;
        box.AutoCompleteCustomSource = null;
    }

    // The center cell names the contest while one is on
    private void UpdateOperatingInfo()
    {
        // Outside a contest the label keeps its previous text.
        if (_lblOperating == null || !Contest.On) return;
        _lblOperating.Text = Contest.Name;
    }

    // The original entry columns: 0 = Callsign, 1 = sent exchange,
    // anything else = received exchange
    private (int LabX, int LabW, int BoxX, int BoxW) EntryCol(int fld) => fld switch
    {
        0 => (_entryOrigBounds[lblCallsign].Left, _entryOrigBounds[lblCallsign].Width, _entryOrigBounds[txtCallsign].Left, _entryOrigBounds[txtCallsign].Width),
        1 => (_entryOrigBounds[lblSentEx].Left, _entryOrigBounds[lblSentEx].Width, _entryOrigBounds[txtSentEx].Left, _entryOrigBounds[txtSentEx].Width),
        _ => (_entryOrigBounds[lblRcvEx].Left, _entryOrigBounds[lblRcvEx].Width, _entryOrigBounds[txtRcvEx].Left, _entryOrigBounds[txtRcvEx].Width),
    };

    /// <summary>
    /// This keeps each control's own offset within its row. For example, with the call box at 20, a
    /// row step of 30 and a control originally at top 52 in row 1, the offset is 2, so in row 2 it
    /// lands at 82.
    /// </summary>
    private int EntryTop(Control c, int row) => _entryOrigBounds[txtCallsign].Top + row * _entryRowStep + (_entryOrigBounds[c].Top - (_entryRowOf[c] * _entryRowStep + _entryOrigBounds[txtCallsign].Top));

    private int LayoutContestEntry()
    {
        // Every entry control still in the group is hidden; LayoutContestRow shows again only the
        // cells it places.
        foreach (var row in _entryRows) foreach (var c in row) if (c.Parent == grpQsoEntry) c.Visible = false;

        // The RST boxes are just wide enough for four digits, never wider than
        // their usual box.
        int qschalf = Math.Min(_entryOrigBounds[txtSent].Width, TextRenderer.MeasureText("5999", txtSent.Font).Width + Px(8));

        // The call box keeps its usual width
        int gap = _entryOrigBounds[txtCallsign].Width;
        var cells = new List<ContestCell>
        {
            new(lblCallsign, txtCallsign, btnCallLookup, gap, 0),
            new(lblSent, txtSent, null, qschalf, 0),
            new(lblSentEx, txtSentEx, null, 0, ContestWeight(txtSentEx)),
            new(lblReceived, txtReceived, null, qschalf, 0),
            new(lblRcvEx, txtRcvEx, null, 0, ContestWeight(txtRcvEx)),
        };
        // Extra fields take their Min as the share weight.
        foreach (var f in _contestFields) cells.Add(new ContestCell(f.Label, f.Value, null, 0, f.Min));
        LayoutContestRow(cells);

        // tab order left to right, the sent exchange box is skipped
        int tab = 0;
        foreach (var c in cells) { c.Box.TabIndex = tab++; c.Box.TabStop = c.Box != txtSentEx; }
        return 2;
    }

    // Widens the window by the contest's extra width (back to the original width
    // without a contest); while maximized this waits for the restore
    private void ApplyContestWidth()
    {
        // A zero original width means nothing has been recorded yet to size against.
        if (_clientOrigWidth == 0) return;
        if (WindowState == FormWindowState.Maximized) { _sizeAfterRestore = true; return; }

        int target = _clientOrigWidth + (Contest.On ? _contestExtraW : 0);
        if (ClientSize.Width == target) return;
        ClientSize = new Size(target, ClientSize.Height);
        // The rig control group grows by the same amount as the window.
        if (grpRigControl != null) grpRigControl.Width = _rigOrigWidth + (target - _clientOrigWidth);
    }

    private int ContestWeight(Control box)
        => _contestWeight.TryGetValue(box, out int w) ? w : 0;

    // Lays out one row of cells: fixed cells keep their width, every other box
    // shares the leftover width by its weight, each label sits above its own box
    // and the gaps stay constant
    private void LayoutContestRow(List<ContestCell> cells)
    {
        var (c0X, c0LW, b0X, b0W) = EntryCol(0);
        var (_, _, b2X, b2W) = EntryCol(2);
        var (d1X, _, _, _) = EntryCol(1);
        // This gap comes from the original layout and is used between all cells.
        int gap = d1X - (b0X + b0W);                   // the Callsign -/- exchanges gap
        int left = c0X, right = b2X + b2W;
        int floor = Px(ContestBoxMin);              // no box narrower than this
        // The label row is tall enough for "DUPE" in the dupe font, since the flag shares the call
        // cell's label line.
        int labTop = _entryOrigBounds[txtCallsign].Top, labH = Math.Max(_entryOrigBounds[lblCallsign].Height, TextRenderer.MeasureText("DUPE", DupeFont()).Height), valTop = labTop + labH + Px(2);

        var weights = cells.Where(c => c.Fixed == 0 && c.Weight > 0).Select(c => c.Weight).ToList();
        // Boxes without a weight get the average of the weighted ones, or 500 when none has a
        // weight.
        int unset = weights.Count > 0 ? (int)weights.Average() : 500;
        int n = cells.Count;
        var lw = new int[n]; var min = new int[n]; var wt = new int[n];
        int fixedW = (n - 1) * gap, shareW = 0, shares = 0; double k = 0;
        for (int i = 0; i < n; i++)
        {
            lw[i] = TextRenderer.MeasureText(cells[i].Label.Text, cells[i].Label.Font).Width + Px(4);
            int want = cells[i].Key == null ? 0 : _entryOrigBounds[cells[i].Key].Width + Px(4);
            // A fixed cell takes the wider of its box plus lookup key and its label.
            if (cells[i].Fixed > 0) { fixedW += Math.Max(cells[i].Fixed + want, lw[i]); continue; }
            shares++;
            min[i] = Math.Max(floor, lw[i]);
            int w = cells[i].Weight > 0 ? cells[i].Weight : unset;
            wt[i] = w; shareW += w;
            // k is the largest min/weight ratio among the sharing boxes. Scaling every weight by k
            // gives each box at least its minimum, e.g. min 60 at weight 100 gives 0.6 and min 80
            // at weight 500 gives 0.16, so k = 0.6. With both boxes, wantW = 0.6 * 600 = 360.
            k = Math.Max(k, (double)min[i] / w);            // floor kicks in at the largest min/weight
        }
        int fieldW = right - left - fixedW;                 // what the boxes have by default ...
        int wantW = (int)Math.Ceiling(k * shareW);          // ... versus what the floor needs
        // The window grows only by the shortfall; when the default field width already covers the
        // floor, the extra width is zero.
        _contestExtraW = Math.Max(0, wantW - fieldW);
        fieldW = Math.Max(fieldW, wantW);
        // This must come after _contestExtraW is set just above, because ApplyContestWidth reads
        // it.
        ApplyContestWidth();                                // resizes the window to match

        int x = left, used = 0, s2 = 0, i2 = 0;
        foreach (var (lab, val, key, awant, _) in cells)
        {
            int w = awant;
            if (w == 0)
            {
                // The last sharing box takes whatever is left, so rounding losses land there. The
                // long cast keeps fieldW * weight from overflowing int.
                w = ++s2 == shares ? fieldW - used : (int)((long)fieldW * wt[i2] / shareW);
                w = Math.Max(w, min[i2]);
                used += w;
            }
            lab.TextAlign = ContentAlignment.MiddleLeft;
            // The first cell's label only spans its text, so the dupe flag can use the rest of
            // that label line.
            lab.SetBounds(x, labTop, i2 == 0 ? lw[i2] : Math.Max(lw[i2], w), labH);
            val.SetBounds(x, valTop, w, _entryOrigBounds[val].Height);
            lab.Visible = val.Visible = true;
            x += w;
            if (key != null) { key.SetBounds(x + Px(4), val.Top, _entryOrigBounds[key].Width, val.Height); key.Visible = true; x += Px(4) + key.Width; }
            // The next cell starts after the wider of the box (plus key) and its label, then one
            // constant gap.
            x = Math.Max(x, lab.Right) + gap;
            i2++;
        }
        // The dupe flag runs from the end of the call label to the call box's right edge, and is
        // at least Px(10) wide.
        int dupeLeft = left + lw[0], dupeRight = left + cells[0].Box.Width;
        int dupeW = Math.Max(Px(10), dupeRight - dupeLeft); // the rest of the call cell's label line
        PlaceDupeFlag(new Rectangle(dupeLeft, labTop, dupeW, labH));
    }

    // Keys that map onto the regular entry boxes; any other key gets boxes of its own
    private (Label, Control)? KnownField(string name) => name.Trim().ToUpperInvariant() switch
    {
        "LOCATOR" or "GRID" or "GRIDSQUARE" or "GRIDSQUARETEXT" => (lblLocator, txtLocator),
        "NAME" or "NAMETEXT" => (lblName, txtName),
        "COMMENT" or "COMMENTTEXT" => (lblComment, txtComment),
        _ => null,
    };

    // Relabels and weights the standard boxes from the contest profile and
    // returns the profile's extra fields
    private List<ContestField> ContestFieldsFromProfile()
    {
        var empty = new List<ContestField>();
        // Weights are cleared on every call so a previous contest's widths don't carry over.
        _contestWeight.Clear();
        var profile = Contest.Current;
        if (profile == null || profile.Fields.Count == 0) return empty;

        // Exchange1 only stands in for the received exchange when the profile
        // has no RcvExchange of its own
        bool hasRcvEx = profile.Fields.Any(f => f.Key == "RcvExchange");
        // Blank labels leave the text unchanged, and trailing colons collapse to one, e.g.
        // "Zone::" becomes "Zone:".
        void Relabel(Label lab, string text) { if (text.Trim().Length > 0) lab.Text = text.TrimEnd(':') + ":"; }
        foreach (var f in profile.Fields)
            switch (f.Key)
            {
                case "SentRst":    Relabel(lblSent, f.Label); break;
                case "RcvRst":     Relabel(lblReceived, f.Label); break;
                case "SentExchange":
                    Relabel(lblSentEx, f.Label);
                    _contestWeight[txtSentEx] = f.Width;
                    break;
                case "RcvExchange":
                    Relabel(lblRcvEx, f.Label);
                    _contestWeight[txtRcvEx] = f.Width;
                    break;
                case "Exchange1":
                    if (!hasRcvEx) { Relabel(lblRcvEx, f.Label); _contestWeight[txtRcvEx] = f.Width; }
                    break;
            }

        // The profile's extra fields
        empty.AddRange(ContestState.ExtraFields(profile));
        return empty;
    }

    internal void SetContestFields(IReadOnlyList<ContestField> fields)
    {
        // Only dynamic boxes are removed and disposed; known fields are the form's own boxes and
        // are reused.
        foreach (var f in _contestFields)
            if (f.Dynamic) { grpQsoEntry.Controls.Remove(f.Label); grpQsoEntry.Controls.Remove(f.Value); f.Label.Dispose(); f.Value.Dispose(); }
        _contestFields.Clear();
        _sectionBox = null;

        foreach (var f in fields)
        {
            // A blank label falls back to the key.
            string label = f.Label.Trim().Length > 0 ? f.Label.Trim() : f.Key;
            var known = KnownField(f.Key);
            if (known.HasValue)
            {
                var (lab, val) = known.Value; lab.Text = label.TrimEnd(':') + ":";
                _contestFields.Add((lab, val, false, f.Width, f.Feeds));
                continue;
            }

            // an unknown key counts as the operator's own free exchange field
            var l = new Label { Text = label.TrimEnd(':') + ":", AutoSize = false, AutoEllipsis = true, Font = lblLocator.Font, TextAlign = lblLocator.TextAlign, Height = lblLocator.Height };
            var b = new TextBox { Font = txtLocator.Font, CharacterCasing = CharacterCasing.Upper, Height = txtLocator.Height };
            grpQsoEntry.Controls.Add(l); grpQsoEntry.Controls.Add(b);
            _contestFields.Add((l, b, true, f.Width, f.Feeds));
            // This key match is case-sensitive, unlike KnownField.
            if (f.Key == "Section") _sectionBox = b;
        }
        // dynamic boxes ride in the locator's cell shape
        foreach (var f in _contestFields)
            if (f.Dynamic)
            {
                // Dynamic boxes copy the locator's bounds and row so later lookups in
                // _entryOrigBounds and _entryRowOf find them.
                _entryOrigBounds[f.Label] = _entryOrigBounds[lblLocator];
                _entryOrigBounds[f.Value] = _entryOrigBounds[txtLocator];
                _entryRowOf[f.Label] = _entryRowOf[lblLocator];
                _entryRowOf[f.Value] = _entryRowOf[txtLocator];
            }
        LayoutQsoEntry();
    }

    // The values of the fields that feed a named key, plus the main received exchange
    private List<(string Key, string Value)> NamedFieldValues()
    {
        var v = new List<(string, string)>();
        foreach (var f in _contestFields)
            if (f.Feeds.Length > 0) v.Add((f.Feeds, (f.Value.Text ?? "").Trim()));
        string main = ContestState.MainRcvFeeds(Contest.Current);
        // The main received exchange is added last, and only when the profile names a key for it.
        if (main.Length > 0) v.Add((main, txtRcvEx.Text.Trim()));
        return v;
    }

    // The dynamic boxes' values, space-separated
    private string ExtraExchange()
        => string.Join(" ", _contestFields.Where(f => f.Dynamic).Select(f => f.Value.Text.Trim()).Where(t => t.Length > 0));
}
