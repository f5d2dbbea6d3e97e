namespace ShackAssistant.Helpers.Audio;

/// <summary>Finds a saved sound-card name in the current device list.</summary>
public static class AudioDeviceName
{
    /// <summary>
    /// The index of <paramref name="name"/> in <paramref name="devices"/>: an exact match first, then one
    /// that differs only in case, then one where either name starts with the other (waveIn and waveOut
    /// names are cut at 31 characters). −1 when none fits or the name is empty.
    /// </summary>
    public static int IndexIn(IReadOnlyList<string> devices, string? name)
    {
        string n = (name ?? "").Trim();
        if (n.Length == 0 || devices == null) return -1;
        for (int i = 0; i < devices.Count; i++) if (string.Equals(devices[i], n, StringComparison.Ordinal)) return i;
        for (int i = 0; i < devices.Count; i++) if (string.Equals(devices[i]?.Trim(), n, StringComparison.OrdinalIgnoreCase)) return i;
        for (int i = 0; i < devices.Count; i++)
        {
            string d = devices[i]?.Trim() ?? "";
            if (d.Length > 0 && (n.StartsWith(d, StringComparison.OrdinalIgnoreCase) || d.StartsWith(n, StringComparison.OrdinalIgnoreCase))) return i;
        }
        return -1;
    }
}
