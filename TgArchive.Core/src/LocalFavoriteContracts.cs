/*
 * Lists the states a local favorite passes through and the contract for adding, paging, checking
 * status, reading content and removing favorites. Adding is keyed by account and media id, and
 * reading content and removing use the favorite's own Guid.
 */
namespace TgArchive.Core;

public enum LocalFavoriteState
{
    Queued,
    Copying,
    Completed,
    Failed,
    WaitingForDownload
}

public interface ILocalFavoriteService
{
    Task<LocalFavoriteItem> AddAsync(Guid accountId, string mediaId, CancellationToken cancellationToken = default);
    /// <summary>
    /// The shorter overload leaves out downloadIfNeeded.
    /// </summary>
    Task<LocalFavoriteItem> AddAsync(Guid accountId, string mediaId, bool downloadIfNeeded, CancellationToken cancellationToken = default);
    Task<LocalFavoritePage> GetPageAsync(LocalFavoriteQuery query, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<LocalFavoriteStatus>> GetStatusesAsync(IReadOnlyCollection<LocalFavoriteStatusRequest> media, CancellationToken cancellationToken = default);
    /// <summary>
    /// Returns null when the favorite has no content to give.
    /// </summary>
    Task<LocalFavoriteContent?> GetContentAsync(Guid favoriteId, CancellationToken cancellationToken = default);
    Task RemoveAsync(Guid favoriteId, CancellationToken cancellationToken = default);
}
