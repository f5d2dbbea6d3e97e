using System.Windows.Forms;

namespace ShackAssistant.Models;

/// <summary>Where a logbook is kept.</summary>
public enum LogStoreKind { Json, SqliteLocal, Network }

/// <summary>A place a logbook is loaded from and saved to: a JSON file, an SQLite file or a server.</summary>
public interface ILogStore
{
    LogStoreKind Kind { get; }
    /// <summary>The file, or null for a logbook that is not a file.</summary>
    string? Path { get; }
    /// <summary>The name shown to the user.</summary>
    string Display { get; }
    /// <summary>The file name a backup of this logbook takes.</summary>
    string BackupName { get; }
    LogBook? Load(IWin32Window? owner = null);
    void Save(LogBook book);
    /// <summary>Saves without holding up the caller.</summary>
    void SaveAsync(LogBook book);
    /// <summary>Called after one QSO is added to the book.</summary>
    void Added(LogBook book, QsoRecord rec);
}
