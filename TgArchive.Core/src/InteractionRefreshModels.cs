using System.Text.Json.Serialization;

namespace TgArchive.Core;

/// <summary>
/// Single refresh candidate for interaction statistics.
/// </summary>
public sealed record InteractionRefreshCandidate(
    Guid AccountId,
    string MediaId,
    long ChatId,
    long MessageId,
    string MediaType,
    string FileName,
    string MimeType,
    long SizeBytes,
    LocalMediaState LocalState,
    DateTimeOffset SentAt,
    MessageInteractionStats Interaction,
    InteractionRefreshState RefreshState,
    string? RefreshError,
    MediaDownloadOrigin DownloadOrigin,
    bool IsEphemeral,
    string ChatTitle = "",
    DateTimeOffset? DownloadedAt = null);

/// <summary>
/// Per-item result of an interaction refresh.
/// </summary>
public sealed record InteractionRefreshResult(
    long MessageId,
    InteractionRefreshItemState State,
    MessageInteractionStats? Interaction = null,
    string? Error = null)
{
    /// <summary>
    /// FloodWaitUntil is a string here, not a DateTimeOffset like ObservedAt.
    /// </summary>
    [JsonPropertyName("flood_wait_until")] public string? FloodWaitUntil { get; init; }
    [JsonPropertyName("observed_at")] public DateTimeOffset ObservedAt { get; init; }
}
