using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using ShackAssistant.Helpers;
using ShackAssistant.Models;

namespace ShackAssistant;

public partial class MainForm
{
    /// <summary>
    /// When a logbook opens with My Refs set: still activating keeps them,
    /// back home clears them
    /// </summary>
    private void AskStillActivating()
    {
        // Nothing to ask when the station has no My Refs set.
        if (!MyRefs.Any(_logbook.Station)) return;
        var what = $"In this logbook you were activating {ActiveText()}.\n\nStill there?\n\n"
                 + $"Yes - keep it: every QSO carries it.\n"
                 + $"No - back home: My Refs is cleared"
                 + (_logbook.StationGet("MyRefHomeLocator").Length > 0
                     ? $" and the Station Locator goes back to {_logbook.StationGet("MyRefHomeLocator")}."
                     : ".");
        // A non-null answer from the AskStillThere hook replaces the dialog. A null hook or a null
        // answer falls back to the message box, where Yes (keep) is the default button.
        var keep = AskStillThere?.Invoke(what)
            ?? (MessageBox.Show(this, what, "My Refs", MessageBoxButtons.YesNo,
                    MessageBoxIcon.Question, MessageBoxDefaultButton.Button1) == DialogResult.Yes);
        // This is logged before ClearMyRefs, so ActiveText still names the references being
        // dropped.
        AppLogger.App.Info($"My Refs at opening: {ActiveText()} - {(keep ? "still there" : "cleared")}");
        if (!keep) ClearMyRefs();
    }

    /// <summary>
    /// the station's My Refs go into the QSO record
    /// </summary>
    private void StampMyRefs(QsoRecord rec) => MyRefs.Stamp(rec, _logbook.Station);

    /// <summary>
    /// refreshes the My Refs display while references are set or when the UTC day has turned
    /// </summary>
    private void UpdateMyRefsCounter()
    {
        // Even with no references, the display is refreshed once the stored day no longer matches
        // the UTC day.
        if (_myRefTags.Count > 0 || _myRefsDay != MyRefs.UtcToday()) UpdateMyRefsDisplay();
    }

    /// <summary>
    /// the four boxes and the program each one belongs to
    /// </summary>
    private (TextBox Box, RefProgram Program)[] RefBoxes => new[]
    {
        (txtPota, RefProgram.Pota), (txtWwff, RefProgram.Wwff), (txtSota, RefProgram.Sota), (txtIota, RefProgram.Iota),
    };

    /// <summary>
    /// the reference boxes: a dropdown under the one being typed in with what it means
    /// (or what is wrong with it) - Escape closes it, the right-click menu updates the lists
    /// </summary>
    private void WireRefs()
    {
        foreach (var (box, prog) in RefBoxes)
        {
            _refPrefixChoice[box] = 0;
            box.TextChanged += (_, _) =>
            {
                // Any edit, including one made in code, puts the box back on the country's first
                // prefix.
                _refPrefixChoice[box] = 0;
                UpdateEntryTabMarks();
                ShowRefPopup(box, prog);
            };
            box.Enter += (_, _) => ShowRefPopup(box, prog);
            box.Leave += (_, _) =>
            {
                HideRefPopup();
                CompactRefBox(box);
            };
            box.KeyDown += (_, e) =>
            {
                // Escape is swallowed only while the popup is showing. Otherwise it goes on to the
                // form as usual.
                if (e.KeyCode == Keys.Escape && _refPopup?.Visible == true)
                {
                    HideRefPopup();
                    e.SuppressKeyPress = true;
                }
            };
            // Mono's text box shows its own menu before a ContextMenuStrip; without it, this one shows.
            box.ContextMenu = null;
            box.ContextMenuStrip = BuildRefMenu(box, prog);
        }
        // Nothing here moves the popup with the form, so it is hidden when the form moves or loses
        // focus.
        Move += (_, _) => HideRefPopup();
        Deactivate += (_, _) => HideRefPopup();
        // BeginInvoke runs the refresh on the UI thread. It throws InvalidOperationException if
        // the handle is gone between the check and the call, and then the refresh is simply
        // dropped.
        RefLists.Changed += _ =>
        {
            if (IsHandleCreated && !IsDisposed)
                try { BeginInvoke(RefreshRefPopup); } catch (InvalidOperationException) { }
        };
    }

    /// <summary>
    /// the country right now: the open country block's DXCC, else what the callsign gives -
    /// 0 when there is neither (then plain numbers are not flagged as wrong)
    /// </summary>
    private int RefDxcc()
    {
        var by = CountryByHand();
        // A by-hand country whose code is not a number counts as no country (0).
        if (by != null) return int.TryParse(by.Code, out var d) ? d : 0;
        // An empty callsign gives 0 even if _countryAuto still holds an earlier country.
        if (txtCallsign.Text.Trim().Length == 0) return 0;
        return int.TryParse(_countryAuto, out var auto) ? auto : 0;
    }

    /// <summary>
    /// the box's references: a range of numbers (33-40) expands to every number in it, and a
    /// range after a prefix (6FRA-33-40, or 6FRA-33-6FRA-40) carries the prefix to each one
    /// </summary>
    internal static List<string> RefItems(string text)
    {
        var items = new List<string>();
        // dashes, en and em dashes and ".." with spaces around them all become one plain dash
        text = Regex.Replace(text ?? "", @"\s*(?:-|–|—|\.\.)\s*", "-");
        foreach (var item in text.Split(new[] { ' ', ',', ';', '+', '\t' }, StringSplitOptions.RemoveEmptyEntries))
        {
            var up = item.ToUpperInvariant();
            var range = Regex.Match(up, @"^(\d+)-(\d+)$");
            // a prefixed range: the prefix may be repeated before the upper number
            var prefixed = Regex.Match(up, @"^([A-Z0-9/]*[A-Z])-?(\d+)-(?:\1-?)?(\d+)$");
            // A range expands only if it runs upward and spans under 50 numbers. For example,
            // "33-40" gives 8 items, while "1-100", "40-33" or a number too big for int stays one
            // literal item.
            if (range.Success && int.TryParse(range.Groups[1].Value, out var lo)
                && int.TryParse(range.Groups[2].Value, out var hi) && hi >= lo && hi - lo < 50)
                for (var n = lo; n <= hi; n++) items.Add(n.ToString());
            else if (prefixed.Success && int.TryParse(prefixed.Groups[2].Value, out var plo)
                && int.TryParse(prefixed.Groups[3].Value, out var phi) && phi >= plo && phi - plo < 50)
                for (var n = plo; n <= phi; n++) items.Add(prefixed.Groups[1].Value + n);
            else
                items.Add(up);
        }
        // Overlapping ranges and repeats collapse here, and the first occurrence keeps its place.
        return items.Distinct().ToList();
    }

    /// <summary>
    /// every item of a box, resolved: the reference, or the problem with it
    /// </summary>
    private List<(string Item, RefEntry? Entry)> ResolveBox(TextBox box, RefProgram prog)
    {
        var dxcc = RefDxcc();
        // A box missing from the dictionary counts as choice 0.
        var choice = _refPrefixChoice.GetValueOrDefault(box);
        return RefItems(box.Text).Select(i => (i, RefLists.Resolve(prog, i, dxcc, choice))).ToList();
    }

    private void ShowRefPopup(TextBox box, RefProgram prog)
    {
        // Only the focused box shows the popup. Text set in code on another box does not pop it
        // up.
        if (!box.Focused) return;
        var lines = RefPopupLines(box, prog);
        if (lines.Count == 0) { HideRefPopup(); return; }
        // One popup is shared by all four boxes and created on first use.
        _refPopup ??= new RefPopup();
        _refPopup.ShowLines(lines, box, this);
    }

    private void RefreshRefPopup()
    {
        // The list update refreshes only the box being typed in. With none focused, nothing is
        // shown.
        foreach (var (box, prog) in RefBoxes)
            if (box.Focused) { ShowRefPopup(box, prog); return; }
    }

    private void HideRefPopup()
    {
        if (_refPopup?.Visible == true) _refPopup.Hide();
    }

    private List<(string Text, bool Problem)> RefPopupLines(TextBox box, RefProgram prog)
    {
        var lines = new List<(string, bool)>();
        var items = ResolveBox(box, prog);
        if (items.Count == 0) return lines;
        var name = RefLists.SourceOf(prog).Name;
        // With the program's list missing, one line replaces the per-item lines, because nothing
        // can be resolved.
        if (RefLists.Get(prog) == null)
        {
            lines.Add(($"The {name} list is not on this PC yet - right-click the box to update the lists.", true));
            return lines;
        }
        var noCountry = RefDxcc() == 0;
        foreach (var (item, entry) in items)
        {
            if (entry != null)
                lines.Add(($"{entry.Ref}   {entry.Name}"
                           + (entry.Location.Length > 0 ? $"   ({entry.Location})" : ""), false));
            // a plain number without a country is not flagged: it still lacks the country's prefix
            else if (!noCountry || item.Contains('-'))
                lines.Add(($"{item}   - not in the {name} list", true));
        }
        return lines;
    }

    /// <summary>
    /// the box's right-click menu: update the lists and wipe the box, built each time it
    /// opens - so a country with several prefixes gets a switch between them
    /// </summary>
    private ContextMenuStrip BuildRefMenu(TextBox box, RefProgram prog)
    {
        var menu = new ContextMenuStrip { ShowImageMargin = false };
        menu.Opening += (_, e) =>
        {
            // The menu is rebuilt on every opening, so the prefixes follow the country at that
            // moment.
            menu.Items.Clear();
            // more than one prefix for this country: offer the next one
            var prefixes = RefLists.PrefixesFor(prog, RefDxcc());
            if (prefixes.Count > 1)
            {
                // The stored choice only ever grows (now + 1 below) and the country may change, so
                // it is wrapped here. For example, with 3 prefixes and choice 5, now is 2 and next
                // is prefixes[0].
                var now = _refPrefixChoice.GetValueOrDefault(box) % prefixes.Count;
                var next = prefixes[(now + 1) % prefixes.Count];
                var swap = new ToolStripMenuItem($"Use {next} for the numbers (now {prefixes[now]})");
                swap.Click += (_, _) =>
                {
                    _refPrefixChoice[box] = now + 1;
                    ShowRefPopup(box, prog);
                };
                menu.Items.Add(swap);
            }
            var update = new ToolStripMenuItem("Update reference lists");
            update.Click += async (_, _) =>
            {
                lblStatusLeft.Text = "Updating the reference lists...";
                var said = new List<string>();
                // The lists are updated one after another, and their status texts are joined in
                // the order of Sources.
                foreach (var s in RefLists.Sources)
                    said.Add(await RefLists.UpdateAsync(s.Program));
                lblStatusLeft.Text = "Reference lists: " + string.Join(", ", said);
            };
            menu.Items.Add(update);
            var clear = new ToolStripMenuItem("Clear") { Enabled = box.Text.Length > 0 };
            // Setting Text raises TextChanged, which resets the prefix choice and refreshes the
            // popup.
            clear.Click += (_, _) => box.Text = "";
            menu.Items.Add(clear);
        };
        return menu;
    }

    /// <summary>
    /// a box of plain numbers is tidied: sorted, without doubles, runs of three or more
    /// written as a range. Runs on Leave, so typing is never yanked
    /// </summary>
    private static void CompactRefBox(TextBox tb)
    {
        var items = RefItems(tb.Text);
        // Only boxes holding two or more plain numbers are rewritten. Anything with a prefix is
        // left as typed.
        if (items.Count < 2 || !items.All(i => i.All(char.IsDigit) && int.TryParse(i, out _))) return;
        var nums = items.Select(int.Parse).Distinct().OrderBy(n => n).ToList();
        var parts = new List<string>();
        for (var i = 0; i < nums.Count;)
        {
            var j = i;
            while (j + 1 < nums.Count && nums[j + 1] == nums[j] + 1) j++;
            // For example, 1 2 3 5 7 8 becomes "1-3 5 7 8": three or more in a run make a range,
            // and a run of two stays as two numbers.
            parts.Add(j - i >= 2 ? $"{nums[i]}-{nums[j]}" : j == i ? $"{nums[i]}" : $"{nums[i]} {nums[j]}");
            i = j + 1;
        }
        var compact = string.Join(" ", parts);
        // Text is assigned only on a change, so an already compact box raises no TextChanged.
        if (compact != tb.Text) tb.Text = compact;
    }

    /// <summary>
    /// every reference box into a QSO record - each box may hold several references
    /// </summary>
    private void ApplyRefs(QsoRecord rec)
    {
        foreach (var (box, prog) in RefBoxes)
        {
            // Items that resolve take the list's reference. The rest go in as typed.
            var refs = Refs.Join(string.Join(",", ResolveBox(box, prog).Select(x => x.Entry?.Ref ?? x.Item)));
            // An empty box leaves the record's field as it was.
            if (refs.Length == 0) continue;
            switch (prog)
            {
                case RefProgram.Pota: rec.PotaRef = refs; break;
                case RefProgram.Wwff: rec.WwffRef = refs; break;
                case RefProgram.Sota: rec.SotaRef = refs; break;
                case RefProgram.Iota: rec.IotaRef = refs; break;
            }
        }
    }

    private void WipeRefs()
    {
        foreach (var (box, _) in RefBoxes) { box.Text = ""; _refPrefixChoice[box] = 0; }
        HideRefPopup();
    }

}
