/*
 * Stores the message checkpoints for one job in SQLite and returns how many rows that job now has.
 * The inserts and the count share a single transaction. If the method fails or is cancelled before
 * the commit, disposing the uncommitted transaction rolls everything back.
 */
using System.Collections.Concurrent;
using System.Data.Common;
using System.Globalization;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using TgArchive.Core;

namespace TgArchive.Infrastructure;

public sealed partial class ArchiveStore : IArchiveStore
{
    public async Task<long> TrackManualCollectionMessagesAsync(Guid jobId, IReadOnlyCollection<ManualCollectionMessageCheckpoint> messages, CancellationToken cancellationToken = default)
    {
        await using var connection = CreateConnection();
        await SqliteHelpers.ConfigureAsync(connection, cancellationToken);
        await using var tx = await connection.BeginTransactionAsync(cancellationToken);

        // Grouping by MessageId keeps only the first item for each id, so ids 5, 5 and 7 insert
        // two rows. INSERT OR IGNORE skips a row only on a table constraint conflict.
        foreach (var item in messages.GroupBy(item => item.MessageId).Select(group => group.First()))
        {
            await using var command = connection.CreateCommand();
            // BeginTransactionAsync returns a DbTransaction, so it is cast before the command can
            // join the transaction.
            command.Transaction = (SqliteTransaction)tx;
            command.CommandText = """
INSERT OR IGNORE INTO manual_collection_messages(job_id,message_id,sent_at,has_media)
VALUES($job,$message,$sentAt,$hasMedia)
""";
            // The "D" format must match the count query's job key, or the count would miss these
            // rows.
            command.Parameters.AddWithValue("$job", jobId.ToString("D"));
            command.Parameters.AddWithValue("$message", item.MessageId);
            command.Parameters.AddWithValue("$sentAt", SqliteHelpers.ToDb(item.SentAt));
            command.Parameters.AddWithValue("$hasMedia", item.HasMedia ? 1 : 0);
            await command.ExecuteNonQueryAsync(cancellationToken);
        }

        await using var count = connection.CreateCommand();
        count.Transaction = (SqliteTransaction)tx;
        // The count also covers rows from earlier calls. With empty input it just returns the
        // existing total.
        count.CommandText = "SELECT count(*) FROM manual_collection_messages WHERE job_id=$job";
        count.Parameters.AddWithValue("$job", jobId.ToString("D"));
        var value = Convert.ToInt64(await count.ExecuteScalarAsync(cancellationToken), CultureInfo.InvariantCulture);
        await tx.CommitAsync(cancellationToken);
        return value;
    }
}
