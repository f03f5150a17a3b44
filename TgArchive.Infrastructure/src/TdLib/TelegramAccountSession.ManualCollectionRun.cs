/*
 * Runs one-off manual collection jobs for a chat, one job per chat and kind, each as a background
 * task. Starting a job checks the account and chat, saves a job and checkpoint while holding
 * `_manualStateGate`, publishes the job, and then launches it. Four maps keyed by `(chatId, kind)`
 * hold the shared state: `_manualRuns` holds cancellation sources, `_manualPauseControls` holds
 * pause controllers, `_manualRunStates` holds checkpoints, and `_manualJobs` holds the visible
 * jobs. A run first scans (text only), then picks media and marks it for download, then polls
 * download status every second until it reaches a terminal state. Saved unfinished runs are
 * relaunched by `ResumePersistedManualCollectionsAsync`.
 */
using TgArchive.Core;
namespace TgArchive.Infrastructure.TdLib;
internal sealed partial class TelegramAccountSession : IAsyncDisposable
{
    /// <summary>
    /// The checks run in this order: account ready, chat exists, chat followed, chat not a demo, no
    /// active job of the same kind. Only after they pass is the job saved and launched. The
    /// returned job is the one that was published, which for media jobs is the copy returned by the
    /// store.
    /// </summary>
    private async Task<ManualCollectionJob> StartManualCollectionAsync(
        long chatId,
        ManualCollectionKind kind,
        HistoryScope scope,
        ManualTextCollectionRequest? textRequest,
        ManualMediaCollectionRequest? mediaRequest,
        CancellationToken cancellationToken)
    {
        if (Authorization.State != AccountRuntimeState.Ready)
        {
            throw new InvalidOperationException("账号尚未连接 Telegram，暂时无法开始单次采集。");
        }

        var chat = await _store.GetChatAsync(chatId, cancellationToken)
            ?? throw new KeyNotFoundException("会话不存在。");
        if (!chat.IsFollowed)
        {
            throw new InvalidOperationException("请先将会话加入采集列表。");
        }

        if (chat.IsDemo)
        {
            throw new InvalidOperationException("演示会话不能执行 Telegram 单次采集。");
        }

        // The key includes the kind, so one chat can run a text job and a media job at the same
        // time.
        var key = (chatId, kind);
        // `&&` binds tighter than `||`, so either condition blocks the start: a registered run
        // whose token is not yet cancelled, or a job still in `Queued`, `Running`, `DrainingMedia`
        // or `Paused`.
        if (_manualRuns.TryGetValue(key, out var activeRun) && !activeRun.IsCancellationRequested
            || _manualJobs.TryGetValue(key, out var activeJob)
            && activeJob.State is ManualCollectionJobState.Queued or ManualCollectionJobState.Running
                or ManualCollectionJobState.DrainingMedia or ManualCollectionJobState.Paused)
        {
            throw new InvalidOperationException(kind == ManualCollectionKind.Text
                ? "该会话正在采集聊天记录，请等待本次任务完成。"
                : "该会话正在下载已归档媒体，请等待本次任务完成。");
        }

        var now = DateTimeOffset.UtcNow;
        var scopeValue = scope.Validate();
        // When the caller gives no text request, a default is built from the validated scope.
        // Media jobs get no text request, and text jobs get no media request.
        var validatedTextRequest = kind == ManualCollectionKind.Text
            ? (textRequest ?? new(scopeValue, true, false)).Validate()
            : null;
        // The media request may still be null here. On resume, such a media job is failed instead
        // of relaunched.
        var validatedMediaRequest = kind == ManualCollectionKind.Media ? mediaRequest?.Validate() : null;
        // The job starts `Queued` with all counters at zero and with equal created and updated
        // times. The scope value is copied into the extra field only for `RecentMessages` mode.
        // `ResumeState` records the phase the run should enter.
        var job = new ManualCollectionJob(
            Guid.NewGuid(),
            _account.Id,
            chatId,
            kind,
            ManualCollectionJobState.Queued,
            scopeValue,
            scopeValue.Mode == HistoryScopeMode.RecentMessages ? scopeValue.Value : null,
            0,
            0,
            0,
            0,
            now,
            now)
        {
            ResumeState = ManualCollectionJobState.Running
        };
        // `ScanComplete` is false, so a text run scans before selecting media. The cutoff is fixed
        // now from the scope, not recomputed later.
        var run = new ManualCollectionRunCheckpoint(
            job,
            ManualCollectionJobState.Running,
            validatedMediaRequest,
            ScanComplete: false,
            CutoffAt: ArchiveStore.CalculateHistoryCutoff(scopeValue))
        {
            TextRequest = validatedTextRequest
        };

        // The first duplicate check ran without the gate, so two concurrent starts could both pass
        // it. This re-check under the gate lets only one of them save.
        await _manualStateGate.WaitAsync(cancellationToken);
        try
        {
            if (_manualJobs.TryGetValue(key, out activeJob)
                && activeJob.State is ManualCollectionJobState.Queued or ManualCollectionJobState.Running
                    or ManualCollectionJobState.DrainingMedia or ManualCollectionJobState.Paused)
            {
                throw new InvalidOperationException("该会话已有同类型单次采集任务正在运行。");
            }
            if (kind == ManualCollectionKind.Media)
            {
                // A media run throws when its checkpoint still has `ScanComplete` false. The
                // checkpoint and job returned by this save therefore replace the local ones.
                run = await _store.SaveArchivedMediaCollectionRunAsync(run, cancellationToken);
                job = run.Job;
            }
            else
            {
                await _store.SaveManualCollectionRunAsync(run, cancellationToken);
            }
            // The in-memory maps are updated only after the save succeeds, so a failed save leaves
            // no half-registered job.
            _manualRunStates[key] = run;
            _manualJobs[key] = job;
        }
        finally
        {
            _manualStateGate.Release();
        }
        // Publishing and launching happen after the gate is released.
        await PublishManualJobAsync(job, cancellationToken);
        LaunchManualCollectionRun(chat, run);
        return job;
    }

    /// <summary>
    /// Registers a cancellation source linked to `_shutdown` and a pause control, then starts the
    /// run. If the second `TryAdd` fails, the first registration is undone so the key is not left
    /// blocked.
    /// </summary>
    private void LaunchManualCollectionRun(ChatSummary chat, ManualCollectionRunCheckpoint run)
    {
        var key = (chat.Id, run.Job.Kind);
        var runCancellation = CancellationTokenSource.CreateLinkedTokenSource(_shutdown.Token);
        if (!_manualRuns.TryAdd(key, runCancellation))
        {
            runCancellation.Dispose();
            throw new InvalidOperationException("该会话已有同类型单次采集任务正在运行。");
        }
        var pauseControl = new ManualCollectionPauseControl();
        // The controller is told the phase first, then paused if the saved job was `Paused`. A
        // resumed paused job then waits instead of running.
        pauseControl.SetPhase(run.ResumeState);
        if (run.Job.State == ManualCollectionJobState.Paused)
        {
            pauseControl.Pause(run.ResumeState);
        }
        if (!_manualPauseControls.TryAdd(key, pauseControl))
        {
            _manualRuns.TryRemove(key, out _);
            runCancellation.Dispose();
            throw new InvalidOperationException("该会话已有同类型单次采集任务控制器。");
        }
        // The task is started with `CancellationToken.None` so it starts even after cancellation
        // and its `finally` cleanup always runs. Outcomes are recorded only through the job state.
        _ = Task.Run(async () =>
        {
            try
            {
                await RunManualCollectionAsync(chat, run.Job.Id, runCancellation.Token);
            }
            catch (OperationCanceledException) when (_shutdown.IsCancellationRequested || runCancellation.IsCancellationRequested)
            {
                // Only cancellation caused by shutdown or this run's own source counts as an
                // interruption. Any other exception, including a cancellation from elsewhere,
                // marks the job `Failed` with the exception message.
                await MarkManualCollectionInterruptedAsync(key);
            }
            catch (Exception exception)
            {
                await SetManualJobStateAsync(
                    key,
                    ManualCollectionJobState.Failed,
                    exception.Message,
                    DateTimeOffset.UtcNow);
            }
            finally
            {
                // Removing both registrations frees the key for a later start or resume.
                _manualRuns.TryRemove(key, out _);
                _manualPauseControls.TryRemove(key, out _);
                runCancellation.Dispose();
            }
        }, CancellationToken.None);
    }

    /// <summary>
    /// Relaunches saved checkpoints in unfinished states, oldest `CreatedAt` first, and skips keys
    /// that already have a running task.
    /// </summary>
    private async Task ResumePersistedManualCollectionsAsync(CancellationToken cancellationToken)
    {
        foreach (var run in _manualRunStates.Values
            .Where(item => item.Job.State is ManualCollectionJobState.Queued or ManualCollectionJobState.Running
                or ManualCollectionJobState.DrainingMedia or ManualCollectionJobState.Paused)
            .OrderBy(item => item.Job.CreatedAt))
        {
            var key = (run.Job.ChatId, run.Job.Kind);
            if (_manualRuns.ContainsKey(key))
            {
                continue;
            }
            var chat = await _store.GetChatAsync(run.Job.ChatId, cancellationToken);
            // An unfollowed chat whose collection is held is skipped. Its job is left unchanged,
            // neither relaunched nor failed.
            if (chat is not null && !chat.IsFollowed
                && await _store.IsCollectionHeldAsync(chat.Id, cancellationToken))
            {
                continue;
            }
            // The failure message follows the same order as the conditions: missing chat,
            // unfollowed, demo, then a media job with no request.
            if (chat is null || !chat.IsFollowed || chat.IsDemo
                || run.Job.Kind == ManualCollectionKind.Media && run.MediaRequest is null)
            {
                var message = chat is null
                    ? "原会话已不存在，无法恢复单次采集任务。"
                    : !chat.IsFollowed
                        ? "会话已移出采集列表，无法恢复单次采集任务。"
                        : chat.IsDemo
                            ? "演示会话不能恢复 Telegram 单次采集任务。"
                            : "单次媒体任务的筛选参数已损坏，无法恢复。";
                await SetManualJobStateAsync(
                    key,
                    ManualCollectionJobState.Failed,
                    message,
                    DateTimeOffset.UtcNow,
                    cancellationToken);
                continue;
            }
            LaunchManualCollectionRun(chat, run);
        }
    }

    /// <summary>
    /// Each phase re-reads the checkpoint from `_manualRunStates`, because helper methods replace
    /// it there rather than changing the local `run`.
    /// </summary>
    private async Task RunManualCollectionAsync(ChatSummary chat, Guid jobId, CancellationToken cancellationToken)
    {
        var (key, _) = FindManualJob(jobId);
        // Waiting before any work makes a job that was saved as `Paused` hold here until it is
        // resumed.
        await WaitForManualResumeAsync(key, cancellationToken);
        if (!_manualRunStates.TryGetValue(key, out var run))
        {
            throw new InvalidOperationException("单次采集任务检查点不存在。");
        }
        // A job that had already reached `DrainingMedia` goes back to that phase. Below, such a
        // job skips selection and goes straight to polling.
        await SetManualJobPhaseAsync(
            key,
            run.ResumeState == ManualCollectionJobState.DrainingMedia ? ManualCollectionJobState.DrainingMedia : ManualCollectionJobState.Running,
            cancellationToken);
        // Only text jobs scan here. A media job without a completed scan checkpoint is treated as
        // broken data.
        if (!run.ScanComplete)
        {
            if (run.Job.Kind == ManualCollectionKind.Media)
            {
                throw new InvalidDataException("媒体采集任务缺少已冻结的范围检查点，请重新创建该任务。");
            }
            await ScanManualCollectionAsync(chat, key, jobId, cancellationToken);
        }

        // Scanning replaced the checkpoint record in the map, so the local copy is stale.
        run = _manualRunStates[key];
        var textRequest = run.Job.Kind == ManualCollectionKind.Text
            ? (run.TextRequest ?? new(run.Job.Scope, true, false)).Validate()
            : null;
        // A text job that does not download images or video previews completes right after
        // scanning, with no media phase.
        if (run.Job.Kind == ManualCollectionKind.Text
            && textRequest?.DownloadImagesAndVideoPreviews != true)
        {
            await WaitForManualResumeAsync(key, cancellationToken);
            await SetManualJobStateAsync(key, ManualCollectionJobState.Completed, completedAt: DateTimeOffset.UtcNow, cancellationToken: cancellationToken);
            return;
        }

        if (run.ResumeState != ManualCollectionJobState.DrainingMedia)
        {
            if (run.Job.Kind == ManualCollectionKind.Media)
            {
                var mediaRequest = run.MediaRequest?.Validate()
                    ?? throw new InvalidOperationException("单次媒体任务缺少筛选参数。");
                var candidates = await _store.GetManualCollectionMediaCandidatesAsync(jobId, cancellationToken);
                var selectedCandidates = SelectManualMediaCandidates(
                    candidates,
                    mediaRequest,
                    await _hostStore.GetMediaHeatWeightsAsync(cancellationToken));
                // The set uses ordinal comparison, so a media id reached through several
                // candidates is marked and tracked only once.
                var eligibleIds = new HashSet<string>(StringComparer.Ordinal);
                foreach (var candidate in selectedCandidates)
                {
                    // Pause is checked before each message and each media id, so a pause takes
                    // effect within a long loop rather than only at its end.
                    await WaitForManualResumeAsync(key, cancellationToken);
                    // A candidate whose message is no longer stored is skipped silently.
                    var message = await _store.GetMessageAsync(chat.Id, candidate.MessageId, cancellationToken);
                    if (message is not null)
                    {
                        foreach (var mediaId in await ApplyManualMediaSelectionAsync(message, mediaRequest, cancellationToken))
                        {
                            eligibleIds.Add(mediaId);
                        }
                    }
                }
                foreach (var mediaId in eligibleIds)
                {
                    await WaitForManualResumeAsync(key, cancellationToken);
                    await _store.SetMediaDownloadOriginAsync(
                        mediaId,
                        MediaDownloadOrigin.Manual,
                        cancellationToken);
                }
                await _store.TrackManualCollectionMediaAsync(jobId, eligibleIds, cancellationToken);
            }
            var selectedStatus = await _store.GetManualCollectionMediaStatusAsync(jobId, cancellationToken);
            await UpdateManualMediaProgressAsync(
                key,
                selectedStatus.Total,
                selectedStatus.Ready,
                selectedStatus.Failed,
                cancellationToken);
            // With nothing selected, the job completes without entering `DrainingMedia`.
            if (selectedStatus.Total == 0)
            {
                await WaitForManualResumeAsync(key, cancellationToken);
                await SetManualJobStateAsync(key, ManualCollectionJobState.Completed, completedAt: DateTimeOffset.UtcNow, cancellationToken: cancellationToken);
                return;
            }
            // Downloads are woken before the phase is saved as `DrainingMedia`. After that, a
            // restart skips selection and only polls.
            WakeDownloads();
            await WaitForManualResumeAsync(key, cancellationToken);
            await SetManualJobPhaseAsync(key, ManualCollectionJobState.DrainingMedia, cancellationToken);
        }

        while (!cancellationToken.IsCancellationRequested)
        {
            await WaitForManualResumeAsync(key, cancellationToken);
            var selectedStatus = await _store.GetManualCollectionMediaStatusAsync(jobId, cancellationToken);
            // Progress is written only when a counter differs from the current job. An unchanged
            // poll causes no update.
            if (!_manualJobs.TryGetValue(key, out var activeJob)
                || activeJob.SelectedMediaCount != selectedStatus.Total
                || activeJob.ReadyMediaCount != selectedStatus.Ready
                || activeJob.FailedMediaCount != selectedStatus.Failed)
            {
                await UpdateManualMediaProgressAsync(
                    key,
                    selectedStatus.Total,
                    selectedStatus.Ready,
                    selectedStatus.Failed,
                    cancellationToken);
            }
            // The loop ends only when the store reports a terminal status or the token is
            // cancelled. `Task.Delay` also throws on cancellation.
            if (selectedStatus.IsTerminal) break;
            WakeDownloads();
            await Task.Delay(1000, cancellationToken);
        }
        await WaitForManualResumeAsync(key, cancellationToken);
        await SetManualJobStateAsync(
            key,
            ManualCollectionJobState.Completed,
            completedAt: DateTimeOffset.UtcNow,
            cancellationToken: cancellationToken);
    }

    /// <summary>
    /// With no registered controller, the wait completes immediately.
    /// </summary>
    private Task WaitForManualResumeAsync((long ChatId, ManualCollectionKind Kind) key, CancellationToken cancellationToken)
    {
        return _manualPauseControls.TryGetValue(key, out var pauseControl)
            ? pauseControl.WaitAsync(cancellationToken)
            : Task.CompletedTask;
    }

    /// <summary>
    /// The controller and the checkpoint's `ResumeState` always get the real phase. The visible job
    /// shows `Paused` while paused, so resuming can restore the phase. Any error and completion
    /// time are cleared.
    /// </summary>
    private async Task SetManualJobPhaseAsync(
        (long ChatId, ManualCollectionKind Kind) key,
        ManualCollectionJobState state,
        CancellationToken cancellationToken)
    {
        _manualPauseControls.TryGetValue(key, out var pauseControl);
        pauseControl?.SetPhase(state);
        await MutateManualRunAsync(
            key,
            run => run with
            {
                ResumeState = state,
                Job = run.Job with
                {
                    State = pauseControl?.IsPaused == true ? ManualCollectionJobState.Paused : state,
                    Error = null,
                    UpdatedAt = DateTimeOffset.UtcNow,
                    CompletedAt = null
                }
            },
            cancellationToken);
    }

    /// <summary>
    /// With no interaction threshold and `TopN` 0, every candidate is chosen. Thresholds are
    /// alternatives: a candidate passes if it meets any threshold above zero, and missing
    /// interaction counts as 0. For example, `MinReactionCount` 5 with `MinViewCount` 0 rejects a
    /// candidate with 3 reactions and 1000 views.
    /// </summary>
    internal static IReadOnlyList<ManualCollectionMediaCandidate> SelectManualMediaCandidates(
        IReadOnlyList<ManualCollectionMediaCandidate> candidates,
        ManualMediaCollectionRequest request,
        MediaHeatWeights? heatWeights = null)
    {
        var hasInteractionFilter = request.MinReactionCount > 0
            || request.MinViewCount > 0
            || request.MinForwardCount > 0
            || request.MinReplyCount > 0;
        var selected = new HashSet<long>();
        if (!hasInteractionFilter && request.TopN == 0)
        {
            foreach (var candidate in candidates) selected.Add(candidate.MessageId);
        }
        else if (hasInteractionFilter)
        {
            foreach (var candidate in candidates)
            {
                var interaction = candidate.Interaction;
                if (!(request.MinReactionCount > 0 && (interaction?.ReactionCount ?? 0) >= request.MinReactionCount
                    || request.MinViewCount > 0 && (interaction?.ViewCount ?? 0) >= request.MinViewCount
                    || request.MinForwardCount > 0 && (interaction?.ForwardCount ?? 0) >= request.MinForwardCount
                    || request.MinReplyCount > 0 && (interaction?.ReplyCount ?? 0) >= request.MinReplyCount))
                {
                    continue;
                }
                selected.Add(candidate.MessageId);
            }
        }

        // `TopN` adds the highest-heat candidates to any filter result. Ties go to the later
        // `SentAt`, then the larger `MessageId`. Without given weights, `MediaHeatWeights.Default`
        // is used.
        if (request.TopN > 0)
        {
            foreach (var candidate in candidates
                .OrderByDescending(candidate => (heatWeights ?? MediaHeatWeights.Default)
                    .Calculate(candidate.Interaction))
                .ThenByDescending(candidate => candidate.SentAt)
                .ThenByDescending(candidate => candidate.MessageId)
                .Take(request.TopN))
            {
                selected.Add(candidate.MessageId);
            }
        }

        // The output keeps the input order, not the heat order. Duplicate candidate entries with
        // the same `MessageId` are all returned.
        return candidates.Where(candidate => selected.Contains(candidate.MessageId)).ToArray();
    }

    /// <summary>
    /// A selected media item gets a null reason, meaning download. A new but unselected item gets a
    /// placeholder reason chosen by content type. An older unselected item gets no decision and is
    /// left untouched. Compression is set on the selected media except sticker presentation assets.
    /// The selected ids are returned.
    /// </summary>
    private async Task<IReadOnlyList<string>> ApplyManualTextPreviewSelectionAsync(
        MessageRecord message,
        IReadOnlySet<string> newMediaIds,
        bool includeImagesAndVideoPreviews,
        bool compress,
        CancellationToken cancellationToken)
    {
        var selectedMedia = SelectManualTextPresentationMedia(message, includeImagesAndVideoPreviews);
        var selectedIds = selectedMedia.Select(media => media.Id).ToHashSet(StringComparer.Ordinal);
        var unselectedReason = message.ContentType.Equals("messagePhoto", StringComparison.OrdinalIgnoreCase)
            ? "本次文本采集每条图片消息只下载一张主图，其余媒体只保留占位"
            : message.ContentType is "messageVideo" or "messageAnimation" or "messageVideoNote"
                ? "本次文本采集每条视频只下载一张预览图，视频原文件只保留占位"
                : message.ContentType is "messageSticker" or "messageAnimatedEmoji"
                    ? "贴纸或动态表情的原件与预览图作为消息内容下载，其他辅助媒体只保留占位"
                    : "本次文本采集未选择下载此类媒体，只保留占位";
        var decisions = new Dictionary<string, string?>(StringComparer.Ordinal);
        foreach (var media in message.Media)
        {
            if (selectedIds.Contains(media.Id)) decisions[media.Id] = null;
            else if (newMediaIds.Contains(media.Id)) decisions[media.Id] = unselectedReason;
        }
        await _store.SetPreviewCompressionAsync(
            selectedMedia
                .Where(media => !MediaPreviewPolicy.IsStickerPresentationAsset(media, message.ContentType))
                .Select(media => media.Id)
                .ToArray(),
            compress,
            cancellationToken);
        await _store.ApplyMediaCollectionPolicyAsync(decisions, cancellationToken);
        return selectedIds.ToArray();
    }

    /// <summary>
    /// Sticker presentation assets are always included. The image or video preview is added only
    /// when requested and not already in the list.
    /// </summary>
    internal static IReadOnlyList<MediaRecord> SelectManualTextPresentationMedia(
        MessageRecord message,
        bool includeImagesAndVideoPreviews)
    {
        var presentation = message.Media
            .Where(media => MediaPreviewPolicy.IsStickerPresentationAsset(media, message.ContentType))
            .ToList();
        if (includeImagesAndVideoPreviews)
        {
            var preview = SelectManualTextPreviewMedia(message);
            if (preview is not null && presentation.All(media => media.Id != preview.Id)) presentation.Add(preview);
        }
        return presentation;
    }

    internal static MediaRecord? SelectManualTextPreviewMedia(MessageRecord message)
    {
        // For photos, non-auxiliary images sort first because `false` orders before `true`, then
        // the largest size wins. This content-type match ignores case, while the video match below
        // is exact.
        if (message.ContentType.Equals("messagePhoto", StringComparison.OrdinalIgnoreCase))
        {
            return message.Media
                .Where(IsImageMedia)
                .OrderBy(media => media.IsAuxiliary)
                .ThenByDescending(media => media.SizeBytes)
                .FirstOrDefault();
        }

        // For video, animation or video-note messages, the largest image that is auxiliary or has
        // "thumbnail" in its media type is chosen. Other content types have no preview.
        return message.ContentType is "messageVideo" or "messageAnimation" or "messageVideoNote"
            ? message.Media
                .Where(media => IsImageMedia(media) && (media.IsAuxiliary || media.MediaType.Contains("thumbnail", StringComparison.OrdinalIgnoreCase)))
                .OrderByDescending(media => media.SizeBytes)
                .FirstOrDefault()
            : null;
    }

    /// <summary>
    /// The largest non-auxiliary video decides preview-only mode, which applies when videos are set
    /// to preview only or that video exceeds `MaxSizeBytes`. For example, with a limit of
    /// 50,000,000 and an 80,000,000-byte video, only video previews and sticker assets get a null
    /// reason, and everything else gets the limit reason.
    /// </summary>
    private async Task<IReadOnlyList<string>> ApplyManualMediaSelectionAsync(
        MessageRecord message,
        ManualMediaCollectionRequest request,
        CancellationToken cancellationToken)
    {
        var largestPrimaryVideo = message.Media
            .Where(media => !media.IsAuxiliary && IsVideoMedia(media))
            .OrderByDescending(media => media.SizeBytes)
            .FirstOrDefault();
        var previewOnlyLargeVideo = largestPrimaryVideo is not null
            && (request.PreviewOnlyVideos
                || request.MaxSizeBytes is { } mediaLimit && largestPrimaryVideo.SizeBytes > mediaLimit);
        var decisions = new Dictionary<string, string?>(StringComparer.Ordinal);
        var eligible = new List<string>();
        foreach (var media in message.Media)
        {
            var isPresentationMedia = MediaPreviewPolicy.IsVideoPreview(media, message.ContentType)
                || MediaPreviewPolicy.IsStickerPresentationAsset(media, message.ContentType);
            // Outside preview-only mode, auxiliary media is skipped unless it is presentation
            // media, and primary media over the limit is skipped. Everything else gets a null
            // reason.
            var reason = previewOnlyLargeVideo
                ? isPresentationMedia
                    ? null
                    : request.PreviewOnlyVideos
                        ? "本次手动采集设置为视频只下载预览图"
                        : $"视频大于本次最大单文件限制（{request.MaxSizeBytes} 字节），仅下载预览图"
                : media.IsAuxiliary ? isPresentationMedia ? null : "辅助媒体不作为本次主文件下载"
                : request.MaxSizeBytes is { } maxSize && media.SizeBytes > maxSize ? $"媒体大于本次最大单文件限制（{maxSize} 字节）"
                : null;
            decisions[media.Id] = reason;
            if (reason is null && (!media.IsAuxiliary || isPresentationMedia)) eligible.Add(media.Id);
        }
        // Compression is turned off for every eligible id before the download decisions are
        // applied.
        await _store.SetPreviewCompressionAsync(eligible, false, cancellationToken);
        await _store.ApplyMediaCollectionPolicyAsync(decisions, cancellationToken);
        return eligible;
    }
}
