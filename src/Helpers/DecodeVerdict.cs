namespace ShackAssistant.Helpers;

/// <summary>A decoded line with the highlight rules it matches, strongest first
/// (DecodeAlertSettings.DefaultRules order).</summary>
public sealed record DecodeVerdict(
    DecodeInfo Info,
    List<DecodeAlertRule> Matched,         // strongest matching highlight rule first (empty = none)
    string? Country, string? Continent, int CqZone);
