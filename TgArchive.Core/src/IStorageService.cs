/*
 * Contract for measuring local storage and removing stored media: overall and per-chat usage,
 * paged media listings, and paired preview and execute operations for automatic cleanup, manual
 * deletes and residual cleanup.
 */
using System.Collections.Generic;

namespace TgArchive.Core;

public interface IStorageService
{
    Task<StorageUsage> GetUsageAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// The default delegates to GetUsageAsync, so an implementation without a separate fresh path
    /// returns the same result for both calls.
    /// </summary>
    Task<StorageUsage> GetFreshUsageAsync(CancellationToken cancellationToken = default) => GetUsageAsync(cancellationToken);
    Task<CleanupPreview> PreviewCleanupAsync(CancellationToken cancellationToken = default);
    Task<CleanupResult> RunCleanupAsync(CancellationToken cancellationToken = default);
    Task<IReadOnlyList<ChatStorageUsage>> GetChatUsageAsync(Guid accountId, string? query = null, string? sort = null, CancellationToken cancellationToken = default);
    /// <summary>
    /// Media pages use an offset and limit window, optionally narrowed by a date range and by
    /// storage location id.
    /// </summary>
    Task<ChatStorageMediaPage> GetChatMediaAsync(Guid accountId, long chatId, string kind, string sort, DateTimeOffset? from, DateTimeOffset? to, int offset, int limit, CancellationToken cancellationToken = default, string? storageLocationId = null);
    Task<ManualDeletePreview> PreviewManualDeleteAsync(ManualDeleteRequest request, CancellationToken cancellationToken = default);
    Task<CleanupResult> ExecuteManualDeleteAsync(ManualDeleteRequest request, CancellationToken cancellationToken = default);
    Task<CleanupResult> ExecuteAccountLocalDeleteAsync(AccountLocalDeleteRequest request, CancellationToken cancellationToken = default);
    Task<ResidualStorageCleanupPreview> PreviewResidualCleanupAsync(Guid accountId, CancellationToken cancellationToken = default);
    Task<ResidualStorageCleanupResult> RunResidualCleanupAsync(ResidualStorageCleanupRequest request, CancellationToken cancellationToken = default);
    Task EvaluateAsync(CancellationToken cancellationToken = default);
}
