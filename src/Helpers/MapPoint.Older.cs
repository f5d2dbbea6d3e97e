using ShackAssistant.Models;

namespace ShackAssistant.Helpers;

/// <summary>
/// One marker on the map. Every contact at these coordinates is kept, so the
/// tooltip lists them all rather than only the most recent.
/// </summary>
public sealed class MapPoint
{
    public double Lat { get; init; }
    public double Lon { get; init; }
    public string Label { get; init; } = "";
    /// <summary>
    /// Filled by the caller; every contact sharing these coordinates is added here.
    /// </summary>
    public List<QsoRecord> Qsos { get; } = [];

    /// <summary>
    /// True when these coordinates came from a grid square rather than QRZ, so a
    /// whole square's worth of operators is being drawn on one dot.
    /// </summary>
    public bool Approximate { get; init; }

    /// <summary>
    /// The dot's colour, kept per point.
    /// </summary>
    public Color Colour { get; set; }
}
