/*
 * Immutable records for Telegram and media proxy settings, keeping only a has-password flag; the
 * Telegram record also holds effective values and status.
 */
using System.Collections.Generic;

namespace TgArchive.Core;

public sealed record TelegramProxySettings(
    TelegramProxyMode Mode,
    TelegramProxyType Type,
    string? Server,
    int? Port,
    string? Username,
    bool HasPassword,
    string? EffectiveServer = null,
    int? EffectivePort = null,
    TelegramProxyType? EffectiveType = null,
    string? EffectiveSource = null,
    string? Status = null
)
{
    /// <summary>
    /// System mode, Http type, no endpoint, username or password.
    /// </summary>
    public static TelegramProxySettings Default { get; } = new(
        TelegramProxyMode.System,
        TelegramProxyType.Http,
        null,
        null,
        null,
        false
    );

    /// <summary>
    /// Init-only, outside the constructor, so Default leaves it null.
    /// </summary>
    public string? StatusKey { get; init; }
    public IReadOnlyDictionary<string, string>? StatusArgs { get; init; }
}

public sealed record MediaProxySettings(
    bool Enabled,
    TelegramProxyType Type,
    string? Server,
    int? Port,
    string? Username,
    bool HasPassword
);
