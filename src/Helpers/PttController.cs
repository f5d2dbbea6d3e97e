namespace ShackAssistant.Helpers;

/// <summary>
/// Keys the transmitter for one sender (voice keyer, CW, RTTY, SSTV, Bleeps), the way its own
/// settings section says: not at all (VOX or by hand), over CAT through the rig connection, or on
/// the RTS or DTR line of a serial port. The port is held open from the first use until
/// <see cref="Release"/>, so it is not opened, and its lines not disturbed, for every over.
/// </summary>
public sealed class PttController
{
    private readonly AppSettings _settings;
    private readonly Func<HamlibClient?> _hamlib;
    private readonly string _section;
    private readonly object _lock = new();
    private SerialLines? _line;

    public PttController(AppSettings settings, Func<HamlibClient?> hamlib, string section)
    {
        _settings = settings;
        _hamlib = hamlib;
        _section = section;
    }

    /// <summary>The method chosen in settings; blank or unknown text is None.</summary>
    public PttMode Mode => ParseMode(_settings.Get(_section, "mode", "none"));

    private string Port => SerialLines.StripPort(_settings.Get(_section, "port", ""));

    internal static PttMode ParseMode(string text) => text.Trim().ToLowerInvariant() switch
    {
        "cat" => PttMode.Cat, "rts" => PttMode.Rts, "dtr" => PttMode.Dtr, _ => PttMode.None,
    };

    /// <summary>Whether keying can work now; <paramref name="why"/> says what is missing.</summary>
    public bool IsReady(out string why)
    {
        why = Check(Mode, Port);
        return why.Length == 0;
    }

    /// <summary>Keys (true) or unkeys the transmitter by the chosen method.</summary>
    public void Set(bool on) => Key(Mode, Port, on);

    /// <summary>The method for the log: "CAT", "RTS on COM3"...</summary>
    public string Describe() => Mode switch
    {
        PttMode.Cat => "CAT",
        PttMode.Rts => "RTS on " + Port,
        PttMode.Dtr => "DTR on " + Port,
        _ => "none",
    };

    /// <summary>Unkeys and gives the serial port back.</summary>
    public void Release()
    {
        lock (_lock)
        {
            if (_line == null) return;
            try { _line.SetLine(true, false); _line.SetLine(false, false); } catch { }
            SerialLines.Release(_line);
            _line = null;
        }
    }

    /// <summary>Keys the rig by the given method for <paramref name="ms"/> and lets go: null when
    /// it worked, else what went wrong.</summary>
    public string? TestKey(PttMode mode, string port, int ms)
    {
        port = SerialLines.StripPort(port);
        string why = Check(mode, port);
        if (why.Length > 0) return why;
        try
        {
            Key(mode, port, true);
            Thread.Sleep(ms);
            return null;
        }
        catch (Exception ex) { return "PTT failed: " + ex.Message; }
        finally { try { Key(mode, port, false); } catch { } }
    }

    private string Check(PttMode mode, string port)
    {
        switch (mode)
        {
            case PttMode.None:
                return "no PTT method is chosen (None: VOX or by hand)";
            case PttMode.Cat:
                return _hamlib() is { IsConnected: true } ? "" : "the rig is not connected (PTT by CAT)";
            default:
                if (port.Length == 0) return "no serial port is set for PTT";
                try { Line(port); return ""; }
                catch (Exception ex) { return $"{port} cannot be opened: {ex.Message}"; }
        }
    }

    private void Key(PttMode mode, string port, bool on)
    {
        switch (mode)
        {
            case PttMode.Cat:
                _hamlib()?.SetPtt(on);
                break;
            case PttMode.Rts:
            case PttMode.Dtr:
                Line(port).SetLine(mode == PttMode.Rts, on);
                break;
        }
    }

    /// <summary>The held port, changed over when the settings name another one.</summary>
    private SerialLines Line(string port)
    {
        lock (_lock)
        {
            if (_line != null && !_line.Port.Equals(port, StringComparison.OrdinalIgnoreCase))
            {
                SerialLines.Release(_line);
                _line = null;
            }
            return _line ??= SerialLines.Acquire(port);
        }
    }
}
