/*
 * Builds TDLib JSON request objects as ordinal-keyed dictionaries whose "@type" entry names the
 * TDLib type, with the named fields added beside it.
 */
using TgArchive.Core;

namespace TgArchive.Infrastructure.TdLib;

internal static class TdRequest
{
    public static Dictionary<string, object?> Proxy(TelegramProxyConfiguration proxy)
    {
        // Any proxy type other than Socks5 becomes an HTTP proxy with http_only set to false.
        var type = proxy.Type == TelegramProxyType.Socks5
            ? Create("proxyTypeSocks5", ("username", proxy.Username), ("password", proxy.Password))
            : Create("proxyTypeHttp", ("username", proxy.Username), ("password", proxy.Password),
                ("http_only", false));

        return Create("proxy", ("server", proxy.Server), ("port", proxy.Port),
            ("type", type));
    }

    public static Dictionary<string, object?> Create(
        string type,
        params (string Name, object? Value)[] values)
    {
        var request = new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["@type"] = type
        };

        foreach (var (name, value) in values)
        {
            // The indexer overwrites, so a repeated name keeps its last value and a "@type" pair
            // replaces the type.
            request[name] = value;
        }

        return request;
    }
}
