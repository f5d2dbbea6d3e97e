namespace ShackAssistant.Helpers;

/// <summary>
/// A whole ContestDay folder as it travels between two stations: read
/// here into a list of files, written there into a folder of the same
/// name, replacing what was in it.
///
/// The folder is named by the sender and becomes part of a path here:
/// an absolute path, a ..\, a subfolder or anything invalid as a name
/// is refused before it is combined, so a name is confined by
/// inspecting it rather than by canonicalising a combined path
/// afterwards. A file inside the folder is narrower still — its
/// extension is checked as well as its name. A file that fails is
/// named and left behind; the rest still go.
/// </summary>
public static class CtdShare
{
    /// <summary>
    /// The only extensions taken from or into a ContestDay folder. A
    /// file of any other extension is never taken in, so what arrives
    /// is never something to execute.
    /// </summary>
    private static readonly string[] Allowed = { ".ctd", ".sec", ".txt" };

    /// <summary>
    /// What arrives is written to disk, so a peer can not be allowed
    /// to make it arbitrarily large. The limit is per folder, counted
    /// on the bytes of the files read.
    /// </summary>
    public const int MaxFolderBytes = 5 * 1024 * 1024;

    /// <summary>
    /// Counted on the files actually taken, so skipped names do not use up the limit.
    /// </summary>
    public const int MaxFiles = 40;

    /// <summary>
    /// Why a name from the other end can not be one of ours, or null
    /// when it can. The name travels from that station, so it is read
    /// as attacker-supplied: a plain name, a plain extension, nothing
    /// that reaches past the folder.
    /// </summary>
    public static string? RejectName(string name)
    {
        string n = name ?? "";
        if (n.Trim().Length == 0) return "an empty name";
        if (n != n.Trim()) return "a name with spaces around it";
        if (n.Length > 128) return "a name that long";
        // GetFileName strips anything up to the last separator. Any difference from the input
        // means a directory part was present, as in "a\b.ctd" → "b.ctd".
        if (Path.GetFileName(n) != n) return "a name with a path in it";
        // This is stricter than a path check. A plain name like "x..ctd" is refused as well.
        if (n.Contains("..", StringComparison.Ordinal)) return "a name with .. in it";
        if (Path.IsPathRooted(n)) return "a rooted path";
        if (n.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            return "a name with invalid characters";
        string ext = Path.GetExtension(n);
        // The comparison ignores case, so ".CTD" passes.
        if (!Allowed.Contains(ext, StringComparer.OrdinalIgnoreCase))
            return "a " + (ext.Length > 0 ? ext : "n extension-less") + " file";
        return null;
    }

    /// <summary>
    /// Why the folder the other end names can not be read from or
    /// written to — null when it can be. The name travels from that
    /// station too, and it becomes a path here, so it is held to the
    /// same shape as a file's before it is combined with ours.
    /// </summary>
    public static string? RejectFolder(string folder)
    {
        string n = folder ?? "";
        if (n.Trim().Length == 0) return "an empty folder name";
        if (n != n.Trim()) return "a folder name with spaces around it";
        // Limited to 64 here, against 128 for a file name, because the folder sits inside a longer
        // combined path.
        if (n.Length > 64) return "a folder name that long";
        if (Path.GetFileName(n) != n) return "a folder name with a path in it";
        if (n.Contains("..", StringComparison.Ordinal)) return "a folder name with .. in it";
        if (n == ".") return "a folder name of .";
        if (Path.IsPathRooted(n)) return "a rooted path";
        if (n.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            return "a folder name with invalid characters";
        return null;
    }

    /// <summary>
    /// The folder a file lives in, however it was written down — / and
    /// \ are both taken as separators. Empty when there is none.
    /// </summary>
    public static string FolderOf(string sourceFile)
    {
        string n = (sourceFile ?? "").Trim().Replace('/', Path.DirectorySeparatorChar);
        int cut = n.LastIndexOf(Path.DirectorySeparatorChar);
        // When there is no separator, or only a leading one, the result is empty. For example
        // "\x.ctd" gives "", and "a/b/x.ctd" gives "a\b" on Windows.
        return cut <= 0 ? "" : n.Substring(0, cut);
    }

    /// <summary>
    /// What is in a ContestDay folder, for sending: only the files
    /// whose names pass <see cref="RejectName"/>, by the same
    /// restriction the writer holds to. Null and a reason when there
    /// is nothing acceptable to share, or it is too big for this to be
    /// one.
    /// </summary>
    public static IReadOnlyList<Item>? Read(string ctdRoot, string folder,
                                            out string why)
    {
        why = "";
        string? bad = RejectFolder(folder);
        if (bad != null) { why = "Refused " + bad + "."; return null; }
        string dir = Path.Combine(ctdRoot, folder);
        if (!Directory.Exists(dir))
        {
            why = folder + " is not on this machine.";
            return null;
        }

        var items = new List<Item>();
        long total = 0;
        // Sorted so the same folder always yields the same order, whichever way the file system
        // lists it.
        foreach (string p in Directory.GetFiles(dir).OrderBy(p => p,
                     StringComparer.OrdinalIgnoreCase))
        {
            string name = Path.GetFileName(p);
            // A name that fails is skipped silently here. The receiver would refuse it anyway, so
            // sending it would only add bytes.
            if (RejectName(name) != null)
                continue;
            byte[] body = File.ReadAllBytes(p);
            total += body.Length;
            // The check comes after the bytes are added, so a folder ends up refused when it has
            // exactly MaxFiles acceptable files plus one more, or when the running total passes
            // MaxFolderBytes. Read never returns a partial list.
            if (items.Count >= MaxFiles || total > MaxFolderBytes)
            {
                why = $"{folder} is too big to share ({total / 1024} kB).";
                return null;
            }
            items.Add(new Item(name, body));
        }
        if (items.Count == 0)
        {
            why = folder + " holds nothing that can be shared.";
            return null;
        }
        return items;
    }

    /// <summary>
    /// What is written under <paramref name="ctdRoot"/>. The folder is
    /// a peer's name, so this is where it is made harmless: a folder
    /// that would take it outside <paramref name="ctdRoot"/> is
    /// refused, and so is every file whose name fails.
    /// </summary>
    public static Written Write(string ctdRoot, string folder,
                                IReadOnlyList<Item> files)
    {
        string? bad = RejectFolder(folder);
        // This check runs before the delete below. That ordering keeps a bad name from ever
        // reaching Directory.Delete.
        if (bad != null) throw new InvalidOperationException("Refused " + bad + ".");
        string dir = Path.Combine(ctdRoot, folder);

        // The folder's old contents go first: a name that was in it
        // before and is not now would otherwise linger and be imported
        // as though the sender still had it.
        bool replaced = Directory.Exists(dir);
        if (replaced) Directory.Delete(dir, recursive: true);
        // The folder is recreated even when every file is later refused, so an empty folder is a
        // possible result.
        Directory.CreateDirectory(dir);

        var refused = new List<string>();
        int written = 0;
        foreach (Item f in files)
        {
            string? rejected = RejectName(f.Name);
            if (rejected != null)
            {
                refused.Add(f.Name + " (" + rejected + ")");
                continue;
            }
            // The name has passed RejectName, so Combine stays inside dir.
            File.WriteAllBytes(Path.Combine(dir, f.Name), f.Body);
            written++;
        }
        return new Written(written, replaced, refused);
    }

    // ------------------------------------------------------ which way

    /// <summary>
    /// Whether <paramref name="theirs"/> is an older release than
    /// <paramref name="mine"/>, or null when either is not a dotted
    /// version this can read or the two have a different number of
    /// pieces. Each piece is compared as a number, so 2.0.9 comes
    /// before 2.0.10.
    /// </summary>
    public static bool? IsOlder(string theirs, string mine)
    {
        int[]? a = Parts(theirs), b = Parts(mine);
        // Differing piece counts give null, not a guess. For example "2.0" against "2.0.0" is not
        // compared.
        if (a == null || b == null || a.Length != b.Length) return null;
        for (int i = 0; i < a.Length; i++)
            if (a[i] != b[i]) return a[i] < b[i];
        // Equal versions are not older.
        return false;
    }

    private static int[]? Parts(string v)
    {
        string n = (v ?? "").Trim();
        if (n.Length == 0) return null;
        string[] bits = n.Split('.');
        var p = new int[bits.Length];
        for (int i = 0; i < bits.Length; i++)
        {
            // NumberStyles.None refuses signs, spaces and empty pieces. So "2..1", "2.-1" and "2.
            // 1" all make the version unreadable.
            if (!int.TryParse(bits[i],
                    System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture, out p[i]))
                return null;
        }
        return p;
    }

    // ---------------------------------------------------- wire format

    /// <summary>
    /// A file's bytes as text for the wire, and back. What does not
    /// decode comes back empty rather than throwing.
    /// </summary>
    public static string Pack(byte[] body) => Convert.ToBase64String(body);
    public static byte[] Unpack(string body)
    {
        // Both null and malformed text end up as an empty body. A file that decodes empty cannot
        // be told apart from an empty one.
        try { return Convert.FromBase64String(body ?? ""); }
        catch { return Array.Empty<byte>(); }
    }

    /// <summary>The files' names for the screen: the first two by
    /// name, the rest as a count.</summary>
    public static string Describe(IReadOnlyList<Item> files) => files.Count switch
    {
        0 => "nothing",
        1 => files[0].Name,
        2 => files[0].Name + " and " + files[1].Name,
        _ => files[0].Name + ", " + files[1].Name
             + $" and {files.Count - 2} more",
    };

    /// <summary>
    /// The value of the first Revision= line in the package's .ctd.
    /// Empty when the package carries no .ctd, or the line is not
    /// there.
    /// </summary>
    public static string RevisionIn(IReadOnlyList<Item> files)
    {
        Item? ctd = files.FirstOrDefault(
            f => f.Name.EndsWith(".ctd", StringComparison.OrdinalIgnoreCase));
        if (ctd == null) return "";
        // Splitting on '\n' alone works for CRLF text because Trim then removes the trailing '\r'.
        foreach (string raw in System.Text.Encoding.UTF8.GetString(ctd.Body).Split('\n'))
        {
            string line = raw.Trim();
            int eq = line.IndexOf('=');
            // eq == 0 means the key is empty, and -1 means there is no '=' at all. Both kinds of
            // line are skipped.
            if (eq <= 0) continue;
            if (!line.Substring(0, eq).Trim().Equals("Revision",
                StringComparison.OrdinalIgnoreCase)) continue;
            return line.Substring(eq + 1).Trim();
        }
        return "";
    }

    public sealed record Item(string Name, byte[] Body);

    public sealed record Written(int Files, bool Replaced, IReadOnlyList<string> Refused);
}
