namespace ShackAssistant;

/// <summary>The program's version, as the main window states it.</summary>
internal static class AppVersion
{
    /// <summary>"v1.0.807".</summary>
    public static string Current => MainForm.VERSION;

    /// <summary>For logs and title lines.</summary>
    public static string Display => Current;
}
