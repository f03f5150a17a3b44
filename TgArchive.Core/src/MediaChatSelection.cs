/*
 * A chosen chat of one account, used to narrow media queries to particular chats. Selections
 * arrive as a JSON array and are parsed and checked as a whole. ForAccount then splits them into
 * per-account chat id arrays for archive queries. A null selection is passed through everywhere
 * and means no chat restriction.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TgArchive.Core;


public sealed record MediaChatSelection
{
    public MediaChatSelection(Guid AccountId, long ChatId)
    {
        this.AccountId = AccountId;
        this.ChatId = ChatId;
    }

    public Guid AccountId { get; init; }
    /// <summary>
    /// The chat id is read from either a JSON number or a string such as "123", and is always
    /// written as a string.
    /// </summary>
    [property: JsonNumberHandling(JsonNumberHandling.AllowReadingFromString | JsonNumberHandling.WriteAsString)]
    public long ChatId { get; init; }

    public void Deconstruct(out Guid AccountId, out long ChatId)
    {
        AccountId = this.AccountId;
        ChatId = this.ChatId;
    }

    public static void Validate(IReadOnlyList<MediaChatSelection>? selectedChats)
    {
        // A null list passes as "no selection". One null entry, an empty account id or a zero chat
        // id rejects the whole list.
        if (selectedChats is not null && selectedChats.Any(static item => item is null || item.AccountId == Guid.Empty || item.ChatId == 0))
            throw new ArgumentException("选择的会话必须包含有效账号和会话编号。", nameof(selectedChats));
    }

    public static IReadOnlyList<MediaChatSelection>? ParseJson(string? json)
    {
        // A null argument yields null, and so does the JSON literal null through Deserialize.
        // Validate accepts that null result.
        if (json is null) return null;
        try
        {
            // Web defaults match property names case-insensitively in camelCase. Only malformed
            // JSON is turned into ArgumentException; a failure from Validate propagates as it is.
            var selected = JsonSerializer.Deserialize<MediaChatSelection[]>(json, new JsonSerializerOptions(JsonSerializerDefaults.Web));
            Validate(selected);
            return selected;
        }
        catch (JsonException ex)
        {
            throw new ArgumentException("会话范围格式无效，请重新选择会话。", nameof(json), ex);
        }
    }

    /// <summary>
    /// Null stays null, meaning all chats. Otherwise the result is this account's chat ids with
    /// duplicates removed. It can be empty when the account has no chat selected, e.g.
    /// [(A,5),(B,7),(A,5)] for A gives [5].
    /// </summary>
    public static long[]? ForAccount(IReadOnlyList<MediaChatSelection>? selectedChats, Guid accountId)
        => selectedChats is null
            ? null
            : selectedChats.Where(item => item.AccountId == accountId).Select(item => item.ChatId).Distinct().ToArray();
}
