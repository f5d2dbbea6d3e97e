namespace ShackAssistant.Forms;

/// <summary>
/// Status of a heard CW callsign.
/// </summary>
public sealed record CwHeardStatus(
    string Country,
    string EntityCode,
    bool Worked,
    bool WorkedBand,
    bool NewDxcc,
    bool Dupe
);
