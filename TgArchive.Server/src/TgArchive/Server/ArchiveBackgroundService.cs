/*
 * Two hosted services start and keep running the archive's collection runtime. At start, the
 * startup service evaluates storage. If accounts exist, it also refreshes the website credential
 * and reconciles the stored collection pause with the licence result. It then hands the pause to
 * the runtime and starts enabled accounts; each step logs its own failure and lets later steps
 * run. The maintenance service repeats quota, expiry, storage and licence work every minute. Both
 * share the stored pause, whose "storage:" or "license:" reason prefix decides which check may
 * lift it.
 */
using Microsoft.Extensions.Hosting;
using TgArchive.Core;
using TgArchive.Infrastructure.TdLib;

namespace TgArchive.Server;

public sealed class ArchiveRuntimeStartupService(
    IHostStore hostStore,
    ITelegramRuntimeCoordinator runtime,
    IStorageService storage,
    ICredentialService credentialService,
    IChangeNotifier notifier,
    ILogger<ArchiveRuntimeStartupService> logger
) : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            // Cancellation during this 750 ms delay reaches the outer catch, so a stop request
            // before startup work ends the service without logging.
            await Task.Delay(TimeSpan.FromMilliseconds(750), stoppingToken);
            var accounts = await hostStore.GetAccountsAsync(stoppingToken);
            // The filter rethrows cancellation only when the stop token fired; any other
            // exception, including an unrelated OperationCanceledException, is logged and startup
            // goes on.
            try { await storage.EvaluateAsync(stoppingToken); }
            catch (Exception exception) when (exception is not OperationCanceledException || !stoppingToken.IsCancellationRequested)
            {
                logger.LogError(exception, "启动阶段的存储空间评估失败，后台仍会继续启动。下一维护周期将重试。");
            }
            if (accounts.Count > 0)
            {
                try
                {
                    // The time is taken before the refresh, so a LastCheckedAt at or after it
                    // shows a check ran during this call, and only then are clients told the
                    // credential changed.
                    var started = DateTimeOffset.UtcNow;
                    var credentialStatus = await credentialService.RefreshAsync(false, stoppingToken);
                    if (credentialStatus.LastCheckedAt is not null && credentialStatus.LastCheckedAt.Value >= started)
                        await notifier.PublishAsync("WebsiteCredentialChanged", cancellationToken: stoppingToken);
                    var pause = await hostStore.GetCollectionPauseAsync(stoppingToken);
                    // A failed licence adds a license-prefixed pause unless storage already paused
                    // collection, so the storage reason survives. A passing licence lifts only a
                    // license-prefixed pause. Without LastError, a fixed login prompt becomes the
                    // reason.
                    if (!credentialStatus.CanCollect && pause.Reason?.StartsWith("storage:", StringComparison.Ordinal) != true)
                        await hostStore.SetCollectionPauseAsync(true, "license:" + (credentialStatus.LastError ?? "请登录 TelviTor 账号"), stoppingToken);
                    else if (credentialStatus.CanCollect && pause.Reason?.StartsWith("license:", StringComparison.Ordinal) == true)
                        await hostStore.SetCollectionPauseAsync(false, null, stoppingToken);
                }
                catch (Exception exception) when (exception is not OperationCanceledException || !stoppingToken.IsCancellationRequested)
                {
                    logger.LogError(exception, "启动阶段的凭据状态刷新失败，保留现有采集暂停状态。");
                }
            }
            try
            {
                // Re-read after the licence step may have changed it, so the runtime starts in the
                // current paused state. With no account the licence was not checked, so collection
                // stays paused until a maintenance tick checks it.
                var pause = await hostStore.GetCollectionPauseAsync(stoppingToken);
                await runtime.SetPausedAsync(pause.Paused || accounts.Count == 0, stoppingToken);
                await runtime.StartEnabledAccountsAsync(stoppingToken);
                logger.LogInformation("TG聊天档案运行时已启动，共处理 {AccountCount} 个账号。", accounts.Count);
            }
            catch (Exception exception) when (exception is not OperationCanceledException || !stoppingToken.IsCancellationRequested)
            {
                logger.LogError(exception, "TDLib 运行时启动失败；本地档案浏览仍然可用，可稍后重启应用重试。");
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { }
        catch (Exception exception)
        {
            // Failures outside the inner handlers, such as reading the account list, are logged
            // and end this service while the web host keeps serving.
            logger.LogError(exception, "后台运行时初始化失败；本地 Web 服务保持运行。");
        }
    }
}

/// <summary>
/// Runs one maintenance pass per minute until the host stops; a failed pass is logged and the next
/// tick runs a fresh one.
/// </summary>
public sealed class ArchiveMaintenanceService(
    IHostStore hostStore,
    IArchiveStoreFactory archiveStoreFactory,
    IStorageService storage,
    ITelegramRuntimeCoordinator runtime,
    TelegramRuntimeCoordinator collectionRuntime,
    IChangeNotifier notifier,
    ICredentialService credentialService,
    ILogger<ArchiveMaintenanceService> logger
) : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // PeriodicTimer's first tick comes one minute after start, not at once.
        using var timer = new PeriodicTimer(TimeSpan.FromMinutes(1));
        while (await timer.WaitForNextTickAsync(stoppingToken))
        {
            try
            {
                // Order per tick: quota, expiry of self-destructing messages, storage evaluation,
                // then the licence check. ApplyQuotaAsync is called on the concrete coordinator
                // instance.
                await collectionRuntime.ApplyQuotaAsync(stoppingToken);
                await ExpireEphemeralContentAsync(stoppingToken);
                // Storage evaluation can change the stored pause, so it is read before the licence
                // check: a pause reaches the runtime at once, a lift only once the licence allows it.
                await storage.EvaluateAsync(stoppingToken);
                var pause = await hostStore.GetCollectionPauseAsync(stoppingToken);
                if (pause.Paused) await runtime.SetPausedAsync(true, stoppingToken);
                var started = DateTimeOffset.UtcNow;
                var status = await credentialService.RefreshAsync(false, stoppingToken);
                if (status.LastCheckedAt is not null && status.LastCheckedAt.Value >= started)
                    await notifier.PublishAsync("WebsiteCredentialChanged", cancellationToken: stoppingToken);
                pause = await hostStore.GetCollectionPauseAsync(stoppingToken);
                // This reconciles the pause as at startup, but each change reaches the runtime at
                // once. When neither branch applies, the runtime follows the stored pause. That
                // lifts a storage pause once storage evaluation has cleared it and the licence
                // allows collection.
                if (!status.CanCollect && pause.Reason?.StartsWith("storage:", StringComparison.Ordinal) != true)
                {
                    await hostStore.SetCollectionPauseAsync(true, "license:" + (status.LastError ?? "请登录 TelviTor 账号"), stoppingToken);
                    await runtime.SetPausedAsync(true, stoppingToken);
                }
                else if (status.CanCollect && pause.Reason?.StartsWith("license:", StringComparison.Ordinal) == true)
                {
                    await hostStore.SetCollectionPauseAsync(false, null, stoppingToken);
                    await runtime.SetPausedAsync(false, stoppingToken);
                }
                else await runtime.SetPausedAsync(pause.Paused, stoppingToken);
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { return; }
            catch (Exception exception) { logger.LogError(exception, "后台维护任务执行失败，下个周期将重试。"); }
        }
    }

    /// <summary>
    /// For each account, messages expired as of the current time are scrubbed one by one, with 500
    /// passed as the query's size argument. Each scrub publishes a RetentionApplied event tagged
    /// with account, chat and message.
    /// </summary>
    private async Task ExpireEphemeralContentAsync(CancellationToken cancellationToken)
    {
        foreach (var account in await hostStore.GetAccountsAsync(cancellationToken))
        {
            var store = archiveStoreFactory.For(account.Id);
            foreach (var message in await store.GetExpiredMessagesAsync(DateTimeOffset.UtcNow, 500, cancellationToken))
            {
                await store.ScrubExpiredMessageAsync(message.ChatId, message.Id, DateTimeOffset.UtcNow, cancellationToken);
                await notifier.PublishAsync("RetentionApplied", account.Id, message.ChatId, message.Id, status: "self-destruct-expired", cancellationToken: cancellationToken);
            }
        }
    }
}
