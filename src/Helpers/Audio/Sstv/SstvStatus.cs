/*
 * Immutable decoder-state snapshot; being a positional record, it compares by value across every
 * field, including Paused.
 */
namespace ShackAssistant.Helpers.Audio.Sstv;

/// <summary>Snapshot of the SSTV decoder's state.</summary>
public sealed record SstvStatus(
    bool Listening,
    double LevelDb,
    double ToneHz,
    string Mode,
    int Line,
    int Lines,
    bool NoHeader,
    double OffsetHz,
    double Compression,
    double ClockPpm,
    double SyncPct,
    int PulsesHeard,
    bool FreeRun)
{
    /// <summary>
    /// Not a constructor parameter, so it stays null unless set in an object initializer or
    /// with-expression.
    /// </summary>
    public string? Paused { get; init; }
}
