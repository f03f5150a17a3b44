/*
 * Holds a byte reservation taken from a storage pool at one location and hands it back to the pool
 * at most once, either as committed or as abandoned. Each path resolved through the reservation is
 * reported to the pool via TrackPath.
 */
using Microsoft.Data.Sqlite;
using TgArchive.Core;

namespace TgArchive.Infrastructure;

public sealed class StorageReservation : IDisposable
{
    private readonly StoragePool _pool;
    private readonly StorageFileKind _kind;
    private readonly Guid _accountId;
    private int _released;

    public StorageLocation Location { get; }
    public string FullPath { get; }
    public string RelativePath { get; }
    public long ReservedBytes { get; }
    public bool Existing { get; }

    /// <summary>
    /// The comparer follows the platform's case rules, so on Windows two paths that differ only in
    /// case count as one entry.
    /// </summary>
    internal HashSet<string> TrackedPaths { get; } = new(OperatingSystem.IsWindows()
        ? StringComparer.OrdinalIgnoreCase
        : StringComparer.Ordinal);

    internal StorageReservation(StoragePool pool, StorageLocation location, StorageFileKind kind, Guid accountId, string relative, string fullPath, long bytes, bool existing)
    {
        _pool = pool;
        Location = location;
        _kind = kind;
        _accountId = accountId;
        FullPath = fullPath;
        // Only the encoded form, tied to the location id, is kept. The raw relative argument is
        // dropped.
        RelativePath = StoragePaths.Encode(location.Id, relative);
        ReservedBytes = bytes;
        Existing = existing;
    }

    public string Encode(string relative) => StoragePaths.Encode(Location.Id, relative);

    public string Resolve(IAppPaths paths, string relative)
    {
        // A null result from StoragePaths.Resolve becomes an IOException, so a null path is never
        // returned or tracked.
        var resolved = StoragePaths.Resolve(paths, _kind, _accountId, Encode(relative))
            ?? throw new IOException("文件路径越界或存储磁盘已离线。");
        _pool.TrackPath(this, resolved);
        return resolved;
    }

    public void Commit()
    {
        // Whichever of Commit or Dispose runs first reaches the pool. For example, Commit followed
        // by Dispose releases once, as committed.
        if (Interlocked.Exchange(ref _released, 1) == 0) _pool.Release(this, committed: true);
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _released, 1) == 0) _pool.Release(this, committed: false);
    }
}

internal sealed class TrackedStorageFile
{
    public TrackedStorageFile(string path, string locationId, bool existedOnRegistration)
    {
        Path = path;
        LocationId = locationId;
        ExistedOnRegistration = existedOnRegistration;
    }

    public string Path { get; }
    public string LocationId { get; }
    public bool ExistedOnRegistration { get; }
    public int ActiveReservations { get; set; }
    public long IncludedBytes { get; set; }
    public long AdditionalBytes { get; set; }
}
