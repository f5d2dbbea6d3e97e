using System.Diagnostics;

namespace ShackAssistant.Helpers;

/// <summary>The LoTW upload: the QSOs go to TQSL, which signs them with the callsign's
/// certificate and uploads them.</summary>
public static class LotwService
{
    /// <summary>Runs TQSL on the ADIF (batch, no dialogs, duplicates left out, signed for
    /// <paramref name="callsign"/>); true with its summary when TQSL uploaded them (exit 0, or 9 for
    /// some of them), else false with what it said.</summary>
    public static async Task<(bool success, string message)> UploadAdifBulkAsync(string adif, string callsign, string tqslPath)
    {
        if (string.IsNullOrWhiteSpace(tqslPath) || !File.Exists(tqslPath))
            return (false, "TQSL was not found - set its path in Settings > LoTW.");
        string file = Path.Combine(Path.GetTempPath(), $"shackassistant_lotw_{DateTime.Now:yyyyMMddHHmmssfff}.adif");
        File.WriteAllText(file, adif);
        try
        {
            var psi = new ProcessStartInfo
            {
                FileName = tqslPath, UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardError = true, RedirectStandardOutput = true,
                Arguments = $"-x -d -a compliant -c \"{callsign.Trim()}\" -u \"{file}\"",
            };
            using var proc = Process.Start(psi)!;
            var errTask = proc.StandardError.ReadToEndAsync();
            var outTask = proc.StandardOutput.ReadToEndAsync();
            await Task.Run(() => proc.WaitForExit()).ConfigureAwait(false);
            string said = ((await errTask.ConfigureAwait(false)) + (await outTask.ConfigureAwait(false))).Trim();
            int code = proc.ExitCode;
            AppLogger.Lotw.Info($"TQSL exit {code}: {said.Replace(Environment.NewLine, " | ")}");
            bool ok = code == 0 || code == 9;
            return (ok, (said.Length > 0 ? said + Environment.NewLine : "") + (ok ? "TQSL: upload done" : $"TQSL exit code {code}"));
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException or IOException)
        {
            return (false, "TQSL could not be run: " + ex.Message);
        }
        finally
        {
            try { File.Delete(file); } catch (IOException) { }
        }
    }
}
