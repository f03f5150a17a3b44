/*
 * Reads and saves semantic search settings and runs searches; SaveSettingsAsync takes the API key
 * apart from the settings and accepts null.
 */
namespace TgArchive.Core;

public interface ISemanticSearchService
{
    Task<SemanticSettings> GetSettingsAsync(CancellationToken cancellationToken = default);
    Task SaveSettingsAsync(SemanticSettings settings, string? apiKey, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<SearchHit>> SearchAsync(SearchRequest request, CancellationToken cancellationToken = default);
}
