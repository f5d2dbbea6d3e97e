using System.Globalization;
using System.Reflection;
using System.Text;
using Newtonsoft.Json;

namespace ShackAssistant.Models;

/// <summary>The plain <c>QsoRecord</c> columns, by name and wire type</summary>
/// <remarks>
/// Built once, from the properties of QsoRecord that carry a JsonProperty and no JsonIgnore,
/// in the order reflection gives them. The identity fields are left out.
/// </remarks>
internal static class QsoColumns
{
    /// <summary>Long text; TEXT on MySQL</summary>
    static readonly HashSet<string> Long = new(StringComparer.Ordinal) { "Comment" };

    /// <summary>The identity fields, kept out of the column list</summary>
    static readonly HashSet<string> Identity = new(StringComparer.Ordinal) { "Uid", "Origin", "OriginSeq" };

    public static readonly IReadOnlyList<Col> All = Build();

    static List<Col> Build()
    {
        var cols = new List<Col>();
        foreach (var p in typeof(QsoRecord).GetProperties(BindingFlags.Public | BindingFlags.Instance))
        {
            // Col.Set writes back through the property, so a column needs both a getter and a
            // setter.
            if (!p.CanRead || !p.CanWrite) continue;
            if (p.GetCustomAttribute<JsonPropertyAttribute>() is null) continue;
            if (p.GetCustomAttribute<JsonIgnoreAttribute>() is not null) continue;
            if (Identity.Contains(p.Name)) continue;

            cols.Add(new Col(p, Snake(p.Name), IsBool: p.PropertyType == typeof(bool), Long.Contains(p.Name)));
        }
        return cols;
    }

    /// <summary>
    /// PascalCase to snake_case: an underscore goes before a capital that follows a lower-case
    /// letter, or that starts a word going on in lower case.
    /// </summary>
    internal static string Snake(string name)
    {
        // Room for a few underscores without the builder having to grow.
        var sb = new StringBuilder(name.Length + 6);
        for (int i = 0; i < name.Length; i++)
        {
            char c = name[i];
            // "MyCallsign" gives "my_callsign"; in "QSLVia" the capital before "ia" still starts a
            // word, giving "qsl_via".
            if (char.IsUpper(c) && i > 0
                && (char.IsLower(name[i - 1]) || (i + 1 < name.Length && char.IsLower(name[i + 1]))))
            {
                sb.Append('_');
            }
            sb.Append(char.ToLowerInvariant(c));
        }
        return sb.ToString();
    }

    /// <summary>
    /// Booleans are checked first, so a bool listed in Long would still get TINYINT.
    /// </summary>
    public static string Type(Col c, bool mysql) => c switch
    {
        { IsBool: true } => "TINYINT NOT NULL DEFAULT 0",
        { IsLong: true } => mysql ? "TEXT" : "TEXT",
        _ => mysql ? "VARCHAR(255) NOT NULL DEFAULT ''" : "TEXT NOT NULL DEFAULT ''",
    };

    public static string NameList(string prefix = "") =>
        string.Join(", ", All.Select(c => prefix + "`" + c.Name + "`"));

    public static string ParamList() =>
        string.Join(", ", All.Select((_, i) => "@f" + i.ToString(CultureInfo.InvariantCulture)));

    public static string SetList() =>
        string.Join(", ", All.Select((c, i) => "`" + c.Name + "` = @f" + i.ToString(CultureInfo.InvariantCulture)));

    public static object Value(Col c, QsoRecord rec)
    {
        var v = c.Get(rec);
        // Booleans go to the database as 1 or 0, and a null string goes as "", which matches the
        // NOT NULL DEFAULT columns.
        return c.IsBool ? ((v is bool b && b) ? 1 : 0) : (object)(v as string ?? "");
    }

    internal sealed record Col(PropertyInfo Prop, string Name, bool IsBool, bool IsLong)
    {
        public object? Get(QsoRecord rec) => Prop.GetValue(rec);

        public void Set(QsoRecord rec, object? value)
        {
            if (IsBool)
            {
                // Any nonzero number reads as true; null or DBNull reads as false.
                Prop.SetValue(rec, value is not null && value is not DBNull
                    && Convert.ToInt32(value, CultureInfo.InvariantCulture) != 0);
                return;
            }
            // A null or DBNull from the database comes back as "" and never as null.
            Prop.SetValue(rec, value is null or DBNull ? "" : Convert.ToString(value) ?? "");
        }
    }
}
