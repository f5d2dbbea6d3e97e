namespace ShackAssistant.Helpers;

/// <summary>
/// Where the web services are reached. Each service keeps its real address; the setting
/// [online] web_base (empty by default) names another server (for a test or a trial run on this
/// machine), and then a request for https://host/path goes to web_base/host/path.
/// </summary>
public static class WebBase
{
    private static string? _address;

    /// <summary>The web_base setting, read once; a test may set it.</summary>
    public static string Address
    {
        get => _address ??= Read();
        set => _address = (value ?? "").Trim().TrimEnd('/');
    }

    private static string Read()
    {
        try { return new AppSettings().Get("online", "web_base", "").Trim().TrimEnd('/'); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return ""; }
    }

    /// <summary>The address to use for a service's real <paramref name="url"/>.</summary>
    public static string Of(string url)
    {
        string b = Address;
        if (b.Length == 0 || !Uri.TryCreate(url, UriKind.Absolute, out var u)) return url;
        return b + "/" + u.Host.ToLowerInvariant() + u.PathAndQuery;
    }
}
