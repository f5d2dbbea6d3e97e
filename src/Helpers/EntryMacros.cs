using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
namespace ShackAssistant.Helpers;

/// <summary>
/// The F-key messages for the entry window: twelve keys, each with a label and what it does.
/// Kept in named sets, one text file per set, as lines of "Fn label,content".
/// </summary>
public sealed class EntryMacros
{
	public const int Slots = 12;
	/// <summary>The tags the macros understand. Shown to the user as cheat sheet and error feedback.</summary>
	public static readonly (string Tag, string Meaning)[] Tags =
	{
		("<LOG>", "Log the QSO"),
		("<WIPE>", "Clear the entry fields"),
		("<SPLIT +1000>", "Split on, transmit 1 kHz up from where you are listening"),
		("<SPLIT -5000>", "Split on, 5 kHz down"),
		("<SPLIT 14205000>", "Split on, transmit on that frequency (hertz)"),
		("<SPLIT OFF>", "Split off"),
		("<SPLITASK>", "Ask for the offset first, then set split"),
		("<SPLITASK +1000>", "The same, with +1000 already filled in"),
		("<PLAY CQ.wav>", "Play a recording from your wav folder, with PTT held"),
		("<PLAY PACC\\CQ.wav>", "The same, from a folder inside it - a set of recordings per contest"),
		("<CATHEX FE FE 98 E0 28 00 01 FD>", "Press a button on the radio - raw CI-V bytes"),
		("<CATASC BI1;PB04;>", "The same, for a radio that speaks ASCII"),
		("<PTT>", "Icom LAN: microphone on the air and transmit; press again to receive"),
		("<PTT ON>", "Icom LAN: microphone on the air and transmit"),
		("<PTT OFF>", "Icom LAN: back to receive"),
	};

	public string Text { get; private set; } = "";
	public Macro[] Keys { get; private set; } = new Macro[Slots];
	public string SetName { get; private set; } = DefaultSet;

	public const string DefaultSet = "Default";

	/// <summary>The readable form of an old brace tag, for messages written before the spelling changed.</summary>
	public static string RenamedTag(string body)
	{
		Match old = OldTag.Match(body ?? "");
		if (!old.Success)
			return null;
		string tag = old.Groups[1].Value.ToUpperInvariant();
		// Maps the old tag to the example of its new spelling, so "{CAT2HEX" reads "{CAT2HEX} is
		// now <CATHEX ...>". Returns null when the text holds no old tag.
		string sets = tag.StartsWith("CAT")
			? (tag.EndsWith("HEX") ? "<CATHEX ...>" : "<CATASC ...>")
			: tag is "WAV" or "WAVDIR" ? "<PLAY name.wav>"
			: tag == "SPLITASK" ? "<SPLITASK>"
			: "<" + tag + ">";
		return "{" + tag + "} is now " + sets;
	}

	/// <summary>Rewrites every set in your own folder to the new tag spelling, once.</summary>
	public static void MigrateTags(AppSettings settings)
	{
		const string key = "tags_v2";
		if (settings.GetBool("messages", key, false)) return;
		try
		{
			AppSettings.EnsureFolder(Folder);
			foreach (string path in Directory.GetFiles(Folder, "*.txt"))
			{
				string old = File.ReadAllText(path);
				string fresh = RewriteTags(old);
				// Files already in the new spelling are not written, which keeps their timestamps
				// and avoids a log line per file.
				if (fresh == old) continue;
				File.WriteAllText(path, fresh);
				AppLogger.App.Info("Message set " + Path.GetFileName(path) + ": tags rewritten to the new spelling");
			}
		}
		catch (Exception ex) { AppLogger.App.Exception("Message sets: rewriting tags", ex); }
		// The flag is set even when the scan threw, so a folder that failed once is not retried on
		// the next start.
		settings.Set("messages", key, true);          // done even when nothing needed doing - saves scanning the folder again
		settings.Save();
	}

	/// <summary>Brace tags to angle tags: <c>{SPLIT -1000}</c> reads <c>&lt;SPLIT -1000&gt;</c>, <c>{WAVDIR}x</c> reads <c>&lt;PLAY x&gt;</c>, and <c>{CATHEX ...}</c> keeps only CATHEX or CATASC.</summary>
	public static string RewriteTags(string text)
	{
		string s = text ?? "";
		// WAVDIR first: the folder now sits inside the play tag instead of following it
		s = WavDirTag.Replace(s, "<PLAY $1>");
		s = BraceTag.Replace(s, m =>
		{
			string kind = m.Groups[1].Value.ToUpperInvariant();
			string arg = m.Groups[2].Value;
			// Any CAT tag with digits in it, such as CAT2HEX, collapses to plain CATHEX or CATASC;
			// WAV becomes PLAY. The argument keeps its leading space, so "{SPLIT -1000}" gives
			// "<SPLIT -1000>".
			string tag = kind.StartsWith("CAT") ? (kind.EndsWith("HEX") ? "CATHEX" : "CATASC") : kind == "WAV" ? "PLAY" : kind;
			return "<" + tag + arg.TrimEnd() + ">";
		});
		return s;
	}

	/// <summary>The file of the set in use.</summary>
	public string File_ => PathOf(SetName);

	/// <summary>Where your own sets live.</summary>
	public static string Folder => AppSettings.UserMessagesFolder(null);
	/// <summary>Where the station's sets live.</summary>
	public static string StationFolder => AppSettings.UserMessagesFolder(DefaultSet);
	public static string PathOf(string set) => Path.Combine(Folder, Clean(set) + ".txt");

	/// <summary>Whether this set is yours - saved in your own folder.</summary>
	public static bool IsMine(string set) => System.IO.File.Exists(PathOf(set));

	/// <summary>The file to read for a set - yours first, then the station's.</summary>
	public static string Find(string set)
	{
		string mine = PathOf(set);
		if (System.IO.File.Exists(mine)) return mine;
		string theirs = Path.Combine(StationFolder, Clean(set) + ".txt");
		// When neither file exists the path in your own folder is returned, so a later write lands
		// there rather than in the station folder.
		return System.IO.File.Exists(theirs) ? theirs : mine;
	}
	/// <summary>A set name as a file name: characters Windows does not take in one become underscores.</summary>
	public static string Clean(string name)
	{
		string s = (name ?? "").Trim();
		foreach (char c in Path.GetInvalidFileNameChars()) s = s.Replace(c, '_');
		// A name that is empty or only spaces becomes the default set, so every call yields a
		// usable file name.
		return string.IsNullOrEmpty(s) ? DefaultSet : s;
	}

	/// <summary>
	/// Your own sets and the station's, sorted, each name once. When there are none at all,
	/// the default set is written to the station folder.
	/// </summary>
	public static List<string> Sets()
	{
		try
		{
			AppSettings.EnsureFolder(Folder);
			Migrate();
			List<string> names = new List<string>();
			// Names are compared without case, matching Windows file names; your own folder is
			// walked first, so your spelling of a name wins over the station's.
			HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			foreach (string dir in new[] { Folder, StationFolder })
			{
				if (!System.IO.Directory.Exists(dir)) continue;
				foreach (string p in System.IO.Directory.GetFiles(dir, "*.txt"))
				{
					string n = Path.GetFileNameWithoutExtension(p);
					if (!string.IsNullOrWhiteSpace(n) && seen.Add(n)) names.Add(n);
				}
			}
			names.Sort(StringComparer.OrdinalIgnoreCase);
			// Only reached when both folders hold no sets; the default is written so the list is
			// never empty and sets[0] in Load is always valid.
			if (names.Count == 0)
			{
				// nobody set up - write the default out where tweaking is visible
				AppSettings.EnsureFolder(StationFolder);
				System.IO.File.WriteAllText(Path.Combine(StationFolder, DefaultSet + ".txt"), Default());
				names.Add(DefaultSet);
			}
			return names;
		}
		catch (Exception ex)
		{
			AppLogger.App.Exception("Entry macros: could not list " + Folder, ex);
			return new List<string> { DefaultSet };
		}
	}

	/// <summary>An old entry_macros.txt in the settings folder becomes the station's default set, once.</summary>
	private static void Migrate()
	{
		string old = Path.Combine(AppSettings.SettingsFolder, "entry_macros.txt");
		string dest = Path.Combine(StationFolder, DefaultSet + ".txt");
		if (!System.IO.File.Exists(old) || System.IO.File.Exists(dest)) return;
		try
		{
			AppSettings.EnsureFolder(StationFolder);
			System.IO.File.Move(old, dest);
		}
		catch (Exception ex) { AppLogger.App.Exception("Entry macros: could not move " + old, ex); }
	}

	public static EntryMacros Load(string set = null)
	{
		List<string> sets = Sets();
		// The match ignores case but the set's listed spelling is kept; an unknown or null name
		// falls back to the first set in sorted order.
		string chosen = set != null && sets.Any(s => s.Equals(set, StringComparison.OrdinalIgnoreCase))
			? sets.First(s => s.Equals(set, StringComparison.OrdinalIgnoreCase)) : sets[0];
		EntryMacros m = new EntryMacros { SetName = chosen };
		string path = Find(chosen);
		// A missing file loads the built-in default text without writing it.
		try { m.Set(System.IO.File.Exists(path) ? System.IO.File.ReadAllText(path) : Default()); }
		catch (Exception ex) { AppLogger.App.Exception("Entry macros: could not read " + path, ex); m.Set(Default()); }
		return m;
	}

	/// <summary>Stores the edited file and makes it the one in use.</summary>
	public void Save(string text)
	{
		Set(text);
		try
		{
			AppSettings.EnsureFolder(Folder);
			// Always writes into your own folder, even when the set was read from the station's,
			// so editing a station set makes a personal copy.
			System.IO.File.WriteAllText(File_, Text);
		}
		catch (Exception ex) { AppLogger.App.Exception("Entry macros: could not write " + File_, ex); }
	}

	/// <summary>Takes the text as the set in use, without writing it.</summary>
	public void Set(string text)
	{
		Text = text ?? "";
		Keys = Parse(Text);
	}

	/// <summary>A new set, the default written as its starting point. Returns the name made.</summary>
	public static string Create(string name)
	{
		string n = Free(Clean(name));
		try
		{
			AppSettings.EnsureFolder(Folder);
			System.IO.File.WriteAllText(PathOf(n), Default());
		}
		catch (Exception ex) { AppLogger.App.Exception("Entry macros: could not create " + n, ex); }
		return n;
	}

	public static string Import(string path)
	{
		try
		{
			string text = System.IO.File.ReadAllText(path);
			string n = Free(Clean(Path.GetFileNameWithoutExtension(path)));
			AppSettings.EnsureFolder(Folder);
			System.IO.File.WriteAllText(PathOf(n), text);
			return n;
		}
		catch (Exception ex) { AppLogger.App.Exception("Entry macros: could not import " + path, ex); return null; }
	}
	public static bool Export(string set, string path)
	{
		try { System.IO.File.Copy(Find(set), path, true); return true; }
		catch (Exception ex) { AppLogger.App.Exception("Entry macros: could not export " + set, ex); return false; }
	}
	/// <summary>Only your own sets can be deleted, and never the last one. Returns whether it was.</summary>
	public static bool Delete(string set)
	{
		// Counts both folders, so the last visible set cannot be removed even when the rest are
		// the station's.
		if (Sets().Count <= 1) return false;
		if (!System.IO.File.Exists(PathOf(set))) return false;       // nothing of yours to delete
		try { System.IO.File.Delete(PathOf(set)); return true; }
		catch (Exception ex) { AppLogger.App.Exception("Entry macros: could not delete " + set, ex); return false; }
	}
	private static string Free(string wanted)
	{
		List<string> existing = Sets();
		if (!existing.Any(s => s.Equals(wanted, StringComparison.OrdinalIgnoreCase))) return wanted;
		// Appends " 2", " 3" and so on until a name is free, so "CQ" taken gives "CQ 2". The loop
		// ends because the list is finite.
		for (int i = 2; ; i++)
		{
			string n = wanted + " " + i;
			if (!existing.Any(s => s.Equals(n, StringComparison.OrdinalIgnoreCase))) return n;
		}
	}
	/// <summary>One key: its label, what it does, and its colour.</summary>
	public record struct Macro(string Label, string Content, int Colour = 0)
	{
		public bool IsEmpty => string.IsNullOrWhiteSpace(Label) && string.IsNullOrWhiteSpace(Content);
	}

	public static Macro[] Parse(string text)
	{
		var keys = new Macro[Slots];
		// Every slot starts as an empty macro, so the array never holds a default struct with null
		// label or content.
		for (int i = 0; i < Slots; i++) keys[i] = new Macro("", "");
		// colours live in one line of their own ("# ShackAssistant colours: F2=8 F7=1")
		var colour = new int[Slots];
		var seen = new bool[Slots];

		foreach (string raw in (text ?? "").Split('\n'))
		{
			string line = raw.Trim();
			if (line.StartsWith(ColourTag, StringComparison.OrdinalIgnoreCase))
			{
				foreach (string pair in line.Substring(ColourTag.Length).Split(new[] { ' ', '\t', ',' }, StringSplitOptions.RemoveEmptyEntries))
				{
					string[] kv = pair.Split('=');
					// Pairs that are malformed, out of 1..12 or negative are skipped silently; a
					// later pair for the same key overwrites an earlier one.
					if (kv.Length == 2 && kv[0].Length >= 2 && (kv[0][0] == 'F' || kv[0][0] == 'f')
						&& int.TryParse(kv[0].Substring(1), out int n) && n >= 1 && n <= Slots
						&& int.TryParse(kv[1], out int c) && c >= 0)
						colour[n - 1] = c;
				}
				continue;
			}
			// a "#" in front of the line makes it a comment
			if (line.Length < 2 || line[0] == '#' || (line[0] != 'F' && line[0] != 'f')) continue;
			// the key number, 1..12
			int i = 1;
			while (i < line.Length && char.IsDigit(line[i])) i++;
			if (i == 1) continue;
			if (!(int.TryParse(line.Substring(1, i - 1), out int slot) && slot >= 1 && slot <= Slots)) continue;
			// after the key number comes a separator or the end of the line
			if (i < line.Length && line[i] != ' ' && line[i] != '\t' && line[i] != ',') continue;
			string rest = line.Substring(i).TrimStart();
			// Only the first comma splits, so the content may itself hold commas, as in "F1
			// CQ,TEST,DE".
			int split = rest.IndexOf(',');
			string label = (split < 0 ? rest : rest.Substring(0, split)).Trim();
			string content = (split < 0 ? "" : rest.Substring(split + 1)).Trim();
			// the first line for a key wins
			if (seen[slot - 1]) continue;
			seen[slot - 1] = true;
			keys[slot - 1] = new Macro(label, content);
		}
		for (int i = 0; i < Slots; i++)
			if (colour[i] != 0) keys[i] = keys[i] with { Colour = colour[i] };
		return keys;
	}

	/// <summary>The start of the line that holds the key colours.</summary>
	private const string ColourTag = "# ShackAssistant colours:";

	/// <summary>Writes the keys back into the set's text: each key line is replaced where it stands, keys without a line are added at the end, and everything else - comments, the colour line - stays where it was.</summary>
	public static string Compose(string original, IReadOnlyList<Macro> keys)
	{
		List<string> lines = (original ?? "").Replace("\r\n", "\n").Split('\n').ToList();
		bool[] wrote = new bool[Slots];
		int colourAt = -1;

		for (int i = 0; i < lines.Count; i++)
		{
			string line = lines[i].Trim();
			if (line.StartsWith(ColourTag, StringComparison.OrdinalIgnoreCase)) { colourAt = i; continue; }
			int slot = KeyNumber(line);
			// Only the first line for a key is replaced, matching Parse where the first line wins;
			// later duplicates are left untouched.
			if (slot >= 1 && !wrote[slot - 1]) { lines[i] = Render(slot, keys[slot - 1]); wrote[slot - 1] = true; }
		}
		for (int i = 1; i <= Slots; i++)
			if (!wrote[i - 1] && !keys[i - 1].IsEmpty) lines.Add(Render(i, keys[i - 1]));

		string colours = ColourLine(keys);
		// With no colours left the old colour line is removed rather than left stale.
		if (colourAt >= 0) { if (colours == null) lines.RemoveAt(colourAt); else lines[colourAt] = colours; }
		else if (colours != null) lines.Add(colours);

		return string.Join("\r\n", lines);
	}

	private static string Render(int n, Macro m) => $"F{n} {m.Label},{m.Content}";

	/// <summary>"F2=8 F7=1" - one colour per key, or nothing at all when every key is the default.</summary>
	private static string ColourLine(IReadOnlyList<Macro> keys)
	{
		List<string> bits = new List<string>();
		for (int i = 0; i < Slots && i < keys.Count; i++)
			if (keys[i].Colour != 0) bits.Add($"F{i + 1}={keys[i].Colour}");
		return bits.Count == 0 ? null : ColourTag + " " + string.Join(" ", bits);
	}

	/// <summary>The key number a line is about - 0 when it is not a key line at all. Mirrors the walk in <c>Parse</c>.</summary>
	private static int KeyNumber(string line)
	{
		if (line.Length < 2 || (line[0] != 'F' && line[0] != 'f')) return 0;
		int i = 1;
		while (i < line.Length && char.IsDigit(line[i])) i++;
		if (i == 1) return 0;
		if (!(int.TryParse(line.Substring(1, i - 1), out int slot) && slot >= 1 && slot <= Slots)) return 0;
		return i < line.Length && line[i] != ' ' && line[i] != '\t' && line[i] != ',' ? 0 : slot;
	}

	/// <summary>Save the edited keys into the set's text and make it the one in use.</summary>
	public void Save(IReadOnlyList<Macro> keys) => Save(Compose(Text, keys));

	/// <summary>Rename one of your own sets. Returns the name it ended up with, or null when it could not be renamed.</summary>
	public static string Rename(string from, string to)
	{
		string n = Clean(to);
		// Renaming to the same name, ignoring case, is a no-op and returns the original so nothing
		// is moved.
		if (n.Equals(Clean(from), StringComparison.OrdinalIgnoreCase)) return from;
		try
		{
			n = Free(n);
			AppSettings.EnsureFolder(Folder);
			System.IO.File.Move(PathOf(from), PathOf(n));
			return n;
		}
		catch (Exception ex) { AppLogger.App.Exception("Entry macros: could not rename " + from + " to " + n, ex); return null; }
	}
	public static string Copy(string from, string to = null)
	{
		try
		{
			// Without a target name the copy is called "<name> copy", numbered further if that is
			// taken. Only your own file is copied.
			string n = Free(Clean(to ?? from + " copy"));
			AppSettings.EnsureFolder(Folder);
			System.IO.File.Copy(PathOf(from), PathOf(n));
			return n;
		}
		catch (Exception ex) { AppLogger.App.Exception("Entry macros: could not copy " + from, ex); return null; }
	}

	/// <summary>What the app writes when there is no set yet.</summary>
	public static string Default() => string.Join("\r\n", new[]
	{
		"# Message keys for the entry window. One line per key:",
		"#   F3 -,              the label on the key, then a comma, then what it does",
		"# A line starting with # is a comment and is kept as it is.",
		"#",
		"# A key can play a recording: name a .wav and it goes out with PTT held.",
		"#   F1 CQ,<PLAY CQ.wav>    or     F1 CQ,CQ.wav",
		"# A folder inside it works too - one set of recordings per contest:",
		"#   F1 CQ,<PLAY PACC\\CQ.wav>",
		"# They live in UserFiles\\<your call>\\wav under Documents\\ShackAssistant; what you do",
		"# not have yourself is read from UserFiles\\Default\\wav, the station's own set.",
		"#",
		"# A key can also press a button on the radio:",
		"#   F1 CQ,<CATHEX FE FE 98 E0 28 00 01 FD>        Icom, raw CI-V bytes",
		"#   F1 CQ,<CATASC BI1;PB04;>                      Yaesu, ASCII",
		"# The bytes are yours to get right - the CI-V address in that example is somebody else's.",
		"F1 CQ,",
		"F2 His Call,",
		"F3 Exch,",
		"F4 My Call,",
		"F5 Again,",
		"F6 TU,",
		"F7 -,",
		"F8 -,",
		"F9 -,",
		"F10 -,",
		"F11 -,",
		"F12 Wipe,<WIPE>",
		""
	});

	// The old brace spelling. The text inside the braces ends where the braces do -
	// "SPLIT -1000" has a space in it.
	private static readonly Regex WavDirTag = new Regex(@"\{\s*WAVDIR\s*\}[\\/]*(\S+)", RegexOptions.IgnoreCase);
	/// <summary>
	/// The argument runs to the closing brace, so spaces inside, as in "SPLIT -1000", stay part of
	/// it.
	/// </summary>
	private static readonly Regex BraceTag = new Regex(@"\{\s*(WIPE|LOG|SPLITASK|SPLIT|CAT\d*HEX|CAT\d*ASC|WAV)\b([^}]*)\}", RegexOptions.IgnoreCase);

	/// <summary>The start of an old brace tag.</summary>
	private static readonly Regex OldTag = new Regex(
		@"\{\s*(WIPE|LOG|SPLITASK|SPLIT|CAT\d*HEX|CAT\d*ASC|WAVDIR|WAV)\b",
		RegexOptions.Compiled | RegexOptions.IgnoreCase);
}
