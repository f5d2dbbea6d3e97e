namespace ShackAssistant.Helpers;

/// <summary>
/// For a step a person asked for whose failure is shown nowhere else (opening a file in its
/// program): the failure is written to the log, with what was tried, and the program goes on.
/// </summary>
public static class Human
{
    public static void Ignored(Exception ex, string what) => AppLogger.App.Exception(what + " (ignored)", ex);
}
