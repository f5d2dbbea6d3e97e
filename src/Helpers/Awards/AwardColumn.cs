namespace ShackAssistant.Helpers.Awards;

/// <summary>One DXCC/WAS/WPX mode column plus the test for which QSOs count toward it.</summary>
public sealed record AwardColumn(
    string Id,
    string Header,
    Func<ShackAssistant.Models.QsoRecord, bool> Includes,
    int Target = 0);
