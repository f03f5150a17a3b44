/*
 * Stores per-chat collection settings and history-run bookkeeping in SQLite. The text scope and
 * media policy are kept as JSON on the chat's sync_checkpoints row, and the same row holds the
 * run's anchor, cursor, cutoffs and progress. Changing the policy with resetRun rewinds those run
 * columns, moves queued media to DeferredByPolicy and empties the run-tracking tables, all in one
 * transaction. Per-media decisions later move rows between DeferredByPolicy and Pending, and
 * preview compression flags live in a side table keyed by media id. Most public methods open and
 * configure their own connection before running their statements.
 */
using Microsoft.Data.Sqlite;
using System.Globalization;
using System.Text.Json;
using TgArchive.Core;

namespace TgArchive.Infrastructure;

public sealed partial class ArchiveStore : IArchiveStore
{
    /// <summary>
    /// Writes three chats and five messages under AccountId, with fixed ids and timestamps offset
    /// from one UtcNow reading. Chats go in before the messages that carry their ids. Each upsert
    /// is awaited separately with no transaction around them, so a failure partway leaves the
    /// earlier rows written.
    /// </summary>
    public async Task SeedDemoDataAsync(CancellationToken cancellationToken = default)
    {
        var now = DateTimeOffset.UtcNow;
        var chats = new[]
        {
            new ChatSummary(-10010001, AccountId, "我的收藏", ChatKind.Private, ChatArchiveStatus.Available, null, "设计稿和重要资料已归档", now.AddMinutes(-4), 0, false, true, now.AddDays(-90), now, true),
            new ChatSummary(-10010002, AccountId, "我的电影", ChatKind.Supergroup, ChatArchiveStatus.Available, null, "本周新增 12 部影片", now.AddHours(-2), 3, false, true, now.AddDays(-70), now, true),
            new ChatSummary(-10010003, AccountId, "产品讨论组", ChatKind.BasicGroup, ChatArchiveStatus.Left, null, "群组已退出，本地档案仍保留", now.AddDays(-1), 0, false, false, now.AddDays(-40), now, true)
        };
        foreach (var chat in chats) await UpsertChatAsync(chat, cancellationToken);
        var messages = new[]
        {
            new MessageRecord(1001, -10010001, AccountId, "42", "我", "messageText", "欢迎使用 TG聊天档案。普通消息即使在远端删除，本地仍会保留并标记。", "{\"@type\":\"messageText\"}", now.AddMinutes(-30), now.AddMinutes(-30), now.AddMinutes(-30), true, false, false, false, null, false, null, Array.Empty<MediaRecord>(), null, null, null),
            new MessageRecord(1002, -10010001, AccountId, "42", "我", "messageDocument", "容量清理默认只清理最早媒体，聊天正文永久保留。", "{\"@type\":\"messageDocument\"}", now.AddMinutes(-20), now.AddMinutes(-20), now.AddMinutes(-20), true, false, false, false, null, false, null, Array.Empty<MediaRecord>(), null, null, null),
            new MessageRecord(1003, -10010001, AccountId, "42", "我", "messageText", "这条普通消息已经从远端删除，但本地内容仍然可见。", "{\"@type\":\"messageText\"}", now.AddMinutes(-10), now.AddMinutes(-10), now, true, true, false, false, null, false, null, Array.Empty<MediaRecord>(), null, null, null),
            new MessageRecord(2001, -10010002, AccountId, "88", "影迷助手", "messageVideo", "《海边的一天》 · 1080P", "{\"@type\":\"messageVideo\"}", now.AddHours(-3), now.AddHours(-3), now.AddHours(-3), false, false, false, false, null, false, null, Array.Empty<MediaRecord>(), null, null, null),
            new MessageRecord(3001, -10010003, AccountId, "66", "项目负责人", "messageText", "即使退出群组，已经采集的内容也不会自动删除。", "{\"@type\":\"messageText\"}", now.AddDays(-1), now.AddDays(-1), now.AddDays(-1), false, false, true, false, null, false, null, Array.Empty<MediaRecord>(), null, null, null)
        };
        foreach (var message in messages) await UpsertMessageAsync(message, false, cancellationToken);
    }

    /// <summary>
    /// Keeps the media policy already stored on the checkpoint and only changes the text scope.
    /// MediaCollectionPolicy.ForScope(scope) supplies a policy only when no checkpoint exists yet.
    /// The checkpoint is read on a separate connection before the write starts.
    /// </summary>
    public async Task SetHistoryScopeAsync(long chatId, HistoryScope scope, bool resetRun = false, CancellationToken cancellationToken = default)
    { var checkpoint = await GetSyncCheckpointAsync(chatId, cancellationToken); await SetCollectionPolicyAsync(chatId, scope, checkpoint?.MediaPolicy ?? MediaCollectionPolicy.ForScope(scope), resetRun, cancellationToken); }
    /// <summary>
    /// Validate returns a value that replaces the argument, so the validated form is what gets
    /// serialized. The transaction covers the checkpoint upsert and, on reset, the media deferral
    /// and run-table clearing. If any step throws, disposal without Commit discards all of them
    /// together.
    /// </summary>
    public async Task SetCollectionPolicyAsync(long chatId, HistoryScope textScope, MediaCollectionPolicy mediaPolicy, bool resetRun = false, CancellationToken cancellationToken = default)
    {
        textScope = textScope.Validate(); mediaPolicy = mediaPolicy.Validate();
        await using var connection = CreateConnection(); await SqliteHelpers.ConfigureAsync(connection, cancellationToken);
        using var transaction = connection.BeginTransaction();
        await WriteCollectionPolicyAsync(connection, transaction, chatId, textScope, mediaPolicy, resetRun, cancellationToken);
        transaction.Commit();
    }

    /// <summary>
    /// Runs on the caller's connection and transaction and never commits, so the caller decides
    /// when the checkpoint and media changes become visible.
    /// </summary>
    private static async Task WriteCollectionPolicyAsync(SqliteConnection connection, SqliteTransaction transaction, long chatId, HistoryScope textScope, MediaCollectionPolicy mediaPolicy, bool resetRun, CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // A new row always starts in Waiting with History mode and fresh cutoffs,
        // whatever resetRun is. On conflict, only the scope and policy JSON, last_error and
        // updated_at are always rewritten. Run anchor, cursor, cutoffs, count, completion and sync
        // state go back to their start values only when $reset is 1.
        command.CommandText = "INSERT INTO sync_checkpoints(chat_id,oldest_message_id,newest_message_id,history_complete,expected_message_count,\r\n  collection_mode,sync_state,history_scope_json,media_policy_json,\r\n  run_cutoff_at,media_run_cutoff_at,last_error,updated_at)\r\nVALUES($chat,NULL,NULL,0,NULL,$history,$waiting,$scopeJson,$policyJson,$cutoff,$mediaCutoff,NULL,$updated)\r\nON CONFLICT(chat_id) DO UPDATE SET history_scope_json=$scopeJson,media_policy_json=$policyJson,\r\n  run_anchor_message_id=CASE WHEN $reset=1 THEN NULL ELSE run_anchor_message_id END,\r\n  run_anchor_at=CASE WHEN $reset=1 THEN NULL ELSE run_anchor_at END,\r\n  run_cutoff_at=CASE WHEN $reset=1 THEN $cutoff ELSE run_cutoff_at END,\r\n  media_run_cutoff_at=CASE WHEN $reset=1 THEN $mediaCutoff ELSE media_run_cutoff_at END,\r\n  run_cursor_message_id=CASE WHEN $reset=1 THEN NULL ELSE run_cursor_message_id END,\r\n  run_processed_message_count=CASE WHEN $reset=1 THEN 0 ELSE run_processed_message_count END,\r\n  scope_complete=CASE WHEN $reset=1 THEN 0 ELSE scope_complete END,\r\n  completion_reason=CASE WHEN $reset=1 THEN NULL ELSE completion_reason END,\r\n  sync_state=CASE WHEN $reset=1 THEN $waiting ELSE sync_state END,last_error=NULL,updated_at=$updated";
        // Enum values are stored as ints. $history is used only by the INSERT branch for a new
        // row, while $waiting is used both there and when a reset restores sync_state.
        command.Parameters.AddWithValue("$chat", chatId); command.Parameters.AddWithValue("$history", (int)ChatCollectionMode.History); command.Parameters.AddWithValue("$waiting", (int)HistorySyncState.Waiting);
        // Both cutoffs are computed from the scopes at write time, the media one from
        // mediaPolicy.Scope. When CalculateHistoryCutoff yields nothing, the column is written as
        // NULL.
        command.Parameters.AddWithValue("$scopeJson", JsonSerializer.Serialize(textScope)); command.Parameters.AddWithValue("$policyJson", JsonSerializer.Serialize(mediaPolicy)); command.Parameters.AddWithValue("$cutoff", SqliteHelpers.ToDb(CalculateHistoryCutoff(textScope)) ?? DBNull.Value);
        command.Parameters.AddWithValue("$mediaCutoff", SqliteHelpers.ToDb(CalculateHistoryCutoff(mediaPolicy.Scope)) ?? DBNull.Value);
        // The SQL tests $reset=1, so the bool is passed as 1 or 0.
        command.Parameters.AddWithValue("$reset", resetRun ? 1 : 0);
        // The null-forgiving operator relies on ToDb returning a value for a non-null timestamp.
        command.Parameters.AddWithValue("$updated", SqliteHelpers.ToDb(DateTimeOffset.UtcNow)!); await command.ExecuteNonQueryAsync(cancellationToken);
        // Only a reset touches media state and run tracking. Without it, the chat's media rows and
        // history_run tables stay as they were.
        if (resetRun)
        {
            await using var defer = connection.CreateCommand();
            defer.Transaction = transaction;
            // Moves this chat's Pending, Failed, Paused and Cancelled media to DeferredByPolicy
            // with a fixed error text so they wait for a recheck under the new rules. Rows in
            // other states are untouched. An exception is made for current media on messageSticker
            // or messageAnimatedEmoji messages. These are either primary files that look like
            // stickers (render_kind starting 'sticker-', a sticker_format, or a media_type
            // containing 'sticker') or auxiliary thumbnail or photo images. Such rows keep their
            // state. lower() makes every text test case-insensitive. No download_origin condition
            // is applied here.
            defer.CommandText = "UPDATE media SET local_state=$deferred,state_changed_at=$now,\r\n  error='等待按新的会话媒体规则重新检查'\r\nWHERE chat_id=$chat AND local_state IN ($pending,$failed,$paused,$cancelled)\r\n  AND NOT (media.is_current=1 AND\r\n    EXISTS (\r\n      SELECT 1 FROM messages msg\r\n      WHERE msg.chat_id=media.chat_id AND msg.id=media.message_id\r\n        AND msg.content_type IN ('messageSticker','messageAnimatedEmoji')\r\n    )\r\n    AND (\r\n      (media.is_auxiliary=0 AND (lower(media.render_kind) LIKE 'sticker-%'\r\n        OR media.sticker_format IS NOT NULL OR lower(media.media_type) LIKE '%sticker%'))\r\n      OR (media.is_auxiliary=1\r\n        AND (lower(media.media_type) LIKE '%thumbnail%' OR lower(media.media_type) LIKE '%photo%')\r\n        AND (lower(media.mime_type) LIKE 'image/%' OR lower(media.render_kind)='image'))\r\n    )\r\n  )";
            defer.Parameters.AddWithValue("$chat", chatId); defer.Parameters.AddWithValue("$deferred", (int)LocalMediaState.DeferredByPolicy); defer.Parameters.AddWithValue("$pending", (int)LocalMediaState.Pending); defer.Parameters.AddWithValue("$failed", (int)LocalMediaState.Failed); defer.Parameters.AddWithValue("$paused", (int)LocalMediaState.Paused); defer.Parameters.AddWithValue("$cancelled", (int)LocalMediaState.Cancelled); defer.Parameters.AddWithValue("$now", SqliteHelpers.ToDb(DateTimeOffset.UtcNow)!);
            // Clearing history_run_media and history_run_messages in the same transaction keeps
            // run tracking consistent with the rewound checkpoint.
            await defer.ExecuteNonQueryAsync(cancellationToken); await ClearHistoryRunMediaAsync(connection, transaction, chatId, cancellationToken);
        }
    }

    /// <summary>
    /// Overwrites every run column at once with the given values, writing NULL for absent ones, so
    /// callers must pass the full current state, not just the changed fields. It updates only an
    /// existing checkpoint row; for a chat without one, zero rows change and nothing signals it.
    /// sync_state and last_error are left alone.
    /// </summary>
    public async Task UpdateHistoryRunProgressAsync(long chatId, long? anchorMessageId, DateTimeOffset? anchorAt, DateTimeOffset? cutoffAt, DateTimeOffset? mediaCutoffAt, long? cursorMessageId, long processedMessageCount, bool scopeComplete, HistoryCompletionReason? completionReason, CancellationToken cancellationToken = default)
    {
        await using var connection = CreateConnection(); await SqliteHelpers.ConfigureAsync(connection, cancellationToken);
        await using var command = connection.CreateCommand();
        command.CommandText = "UPDATE sync_checkpoints SET run_anchor_message_id=$anchor,run_anchor_at=$anchorAt,run_cutoff_at=$cutoff,\r\n  media_run_cutoff_at=$mediaCutoff,\r\n  run_cursor_message_id=$cursor,run_processed_message_count=$processed,scope_complete=$complete,\r\n  completion_reason=$reason,updated_at=$updated WHERE chat_id=$chat";
        command.Parameters.AddWithValue("$chat", chatId); command.Parameters.AddWithValue("$anchor", anchorMessageId.HasValue ? anchorMessageId.Value : DBNull.Value); command.Parameters.AddWithValue("$anchorAt", SqliteHelpers.ToDb(anchorAt) ?? DBNull.Value);
        command.Parameters.AddWithValue("$cutoff", SqliteHelpers.ToDb(cutoffAt) ?? DBNull.Value); command.Parameters.AddWithValue("$mediaCutoff", SqliteHelpers.ToDb(mediaCutoffAt) ?? DBNull.Value); command.Parameters.AddWithValue("$cursor", cursorMessageId.HasValue ? cursorMessageId.Value : DBNull.Value); command.Parameters.AddWithValue("$processed", processedMessageCount);
        command.Parameters.AddWithValue("$complete", scopeComplete ? 1 : 0); command.Parameters.AddWithValue("$reason", completionReason.HasValue ? (int)completionReason.Value : DBNull.Value); command.Parameters.AddWithValue("$updated", SqliteHelpers.ToDb(DateTimeOffset.UtcNow)!);
        await command.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// The decisions map media ids to a reason: null allows the media, any other string defers it.
    /// For example, {"a": null, "b": "too large"} sets a to Pending only if a is currently
    /// DeferredByPolicy, and sets b to DeferredByPolicy with error "too large" if b is Pending,
    /// Failed, Paused, Cancelled or already deferred. Ids matching no row change nothing. An empty
    /// map returns before any connection is opened.
    /// </summary>
    public async Task ApplyMediaCollectionPolicyAsync(IReadOnlyDictionary<string, string?> decisions, CancellationToken cancellationToken = default)
    {
        if (decisions.Count == 0) return;
        await using var connection = CreateConnection(); await SqliteHelpers.ConfigureAsync(connection, cancellationToken);
        // One transaction covers all decisions, so cancellation or an error partway leaves every
        // row as it was.
        await using var transaction = (SqliteTransaction)await connection.BeginTransactionAsync(cancellationToken);
        foreach (var (id, reason) in decisions)
        {
            await using var command = connection.CreateCommand(); command.Transaction = transaction;
            // Allowing clears the error and resets attempt_count to 0, so a resumed item starts
            // its retries fresh. Deferring includes already-deferred rows so their reason text is
            // refreshed.
            if (reason is null) { command.CommandText = "UPDATE media SET local_state=$pending,state_changed_at=$now,error=NULL,attempt_count=0\r\nWHERE id=$id AND local_state=$deferred AND download_origin=$normal"; command.Parameters.AddWithValue("$pending", (int)LocalMediaState.Pending); }
            else { command.CommandText = "UPDATE media SET local_state=$deferred,state_changed_at=$now,error=$reason\r\nWHERE id=$id AND download_origin=$normal\r\n  AND local_state IN ($pending,$failed,$paused,$cancelled,$deferred)"; command.Parameters.AddWithValue("$reason", reason); command.Parameters.AddWithValue("$pending", (int)LocalMediaState.Pending); command.Parameters.AddWithValue("$failed", (int)LocalMediaState.Failed); command.Parameters.AddWithValue("$paused", (int)LocalMediaState.Paused); command.Parameters.AddWithValue("$cancelled", (int)LocalMediaState.Cancelled); }
            // Both branches match only Normal-origin (automatic) media. Rows with any other download origin keep
            // their state no matter what the decision is.
            command.Parameters.AddWithValue("$deferred", (int)LocalMediaState.DeferredByPolicy); command.Parameters.AddWithValue("$normal", (int)MediaDownloadOrigin.Normal); command.Parameters.AddWithValue("$now", SqliteHelpers.ToDb(DateTimeOffset.UtcNow)!); command.Parameters.AddWithValue("$id", id); await command.ExecuteNonQueryAsync(cancellationToken);
        }
        // Nothing is persisted until this commit.
        await transaction.CommitAsync(cancellationToken);
    }

    /// <summary>
    /// Sets or clears the compress flag for several media ids in one transaction. An empty
    /// collection returns early without opening a connection.
    /// </summary>
    public async Task SetPreviewCompressionAsync(IReadOnlyCollection<string> mediaIds, bool compress, CancellationToken cancellationToken = default, bool automaticOnly = false)
    {
        if (mediaIds.Count == 0) return;
        await using var connection = CreateConnection(); await SqliteHelpers.ConfigureAsync(connection, cancellationToken);
        await using var transaction = (SqliteTransaction)await connection.BeginTransactionAsync(cancellationToken);
        // Ordinal comparison removes only exact duplicates, so ids differing in case are each
        // written.
        foreach (var id in mediaIds.Distinct(StringComparer.Ordinal))
        {
            await using var command = connection.CreateCommand(); command.Transaction = transaction;
            // The INSERT reads from media, so an id with no media row writes nothing. With
            // automaticOnly set, non-Normal media keep whatever setting they already had. An
            // existing setting is overwritten.
            command.CommandText = "INSERT INTO media_preview_settings(media_id,compress)\r\nSELECT id,$compress FROM media WHERE id=$id AND ($automaticOnly=0 OR download_origin=$normal)\r\nON CONFLICT(media_id) DO UPDATE SET compress=excluded.compress";
            // $automaticOnly is passed as 1 or 0 and checked in SQL. At 0, the download_origin
            // condition is bypassed for every id.
            command.Parameters.AddWithValue("$id", id); command.Parameters.AddWithValue("$compress", compress ? 1 : 0); command.Parameters.AddWithValue("$automaticOnly", automaticOnly ? 1 : 0); command.Parameters.AddWithValue("$normal", (int)MediaDownloadOrigin.Normal);
            await command.ExecuteNonQueryAsync(cancellationToken);
        }
        await transaction.CommitAsync(cancellationToken);
    }
    /// <summary>
    /// Returns false when no setting row exists and true for any non-zero stored value. Media never
    /// passed to SetPreviewCompressionAsync therefore reads as uncompressed.
    /// </summary>
    public async Task<bool> GetPreviewCompressionAsync(string mediaId, CancellationToken cancellationToken = default)
    { await using var connection = CreateConnection(); await SqliteHelpers.ConfigureAsync(connection, cancellationToken); await using var command = connection.CreateCommand(); command.CommandText = "SELECT compress FROM media_preview_settings WHERE media_id=$id"; command.Parameters.AddWithValue("$id", mediaId); var result = await command.ExecuteScalarAsync(cancellationToken); return result is not null && Convert.ToInt32(result, CultureInfo.InvariantCulture) != 0; }
    /// <summary>
    /// This public form runs on its own connection with a null transaction. Each DELETE in the
    /// command text then takes effect on its own, without a wrapping transaction.
    /// </summary>
    public async Task ClearHistoryRunMediaAsync(long chatId, CancellationToken cancellationToken = default) { await using var connection = CreateConnection(); await SqliteHelpers.ConfigureAsync(connection, cancellationToken); await ClearHistoryRunMediaAsync(connection, null, chatId, cancellationToken); }

    /// <summary>
    /// transaction may be null. The reset path passes its open transaction so the deletes commit or
    /// roll back with the policy change.
    /// </summary>
    private static async Task ClearHistoryRunMediaAsync(SqliteConnection connection, SqliteTransaction? transaction, long chatId, CancellationToken cancellationToken)
    {
        // Both statements run from one command text and remove every tracked media id and message
        // id for the chat.
        await using var command = connection.CreateCommand(); command.Transaction = transaction; command.CommandText = "DELETE FROM history_run_media WHERE chat_id=$chat;\r\nDELETE FROM history_run_messages WHERE chat_id=$chat;";
        command.Parameters.AddWithValue("$chat", chatId); await command.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// Returns true only when a row was actually inserted. A pair that INSERT OR IGNORE skips
    /// yields 0 affected rows and false, so callers can count each message once per run.
    /// </summary>
    public async Task<bool> TrackHistoryRunMessageAsync(long chatId, long messageId, CancellationToken cancellationToken = default)
    {
        await using var connection = CreateConnection(); await SqliteHelpers.ConfigureAsync(connection, cancellationToken);
        await using var command = connection.CreateCommand(); command.CommandText = "INSERT OR IGNORE INTO history_run_messages(chat_id,message_id) VALUES($chat,$message)";
        command.Parameters.AddWithValue("$chat", chatId); command.Parameters.AddWithValue("$message", messageId);
        return await command.ExecuteNonQueryAsync(cancellationToken) > 0;
    }
    /// <summary>
    /// Counts the messages recorded for the chat since the tracking tables were last cleared. A
    /// null scalar becomes 0.
    /// </summary>
    public async Task<long> GetHistoryRunMessageCountAsync(long chatId, CancellationToken cancellationToken = default) { await using var connection = CreateConnection(); await SqliteHelpers.ConfigureAsync(connection, cancellationToken); await using var command = connection.CreateCommand(); command.CommandText = "SELECT count(*) FROM history_run_messages WHERE chat_id=$chat"; command.Parameters.AddWithValue("$chat", chatId); var result = await command.ExecuteScalarAsync(cancellationToken); return result is null ? 0 : Convert.ToInt64(result, CultureInfo.InvariantCulture); }
    /// <summary>
    /// Records media ids touched by the current run for this chat. Duplicates in the input are
    /// removed first, and rows INSERT OR IGNORE skips are dropped silently. All inserts commit
    /// together, and an empty collection returns without opening a connection.
    /// </summary>
    public async Task TrackHistoryRunMediaAsync(long chatId, IReadOnlyCollection<string> mediaIds, CancellationToken cancellationToken = default)
    {
        if (mediaIds.Count == 0) return;
        await using var connection = CreateConnection(); await SqliteHelpers.ConfigureAsync(connection, cancellationToken);
        await using var transaction = (SqliteTransaction)await connection.BeginTransactionAsync(cancellationToken);
        foreach (var id in mediaIds.Distinct(StringComparer.Ordinal))
        {
            await using var command = connection.CreateCommand(); command.Transaction = transaction;
            command.CommandText = "INSERT OR IGNORE INTO history_run_media(chat_id,media_id) VALUES($chat,$media)";
            command.Parameters.AddWithValue("$chat", chatId); command.Parameters.AddWithValue("$media", id); await command.ExecuteNonQueryAsync(cancellationToken);
        }
        await transaction.CommitAsync(cancellationToken);
    }
}
