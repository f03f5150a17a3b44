/*
 * Serves the collection quota over HTTP. Reading re-applies the quota through the runtime
 * coordinator and returns its state. Updating stores one account's chosen chats, re-applies the
 * quota and publishes a change notice. Both replies share one projection.
 */
using System.Globalization;
using Microsoft.AspNetCore.Routing;
using TgArchive.Core;
using TgArchive.Infrastructure;
using TgArchive.Infrastructure.TdLib;

namespace TgArchive.Server;

internal static class CollectionQuotaRoutes
{
    internal sealed record Selection(Guid AccountId, long[] Chats);

    public static void Map(RouteGroupBuilder api)
    {
        api.MapGet("/collection-quota", async (
            TelegramRuntimeCoordinator runtime, CancellationToken ct) =>
        {
            var state = await runtime.ApplyQuotaAsync(ct, false);
            return Present(state);
        });

        api.MapPut("/collection-quota/selection", async (
            Selection selection, CollectionQuota quota, TelegramRuntimeCoordinator runtime,
            IChangeNotifier notifier, CancellationToken ct) =>
        {
            // A missing chat list is rejected before anything is stored.
            if (selection.Chats is null) throw new CollectionQuotaException("请选择要保留的采集会话。");
            await quota.SelectAsync(selection.AccountId, selection.Chats, ct);
            // This step cannot be cancelled because the selection is already stored, so the quota
            // is still applied and the notice still sent if the request is aborted.
            var status = await runtime.ApplyQuotaAsync(CancellationToken.None, false);
            await notifier.PublishAsync("ChatFollowChanged", selection.AccountId, null, null, null,
                "quota-selection", null, null, CancellationToken.None);
            return Present(status);
        });
    }

    /// <summary>
    /// Selected counts only non-held chats of enabled accounts. For example, enabled accounts with
    /// two and one such chats, plus a disabled one with three, give 3.
    /// </summary>
    private static object Present(CollectionQuotaStatus state) =>
        new
        {
            state.Vip, state.FreeAccount, freeLimit = 1, vipLimit = 6, selected = state.Accounts.Where(a => a.Enabled).Sum(
            a => a.Chats.Count(c => !c.Held)),
            accounts = state.Accounts.Select(a => new
            {
                a.Id, a.Name, a.Enabled,
                candidates = a.Chats.Select(c => new
                {
                    id = c.ChatId.ToString(CultureInfo.InvariantCulture), c.Title, selectable = a.Enabled && !c.Held
                })
            })
        };
}
