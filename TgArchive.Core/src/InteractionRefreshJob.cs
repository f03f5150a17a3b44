/*
 * Snapshot of one bulk interaction refresh job: its scope and filters, its lifecycle state, one
 * counter per outcome, and its timestamps. It also carries a derived percentage and, when read
 * through the service, the job's items and any flood wait currently running.
 */
using System.Text.Json.Serialization;

namespace TgArchive.Core;

public sealed record InteractionRefreshJob(
    Guid Id,
    Guid? AccountId,
    bool AllAccounts,
    string MediaKind,
    bool OnlyMissing,
    bool StaleOnly,
    bool ApplyHotRule,
    InteractionRefreshJobState State,
    long TotalCount,
    long ProcessedCount,
    long SuccessCount,
    long UnavailableCount,
    long NotFoundCount,
    long FailedCount,
    long QueuedDownloadCount,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt,
    DateTimeOffset? StartedAt = null,
    DateTimeOffset? CompletedAt = null,
    string? LastError = null)
{
    /// <summary>
    /// A job with no items counts as finished. TotalCount 0 gives 100, and 30 processed of 120
    /// gives 25, clamped to 0–100.
    /// </summary>
    public double Percent => TotalCount <= 0 ? 100 : Math.Clamp(ProcessedCount * 100d / TotalCount, 0, 100);
    [JsonPropertyName("items")] public IReadOnlyList<InteractionRefreshJobItem> Items { get; init; } = [];
    [JsonPropertyName("flood_wait_seconds")] public int FloodWaitSeconds { get; init; }
    [JsonPropertyName("flood_wait_until")] public string? FloodWaitUntil { get; init; }
}
