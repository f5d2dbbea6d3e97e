namespace ShackAssistant;

/// <summary>
/// The start-up settings that the Windows Forms SDK generates for .NET 6 and later, which a
/// net48 build lacks: visual styles and GDI+ text rendering off by default.
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
