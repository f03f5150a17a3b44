/*
 * Routes each TDLib update to a handler chosen by its type string, and runs the steps that follow
 * when the account's own user is available. HandleUpdateAsync ignores types it does not list and
 * catches every handler exception. Such exceptions are only logged, except for an authorization
 * failure, which also moves the account to the Error state. OnReadyAsync records the account's
 * identity and restarts pending downloads and manual collections. It then pulls the whole main
 * chat list and starts syncing each stored chat in the mode its checkpoint holds.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using TgArchive.Core;

namespace TgArchive.Infrastructure.TdLib;

internal sealed partial class TelegramAccountSession : IAsyncDisposable
{
    /// <summary>
    /// The type is read before the try block so the catch can log it and check for an authorization
    /// update.
    /// </summary>
    async Task HandleUpdateAsync(JsonElement update)
    {
        var type = TelegramJsonMapper.GetType(update);
        try
        {
            switch (type)
            {
                case "updateAuthorizationState":
                    await HandleAuthorizationAsync(update.GetProperty("authorization_state"));
                    break;
                case "updateNewChat":
                    await HandleChatAsync(update.GetProperty("chat"));
                    break;
                case "updateChatTitle": await HandleChatTitleAsync(update); break;
                case "updateChatLastMessage": await HandleChatLastMessageAsync(update); break;
                // In TDLib, updateChatDraftMessage also carries the chat's positions, so it goes
                // through the same handler as other position changes.
                case "updateChatDraftMessage": await HandleChatPositionsUpdateAsync(update); break;
                case "updateChatPosition": await HandleChatPositionAsync(update); break;
                case "updateChatAddedToList": await RefreshChatFromListUpdateAsync(update); break;
                case "updateChatRemovedFromList": await HandleChatRemovedFromListAsync(update); break;
                case "updateChatFolders": await HandleChatFoldersAsync(update); break;
                case "updateNewMessage":
                    await HandleMessageAsync(update.GetProperty("message"), false);
                    break;
                case "updateMessageContent": await HandleMessageContentAsync(update); break;
                case "updateMessageInteractionInfo": await HandleMessageInteractionInfoAsync(update); break;
                case "updateDeleteMessages": await HandleDeleteMessagesAsync(update); break;
                case "updateUser": await HandleUserAsync(update.GetProperty("user")); break;
                // Supergroup and basic group updates share one handler; each passes its own map
                // from group to chats.
                case "updateSupergroup": await HandleGroupStatusAsync(update.GetProperty("supergroup"), _supergroupChats); break;
                case "updateBasicGroup": await HandleGroupStatusAsync(update.GetProperty("basic_group"), _basicGroupChats); break;
                case "updateSecretChat": await HandleSecretChatAsync(update.GetProperty("secret_chat")); break;
                case "updateConnectionState":
                    UpdateConnection(update);
                    break;
                case "updateSpeedLimitNotification":
                    // The speed limit event is published only when CheckSpeedNotice returns true,
                    // so not every TDLib notification reaches subscribers.
                    if (CheckSpeedNotice(update))
                        await _notifier.PublishAsync("DownloadSpeedLimited", _account.Id, null, null, null, "download", null, null, _shutdown.Token);
                    break;
                case "updateFile":
                    await HandleFileUpdateAsync(update.GetProperty("file"));
                    break;
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "处理 TDLib 更新失败：{Type}", type);
            // Only an authorization failure changes account state. The session is marked Error
            // in memory, in the host store and to subscribers, in that order.
            if (type == "updateAuthorizationState")
            {
                Authorization = new AuthorizationSnapshot(_account.Id, AccountRuntimeState.Error, Error: ex.Message);
                await _hostStore.UpdateAccountRuntimeAsync(_account.Id, AccountRuntimeState.Error, ex.Message, _shutdown.Token);
                await _notifier.PublishAsync("AuthorizationStateChanged", _account.Id, null, null, null, AccountRuntimeState.Error.ToString(), null, Authorization, _shutdown.Token);
            }
        }
    }

    async Task OnReadyAsync()
    {
        // Requests the account's own user object.
        var me = await SendAsync(TdRequest.Create("getMe"), _shutdown.Token);
        // Both name parts are joined with a space and trimmed; for example, first name "Ann" with
        // an empty last name gives "Ann ", which becomes "Ann".
        var senderName = $"{TelegramJsonMapper.GetString(me, "first_name")} {TelegramJsonMapper.GetString(me, "last_name")}".Trim();
        // The phone number and the numeric user id, stored as a string, are written to the host
        // store.
        await _hostStore.UpdateAccountIdentityAsync(_account.Id, TelegramJsonMapper.GetString(me, "phone_number"),
            TelegramJsonMapper.GetInt64(me, "id").ToString(), _shutdown.Token);
        // If both name parts are blank, the trimmed name is empty and the fallback label is cached
        // for the account's own id instead.
        _senderNames[TelegramJsonMapper.GetInt64(me, "id")] = string.IsNullOrWhiteSpace(senderName) ? "我" : senderName;
        // Pending downloads and persisted manual collections restart before any chats are loaded.
        await ResumeDownloadsAsync(_shutdown.Token);
        await ResumePersistedManualCollectionsAsync(_shutdown.Token);
        // TDLib loads the main list a portion at a time and answers 404 once every chat is loaded,
        // so the request is repeated until it answers an error. The chats it loads arrive as
        // updateNewChat and position updates through HandleUpdateAsync.
        while (TelegramJsonMapper.GetType(await _gateway.SendAsync(_clientId, TdRequest.Create("loadChats",
                   ("chat_list", TdRequest.Create("chatListMain")), ("limit", 200)), _shutdown.Token)) != "error") { }

        // Every chat returned from the store gets a sync started. A chat with no checkpoint passes
        // a null collection mode.
        var chats = await _store.GetChatsAsync(true, null, null, _shutdown.Token, false);
        foreach (var chat in chats)
        {
            var checkpoint = await _store.GetSyncCheckpointAsync(chat.Id, _shutdown.Token);
            StartSyncForMode(chat.Id, checkpoint?.CollectionMode);
        }
    }
}
