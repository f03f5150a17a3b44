/*
 * Maps storage and favourite endpoints onto an empty-prefix child of /api that adds
 * ArchiveRoutes.HandleErrors. Most handlers forward query or body values directly, fill in
 * defaults for omitted query parameters and project results through ApiDto. Saving a storage
 * policy is followed by an evaluation. The folder move is the one route with its own sequence: it
 * records the host and runtime pause states, pauses both, runs the migration while publishing
 * progress through the change notifier, and in a finally block puts both states back.
 */
using TgArchive.Core;
using TgArchive.Infrastructure;
using TgArchive.Infrastructure.TdLib;
using TgArchive.Server;

/// <summary>
/// Storage management and local favourites: each route is the thinnest call into IStorageService,
/// ILocalFavoriteService, the host store, the storage pool or the folder migration, with
/// ArchiveRoutes' error filter.
/// </summary>
static class StorageRoutes
{
    public static void Map(RouteGroupBuilder api)
    {
        // The filter added here covers every route mapped on g below.
        var g = api.MapGroup("").AddEndpointFilter(ArchiveRoutes.HandleErrors);

        g.MapGet("/storage", (IStorageService storage, CancellationToken ct) => storage.GetUsageAsync(ct));
        g.MapGet("/storage/cleanup", (IStorageService storage, CancellationToken ct) => storage.PreviewCleanupAsync(ct));
        g.MapPost("/storage/cleanup", (IStorageService storage, CancellationToken ct) => storage.RunCleanupAsync(ct));
        // An omitted query or sort reaches the service as null; each result row goes through
        // ApiDto.ChatStorage.
        g.MapGet("/accounts/{a:guid}/storage/chats", async (Guid a, string? query, string? sort, IStorageService storage, CancellationToken ct) =>
            (await storage.GetChatUsageAsync(a, query, sort, ct)).Select(ApiDto.ChatStorage));
        g.MapGet("/accounts/{a:guid}/storage/chats/{c:long}/media", async (Guid a, long c, string? kind, string? sort, DateTimeOffset? from,
            DateTimeOffset? to, int? offset, int? limit, string? storageLocationId, IStorageService storage, CancellationToken ct) =>
        {
            // A bare request means kind "visual", sort "newest", offset 0 and limit 60, so it asks
            // for the first 60 visual items newest first.
            var page = await storage.GetChatMediaAsync(a, c, kind ?? "visual", sort ?? "newest", from, to, offset ?? 0, limit ?? 60, ct, storageLocationId);
            // NextOffset is what a client sends as offset for the following page.
            return new { Items = page.Items.Select(ApiDto.MediaGallery), page.TotalCount, page.TotalBytes, page.NextOffset };
        });
        // Preview and execution take the same ManualDeleteRequest shape, so one body serves both
        // calls.
        g.MapPost("/storage/manual-delete/preview", (ManualDeleteRequest request, IStorageService storage, CancellationToken ct) =>
            storage.PreviewManualDeleteAsync(request, ct));
        g.MapPost("/storage/manual-delete", (ManualDeleteRequest request, IStorageService storage, CancellationToken ct) =>
            storage.ExecuteManualDeleteAsync(request, ct));
        g.MapGet("/accounts/{a:guid}/storage/residual", (Guid a, IStorageService storage, CancellationToken ct) =>
            storage.PreviewResidualCleanupAsync(a, ct));
        g.MapPost("/accounts/{a:guid}/storage/residual", (Guid a, ResidualStorageCleanupRequest request, IStorageService storage, CancellationToken ct) =>
            storage.RunResidualCleanupAsync(request with { AccountId = a }, ct));
        g.MapPut("/storage/exceptions", async (StorageExceptionRequest request, IHostStore host, IArchiveStoreFactory archives, CancellationToken ct) =>
        {
            // The chat is read only to store its title with the rule; when GetChatAsync returns
            // null the rule is saved with a null title.
            var chat = await (await ArchiveRoutes.Store(host, archives, request.AccountId, ct)).GetChatAsync(request.ChatId, ct);
            await host.UpsertStorageExceptionAsync(new StorageExceptionRule(request.AccountId, request.ChatId, chat?.Title, DateTimeOffset.UtcNow), ct);
            return Results.NoContent();
        });
        // The attribute makes the request object come from the body of the DELETE.
        g.MapDelete("/storage/exceptions", async ([Microsoft.AspNetCore.Mvc.FromBody] StorageExceptionRequest request, IHostStore host, CancellationToken ct) =>
        {
            await host.DeleteStorageExceptionAsync(request.AccountId, request.ChatId, ct);
            return Results.NoContent();
        });
        // A null reserve restores the default one.
        g.MapPut("/storage/reserve", async (StorageReserveRequest request, IHostStore host, CancellationToken ct) =>
        {
            // Any given value, zero included, is saved as is; only null falls back to
            // StoragePolicy.Default.
            await host.SetDiskReserveAsync(request.MinimumFreeBytes ?? StoragePolicy.Default.MinimumFreeBytes, ct);
            return Results.NoContent();
        });
        g.MapGet("/storage/policy", (IHostStore host, CancellationToken ct) => host.GetStoragePolicyAsync(ct));
        // Evaluated at once, so a lower limit cleans up or pauses collection right away.
        g.MapPut("/storage/policy", async (StoragePolicy policy, IHostStore host, IStorageService storage, CancellationToken ct) =>
        {
            await host.SaveStoragePolicyAsync(policy, ct);
            await storage.EvaluateAsync(ct);
            return Results.NoContent();
        });
        g.MapGet("/storage/locations", (IHostStore host, CancellationToken ct) => host.GetStorageLocationsAsync(ct));
        // The posted array is handed whole to the pool, and its result is returned.
        g.MapPut("/storage/locations", (StorageLocation[] locations, StoragePool pool, CancellationToken ct) => pool.ConfigureAsync(locations, ct));
        // The background stops while the folder moves, as the migration's texts say: a pause already
        // held stays as it is, otherwise a migration pause (which the storage and licence checks leave
        // alone) holds collection; afterwards the host and the runtime are as they were before.
        g.MapPost("/storage/locations/{id}/move", async (string id, StorageMoveRequest request, StorageDirectoryMigration migration, StoragePool pool,
            IHostStore host, TelegramRuntimeCoordinator runtime, IChangeNotifier notifier, CancellationToken ct) =>
        {
            // Both states are captured before anything changes, so the finally block can tell
            // which pauses this route set.
            var (paused, _) = await host.GetCollectionPauseAsync(ct);
            var runtimePaused = runtime.IsPaused;
            // The reason begins with StoragePauseReasons.Migration; when a pause already exists,
            // neither it nor its reason is touched.
            if (!paused) await host.SetCollectionPauseAsync(true, StoragePauseReasons.Migration + "正在迁移存储目录，采集已暂停。", ct);
            // The runtime is paused whatever its earlier state.
            await runtime.SetPausedAsync(true, ct);
            try
            {
                // Each progress report is published before the callback returns, carrying the
                // stage as status and the percent.
                var result = await migration.MigrateAsync(id, request.ExpectedSource, request.TargetPath, request.RemoveSource, progress =>
                    notifier.PublishAsync("StorageMigrationProgress", status: progress.Stage, percent: progress.Percent, payload: progress).GetAwaiter().GetResult(), ct);
                // Reached only when the migration returns; an exception skips it.
                await pool.ForgetInventoryAsync();
                return Results.Ok(result);
            }
            catch (IOException ex) { return Results.Conflict(new { error = ex.Message }); }
            finally
            {
                // CancellationToken.None lets the restore run even after the request was aborted;
                // the collection pause is lifted only if this route set it.
                if (!paused) await host.SetCollectionPauseAsync(false, null, CancellationToken.None);
                // The runtime returns to the captured state, so a runtime already paused stays
                // paused.
                await runtime.SetPausedAsync(runtimePaused, CancellationToken.None);
            }
        });

        g.MapGet("/favorites", async (string? kind, string? query, string? sort, string? cursor, int? limit, ILocalFavoriteService favorites, CancellationToken ct) =>
        {
            // Defaults are kind "all", sort "addedDesc" and 25 items; paging follows NextCursor
            // rather than offsets.
            var page = await favorites.GetPageAsync(new LocalFavoriteQuery(kind ?? "all", query, sort ?? "addedDesc", cursor, limit ?? 25), ct);
            return new { Items = page.Items.Select(ApiDto.LocalFavorite), page.TotalCount, page.NextCursor };
        });
        g.MapPost("/favorites", async (CreateLocalFavoriteRequest request, ILocalFavoriteService favorites, CancellationToken ct) =>
            ApiDto.LocalFavorite(await favorites.AddAsync(request.AccountId, request.MediaId, request.DownloadIfNeeded, ct)));
        g.MapPost("/favorites/status", (LocalFavoriteStatusBatchRequest request, ILocalFavoriteService favorites, CancellationToken ct) =>
            favorites.GetStatusesAsync(request.Items, ct));
        // Range processing lets a client request byte ranges of the file; no content gives 404.
        g.MapGet("/favorites/{id:guid}/content", async (Guid id, ILocalFavoriteService favorites, CancellationToken ct) =>
            await favorites.GetContentAsync(id, ct) is { } content
                ? Results.File(content.Path, content.MimeType, enableRangeProcessing: true)
                : Results.NotFound());
        g.MapDelete("/favorites/{id:guid}", async (Guid id, ILocalFavoriteService favorites, CancellationToken ct) =>
        {
            await favorites.RemoveAsync(id, ct);
            return Results.NoContent();
        });
    }
}
