using System.Windows.Forms;

namespace ShackAssistant.Helpers;

/// <summary>
/// One entry box of the contest window: its key, label and width.
/// </summary>
public sealed class ContestField
{
    public string Key { get; set; } = "";       // e.g. "SNTText", "RCVText", "StatusText"
    public string Label { get; set; } = "";     // frame label beneath the box
    public int Width { get; set; }
    public string Feeds { get; set; } = "";
}
