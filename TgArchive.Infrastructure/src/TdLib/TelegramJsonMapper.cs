/*
 * Converts TDLib-style JSON objects for chats, folder lists, messages, interaction info and edited
 * content into the archive's Core records. Every read goes through tolerant accessors such as
 * GetType, GetString and GetInt64, which return empty, zero or null for missing or mistyped
 * properties. MapMessage is the main path. It works out ephemerality and expiry, then collects
 * file objects from the content with the recursive ExtractMediaSources. It appends media for
 * custom emoji found in text entities and reactions, using a caller-supplied sticker map built by
 * MapCustomEmojiStickers from IDs found by ExtractCustomEmojiIds, and then dedupes everything by a
 * hash-derived media id. MapChat and MapUpdatedContent lay fresh JSON over an existing record and
 * keep the fields the JSON does not carry. No state is shared between calls; apart from reading
 * the clock, each method depends only on its arguments.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using TgArchive.Core;

namespace TgArchive.Infrastructure.TdLib;

internal static class TelegramJsonMapper
{
    /// <summary>
    /// When existing is given, status, photo, follow and storage flags, capture time and the demo
    /// flag come from it unchanged. Title, preview and last-message time fall back to it only when
    /// the JSON lacks them. UnreadCount always comes from the JSON, so a missing count becomes 0,
    /// and UpdatedAt is always now.
    /// </summary>
    public static ChatSummary MapChat(
        Guid accountId,
        JsonElement chat,
        ChatSummary? existing = null)
    {
        var id = GetInt64(chat, "id");
        var type = chat.TryGetProperty("type", out var typeNode) ? GetType(typeNode) : string.Empty;
        // A missing type yields an empty string and lands in Unknown, so the is_channel guard is
        // only evaluated for supergroups, where it splits channels from ordinary supergroups.
        var kind = type switch
        {
            "chatTypePrivate" => ChatKind.Private,
            "chatTypeBasicGroup" => ChatKind.BasicGroup,
            "chatTypeSecret" => ChatKind.Secret,
            "chatTypeSupergroup" when typeNode.TryGetProperty("is_channel", out var isChannel) && isChannel.GetBoolean() => ChatKind.Channel,
            "chatTypeSupergroup" => ChatKind.Supergroup,
            _ => ChatKind.Unknown
        };

        // Only an object counts as a last message. An absent or JSON-null last_message keeps the
        // stored preview and time, so a chat update without one does not blank them.
        var lastMessage = chat.TryGetProperty("last_message", out var messageNode) &&
            messageNode.ValueKind == JsonValueKind.Object
            ? messageNode
            : (JsonElement?)null;
        // With a last message present but a date of 0 or missing, FromUnix yields null rather than
        // the existing time.
        var lastMessageAt = lastMessage is null
            ? existing?.LastMessageAt
            : FromUnix(GetInt64(lastMessage.Value, "date"));
        var preview = lastMessage is null
            ? existing?.Preview ?? string.Empty
            : ExtractText(lastMessage.Value.TryGetProperty("content", out var content) ? content : default);
        // Precedence is JSON title, then the existing title, then a fixed prefix followed by the
        // id, so chat 42 with no title anywhere gets the prefix plus "42".
        var title = GetString(chat, "title") ?? existing?.Title ?? $"会话 {id}";
        return new ChatSummary(
            Id: id,
            AccountId: accountId,
            Title: title,
            Kind: kind,
            Status: existing?.Status ?? ChatArchiveStatus.Available,
            PhotoMediaId: existing?.PhotoMediaId,
            Preview: preview,
            LastMessageAt: lastMessageAt,
            UnreadCount: GetInt64(chat, "unread_count"),
            IsFollowed: existing?.IsFollowed ?? false,
            IsStorageException: existing?.IsStorageException ?? false,
            CapturedAt: existing?.CapturedAt ?? DateTimeOffset.UtcNow,
            UpdatedAt: DateTimeOffset.UtcNow,
            IsDemo: existing?.IsDemo ?? false);
    }

    /// <summary>
    /// Reads the chat_folders array of a folders update. The order counter only advances for
    /// folders that are kept, so with ids [0, 5, 9], folder 5 gets order 0 and folder 9 gets order
    /// 1. A non-array or missing list yields an empty result.
    /// </summary>
    public static IReadOnlyList<ChatFolderSummary> MapChatFolders(Guid accountId, JsonElement update)
    {
        var result = new List<ChatFolderSummary>();
        if (!update.TryGetProperty("chat_folders", out var folders) || folders.ValueKind != JsonValueKind.Array) return result;
        var order = 0;
        foreach (var folder in folders.EnumerateArray())
        {
            var id = (int)GetInt64(folder, "id");
            // An id of 0 means the id was missing or unparsable, and such entries are dropped.
            if (id == 0) continue;
            // The name is read from name.text.text, the nested formatted-text shape. Any other
            // shape gives an empty name, which the constructor call below replaces with a fixed
            // prefix plus the id.
            var name = folder.TryGetProperty("name", out var folderName) &&
                folderName.TryGetProperty("text", out var text)
                    ? GetString(text, "text") ?? string.Empty
                    : string.Empty;
            var icon = folder.TryGetProperty("icon", out var iconNode)
                ? GetString(iconNode, "name") ?? "Custom"
                : "Custom";
            // The second-to-last argument is always 0 here, and the last is the mapping time.
            result.Add(new ChatFolderSummary(id, accountId, string.IsNullOrWhiteSpace(name) ? $"文件夹 {id}" : name,
                icon, (int)GetInt64(folder, "color_id"), order++, GetBoolean(folder, "is_shareable"), 0, DateTimeOffset.UtcNow));
        }
        return result;
    }

    /// <summary>
    /// Builds a folder-id-to-order map from a chat's positions array. Positions with order 0 are
    /// skipped as not placed, and a repeated folder id keeps the last order seen.
    /// </summary>
    public static IReadOnlyDictionary<int, long> ExtractFolderPositions(JsonElement positions)
    {
        var result = new Dictionary<int, long>();
        if (positions.ValueKind != JsonValueKind.Array) return result;
        foreach (var position in positions.EnumerateArray())
        {
            if (TryGetFolderPosition(position, out var folderId, out var order) && order != 0)
                result[folderId] = order;
        }
        return result;
    }

    public static bool TryGetFolderPosition(JsonElement position, out int folderId, out long order)
    {
        folderId = 0;
        order = 0;
        if (position.ValueKind != JsonValueKind.Object ||
            !position.TryGetProperty("list", out var list) ||
            GetType(list) != "chatListFolder")
            return false;
        folderId = (int)GetInt64(list, "chat_folder_id");
        order = GetInt64(position, "order");
        return folderId != 0;
    }

    public static MessageRecord MapMessage(
        Guid accountId,
        JsonElement message,
        string senderName,
        IReadOnlyDictionary<long, JsonElement>? customEmojiStickers = null)
    {
        // Missing ids parse as 0 through GetInt64 rather than throwing.
        var chatId = GetInt64(message, "chat_id");
        var messageId = GetInt64(message, "id");
        var content = message.TryGetProperty("content", out var node) ? node : default;
        var contentType = GetType(content);
        // A missing or non-positive date falls back to the capture time.
        var timestamp = FromUnix(GetInt64(message, "date")) ?? DateTimeOffset.UtcNow;
        var selfDestruct = message.TryGetProperty("self_destruct_type", out var selfDestructType) &&
            selfDestructType.ValueKind == JsonValueKind.Object;
        // self_destruct_in and auto_delete_in are read as remaining seconds, and 0 means absent.
        var secondsToLive = GetDouble(message, "self_destruct_in");
        var timerSeconds = GetDouble(message, "auto_delete_in");
        // Only an explicit JSON false marks the message unsaveable; a missing can_be_saved counts
        // as saveable.
        var saveable = !message.TryGetProperty("can_be_saved", out var saveableNode) ||
            saveableNode.ValueKind != JsonValueKind.False;
        // Any one signal makes the message ephemeral, including protected content that has no
        // timer at all.
        var ephemeral = selfDestruct || secondsToLive > 0 || timerSeconds > 0 || !saveable;
        // Takes the smallest positive remaining time, e.g. 30 and 10 give 10, and 0 and 45 give
        // 45. When both are 0, DefaultIfEmpty makes the result 0.
        var configuredSeconds = new[] { secondsToLive, timerSeconds }.Where(x => x > 0).DefaultIfEmpty(0).Min();
        // self_destruct_time is the timer's length in seconds, not a point in time.
        var selfDestructSeconds = selfDestruct ? GetDouble(selfDestructType, "self_destruct_time") : 0;
        // Expiry precedence: a running timer (from when the message was opened), now plus the
        // shortest time left; then the message's date plus its self-destruct duration; then now
        // for an immediate self-destruct, else none.
        var expiresAt = (ephemeral && configuredSeconds > 0
                ? DateTimeOffset.UtcNow.AddSeconds(configuredSeconds)
                : selfDestructSeconds > 0
                    ? timestamp.AddSeconds(selfDestructSeconds)
                    : selfDestruct && GetType(selfDestructType) == "messageSelfDestructTypeImmediately"
                        ? DateTimeOffset.UtcNow
                        : (DateTimeOffset?)null);
        // SenderId produces "type:id". A missing sender_id becomes the literal "unknown".
        var senderId = message.TryGetProperty("sender_id", out var sender) ? SenderId(sender) : "unknown";
        // A reply_to without a message_id yields 0, which becomes a null ReplyToMessageId below.
        var replyToMessageId = message.TryGetProperty("reply_to", out var replyTo)
            ? GetInt64(replyTo, "message_id")
            : 0L;
        var mediaAlbumId = GetInt64(message, "media_album_id");
        // One timestamp is shared by the record and all of its media, so CapturedAt and UpdatedAt
        // match across them.
        var capturedAt = DateTimeOffset.UtcNow;
        // This list is mutable because the next two calls append sticker media for custom emoji to
        // it.
        var mediaSources = ExtractMediaSources(accountId, chatId, messageId, content, ephemeral, capturedAt).ToList();
        var customEmoji = ExtractCustomEmojiReferences(
            content, customEmojiStickers, accountId, chatId, messageId, ephemeral, capturedAt, mediaSources);
        // ExtractCustomEmojiIds walks the whole message, so emoji already handled from the text
        // entities are found again here. Their media come out with identical ids and collapse in
        // the grouping below.
        AddReactionCustomEmojiMedia(
            message, customEmojiStickers, accountId, chatId, messageId, ephemeral, capturedAt, mediaSources);
        // StableMediaId depends only on account, chat, message and file id, so the same file
        // reached by several walks shares an id. First keeps the earliest entry, so content media
        // win over emoji media.
        var media = mediaSources
            .GroupBy(x => x.Media.Id, StringComparer.Ordinal)
            .Select(x => x.First().Media)
            .ToArray();
        // Interaction stats exist only when interaction_info is an object; otherwise the record
        // carries null.
        var interaction = message.TryGetProperty("interaction_info", out var interactionNode) &&
            interactionNode.ValueKind == JsonValueKind.Object
                ? MapInteraction(interactionNode, customEmojiStickers, accountId, chatId, messageId)
                : null;
        return new MessageRecord(
            Id: messageId,
            ChatId: chatId,
            AccountId: accountId,
            SenderId: senderId,
            SenderName: senderName,
            ContentType: contentType,
            Text: ExtractText(content),
            RawJson: message.GetRawText(),
            SentAt: timestamp,
            CapturedAt: capturedAt,
            UpdatedAt: capturedAt,
            IsOutgoing: GetBoolean(message, "is_outgoing"),
            IsDeleted: false,
            IsEdited: GetInt64(message, "edit_date") > 0,
            IsEphemeral: ephemeral,
            ExpiresAt: expiresAt,
            IsExpired: false,
            Media: media,
            Interaction: interaction,
            CustomEmoji: customEmoji,
            ReplyToMessageId: replyToMessageId == 0 ? null : replyToMessageId,
            MediaAlbumId: mediaAlbumId == 0 ? null : mediaAlbumId.ToString(CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Reactions are read from reactions.reactions, and a missing or mistyped container yields no
    /// reactions but still returns the counters. The defaulted ids exist so callers without a
    /// message context can use it, but reaction media ids only match the message's media when the
    /// same account, chat and message ids are passed.
    /// </summary>
    public static MessageInteractionStats MapInteraction(
        JsonElement interaction,
        IReadOnlyDictionary<long, JsonElement>? customEmojiStickers = null,
        Guid accountId = default,
        long chatId = 0,
        long messageId = 0)
    {
        var reactions = new List<ReactionSummary>();
        if (interaction.TryGetProperty("reactions", out var reactionSet) &&
            reactionSet.ValueKind == JsonValueKind.Object &&
            reactionSet.TryGetProperty("reactions", out var reactionList) &&
            reactionList.ValueKind == JsonValueKind.Array)
        {
            foreach (var reaction in reactionList.EnumerateArray())
            {
                // The reaction type is read from "type" first, then from "reaction_type". With
                // neither present, default makes the kind empty.
                var type = reaction.TryGetProperty("type", out var typeNode)
                    ? typeNode
                    : reaction.TryGetProperty("reaction_type", out var legacyType)
                        ? legacyType
                        : default;
                var kind = GetType(type);
                var customId = kind == "reactionTypeCustomEmoji" ? GetInt64(type, "custom_emoji_id") : 0L;
                // Keys look like "emoji:👍", "custom:123", "paid" or "unknown:" followed by the
                // type name, which is empty when the type was missing.
                var (key, defaultLabel) = kind switch
                {
                    "reactionTypeEmoji" => ($"emoji:{GetString(type, "emoji")}", GetString(type, "emoji") ?? "表情"),
                    "reactionTypeCustomEmoji" => ($"custom:{customId}", "自定义表情"),
                    "reactionTypePaid" => ("paid", "⭐"),
                    _ => ($"unknown:{kind}", "其他")
                };
                var count = GetInt64(reaction, "total_count");
                string? mediaId = null;
                string? renderKind = null;
                // Only the first non-auxiliary source of the sticker is used. Ephemeral is always
                // false here, and the media is not added to any list; MapMessage adds it
                // separately through AddReactionCustomEmojiMedia.
                if (customId != 0 && customEmojiStickers is not null &&
                    customEmojiStickers.TryGetValue(customId, out var sticker))
                {
                    var media = ExtractMediaSources(
                        accountId, chatId, messageId, sticker, false, DateTimeOffset.UtcNow)
                        .FirstOrDefault(x => !x.Media.IsAuxiliary);
                    mediaId = media?.Media.Id;
                    renderKind = media?.Media.RenderKind;
                }
                // Reactions with a zero or missing total_count are dropped and do not count toward
                // the total.
                if (count > 0) reactions.Add(new ReactionSummary(key, defaultLabel, count, customId == 0 ? null : customId.ToString(), mediaId, renderKind));
            }
        }
        // ReplyCount comes from reply_info.reply_count and is 0 when reply_info is absent.
        // Reactions are sorted by count descending, and ties keep their JSON order because LINQ
        // ordering is stable.
        return new MessageInteractionStats(
            GetInt64(interaction, "view_count"),
            GetInt64(interaction, "forward_count"),
            interaction.TryGetProperty("reply_info", out var info) ? GetInt64(info, "reply_count") : 0,
            reactions.Sum(x => x.Count),
            reactions.OrderByDescending(x => x.Count).ToArray(),
            DateTimeOffset.UtcNow,
            IsAvailable: true);
    }

    /// <summary>
    /// Applies an edited content object to a stored message. Media and custom emoji references are
    /// rebuilt from the new content, and the stored IsEphemeral flag is reused. Old media survive
    /// only if a stored reaction refers to them, because reaction media never appear in content.
    /// </summary>
    public static MessageRecord MapUpdatedContent(
        Guid accountId,
        MessageRecord existing,
        JsonElement content,
        IReadOnlyDictionary<long, JsonElement>? customEmojiStickers = null)
    {
        var updatedAt = DateTimeOffset.UtcNow;
        var media = ExtractMediaSources(accountId, existing.ChatId, existing.Id, content, existing.IsEphemeral, updatedAt).ToList();
        var emoji = ExtractCustomEmojiReferences(
            content, customEmojiStickers, accountId, existing.ChatId, existing.Id, existing.IsEphemeral, updatedAt, media);
        // With no stored interaction, the set is empty and only media from the new content remain.
        var reactionMediaIds = existing.Interaction?.Reactions
            .Select(x => x.MediaId)
            .OfType<string>()
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .ToHashSet(StringComparer.Ordinal) ?? new HashSet<string>(StringComparer.Ordinal);
        // New-content media come first, so on an id collision the fresh record replaces the stored
        // one.
        var merged = media.Select(x => x.Media)
            .Concat(existing.Media.Where(x => reactionMediaIds.Contains(x.Id)))
            .GroupBy(x => x.Id, StringComparer.Ordinal)
            .Select(x => x.First())
            .ToArray();
        // Fields not listed here, such as SentAt, Interaction, ExpiresAt and sender, carry over
        // from the stored record.
        return existing with
        {
            Text = ExtractText(content),
            RawJson = WithContent(existing.RawJson, content),
            ContentType = GetType(content),
            IsEdited = true,
            UpdatedAt = updatedAt,
            Media = merged,
            CustomEmoji = emoji
        };
    }

    /// <summary>The stored message JSON with its content replaced; content alone when the stored JSON is no object.</summary>
    private static string WithContent(string rawMessage, JsonElement content)
    {
        // Unparsable stored JSON, or JSON that is not an object such as "null", falls back to the
        // new content alone.
        try
        {
            if (JsonNode.Parse(rawMessage) is not JsonObject message) return content.GetRawText();
            // The content is re-parsed from its raw text so the mutable tree holds its own node.
            message["content"] = JsonNode.Parse(content.GetRawText());
            return message.ToJsonString();
        }
        catch (JsonException) { return content.GetRawText(); }
    }

    /// <summary>Extracts file references and chooses one sibling as the primary message thumbnail.</summary>
    public static IReadOnlyList<MediaRecord> ExtractMedia(
        Guid accountId,
        long chatId,
        long messageId,
        JsonElement content,
        bool ephemeral,
        DateTimeOffset capturedAt)
        => ExtractMediaSources(accountId, chatId, messageId, content, ephemeral, capturedAt)
            .Select(x => x.Media)
            .ToArray();

    /// <summary>
    /// Any object with a positive id that fits an int and has both local and remote properties
    /// counts as a file. Its metadata is read from the object that contains it. Results are keyed
    /// by file id, so a later sighting of the same file replaces an earlier one. Afterwards,
    /// photoSize entries are reduced to one primary.
    /// </summary>
    internal static IReadOnlyList<TelegramMediaSource> ExtractMediaSources(
        Guid accountId,
        long chatId,
        long messageId,
        JsonElement content,
        bool ephemeral,
        DateTimeOffset capturedAt)
    {
        var result = new Dictionary<int, TelegramMediaSource>();
        // For arrays, parent and property name pass through unchanged. A photo's sizes array
        // therefore hands each photoSize object down as the parent of its file.
        void Walk(JsonElement node, JsonElement parent, string propertyName)
        {
            if (node.ValueKind == JsonValueKind.Object)
            {
                var fileId = GetInt64(node, "id");
                if (fileId > 0 && fileId <= int.MaxValue && node.TryGetProperty("local", out _) && node.TryGetProperty("remote", out _))
                {
                    var intFileId = (int)fileId;
                    var type = GetType(parent);
                    // A parent without @type is classified by the property name instead, e.g.
                    // "document".
                    if (string.IsNullOrWhiteSpace(type)) type = propertyName;
                    var stickerFormat = GetStickerFormat(parent);
                    var mime = GetString(parent, "mime_type") ?? GuessMime(type, parent, stickerFormat);
                    var extension = GuessExtension(mime, stickerFormat);
                    var original = NormalizeFileName(GetString(parent, "file_name"), type, intFileId, extension);
                    // Takes the larger of the two sizes, e.g. size 0 with expected_size 2048 gives
                    // 2048.
                    var size = Math.Max(GetInt64(node, "size"), GetInt64(node, "expected_size"));
                    var id = StableMediaId(accountId, chatId, messageId, intFileId);
                    // Sticker format wins over MIME, so a webm sticker renders as sticker-webm,
                    // not video.
                    var renderKind = stickerFormat switch
                    {
                        "webp" => "sticker-webp",
                        "tgs" => "sticker-tgs",
                        "webm" => "sticker-webm",
                        _ when mime.StartsWith("image/", StringComparison.OrdinalIgnoreCase) => "image",
                        _ when mime.StartsWith("video/", StringComparison.OrdinalIgnoreCase) => "video",
                        _ => "file"
                    };
                    var isAuxiliary = IsAuxiliaryMedia(type, propertyName);
                    // Width, height and duration come from the parent, with 0 when missing and
                    // negative durations clamped to 0. Each new record starts as Pending.
                    var media = new MediaRecord(id, accountId, chatId, messageId, intFileId, type, original, mime,
                        size, null, null, LocalMediaState.Pending, capturedAt,
                        null, null, ephemeral, null, 0L, renderKind, stickerFormat,
                        (int)GetInt64(parent, "width"), (int)GetInt64(parent, "height"),
                        isAuxiliary, default(MediaDownloadOrigin),
                        (int)Math.Max(0, GetInt64(parent, "duration")), 0L);
                    var remoteId = node.TryGetProperty("remote", out var remote) ? GetString(remote, "id") : null;
                    result[intFileId] = new TelegramMediaSource(media, remoteId,
                        node.TryGetProperty("remote", out remote) ? GetString(remote, "unique_id") : null);
                }
                // The walk also descends into the file object itself and continues through the
                // whole tree.
                foreach (var property in node.EnumerateObject()) Walk(property.Value, node, property.Name);
            }
            else if (node.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in node.EnumerateArray()) Walk(item, parent, propertyName);
            }
        }
        // The root has no property name, so a file sitting directly on the content is typed by the
        // content's @type.
        Walk(content, content, string.Empty);
        var media = result.Values.ToList();
        var photos = media.Where(x => string.Equals(x.Media.MediaType, "photoSize", StringComparison.OrdinalIgnoreCase)).ToList();
        if (photos.Count > 0)
        {
            // The primary is the largest pixel area, with byte size breaking ties, e.g. 800x800
            // (640000) beats 320x320 (102400). The long cast keeps the product from overflowing
            // int.
            var primary = photos.OrderByDescending(x => (long)x.Media.Width * x.Media.Height).ThenByDescending(x => x.Media.SizeBytes).First().Media.Id;
            for (var i = 0; i < media.Count; i++)
            {
                if (string.Equals(media[i].Media.MediaType, "photoSize", StringComparison.OrdinalIgnoreCase))
                    media[i] = media[i] with { Media = media[i].Media with { IsAuxiliary = media[i].Media.Id != primary } };
            }
        }
        return media;
    }

    /// <summary>
    /// Text is looked up in this order: a plain string text, then the text of a formatted-text
    /// object, then the same two shapes under caption. A text property of any other shape falls
    /// through to caption. Only when both are absent does a bracketed placeholder for the content
    /// type apply.
    /// </summary>
    public static string ExtractText(JsonElement content)
    {
        if (content.ValueKind != JsonValueKind.Object) return string.Empty;
        if (content.TryGetProperty("text", out var text))
        {
            if (text.ValueKind == JsonValueKind.String) return text.GetString() ?? string.Empty;
            if (text.ValueKind == JsonValueKind.Object && text.TryGetProperty("text", out var nested))
                return nested.GetString() ?? string.Empty;
        }
        if (content.TryGetProperty("caption", out var caption))
        {
            if (caption.ValueKind == JsonValueKind.String) return caption.GetString() ?? string.Empty;
            if (caption.ValueKind == JsonValueKind.Object && caption.TryGetProperty("text", out var nested))
                return nested.GetString() ?? string.Empty;
        }
        // Types not listed lose every "message" substring, e.g. messagePoll becomes "[Poll]", and
        // a missing type gives "[]".
        return GetType(content) switch
        {
            "messagePhoto" => "[图片]",
            "messageVideo" => "[视频]",
            "messageDocument" => "[文档]",
            "messageAudio" => "[音频]",
            "messageVoiceNote" => "[语音]",
            "messageAnimation" => "[动画]",
            "messageSticker" => "[贴纸]",
            "messageAnimatedEmoji" => ExtractAnimatedEmojiFallback(content),
            _ => $"[{GetType(content).Replace("message", string.Empty)}]"
        };
    }

    /// <summary>
    /// Collects distinct nonzero custom emoji ids from text entities and reaction types anywhere in
    /// the tree. The array comes from a HashSet, so its order is not defined.
    /// </summary>
    public static IReadOnlyList<long> ExtractCustomEmojiIds(JsonElement node)
    {
        var result = new HashSet<long>();
        void Walk(JsonElement current)
        {
            if (current.ValueKind == JsonValueKind.Object)
            {
                var type = GetType(current);
                if (type == "textEntityTypeCustomEmoji" || type == "reactionTypeCustomEmoji")
                {
                    var id = GetInt64(current, "custom_emoji_id");
                    if (id != 0) result.Add(id);
                }
                foreach (var property in current.EnumerateObject()) Walk(property.Value);
            }
            else if (current.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in current.EnumerateArray()) Walk(item);
            }
        }
        Walk(node);
        return result.ToArray();
    }

    /// <summary>
    /// Maps custom emoji id to sticker, taking the id from custom_emoji_id or else from full_type.
    /// A later duplicate id replaces an earlier one. Clone lets each element outlive the document
    /// the response belongs to.
    /// </summary>
    public static IReadOnlyDictionary<long, JsonElement> MapCustomEmojiStickers(JsonElement response)
    {
        var result = new Dictionary<long, JsonElement>();
        if (!response.TryGetProperty("stickers", out var stickers) || stickers.ValueKind != JsonValueKind.Array)
            return result;
        foreach (var sticker in stickers.EnumerateArray())
        {
            var id = GetInt64(sticker, "custom_emoji_id");
            if (id == 0 && sticker.TryGetProperty("full_type", out var type))
                id = GetInt64(type, "custom_emoji_id");
            if (id != 0) result[id] = sticker.Clone();
        }
        return result;
    }

    public static string GetType(JsonElement node)
        => node.ValueKind == JsonValueKind.Object && node.TryGetProperty("@type", out var type)
            ? type.GetString() ?? string.Empty
            : string.Empty;

    public static string? GetString(JsonElement node, string name)
        => node.ValueKind == JsonValueKind.Object && node.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    /// <summary>
    /// Accepts both JSON numbers and numeric strings. Anything else, including non-integral numbers
    /// or values outside the long range, yields 0.
    /// </summary>
    public static long GetInt64(JsonElement node, string name)
    {
        if (node.ValueKind != JsonValueKind.Object || !node.TryGetProperty(name, out var value)) return 0;
        if (value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out var number)) return number;
        return value.ValueKind == JsonValueKind.String && long.TryParse(value.GetString(), out var parsed) ? parsed : 0;
    }

    /// <summary>
    /// Missing properties and non-objects give 0, which callers treat as no timer.
    /// </summary>
    public static double GetDouble(JsonElement node, string name)
        => node.ValueKind == JsonValueKind.Object && node.TryGetProperty(name, out var value) && value.TryGetDouble(out var number)
            ? number
            : 0;

    /// <summary>
    /// Only a literal JSON true counts; a missing property, false or a string all give false.
    /// </summary>
    public static bool GetBoolean(JsonElement node, string name)
        => node.ValueKind == JsonValueKind.Object && node.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.True;

    /// <summary>
    /// Zero or negative seconds mean no time and return null.
    /// </summary>
    public static DateTimeOffset? FromUnix(long value)
        => value <= 0 ? null : DateTimeOffset.FromUnixTimeSeconds(value);

    /// <summary>
    /// For example, a messageSenderUser with user_id 7 gives "messageSenderUser:7", while chat
    /// senders use chat_id.
    /// </summary>
    private static string SenderId(JsonElement sender)
    {
        var type = GetType(sender);
        var id = type == "messageSenderChat" ? GetInt64(sender, "chat_id") : GetInt64(sender, "user_id");
        return $"{type}:{id}";
    }

    /// <summary>
    /// SHA-256 of "account:chat:message:file", with its first 16 bytes formatted as 32 hex digits.
    /// Identical inputs give the same id on every run, which lets re-captures and separate walks
    /// line up.
    /// </summary>
    private static string StableMediaId(Guid accountId, long chatId, long messageId, int fileId)
    {
        var value = $"{accountId:N}:{chatId}:{messageId}:{fileId}";
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(value));
        return new Guid(bytes.AsSpan()[..16]).ToString("N");
    }

    private static string GuessMime(string type, JsonElement parent, string? stickerFormat = null) => stickerFormat switch
    {
        "webp" => "image/webp", "tgs" => "application/x-tgsticker", "webm" => "video/webm",
        not null => "application/octet-stream",
        _ when type.Contains("thumbnail", StringComparison.OrdinalIgnoreCase) =>
        parent.TryGetProperty("format", out var format) ? GetType(format) switch
        {
            "thumbnailFormatPng" => "image/png",
            "thumbnailFormatWebp" => "image/webp",
            "thumbnailFormatGif" => "image/gif",
            "thumbnailFormatMpeg4" => "video/mp4",
            _ => "image/jpeg"
        } : "image/jpeg",
        _ when type.Contains("photo", StringComparison.OrdinalIgnoreCase) => "image/jpeg",
        _ when type.Contains("video", StringComparison.OrdinalIgnoreCase) => "video/mp4",
        _ => "application/octet-stream"
    };

    /// <summary>
    /// A sticker format decides first. An unmapped MIME gives an empty extension, which leaves an
    /// original file name untouched.
    /// </summary>
    private static string GuessExtension(string mime, string? stickerFormat = null) => stickerFormat switch
    {
        "webp" => ".webp", "tgs" => ".tgs", "webm" => ".webm",
        _ => mime switch
        {
            "image/jpeg" => ".jpg", "image/png" => ".png", "image/webp" => ".webp", "image/gif" => ".gif",
            "video/mp4" => ".mp4", "video/webm" => ".webm", "audio/mpeg" => ".mp3", "application/x-tgsticker" => ".tgs", _ => string.Empty
        }
    };

    private static string? GetStickerFormat(JsonElement parent)
        => parent.TryGetProperty("format", out var format)
            ? GetType(format) switch
            {
                "stickerFormatWebp" => "webp",
                "stickerFormatTgs" => "tgs",
                "stickerFormatWebm" => "webm",
                _ => null
            }
            : null;

    /// <summary>
    /// A case-insensitive substring test on "type:propertyName", e.g. "thumbnail:thumbnail" or a
    /// file under a "minithumbnail" property.
    /// </summary>
    private static bool IsAuxiliaryMedia(string type, string propertyName)
    {
        var value = $"{type}:{propertyName}";
        return value.Contains("thumbnail", StringComparison.OrdinalIgnoreCase)
            || value.Contains("minithumbnail", StringComparison.OrdinalIgnoreCase)
            || value.Contains("storyboard", StringComparison.OrdinalIgnoreCase)
            || value.Contains("alternative", StringComparison.OrdinalIgnoreCase)
            || value.Contains("segment", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// For example, (null, "photoSize", 5, ".jpg") gives "photoSize-5.jpg", "clip.mov" with ".mp4"
    /// becomes "clip.mp4", and "a.JPG" with ".jpg" stays as is.
    /// </summary>
    private static string NormalizeFileName(string? original, string type, int fileId, string extension)
    {
        if (string.IsNullOrWhiteSpace(original)) return $"{type}-{fileId}{extension}";
        if (string.IsNullOrWhiteSpace(extension)) return original;
        return string.Equals(Path.GetExtension(original), extension, StringComparison.OrdinalIgnoreCase)
            ? original
            : Path.ChangeExtension(original, extension);
    }

    /// <summary>
    /// Tries a top-level emoji string, then animated_emoji.emoji, then a fixed placeholder.
    /// </summary>
    private static string ExtractAnimatedEmojiFallback(JsonElement content)
    {
        if (content.TryGetProperty("emoji", out var emoji) && emoji.ValueKind == JsonValueKind.String)
            return emoji.GetString() ?? "[动态表情]";
        if (content.TryGetProperty("animated_emoji", out var animated))
            return GetString(animated, "emoji") ?? "[动态表情]";
        return "[动态表情]";
    }

    /// <summary>
    /// Produces one reference per custom emoji entity in the text or caption, keeping its offset
    /// and length. When the sticker map has the id, the sticker's media are appended to the shared
    /// list and its first non-auxiliary source supplies the media id and render kind.
    /// </summary>
    private static IReadOnlyList<CustomEmojiReference> ExtractCustomEmojiReferences(
        JsonElement content,
        IReadOnlyDictionary<long, JsonElement>? stickers,
        Guid accountId,
        long chatId,
        long messageId,
        bool ephemeral,
        DateTimeOffset capturedAt,
        List<TelegramMediaSource> media)
    {
        var result = new List<CustomEmojiReference>();
        foreach (var formatted in EnumerateFormattedText(content))
        {
            var text = GetString(formatted, "text") ?? string.Empty;
            if (!formatted.TryGetProperty("entities", out var entities) || entities.ValueKind != JsonValueKind.Array)
                continue;
            foreach (var entity in entities.EnumerateArray())
            {
                if (!entity.TryGetProperty("type", out var type) || GetType(type) != "textEntityTypeCustomEmoji")
                    continue;
                var emojiId = GetInt64(type, "custom_emoji_id");
                if (emojiId == 0) continue;
                var offset = (int)GetInt64(entity, "offset");
                var length = (int)GetInt64(entity, "length");
                // An empty or out-of-range slice makes the reference fall back to a fixed emoji.
                var fallback = SafeUtf16Slice(text, offset, length);
                string? mediaId = null;
                string? renderKind = null;
                if (stickers is not null && stickers.TryGetValue(emojiId, out var sticker))
                {
                    var additional = ExtractMediaSources(accountId, chatId, messageId, sticker, ephemeral, capturedAt);
                    media.AddRange(additional);
                    var primary = additional.FirstOrDefault(x => !x.Media.IsAuxiliary);
                    mediaId = primary?.Media.Id;
                    renderKind = primary?.Media.RenderKind;
                }
                result.Add(new CustomEmojiReference(emojiId.ToString(), offset, length,
                    string.IsNullOrEmpty(fallback) ? "🙂" : fallback, mediaId, renderKind));
            }
        }
        return result;
    }

    /// <summary>
    /// Appends media for every custom emoji id found anywhere in the message that the sticker map
    /// contains, covering reactions that are not in the content.
    /// </summary>
    private static void AddReactionCustomEmojiMedia(
        JsonElement message,
        IReadOnlyDictionary<long, JsonElement>? stickers,
        Guid accountId,
        long chatId,
        long messageId,
        bool ephemeral,
        DateTimeOffset capturedAt,
        List<TelegramMediaSource> media)
    {
        if (stickers is null) return;
        foreach (var id in ExtractCustomEmojiIds(message))
        {
            if (stickers.TryGetValue(id, out var sticker))
                media.AddRange(ExtractMediaSources(accountId, chatId, messageId, sticker, ephemeral, capturedAt));
        }
    }

    /// <summary>
    /// Yields text before caption, and only formatted-text objects that have an entities property.
    /// </summary>
    private static IEnumerable<JsonElement> EnumerateFormattedText(JsonElement node)
    {
        if (node.ValueKind != JsonValueKind.Object) yield break;
        foreach (var property in new[] { "text", "caption" })
        {
            if (node.TryGetProperty(property, out var value) &&
                value.ValueKind == JsonValueKind.Object &&
                value.TryGetProperty("entities", out _))
                yield return value;
        }
    }

    /// <summary>
    /// Offsets are read as UTF-16 code units, the same units as .NET string indexing. For example,
    /// "hello" with offset 3 and length 10 gives "lo", and offset 5 gives empty.
    /// </summary>
    private static string SafeUtf16Slice(string value, int offset, int length)
    {
        if (offset < 0 || length <= 0 || offset >= value.Length) return string.Empty;
        return value.Substring(offset, Math.Min(length, value.Length - offset));
    }
}
