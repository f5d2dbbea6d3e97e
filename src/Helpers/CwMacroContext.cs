/*
 * Immutable bundle of the contact and own-station values that CW macros draw on; contact fields
 * come through the constructor, while station details are optional init-only properties.
 */
#nullable disable

namespace ShackAssistant.Helpers;

/// <summary>
/// All substitutions available
/// </summary>
public sealed record CwMacroContext(
    string Call,
    string Name,
    string Locator,
    string RstSent,
    string RstReceived,
    string ExchangeSent,
    string ExchangeReceived,
    string Comment,
    string Band,
    string Frequency,
    string MyCall,
    string MyOperator,
    string MyLocator,
    string MyLocation,
    bool CutNumbers = false
    )
{
    /// <summary>
    /// Defaults to "CW" unless an object initializer or a `with` expression sets it.
    /// </summary>
    public string Mode { get; init; } = "CW";

    /// <summary>
    /// These station details default to empty strings rather than null when an instance leaves them
    /// unset.
    /// </summary>
    public string MyName { get; init; } = "";
    public string MyForename { get; init; } = "";
    public string MySurname { get; init; } = "";
    public string MyStreet { get; init; } = "";
    public string MyPostalcode { get; init; } = "";
    public string MyCity { get; init; } = "";
    public string MyCounty { get; init; } = "";
    public string MyCountry { get; init; } = "";
    public string MyCqZone { get; init; } = "";
    public string MyItuZone { get; init; } = "";

    /// <summary>
    /// Partner's UTC offset in hours, null if unknown.
    /// </summary>
    public double? HisUtcOffset { get; init; }
}
