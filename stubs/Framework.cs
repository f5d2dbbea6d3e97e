// Stand-in: members of .NET 5+ and of .NET's Windows Forms that net48 and Mono lack,
// written as the framework names them (C# 14 extension members), so the project's calls stay as written.
global using static System.Windows.Forms.DpiUnits;
using System.Text;

namespace System
{
    public static class FrameworkShims
    {
        extension(IntPtr)
        {
            public static IntPtr Zero => IntPtr.Zero;
            public static int Size => IntPtr.Size;
        }

        extension(IO.File)
        {
            public static void Move(string sourceFileName, string destFileName, bool overwrite)
            {
                if (overwrite && IO.File.Exists(destFileName)) IO.File.Delete(destFileName);
                IO.File.Move(sourceFileName, destFileName);
            }
        }

        extension(Security.Cryptography.MD5)
        {
            public static byte[] HashData(byte[] source)
            {
                using var md5 = Security.Cryptography.MD5.Create();
                return md5.ComputeHash(source);
            }
        }

        extension(Environment)
        {
            public static long TickCount64 => Diagnostics.Stopwatch.GetTimestamp() * 1000 / Diagnostics.Stopwatch.Frequency;
            public static string? ProcessPath => Reflection.Assembly.GetEntryAssembly()?.Location;
        }

        extension(Convert)
        {
            public static string ToHexString(byte[] bytes) => ToHexString(bytes, 0, bytes.Length);

            public static string ToHexString(byte[] bytes, int offset, int length)
            {
                var sb = new StringBuilder(length * 2);
                for (int i = offset; i < offset + length; i++) sb.Append(bytes[i].ToString("X2"));
                return sb.ToString();
            }

            public static byte[] FromHexString(string hex)
            {
                if (hex.Length % 2 != 0) throw new FormatException("The input is not a valid hex string.");
                var bytes = new byte[hex.Length / 2];
                for (int i = 0; i < bytes.Length; i++)
                    bytes[i] = byte.Parse(hex.Substring(i * 2, 2), Globalization.NumberStyles.HexNumber);
                return bytes;
            }
        }

        extension(char)
        {
            public static bool IsAsciiDigit(char c) => c >= '0' && c <= '9';
            public static bool IsAsciiLetter(char c) => (c | 0x20) >= 'a' && (c | 0x20) <= 'z';
            public static bool IsAsciiHexDigit(char c) => IsAsciiDigit(c) || ((c | 0x20) >= 'a' && (c | 0x20) <= 'f');
        }

        extension(StringSplitOptions)
        {
            // Mono's Split refuses a flag it does not know, so TrimEntries is a type of its own and
            // the Split that takes it trims the parts itself.
            public static TrimEntriesOption TrimEntries => default;
        }

        extension(Random)
        {
            public static Random Shared => SharedRandom.Value!;
        }

        private static readonly Threading.ThreadLocal<Random> SharedRandom = new(() => new Random(Guid.NewGuid().GetHashCode()));

        extension(string s)
        {
            public string ReplaceLineEndings(string replacement) =>
                s.Replace("\r\n", "\n").Replace('\r', '\n').Replace("\n", replacement);

            public string[] Split(char separator, TrimEntriesOption options) =>
                Linq.Enumerable.ToArray(Linq.Enumerable.Where(Linq.Enumerable.Select(s.Split(separator), p => p.Trim()),
                    p => !options.RemoveEmpty || p.Length > 0));
        }
    }

    /// <summary>StringSplitOptions.TrimEntries, alone or joined with RemoveEmptyEntries.</summary>
    public readonly struct TrimEntriesOption
    {
        public bool RemoveEmpty { get; init; }
        public static TrimEntriesOption operator |(StringSplitOptions a, TrimEntriesOption b) =>
            new() { RemoveEmpty = b.RemoveEmpty || (a & StringSplitOptions.RemoveEmptyEntries) != 0 };
        public static TrimEntriesOption operator |(TrimEntriesOption a, StringSplitOptions b) => b | a;
    }
}

namespace System
{
    // In System, so that a call written System.Text.Encoding.Latin1 finds it without a using of System.Text.
    public static class EncodingShims
    {
        extension(Text.Encoding)
        {
            public static Text.Encoding Latin1 => Text.Encoding.GetEncoding(28591);
        }
    }
}

namespace System.Text
{
    /// <summary>Mono carries the code pages itself; registering this provider adds nothing.</summary>
    public sealed class CodePagesEncodingProvider : EncodingProvider
    {
        public static EncodingProvider Instance { get; } = new CodePagesEncodingProvider();
        public override Encoding? GetEncoding(int codepage) => null;
        public override Encoding? GetEncoding(string name) => null;
    }
}

namespace System.Net.Http
{
    public static class HttpClientShims
    {
        extension(HttpClient)
        {
            public static IWebProxy DefaultProxy => WebRequest.DefaultWebProxy;
        }
    }
}

namespace System.Windows.Forms
{
    /// <summary>.NET 9's colour modes; Mono's Windows Forms has the classic light look only.</summary>
    public enum SystemColorMode { Classic = 0, System = 1, Dark = 2 }

    /// <summary>
    /// A control's own DeviceDpi and LogicalToDeviceUnits, for the calls that a control makes on
    /// itself without a receiver (extension members are found only through one). Mono draws at 96 dpi.
    /// </summary>
    public static class DpiUnits
    {
        public static int DeviceDpi => 96;
        public static int LogicalToDeviceUnits(int value) => value;
    }

    public delegate void DpiChangedEventHandler(object? sender, DpiChangedEventArgs e);

    public class DpiChangedEventArgs : System.ComponentModel.CancelEventArgs
    {
        public int DeviceDpiOld { get; } = 96;
        public int DeviceDpiNew { get; } = 96;
    }

    public static class WinFormsShims
    {
        extension(Application)
        {
            public static bool IsDarkModeEnabled => false;
            public static void SetColorMode(SystemColorMode mode) { }
        }

        extension(DialogResult)
        {
            public static DialogResult TryAgain => (DialogResult)10;
            public static DialogResult Continue => (DialogResult)11;
        }

        extension(MessageBoxButtons)
        {
            public static MessageBoxButtons CancelTryContinue => (MessageBoxButtons)6;
        }

        extension(FolderBrowserDialog d)
        {
            /// <summary>Mono's folder dialog shows the description inside it; the title stays its own.</summary>
            public bool UseDescriptionForTitle { get => false; set { } }
        }

        extension(Control c)
        {
            /// <summary>Mono never moves a control to another DPI, so the event never fires.</summary>
            public EventHandler? DpiChangedAfterParent { get => null; set { } }
        }

        extension(Form f)
        {
            /// <summary>Mono never moves a window to another DPI, so the event never fires.</summary>
            public DpiChangedEventHandler? DpiChanged { get => null; set { } }
        }

        extension(Control.ControlCollection controls)
        {
            public void AddRange(params Control[] items) => controls.AddRange(items);
        }

        extension(Control c)
        {
            /// <summary>Mono draws at 96 dpi whatever the screen.</summary>
            public int DeviceDpi => 96;
            public int LogicalToDeviceUnits(int value) => value;
        }
    }
}
