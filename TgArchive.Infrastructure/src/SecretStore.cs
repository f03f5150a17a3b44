using System.Text.Json;
using System.Text.Json.Nodes;
using TgArchive.Core;

namespace TgArchive.Infrastructure;

/// <summary>
/// Secrets as one JSON object in IAppPaths.SecretsPath, each value serialized under its key. Every
/// change rewrites the file through a temporary copy, so a crash leaves the old or the new file.
/// </summary>
public sealed class SecretStore(IAppPaths paths) : ISecretStore
{
    /// <summary>
    /// Reads and writes through this instance are serialized, so an update never interleaves with
    /// another read or write here.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public async Task SetAsync<T>(string key, T value, CancellationToken cancellationToken = default)
        => await UpdateAsync(all => all[key] = JsonSerializer.SerializeToNode(value), cancellationToken);

    public async Task<T?> GetAsync<T>(string key, CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            // A missing key returns default(T).
            return (await ReadAsync(cancellationToken))[key] is { } node ? node.Deserialize<T>() : default;
        }
        finally
        {
            _gate.Release();
        }
    }

    public Task DeleteAsync(string key, CancellationToken cancellationToken = default)
        => UpdateAsync(all => all.Remove(key), cancellationToken);

    private async Task UpdateAsync(Action<JsonObject> change, CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            var all = await ReadAsync(cancellationToken);
            // The change is applied to a fresh read of the file, so earlier writes through this
            // instance are kept.
            change(all);
            Directory.CreateDirectory(Path.GetDirectoryName(paths.SecretsPath)!);
            // The fixed temporary name is only written under the gate.
            var temporary = paths.SecretsPath + ".tmp";
            await File.WriteAllTextAsync(temporary, all.ToJsonString(), cancellationToken);
            // The overwrite replaces the secrets file in one move.
            File.Move(temporary, paths.SecretsPath, true);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// A missing file reads as an empty object, so the first write creates it.
    /// </summary>
    private async Task<JsonObject> ReadAsync(CancellationToken cancellationToken)
        => File.Exists(paths.SecretsPath)
            ? JsonNode.Parse(await File.ReadAllTextAsync(paths.SecretsPath, cancellationToken))!.AsObject()
            : [];
}
