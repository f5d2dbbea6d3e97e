using System.Diagnostics;
using System.Globalization;
using System.Text;

namespace ShackAssistant.Helpers;

// Looks at the Windows Firewall rules that name this very file and sums up each rule on one line.
internal static class FirewallHelper
{
    private static string Netsh => Path.Combine(Environment.SystemDirectory, "netsh.exe");

    private static string ExePath => Environment.ProcessPath ?? Application.ExecutablePath;

    internal static async Task<string> DescribeRulesAsync()
    {
        // netsh writes its output in the OEM code page.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        // Without the provider, GetEncoding throws for OEM code pages not built into .NET.
        Encoding oem = Encoding.GetEncoding(CultureInfo.CurrentCulture.TextInfo.OEMCodePage);
        using Process? p = Process.Start(new ProcessStartInfo
        {
            FileName = Netsh,
            Arguments = "advfirewall firewall show rule name=all verbose",
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardOutput = true,
            StandardOutputEncoding = oem
        });
        if (p == null) return "netsh did not start";
        // A hung netsh is killed after 20 seconds rather than stalling the caller.
        using var limit = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        string output;
        try { output = await p.StandardOutput.ReadToEndAsync(limit.Token); }
        catch (OperationCanceledException)
        {
            try { p.Kill(); } catch { /* already gone */ }
            return "netsh did not answer in 20 seconds";
        }
        // Matches by file name only, so rules naming the same file elsewhere count too.
        string self = Path.GetFileName(ExePath);
        // Blocks are separated by a blank line and match the name case blind.
        var blocks = output.Replace("\r\n", "\n").Split("\n\n", StringSplitOptions.RemoveEmptyEntries)
            .Where(b => b.Contains(self, StringComparison.OrdinalIgnoreCase));
        // Trims lines and drops blank and dashed ones, e.g. "Enabled: Yes" then "Profiles: Domain"
        // give "Enabled: Yes | Profiles: Domain".
        List<string> rules = blocks.Select(b => string.Join(" | ", b.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith("---")))).ToList();
        return rules.Count == 0 ? "no Windows Firewall rule names " + self
            : $"{rules.Count} rule(s) name {self}:\n  " + string.Join("\n  ", rules);
    }
}
