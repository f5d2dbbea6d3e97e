namespace ShackAssistant.Helpers;

/// <summary>
/// The outcome of a Cabrillo export: the file text and the counts the export dialog reports.
/// </summary>
/// <param name="LayoutNotes">Contest labels whose SENT exchange has no place in any ⟨QSO:⟩ column.</param>
/// <param name="FormatNote">A note on the log's format; empty when there is nothing to report.</param>
/// <param name="NoTransmitter">QSOs whose transmitter could not be determined.</param>
public sealed record CabrilloResult(
    string Text,
    int Qsos,
    int SkippedNoDateTime,
    int UnknownMode,
    int EmptyExchange,
    int NoFrequency,
    IReadOnlyList<string>? LayoutNotes = null,
    string FormatNote = "",
    int NoTransmitter = 0);
