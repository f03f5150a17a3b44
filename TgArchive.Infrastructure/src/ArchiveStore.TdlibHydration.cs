/*
 * Marks stored media rows as chosen by the hot rule and reports which of them still need fetching.
 * Each distinct id is first read and then updated, and all of this runs inside one SQLite
 * transaction, so the returned set matches what gets committed. Rows that go on to the update take
 * the HotRule origin and the selection time; any row that is not already hydrated is reset to
 * Pending.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;
using TgArchive.Core;

namespace TgArchive.Infrastructure;

public sealed partial class ArchiveStore : IArchiveStore
{
    /// <summary>
    /// mediaIds may contain duplicates. selectedAt is always written to hot_selected_at, and it is
    /// written to state_changed_at only for rows that get reset.
    /// </summary>
    public async Task<IReadOnlySet<string>> QueueHotMediaAsync(
        IReadOnlyCollection<string> mediaIds,
        DateTimeOffset selectedAt,
        CancellationToken cancellationToken = default)
    {
        var candidates = new HashSet<string>(StringComparer.Ordinal);
        // Empty input returns the empty set without opening a connection.
        if (mediaIds.Count == 0)
            return candidates;

        await using var connection = CreateConnection();
        await SqliteHelpers.ConfigureAsync(connection, cancellationToken);
        await using var transaction = await connection.BeginTransactionAsync(cancellationToken);
        // Distinct uses ordinal comparison, like the result set, so ["a","a","b"] is checked and
        // updated twice rather than three times.
        foreach (var id in mediaIds.Distinct(StringComparer.Ordinal))
        {
            LocalMediaState? state;
            bool hasTdlibBinding;
            await using (var check = connection.CreateCommand())
            {
                // BeginTransactionAsync returns a DbTransaction, so it is cast for SqliteCommand;
                // each command has to join this transaction.
                check.Transaction = (SqliteTransaction)transaction;
                check.CommandText = """
                                    SELECT local_state,local_relative_path,tdlib_cache_bytes,download_origin
                                    FROM media WHERE id=$id AND is_ephemeral=0
                                    """;
                check.Parameters.AddWithValue("$id", id);
                await using var reader = await check.ExecuteReaderAsync(cancellationToken);
                if (!await reader.ReadAsync(cancellationToken))
                {
                    state = null;
                    hasTdlibBinding = false;
                }
                else
                {
                    var st = (LocalMediaState)reader.GetInt32(0);
                    // A row queued by the manual route that is still Pending or Downloading is left
                    // alone: it is neither returned nor updated.
                    if (reader.GetInt32(3) == (int)MediaDownloadOrigin.Manual &&
                        st is (LocalMediaState.Pending or LocalMediaState.Downloading))
                        continue;
                    state = (LocalMediaState)reader.GetInt32(0);
                    // A row counts as bound when it has a relative path or a positive cache byte
                    // count, which is the same test every CASE in the UPDATE uses.
                    hasTdlibBinding = !reader.IsDBNull(1) || reader.GetInt64(2) > 0;
                }
            }

            // Rows that are missing or ephemeral, or in a terminal state (Unavailable, Superseded),
            // get no update at all; the UPDATE below would not touch a terminal row either.
            if (state is null or LocalMediaState.Unavailable or LocalMediaState.Superseded)
                continue;
            // Pending and Downloading rows are already queued and a Downloaded row with a path or
            // cached bytes needs no fetch, so these are re-marked but not returned.
            var alreadyHydrated = state == LocalMediaState.Downloaded && hasTdlibBinding;
            var validReady = state is LocalMediaState.Pending or LocalMediaState.Downloading;
            if (!alreadyHydrated && !validReady)
                candidates.Add(id);

            // For a Downloaded row with a NULL path and 0 cache bytes, every CASE takes its ELSE
            // branch: the state becomes Pending, state_changed_at becomes the selection time,
            // error becomes NULL and attempt_count becomes 0. A Downloading row also gets the ELSE
            // branches, so it is set back to Pending with attempt_count 0.
            await using var command = connection.CreateCommand();
            command.Transaction = (SqliteTransaction)transaction;
            command.CommandText = """
                                  UPDATE media SET download_origin=$origin,hot_selected_at=$selected,
                                    local_state=CASE WHEN local_state=$downloaded AND (local_relative_path IS NOT NULL OR tdlib_cache_bytes>0)
                                                     THEN local_state ELSE $pending END,
                                    state_changed_at=CASE WHEN local_state=$downloaded AND (local_relative_path IS NOT NULL OR tdlib_cache_bytes>0)
                                                          THEN state_changed_at ELSE $selected END,
                                    error=CASE WHEN local_state=$downloaded AND (local_relative_path IS NOT NULL OR tdlib_cache_bytes>0)
                                               THEN error ELSE NULL END,
                                    attempt_count=CASE WHEN local_state=$downloaded AND (local_relative_path IS NOT NULL OR tdlib_cache_bytes>0)
                                                       THEN attempt_count ELSE 0 END
                                  WHERE id=$id AND is_ephemeral=0 AND local_state NOT IN (
                                  """ + TerminalMediaStatesSql + ")";
            command.Parameters.AddWithValue("$origin", (int)MediaDownloadOrigin.HotRule);
            command.Parameters.AddWithValue("$selected", SqliteHelpers.ToDb(selectedAt));
            command.Parameters.AddWithValue("$downloaded", (int)LocalMediaState.Downloaded);
            command.Parameters.AddWithValue("$pending", (int)LocalMediaState.Pending);
            command.Parameters.AddWithValue("$id", id);
            await command.ExecuteNonQueryAsync(cancellationToken);
        }

        // Nothing is committed before this point. If cancellation or an error stops the loop,
        // disposing the uncommitted transaction rolls back every update made so far.
        await transaction.CommitAsync(cancellationToken);
        return candidates;
    }
}
