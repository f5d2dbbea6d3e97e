namespace ShackAssistant.Helpers;

// Where each kind of file is put when it is exported, under the one chosen export folder.
public static class ExportFolders
{
  /// <summary>
  /// Topics not listed fall back to the enum name as the folder name.
  /// </summary>
  public static string Name(ExportTopic t)
  {
    return t switch
    {
      ExportTopic.Adif => "ADIF",
      ExportTopic.Cabrillo => "Cabrillo",
      ExportTopic.QslTemplates => "QSL templates",
      ExportTopic.Macros => "Macros",
      ExportTopic.Messages => "Messages",
      ExportTopic.Activations => "Activations",
      _ => t.ToString()
    };
  }

  public static string For(ExportTopic t)
  {
    return Path.Combine(AppSettings.ExportFolder, Name(t));
  }

  // The QSL exports are three kinds of thing that look nothing alike, so they are not put into one folder.
  public static string QslSub(string kind)
  {
    // Any kind other than card or sheet goes to labels.
    return kind switch { "qsl-card" => "cards", "qsl-sheet" => "sheets", _ => "labels" };
  }

  public static string For(ExportTopic t, string kind)
  {
    return Path.Combine(For(t), QslSub(kind));
  }

  /// <summary>
  /// Falls back to the topic folder, then the export root, if the subfolder cannot be made.
  /// </summary>
  public static string Ensure(ExportTopic t, string kind)
  {
    string dir = For(t, kind);
    try { Directory.CreateDirectory(dir); return dir; }
    catch { return Ensure(t); }
  }

  /// <summary>
  /// Returns "" when not even the export root can be created.
  /// </summary>
  public static string Ensure(ExportTopic t)
  {
    string dir = For(t);
    try
    {
      Directory.CreateDirectory(dir);
      return dir;
    }
    catch
    {
      try
      {
        Directory.CreateDirectory(AppSettings.ExportFolder);
        return AppSettings.ExportFolder;
      }
      catch { return ""; }
    }
  }
}
