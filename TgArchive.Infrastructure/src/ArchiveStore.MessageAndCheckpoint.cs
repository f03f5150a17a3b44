/*
 * Reads one archived message or one chat's history-sync checkpoint from SQLite. Each method opens
 * its own connection, configures it through SqliteHelpers, runs a parameterized query and maps the
 * first matching row. A missing row yields null. A found message gets its media from a separate
 * lookup, and checkpoint columns are turned into typed values.
 */
using System.Data.Common;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using TgArchive.Core;

namespace TgArchive.Infrastructure;

public sealed partial class ArchiveStore : IArchiveStore
{
    public async Task<MessageRecord?> GetMessageAsync(long chatId, long messageId, CancellationToken cancellationToken = default)
    {
        // Every call opens and later disposes its own connection, so nothing is shared between
        // calls.
        await using var connection = CreateConnection();
        await SqliteHelpers.ConfigureAsync(connection, cancellationToken);
        await using var cmd = connection.CreateCommand();
        cmd.CommandText = "SELECT * FROM messages WHERE chat_id=$chat AND id=$id";
        cmd.Parameters.AddWithValue("$chat", chatId);
        cmd.Parameters.AddWithValue("$id", messageId);
        MessageRecord? message = null;
        // The reader sits in its own block so it is disposed before the media lookup runs.
        await using (var reader = await cmd.ExecuteReaderAsync(cancellationToken))
        {
            // Only the first row is mapped. If no row matches, the media lookup below is skipped.
            if (await reader.ReadAsync(cancellationToken)) message = ReadMessage(reader);
        }
        if (message is null) return null;
        // The with expression builds a copy of the record with Media replaced by the attached
        // items.
        return message with { Media = await GetMediaForMessageAsync(chatId, messageId, cancellationToken) };
    }
    public async Task<HistorySyncCheckpoint?> GetSyncCheckpointAsync(long chatId, CancellationToken cancellationToken = default)
    {
        await using var connection = CreateConnection();
        await SqliteHelpers.ConfigureAsync(connection, cancellationToken);
        await using var cmd = connection.CreateCommand();
        cmd.CommandText = "SELECT * FROM sync_checkpoints WHERE chat_id=$chat";
        cmd.Parameters.AddWithValue("$chat", chatId);
        await using var reader = await cmd.ExecuteReaderAsync(cancellationToken);
        // A chat with no checkpoint row gets null rather than an empty checkpoint.
        if (!await reader.ReadAsync(cancellationToken))
        {
            return null;
        }

        // Nullable columns are tested with IsDBNull and become null. The history_complete and
        // scope_complete integers become true for any nonzero value, so a stored 2 reads as true.
        // Enum fields are cast straight from their stored integers.
        return new HistorySyncCheckpoint(
            chatId,
            reader.IsDBNull(reader.GetOrdinal("oldest_message_id")) ? null : reader.GetInt64(reader.GetOrdinal("oldest_message_id")),
            reader.IsDBNull(reader.GetOrdinal("newest_message_id")) ? null : reader.GetInt64(reader.GetOrdinal("newest_message_id")),
            reader.GetInt32(reader.GetOrdinal("history_complete")) != 0,
            reader.IsDBNull(reader.GetOrdinal("expected_message_count")) ? null : reader.GetInt64(reader.GetOrdinal("expected_message_count")),
            (ChatCollectionMode)reader.GetInt32(reader.GetOrdinal("collection_mode")),
            (HistorySyncState)reader.GetInt32(reader.GetOrdinal("sync_state")),
            SqliteHelpers.FromDbDate(reader, "updated_at"),
            SqliteHelpers.NullableString(reader, "last_error"),
            ReadHistoryScope(reader),
            reader.IsDBNull(reader.GetOrdinal("run_anchor_message_id")) ? null : reader.GetInt64(reader.GetOrdinal("run_anchor_message_id")),
            SqliteHelpers.FromNullableDbDate(reader, "run_anchor_at"),
            SqliteHelpers.FromNullableDbDate(reader, "run_cutoff_at"),
            reader.IsDBNull(reader.GetOrdinal("run_cursor_message_id")) ? null : reader.GetInt64(reader.GetOrdinal("run_cursor_message_id")),
            reader.GetInt64(reader.GetOrdinal("run_processed_message_count")),
            0,
            reader.GetInt32(reader.GetOrdinal("scope_complete")) != 0,
            reader.IsDBNull(reader.GetOrdinal("completion_reason")) ? null : (HistoryCompletionReason)reader.GetInt32(reader.GetOrdinal("completion_reason")),
            ReadMediaCollectionPolicy(reader),
            ReadMediaCutoffAt(reader));
    }
}
