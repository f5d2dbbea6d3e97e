namespace ShackAssistant.Helpers;

/// <summary>
/// A contest's list of sections (states, provinces, districts...): the <c>.sec</c> file that the
/// definition's <c>MultWindowType</c> names, beside the definition or at the top of the .ctd folder.
/// One section a line, its code first; lines starting with ; # or ' are comments.
/// </summary>
public sealed class SectionList
{
    private readonly HashSet<string> _set = new(StringComparer.OrdinalIgnoreCase);

    public string Path { get; }
    public IReadOnlyList<string> Values { get; }
    public int Count => Values.Count;

    private SectionList(string path, List<string> values)
    {
        Path = path;
        Values = values;
        foreach (var v in values) _set.Add(v);
    }

    public bool Contains(string value) => _set.Contains((value ?? "").Trim());

    /// <summary>The list named <paramref name="type"/> for the definition <paramref name="sourceFile"/>, or null when none is on disk.</summary>
    public static SectionList? FindFor(string ctdFolder, string sourceFile, string type)
    {
        var name = (type ?? "").Trim();
        if (name.Length == 0 || ctdFolder.Trim().Length == 0) return null;
        var dir = CtdFile.FolderOf(ctdFolder, sourceFile ?? "");
        var path = new[] { System.IO.Path.Combine(dir, name + ".sec"), System.IO.Path.Combine(ctdFolder, name + ".sec") }
            .FirstOrDefault(File.Exists);
        return path is null ? null : Load(path);
    }

    public static SectionList Load(string path)
    {
        var values = new List<string>();
        foreach (var line in File.ReadAllLines(path))
        {
            var t = line.Trim();
            if (t.Length == 0 || t[0] == ';' || t[0] == '#' || t[0] == '\'') continue;
            var code = t.Split(new[] { ' ', '\t', ',' }, StringSplitOptions.RemoveEmptyEntries)[0];
            if (!values.Contains(code, StringComparer.OrdinalIgnoreCase)) values.Add(code.ToUpperInvariant());
        }
        return new SectionList(path, values);
    }
}
