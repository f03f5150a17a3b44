/*
 * Contract that resolves where the app keeps its data: fixed host-wide paths plus per-account
 * paths keyed by account id.
 */
namespace TgArchive.Core;

public interface IAppPaths
{
    string DataRoot { get; }
    string HostDatabasePath { get; }
    string SecretsPath { get; }
    string LocalFavoritesRoot { get; }
    string AccountRoot(Guid accountId);
    string AccountDatabasePath(Guid accountId);
    string TdLibDatabasePath(Guid accountId);
    string PermanentMediaRoot(Guid accountId);
    string EphemeralMediaRoot(Guid accountId);

    /// <summary>
    /// By default there is one "primary" location at DataRoot, and the configure method does
    /// nothing, so an implementation that overrides neither keeps ignoring configured locations.
    /// </summary>
    IReadOnlyList<StorageLocation> StorageLocations => [new StorageLocation("primary", DataRoot, null)];
    void ConfigureStorageLocations(IReadOnlyList<StorageLocation> locations) { }
}
