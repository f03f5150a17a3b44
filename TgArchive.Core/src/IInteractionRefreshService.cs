/*
 * Contract for refreshing interaction data of media items, one at a time or in bulk jobs that can
 * be paused, resumed and cancelled, plus hot download policies that can be saved, previewed and
 * queued as runs.
 */
namespace TgArchive.Core;

public enum InteractionRefreshState
{
    Unknown, Refreshing, Current, Unavailable, NotFound, Failed
}

/// <summary>
/// Item states begin at Pending instead of Unknown, and job states add Paused and Cancelled to
/// match PauseAsync and CancelAsync.
/// </summary>
public enum InteractionRefreshItemState { Pending, Succeeded, Unavailable, NotFound, Failed }
public enum InteractionRefreshJobState { Queued, Running, Completed, Failed, Cancelled, Paused }

public interface IInteractionRefreshService
{
    /// <summary>
    /// A single refresh is addressed by account and media id, while StartBulkAsync returns a job
    /// whose Guid is what GetJobAsync, PauseAsync, ResumeAsync and CancelAsync take.
    /// </summary>
    Task<InteractionRefreshResult> RefreshSingleAsync(Guid accountId, string mediaId, CancellationToken cancellationToken = default);
    Task<InteractionRefreshJob> StartBulkAsync(InteractionRefreshRequest request, CancellationToken cancellationToken = default);
    Task<InteractionRefreshJob?> GetJobAsync(Guid jobId, CancellationToken cancellationToken = default);
    Task PauseAsync(Guid jobId, CancellationToken cancellationToken = default);
    Task ResumeAsync(Guid jobId, CancellationToken cancellationToken = default);
    Task CancelAsync(Guid jobId, CancellationToken cancellationToken = default);
    Task<HotDownloadPolicy> GetPolicyAsync(CancellationToken cancellationToken = default);
    Task<HotDownloadPolicy> SavePolicyAsync(HotDownloadPolicy policy, CancellationToken cancellationToken = default);
    /// <summary>
    /// PreviewAsync and QueueCurrentAsync take a policy as an argument, so a caller can use one
    /// without first passing it to SavePolicyAsync.
    /// </summary>
    Task<HotDownloadPreview> PreviewAsync(HotDownloadPolicy policy, CancellationToken cancellationToken = default);
    Task<HotDownloadRun> QueueCurrentAsync(HotDownloadPolicy policy, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<HotDownloadRun>> GetHotDownloadRunsAsync(int limit, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<HotDownloadRunItem>> GetHotDownloadRunItemsAsync(Guid runId, CancellationToken cancellationToken = default);
}
