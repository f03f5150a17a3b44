/*
 * Serves an account's media downloads. It starts or controls a download, streams media content and
 * stores the per-account segment count. It also starts a time-limited segmented acceleration of a
 * download. Content is served from the validated archived file when the media is downloaded, and
 * otherwise streamed progressively from the Telegram runtime. Acceleration is granted by a paid
 * term or by the trial quota. It starts the download first, then records the trial, then leaves
 * AccelerateAsync running in the background until the term ends or the pace drops.
 */
using TgArchive.Core;
using TgArchive.Infrastructure;
using TgArchive.Infrastructure.TdLib;

namespace TgArchive.Server;

/// <summary>An account's media downloads: download control, playable content, download segments and acceleration.</summary>
internal static class MediaDownloadRoutes
{
    /// <summary>
    /// Shared by the content and accelerate routes when the archive has no record of the media id.
    /// </summary>
    private const string MediaMissing = "媒体不存在。";

    public static void Map(RouteGroupBuilder api)
    {
        // Every route below sits under this group, so an unknown account is refused by
        // CollectionRoutes.KnownAccount before any handler runs.
        var account = api.MapGroup("/accounts/{a:guid}").AddEndpointFilter(CollectionRoutes.KnownAccount);

        account.MapPost("/media/{id}/download", async (Guid a, string id, ActionRequest request, ITelegramRuntimeCoordinator runtime, CancellationToken ct) =>
        {
            await runtime.ControlDownloadAsync(a, id, request.Action, ct);
            return Results.NoContent();
        });
        // The archived file once downloaded; before that the file as far as TDLib has it, so a
        // video plays while it downloads. Grid playback's error filter ends a started response.
        account.MapMethods("/media/{id}/content", ["GET", "HEAD"], async (Guid a, string id, HttpContext ctx, IArchiveStoreFactory archives,
            IAppPaths paths, ITelegramRuntimeCoordinator runtime) =>
        {
            var ct = ctx.RequestAborted;
            var media = await archives.For(a).GetMediaAsync(id, ct) ?? throw new KeyNotFoundException(MediaMissing);
            // A local path is looked up only for media marked Downloaded; any other state goes
            // straight to progressive streaming.
            var local = media.LocalState == LocalMediaState.Downloaded ? await ValidatedMediaPath.ResolveAsync(paths, runtime, a, media, ct) : null;
            // An offline result surfaces as InvalidOperationException carrying its own error,
            // which the grid filter turns into a response.
            if (local is { IsOffline: true }) throw new InvalidOperationException(local.Error);
            if (local is { IsValid: true })
            {
                // ReadWrite and Delete sharing let the archive keep writing, moving or removing
                // the file while it is read; the stream is asynchronous with a 64 KiB buffer.
                await using var input = new FileStream(local.Path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 65536, true);
                // The whole file is at hand in the stream, so the copy callback has nothing to
                // fetch and completes at once.
                await ProgressiveMediaHttp.SendAsync(ctx, input, input.Length, local.ContentType, (_, _, _) => Task.CompletedTask, ct);
                return Results.Empty;
            }
            var info = await runtime.PrepareProgressiveMediaAsync(a, id, ct);
            // No stream is given here: each byte range the response needs is copied from the
            // runtime through the callback.
            await ProgressiveMediaHttp.SendAsync(ctx, null, info.TotalBytes, info.MimeType,
                (offset, length, body) => runtime.CopyProgressiveMediaAsync(a, id, offset, length, body, ct), ct);
            return Results.Empty;
        }).AddEndpointFilter(GridRoutes.HandleErrors);

        account.MapGet("/download-segments", async (Guid a, IHostStore host, CancellationToken ct) =>
            new SegmentDownloadRequest(await host.GetDownloadSegmentsAsync(a, ct)));
        account.MapPut("/download-segments", async (Guid a, SegmentDownloadRequest request, IHostStore host, CancellationToken ct) =>
        {
            // The count is validated before saving, and the request is echoed back unchanged.
            await host.SaveDownloadSegmentsAsync(a, Segments(request.Segments), ct);
            return request;
        });
        account.MapPost("/media/{id}/accelerate", async (Guid a, string id, SegmentDownloadStartRequest? request, IArchiveStoreFactory archives, IHostStore host,
            ICredentialService credentials, DownloadTrialQuota trial, ISegmentDownloadTransport transport, TimeProvider time,
            IHostApplicationLifetime lifetime, ILoggerFactory loggers, CancellationToken ct) =>
        {
            var media = await archives.For(a).GetMediaAsync(id, ct) ?? throw new KeyNotFoundException(MediaMissing);
            if (media.LocalState == LocalMediaState.Downloaded) throw new InvalidOperationException("媒体已下载完成，无需加速。");
            // A count in the request wins over the saved one, and either is validated. For
            // example, with no body the saved count is used.
            var segments = Segments(request?.Segments ?? await host.GetDownloadSegmentsAsync(a, ct));
            var now = time.GetUtcNow();
            // Acceleration comes with a verified licence's term, or else from the trial: a minute,
            // three starts a UTC+8 day, half an hour apart.
            DateTimeOffset? expiresAt = (await credentials.GetStatusAsync(ct)).AccelerationExpiresAt is { } paid && paid > now ? paid : null;
            var availability = DownloadTrialQuota.At(await trial.ReadAsync(ct), now);
            if (expiresAt is null && availability.NextAvailableAt is { } next)
            {
                // The next free time is shown at the Beijing offset, formatted to the minute.
                var at = next.ToOffset(DownloadTrialQuota.Beijing).ToString("yyyy-MM-dd HH:mm");
                throw new InvalidOperationException(availability.RemainingToday == 0
                    ? $"今日 {DownloadTrialQuota.DailyLimit} 次下载加速试用已用完，{at}（北京时间）后可再试用。"
                    : $"下载加速试用冷却中，{at}（北京时间）后可再试用。");
            }
            // The download starts first: one that cannot (collection paused, no session) costs no trial.
            var download = transport.DownloadAsync(a, media, lifetime.ApplicationStopping);
            // Awaiting a download that has already faulted rethrows its exception, and the route
            // fails before any trial is recorded.
            if (download.IsFaulted) await download;
            var trialStart = expiresAt is null;
            if (trialStart)
            {
                // Saves the number of trial starts used today. For example, with a daily limit of
                // 3 and 2 remaining, 3 − 2 + 1 = 2 is stored with the start time.
                await trial.SaveAsync(new(DownloadTrialQuota.DailyLimit - availability.RemainingToday + 1, now), ct);
                expiresAt = now + DownloadTrialQuota.Duration;
            }
            // Started without awaiting so the response returns at once; it stops with the
            // application, not with this request.
            _ = AccelerateAsync(transport, a, media, segments, expiresAt!.Value, download, time, loggers.CreateLogger(typeof(MediaDownloadRoutes)),
                lifetime.ApplicationStopping);
            // Trial tells the client whether this start used the trial quota.
            return new { Segments = segments, ExpiresAt = expiresAt, Trial = trialStart };
        });
    }

    /// <summary>
    /// Returns a count inside DownloadSegmentCount's range unchanged; any other value is refused
    /// with the range in the message.
    /// </summary>
    private static int Segments(int segments) => DownloadSegmentCount.IsValid(segments) ? segments
        : throw new ArgumentException($"下载分段数必须在 {DownloadSegmentCount.Minimum} 到 {DownloadSegmentCount.Maximum} 之间。");

    /// <summary>
    /// Measures the ordinary download's pace, then fetches the file in segments until the term ends;
    /// two slow windows in a row (HotSwitchComparison) switch back to the ordinary download.
    /// </summary>
    private static async Task AccelerateAsync(ISegmentDownloadTransport transport, Guid account, MediaRecord media, int segments,
        DateTimeOffset expiresAt, Task download, TimeProvider time, ILogger logger, CancellationToken stopping)
    {
        try
        {
            DownloadPaceSample? ordinary;
            // Polls the ordinary download about once a second until it reports a positive pace,
            // which becomes the baseline; a download that finishes first needs no acceleration.
            while ((ordinary = transport.ReadPace(account, media)) is not { RecentBytesPerSecond: > 0 })
            {
                if (download.IsCompleted) return;
                // WhenAny wakes early when the download ends instead of waiting out the full
                // second.
                await Task.WhenAny(download, Task.Delay(1000, stopping));
            }
            // Only the time left of the term is leased. For example, a 60-second term after 5
            // seconds of measuring gives 55,000 ms.
            var lease = expiresAt - time.GetUtcNow();
            if (lease <= TimeSpan.Zero) return;
            // SetAsync returns the media record that later pace reads use.
            media = await transport.SetAsync(account, media, segments, (int)lease.TotalMilliseconds, stopping);
            var comparison = new HotSwitchComparison(ordinary);
            // Each pass waits up to a second, then compares the new pace with the ordinary
            // baseline; the loop ends when the download completes or the term runs out.
            while (!download.IsCompleted && time.GetUtcNow() < expiresAt)
            {
                await Task.WhenAny(download, Task.Delay(1000, stopping));
                if (!comparison.ShouldRestore(transport.ReadPace(account, media))) continue;
                // One segment without a lease is TDLib's ordinary download.
                await transport.SetAsync(account, media, 1, 0, stopping);
                return;
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception exception) { logger.LogWarning(exception, "媒体 {MediaId} 的下载加速中断", media.Id); }
        // The download's own failure is recorded on the media; it is only observed here.
        finally { _ = download.ContinueWith(task => task.Exception, TaskContinuationOptions.OnlyOnFaulted); }
    }
}
