// Stand-in: members of .NET 5+ and of .NET's Windows Forms that net48 and Mono lack,
// written as the framework names them (C# 14 extension members), so the project's calls stay as written.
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
            public static StringSplitOptions TrimEntries => (StringSplitOptions)2;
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
        }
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

        extension(Control c)
        {
            /// <summary>Mono draws at 96 dpi whatever the screen.</summary>
            public int DeviceDpi => 96;
            public int LogicalToDeviceUnits(int value) => value;
        }
    }
}
