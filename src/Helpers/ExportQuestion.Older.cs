using System;
using System.Collections.Generic;
using System.Text;

namespace ShackAssistant.Helpers;

/// <summary>
/// The prompt that stands between "you pressed Export" and a file being written. Kept in one
/// place because macro sets and message sets are exported from different windows and should
/// not word the question any differently.
/// </summary>
internal static class ExportQuestion
{
	internal const string MacroSet = "macro set";
	internal const string MessageSet = "message set";

	/// <summary>How many names a long list shows before falling back to a count.</summary>
	internal const int MaxNames = 20;

	/// <summary>One set - the name is in the question.</summary>
	internal static string ForOne(string kind, string name) => $"Export {kind} '{name}'?";

	/// <summary>Every set in one go, listed by name up to <see cref="MaxNames"/>.</summary>
	internal static string ForAll(string kind, IReadOnlyList<string> names)
	{
		// An empty list gives a statement rather than a question, so the caller should not treat
		// the answer as a yes.
		if (names.Count == 0)
			return $"There is no {kind} to export.";

		StringBuilder text = new StringBuilder(names.Count == 1
			? $"Export this {kind}?"
			: $"Export these {names.Count} {kind}s?");
		text.AppendLine();
		// Beyond MaxNames the rest is shown as a count, so 25 names show 20 and "...and 5 more."
		int shown = Math.Min(names.Count, MaxNames);
		for (int i = 0; i < shown; i++)
			text.AppendLine().Append("    ").Append(names[i]);
		if (names.Count > shown)
			text.AppendLine().AppendLine().Append($"...and {names.Count - shown} more.");
		return text.ToString();
	}
}
