using Microsoft.Extensions.DependencyInjection;
using TgArchive.Core;

namespace TgArchive.Infrastructure;

/// <summary>
/// Storage accounting and cleanup: usage comes from the pool's scanned inventory, candidates and
/// deletes from the per-account stores, policy, exceptions, pause and audit from the host store.
/// Files TDLib holds in its own cache are deleted through the runtime, looked up on use, so the
/// service also works while no runtime is registered.
/// </summary>
public sealed class StorageService(
    IAppPaths paths,
    IHostStore host,
    IArchiveStoreFactory archives,
    StoragePool pool,
    IChangeNotifier notifier,
    IServiceProvider services) : IStorageService
{
    private const string PausePrefix = "storage:";
    private const string ConfirmationMissing = "请先确认删除；未确认的请求不会删除任何内容。";
    private const string UnverifiedReason = "账号未在线，部分 TDLib 缓存文件的引用无法核对；确认风险后才会清理这些文件。";
    private const int CandidateBatch = 1000;
    private static readonly StringComparer PathComparer = OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;
    private readonly SemaphoreSlim _cleanupGate = new(1, 1);

    /// <summary>
    /// Looked up on every access and null while no runtime is registered.
    /// </summary>
    private ITelegramRuntimeCoordinator? Runtime => services.GetService<ITelegramRuntimeCoordinator>();

    public Task<StorageUsage> GetUsageAsync(CancellationToken cancellationToken = default) => UsageAsync(false, cancellationToken);

    public Task<StorageUsage> GetFreshUsageAsync(CancellationToken cancellationToken = default) => UsageAsync(true, cancellationToken);

    private async Task<StorageUsage> UsageAsync(bool refresh, CancellationToken cancellationToken)
    {
        var inventories = await pool.GetInventoriesAsync(refresh, cancellationToken);
        var policy = await host.GetStoragePolicyAsync(cancellationToken);
        var pause = await host.GetCollectionPauseAsync(cancellationToken);
        var accounts = new List<AccountStorageUsage>();
        foreach (var account in await host.GetAccountsAsync(cancellationToken))
        {
            // Protected bytes are the media of the account's excepted chats, which cleanup never
            // takes.
            var excepted = await ExceptedAsync(account.Id, cancellationToken);
            // The per-chat usage query is skipped when the account has no excepted chats.
            var byChat = excepted.Count == 0 ? null : await (await StoreAsync(account.Id, cancellationToken)).GetMediaUsageByChatAsync(cancellationToken);
            accounts.Add(new AccountStorageUsage(account.Id, account.DisplayName,
                inventories.Sum(x => x.AccountBytes.GetValueOrDefault(account.Id)),
                byChat?.Where(x => excepted.Contains(x.Key)).Sum(x => x.Value) ?? 0));
        }
        // Locations sharing a drive report its free space and size once.
        var drives = inventories.Where(x => x.Usage.IsAvailable).GroupBy(x => x.Usage.DriveName, PathComparer)
            .Select(x => x.First().Usage).ToArray();
        return new StorageUsage(
            inventories.Sum(x => x.Usage.UsedBytes),
            drives.Sum(x => x.FreeBytes),
            drives.Sum(x => x.DriveSizeBytes),
            policy.LimitBytes,
            pause.Paused,
            pause.Reason,
            [.. inventories.SelectMany(x => x.Categories.Values).GroupBy(x => x.Category, StringComparer.Ordinal)
                .Select(x => new StorageCategoryUsage(x.Key, x.Sum(c => c.Bytes), x.Sum(c => c.ItemCount)))],
            accounts,
            (await host.GetStorageExceptionsAsync(cancellationToken)).Count,
            accounts.Sum(x => x.ProtectedBytes),
            [.. inventories.Select(x => x.Usage with { IsConservative = x.IsConservative })],
            MeasuredAt: pool.MeasuredAt,
            IsConservative: inventories.Any(x => x.IsConservative),
            PrimarySpaceAction: StoragePauseReasons.Action(pause.Reason));
    }

    /// <summary>
    /// Each location over its own limit, then the whole pool over the policy limit, is brought down
    /// to limit × CleanupTargetRatio with the oldest media outside the excepted chats, wherever the
    /// limit action evicts. A pool that would stay over its limit pauses collection.
    /// </summary>
    public async Task<CleanupPreview> PreviewCleanupAsync(CancellationToken cancellationToken = default)
    {
        var inventories = await pool.GetInventoriesAsync(true, cancellationToken);
        var policy = await host.GetStoragePolicyAsync(cancellationToken);
        // Keyed by account and media id, so media picked for a location is not picked again for
        // the pool.
        var chosen = new Dictionary<(Guid, string), CleanupCandidate>();
        var directories = new List<CleanupDirectoryPreview>();
        foreach (var usage in inventories.Select(x => x.Usage).Where(x => x.LimitBytes is not null))
        {
            var target = Target(usage.LimitBytes!.Value, policy);
            // Only a location that is over its limit and set to evict asks for bytes, and it asks
            // for its whole way down to target. With 120 GB used, a 100 GB limit and an 80 GB
            // target, it asks for 40 GB.
            var reclaimable = usage.UsedBytes > usage.LimitBytes && usage.LimitAction == StorageLimitAction.EvictOldestMedia
                ? await ChooseAsync(chosen, usage.UsedBytes - target, new HashSet<string> { usage.Id }, cancellationToken)
                : 0;
            directories.Add(new CleanupDirectoryPreview(usage.Id, usage.Path, usage.UsedBytes, usage.LimitBytes, target, reclaimable, usage.LimitAction));
        }
        var current = inventories.Sum(x => x.Usage.UsedBytes);
        // A null policy limit makes this comparison false, so a pool with no limit is never over.
        var over = current > policy.LimitBytes;
        // With no pool limit the target is the current usage, so nothing is reclaimed at pool
        // level.
        var poolTarget = policy.LimitBytes is { } limit ? Target(limit, policy) : current;
        if (over && policy.LimitAction == StorageLimitAction.EvictOldestMedia)
            await ChooseAsync(chosen, current - poolTarget - chosen.Values.Sum(x => x.SizeBytes), null, cancellationToken);
        var reclaimed = chosen.Values.Sum(x => x.SizeBytes);
        return new CleanupPreview(current, poolTarget, reclaimed, [.. chosen.Values.OrderBy(x => x.PublishedAt)],
            over && current - reclaimed > policy.LimitBytes, directories);
    }

    /// <summary>
    /// The ratio is clamped to 0..1 and the product truncated. With a limit of 100 GB and a ratio
    /// of 0.8 the target is 80 GB; a ratio of 1.5 gives 100 GB, and a negative one gives 0.
    /// </summary>
    private static long Target(long limit, StoragePolicy policy) => (long)(limit * Math.Clamp(policy.CleanupTargetRatio, 0, 1));

    /// <summary>
    /// Adds the oldest candidates of every account (of the given locations, or of all) not chosen
    /// yet until they cover need bytes; returns the bytes added.
    /// </summary>
    private async Task<long> ChooseAsync(Dictionary<(Guid, string), CleanupCandidate> chosen, long need,
        IReadOnlySet<string>? locationIds, CancellationToken cancellationToken)
    {
        var candidates = new List<CleanupCandidate>();
        foreach (var account in await host.GetAccountsAsync(cancellationToken))
            candidates.AddRange(await (await StoreAsync(account.Id, cancellationToken)).GetCleanupCandidatesAsync(
                await ExceptedAsync(account.Id, cancellationToken), CandidateBatch, cancellationToken, locationIds));
        long covered = 0;
        // Candidates are taken oldest first across all accounts. The last one taken may push
        // covered past need, and a need of zero or less takes nothing. Each account offers at most
        // CandidateBatch candidates, so one call can cover less than need.
        foreach (var candidate in candidates.OrderBy(x => x.PublishedAt))
        {
            if (covered >= need) break;
            // Media already chosen is skipped and its size is not counted again.
            if (chosen.TryAdd((candidate.AccountId, candidate.MediaId), candidate)) covered += candidate.SizeBytes;
        }
        return covered;
    }

    public async Task<CleanupResult> RunCleanupAsync(CancellationToken cancellationToken = default)
    {
        // Cleanups run one at a time per instance. A waiting run previews again after the first
        // has marked its media evicted.
        await _cleanupGate.WaitAsync(cancellationToken);
        try
        {
            var preview = await PreviewCleanupAsync(cancellationToken);
            long bytes = 0;
            var files = 0;
            string? warning = null;
            foreach (var candidate in preview.Candidates)
            {
                var store = archives.For(candidate.AccountId);
                long cacheBytes = 0;
                if (candidate.PrimaryCacheBytes > 0)
                {
                    try
                    {
                        // A missing runtime throws the same exception type as a failing runtime,
                        // so both take the catch below.
                        var runtime = Runtime ?? throw new InvalidOperationException("Telegram 运行时未启动，TDLib 缓存中的媒体暂未清理。");
                        if (await store.GetMediaAsync(candidate.MediaId, cancellationToken) is { TelegramFileId: > 0 } media)
                            cacheBytes = await runtime.DeleteLocalMediaFilesAsync(candidate.AccountId, [media.TelegramFileId], true, cancellationToken);
                    }
                    catch (InvalidOperationException exception)
                    {
                        // Only the last failure's message is kept.
                        warning = exception.Message;
                        // A file held only in TDLib's cache stays recorded as it is.
                        if (candidate.ArchivedBytes == 0) continue;
                    }
                }
                // Media with archived bytes is marked evicted even when its TDLib copy could not
                // be deleted; such a copy is then not counted in bytes.
                await store.MarkMediaEvictedAsync(candidate.MediaId, DateTimeOffset.UtcNow, cancellationToken);
                bytes += cacheBytes + candidate.ArchivedBytes;
                files++;
            }
            if (files > 0)
                await host.SaveAuditAsync("storage-cleanup", null, files, bytes, $"按存储空间策略清理最早的 {files} 个媒体文件", cancellationToken);
            // When nothing was evicted, the preview's measurement still holds and the pool is not
            // measured again.
            var (paused, reason) = await ApplyPauseAsync(files > 0 ? null : preview.CurrentBytes, cancellationToken);
            return new CleanupResult(bytes, files, paused, reason, warning);
        }
        finally
        {
            _cleanupGate.Release();
        }
    }

    /// <summary>The limit actions run as a cleanup, which also sets or lifts the storage pause.</summary>
    public Task EvaluateAsync(CancellationToken cancellationToken = default) => RunCleanupAsync(cancellationToken);

    /// <summary>
    /// Pauses collection while the pool is over its limit or no location can take a file, and
    /// lifts only a pause this service set: licence pauses and the primary-folder check and
    /// migration pauses are left alone. The pool is measured again unless the bytes in use are
    /// already known.
    /// </summary>
    private async Task<(bool Paused, string? Reason)> ApplyPauseAsync(long? measured, CancellationToken cancellationToken)
    {
        // A null measurement means the pool changed, so it is measured afresh.
        var used = measured ?? (await pool.GetInventoriesAfterMutationAsync(cancellationToken)).Sum(x => x.Usage.UsedBytes);
        var reason = used > (await host.GetStoragePolicyAsync(cancellationToken)).LimitBytes
            ? PausePrefix + "已超过存储空间上限，采集已暂停；请清理空间或调高上限。"
            : !await pool.CanAcceptAsync(1, cancellationToken)
                ? PausePrefix + "所有存储目录已满或磁盘剩余空间不足，采集已暂停。"
                : null;
        var current = await host.GetCollectionPauseAsync(cancellationToken);
        // A storage-prefixed reason that carries an action belongs to another flow and is not
        // counted as this service's own.
        var own = current.Reason?.StartsWith(PausePrefix, StringComparison.Ordinal) == true && StoragePauseReasons.Action(current.Reason) is null;
        // A new storage reason replaces the current pause unless that pause carries an action.
        // With no reason, only this service's own pause is lifted. Otherwise the current state is
        // returned untouched.
        if (reason is not null ? current.Reason != reason && StoragePauseReasons.Action(current.Reason) is null : own)
        {
            await host.SetCollectionPauseAsync(reason is not null, reason, cancellationToken);
            await notifier.PublishAsync("CollectionPauseChanged", status: reason is null ? "resumed" : "paused",
                payload: new { Reason = reason }, cancellationToken: cancellationToken);
            return (reason is not null, reason);
        }
        return current;
    }

    public async Task<IReadOnlyList<ChatStorageUsage>> GetChatUsageAsync(Guid accountId, string? query = null, string? sort = null, CancellationToken cancellationToken = default)
        => await (await StoreAsync(accountId, cancellationToken)).GetChatStorageUsageAsync(await ExceptedAsync(accountId, cancellationToken), query, sort, cancellationToken);

    public async Task<ChatStorageMediaPage> GetChatMediaAsync(Guid accountId, long chatId, string kind, string sort, DateTimeOffset? from, DateTimeOffset? to,
        int offset, int limit, CancellationToken cancellationToken = default, string? storageLocationId = null)
        => await (await StoreAsync(accountId, cancellationToken)).GetChatStorageMediaAsync(chatId, kind, sort, from, to, offset, limit, cancellationToken,
            storageLocationId, await host.GetMediaHeatWeightsAsync(cancellationToken));

    public async Task<ManualDeletePreview> PreviewManualDeleteAsync(ManualDeleteRequest request, CancellationToken cancellationToken = default)
        => await (await StoreAsync(request.AccountId, cancellationToken)).PreviewManualDeleteAsync(request, await ExceptedAsync(request.AccountId, cancellationToken), cancellationToken);

    public async Task<CleanupResult> ExecuteManualDeleteAsync(ManualDeleteRequest request, CancellationToken cancellationToken = default)
    {
        // A request without confirmation is refused before anything is read or deleted.
        if (string.IsNullOrWhiteSpace(request.Confirmation))
            throw new ArgumentException(ConfirmationMissing);
        var store = await StoreAsync(request.AccountId, cancellationToken);
        // Previewed before deleting so the audit and result report the bytes the request covered.
        var preview = await store.PreviewManualDeleteAsync(request, await ExceptedAsync(request.AccountId, cancellationToken), cancellationToken);
        // TDLib's cached copies go first: when they cannot be deleted the archive stays as it was.
        var fileIds = await store.GetManualDeleteTelegramFileIdsAsync(request, cancellationToken);
        string? warning = null;
        if (fileIds.Count > 0)
        {
            if (Runtime is { } runtime) await runtime.DeleteLocalMediaFilesAsync(request.AccountId, fileIds, true, cancellationToken);
            else warning = "Telegram 运行时未启动，TDLib 缓存中的副本暂未删除，可稍后用残留清理释放。";
        }
        var deleted = await store.ExecuteManualDeleteAsync(request, cancellationToken);
        await host.SaveAuditAsync("manual-delete", request.AccountId, deleted.DeletedMessages + deleted.DeletedMedia, preview.Bytes,
            $"手动删除 {deleted.DeletedMessages} 条消息、{deleted.DeletedMedia} 个媒体记录、{deleted.DeletedChildren} 个本地文件", cancellationToken);
        var pause = await host.GetCollectionPauseAsync(cancellationToken);
        // The file count reported is the local files removed, not messages or media records.
        return new CleanupResult(preview.Bytes, (int)deleted.DeletedChildren, pause.Paused, pause.Reason, warning);
    }

    /// <summary>
    /// Wipes the account's archive, its media in every storage folder and its search index, with
    /// its runtime stopped and its search paused meanwhile; the account and its TDLib sign-in stay.
    /// </summary>
    public async Task<CleanupResult> ExecuteAccountLocalDeleteAsync(AccountLocalDeleteRequest request, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(request.Confirmation))
            throw new ArgumentException(ConfirmationMissing);
        var id = request.AccountId;
        // Throws for an unknown account before its runtime is stopped or its search paused.
        await StoreAsync(id, cancellationToken);
        if (Runtime is { } runtime) await runtime.StopAccountAsync(id, cancellationToken);
        var search = services.GetService<GlobalSearchService>();
        if (search is not null) await search.PauseAccountAsync(id, cancellationToken);
        (long Bytes, int Files, int Failed) deleted;
        try
        {
            // The store is removed from the factory before its files are deleted.
            archives.Remove(id);
            // The pattern also takes the database's -wal and -shm side files.
            deleted = Delete([.. new DirectoryInfo(paths.AccountRoot(id)).EnumerateFiles("archive.sqlite*"),
                .. Files(Path.Combine(paths.AccountRoot(id), "search")),
                .. paths.StorageLocations.Where(StoragePaths.IsAvailable).SelectMany(x => Files(StoragePaths.Root(paths, x, StorageFileKind.Media, id))
                    .Concat(Files(StoragePaths.Root(paths, x, StorageFileKind.Ephemeral, id))))]);
            // Pooled connections would keep the deleted databases open and be handed out again.
            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
            services.GetService<SemanticSearchService>()?.InvalidateAccount(id);
        }
        finally { search?.ResumeAccount(id); }
        // The account keeps an empty archive.
        await StoreAsync(id, cancellationToken);
        await host.SaveAuditAsync("manual-delete", id, deleted.Files, deleted.Bytes, $"清除账号的全部本地档案：{deleted.Files} 个文件", cancellationToken);
        // Files were removed, so the pool is measured again.
        var (paused, reason) = await ApplyPauseAsync(null, cancellationToken);
        return new CleanupResult(deleted.Bytes, deleted.Files, paused, reason);
    }

    public async Task<ResidualStorageCleanupPreview> PreviewResidualCleanupAsync(Guid accountId, CancellationToken cancellationToken = default)
    {
        var scan = await ScanResidualAsync(accountId, cancellationToken);
        // Verified only when every retained file id resolved to a path.
        var verified = scan.Unverified == 0;
        var cacheBytes = scan.CacheOrphans.Sum(x => x.Length);
        var permanentBytes = scan.PermanentOrphans.Sum(x => x.Length);
        // Cache residue counts only when verified. Permanent residue and database space do not
        // depend on the runtime.
        var canRun = (verified && scan.CacheOrphans.Count > 0) || scan.PermanentOrphans.Count > 0 || scan.Database.ReclaimableBytes > 0;
        return new ResidualStorageCleanupPreview(accountId,
            scan.Cache.Sum(x => x.Length), scan.Cache.Count,
            scan.Cache.Sum(x => x.Length) - cacheBytes, scan.Cache.Count - scan.CacheOrphans.Count,
            verified ? cacheBytes : 0, verified ? scan.CacheOrphans.Count : 0,
            scan.Database.DatabaseBytes + scan.Database.WalBytes, scan.Database.ReclaimableBytes,
            canRun,
            canRun ? "" : !verified && scan.CacheOrphans.Count > 0 ? UnverifiedReason : "没有可清理的残留文件。",
            scan.Unverified,
            verified ? 0 : cacheBytes, verified ? 0 : scan.CacheOrphans.Count,
            !verified && scan.CacheOrphans.Count > 0,
            scan.Permanent.Sum(x => x.Length), scan.Permanent.Count,
            scan.Permanent.Sum(x => x.Length) - permanentBytes, scan.Permanent.Count - scan.PermanentOrphans.Count,
            permanentBytes, scan.PermanentOrphans.Count);
    }

    public async Task<ResidualStorageCleanupResult> RunResidualCleanupAsync(ResidualStorageCleanupRequest request, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(request.Confirmation))
            throw new ArgumentException("请先确认清理残留文件。");
        if (request.AllowUnverifiedReferences && string.IsNullOrWhiteSpace(request.RiskConfirmation))
            throw new ArgumentException("部分缓存文件的引用无法核对，清理它们需要再次确认风险。");
        var scan = await ScanResidualAsync(request.AccountId, cancellationToken);
        // The risk flag has effect only when some references are unverified.
        var useRisk = scan.Unverified > 0 && request.AllowUnverifiedReferences;
        // While unverified and without the risk flag, no cache file is deleted, though permanent
        // residue still is.
        var cache = Delete(scan.Unverified == 0 || useRisk ? scan.CacheOrphans : []);
        var permanent = Delete(scan.PermanentOrphans);
        var warning = scan.Unverified > 0 && !useRisk && scan.CacheOrphans.Count > 0 ? UnverifiedReason : null;
        long databaseBytes = 0;
        if (scan.Database.ReclaimableBytes > 0)
        {
            try { databaseBytes = await archives.For(request.AccountId).CompactDatabaseAsync(cancellationToken); }
            catch (InvalidOperationException exception) { warning = exception.Message; }
        }
        await host.SaveAuditAsync("residual-cleanup", request.AccountId, cache.Files + permanent.Files, cache.Bytes + permanent.Bytes + databaseBytes,
            $"清理残留文件：缓存 {cache.Files} 个，永久媒体 {permanent.Files} 个，数据库回收 {databaseBytes} 字节", cancellationToken);
        return new ResidualStorageCleanupResult(cache.Bytes, cache.Files, databaseBytes, cache.Failed + permanent.Failed, warning,
            useRisk, permanent.Bytes, permanent.Files);
    }

    private sealed record ResidualScan(List<FileInfo> Permanent, List<FileInfo> PermanentOrphans, List<FileInfo> Cache,
        List<FileInfo> CacheOrphans, int Unverified, DatabaseCompactionPreview Database);

    /// <summary>
    /// Residue is a file no record references: a managed media file no media row points at, or a
    /// file in TDLib's cache that is not the local copy of a retained file id. Files written in the
    /// last ten minutes may still be on their way into a record, so they are never residue.
    /// </summary>
    private async Task<ResidualScan> ScanResidualAsync(Guid accountId, CancellationToken cancellationToken)
    {
        var store = await StoreAsync(accountId, cancellationToken);
        // A file written 3 minutes before the scan is newer than this mark and is kept.
        var settled = DateTime.UtcNow.AddMinutes(-10);
        // Separators are normalised so stored paths using backslashes match the scanned form.
        var referenced = (await store.GetRetainedPermanentMediaPathsAsync(cancellationToken)).Select(x => x.Replace('\\', '/')).ToHashSet(PathComparer);
        var permanent = new List<FileInfo>();
        var permanentOrphans = new List<FileInfo>();
        foreach (var location in paths.StorageLocations.Where(StoragePaths.IsAvailable))
        {
            var root = StoragePaths.Root(paths, location, StorageFileKind.Media, accountId);
            foreach (var file in Files(root))
            {
                permanent.Add(file);
                // Encoded with the location id to match the form in which media rows store their
                // paths.
                var relative = StoragePaths.Encode(location.Id, Path.GetRelativePath(root, file.FullName).Replace('\\', '/'));
                if (!referenced.Contains(relative) && file.LastWriteTimeUtc < settled) permanentOrphans.Add(file);
            }
        }

        var cache = Files(Path.Combine(paths.TdLibDatabasePath(accountId), "files")).ToList();
        var fileIds = await store.GetRetainedTelegramFileIdsAsync(cancellationToken);
        var kept = new HashSet<string>(PathComparer);
        var unverified = 0;
        // With no retained ids nothing is unverified, and every settled cache file counts as
        // residue.
        if (fileIds.Count > 0)
        {
            try
            {
                var resolution = Runtime is { } runtime ? await runtime.ResolveLocalMediaPathsAsync(accountId, fileIds, cancellationToken) : null;
                // Full paths are normalised to compare against FileInfo.FullName.
                kept.UnionWith(resolution?.ExistingPaths.Select(Path.GetFullPath) ?? []);
                // With no runtime every id is unverified; otherwise only the unresolved ones are.
                unverified = resolution?.UnresolvedFileCount ?? fileIds.Count;
            }
            catch (InvalidOperationException)
            {
                // The account's session is not running, so no file id can be checked.
                unverified = fileIds.Count;
            }
        }
        return new ResidualScan(permanent, permanentOrphans, cache,
            [.. cache.Where(x => !kept.Contains(x.FullName) && x.LastWriteTimeUtc < settled)], unverified,
            await store.GetDatabaseCompactionPreviewAsync(cancellationToken));
    }

    /// <summary>
    /// A missing root yields no files.
    /// </summary>
    private static IEnumerable<FileInfo> Files(string root) => Directory.Exists(root)
        ? new DirectoryInfo(root).EnumerateFiles("*", new EnumerationOptions { RecurseSubdirectories = true, AttributesToSkip = FileAttributes.ReparsePoint })
        : [];

    private static (long Bytes, int Files, int Failed) Delete(IEnumerable<FileInfo> files)
    {
        long bytes = 0;
        int deleted = 0, failed = 0;
        foreach (var file in files)
        {
            try
            {
                // Length is read before deleting, so a failed delete adds no bytes. Exceptions
                // other than IO and access errors propagate.
                var length = file.Length;
                file.Delete();
                bytes += length;
                deleted++;
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { failed++; }
        }
        return (bytes, deleted, failed);
    }

    private async Task<IArchiveStore> StoreAsync(Guid accountId, CancellationToken cancellationToken)
    {
        // Every per-account path checks that the account exists and initialises its store before
        // use.
        if (await host.GetAccountAsync(accountId, cancellationToken) is null) throw new KeyNotFoundException("账号不存在。");
        var store = archives.For(accountId);
        await store.InitializeAsync(cancellationToken);
        return store;
    }

    private async Task<IReadOnlySet<long>> ExceptedAsync(Guid accountId, CancellationToken cancellationToken)
        => (await host.GetStorageExceptionsAsync(cancellationToken)).Where(x => x.AccountId == accountId).Select(x => x.ChatId).ToHashSet();
}
