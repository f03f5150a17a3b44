/*
 * Keeps the configuration and mutable state of one account's TDLib client, shuts that client down,
 * handles message updates and collects chat history into the archive store. A history sync pages
 * getChatHistory backwards from a stored cursor, maps and stores each message, records it in the
 * history run and passes its attachments to ApplyMediaPolicyAsync, saving progress after every
 * page so a later call resumes from the cursor. Once a checkpoint's scope is complete, a sync only
 * catches up on the latest messages. Manual collection runs change only through
 * MutateManualRunAsync, which serializes changes under _manualStateGate, stores each checkpoint
 * before the in-memory copies and publishes the job after releasing the gate.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;
using TgArchive.Core;

namespace TgArchive.Infrastructure.TdLib;

/// <summary>The session's state, its end, the update handlers beside the update dispatch and the history syncs.</summary>
internal sealed partial class TelegramAccountSession : IAsyncDisposable
{
    /// <summary>
    /// Page size of every getChatHistory request in both syncs; the loops do not count on full
    /// pages and stop on an empty page, a page that does not move the cursor, a scope limit or, in
    /// the latest sync, an already stored message.
    /// </summary>
    private const int HistoryBatchSize = 100;
    /// <summary>
    /// Shared empty result for messages without custom emoji, so those calls allocate nothing;
    /// callers only read it.
    /// </summary>
    private static readonly IReadOnlyDictionary<long, JsonElement> NoStickers = new Dictionary<long, JsonElement>();
    private readonly AccountSummary _account;
    private readonly TelegramCredentials _credentials;
    private readonly string _databaseEncryptionKey;
    private readonly ITdJsonGateway _gateway;
    private readonly IHostStore _hostStore;
    private readonly IArchiveStore _store;
    private readonly ITelegramProxySettingsService _proxySettingsService;
    private readonly IAppPaths _paths;
    private readonly StoragePool _storagePool;
    private readonly IChangeNotifier _notifier;
    private readonly ILogger<TelegramAccountSession> _logger;
    /// <summary>
    /// Polled once a second by WaitWhilePausedAsync before each history page.
    /// </summary>
    private readonly Func<bool> _isPaused;
    /// <summary>
    /// Zero means no TDLib client exists; DisposeAsync then skips the close request, the wait and
    /// RemoveClient.
    /// </summary>
    private int _clientId;
    /// <summary>
    /// Starts as a completed task so DisposeAsync can await it even when no download loop was
    /// started.
    /// </summary>
    private Task _downloadLoop = Task.CompletedTask;
    private bool _proxyConfigurationApplied;
    private TelegramProxyConfiguration? _appliedProxyConfiguration;
    /// <summary>
    /// Environment.TickCount64 of the last download speed notice passed on, zero while there has
    /// been none; it is only changed through Interlocked so that concurrent updates let one notice
    /// through.
    /// </summary>
    private long _speedNoticeAt;

    /// <summary>
    /// Closes the TDLib client (unless logOut already did), waits for authorizationStateClosed,
    /// then stops the loops and detaches the client from the gateway.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        // close is only sent when a client exists and _closed has not completed yet; a failed
        // request is logged at debug level and the shutdown goes on.
        if (_clientId != 0 && !_closed.Task.IsCompleted)
        {
            try { await SendAsync(TdRequest.Create("close"), CancellationToken.None); }
            catch (Exception exception) { _logger.LogDebug(exception, "关闭账号 {AccountId} 的 TDLib 客户端失败", _account.Id); }
        }
        // A timeout is logged and the shutdown continues; because _shutdown is cancelled only
        // after this wait, handlers running while TDLib closes still hold a live token.
        try { if (_clientId != 0) await _closed.Task.WaitAsync(TimeSpan.FromSeconds(10)); }
        catch (TimeoutException) { _logger.LogWarning("账号 {AccountId} 的 TDLib 客户端未在 10 秒内关闭", _account.Id); }
        _shutdown.Cancel();
        // Cancellation of the download loop is the expected way for it to end and is swallowed;
        // any other exception leaves DisposeAsync before RemoveClient and the token source
        // disposal.
        try { await _downloadLoop; }
        catch (OperationCanceledException) { }
        if (_clientId != 0) _gateway.RemoveClient(_clientId);
        _shutdown.Dispose();
    }

    /// <summary>
    /// TDLib errors become exceptions with TDLib's own message; a flood wait (429 with its retry
    /// time) becomes TelegramTransferWait.
    /// </summary>
    internal static void ThrowIfError(JsonElement response)
    {
        // Responses of any other type pass through unchanged.
        if (TelegramJsonMapper.GetType(response) != "error") return;
        var code = TelegramJsonMapper.GetInt64(response, "code");
        var message = TelegramJsonMapper.GetString(response, "message") ?? $"TDLib 错误 {code}";
        // When TelegramTransferWait.From yields null, the error becomes a plain
        // InvalidOperationException carrying TDLib's message, or the code fallback when the
        // message is missing.
        throw TelegramTransferWait.From(code, message) ?? new InvalidOperationException(message);
    }

    /// <summary>
    /// A null mode is neither Paused nor Realtime, so it also reaches StartHistorySync;
    /// SyncHistoryAsync itself switches to SyncLatestAsync once the checkpoint's scope is complete.
    /// </summary>
    internal void StartSyncForMode(long chatId, ChatCollectionMode? mode)
    {
        // Paused chats get no history or latest sync.
        if (mode == ChatCollectionMode.Paused)
            return;
        // Realtime chats only catch up from the latest messages. Every other tracked chat,
        // including one with no checkpoint, restarts a full history sync.
        if (mode == ChatCollectionMode.Realtime)
            StartLatestSync(chatId);
        else
            StartHistorySync(chatId);
    }

    /// <summary>A signed-in session carries the connection as a hint while Telegram is out of reach.</summary>
    private void UpdateConnection(JsonElement update)
    {
        // A missing state yields an empty string, which is not connectionStateReady, so a Ready
        // session then shows the connecting hint.
        var state = update.TryGetProperty("state", out var value) ? TelegramJsonMapper.GetType(value) : string.Empty;
        // Sessions that are not Ready keep their authorization hint untouched.
        if (Authorization.State != AccountRuntimeState.Ready) return;
        Authorization = Authorization with { Hint = state == "connectionStateReady" ? null : "正在连接 Telegram", HintKey = null };
        // On reconnection the download loop is woken so queued files resume without waiting.
        if (state == "connectionStateReady") WakeDownloads();
    }

    /// <summary>Upload limits do not concern an archive; a download notice is passed on at most once in ten minutes.</summary>
    private bool CheckSpeedNotice(JsonElement update)
    {
        // Upload notices return false and leave the timestamp alone.
        if (TelegramJsonMapper.GetBoolean(update, "is_upload")) return false;
        var now = Environment.TickCount64;
        var last = Interlocked.Read(ref _speedNoticeAt);
        // Example: last is 1,000,000 ms; at 1,300,000 only 300,000 ms passed, so false; at
        // 1,600,000 the gap is 600,000, and the caller whose CompareExchange still finds 1,000,000
        // gets true while a concurrent caller gets false.
        return (last == 0 || now - last >= 600_000) && Interlocked.CompareExchange(ref _speedNoticeAt, now, last) == last;
    }

    private async Task HandleMessageContentAsync(JsonElement update)
    {
        var chatId = TelegramJsonMapper.GetInt64(update, "chat_id");
        // Only messages already in the archive are updated; an unknown message or an update
        // without new_content is ignored.
        var existing = await _store.GetMessageAsync(chatId, TelegramJsonMapper.GetInt64(update, "message_id"), _shutdown.Token);
        if (existing is null || !update.TryGetProperty("new_content", out var content)) return;
        var record = TelegramJsonMapper.MapUpdatedContent(_account.Id, existing, content,
            await ResolveCustomEmojiStickersAsync([content], _shutdown.Token));
        await _store.UpsertMessageAsync(record, false, _shutdown.Token);
        var checkpoint = await _store.GetSyncCheckpointAsync(chatId, _shutdown.Token);
        // The chat's stored media policy, else the default for its scope or for All, is applied
        // again with index 0 and no cutoff, and without joining a history run.
        await ApplyMediaPolicyAsync(record, (checkpoint?.MediaPolicy ?? MediaCollectionPolicy.ForScope(checkpoint?.Scope ?? HistoryScope.All)).Validate(),
            false, 0, null, _shutdown.Token);
        // The new content may have queued files, so the download loop is woken.
        WakeDownloads();
        await _notifier.PublishAsync("MessageUpdated", _account.Id, chatId, record.Id, cancellationToken: _shutdown.Token);
    }

    private async Task HandleMessageInteractionInfoAsync(JsonElement update)
    {
        var chatId = TelegramJsonMapper.GetInt64(update, "chat_id");
        var messageId = TelegramJsonMapper.GetInt64(update, "message_id");
        // When interaction_info is absent a default JsonElement is passed on; a notification goes
        // out only when RefreshInteractionStatsAsync returns a result.
        if (await RefreshInteractionStatsAsync(_store, chatId, messageId, _shutdown.Token,
                update.TryGetProperty("interaction_info", out var info) ? info : default) is not null)
            await _notifier.PublishAsync("MessageUpdated", _account.Id, chatId, messageId, cancellationToken: _shutdown.Token);
    }

    /// <summary>Only permanent deletions count; TDLib dropping messages from its cache deletes nothing.</summary>
    private async Task HandleDeleteMessagesAsync(JsonElement update)
    {
        // Any failing check ends the handler without touching the store, including a message_ids
        // value that is not an array.
        if (!TelegramJsonMapper.GetBoolean(update, "is_permanent") || TelegramJsonMapper.GetBoolean(update, "from_cache")
            || !update.TryGetProperty("message_ids", out var ids) || ids.ValueKind != JsonValueKind.Array) return;
        var chatId = TelegramJsonMapper.GetInt64(update, "chat_id");
        // The deletion is recorded with the current UTC time for every listed id, and one
        // MessagesDeleted notification covers the whole update.
        await _store.MarkMessagesDeletedAsync(chatId, ids.EnumerateArray().Select(id => id.GetInt64()).ToArray(), DateTimeOffset.UtcNow, _shutdown.Token);
        await _notifier.PublishAsync("MessagesDeleted", _account.Id, chatId, cancellationToken: _shutdown.Token);
    }

    /// <summary>
    /// Looks up the custom emoji the messages use (text entities and reactions); a failed lookup
    /// keeps the messages with their fallback text.
    /// </summary>
    private async Task<IReadOnlyDictionary<long, JsonElement>> ResolveCustomEmojiStickersAsync(IReadOnlyList<JsonElement> nodes, CancellationToken cancellationToken)
    {
        // Ids from all nodes are merged and deduplicated, so one lookup serves a whole history
        // page.
        var ids = nodes.SelectMany(TelegramJsonMapper.ExtractCustomEmojiIds).Distinct().ToArray();
        if (ids.Length == 0) return NoStickers;
        var result = new Dictionary<long, JsonElement>();
        // getCustomEmojiStickers takes at most 200 ids per call.
        foreach (var chunk in ids.Chunk(200))
        {
            // Example: 450 ids make chunks of 200, 200 and 50, so three requests; a chunk that
            // fails with InvalidOperationException only loses its own stickers, while other
            // exceptions, such as cancellation, leave the method.
            try
            {
                foreach (var (id, sticker) in TelegramJsonMapper.MapCustomEmojiStickers(
                             await SendAsync(TdRequest.Create("getCustomEmojiStickers", ("custom_emoji_ids", chunk)), cancellationToken)))
                    result[id] = sticker;
            }
            catch (InvalidOperationException exception) { _logger.LogDebug(exception, "读取自定义表情失败"); }
        }
        return result;
    }

    /// <summary>
    /// Sticker-formatted media never counts as image or video, even when its MIME type starts with
    /// image/ (matched case-insensitively).
    /// </summary>
    private static bool IsImageMedia(MediaRecord media) =>
        media.StickerFormat is null && media.MimeType.StartsWith("image/", StringComparison.OrdinalIgnoreCase);

    private static bool IsVideoMedia(MediaRecord media) =>
        media.StickerFormat is null && media.MimeType.StartsWith("video/", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Decides each attachment of a message: within the media scope (the first messageIndex
    /// messages of a recent-messages scope, nothing older than mediaCutoffAt) the policy decides,
    /// previews follow DownloadImagesAndVideoPreviews; a null decision queues the file. In a history
    /// run the queued files join the run, so the run drains them before it completes.
    /// </summary>
    private async Task ApplyMediaPolicyAsync(MessageRecord message, MediaCollectionPolicy policy, bool historyRun, int messageIndex,
        DateTimeOffset? mediaCutoffAt, CancellationToken cancellationToken)
    {
        // Messages without attachments cause no store calls.
        if (message.Media.Count == 0) return;
        // && binds tighter than ||, so each clause stands alone; example: with a recent-messages
        // scope of 50, indexes 0 to 49 are in scope and index 50 is out.
        var outOfScope = policy.Scope.Mode == HistoryScopeMode.RecentMessages && messageIndex >= policy.Scope.Value
            || mediaCutoffAt is { } cutoff && message.SentAt < cutoff
            || policy.Scope.IsBeforeStart(message.SentAt) || policy.Scope.IsAfterEnd(message.SentAt);
        var decisions = new Dictionary<string, string?>(StringComparer.Ordinal);
        // A null decision queues the file and a text keeps only a placeholder with that reason;
        // out of scope overrides everything, and previews depend only on
        // DownloadImagesAndVideoPreviews, not on the policy's eligibility check.
        foreach (var media in message.Media)
            decisions[media.Id] = outOfScope ? "超出媒体采集范围，只保留占位"
                : media.IsAuxiliary ? policy.DownloadImagesAndVideoPreviews ? null : "未选择下载图片和视频预览图，只保留占位"
                : policy.GetIneligibilityReason(media, message.Interaction);
        var queued = decisions.Where(pair => pair.Value is null).Select(pair => pair.Key).ToArray();
        await _store.ApplyMediaCollectionPolicyAsync(decisions, cancellationToken);
        // The compression choice is set only for previews that were queued.
        await _store.SetPreviewCompressionAsync(message.Media.Where(media => media.IsAuxiliary && queued.Contains(media.Id)).Select(media => media.Id).ToArray(),
            policy.CompressImagesAndVideoPreviews, cancellationToken, automaticOnly: true);
        // Queued files join the history run only during SyncHistoryAsync, so that run can wait for
        // them before it completes.
        if (historyRun && queued.Length > 0) await _store.TrackHistoryRunMediaAsync(message.ChatId, queued, cancellationToken);
    }

    /// <summary>
    /// Walks the chat's history newest first from the run's cursor until the scope ends or the
    /// history does, storing each message and deciding its media, then lets
    /// RefreshHistoryProgressAsync drain the media and close the run. A finished run only catches
    /// up on the latest messages.
    /// </summary>
    private async Task SyncHistoryAsync(long chatId, CancellationToken cancellationToken)
    {
        var checkpoint = await _store.GetSyncCheckpointAsync(chatId, cancellationToken);
        if (checkpoint?.ScopeComplete == true)
        {
            await SyncLatestAsync(chatId, cancellationToken);
            return;
        }
        var chat = await _store.GetChatAsync(chatId, cancellationToken);
        // A missing or unfollowed chat ends the sync without changing its mode or state.
        if (chat?.IsFollowed != true) return;
        var scope = (checkpoint?.Scope ?? HistoryScope.All).Validate();
        var policy = (checkpoint?.MediaPolicy ?? MediaCollectionPolicy.ForScope(scope)).Validate();
        await _store.SetCollectionModeAsync(chatId, ChatCollectionMode.History, cancellationToken);
        await _store.UpdateSyncStateAsync(chatId, HistorySyncState.Syncing, null, cancellationToken);
        // A cursor of 0 makes getChatHistory start at the newest message; a resumed run continues
        // from the stored cursor and count.
        var cursor = checkpoint?.RunCursorMessageId ?? 0;
        var processed = checkpoint?.RunProcessedMessageCount ?? 0;
        // The anchor is the first message stored in the run and, once set, it is kept across later
        // pages and resumptions.
        var (anchorId, anchorAt) = (checkpoint?.RunAnchorMessageId, checkpoint?.RunAnchorAt);
        // Stays FullHistory unless a scope limit ends the walk, and only then is the scope saved
        // as complete.
        var reason = HistoryCompletionReason.FullHistory;
        var ended = false;
        while (!ended)
        {
            await WaitWhilePausedAsync(cancellationToken);
            var response = await SendAsync(TdRequest.Create("getChatHistory", ("chat_id", chatId), ("from_message_id", cursor),
                ("offset", 0), ("limit", HistoryBatchSize), ("only_local", false)), cancellationToken);
            var messages = Messages(response);
            // Zero ids are ignored; a page with none keeps the cursor, which ends the walk.
            // Example: cursor 500 and page ids 499 to 400 give oldest 400.
            var oldest = messages.Select(message => TelegramJsonMapper.GetInt64(message, "id")).Where(id => id != 0).DefaultIfEmpty(cursor).Min();
            // An empty page, or one that does not move past the cursor, is the start of the chat.
            ended = messages.Length == 0 || oldest == cursor;
            // Messages of the final page are still processed below.
            var stickers = await ResolveCustomEmojiStickersAsync(messages, cancellationToken);
            foreach (var message in messages)
            {
                var sentAt = TelegramJsonMapper.FromUnix(TelegramJsonMapper.GetInt64(message, "date")) ?? DateTimeOffset.UtcNow;
                // Messages newer than the scope's end are skipped and not counted.
                if (scope.IsAfterEnd(sentAt)) continue;
                // Example: with a recent-messages scope of 100, the walk stops at the message met
                // when processed reaches 100, after storing 100.
                if (scope.IsBeforeStart(sentAt, checkpoint?.RunCutoffAt) || scope.Mode == HistoryScopeMode.RecentMessages && processed >= scope.Value)
                {
                    reason = scope.Mode switch
                    {
                        HistoryScopeMode.RecentMessages => HistoryCompletionReason.MessageLimit,
                        HistoryScopeMode.RecentDays => HistoryCompletionReason.DayLimit,
                        _ => HistoryCompletionReason.DateRange
                    };
                    ended = true;
                    break;
                }
                var record = TelegramJsonMapper.MapMessage(_account.Id, message, ResolveSenderName(message, chat), stickers);
                await _store.UpsertMessageAsync(record, false, cancellationToken);
                await _store.TrackHistoryRunMessageAsync(chatId, record.Id, cancellationToken);
                // processed is a long and is clamped to int for the media index.
                await ApplyMediaPolicyAsync(record, policy, true, (int)Math.Min(processed, int.MaxValue), checkpoint?.MediaRunCutoffAt, cancellationToken);
                (anchorId, anchorAt) = (anchorId ?? record.Id, anchorAt ?? record.SentAt);
                processed++;
            }
            // The cursor moves even on the last page, so the saved position matches what was read.
            cursor = oldest;
            // Progress is saved after every page, so a sync that is stopped can resume from this
            // cursor with the same count and anchor.
            await _store.UpdateHistoryRunProgressAsync(chatId, anchorId, anchorAt, checkpoint?.RunCutoffAt, checkpoint?.MediaRunCutoffAt,
                cursor, processed, false, null, cancellationToken);
            // A cursor of 0 is stored as null, and total_count only when positive.
            await _store.SaveSyncCheckpointAsync(chatId, cursor == 0 ? null : cursor, anchorId, ended && reason == HistoryCompletionReason.FullHistory,
                TelegramJsonMapper.GetInt64(response, "total_count") is > 0 and var total ? total : null, cancellationToken);
            await _notifier.PublishAsync("SyncProgress", _account.Id, chatId, status: "syncing",
                payload: new { processedMessageCount = processed }, cancellationToken: cancellationToken);
            WakeDownloads();
        }
        // RefreshHistoryProgressAsync receives why the walk ended and whether it reached the start
        // of the chat.
        await RefreshHistoryProgressAsync(chatId, scope, processed, reason, reason == HistoryCompletionReason.FullHistory, cancellationToken);
    }

    /// <summary>Pages back from the newest message until it reaches the newest one already stored.</summary>
    private async Task SyncLatestAsync(long chatId, CancellationToken cancellationToken)
    {
        var chat = await _store.GetChatAsync(chatId, cancellationToken);
        if (chat?.IsFollowed != true) return;
        var checkpoint = await _store.GetSyncCheckpointAsync(chatId, cancellationToken);
        // With no stored newest id every message is fresh, so the walk pages back to the start of
        // the chat.
        var known = checkpoint?.NewestMessageId ?? 0;
        var policy = (checkpoint?.MediaPolicy ?? MediaCollectionPolicy.ForScope(checkpoint?.Scope ?? HistoryScope.All)).Validate();
        await _store.UpdateSyncStateAsync(chatId, HistorySyncState.Syncing, null, cancellationToken);
        long cursor = 0, newest = known;
        while (true)
        {
            await WaitWhilePausedAsync(cancellationToken);
            var messages = Messages(await SendAsync(TdRequest.Create("getChatHistory", ("chat_id", chatId), ("from_message_id", cursor),
                ("offset", 0), ("limit", HistoryBatchSize), ("only_local", false)), cancellationToken));
            // Only ids above the newest stored one are mapped and stored.
            var fresh = messages.Where(message => TelegramJsonMapper.GetInt64(message, "id") > known).ToArray();
            var stickers = await ResolveCustomEmojiStickersAsync(fresh, cancellationToken);
            foreach (var message in fresh)
            {
                var record = TelegramJsonMapper.MapMessage(_account.Id, message, ResolveSenderName(message, chat), stickers);
                await _store.UpsertMessageAsync(record, false, cancellationToken);
                await ApplyMediaPolicyAsync(record, policy, false, 0, null, cancellationToken);
                newest = Math.Max(newest, record.Id);
            }
            var oldest = messages.Select(message => TelegramJsonMapper.GetInt64(message, "id")).DefaultIfEmpty(cursor).Min();
            // Example: known 1000 and a page of ids 1050 to 951 give 50 fresh of 100, so the loop
            // stops after storing them.
            if (fresh.Length < messages.Length || messages.Length == 0 || oldest == cursor) break;
            cursor = oldest;
        }
        // The checkpoint changes only when a newer message was stored; the state is set to
        // Completed either way.
        if (newest > known) await _store.SaveSyncCheckpointAsync(chatId, null, newest, false, null, cancellationToken);
        await _store.UpdateSyncStateAsync(chatId, HistorySyncState.Completed, null, cancellationToken);
        await _notifier.PublishAsync("SyncProgress", _account.Id, chatId, status: "latest-completed", cancellationToken: cancellationToken);
        WakeDownloads();
    }

    /// <summary>
    /// Non-object entries are dropped; a missing or non-array messages value gives an empty array,
    /// which both syncs take as the end.
    /// </summary>
    private static JsonElement[] Messages(JsonElement response) =>
        response.TryGetProperty("messages", out var messages) && messages.ValueKind == JsonValueKind.Array
            ? messages.EnumerateArray().Where(message => message.ValueKind == JsonValueKind.Object).ToArray()
            : [];

    /// <summary>Collection waits while the coordinator's pause (storage or licence) holds.</summary>
    private async Task WaitWhilePausedAsync(CancellationToken cancellationToken)
    {
        while (_isPaused()) await Task.Delay(1000, cancellationToken);
    }

    public async Task<ManualCollectionJob> CancelManualCollectionAsync(Guid jobId, CancellationToken cancellationToken)
    {
        var (key, job) = FindManualJob(jobId);
        // Jobs already completed, failed or cancelled cannot be cancelled.
        if (job.State is ManualCollectionJobState.Completed or ManualCollectionJobState.Failed or ManualCollectionJobState.Cancelled)
            throw new InvalidOperationException("该单次采集任务已经结束，不能取消。");
        // Cancelled is stored first, so the run ending on its cancelled token finds a finished job.
        var cancelled = await SetManualJobStateAsync(key, ManualCollectionJobState.Cancelled, completedAt: DateTimeOffset.UtcNow,
            cancellationToken: cancellationToken);
        // The run's token is cancelled only after the Cancelled state is stored.
        if (_manualRuns.TryGetValue(key, out var run)) run.Cancel();
        // When the run state is unknown nothing was stored, and the job found earlier is returned
        // unchanged.
        return cancelled?.Job ?? job;
    }

    /// <summary>
    /// Changes a manual run's checkpoint under the state gate, stores it and publishes its job;
    /// null when the run is unknown.
    /// </summary>
    private async Task<ManualCollectionRunCheckpoint?> MutateManualRunAsync((long ChatId, ManualCollectionKind Kind) key,
        Func<ManualCollectionRunCheckpoint, ManualCollectionRunCheckpoint> mutate, CancellationToken cancellationToken)
    {
        ManualCollectionRunCheckpoint run;
        await _manualStateGate.WaitAsync(cancellationToken);
        try
        {
            // Unknown runs return null without storing or publishing anything.
            if (!_manualRunStates.TryGetValue(key, out var current)) return null;
            run = mutate(current);
            // The store is written before the dictionaries, so a failed save leaves memory
            // unchanged, and finally still releases the gate.
            await _store.SaveManualCollectionRunAsync(run, cancellationToken);
            _manualRunStates[key] = run;
            _manualJobs[key] = run.Job;
        }
        finally { _manualStateGate.Release(); }
        // Publishing happens outside the gate, so a slow notifier does not block other mutations.
        await PublishManualJobAsync(run.Job, cancellationToken);
        return run;
    }

    /// <summary>
    /// Error and CompletedAt are overwritten on every call, so omitting them clears any earlier
    /// values.
    /// </summary>
    private Task<ManualCollectionRunCheckpoint?> SetManualJobStateAsync((long ChatId, ManualCollectionKind Kind) key, ManualCollectionJobState state,
        string? error = null, DateTimeOffset? completedAt = null, CancellationToken cancellationToken = default) =>
        MutateManualRunAsync(key, run => run with
        {
            Job = run.Job with { State = state, Error = error, UpdatedAt = DateTimeOffset.UtcNow, CompletedAt = completedAt }
        }, cancellationToken);

    /// <summary>
    /// A run stopped by the session's end keeps its state, so the next Ready resumes it; the job
    /// only tells why it stands still. A cancelled or finished job is left as it is.
    /// </summary>
    private async Task MarkManualCollectionInterruptedAsync((long ChatId, ManualCollectionKind Kind) key)
    {
        // Only active jobs get the interruption note; their state is unchanged.
        if (!_manualJobs.TryGetValue(key, out var job) || job.State is ManualCollectionJobState.Completed
                or ManualCollectionJobState.Failed or ManualCollectionJobState.Cancelled) return;
        try
        {
            // CancellationToken.None lets the note be saved while the session's own token is
            // cancelled; a failure is only logged.
            await MutateManualRunAsync(key, run => run with
            {
                Job = run.Job with { Error = "采集已中断，账号重新连接后继续。", UpdatedAt = DateTimeOffset.UtcNow }
            }, CancellationToken.None);
        }
        catch (Exception exception) { _logger.LogDebug(exception, "记录单次采集中断失败"); }
    }

    private async Task PublishManualJobAsync(ManualCollectionJob job, CancellationToken cancellationToken) =>
        await _notifier.PublishAsync("ManualCollectionChanged", _account.Id, job.ChatId, null, job.Id.ToString(), job.State.ToString(),
            job.Percent, job, cancellationToken);

    /// <summary>
    /// All three media counts are replaced together.
    /// </summary>
    private Task UpdateManualMediaProgressAsync((long ChatId, ManualCollectionKind Kind) key, long total, long ready, long failed,
        CancellationToken cancellationToken) =>
        MutateManualRunAsync(key, run => run with
        {
            Job = run.Job with { SelectedMediaCount = total, ReadyMediaCount = ready, FailedMediaCount = failed, UpdatedAt = DateTimeOffset.UtcNow }
        }, cancellationToken);

    /// <summary>
    /// A null expected count keeps the one already on the job.
    /// </summary>
    private Task UpdateManualScanCheckpointAsync((long ChatId, ManualCollectionKind Kind) key, long cursor, long processed, long? expected,
        bool complete, CancellationToken cancellationToken) =>
        MutateManualRunAsync(key, run => run with
        {
            CursorMessageId = cursor,
            ScanComplete = complete,
            Job = run.Job with { ProcessedCount = processed, ExpectedCount = expected ?? run.Job.ExpectedCount, UpdatedAt = DateTimeOffset.UtcNow }
        }, cancellationToken);
}
