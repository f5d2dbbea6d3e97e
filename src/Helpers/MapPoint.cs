using System.Drawing;
using ShackAssistant.Models;

namespace ShackAssistant.Helpers;

/// <summary>One place plotted on a map, with the contacts made there.</summary>
public sealed class MapPoint
{
  public double Lat { get; init; }
  public double Lon { get; init; }
  public bool Approximate { get; init; }
  public string Label { get; init; } = "";
  /// <summary>Mutable, not an init: the colour can be changed after the pin is made.</summary>
  public Color Colour { get; set; }
  /// <summary>
  /// Get-only: contacts are added to this list, and the list itself is never replaced.
  /// </summary>
  public List<QsoRecord> Qsos { get; } = [];
}
