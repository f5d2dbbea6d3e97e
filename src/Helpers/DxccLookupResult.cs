/*
 * Immutable lookup result whose text fields may be null and whose zones are plain integers.
 */
namespace ShackAssistant.Helpers
{
    public record DxccLookupResult(
        string? Country,
        string? Continent,
        int CqZone,
        int ItuZone,
        double Latitude,
        double Longitude,
        string? EntityCode,
        string? MainPrefix,
        double UtcOffset
    );
}
