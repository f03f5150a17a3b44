using TgArchive.Core;

namespace TgArchive.Infrastructure;

public sealed partial class ArchiveStore : IArchiveStore
{
    /// <summary>
    /// Both searches run on the account's search index through GlobalSearchService, exact
    /// matching for one and phrase matching for the other.
    /// </summary>
    public Task<IReadOnlyList<SearchHit>> SearchExactAsync(SearchRequest request, CancellationToken cancellationToken = default) =>
        GlobalSearchService.SearchLegacyAccountAsync(paths, AccountId, request, fullText: false, cancellationToken);

    public Task<IReadOnlyList<SearchHit>> SearchFullTextAsync(SearchRequest request, CancellationToken cancellationToken = default) =>
        GlobalSearchService.SearchLegacyAccountAsync(paths, AccountId, request, fullText: true, cancellationToken);
}
