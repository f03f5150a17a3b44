namespace TgArchive.Core;

/// <summary>Boundary for persisting and resolving the local Telegram SOCKS proxy.</summary>
public interface ITelegramProxySettingsService
{
    Task<TelegramProxySettings> GetSettingsAsync(CancellationToken cancellationToken = default);
    Task<TelegramProxySettings> SaveSettingsAsync(TelegramProxySettings settings, string? password, bool clearPassword, CancellationToken cancellationToken = default);
    /// <summary>
    /// Takes settings and password from the caller and never returns null, unlike ResolveAsync.
    /// </summary>
    Task<TelegramProxyConfiguration> ResolveForTestAsync(TelegramProxySettings settings, string? password, bool clearPassword, CancellationToken cancellationToken = default);
    /// <summary>
    /// A null result means no proxy configuration was resolved.
    /// </summary>
    Task<TelegramProxyConfiguration?> ResolveAsync(CancellationToken cancellationToken = default);
    /// <summary>Media transport receives only non-secret reachability facts, never SOCKS credentials.</summary>
    Task<TelegramProxyConfiguration?> ResolveMediaProxyAsync(CancellationToken cancellationToken = default) => Task.FromResult<TelegramProxyConfiguration?>(null);
}
