using prinevex.Pos.Core.Auth;
using prinevex.Pos.Core.Data;

namespace prinevex.Pos.Core.Logic;

/// <summary>
/// Переезд сервера со старого домена на новый: переписывает сохранённый адрес сервера
/// в локальном хранилище и в сессии. Другие домены не трогаются.
/// </summary>
public static class ServerUrlMigration
{
    /// <summary>
    /// Only this exact host or its subdomains are rewritten; a host merely ending in this text
    /// without a dot does not match.
    /// </summary>
    public const string OldSuffix = "old-shop.example";
    public const string NewSuffix = "new-shop.example";

    /// <summary>Новый адрес для хоста старого домена, иначе null.</summary>
    public static string? Candidate(string? url)
    {
        if (string.IsNullOrWhiteSpace(url)) return null;
        var s = url.Trim();
        if (!Uri.TryCreate(s, UriKind.Absolute, out var uri)) return null;
        var host = uri.Host.ToLowerInvariant();
        string newHost;
        if (host == OldSuffix) newHost = NewSuffix;
        else if (host.EndsWith("." + OldSuffix)) newHost = host[..^OldSuffix.Length] + NewSuffix;
        else return null;
        // Port, path and query stay unchanged; only the host is swapped. Example:
        // pos.old-shop.example becomes pos.new-shop.example.
        var newUrl = new UriBuilder(uri) { Host = newHost }.Uri.ToString();
        // The stored form keeps or drops its trailing slash as before, so already-saved keys
        // compare the same.
        return s.EndsWith('/') ? newUrl : newUrl.TrimEnd('/'); // UriBuilder всегда ставит завершающий '/'
    }

    /// <summary>Переписывает старый адрес в хранилище: адрес сервера уровня устройства и в сессии.</summary>
    public static void ApplyTo(PosStore store, string deviceUrlKey, PosSession? session, ITokenStore tokens)
    {
        // The device-level address and the session address are migrated independently; the session
        // is saved only when its address actually changed.
        var dev = Candidate(store.GetKv(deviceUrlKey));
        if (dev != null) store.SetKv(deviceUrlKey, dev);
        if (session != null)
        {
            var cur = Candidate(session.ServerUrl);
            if (cur != null) { session.ServerUrl = cur; tokens.Save(session); }
        }
    }
}
