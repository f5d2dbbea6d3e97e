using System.Net.Sockets;
using System.Text;

namespace ShackAssistant.Helpers.YaesuLan;

public sealed partial class YaesuLanBridge
{
    /// <summary>
    /// The local client's CAT commands, split at their semicolons and sent on to the radio.
    /// </summary>
    private void ReadLoop(TcpClient c)
    {
        var buf = new byte[512];
        var cmd = new StringBuilder();
        try
        {
            var s = c.GetStream();
            int n;
            while (!_stop && (n = s.Read(buf, 0, buf.Length)) > 0)
                for (var i = 0; i < n; i++)
                {
                    var ch = (char)buf[i];
                    if (ch is '\r' or '\n') continue;
                    cmd.Append(ch);
                    if (ch != ';') continue;
                    ToRadio(cmd.ToString());
                    cmd.Clear();
                }
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException or SocketException or InvalidOperationException) { }
    }

    /// <summary>
    /// One CAT answer from the radio: kept as the operating frequency when it is one, handed to
    /// the program's own query that asked for it, or written to the local client whose command
    /// it answers (an MD answer swapped back when its command was swapped). Answers nobody asked
    /// for are counted and traced only.
    /// </summary>
    private void FromRadio(string m)
    {
        TakeFrequency(m);
        if (m.Length >= 3 && m.StartsWith("VS", StringComparison.Ordinal) && m[2] is '0' or '1') _vfoB = m[2] == '1';
        (string CatKey, string Cmd, long At, bool Swapped, Action<string>? Answer)? hit = null;
        lock (_lock)
        {
            var now = Environment.TickCount64;
            _asked.RemoveAll(a => now - a.At > AskMs);
            // A client's set (FA014074000;) gets no answer; only its queries (FA;, MD0;) wait for one.
            var i = _asked.FindIndex(a => m.StartsWith(a.CatKey, StringComparison.Ordinal) && (a.Answer != null || a.Cmd.Length <= a.CatKey.Length + 2));
            if (i >= 0) { hit = _asked[i]; _asked.RemoveAt(i); }
            var key = m.Length >= 2 ? m.Substring(0, 2) : m;
            bool changed = !_lastAnswer.TryGetValue(key, out var last) || last != m;
            _lastAnswer[key] = m;
            if (hit == null) { _unasked++; if (changed) Trace($"<< {m}  (unasked)"); }
            else if (!Noisy.Contains(key) || changed && now - _lastNoisy.GetValueOrDefault(key) > 1000)
            {
                _lastNoisy[key] = now;
                Trace($"<< {m}");
            }
        }
        if (hit is not { } h) return;
        if (h.Answer != null) { h.Answer(m); return; }
        var c = _client;
        if (c == null) return;
        var b = Encoding.ASCII.GetBytes(h.Swapped ? SwapMd(m) : m);
        try { c.GetStream().Write(b, 0, b.Length); } catch (Exception ex) when (ex is IOException or ObjectDisposedException or InvalidOperationException) { }
    }
}
