/*
 * Immutable search records: a request carrying a query with optional filters, and a hit describing
 * one message.
 */
namespace TgArchive.Core;

/// <summary>
/// Unset filters default to null, IncludeDeleted to true and Limit to 100.
/// </summary>
public sealed record SearchRequest(
    string Query,
    IReadOnlyList<Guid>? AccountIds = null,
    IReadOnlyList<long>? ChatIds = null,
    string? Sender = null,
    DateTimeOffset? From = null,
    DateTimeOffset? To = null,
    bool IncludeDeleted = true,
    int Limit = 100
);

public sealed record SearchHit(
    Guid AccountId,
    long ChatId,
    string ChatTitle,
    long MessageId,
    string SenderName,
    string Text,
    DateTimeOffset SentAt,
    bool IsDeleted,
    double? Score
);
