/*
 * Immutable record holding a resolved proxy's type, endpoint, optional credentials and source.
 */
namespace TgArchive.Core;

public sealed record TelegramProxyConfiguration(
    TelegramProxyType Type,
    string Server,
    int Port,
    string? Username,
    string? Password,
    string Source
);
