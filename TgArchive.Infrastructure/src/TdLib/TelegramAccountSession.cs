/*
 * Runs one TDLib client for one account. StartAsync restores saved manual collection runs, creates
 * the client and starts the download loop, and it must run before SendAsync because it assigns
 * _clientId. The other members pause or resume downloads, apply proxy settings, run per-chat sync
 * tasks and pause manual jobs. Shared state lives in concurrent dictionaries keyed by chat id or
 * by (chat id, kind). Separate semaphores serialize transfer commands, proxy changes and
 * manual-state updates, and _shutdown is linked into every sync task so that closing the session
 * cancels them all.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using TgArchive.Core;

namespace TgArchive.Infrastructure.TdLib;

internal sealed partial class TelegramAccountSession : IAsyncDisposable
{
    /// <summary>
    /// 同一 TDLib 实例只允许一个人工拖动请求穿过本地 HTTP 服务。
    /// </summary>
    private readonly SemaphoreSlim _playbackSeekGate = new(1, 1);
    /// <summary>
    /// Serializes the pause commands so that two of them never walk and cancel the active-download
    /// table at the same time.
    /// </summary>
    private readonly SemaphoreSlim _transferCommandGate = new(1, 1);
    /// <summary>
    /// Each sync task gets a source linked to this one, so cancelling it stops every running sync
    /// as well as the download loop.
    /// </summary>
    private readonly CancellationTokenSource _shutdown = new();
    /// <summary>
    /// Holds one entry per chat, shared by history and latest syncs, so a second start for the same
    /// chat is ignored while one is still running.
    /// </summary>
    private readonly ConcurrentDictionary<long, CancellationTokenSource> _historySyncs = new();
    /// <summary>
    /// The (chat, kind) key lets one chat hold a text job and a media job at the same time, each
    /// with its own run, checkpoint and pause control.
    /// </summary>
    private readonly ConcurrentDictionary<(long ChatId, ManualCollectionKind Kind), ManualCollectionJob> _manualJobs = new();
    private readonly ConcurrentDictionary<(long ChatId, ManualCollectionKind Kind), ManualCollectionRunCheckpoint> _manualRunStates = new();
    private readonly ConcurrentDictionary<(long ChatId, ManualCollectionKind Kind), CancellationTokenSource> _manualRuns = new();
    /// <summary>
    /// An entry here exists only while a run is live, and PauseManualCollectionAsync refuses to
    /// pause without both this and a _manualRuns entry.
    /// </summary>
    private readonly ConcurrentDictionary<(long ChatId, ManualCollectionKind Kind), ManualCollectionPauseControl> _manualPauseControls = new();
    private readonly SemaphoreSlim _manualStateGate = new(1, 1);
    private readonly ConcurrentDictionary<long, string> _senderNames = new();
    private readonly ConcurrentDictionary<long, long> _supergroupChats = new();
    private readonly ConcurrentDictionary<long, long> _basicGroupChats = new();
    private readonly ConcurrentDictionary<long, long> _userChats = new();
    private readonly ConcurrentDictionary<long, long> _secretChats = new();
    private readonly ConcurrentDictionary<string, ActiveDownload> _activeDownloads = new(StringComparer.Ordinal);
    private readonly SemaphoreSlim _cacheReleaseGate = new(1, 1);
    private readonly ConcurrentDictionary<int, ProgressiveFileSnapshot> _progressiveFileSnapshots = new();
    private readonly ConcurrentDictionary<string, byte> _mediaRepairs = new(StringComparer.Ordinal);
    /// <summary>
    /// Starts at zero with a maximum count of one, so at most one wake-up signal is pending for the
    /// download loop.
    /// </summary>
    private readonly SemaphoreSlim _downloadWake = new(0, 1);
    /// <summary>
    /// RunContinuationsAsynchronously keeps awaiting code from running inline on the thread that
    /// completes the close.
    /// </summary>
    private readonly TaskCompletionSource<bool> _closed = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly SemaphoreSlim _proxyConfigurationLock = new(1, 1);

    /// <summary>
    /// An omitted storagePool is built from the same paths and host store. Authorization starts in
    /// the Starting state with its other fields null.
    /// </summary>
    public TelegramAccountSession(AccountSummary account, TelegramCredentials credentials, string databaseEncryptionKey,
        ITdJsonGateway gateway, IHostStore hostStore, IArchiveStore store, ITelegramProxySettingsService proxySettingsService, IAppPaths paths, IChangeNotifier notifier,
        ILogger<TelegramAccountSession> logger, Func<bool> isPaused, StoragePool? storagePool = null)
    {
        _account = account;
        _credentials = credentials;
        _databaseEncryptionKey = databaseEncryptionKey;
        _gateway = gateway;
        _hostStore = hostStore;
        _store = store;
        _proxySettingsService = proxySettingsService;
        _paths = paths;
        _storagePool = storagePool ?? new StoragePool(paths, hostStore);
        _notifier = notifier;
        _logger = logger;
        _isPaused = isPaused;
        Authorization = new AuthorizationSnapshot(account.Id, AccountRuntimeState.Starting, null, null, null, null);
    }

    public AuthorizationSnapshot Authorization { get; private set; }
    internal long CollectionRevision { get; init; }

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        await _hostStore.UpdateAccountRuntimeAsync(_account.Id, AccountRuntimeState.Starting, null, cancellationToken);
        // Called here with false, while ResumeDownloadsAsync passes true.
        await _store.ResetInterruptedDownloadsAsync(false, cancellationToken);
        await _store.ReconcileMediaDownloadRecordsAsync(cancellationToken);
        // 程序启动时不能复活上一次的自动媒体请求；否则暂停保存的
        // 存储目录会被新进程的空闲下载位短暂重新占用。
        await _store.DeferPausedAutomaticMediaAsync(cancellationToken: cancellationToken);
        // Restores each saved run under its (chat, kind) key before the client exists, so updates
        // arriving later find the job. A later run with the same key overwrites an earlier one.
        foreach (var run in await _store.GetManualCollectionRunsAsync(cancellationToken))
        {
            var key = (run.Job.ChatId, run.Job.Kind);
            _manualRunStates[key] = run;
            _manualJobs[key] = run.Job;
        }
        // _clientId must be assigned before any request is sent, which is why
        // getAuthorizationState is sent only after this line.
        _clientId = _gateway.CreateClient(HandleUpdateAsync);
        _gateway.Send(_clientId, TdRequest.Create("getAuthorizationState"));
        // The loop runs on the thread pool until _shutdown is cancelled, and the task is kept in
        // _downloadLoop.
        _downloadLoop = Task.Run(() => DownloadLoopAsync(_shutdown.Token));
    }

    /// <summary>
    /// Resets interrupted records and then signals the loop so it picks the work up without
    /// waiting.
    /// </summary>
    public async Task ResumeDownloadsAsync(CancellationToken cancellationToken)
    {
        await _store.ResetInterruptedDownloadsAsync(true, cancellationToken);
        WakeDownloads();
    }
    public async Task PauseDownloadsAsync(CancellationToken cancellationToken)
    {
        await _transferCommandGate.WaitAsync(cancellationToken);
        try
        {
            // Walks a copy of the table, so entries can be removed during the loop. A failed
            // cancel request is only logged and does not stop the remaining files.
            foreach (var pair in _activeDownloads.ToArray())
            {
                try { await SendAsync(TdRequest.Create("cancelDownloadFile", ("file_id", pair.Value.Media.TelegramFileId), ("only_if_pending", false)), cancellationToken); }
                catch (Exception exception) { _logger.LogDebug(exception, "暂停存储采集时取消文件 {FileId} 下载失败", pair.Value.Media.TelegramFileId); }
                // Removing the exact key/value pair leaves alone an entry that was replaced for
                // the same key meanwhile. Only the caller that removed it cancels the completion.
                if (_activeDownloads.TryRemove(pair))
                    pair.Value.Completion.TrySetCanceled(cancellationToken);
            }
            await _store.ResetInterruptedDownloadsAsync(false, cancellationToken);
            // Progressive snapshots are dropped only after every active download has been
            // cancelled and the store reset.
            _progressiveFileSnapshots.Clear();
        }
        finally { _transferCommandGate.Release(); }
    }

    public async Task PauseAutomaticDownloadsForChatAsync(long chatId, CancellationToken cancellationToken)
    {
        // Taken like PauseDownloadsAsync, so no download of this chat is registered between the
        // deferral and the snapshot below.
        await _transferCommandGate.WaitAsync(cancellationToken);
        try
        {
            await _store.DeferPausedAutomaticMediaAsync(chatId, cancellationToken);
            // Only automatic downloads of this chat are cancelled: immediate requests and
            // downloads of any other origin keep running.
            foreach (var pair in _activeDownloads.ToArray().Where(pair => pair.Value.Media.ChatId == chatId
                && !pair.Value.IsImmediate
                && pair.Value.Media.DownloadOrigin == MediaDownloadOrigin.Normal))
            {
                try
                {
                    await SendAsync(TdRequest.Create("cancelDownloadFile",
                        ("file_id", pair.Value.Media.TelegramFileId), ("only_if_pending", false)), cancellationToken);
                }
                catch (Exception exception)
                {
                    _logger.LogDebug(exception, "暂停会话 {ChatId} 时取消自动媒体 {FileId} 失败",
                        chatId, pair.Value.Media.TelegramFileId);
                }
                if (_activeDownloads.TryRemove(pair))
                    pair.Value.Completion.TrySetCanceled(cancellationToken);
                // Called once for each cancelled file.
                ReleaseProgressiveSnapshotIfIdle(pair.Value.Media.TelegramFileId);
            }
        }
        finally { _transferCommandGate.Release(); }
        // Runs after the gate is released so that the loop can move on to downloads that were not
        // deferred.
        WakeDownloads();
    }

    /// <summary>
    /// ThrowIfError turns a TDLib error response into an exception, so callers only ever receive
    /// successful responses.
    /// </summary>
    public async Task<JsonElement> SendAsync(object request, CancellationToken cancellationToken)
    {
        var response = await _gateway.SendAsync(_clientId, request, cancellationToken);
        ThrowIfError(response);
        return response;
    }

    public AuthorizationSnapshot SetAuthorizationError(string error)
    {
        // The with-expression keeps the current state and the other fields and replaces only
        // Error.
        Authorization = Authorization with { Error = error };
        return Authorization;
    }

    /// <summary>
    /// 只在代理设置真正变化时下发替换。
    /// </summary>
    public async Task ApplyProxySettingsAsync(bool force, CancellationToken cancellationToken)
    {
        // The first call always applies, because _proxyConfigurationApplied starts false. After
        // that, an unchanged configuration with force false is skipped. With force true,
        // getProxies is queried and the proxy is reapplied only when the enabled entry does not
        // match.
        await _proxyConfigurationLock.WaitAsync(cancellationToken);
        try
        {
            var proxy = await _proxySettingsService.ResolveAsync(cancellationToken);
            var needsApply = !_proxyConfigurationApplied || !Equals(proxy, _appliedProxyConfiguration);
            needsApply = needsApply || (force && !await IsPrimaryProxyAppliedAsync(proxy, cancellationToken));
            if (needsApply)
            {
                await ApplyPrimaryProxyAsync(proxy, cancellationToken);
                _appliedProxyConfiguration = proxy;
                _proxyConfigurationApplied = true;
            }
        }
        finally { _proxyConfigurationLock.Release(); }
    }

    private async Task ApplyPrimaryProxyAsync(TelegramProxyConfiguration? proxy, CancellationToken cancellationToken)
    {
        // A null configuration means no proxy, so TDLib's proxy is disabled instead of being
        // replaced.
        if (proxy is null)
        {
            await SendAsync(TdRequest.Create("disableProxy"), cancellationToken);
            _logger.LogInformation("已为账号 {AccountId} 禁用 Telegram 代理", _account.Id);
            return;
        }

        var tdProxy = TdRequest.Proxy(proxy);
        // Reuses an existing entry with the same server and port by editing it, so repeated
        // applies do not pile up duplicate entries. Otherwise a new enabled entry is added.
        var existingId = await FindProxyIdAsync(proxy.Server, proxy.Port, cancellationToken);
        var result = existingId is null
            ? TdRequest.Create("addProxy", ("proxy", tdProxy), ("enable", true), ("comment", "TG聊天档案：" + proxy.Source))
            : TdRequest.Create("editProxy", ("proxy_id", existingId.Value), ("proxy", tdProxy), ("enable", true), ("comment", "TG聊天档案：" + proxy.Source));
        await SendAsync(result, cancellationToken);
        _logger.LogInformation("已为账号 {AccountId} 启用 {ProxyType} 代理 {ProxyServer}:{ProxyPort}（{ProxySource}）",
            _account.Id, proxy.Type, proxy.Server, proxy.Port, proxy.Source);
    }

    private async Task<bool> IsPrimaryProxyAppliedAsync(TelegramProxyConfiguration? expected, CancellationToken ct)
    {
        var proxies = await SendAsync(TdRequest.Create("getProxies"), ct);
        if (!proxies.TryGetProperty("proxies", out var values) || values.ValueKind != JsonValueKind.Array)
            return false;
        // Only the first enabled entry decides the result. For example, an enabled entry "A":1080
        // matches an expected "a":1080 because the server comparison ignores case, while an
        // enabled retired entry gives false and forces a reapply.
        foreach (var item in values.EnumerateArray())
        {
            if (!TelegramJsonMapper.GetBoolean(item, "is_enabled")) continue;
            // 只把已从用户设置移除的旧内置项视为失效；仍对应当前设置的地址变化或端口变化必须重新提交。
            return expected is not null
                && !IsRetiredDownloadProxy(item)
                && item.TryGetProperty("proxy", out var type)
                && string.Equals(TelegramJsonMapper.GetString(type, "server"), expected.Server, StringComparison.OrdinalIgnoreCase)
                && TelegramJsonMapper.GetInt64(type, "port") == expected.Port;
        }
        // When no entry is enabled, the state counts as applied only if no proxy is expected.
        return expected is null;
    }

    /// <summary>
    /// Retired entries are recognised only by this exact comment text, so they are never edited or
    /// treated as the current proxy.
    /// </summary>
    private static bool IsRetiredDownloadProxy(JsonElement item) => TelegramJsonMapper.GetString(item, "comment") == "TG 历史档案：内置下载加速";

    /// <summary>
    /// Returns the id, cast to int, of the first non-retired entry matching the server (ignoring
    /// case) and the port. Returns null when nothing matches or the response has no proxies array.
    /// </summary>
    private async Task<int?> FindProxyIdAsync(string server, int port, CancellationToken cancellationToken)
    {
        var proxies = await SendAsync(TdRequest.Create("getProxies"), cancellationToken);
        if (!proxies.TryGetProperty("proxies", out var values) || values.ValueKind != JsonValueKind.Array)
            return null;
        foreach (var item in values.EnumerateArray())
        {
            if (IsRetiredDownloadProxy(item)) continue;
            if (item.TryGetProperty("proxy", out var type)
                && string.Equals(TelegramJsonMapper.GetString(type, "server"), server, StringComparison.OrdinalIgnoreCase)
                && TelegramJsonMapper.GetInt64(type, "port") == port)
                return (int)TelegramJsonMapper.GetInt64(item, "id");
        }
        return null;
    }

    public void StartHistorySync(long chatId)
    {
        // The linked source is created before the check, so if a sync for this chat is already
        // registered it is disposed unused.
        var cancellation = CancellationTokenSource.CreateLinkedTokenSource(_shutdown.Token);
        if (!_historySyncs.TryAdd(chatId, cancellation))
        {
            cancellation.Dispose();
            return;
        }
        // Started with CancellationToken.None so the task always runs and its finally block always
        // unregisters and disposes the source.
        _ = Task.Run(async () =>
        {
            // A cancellation is ignored only when it came from this sync's own source. Any other
            // failure marks the chat Failed and publishes a failed progress event.
            try { await SyncHistoryAsync(chatId, cancellation.Token); }
            catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { }
            catch (Exception exception)
            {
                _logger.LogWarning(exception, "同步会话 {ChatId} 历史失败", chatId);
                try
                {
                    await _store.UpdateSyncStateAsync(chatId, HistorySyncState.Failed, exception.Message, _shutdown.Token);
                    await _notifier.PublishAsync("SyncProgress", _account.Id, chatId, null, null, "failed", null,
                        new { error = exception.Message }, _shutdown.Token);
                }
                catch (OperationCanceledException) when (_shutdown.IsCancellationRequested) { }
            }
            finally { _historySyncs.TryRemove(new KeyValuePair<long, CancellationTokenSource>(chatId, cancellation)); cancellation.Dispose(); }
        }, CancellationToken.None);
    }

    public void StartLatestSync(long chatId)
    {
        // Shares the per-chat registration with StartHistorySync, so a latest sync is skipped
        // while a history sync for the chat runs, and the other way round.
        var cancellation = CancellationTokenSource.CreateLinkedTokenSource(_shutdown.Token);
        if (!_historySyncs.TryAdd(chatId, cancellation))
        {
            cancellation.Dispose();
            return;
        }
        _ = Task.Run(async () =>
        {
            // Same handling as the history sync, except that the failure event also reports the
            // chat's collection mode as Paused.
            try { await SyncLatestAsync(chatId, cancellation.Token); }
            catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { }
            catch (Exception exception)
            {
                _logger.LogWarning(exception, "同步会话 {ChatId} 最新消息失败", chatId);
                try
                {
                    await _store.UpdateSyncStateAsync(chatId, HistorySyncState.Failed, exception.Message, _shutdown.Token);
                    await _notifier.PublishAsync("SyncProgress", _account.Id, chatId, null, null, "failed", null,
                        new { error = exception.Message, collectionMode = ChatCollectionMode.Paused }, _shutdown.Token);
                }
                catch (OperationCanceledException) when (_shutdown.IsCancellationRequested) { }
            }
            finally { _historySyncs.TryRemove(new KeyValuePair<long, CancellationTokenSource>(chatId, cancellation)); cancellation.Dispose(); }
        }, CancellationToken.None);
    }

    /// <summary>
    /// Has no effect when no sync is registered for the chat.
    /// </summary>
    public void CancelHistorySync(long chatId)
    {
        // After removal the source is cancelled; the running task's finally block disposes it, and
        // may already have done so when the sync ended at the same moment.
        if (_historySyncs.TryRemove(chatId, out var cancellation))
            try { cancellation.Cancel(); } catch (ObjectDisposedException) { }
    }

    /// <summary>
    /// 返回所有尚未完成或保留的单次采集任务。
    /// </summary>
    public IReadOnlyList<ManualCollectionJob> GetManualCollectionJobs() =>
        _manualJobs.Values.OrderByDescending(job => job.UpdatedAt).ThenBy(job => job.ChatId).ToArray();

    /// <summary>创建一个只采集文本的单次任务；不会下载媒体文件。</summary>
    public Task<ManualCollectionJob> StartManualTextCollectionAsync(
        long chatId,
        ManualTextCollectionRequest request,
        CancellationToken cancellationToken) =>
        StartManualCollectionAsync(chatId, ManualCollectionKind.Text, request.Scope, request, null, cancellationToken);

    /// <summary>创建一个只下载媒体且不写文本记录的单次任务。</summary>
    public Task<ManualCollectionJob> StartManualMediaCollectionAsync(
        long chatId,
        ManualMediaCollectionRequest request,
        CancellationToken cancellationToken) =>
        StartManualCollectionAsync(chatId, ManualCollectionKind.Media, request.Scope, null, request, cancellationToken);

    /// <summary>请求当前运行尽快暂停，并写入 Paused 状态。</summary>
    public async Task<ManualCollectionJob> PauseManualCollectionAsync(Guid jobId, CancellationToken cancellationToken)
    {
        // Throws KeyNotFoundException for an unknown job id before any state check is made.
        var (key, job) = FindManualJob(jobId);
        // Pausing an already paused job returns it unchanged, so repeated requests do nothing.
        if (job.State == ManualCollectionJobState.Paused) return job;
        if (job.State is ManualCollectionJobState.Completed or ManualCollectionJobState.Failed
            or ManualCollectionJobState.Cancelled)
            throw new InvalidOperationException("该单次采集任务已经结束，不能暂停。");
        // A job that is neither finished nor running, for example one restored at start without a
        // live run, cannot be paused.
        if (!_manualRuns.ContainsKey(key)
            || !_manualPauseControls.TryGetValue(key, out var pauseControl))
            throw new InvalidOperationException("该单次采集任务当前没有可暂停的运行实例。");
        // The pause control is given the job's current state, and its ResumeState is written into
        // the saved checkpoint below.
        pauseControl.Pause(job.State);
        // Marks the job Paused and clears Error and CompletedAt. If MutateManualRunAsync returns
        // null, the job found before the pause is returned instead.
        return (await MutateManualRunAsync(key, run => run with
        {
            ResumeState = pauseControl.ResumeState,
            Job = run.Job with
            {
                State = ManualCollectionJobState.Paused,
                Error = null,
                UpdatedAt = DateTimeOffset.UtcNow,
                CompletedAt = null
            }
        }, cancellationToken))?.Job ?? job;
    }

    /// <summary>
    /// Scans all jobs one by one and returns the first job whose id matches, together with its key.
    /// </summary>
    private (ValueTuple<long, ManualCollectionKind> Key, ManualCollectionJob Job) FindManualJob(Guid jobId)
    {
        foreach (var pair in _manualJobs)
            if (pair.Value.Id == jobId) return (pair.Key, pair.Value);
        throw new KeyNotFoundException("单次采集任务不存在。");
    }
}
