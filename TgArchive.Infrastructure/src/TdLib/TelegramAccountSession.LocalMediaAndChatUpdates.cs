/*
 * Resolves and deletes TDLib's locally cached media files for one account, and turns TDLib update
 * objects about authorization, chats, chat folders, users, groups and secret chats into stored
 * records and notifications. The media methods ask TDLib for file details with getFile, re-anchor
 * the reported path under the account's TDLib "files" directory, and write cache sizes to _store.
 * The chat handlers merge update JSON into stored chat summaries and folder memberships, then
 * publish events through _notifier. HandleChatAsync fills the id maps (_supergroupChats,
 * _basicGroupChats, _userChats, _secretChats) that the user, group and secret-chat handlers read,
 * so a status update for a group or user whose chat has not been seen yet is dropped.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using TgArchive.Core;

namespace TgArchive.Infrastructure.TdLib;

internal sealed partial class TelegramAccountSession : IAsyncDisposable
{
    /// <summary>
    /// Resolves one file only when TDLib reports its download as completed, and stores its size, or
    /// 0 when there is no usable path. Any failure, including one from the store update, is logged
    /// at debug level and yields null, so callers see the same result for "not downloaded" and for
    /// an error.
    /// </summary>
    public async Task<string?> ResolveLocalMediaPathAsync(int telegramFileId, CancellationToken cancellationToken)
    {
        try
        {
            var file = await SendAsync(TdRequest.Create("getFile", ("file_id", telegramFileId)), cancellationToken);
            var path = GetSafeTdLibFilePath(file, requireCompleted: true);
            // GetSafeTdLibFilePath has already checked that the file exists; if it disappears
            // before the length is read, the exception is caught below.
            var cacheBytes = path is null ? 0 : new FileInfo(path).Length;
            await _store.UpdateTdLibCacheBytesAsync(telegramFileId, cacheBytes, cancellationToken);
            return path;
        }
        catch (Exception exception)
        {
            _logger.LogDebug(exception, "读取 TDLib 本地文件 {FileId} 失败", telegramFileId);
            return null;
        }
    }

    /// <summary>
    /// Batch lookup that, unlike the single-file version, does not require a completed download, so
    /// partially downloaded files are included. Returns the sorted distinct paths, the number of
    /// ids actually looked up and the number of lookups that failed.
    /// </summary>
    public async Task<TdLibFilePathResolution> ResolveLocalMediaPathsAsync(
        IReadOnlyCollection<int> telegramFileIds,
        CancellationToken cancellationToken)
    {
        // Non-positive and duplicate ids are dropped before any request; for example [5, 5, 0, -1,
        // 7] becomes [5, 7], and 2 is reported as the requested count.
        var fileIds = telegramFileIds.Where(x => x > 0).Distinct().ToArray();
        if (fileIds.Length == 0)
        {
            return new TdLibFilePathResolution(Array.Empty<string>(), 0, 0);
        }

        // Used as a concurrent set (the byte value is ignored); several ids that resolve to the
        // same file produce one path, compared case-insensitively.
        var paths = new ConcurrentDictionary<string, byte>(StringComparer.OrdinalIgnoreCase);
        var cacheBytes = new ConcurrentDictionary<int, long>();
        // Incremented with Interlocked because the loop body runs on up to 12 ids at once.
        var unresolved = 0;
        await Parallel.ForEachAsync(fileIds, new ParallelOptions
        {
            MaxDegreeOfParallelism = 12,
            CancellationToken = cancellationToken
        }, async (telegramFileId, token) =>
        {
            try
            {
                var file = await SendAsync(
                    TdRequest.Create("getFile", ("file_id", telegramFileId)),
                    token);
                var path = GetSafeTdLibFilePath(file);
                var size = path is null ? 0L : new FileInfo(path).Length;
                // Ids whose lookup throws get no entry here, so their stored cache size is left
                // unchanged; ids without a usable path are recorded as 0.
                cacheBytes[telegramFileId] = size;
                if (path is not null)
                {
                    paths.TryAdd(path, 0);
                }
            }
            catch (Exception exception)
            {
                Interlocked.Increment(ref unresolved);
                _logger.LogWarning(exception, "安全清理前解析 TDLib 文件 {FileId} 失败", telegramFileId);
            }
        });

        // Store writes happen only after every lookup has finished, one at a time; a failing write
        // propagates and skips the remaining ids.
        foreach (var (fileId, bytes) in cacheBytes)
        {
            await _store.UpdateTdLibCacheBytesAsync(fileId, bytes, cancellationToken);
        }

        // Sorting gives callers a stable order regardless of which parallel lookup finished first.
        return new TdLibFilePathResolution(
            paths.Keys.Order(StringComparer.OrdinalIgnoreCase).ToArray(),
            fileIds.Length,
            unresolved);
    }

    /// <summary>
    /// For each distinct id: look up the path, cancel any download, ask TDLib to delete the file,
    /// then remove the path from disk directly. Returns the bytes measured before deletion,
    /// counting each distinct path once. deleteFile failures not explained by a missing file are
    /// collected and thrown together after all ids are processed; with updateCacheState, the stored
    /// size is set to 0 only for confirmed deletions.
    /// </summary>
    public async Task<long> DeleteLocalMediaFilesAsync(
        IReadOnlyCollection<int> telegramFileIds,
        bool updateCacheState,
        CancellationToken cancellationToken)
    {
        long reclaimed = 0;
        // Keeps the reclaimed total from counting one file twice when several ids share the same
        // path.
        var countedPaths = new ConcurrentDictionary<string, byte>(StringComparer.OrdinalIgnoreCase);
        var failures = new ConcurrentQueue<Exception>();
        await Parallel.ForEachAsync(telegramFileIds.Distinct(), new ParallelOptions
        {
            MaxDegreeOfParallelism = 12,
            CancellationToken = cancellationToken
        }, async (telegramFileId, token) =>
        {
            string? path = null;
            // lookupConfirmed means getFile succeeded; lookupMissing means getFile failed with a
            // not-found error. Either one lets a later not-found from deleteFile count as a
            // successful deletion.
            var lookupConfirmed = false;
            var lookupMissing = false;
            var deleteConfirmed = false;
            try
            {
                var file = await SendAsync(
                    TdRequest.Create("getFile", ("file_id", telegramFileId)),
                    token);
                lookupConfirmed = true;
                path = GetSafeTdLibFilePath(file);
                // TryAdd succeeds only for the first id that reaches this path, so only that id
                // adds the file length.
                if (path is not null && countedPaths.TryAdd(path, 0))
                {
                    Interlocked.Add(ref reclaimed, new FileInfo(path).Length);
                }
            }
            catch (Exception exception)
            {
                lookupMissing = IsMissingTdLibFile(exception);
                _logger.LogDebug(exception, "删除前读取 TDLib 文件 {FileId} 失败", telegramFileId);
            }

            try
            {
                // With only_if_pending false, TDLib also cancels a download that has already
                // started; a failure here is only logged and deletion continues.
                await SendAsync(
                    TdRequest.Create("cancelDownloadFile", ("file_id", telegramFileId), ("only_if_pending", false)),
                    token);
            }
            catch (Exception exception)
            {
                _logger.LogDebug(exception, "取消 TDLib 文件 {FileId} 下载失败", telegramFileId);
            }

            try
            {
                await SendAsync(
                    TdRequest.Create("deleteFile", ("file_id", telegramFileId)),
                    token);
                deleteConfirmed = true;
            }
            catch (Exception exception)
            {
                _logger.LogDebug(
                    exception,
                    "调用 TDLib 删除文件 {FileId} 失败，将尝试安全删除缓存文件",
                    telegramFileId);
                // Example: getFile succeeded and deleteFile reports "File not found", so the file
                // counts as deleted. If getFile failed with some other error and deleteFile then
                // reports not found, neither flag is set, so the exception is queued as a failure.
                if (IsMissingTdLibFile(exception) && (lookupConfirmed || lookupMissing))
                {
                    deleteConfirmed = true;
                }
                else
                {
                    failures.Enqueue(exception);
                }
            }

            // Runs even when deleteFile failed, but only for ids whose lookup produced a path.
            // Exceptions from File.Delete or the IOException below leave the loop body, so
            // Parallel.ForEachAsync throws and the failures check below is not reached.
            if (path is not null && File.Exists(path))
            {
                File.Delete(path);
                // The second existence check turns a file that is still present after File.Delete
                // into an IOException that names only the file name.
                if (File.Exists(path))
                {
                    throw new IOException($"无法删除 TDLib 本地缓存文件：{Path.GetFileName(path)}");
                }
            }

            if (updateCacheState && deleteConfirmed)
            {
                await _store.UpdateTdLibCacheBytesAsync(telegramFileId, 0, token);
            }
        });

        // Only queued deleteFile failures reach here; the message gives their total and the first
        // one becomes the inner exception.
        if (!failures.IsEmpty)
        {
            failures.TryPeek(out var first);
            throw new InvalidOperationException(
                $"有 {failures.Count} 个 TDLib 缓存文件未能确认删除；本地档案尚未清除，请保持账号在线后重试。",
                first);
        }

        return reclaimed;
    }

    /// <summary>
    /// Recognises TDLib's missing-file errors from the exception message text alone, with either
    /// spelling and in any letter case.
    /// </summary>
    private static bool IsMissingTdLibFile(Exception exception) =>
        exception.Message.Contains("File not found", StringComparison.OrdinalIgnoreCase) ||
        exception.Message.Contains("FILE_NOT_FOUND", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Returns a path only when the file JSON has a "local" object whose non-blank path points to
    /// an existing file; with requireCompleted, partial downloads also give null. The full source
    /// path is made relative to the account's files root and recombined through
    /// StoragePaths.SafeCombine, so the result is built from that root.
    /// </summary>
    private string? GetSafeTdLibFilePath(JsonElement file, bool requireCompleted = false)
    {
        if (!file.TryGetProperty("local", out var local)) return null;
        if (requireCompleted && !TelegramJsonMapper.GetBoolean(local, "is_downloading_completed")) return null;
        var source = TelegramJsonMapper.GetString(local, "path");
        if (string.IsNullOrWhiteSpace(source) || !File.Exists(source)) return null;

        var filesRoot = Path.Combine(_paths.TdLibDatabasePath(_account.Id), "files");
        return StoragePaths.SafeCombine(
            filesRoot,
            Path.GetRelativePath(filesRoot, Path.GetFullPath(source)));
    }

    /// <summary>
    /// Maps a TDLib authorization state to a snapshot, persists its state and error to the host
    /// store, publishes AuthorizationStateChanged, then runs follow-up actions for two of the
    /// states. An unrecognised state keeps the previous snapshot but is still persisted and
    /// published.
    /// </summary>
    private async Task HandleAuthorizationAsync(JsonElement state)
    {
        var type = TelegramJsonMapper.GetType(state);
        // Signals _closed before the snapshot is built; TrySetResult makes repeated closed states
        // harmless.
        if (type == "authorizationStateClosed") _closed.TrySetResult(true);
        Authorization = type switch
        {
            "authorizationStateWaitTdlibParameters" => new AuthorizationSnapshot(
                    _account.Id, AccountRuntimeState.Starting, null, null, "正在初始化 TDLib", null)
                { HintKey = "server.initializingTdlib" },
            "authorizationStateWaitPhoneNumber" => new AuthorizationSnapshot(
                _account.Id, AccountRuntimeState.WaitingForPhoneNumber, null, null, null, null),
            "authorizationStateWaitCode" => new AuthorizationSnapshot(
                    _account.Id, AccountRuntimeState.WaitingForCode, null, null, "请输入 Telegram 发送的验证码", null)
                { HintKey = "server.enterTelegramCode" },
            "authorizationStateWaitEmailAddress" => new AuthorizationSnapshot(
                _account.Id, AccountRuntimeState.WaitingForEmailAddress, null, null, null, null),
            "authorizationStateWaitEmailCode" => new AuthorizationSnapshot(
                _account.Id, AccountRuntimeState.WaitingForEmailCode, null, null, null, null),
            "authorizationStateWaitPassword" => new AuthorizationSnapshot(
                _account.Id, AccountRuntimeState.WaitingForPassword, null, null,
                TelegramJsonMapper.GetString(state, "password_hint"), null),
            "authorizationStateWaitOtherDeviceConfirmation" => new AuthorizationSnapshot(
                _account.Id, AccountRuntimeState.WaitingForQrScan, TelegramJsonMapper.GetString(state, "link"), 60, null, null),
            "authorizationStateReady" => new AuthorizationSnapshot(
                _account.Id, AccountRuntimeState.Ready, null, null, null, null),
            "authorizationStateLoggingOut" or "authorizationStateClosing" => new AuthorizationSnapshot(
                _account.Id, AccountRuntimeState.LoggingOut, null, null, null, null),
            "authorizationStateClosed" => new AuthorizationSnapshot(
                _account.Id, AccountRuntimeState.Stopped, null, null, null, null),
            _ => Authorization
        };
        await _hostStore.UpdateAccountRuntimeAsync(_account.Id, Authorization.State, Authorization.Error);
        await _notifier.PublishAsync("AuthorizationStateChanged", _account.Id, null, null, null,
            Authorization.State.ToString(), null, Authorization);

        // The database and files directories sent here are the same ones GetSafeTdLibFilePath uses
        // as its root. Proxy settings are applied only after the parameters have been sent, with
        // force false.
        if (type == "authorizationStateWaitTdlibParameters")
        {
            await SendAsync(TdRequest.Create("setTdlibParameters",
                ("use_test_dc", false),
                ("database_directory", _paths.TdLibDatabasePath(_account.Id)),
                ("files_directory", Path.Combine(_paths.TdLibDatabasePath(_account.Id), "files")),
                ("database_encryption_key", _databaseEncryptionKey),
                ("use_file_database", true),
                ("use_chat_info_database", true),
                ("use_message_database", true),
                ("use_secret_chats", true),
                ("api_id", _credentials.ApiId),
                ("api_hash", _credentials.ApiHash),
                ("system_language_code", "zh-Hans"),
                ("device_model", Environment.MachineName),
                ("system_version", Environment.OSVersion.VersionString),
                ("application_version", "0.1.59"),
                ("enable_storage_optimizer", true),
                ("ignore_file_names", false)), _shutdown.Token);
            await ApplyProxySettingsAsync(force: false, _shutdown.Token);
        }
        else if (type == "authorizationStateReady")
        {
            await OnReadyAsync();
        }
    }

    /// <summary>
    /// Records the TDLib chat id under the id of the chat's nested object so later user, group and
    /// secret-chat updates can find the chat. Then merges the update with the stored chat, replaces
    /// folder memberships only when positions are present, and publishes ChatUpdated with the
    /// mapped status.
    /// </summary>
    private async Task HandleChatAsync(JsonElement chat)
    {
        var id = TelegramJsonMapper.GetInt64(chat, "id");
        if (chat.TryGetProperty("type", out var chatType))
        {
            var type = TelegramJsonMapper.GetType(chatType);
            var nested = type switch
            {
                "chatTypeSupergroup" => TelegramJsonMapper.GetInt64(chatType, "supergroup_id"),
                "chatTypeBasicGroup" => TelegramJsonMapper.GetInt64(chatType, "basic_group_id"),
                "chatTypePrivate" => TelegramJsonMapper.GetInt64(chatType, "user_id"),
                "chatTypeSecret" => TelegramJsonMapper.GetInt64(chatType, "secret_chat_id"),
                _ => 0L
            };
            // A zero nested id, such as from an unknown chat type or a missing field, is not
            // recorded in any map.
            if (nested != 0)
            {
                switch (type)
                {
                    case "chatTypeSupergroup": _supergroupChats[nested] = id; break;
                    case "chatTypeBasicGroup": _basicGroupChats[nested] = id; break;
                    case "chatTypePrivate": _userChats[nested] = id; break;
                    case "chatTypeSecret": _secretChats[nested] = id; break;
                }
            }
        }

        var existing = await _store.GetChatAsync(id, _shutdown.Token);
        var mapped = TelegramJsonMapper.MapChat(_account.Id, chat, existing);
        await _store.UpsertChatAsync(mapped, _shutdown.Token);
        if (chat.TryGetProperty("positions", out var positions))
            await _store.ReplaceChatFolderMembershipsAsync(id,
                TelegramJsonMapper.ExtractFolderPositions(positions), _shutdown.Token);

        await _notifier.PublishAsync("ChatUpdated", _account.Id, id, null, null, mapped.Status.ToString(), null, null,
            _shutdown.Token);
    }

    /// <summary>
    /// Replaces the stored folder list, then sends loadChats for each folder with a limit of 200
    /// without waiting for replies; the chats TDLib loads arrive later as separate updates.
    /// </summary>
    private async Task HandleChatFoldersAsync(JsonElement update)
    {
        var folders = TelegramJsonMapper.MapChatFolders(_account.Id, update);
        await _store.ReplaceChatFoldersAsync(folders, _shutdown.Token);
        foreach (var folder in folders)
            _gateway.Send(_clientId, TdRequest.Create("loadChats",
                ("chat_list", TdRequest.Create("chatListFolder", ("chat_folder_id", folder.Id))),
                ("limit", 200)));
        await _notifier.PublishAsync("ChatFoldersChanged", _account.Id, null, null, null, null, null,
            new { Count = folders.Count }, _shutdown.Token);
    }

    private async Task HandleChatPositionAsync(JsonElement update)
    {
        // Positions that TryGetFolderPosition does not accept as folder positions are ignored,
        // with nothing stored or published.
        if (!update.TryGetProperty("position", out var position) ||
            !TelegramJsonMapper.TryGetFolderPosition(position, out var folderId, out var order))
            return;
        await _store.SetChatFolderMembershipAsync(
            TelegramJsonMapper.GetInt64(update, "chat_id"), folderId, order, _shutdown.Token);
        await _notifier.PublishAsync("ChatFoldersChanged", _account.Id, null, null, null, null, null, null,
            _shutdown.Token);
    }

    /// <summary>
    /// Replaces every folder membership of the chat with the positions in the update; an update
    /// without positions changes nothing.
    /// </summary>
    private async Task HandleChatPositionsUpdateAsync(JsonElement update)
    {
        if (!update.TryGetProperty("positions", out var positions)) return;
        var chatId = TelegramJsonMapper.GetInt64(update, "chat_id");
        await _store.ReplaceChatFolderMembershipsAsync(
            chatId, TelegramJsonMapper.ExtractFolderPositions(positions), _shutdown.Token);
        await _notifier.PublishAsync("ChatFoldersChanged", _account.Id, chatId, null, null, null, null, null,
            _shutdown.Token);
    }

    /// <summary>
    /// Only list updates for folder lists trigger a full getChat fetch, which is then handled like
    /// a chat update; other lists and chat id 0 are ignored.
    /// </summary>
    private async Task RefreshChatFromListUpdateAsync(JsonElement update)
    {
        if (!update.TryGetProperty("chat_list", out var list) ||
            TelegramJsonMapper.GetType(list) != "chatListFolder") return;
        var chatId = TelegramJsonMapper.GetInt64(update, "chat_id");
        if (chatId == 0) return;
        var chat = await SendAsync(TdRequest.Create("getChat", ("chat_id", chatId)), _shutdown.Token);
        await HandleChatAsync(chat);
    }

    private async Task HandleChatRemovedFromListAsync(JsonElement update)
    {
        if (!update.TryGetProperty("chat_list", out var list) ||
            TelegramJsonMapper.GetType(list) != "chatListFolder") return;
        // Removal from a folder is stored as a membership with order 0 for that folder.
        await _store.SetChatFolderMembershipAsync(
            TelegramJsonMapper.GetInt64(update, "chat_id"),
            (int)TelegramJsonMapper.GetInt64(list, "chat_folder_id"), 0, _shutdown.Token);
        await _notifier.PublishAsync("ChatFoldersChanged", _account.Id, null, null, null, null, null, null,
            _shutdown.Token);
    }

    /// <summary>
    /// Updates the title only for chats already stored; a missing title keeps the old one. No
    /// notification is published.
    /// </summary>
    private async Task HandleChatTitleAsync(JsonElement update)
    {
        var chatId = TelegramJsonMapper.GetInt64(update, "chat_id");
        var existing = await _store.GetChatAsync(chatId, _shutdown.Token);
        if (existing is not null)
            await _store.UpsertChatAsync(existing with
            {
                Title = TelegramJsonMapper.GetString(update, "title") ?? existing.Title,
                UpdatedAt = DateTimeOffset.UtcNow
            }, _shutdown.Token);
    }

    private async Task HandleChatLastMessageAsync(JsonElement update)
    {
        var chatId = TelegramJsonMapper.GetInt64(update, "chat_id");
        // Folder memberships are replaced even when the chat is not stored or the update has no
        // last message.
        if (update.TryGetProperty("positions", out var positions))
            await _store.ReplaceChatFolderMembershipsAsync(chatId,
                TelegramJsonMapper.ExtractFolderPositions(positions), _shutdown.Token);
        var existing = await _store.GetChatAsync(chatId, _shutdown.Token);
        // A last_message that is null or not an object leaves the stored preview and time
        // unchanged.
        if (existing is null || !update.TryGetProperty("last_message", out var lastMessage) ||
            lastMessage.ValueKind != JsonValueKind.Object)
            return;

        // Missing content keeps the existing preview; otherwise the preview is the text extracted
        // from the new content.
        var preview = lastMessage.TryGetProperty("content", out var content)
            ? TelegramJsonMapper.ExtractText(content)
            : existing.Preview;
        var updated = existing with
        {
            Preview = preview,
            LastMessageAt = TelegramJsonMapper.FromUnix(TelegramJsonMapper.GetInt64(lastMessage, "date")),
            UpdatedAt = DateTimeOffset.UtcNow
        };
        await _store.UpsertChatAsync(updated, _shutdown.Token);
    }

    /// <summary>
    /// A deleted user marks its private chat as Deleted, if that chat is known, and the user's
    /// display name is still cached in _senderNames afterwards.
    /// </summary>
    private async Task HandleUserAsync(JsonElement user)
    {
        var id = TelegramJsonMapper.GetInt64(user, "id");
        if (user.TryGetProperty("type", out var userType) && TelegramJsonMapper.GetType(userType) == "userTypeDeleted"
            && _userChats.TryGetValue(id, out var chatId))
        {
            await MarkChatStatusAsync(chatId, ChatArchiveStatus.Deleted);
        }
        var first = TelegramJsonMapper.GetString(user, "first_name");
        var last = TelegramJsonMapper.GetString(user, "last_name");
        // With a first name and no last name, the interpolation leaves a trailing space that Trim
        // removes; with neither name the result is empty.
        var name = $"{first} {last}".Trim();
        var username = user.TryGetProperty("usernames", out var usernames) && usernames.ValueKind == JsonValueKind.Object
            && usernames.TryGetProperty("active_usernames", out var active)
            && active.ValueKind == JsonValueKind.Array && active.GetArrayLength() > 0 ? active[0].GetString() : null;
        // Fallback order: the trimmed full name, then the first active username, then the
        // placeholder with the user id.
        _senderNames[id] = string.IsNullOrWhiteSpace(name) ? username ?? $"用户 {id}" : name;
    }

    /// <summary>
    /// Serves both group kinds through the chatMap passed in. Owner, administrator, member and
    /// restricted statuses count as Available; banned and left get their own statuses; any other
    /// status becomes Unavailable.
    /// </summary>
    private async Task HandleGroupStatusAsync(JsonElement group, ConcurrentDictionary<long, long> chatMap)
    {
        var id = TelegramJsonMapper.GetInt64(group, "id");
        if (id == 0 || !chatMap.TryGetValue(id, out var chatId) || !group.TryGetProperty("status", out var status)) return;
        var mapped = TelegramJsonMapper.GetType(status) switch
        {
            "chatMemberStatusBanned" => ChatArchiveStatus.Banned,
            "chatMemberStatusLeft" => ChatArchiveStatus.Left,
            "chatMemberStatusCreator" or "chatMemberStatusAdministrator" or "chatMemberStatusMember"
                or "chatMemberStatusRestricted" => ChatArchiveStatus.Available,
            _ => ChatArchiveStatus.Unavailable
        };
        await MarkChatStatusAsync(chatId, mapped);
    }

    /// <summary>
    /// Only the closed secret-chat state changes the chat's status; other states are ignored.
    /// </summary>
    private async Task HandleSecretChatAsync(JsonElement secretChat)
    {
        var telegramSecretChatId = TelegramJsonMapper.GetInt64(secretChat, "id");
        if (telegramSecretChatId == 0 || !_secretChats.TryGetValue(telegramSecretChatId, out var chatId) ||
            !secretChat.TryGetProperty("state", out var state)) return;
        if (TelegramJsonMapper.GetType(state) == "secretChatStateClosed")
            await MarkChatStatusAsync(chatId, ChatArchiveStatus.Unavailable);
    }

    /// <summary>
    /// Does nothing when the chat is not stored or already has this status, so repeated updates
    /// publish no duplicate ChatUpdated events.
    /// </summary>
    private async Task MarkChatStatusAsync(long chatId, ChatArchiveStatus status)
    {
        var existing = await _store.GetChatAsync(chatId, _shutdown.Token);
        if (existing is null || existing.Status == status) return;
        await _store.UpsertChatAsync(existing with { Status = status, UpdatedAt = DateTimeOffset.UtcNow }, _shutdown.Token);
        await _notifier.PublishAsync("ChatUpdated", _account.Id, chatId, null, null, status.ToString(), null, null,
            _shutdown.Token);
    }

    /// <summary>
    /// User senders are named from the _senderNames cache filled by HandleUserAsync, with a
    /// placeholder containing the id for users not seen yet. A chat sender uses the current chat's
    /// title only when it is the current chat and that title is not blank.
    /// </summary>
    private string ResolveSenderName(JsonElement message, ChatSummary? currentChat)
    {
        if (!message.TryGetProperty("sender_id", out var sender)) return "未知发送者";
        var senderType = TelegramJsonMapper.GetType(sender);
        if (senderType == "messageSenderUser")
        {
            var id = TelegramJsonMapper.GetInt64(sender, "user_id");
            return _senderNames.GetValueOrDefault(id, id == 0 ? "未知发送者" : $"用户 {id}");
        }
        if (senderType == "messageSenderChat")
        {
            var chatId = TelegramJsonMapper.GetInt64(sender, "chat_id");
            if (chatId != 0 && currentChat?.Id == chatId && !string.IsNullOrWhiteSpace(currentChat.Title)) return currentChat.Title;
            return chatId == 0 ? "未知会话" : $"会话 {chatId}";
        }
        return "未知发送者";
    }
}
