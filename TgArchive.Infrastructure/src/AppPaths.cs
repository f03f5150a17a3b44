/*
 * Resolves the data root from the TG_ARCHIVE_DATA_DIR override or the local application data
 * folder, creates its base folders, and derives host, secrets and per-account paths beneath it.
 * Storage locations default to one primary entry at the data root until ConfigureStorageLocations
 * replaces them.
 */
using TgArchive.Core;

namespace TgArchive.Infrastructure;

public sealed class AppPaths : IAppPaths
{
    private IReadOnlyList<StorageLocation>? _storageLocations;

    public AppPaths()
    {
        var overridden = Environment.GetEnvironmentVariable("TG_ARCHIVE_DATA_DIR");
        // GetFullPath resolves a relative override against the current working directory.
        DataRoot = string.IsNullOrWhiteSpace(overridden)
            ? Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "TelviTor",
                "TgHistoryArchive")
            : Path.GetFullPath(overridden);
        Directory.CreateDirectory(DataRoot);
        Directory.CreateDirectory(Path.Combine(DataRoot, "accounts"));
        Directory.CreateDirectory(Path.Combine(DataRoot, "logs"));
        Directory.CreateDirectory(Path.Combine(DataRoot, "temp"));
        // Account and secrets folders are only computed by this class, not created.
        Directory.CreateDirectory(LocalFavoritesRoot);
    }

    public string DataRoot { get; }
    public string HostDatabasePath
        => Path.Combine(DataRoot, "host.sqlite");
    public string SecretsPath
        => Path.Combine(DataRoot, "secrets", "secrets.bin");
    public string LocalFavoritesRoot
        => Path.Combine(DataRoot, "local-favorites");
    public string AccountRoot(Guid accountId)
        => Path.Combine(DataRoot, "accounts", accountId.ToString("N"));
    public string AccountDatabasePath(Guid accountId)
        => Path.Combine(AccountRoot(accountId), "archive.sqlite");
    public string TdLibDatabasePath(Guid accountId)
        => Path.Combine(AccountRoot(accountId), "tdlib");
    public string PermanentMediaRoot(Guid accountId)
        => Path.Combine(AccountRoot(accountId), "media");
    public string EphemeralMediaRoot(Guid accountId)
        => Path.Combine(AccountRoot(accountId), "ephemeral");
    public IReadOnlyList<StorageLocation> StorageLocations
        => Volatile.Read(ref _storageLocations) ?? [new StorageLocation(StoragePaths.PrimaryId, DataRoot, null, true, null)];
    public void ConfigureStorageLocations(IReadOnlyList<StorageLocation> locations)
        => Volatile.Write(ref _storageLocations, locations.ToArray());
}
