using ShackAssistant.Helpers;
using ShackAssistant.Helpers.Net;
using ShackAssistant.Models;

namespace ShackAssistant.Forms;

/// <summary>
/// The stations on the network - the copies on this LAN that share the contest logbook, or the
/// machines logging into the same logbook on the server - read again every few seconds.
/// On the LAN it also resets the serials everywhere, resyncs the logbook, takes the network's
/// time and picks the station that holds the DX-cluster link. On a server it fetches a contest
/// definition this machine lacks from a station that runs it.
/// </summary>
public sealed class NetworkStationsForm : Form
{
    /// <summary>What the contest network can be asked to do from here. SyncClock answers with
    /// what it did; ChooseMaster is false when there is no network to be master of.</summary>
    public sealed record Doing(Action ResetSerials, Action Resync, Func<string> SyncClock,
        Func<bool> ContestOn, Func<string> Master, Func<string, bool> ChooseMaster);

    /// <summary>The contest definition wanted: the folder it is shared under, its file, and the
    /// label the stations that run it report.</summary>
    public sealed record Wanted(string Folder, string FileName, string Label);

    /// <summary>How a definition comes through the server: ask a machine for a folder, collect
    /// the answer (null while there is none), withdraw an ask that got none, write what came.</summary>
    public sealed record Fetcher(Action<string, string> Ask,
        Func<string, (IReadOnlyList<CtdShare.Item> Files, string Why)?> Collect,
        Action<string> Unask, Func<string, IReadOnlyList<CtdShare.Item>, CtdShare.Written> Write);

    /// <summary>Raised once a fetched definition is written, so the logbook can be opened again.</summary>
    public event Action? Fetched;

    private const int RefreshMs = 3000;
    private const int FetchSeconds = 30;
    private const string BoundsName = "NetworkStationsWindow";

    private readonly Func<IReadOnlyList<NetworkLogStore.Seen>> _stations;
    private readonly AppSettings _settings;
    private readonly Wanted? _wanted;
    private readonly Fetcher? _fetcher;
    private readonly NetworkNotes? _notes;
    private readonly Doing? _doing;
    private readonly ListView _list = new() { View = View.Details, FullRowSelect = true, MultiSelect = false, HideSelection = false, GridLines = true, Dock = DockStyle.Fill };
    private readonly Label _status = new() { Dock = DockStyle.Bottom, Height = 36, ForeColor = SystemColors.GrayText };
    private readonly TextBox _noteBox = new() { Dock = DockStyle.Bottom, Height = 110, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical };
    private readonly FlowLayoutPanel _buttons = new() { Dock = DockStyle.Bottom, Height = 36, Padding = new Padding(4) };
    private readonly System.Windows.Forms.Timer _timer = new() { Interval = RefreshMs };
    private Button? _reset, _master, _fetch;
    private bool _reading, _fetching;

    public NetworkStationsForm(Func<IReadOnlyList<NetworkLogStore.Seen>> stations, AppSettings settings, string title,
        Wanted? wanted, Fetcher? fetcher, NetworkNotes? notes = null, Doing? doing = null)
    {
        _stations = stations;
        _settings = settings;
        _wanted = wanted;
        _fetcher = fetcher;
        _notes = notes;
        _doing = doing;
        Text = UITheme.WindowTitle("Stations on " + title);
        Icon = UITheme.AppIcon;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(860, 340);
        MinimumSize = new Size(480, 240);
        Font = new Font("Arial", 9f);
        BuildUi();
        UITheme.Apply(this);
        if (_settings.LoadWindowBounds(BoundsName) is { } saved) { StartPosition = FormStartPosition.Manual; Bounds = saved.Bounds; }
        FormClosing += (_, _) => _settings.SaveWindowBounds(BoundsName, Bounds, this.DeviceDpi);
        _timer.Tick += (_, _) => ReadStations();
        Load += (_, _) => { ReadStations(); _timer.Start(); };
        Disposed += (_, _) => { _timer.Dispose(); if (_notes != null) _notes.Changed -= NotesChanged; };
    }

    private void BuildUi()
    {
        foreach (var (head, width) in new[] { ("", 28), ("Machine", 120), ("Callsign", 80), ("Operator", 70), ("Band", 50), ("Mode", 50),
                     ("Contest", 120), ("Serials held", 90), ("Clock", 60), ("Address", 100), ("Note", 160) })
            _list.Columns.Add(head, width);
        _list.SelectedIndexChanged += (_, _) => Enable();
        UITheme.ApplyListHeader(_list, false);
        var tip = new ToolTip();
        if (_doing != null)
        {
            _reset = Add("Reset serials", "Takes the serial numbers back to the highest one in the logbook, here and on every other station.", _doing.ResetSerials);
            Add("Resync", "Fetches the whole logbook from every other station, and asks them to do the same.", _doing.Resync);
            Add("Sync clock", "Sets this machine's clock to the network's time (needs administrator rights).", () => Say(_doing.SyncClock(), false));
            _master = Add("Cluster master", "Makes the chosen station the one that holds the DX-cluster link for all.", ChooseMaster);
        }
        if (_fetcher != null && _wanted != null)
            _fetch = Add("Fetch " + _wanted.FileName, "Asks the chosen station for the contest definition this machine lacks.", Fetch);
        Controls.Add(_list);
        if (_notes != null)
        {
            Controls.Add(_noteBox);
            _notes.Changed += NotesChanged;
            ShowNotes();
            Activated += (_, _) => _notes.MarkRead();
        }
        Controls.Add(_buttons);
        Controls.Add(_status);
        Enable();

        Button Add(string text, string help, Action click)
        {
            var b = new Button { Text = text, AutoSize = true, Height = 26 };
            b.Click += (_, _) => click();
            tip.Tip(b, help);
            _buttons.Controls.Add(b);
            return b;
        }
    }

    private NetworkLogStore.Seen? Chosen() => _list.SelectedItems.Count > 0 ? _list.SelectedItems[0].Tag as NetworkLogStore.Seen : null;

    private void Enable()
    {
        var other = Chosen() is { Me: false };
        if (_reset != null) _reset.Enabled = _doing!.ContestOn();
        if (_master != null) _master.Enabled = Chosen() != null;
        if (_fetch != null) _fetch.Enabled = other && !_fetching;
    }

    private void Say(string text, bool warn)
    {
        _status.Text = text;
        _status.ForeColor = warn ? Color.FromArgb(180, 40, 40) : SystemColors.GrayText;
    }

    /// <summary>Reads the list off the UI thread - a server may take its time - and shows it.</summary>
    private void ReadStations()
    {
        if (_reading) return;
        _reading = true;
        Task.Run(() =>
        {
            IReadOnlyList<NetworkLogStore.Seen>? got = null;
            string? why = null;
            try { got = _stations(); }
            catch (Exception ex) { why = ex.Message; }
            if (!IsHandleCreated || IsDisposed) { _reading = false; return; }
            try { BeginInvoke(new Action(() => { _reading = false; Fill(got, why); })); }
            catch (Exception) { _reading = false; }
        });
    }

    private void Fill(IReadOnlyList<NetworkLogStore.Seen>? stations, string? why)
    {
        if (stations == null) { Say("Could not read the stations: " + why, true); return; }
        var keep = Chosen()?.Machine;
        var me = stations.FirstOrDefault(s => s.Me);
        var master = _doing?.Master() ?? "";
        _list.BeginUpdate();
        _list.Items.Clear();
        foreach (var s in stations)
        {
            var mark = Same(s.Machine, master) ? "★" : s.Me ? "●" : "";
            var item = new ListViewItem(new[] { mark, s.Machine, s.Callsign, s.Operator, s.Band, s.Mode,
                s.Definition.Length > 0 ? s.Definition : s.Contest, s.Holding, s.Me ? "" : $"{s.Skew:+0.0;-0.0;0} s", s.Address, NoteOf(s, me) })
            { Tag = s };
            if (s.Me) item.Font = new Font(_list.Font, FontStyle.Bold);
            _list.Items.Add(item);
            if (Same(s.Machine, keep ?? "")) item.Selected = true;
        }
        _list.EndUpdate();
        Enable();
        if (!_fetching)
            Say(stations.Count == 1 ? "Only this station is on the network." : $"{stations.Count} stations on the network.", false);
    }

    /// <summary>Why a station is not working with this one, or where its contest rules differ.</summary>
    private static string NoteOf(NetworkLogStore.Seen s, NetworkLogStore.Seen? me)
    {
        if (!s.Sharing) return s.Apart;
        if (s.Me || me == null) return s.Transmitter;
        if (s.FpRules != me.FpRules) return "other contest rules";
        if (s.FpSerial != me.FpSerial) return "other serial numbering";
        return s.Transmitter;
    }

    private static bool Same(string a, string b) => a.Length > 0 && string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    private void ChooseMaster()
    {
        if (Chosen() is not { } s) { Say("Pick the station first.", true); return; }
        if (_doing!.ChooseMaster(s.Machine)) { Say(s.Machine + " holds the DX-cluster link now.", false); ReadStations(); }
        else Say("There is no contest network to choose a master for.", true);
    }

    /// <summary>Asks the chosen station for the definition, waits for its answer and writes it.</summary>
    private async void Fetch()
    {
        if (Chosen() is not { Me: false } s) { Say("Pick the station to fetch it from.", true); return; }
        var folder = _wanted!.Folder;
        _fetching = true;
        Enable();
        Say($"Asking {s.Machine} for {_wanted.FileName}…", false);
        try
        {
            var got = await Task.Run(() =>
            {
                _fetcher!.Ask(s.Machine, folder);
                for (int i = 0; i < FetchSeconds * 2; i++)
                {
                    if (_fetcher.Collect(folder) is { } answer) return answer;
                    Thread.Sleep(500);
                }
                _fetcher.Unask(folder);
                return ((IReadOnlyList<CtdShare.Item> Files, string Why)?)null;
            });
            if (IsDisposed) return;
            if (got is not { } a) { Say(s.Machine + " did not answer.", true); return; }
            if (a.Files.Count == 0) { Say(s.Machine + ": " + (a.Why.Length > 0 ? a.Why : "nothing to share."), true); return; }
            var written = _fetcher!.Write(folder, a.Files);
            Say($"{written.Files} file(s) of {folder} fetched from {s.Machine}." +
                (written.Refused.Count > 0 ? " Refused: " + string.Join(", ", written.Refused) : ""), written.Refused.Count > 0);
            Fetched?.Invoke();
        }
        catch (Exception ex) { if (!IsDisposed) Say(ex.Message, true); }
        finally { _fetching = false; if (!IsDisposed) Enable(); }
    }

    private void NotesChanged()
    {
        if (!IsHandleCreated || IsDisposed) return;
        try { BeginInvoke(new Action(ShowNotes)); } catch (Exception) { }
    }

    private void ShowNotes()
    {
        _noteBox.Lines = _notes!.All().Select(n => n.When + "  " + n.Text).ToArray();
        _noteBox.SelectionStart = _noteBox.TextLength;
        _noteBox.ScrollToCaret();
    }
}
