/*
 * Reads per-chat message data from the SQLite archive, and each call opens and configures its own
 * connection. One query reports the lowest id, the highest id and the message count. The other
 * finds the message nearest a given time, taking the first at or after it and otherwise the last
 * before it.
 */
using System.Data;
using System.Runtime.ExceptionServices;
using Microsoft.Data.Sqlite;
using TgArchive.Core;

namespace TgArchive.Infrastructure;

public sealed partial class ArchiveStore : IArchiveStore
{
    public async Task<(long Min, long Max, long Count)> GetMessageRangeAsync(long chatId, CancellationToken cancellationToken)
    {
        await using var connection = CreateConnection();
        await SqliteHelpers.ConfigureAsync(connection, cancellationToken);
        await using var command = connection.CreateCommand();
        // COALESCE turns MIN/MAX over no rows into 0, so an empty chat yields (0, 0, 0) instead of
        // nulls that GetInt64 could not read.
        command.CommandText = "SELECT COALESCE(MIN(id),0),COALESCE(MAX(id),0),COUNT(*) FROM messages WHERE chat_id=$chat";
        command.Parameters.AddWithValue("$chat", chatId);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        // An aggregate without GROUP BY always returns one row, so the read result is not checked.
        await reader.ReadAsync(cancellationToken);
        return (reader.GetInt64(0), reader.GetInt64(1), reader.GetInt64(2));
    }

    public async Task<(long MessageId, DateTimeOffset Timestamp)?> FindMessageAtTimeAsync(
        long chatId, DateTimeOffset at, CancellationToken cancellationToken = default)
    {
        await using var connection = CreateConnection();
        await SqliteHelpers.ConfigureAsync(connection, cancellationToken);
        await using var command = connection.CreateCommand();
        command.CommandTimeout = 5;
        command.Parameters.AddWithValue("$chat", chatId);
        command.Parameters.AddWithValue("$at", SqliteHelpers.ToDb(at));
        // Parameters are bound once and reused, and only the SQL text changes between the two
        // passes.
        foreach (var direction in new[] { "after", "before" })
        {
            command.CommandText = direction == "after"
                ? "SELECT id,sent_at FROM messages WHERE chat_id=$chat AND sent_at>=$at ORDER BY sent_at,id LIMIT 1"
                : "SELECT id,sent_at FROM messages WHERE chat_id=$chat AND sent_at<$at ORDER BY sent_at DESC,id DESC LIMIT 1";
            await using var reader = await command.ExecuteReaderAsync(cancellationToken);
            if (await reader.ReadAsync(cancellationToken))
                return (reader.GetInt64(0), SqliteHelpers.FromDbDate(reader, "sent_at"));
        }
        // Reached when neither query matches, for example when the chat has no messages.
        return null;
    }
}
