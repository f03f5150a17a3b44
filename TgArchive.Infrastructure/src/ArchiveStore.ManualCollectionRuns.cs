/*
 * Reads and writes the SQLite tables behind manual collection runs and per-chat history sync
 * checkpoints. Each public method opens its own connection, configures it through SqliteHelpers,
 * runs one statement or one short transaction, and maps the rows into Core records. Jobs are keyed
 * by a Guid stored as "D"-format text. The manual_collection_messages and manual_collection_media
 * tables link a job to message ids and media ids, and the status and candidate queries join those
 * links back to the messages and media tables. Sync checkpoints are written by upsert, so stored
 * message bounds can only widen and a completed history stays completed.
 */
using System.Data;
using System.Data.Common;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using TgArchive.Core;

namespace TgArchive.Infrastructure;

public sealed partial class ArchiveStore : IArchiveStore
{
    /// <summary>
    /// Counts the media linked to one chat's history run and splits them into downloaded,
    /// ended-without-download and still-in-progress buckets by local_state. The inner JOIN drops
    /// history_run_media rows that have no media row, so those rows count nowhere. A media row
    /// whose state is in none of the three lists counts only in the total.
    /// </summary>
    public async Task<HistoryRunMediaStatus> GetHistoryRunMediaStatusAsync(
        long chatId, CancellationToken cancellationToken = default)
    {
        await using var c = CreateConnection();
        await SqliteHelpers.ConfigureAsync(c, cancellationToken);
        await using var cmd = c.CreateCommand();
        // Over zero matching rows, count(*) yields 0 but sum() yields NULL. That is why columns 1
        // to 3 are null-checked below and column 0 is not.
        cmd.CommandText = """
SELECT count(*),
  sum(CASE WHEN m.local_state=$downloaded THEN 1 ELSE 0 END),
  sum(CASE WHEN m.local_state IN ($failed,$cancelled,$evicted,$deleted,$expired,$unavailable,$superseded) THEN 1 ELSE 0 END),
  sum(CASE WHEN m.local_state IN ($pending,$downloading,$paused) THEN 1 ELSE 0 END)
FROM history_run_media r JOIN media m ON m.id=r.media_id WHERE r.chat_id=$chat
""";
        cmd.Parameters.AddWithValue("$chat", chatId);
        cmd.Parameters.AddWithValue("$downloaded", (int)LocalMediaState.Downloaded);
        cmd.Parameters.AddWithValue("$failed", (int)LocalMediaState.Failed);
        cmd.Parameters.AddWithValue("$cancelled", (int)LocalMediaState.Cancelled);
        cmd.Parameters.AddWithValue("$evicted", (int)LocalMediaState.EvictedByQuota);
        cmd.Parameters.AddWithValue("$deleted", (int)LocalMediaState.DeletedByUser);
        cmd.Parameters.AddWithValue("$expired", (int)LocalMediaState.Expired);
        cmd.Parameters.AddWithValue("$unavailable", (int)LocalMediaState.Unavailable);
        cmd.Parameters.AddWithValue("$superseded", (int)LocalMediaState.Superseded);
        cmd.Parameters.AddWithValue("$pending", (int)LocalMediaState.Pending);
        cmd.Parameters.AddWithValue("$downloading", (int)LocalMediaState.Downloading);
        cmd.Parameters.AddWithValue("$paused", (int)LocalMediaState.Paused);
        await using var reader = await cmd.ExecuteReaderAsync(cancellationToken);
        // An aggregate query with no GROUP BY returns exactly one row, so this branch only guards
        // against an empty reader.
        if (!await reader.ReadAsync(cancellationToken))
        {
            return new HistoryRunMediaStatus(0, 0, 0, 0);
        }

        return new HistoryRunMediaStatus(
            reader.GetInt64(0),
            reader.IsDBNull(1) ? 0 : reader.GetInt64(1),
            reader.IsDBNull(2) ? 0 : reader.GetInt64(2),
            reader.IsDBNull(3) ? 0 : reader.GetInt64(3));
    }

    /// <summary>
    /// Saves without a snapshot of archived messages by passing snapshotArchivedMessages false to
    /// the shared save routine.
    /// </summary>
    public Task SaveManualCollectionRunAsync(
        ManualCollectionRunCheckpoint run,
        CancellationToken cancellationToken = default) =>
        SaveManualCollectionRunCoreAsync(run, snapshotArchivedMessages: false, cancellationToken);

    public Task<ManualCollectionRunCheckpoint> SaveArchivedMediaCollectionRunAsync(
        ManualCollectionRunCheckpoint run, CancellationToken cancellationToken = default)
    {
        // Only Media jobs may take the snapshot path. Any other kind throws ArgumentException
        // before anything is written.
        if (run.Job.Kind != ManualCollectionKind.Media)
        {
            throw new ArgumentException("只有已归档媒体下载任务可以建立本地范围快照。", nameof(run));
        }

        return SaveManualCollectionRunCoreAsync(run, snapshotArchivedMessages: true, cancellationToken);
    }

    /// <summary>
    /// Lists every manual collection job, most recently updated first, with chat id and then kind
    /// breaking ties. tracked_count is a correlated subquery that counts the job's rows in
    /// manual_collection_messages.
    /// </summary>
    public async Task<IReadOnlyList<ManualCollectionRunCheckpoint>> GetManualCollectionRunsAsync(
        CancellationToken cancellationToken = default)
    {
        var result = new List<ManualCollectionRunCheckpoint>();
        await using var c = CreateConnection();
        await SqliteHelpers.ConfigureAsync(c, cancellationToken);
        await using var cmd = c.CreateCommand();
        cmd.CommandText = """
SELECT j.*,
  (SELECT count(*) FROM manual_collection_messages mm WHERE mm.job_id=j.id) AS tracked_count
FROM manual_collection_jobs j
ORDER BY j.updated_at DESC,j.chat_id,j.kind
""";
        await using var reader = await cmd.ExecuteReaderAsync(cancellationToken);
        while (await reader.ReadAsync(cancellationToken))
        {
            var id = Guid.Parse(reader.GetString(reader.GetOrdinal("id")));
            var kind = (ManualCollectionKind)reader.GetInt32(reader.GetOrdinal("kind"));
            var scopeOrdinal = reader.GetOrdinal("scope_value");
            var scopeMode = reader.GetInt32(reader.GetOrdinal("scope_mode"));
            // Fallback scope rebuilt from the scope_mode and scope_value columns alone. The last
            // two arguments are null, so no further scope detail comes from these columns.
            var scope = new HistoryScope(
                (HistoryScopeMode)scopeMode,
                reader.IsDBNull(scopeOrdinal) ? null : reader.GetInt32(scopeOrdinal),
                null,
                null);
            ManualTextCollectionRequest? textRequest = null;
            ManualMediaCollectionRequest? mediaRequest = null;
            // One column holds the stored request for both kinds. Text jobs decode it as
            // ManualTextCollectionRequest, and every other kind decodes it as
            // ManualMediaCollectionRequest.
            var requestJson = SqliteHelpers.NullableString(reader, "media_request_json");
            if (!string.IsNullOrWhiteSpace(requestJson))
            {
                try
                {
                    if (kind == ManualCollectionKind.Text)
                    {
                        textRequest = JsonSerializer.Deserialize<ManualTextCollectionRequest>(requestJson)?.Validate();
                    }
                    else
                    {
                        mediaRequest = JsonSerializer.Deserialize<ManualMediaCollectionRequest>(requestJson)?.Validate();
                    }
                }
                catch (Exception ex) when (ex is JsonException or ArgumentException)
                {
                }
            }
            // Scope priority is the text request's scope, then the media request's scope, then the
            // columns. Whichever is chosen is validated again here.
            scope = (textRequest?.Scope ?? mediaRequest?.Scope ?? scope).Validate();
            var expectedOrdinal = reader.GetOrdinal("expected_count");
            var completedOrdinal = reader.GetOrdinal("completed_at");
            var cursorOrdinal = reader.GetOrdinal("cursor_message_id");
            var cutoffOrdinal = reader.GetOrdinal("cutoff_at");
            var trackedCount = reader.GetInt64(reader.GetOrdinal("tracked_count"));
            var resumeState = (ManualCollectionJobState)reader.GetInt32(reader.GetOrdinal("resume_state"));
            // The expected count is kept only for Media jobs or RecentMessages scopes. For
            // example, a Text job with a RecentDays scope gets null even when the column is set.
            // The processed count is the larger of the stored counter and the tracked rows: a
            // stored 40 with 55 tracked rows reports 55.
            var job = new ManualCollectionJob(
                id,
                AccountId,
                reader.GetInt64(reader.GetOrdinal("chat_id")),
                kind,
                (ManualCollectionJobState)reader.GetInt32(reader.GetOrdinal("state")),
                scope,
                (kind == ManualCollectionKind.Media || scope.Mode == HistoryScopeMode.RecentMessages)
                    && !reader.IsDBNull(expectedOrdinal)
                    ? reader.GetInt64(expectedOrdinal)
                    : null,
                Math.Max(reader.GetInt64(reader.GetOrdinal("processed_count")), trackedCount),
                reader.GetInt64(reader.GetOrdinal("selected_media_count")),
                reader.GetInt64(reader.GetOrdinal("ready_media_count")),
                reader.GetInt64(reader.GetOrdinal("failed_media_count")),
                SqliteHelpers.FromDbDate(reader, "created_at"),
                SqliteHelpers.FromDbDate(reader, "updated_at"),
                reader.IsDBNull(completedOrdinal) ? null : SqliteHelpers.FromDbDate(reader, "completed_at"),
                SqliteHelpers.NullableString(reader, "error")) { ResumeState = resumeState };
            // scan_complete is stored as an integer, and any nonzero value reads as true.
            result.Add(new ManualCollectionRunCheckpoint(
                job,
                resumeState,
                mediaRequest,
                reader.IsDBNull(cursorOrdinal) ? null : reader.GetInt64(cursorOrdinal),
                reader.IsDBNull(cutoffOrdinal) ? null : SqliteHelpers.FromDbDate(reader, "cutoff_at"),
                reader.GetInt32(reader.GetOrdinal("scan_complete")) != 0) { TextRequest = textRequest });
        }

        return result;
    }

    /// <summary>
    /// Returns which of the given message ids already have a tracking row for this job. Zero ids
    /// are dropped and duplicates are removed first. If nothing remains, it returns an empty set
    /// without opening a connection.
    /// </summary>
    public async Task<IReadOnlySet<long>> GetTrackedManualCollectionMessageIdsAsync(
        Guid jobId, IReadOnlyCollection<long> messageIds, CancellationToken cancellationToken = default)
    {
        var ids = messageIds.Where(id => id != 0).Distinct().ToArray();
        if (ids.Length == 0)
        {
            return new HashSet<long>();
        }
        await using var c = CreateConnection();
        await SqliteHelpers.ConfigureAsync(c, cancellationToken);
        await using var cmd = c.CreateCommand();
        // Each id gets its own named parameter ($message0, $message1, …). Only these names are
        // interpolated into the SQL text; the id values are always bound as parameters.
        var parameters = new string[ids.Length];
        for (var i = 0; i < ids.Length; i++)
        {
            parameters[i] = $"$message{i}";
            cmd.Parameters.AddWithValue(parameters[i], ids[i]);
        }
        cmd.CommandText = $"""
SELECT message_id FROM manual_collection_messages
WHERE job_id=$job AND message_id IN ({string.Join(',', parameters)})
""";
        cmd.Parameters.AddWithValue("$job", jobId.ToString("D"));
        var result = new HashSet<long>();
        await using var reader = await cmd.ExecuteReaderAsync(cancellationToken);
        while (await reader.ReadAsync(cancellationToken))
        {
            result.Add(reader.GetInt64(0));
        }
        return result;
    }

    /// <summary>
    /// Loads the archived messages that the job tracked with has_media=1. The join goes through the
    /// job's chat id because messages are matched on chat_id and id together. Tracked ids with no
    /// messages row are dropped by the inner join. Rows come newest sent first, with the higher id
    /// first on equal times.
    /// </summary>
    public async Task<IReadOnlyList<ManualCollectionMediaCandidate>> GetManualCollectionMediaCandidatesAsync(
        Guid jobId,
        CancellationToken cancellationToken = default)
    {
        var result = new List<ManualCollectionMediaCandidate>();
        await using var c = CreateConnection();
        await SqliteHelpers.ConfigureAsync(c, cancellationToken);
        await using var cmd = c.CreateCommand();
        cmd.CommandText = """
SELECT m.*
FROM manual_collection_messages mm
JOIN manual_collection_jobs j ON j.id=mm.job_id
JOIN messages m ON m.chat_id=j.chat_id AND m.id=mm.message_id
WHERE mm.job_id=$job AND mm.has_media=1
ORDER BY m.sent_at DESC,m.id DESC
""";
        cmd.Parameters.AddWithValue("$job", jobId.ToString("D"));
        await using var reader = await cmd.ExecuteReaderAsync(cancellationToken);
        while (await reader.ReadAsync(cancellationToken))
        {
            result.Add(new ManualCollectionMediaCandidate(
                reader.GetInt64(reader.GetOrdinal("id")),
                SqliteHelpers.FromDbDate(reader, "sent_at"),
                ReadInteraction(reader)));
        }

        return result;
    }

    /// <summary>
    /// Links media ids to a job inside one transaction. Blank ids are skipped and duplicates are
    /// removed by ordinal comparison. INSERT OR IGNORE skips a row that conflicts with an existing
    /// one instead of raising. An empty collection returns before a connection is opened. A
    /// collection holding only blank ids still opens and commits an empty transaction.
    /// </summary>
    public async Task TrackManualCollectionMediaAsync(
        Guid jobId, IReadOnlyCollection<string> mediaIds, CancellationToken cancellationToken = default)
    {
        if (mediaIds.Count == 0)
        {
            return;
        }
        await using var c = CreateConnection();
        await SqliteHelpers.ConfigureAsync(c, cancellationToken);
        await using var tx = await c.BeginTransactionAsync(cancellationToken);
        foreach (var id in mediaIds.Where(id => !string.IsNullOrWhiteSpace(id)).Distinct(StringComparer.Ordinal))
        {
            await using var cmd = c.CreateCommand();
            // BeginTransactionAsync returns a DbTransaction, but the command's Transaction
            // property is typed SqliteTransaction, so the cast is needed.
            cmd.Transaction = (SqliteTransaction)tx;
            cmd.CommandText = "INSERT OR IGNORE INTO manual_collection_media(job_id,media_id) VALUES($job,$media)";
            cmd.Parameters.AddWithValue("$job", jobId.ToString("D"));
            cmd.Parameters.AddWithValue("$media", id);
            await cmd.ExecuteNonQueryAsync(cancellationToken);
        }
        await tx.CommitAsync(cancellationToken);
    }

    /// <summary>
    /// Unlike the chat-level status, this uses a LEFT JOIN, so media ids with no media row still
    /// count in the total. They count as neither downloaded nor pending, which puts them in the
    /// third bucket. That bucket is whatever is left over: with total 10, downloaded 6 and pending
    /// 3, the third value is 1. Math.Max keeps it at zero or above.
    /// </summary>
    public async Task<HistoryRunMediaStatus> GetManualCollectionMediaStatusAsync(
        Guid jobId, CancellationToken cancellationToken = default)
    {
        await using var c = CreateConnection();
        await SqliteHelpers.ConfigureAsync(c, cancellationToken);
        await using var cmd = c.CreateCommand();
        cmd.CommandText = """
SELECT count(*),
  sum(CASE WHEN m.local_state=$downloaded THEN 1 ELSE 0 END),
  sum(CASE WHEN m.local_state IN ($pending,$downloading,$paused) THEN 1 ELSE 0 END)
FROM manual_collection_media r LEFT JOIN media m ON m.id=r.media_id
WHERE r.job_id=$job
""";
        cmd.Parameters.AddWithValue("$job", jobId.ToString("D"));
        cmd.Parameters.AddWithValue("$downloaded", (int)LocalMediaState.Downloaded);
        cmd.Parameters.AddWithValue("$pending", (int)LocalMediaState.Pending);
        cmd.Parameters.AddWithValue("$downloading", (int)LocalMediaState.Downloading);
        cmd.Parameters.AddWithValue("$paused", (int)LocalMediaState.Paused);
        await using var reader = await cmd.ExecuteReaderAsync(cancellationToken);
        // The aggregate always yields one row, so this early return is only a guard.
        if (!await reader.ReadAsync(cancellationToken)) return new HistoryRunMediaStatus(0, 0, 0, 0);
        var total = reader.GetInt64(0);
        var downloaded = reader.IsDBNull(1) ? 0 : reader.GetInt64(1);
        var pending = reader.IsDBNull(2) ? 0 : reader.GetInt64(2);
        return new HistoryRunMediaStatus(total, downloaded,
            Math.Max(0, total - downloaded - pending), pending);
    }

    /// <summary>
    /// Reads the scope from history_scope_json. A null, empty or whitespace value means
    /// HistoryScope.All, and anything else is deserialized and validated.
    /// </summary>
    private static HistoryScope ReadHistoryScope(SqliteDataReader reader)
    {
        var json = SqliteHelpers.NullableString(reader, "history_scope_json");
        return string.IsNullOrWhiteSpace(json)
            ? HistoryScope.All
            : JsonSerializer.Deserialize<HistoryScope>(json)!.Validate();
    }

    /// <summary>
    /// Null when media_run_cutoff_at is NULL; otherwise the stored date converted by SqliteHelpers.
    /// </summary>
    private static DateTimeOffset? ReadMediaCutoffAt(SqliteDataReader reader) =>
        SqliteHelpers.FromNullableDbDate(reader, "media_run_cutoff_at");

    /// <summary>
    /// With no stored policy JSON, the policy is derived from the row's history scope. The reader
    /// must therefore also expose history_scope_json in that case.
    /// </summary>
    private static MediaCollectionPolicy ReadMediaCollectionPolicy(SqliteDataReader reader)
    {
        var json = SqliteHelpers.NullableString(reader, "media_policy_json");
        return string.IsNullOrWhiteSpace(json)
            ? MediaCollectionPolicy.ForScope(ReadHistoryScope(reader))
            : JsonSerializer.Deserialize<MediaCollectionPolicy>(json)!.Validate();
    }

    /// <summary>
    /// Returns the earliest sent time a scope covers, or null when the scope has no time bound.
    /// DateRange passes From through unchanged.
    /// </summary>
    internal static DateTimeOffset? CalculateHistoryCutoff(HistoryScope scope)
    {
        if (scope.Mode == HistoryScopeMode.DateRange) return scope.From;
        if (scope.Mode != HistoryScopeMode.RecentDays) return null;
        // Works from the local calendar date. RecentDays counts today as the first day, so Value 3
        // starts at local midnight two days before today. Value must be non-null for this mode, or
        // .Value throws.
        var now = TimeZoneInfo.ConvertTime(DateTimeOffset.UtcNow, TimeZoneInfo.Local);
        var start = now.Date
            .AddDays(-(scope.Value!.Value - 1));
        // Local midnight is converted to UTC and returned with a zero offset. In a UTC+8 zone, for
        // example, local midnight becomes 16:00 UTC on the previous day.
        return new DateTimeOffset(
            TimeZoneInfo.ConvertTimeToUtc(
                DateTime.SpecifyKind(start, DateTimeKind.Unspecified),
                TimeZoneInfo.Local),
            TimeSpan.Zero);
    }

    /// <summary>
    /// Upserts the checkpoint for one chat. On conflict the oldest id takes the minimum and the
    /// newest id takes the maximum, so the covered range only widens. A null incoming bound keeps
    /// the stored value. history_complete uses max, so it never goes from 1 back to 0.
    /// expected_message_count keeps the larger of the two values and ignores a null incoming value.
    /// </summary>
    public async Task SaveSyncCheckpointAsync(
        long chatId,
        long? oldestMessageId,
        long? newestMessageId,
        bool historyComplete,
        long? expectedMessageCount = null,
        CancellationToken cancellationToken = default)
    {
        await using var c = CreateConnection();
        await SqliteHelpers.ConfigureAsync(c, cancellationToken);
        await using var cmd = c.CreateCommand();
        cmd.CommandText = """
INSERT INTO sync_checkpoints(chat_id,oldest_message_id,newest_message_id,history_complete,expected_message_count,sync_state,last_error,updated_at)
VALUES($chat,$oldest,$newest,$complete,$expected,$state,NULL,$updated)
ON CONFLICT(chat_id) DO UPDATE SET oldest_message_id=CASE
    WHEN excluded.oldest_message_id IS NULL THEN sync_checkpoints.oldest_message_id
    WHEN sync_checkpoints.oldest_message_id IS NULL THEN excluded.oldest_message_id
    ELSE min(sync_checkpoints.oldest_message_id,excluded.oldest_message_id) END,
  newest_message_id=CASE
    WHEN excluded.newest_message_id IS NULL THEN sync_checkpoints.newest_message_id
    WHEN sync_checkpoints.newest_message_id IS NULL THEN excluded.newest_message_id
    ELSE max(sync_checkpoints.newest_message_id,excluded.newest_message_id) END,
  history_complete=max(sync_checkpoints.history_complete,excluded.history_complete),
  expected_message_count=CASE
    WHEN excluded.expected_message_count IS NULL THEN sync_checkpoints.expected_message_count
    WHEN sync_checkpoints.expected_message_count IS NULL THEN excluded.expected_message_count
    ELSE max(sync_checkpoints.expected_message_count,excluded.expected_message_count) END,
  sync_state=CASE WHEN excluded.history_complete=1 THEN $completed ELSE sync_checkpoints.sync_state END,
  last_error=CASE WHEN excluded.history_complete=1 THEN NULL ELSE sync_checkpoints.last_error END,
  updated_at=excluded.updated_at
""";
        cmd.Parameters.AddWithValue("$chat",chatId);
        cmd.Parameters.AddWithValue("$oldest",oldestMessageId is null ? DBNull.Value : oldestMessageId);
        cmd.Parameters.AddWithValue("$newest",newestMessageId is null ? DBNull.Value : newestMessageId);
        cmd.Parameters.AddWithValue("$complete",historyComplete ? 1 : 0);
        cmd.Parameters.AddWithValue("$expected",expectedMessageCount is null ? DBNull.Value : expectedMessageCount);
        // $state is used only when the row is first inserted. On conflict the stored sync_state is
        // kept unless this call reports completion, which sets $completed (Completed) and clears
        // last_error.
        cmd.Parameters.AddWithValue("$state",historyComplete ? (int)HistorySyncState.Completed : (int)HistorySyncState.Syncing);
        cmd.Parameters.AddWithValue("$completed",(int)HistorySyncState.Completed);
        // updated_at is always overwritten with the current UTC time, even when no other column
        // changes.
        cmd.Parameters.AddWithValue("$updated",SqliteHelpers.ToDb(DateTimeOffset.UtcNow));
        await cmd.ExecuteNonQueryAsync(cancellationToken);
    }
}
