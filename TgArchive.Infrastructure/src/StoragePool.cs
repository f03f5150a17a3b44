/*
 * Tracks space across the configured storage directories and decides where new archive files and
 * search-index growth may be written. A background scan walks every location, measures drive space
 * and per-category and per-account usage, reconciles that walk against files still being written,
 * and publishes one snapshot under _gate. ReserveAsync, CanAcceptAsync and the search-index checks
 * compare new requests against that snapshot plus the bytes held in _reserved, _committed and
 * _primaryMetadataGrowth, so concurrent writers cannot claim the same headroom. StoreAsync
 * reserves, writes through a verified temporary file and puts a failing directory on a cooldown
 * before trying another one. ConfigureAsync validates and saves a new location list and then
 * forgets the snapshot so the next scan measures the new layout.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using TgArchive.Core;

namespace TgArchive.Infrastructure;

public sealed class StoragePool : Microsoft.Extensions.Hosting.IHostedService
{
    private IAppPaths _paths;
    private IHostStore _store;
    /// <summary>
    /// Guards the published snapshot, the version counters and the reservation bookkeeping below;
    /// it is held only for short sections and is released before directory walks, so a scan never
    /// blocks writers for long.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Serializes ConfigureAsync calls so that two reconfigurations cannot interleave their read,
    /// validate, check and save steps.
    /// </summary>
    private readonly SemaphoreSlim _configurationGate = new(1, 1);
    /// <summary>
    /// Plain lock for _activeScan and _scanStopRequested, kept apart from _gate so that StartScan
    /// can run while a caller already holds _gate, as GetInventoriesAsync and
    /// EnsureCapacitySnapshotAsync do.
    /// </summary>
    private readonly object _scanGate = new();
    /// <summary>
    /// The running or most recent scan task; StartScan hands this same task to every caller until
    /// it completes, so concurrent requests share one directory walk.
    /// </summary>
    private Task<IReadOnlyList<StorageDirectoryInventory>>? _activeScan;
    /// <summary>
    /// Cancelled once by StopAsync; scans check it per file, and capacity checks refuse new work
    /// after it fires.
    /// </summary>
    private readonly CancellationTokenSource _scanStopping = new();
    /// <summary>
    /// Set under _scanGate before the token is cancelled, so a StartScan racing with StopAsync
    /// either sees the flag and throws, or has already stored the task that StopAsync then waits
    /// for.
    /// </summary>
    private bool _scanStopRequested;
    /// <summary>
    /// Last successfully published snapshot, or null before the first scan and after
    /// ForgetInventoryAsync; a failed scan never overwrites it.
    /// </summary>
    private IReadOnlyList<StorageDirectoryInventory>? _inventory;
    /// <summary>
    /// Publication time of _inventory; the default value means nothing has been published yet, and
    /// snapshots at least 10 seconds old cause a rescan.
    /// </summary>
    private DateTimeOffset _scannedAt;
    /// <summary>
    /// Bumped by ForgetInventoryAsync; a scan that started under an older value discards its
    /// results instead of publishing them.
    /// </summary>
    private long _configurationVersion;
    /// <summary>
    /// Bumped whenever the tracked-file bookkeeping changes (TrackPathUnsafe, Release); a scan
    /// rereads file lengths when this moves during its reconciliation.
    /// </summary>
    private long _writeVersion;
    /// <summary>
    /// Files that reservations have written or are writing, keyed by full path (case-insensitive on
    /// Windows), kept until a scan has counted their bytes and no reservation still holds them.
    /// </summary>
    private readonly ConcurrentDictionary<string, TrackedStorageFile> _trackedFiles =
        new(OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);
    /// <summary>
    /// Bytes per location id reserved by reservations that have not been released yet, including
    /// search-index leases on the primary.
    /// </summary>
    private readonly Dictionary<string, long> _reserved = new(StringComparer.Ordinal);
    /// <summary>
    /// Per location, bytes that released reservations added beyond what the last scan saw; rebuilt
    /// from the tracked files each time a snapshot is published.
    /// </summary>
    private readonly Dictionary<string, long> _committed = new(StringComparer.Ordinal);
    /// <summary>
    /// Growth of database and search-index files on the primary since the baseline in the last
    /// snapshot; reset to zero when a new snapshot is published.
    /// </summary>
    private long _primaryMetadataGrowth;
    /// <summary>
    /// Location id mapped to the time until which writes avoid that location; an entry in the past
    /// no longer excludes it.
    /// </summary>
    private readonly Dictionary<string, DateTimeOffset> _writeFailures = new(StringComparer.Ordinal);
    /// <summary>
    /// Ids that ConfigureAsync is removing; reservations and CanAcceptAsync skip them while the
    /// slower removal checks run.
    /// </summary>
    private readonly HashSet<string> _removingLocations = new(StringComparer.Ordinal);
    /// <summary>
    /// Largest file size that recently found no room, exposed as RequiredBytes; cleared when a
    /// reservation at least that large succeeds or when the configuration changes.
    /// </summary>
    private long _requiredBytes;

    public StoragePool(IAppPaths paths, IHostStore hostStore)
    {
        _paths = paths;
        _store = hostStore;
    }

    /// <summary>
    /// Read with Interlocked because reservations on other threads update the value with
    /// Interlocked.Exchange.
    /// </summary>
    public long RequiredBytes => Interlocked.Read(ref _requiredBytes);
    public bool IsMultiDirectory => _paths.StorageLocations.Count > 1;
    public DateTimeOffset? MeasuredAt => _scannedAt == default ? null : _scannedAt;
    /// <summary>
    /// Optional hook invoked with a location's path just before Scan walks it.
    /// </summary>
    internal Action<string>? BeforeScanDirectory { get; set; }
    /// <summary>
    /// Optional hook invoked with each file path after Scan has counted the file.
    /// </summary>
    internal Action<string>? AfterScanFile { get; set; }
    /// <summary>
    /// When set, replaces the DriveInfo lookup in ReadDiskSpace, and therefore in every free-space
    /// check and scan.
    /// </summary>
    internal Func<string, (string DriveName, long DriveSize, long FreeBytes)>? DiskSpaceProbe { get; set; }

    /// <summary>
    /// Returns the drive name, total size and available free space for the drive holding path;
    /// callers treat IOException and UnauthorizedAccessException from here as an unavailable drive.
    /// </summary>
    private (string DriveName, long DriveSize, long FreeBytes) ReadDiskSpace(string path)
    {
        if (DiskSpaceProbe is not null)
            return DiskSpaceProbe(path);
        var drive = new DriveInfo(Path.GetPathRoot(path)!);
        return (drive.Name, drive.TotalSize, drive.AvailableFreeSpace);
    }

    /// <summary>
    /// True only when the location id encoded in relativePath belongs to a configured, non-primary,
    /// available location whose drive name differs from primaryDrive; unknown ids and unavailable
    /// locations give false.
    /// </summary>
    internal bool IsOnOtherDrive(string relativePath, string primaryDrive)
    {
        var location = _paths.StorageLocations.FirstOrDefault(x => x.Id == StoragePaths.LocationId(relativePath));
        return location is not null &&
            !location.IsPrimary &&
            StoragePaths.IsAvailable(location) &&
            !string.Equals(ReadDiskSpace(location.Path).DriveName,
                primaryDrive,
                StoragePaths.Comparison);
    }

    /// <summary>
    /// Free space to keep on the primary's drive when choosing where to write: the larger of the
    /// fixed and ratio minimums, plus a 10% margin clamped to between 256 MiB and 2 GiB.
    /// </summary>
    internal static long PrimaryFreeSpaceTarget(StoragePolicy policy, long driveSize)
    {
        var target = Math.Max(policy.MinimumFreeBytes,
            (long)(driveSize * policy.MinimumFreeRatio));
        // A non-positive target disables the protection. For example, a target of 1,073,741,824
        // gives a margin of 107,374,182, which is raised to 268,435,456, for 1,342,177,280. A
        // target of 50,000,000,000 gives 5,000,000,000, which is capped at 2,147,483,648, for
        // 52,147,483,648. The checked addition throws on overflow.
        return target <= 0
            ? 0
            : checked(target + Math.Clamp(target / 10,
                268_435_456,
                2_147_483_648));
    }

    /// <summary>
    /// Starts the first scan without waiting for it so host startup is not held up; callers that
    /// need numbers wait through EnsureCapacitySnapshotAsync or GetInventoriesAsync.
    /// </summary>
    public Task StartAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        StartScan();
        return Task.CompletedTask;
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        Task<IReadOnlyList<StorageDirectoryInventory>>? scan;
        // Reading the task under the same lock that sets the flag guarantees that no scan can
        // start afterward without being seen here.
        lock (_scanGate)
        {
            _scanStopRequested = true;
            scan = _activeScan;
        }

        // Cancelled outside the lock; scans observe this token between files and while waiting on
        // the store and _gate.
        _scanStopping.Cancel();
        if (scan is null)
            return;

        try
        {
            // The wait is bounded by the host's token; the catch clauses swallow only the
            // cancellation that the stop itself caused and an already-faulted scan, so a host
            // timeout still surfaces.
            await scan.WaitAsync(cancellationToken);
        }
        catch (OperationCanceledException)
        when (_scanStopping.IsCancellationRequested && !cancellationToken.IsCancellationRequested)
        {
            // Scan work is abandoned when the host asks for shutdown.
        }
        catch (Exception) when (scan.IsFaulted)
        {
            // A failed scan was already observed; stopping does not rethrow it.
        }
    }

    /// <summary>
    /// Check-only variant: throws InvalidOperationException when the primary cannot take
    /// additionalBytes now, and holds nothing afterward.
    /// </summary>
    public Task EnsureSearchIndexCapacityAsync(
        Guid accountId,
        long additionalBytes = 0,
        CancellationToken cancellationToken = default) =>
        CheckSearchIndexCapacityAsync(accountId, additionalBytes, reserve: false, cancellationToken);

    /// <summary>
    /// Same check, but on success the bytes are also added to _reserved for the primary; the
    /// returned lease must be disposed to give them back. The null-forgiving operator holds because
    /// a reserving check either returns a lease or throws.
    /// </summary>
    public async Task<IDisposable> ReserveSearchIndexCapacityAsync(
        Guid accountId,
        long additionalBytes,
        CancellationToken cancellationToken = default) =>
        (await CheckSearchIndexCapacityAsync(
            accountId,
            additionalBytes,
            reserve: true,
            cancellationToken))!;

    /// <summary>
    /// Checks the primary's drive free space against the policy floor, then, when the primary has a
    /// byte limit, checks the last snapshot plus metadata growth, commitments and reservations
    /// against that limit. It also schedules a rescan when the snapshot is missing, stale or built
    /// for a different limit.
    /// </summary>
    private async Task<IDisposable?> CheckSearchIndexCapacityAsync(
        Guid accountId,
        long additionalBytes,
        bool reserve,
        CancellationToken cancellationToken)
    {
        // Negative sizes are rejected so they cannot offset other reservations.
        if (additionalBytes < 0)
            throw new ArgumentOutOfRangeException(nameof(additionalBytes));

        // Once the service is stopping, no new index capacity is granted.
        _scanStopping.Token.ThrowIfCancellationRequested();
        cancellationToken.ThrowIfCancellationRequested();

        // Reads the persisted locations rather than _paths; Single throws unless exactly one
        // location is marked primary.
        var locations = await _store.GetStorageLocationsAsync(cancellationToken);
        var primary = locations.Single(location => location.IsPrimary);
        var policy = await _store.GetStoragePolicyAsync(cancellationToken);
        // A primary that no longer accepts writes, or a missing account root, refuses index writes
        // outright.
        if (!primary.Enabled || !Directory.Exists(_paths.AccountRoot(accountId)))
        {
            throw new InvalidOperationException(
                "主目录已停止写入或账号档案不可用，搜索索引暂缓写入；已有档案仍可访问。");
        }

        try
        {
            var (_, totalSize, free) = ReadDiskSpace(primary.Path);
            // Policy floor for this drive, e.g. MinimumFreeBytes 10 GB and ratio 0.05 on a 400 GB
            // drive gives max(10 GB, 20 GB) = 20 GB.
            var minimumFree = Math.Max(policy.MinimumFreeBytes,
                (long)(totalSize * policy.MinimumFreeRatio));
            bool refreshNeeded;
            // Reads the database and index file sizes before taking _gate because it walks
            // directories; this is only needed when a limit exists.
            var currentMetadata = primary.LimitBytes is not null
                ? ReadCapacityMetadata(primary.Path, cancellationToken)
                : null;
            string? failure = null;

            await _gate.WaitAsync(cancellationToken);
            try
            {
                var snapshot = _inventory?.SingleOrDefault(item => item.Usage.Id == primary.Id);
                // A rescan is wanted only for a limited primary whose snapshot is missing, at
                // least 10 seconds old, or built with a different limit.
                refreshNeeded = primary.LimitBytes is not null &&
                    (snapshot is null ||
                        DateTimeOffset.UtcNow - _scannedAt >= TimeSpan.FromSeconds(10) ||
                        snapshot.Usage.LimitBytes != primary.LimitBytes);
                var alreadyReserved = _reserved.GetValueOrDefault(primary.Id);
                // Other holders' reservations on the primary count against free space. For
                // example, with free 20 GB, floor 10 GB, already reserved 8 GB and a request of 3
                // GB, 21 GB exceeds 20 GB, so the request fails.
                if (free < checked(minimumFree + alreadyReserved + additionalBytes))
                {
                    failure = "主目录磁盘安全余量不足，搜索索引暂缓写入。";
                }
                else if (primary.LimitBytes is { } limit)
                {
                    // An unavailable, conservative or baseline-less snapshot cannot prove room
                    // under the limit, so the request is refused and a rescan is forced.
                    if (snapshot is null ||
                        !snapshot.Usage.IsAvailable ||
                        snapshot.IsConservative ||
                        snapshot.CapacityMetadataFiles is null)
                    {
                        refreshNeeded = true;
                        failure = "主目录容量尚未完成可靠统计，搜索索引等待后台统计后重试。";
                    }
                    else
                    {
                        // Sums only the positive per-file growth against the snapshot baseline,
                        // and a file absent from the baseline counts in full. For example,
                        // baseline {a:100, b:50} and current {a:130, b:40, c:20} give 30 + 0 + 20
                        // = 50; shrinking files never offset growth.
                        var metadataGrowth = currentMetadata!.Sum(file =>
                            Math.Max(0, file.Value
                                - snapshot.CapacityMetadataFiles!.GetValueOrDefault(file.Key)));
                        // Stored so that ReserveAsync and CanAcceptAsync also subtract the
                        // primary's current metadata growth.
                        _primaryMetadataGrowth = metadataGrowth;
                        // Projected usage is the scanned usage plus unscanned metadata growth,
                        // released-but-unscanned writes, live reservations and this request; the
                        // checked addition throws on overflow.
                        var projected = checked(snapshot.Usage.UsedBytes
                            + metadataGrowth
                            + _committed.GetValueOrDefault(primary.Id)
                            + alreadyReserved
                            + additionalBytes);
                        if (projected > limit)
                            failure = "主目录容量上限不足以容纳下一批搜索索引，索引暂缓写入。";
                    }
                }
                // Reserving under the same _gate hold as the check ensures that two concurrent
                // callers cannot both pass against the same headroom.
                if (failure is null && reserve)
                    _reserved[primary.Id] = checked(_reserved.GetValueOrDefault(primary.Id) + additionalBytes);
            }
            finally
            {
                _gate.Release();
            }

            // The rescan is started only after _gate is released; callers are not made to wait for
            // it.
            if (refreshNeeded)
            {
                try { StartScan(); }
                catch
                {
                    // StartScan throws once stopping begins; a reservation just taken is handed
                    // back so it is not stranded in _reserved.
                    if (failure is null && reserve)
                        ReleaseIndexCapacity(primary, additionalBytes);
                    throw;
                }
            }
            if (failure is not null)
                throw new InvalidOperationException(failure);

            // The lease captures the primary and the byte count so that disposal subtracts exactly
            // what this call added.
            return reserve
                ? new IndexCapacityLease(() => ReleaseIndexCapacity(primary, additionalBytes))
                : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // File-system errors from the disk or metadata reads are surfaced as the same
            // InvalidOperationException type as the capacity refusals.
            throw new InvalidOperationException(
                "无法核对主目录容量，搜索索引暂缓写入。",
                ex);
        }
    }

    /// <summary>
    /// Returns a search-index lease's bytes to the primary and replaces them with the actual
    /// metadata growth, so the space the index consumed stays counted until the next scan.
    /// </summary>
    private void ReleaseIndexCapacity(StorageLocation primary, long reservedBytes)
    {
        IReadOnlyDictionary<string, long>? currentMetadata = null;
        if (primary.LimitBytes is not null)
        {
            // Uses CancellationToken.None so that a release is never skipped by cancellation; an
            // I/O failure leaves currentMetadata null and selects the fallback below.
            try { currentMetadata = ReadCapacityMetadata(primary.Path, CancellationToken.None); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }

        _gate.Wait();
        try
        {
            var snapshot = _inventory?.SingleOrDefault(item => item.Usage.Id == primary.Id);
            // With fresh sizes and a baseline, the growth is recomputed exactly, in the same way
            // as in CheckSearchIndexCapacityAsync.
            if (currentMetadata is not null && snapshot?.CapacityMetadataFiles is { } baseline)
            {
                _primaryMetadataGrowth = currentMetadata.Sum(file =>
                    Math.Max(0, file.Value - baseline.GetValueOrDefault(file.Key)));
            }
            else if (primary.LimitBytes is not null)
            {
                // Without measurements, the released bytes are assumed to have been fully written,
                // so they stay counted against the limit until the next scan resets the growth.
                _primaryMetadataGrowth = checked(_primaryMetadataGrowth + reservedBytes);
            }

            // Clamped at zero so that a release after a reset cannot drive the counter negative.
            _reserved[primary.Id] = Math.Max(0,
                _reserved.GetValueOrDefault(primary.Id) - reservedBytes);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Disposable wrapper that runs its release action at most once.
    /// </summary>
    private sealed class IndexCapacityLease(Action release) : IDisposable
    {
        private Action? _release = release;

        public void Dispose()
        {
            // Exchange clears the action atomically, so repeated or concurrent Dispose calls
            // invoke it only once.
            Interlocked.Exchange(ref _release, null)?.Invoke();
        }
    }

    /// <summary>
    /// Collects the sizes of the files the limit check treats as databases and indexes: files
    /// directly under root, files directly under each GUID-named account folder, and everything
    /// beneath each account's search folder. This is the same set that Scan records as the
    /// primary's baseline. Reparse points are skipped, and unreadable entries throw instead of
    /// being ignored.
    /// </summary>
    private static IReadOnlyDictionary<string, long> ReadCapacityMetadata(
        string root,
        CancellationToken cancellationToken)
    {
        var result = new Dictionary<string, long>(OperatingSystem.IsWindows()
            ? StringComparer.OrdinalIgnoreCase
            : StringComparer.Ordinal);
        AddDatabaseFiles(root);

        var accounts = Path.Combine(root, "accounts");
        if (!Directory.Exists(accounts))
            return result;

        foreach (var accountDirectory in Directory.EnumerateDirectories(accounts, "*", new EnumerationOptions
            {
                IgnoreInaccessible = false,
                AttributesToSkip = FileAttributes.ReparsePoint
            }))
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Folders whose name is not a 32-hex-digit GUID ("N" format) are skipped, matching
            // AddFileUsage.
            if (!Guid.TryParseExact(Path.GetFileName(accountDirectory), "N", out _))
                continue;
            AddDatabaseFiles(accountDirectory);
            AddDatabaseFiles(Path.Combine(accountDirectory, "search"), recursive: true);
        }
        return result;

        void AddDatabaseFiles(string directory, bool recursive = false)
        {
            if (!Directory.Exists(directory)) return;
            var options = new EnumerationOptions
            {
                RecurseSubdirectories = recursive,
                IgnoreInaccessible = false,
                AttributesToSkip = FileAttributes.ReparsePoint
            };
            foreach (var path in Directory.EnumerateFiles(directory, "*", options))
            {
                cancellationToken.ThrowIfCancellationRequested();
                // A vanished file yields 0 and is recorded, but an unreadable length (-1) aborts
                // the whole read with an IOException.
                var length = ReadFileLength(path);
                if (length < 0)
                    throw new IOException("无法读取数据库或索引文件大小。");
                result[path] = length;
            }
        }
    }

    /// <summary>
    /// Replaces the location list. It validates the request, refuses to drop locations that still
    /// hold reservations, files or database references, requires new extension folders to be empty,
    /// marks them with an id file, saves the list and forgets the snapshot.
    /// </summary>
    public async Task<IReadOnlyList<StorageLocation>> ConfigureAsync(
        IReadOnlyList<StorageLocation> requested,
        CancellationToken cancellationToken = default)
    {
        // Held for the whole method, including the slow removal checks, so the configuration read
        // at the start stays current until the save.
        await _configurationGate.WaitAsync(cancellationToken);
        try
        {
            var current = await _store.GetStorageLocationsAsync(cancellationToken);
            var defaultAction = (await _store.GetStoragePolicyAsync(cancellationToken)).LimitAction;
            var normalized = ValidateLocations(requested, current, defaultAction);
            // Locations present now but absent from the validated request.
            var removedLocations = current
                .Where(x => normalized.All(next => next.Id != x.Id))
                .ToArray();
            // The reservation check and the marking happen under one _gate hold, so no reservation
            // can slip onto a removed location between the two.
            await _gate.WaitAsync(cancellationToken);
            try
            {
                if (removedLocations.Any(removed =>
                    _reserved.GetValueOrDefault(removed.Id) > 0))
                {
                    throw new InvalidOperationException("该目录仍有正在写入的数据，暂不能移除目录配置。");
                }
                foreach (var removed in removedLocations)
                    _removingLocations.Add(removed.Id);
            }
            finally
            {
                _gate.Release();
            }
            try
            {
                // A removed location counts as still in use if it holds any file other than the
                // marker, cannot be checked, or is named by a database row; any I/O error from the
                // walk propagates out of this method.
                foreach (var removed in removedLocations)
                {
                    bool referenced;
                    if (StoragePaths.IsAvailable(removed))
                    {
                        referenced = Directory.EnumerateFiles(removed.Path, "*", new EnumerationOptions
                        {
                            RecurseSubdirectories = true,
                            AttributesToSkip = FileAttributes.ReparsePoint
                        }).Any(x => Path.GetFileName(x) != ".tg-archive-storage");
                    }
                    else
                    {
                        // An offline location cannot be inspected, so it is treated as still
                        // holding data.
                        referenced = true;
                    }
                    // Database references are only queried when the folder itself is empty.
                    if (!referenced)
                        referenced = await HasStoredReferencesAsync(removed.Id, cancellationToken);
                    if (referenced)
                    {
                        throw new InvalidOperationException(
                            "该目录仍有本地数据、正在写入或暂时离线。请先停止写入并保留目录配置；不会自动删除其中的文件。");
                    }
                }
                // Every new extension folder is checked before any is created, so a rejected
                // request leaves nothing behind on disk.
                foreach (var location in normalized.Where(x => !x.IsPrimary && current.All(old => old.Id != x.Id)))
                {
                    if (Directory.Exists(location.Path) &&
                        Directory.EnumerateFileSystemEntries(location.Path).Any())
                    {
                        throw new InvalidOperationException("请为扩展存储选择一个空的专用文件夹：" + location.Path);
                    }
                }

                // Each new extension folder receives a marker file containing its id; scans and
                // the removal check ignore that file.
                foreach (var location in normalized.Where(x => !x.IsPrimary && current.All(old => old.Id != x.Id)))
                {
                    Directory.CreateDirectory(location.Path);
                    await File.WriteAllTextAsync(Path.Combine(location.Path, ".tg-archive-storage"), location.Id, cancellationToken);
                }
                // The list is saved before the snapshot is dropped, so the following scan reads
                // the new locations from the store.
                await _store.SaveStorageLocationsAsync(normalized, cancellationToken);
                await ForgetInventoryAsync(clearCapacityRequest: true);
            }
            finally
            {
                // Runs even on failure and ignores cancellation so that removal marks are always
                // cleared and the locations do not stay excluded.
                await _gate.WaitAsync(CancellationToken.None);
                try
                {
                    foreach (var removed in removedLocations)
                        _removingLocations.Remove(removed.Id);
                }
                finally
                {
                    _gate.Release();
                }
            }
            return normalized;
        }
        finally
        {
            _configurationGate.Release();
        }
    }

    /// <summary>
    /// Drops the inventory after the locations changed (ConfigureAsync) or a location moved
    /// (StorageDirectoryMigration), so the next scan measures the new folders.
    /// </summary>
    public async Task ForgetInventoryAsync(bool clearCapacityRequest = false)
    {
        await _gate.WaitAsync(CancellationToken.None);
        try
        {
            // Bumping the version makes any scan already in progress discard its results rather
            // than publish numbers for the old layout.
            _inventory = null;
            _configurationVersion++;
            // Directories that failed under the previous configuration
            // are retried against the new one without waiting out the
            // failure cooldown.
            _writeFailures.Clear();
            // Only configuration changes clear the outstanding space request; a forget after a
            // migration keeps it.
            if (clearCapacityRequest) Interlocked.Exchange(ref _requiredBytes, 0);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Returns normalized copies of the requested locations with ids assigned, paths canonicalized
    /// and limit actions filled in; any rule violation throws ArgumentException before anything is
    /// saved.
    /// </summary>
    private IReadOnlyList<StorageLocation> ValidateLocations(IReadOnlyList<StorageLocation> requested,
        IReadOnlyList<StorageLocation> current, StorageLimitAction defaultAction)
    {
        if (requested.Count == 0 || requested.Count(x => x.IsPrimary) != 1)
            throw new ArgumentException("必须保留且只能有一个主数据目录。");
        if (!requested.Any(x => x.Enabled))
            throw new ArgumentException("至少保留一个允许写入的存储目录。");

        var result = new List<StorageLocation>();
        foreach (var requestedLocation in requested)
        {
            // A null limit means unlimited and passes; zero or negative limits are rejected.
            if (requestedLocation.LimitBytes is <= 0)
                throw new ArgumentException("目录容量上限必须大于 0，或不设置上限。");
            if (requestedLocation.LimitAction is { } policy && !Enum.IsDefined(policy))
                throw new ArgumentException("目录空间处理策略无效。");
            if (string.IsNullOrWhiteSpace(requestedLocation.Path) || !Path.IsPathFullyQualified(requestedLocation.Path))
                throw new ArgumentException("请输入完整的本地目录路径。");

            // Canonical form without a trailing separator, so equality and containment tests
            // compare like with like.
            var path = Path.GetFullPath(requestedLocation.Path.Trim())
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            // On Windows, paths starting with two backslashes are network shares and are refused.
            if (OperatingSystem.IsWindows() && path.StartsWith("\\\\", StringComparison.Ordinal))
                throw new ArgumentException("扩展存储目前支持本地磁盘目录，请不要填写网络共享路径。");
            // A bare drive root is refused. For example, "D:\" becomes "D:", and its root "D:\"
            // trims to "D:", which is equal; on Unix, "/" trims to "" on both sides.
            var root = Path.GetPathRoot(path)?.TrimEnd(
                Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            if (string.Equals(path, root, StoragePaths.Comparison))
                throw new ArgumentException("请选择专用文件夹，不能直接使用磁盘根目录。");

            // A blank id gets a new GUID in "N" form.
            var id = string.IsNullOrWhiteSpace(requestedLocation.Id)
                ? Guid.NewGuid().ToString("N")
                : requestedLocation.Id;
            // Apart from the primary id, ids must be "N"-format GUIDs, which contain only hex
            // digits; HasReferenceAsync's LIKE prefix depends on this.
            if (id != StoragePaths.PrimaryId && !Guid.TryParseExact(id, "N", out _))
                throw new ArgumentException("存储目录标识无效。");
            // The primary's path must equal the current data root; moving it goes through the
            // separate migration.
            if (requestedLocation.IsPrimary && !string.Equals(path, Path.GetFullPath(_paths.DataRoot).TrimEnd(Path.DirectorySeparatorChar), StoragePaths.Comparison))
                throw new ArgumentException("请在「存储空间」点击「迁移主数据目录」修改位置。");

            // Changing a directory's filesystem identity would silently retarget
            // every stored relative path. Require a real migration instead.
            var previous = current.FirstOrDefault(x => x.Id == id);
            if (previous is not null &&
                !string.Equals(path, previous.Path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), StoragePaths.Comparison))
            {
                throw new ArgumentException("已有存储目录的路径不能直接更改，以免已有媒体失去访问入口。");
            }

            // Walks from the path up to its root, rejecting any existing ancestor that is a
            // symbolic link or junction; ancestors that do not exist yet are skipped.
            for (var ancestor = path; !string.IsNullOrWhiteSpace(ancestor); ancestor = Path.GetDirectoryName(ancestor))
            {
                if (Directory.Exists(ancestor) && (File.GetAttributes(ancestor) & FileAttributes.ReparsePoint) != 0)
                    throw new ArgumentException("存储目录及其上级不能是符号链接或目录联接。");
            }
            // Each entry is compared in both directions against all earlier ones, so every pair is
            // checked for duplicate ids, equal paths and nesting.
            foreach (var existing in result)
            {
                if (existing.Id == id || IsSameOrInside(path, existing.Path) || IsSameOrInside(existing.Path, path))
                    throw new ArgumentException("存储目录不能重复或互相包含。");
            }
            // Limit action fallback order: the requested action, then the stored action for the
            // same id, then the policy default.
            result.Add(requestedLocation with
            {
                Id = id,
                Path = path,
                LimitAction = requestedLocation.LimitAction
                    ?? current.FirstOrDefault(x => x.Id == id)?.LimitAction
                    ?? defaultAction
            });
        }
        return result;
    }

    /// <summary>
    /// The separator is appended so that "D:\data2" is not considered inside "D:\data", while
    /// "D:\data\x" is.
    /// </summary>
    private static bool IsSameOrInside(string path, string parent) =>
        string.Equals(path, parent, StoragePaths.Comparison) ||
        path.StartsWith(parent + Path.DirectorySeparatorChar, StoragePaths.Comparison);

    /// <summary>
    /// True when any account's media table or the host's favorites table has a relative path
    /// starting with this location's volume prefix; stops at the first hit.
    /// </summary>
    private async Task<bool> HasStoredReferencesAsync(string id, CancellationToken cancellationToken)
    {
        // The trailing "%" makes the LIKE match any path beneath the encoded location.
        var prefix = StoragePaths.VolumePrefix + id + "/%";
        foreach (var account in await _store.GetAccountsAsync(cancellationToken))
        {
            if (await HasReferenceAsync(_paths.AccountDatabasePath(account.Id), "media",
                "local_relative_path", prefix, cancellationToken))
            {
                return true;
            }
        }
        return await HasReferenceAsync(_paths.HostDatabasePath, "local_favorite_blobs",
            "relative_path", prefix, cancellationToken);
    }

    /// <summary>
    /// Returns false when the database file or the table does not exist; otherwise asks SQLite
    /// whether any row's column matches the parameterized prefix.
    /// </summary>
    private static async Task<bool> HasReferenceAsync(string database, string table,
        string column, string prefix, CancellationToken cancellationToken)
    {
        if (!File.Exists(database)) return false;
        await using var connection = new Microsoft.Data.Sqlite.SqliteConnection(SqliteHelpers.CreateConnectionString(database));
        await SqliteHelpers.ConfigureAsync(connection, cancellationToken);
        await using var command = connection.CreateCommand();
        command.CommandText = "SELECT count(*) FROM sqlite_master WHERE type='table' AND name=$table";
        command.Parameters.AddWithValue("$table", table);
        // The table check goes first, so a database created before that table existed answers
        // false instead of failing.
        if (System.Convert.ToInt64(await command.ExecuteScalarAsync(cancellationToken)) == 0) return false;
        command.Parameters.Clear();
        // The storage ID deliberately contains no SQLite LIKE wildcards.
        command.CommandText = $"SELECT EXISTS(SELECT 1 FROM {table} WHERE {column} LIKE $prefix)";
        command.Parameters.AddWithValue("$prefix", prefix);
        return System.Convert.ToInt64(await command.ExecuteScalarAsync(cancellationToken)) is not 0;
    }

    /// <summary>
    /// Returns the cached snapshot when a refresh is not forced, the snapshot is under 10 seconds
    /// old and it still matches the configured locations; otherwise it joins or starts a scan.
    /// Either way, the write-failure overlay is applied.
    /// </summary>
    public async Task<IReadOnlyList<StorageDirectoryInventory>> GetInventoriesAsync(bool refresh = false,
        CancellationToken cancellationToken = default)
    {
        Task<IReadOnlyList<StorageDirectoryInventory>> scan;
        await _gate.WaitAsync(cancellationToken);
        try
        {
            if (!refresh && _inventory is not null &&
                DateTimeOffset.UtcNow - _scannedAt < TimeSpan.FromSeconds(10) &&
                MatchesLocations(_inventory, _paths.StorageLocations))
            {
                return WithWriteFailures(_inventory);
            }
            // StartScan takes only _scanGate, so calling it while holding _gate is fine; the scan
            // itself waits for _gate until this method releases it.
            scan = StartScan();
        }
        finally
        {
            _gate.Release();
        }
        // Awaited outside _gate; cancelling the wait abandons only this caller's wait, not the
        // shared scan.
        return await scan.WaitAsync(cancellationToken);
    }

    /// <summary>
    /// A scan that was already running may have read files before the caller's change, so that scan
    /// is allowed to finish and then a fresh one is forced.
    /// </summary>
    internal async Task<IReadOnlyList<StorageDirectoryInventory>> GetInventoriesAfterMutationAsync(
        CancellationToken cancellationToken)
    {
        Task<IReadOnlyList<StorageDirectoryInventory>>? activeScan;
        // Only an unfinished scan is worth waiting for; a completed one is simply replaced.
        lock (_scanGate)
            activeScan = _activeScan is { IsCompleted: false } ? _activeScan : null;
        if (activeScan is not null)
        {
            try
            {
                await activeScan.WaitAsync(cancellationToken);
            }
            catch (Exception) when (!cancellationToken.IsCancellationRequested)
            {
                // A failed scan is replaced by the refresh below.
            }
        }
        return await GetInventoriesAsync(refresh: true, cancellationToken);
    }

    /// <summary>
    /// The comparison is order-sensitive and count-sensitive, so reordering, adding or removing a
    /// location forces a rescan.
    /// </summary>
    private static bool MatchesLocations(IReadOnlyList<StorageDirectoryInventory> inventory,
        IReadOnlyList<StorageLocation> locations) =>
        inventory.Select(x => (x.Usage.Id, x.Usage.Path, x.Usage.LimitBytes, x.Usage.Enabled,
                LimitAction: (StorageLimitAction?)x.Usage.LimitAction))
            // A location without its own action takes the policy's, which the scan has already
            // filled into the usage.
            .SequenceEqual(locations.Select(x => (x.Id, x.Path, x.LimitBytes, x.Enabled,
                x.LimitAction ?? inventory.FirstOrDefault(item => item.Usage.Id == x.Id)?.Usage.LimitAction)));

    /// <summary>
    /// Copies the items whose write cooldown is still running with CanWrite false and a retry
    /// status; the stored snapshot itself is left unchanged.
    /// </summary>
    private IReadOnlyList<StorageDirectoryInventory> WithWriteFailures(
        IReadOnlyList<StorageDirectoryInventory> inventory) =>
        [.. inventory.Select(item =>
        {
            // No entry, or an expiry already in the past, returns the item as it is.
            if (!_writeFailures.TryGetValue(item.Usage.Id, out var failedAt) ||
                failedAt <= DateTimeOffset.UtcNow) return item;
            return item with
            {
                Usage = item.Usage with
                {
                    CanWrite = false,
                    Status = "目录写入失败，已自动切换其他目录，稍后重试"
                }
            };
        })];

    /// <summary>
    /// Starts a scan only when none is running; otherwise returns the running task so that all
    /// callers share it.
    /// </summary>
    private Task<IReadOnlyList<StorageDirectoryInventory>> StartScan()
    {
        lock (_scanGate)
        {
            // Throws while stopping, so that no scan starts after StopAsync has read _activeScan.
            if (_scanStopRequested)
                throw new OperationCanceledException("容量扫描服务正在停止。");
            _scanStopping.Token.ThrowIfCancellationRequested();
            if (_activeScan is null or { IsCompleted: true })
            {
                _activeScan = Task.Run(ScanAndPublishAsync);
                // The continuation reads the exception of a faulted scan that no caller awaits, so
                // it is observed rather than reported as unobserved.
                _ = _activeScan.ContinueWith(task => task.Exception,
                    CancellationToken.None,
                    TaskContinuationOptions.OnlyOnFaulted,
                    TaskScheduler.Default);
            }
            return _activeScan;
        }
    }

    /// <summary>
    /// Waits only when there is no snapshot, or when the snapshot was built for different
    /// locations; a matching but stale snapshot triggers a background refresh and the caller
    /// proceeds with the older numbers.
    /// </summary>
    private async Task EnsureCapacitySnapshotAsync(CancellationToken cancellationToken)
    {
        Task<IReadOnlyList<StorageDirectoryInventory>>? firstScan = null;
        await _gate.WaitAsync(cancellationToken);
        try
        {
            // Starting the scan under _gate means that no reconfiguration can slip between the
            // check and the start.
            if (_inventory is null || !MatchesLocations(_inventory, _paths.StorageLocations))
                firstScan = StartScan();
            else if (DateTimeOffset.UtcNow - _scannedAt >= TimeSpan.FromSeconds(10))
                _ = StartScan();
        }
        finally
        {
            _gate.Release();
        }
        if (firstScan is not null)
            await firstScan.WaitAsync(cancellationToken);
    }

    /// <summary>
    /// Up to 4 attempts, each reading the configuration and walking every location, then up to 8
    /// reconciliation rounds against the tracked files. A configuration change abandons the attempt
    /// and a write change repeats the round. If no round publishes, an IOException is thrown and
    /// the previous snapshot stays.
    /// </summary>
    private async Task<IReadOnlyList<StorageDirectoryInventory>> ScanAndPublishAsync()
    {
        var stoppingToken = _scanStopping.Token;
        // Retry transient races; never publish a partial snapshot.
        for (var attempt = 0; attempt < 4; attempt++)
        {
            stoppingToken.ThrowIfCancellationRequested();

            var locations = await _store.GetStorageLocationsAsync(stoppingToken);
            var policy = await _store.GetStoragePolicyAsync(stoppingToken);
            await _gate.WaitAsync(stoppingToken);
            long configurationVersion;
            IReadOnlyList<StorageDirectoryInventory>? previous;
            try
            {
                // The version and previous snapshot are captured together so that a later
                // comparison detects a forget that happened during the walk.
                configurationVersion = _configurationVersion;
                previous = _inventory;
            }
            finally
            {
                _gate.Release();
            }
            // Records, for tracked files only, the size the walk saw, using the same path comparer
            // as _trackedFiles.
            var observed = new Dictionary<string, long>(_trackedFiles.Comparer);
            // The walk runs without _gate, so writers keep reserving while it proceeds.
            var scanned = locations.Select(location => Scan(location, policy, observed)).ToArray();

            for (var reconciliation = 0; reconciliation < 8; reconciliation++)
            {
                TrackedStorageFile[] tracked;
                long writeVersion;
                await _gate.WaitAsync(stoppingToken);
                try
                {
                    // The tracked set and its version are copied under one hold, so a later
                    // matching version proves the set did not change during the length reads.
                    tracked = [.. _trackedFiles.Values];
                    writeVersion = _writeVersion;
                }
                finally
                {
                    _gate.Release();
                }

                // Read success, absence and I/O failure must remain distinct.
                // Only a successful length proves absence.
                var actual = tracked.ToDictionary(file => file.Path,
                    file => ReadFileLength(file.Path), _trackedFiles.Comparer);

                await _gate.WaitAsync(stoppingToken);
                try
                {
                    // The configuration changed during the walk, so the whole attempt is
                    // restarted.
                    if (_configurationVersion != configurationVersion)
                        break;
                    // The live location list no longer equals the list that was walked, so the
                    // attempt is restarted.
                    if (!locations.SequenceEqual(_paths.StorageLocations))
                        break;
                    // A reservation changed tracking while lengths were being read, so only the
                    // reconciliation round is repeated with fresh lengths.
                    if (_writeVersion != writeVersion)
                        continue;

                    var reconciled = scanned.Select(scan =>
                    {
                        var old = previous?.FirstOrDefault(old => old.Usage.Id == scan.Usage.Id);
                        // An unavailable location keeps its previous usage, categories and account
                        // totals with a note in its status; one with no previous snapshot keeps
                        // the walk's partial numbers. Both are marked conservative.
                        if (!scan.Usage.IsAvailable)
                        {
                            return old is null
                                ? scan with { IsConservative = true }
                                : scan with
                                {
                                    Usage = scan.Usage with
                                    {
                                        UsedBytes = old.Usage.UsedBytes,
                                        Status = scan.Usage.Status + "；占用为上次统计"
                                    },
                                    Categories = old.Categories,
                                    AccountBytes = old.AccountBytes,
                                    IsConservative = true
                                };
                        }

                        var files = tracked
                            .Where(file => file.LocationId == scan.Usage.Id)
                            .ToArray();
                        // Failed files remain tracked and keep the inventory conservative.
                        var inventory = ReconcileInventory(scan, files, observed, actual);
                        // Files whose current length was read, and were either new at registration
                        // or seen by the walk, now count in the snapshot, so their extra bytes
                        // return to zero; files without active reservations stop being tracked.
                        foreach (var file in files)
                        {
                            if (actual[file.Path] < 0)
                                continue;
                            // A file that existed before registration but was missed by the walk
                            // cannot be attributed correctly yet, so its bookkeeping is left for
                            // the next scan.
                            if (file.ExistedOnRegistration && !observed.ContainsKey(file.Path))
                                continue;
                            file.IncludedBytes = Math.Max(0, actual[file.Path]);
                            file.AdditionalBytes = 0;
                            if (file.ActiveReservations == 0)
                                _trackedFiles.TryRemove(file.Path, out _);
                        }
                        return inventory;
                    }).ToArray();

                    // Rebuilt only from the files still tracked; the files just folded into the
                    // snapshot contribute zero, so only skipped files and files on unavailable
                    // locations remain committed.
                    _committed.Clear();
                    foreach (var file in _trackedFiles.Values)
                        _committed[file.LocationId] =
                            _committed.GetValueOrDefault(file.LocationId) + file.AdditionalBytes;
                    _inventory = reconciled;
                    // The new snapshot's baseline already includes any metadata growth, so the
                    // counter starts over.
                    _primaryMetadataGrowth = 0;
                    _scannedAt = DateTimeOffset.UtcNow;
                    return WithWriteFailures(reconciled);
                }
                finally
                {
                    _gate.Release();
                }
            }
        }
        throw new IOException("存储目录或写入状态持续变化，本次统计未覆盖上次成功快照，请稍后重试。");
    }

    /// <summary>
    /// Distinguishes three outcomes: the length of an existing file, 0 for a missing file or
    /// folder, and -1 when the length cannot be read.
    /// </summary>
    private static long ReadFileLength(string path)
    {
        try
        {
            var file = new FileInfo(path);
            return file.Exists ? file.Length : 0;
        }
        catch (FileNotFoundException)
        {
            return 0;
        }
        catch (DirectoryNotFoundException)
        {
            return 0;
        }
        catch (IOException)
        {
            return -1;
        }
        catch (UnauthorizedAccessException)
        {
            return -1;
        }
    }

    /// <summary>
    /// Corrects one location's walk totals with the current lengths of its tracked files, so that
    /// bytes written during or after the walk are counted once. For example, a file seen at 40 MB
    /// and now 100 MB adds 60 MB with no count change. A file not seen and now 10 MB adds 10 MB and
    /// one item. A file seen at 5 MB and now gone removes 5 MB and one item.
    /// </summary>
    private static StorageDirectoryInventory ReconcileInventory(StorageDirectoryInventory scan,
        IReadOnlyList<TrackedStorageFile> tracked,
        IReadOnlyDictionary<string, long> observed,
        IReadOnlyDictionary<string, long> actual)
    {
        var categories = scan.Categories.ToDictionary(x => x.Key, x => x.Value, StringComparer.Ordinal);
        var accounts = scan.AccountBytes.ToDictionary(x => x.Key, x => x.Value);
        var used = scan.Usage.UsedBytes;
        var conservative = false;

        foreach (var file in tracked)
        {
            var latest = actual[file.Path];
            var missingAfterRegistration = file.ExistedOnRegistration
                && !observed.TryGetValue(file.Path, out _);
            // The result is marked conservative if any file's length was unreadable, a file that
            // existed at registration was missed by the walk, or a reservation is still writing.
            conservative |= latest < 0 || missingAfterRegistration || file.ActiveReservations > 0;
            if (latest < 0)
                continue;

            // A file the walk did not see counts as previous size 0.
            var previous = observed.GetValueOrDefault(file.Path);
            var difference = latest - previous;
            used += difference;
            AddFileUsage(scan.Usage.Path, file.Path,
                difference, (latest > 0 ? 1 : 0) - (previous > 0 ? 1 : 0), categories, accounts);
        }

        // Used bytes are clamped at zero, since negative differences can exceed the walk's total.
        return scan with
        {
            Usage = scan.Usage with { UsedBytes = Math.Max(0, used) },
            Categories = categories,
            AccountBytes = accounts,
            IsConservative = conservative
        };
    }

    /// <summary>
    /// Walks one location, summing file sizes by category and account, and reads its drive space;
    /// it derives availability, writability and a status. For the primary, it also records the
    /// metadata baseline.
    /// </summary>
    private StorageDirectoryInventory Scan(StorageLocation location, StoragePolicy policy,
        Dictionary<string, long> observed)
    {
        BeforeScanDirectory?.Invoke(location.Path);
        var categories = new Dictionary<string, StorageCategoryUsage>(StringComparer.Ordinal);
        // Only the primary gets the baseline of database and index sizes that the search-index
        // limit check compares against.
        var scannedFiles = location.IsPrimary
            ? new Dictionary<string, long>(_trackedFiles.Comparer)
            : null;
        var accounts = new Dictionary<Guid, long>();
        long includedBytes = 0;
        long free = 0, total = 0;
        // Falls back to the path's root, or the path itself, when the drive cannot be read.
        var driveName = Path.GetPathRoot(location.Path) ?? location.Path;
        var available = StoragePaths.IsAvailable(location);
        var status = "目录可用";

        if (available)
        {
            try
            {
                var drive = ReadDiskSpace(location.Path);
                driveName = drive.DriveName;
                free = drive.FreeBytes;
                total = drive.DriveSize;
                var options = new EnumerationOptions
                {
                    RecurseSubdirectories = true,
                    IgnoreInaccessible = false,
                    AttributesToSkip = FileAttributes.ReparsePoint
                };
                foreach (var file in Directory.EnumerateFiles(location.Path, "*", options))
                {
                    _scanStopping.Token.ThrowIfCancellationRequested();
                    if (Path.GetFileName(file) == ".tg-archive-storage")
                        continue;
                    // Another thread can remove a file between enumeration and
                    // the size read. Do not let that race fail the whole drive.
                    long size;
                    try
                    {
                        // Only a file that vanished after enumeration is skipped; any other I/O
                        // error aborts the whole location through the outer catches.
                        size = new FileInfo(file).Length;
                    }
                    catch (FileNotFoundException)
                    {
                        continue;
                    }
                    catch (DirectoryNotFoundException)
                    {
                        continue;
                    }
                    includedBytes += size;
                    // Walk sizes are kept only for tracked files, which is all that reconciliation
                    // needs.
                    if (_trackedFiles.ContainsKey(file))
                        observed[file] = size;
                    // AddFileUsage returns true for database and index files, which become the
                    // primary's baseline.
                    if (AddFileUsage(location.Path, file, size, 1, categories, accounts))
                        scannedFiles?.Add(file, size);
                    AfterScanFile?.Invoke(file);
                }
            }
            catch (IOException)
            {
                // A failed walk marks the location unavailable with whatever partial totals it had
                // reached; publication later substitutes the previous numbers and marks it
                // conservative.
                available = false;
                status = "目录暂时不可用，将自动使用其他目录";
            }
            catch (UnauthorizedAccessException)
            {
                available = false;
                status = "目录无读写权限，将自动使用其他目录";
            }
        }
        else
        {
            status = "磁盘离线或目录归属校验失败；已有媒体记录保留";
        }

        // When the drive was not read, total is 0, so the floor is just MinimumFreeBytes; such a
        // location is unavailable anyway.
        var reserveFloor = Math.Max(policy.MinimumFreeBytes,
            (long)(total * policy.MinimumFreeRatio));
        // Writable only when the location is available and enabled, has free space at or above the
        // floor, and is strictly below any limit.
        var canWrite = available && location.Enabled && free >= reserveFloor &&
            (location.LimitBytes is not { } limit || includedBytes < limit);
        // The status reports the first reason that applies: disabled, then low disk space, then
        // limit reached.
        if (available)
        {
            if (!location.Enabled)
                status = "已停止写入，已有媒体仍可查看";
            else if (free < reserveFloor)
                status = "磁盘可用空间不足，已跳过此目录";
            else if (location.LimitBytes is { } capacity &&
                includedBytes >= capacity)
            {
                status = "已达到目录上限，自动切换其他目录";
            }
        }

        // The limit action falls back to the policy here, which MatchesLocations relies on for
        // locations without their own action.
        return new StorageDirectoryInventory(new StorageLocationUsage(location.Id, location.Path,
            location.LimitBytes, location.Enabled, location.IsPrimary,
            includedBytes, free, total, driveName, available, canWrite,
            status, location.LimitAction ?? policy.LimitAction, false), categories, accounts, false,
            scannedFiles);
    }

    /// <summary>
    /// Adds bytes and count to a category, and to the account when the path sits under a GUID-named
    /// accounts folder. It returns true for database and index files. For example,
    /// "accounts/&lt;guid&gt;/media/x.jpg" goes to the media category and returns false;
    /// "accounts/&lt;guid&gt;/db" and a root-level file return true.
    /// </summary>
    private static bool AddFileUsage(string root, string file, long bytes, long count,
        Dictionary<string, StorageCategoryUsage> categories, Dictionary<Guid, long> accounts)
    {
        // The path is made relative to the location and split on forward slashes on every
        // platform.
        var parts = Path.GetRelativePath(root, file).Replace('\\', '/').Split('/');
        var category = "数据库与索引";
        if (parts[0] == "local-favorites") category = "本地收藏库";
        else if (parts.Length >= 3 && parts[0] == "accounts")
        {
            if (Guid.TryParseExact(parts[1], "N", out var accountId))
                accounts[accountId] = Math.Max(0, accounts.GetValueOrDefault(accountId) + bytes);
            // Subfolder categories need at least four parts, meaning a file inside a named
            // subfolder of the account; files directly in the account folder keep the default
            // category.
            if (parts.Length >= 4)
                category = parts[2] switch
                {
                    "media" => "聊天归档媒体（非收藏）",
                    "ephemeral" => "临时与自毁媒体",
                    "tdlib" when parts[3].Equals("files", StringComparison.OrdinalIgnoreCase) => "TDLib 下载缓存",
                    "tdlib" => "TDLib 账号数据",
                    _ => category
                };
        }

        var existing = categories.GetValueOrDefault(category);
        categories[category] = new StorageCategoryUsage(category,
            Math.Max(0, (existing?.Bytes ?? 0) + bytes),
            Math.Max(0, (existing?.ItemCount ?? 0) + count));
        // Metadata is a root-level file, a file directly in an account folder, or anything under
        // that account's search folder; this matches ReadCapacityMetadata.
        return parts.Length == 1 ||
            (parts.Length >= 3 && parts[0] == "accounts" &&
                Guid.TryParseExact(parts[1], "N", out _) &&
                (parts.Length == 3 || parts[2] == "search"));
    }

    /// <summary>
    /// Picks a location for a file of the given size and holds its bytes in _reserved. It reuses an
    /// identical-length file already present, keeps space on the primary's drive when that is
    /// tight, and enforces limits and the drive floor. The capacity-error exceptions distinguish a
    /// file too large for every limit from a pool that is only full right now.
    /// </summary>
    public async Task<StorageReservation> ReserveAsync(StorageFileKind kind, Guid accountId,
        string relative, long size, string? excludedLocationId = null,
        CancellationToken cancellationToken = default, string? excludedDriveName = null)
    {
        if (size < 0)
            throw new ArgumentOutOfRangeException(nameof(size));
        // The relative path must not be rooted and must not contain empty, ".", ".." or colon
        // segments; for example, "a//b" and "../x" are rejected before any disk access.
        if (string.IsNullOrWhiteSpace(relative) || Path.IsPathRooted(relative) ||
            relative.Replace('\\', '/').Split('/').Any(part => part is "" or "." or ".." || part.Contains(':')))
        {
            throw new IOException("媒体目标路径越界。");
        }

        // Called before taking _gate, since it may wait for a full scan.
        await EnsureCapacitySnapshotAsync(cancellationToken);
        var policy = await _store.GetStoragePolicyAsync(cancellationToken);
        await _gate.WaitAsync(cancellationToken);
        try
        {
            // Null here means the configuration was forgotten between the snapshot wait and taking
            // _gate.
            var inventory = _inventory ?? throw new StoragePoolFullException("存储配置已改变，正在重新统计容量，请稍后重试。");
            // Candidates exclude the location the caller names, locations being removed, and, when
            // given, every location on the excluded drive.
            var locations = _paths.StorageLocations
                .Where(x => x.Id != excludedLocationId &&
                    !_removingLocations.Contains(x.Id) &&
                    (excludedDriveName is null ||
                        !string.Equals(inventory.FirstOrDefault(item => item.Usage.Id == x.Id)?.Usage.DriveName,
                            excludedDriveName, StoragePaths.Comparison)))
                .ToArray();
            // A file of the same length already at the target path on a usable location is
            // returned as an existing reservation with 0 bytes held; this is checked even on
            // disabled locations, and StoreOnceAsync verifies its hash.
            foreach (var location in locations.Where(x =>
                _writeFailures.GetValueOrDefault(x.Id) <= DateTimeOffset.UtcNow && StoragePaths.IsAvailable(x)))
            {
                var existingPath = StoragePaths.Resolve(_paths, kind, accountId,
                    StoragePaths.Encode(location.Id, relative));
                if (existingPath is not null && File.Exists(existingPath) && new FileInfo(existingPath).Length == size)
                    return new StorageReservation(this, location, kind, accountId, relative, existingPath, 0, true);
            }
            // Keep some room on the drive that receives full-size files after a
            // secondary drive fails; otherwise its next write also fails and
            // cascades through every remaining candidate.
            var primaryDrive = inventory.FirstOrDefault(x => x.Usage.IsPrimary)?.Usage;
            // Reservations of every location sharing the primary's drive compete for the same free
            // space.
            var primaryCommitted = primaryDrive is null ? 0 : inventory
                .Where(x => string.Equals(x.Usage.DriveName, primaryDrive.DriveName,
                    StoragePaths.Comparison))
                .Sum(x => _reserved.GetValueOrDefault(x.Usage.Id));
            // Protection applies when this file plus those reservations would leave the primary's
            // drive below PrimaryFreeSpaceTarget.
            var protectPrimary = primaryDrive is not null &&
                CurrentDiskFreeBytes(primaryDrive) - size - primaryCommitted <
                    PrimaryFreeSpaceTarget(policy, primaryDrive.DriveSizeBytes);
            // OrderBy is stable: under protection, locations on the primary's drive move to the
            // end; otherwise the configured order is kept.
            foreach (var location in locations.Where(x => x.Enabled && _writeFailures.GetValueOrDefault(x.Id) <= DateTimeOffset.UtcNow)
                         .OrderBy(location => protectPrimary &&
                             string.Equals(inventory.FirstOrDefault(usage => usage.Usage.Id == location.Id)
                                 ?.Usage.DriveName, primaryDrive!.DriveName, StoragePaths.Comparison) ? 1 : 0))
            {
                var usage = inventory.FirstOrDefault(x => x.Usage.Id == location.Id)?.Usage;
                if (usage is null || !usage.IsAvailable || !StoragePaths.IsAvailable(location))
                    continue;
                // Usage counted against the limit: scanned bytes, live reservations,
                // released-but-unscanned writes, and on the primary the metadata growth since the
                // scan.
                var committed = usage.UsedBytes
                    + _reserved.GetValueOrDefault(location.Id)
                    + _committed.GetValueOrDefault(location.Id)
                    + (location.IsPrimary ? _primaryMetadataGrowth : 0);
                // For example, with a 100 GB limit, 95 GB counted and a 6 GB file, 95 exceeds 100
                // − 6 = 94, so the location is skipped.
                if (location.LimitBytes is { } capacity &&
                    (size > capacity || committed > capacity - size))
                {
                    continue;
                }
                // All reservations on the same drive are summed because those locations draw on
                // the same free space.
                var driveReserved = inventory
                    .Where(x => string.Equals(x.Usage.DriveName, usage.DriveName, StoragePaths.Comparison))
                    .Sum(x => _reserved.GetValueOrDefault(x.Usage.Id));
                var reserveFloor = Math.Max(policy.MinimumFreeBytes,
                    (long)(usage.DriveSizeBytes * policy.MinimumFreeRatio));
                // Free space is read live, not from the snapshot; for example, 30 GB free with a
                // 20 GB floor and 8 GB reserved leaves 2 GB, which rejects a 3 GB file.
                if (size > CurrentDiskFreeBytes(usage) - reserveFloor - driveReserved)
                    continue;

                var path = StoragePaths.Resolve(_paths, kind, accountId,
                    StoragePaths.Encode(location.Id, relative));
                if (path is null)
                    continue;
                try
                {
                    // A folder that cannot be created only skips this location; unlike a failed
                    // write, it does not start a cooldown.
                    Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                }
                catch (IOException) { continue; }
                catch (UnauthorizedAccessException) { continue; }

                _reserved[location.Id] = _reserved.GetValueOrDefault(location.Id) + size;
                // A successful reservation at least as large as the outstanding request means that
                // request can now be met.
                if (size >= RequiredBytes)
                    Interlocked.Exchange(ref _requiredBytes, 0);
                var reservation = new StorageReservation(this, location, kind, accountId, relative, path, size, false);
                // _gate is already held here, so the lock-free variant is used.
                TrackPathUnsafe(reservation, path);
                return reservation;
            }
            // When no enabled candidate's limit is at least the file size, more free space alone
            // cannot help, so a distinct exception is thrown.
            if (!locations.Any(x => x.Enabled && (x.LimitBytes is null || x.LimitBytes >= size)))
                throw new StorageFileTooLargeException("该文件大于所有可写存储目录的容量上限，请增加目录或调高某个目录的上限。");
            // Only unrestricted requests record the needed size; keeps the larger value, with a
            // minimum of 1 so that an empty file still registers a need.
            if (excludedLocationId is null)
                Interlocked.Exchange(ref _requiredBytes, Math.Max(RequiredBytes, Math.Max(1, size)));
            throw new StoragePoolFullException("没有存储目录能容纳此文件。请增加目录、调高上限或释放空间；已保存的正文和媒体记录仍保留。");
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// True when at least one location could take size bytes right now, using the same
    /// availability, cooldown, limit and drive-floor tests as ReserveAsync but without primary
    /// protection or path resolution.
    /// </summary>
    public async Task<bool> CanAcceptAsync(long size = 1, CancellationToken cancellationToken = default)
    {
        await EnsureCapacitySnapshotAsync(cancellationToken);
        var policy = await _store.GetStoragePolicyAsync(cancellationToken);
        await _gate.WaitAsync(cancellationToken);
        try
        {
            var inventory = _inventory;
            if (inventory is null)
                return false;
            // A null snapshot answers false rather than waiting further.
            return inventory.Any(x =>
            {
                if (!x.Usage.Enabled || !x.Usage.IsAvailable ||
                    _removingLocations.Contains(x.Usage.Id) ||
                    _writeFailures.GetValueOrDefault(x.Usage.Id) > DateTimeOffset.UtcNow ||
                    !StoragePaths.IsAvailable(_paths.StorageLocations.Single(v => v.Id == x.Usage.Id)))
                    return false;
                if (x.Usage.LimitBytes is { } capacity &&
                    (x.Usage.UsedBytes + _reserved.GetValueOrDefault(x.Usage.Id) +
                        _committed.GetValueOrDefault(x.Usage.Id) +
                        (x.Usage.IsPrimary ? _primaryMetadataGrowth : 0)) > capacity - size)
                    return false;
                var driveReserved = inventory
                    .Where(other => string.Equals(other.Usage.DriveName, x.Usage.DriveName, StoragePaths.Comparison))
                    .Sum(other => _reserved.GetValueOrDefault(other.Usage.Id));
                var reserveFloor = Math.Max(policy.MinimumFreeBytes,
                    (long)(x.Usage.DriveSizeBytes * policy.MinimumFreeRatio));
                return CurrentDiskFreeBytes(x.Usage) - reserveFloor >= size + driveReserved;
            });
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Live free space for a location's drive; a failed read counts as 0, so that location fails
    /// every free-space test.
    /// </summary>
    internal long CurrentDiskFreeBytes(StorageLocationUsage usage)
    {
        try
        {
            return ReadDiskSpace(usage.Path).FreeBytes;
        }
        catch (IOException)
        {
            return 0;
        }
        catch (UnauthorizedAccessException)
        {
            return 0;
        }
    }

    /// <summary>
    /// Hashes the content once, then makes at most one attempt per configured location; each
    /// StorageDirectoryWriteException puts that location on a 30-second cooldown, so the next
    /// ReserveAsync picks another. Other exceptions propagate at once, and running out of attempts
    /// throws StoragePoolFullException.
    /// </summary>
    public async Task<string> StoreAsync(StorageFileKind kind, Guid accountId,
        string relative, string? source, byte[]? replacement = null,
        string? excludedLocationId = null, string? expectedSha256 = null,
        CancellationToken cancellationToken = default,
        string? excludedDriveName = null)
    {
        // The expected hash comes from the in-memory replacement when present, and from the source
        // file otherwise.
        if (string.IsNullOrWhiteSpace(expectedSha256))
        {
            if (replacement is not null)
            {
                expectedSha256 = Convert.ToHexString(SHA256.HashData(replacement));
            }
            else
            {
                await using var input = File.OpenRead(source!);
                expectedSha256 = Convert.ToHexString(await SHA256.HashDataAsync(input, cancellationToken));
            }
        }
        StorageDirectoryWriteException? lastWriteFailure = null;
        // Try once per configured directory; a directory that fails to write
        // is avoided for a while so the next attempt lands elsewhere.
        for (var attempt = 0; attempt < _paths.StorageLocations.Count; attempt++)
        {
            try
            {
                return await StoreOnceAsync(kind, accountId, relative, source, replacement,
                    excludedLocationId, expectedSha256, cancellationToken, excludedDriveName);
            }
            catch (StorageDirectoryWriteException ex)
            {
                // Only directory-level write failures are retried; pool-full and other errors
                // leave the loop immediately.
                lastWriteFailure = ex;
                await _gate.WaitAsync(cancellationToken);
                try
                {
                    // Excludes the failed location from reservations for 30 seconds;
                    // ForgetInventoryAsync clears this early.
                    _writeFailures[ex.LocationId] = DateTimeOffset.UtcNow.AddSeconds(30);
                }
                finally
                {
                    _gate.Release();
                }
            }
        }
        throw new StoragePoolFullException("所有存储目录暂时无法写入，请检查磁盘连接和目录权限。" +
            lastWriteFailure?.Message);
    }

    /// <summary>
    /// One write attempt. It reserves space, then either verifies an existing identical file or
    /// copies to a unique temporary file, checks length and hash, and moves the file into place.
    /// I/O failures become StorageDirectoryWriteException for the chosen location.
    /// </summary>
    private async Task<string> StoreOnceAsync(StorageFileKind kind, Guid accountId,
        string relative, string? source, byte[]? replacement, string? excludedLocationId,
        string expectedSha256, CancellationToken cancellationToken,
        string? excludedDriveName)
    {
        // The size to reserve is the replacement's length, or the source file's current length.
        var bytes = replacement?.LongLength ?? new FileInfo(source!).Length;
        using var reservation = await ReserveAsync(kind, accountId, relative,
            bytes, excludedLocationId, cancellationToken, excludedDriveName);
        // An existing copy is trusted only when its SHA-256 matches; a mismatch fails this
        // directory so the retry writes elsewhere.
        if (reservation.Existing)
        {
            try
            {
                if (!await HasExpectedContentAsync(reservation.FullPath, bytes, expectedSha256, cancellationToken))
                    throw new IOException("同名归档副本的 SHA-256 校验失败，保留源文件并尝试其他目录。");
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                throw new StorageDirectoryWriteException(reservation.Location.Id, ex);
            }
            return reservation.RelativePath;
        }
        // The random suffix keeps concurrent writers of the same target from sharing a temporary
        // file.
        var temporaryPath = reservation.FullPath + "." + Guid.NewGuid().ToString("N") + ".part";
        TrackPath(reservation, temporaryPath);
        try
        {
            // CreateNew never overwrites, and the 1 MiB buffer with asynchronous I/O serves large
            // media copies.
            await using (var output = new FileStream(temporaryPath, FileMode.CreateNew,
                FileAccess.Write, FileShare.None, 1024 * 1024, true))
            {
                if (replacement is null)
                {
                    await using var input = new FileStream(source!, FileMode.Open, FileAccess.Read,
                        FileShare.Read, 1024 * 1024, true);
                    await input.CopyToAsync(output, cancellationToken);
                }
                else
                {
                    await output.WriteAsync(replacement, cancellationToken);
                }
                await output.FlushAsync(cancellationToken);
                // Flush(true) pushes the data to the storage device before the length and hash
                // checks.
                output.Flush(true);
                if (output.Length != bytes)
                    throw new IOException("跨目录保存的文件长度校验失败。");
            }

            // The hash is recomputed from what is now on disk, not from the copy stream.
            if (!await HasExpectedContentAsync(temporaryPath, bytes, expectedSha256, cancellationToken))
                throw new IOException("新归档副本的 SHA-256 校验失败，源文件保留。");
            try
            {
                // The move does not overwrite; if the target appeared in the meantime, for example
                // from a concurrent store, it is accepted only when its content matches, and the
                // temporary file is discarded.
                File.Move(temporaryPath, reservation.FullPath, false);
            }
            catch (IOException)
            {
                if (!await HasExpectedContentAsync(reservation.FullPath, bytes, expectedSha256, cancellationToken))
                    throw;
                File.Delete(temporaryPath);
            }
            // Marks the reservation as completed before it is disposed.
            reservation.Commit();
        }
        catch (Exception ex) when ((replacement is not null || File.Exists(source!)) &&
            ex is IOException or UnauthorizedAccessException)
        {
            // Only when the content still exists (in memory or as the source file) is the error
            // treated as this directory's fault; if the source vanished, the original exception
            // propagates and no other directory is tried.
            throw new StorageDirectoryWriteException(reservation.Location.Id, ex);
        }
        finally
        {
            // Cleanup errors are ignored so that they never mask the result or the original
            // exception.
            try { if (File.Exists(temporaryPath)) File.Delete(temporaryPath); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        return reservation.RelativePath;
    }

    /// <summary>
    /// A missing file or a wrong length returns false without hashing; the hex comparison ignores
    /// case, so lower-case expected hashes also match.
    /// </summary>
    private static async Task<bool> HasExpectedContentAsync(string path, long bytes,
        string expectedSha256, CancellationToken cancellationToken)
    {
        if (!File.Exists(path) || new FileInfo(path).Length != bytes)
            return false;
        await using var input = File.OpenRead(path);
        var hash = Convert.ToHexString(await SHA256.HashDataAsync(input, cancellationToken));
        return string.Equals(hash, expectedSha256, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Called when a reservation ends. It subtracts its reserved bytes and, for each path it
    /// tracked, turns the file's growth beyond the last scan into committed bytes, which persist
    /// until a scan counts them.
    /// </summary>
    internal void Release(StorageReservation reservation, bool committed)
    {
        // Lengths are read before taking _gate so that file I/O does not block other holders.
        var latest = reservation.TrackedPaths.ToDictionary(path => path, ReadFileLength,
            _trackedFiles.Comparer);

        _gate.Wait();
        try
        {
            _reserved[reservation.Location.Id] = Math.Max(0,
                _reserved.GetValueOrDefault(reservation.Location.Id) - reservation.ReservedBytes);
            // Carry each tracked path's growth beyond the last scan until a
            // later scan includes it.
            foreach (var path in reservation.TrackedPaths)
            {
                if (!_trackedFiles.TryGetValue(path, out var file))
                    continue;
                file.ActiveReservations = Math.Max(0, file.ActiveReservations - 1);
                // An unreadable length assumes the full reservation was written. Otherwise the
                // growth is the current length minus IncludedBytes; for example, a file last
                // scanned at 0 that is now 80 MB attributes 80 MB.
                var currentAttribution = latest[path] < 0
                    ? Math.Max(file.AdditionalBytes, reservation.ReservedBytes)
                    : Math.Max(0, latest[path] - file.IncludedBytes);
                // Only the change from the file's previous attribution is applied; a second
                // release that finds the same file at 100 MB adds 20 MB rather than another 100
                // MB.
                _committed[file.LocationId] = Math.Max(0,
                    _committed.GetValueOrDefault(file.LocationId)
                    + currentAttribution - file.AdditionalBytes);
                file.AdditionalBytes = currentAttribution;
            }
            // Signals an in-progress scan that its length reads may be out of date.
            _writeVersion++;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Registers an extra path, such as a temporary file, for a reservation, taking _gate itself.
    /// </summary>
    internal void TrackPath(StorageReservation reservation, string path)
    {
        _gate.Wait();
        try { TrackPathUnsafe(reservation, path); }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// The caller must hold _gate.
    /// </summary>
    private void TrackPathUnsafe(StorageReservation reservation, string path)
    {
        // A path already tracked by this reservation is counted only once.
        if (!reservation.TrackedPaths.Add(path)) return;
        // A new entry records whether the file already had content when it was registered; in
        // either case the shared entry gains one active reservation.
        _trackedFiles.GetOrAdd(path, value => new TrackedStorageFile(value,
            reservation.Location.Id, ReadFileLength(value) > 0)).ActiveReservations++;
        _writeVersion++;
    }

    /// <summary>
    /// Clears the outstanding space request without touching any reservation.
    /// </summary>
    public void ClearCapacityRequest() => Interlocked.Exchange(ref _requiredBytes, 0);
}
