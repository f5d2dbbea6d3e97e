namespace ShackAssistant.Helpers;

// The Yes/No question an export asks before writing its file, kept to the words alone.
static class ExportQuestion
{
  // What a single thing is called in its own question, and what a collection of them is called in its own.
  internal const string MacroSet = "macro set";
  internal const string MessageSet = "message set";

  // A batch lists the names it will write rather than only how many, capped here so the list fits the screen.
  internal const int MaxNames = 20;

  internal static string ForOne(string kind, string name)
  {
    return $"Export {kind} '{name}'?";
  }

  /// <summary>
  /// An empty list gives a statement, not a question. The plural only appends "s", so "macro set"
  /// becomes "macro sets".
  /// </summary>
  internal static string ForAll(string kind, IReadOnlyList<string> names)
  {
    if (names.Count == 0)
    {
      return $"There is no {kind} to export.";
    }

    System.Text.StringBuilder sb = new System.Text.StringBuilder(names.Count == 1
      ? "Export this " + kind + "?"
      : $"Export these {names.Count} {kind}s?");
    // Together with the newline before each name, this leaves a blank line between the question
    // and the list.
    sb.AppendLine();
    int shown = Math.Min(names.Count, MaxNames);
    for (int i = 0; i < shown; i++)
    {
      sb.Append(Environment.NewLine).Append("    ").Append(names[i]);
    }
    // E.g. 25 names: 20 are listed, then "...and 5 more."
    if (names.Count > shown)
    {
      sb.Append(Environment.NewLine).Append(Environment.NewLine)
        .Append($"...and {names.Count - shown} more.");
    }
    return sb.ToString();
  }
}
