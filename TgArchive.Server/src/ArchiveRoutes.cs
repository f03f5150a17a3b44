/*
 * Registers minimal API endpoints for accounts, chats, messages, media, downloads, settings and
 * search on one group. The group's filter turns service exceptions into 404, 400 or 409 JSON
 * bodies. Account-scoped archive routes go through Store, which checks that the account exists
 * first, so an unknown id gives 404. Handlers fill in defaults for query parameters, call one
 * service and project the results through ApiDto.
 */
using TgArchive.Core;
using TgArchive.Infrastructure;
using TgArchive.Server;

/// <summary>
/// Accounts, archive browsing, preferences and search: each route is the thinnest call into its
/// service and returns the ApiDto projection where one exists.
/// </summary>
static class ArchiveRoutes
{
    internal const string AccountMissing = "账号不存在。";

    public static void Map(RouteGroupBuilder api)
    {
        // The empty prefix keeps the parent group's paths; the nested group only adds the error
        // filter.
        var g = api.MapGroup("").AddEndpointFilter(HandleErrors);

        g.MapGet("/accounts", (IHostStore host, CancellationToken ct) => host.GetAccountsAsync(ct));
        g.MapPost("/accounts", (CreateAccountRequest request, CollectionQuota quota, CancellationToken ct) =>
            quota.CreateAsync(request.DisplayName, request.SeedDemoData, ct));
        g.MapPut("/accounts/{a:guid}/display-name", (Guid a, AccountDisplayNameRequest request, IHostStore host, CancellationToken ct) =>
            host.RenameAccountAsync(a, request.DisplayName, ct));
        // The flag is saved before the runtime is told, so if starting throws, the enabled flag is
        // still recorded for StartEnabledAccountsAsync.
        g.MapPut("/accounts/{a:guid}/background-sync", async (Guid a, ToggleRequest request, IHostStore host, ITelegramRuntimeCoordinator runtime, CancellationToken ct) =>
        {
            await Account(host, a, ct);
            await host.SetBackgroundSyncAsync(a, request.Enabled, ct);
            if (request.Enabled) await runtime.StartAccountAsync(a, ct);
            else await runtime.StopAccountAsync(a, ct);
            return Results.NoContent();
        });
        g.MapDelete("/accounts/{a:guid}", async (Guid a, IHostStore host, IArchiveStoreFactory archives, ITelegramRuntimeCoordinator runtime,
            GlobalSearchService search, SemanticSearchService semantic, CancellationToken ct) =>
        {
            await Account(host, a, ct);
            // The order matters: stop the live session, pause search for the account, then drop
            // the semantic state, the archive store and the host record. The finally resumes
            // search even if deletion fails.
            await runtime.StopAccountAsync(a, ct);
            await search.PauseAccountAsync(a, ct);
            try
            {
                semantic.InvalidateAccount(a);
                archives.Remove(a);
                await host.DeleteAccountAsync(a, ct);
            }
            finally { search.ResumeAccount(a); }
            return Results.NoContent();
        });
        g.MapPost("/accounts/{a:guid}/local-data/delete", (Guid a, AccountLocalDeleteRequest request, IStorageService storage, CancellationToken ct) =>
            storage.ExecuteAccountLocalDeleteAsync(request with { AccountId = a }, ct));

        g.MapGet("/accounts/{a:guid}/chats", async (Guid a, bool? followed, string? query, int? folderId, IHostStore host, IArchiveStoreFactory archives, CancellationToken ct) =>
        {
            var chats = await (await Store(host, archives, a, ct)).GetChatsAsync(followed, query, folderId, ct);
            // Storage exceptions are read for every account, so they are filtered to this one and
            // put in a set before each chat is marked.
            var excepted = (await host.GetStorageExceptionsAsync(ct)).Where(x => x.AccountId == a).Select(x => x.ChatId).ToHashSet();
            return chats.Select(x => ApiDto.Chat(x with { IsStorageException = excepted.Contains(x.Id) }));
        });
        g.MapGet("/accounts/{a:guid}/chat-folders", async (Guid a, IHostStore host, IArchiveStoreFactory archives, CancellationToken ct) =>
            (await (await Store(host, archives, a, ct)).GetChatFoldersAsync(ct)).Select(ApiDto.ChatFolder));
        g.MapGet("/accounts/{a:guid}/chats/{c:long}/messages", async (Guid a, long c, string? cursor, int? limit, bool? readyOnly, string? senderId,
            IHostStore host, IArchiveStoreFactory archives, CancellationToken ct) =>
            Page(await (await Store(host, archives, a, ct)).GetMessagesAsync(c, cursor, limit ?? 50, readyOnly ?? false, senderId, ct)));
        g.MapGet("/accounts/{a:guid}/chats/{c:long}/messages/{m:long}/context", async (Guid a, long c, long m, int? before, int? after,
            IHostStore host, IArchiveStoreFactory archives, CancellationToken ct) =>
            Page(await (await Store(host, archives, a, ct)).GetMessageContextPageAsync(c, m, before ?? 25, after ?? 25, ct)));
        g.MapGet("/accounts/{a:guid}/chats/{c:long}/messages/{m:long}/versions", async (Guid a, long c, long m, IHostStore host, IArchiveStoreFactory archives, CancellationToken ct) =>
            await (await Store(host, archives, a, ct)).GetMessageVersionsAsync(c, m, ct));
        g.MapGet("/accounts/{a:guid}/chats/{c:long}/messages/at", async (Guid a, long c, DateTimeOffset time, IHostStore host, IArchiveStoreFactory archives, CancellationToken ct) =>
            await (await Store(host, archives, a, ct)).FindMessageAtTimeAsync(c, time, ct) is { } found
                ? Results.Ok(new { MessageId = found.MessageId.ToString(), found.Timestamp })
                : Results.NotFound());

        g.MapGet("/accounts/{a:guid}/focused-senders", async (Guid a, IHostStore host, IArchiveStoreFactory archives, CancellationToken ct) =>
            await (await Store(host, archives, a, ct)).GetFocusedSendersAsync(ct));
        g.MapPost("/accounts/{a:guid}/focused-senders", async (Guid a, FocusedSenderRequest request, IHostStore host, IArchiveStoreFactory archives, CancellationToken ct) =>
            await (await Store(host, archives, a, ct)).AddFocusedSenderAsync(request.SenderId, ct));
        // FromBody is explicit because minimal APIs do not infer a request body for DELETE.
        g.MapDelete("/accounts/{a:guid}/focused-senders", async (Guid a, [Microsoft.AspNetCore.Mvc.FromBody] FocusedSenderRequest request,
            IHostStore host, IArchiveStoreFactory archives, CancellationToken ct) =>
        {
            await (await Store(host, archives, a, ct)).RemoveFocusedSenderAsync(request.SenderId, ct);
            return Results.NoContent();
        });

        g.MapGet("/accounts/{a:guid}/media", async (Guid a, string? kind, string? sort, long? chatId, int? limit, string? availability, string? cursor,
            IHostStore host, IArchiveStoreFactory archives, CancellationToken ct) =>
        {
            var store = await Store(host, archives, a, ct);
            var order = MediaRankingCursor.NormalizeSort(sort);
            var take = limit ?? 60;
            var items = await store.GetMediaGalleryAsync(kind ?? "all", order, chatId, take, availability ?? "all", null, ct,
                heatWeights: await host.GetMediaHeatWeightsAsync(ct), after: cursor is null ? null : MediaRankingCursor.Decode(cursor, order));
            return new
            {
                Items = items.Select(ApiDto.MediaGallery),
                NextCursor = items.Count >= take && take > 0 ? MediaRankingCursor.From(items[^1], order).Encode() : null
            };
        });
        g.MapGet("/accounts/{a:guid}/sync-tasks", async (Guid a, IHostStore host, IArchiveStoreFactory archives, CancellationToken ct) =>
            (await (await Store(host, archives, a, ct)).GetSyncTasksAsync(ct)).Select(ApiDto.SyncTask));
        g.MapGet("/accounts/{a:guid}/downloads", async (Guid a, string? status, string? kind, string? query, bool? includeAuxiliary, string? cursor, int? limit, string? origin,
            IHostStore host, IArchiveStoreFactory archives, CancellationToken ct) =>
        {
            var page = await (await Store(host, archives, a, ct)).GetDownloadTasksAsync(
                new DownloadTaskQuery(status ?? "attention", kind ?? "all", query, includeAuxiliary ?? false, cursor, limit ?? 25, origin ?? "all"), ct);
            return new { Items = page.Items.Select(ApiDto.DownloadTask), page.Summary, page.TotalCount, page.NextCursor };
        });

        g.MapGet("/settings/ui-preferences", (IHostStore host, CancellationToken ct) => host.GetUiPreferencesAsync(ct));
        g.MapPut("/settings/privacy", (PrivacyPreferencesRequest request, IHostStore host, CancellationToken ct) =>
            host.SavePrivacyPreferencesAsync(request.Enabled, request.RevealDelayMs, ct));
        g.MapPut("/settings/invite-share-language", (InviteShareLanguageRequest request, IHostStore host, CancellationToken ct) =>
            host.SaveInviteShareLanguageAsync(request.Language, ct));
        g.MapPut("/settings/media-sound", (ToggleRequest request, IHostStore host, CancellationToken ct) =>
            host.SaveMediaSoundPreferenceAsync(request.Enabled, ct));
        g.MapPut("/settings/check-in-reminder", (ToggleRequest request, IHostStore host, CancellationToken ct) =>
            host.SaveCheckInReminderAsync(request.Enabled, ct));
        g.MapGet("/settings/heat-weights", (IHostStore host, CancellationToken ct) => host.GetMediaHeatWeightsAsync(ct));
        g.MapPut("/settings/heat-weights", (MediaHeatWeights weights, IHostStore host, CancellationToken ct) => host.SaveMediaHeatWeightsAsync(weights, ct));
        // after defaults to 0 and limit to 100.
        g.MapGet("/changes", (long? after, int? limit, IHostStore host, CancellationToken ct) => host.GetChangesAsync(after ?? 0, limit ?? 100, ct));

        g.MapPost("/accounts/{a:guid}/search", async (Guid a, bool? fullText, SearchRequest request, IHostStore host, IArchiveStoreFactory archives, CancellationToken ct) =>
        {
            var store = await Store(host, archives, a, ct);
            // fullText must be exactly true; null or false both use exact search.
            var hits = fullText == true ? await store.SearchFullTextAsync(request, ct) : await store.SearchExactAsync(request, ct);
            return hits.Select(ApiDto.SearchHit);
        });
        g.MapPost("/search", (GlobalSearchRequest request, GlobalSearchService search, CancellationToken ct) => search.QueryAsync(request, ct));
        g.MapGet("/search/status", (GlobalSearchService search, CancellationToken ct) => search.GetStatusAsync(ct));
        g.MapGet("/settings/semantic-search", (ISemanticSearchService semantic, CancellationToken ct) => semantic.GetSettingsAsync(ct));
        g.MapPut("/settings/semantic-search", async (SemanticSettingsRequest request, ISemanticSearchService semantic, CancellationToken ct) =>
        {
            // The fourth settings field is always false from this route, and the API key is passed
            // separately. The reply is re-read from the service rather than echoing the request.
            await semantic.SaveSettingsAsync(new SemanticSettings(request.Enabled, request.BaseUrl, request.Model, false, request.Dimensions), request.ApiKey, ct);
            return await semantic.GetSettingsAsync(ct);
        });
        g.MapPost("/search/semantic", async (SearchRequest request, ISemanticSearchService semantic, CancellationToken ct) =>
            (await semantic.SearchAsync(request, ct)).Select(ApiDto.SearchHit));
    }

    private static object Page(MessagePage page) => new { Items = page.Items.Select(ApiDto.Message), page.NextCursor, page.PreviousCursor };

    private static async Task<AccountSummary> Account(IHostStore host, Guid account, CancellationToken ct) =>
        await host.GetAccountAsync(account, ct) ?? throw new KeyNotFoundException(AccountMissing);

    /// <summary>
    /// The existence check runs first, so archives.For is never reached for an unknown id.
    /// </summary>
    internal static async Task<IArchiveStore> Store(IHostStore host, IArchiveStoreFactory archives, Guid account, CancellationToken ct)
    {
        await Account(host, account, ct);
        return archives.For(account);
    }

    /// <summary>The services' own refusals become a JSON error the UiProblemFilter can key.</summary>
    internal static async ValueTask<object?> HandleErrors(EndpointFilterInvocationContext invocation, EndpointFilterDelegate next)
    {
        // KeyNotFoundException maps to 404, ArgumentException and its subclasses to 400, and
        // CollectionQuotaException or InvalidOperationException to 409. Any other exception passes
        // through unchanged.
        try { return await next(invocation); }
        catch (KeyNotFoundException ex) { return Results.NotFound(new { error = ex.Message }); }
        // The service's own sentence, without the " (Parameter 'x')" .NET appends, so the UI can key it.
        catch (ArgumentException ex) { return Results.BadRequest(new { error = ex.ParamName is null ? ex.Message : ex.Message.Replace($" (Parameter '{ex.ParamName}')", "") }); }
        catch (Exception ex) when (ex is CollectionQuotaException or InvalidOperationException) { return Results.Conflict(new { error = ex.Message }); }
    }
}
