using System.Text;

namespace ShackAssistant.Helpers;

/// <summary>
/// The shortcuts you can move.
///
/// Function keys are not on offer, because the reason this work exists is to get
/// them back: <see cref="KeyboardHook"/> speaks F1-F10 to the rig, and that
/// cannot share a key.
/// </summary>
public sealed class KeyBindings
{
    public readonly record struct Act(string Id, string Caption, Keys Default);

    /// <summary>
    /// The main-window actions, in the order they appear in Options.
    /// </summary>
    public static readonly Act[] Actions =
    {
        new("log_qso",      "Log QSO",                  Keys.Control | Keys.G),
        new("delete_last",  "Delete the last QSO",      Keys.Control | Keys.Delete),
        new("lookup",       "QRZ lookup",               Keys.Control | Keys.L),
        new("logbook",      "Open the logbook",         Keys.Control | Keys.B),
        new("dx_cluster",   "Open the DX Cluster",      Keys.Control | Keys.D),
        new("wipe",         "Wipe the entry fields",    Keys.Control | Keys.W),
        new("key_master",   "Open Key Master",          Keys.Control | Keys.K),
    };

    private const string Section = "keys";

    /// <summary>
    /// Only actions loaded or set appear here; an unknown id reads as Keys.None.
    /// </summary>
    private readonly Dictionary<string, Keys> _byAction = new();

    public Keys For(string actionId) =>
        _byAction.TryGetValue(actionId, out var k) ? k : Keys.None;

    public void Set(string actionId, Keys keys) => _byAction[actionId] = keys;

    /// <summary>
    /// The action a pressed key chord belongs to, or null if none.
    ///
    /// Matching is exact, on the whole chord including Ctrl and Alt: it is what
    /// stops a bare 'b' from opening the logbook while someone is typing a
    /// callsign.
    /// </summary>
    public string? Match(Keys keyData)
    {
        if (keyData == Keys.None) return null;
        // Returns the first holder found; Load never checks for duplicates, so two actions can
        // share a chord and only one fires.
        foreach (var (id, k) in _byAction)
            if (k == keyData) return id;
        return null;
    }

    /// <summary>Which action already uses this chord, if any other than <paramref name="exceptActionId"/>.</summary>
    public string? Holder(Keys keyData, string? exceptActionId)
    {
        foreach (var (id, k) in _byAction)
            if (k == keyData && k != Keys.None && id != exceptActionId) return id;
        return null;
    }

    /// <summary>
    /// Whether a chord can be put on a key at all.
    ///
    /// A key without Ctrl or Alt is refused, because that is what makes clearing a
    /// field a single keypress while someone is typing a callsign.
    ///
    /// Function keys are refused because the message keys are them now. The
    /// guard stays, so an old settings file pointing a shortcut at F2 is reset
    /// rather than quietly fighting the rig.
    /// </summary>
    public static bool IsBindable(Keys keyData)
    {
        Keys key  = keyData & Keys.KeyCode;
        Keys mods = keyData & Keys.Modifiers;

        // These keys drive dialog navigation and focus.
        if (key is Keys.None or Keys.Tab or Keys.Escape or Keys.Enter) return false;
        // A bare modifier press is not a complete chord.
        if (key is Keys.ControlKey or Keys.ShiftKey or Keys.Menu)      return false;
        if (key is >= Keys.F1 and <= Keys.F24)                         return false;
        // Shift alone does not count, so Shift+A is refused while Ctrl+Shift+A is allowed.
        return (mods & (Keys.Control | Keys.Alt)) != 0;
    }

    // ── Persistence ────────────────────────────────────────

    public static KeyBindings Load(AppSettings s)
    {
        var kb = new KeyBindings();
        foreach (var a in Actions)
        {
            // A missing or empty setting gives the default.
            var k = Parse(s.Get(Section, a.Id, ""), a.Default);
            // Keys.None is kept, so an action the user unbound stays unbound.
            if (!IsBindable(k) && k != Keys.None)
            {
                // A function key in someone's settings would fight the rig at a
                // distance, so quietly putting it back is kinder than leaving
                // it broken.
                AppLogger.App.Info($"Key bindings: {a.Id} was on {Format(k)}; function keys "
                                 + $"are the message keys now, so it is back on {Format(a.Default)}");
                k = a.Default;
            }
            kb._byAction[a.Id] = k;
        }
        return kb;
    }

    public void Save(AppSettings s)
    {
        foreach (var a in Actions)
            s.Set(Section, a.Id, Format(For(a.Id)));
    }

    public void SetDefaults()
    {
        foreach (var a in Actions) _byAction[a.Id] = a.Default;
    }

    /// <summary>"Ctrl+Shift+E", the order everyone is used to reading.</summary>
    public static string Format(Keys keyData)
    {
        if (keyData == Keys.None) return "None";

        var sb = new StringBuilder();
        if (keyData.HasFlag(Keys.Control)) sb.Append("Ctrl+");
        if (keyData.HasFlag(Keys.Alt))     sb.Append("Alt+");
        if (keyData.HasFlag(Keys.Shift))   sb.Append("Shift+");

        var key = keyData & Keys.KeyCode;
        // Digit keys would print as "D5"; written as "5" so that Parse reads them back.
        sb.Append(key is >= Keys.D0 and <= Keys.D9
            ? ((char)('0' + (key - Keys.D0))).ToString()
            : key.ToString());
        return sb.ToString();
    }

    public static Keys Parse(string? text, Keys fallback)
    {
        text = (text ?? "").Trim();
        if (text.Length == 0) return fallback;
        if (text.Equals("None", StringComparison.OrdinalIgnoreCase)) return Keys.None;

        var result = Keys.None;
        foreach (var part in text.Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            switch (part.ToUpperInvariant())
            {
                case "CTRL":  result |= Keys.Control; continue;
                case "ALT":   result |= Keys.Alt;     continue;
                case "SHIFT": result |= Keys.Shift;   continue;
            }
            // Single digits map to D0-D9, the inverse of Format.
            if (part.Length == 1 && part[0] is >= '0' and <= '9')
            {
                result |= Keys.D0 + (part[0] - '0');
                continue;
            }
            if (Enum.TryParse<Keys>(part, ignoreCase: true, out var k))
                result |= k & Keys.KeyCode;
            else
                return fallback;   // corrupt settings shouldn't take the app down
        }
        // Modifiers with no key, e.g. "Ctrl+", count as corrupt and fall back.
        return (result & Keys.KeyCode) != Keys.None ? result : fallback;
    }
}
