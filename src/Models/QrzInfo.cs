/*
 * Holds one callsign lookup: a few named fields for the common details, plus an optional list of
 * every tag/value pair the service returned. Get reads any tag from that list by case-insensitive
 * name. The static Caption and Pretty work on tag names alone: Caption turns a raw tag into a
 * display caption, and Pretty turns a 1/0 flag into "yes" or "no". Code can walk Fields and show
 * each pair without knowing the tags in advance, and a tag Caption does not list shows under its
 * own name.
 */
namespace ShackAssistant.Models;

/// <summary>A callsign lookup result, with every tag the service returned in <see cref="All"/>.</summary>
public sealed record QrzInfo(
    string Call,
    string Name,
    string Grid,
    string Address,
    string City,
    string Zip,
    string QslManager,
    IReadOnlyList<(string Tag, string Value)>? All = null)
{
    /// <summary>
    /// All is optional in the constructor, and when it is null this returns an empty array, so Get
    /// and any caller can enumerate without a null check. Get relies on that. With no matching tag,
    /// FirstOrDefault yields the default tuple, whose Value is null, and ?? turns that into "".
    /// With duplicate tags, the first in list order wins.
    /// </summary>
    public IReadOnlyList<(string Tag, string Value)> Fields => All ?? Array.Empty<(string Tag, string Value)>();

    /// <summary>The value of a tag, by case-insensitive name; "" when absent.</summary>
    public string Get(string tag) =>
        Fields.FirstOrDefault(f => f.Tag.Equals(tag, StringComparison.OrdinalIgnoreCase)).Value ?? "";

    /// <summary>A readable caption for a tag; the tag itself when unknown.</summary>
    public static string Caption(string tag) => tag.ToLowerInvariant() switch
    {
        "call" => "Callsign",
        "xref" => "Cross reference",
        "aliases" => "Other callsigns",
        "dxcc" => "DXCC entity",
        "fname" => "First name",
        "name" => "Last name",
        "name_fmt" => "Name as QRZ writes it",
        "nickname" => "Nickname",
        "attn" => "Attention line",
        "addr1" => "Address",
        "addr2" => "City",
        "state" => "State",
        "zip" => "Postal code",
        "country" => "Country (mailing)",
        "ccode" => "Country code (mailing)",
        "land" => "DXCC country",
        "county" => "County",
        "fips" => "FIPS county code",
        "lat" => "Latitude",
        "lon" => "Longitude",
        "grid" => "Grid locator",
        "geoloc" => "Where the position came from",
        "iota" => "IOTA",
        "cqzone" => "CQ zone",
        "ituzone" => "ITU zone",
        "class" => "Licence class",
        "codes" => "Licence type codes",
        "efdate" => "Licence issued",
        "expdate" => "Licence expires",
        "p_call" => "Previous callsign",
        "born" => "Born",
        "qslmgr" => "QSL manager",
        "eqsl" => "Accepts eQSL",
        "mqsl" => "Returns a paper QSL",
        "lotw" => "Accepts LoTW",
        "email" => "E-mail",
        "url" => "Web page",
        "image" => "Photo",
        "imageinfo" => "Photo size",
        "bio" => "Biography (bytes)",
        "biodate" => "Biography updated",
        "u_views" => "Page views",
        "serial" => "QRZ serial",
        "moddate" => "Record updated",
        "user" => "Managed on QRZ by",
        "msa" => "Metro service area",
        "areacode" => "Telephone area code",
        "timezone" => "Time zone",
        "gmtoffset" => "Offset from GMT",
        "dst" => "Daylight saving",
        _ => tag,
    };

    /// <summary>"yes" and "no" for the 1/0 flag tags; any other value as it is.</summary>
    public static string Pretty(string tag, string value) =>
        tag.ToLowerInvariant() is "eqsl" or "mqsl" or "lotw" or "dst"
            ? value switch
            {
                "1" => "yes",
                "0" => "no",
                _ => value,
            }
            : value;
}
