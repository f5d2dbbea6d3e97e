using System.IO.Ports;

namespace ShackAssistant.Helpers;

/// <summary>
/// The RTS and DTR lines of the shack's serial ports, for PTT and for keying CW or FSK. One port
/// is opened once and shared: PTT on RTS and FSK on DTR of the same adapter both get the same
/// open port, which closes when the last user releases it.
/// </summary>
public sealed class SerialLines
{
    private static readonly Dictionary<string, SerialLines> Open = new(StringComparer.OrdinalIgnoreCase);

    private readonly SerialPort _port;
    private int _users;

    /// <summary>The port's name, as <see cref="StripPort"/> gives it.</summary>
    public string Port { get; }

    private SerialLines(string port)
    {
        Port = port;
        _port = new SerialPort(port) { Handshake = Handshake.None, DtrEnable = false, RtsEnable = false };
    }

    /// <summary>The serial ports this computer has, by name.</summary>
    public static IReadOnlyList<string> Ports()
    {
        try { return SerialPort.GetPortNames().Distinct().OrderBy(p => p, StringComparer.OrdinalIgnoreCase).ToList(); }
        catch { return []; }
    }

    /// <summary>The port's name out of a list entry such as "COM3 — FT-2000D".</summary>
    public static string StripPort(string? text)
    {
        string t = (text ?? "").Trim();
        int cut = t.IndexOfAny([' ', '\t']);
        return cut < 0 ? t : t[..cut];
    }

    /// <summary>The open port, opened with both lines low if nobody holds it yet. Throws when
    /// the port cannot be opened.</summary>
    public static SerialLines Acquire(string port)
    {
        string name = StripPort(port);
        if (name.Length == 0) throw new InvalidOperationException("no serial port is set");
        lock (Open)
        {
            if (!Open.TryGetValue(name, out var line))
            {
                line = new SerialLines(name);
                line._port.Open();
                Open[name] = line;
            }
            line._users++;
            return line;
        }
    }

    /// <summary>Gives the port back; the last user drops both lines and closes it.</summary>
    public static void Release(SerialLines? line)
    {
        if (line == null) return;
        lock (Open)
        {
            if (--line._users > 0) return;
            Open.Remove(line.Port);
            try { line._port.RtsEnable = false; line._port.DtrEnable = false; } catch { }
            try { line._port.Close(); } catch { }
        }
    }

    /// <summary>Raises (<paramref name="on"/>) or drops RTS, or DTR where <paramref name="rts"/> is false.</summary>
    public void SetLine(bool rts, bool on)
    {
        lock (this)
        {
            if (rts) _port.RtsEnable = on;
            else _port.DtrEnable = on;
        }
    }
}
