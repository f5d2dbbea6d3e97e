using System;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace ShackAssistant.Helpers;

/// <summary>
/// Update checking against the release record on the site.
///
/// One place for the question, so every caller agrees on what "a newer version" means.
/// </summary>
public static class UpdateCheck
{
    public const string Host = "https://www.app-updates.example";

    /// <summary>The endpoint that returns the release record.</summary>
    public static string ApiUrl => WebBase.Of(Host + "/api/latest.php");

    /// <summary>The download page for a newer build.</summary>
    public static string PageUrl => Host + "/download.php";

    public const int TimeoutSeconds = 8;

    /// <summary>
    /// Reads a release record, or returns null when there is nothing to offer or the record cannot be read.
    /// </summary>
    public static Release Parse(string json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;

        try
        {
            JObject root = JObject.Parse(json);

            string version = (string)root["version"];
            // A record without a version is treated as nothing to offer.
            if (string.IsNullOrWhiteSpace(version)) return null;

            return new Release(
                Version: version.Trim(),
                Label: (string)root["label"] ?? "v" + version.Trim(),
                File: (string)root["file"] ?? "",
                Url: (string)root["url"] ?? "",
                Size: (long?)root["size"] ?? 0,
                Date: (string)root["date"] ?? "",
                Kind: (string)root["kind"] ?? "");
        }
        catch (Exception)
        {
            // A lost update check is not worth an error box; the caller reports "no answer" instead.
            return null;
        }
    }

    /// <summary>True when <paramref name="remote"/> is a version number higher than <paramref name="local"/>.
    ///
    /// Compared number by number rather than as text, so "1.0.10" is newer than "1.0.9".</summary>
    public static bool IsNewer(string local, string remote)
    {
        long[] a = Numbers(local);
        long[] b = Numbers(remote);
        // Either side not being a plain dotted number means no update is offered.
        if (a == null || b == null) return false;

        // Missing trailing parts count as 0, so "1.2" and "1.2.0" are equal and neither is newer.
        int len = Math.Max(a.Length, b.Length);
        for (int i = 0; i < len; i++)
        {
            long av = i < a.Length ? a[i] : 0;
            long bv = i < b.Length ? b[i] : 0;
            if (bv > av) return true;
            if (bv < av) return false;
        }

        return false;
    }

    /// <summary>True when the user chose not to be reminded of exactly this version.</summary>
    public static bool IsSkipped(string skipped, string version)
    {
        long[] a = Numbers(skipped);
        long[] b = Numbers(version);
        return a != null && b != null && !IsNewer(skipped, version) && !IsNewer(version, skipped);
    }

    private static long[] Numbers(string s)
    {
        if (string.IsNullOrWhiteSpace(s)) return null;

        string t = s.Trim();
        // A single leading "v" or "V" is dropped so "v1.2" compares like "1.2".
        if (t.StartsWith("v", StringComparison.OrdinalIgnoreCase)) t = t.Substring(1);
        if (t.Length == 0) return null;

        string[] parts = t.Split('.');
        var numbers = new long[parts.Length];
        for (int i = 0; i < parts.Length; i++)
        {
            // Any empty, non-numeric or negative part, as in "1..2", rejects the whole string.
            if (!long.TryParse(parts[i].Trim(), out numbers[i]) || numbers[i] < 0) return null;
        }

        return numbers;
    }

    /// <summary>The dialog text offering a newer version.</summary>
    public static string Text(Release r, string local)
    {
        string nl = Environment.NewLine;
        string size = r.Size > 0 ? SizeText(r.Size) : "";
        string has = r.Label;
        if (r.Date.Length > 0) has += ", " + r.Date;
        if (size.Length > 0) has += ", " + size;

        return "A newer version of ShackAssistant is available." + nl
            + nl + "You have:  " + (string.IsNullOrWhiteSpace(local) ? "unknown" : local.Trim())
            + nl + "Available: " + has
            + nl + nl + "Open the download page?";
    }

    /// <summary>The text shown when the installed version is the newest.</summary>
    public static string UpToDateText(string local)
    {
        return $"ShackAssistant {(string.IsNullOrWhiteSpace(local) ? "" : local.Trim())} is the newest version.";
    }

    /// <summary>A byte count shown in kB up to a megabyte and then in MB, with one decimal.</summary>
    private static string SizeText(long bytes)
    {
        // Below a megabyte the count is whole kilobytes, at least 1, so 500 bytes shows as "1 kB"
        // and 2048 as "2 kB".
        if (bytes < 1024L * 1024L) return Math.Max(1, bytes / 1024).ToString() + " kB";
        // At a megabyte and above, 1572864 bytes shows as "1.5 MB"; the decimal mark follows the
        // current culture.
        return (bytes / (1024.0 * 1024.0)).ToString("0.0") + " MB";
    }

    /// <summary>Fetches the release record once, from <paramref name="url"/> or by default from <see cref="ApiUrl"/>.
    /// On failure the release is null and the error says why.</summary>
    public static async Task<(Release Release, string Error)> FetchAsync(string url = null, int timeoutSeconds = TimeoutSeconds)
    {
        try
        {
            // Each call builds and disposes its own client; the timeout covers the whole request.
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(timeoutSeconds) };
            http.DefaultRequestHeaders.Add("User-Agent", "ShackAssistant");

            string json = await http.GetStringAsync(url ?? ApiUrl);
            Release r = Parse(json);
            // A reply that parses to nothing still counts as a failure, with its own message.
            return (r, r == null ? "the site reported no release" : "");
        }
        catch (Exception e)
        {
            // Network, timeout and HTTP status errors all become the message text instead of
            // propagating.
            return (null, e.Message);
        }
    }

    /// <summary>A release as reported by the site.</summary>
    public sealed record Release(string Version, string Label, string File, string Url, long Size, string Date, string Kind);
}
