namespace ShackAssistant.Helpers;

/// <summary>What the spooler says about a printer and one print job in its queue (<see cref="PrintQueue.Look"/>).</summary>
public sealed class QueueLook
{
    /// <summary>PRINTER_STATUS_* flags of the printer, 0 when it reports none.</summary>
    public uint PrinterStatus { get; set; }
    public bool InQueue { get; set; }
    /// <summary>JOB_STATUS_* flags of the job.</summary>
    public uint JobStatus { get; set; }
    public string JobText { get; set; } = "";
    public int PagesPrinted { get; set; }
    public int TotalPages { get; set; }
}
