/*
 * Immutable records hold an account's summary, with runtime state, sync flag and last error, and
 * Telegram API credentials with an optional expiry.
 */
namespace TgArchive.Core;

public sealed record AccountSummary(
    Guid Id,
    string DisplayName,
    string? PhoneNumber,
    string? TelegramUserId,
    AccountRuntimeState RuntimeState,
    bool BackgroundSyncEnabled,
    DateTimeOffset CreatedAt,
    DateTimeOffset? LastConnectedAt,
    string? LastError);

public sealed record TelegramCredentials(
    int ApiId,
    string ApiHash,
    string? Version,
    DateTimeOffset? ExpiresAt = null);
