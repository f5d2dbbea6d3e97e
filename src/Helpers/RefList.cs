using System.IO.Compression;

namespace ShackAssistant.Helpers
{
    /// <summary>One reference in the list.</summary>
    public sealed record RefEntry(string Ref, string Name, int Dxcc, string Location,
                                  string Grid, double Lat, double Lon,
                                  bool Active, int Points = 0)
    {
        /// <summary>Prefix part of the reference, or empty when it cannot be split.</summary>
        public string Prefix => RefLists.SplitRef(Ref)?.Item1 ?? "";
    }

    /// <summary>One parsed reference list.</summary>
    public sealed class RefList
    {
        public RefProgram Program { get; init; }
        /// <summary>
        /// Defaults to an empty dictionary, so a list built without entries gives no match on
        /// lookup rather than null.
        /// </summary>
        public IReadOnlyDictionary<string, RefEntry> ByRef { get; init; } = new Dictionary<string, RefEntry>();
        internal Dictionary<(string Prefix, int Num), RefEntry> ByNumber { get; init; } = new();
        internal Dictionary<int, List<string>> PrefixesByDxcc { get; init; } = new();
        public DateTime Updated { get; init; }
        /// <summary>
        /// Counted from ByRef alone; the other indexes are not consulted.
        /// </summary>
        public int Count => ByRef.Count;
    }
}
