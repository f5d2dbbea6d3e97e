using Newtonsoft.Json;

namespace ShackAssistant.Helpers;

/// <summary>
/// A TX CW Key Macro — what one of the TX key macro panel's buttons sends: what an
/// operator would otherwise type into the TX text box and send.
/// </summary>
public sealed class CwMacro
{
    public string Title   { get; set; } = "";
    public string Button  { get; set; } = "";
    public string Text    { get; set; } = "";

    /// <summary>
    /// True → pressing the button sends the macro immediately; false → the macro is
    /// put into the text box and waits for the operator to send it.
    /// </summary>
    public bool SendNow { get; set; } = true;

    public bool Enabled { get; set; } = true;

    public bool NewLine    { get; set; }
    public bool ClearFirst { get; set; }
    public int  Colour     { get; set; }

    /// <summary>
    /// A shallow copy is enough because every member is a string, bool or int.
    /// </summary>
    public CwMacro Clone() => (CwMacro)MemberwiseClone();
}

/// <summary>One named set of TX key macros. Several exist so an operator can keep a
/// different panel per mode or contest.</summary>
public sealed class CwMacroSet
{
    public string Name { get; set; } = "";
    public List<CwMacro> Macros { get; set; } = new();
    /// <summary>
    /// Each macro is cloned too, so editing the copy leaves the original set untouched.
    /// </summary>
    public CwMacroSet Clone() => new()
    {
        Name = Name,
        Macros = Macros.Select(m => m.Clone()).ToList(),
    };
}

/// <summary>
/// Every TX key macro set an operator has named, and which one is shown.
/// </summary>
public sealed class CwMacroBook
{
    [JsonIgnore]
    public CwMacroSet ActiveSet
    {
        get
        {
            // An empty book is seeded with a Default set on first read. As a result ActiveSet
            // never returns null, and the getter can change Sets.
            if (Sets.Count == 0)
                Sets.Add(new CwMacroSet { Name = "Default", Macros = CwMacros.Defaults() });
            // The name match here is case-sensitive, unlike FreeName. An unmatched Active falls
            // back to the first set.
            return Sets.FirstOrDefault(x => x.Name == Active) ?? Sets[0];
        }
    }

    public CwMacroBook Clone() => new()
    {
        Active = Active,
        Sets = Sets.Select(x => x.Clone()).ToList(),
    };

    /// <summary>
    /// Whether the one-off pick of an installed contest definition's macros has already
    /// been made here.
    /// </summary>
    public bool ContestSeeded { get; set; }

    /// <summary>A free name close to <paramref name="wanted"/>: the name itself, or
    /// the name with the first number from 2 up that is not yet taken.</summary>
    public string FreeName(string wanted)
    {
        string name = wanted.Trim();
        if (name.Length == 0) name = "Set";
        // The comparison ignores case, so "CQ" and "cq" count as the same name.
        if (Sets.All(x => !string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase)))
            return name;
        // This always ends because Sets is finite. For example, with "Set" and "Set 2" taken, it
        // returns "Set 3".
        for (int n = 2; ; n++)
        {
            string t = $"{name} {n}";
            if (Sets.All(x => !string.Equals(x.Name, t, StringComparison.OrdinalIgnoreCase)))
                return t;
        }
    }

    public List<CwMacroSet> Sets { get; set; } = new();
    public string Active { get; set; } = "";
}
