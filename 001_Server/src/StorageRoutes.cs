using TgArchive.Core;
using TgArchive.Server;

/// <summary>
/// Storage management and local favourites: each route is the thinnest call into IStorageService,
/// ILocalFavoriteService or the host store, with ArchiveRoutes' error filter.
/// </summary>
static class StorageRoutes
{
    public static void Map(RouteGroupBuilder api)
    {
        var g = api.MapGroup("").AddEndpointFilter(ArchiveRoutes.HandleErrors);

        g.MapGet("/storage", (IStorageService storage, CancellationToken ct) => storage.GetUsageAsync(ct));
        g.MapGet("/storage/cleanup", (IStorageService storage, CancellationToken ct) => storage.PreviewCleanupAsync(ct));
        g.MapPost("/storage/cleanup", (IStorageService storage, CancellationToken ct) => storage.RunCleanupAsync(ct));
        g.MapGet("/accounts/{a:guid}/storage/chats", async (Guid a, string? query, string? sort, IStorageService storage, CancellationToken ct) =>
            (await storage.GetChatUsageAsync(a, query, sort, ct)).Select(ApiDto.ChatStorage));
        g.MapGet("/accounts/{a:guid}/storage/chats/{c:long}/media", async (Guid a, long c, string? kind, string? sort, DateTimeOffset? from,
            DateTimeOffset? to, int? offset, int? limit, string? storageLocationId, IStorageService storage, CancellationToken ct) =>
        {
            var page = await storage.GetChatMediaAsync(a, c, kind ?? "visual", sort ?? "newest", from, to, offset ?? 0, limit ?? 60, ct, storageLocationId);
            return new { Items = page.Items.Select(ApiDto.MediaGallery), page.TotalCount, page.TotalBytes, page.NextOffset };
        });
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
            var chat = await (await ArchiveRoutes.Store(host, archives, request.AccountId, ct)).GetChatAsync(request.ChatId, ct);
            await host.UpsertStorageExceptionAsync(new StorageExceptionRule(request.AccountId, request.ChatId, chat?.Title, DateTimeOffset.UtcNow), ct);
            return Results.NoContent();
        });
        g.MapDelete("/storage/exceptions", async ([Microsoft.AspNetCore.Mvc.FromBody] StorageExceptionRequest request, IHostStore host, CancellationToken ct) =>
        {
            await host.DeleteStorageExceptionAsync(request.AccountId, request.ChatId, ct);
            return Results.NoContent();
        });
        // A null reserve restores the default one.
        g.MapPut("/storage/reserve", async (StorageReserveRequest request, IHostStore host, CancellationToken ct) =>
        {
            await host.SetDiskReserveAsync(request.MinimumFreeBytes ?? StoragePolicy.Default.MinimumFreeBytes, ct);
            return Results.NoContent();
        });

        g.MapGet("/favorites", async (string? kind, string? query, string? sort, string? cursor, int? limit, ILocalFavoriteService favorites, CancellationToken ct) =>
        {
            var page = await favorites.GetPageAsync(new LocalFavoriteQuery(kind ?? "all", query, sort ?? "addedDesc", cursor, limit ?? 25), ct);
            return new { Items = page.Items.Select(ApiDto.LocalFavorite), page.TotalCount, page.NextCursor };
        });
        g.MapPost("/favorites", async (CreateLocalFavoriteRequest request, ILocalFavoriteService favorites, CancellationToken ct) =>
            ApiDto.LocalFavorite(await favorites.AddAsync(request.AccountId, request.MediaId, request.DownloadIfNeeded, ct)));
        g.MapPost("/favorites/status", (LocalFavoriteStatusBatchRequest request, ILocalFavoriteService favorites, CancellationToken ct) =>
            favorites.GetStatusesAsync(request.Items, ct));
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
