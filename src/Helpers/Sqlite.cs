using System.Runtime.InteropServices;
using System.Text;

namespace ShackAssistant.Helpers;

/// <summary>
/// A thin wrapper over the system's SQLite 3 library (sqlite3.dll on Windows, libsqlite3.so.0
/// elsewhere through the dllmap): a connection, its statements, and the few calls the logbook
/// database needs.
/// </summary>
public static class Sqlite
{
    private const string Lib = "sqlite3";
    private const int Ok = 0, Row = 100, Done = 101;
    private const int OpenReadWrite = 0x2, OpenCreate = 0x4;
    private static readonly IntPtr Transient = new(-1);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] private static extern IntPtr sqlite3_libversion();
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] private static extern int sqlite3_open_v2(byte[] filename, out IntPtr db, int flags, IntPtr vfs);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] private static extern int sqlite3_close_v2(IntPtr db);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] private static extern int sqlite3_busy_timeout(IntPtr db, int ms);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] private static extern IntPtr sqlite3_errmsg(IntPtr db);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] private static extern int sqlite3_exec(IntPtr db, byte[] sql, IntPtr callback, IntPtr arg, out IntPtr errmsg);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] private static extern void sqlite3_free(IntPtr p);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] private static extern int sqlite3_prepare_v2(IntPtr db, byte[] sql, int bytes, out IntPtr stmt, IntPtr tail);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] private static extern int sqlite3_finalize(IntPtr stmt);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] private static extern int sqlite3_reset(IntPtr stmt);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] private static extern int sqlite3_step(IntPtr stmt);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] private static extern int sqlite3_bind_text(IntPtr stmt, int index, byte[] text, int bytes, IntPtr destructor);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] private static extern int sqlite3_bind_int64(IntPtr stmt, int index, long value);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] private static extern IntPtr sqlite3_column_text(IntPtr stmt, int col);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] private static extern int sqlite3_column_bytes(IntPtr stmt, int col);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] private static extern long sqlite3_column_int64(IntPtr stmt, int col);

    private static readonly Lazy<string?> Loaded = new(() =>
    {
        try { return Utf8(sqlite3_libversion(), -1); }
        catch (Exception e) when (e is DllNotFoundException || e is EntryPointNotFoundException || e is BadImageFormatException) { return null; }
    });

    /// <summary>Whether the SQLite library can be loaded on this machine.</summary>
    public static bool Available => Loaded.Value is not null;

    /// <summary>The library's version, e.g. "3.40.1"; "" when it is not there.</summary>
    public static string Version => Loaded.Value ?? "";

    private static byte[] Z(string s) => Encoding.UTF8.GetBytes(s + "\0");

    private static string Utf8(IntPtr p, int bytes)
    {
        if (p == IntPtr.Zero) return "";
        if (bytes < 0) { bytes = 0; while (Marshal.ReadByte(p, bytes) != 0) bytes++; }
        var b = new byte[bytes];
        Marshal.Copy(p, b, 0, bytes);
        return Encoding.UTF8.GetString(b);
    }

    /// <summary>One open database file; created when it does not exist.</summary>
    public sealed class Db : IDisposable
    {
        internal IntPtr Handle;

        public Db(string path)
        {
            int rc = sqlite3_open_v2(Z(path), out Handle, OpenReadWrite | OpenCreate, IntPtr.Zero);
            if (rc != Ok)
            {
                string why = Error();
                Dispose();
                throw new IOException($"SQLite could not open {path}: {why}");
            }
            sqlite3_busy_timeout(Handle, 5000);
        }

        internal string Error() => Handle == IntPtr.Zero ? "out of memory" : Utf8(sqlite3_errmsg(Handle), -1);

        internal void Check(int rc, string sql)
        {
            if (rc != Ok && rc != Row && rc != Done) throw new InvalidOperationException($"SQLite: {Error()} ({sql.Trim()})");
        }

        /// <summary>Runs one or more statements that return nothing.</summary>
        public void Exec(string sql)
        {
            int rc = sqlite3_exec(Handle, Z(sql), IntPtr.Zero, IntPtr.Zero, out IntPtr err);
            if (rc == Ok) return;
            string why = err != IntPtr.Zero ? Utf8(err, -1) : Error();
            if (err != IntPtr.Zero) sqlite3_free(err);
            throw new InvalidOperationException($"SQLite: {why} ({sql.Trim()})");
        }

        public Stmt Prepare(string sql)
        {
            byte[] text = Z(sql);
            Check(sqlite3_prepare_v2(Handle, text, text.Length, out IntPtr st, IntPtr.Zero), sql);
            return new Stmt(this, st, sql);
        }

        /// <summary>The first column of the first row as text; "" when there is no row.</summary>
        public string ScalarText(string sql)
        {
            using Stmt st = Prepare(sql);
            return st.Step() ? st.Text(0) : "";
        }

        /// <summary>The first column of the first row as a number; 0 when there is no row.</summary>
        public long ScalarInt(string sql)
        {
            using Stmt st = Prepare(sql);
            return st.Step() ? st.Int(0) : 0;
        }

        /// <summary>Runs the action in one transaction: all of it is written, or none when it throws.</summary>
        public void InTransaction(Action action)
        {
            Exec("BEGIN IMMEDIATE");
            try { action(); }
            catch
            {
                try { Exec("ROLLBACK"); } catch { }
                throw;
            }
            Exec("COMMIT");
        }

        public void Dispose()
        {
            if (Handle != IntPtr.Zero) sqlite3_close_v2(Handle);
            Handle = IntPtr.Zero;
        }
    }

    /// <summary>One prepared statement; parameters are numbered from 1, columns from 0.</summary>
    public sealed class Stmt : IDisposable
    {
        private readonly Db _db;
        private readonly string _sql;
        private IntPtr _st;

        internal Stmt(Db db, IntPtr st, string sql) { _db = db; _st = st; _sql = sql; }

        public Stmt Bind(int index, string value)
        {
            byte[] b = Encoding.UTF8.GetBytes(value ?? "");
            _db.Check(sqlite3_bind_text(_st, index, b, b.Length, Transient), _sql);
            return this;
        }

        public Stmt Bind(int index, long value)
        {
            _db.Check(sqlite3_bind_int64(_st, index, value), _sql);
            return this;
        }

        /// <summary>True when a row is ready to be read, false when the statement is done.</summary>
        public bool Step()
        {
            int rc = sqlite3_step(_st);
            if (rc == Row) return true;
            if (rc == Done) return false;
            string why = _db.Error();
            sqlite3_reset(_st);
            throw new InvalidOperationException($"SQLite: {why} ({_sql.Trim()})");
        }

        /// <summary>Runs the statement to its end and resets it, so it can be bound and run again.</summary>
        public void Run()
        {
            while (Step()) { }
            sqlite3_reset(_st);
        }

        /// <summary>A column as text; NULL gives "".</summary>
        public string Text(int col) => Utf8(sqlite3_column_text(_st, col), sqlite3_column_bytes(_st, col));

        public long Int(int col) => sqlite3_column_int64(_st, col);

        public void Dispose()
        {
            if (_st != IntPtr.Zero) sqlite3_finalize(_st);
            _st = IntPtr.Zero;
        }
    }
}
