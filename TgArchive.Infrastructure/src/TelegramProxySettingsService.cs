/*
 * Stores the Telegram proxy settings and password as one record in the secret store under a fixed
 * key, and resolves them to a concrete proxy endpoint. Saving validates a draft in Prepare, which
 * carries the stored password over only when the endpoint is unchanged, and writes under a
 * semaphore. Reading resolves Manual, Direct or the system proxy, and the returned settings carry
 * only a HasPassword flag. ResolveForTestAsync runs the same Prepare on an unsaved draft, so a
 * test uses exactly what a save would store.
 */
using TgArchive.Core;

namespace TgArchive.Infrastructure;

/// <summary>
/// Keeps the Telegram proxy (route A) and its password in the secret store; the password is never
/// returned, only HasPassword.
/// </summary>
public sealed class TelegramProxySettingsService(ISecretStore secrets) : ITelegramProxySettingsService
{
    private const string Key = "telegram-proxy-settings-v1";
    /// <summary>
    /// Probe address for the system proxy lookup in Resolve.
    /// </summary>
    private static readonly Uri TelegramEndpoint = new("https://telegram.org/");
    private sealed record Saved(TelegramProxySettings Settings, string Password);
    private readonly SemaphoreSlim _write = new(1, 1);

    public async Task<TelegramProxySettings> GetSettingsAsync(CancellationToken cancellationToken = default)
    {
        var saved = await secrets.GetAsync<Saved>(Key, cancellationToken);
        var effective = Resolve(saved);
        // The Effective fields report what Resolve chose. The settings come from the stored
        // record, whose password field holds only whether a password exists.
        return (saved?.Settings ?? TelegramProxySettings.Default) with
        {
            EffectiveServer = effective?.Server, EffectivePort = effective?.Port,
            EffectiveType = effective?.Type, EffectiveSource = effective?.Source
        };
    }

    public async Task<TelegramProxySettings> SaveSettingsAsync(TelegramProxySettings settings, string? password, bool clearPassword,
        CancellationToken cancellationToken = default)
    {
        // Serialised so two saves cannot both keep the password of the same old record.
        await _write.WaitAsync(cancellationToken);
        try
        {
            // The old record is read inside the lock, so Prepare compares the draft against the
            // record that this write will replace.
            var saved = Prepare(settings, password, clearPassword, await secrets.GetAsync<Saved>(Key, cancellationToken));
            await secrets.SetAsync(Key, saved, cancellationToken);
            return saved.Settings;
        }
        finally { _write.Release(); }
    }

    /// <summary>
    /// Throws ArgumentException when the draft resolves to no proxy, as Direct does.
    /// </summary>
    public async Task<TelegramProxyConfiguration> ResolveForTestAsync(TelegramProxySettings settings, string? password, bool clearPassword,
        CancellationToken cancellationToken = default) =>
        Resolve(Prepare(settings, password, clearPassword, await secrets.GetAsync<Saved>(Key, cancellationToken)))
        ?? throw new ArgumentException("当前设置不使用代理，没有可测试的代理。");

    public async Task<TelegramProxyConfiguration?> ResolveAsync(CancellationToken cancellationToken = default) =>
        Resolve(await secrets.GetAsync<Saved>(Key, cancellationToken));

    /// <summary>Route B comes from MediaProxySettingsStore without its credentials.</summary>
    public async Task<TelegramProxyConfiguration?> ResolveMediaProxyAsync(CancellationToken cancellationToken = default) =>
        await MediaProxySettingsStore.ResolveAsync(secrets, cancellationToken) is { } media
            ? media with { Username = null, Password = null }
            : null;

    /// <summary>
    /// Manual uses the saved endpoint, Direct none, and System (also the default when nothing is
    /// saved) the proxy the operating system names for Telegram, if any.
    /// </summary>
    private static TelegramProxyConfiguration? Resolve(Saved? saved)
    {
        var settings = saved?.Settings ?? TelegramProxySettings.Default;
        // Manual mode relies on Prepare having required Server and Port before the record was
        // stored.
        if (settings.Mode == TelegramProxyMode.Manual)
            return new(settings.Type, settings.Server!, settings.Port!.Value, settings.Username, saved!.Password, "手动代理");
        // No system proxy, or one that hands back the probe address itself, means a direct
        // connection.
        if (settings.Mode == TelegramProxyMode.Direct || System.Net.Http.HttpClient.DefaultProxy.GetProxy(TelegramEndpoint) is not { } system
            || system == TelegramEndpoint)
            return null;
        // UserInfo is split at the first colon only, so a password that contains colons stays
        // whole. Both parts are percent-decoded; for example, user%40x:p:q gives user@x and p:q.
        var user = system.UserInfo.Split(':', 2);
        // Any scheme beginning with socks maps to Socks5, and every other scheme maps to Http.
        return new(system.Scheme.StartsWith("socks", StringComparison.OrdinalIgnoreCase) ? TelegramProxyType.Socks5 : TelegramProxyType.Http,
            system.Host, system.Port, user[0].Length == 0 ? null : Uri.UnescapeDataString(user[0]),
            user.Length > 1 ? Uri.UnescapeDataString(user[1]) : null, "系统代理");
    }

    private static Saved Prepare(TelegramProxySettings draft, string? password, bool clear, Saved? old)
    {
        var server = draft.Server?.Trim();
        var username = string.IsNullOrWhiteSpace(draft.Username) ? null : draft.Username.Trim();
        if (!Enum.IsDefined(draft.Mode) || !Enum.IsDefined(draft.Type)) throw new ArgumentException("请选择有效的代理模式和类型。");
        // Only Manual mode requires a host and a port. Other modes keep whatever server and port
        // the draft holds, without checks.
        if (draft.Mode == TelegramProxyMode.Manual)
        {
            if (string.IsNullOrEmpty(server) ||
                (Uri.CheckHostName(server) == UriHostNameType.Unknown && !System.Net.IPAddress.TryParse(server, out _)))
                throw new ArgumentException("请填写代理的域名或 IP。");
            if (draft.Port is not (>= 1 and <= 65535)) throw new ArgumentException("代理端口必须在 1–65535 之间。");
        }
        // The stored password stays only for the same type, endpoint and username, so an old secret
        // never goes to a new endpoint.
        var sameEndpoint = old is not null && old.Settings.Type == draft.Type && old.Settings.Port == draft.Port &&
            string.Equals(old.Settings.Server, server, StringComparison.OrdinalIgnoreCase) && old.Settings.Username == username;
        // Precedence: clear wins, then a new non-empty password, then the old password if the
        // endpoint matches, otherwise empty. Example: changing only the port with no new password
        // drops the stored one.
        var finalPassword = clear ? "" : !string.IsNullOrEmpty(password) ? password : sameEndpoint ? old!.Password : "";
        return new Saved(new TelegramProxySettings(draft.Mode, draft.Type, server, draft.Port, username, finalPassword.Length > 0), finalPassword);
    }
}
