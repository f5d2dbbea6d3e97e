namespace ShackAssistant.Models;

/// <summary>A contest's point rules and the bands they apply to.</summary>
public sealed record PointTable(IReadOnlyList<string> Bands, string Rules);

/// <summary>A second multiplier: its name, where it is read from, the area filters that limit it, and
/// its scope.</summary>
public sealed record Mult2Spec(string Name, string Source, string OnlyArea, string NotMineArea, int Scope);
