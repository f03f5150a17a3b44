/*
 * Reads storage-oriented views of the SQLite archive: a page of per-message media that take disk
 * or cache space in one chat, the batch of ephemeral messages whose expiry has passed, and a
 * dry-run count of what a manual delete would remove. It also marks a media record as evicted and
 * then hands its file to DeleteManagedFileIfUnreferencedAsync. Each public method opens its own
 * connection and configures it through SqliteHelpers before running commands. The delete preview
 * builds its message scope and media target SQL once and reuses them across several queries, so
 * each of those commands must receive the same parameters.
 */
using Microsoft.Data.Sqlite;
using System.Data;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Channels;
using TgArchive.Core;
using static TgArchive.Infrastructure.ArchiveSchema;

namespace TgArchive.Infrastructure;

public sealed partial class ArchiveStore : IArchiveStore
{
    /// <summary>
    /// Builds a CTE that keeps one representative media row per message and gives it the storage
    /// size of all that message's media. The count query and the page query share the same CTE text
    /// and parameters, so the totals cover the whole filter rather than just the returned page.
    /// </summary>
    public async Task<ChatStorageMediaPage> GetChatStorageMediaAsync(
        long chatId,
        string kind,
        string sort,
        DateTimeOffset? from,
        DateTimeOffset? to,
        int offset,
        int limit,
        CancellationToken cancellationToken = default,
        string? storageLocationId = null,
        MediaHeatWeights? heatWeights = null)
    {
        // The location filter is checked before any SQL is built or any connection is opened.
        ValidateStorageLocationFilter(storageLocationId);
        // Any kind other than image or video, including an empty string, falls back to "visual";
        // input is trimmed and lower-cased first, so " Video " selects video.
        string kindPredicate = StorageMediaKindPredicate(kind.Trim().ToLowerInvariant() switch
        {
            "image" => "image",
            "video" => "video",
            _ => "visual"
        }, "msg", "media");
        // The message_id tiebreak keeps rows with the same sort key in a fixed order, so OFFSET
        // pages neither repeat nor skip rows.
        string orderBy = sort.Trim().ToLowerInvariant() switch
        {
            "size" => "item_size_bytes DESC,sent_at DESC,message_id DESC",
            "oldest" => "sent_at ASC,message_id ASC",
            _ => "sent_at DESC,message_id DESC"
        };
        // A limit of 0 becomes 1 and 500 becomes 200; a negative offset becomes 0.
        int take = Math.Clamp(limit, 1, 200);
        int skip = Math.Max(0, offset);
        // A row counts downloaded_bytes if positive, else size_bytes, only when it has a local
        // path, plus its cache bytes floored at zero. The windowed SUM covers every matching media
        // row of the message, not just the rank-1 row. Example: a video with a path, downloaded 0,
        // size 5000 and cache 300, plus a thumbnail with a path, downloaded 40 and cache -1, gives
        // 5300 + 40 = 5340. Rank 0 goes to a video or photo message whose row has the matching
        // MIME type, then non-thumbnails, then thumbnails, with larger files first.
        var source = $"""
WITH source_media AS (
  SELECT media.*,msg.sender_name,msg.content_type,msg.text,msg.sent_at,
    msg.view_count,msg.forward_count,msg.reply_count,msg.reaction_count,msg.reactions_json,msg.interaction_updated_at,msg.has_interaction_info,
    ROW_NUMBER() OVER(PARTITION BY media.chat_id,media.message_id ORDER BY
      CASE
        WHEN msg.content_type IN ('messageVideo','messageAnimation','messageVideoNote') AND lower(media.mime_type) LIKE 'video/%' THEN 0
        WHEN msg.content_type='messagePhoto' AND lower(media.mime_type) LIKE 'image/%' THEN 0
        WHEN lower(media.media_type) NOT LIKE '%thumbnail%' THEN 1
        ELSE 2
      END,media.size_bytes DESC) AS media_rank,
    SUM(CASE WHEN media.local_relative_path IS NOT NULL THEN CASE WHEN media.downloaded_bytes>0 THEN media.downloaded_bytes ELSE media.size_bytes END ELSE 0 END
        + max(0,media.tdlib_cache_bytes)) OVER(PARTITION BY media.chat_id,media.message_id) AS item_size_bytes
  FROM media
  JOIN messages msg ON msg.chat_id=media.chat_id AND msg.id=media.message_id
  WHERE media.chat_id=$chat AND (media.local_relative_path IS NOT NULL OR media.tdlib_cache_bytes>0)
    AND {StorageLocationPredicate("media", "$storageLocation")}
    AND media.is_ephemeral=0 AND media.is_auxiliary=0 AND msg.is_expired=0 AND {kindPredicate}
    AND ($from IS NULL OR msg.sent_at>=$from) AND ($to IS NULL OR msg.sent_at<=$to)
), storage_items AS (
  SELECT * FROM source_media WHERE media_rank=1
)
""";
        await using var connection = CreateConnection();
        await SqliteHelpers.ConfigureAsync(connection, cancellationToken);
        // media_heat_score is registered on this connection because the page query calls it;
        // weights default when none are passed.
        RegisterMediaHeatFunction(connection, heatWeights ?? MediaHeatWeights.Default);
        long totalCount;
        long totalBytes;
        // storage_items keeps only rank-1 rows, so count(*) counts messages and the sum is the
        // total of their item sizes.
        await using (var count = connection.CreateCommand())
        {
            count.CommandText = source + "SELECT count(*),coalesce(sum(item_size_bytes),0) FROM storage_items";
            AddChatStorageMediaParameters(count, chatId, from, to, storageLocationId);
            await using var countReader = await count.ExecuteReaderAsync(cancellationToken);
            // An aggregate without GROUP BY always yields exactly one row, so the ReadAsync result
            // is not checked.
            await countReader.ReadAsync(cancellationToken);
            totalCount = countReader.GetInt64(0);
            totalBytes = countReader.GetInt64(1);
        }

        var result = new List<MediaGalleryItem>();
        await using (var command = connection.CreateCommand())
        {
            // The preview subquery looks at every non-ephemeral media row of the message that has
            // a file or cache bytes, auxiliary rows included. It prefers thumbnail types, then
            // larger sizes, and yields null when none match. orderBy is spliced in as text and
            // comes from the three fixed strings of the switch above.
            command.CommandText = source + """
SELECT item.*,
  media_heat_score(item.view_count,item.forward_count,item.reply_count,item.reaction_count,item.reactions_json,item.has_interaction_info) AS heat_score,
  (SELECT preview.id FROM media preview
    WHERE preview.chat_id=item.chat_id AND preview.message_id=item.message_id
      AND (preview.local_relative_path IS NOT NULL OR preview.tdlib_cache_bytes>0)
      AND preview.is_ephemeral=0
      AND (lower(preview.mime_type) LIKE 'image/%'
           OR lower(coalesce(preview.media_type,'')) LIKE '%thumbnail%'
           OR lower(coalesce(preview.media_type,'')) LIKE '%photo%')
    ORDER BY CASE WHEN lower(coalesce(preview.media_type,'')) LIKE '%thumbnail%' THEN 0 ELSE 1 END,
             preview.size_bytes DESC LIMIT 1) AS preview_media_id
FROM storage_items item
ORDER BY
""" + " " + orderBy + """

LIMIT $limit OFFSET $offset
""";
            AddChatStorageMediaParameters(command, chatId, from, to, storageLocationId);
            // Limit and offset are bound as parameters, while the shared filter parameters come
            // from AddChatStorageMediaParameters.
            command.Parameters.AddWithValue("$limit", take);
            command.Parameters.AddWithValue("$offset", skip);
            await using var reader = await command.ExecuteReaderAsync(cancellationToken);
            while (await reader.ReadAsync(cancellationToken))
            {
                var reactionsJson = SqliteHelpers.NullableString(reader, "reactions_json");
                // A null or empty column gives an empty array, and a JSON null literal also ends
                // up as an empty array through the ?? fallback.
                var reactions = string.IsNullOrEmpty(reactionsJson)
                    ? []
                    : JsonSerializer.Deserialize<ReactionSummary[]>(reactionsJson) ?? [];
                var sentAt = SqliteHelpers.FromDbDate(reader, "sent_at");
                var viewCount = reader.GetInt64(reader.GetOrdinal("view_count"));
                var forwardCount = reader.GetInt64(reader.GetOrdinal("forward_count"));
                var replyCount = reader.GetInt64(reader.GetOrdinal("reply_count"));
                var reactionCount = reader.GetInt64(reader.GetOrdinal("reaction_count"));
                IReadOnlyList<ReactionSummary> reactionSummaries = reactions;
                // When interaction_updated_at is null, the message's sent time is used as the
                // stats timestamp.
                var stats = new MessageInteractionStats(
                    viewCount,
                    forwardCount,
                    replyCount,
                    reactionCount,
                    reactionSummaries,
                    SqliteHelpers.FromNullableDbDate(reader, "interaction_updated_at") ?? sentAt,
                    reader.GetInt32(reader.GetOrdinal("has_interaction_info")) != 0);
                // The size passed is item_size_bytes, the message-wide total, not the
                // representative row's own size_bytes. string.Empty and the two zeros fill
                // positions this query does not read.
                result.Add(new MediaGalleryItem(
                    reader.GetString(reader.GetOrdinal("id")),
                    SqliteHelpers.NullableString(reader, "preview_media_id"),
                    AccountId,
                    reader.GetInt64(reader.GetOrdinal("chat_id")),
                    string.Empty,
                    reader.GetInt64(reader.GetOrdinal("message_id")),
                    reader.GetString(reader.GetOrdinal("sender_name")),
                    reader.GetString(reader.GetOrdinal("content_type")),
                    SqliteHelpers.NullableString(reader, "text"),
                    reader.GetString(reader.GetOrdinal("media_type")),
                    reader.GetString(reader.GetOrdinal("file_name")),
                    reader.GetString(reader.GetOrdinal("mime_type")),
                    reader.GetInt64(reader.GetOrdinal("item_size_bytes")),
                    (LocalMediaState)reader.GetInt32(reader.GetOrdinal("local_state")),
                    sentAt,
                    stats,
                    reader.GetDouble(reader.GetOrdinal("heat_score")),
                    0,
                    0,
                    reader.GetString(reader.GetOrdinal("render_kind")),
                    SqliteHelpers.NullableString(reader, "sticker_format"),
                    reader.GetInt32(reader.GetOrdinal("width")),
                    reader.GetInt32(reader.GetOrdinal("height")),
                    reader.GetInt32(reader.GetOrdinal("is_auxiliary")) != 0));
            }
        }

        // The next offset is returned only while rows remain. Example: skip 40 with 20 rows and a
        // total of 75 gives 60; with a total of 60 it gives null.
        return new ChatStorageMediaPage(
            result,
            totalCount,
            totalBytes,
            skip + result.Count < totalCount ? skip + result.Count : null);
    }

    /// <summary>
    /// Returns ephemeral messages not yet flagged expired whose expires_at is at or before now,
    /// earliest expiry first, with the limit clamped to 1..1000. The messages are only read here;
    /// no row is marked.
    /// </summary>
    public async Task<IReadOnlyList<MessageRecord>> GetExpiredMessagesAsync(
        DateTimeOffset now,
        int limit,
        CancellationToken cancellationToken = default)
    {
        var result = new List<MessageRecord>();
        await using var connection = CreateConnection();
        await SqliteHelpers.ConfigureAsync(connection, cancellationToken);
        await using (var command = connection.CreateCommand())
        {
            command.CommandText =
                "SELECT * FROM messages WHERE is_ephemeral=1 AND is_expired=0 " +
                "AND expires_at IS NOT NULL AND expires_at<=$now ORDER BY expires_at LIMIT $limit";
            command.Parameters.AddWithValue("$now", SqliteHelpers.ToDb(now));
            command.Parameters.AddWithValue("$limit", Math.Clamp(limit, 1, 1000));
            await using var reader = await command.ExecuteReaderAsync(cancellationToken);
            while (await reader.ReadAsync(cancellationToken))
                result.Add(ReadMessage(reader));
        }

        // Media is attached after the reader's using block has closed it, so the connection is no
        // longer held by an open reader.
        await HydrateMediaAsync(result, cancellationToken);
        return result;
    }

    /// <summary>
    /// Media that is missing or matches MediaPreviewPolicy.IsProtectedPreview is left untouched.
    /// Without a local path, only the row with this id is updated. With a path, every row sharing
    /// that path is cleared, except non-ephemeral auxiliary image thumbnails or photos, which the
    /// SQL excludes. The error column is set to a fixed text in both forms.
    /// </summary>
    public async Task MarkMediaEvictedAsync(string mediaId, DateTimeOffset evictedAt, CancellationToken cancellationToken = default)
    {
        var media = await GetMediaAsync(mediaId, cancellationToken);
        if (media is null || MediaPreviewPolicy.IsProtectedPreview(media))
            return;
        await using var connection = CreateConnection();
        await SqliteHelpers.ConfigureAsync(connection, cancellationToken);
        await using var command = connection.CreateCommand();
        command.CommandText = media.LocalRelativePath is null
            ? "UPDATE media SET local_state=$state,state_changed_at=$at,local_relative_path=NULL,sha256=NULL,evicted_at=$at,error='因空间上限清理' WHERE id=$id"
            : """
UPDATE media SET local_state=$state,state_changed_at=$at,local_relative_path=NULL,sha256=NULL,evicted_at=$at,error='因空间上限清理'
WHERE local_relative_path=$path
  AND NOT (is_ephemeral=0 AND is_auxiliary=1
    AND (lower(coalesce(mime_type,'')) LIKE 'image/%' OR lower(coalesce(render_kind,''))='image')
    AND (lower(coalesce(media_type,'')) LIKE '%thumbnail%' OR lower(coalesce(media_type,'')) LIKE '%photo%'))
""";
        command.Parameters.AddWithValue("$state", (int)LocalMediaState.EvictedByQuota);
        command.Parameters.AddWithValue("$at", SqliteHelpers.ToDb(evictedAt));
        command.Parameters.AddWithValue("$id", mediaId);
        // Both $id and $path are always bound; each statement uses only one of them, and $path
        // becomes DBNull when there is no path.
        command.Parameters.AddWithValue("$path", media.LocalRelativePath ?? (object)DBNull.Value);
        await command.ExecuteNonQueryAsync(cancellationToken);
        // This runs after the UPDATE, so the rows just cleared no longer carry the path when the
        // file is considered for deletion.
        await DeleteManagedFileIfUnreferencedAsync(media.LocalRelativePath, media.IsEphemeral, cancellationToken);
    }

    /// <summary>
    /// Indexes are ensured before the connection is opened. All preview queries then run on one
    /// connection inside SqliteHelpers.WithInterruptAsync with the same token.
    /// </summary>
    public async Task<ManualDeletePreview> PreviewManualDeleteAsync(
        ManualDeleteRequest request,
        IReadOnlySet<long> exceptedChatIds,
        CancellationToken cancellationToken = default)
    {
        await EnsureManualDeleteIndexesAsync(cancellationToken);
        await using var connection = CreateConnection();
        await SqliteHelpers.ConfigureAsync(connection, cancellationToken);
        return await SqliteHelpers.WithInterruptAsync(
            connection,
            () => PreviewManualDeleteOnConnectionAsync(connection, request, exceptedChatIds, cancellationToken),
            cancellationToken);
    }

    /// <summary>
    /// Only SELECT statements run here; the preview counts what a delete would touch without
    /// changing any row.
    /// </summary>
    private async Task<ManualDeletePreview> PreviewManualDeleteOnConnectionAsync(
        SqliteConnection connection,
        ManualDeleteRequest request,
        IReadOnlySet<long> exceptedChatIds,
        CancellationToken cancellationToken)
    {
        // scope is a WHERE fragment over alias m whose parameters are collected into parameters;
        // targetSql selects the media rows the delete would remove.
        var scope = BuildManualMessageScope(request, "m", out var parameters);
        var wholeContainer = IsWholeContainerDelete(request);
        var targetSql = BuildManualMediaTargetSql(request, scope, "m", "media");
        long messageCount = 0;
        // Messages are counted only when the request deletes messages; otherwise messageCount
        // stays 0, while media is still counted below.
        if (request.DeleteMessages)
        {
            await using var messages = connection.CreateCommand();
            messages.CommandText = "SELECT count(*) FROM messages m WHERE " + scope;
            AddScopeParameters(messages, parameters);
            messageCount = Convert.ToInt64(await messages.ExecuteScalarAsync(cancellationToken), CultureInfo.InvariantCulture);
        }

        long mediaCount;
        long bytes;
        // Bytes use the same per-row formula as the storage page: the local size only when a path
        // exists, plus non-negative cache bytes.
        await using (var messages = connection.CreateCommand())
        {
            messages.CommandText = $"""
WITH target AS ({targetSql})
SELECT count(*),coalesce(sum(CASE WHEN local_relative_path IS NOT NULL THEN CASE WHEN downloaded_bytes>0 THEN downloaded_bytes ELSE size_bytes END ELSE 0 END + max(0,tdlib_cache_bytes)),0) FROM target
""";
            // For a whole-container delete, the target SQL needs only $containerChat, which
            // assumes ChatId is set in that case; otherwise the scope parameters are bound.
            if (wholeContainer)
                messages.Parameters.AddWithValue("$containerChat", request.ChatId!.Value);
            else
                AddScopeParameters(messages, parameters);
            await using var reader = await messages.ExecuteReaderAsync(cancellationToken);
            await reader.ReadAsync(cancellationToken);
            mediaCount = reader.GetInt64(0);
            bytes = reader.GetInt64(1);
        }

        long sharedCacheFileCount;
        long sharedMediaReferenceCount;
        long sharedPermanentFileCount;
        long sharedPermanentBytes;
        long reusedCacheFileIdCount;
        await using (var messages = connection.CreateCommand())
        {
            // A retained row is any media row outside the target whose state is not evicted,
            // deleted or expired. shared_cache links target rows to retained rows by file id with
            // sizes that match or are unknown (<=0), or by equal positive size and
            // case-insensitive name, keyed id:name:size. reused_cache_ids counts file ids that
            // retained rows use with a different known size. shared_paths needs a downloaded
            // retained row on the same path with the same ephemeral flag. shared_path_files counts
            // each such file once at its largest target size, so two target rows on one path with
            // 100 and 120 bytes add 120.
            messages.CommandText = $"""
WITH target AS ({targetSql}),
shared_cache AS (
  SELECT DISTINCT
    printf('%d:%s:%d',target.telegram_file_id,lower(target.file_name),target.size_bytes) AS cache_key,
    retained.id AS retained_id
  FROM target CROSS JOIN media retained ON retained.telegram_file_id=target.telegram_file_id
  WHERE target.telegram_file_id>0
    AND (target.size_bytes<=0 OR retained.size_bytes<=0 OR retained.size_bytes=target.size_bytes)
    AND NOT EXISTS(SELECT 1 FROM target selected WHERE selected.id=retained.id)
    AND retained.local_state NOT IN ($evicted,$deleted,$expired)
  UNION
  SELECT
    printf('%d:%s:%d',target.telegram_file_id,lower(target.file_name),target.size_bytes) AS cache_key,
    retained.id AS retained_id
  FROM target CROSS JOIN media retained ON retained.size_bytes=target.size_bytes
    AND lower(retained.file_name)=lower(target.file_name)
  WHERE target.size_bytes>0
    AND NOT EXISTS(SELECT 1 FROM target selected WHERE selected.id=retained.id)
    AND retained.local_state NOT IN ($evicted,$deleted,$expired)
),
reused_cache_ids AS (
  SELECT DISTINCT target.telegram_file_id AS cache_file_id
  FROM target CROSS JOIN media retained ON retained.telegram_file_id=target.telegram_file_id
  WHERE target.telegram_file_id>0 AND target.size_bytes>0 AND retained.size_bytes>0
    AND retained.size_bytes<>target.size_bytes
    AND NOT EXISTS(SELECT 1 FROM target selected WHERE selected.id=retained.id)
    AND retained.local_state NOT IN ($evicted,$deleted,$expired)
),
shared_paths AS (
  SELECT DISTINCT target.local_relative_path,target.is_ephemeral,retained.id AS retained_id
  FROM target CROSS JOIN media retained
    ON retained.local_relative_path=target.local_relative_path
   AND retained.is_ephemeral=target.is_ephemeral
  WHERE target.local_relative_path IS NOT NULL
    AND NOT EXISTS(SELECT 1 FROM target selected WHERE selected.id=retained.id)
    AND retained.local_state=$downloaded
),
shared_references AS (
  SELECT retained_id FROM shared_cache
  UNION SELECT retained_id FROM shared_paths
),
shared_path_files AS (
  SELECT target.local_relative_path,target.is_ephemeral,
    max(CASE WHEN target.downloaded_bytes>0 THEN target.downloaded_bytes ELSE target.size_bytes END) AS bytes
  FROM target
  WHERE target.local_relative_path IS NOT NULL
    AND EXISTS(
      SELECT 1 FROM shared_paths
      WHERE shared_paths.local_relative_path=target.local_relative_path
        AND shared_paths.is_ephemeral=target.is_ephemeral)
  GROUP BY target.local_relative_path,target.is_ephemeral
)
SELECT
  (SELECT count(DISTINCT cache_key) FROM shared_cache),
  (SELECT count(*) FROM shared_references),
  (SELECT count(*) FROM shared_path_files),
  coalesce((SELECT sum(bytes) FROM shared_path_files),0),
  (SELECT count(*) FROM reused_cache_ids)
""";
            if (wholeContainer)
                messages.Parameters.AddWithValue("$containerChat", request.ChatId!.Value);
            else
                AddScopeParameters(messages, parameters);
            // These four state values are used as the exclusion and inclusion sets in the CTEs
            // above.
            messages.Parameters.AddWithValue("$evicted", (int)LocalMediaState.EvictedByQuota);
            messages.Parameters.AddWithValue("$deleted", (int)LocalMediaState.DeletedByUser);
            messages.Parameters.AddWithValue("$expired", (int)LocalMediaState.Expired);
            messages.Parameters.AddWithValue("$downloaded", (int)LocalMediaState.Downloaded);
            await using var reader = await messages.ExecuteReaderAsync(cancellationToken);
            await reader.ReadAsync(cancellationToken);
            sharedCacheFileCount = reader.GetInt64(0);
            sharedMediaReferenceCount = reader.GetInt64(1);
            sharedPermanentFileCount = reader.GetInt64(2);
            sharedPermanentBytes = reader.GetInt64(3);
            reusedCacheFileIdCount = reader.GetInt64(4);
        }

        // An excepted requested chat settles the flag at once. Otherwise, when exceptions exist,
        // an EXISTS query checks whether any scoped message lies in an excepted chat; BuildInList
        // adds its values as parameters on this command. With no exceptions, the query is skipped.
        var includesExceptions = request.ChatId is not null && exceptedChatIds.Contains(request.ChatId.Value);
        if (!includesExceptions && exceptedChatIds.Count > 0)
        {
            await using var messages = connection.CreateCommand();
            messages.CommandText = $"SELECT EXISTS(SELECT 1 FROM messages m WHERE {scope} AND m.chat_id IN ({BuildInList(exceptedChatIds, messages)}))";
            AddScopeParameters(messages, parameters);
            includesExceptions = Convert.ToInt64(await messages.ExecuteScalarAsync(cancellationToken), CultureInfo.InvariantCulture) != 0;
        }
        // The fifth argument is true when at least one message or media row would be affected.
        return new(
            messageCount,
            mediaCount,
            bytes,
            includesExceptions,
            messageCount > 0 || mediaCount > 0,
            sharedCacheFileCount,
            sharedMediaReferenceCount,
            sharedPermanentFileCount,
            sharedPermanentBytes,
            reusedCacheFileIdCount);
    }
}
