namespace ShackAssistant.Models;

/// <summary>
/// Station information.
/// </summary>
public sealed record CwStationInfo(
    string? Name,
    string? Street,
    string? Postalcode,
    string? City,
    string? County,
    string? Country,
    string? CqZone,
    string? ItuZone);
