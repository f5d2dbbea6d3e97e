/*
 * Reads one printer's Windows spooler through winspool calls. Look opens the printer, takes its
 * status word from a level-6 GetPrinter, then lists jobs at level 1 and copies out the first job
 * whose document name matches. Contains reduces that result to a nullable flag, and DriverAndPort
 * reads the level-2 definition for the log. Every spooler read is made twice: once with no buffer
 * to learn the size, then into an unmanaged buffer of that size, which a finally block frees
 * together with the printer handle.
 */
using System.Runtime.InteropServices;

namespace ShackAssistant.Helpers;

/// <summary>
/// Watches the Windows print queue of one printer for a named document.
/// </summary>
public static class PrintQueue
{
    [DllImport("winspool.drv", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool OpenPrinter(string pPrinterName, out nint phPrinter, nint pDefault);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool ClosePrinter(nint hPrinter);

    [DllImport("winspool.drv", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool EnumJobs(nint hPrinter, uint firstJob, uint noJobs, uint level,
        nint pJob, int cbBuf, out int pcbNeeded, out int pcReturned);

    [DllImport("winspool.drv", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool GetPrinter(nint hPrinter, int level, nint pPrinter, int cbBuf, out int pcbNeeded);

    /// <summary>
    /// Field order and types must match the spooler's level-1 job record exactly, since records are
    /// read by position; a moved or resized field shifts every field after it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct JOB_INFO_1
    {
        public uint JobId;
        public string? pPrinterName;
        public string? pMachineName;
        public string? pUserName;
        public string? pDocument;
        public string? pDatatype;
        public string? pStatus;
        public uint Status;
        public uint Priority;
        public uint Position;
        public uint TotalPages;
        public uint PagesPrinted;
        public ushort Year;
        public ushort Month;
        public ushort DayOfWeek;
        public ushort Day;
        public ushort Hour;
        public ushort Minute;
        public ushort Second;
        public ushort Milliseconds;
    }

    /// <summary>
    /// Whether a job named exactly <paramref name="documentName"/> is in the
    /// queue of <paramref name="printerName"/>: true / false, or null when the queue
    /// could not be read at all.
    /// </summary>
    public static bool? Contains(string printerName, string documentName) =>
        Look(printerName, documentName)?.InQueue;

    /// <summary>
    /// The job's state and the printer's state, or null when the queue could not be read.
    /// </summary>
    public static QueueLook? Look(string printerName, string documentName)
    {
        if (string.IsNullOrEmpty(printerName) || string.IsNullOrEmpty(documentName)) return null;
        // Returns before the try block because no handle exists yet to close; a missing printer
        // and a refused open both give null.
        if (!OpenPrinter(printerName, out var hPrinter, nint.Zero)) return null;

        var buffer = nint.Zero;
        try
        {
            // The status is read before the jobs, so a result for an empty queue still carries the
            // printer state.
            var look = new QueueLook { PrinterStatus = PrinterStatusOf(hPrinter) };

            // Sizing call with no buffer: it reports only the bytes needed for jobs 0 to 998. Zero
            // bytes means no jobs, so the look goes back with InQueue false.
            EnumJobs(hPrinter, 0, 999, 1, nint.Zero, 0, out var needed, out _);
            if (needed == 0) return look;

            buffer = Marshal.AllocHGlobal(needed);
            // If the queue grows between the two calls, the buffer is too small, this call fails
            // and the caller gets null.
            if (!EnumJobs(hPrinter, 0, 999, 1, buffer, needed, out _, out var returned)) return null;

            var size = Marshal.SizeOf<JOB_INFO_1>();
            for (var i = 0; i < returned; i++)
            {
                // Records lie end to end, so with a size of 64, record 2 starts 128 bytes into the
                // buffer.
                var info = Marshal.PtrToStructure<JOB_INFO_1>(buffer + i * size);
                // The comparison is ordinal and case-sensitive, and the loop stops at the first
                // matching job.
                if (string.Equals(info.pDocument, documentName, StringComparison.Ordinal))
                {
                    look.InQueue = true;
                    look.JobStatus = info.Status;
                    look.JobText = info.pStatus ?? "";
                    look.PagesPrinted = (int)info.PagesPrinted;
                    look.TotalPages = (int)info.TotalPages;
                    break;
                }
            }
            return look;
        }
        catch { return null; }
        finally
        {
            if (buffer != nint.Zero) Marshal.FreeHGlobal(buffer);
            // Runs on every path after a successful open, including the early return for an empty
            // queue.
            ClosePrinter(hPrinter);
        }
    }

    /// <summary>PRINTER_STATUS_* of an open handle.</summary>
    private static uint PrinterStatusOf(nint h)
    {
        var buffer = nint.Zero;
        try
        {
            GetPrinter(h, 6, nint.Zero, 0, out var needed);
            // Level 6 holds one 32-bit status word, so fewer than 4 bytes gives 0, the same value
            // as a failed read.
            if (needed < 4) return 0;
            buffer = Marshal.AllocHGlobal(needed);
            return GetPrinter(h, 6, buffer, needed, out _) ? (uint)Marshal.ReadInt32(buffer) : 0;
        }
        catch { return 0; }
        finally { if (buffer != nint.Zero) Marshal.FreeHGlobal(buffer); }
    }

    /// <summary>
    /// Driver and port names of a printer, straight from its (level 2) definition —
    /// for the diagnostics log.
    /// </summary>
    public static (string Driver, string Port) DriverAndPort(string printerName)
    {
        if (string.IsNullOrEmpty(printerName) || !OpenPrinter(printerName, out var h, nint.Zero))
            return ("", "");

        var buffer = nint.Zero;
        // Reads the i-th pointer-sized field of the level-2 record as a Unicode string; a null
        // pointer yields "".
        string S(int i) => Marshal.PtrToStringUni(Marshal.ReadIntPtr(buffer, i * nint.Size)) ?? "";
        try
        {
            GetPrinter(h, 2, nint.Zero, 0, out var needed);
            // At least five pointers are needed so index 4, the driver name, lies inside the
            // buffer: 40 bytes in a 64-bit process.
            if (needed < nint.Size * 5) return ("", "");
            buffer = Marshal.AllocHGlobal(needed);
            if (!GetPrinter(h, 2, buffer, needed, out _)) return ("", "");
            // PRINTER_INFO_2: pServerName, pPrinterName, pShareName, pPortName, pDriverName, ...
            return (S(4), S(3));
        }
        catch { return ("", ""); }
        finally
        {
            if (buffer != nint.Zero) Marshal.FreeHGlobal(buffer);
            ClosePrinter(h);
        }
    }
}
