namespace ShackAssistant.Helpers;

/// <summary>One radio Hamlib can drive.</summary>
public record RigEntry(int Model, string Name)
{
    /// <summary>
    /// The display name alone, so list and combo boxes show the radio name instead of the record
    /// dump.
    /// </summary>
    public override string ToString() => Name;
}
