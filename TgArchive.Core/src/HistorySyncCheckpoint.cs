/*
 * Holds one chat's history sync state as an immutable positional record, which gives value
 * equality and lets callers produce updated copies with with-expressions.
 */
namespace TgArchive.Core;

/// <summary>
/// Every parameter after Error is optional and defaults to null, zero or false, so a caller can set
/// only the leading fields.
/// </summary>
public sealed record HistorySyncCheckpoint(
    long ChatId,
    long? OldestMessageId,
    long? NewestMessageId,
    bool HistoryComplete,
    long? ExpectedMessageCount,
    ChatCollectionMode CollectionMode,
    HistorySyncState State,
    DateTimeOffset UpdatedAt,
    string? Error,
    HistoryScope? Scope = null,
    long? RunAnchorMessageId = null,
    DateTimeOffset? RunAnchorAt = null,
    DateTimeOffset? RunCutoffAt = null,
    long? RunCursorMessageId = null,
    long RunProcessedMessageCount = 0,
    long RunMediaCount = 0,
    bool ScopeComplete = false,
    HistoryCompletionReason? CompletionReason = null,
    MediaCollectionPolicy? MediaPolicy = null,
    DateTimeOffset? MediaRunCutoffAt = null);
