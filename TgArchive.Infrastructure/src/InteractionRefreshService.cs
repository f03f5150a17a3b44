/*
 * StartAsync builds a bulk job by gathering candidates from each chosen account's archive, stores
 * them as numbered items, and starts a worker task for the job. The single _runGate lets one job
 * process at a time while later workers wait. Pause and cancel stop a worker through its linked
 * token and await it before writing the new state. After its items are handled, a job with
 * ApplyHotRule calls QueueAsync, which reuses PreviewAsync's selection and records a run tagged
 * with the mode kept in _modes. ExecuteAsync restarts a leftover active job, then checks the daily
 * schedule every minute.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using TgArchive.Core;
using TgArchive.Infrastructure.TdLib;

namespace TgArchive.Infrastructure;

/// <summary>
/// Interaction refresh of one media item's message or of many (a job persisted as job + items, run
/// in the background one job and one account at a time), the hot-download policy with its preview
/// and runs, and the daily scheduled refresh, checked once a minute.
/// </summary>
public sealed class InteractionRefreshService(
    IHostStore hostStore, IArchiveStoreFactory archives, ITelegramRuntimeCoordinator runtime, TimeProvider clock,
    ILogger<InteractionRefreshService> logger) : BackgroundService, IInteractionRefreshService
{
    /// <summary>
    /// Pending items fetched per round. Each round is split by account and chat, so one runtime
    /// call covers at most 50 messages.
    /// </summary>
    private const int BatchSize = 50;
    /// <summary>
    /// Held by a worker across ProcessAsync, so only one job processes at a time.
    /// </summary>
    private readonly SemaphoreSlim _runGate = new(1, 1);
    /// <summary>
    /// Parent of every worker's stop source, so StopAsync cancels all workers at once.
    /// </summary>
    private readonly CancellationTokenSource _shutdown = new();
    /// <summary>
    /// Per job, the worker's stop source and task. Entries leave only through StopWorkerAsync, and
    /// StartWorker overwrites an existing one.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, (CancellationTokenSource Stop, Task Task)> _workers = new();
    /// <summary>
    /// Run mode per job, kept in memory only. A job resumed after a restart falls back to
    /// RefreshedData when its hot rule runs.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, HotDownloadRunMode> _modes = new();
    /// <summary>
    /// End of the flood wait a job's worker is sleeping through; GetJobAsync reads it to report the
    /// remaining time.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, DateTimeOffset> _floodWaits = new();

    public async Task<InteractionRefreshResult> RefreshSingleAsync(Guid accountId, string mediaId, CancellationToken cancellationToken = default)
    {
        // AccountsAsync with allAccounts false returns exactly one id, or throws when the account
        // is missing.
        var store = archives.For((await AccountsAsync(false, accountId, cancellationToken))[0]);
        var media = (await store.GetInteractionRefreshCandidatesByMediaIdsAsync([mediaId], cancellationToken)).FirstOrDefault()
            ?? throw new KeyNotFoundException("媒体不存在。");
        // Marked Refreshing before the runtime call, so the archive shows the message as in
        // progress.
        await store.UpdateInteractionRefreshStateAsync(media.ChatId, media.MessageId, InteractionRefreshState.Refreshing, null, cancellationToken);
        InteractionRefreshResult result;
        try
        {
            // When the runtime returns no entry for this message, the result is NotFound.
            result = (await runtime.RefreshMessageInteractionsAsync(accountId, media.ChatId, [media.MessageId], cancellationToken))
                .FirstOrDefault(item => item.MessageId == media.MessageId) ?? new(media.MessageId, InteractionRefreshItemState.NotFound);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // Any failure other than cancellation becomes Failed. A flood wait adds its end as a
            // round-trip ISO 8601 string, e.g. 30 s gives now + 30 s. This path does not touch
            // _floodWaits.
            result = new(media.MessageId, InteractionRefreshItemState.Failed, Error: exception.Message)
            {
                FloodWaitUntil = exception is TelegramTransferWait wait ? clock.GetUtcNow().AddSeconds(wait.Seconds).ToString("O") : null
            };
        }
        // The item outcome is translated into the archive's refresh state through RefreshState.
        await store.UpdateInteractionRefreshStateAsync(media.ChatId, media.MessageId, RefreshState(result.State), result.Error, cancellationToken);
        return result;
    }

    /// <summary>
    /// A user-started bulk job labels any hot-download run it triggers as RefreshedData.
    /// </summary>
    public Task<InteractionRefreshJob> StartBulkAsync(InteractionRefreshRequest request, CancellationToken cancellationToken = default)
        => StartAsync(request, HotDownloadRunMode.RefreshedData, cancellationToken);

    public async Task<InteractionRefreshJob?> GetJobAsync(Guid jobId, CancellationToken cancellationToken = default)
    {
        if (await hostStore.GetInteractionRefreshJobAsync(jobId, cancellationToken) is not { } job) return null;
        // A wait ending 12.3 s from now reports 13 seconds; one already past reports 0.
        DateTimeOffset? floodWaitUntil = _floodWaits.TryGetValue(jobId, out var until) ? until : null;
        return job with
        {
            Items = await hostStore.GetAllInteractionRefreshJobItemsAsync(jobId, cancellationToken),
            FloodWaitSeconds = floodWaitUntil is { } end ? (int)Math.Ceiling(Math.Max(0, (end - clock.GetUtcNow()).TotalSeconds)) : 0,
            FloodWaitUntil = floodWaitUntil?.ToString("O")
        };
    }

    public async Task PauseAsync(Guid jobId, CancellationToken cancellationToken = default)
    {
        // Only queued or running jobs pause; other states return silently. The worker is awaited
        // first, so no later write from it can replace Paused.
        if ((await JobAsync(jobId, cancellationToken)).State is not (InteractionRefreshJobState.Queued or InteractionRefreshJobState.Running)) return;
        await StopWorkerAsync(jobId);
        await hostStore.UpdateInteractionRefreshJobStateAsync(jobId, InteractionRefreshJobState.Paused, null, cancellationToken);
    }

    public async Task ResumeAsync(Guid jobId, CancellationToken cancellationToken = default)
    {
        // Resume re-queues the job, and the new worker handles only items still Pending.
        if ((await JobAsync(jobId, cancellationToken)).State != InteractionRefreshJobState.Paused) return;
        await hostStore.UpdateInteractionRefreshJobStateAsync(jobId, InteractionRefreshJobState.Queued, null, cancellationToken);
        StartWorker(jobId);
    }

    public async Task CancelAsync(Guid jobId, CancellationToken cancellationToken = default)
    {
        // Terminal states are left alone. A paused job has no worker, so StopWorkerAsync returns
        // at once and the job goes straight to Cancelled.
        if ((await JobAsync(jobId, cancellationToken)).State is InteractionRefreshJobState.Completed or InteractionRefreshJobState.Failed
            or InteractionRefreshJobState.Cancelled) return;
        await StopWorkerAsync(jobId);
        await hostStore.UpdateInteractionRefreshJobStateAsync(jobId, InteractionRefreshJobState.Cancelled, null, cancellationToken);
    }

    public Task<HotDownloadPolicy> GetPolicyAsync(CancellationToken cancellationToken = default)
        => hostStore.GetHotDownloadPolicyAsync(cancellationToken);

    public async Task<HotDownloadPolicy> SavePolicyAsync(HotDownloadPolicy policy, CancellationToken cancellationToken = default)
    {
        // The last scheduled run is the service's own stamp, not part of the edited rule.
        policy = policy.Validate() with { LastScheduledRunAt = (await hostStore.GetHotDownloadPolicyAsync(cancellationToken)).LastScheduledRunAt };
        await hostStore.SaveHotDownloadPolicyAsync(policy, cancellationToken);
        return policy;
    }

    /// <summary>
    /// Media with known interaction figures at or above every threshold (and, with OnlyMissing,
    /// not downloaded yet), ranked by heat, newest first among equals; the first TopN are selected.
    /// </summary>
    public async Task<HotDownloadPreview> PreviewAsync(HotDownloadPolicy policy, CancellationToken cancellationToken = default)
    {
        // This call is only a check; the policy as passed is what gets used.
        policy.Validate();
        var weights = await hostStore.GetMediaHeatWeightsAsync(cancellationToken);
        var candidates = new List<InteractionRefreshCandidate>();
        foreach (var accountId in await AccountsAsync(policy.AllAccounts, policy.AccountId, cancellationToken))
            candidates.AddRange((await archives.For(accountId).GetInteractionRefreshCandidatesAsync(Kind(policy), false, null, cancellationToken,
                    MediaChatSelection.ForAccount(policy.SelectedChats, accountId)))
                .Where(c => c.Interaction.IsAvailable && !(policy.OnlyMissing && c.LocalState == LocalMediaState.Downloaded)
                    && c.Interaction.ReactionCount >= policy.MinReactionCount && c.Interaction.ViewCount >= policy.MinViewCount
                    && c.Interaction.ForwardCount >= policy.MinForwardCount && c.Interaction.ReplyCount >= policy.MinReplyCount));
        // Ranked by the stored heat weights, with later SentAt first on ties; only the first TopN
        // are taken.
        var selected = candidates.OrderByDescending(c => weights.Calculate(c.Interaction)).ThenByDescending(c => c.SentAt)
            .Take(policy.TopN).ToArray();
        // CandidateCount counts every media passing the thresholds, not just the TopN;
        // SelectedBytes sums only the selected ones.
        return new HotDownloadPreview(candidates.Count, selected.Length, selected.Sum(c => c.SizeBytes), selected) { Policy = policy };
    }

    public Task<HotDownloadRun> QueueCurrentAsync(HotDownloadPolicy policy, CancellationToken cancellationToken = default)
        => QueueAsync(policy, HotDownloadRunMode.CurrentData, null, cancellationToken);

    public Task<IReadOnlyList<HotDownloadRun>> GetHotDownloadRunsAsync(int limit, CancellationToken cancellationToken = default)
        => hostStore.GetHotDownloadRunsAsync(limit, cancellationToken);

    /// <summary>The items as selected, with each file's present state read from its archive.</summary>
    public async Task<IReadOnlyList<HotDownloadRunItem>> GetHotDownloadRunItemsAsync(Guid runId, CancellationToken cancellationToken = default)
    {
        var items = await hostStore.GetHotDownloadRunItemsAsync(runId, cancellationToken);
        // Items of accounts that no longer exist keep their stored state, since their archives are
        // not opened.
        var accounts = (await hostStore.GetAccountsAsync(cancellationToken)).Select(a => a.Id).ToHashSet();
        var current = new Dictionary<(Guid, string), InteractionRefreshCandidate>();
        foreach (var account in items.GroupBy(item => item.AccountId).Where(group => accounts.Contains(group.Key)))
            foreach (var media in await archives.For(account.Key).GetInteractionRefreshCandidatesByMediaIdsAsync(account.Select(item => item.MediaId).ToArray(), cancellationToken))
                current[(account.Key, media.MediaId)] = media;
        return items.Select(item => current.TryGetValue((item.AccountId, item.MediaId), out var media)
            ? item with { CurrentState = media.LocalState, DownloadedAt = media.DownloadedAt } : item).ToArray();
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // A job the last process left queued or running carries on; a paused one waits for resume.
        if (await hostStore.GetActiveInteractionRefreshJobAsync(stoppingToken) is { State: not InteractionRefreshJobState.Paused } active)
            StartWorker(active.Id);
        // The timer runs on the injected clock. The do-while makes the first schedule check happen
        // at startup, before the first tick.
        using var timer = new PeriodicTimer(TimeSpan.FromMinutes(1), clock);
        do
        {
            // A failed check is logged, and the loop goes on to the next minute.
            try { await RunScheduleAsync(stoppingToken); }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                logger.LogWarning(exception, "定时互动刷新启动失败，下个周期将重试。");
            }
        }
        while (await timer.WaitForNextTickAsync(stoppingToken));
    }

    public override async Task StopAsync(CancellationToken cancellationToken)
    {
        // Jobs stop where they are and stay running in the store, so the next start resumes them.
        await _shutdown.CancelAsync();
        await base.StopAsync(cancellationToken);
    }

    /// <summary>Once a day, at the policy's local time: refresh stale figures, then apply the hot rule when it is enabled.</summary>
    private async Task RunScheduleAsync(CancellationToken cancellationToken)
    {
        var policy = await hostStore.GetHotDownloadPolicyAsync(cancellationToken);
        var now = clock.GetLocalNow();
        // Nothing happens when the schedule is off or the stored time does not parse.
        if (!policy.ScheduledRefreshEnabled || !TimeOnly.TryParse(policy.ScheduledLocalTime, out var time)) return;
        // With time 03:00 and a local now of 10:15 on day D, due is D 03:00. A run happens only if
        // the last stamp is earlier than that.
        var due = new DateTimeOffset(now.Date + time.ToTimeSpan(), now.Offset);
        if (now < due || policy.LastScheduledRunAt >= due) return;
        // The stamp is saved before the job starts, so later ticks that day see LastScheduledRunAt
        // >= due and skip, even if starting throws.
        await hostStore.SaveHotDownloadPolicyAsync(policy with { LastScheduledRunAt = now }, cancellationToken);
        // The scheduled job refreshes only stale figures of all media, whether downloaded or not.
        // The hot rule follows only when the policy is enabled.
        await StartAsync(new InteractionRefreshRequest(policy.AccountId, policy.AllAccounts, Kind(policy), OnlyMissing: false, StaleOnly: true,
            ApplyHotRule: policy.Enabled, SelectedChats: policy.SelectedChats), HotDownloadRunMode.Scheduled, cancellationToken);
    }

    private async Task<InteractionRefreshJob> StartAsync(InteractionRefreshRequest request, HotDownloadRunMode mode, CancellationToken cancellationToken)
    {
        MediaChatSelection.Validate(request.SelectedChats);
        var now = clock.GetUtcNow();
        // ForceRefresh drops both the stale cutoff and the only-missing filter. With
        // StaleAfterHours 24, only media last refreshed before now − 24 h qualify.
        var staleBefore = request.StaleOnly && !request.ForceRefresh
            ? now.AddHours(-(await hostStore.GetHotDownloadPolicyAsync(cancellationToken)).StaleAfterHours) : (DateTimeOffset?)null;
        var candidates = new List<InteractionRefreshCandidate>();
        foreach (var accountId in await AccountsAsync(request.AllAccounts, request.AccountId, cancellationToken))
        {
            var store = archives.For(accountId);
            // Explicit MediaIds replace the kind, chat and stale filters, and each account's
            // archive is asked for the same ids. The sent-date range applies in both cases. A
            // single ChatId overrides SelectedChats.
            candidates.AddRange((request.MediaIds.Count > 0
                    ? await store.GetInteractionRefreshCandidatesByMediaIdsAsync(request.MediaIds, cancellationToken)
                    : await store.GetInteractionRefreshCandidatesAsync(request.MediaKind, request.OnlyMissing && !request.ForceRefresh, staleBefore,
                        cancellationToken, request.ChatId is { } chatId ? [chatId] : MediaChatSelection.ForAccount(request.SelectedChats, accountId)))
                .Where(c => (request.SentFrom is null || c.SentAt >= request.SentFrom) && (request.SentTo is null || c.SentAt <= request.SentTo)));
        }
        var job = new InteractionRefreshJob(Guid.NewGuid(), request.AccountId, request.AllAccounts, request.MediaKind, request.OnlyMissing,
            request.StaleOnly, request.ApplyHotRule, InteractionRefreshJobState.Queued, 0, 0, 0, 0, 0, 0, 0, now, now);
        // Positions number candidates across all accounts in collection order, which fixes the
        // order the worker takes them in.
        await hostStore.CreateInteractionRefreshJobAsync(job, candidates.Select((c, position) =>
            new InteractionRefreshJobItem(job.Id, position, c.AccountId, c.MediaId, c.ChatId, c.MessageId)).ToArray(), cancellationToken);
        // The mode is recorded before the worker starts, since ProcessAsync reads it when the hot
        // rule runs.
        _modes[job.Id] = mode;
        StartWorker(job.Id);
        // Returns the job as now stored, with its items.
        return (await GetJobAsync(job.Id, cancellationToken))!;
    }

    private void StartWorker(Guid jobId)
    {
        // Linked to _shutdown, so either pause or cancel, or service shutdown, stops this worker.
        var stop = CancellationTokenSource.CreateLinkedTokenSource(_shutdown.Token);
        // Task.Run lets the caller return at once; the worker then waits on _runGate.
        _workers[jobId] = (stop, Task.Run(() => RunJobAsync(jobId, stop.Token)));
    }

    private async Task StopWorkerAsync(Guid jobId)
    {
        // No entry means no worker to stop, as with a paused job.
        if (!_workers.TryRemove(jobId, out var worker)) return;
        await worker.Stop.CancelAsync();
        // RunJobAsync absorbs its own cancellation, so this returns once the worker has stopped.
        await worker.Task;
    }

    private async Task RunJobAsync(Guid jobId, CancellationToken cancellationToken)
    {
        try
        {
            // The wait is cancellable, so a queued job that is paused or cancelled leaves without
            // processing.
            await _runGate.WaitAsync(cancellationToken);
            try { await ProcessAsync(jobId, cancellationToken); }
            finally { _runGate.Release(); }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { }
        catch (Exception exception)
        {
            logger.LogWarning(exception, "互动刷新任务 {JobId} 失败。", jobId);
            // CancellationToken.None lets the Failed state be written even while the job's own
            // token is cancelled.
            await hostStore.UpdateInteractionRefreshJobStateAsync(jobId, InteractionRefreshJobState.Failed, exception.Message, CancellationToken.None);
        }
        finally { _floodWaits.TryRemove(jobId, out _); }
    }

    /// <summary>
    /// Pending items in position order (so one account after another), each chat's messages in one
    /// call. A failed call fails its items and the job goes on.
    /// </summary>
    private async Task ProcessAsync(Guid jobId, CancellationToken cancellationToken)
    {
        await hostStore.UpdateInteractionRefreshJobStateAsync(jobId, InteractionRefreshJobState.Running, null, cancellationToken);
        // Each round re-reads Pending items, and updated items drop out; the loop ends when none
        // are left.
        while (await hostStore.GetInteractionRefreshJobItemsAsync(jobId, InteractionRefreshItemState.Pending, BatchSize, cancellationToken) is { Count: > 0 } pending)
        {
            foreach (var group in pending.GroupBy(item => (item.AccountId, item.ChatId)))
            {
                IReadOnlyList<InteractionRefreshResult> results;
                try
                {
                    // Duplicate message ids in one chat are asked for once, yet each item still
                    // gets its matching result below.
                    results = await runtime.RefreshMessageInteractionsAsync(group.Key.AccountId, group.Key.ChatId,
                        group.Select(item => item.MessageId).Distinct().ToArray(), cancellationToken);
                }
                catch (TelegramTransferWait wait)
                {
                    // Telegram's flood wait: sit it out, then take the same pending items again.
                    _floodWaits[jobId] = clock.GetUtcNow().AddSeconds(wait.Seconds);
                    // A 45 s wait sleeps 45 s on the clock. The break leaves this round, and the
                    // while fetches the same pending batch again, including groups not yet tried.
                    await Task.Delay(TimeSpan.FromSeconds(wait.Seconds), clock, cancellationToken);
                    _floodWaits.TryRemove(jobId, out _);
                    break;
                }
                catch (Exception exception) when (exception is not OperationCanceledException)
                {
                    // Any other failure marks every item of this chat group as Failed.
                    results = group.Select(item => new InteractionRefreshResult(item.MessageId, InteractionRefreshItemState.Failed, Error: exception.Message)).ToArray();
                }
                var store = archives.For(group.Key.AccountId);
                foreach (var item in group)
                {
                    // A message with no matching result is NotFound.
                    var result = results.FirstOrDefault(r => r.MessageId == item.MessageId) ?? new(item.MessageId, InteractionRefreshItemState.NotFound);
                    await hostStore.UpdateInteractionRefreshJobItemAsync(jobId, item.Position, result.State, result.Error, cancellationToken);
                    await store.UpdateInteractionRefreshStateAsync(item.ChatId, item.MessageId, RefreshState(result.State), result.Error, cancellationToken);
                }
            }
        }
        // The hot rule runs once, after every item is done, using the stored policy at that
        // moment.
        if ((await JobAsync(jobId, cancellationToken)).ApplyHotRule)
        {
            var run = await QueueAsync(await hostStore.GetHotDownloadPolicyAsync(cancellationToken),
                _modes.GetValueOrDefault(jobId, HotDownloadRunMode.RefreshedData), jobId, cancellationToken);
            // Only media newly queued by this run are counted on the job.
            await hostStore.UpdateInteractionRefreshJobQueuedDownloadsAsync(jobId, run.NewlyQueuedCount, cancellationToken);
        }
        // Cancellation arriving during the hot-rule step stops the job before it is marked
        // Completed.
        cancellationToken.ThrowIfCancellationRequested();
        await hostStore.UpdateInteractionRefreshJobStateAsync(jobId, InteractionRefreshJobState.Completed, null, cancellationToken);
    }

    /// <summary>Queues the preview's selection for download under the hot rule and records the run.</summary>
    private async Task<HotDownloadRun> QueueAsync(HotDownloadPolicy policy, HotDownloadRunMode mode, Guid? refreshJobId, CancellationToken cancellationToken)
    {
        // The same selection and ranking as a preview of this policy.
        var preview = await PreviewAsync(policy, cancellationToken);
        var now = clock.GetUtcNow();
        var queued = new HashSet<(Guid, string)>();
        foreach (var account in preview.Items.GroupBy(c => c.AccountId))
            foreach (var mediaId in await archives.For(account.Key).QueueHotMediaAsync(account.Select(c => c.MediaId).ToArray(), now, cancellationToken))
                queued.Add((account.Key, mediaId));
        var run = new HotDownloadRun(Guid.NewGuid(), mode, refreshJobId, preview.CandidateCount, preview.SelectedCount, queued.Count,
            preview.SelectedBytes, now) { Policy = policy, Origin = MediaDownloadOrigin.HotRule };
        await hostStore.CreateHotDownloadRunAsync(run, preview.Items.Select((c, position) =>
        {
            var newlyQueued = queued.Contains((c.AccountId, c.MediaId));
            // Newly queued items show Pending as their current state; the others keep the state
            // they had when selected.
            return new HotDownloadRunItem(run.Id, position, c.AccountId, c.MediaId, c.ChatId, c.MessageId, c.ChatTitle, c.FileName, c.SizeBytes,
                c.LocalState, newlyQueued, c.SentAt, newlyQueued ? LocalMediaState.Pending : c.LocalState, c.DownloadedAt);
        }).ToArray(), cancellationToken);
        return run;
    }

    private async Task<InteractionRefreshJob> JobAsync(Guid jobId, CancellationToken cancellationToken)
        => await hostStore.GetInteractionRefreshJobAsync(jobId, cancellationToken) ?? throw new KeyNotFoundException("互动刷新任务不存在。");

    /// <summary>
    /// With allAccounts, this is every account, possibly none. Otherwise it is the given account,
    /// with ArgumentException when none is given and KeyNotFoundException when it is unknown.
    /// </summary>
    private async Task<IReadOnlyList<Guid>> AccountsAsync(bool allAccounts, Guid? accountId, CancellationToken cancellationToken)
        => allAccounts
            ? (await hostStore.GetAccountsAsync(cancellationToken)).Select(a => a.Id).ToArray()
            : [(await hostStore.GetAccountAsync(accountId ?? throw new ArgumentException("请选择账号。"), cancellationToken)
                ?? throw new KeyNotFoundException("账号不存在。")).Id];

    /// <summary>
    /// Both kinds give "all" and videos alone give "video"; any other combination, including
    /// neither, gives "image".
    /// </summary>
    private static string Kind(HotDownloadPolicy policy)
        => policy.IncludeVideos && policy.IncludeImages ? "all" : policy.IncludeVideos ? "video" : "image";

    /// <summary>
    /// Maps each job item outcome to the archive's refresh state; any other value becomes Unknown.
    /// </summary>
    private static InteractionRefreshState RefreshState(InteractionRefreshItemState state) => state switch
    {
        InteractionRefreshItemState.Succeeded => InteractionRefreshState.Current,
        InteractionRefreshItemState.Unavailable => InteractionRefreshState.Unavailable,
        InteractionRefreshItemState.NotFound => InteractionRefreshState.NotFound,
        InteractionRefreshItemState.Failed => InteractionRefreshState.Failed,
        _ => InteractionRefreshState.Unknown
    };
}
