/*
 * Enums for Telegram proxy selection mode and proxy protocol.
 */
namespace TgArchive.Core;

public enum TelegramProxyMode
{
    System,
    Direct,
    Manual
}

public enum TelegramProxyType
{
    Http,
    Socks5
}
