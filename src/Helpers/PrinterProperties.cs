using System.Runtime.InteropServices;

namespace ShackAssistant.Helpers;

/// <summary>
/// Opens the printer's own properties dialog. The driver owns paper size and feed mode,
/// which are the settings that have to hold for label continuity, so the app asks the
/// driver to collect them rather than inventing its own options.
///
/// The answer comes back as a DEVMODE, kept as base64 so it survives in the template
/// settings. The printer is saved with it: a DEVMODE is only meaningful for the driver
/// it was issued by.
/// </summary>
public static class PrinterProperties
{
    [DllImport("winspool.drv", CharSet = CharSet.Auto, SetLastError = true)]
    private static extern bool OpenPrinter(string pPrinterName, out IntPtr phPrinter, IntPtr pDefault);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool ClosePrinter(IntPtr hPrinter);

    [DllImport("winspool.drv", CharSet = CharSet.Auto, SetLastError = true)]
    private static extern int DocumentProperties(IntPtr hWnd, IntPtr hPrinter, string pDeviceName,
        IntPtr pDevModeOutput, IntPtr pDevModeInput, int fMode);

    private const int DM_OUT_BUFFER = 2;
    private const int DM_IN_PROMPT = 4;
    private const int DM_IN_BUFFER = 8;
    private const int IDOK = 1;

    /// <summary>
    /// Shows <paramref name="printerName"/>'s properties and applies the result to its
    /// current settings. Returns the DEVMODE so the caller can keep it, or null when the
    /// dialog was cancelled or the printer could not be opened.
    /// </summary>
    public static string? Show(IntPtr owner, string printerName, string? currentBase64)
    {
        if (string.IsNullOrEmpty(printerName)) return null;
        // Closing is deferred to the finally block, which is only reached once the open has
        // succeeded.
        if (!OpenPrinter(printerName, out IntPtr printer, IntPtr.Zero)) return null;

        IntPtr input = IntPtr.Zero, output = IntPtr.Zero;
        try
        {
            // A call with fMode 0 and no buffers returns the size of this driver's full DEVMODE,
            // private data included.
            int size = DocumentProperties(owner, printer, printerName, IntPtr.Zero, IntPtr.Zero, 0);
            if (size <= 0) return null;

            output = Marshal.AllocHGlobal(size);

            // Start from what the template already has, so reopening the dialog shows the
            // user's choices rather than the driver's defaults. A stale DEVMODE is harmless:
            // the driver adjusts it, and the prompt flag lets them correct anything wrong.
            int mode = DM_OUT_BUFFER | DM_IN_PROMPT;
            if (!string.IsNullOrEmpty(currentBase64))
            {
                try
                {
                    byte[] stored = Convert.FromBase64String(currentBase64);
                    // A stored DEVMODE smaller than the driver's current size is not passed in, so
                    // the driver never reads past its end; the dialog then starts from driver
                    // defaults.
                    if (stored.Length >= size)
                    {
                        // The input buffer matches the stored length, which may exceed size; only
                        // size bytes are returned.
                        input = Marshal.AllocHGlobal(stored.Length);
                        Marshal.Copy(stored, 0, input, stored.Length);
                        mode |= DM_IN_BUFFER;
                    }
                }
                catch { input = IntPtr.Zero; }
            }

            // DM_OUT_BUFFER | DM_IN_PROMPT together shows the dialog and writes the chosen
            // settings into the output buffer. The result is only valid when the dialog
            // reports OK.
            if (DocumentProperties(owner, printer, printerName, output, input, mode) != IDOK) return null;

            // The whole driver-sized buffer is kept, private driver data included, so a later call
            // can feed it back.
            var bytes = new byte[size];
            Marshal.Copy(output, bytes, 0, size);
            return Convert.ToBase64String(bytes);
        }
        catch { return null; }
        finally
        {
            // Both buffers belong to this call and are always freed, on success, cancel or failure
            // alike.
            if (input != IntPtr.Zero) Marshal.FreeHGlobal(input);
            if (output != IntPtr.Zero) Marshal.FreeHGlobal(output);
            ClosePrinter(printer);
        }
    }
}
