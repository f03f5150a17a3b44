/*
 * Maps per-account collection endpoints under /accounts/{a}, every one behind KnownAccount, which
 * looks the account up in the host store before a handler runs. Handlers forward to
 * ITelegramRuntimeCoordinator, except the collection order move, which goes to the account's
 * archive store. Most changing routes answer 204, while reads return the coordinator's result. An
 * unknown job action or a missing job becomes a KeyNotFoundException, which is left to the error
 * filters on the group.
 */
using Microsoft.AspNetCore.Routing;
using TgArchive.Core;
using TgArchive.Infrastructure;

namespace TgArchive.Server;

/// <summary>An account's chat collection: following, scope, mode and order, history restarts, manual collections and message links.</summary>
internal static class CollectionRoutes
{
    public static void Map(RouteGroupBuilder api)
    {
        // The filter sits on the group, so every route below is checked first.
        var account = api.MapGroup("/accounts/{a:guid}").AddEndpointFilter(KnownAccount);

        account.MapPost("/chats/{c:long}/follow", async (Guid a, long c, FollowChatRequest? request, ITelegramRuntimeCoordinator runtime, CancellationToken ct) =>
        {
            // The body is optional; without one the FollowChatRequest defaults apply.
            request ??= new FollowChatRequest();
            await runtime.FollowChatAsync(a, c, request.HistoryScope, request.MediaPolicy, request.Start, ct, request.ReplaceChatId);
            return Results.NoContent();
        });
        account.MapDelete("/chats/{c:long}/follow", async (Guid a, long c, ITelegramRuntimeCoordinator runtime, CancellationToken ct) =>
        {
            await runtime.UnfollowChatAsync(a, c, ct);
            return Results.NoContent();
        });
        // A media policy given sets text scope and media policy together; otherwise only the scope changes.
        account.MapPut("/chats/{c:long}/history-scope", async (Guid a, long c, HistoryScopeRequest request, ITelegramRuntimeCoordinator runtime, CancellationToken ct) =>
        {
            var scope = new HistoryScope(request.Mode, request.Value, request.From, request.To);
            // A non-null MediaPolicy selects the call that sets scope and policy together; both
            // calls pass request.Start.
            if (request.MediaPolicy is { } policy) await runtime.SetChatCollectionPolicyAsync(a, c, scope, policy, request.Start, ct);
            else await runtime.SetChatHistoryScopeAsync(a, c, scope, request.Start, ct);
            return Results.NoContent();
        });
        account.MapPut("/chats/{c:long}/collection-mode", async (Guid a, long c, ChatCollectionModeRequest request, ITelegramRuntimeCoordinator runtime, CancellationToken ct) =>
        {
            await runtime.SetChatCollectionModeAsync(a, c, request.Mode, ct);
            return Results.NoContent();
        });
        // A move can leave the order as it was; the answer says whether it changed.
        account.MapPut("/chats/{c:long}/collection-order", async (Guid a, long c, CollectionOrderRequest request, IArchiveStoreFactory archives, CancellationToken ct) =>
            new { Moved = await archives.For(a).MoveCollectionChatAsync(c, request.Action, ct) });
        account.MapPost("/chats/{c:long}/history/restart", async (Guid a, long c, ITelegramRuntimeCoordinator runtime, CancellationToken ct) =>
        {
            await runtime.RestartChatHistorySyncAsync(a, c, ct);
            return Results.NoContent();
        });
        account.MapGet("/chats/{c:long}/messages/{m:long}/link", (Guid a, long c, long m, ITelegramRuntimeCoordinator runtime, CancellationToken ct) =>
            runtime.GetMessageLinkAsync(a, c, m, ct));

        account.MapPost("/chats/{c:long}/manual-collections/text", (Guid a, long c, ManualTextCollectionRequest request, ITelegramRuntimeCoordinator runtime,
            CancellationToken ct) => runtime.StartManualTextCollectionAsync(a, c, request, ct));
        account.MapPost("/chats/{c:long}/manual-collections/media", (Guid a, long c, ManualMediaCollectionRequest request, ITelegramRuntimeCoordinator runtime,
            CancellationToken ct) => runtime.StartManualMediaCollectionAsync(a, c, request, ct));
        account.MapGet("/manual-collections", (Guid a, ITelegramRuntimeCoordinator runtime, CancellationToken ct) => runtime.GetManualCollectionJobsAsync(a, ct));
        // Any action other than pause, resume or cancel throws before the coordinator is called; a
        // call that returns null means the job was not found and throws as well.
        account.MapPost("/manual-collections/{job:guid}/{action}", async (Guid a, Guid job, string action, ITelegramRuntimeCoordinator runtime, CancellationToken ct) =>
            await (action switch
            {
                "pause" => runtime.PauseManualCollectionAsync(a, job, ct),
                "resume" => runtime.ResumeManualCollectionAsync(a, job, ct),
                "cancel" => runtime.CancelManualCollectionAsync(a, job, ct),
                _ => throw new KeyNotFoundException("不支持的单次采集操作。")
            }) ?? throw new KeyNotFoundException("单次采集任务不存在。"));
    }

    /// <summary>Routes under /accounts/{a} answer 404 for an unknown account before any store or session is touched.</summary>
    internal static async ValueTask<object?> KnownAccount(EndpointFilterInvocationContext invocation, EndpointFilterDelegate next)
    {
        var http = invocation.HttpContext;
        // The guid route constraint guarantees Guid.Parse succeeds; the account itself is
        // discarded, and only a null result matters.
        _ = await http.RequestServices.GetRequiredService<IHostStore>().GetAccountAsync(Guid.Parse((string)http.GetRouteValue("a")!), http.RequestAborted)
            ?? throw new KeyNotFoundException(ArchiveRoutes.AccountMissing);
        // The handler runs only once the account exists.
        return await next(invocation);
    }
}
