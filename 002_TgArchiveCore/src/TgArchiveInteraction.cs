using System.Text.Json.Serialization;

namespace TgArchive.Core;

/// <summary>
/// Single refresh outcome; Unknown is the default before any refresh has been tried.
/// </summary>
public enum InteractionRefreshState
{
    Unknown, Refreshing, Current, Unavailable, NotFound, Failed
}

public enum InteractionRefreshItemState { Pending, Succeeded, Unavailable, NotFound, Failed }
public enum InteractionRefreshJobState { Queued, Running, Paused, Completed, Cancelled, Failed }

/// <summary>
/// JSON names are snake_case through JsonPropertyName, so renaming a C# property keeps the wire
/// format.
/// </summary>
public sealed record InteractionRefreshRequest
{
    [JsonPropertyName("account_id")] public Guid AccountId { get; init; }
    [JsonPropertyName("media_ids")] public IReadOnlyList<string> MediaIds { get; init; } = [];
    /// <summary>
    /// ForceRefresh requests a refresh even where a current result may already exist.
    /// </summary>
    [JsonPropertyName("force_refresh")] public bool ForceRefresh { get; init; }
}

public sealed record InteractionRefreshResult
{
    [JsonPropertyName("state")] public InteractionRefreshState State { get; init; } = InteractionRefreshState.Unknown;
    [JsonPropertyName("interactions")] public RealtimeMessageInteractions? Interactions { get; init; }
    [JsonPropertyName("error")] public string? Error { get; init; }
    /// <summary>
    /// FloodWaitUntil is a string here, not a DateTimeOffset like ObservedAt.
    /// </summary>
    [JsonPropertyName("flood_wait_until")] public string? FloodWaitUntil { get; init; }
    [JsonPropertyName("observed_at")] public DateTimeOffset ObservedAt { get; init; }
}

/// <summary>
/// One media item of a bulk refresh job; it starts as Pending.
/// </summary>
public sealed record InteractionRefreshJobItem
{
    [JsonPropertyName("id")] public Guid Id { get; init; }
    [JsonPropertyName("account_id")] public Guid AccountId { get; init; }
    [JsonPropertyName("media_id")] public string MediaId { get; init; } = "";
    [JsonPropertyName("state")] public InteractionRefreshItemState State { get; init; } = InteractionRefreshItemState.Pending;
    [JsonPropertyName("interactions")] public RealtimeMessageInteractions? Interactions { get; init; }
    [JsonPropertyName("error")] public string? Error { get; init; }
}

/// <summary>
/// Bulk refresh job; CompletedItems and the per-outcome counters count its items.
/// </summary>
public sealed record InteractionRefreshJob
{
    [JsonPropertyName("id")] public Guid Id { get; init; }
    [JsonPropertyName("account_id")] public Guid AccountId { get; init; }
    [JsonPropertyName("state")] public InteractionRefreshJobState State { get; init; } = InteractionRefreshJobState.Queued;
    [JsonPropertyName("items")] public IReadOnlyList<InteractionRefreshJobItem> Items { get; init; } = [];
    [JsonPropertyName("completed_items")] public int CompletedItems { get; init; }
    [JsonPropertyName("succeeded")] public int Succeeded { get; init; }
    [JsonPropertyName("unavailable")] public int Unavailable { get; init; }
    [JsonPropertyName("not_found")] public int NotFound { get; init; }
    [JsonPropertyName("failed")] public int Failed { get; init; }
    /// <summary>
    /// FloodWaitSeconds and FloodWaitUntil both describe the rate-limit wait.
    /// </summary>
    [JsonPropertyName("flood_wait_seconds")] public int FloodWaitSeconds { get; init; }
    [JsonPropertyName("created_at")] public DateTimeOffset CreatedAt { get; init; }
    [JsonPropertyName("updated_at")] public DateTimeOffset UpdatedAt { get; init; }
    [JsonPropertyName("flood_wait_until")] public string? FloodWaitUntil { get; init; }
    [JsonPropertyName("error")] public string? Error { get; init; }
}

/// <summary>
/// Covers single and bulk interaction refresh as well as the hot download policy, preview and runs.
/// </summary>
public interface IInteractionRefreshService
{
    Task<InteractionRefreshResult> RefreshSingleAsync(Guid accountId, string mediaId, CancellationToken cancellationToken = default);
    Task<InteractionRefreshJob> StartBulkAsync(InteractionRefreshRequest request, CancellationToken cancellationToken = default);
    Task<InteractionRefreshJob?> GetJobAsync(Guid jobId, CancellationToken cancellationToken = default);
    Task PauseAsync(Guid jobId, CancellationToken cancellationToken = default);
    Task ResumeAsync(Guid jobId, CancellationToken cancellationToken = default);
    Task CancelAsync(Guid jobId, CancellationToken cancellationToken = default);
    Task<HotDownloadPolicy> GetPolicyAsync(CancellationToken cancellationToken = default);
    Task<HotDownloadPolicy> SavePolicyAsync(HotDownloadPolicy policy, CancellationToken cancellationToken = default);
    Task<HotDownloadPreview> PreviewAsync(HotDownloadPolicy policy, CancellationToken cancellationToken = default);
    /// <summary>
    /// Queues the candidates of the given policy and returns the run it records.
    /// </summary>
    Task<HotDownloadRun> QueueCurrentAsync(HotDownloadPolicy policy, CancellationToken cancellationToken = default);
    /// <summary>
    /// limit caps how many runs are returned.
    /// </summary>
    Task<IReadOnlyList<HotDownloadRun>> GetHotDownloadRunsAsync(int limit, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<HotDownloadRunItem>> GetHotDownloadRunItemsAsync(Guid runId, CancellationToken cancellationToken = default);
}
