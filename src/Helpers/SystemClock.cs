/*
 * Sets the operating system clock from a date and time through the Win32 SetSystemTime call, and
 * reports failure as text instead of throwing. SetUtc packs the time into the eight-field
 * SYSTEMTIME and calls the native function. If the call returns false, the last Win32 error
 * becomes the message. If the library or entry point cannot be loaded, a fixed message is given
 * instead.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace ShackAssistant.Helpers;

/// <summary>Sets the computer's clock. That needs rights the program may not have, so it answers why not.</summary>
public static class SystemClock
{
    [StructLayout(LayoutKind.Sequential)]
    private struct SYSTEMTIME
    {
        public ushort Year, Month, DayOfWeek, Day, Hour, Minute, Second, Milliseconds;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetSystemTime(ref SYSTEMTIME time);

    public static bool SetUtc(DateTime utc, out string why)
    {
        why = "";
        // A Local time is converted to UTC, while an Unspecified one is taken as UTC already and
        // is not shifted.
        var t = utc.Kind == DateTimeKind.Local ? utc.ToUniversalTime() : utc;
        var st = new SYSTEMTIME
        {
            Year = (ushort)t.Year, Month = (ushort)t.Month, DayOfWeek = (ushort)t.DayOfWeek, Day = (ushort)t.Day,
            Hour = (ushort)t.Hour, Minute = (ushort)t.Minute, Second = (ushort)t.Second, Milliseconds = (ushort)t.Millisecond,
        };
        try
        {
            if (SetSystemTime(ref st)) return true;
            // GetLastWin32Error holds this call's error only because the import sets SetLastError
            // = true.
            why = new Win32Exception(Marshal.GetLastWin32Error()).Message;
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            why = "this system does not let a program set its clock";
        }
        return false;
    }
}
