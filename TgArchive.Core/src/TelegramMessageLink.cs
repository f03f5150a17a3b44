/*
 * Immutable record pairing a message link string with a public flag.
 */
namespace TgArchive.Core;

public sealed record TelegramMessageLink(string Link, bool IsPublic);
