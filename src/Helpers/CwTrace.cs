namespace ShackAssistant.Helpers;

/// <summary>
/// One reading of the decoder's state, taken as it happens.
/// </summary>
public readonly record struct CwTrace(
    double TimeMs,
    float EnvDb, float NoiseDb, float PeakDb, float LevelDb, float SquelchDb,
    bool Mark);
