/*
 * Immutable record of one change event, with optional identifiers, status, percent and JSON
 * payload.
 */
namespace TgArchive.Core;

public sealed record ChangeEvent(
    long Sequence,
    string Event,
    Guid? AccountId,
    string? ChatId,
    string? MessageId,
    string? TaskId,
    string? Status,
    double? Percent,
    DateTimeOffset CreatedAt,
    string? PayloadJson
);
