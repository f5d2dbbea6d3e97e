namespace ShackAssistant.Helpers.Audio.Sstv;

/// <summary>How a mode lays out a scan line (colour order, syncs, luma and chroma).</summary>
public enum SstvLayout { Scottie, Martin, Pd, Wraase, Pasokon, Robot36, Robot72, Digital }

/// <summary>
/// One SSTV mode: its VIS code, picture size and line timing in milliseconds. <see cref="Digital"/>
/// modes (KG-STV) carry no line timing.
/// </summary>
public sealed record SstvMode(string Name, int Vis, SstvLayout Layout, int Width, int Lines,
    double SyncMs = 0, double PorchMs = 0, double ScanMs = 0, double ChromaMs = 0)
{
    /// <summary>Time from one line sync to the next; a PD sync carries two picture rows.</summary>
    public double LineMs => Layout switch
    {
        SstvLayout.Martin or SstvLayout.Pasokon => SyncMs + PorchMs + 3 * (ScanMs + PorchMs),
        SstvLayout.Wraase => SyncMs + PorchMs + 3 * ScanMs,
        SstvLayout.Scottie => SyncMs + 3 * PorchMs + 3 * ScanMs,
        SstvLayout.Robot36 => SyncMs + PorchMs + ScanMs + SstvEncoder.SepMs + SstvEncoder.ChromaPorchMs + ChromaMs,
        SstvLayout.Robot72 => SyncMs + PorchMs + ScanMs + 2 * (SstvEncoder.SepMs + SstvEncoder.ChromaPorchMs + ChromaMs),
        SstvLayout.Pd => SyncMs + PorchMs + 4 * ScanMs,
        _ => 0,
    };

    /// <summary>Air time of a picture: the VIS header and every line (Scottie adds its first sync).</summary>
    public double Seconds => Layout == SstvLayout.Digital ? 0
        : (SstvEncoder.VisMs + (Layout == SstvLayout.Scottie ? SyncMs : 0) + LineMs * (Layout == SstvLayout.Pd ? Lines / 2 : Lines)) / 1000;

    /// <summary>Width the picture is shown, edited and sent at.</summary>
    public int ShowWidth => Width;

    /// <summary>The mode pickers list a mode by its name.</summary>
    public override string ToString() => Name;
}
