namespace TgArchive.Core;

/// <summary>One per-message result within a refresh job.</summary>
public sealed record InteractionRefreshJobItem(
    Guid JobId,
    int Position,
    Guid AccountId,
    string MediaId,
    long ChatId,
    long MessageId,
    InteractionRefreshItemState State = InteractionRefreshItemState.Pending,
    string? Error = null,
    DateTimeOffset? ProcessedAt = null);
