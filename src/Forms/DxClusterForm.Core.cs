/*
 * Runs the telnet side of the cluster window. A background task connects, answers the login prompt
 * and turns each received line into either a spot or console text. Spots and console lines go into
 * shared buffers under _bufLock, and each spot is deduplicated through _seen. FlushLiveBuffer
 * later drains these buffers on the UI thread into _allSpots, the alert list, the grids and the
 * band map. Spots from a station-network master enter the same buffers through TakeSpots. The
 * band, mode, regex and continent filters decide which spots the grid shows, SpotColor colours
 * them, and the choices, alert calls and server list are kept in files.
 */
using System.Globalization;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using ShackAssistant.Helpers;
using ShackAssistant.Helpers.Net;
using ShackAssistant.Models;

namespace ShackAssistant.Forms;

// The cluster's telnet core: connect and log in, read "DX de" spots into the grid, filters, alerts,
// sending spots, the console, the server list and the settings the window keeps in its INI file.
public sealed partial class DxClusterForm
{
    /// <summary>
    /// Upper bound on _allSpots; FlushLiveBuffer drops the oldest spots beyond it.
    /// </summary>
    private const int MaxSpots = 1000;

    private const string RegexHelpText =
        "A regex filter shows only the spots whose line matches it (case is ignored).\n" +
        "The line is: DX call, comment, spotter.\n\n" +
        "Examples:\n" +
        "  ^VP8        DX calls starting with VP8\n" +
        "  FT8|FT4     comments naming FT8 or FT4\n" +
        "  \\bIOTA\\b    comments with the word IOTA\n\n" +
        "Add, edit and remove filters with the ⚙ button; choose one in the Regex list.";

    /// <summary>
    /// The colon after the spotter is optional, and the comment is matched lazily, so the spaces
    /// before the four-digit time stay out of it. The time must be followed by 'Z'.
    /// </summary>
    private static readonly Regex SpotLine = new(
        @"^DX de\s+(?<spotter>[^\s:]+):?\s+(?<freq>\d+(?:\.\d+)?)\s+(?<dx>\S+)\s*(?<comment>.*?)\s*(?<time>\d{4})Z",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Static, so every cluster window shares one lock and no read of the INI file can run between
    /// another window's read and rewrite.
    /// </summary>
    private static readonly object IniGate = new();

    /// <summary>
    /// Newest first; FlushLiveBuffer inserts each new batch at the front.
    /// </summary>
    private readonly List<DxSpot> _alertedSpots = new();
    private readonly List<string> _consoleBuf = new();
    /// <summary>
    /// The key of every spot already taken, from the cluster or from the master, so a repeated spot
    /// is dropped before buffering.
    /// </summary>
    private readonly HashSet<string> _seen = new(StringComparer.OrdinalIgnoreCase);
    private ClusterEntry? _selectedCluster;
    private ClusterEntry? _connectedTo;
    /// <summary>
    /// Set while the code ticks checkboxes itself, so the change handlers do not run again for
    /// those ticks.
    /// </summary>
    private bool _syncingChecks;
    /// <summary>
    /// TickCount64 deadline for backlog spots; it stays 0 until a login prompt is answered, and
    /// until then every spot counts as backlog.
    /// </summary>
    private long _initUntil;
    /// <summary>
    /// Filled by CheckWorkedToday and read by SpotColor; _workedBand holds "CALL|band" keys.
    /// </summary>
    private HashSet<string> _worked = new(), _workedBand = new(), _own = new(StringComparer.OrdinalIgnoreCase);

    public bool IsConnected => _connected;

    /// <summary>"host:port" of the cluster this window is connected to, or "" when it is not.</summary>
    public string ConnectedTo => _connected && _connectedTo != null ? _connectedTo.DisplayName : "";

    // ── Settings in the window's own INI file ─────────────────────────────

    private string LoadIniValue(string section, string key, string defaultValue)
    {
        // Reads the file under the lock, so it never sees a half-written file from SaveIniValue.
        lock (IniGate)
        {
            if (!File.Exists(IniFile)) return defaultValue;
            string? current = null;
            foreach (string raw in File.ReadAllLines(IniFile))
            {
                string t = raw.Trim();
                // A "[name]" line starts a section; key lines before the first header are ignored.
                if (t.StartsWith("[") && t.EndsWith("]")) { current = t.Substring(1, t.Length - 2).Trim(); continue; }
                // Lines in other sections, comment lines starting with ';' and lines without '='
                // are skipped.
                if (current == null || !current.Equals(section, StringComparison.OrdinalIgnoreCase)
                    || t.StartsWith(";") || !t.Contains('=')) continue;
                int eq = t.IndexOf('=');
                // The first matching key in the section wins, compared without case; "  Mode = CW
                // " gives "CW".
                if (t.Substring(0, eq).Trim().Equals(key, StringComparison.OrdinalIgnoreCase))
                    return t.Substring(eq + 1).Trim();
            }
            return defaultValue;
        }
    }

    private void SaveIniValue(string section, string key, string value)
    {
        // The whole file is read, changed in memory and written back while the lock is held.
        lock (IniGate)
        {
            var lines = File.Exists(IniFile) ? File.ReadAllLines(IniFile).ToList() : new List<string>();
            // A missing section is appended at the end of the file with its one key.
            int head = lines.FindIndex(l => l.Trim().Equals("[" + section + "]", StringComparison.OrdinalIgnoreCase));
            if (head < 0)
            {
                lines.Add("[" + section + "]");
                lines.Add(key + "=" + value);
            }
            else
            {
                // The section runs until the next line starting with '[' or the end of the file.
                int end = head + 1;
                while (end < lines.Count && !lines[end].Trim().StartsWith("[")) end++;
                int at = -1;
                for (int i = head + 1; i < end; i++)
                {
                    string t = lines[i].Trim();
                    int eq = t.IndexOf('=');
                    // eq > 0 skips lines that start with '='; an existing key is replaced in
                    // place, keeping its position.
                    if (eq > 0 && !t.StartsWith(";") && t.Substring(0, eq).Trim().Equals(key, StringComparison.OrdinalIgnoreCase)) { at = i; break; }
                }
                if (at >= 0) lines[at] = key + "=" + value;
                else
                {
                    // After the section's last non-blank line.
                    int put = end;
                    while (put > head + 1 && lines[put - 1].Trim().Length == 0) put--;
                    // With "[A]", "x=1", "", "[B]" and a new key, end is the index of "[B]". put
                    // backs over the blank line, so the key lands right after "x=1" and the blank
                    // line stays before "[B]".
                    lines.Insert(put, key + "=" + value);
                }
            }
            File.WriteAllLines(IniFile, lines);
        }
    }

    private void WriteIni(string section, string key, string value) => SaveIniValue(section, key, value);

    /// <summary>
    /// Only the text "1" counts as on; a missing file or key gives "0".
    /// </summary>
    private bool LoadAlertSoundSetting() => LoadIniValue("Settings", "alert_sound", "0") == "1";

    private void SaveAlertSoundIni() => WriteIni("Settings", "alert_sound", _chkAlertSound.Checked ? "1" : "0");

    // ── Alert calls and the server list ───────────────────────────────────

    private List<string> LoadAlertCallsigns()
    {
        if (!File.Exists(AlertFile)) return new List<string>();
        // Lines are trimmed and upper-cased; blank lines, '#' comment lines and repeats are
        // dropped.
        return File.ReadAllLines(AlertFile).Select(l => l.Trim().ToUpperInvariant())
            .Where(l => l.Length > 0 && !l.StartsWith("#")).Distinct().ToList();
    }

    private void SaveAlertCallsigns() => File.WriteAllLines(AlertFile, _alertCallsigns);

    /// <summary>Adds a call to the alert list (once) and keeps the list on disk.</summary>
    public void AddAlertCallsign(string call)
    {
        call = (call ?? "").Trim().ToUpperInvariant();
        // A blank call or one already listed is ignored, so the file is not rewritten for it.
        if (call.Length == 0 || _alertCallsigns.Contains(call)) return;
        _alertCallsigns.Add(call);
        SaveAlertCallsigns();
        // Refilling the grid recolours the spots of the new alert call at once.
        ApplyFilter();
    }

    /// <summary>A call on the alert list; an entry ending in '*' matches every call it starts.</summary>
    private bool IsAlert(DxSpot s) => !s.Mark && _alertCallsigns.Any(a => a.EndsWith("*")
        ? s.Dx.StartsWith(a.TrimEnd('*'), StringComparison.OrdinalIgnoreCase)
        : s.Dx.Equals(a, StringComparison.OrdinalIgnoreCase));

    /// <summary>One "host:port" (or "host port") a line; the first start writes the built-in list.</summary>
    private List<ClusterEntry> LoadClusters()
    {
        // The default list is written only when the file is missing. If the write fails, the
        // defaults are still used for this run.
        if (!File.Exists(ClusterFile))
        {
            var defaults = new List<ClusterEntry> { new("dxc.ve7cc.net", 23), new("dxc.nc7j.com", 7373), new("dxfun.com", 8000) };
            try { File.WriteAllLines(ClusterFile, defaults.Select(c => c.DisplayName)); } catch (IOException) { }
            return defaults;
        }
        var list = new List<ClusterEntry>();
        foreach (string raw in File.ReadAllLines(ClusterFile))
        {
            var c = ParseCluster(raw);
            // A second line naming the same host and port (by ClusterKey) is dropped, and the
            // first one is kept.
            if (c != null && !list.Any(x => ClusterKey(x.Host, x.Port) == ClusterKey(c.Host, c.Port))) list.Add(c);
        }
        return list;
    }

    private static ClusterEntry? ParseCluster(string text)
    {
        string t = (text ?? "").Trim();
        if (t.Length == 0 || t.StartsWith("#")) return null;
        // Splits at the last ':' or space, so "somehost:7300" and "somehost 7300" both give host
        // "somehost" and port 7300. A line with no separator, a separator at the start or a port
        // outside 1..65535 is rejected.
        int cut = t.LastIndexOfAny(new[] { ':', ' ' });
        if (cut <= 0 || !int.TryParse(t.Substring(cut + 1), out int port) || port < 1 || port > 65535) return null;
        return new ClusterEntry(t.Substring(0, cut).Trim(), port);
    }

    private void SaveClusters() => File.WriteAllLines(ClusterFile, _clusters.Select(c => c.DisplayName));

    private void PopulateClusterGrid() => RefreshClusterGrid();

    private void RefreshClusterGrid()
    {
        string find = _txtClusterFind.Text.Trim();
        _gridClusters.Rows.Clear();
        int shown = 0;
        foreach (var c in _clusters)
        {
            // One row per entry in list order, so a row's index is its entry's index in _clusters.
            int row = _gridClusters.Rows.Add(c.Host, c.Port);
            bool match = find.Length == 0 || c.Host.IndexOf(find, StringComparison.OrdinalIgnoreCase) >= 0;
            // Rows stay at the index of their entry, so a search hides rows instead of removing them.
            _gridClusters.Rows[row].Visible = match;
            if (match) shown++;
        }
        // Shows "3 cluster(s)" without a search, or "1 of 3" when one host matches.
        _lblClusterCount.Text = find.Length == 0 ? $"{_clusters.Count} cluster(s)" : $"{shown} of {_clusters.Count}";
    }

    private void HostDeleteButton_Click()
    {
        // Relies on rows matching _clusters by index, which RefreshClusterGrid keeps because a
        // search only hides rows.
        if (_gridClusters.CurrentRow is not { } r || r.Index >= _clusters.Count) return;
        var c = _clusters[r.Index];
        if (MessageBox.Show(this, "Remove " + c.DisplayName + " from the list?", "DX Cluster",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        _clusters.RemoveAt(r.Index);
        SaveClusters();
        RefreshClusterGrid();
    }

    /// <summary>The small host-and-port dialog of the Clusters tab.</summary>
    private static class HostEditorDialog
    {
        /// <summary>
        /// Returns whether the list changed; the dialog saves the file but leaves refreshing the
        /// grid to the caller.
        /// </summary>
        public static bool ShowAdd(DxClusterForm owner)
        {
            var c = Ask(owner, null);
            if (c == null) return false;
            owner._clusters.Add(c);
            owner.SaveClusters();
            return true;
        }

        public static bool ShowEdit(ClusterEntry entry, DxClusterForm owner)
        {
            var c = Ask(owner, entry);
            // Cancelling, or an entry that is no longer in the list, leaves the list as it is and
            // returns false.
            int at = owner._clusters.IndexOf(entry);
            if (c == null || at < 0) return false;
            owner._clusters[at] = c;
            owner.SaveClusters();
            return true;
        }

        private static ClusterEntry? Ask(DxClusterForm owner, ClusterEntry? entry)
        {
            using var dlg = new Form
            {
                Text = entry == null ? "Add cluster" : "Edit cluster", FormBorderStyle = FormBorderStyle.FixedDialog,
                StartPosition = FormStartPosition.CenterParent, ClientSize = new Size(300, 100),
                MinimizeBox = false, MaximizeBox = false, ShowInTaskbar = false
            };
            var host = new TextBox { Left = 60, Top = 10, Width = 230, Text = entry?.Host ?? "" };
            var port = new NumericUpDown { Left = 60, Top = 38, Width = 80, Minimum = 1, Maximum = 65535, Value = entry?.Port ?? 23 };
            var ok = new Button { Text = "OK", Left = 130, Top = 68, DialogResult = DialogResult.OK };
            var cancel = new Button { Text = "Cancel", Left = 215, Top = 68, DialogResult = DialogResult.Cancel };
            dlg.Controls.AddRange(new Control[] { new Label { Text = "Host:", Left = 8, Top = 13, AutoSize = true }, host,
                new Label { Text = "Port:", Left = 8, Top = 41, AutoSize = true }, port, ok, cancel });
            dlg.AcceptButton = ok; dlg.CancelButton = cancel;
            // A blank host counts as cancelling.
            if (dlg.ShowDialog(owner) != DialogResult.OK || host.Text.Trim().Length == 0) return null;
            return new ClusterEntry(host.Text.Trim(), (int)port.Value);
        }
    }

    // ── Connection ────────────────────────────────────────────────────────

    private void ConnectToggle()
    {
        // _tcp is set as soon as a session starts, so a click while still connecting cancels that
        // attempt.
        if (_connected || _tcp != null) Disconnect();
        else { _manualDisconnect = false; Connect(); }
    }

    /// <summary>Connects to the chosen cluster (or the one shown from the last session).</summary>
    private void Connect()
    {
        // Without a chosen row, the host label from the last session is parsed; if that fails too,
        // the user is only warned.
        var cluster = _selectedCluster ?? ParseCluster(_lblHost.Text);
        if (cluster == null)
        {
            Warn?.Invoke("Choose a cluster on the Clusters tab first (double-click a row).");
            return;
        }
        string login = _txtLogin.Text.Trim();
        // An empty login box falls back to the station call from Settings.
        if (login.Length == 0) login = _settings.StationCallsign.Trim();
        Connect(cluster, login);
    }

    internal void Connect(ClusterEntry cluster, string login)
    {
        // A second call while a session exists or is starting is ignored.
        if (_connected || _tcp != null) return;
        _userCallsign = login.ToUpperInvariant();
        SaveLastCluster(cluster.Host, cluster.Port, login);
        _manualDisconnect = false;
        // The session keeps its own token, so a later _cts from a new connection never cancels an
        // older session's loop or the other way round.
        var cts = _cts = new CancellationTokenSource();
        _btnConnect.Text = "Connecting…";
        ConsoleLine($"*** Connecting to {cluster.DisplayName} ...");
        // The session runs on the thread pool; everything it does to the UI goes through OnUi or
        // the shared buffers.
        Task.Run(() => RunSession(cluster, login, cts.Token));
    }

    private void Disconnect()
    {
        // The flag is set before cancelling so that RunSession's finally block does not schedule a
        // reconnect.
        _manualDisconnect = true;
        _cts?.Cancel();
        // Closing the socket is what ends a blocked stream.Read, because the read loop only checks
        // the token between reads.
        try { _tcp?.Close(); } catch (ObjectDisposedException) { }
    }

    private void RunSession(ClusterEntry cluster, string login, CancellationToken token)
    {
        var tcp = new TcpClient();
        // Published before the connect completes, so Connect and ConnectToggle see a session that
        // is still connecting.
        _tcp = tcp;
        try
        {
            // The connect gets 10 seconds. A timeout throws a SocketException so that it ends
            // through the same catch and finally as a refused connection.
            if (!tcp.ConnectAsync(cluster.Host, cluster.Port).Wait(10_000)) throw new SocketException(10060);
            _stream = tcp.GetStream();
            _connectedTo = cluster;
            _connected = true;
            // Spots count as backlog from here until two seconds after the login prompt is
            // answered.
            _bufferingInit = true;
            OnUi(() => { _btnConnect.Text = "Disconnect"; Text = UITheme.WindowTitle("DX Cluster - " + cluster.DisplayName); });
            ConsoleLine($"*** Connected to {cluster.DisplayName}");
            ReadLoop(_stream, login, token);
        }
        catch (Exception ex) when (ex is SocketException or IOException or AggregateException or ObjectDisposedException)
        {
            // A cancelled session ends without an error line; an AggregateException from Wait
            // shows its inner message.
            if (!token.IsCancellationRequested)
                ConsoleLine("*** " + (ex is AggregateException a ? a.InnerException?.Message : ex.Message));
        }
        finally
        {
            // "Disconnected" is printed only when the connect had succeeded.
            bool was = _connected;
            _connected = false;
            _stream = null;
            _tcp = null;
            try { tcp.Close(); } catch (ObjectDisposedException) { }
            if (was) ConsoleLine("*** Disconnected");
            OnUi(() => { _btnConnect.Text = "Connect"; Text = UITheme.WindowTitle("DX Cluster Telnet Client"); });
            // A dropped line comes back on its own when Auto reconnect is ticked.
            if (!_manualDisconnect && !token.IsCancellationRequested)
                OnUi(() =>
                {
                    // After 10 seconds it connects again only if nobody disconnected or connected
                    // in the meantime.
                    if (_chkAutoReconnect.Checked && !IsDisposed)
                        Task.Delay(10_000).ContinueWith(_ => OnUi(() => { if (!_manualDisconnect && !_connected) Connect(); }));
                });
        }
    }

    private void ReadLoop(NetworkStream stream, string login, CancellationToken token)
    {
        var buf = new byte[4096];
        var pending = new StringBuilder();
        bool loggedIn = false;
        while (!token.IsCancellationRequested)
        {
            // Read blocks until data arrives; 0 bytes means the server closed the connection,
            // which ends the loop.
            int n = stream.Read(buf, 0, buf.Length);
            if (n <= 0) break;
            pending.Append(Encoding.UTF8.GetString(buf, 0, n));
            string text = pending.ToString();
            int nl;
            // Complete lines are taken and the rest is kept for the next read: "abc\r\nde" gives
            // the line "abc" and keeps "de".
            while ((nl = text.IndexOf('\n')) >= 0)
            {
                string line = text.Substring(0, nl).TrimEnd('\r', '\0', '\a');
                text = text.Substring(nl + 1);
                TakeLine(line);
            }
            pending.Clear().Append(text);
            // The login prompt ("login:", "Please enter your call:") comes without a line end.
            if (!loggedIn && Regex.IsMatch(text, @"(login|call)\s*:\s*$", RegexOptions.IgnoreCase))
            {
                // The prompt goes to the console and is cleared from pending so it is not read
                // again, and the login is sent.
                ConsoleLine(text.Trim());
                pending.Clear();
                Write(login);
                // Only the first prompt is answered; later "call:" text is treated as ordinary
                // text.
                loggedIn = true;
                // Spots that come with the sign-in (the node's backlog) raise no alerts.
                _initUntil = Environment.TickCount64 + 2000;
            }
        }
    }

    private void TakeLine(string line)
    {
        // Backlog mode ends with the first line that arrives after the deadline, not when the
        // deadline passes.
        if (_bufferingInit && _initUntil > 0 && Environment.TickCount64 > _initUntil) _bufferingInit = false;
        var spot = ParseSpot(line, _dxcc);
        // Any line that is not a spot goes to the console.
        if (spot == null) { ConsoleLine(line); return; }
        bool live = !_bufferingInit;
        lock (_bufLock)
        {
            // The repeat check and the buffering happen under the same lock that TakeSpots and
            // FlushLiveBuffer use.
            if (!_seen.Add(SpotKey(spot))) return;
            (live ? _liveBuf : _initBuf).Add(spot);
        }
        // Raised on the session's thread and outside the lock, only for spots that are new.
        SpotParsed?.Invoke(spot, live);
    }

    /// <summary>
    /// The key is call, MHz with four decimals and time, for example "DL1XYZ|14.0250|1234Z"; the
    /// same spot from a second spotter is a repeat.
    /// </summary>
    private static string SpotKey(DxSpot s) => s.Dx + "|" + s.Freq.ToString("0.0000", CultureInfo.InvariantCulture) + "|" + s.Time;

    /// <summary>One "DX de SPOTTER:  14025.0  DX1CALL  comment  1234Z" line as a spot (frequency in
    /// MHz), or null for any other line.</summary>
    internal static DxSpot? ParseSpot(string line, DxccHelper? dxcc)
    {
        // "DX de K1ABC:  14025.0  DL1XYZ  CW 599  1234Z" gives spotter K1ABC, 14.025 MHz, DX
        // DL1XYZ, comment "CW 599" and time "1234Z".
        var m = SpotLine.Match(line ?? "");
        if (!m.Success || !double.TryParse(m.Groups["freq"].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double khz))
            return null;
        string time = m.Groups["time"].Value;
        var now = DateTime.UtcNow;
        // The time is taken on today's UTC date. At 00:10 UTC, "2350Z" first gives today 23:50,
        // which is more than an hour ahead, so it becomes yesterday 23:50.
        var dt = now.Date.AddHours(int.Parse(time.Substring(0, 2))).AddMinutes(int.Parse(time.Substring(2, 2)));
        // A time well ahead of now is from before midnight.
        if (dt > now.AddHours(1)) dt = dt.AddDays(-1);
        return MakeSpot(time + "Z", khz / 1000.0, m.Groups["dx"].Value.ToUpperInvariant(),
            m.Groups["spotter"].Value.ToUpperInvariant(), m.Groups["comment"].Value.Trim(), dt, dxcc);
    }

    private static DxSpot MakeSpot(string time, double mhz, string dx, string spotter, string comment, DateTime dt, DxccHelper? dxcc)
    {
        // Without a DxccHelper, the country and both continents are empty, so continent filters
        // that are not set to All hide the spot.
        var d = dxcc?.Lookup(dx);
        // A skimmer's "-#" suffix is not part of its call.
        var s = dxcc?.Lookup(spotter.Split('-')[0]);
        // Spots made here never have Mark set.
        return new DxSpot(time, mhz, dx, d?.Country ?? "", d?.Continent ?? "", s?.Continent ?? "", spotter, comment, dt);
    }

    private void Write(string line)
    {
        // Throws IOException once the session has cleared _stream, which the callers catch.
        var stream = _stream ?? throw new IOException("Not connected.");
        var bytes = Encoding.UTF8.GetBytes(line + "\r\n");
        // The write lock keeps a spot and a console command from interleaving their bytes on the
        // stream.
        lock (_writeLock) stream.Write(bytes, 0, bytes.Length);
    }

    /// <summary>Posts a spot to the cluster; the reason when it could not be sent, else null.</summary>
    public string? WriteSpot(string call, double freqMhz, string comment)
    {
        call = (call ?? "").Trim().ToUpperInvariant();
        if (!_connected) return "Not connected to a DX cluster.";
        if (call.Length == 0) return "A spot needs the DX callsign.";
        if (freqMhz <= 0) return "A spot needs the frequency.";
        // 14.025 MHz becomes "DX 14025.0 DL1XYZ 599"; with no comment, the trailing space is
        // trimmed.
        string text = $"DX {(freqMhz * 1000).ToString("0.0", CultureInfo.InvariantCulture)} {call} {(comment ?? "").Trim()}".TrimEnd();
        try { Write(text); }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException or SocketException) { return ex.Message; }
        // Echoed to the console only after a write that did not throw.
        ConsoleLine("> " + text);
        return null;
    }

    private void SendSpot()
    {
        string call = _txtSpotCall.Text.Trim();
        // Accepts a comma as the decimal mark. Unparsable text leaves 0, which WriteSpot refuses.
        double.TryParse(_txtSpotFreq.Text.Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out double mhz);
        // A station that takes its spots from the cluster master sends through it too.
        if (_netRole == NetRole.Slave && !_connected && SendViaMaster != null)
        {
            // A slave with no cluster connection of its own hands the spot to the master callback
            // instead.
            SendViaMaster(call, mhz, _txtSpotComment.Text.Trim());
            return;
        }
        // The reason for a refusal becomes a warning; null means the spot was sent.
        string? refused = WriteSpot(call, mhz, _txtSpotComment.Text);
        if (refused != null) Warn?.Invoke(refused);
    }

    private void SendConsoleCommand()
    {
        string cmd = _txtConsoleInput.Text.Trim();
        if (cmd.Length == 0) return;
        // Without a connection the command is neither sent nor cleared from the box.
        if (!_connected) { ConsoleLine("*** Not connected"); return; }
        try { Write(cmd); ConsoleLine("> " + cmd); _txtConsoleInput.Clear(); }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException) { ConsoleLine("*** " + ex.Message); }
    }

    /// <summary>
    /// Only buffered here; FlushLiveBuffer appends the lines to the console box.
    /// </summary>
    private void ConsoleLine(string line) { lock (_bufLock) _consoleBuf.Add(line); }

    private void OnUi(Action a)
    {
        // Nothing runs once the window is disposed.
        if (IsDisposed) return;
        // Without a window handle, or already on the UI thread, the action runs at once.
        if (!IsHandleCreated || !InvokeRequired) { a(); return; }
        // BeginInvoke can throw when the handle is destroyed while the window closes; the action
        // is then dropped.
        try { BeginInvoke(a); } catch (InvalidOperationException) { }
    }

    /// <summary>Master or slave on the station network, the line that says so, and whether this
    /// window's own connection must close (a slave takes the master's spots).</summary>
    internal void SetNetworkRole(NetRole role, string text, bool stop)
    {
        _netRole = role;
        _lblNet.Text = text;
        _lblNet.Visible = text.Length > 0;
        // Closes this window's own connection only when asked and when connected.
        if (stop && _connected) Disconnect();
    }

    internal static NetSpot ToNet(DxSpot s) => new(s.Time, s.Freq, s.Dx, s.Spotter, s.Comment, s.Dt);

    /// <summary>Spots from the cluster master: live ones, or the backlog (which raises no alerts).
    /// Returns how many were new.</summary>
    public int TakeSpots(IEnumerable<NetSpot> spots, bool backlog)
    {
        // Counts only spots not seen before; backlog spots go to _initBuf, so they raise no
        // alerts.
        int took = 0;
        foreach (var n in spots)
        {
            var s = MakeSpot(n.Time, n.Freq, n.Dx.ToUpperInvariant(), n.Spotter.ToUpperInvariant(), n.Comment, n.Dt, _dxcc);
            lock (_bufLock)
            {
                // Shares _seen with TakeLine, so a spot received both from the master and from the
                // cluster is taken once.
                if (!_seen.Add(SpotKey(s))) continue;
                (backlog ? _initBuf : _liveBuf).Add(s);
            }
            took++;
        }
        return took;
    }

    // ── Spots into the grid ───────────────────────────────────────────────

    internal void FlushLiveBuffer()
    {
        // Works on the controls, so it must be called on the UI thread. The buffers are copied and
        // cleared under the lock, and the slower UI work runs outside it.
        List<DxSpot> init, live;
        List<string> console;
        lock (_bufLock)
        {
            init = _initBuf.ToList(); _initBuf.Clear();
            live = _liveBuf.ToList(); _liveBuf.Clear();
            console = _consoleBuf.ToList(); _consoleBuf.Clear();
        }
        if (console.Count > 0)
        {
            _txtConsole.AppendText(string.Join("\n", console) + "\n");
            // Past 200,000 characters, the first 100,000 are dropped so the console box does not
            // grow without limit.
            if (_txtConsole.TextLength > 200_000) _txtConsole.Text = _txtConsole.Text.Substring(100_000);
        }
        if (init.Count + live.Count == 0) return;
        // Each spot is inserted at the front, so the last spot of a batch ends up on top and live
        // spots end up above backlog spots.
        foreach (var s in init.Concat(live)) _allSpots.Insert(0, s);
        // The oldest spots beyond MaxSpots are cut from the end.
        if (_allSpots.Count > MaxSpots) _allSpots.RemoveRange(MaxSpots, _allSpots.Count - MaxSpots);
        // Only live spots can alert; backlog spots are shown but never added to the alerts grid.
        var alerts = live.Where(IsAlert).ToList();
        if (alerts.Count > 0)
        {
            _alertedSpots.InsertRange(0, alerts);
            UpdateAlerts();
            if (_chkAlertSound.Checked) System.Media.SystemSounds.Exclamation.Play();
        }
        ApplyFilter();
        // The band map is updated only while its window is open.
        if (_bandMapForm is { IsDisposed: false } map) map.UpdateSpots(MapSpots());
    }

    private void CheckWorkedToday()
    {
        // Missing callbacks give empty sets, so nothing is coloured as worked or own.
        _worked = _getWorkedCalls?.Invoke() ?? new HashSet<string>();
        _workedBand = _getWorkedCallsBand?.Invoke() ?? new HashSet<string>();
        _own = _getOwnCalls?.Invoke() ?? new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var today = _getWorkedCallsToday?.Invoke() ?? new HashSet<string>();
        // The grid is refilled only when today's calls change; the other sets are refreshed every
        // time but only show at the next refill.
        if (today.SetEquals(_lastWorkedToday)) return;
        _lastWorkedToday = today;
        ApplyFilter();
    }

    private static DataGridView MakeSpotGridCore() => new()
    {
        ReadOnly = true, AllowUserToAddRows = false, AllowUserToResizeRows = false, RowHeadersVisible = false,
        SelectionMode = DataGridViewSelectionMode.FullRowSelect, MultiSelect = false,
        AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, Font = new Font("Arial", 9f)
    };

    private DataGridView MakeSpotGrid()
    {
        var g = MakeSpotGridCore();
        g.Columns.Add("Time", "Time");
        g.Columns.Add("Freq", "Freq");
        g.Columns.Add("Callsign", "Callsign");
        g.Columns.Add("Country", "Country");
        g.Columns.Add("Comment", "Comment");
        g.Columns.Add("Spotter", "Spotter");
        g.Columns["Comment"].FillWeight = 200;
        // A click on a spot fills the entry and tunes the rig; the alerts grid has its own handler.
        g.CellClick += (_, e) =>
        {
            // The alerts grid is skipped here, and rows without a DxSpot Tag are ignored.
            if (g == _gridAlerts || e.RowIndex < 0 || g.Rows[e.RowIndex].Tag is not DxSpot s) return;
            FireSpotClicked(s);
        };
        return g;
    }

    private static void FillGrid(DataGridView g, IEnumerable<DxSpot> spots, Func<DxSpot, Color> color)
    {
        g.SuspendLayout();
        g.Rows.Clear();
        foreach (var s in spots)
        {
            // The frequency is shown in kHz: 14.025 MHz shows as "14025.0".
            int i = g.Rows.Add(s.Time, (s.Freq * 1000).ToString("0.0", CultureInfo.InvariantCulture), s.Dx, s.Country, s.Comment, s.Spotter);
            g.Rows[i].Tag = s;
            var c = color(s);
            // Color.Empty leaves the row in the grid's default colour.
            if (!c.IsEmpty) g.Rows[i].DefaultCellStyle.ForeColor = c;
        }
        g.ResumeLayout();
    }

    private void ApplyFilter()
    {
        // Returns early until the controls exist, since handlers can fire while the window is
        // being built.
        if (_gridSpots == null || _cmbMode == null || _cmbRegex == null) return;
        string mode = _cmbMode.SelectedItem?.ToString() ?? "ALL", regex = _cmbRegex.SelectedItem?.ToString() ?? "None";
        // The choices are written to the INI file only when they change, not on every refill.
        if (mode != _mode) { _mode = mode; SaveIniValue("ModeFilter", "mode", mode); }
        if (regex != _regex) { _regex = regex; SaveIniValue("RegexFilter", "regex", regex); }
        FillGrid(_gridSpots, _allSpots.Where(Passes), SpotColor);
    }

    private void UpdateAlerts() => FillGrid(_gridAlerts, _alertedSpots, SpotColor);

    /// <summary>Band, mode, regex, spotter-continent and DX-continent filters.</summary>
    internal bool Passes(DxSpot s)
    {
        // No band chosen means every band; a frequency outside every band has band "" and is
        // hidden by any band filter.
        if (_selectedBands.Count > 0 && !_selectedBands.Contains(BandOf(s.Freq))) return false;
        if (_mode != "ALL" && !IsMode(s, _mode)) return false;
        if (_regex != "None" && _customFilters.TryGetValue(_regex, out var pattern))
        {
            // The pattern is matched against "DX comment spotter", without case. A pattern that
            // does not compile is ignored and the spot passes.
            try { if (!Regex.IsMatch($"{s.Dx} {s.Comment} {s.Spotter}", pattern, RegexOptions.IgnoreCase)) return false; }
            catch (ArgumentException) { }
        }
        // The continent sets are used only when the matching All box is off.
        if (!_spotterAll && !_spotterContinents.Contains(s.SpotterContinent)) return false;
        if (!_dxAll && !_dxContinents.Contains(s.DxContinent)) return false;
        return true;
    }

    /// <summary>
    /// No matching band gives the default tuple, whose Name is null, so the result is "".
    /// </summary>
    private static string BandOf(double mhz) => BandList.FirstOrDefault(b => mhz >= b.Low && mhz <= b.High).Name ?? "";

    /// <summary>The mode a spot's comment names (CW, RTTY, Digital, SSB, FM), or null.</summary>
    private static string? CommentMode(string comment)
    {
        string c = comment ?? "";
        // Keys that contain a space are matched as substrings first, because splitting into words
        // would break them apart.
        foreach (var kv in CommentModes)
            if (kv.Key.Contains(' ') && c.IndexOf(kv.Key, StringComparison.OrdinalIgnoreCase) >= 0) return kv.Value;
        // Otherwise the comment is split into words and the first word that is a key decides the
        // mode.
        foreach (string word in c.Split(CommentSeparators.Concat(new[] { ' ', ',', ';', '(', ')' }).ToArray(), StringSplitOptions.RemoveEmptyEntries))
            if (CommentModes.TryGetValue(word, out var m)) return m;
        return null;
    }

    /// <summary>The band-plan category of a mode-table key ("20m.All.CW" gives "CW").</summary>
    private static string Category(string key) => key.Substring(key.LastIndexOf('.') + 1);

    /// <summary>A spot is of the mode its comment names; without one, of each band-plan mode whose
    /// ranges hold its frequency.</summary>
    private bool IsMode(DxSpot s, string mode)
    {
        string? named = CommentMode(s.Comment);
        // A mode named in the comment decides alone; the "Phone" filter also accepts SSB and FM.
        if (named != null) return named.Equals(mode, StringComparison.OrdinalIgnoreCase)
            || (mode.Equals("Phone", StringComparison.OrdinalIgnoreCase) && named is "SSB" or "FM");
        // The band-plan ranges are in Hz: 14.025 MHz is 14,025,000 Hz, tested against every range
        // whose category is the chosen mode.
        double hz = s.Freq * 1e6;
        return _modes.Any(kv => Category(kv.Key).Equals(mode, StringComparison.OrdinalIgnoreCase)
                                && kv.Value.Any(r => hz >= r.Item1 && hz <= r.Item2));
    }

    /// <summary>The spot's kind for the rig: CW, RTTY, DATA, SSB or FM.</summary>
    private string KindOf(DxSpot s)
    {
        string? m = CommentMode(s.Comment);
        if (m == null)
        {
            double hz = s.Freq * 1e6;
            // Without a mode in the comment, the category of the first range that holds the
            // frequency is used; a frequency in no range counts as SSB.
            m = _modes.Where(kv => kv.Value.Any(r => hz >= r.Item1 && hz <= r.Item2)).Select(kv => Category(kv.Key)).FirstOrDefault() ?? "SSB";
        }
        // The rig names differ from the band-plan names: "Digital" becomes DATA and "Phone"
        // becomes SSB, and everything else is upper-cased.
        return m.ToUpperInvariant() switch { "DIGITAL" => "DATA", "PHONE" => "SSB", var k => k };
    }

    private void RebuildModeCombo()
    {
        // One entry per band-plan category, compared without case, after "ALL".
        var cats = _modes.Keys.Select(Category).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        _cmbMode.Items.Clear();
        _cmbMode.Items.Add("ALL");
        foreach (var c in cats) _cmbMode.Items.Add(c);
        int at = _cmbMode.Items.IndexOf(_mode);
        // The previous choice is kept when it still exists; otherwise the box falls back to ALL.
        _cmbMode.SelectedIndex = at >= 0 ? at : 0;
    }

    private void RebuildRegexCombo()
    {
        _cmbRegex.Items.Clear();
        _cmbRegex.Items.Add("None");
        foreach (var k in _customFilters.Keys) _cmbRegex.Items.Add(k);
        int at = _cmbRegex.Items.IndexOf(_regex);
        // A filter that no longer exists falls back to "None".
        _cmbRegex.SelectedIndex = at >= 0 ? at : 0;
    }

    internal Color SpotColor(DxSpot s)
    {
        // Checked in priority order: mark, own call, alert, worked today, worked on this band,
        // worked elsewhere; a spot matching none keeps the default colour.
        if (s.Mark) return ClrMark;
        string dx = s.Dx.ToUpperInvariant(), band = BandOf(s.Freq);
        // Own calls match by base call, whether as the DX or as the spotter (with any skimmer
        // suffix cut off).
        if (_own.Contains(QsoRecord.BaseOf(dx)) || _own.Contains(QsoRecord.BaseOf(s.Spotter.Split('-')[0]))) return ClrOwn;
        if (IsAlert(s)) return ClrAlert;
        // Keys have the form "CALL|band", for example "DL1XYZ|20m".
        bool onBand = _workedBand.Contains(dx + "|" + band);
        if (_lastWorkedToday.Contains(dx)) return onBand ? ClrTodayBand : ClrTodayOther;
        if (onBand) return ClrWorkedBand;
        if (_worked.Contains(dx)) return ClrWorkedOther;
        return Color.Empty;
    }

    /// <summary>The spots the band map shows: the filtered cluster spots and our own marks.</summary>
    private List<DxSpot> MapSpots() => _allSpots.Where(Passes).Concat(BandMapMarks.All()).ToList();

    /// <summary>
    /// May be called from any thread, so the band map is updated through OnUi.
    /// </summary>
    private void OnMarksChanged() => OnUi(() => { if (_bandMapForm is { IsDisposed: false } m) m.UpdateSpots(MapSpots()); });

    /// <summary>A clicked spot goes to the main window: call, MHz, the rig mode and the spot's kind.</summary>
    internal void FireSpotClicked(DxSpot s)
    {
        // The kind comes from the comment or the band plan, and the rig mode is worked out from it
        // with the station's settings.
        string kind = KindOf(s);
        string mode = SpotMode.ForRig(kind, s.Freq, _settings.SpotDataAsPkt, false, !_settings.RttyKeysFsk, _settings.RttyAfskUsb, false);
        _onSpotClicked?.Invoke(s.Dx, s.Freq, mode, kind);
    }

    // The alerts grid tunes through these.
    private DxClusterForm ZC => this;

    /// <summary>
    /// Holds a call and a frequency in kHz, which DXE turns back into a DxSpot.
    /// </summary>
    private sealed class Spot
    {
        public decimal FreqKhz;
        public string Call = "";
    }

    /// <summary>
    /// Looks for the alerted spot with the same call whose frequency lies within 0.05 kHz; when
    /// none is found it builds a bare spot stamped with the current time.
    /// </summary>
    private DxSpot DXE(Spot spot) =>
        _alertedSpots.FirstOrDefault(a => a.Dx == spot.Call && Math.Abs(a.Freq * 1000 - (double)spot.FreqKhz) < 0.05)
        ?? new DxSpot("", (double)spot.FreqKhz / 1000, spot.Call, "", "", "", "", "", DateTime.UtcNow);

    /// <summary>
    /// Tunes to a copy of the spot with another call; the stored spot keeps its own call.
    /// </summary>
    private void TriggerDxRadioTune(DxSpot spot, string callsign) => FireSpotClicked(spot with { Dx = callsign });

    // ── Filter controls ───────────────────────────────────────────────────

    /// <summary>"ALL" clears the band filter; a band toggles in or out of it.</summary>
    private string _selectedBand
    {
        // Reads back as "ALL" when no band is chosen, otherwise as the bands joined by commas.
        get => _selectedBands.Count == 0 ? "ALL" : string.Join(",", _selectedBands);
        set
        {
            // "ALL" empties the set; any other band is removed when present and added when absent,
            // so a second click on a band turns it off.
            if (value == "ALL") _selectedBands.Clear();
            else if (!_selectedBands.Remove(value)) _selectedBands.Add(value);
            SaveBandFilter();
        }
    }

    private void UpdateBandHighlight()
    {
        // The ALL button is lit exactly when no band is chosen.
        foreach (var (band, btn) in _bandBtns.Select(kv => (kv.Key, kv.Value)))
        {
            bool on = band == "ALL" ? _selectedBands.Count == 0 : _selectedBands.Contains(band);
            btn.BackColor = on ? Color.SteelBlue : SystemColors.Control;
            btn.ForeColor = on ? Color.White : SystemColors.ControlText;
        }
    }

    private void SpotterAll_Changed(object? sender, EventArgs e) =>
        AllChanged(_chkSpotterAll, _contChks, _spotterContinents, v => _spotterAll = v, SaveSpotterFilter);

    private void SpotterContinent_Changed(object? sender, EventArgs e) =>
        ContinentChanged(_chkSpotterAll, _contChks, _spotterContinents, v => _spotterAll = v, SaveSpotterFilter);

    private void DxAll_Changed(object? sender, EventArgs e) =>
        AllChanged(_chkDxAll, _dxContChks, _dxContinents, v => _dxAll = v, SaveDxFilter);

    private void DxContinent_Changed(object? sender, EventArgs e) =>
        ContinentChanged(_chkDxAll, _dxContChks, _dxContinents, v => _dxAll = v, SaveDxFilter);

    private void AllChanged(CheckBox all, Dictionary<string, CheckBox> boxes, HashSet<string> set, Action<bool> setAll, Action save)
    {
        // The guard stops the unticking of each continent box from running ContinentChanged in
        // between.
        if (_syncingChecks) return;
        _syncingChecks = true;
        // Ticking All clears every continent; unticking it with none chosen ticks it again,
        // because an empty choice means all.
        if (all.Checked) { set.Clear(); foreach (var b in boxes.Values) b.Checked = false; }
        else if (set.Count == 0) all.Checked = true;   // nothing chosen still means all
        _syncingChecks = false;
        setAll(all.Checked);
        save();
        ApplyFilter();
    }

    private void ContinentChanged(CheckBox all, Dictionary<string, CheckBox> boxes, HashSet<string> set, Action<bool> setAll, Action save)
    {
        // The set is rebuilt from all boxes on every change, not only from the box that changed.
        if (_syncingChecks) return;
        set.Clear();
        foreach (var kv in boxes) if (kv.Value.Checked) set.Add(kv.Key);
        _syncingChecks = true;
        // All is ticked exactly when no continent is chosen, with the guard stopping AllChanged
        // from running.
        all.Checked = set.Count == 0;
        _syncingChecks = false;
        setAll(set.Count == 0);
        save();
        ApplyFilter();
    }

    private static void AddLabelPair(Control parent, string label, out TextBox box, int top)
    {
        // Puts the label three pixels lower than the box so that their text lines up.
        parent.Controls.Add(new Label { Text = label, Left = 6, Top = top + 3, AutoSize = true, Font = new Font("Arial", 9f) });
        box = new TextBox { Left = 80, Top = top, Width = 130, Font = new Font("Arial", 9f) };
        parent.Controls.Add(box);
    }

    private Panel BuildLegendPanel()
    {
        var p = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 22, WrapContents = false, Padding = new Padding(4, 3, 0, 0) };
        // One coloured square per legend entry, in the colours SpotColor uses.
        foreach (var (label, color) in Legend)
            p.Controls.Add(new Label { Text = "■ " + label, ForeColor = color, AutoSize = true, Font = new Font("Arial", 8f) });
        return p;
    }

    /// <summary>The custom regex filters: one "name = regex" a line.</summary>
    private void OpenConfig()
    {
        // Only one editor is open at a time; a second request brings the open one to the front.
        if (_winManageFilters is { IsDisposed: false }) { _winManageFilters.BringToFront(); return; }
        var text = new TextBox
        {
            Multiline = true, Dock = DockStyle.Fill, ScrollBars = ScrollBars.Vertical, Font = new Font("Courier New", 9f),
            Text = string.Join(Environment.NewLine, _customFilters.Select(kv => kv.Key + " = " + kv.Value))
        };
        var win = _winManageFilters = EditWindow("Regex filters (name = regex, one a line)", text, () =>
        {
            var filters = new Dictionary<string, string>();
            foreach (string line in text.Lines)
            {
                // Split at the first '=', so a pattern may itself contain '='. Lines without a
                // name before '=' are dropped, and a repeated name keeps its last pattern.
                int eq = line.IndexOf('=');
                if (eq > 0) filters[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
            // The whole set is replaced; RebuildRegexCombo falls back to "None" when the chosen
            // filter is gone.
            _customFilters = filters;
            SaveCustomFilters();
            RebuildRegexCombo();
            ApplyFilter();
        });
        win.Show(this);
    }

    /// <summary>The alert calls, one a line ('*' at the end matches every call it starts).</summary>
    private void OpenAlertConfig()
    {
        // Only one alert editor is open at a time.
        if (_winEditAlert is { IsDisposed: false }) { _winEditAlert.BringToFront(); return; }
        var text = new TextBox
        {
            Multiline = true, Dock = DockStyle.Fill, ScrollBars = ScrollBars.Vertical, Font = new Font("Courier New", 9f),
            Text = string.Join(Environment.NewLine, _alertCallsigns)
        };
        var win = _winEditAlert = EditWindow("Alert callsigns (one a line)", text, () =>
        {
            // Lines are trimmed, upper-cased and deduplicated; blank lines are dropped.
            _alertCallsigns = text.Lines.Select(l => l.Trim().ToUpperInvariant()).Where(l => l.Length > 0).Distinct().ToList();
            SaveAlertCallsigns();
            ApplyFilter();
        });
        win.Show(this);
    }

    /// <summary>
    /// Closing the window any other way than Save drops the edits.
    /// </summary>
    private Form EditWindow(string title, TextBox text, Action save)
    {
        var win = new Form { Text = title, Icon = UITheme.AppIcon, Size = new Size(420, 360), StartPosition = FormStartPosition.CenterParent };
        var bar = new Panel { Dock = DockStyle.Bottom, Height = 34 };
        var ok = new Button { Text = "Save", Left = 6, Top = 4, Width = 90 };
        // The save action runs before the window closes, so it can still read the text box.
        ok.Click += (_, _) => { save(); win.Close(); };
        bar.Controls.Add(ok);
        win.Controls.Add(text);
        win.Controls.Add(bar);
        UITheme.Apply(win);
        return win;
    }
}
