using System;
using System.Globalization;
using System.IO;
using System.Linq;

namespace ShackAssistant.Helpers.Audio.Sstv;

/// <summary>Everything needed to write a picture's sidecar.</summary>
internal sealed record SstvInfoData(
    bool Received,
    string Mode,
    DateTime Utc,
    long FreqHz,
    string RigMode,
    Transverter Layer,
    string MyCall,
    string MyLocator,
    string From = "",
    bool Partial = false,
    string Source = "",
    double? AfcHz = null);

/// <summary>
/// The <c>.txt</c> a decoded picture is filed with: the QSO details — when, on what,
/// to/from whom — plainly readable beside the picture.
/// </summary>
internal static class SstvInfo
{
    /// <summary>The sidecar filed beside <paramref name="picture"/> (same name, <c>.txt</c>).</summary>
    public static string SidecarOf(string picture)
        => Path.ChangeExtension(picture, ".txt");

    /// <summary>Plain-text summary for the sidecar.</summary>
    public static string Text(SstvInfoData d)
    {
        // Invariant culture and CRLF produce the same file on every machine.
        var w = new StringWriter(CultureInfo.InvariantCulture) { NewLine = "\r\n" };

        void L(string key, string value)
        {
            // A blank value drops the whole line. Keys are padded to 12 columns, e.g. "Mode:" plus
            // 7 spaces. SetPicture and Renamed find lines by this "Key:" prefix and width.
            if (!string.IsNullOrWhiteSpace(value))
                w.WriteLine($"{key + ":",-12}{value}");
        }

        w.WriteLine("SSTV " + (d.Received ? "received" : "sent"));
        L("Mode", d.Mode);
        L("Picture", d.Partial ? "incomplete" : "complete");
        if (d.Received)
        {
            L("From", d.From);              // the station being worked, as heard — not us
            L("Heard by", d.MyCall);
        }
        else
            L("From", d.MyCall);
        L("Locator", d.MyLocator);

        L("Date", d.Utc.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        L("Time", d.Utc.ToString("HH:mm:ss", CultureInfo.InvariantCulture) + " UTC");

        // FreqHz is the uplink dial here. The downlink is derived from it.
        if (ViaQo100(d))
        {
            long down = Qo100.DownlinkFor(d.FreqHz);
            L("Satellite", "QO-100");
            if (d.Received)
            {
                L("Frequency", Mhz(down) + " (downlink)");
                L("Uplink", Mhz(d.FreqHz));
            }
            else
            {
                L("Frequency", Mhz(d.FreqHz) + " (uplink)");
                L("Downlink", Mhz(down));
            }
            // The band follows the Frequency line: the downlink for received pictures, the uplink
            // for sent ones.
            L("Band", d.Received ? "3cm" : "13cm");
        }
        else if (d.FreqHz > 0)
        {
            L("Frequency", Mhz(d.FreqHz));
            L("Band", MainForm.BandFor(d.FreqHz / 1e6));
        }

        L("Radio mode", d.RigMode);
        // An offset under 1 Hz is omitted. "+0;-0" rounds and always shows the sign, e.g. 12.4
        // gives "+12 Hz off" and -3.6 gives "-4 Hz off".
        if (d.AfcHz is { } a && Math.Abs(a) >= 1)
            L("Tuning", $"{a:+0;-0} Hz off");
        L("Source", d.Source);
        L("Software", "ShackAssistant v1.0.807");
        return w.ToString();
    }

    /// <summary>
    /// Six decimals keep 1 Hz resolution, e.g. 14230000 gives "14.230000 MHz".
    /// </summary>
    private static string Mhz(long hz) => (hz / 1e6).ToString("0.000000", CultureInfo.InvariantCulture) + " MHz";

    /// <summary>
    /// True when this picture is an SSTV QSO with QO-100 — dial frequency inside the
    /// transponder and the Satellite transverter selected for the rig.
    /// </summary>
    public static bool ViaQo100(SstvInfoData d)
        => d.FreqHz > 0 && d.Layer is { IsQo100: true, Applies: true } && Qo100.InTransponder(d.FreqHz);

    /// <summary>Writes the sidecar beside <paramref name="picture"/>, best-effort.</summary>
    public static void Write(string picture, SstvInfoData d)
    {
        // Failures are logged and never thrown, so filing a picture does not fail because of its
        // note.
        try { File.WriteAllText(SidecarOf(picture), Text(d)); }
        catch (Exception ex) { AppLogger.App.Exception("SSTV info", ex); }
    }

    /// <summary>
    /// Rewrites the Picture line of an existing sidecar as complete or incomplete, marked
    /// as repaired.
    /// </summary>
    public static void SetPicture(string picture, bool complete)
    {
        try
        {
            string side = SidecarOf(picture);
            if (!File.Exists(side)) return;
            // ReadAllLines reads the whole file first, so the result can be written back to the
            // same path.
            var lines = File.ReadAllLines(side)
                .Select(l => l.StartsWith("Picture:", StringComparison.Ordinal)
                    ? $"{"Picture:",-12}{(complete ? "complete" : "incomplete")} (repaired)"
                    : l);
            File.WriteAllLines(side, lines);
        }
        catch (Exception ex) { AppLogger.App.Exception("SSTV info repair", ex); }
    }

    /// <summary>Moves a sidecar to a renamed picture's new name and rewrites its From: line.</summary>
    /// <param name="oldPicture">The pre-rename picture path.</param>
    /// <param name="newPicture">The new picture path.</param>
    /// <param name="call">Renamed sidecar's From: line value.</param>
    public static void Renamed(string oldPicture, string newPicture, string call)
    {
        try
        {
            string old = SidecarOf(oldPicture);
            if (!File.Exists(old)) return;
            var lines = File.ReadAllLines(old)
                .Where(l => !l.StartsWith("From:", StringComparison.Ordinal))
                .ToList();
            int at = lines.FindIndex(l => l.StartsWith("Picture:", StringComparison.Ordinal));
            // The result has exactly one From line, placed after Picture. Without a Picture line
            // it goes after the header line, or first in an empty file.
            lines.Insert(at >= 0 ? at + 1 : Math.Min(1, lines.Count), $"{"From:",-12}{call}");
            File.WriteAllLines(SidecarOf(newPicture), lines);
            // The new file is written before the old one is deleted, so a failed write keeps the
            // old note. The case-insensitive check stops a case-only rename from deleting the note
            // just written.
            if (!SidecarOf(newPicture).Equals(old, StringComparison.OrdinalIgnoreCase)) File.Delete(old);
        }
        catch (Exception ex) { AppLogger.App.Exception("SSTV info rename", ex); }
    }
}
