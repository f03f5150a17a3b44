/*
 * Keeps the download state of rows in the SQLite media table and reports how much local storage
 * each chat uses. Each method opens its own connection through CreateConnection, configures it
 * with SqliteHelpers.ConfigureAsync and runs one statement, so the database is the only state
 * shared between calls. The state writers move rows between Pending, Downloading, Failed, Paused,
 * Downloaded and DeferredByPolicy, and several of them skip rows whose state is in
 * TerminalMediaStatesSql. Immediate origin rows keep their state_changed_at on resets. The two
 * usage queries add local file bytes and TDLib cache bytes, one as a plain per-chat map and one
 * with per-type counts, sizes, a title filter and sorting.
 */
namespace TgArchive.Infrastructure;

using Microsoft.Data.Sqlite;
using TgArchive.Core;

public sealed partial class ArchiveStore : IArchiveStore
{
    /// <summary>
    /// Moves automatic (Normal origin) media that is pending, downloading or failed to DeferredByPolicy,
    /// but only in chats whose sync checkpoint is in Paused collection mode. Any partial progress
    /// is dropped. A null chatId covers every chat. Returns the number of rows changed.
    /// </summary>
    public async Task<long> DeferPausedAutomaticMediaAsync(long? chatId = null, CancellationToken cancellationToken = default)
    {
        // The connection and command are disposed when the method returns, so nothing stays open
        // between calls.
        await using var connection = CreateConnection(); await SqliteHelpers.ConfigureAsync(connection,cancellationToken);
        // The NOT clause keeps current media of sticker and animated emoji messages out of the
        // deferral. This covers the main sticker file, matched by a render_kind starting with
        // sticker-, a sticker_format, or a media_type containing sticker. It also covers auxiliary
        // thumbnail or photo rows that are images. The EXISTS on sync_checkpoints means a chat
        // with no checkpoint row is never deferred. The error column gets a fixed message.
        await using var command=connection.CreateCommand(); command.CommandText="""
            UPDATE media
            SET local_state=$deferred,state_changed_at=$now,downloaded_bytes=0,
                error='会话采集已暂停，自动媒体未加入下载队列'
            WHERE download_origin=$normal
              AND local_state IN ($pending,$downloading,$failed)
              AND ($chat IS NULL OR chat_id=$chat)
              AND NOT (media.is_current=1 AND
                EXISTS (
                  SELECT 1 FROM messages msg
                  WHERE msg.chat_id=media.chat_id AND msg.id=media.message_id
                    AND msg.content_type IN ('messageSticker','messageAnimatedEmoji')
                )
                AND (
                  (media.is_auxiliary=0 AND (lower(media.render_kind) LIKE 'sticker-%'
                    OR media.sticker_format IS NOT NULL OR lower(media.media_type) LIKE '%sticker%'))
                  OR (media.is_auxiliary=1
                    AND (lower(media.media_type) LIKE '%thumbnail%' OR lower(media.media_type) LIKE '%photo%')
                    AND (lower(media.mime_type) LIKE 'image/%' OR lower(media.render_kind)='image'))
                )
              )
              AND EXISTS (
                SELECT 1 FROM sync_checkpoints cp
                WHERE cp.chat_id=media.chat_id AND cp.collection_mode=$pausedMode
              )
            """;
        command.Parameters.AddWithValue("$deferred",(int)LocalMediaState.DeferredByPolicy);
        command.Parameters.AddWithValue("$normal",(int)MediaDownloadOrigin.Normal);
        command.Parameters.AddWithValue("$pending",(int)LocalMediaState.Pending);
        command.Parameters.AddWithValue("$downloading",(int)LocalMediaState.Downloading);
        command.Parameters.AddWithValue("$failed",(int)LocalMediaState.Failed);
        command.Parameters.AddWithValue("$pausedMode",(int)ChatCollectionMode.Paused);
        // DBNull binds SQL NULL, which makes the $chat IS NULL test true, so a null chatId matches
        // every chat.
        command.Parameters.AddWithValue("$chat",chatId.HasValue?chatId.Value:DBNull.Value);
        // The timestamp is taken once, so every row changed by this statement gets the same
        // state_changed_at.
        command.Parameters.AddWithValue("$now",SqliteHelpers.ToDb(DateTimeOffset.UtcNow));
        // ExecuteNonQueryAsync returns the count of updated rows. It is widened to long for the
        // return value.
        return await command.ExecuteNonQueryAsync(cancellationToken);
    }
    /// <summary>
    /// Rows of Immediate origin keep their earlier state_changed_at. UpdateMediaStateAsync,
    /// UpdateMediaProgressAsync and ResetDownloadAsync apply the same rule, so change them
    /// together. DeferredByPolicy and Paused rows are not touched.
    /// </summary>
    public async Task ResetInterruptedDownloadsAsync(bool includeFailed,CancellationToken cancellationToken=default){
        await using var connection=CreateConnection(); await SqliteHelpers.ConfigureAsync(connection,cancellationToken);
        // Only rows in Downloading, plus Failed rows when includeFailed is true, go back to
        // Pending. Their progress, attempt_count and error are cleared, so a reset Failed row
        // starts again with a count of 0.
        await using var command=connection.CreateCommand(); command.CommandText="""
            UPDATE media
            SET local_state=$pending,
                state_changed_at=CASE WHEN download_origin=$immediate THEN state_changed_at ELSE $now END,
                downloaded_bytes=0,attempt_count=0,error=NULL
            WHERE local_state=$downloading OR ($includeFailed=1 AND local_state=$failed)
            """;
        command.Parameters.AddWithValue("$pending",(int)LocalMediaState.Pending);
        command.Parameters.AddWithValue("$downloading",(int)LocalMediaState.Downloading);
        command.Parameters.AddWithValue("$failed",(int)LocalMediaState.Failed);
        // The flag is bound as 1 or 0 to match the $includeFailed=1 test in the SQL.
        command.Parameters.AddWithValue("$includeFailed",includeFailed?1:0);
        command.Parameters.AddWithValue("$immediate",(int)MediaDownloadOrigin.Immediate);
        command.Parameters.AddWithValue("$now",SqliteHelpers.ToDb(DateTimeOffset.UtcNow));
        await command.ExecuteNonQueryAsync(cancellationToken);
    }
    /// <summary>
    /// Drops the local copy recorded for one media row and puts the row back in Pending. Its path,
    /// sha256, TDLib cache size and downloaded_at are cleared, and the given error is kept as the
    /// reason. An unknown id or a row in a terminal state leaves the table unchanged, and no error
    /// is raised.
    /// </summary>
    public async Task InvalidateLocalMediaAsync(string mediaId,string error,CancellationToken cancellationToken=default){
        await using var connection=CreateConnection(); await SqliteHelpers.ConfigureAsync(connection,cancellationToken);
        // TerminalMediaStatesSql is spliced in as the body of the NOT IN list, and the closing
        // parenthesis is appended after it.
        await using var command=connection.CreateCommand(); command.CommandText="""
            UPDATE media SET local_state=$pending,state_changed_at=$now,downloaded_bytes=0,attempt_count=0,error=$error,
              local_relative_path=NULL,sha256=NULL,tdlib_cache_bytes=0,downloaded_at=NULL
            WHERE id=$id AND local_state NOT IN (
            """+TerminalMediaStatesSql+")";
        command.Parameters.AddWithValue("$pending",(int)LocalMediaState.Pending);
        command.Parameters.AddWithValue("$error",error);
        command.Parameters.AddWithValue("$now",SqliteHelpers.ToDb(DateTimeOffset.UtcNow));
        command.Parameters.AddWithValue("$id",mediaId);
        await command.ExecuteNonQueryAsync(cancellationToken);
    }
    /// <summary>
    /// state_changed_at moves only on a real state change, except when an Immediate item
    /// enters Downloading. attempt_count grows only on a transition into Downloading, so repeated
    /// Downloading calls count once. A null path or sha keeps the stored value, but error is always
    /// overwritten, and null clears it. Rows in a terminal state change only when the new state is
    /// Downloaded.
    /// </summary>
    public async Task UpdateMediaStateAsync(string mediaId,LocalMediaState state,long downloadedBytes,long? totalBytes=null,string? localRelativePath=null,string? sha256=null,string? error=null,CancellationToken cancellationToken=default){
        await using var connection=CreateConnection(); await SqliteHelpers.ConfigureAsync(connection,cancellationToken);
        // SQLite evaluates every SET expression against the row's values from before the update,
        // so local_state<>$state sees the old state no matter where local_state=$state stands.
        // Example: a Normal row in Pending with attempt_count 2 gets Downloading, so the timestamp
        // becomes now and the count becomes 3. A second Downloading call changes neither.
        // size_bytes only grows: with 500 stored, a total of 400 keeps 500 and 800 stores 800.
        // downloaded_at is set to now on every Downloaded call.
        await using var command=connection.CreateCommand(); command.CommandText="""
            UPDATE media SET state_changed_at=CASE
                WHEN download_origin=$immediate AND $state=$downloading THEN state_changed_at
                WHEN local_state<>$state THEN $now ELSE state_changed_at END,
              local_state=$state,downloaded_bytes=$downloaded,
              size_bytes=CASE WHEN $total IS NULL THEN size_bytes ELSE max(size_bytes,$total) END,
              local_relative_path=coalesce($path,local_relative_path),sha256=coalesce($sha,sha256),error=$error,
              downloaded_at=CASE WHEN $state=$done THEN $now ELSE downloaded_at END,
              attempt_count=attempt_count+CASE WHEN $state=$downloading AND local_state<>$downloading THEN 1 ELSE 0 END WHERE id=$id
              AND (local_state NOT IN (
            """+TerminalMediaStatesSql+") OR $state=$done)";
        command.Parameters.AddWithValue("$state",(int)state);
        command.Parameters.AddWithValue("$immediate",(int)MediaDownloadOrigin.Immediate);
        command.Parameters.AddWithValue("$downloaded",downloadedBytes);
        command.Parameters.AddWithValue("$total",totalBytes.HasValue?totalBytes.Value:DBNull.Value);
        // DBNull for a missing path or sha makes coalesce keep the stored value. For error it
        // writes NULL.
        command.Parameters.AddWithValue("$path",localRelativePath??(object)DBNull.Value); command.Parameters.AddWithValue("$sha",sha256??(object)DBNull.Value); command.Parameters.AddWithValue("$error",error??(object)DBNull.Value);
        command.Parameters.AddWithValue("$done",(int)LocalMediaState.Downloaded); command.Parameters.AddWithValue("$downloading",(int)LocalMediaState.Downloading); command.Parameters.AddWithValue("$now",SqliteHelpers.ToDb(DateTimeOffset.UtcNow)); command.Parameters.AddWithValue("$id",mediaId);
        await command.ExecuteNonQueryAsync(cancellationToken);
    }
    /// <summary>
    /// Always forces Downloading and clears error. Unlike UpdateMediaStateAsync, it never
    /// increments attempt_count. Downloaded and terminal rows are left unchanged.
    /// </summary>
    public async Task UpdateMediaProgressAsync(string mediaId,long downloadedBytes,long? totalBytes=null,CancellationToken cancellationToken=default){
        await using var connection=CreateConnection(); await SqliteHelpers.ConfigureAsync(connection,cancellationToken);
        // The timestamp moves only when a non-Immediate row enters Downloading from another state.
        // Progress reported for a row already Downloaded leaves that row as it is.
        await using var command=connection.CreateCommand(); command.CommandText="""
            UPDATE media SET state_changed_at=CASE WHEN local_state<>$downloading AND download_origin<>$immediate THEN $now ELSE state_changed_at END,
              local_state=$downloading,downloaded_bytes=$downloaded,
              size_bytes=CASE WHEN $total IS NULL THEN size_bytes ELSE max(size_bytes,$total) END,error=NULL
            WHERE id=$id AND local_state<>$done AND local_state NOT IN (
            """+TerminalMediaStatesSql+")";
        command.Parameters.AddWithValue("$done",(int)LocalMediaState.Downloaded);
        command.Parameters.AddWithValue("$downloading",(int)LocalMediaState.Downloading);
        command.Parameters.AddWithValue("$immediate",(int)MediaDownloadOrigin.Immediate);
        // Negative byte counts are stored as 0, so -5 becomes 0. totalBytes is not clamped, but
        // max() still keeps size_bytes from shrinking.
        command.Parameters.AddWithValue("$downloaded",Math.Max(0,downloadedBytes));
        command.Parameters.AddWithValue("$total",totalBytes.HasValue?totalBytes.Value:DBNull.Value); command.Parameters.AddWithValue("$now",SqliteHelpers.ToDb(DateTimeOffset.UtcNow)); command.Parameters.AddWithValue("$id",mediaId);
        await command.ExecuteNonQueryAsync(cancellationToken);
    }
    /// <summary>
    /// Sets the TDLib cache size on every media row with this telegram_file_id, whatever its state.
    /// Negative sizes are stored as 0, and an unknown file id changes nothing.
    /// </summary>
    public async Task UpdateTdLibCacheBytesAsync(int telegramFileId,long cacheBytes,CancellationToken cancellationToken=default){
        await using var connection=CreateConnection(); await SqliteHelpers.ConfigureAsync(connection,cancellationToken);
        await using var command=connection.CreateCommand(); command.CommandText="UPDATE media SET tdlib_cache_bytes=$bytes WHERE telegram_file_id=$file";
        command.Parameters.AddWithValue("$bytes",Math.Max(0,cacheBytes)); command.Parameters.AddWithValue("$file",telegramFileId);
        await command.ExecuteNonQueryAsync(cancellationToken);
    }
    /// <summary>
    /// Paused rows keep downloaded_bytes so a resume can continue. Every other state
    /// restarts from 0.
    /// </summary>
    public async Task ResetDownloadAsync(string mediaId,CancellationToken cancellationToken=default){
        await using var connection=CreateConnection(); await SqliteHelpers.ConfigureAsync(connection,cancellationToken);
        // Example: a Paused row holding 3000 bytes becomes Pending and keeps 3000, while a Failed
        // row with 3000 becomes Pending with 0. Both get attempt_count 0 and no error. An unknown
        // id or a terminal row is left unchanged.
        await using var command=connection.CreateCommand(); command.CommandText="""
            UPDATE media SET local_state=$pending,
              state_changed_at=CASE WHEN download_origin=$immediate THEN state_changed_at ELSE $now END,
              downloaded_bytes=CASE WHEN local_state=$paused THEN downloaded_bytes ELSE 0 END,
              attempt_count=0,error=NULL WHERE id=$id AND local_state NOT IN (
            """+TerminalMediaStatesSql+")";
        command.Parameters.AddWithValue("$pending",(int)LocalMediaState.Pending); command.Parameters.AddWithValue("$paused",(int)LocalMediaState.Paused);
        command.Parameters.AddWithValue("$immediate",(int)MediaDownloadOrigin.Immediate);
        command.Parameters.AddWithValue("$now",SqliteHelpers.ToDb(DateTimeOffset.UtcNow));
        command.Parameters.AddWithValue("$id",mediaId); await command.ExecuteNonQueryAsync(cancellationToken);
    }
    /// <summary>
    /// Each row counts its file bytes only when local_relative_path is set. It uses
    /// downloaded_bytes when that is above 0 and size_bytes otherwise, and adds tdlib_cache_bytes
    /// floored at 0. Example: path set, downloaded 0, size 1000, cache 200 gives 1200. No path with
    /// cache 300 gives 300. Chats with no matching rows are absent from the dictionary rather than
    /// mapped to 0.
    /// </summary>
    public async Task<IReadOnlyDictionary<long,long>> GetMediaUsageByChatAsync(CancellationToken cancellationToken=default){
        var result=new Dictionary<long,long>(); await using var connection=CreateConnection(); await SqliteHelpers.ConfigureAsync(connection,cancellationToken);
        await using var command=connection.CreateCommand(); command.CommandText="""
            SELECT chat_id,coalesce(sum(
              CASE WHEN local_relative_path IS NOT NULL THEN CASE WHEN downloaded_bytes>0 THEN downloaded_bytes ELSE size_bytes END ELSE 0 END
              + max(0,tdlib_cache_bytes)),0)
            FROM media
            WHERE local_relative_path IS NOT NULL OR tdlib_cache_bytes>0
            GROUP BY chat_id
            """;
        await using var reader=await command.ExecuteReaderAsync(cancellationToken);
        while(await reader.ReadAsync(cancellationToken))result[reader.GetInt64(0)]=reader.GetInt64(1);
        return result;
    }
    public async Task<IReadOnlyList<ChatStorageUsage>> GetChatStorageUsageAsync(IReadOnlySet<long> exceptedChatIds,string? query=null,string? sort=null,CancellationToken cancellationToken=default){
        // The predicates are built for the aliases msg and media because they are spliced into SQL
        // that uses those names.
        var videoPredicate=StorageVideoPredicate("msg","media");
        var imagePredicate=StorageImagePredicate("msg","media");
        // Same per-row byte formula as GetMediaUsageByChatAsync; a change to one should be made in
        // the other so both totals agree.
        var localBytes="(CASE WHEN media.local_relative_path IS NOT NULL THEN CASE WHEN media.downloaded_bytes>0 THEN media.downloaded_bytes ELSE media.size_bytes END ELSE 0 END + max(0,media.tdlib_cache_bytes))";
        var result=new List<ChatStorageUsage>();
        await using var connection=CreateConnection();
        await SqliteHelpers.ConfigureAsync(connection,cancellationToken);
        await using var command=connection.CreateCommand();
        // The LEFT JOINs let a chat with no messages still appear, with zero counts. A message is
        // repeated once per joined media row, so message_count needs count(DISTINCT msg.row_id),
        // while count(media.id) skips the NULLs from messages without media. Media is reached only
        // through its message, so a media row with no matching message adds nothing to the totals,
        // though the chat still qualifies through the second EXISTS. An item matching both the
        // image and the video predicate is counted in both. Only $query is bound; everything else
        // is spliced SQL text.
        command.CommandText=$"""
            SELECT c.id,c.title,c.kind,c.is_followed,
              count(DISTINCT msg.row_id) AS message_count,
              count(media.id) AS media_count,
              coalesce(sum(CASE WHEN media.id IS NOT NULL AND {imagePredicate} THEN 1 ELSE 0 END),0) AS image_count,
              coalesce(sum(CASE WHEN media.id IS NOT NULL AND {videoPredicate} THEN 1 ELSE 0 END),0) AS video_count,
              coalesce(sum(CASE WHEN media.id IS NOT NULL AND NOT ({imagePredicate}) AND NOT ({videoPredicate}) THEN 1 ELSE 0 END),0) AS other_count,
              coalesce(sum(CASE WHEN media.id IS NOT NULL THEN {localBytes} ELSE 0 END),0) AS media_bytes,
              coalesce(sum(CASE WHEN media.id IS NOT NULL AND {imagePredicate} THEN {localBytes} ELSE 0 END),0) AS image_bytes,
              coalesce(sum(CASE WHEN media.id IS NOT NULL AND {videoPredicate} THEN {localBytes} ELSE 0 END),0) AS video_bytes,
              coalesce(sum(CASE WHEN media.id IS NOT NULL AND NOT ({imagePredicate}) AND NOT ({videoPredicate}) THEN {localBytes} ELSE 0 END),0) AS other_bytes,
              min(msg.sent_at) AS first_message_at,max(msg.sent_at) AS last_message_at
            FROM chats c
            LEFT JOIN messages msg ON msg.chat_id=c.id
            LEFT JOIN media ON media.chat_id=msg.chat_id AND media.message_id=msg.id
            WHERE c.is_demo=0
              AND (EXISTS(SELECT 1 FROM messages existing_message WHERE existing_message.chat_id=c.id)
                OR EXISTS(SELECT 1 FROM media existing_media WHERE existing_media.chat_id=c.id))
              AND ($query='' OR c.title LIKE $query)
            GROUP BY c.id,c.title,c.kind,c.is_followed
            """;
        // A blank or whitespace query binds an empty string, which turns the title filter off.
        // Otherwise " cats " becomes %cats%. Any % or _ typed by the user also acts as a LIKE
        // wildcard.
        command.Parameters.AddWithValue("$query",string.IsNullOrWhiteSpace(query)?string.Empty:"%"+query.Trim()+"%");
        await using var reader=await command.ExecuteReaderAsync(cancellationToken);
        while(await reader.ReadAsync(cancellationToken)){
            // The excepted flag comes from a lookup in the caller's set in memory, not from the
            // database.
            var chatId=reader.GetInt64(reader.GetOrdinal("id"));
            result.Add(new(
                AccountId,chatId,reader.GetString(reader.GetOrdinal("title")),(ChatKind)reader.GetInt32(reader.GetOrdinal("kind")),
                reader.GetInt32(reader.GetOrdinal("is_followed"))!=0,exceptedChatIds.Contains(chatId),
                reader.GetInt64(reader.GetOrdinal("message_count")),reader.GetInt64(reader.GetOrdinal("media_count")),
                reader.GetInt64(reader.GetOrdinal("image_count")),reader.GetInt64(reader.GetOrdinal("video_count")),
                reader.GetInt64(reader.GetOrdinal("other_count")),reader.GetInt64(reader.GetOrdinal("media_bytes")),
                reader.GetInt64(reader.GetOrdinal("image_bytes")),reader.GetInt64(reader.GetOrdinal("video_bytes")),
                reader.GetInt64(reader.GetOrdinal("other_bytes")),SqliteHelpers.FromNullableDbDate(reader,"first_message_at"),
                SqliteHelpers.FromNullableDbDate(reader,"last_message_at")));
        }
        // The sort key is trimmed and lowercased, so " Name " selects name ordering. A null or
        // unknown key falls back to the largest MediaBytes first, then MessageCount, then the
        // latest LastMessageAt. Title comparisons ignore case.
        return (sort?.Trim().ToLowerInvariant()) switch{
            "recent" => result.OrderByDescending(x=>x.LastMessageAt).ThenBy(x=>x.ChatTitle,StringComparer.OrdinalIgnoreCase).ToArray(),
            "name" => result.OrderBy(x=>x.ChatTitle,StringComparer.OrdinalIgnoreCase).ToArray(),
            _ => result.OrderByDescending(x=>x.MediaBytes).ThenByDescending(x=>x.MessageCount).ThenByDescending(x=>x.LastMessageAt).ToArray()};
    }
}
