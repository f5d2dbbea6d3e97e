using System.Runtime.InteropServices;

namespace ShackAssistant.Helpers;

/// <summary>
/// Placeholder text inside an empty TextBox — Win32's EM_SETCUEBANNER. It vanishes
/// the instant anyone types, so it is guidance and nothing more: never read it back
/// as a value.
/// </summary>
public static class CueBanner
{
    private const int EM_SETCUEBANNER = 0x1501;

    [DllImport("user32.dll", EntryPoint = "SendMessage", CharSet = CharSet.Unicode)]
    private static extern nint SendMessage(nint hWnd, int msg, nint wParam, string lParam);

    public static void Set(TextBox box, string text)
    {
        string hint = text ?? "";
        // EM_SETCUEBANNER needs a window handle. Before one exists, the message is deferred to
        // HandleCreated.
        if (box.IsHandleCreated) { Apply(box, hint); return; }
        EventHandler? onCreated = null;
        onCreated = (_, _) =>
        {
            // The handler unsubscribes itself, so a recreated handle does not apply the hint again
            // through this path.
            box.HandleCreated -= onCreated;
            Apply(box, hint);
        };
        box.HandleCreated += onCreated;
    }

    private static void Apply(TextBox box, string hint) =>
        SendMessage(box.Handle, EM_SETCUEBANNER, 1, hint);   // 1 = shows though focused
}
