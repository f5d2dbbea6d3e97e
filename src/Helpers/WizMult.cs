namespace ShackAssistant.Helpers;

/// <summary>The multiplier a written-down contest (<see cref="CtdDraft"/>) counts, one per page.</summary>
public enum WizMult
{
    None, CountryPrefix, WpxPrefix, Section, Exchange, Grid, Grid6, CqZone, ItuZone,
    TwoLetterPrefix, LastLetter, GridField, CallSign,
}
