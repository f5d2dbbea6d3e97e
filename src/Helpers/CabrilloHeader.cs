/*
 * Holds the fields of one Cabrillo header block as public mutable strings; the category fields
 * start at the usual single-operator defaults and every other field starts empty.
 */
namespace ShackAssistant.Helpers;

/// <summary>The fields of one Cabrillo header block, with the usual category defaults.</summary>
public sealed class CabrilloHeader
{
    /// <summary>
    /// Every field starts as an empty string rather than null, so callers can test Length without a
    /// null check.
    /// </summary>
    public string Contest = "", Callsign = "";
    public string CategoryOperator = "SINGLE-OP", CategoryAssisted = "NON-ASSISTED", CategoryBand = "ALL",
        CategoryMode = "MIXED", CategoryPower = "LOW", CategoryStation = "FIXED", CategoryTransmitter = "ONE",
        CategoryOverlay = "", CategoryTime = "";
    public string ClaimedScore = "", Operators = "", Club = "", Location = "", GridLocator = "";
    public string Name = "", Address = "", AddressCity = "", AddressState = "", AddressPostalcode = "", AddressCountry = "";
    public string Email = "", Soapbox = "";
}
