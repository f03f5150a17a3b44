/*
 * Persists manual collection runs for the current account archive in SQLite. The core save
 * validates the run and writes its job row in one transaction, after removing any other job row
 * for the same chat and kind. It can also fill the job's message list from messages already
 * archived, and it marks the scan complete in that same transaction. The append method adds
 * message checkpoints to that list and reports the list's total size. Each method opens its own
 * connection, so each call commits or discards its writes as one unit.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;
using TgArchive.Core;

namespace TgArchive.Infrastructure;

public sealed partial class ArchiveStore : IArchiveStore
{
    /// <summary>
    /// Returns the run as stored. The input comes back unchanged unless the archived snapshot ran;
    /// in that case the result is a copy with ScanComplete set, no cursor, and both counts equal to
    /// the snapshot size. A defaulted text or media request is only serialized and is not put back
    /// on the returned run.
    /// </summary>
    private async Task<ManualCollectionRunCheckpoint> SaveManualCollectionRunCoreAsync(
        ManualCollectionRunCheckpoint run,
        bool snapshotArchivedMessages,
        CancellationToken cancellationToken)
    {
        // Rejects a job owned by another account before any connection is opened or anything is
        // written.
        if (run.Job.AccountId != AccountId)
            throw new InvalidOperationException("单次采集任务不属于当前账号档案。");
        // The validated scope is reused for the request, the stored scope columns and the snapshot
        // bounds, so all three agree.
        var scope = run.Job.Scope.Validate();
        // A missing request is replaced by a default one, and the with expression overrides
        // whatever scope the request carried with the job's validated scope.
        var textRequest = run.Job.Kind == ManualCollectionKind.Text
            ? (run.TextRequest ?? new ManualTextCollectionRequest(scope, true, false)).Validate() with { Scope = scope }
            : null;
        var mediaRequest = run.Job.Kind == ManualCollectionKind.Media
            ? (run.MediaRequest ?? new ManualMediaCollectionRequest(scope, null, 0L, 0L, 0L, 0L, 0, false)).Validate() with { Scope = scope }
            : null;
        // Whichever request exists goes into the single media_request_json column, text requests
        // included. For any other kind the column is stored as null.
        var mediaRequestJson = textRequest is not null
            ? JsonSerializer.Serialize(textRequest)
            : mediaRequest is not null
                ? JsonSerializer.Serialize(mediaRequest)
                : null;
        await using var connection = CreateConnection();
        await SqliteHelpers.ConfigureAsync(connection, cancellationToken);
        // If anything throws before the commit below, the transaction is disposed uncommitted and
        // none of the delete, upsert or snapshot remains.
        await using var transaction = await connection.BeginTransactionAsync(cancellationToken);
        // This runs before the upsert, so once committed this job is the only row for its chat and
        // kind. An earlier run for the same chat and kind is dropped rather than kept alongside
        // it.
        await using (var clear = connection.CreateCommand())
        {
            clear.Transaction = (SqliteTransaction)transaction;
            clear.CommandText = """
                DELETE FROM manual_collection_jobs
                WHERE chat_id=$chat AND kind=$kind AND id<>$id
                """;
            clear.Parameters.AddWithValue("$chat", run.Job.ChatId);
            clear.Parameters.AddWithValue("$kind", (int)run.Job.Kind);
            clear.Parameters.AddWithValue("$id", run.Job.Id.ToString("D"));
            await clear.ExecuteNonQueryAsync(cancellationToken);
        }
        await using (var command = connection.CreateCommand())
        {
            command.Transaction = (SqliteTransaction)transaction;
            // The upsert is keyed on id. A new job is inserted, and an existing one has every
            // column overwritten with the run's values, created_at included.
            command.CommandText = """
                INSERT INTO manual_collection_jobs(
                  id,chat_id,kind,state,resume_state,scope_mode,scope_value,media_request_json,
                  expected_count,processed_count,selected_media_count,ready_media_count,failed_media_count,
                  cursor_message_id,cutoff_at,scan_complete,created_at,updated_at,completed_at,error)
                VALUES(
                  $id,$chat,$kind,$state,$resume,$scopeMode,$scopeValue,$mediaRequest,
                  $expected,$processed,$selected,$ready,$failed,$cursor,$cutoff,$scanComplete,
                  $created,$updated,$completed,$error)
                ON CONFLICT(id) DO UPDATE SET
                  chat_id=excluded.chat_id,
                  kind=excluded.kind,
                  state=excluded.state,
                  resume_state=excluded.resume_state,
                  scope_mode=excluded.scope_mode,
                  scope_value=excluded.scope_value,
                  media_request_json=excluded.media_request_json,
                  expected_count=excluded.expected_count,
                  processed_count=excluded.processed_count,
                  selected_media_count=excluded.selected_media_count,
                  ready_media_count=excluded.ready_media_count,
                  failed_media_count=excluded.failed_media_count,
                  cursor_message_id=excluded.cursor_message_id,
                  cutoff_at=excluded.cutoff_at,
                  scan_complete=excluded.scan_complete,
                  created_at=excluded.created_at,
                  updated_at=excluded.updated_at,
                  completed_at=excluded.completed_at,
                  error=excluded.error
                """;
            command.Parameters.AddWithValue("$id", run.Job.Id.ToString("D"));
            command.Parameters.AddWithValue("$chat", run.Job.ChatId);
            command.Parameters.AddWithValue("$kind", (int)run.Job.Kind);
            command.Parameters.AddWithValue("$state", (int)run.Job.State);
            command.Parameters.AddWithValue("$resume", (int)run.ResumeState);
            command.Parameters.AddWithValue("$scopeMode", (int)scope.Mode);
            // Optional values are bound as DBNull so the column stores SQL NULL rather than a
            // default number.
            command.Parameters.AddWithValue("$scopeValue", scope.Value.HasValue ? scope.Value.Value : DBNull.Value);
            command.Parameters.AddWithValue("$mediaRequest", mediaRequestJson ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("$expected", run.Job.ExpectedCount.HasValue ? run.Job.ExpectedCount.Value : DBNull.Value);
            command.Parameters.AddWithValue("$processed", run.Job.ProcessedCount);
            command.Parameters.AddWithValue("$selected", run.Job.SelectedMediaCount);
            command.Parameters.AddWithValue("$ready", run.Job.ReadyMediaCount);
            command.Parameters.AddWithValue("$failed", run.Job.FailedMediaCount);
            command.Parameters.AddWithValue("$cursor", run.CursorMessageId.HasValue ? run.CursorMessageId.Value : DBNull.Value);
            command.Parameters.AddWithValue("$cutoff", SqliteHelpers.ToDb(run.CutoffAt) ?? DBNull.Value);
            command.Parameters.AddWithValue("$scanComplete", run.ScanComplete ? 1 : 0);
            command.Parameters.AddWithValue("$created", SqliteHelpers.ToDb(run.Job.CreatedAt));
            command.Parameters.AddWithValue("$updated", SqliteHelpers.ToDb(run.Job.UpdatedAt));
            command.Parameters.AddWithValue("$completed", SqliteHelpers.ToDb(run.Job.CompletedAt) ?? DBNull.Value);
            command.Parameters.AddWithValue("$error", run.Job.Error ?? (object)DBNull.Value);
            await command.ExecuteNonQueryAsync(cancellationToken);
        }
        // Only an unfinished scan is snapshotted, so saving a completed run again leaves its
        // message list as it is.
        if (snapshotArchivedMessages && !run.ScanComplete)
        {
            await using var snapshot = connection.CreateCommand();
            snapshot.Transaction = (SqliteTransaction)transaction;
            // The job's old list is cleared first, so a repeated snapshot replaces it instead of
            // adding to it. Rows are taken newest first by sent time, then by id. has_media is
            // true only when the message has a current media row. The trailing SELECT makes the
            // scalar read below the list size.
            snapshot.CommandText = """
                DELETE FROM manual_collection_messages WHERE job_id=$job;
                INSERT INTO manual_collection_messages(job_id,message_id,sent_at,has_media)
                SELECT $job,m.id,m.sent_at,
                  EXISTS(SELECT 1 FROM media a WHERE a.chat_id=m.chat_id AND a.message_id=m.id AND a.is_current=1)
                FROM messages m
                WHERE m.chat_id=$chat AND ($cutoff IS NULL OR m.sent_at >= $cutoff)
                  AND ($end IS NULL OR m.sent_at < $end)
                ORDER BY m.sent_at DESC,m.id DESC LIMIT $limit;
                SELECT count(*) FROM manual_collection_messages WHERE job_id=$job;
                """;
            snapshot.Parameters.AddWithValue("$job", run.Job.Id.ToString("D"));
            snapshot.Parameters.AddWithValue("$chat", run.Job.ChatId);
            // DateRange bounds the list to From up to, but not including, To. RecentDays uses the
            // run's cutoff as its lower bound. Every other mode has no lower bound.
            snapshot.Parameters.AddWithValue("$cutoff", scope.Mode switch
            {
                HistoryScopeMode.DateRange => SqliteHelpers.ToDb(scope.From),
                HistoryScopeMode.RecentDays => SqliteHelpers.ToDb(run.CutoffAt) ?? DBNull.Value,
                _ => DBNull.Value
            });
            snapshot.Parameters.AddWithValue("$end", scope.Mode == HistoryScopeMode.DateRange
                ? SqliteHelpers.ToDb(scope.To)
                : DBNull.Value);
            // SQLite treats a negative LIMIT as no limit, so only RecentMessages caps the list.
            // With a scope value of 200, only the 200 newest matching messages are copied.
            snapshot.Parameters.AddWithValue("$limit", scope.Mode == HistoryScopeMode.RecentMessages ? scope.Value!.Value : -1);
            var count = Convert.ToInt64(
                await snapshot.ExecuteScalarAsync(cancellationToken),
                System.Globalization.CultureInfo.InvariantCulture);
            // Marks the scan finished inside the same transaction. Processed and expected both
            // become the snapshot size, and the cursor is cleared because nothing is left to page
            // through.
            await using (var complete = connection.CreateCommand())
            {
                complete.Transaction = (SqliteTransaction)transaction;
                complete.CommandText = """
                    UPDATE manual_collection_jobs SET scan_complete=1,processed_count=$count,expected_count=$count,
                      cursor_message_id=NULL WHERE id=$job
                    """;
                complete.Parameters.AddWithValue("$job", run.Job.Id.ToString("D"));
                complete.Parameters.AddWithValue("$count", count);
                await complete.ExecuteNonQueryAsync(cancellationToken);
                // Mirrors the row update on the returned record, so the caller sees the same state
                // the database now holds.
                run = run with
                {
                    ScanComplete = true,
                    CursorMessageId = null,
                    Job = run.Job with { ProcessedCount = count, ExpectedCount = count }
                };
            }
        }
        await transaction.CommitAsync(cancellationToken);
        return run;
    }

    /// <summary>
    /// Adds message checkpoints to a job's list and returns how many rows the list holds
    /// afterwards, not how many this call added. For example, with 100 rows stored and 20 passed,
    /// if 5 of the 20 are skipped by INSERT OR IGNORE, the result is 115.
    /// </summary>
    public async Task<long> AppendManualCollectionSnapshotAsync(
        Guid jobId,
        IReadOnlyCollection<ManualCollectionMessageCheckpoint> messages,
        CancellationToken cancellationToken)
    {
        // An empty batch returns 0 without opening a connection, even if the job already has
        // stored rows.
        if (messages.Count == 0) return 0;
        await using var connection = CreateConnection();
        await SqliteHelpers.ConfigureAsync(connection, cancellationToken);
        await using var transaction = await connection.BeginTransactionAsync(cancellationToken);
        try
        {
            long inserted;
            await using (var command = connection.CreateCommand())
            {
                command.Transaction = (SqliteTransaction)transaction;
                // OR IGNORE skips a row that would break a table constraint instead of failing the
                // whole batch.
                command.CommandText = """
                    INSERT OR IGNORE INTO manual_collection_messages(job_id,message_id,sent_at,has_media)
                    VALUES($job,$message,$time,$media)
                    """;
                command.Parameters.AddWithValue("$job", jobId.ToString("D"));
                // Typed parameters are created once and only their values change per message, so
                // one command serves the whole batch.
                var message = command.Parameters.Add("$message", SqliteType.Integer);
                var time = command.Parameters.Add("$time", SqliteType.Text);
                var media = command.Parameters.Add("$media", SqliteType.Integer);
                foreach (var item in messages)
                {
                    message.Value = item.MessageId;
                    time.Value = SqliteHelpers.ToDb(item.SentAt);
                    media.Value = item.HasMedia ? 1 : 0;
                    await command.ExecuteNonQueryAsync(cancellationToken);
                }
                await using var count = connection.CreateCommand();
                count.Transaction = (SqliteTransaction)transaction;
                // The count runs inside the same transaction, so it includes the rows this batch
                // just inserted.
                count.CommandText = "SELECT count(*) FROM manual_collection_messages WHERE job_id=$job";
                count.Parameters.AddWithValue("$job", jobId.ToString("D"));
                inserted = Convert.ToInt64(
                    await count.ExecuteScalarAsync(cancellationToken),
                    System.Globalization.CultureInfo.InvariantCulture);
            }
            await transaction.CommitAsync(cancellationToken);
            return inserted;
        }
        catch
        {
            // Rolls back with CancellationToken.None so the rollback still runs when cancellation
            // caused the failure. This method never changes the job row's counts, whether it
            // succeeds or fails.
            await transaction.RollbackAsync(CancellationToken.None);
            throw;
        }
    }
}
