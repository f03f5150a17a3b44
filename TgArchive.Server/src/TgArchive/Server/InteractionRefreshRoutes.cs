/*
 * Exposes the hot-download and interaction-refresh services over HTTP, passing each request
 * straight to IInteractionRefreshService. The hot-download routes read and save a policy, preview
 * it, list runs and queue a run with a policy. The refresh routes start a bulk job, read it, and
 * pause, resume or cancel it. Each of the last three replies with the job as it stands after the
 * change.
 */
using TgArchive.Core;

namespace TgArchive.Server;

internal static class InteractionRefreshRoutes
{
    /// <summary>
    /// Hot downloads (policy, preview, runs and their items) and interaction refresh (one media
    /// item, or a bulk job with pause, resume and cancel). An invalid policy answers 400.
    /// </summary>
    public static void Map(RouteGroupBuilder api)
    {
        // An empty-prefix group keeps these paths unchanged while applying ArchiveRoutes' error
        // filter only to the routes mapped here.
        var g = api.MapGroup("").AddEndpointFilter(ArchiveRoutes.HandleErrors);

        g.MapGet("/hot-downloads/policy", (IInteractionRefreshService service, CancellationToken ct) => service.GetPolicyAsync(ct));
        g.MapPut("/hot-downloads/policy", (HotDownloadPolicy policy, IInteractionRefreshService service, CancellationToken ct) =>
            service.SavePolicyAsync(policy, ct));
        g.MapPost("/hot-downloads/preview", (HotDownloadPolicy policy, IInteractionRefreshService service, CancellationToken ct) =>
            service.PreviewAsync(policy, ct));
        // Without a limit in the query, the twenty most recent runs are asked for.
        g.MapGet("/hot-downloads/runs", (int? limit, IInteractionRefreshService service, CancellationToken ct) =>
            service.GetHotDownloadRunsAsync(limit ?? 20, ct));
        g.MapPost("/hot-downloads/runs", (HotDownloadPolicy policy, IInteractionRefreshService service, CancellationToken ct) =>
            service.QueueCurrentAsync(policy, ct));
        // The run's items are mapped through ApiDto.HotDownloadRunItem rather than returned as the
        // service gives them.
        g.MapGet("/hot-downloads/runs/{id:guid}/items", async (Guid id, IInteractionRefreshService service, CancellationToken ct) =>
            (await service.GetHotDownloadRunItemsAsync(id, ct)).Select(ApiDto.HotDownloadRunItem));

        g.MapPost("/interaction-refresh", (InteractionRefreshRequest request, IInteractionRefreshService service, CancellationToken ct) =>
            service.StartBulkAsync(request, ct));
        g.MapGet("/interaction-refresh/{job:guid}", async (Guid job, IInteractionRefreshService service, CancellationToken ct) =>
            (await service.GetJobAsync(job, ct)) is { } found ? Results.Ok(found) : Results.NotFound());
        g.MapPost("/interaction-refresh/{job:guid}/pause", (Guid job, IInteractionRefreshService service, CancellationToken ct) =>
            Control(service, job, service.PauseAsync, ct));
        g.MapPost("/interaction-refresh/{job:guid}/resume", (Guid job, IInteractionRefreshService service, CancellationToken ct) =>
            Control(service, job, service.ResumeAsync, ct));
        g.MapPost("/interaction-refresh/{job:guid}/cancel", (Guid job, IInteractionRefreshService service, CancellationToken ct) =>
            Control(service, job, service.CancelAsync, ct));
        g.MapPost("/accounts/{a:guid}/media/{id}/interactions/refresh", (Guid a, string id, IInteractionRefreshService service, CancellationToken ct) =>
            service.RefreshSingleAsync(a, id, ct));
    }

    /// <summary>
    /// Runs the control action and then reads the job again, so the reply shows the state the
    /// action led to rather than the state before it.
    /// </summary>
    private static async Task<InteractionRefreshJob?> Control(IInteractionRefreshService service, Guid job,
        Func<Guid, CancellationToken, Task> action, CancellationToken ct)
    {
        await action(job, ct);
        return await service.GetJobAsync(job, ct);
    }
}
