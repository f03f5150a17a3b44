/*
 * A SignalR hub lets clients join per-account groups. The sink sends each change event to all
 * clients under its own event name and again as ArchiveChanged, and sends AccountChanged to the
 * account's group when the change has an account.
 */
using Microsoft.AspNetCore.SignalR;
using TgArchive.Core;

namespace TgArchive.Server;

public sealed class ArchiveHub : Hub
{
    public Task SubscribeAccount(string accountId) => Groups.AddToGroupAsync(Context.ConnectionId, "account:" + accountId);
    public Task UnsubscribeAccount(string accountId) => Groups.RemoveFromGroupAsync(Context.ConnectionId, "account:" + accountId);
}

public sealed class SignalRRealtimeSink(IHubContext<ArchiveHub> hubContext) : IRealtimeSink
{
    public async Task BroadcastAsync(ChangeEvent change, CancellationToken cancellationToken = default)
    {
        await hubContext.Clients.All.SendAsync(change.Event, change, cancellationToken);
        await hubContext.Clients.All.SendAsync("ArchiveChanged", change, cancellationToken);
        // The D-formatted id must match the text clients pass to SubscribeAccount; otherwise they
        // miss AccountChanged.
        if (change.AccountId is { } accountId)
            await hubContext.Clients.Group($"account:{accountId:D}").SendAsync("AccountChanged", change, cancellationToken);
    }
}
