using System.Text;

namespace ShackAssistant.Helpers.Audio;

/// <summary>
/// Keeps the radio's own microphone quiet while a voice message plays into it: the MIC gain goes to 0 by
/// CAT (CI-V 14 0B on Icom, MG on Kenwood, Elecraft and Yaesu) and back when the message ends. What is to
/// be put back goes to <see cref="Persist"/> ("" once it is back), so a level left over by a crash can be
/// restored at the next start.
/// </summary>
public sealed class DvkMicMute
{
    private readonly object _lock = new();
    private int _gen;
    private string? _saved;   // "civ|128" or "mg|050"

    public Action<string>? Persist { get; set; }

    /// <summary>Turns the MIC gain down; null when done (with the generation a later restore names), else why not.</summary>
    public string? Mute(HamlibClient? rig, string model, string card, out int gen)
    {
        gen = -1;
        if (rig == null || !rig.IsConnected) return "no rig connected";
        string m = (model ?? "").ToUpperInvariant();
        bool civ = m.Contains("IC-") || m.Contains("ICOM");
        bool mg = !civ && new[] { "TS-", "KENWOOD", "ELECRAFT", "K3", "K4", "KX", "FT-", "FTDX", "YAESU" }.Any(m.Contains);
        if (!civ && !mg) return $"the microphone gain of {(m.Length > 0 ? model : "this rig")} cannot be set by CAT";
        string kind = civ ? "civ" : "mg";
        int? level = Read(rig, kind);
        if (level == null) return "the rig did not tell its microphone gain";
        string? err = Write(rig, kind, 0);
        if (err != null) return err;
        string saved = $"{kind}|{level}";
        lock (_lock) { gen = ++_gen; _saved = saved; }
        Persist?.Invoke(saved);
        return null;
    }

    /// <summary>Puts the MIC gain back after the mute of generation <paramref name="gen"/>, unless a later mute took over.</summary>
    public void Restore(HamlibClient? rig, int gen)
    {
        string? saved;
        lock (_lock)
        {
            if (gen != _gen || _saved == null) return;
            saved = _saved;
            _saved = null;
        }
        Put(rig, saved);
    }

    /// <summary>Puts back a level a previous run left muted.</summary>
    public void RestoreLeftover(HamlibClient? rig, string leftover)
    {
        lock (_lock) if (_saved != null) return;
        Put(rig, leftover);
    }

    private void Put(HamlibClient? rig, string saved)
    {
        var parts = (saved ?? "").Split('|');
        if (parts.Length != 2 || !int.TryParse(parts[1], out int level) || rig == null || !rig.IsConnected) return;
        string? err = Write(rig, parts[0], level);
        if (err == null) Persist?.Invoke("");
        else AppLogger.App.Warn("DVK: mic gain not restored - " + err);
    }

    private static int? Read(HamlibClient rig, string kind)
    {
        byte[] ask = kind == "civ" ? [0xFE, 0xFE, 0x00, CatCommand.Pc, 0x14, 0x0B, CatCommand.CivEnd] : Encoding.ASCII.GetBytes("MG;");
        if (rig.SendRawRead(ask, out var reply, out int n) != null || reply == null) return null;
        if (kind == "civ")
        {
            // the answer (after any echo of the question): FE FE E0 aa 14 0B hh ll FD, the level in BCD
            for (int i = n - 5; i >= 0; i--)
                if (reply[i] == 0x14 && reply[i + 1] == 0x0B && reply[i + 4] == CatCommand.CivEnd)
                    return Bcd(reply[i + 2]) * 100 + Bcd(reply[i + 3]);
            return null;
        }
        string text = Encoding.ASCII.GetString(reply, 0, n);
        int at = text.LastIndexOf("MG", StringComparison.Ordinal);
        return at >= 0 && int.TryParse(new string(text.Skip(at + 2).TakeWhile(char.IsDigit).ToArray()), out int v) ? v : null;
    }

    private static string? Write(HamlibClient rig, string kind, int level)
    {
        if (kind == "civ")
        {
            level = Math.Clamp(level, 0, 255);
            return rig.SendRawRead([0xFE, 0xFE, 0x00, CatCommand.Pc, 0x14, 0x0B, ToBcd(level / 100), ToBcd(level % 100), CatCommand.CivEnd], out _, out _);
        }
        return rig.SendRaw(Encoding.ASCII.GetBytes($"MG{Math.Clamp(level, 0, 999):000};"), false);
    }

    private static int Bcd(byte b) => (b >> 4) * 10 + (b & 15);
    private static byte ToBcd(int v) => (byte)((v / 10) << 4 | v % 10);
}
