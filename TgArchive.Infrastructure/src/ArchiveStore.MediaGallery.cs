/*
 * Reads one page of gallery items from SQLite and returns at most one media row per message. It
 * first registers the heat scoring function on the connection, because the query calls it. It then
 * builds SQL from fixed fragments chosen by kind, sort and availability, and adds keyset paging
 * from an optional cursor. Each row becomes a MediaGalleryItem with interaction stats, a preview
 * media id and a download percentage.
 */
using Microsoft.Data.Sqlite;
using System.Text;
using System.Text.Json;
using TgArchive.Core;

namespace TgArchive.Infrastructure;

public sealed partial class ArchiveStore : IArchiveStore
{
    public async Task<IReadOnlyList<MediaGalleryItem>> GetMediaGalleryAsync(string kind, string sort, long? chatId, int limit, string availability = "all", DateTimeOffset? downloadedAfter = null, CancellationToken cancellationToken = default, IReadOnlyCollection<long>? selectedChatIds = null, MediaHeatWeights? heatWeights = null, MediaRankingCursor? after = null)
    {
        // An empty but non-null selection means no chats were chosen, so the method returns
        // nothing without opening a connection. A null selection applies no chat filter.
        if (selectedChatIds is { Count: 0 })
            return Array.Empty<MediaGalleryItem>();
        await using var connection = CreateConnection();
        await connection.ConfigureAsync(cancellationToken);
        // The query calls media_heat_score both in the select list and, for the heat sort, in
        // ORDER BY and the page filter. Registration must therefore come before execution, and the
        // default weights apply when none are given.
        RegisterMediaHeatFunction(connection, heatWeights ?? MediaHeatWeights.Default);
        await using var command = connection.CreateCommand();
        var normalizedKind = kind.Trim().ToLowerInvariant();
        var mediaPredicate = normalizedKind switch
        {
            "video" => "video",
            "image" => "image",
            _ => "all"
        };
        var sortKey = MediaRankingCursor.NormalizeSort(sort);
        // Only these fixed strings are spliced into the SQL, and any unknown sort key orders by
        // reaction_count. For "downloaded", coalescing NULL to an empty string makes items without
        // a download time sort last under DESC.
        var orderExpression = sortKey switch
        {
            "views" => "msg.view_count",
            "forwards" => "msg.forward_count",
            "replies" => "msg.reply_count",
            "recent" => "msg.sent_at",
            "downloaded" => "coalesce(gm.downloaded_at,'')",
            "heat" => "heat_score",
            _ => "msg.reaction_count"
        };
        // Keyset continuation matching ORDER BY metric DESC, sent_at DESC, id ASC. The row-value
        // comparison is lexicographic, so with a cursor at score 10 and time T, a row at score 9
        // passes, and so does a row at score 10 sent before T. On a full tie, a positive
        // $accountOrder admits every tied row. Zero admits only ids after the cursor's, and a
        // negative value admits none.
        var pageFilter = after is null ? "" : $"""
        AND (({orderExpression},msg.sent_at) < ($score,$sent)
          OR (({orderExpression},msg.sent_at) = ($score,$sent)
            AND ($accountOrder > 0 OR ($accountOrder = 0 AND gm.id > $mediaId))))
        """;
        // Video covers plain videos, animations and video notes. Image covers photos only.
        var media = mediaPredicate switch
        {
            "video" => "msg.content_type IN ('messageVideo','messageAnimation','messageVideoNote')",
            "image" => "msg.content_type='messagePhoto'",
            _ => "msg.content_type IN ('messageVideo','messageAnimation','messageVideoNote','messagePhoto')"
        };
        // "pending" is the exact negation of "ready", so the two split the rows between them. Any
        // other value, including "all", leaves the rows unfiltered.
        var readinessFilter = availability.Trim().ToLowerInvariant() switch
        {
            "ready" => "gm.local_state=$downloaded AND (gm.local_relative_path IS NOT NULL OR gm.tdlib_cache_bytes>0)",
            "pending" => "(gm.local_state<>$downloaded OR (gm.local_relative_path IS NULL AND gm.tdlib_cache_bytes<=0))",
            _ => "1=1"
        };
        // The CTE ranks each message's media rows by whether the MIME type matches the message
        // kind, then by size descending, then by id. Thumbnails, storyboards, alternatives and HLS
        // variants are excluded. The outer query keeps rank 1. The preview subquery picks a
        // locally available image-like row, preferring thumbnails and then the largest, and yields
        // NULL when there is none.
        command.CommandText = $"""
WITH gallery_media AS (
  SELECT m.*,
    ROW_NUMBER() OVER(PARTITION BY m.chat_id,m.message_id ORDER BY
      CASE
        WHEN msg.content_type IN ('messageVideo','messageAnimation','messageVideoNote') AND lower(m.mime_type) LIKE 'video/%' THEN 0
        WHEN msg.content_type='messagePhoto' AND lower(m.mime_type) LIKE 'image/%' THEN 0
        ELSE 1
      END,
      m.size_bytes DESC,m.id) AS media_rank
  FROM media m
  JOIN messages msg ON msg.chat_id=m.chat_id AND msg.id=m.message_id
  WHERE msg.is_expired=0 AND m.is_ephemeral=0 AND m.is_current=1 AND {media}
    AND ($chat IS NULL OR m.chat_id=$chat)
    AND ($selectedChats IS NULL OR m.chat_id IN (SELECT value FROM json_each($selectedChats)))
    AND lower(coalesce(m.media_type,'')) NOT LIKE '%thumbnail%'
    AND lower(coalesce(m.media_type,'')) NOT LIKE '%storyboard%'
    AND lower(coalesce(m.media_type,'')) NOT LIKE '%alternative%'
    AND lower(coalesce(m.media_type,'')) NOT LIKE '%hls%'
    AND ((msg.content_type IN ('messageVideo','messageAnimation','messageVideoNote')
          AND (lower(m.mime_type) LIKE 'video/%' OR lower(m.media_type) LIKE '%video%' OR lower(m.media_type) LIKE '%animation%'))
      OR (msg.content_type='messagePhoto' AND (lower(m.mime_type) LIKE 'image/%' OR lower(m.media_type) LIKE '%photo%')))
)
SELECT gm.id,gm.chat_id,gm.message_id,gm.media_type,gm.file_name,gm.mime_type,gm.size_bytes,gm.downloaded_bytes,gm.local_state,
  gm.render_kind,gm.sticker_format,gm.width,gm.height,gm.is_auxiliary,gm.download_origin,gm.hot_selected_at,gm.downloaded_at,
  c.title AS chat_title,msg.sender_name,msg.content_type,msg.text,msg.sent_at,
  msg.view_count,msg.forward_count,msg.reply_count,msg.reaction_count,msg.reactions_json,msg.interaction_updated_at,msg.has_interaction_info,
  msg.interaction_refresh_state,msg.interaction_refresh_error,
  media_heat_score(msg.view_count,msg.forward_count,msg.reply_count,msg.reaction_count,msg.reactions_json,msg.has_interaction_info) AS heat_score,
   (SELECT p.id FROM media p WHERE p.chat_id=gm.chat_id AND p.message_id=gm.message_id AND p.is_current=1
     AND p.is_ephemeral=0 AND (p.local_relative_path IS NOT NULL OR p.tdlib_cache_bytes>0)
     AND (lower(p.mime_type) LIKE 'image/%'
          OR lower(coalesce(p.media_type,'')) LIKE '%thumbnail%'
          OR lower(coalesce(p.media_type,'')) LIKE '%photo%')
     ORDER BY CASE WHEN lower(coalesce(p.media_type,'')) LIKE '%thumbnail%' THEN 0 ELSE 1 END,
              p.size_bytes DESC LIMIT 1) AS preview_media_id
FROM gallery_media gm
JOIN messages msg ON msg.chat_id=gm.chat_id AND msg.id=gm.message_id
JOIN chats c ON c.id=gm.chat_id
WHERE gm.media_rank=1 AND {readinessFilter}
  AND ($downloadedAfter IS NULL OR gm.downloaded_at >= $downloadedAfter)
  {pageFilter}
ORDER BY {orderExpression} DESC,msg.sent_at DESC,gm.id
LIMIT $limit
""";
        command.Parameters.AddWithValue("$chat", chatId ?? (object)DBNull.Value);
        // The ids are serialized as a JSON array, which json_each expands inside the IN clause.
        command.Parameters.AddWithValue("$selectedChats", selectedChatIds is null ? DBNull.Value : JsonSerializer.Serialize(selectedChatIds));
        // The page size is clamped into 1..500, so 0 becomes 1 and 1000 becomes 500.
        command.Parameters.AddWithValue("$limit", Math.Clamp(limit, 1, 500));
        command.Parameters.AddWithValue("$downloaded", 2);
        // The cutoff is converted with the same ToDb form used for stored dates so that the >=
        // comparison lines up. Null disables the filter.
        command.Parameters.AddWithValue("$downloadedAfter", (downloadedAfter is null ? null : SqliteHelpers.ToDb(downloadedAfter.Value)) ?? (object)DBNull.Value);
        if (after is not null)
        {
            // The cursor value has to take the same form as orderExpression for this sort. Dates
            // go through ToDb. "downloaded" uses an empty string when there is no date, mirroring
            // the coalesce. Views, forwards, replies and reactions all take after.Count.
            object sortValue = sortKey switch
            {
                "downloaded" => SqliteHelpers.ToDb(after.DownloadedAt) ?? "",
                "recent" => SqliteHelpers.ToDb(after.SentAt),
                "heat" => after.HeatScore,
                _ => after.Count
            };
            command.Parameters.AddWithValue("$score", sortValue);
            command.Parameters.AddWithValue("$sent", SqliteHelpers.ToDb(after.SentAt));
            // Only the sign of this comparison matters to the page filter. It places this store's
            // account relative to the account the cursor came from.
            command.Parameters.AddWithValue("$accountOrder", AccountId.CompareTo(after.AccountId));
            command.Parameters.AddWithValue("$mediaId", after.MediaId);
        }
        // The query runs through WithInterruptAsync with the caller's token rather than calling
        // the reader directly.
        await using var reader = await SqliteHelpers.WithInterruptAsync(connection, () => command.ExecuteReaderAsync(), cancellationToken);
        var results = new List<MediaGalleryItem>();
        while (await reader.ReadAsync(cancellationToken))
        {
            var reactionsJson = SqliteHelpers.NullableString(reader, "reactions_json");
            // A NULL or empty column gives an empty array. A JSON literal null deserializes to
            // null and also ends up as an empty array.
            var reactions = string.IsNullOrEmpty(reactionsJson)
                ? Array.Empty<ReactionSummary>()
                : JsonSerializer.Deserialize<ReactionSummary[]>(reactionsJson) ?? [];
            // A message whose interactions were never refreshed reports its sent time as the last
            // update.
            var interactionUpdated = SqliteHelpers.FromNullableDbDate(reader, "interaction_updated_at") ??
                SqliteHelpers.FromDbDate(reader, "sent_at");
            var interactionStats = new MessageInteractionStats(
                reader.GetInt64(reader.GetOrdinal("view_count")),
                reader.GetInt64(reader.GetOrdinal("forward_count")),
                reader.GetInt64(reader.GetOrdinal("reply_count")),
                reader.GetInt64(reader.GetOrdinal("reaction_count")),
                reactions,
                interactionUpdated,
                reader.GetInt32(reader.GetOrdinal("has_interaction_info")) != 0);
            var size = reader.GetInt64(reader.GetOrdinal("size_bytes"));
            var downloaded = reader.GetInt64(reader.GetOrdinal("downloaded_bytes"));
            // The percentage is downloaded*100/size truncated to int. For example, 250 of 1000
            // bytes gives 25, a size of 0 gives 0, and a downloaded count above size is capped at
            // 100. Every item is tagged with this store's AccountId.
            results.Add(new(
                reader.GetString(reader.GetOrdinal("id")),
                SqliteHelpers.NullableString(reader, "preview_media_id"),
                AccountId,
                reader.GetInt64(reader.GetOrdinal("chat_id")),
                reader.GetString(reader.GetOrdinal("chat_title")),
                reader.GetInt64(reader.GetOrdinal("message_id")),
                reader.GetString(reader.GetOrdinal("sender_name")),
                reader.GetString(reader.GetOrdinal("content_type")),
                SqliteHelpers.NullableString(reader, "text"),
                reader.GetString(reader.GetOrdinal("media_type")),
                reader.GetString(reader.GetOrdinal("file_name")),
                reader.GetString(reader.GetOrdinal("mime_type")),
                size,
                (LocalMediaState)reader.GetInt32(reader.GetOrdinal("local_state")),
                SqliteHelpers.FromDbDate(reader, "sent_at"),
                interactionStats,
                reader.GetDouble(reader.GetOrdinal("heat_score")),
                downloaded,
                size > 0 ? (int)Math.Clamp(downloaded * 100d / size, 0, 100) : 0,
                reader.GetString(reader.GetOrdinal("render_kind")),
                SqliteHelpers.NullableString(reader, "sticker_format"),
                reader.GetInt32(reader.GetOrdinal("width")),
                reader.GetInt32(reader.GetOrdinal("height")),
                reader.GetInt32(reader.GetOrdinal("is_auxiliary")) != 0,
                (InteractionRefreshState)reader.GetInt32(reader.GetOrdinal("interaction_refresh_state")),
                SqliteHelpers.NullableString(reader, "interaction_refresh_error"),
                (MediaDownloadOrigin)reader.GetInt32(reader.GetOrdinal("download_origin")),
                SqliteHelpers.FromNullableDbDate(reader, "hot_selected_at"),
                SqliteHelpers.FromNullableDbDate(reader, "downloaded_at")));
        }
        // The list keeps the query's order and may be empty.
        return results;
    }
}
