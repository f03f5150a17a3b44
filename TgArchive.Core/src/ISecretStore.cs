namespace TgArchive.Core;

/// <summary>
/// Values are stored and read by key with a type parameter; GetAsync returns default (null) for a
/// missing key.
/// </summary>
public interface ISecretStore
{
    Task SetAsync<T>(string key, T value, CancellationToken cancellationToken = default);
    Task<T?> GetAsync<T>(string key, CancellationToken cancellationToken = default);
    Task DeleteAsync(string key, CancellationToken cancellationToken = default);
}
