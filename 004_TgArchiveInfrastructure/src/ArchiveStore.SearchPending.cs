using TgArchive.Core;

namespace TgArchive.Infrastructure;

// Temporary: stands in for ArchiveStore.Search.cs until GlobalSearchService joins the build.
// Delete this file and drop the ArchiveStore.Search.cs line from the csproj at that point.
public sealed partial class ArchiveStore : IArchiveStore
{
    public Task<IReadOnlyList<SearchHit>> SearchExactAsync(SearchRequest request, CancellationToken cancellationToken = default) =>
        throw new NotSupportedException();

    public Task<IReadOnlyList<SearchHit>> SearchFullTextAsync(SearchRequest request, CancellationToken cancellationToken = default) =>
        throw new NotSupportedException();
}
