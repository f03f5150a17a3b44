/*
 * Records that hold one captured version of a message with its raw JSON, and a message's
 * interaction counts with per-reaction summaries.
 */
using System.Text.Json;

namespace TgArchive.Core;

public sealed record MessageVersionRecord(
    long VersionId,
    long MessageId,
    long ChatId,
    string? Text,
    string RawJson,
    DateTimeOffset CapturedAt);

/// <summary>
/// IsAvailable is true when a caller leaves it out.
/// </summary>
public sealed record MessageInteractionStats(
    long ViewCount,
    long ForwardCount,
    long ReplyCount,
    long ReactionCount,
    IReadOnlyList<ReactionSummary> Reactions,
    DateTimeOffset UpdatedAt,
    bool IsAvailable = true);
