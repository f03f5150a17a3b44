/*
 * Finishes history sync runs and takes in live messages for followed chats, with both paths
 * reading and writing the shared store and notifier. RefreshHistoryProgressAsync works out the
 * final message progress from the run checkpoint. It then polls the run's media status, publishing
 * a draining-media update and waking downloads on each pass until nothing is pending, before it
 * sets the collection mode and marks the run completed. HandleMessageAsync filters new or edited
 * messages by follow state, paused mode and date-range scope, then stores each one, applies the
 * media policy and advances the checkpoint.
 */
using System.Text.Json;
using TgArchive.Core;

namespace TgArchive.Infrastructure.TdLib;

internal sealed partial class TelegramAccountSession : IAsyncDisposable
{
    private async Task RefreshHistoryProgressAsync(long chatId, HistoryScope scope, long processedMessageCount,
        HistoryCompletionReason reason, bool historyComplete, CancellationToken cancellationToken)
    {
        // Keeps the chat in the Syncing state while media drains, so it is not shown as Completed
        // until the end of this method.
        await _store.UpdateSyncStateAsync(chatId, HistorySyncState.Syncing, null, cancellationToken);
        var checkpoint = await _store.GetSyncCheckpointAsync(chatId, cancellationToken);
        MessageRecord? cursorMessage = null;
        // The cursor message's send time tells the progress calculation how far the scan reached;
        // without a checkpoint or cursor, null is passed.
        if (checkpoint?.RunCursorMessageId is { } cursorId)
            cursorMessage = await _store.GetMessageAsync(chatId, cursorId, cancellationToken);
        var progress = HistoryMessageProgress.Calculate(scope, processedMessageCount, checkpoint?.RunAnchorAt,
            checkpoint?.RunCutoffAt, cursorMessage?.SentAt, true);

        while (!cancellationToken.IsCancellationRequested)
        {
            var chat = await _store.GetChatAsync(chatId, cancellationToken);
            var current = await _store.GetSyncCheckpointAsync(chatId, cancellationToken);
            // If the chat is unfollowed or leaves History mode during the wait, the method returns
            // without setting the mode or marking completion.
            if (chat?.IsFollowed != true || current?.CollectionMode != ChatCollectionMode.History) return;
            var status = await _store.GetHistoryRunMediaStatusAsync(chatId, cancellationToken);
            // Failed downloads count as settled. For example, 40 ready and 5 failed out of 50
            // gives 90 percent, and an empty run reports 100 instead of dividing by zero.
            var ready = status.Ready + status.Failed;
            var percent = status.Total == 0 ? 100d : Math.Min(100d, ready * 100.0 / status.Total);
            await _notifier.PublishAsync("SyncProgress", _account.Id, chatId, null, null, "draining-media", progress.ProgressPercent, new
            {
                scope, reason, processedMessageCount, processedMessageCountText = processedMessageCount.ToString(),
                expectedMessageCount = progress.ExpectedMessageCount?.ToString(),
                progress.ProgressPercent, progress.IsMessageCountEstimated,
                runScannedThroughAt = progress.RunScannedThroughAt,
                mediaCheckPercent = percent, mediaTotal = status.Total, mediaReady = status.Ready,
                mediaFailed = status.Failed, mediaPending = status.Pending
            }, cancellationToken);
            // While items are still pending, it wakes the downloader and checks again after 750
            // ms.
            if (status.Pending != 0)
            {
                WakeDownloads();
                await Task.Delay(750, cancellationToken);
                continue;
            }
            break;
        }

        // Reads the checkpoint again after draining, so the final progress write carries its
        // current anchors and cutoffs.
        var refreshedCheckpoint = await _store.GetSyncCheckpointAsync(chatId, cancellationToken);
        // Only an All-scope run switches the chat to Realtime collection; any narrower scope freezes
        // it as Paused, which HandleMessageAsync then ignores.
        var collectionMode = scope.Mode == HistoryScopeMode.AllHistory ? ChatCollectionMode.Realtime : ChatCollectionMode.Paused;
        await _store.SetCollectionModeAsync(chatId, collectionMode, cancellationToken);
        await _store.UpdateSyncStateAsync(chatId, HistorySyncState.Completed, null, cancellationToken);
        await _store.UpdateHistoryRunProgressAsync(chatId, refreshedCheckpoint?.RunAnchorMessageId,
            refreshedCheckpoint?.RunAnchorAt, refreshedCheckpoint?.RunCutoffAt,
            refreshedCheckpoint?.MediaRunCutoffAt,
            refreshedCheckpoint?.RunCursorMessageId, processedMessageCount, true, reason, cancellationToken);
        // The completion event always reports 100 as its percent, while the payload still carries
        // the calculated progress.
        await _notifier.PublishAsync("SyncProgress", _account.Id, chatId,
            null, null, scope.Mode == HistoryScopeMode.AllHistory ? "completed" : "scope-completed", 100, new
        {
            scope, reason, processedMessageCount, processedMessageCountText = processedMessageCount.ToString(),
            expectedMessageCount = progress.ExpectedMessageCount?.ToString(),
            progress.ProgressPercent, progress.IsMessageCountEstimated, progress.RunScannedThroughAt,
            historyComplete, collectionMode, retentionDecision = refreshedCheckpoint?.MediaPolicy
        }, cancellationToken);
    }

    private async Task HandleMessageAsync(JsonElement message, bool edited)
    {
        var chatId = TelegramJsonMapper.GetInt64(message, "chat_id");
        var chat = await _store.GetChatAsync(chatId, _shutdown.Token);
        if (chat?.IsFollowed != true) return;
        var checkpoint = await _store.GetSyncCheckpointAsync(chatId, _shutdown.Token);
        // Paused chats take no live messages, new or edited.
        if (checkpoint?.CollectionMode == ChatCollectionMode.Paused) return;
        var sentAt = TelegramJsonMapper.FromUnix(TelegramJsonMapper.GetInt64(message, "date"));
        // In a date-range scope, messages dated outside the range are dropped, but a message with
        // no readable date still passes.
        if (sentAt is not null && checkpoint?.Scope is { } scope && scope.Mode == HistoryScopeMode.DateRange &&
            (scope.IsBeforeStart(sentAt.Value) || scope.IsAfterEnd(sentAt.Value))) return;
        var resolvedStickers = await ResolveCustomEmojiStickersAsync([message], _shutdown.Token);
        var record = TelegramJsonMapper.MapMessage(_account.Id, message, ResolveSenderName(message, chat), resolvedStickers);
        // Marks edits on the record itself and also passes the flag to the upsert.
        if (edited) record = record with { IsEdited = true };
        await _store.UpsertMessageAsync(record, edited, _shutdown.Token);
        // A stored media policy takes priority; otherwise one is built from the scope, falling
        // back to All, and it is validated before use.
        var policy = (checkpoint?.MediaPolicy ?? MediaCollectionPolicy.ForScope(checkpoint?.Scope ?? HistoryScope.All)).Validate();
        await ApplyMediaPolicyAsync(record, policy, false, 0, null, _shutdown.Token);
        WakeDownloads();
        // Moves the checkpoint to this message's id so later syncs know the latest message
        // handled.
        await _store.SaveSyncCheckpointAsync(chatId, record.Id, record.Id, false, null, _shutdown.Token);
        // The event name depends on whether this message was an edit or a new message.
        await _notifier.PublishAsync(edited ? "MessageUpdated" : "NewMessage", _account.Id, chatId, record.Id, null, null, null, null, _shutdown.Token);
    }
}
