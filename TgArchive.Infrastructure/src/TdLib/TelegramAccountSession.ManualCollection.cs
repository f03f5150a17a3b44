/*
 * Resumes paused manual collection jobs and runs the history scan behind a text collection job.
 * Resuming checks the job is paused and still has a live run and pause control, stores the
 * restored phase through MutateManualRunAsync, and only then releases the pause control. The scan
 * loop waits out the account and job pauses, then reads the checkpoint from _manualRunStates. It
 * requests one page of chat history from TDLib at the stored cursor and stores the page's new
 * messages and media. It ends each pass by writing a checkpoint with the next cursor, processed
 * count and completion flag, so the loop and a later resume pick up where the last page stopped.
 */
using System.Text.Json;
using System.Linq;
using TgArchive.Core;

namespace TgArchive.Infrastructure.TdLib;

internal sealed partial class TelegramAccountSession
{
    /// <summary>
    /// Throws when the job is not paused or its run has ended; otherwise returns the job after the
    /// mutation, or the job found up front when the mutation yields null.
    /// </summary>
    public async Task<ManualCollectionJob> ResumeManualCollectionJobAsync(Guid jobId, CancellationToken cancellationToken)
    {
        var (key, job) = FindManualJob(jobId);
        if (job.State != ManualCollectionJobState.Paused)
        {
            throw new InvalidOperationException("该单次采集任务当前没有暂停。");
        }

        // A paused job needs both its run entry and its pause control; without them nothing is
        // waiting to be woken, so resuming is refused.
        if (!_manualRuns.ContainsKey(key) || !_manualPauseControls.TryGetValue(key, out var pauseControl))
        {
            throw new InvalidOperationException("该单次采集任务的运行实例已经结束，无法继续。");
        }

        var resumed = await MutateManualRunAsync(key, current =>
        {
            // The state is checked again inside the mutation because it may have changed after the
            // first check. The pause control is released only after the resumed phase is stored.
            if (current.Job.State != ManualCollectionJobState.Paused)
            {
                throw new InvalidOperationException("该单次采集任务当前没有暂停。");
            }

            // Restores the phase saved when the job was paused (ResumeState) and clears any stored
            // error.
            return current with { Job = current.Job with { State = current.ResumeState, Error = null, UpdatedAt = DateTimeOffset.UtcNow } };
        }, cancellationToken).ConfigureAwait(false);
        pauseControl.Resume();
        return resumed?.Job ?? job;
    }

    /// <summary>
    /// Pages backwards through a chat's history for one manual job, storing messages and tracking
    /// them against jobId. Only the Text kind may scan; other kinds throw before any request is
    /// sent.
    /// </summary>
    private async Task ScanManualCollectionAsync(ChatSummary chat, (long ChatId, ManualCollectionKind Kind) key, Guid jobId, CancellationToken cancellationToken)
    {
        if (key.Kind != ManualCollectionKind.Text)
        {
            throw new InvalidOperationException("下载已归档媒体不得扫描 Telegram 聊天历史。");
        }

        while (!cancellationToken.IsCancellationRequested)
        {
            // The account-wide pause is polled once a second first, then the job-level pause is
            // waited on, so a job paused while the account-wide pause held scans nothing once that
            // pause lifts. Both waits are cancellable.
            await WaitWhilePausedAsync(cancellationToken).ConfigureAwait(false);
            await WaitForManualResumeAsync(key, cancellationToken).ConfigureAwait(false);

            // The checkpoint is read again on every pass because the previous pass, and any
            // mutation made while paused, replace it.
            if (!_manualRunStates.TryGetValue(key, out var state))
            {
                throw new InvalidOperationException("单次采集任务检查点不存在。");
            }

            if (state.ScanComplete)
            {
                break;
            }

            // With no stored text request, a default is built from the job scope with the flags
            // true and false, then validated.
            var textRequest = state.Job.Kind == ManualCollectionKind.Text
                ? (state.TextRequest ?? new ManualTextCollectionRequest(state.Job.Scope, true, false)).Validate()
                : null;
            // A null cursor becomes 0, so the first page starts from the newest message.
            var cursor = state.CursorMessageId ?? 0;
            var expectedTotal = state.Job.Scope.Mode == HistoryScopeMode.RecentMessages
                ? state.Job.ExpectedCount
                : null;
            var request = TdRequest.Create(
                "getChatHistory",
                ("chat_id", chat.Id),
                ("from_message_id", cursor),
                ("offset", 0),
                ("limit", HistoryBatchSize),
                ("only_local", false));
            var response = await SendAsync(request, cancellationToken).ConfigureAwait(false);
            var total = TelegramJsonMapper.GetInt64(response, "total_count");
            // When the server reports a total, the expected count is capped by it; for example, a
            // scope of 500 in a chat with 120 messages expects 120.
            if (state.Job.Scope.Mode == HistoryScopeMode.RecentMessages && total > 0)
            {
                expectedTotal = Math.Min(state.Job.Scope.Value!.Value, total);
            }

            // A missing or empty message array means history is exhausted, so the checkpoint is
            // marked complete with the cursor and count unchanged.
            if (!response.TryGetProperty("messages", out var messages) || messages.ValueKind != JsonValueKind.Array || messages.GetArrayLength() == 0)
            {
                await UpdateManualScanCheckpointAsync(key, cursor, state.Job.ProcessedCount, expectedTotal, true, cancellationToken).ConfigureAwait(false);
                break;
            }

            // Sorting newest first, by date and then by id, means the first message older than the
            // scope start lets the loop below stop the whole batch.
            var received = messages.EnumerateArray()
                .Where(node => node.ValueKind == JsonValueKind.Object)
                .OrderByDescending(node => TelegramJsonMapper.GetInt64(node, "date"))
                .ThenByDescending(node => TelegramJsonMapper.GetInt64(node, "id"))
                .ToArray();
            var receivedIds = received
                .Select(message => TelegramJsonMapper.GetInt64(message, "id"))
                .Where(id => id != 0)
                .Distinct()
                .ToArray();
            // Messages this job already tracked are skipped, so a resumed or repeated page is not
            // counted twice.
            var alreadyTracked = await _store.GetTrackedManualCollectionMessageIdsAsync(jobId, receivedIds, cancellationToken)
                .ConfigureAwait(false);
            var customEmojiStickers = await ResolveCustomEmojiStickersAsync(received, cancellationToken).ConfigureAwait(false);
            var outcomes = new List<ManualCollectionMessageCheckpoint>(received.Length);
            var archivedMediaIds = new HashSet<string>(StringComparer.Ordinal);
            var seenMessageIds = new HashSet<long>();
            // The smallest id seen in the page becomes the next cursor; it stays long.MaxValue
            // only if the page had no nonzero ids.
            var minReceivedId = long.MaxValue;
            var cutoffReached = false;
            foreach (var message in received)
            {
                var messageId = TelegramJsonMapper.GetInt64(message, "id");
                if (messageId == 0)
                {
                    continue;
                }

                // Updated before the duplicate and tracked checks, so the cursor moves past
                // skipped messages too.
                minReceivedId = Math.Min(minReceivedId, messageId);
                if (!seenMessageIds.Add(messageId) || alreadyTracked.Contains(messageId))
                {
                    continue;
                }

                // A message with no usable date is treated as sent now.
                var sentAt = TelegramJsonMapper.FromUnix(TelegramJsonMapper.GetInt64(message, "date")) ?? DateTimeOffset.UtcNow;
                // Messages newer than the scope end are skipped, but older ones in the same page
                // are still examined.
                if (state.Job.Scope.IsAfterEnd(sentAt))
                {
                    continue;
                }

                if (state.Job.Scope.IsBeforeStart(sentAt, state.CutoffAt))
                {
                    cutoffReached = true;
                    break;
                }

                // This counts both what is already stored and what this batch has accepted, so a
                // RecentMessages scope of 100 with 98 processed accepts exactly two more messages.
                if (state.Job.Scope.Mode == HistoryScopeMode.RecentMessages
                    && state.Job.ProcessedCount + outcomes.Count >= state.Job.Scope.Value!.Value)
                {
                    cutoffReached = true;
                    break;
                }

                // Media ids are captured before the upsert, so newMedia holds only media this
                // upsert added to the stored message.
                var existingMessage = await _store.GetMessageAsync(chat.Id, messageId, cancellationToken).ConfigureAwait(false);
                var existingMedia = existingMessage?.Media.Select(media => media.Id).ToHashSet(StringComparer.Ordinal)
                    ?? new HashSet<string>(StringComparer.Ordinal);
                var mapped = TelegramJsonMapper.MapMessage(_account.Id, message, ResolveSenderName(message, chat), customEmojiStickers);
                await _store.UpsertMessageAsync(mapped, false, cancellationToken).ConfigureAwait(false);
                var newMedia = mapped.Media.Where(media => !existingMedia.Contains(media.Id)).ToArray();
                if (state.Job.Kind == ManualCollectionKind.Text)
                {
                    var mediaIds = newMedia.Select(media => media.Id).ToHashSet(StringComparer.Ordinal);
                    // The returned ids are the media chosen for download now; each is marked as a
                    // manual download and gathered for tracking against the job.
                    var downloadNow = await ApplyManualTextPreviewSelectionAsync(
                        mapped,
                        mediaIds,
                        textRequest?.DownloadImagesAndVideoPreviews == true,
                        textRequest?.CompressImagesAndVideoPreviews == true,
                        cancellationToken).ConfigureAwait(false);
                    foreach (var mediaId in downloadNow)
                    {
                        await _store.SetMediaDownloadOriginAsync(
                            mediaId,
                            MediaDownloadOrigin.Manual,
                            cancellationToken).ConfigureAwait(false);
                        archivedMediaIds.Add(mediaId);
                    }
                }
                else if (newMedia.Length > 0)
                {
                    var holdReason = state.Job.Kind == ManualCollectionKind.Text
                        ? "单次文本采集只保留媒体占位，未选择下载图片或视频预览图"
                        : "尚未被本次手动筛选命中，不在下载队列";
                    await _store.ApplyMediaCollectionPolicyAsync(
                        newMedia.ToDictionary(media => media.Id, _ => holdReason, StringComparer.Ordinal),
                        cancellationToken).ConfigureAwait(false);
                }

                // The flag in the checkpoint is true only for the Media kind when the message has
                // media.
                outcomes.Add(new ManualCollectionMessageCheckpoint(
                    mapped.Id,
                    mapped.SentAt,
                    state.Job.Kind == ManualCollectionKind.Media && mapped.Media.Count > 0));
            }

            if (archivedMediaIds.Count > 0)
            {
                await _store.TrackManualCollectionMediaAsync(jobId, archivedMediaIds, cancellationToken).ConfigureAwait(false);
            }

            // The processed count comes from the store after tracking; if the batch accepted
            // nothing, the previous count is kept.
            var processed = outcomes.Count == 0
                ? state.Job.ProcessedCount
                : await _store.TrackManualCollectionMessagesAsync(jobId, outcomes, cancellationToken).ConfigureAwait(false);
            // For example, a page holding ids 900 down to 851 makes the next request start at 851.
            var newCursor = minReceivedId == long.MaxValue ? cursor : minReceivedId;
            // The scan ends on a scope cutoff, on a batch with no usable ids, or when the oldest
            // id equals the cursor, meaning the page made no progress and would repeat forever. In
            // RecentMessages mode it also ends once the stored processed count reaches the scope value,
            // for example 500 of 500.
            var complete = cutoffReached
                || minReceivedId == long.MaxValue
                || minReceivedId == cursor
                || (state.Job.Scope.Mode == HistoryScopeMode.RecentMessages && processed >= state.Job.Scope.Value!.Value);
            // The checkpoint is written before the loop exits, so a resume or restart sees the
            // final cursor and completion state.
            await UpdateManualScanCheckpointAsync(key, newCursor, processed, expectedTotal, complete, cancellationToken).ConfigureAwait(false);
            if (complete)
            {
                break;
            }
        }
    }
}
