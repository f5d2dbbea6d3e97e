using ShackAssistant.Models;

namespace ShackAssistant.Helpers;

/// <summary>
/// One label's worth of QSOs: the callsign it is for, a continued flag if it spilled
/// across a label boundary, and the raw QSOs.
/// </summary>
public class QslLabelUnit
{
    public string Callsign { get; set; } = "";
    public List<QsoRecord> Qsos { get; set; } = new();
    public bool Continued { get; set; }
}
