using System.Text;

namespace ShackAssistant.Helpers;

/// <summary>
/// Small append-only file logger. Entries are timestamped locally; once the file exceeds 512 KB
/// it is rotated to name.log.1 .. name.log.3, dropping the oldest. Failures to log must not
/// throw - the app keeps running on a dead disk.
/// </summary>
public sealed class AppLog
{
    private readonly object _lock = new();
    private readonly string _path;
    /// <summary>
    /// The size is checked before each append, so a file can grow past this limit by one entry
    /// before it rotates.
    /// </summary>
    private const long MaxBytes = 512 * 1024;

    internal AppLog(string path)
    {
        _path = path;
        // Only the folder is created here. The file itself appears on the first write.
        AppSettings.EnsureFolder(Path.GetDirectoryName(path));
    }

    public void Info(string msg) => Write("INFO ", msg);
    public void Warn(string msg) => Write("WARN ", msg);
    public void Error(string msg) => Write("ERROR", msg);
    public void Debug(string msg) => Write("DEBUG", msg);

    public void Exception(string context, Exception ex)
        => Write("ERROR", $"{context}: {ex.GetType().Name}: {ex.Message}");

    private void Write(string level, string msg)
    {
        // The lock serialises rotate and append within one instance. Separate instances on the
        // same path are not coordinated.
        lock (_lock)
        {
            try
            {
                try
                {
                    var fi = new FileInfo(_path);
                    // If the size check or rotation fails, that failure is swallowed and the
                    // append still runs.
                    if (fi.Exists && fi.Length > MaxBytes) Rotate();
                }
                catch { }

                var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {msg}{Environment.NewLine}";
                try { File.AppendAllText(_path, line, Encoding.UTF8); }
                catch (DirectoryNotFoundException) { if (AppSettings.EnsureFolder(Path.GetDirectoryName(_path))) File.AppendAllText(_path, line, Encoding.UTF8); }
            }
            catch
            {
                // logging must never break the app
            }
        }
    }

    private void Rotate()
    {
        // Rotation runs from the oldest file down so that no file overwrites another. .3 is
        // deleted, .2 moves to .3, .1 to .2, and the live file to .1.
        for (int i = 3; i >= 1; i--)
        {
            var older = $"{_path}.{i}";
            var newer = i == 1 ? _path : $"{_path}.{(i - 1)}";
            try
            {
                if (File.Exists(older)) File.Delete(older);
                if (File.Exists(newer)) File.Move(newer, older);
            }
            catch { }
        }
    }
}
