namespace ShackAssistant.Helpers.Audio;

/// <summary>Rendering of decoder output for people.</summary>
public static class CwReport
{
  /// <summary>
  ///   A short report sent with cut numbers (5NN, 5TT) shown as digits:
  ///   N is read as 9 and T as 0. Anything that does not turn into two
  ///   or three digits is returned unchanged.
  /// </summary>
  public static string FromCut(string text)
  {
    string t = text.Trim().ToUpperInvariant();
    // N and T are cut numbers (9 and 0); anything else that is not a
    // digit is left exactly as it was received.
    if (t.Length is < 2 or > 3) return text;
    var cut = new char[t.Length];
    for (int i = 0; i < t.Length; i++)
    {
      char c = t[i] switch { 'N' => '9', 'T' => '0', var x => x };
      // The original text is returned, untrimmed and in its own case.
      if (c is < '0' or > '9') return text;
      cut[i] = c;
    }
    return new string(cut);
  }
}
