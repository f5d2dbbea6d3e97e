namespace ShackAssistant;

/// <summary>The program's version, which the main window states as MainForm.VERSION.</summary>
internal static class AppVersion
{
    public const string Current = "v1.0.807";

    /// <summary>For logs and title lines.</summary>
    public static string Display => Current;
}
