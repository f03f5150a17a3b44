/*
 * Maintains a per-account full-text search index: a SQLite catalog plus segment files that each
 * hold a documents table and a trigram FTS5 table, fed from the archive's search_outbox and a
 * one-time backfill over its messages. RunBatchAsync serialises writers per account, reads
 * progress from the catalog, gathers outbox and backfill work, and re-reads each message's current
 * row. It then writes documents into segments, each in its own open transaction. Segments are
 * committed before the catalog advances its watermark, and outbox rows are deleted only after
 * that. GetSegmentsAsync and GetAccountStatusAsync read the catalog through SearchReadConnection,
 * and SearchTextCodec holds the rowid, segment-id, normalisation and match rules that index and
 * query share.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using TgArchive.Core;

namespace TgArchive.Infrastructure;

/// <summary>
/// As built by GetSegmentsAsync, State is always "ready" and Error null, and MinSentAt and
/// MaxSentAt are recovered from the segment's smallest and largest rowid.
/// </summary>
public sealed record SearchIndexSegment(
    Guid AccountId,
    string SegmentId,
    string Path,
    string Generation,
    long PublishedWatermark,
    long Count,
    string State,
    string? Error,
    string Month,
    DateTimeOffset? MinSentAt,
    DateTimeOffset? MaxSentAt);

/// <summary>
/// Paused is true only for the "paused_error" state, BackfillMaximum reads 0 while the backfill
/// bound is still unset, and PendingEvents counts outbox rows beyond the catalog's last_sequence.
/// </summary>
public sealed record SearchIndexAccountStatus(
    Guid AccountId,
    string Generation,
    string State,
    string? Error,
    bool Paused,
    bool BackfillComplete,
    long BackfillAfter,
    long BackfillMaximum,
    long PublishedWatermark,
    long DocumentCount,
    int SegmentCount,
    long PendingEvents);

/// <summary>
/// Processed counts every work item handled, including ones that only removed a document; Published
/// counts documents written; HasMore asks the caller to run another batch.
/// </summary>
public sealed record SearchIndexBatchResult(int Processed, int Published, bool HasMore, string State, string? Error = null);

/// <summary>
/// BatchSize caps outbox events and backfill rows together; the free-space floor of 1,073,741,824
/// bytes is 1 GiB and is added to each batch's own estimate.
/// </summary>
public sealed record SearchIndexOptions(
    int BatchSize = 100,
    int MaximumBatchMilliseconds = 400,
    long MinimumFreeDiskBytes = 1_073_741_824);

/// <summary>
/// Builds and reads the per-account search index under accounts/&lt;id&gt;/search: catalog.sqlite holds
/// progress, the published watermark and the segment list; each segment file holds documents and
/// the trigram FTS table for one month of send times. Input is the account's search_outbox, plus a
/// one-time backfill over messages that existed when the catalog was created. Every step re-reads
/// the message's current row, so replaying an event or a backfill row is harmless.
/// </summary>
public sealed class SearchIndexStore(IAppPaths paths, ArchiveStoreFactory stores, StoragePool? storagePool = null,
    SearchIndexOptions? options = null, ILogger<SearchIndexStore>? logger = null)
{
    private readonly SearchIndexOptions _options = options ?? new SearchIndexOptions();
    /// <summary>
    /// One single-slot semaphore per account, created on first use and kept for the life of this
    /// instance, so batches for one account never overlap here.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, SemaphoreSlim> _writers = new();

    private string SearchRoot(Guid account) => Path.Combine(paths.AccountRoot(account), "search");
    private string CatalogPath(Guid account) => Path.Combine(SearchRoot(account), "catalog.sqlite");

    /// <summary>
    /// Returns an empty list when no catalog exists and never creates one; the CROSS JOIN attaches
    /// the single index_state row's watermark to every segment.
    /// </summary>
    public async Task<IReadOnlyList<SearchIndexSegment>> GetSegmentsAsync(Guid accountId, CancellationToken cancellationToken = default)
    {
        if (!File.Exists(CatalogPath(accountId))) return [];
        using var reader = new SearchReadConnection(CatalogPath(accountId), cancellationToken);
        using var command = reader.Connection.CreateCommand();
        command.CommandText = "SELECT s.segment_id,s.file_name,s.generation,st.published_watermark,s.document_count,s.month,s.min_rowid,s.max_rowid FROM segments s CROSS JOIN index_state st ORDER BY s.segment_id";
        var result = new List<SearchIndexSegment>();
        await using var rows = await command.ExecuteReaderAsync(cancellationToken);
        // Shifting a rowid right by 20 bits drops the source-row bits and leaves Unix seconds:
        // 1,700,000,000 × 1,048,576 + 5 becomes 1,700,000,000 again.
        while (await rows.ReadAsync(cancellationToken))
            result.Add(new SearchIndexSegment(accountId, rows.GetString(0), Path.Combine(SearchRoot(accountId), rows.GetString(1)), rows.GetString(2),
                rows.GetInt64(3), rows.GetInt64(4), "ready", null, rows.GetString(5),
                rows.IsDBNull(6) ? null : DateTimeOffset.FromUnixTimeSeconds(rows.GetInt64(6) >> 20),
                rows.IsDBNull(7) ? null : DateTimeOffset.FromUnixTimeSeconds(rows.GetInt64(7) >> 20)));
        return result;
    }

    public async Task<SearchIndexAccountStatus> GetAccountStatusAsync(Guid accountId, CancellationToken cancellationToken = default)
    {
        // Before any batch has run there is no catalog, so the answer depends only on whether the
        // archive file exists.
        var archive = paths.AccountDatabasePath(accountId);
        // No catalog yet: an account with an archive waits for its first batch; one without has
        // nothing to index.
        if (!File.Exists(CatalogPath(accountId)))
            return new SearchIndexAccountStatus(accountId, "", File.Exists(archive) ? "building" : "ready", null, false, false, 0, 0, 0, 0, 0, 0);
        string generation, state; string? error; long lastSequence, watermark, after, documents; long? maximum; int segments;
        using (var reader = new SearchReadConnection(CatalogPath(accountId), cancellationToken))
        using (var command = reader.Connection.CreateCommand())
        {
            // The subqueries give document totals and segment counts in the same read; ifnull
            // turns an empty segments table into 0 documents.
            command.CommandText = "SELECT generation,state,error,last_sequence,published_watermark,backfill_after,backfill_maximum,(SELECT ifnull(sum(document_count),0) FROM segments),(SELECT count(*) FROM segments) FROM index_state";
            await using var rows = await command.ExecuteReaderAsync(cancellationToken);
            // Reads the single id=1 row that OpenCatalogAsync inserts when it creates the catalog.
            await rows.ReadAsync(cancellationToken);
            (generation, state, error, lastSequence, watermark, after) = (rows.GetString(0), rows.GetString(1), rows.IsDBNull(2) ? null : rows.GetString(2), rows.GetInt64(3), rows.GetInt64(4), rows.GetInt64(5));
            (maximum, documents, segments) = (rows.IsDBNull(6) ? null : rows.GetInt64(6), rows.GetInt64(7), rows.GetInt32(8));
        }
        long pending = 0;
        // Pending stays 0 when the archive file is missing; otherwise it counts outbox events the
        // index has not consumed yet.
        if (File.Exists(archive))
        {
            using var reader = new SearchReadConnection(archive, cancellationToken);
            using var command = reader.Connection.CreateCommand();
            command.CommandText = "SELECT count(*) FROM search_outbox WHERE sequence>$after";
            command.Parameters.AddWithValue("$after", lastSequence);
            pending = Convert.ToInt64(await command.ExecuteScalarAsync(cancellationToken), CultureInfo.InvariantCulture);
        }
        // Backfill is complete only once its bound is fixed and backfill_after has reached it,
        // e.g. after 500 with maximum 500.
        var complete = maximum is not null && after >= maximum;
        // A stored failure or capacity pause stands until a later batch succeeds; otherwise the
        // state follows the work still queued.
        if (state is not ("failed" or "paused_error")) state = complete && pending == 0 ? "ready" : "building";
        return new SearchIndexAccountStatus(accountId, generation, state, error, state == "paused_error", complete, after, maximum ?? 0, watermark, documents, segments, pending);
    }

    /// <summary>
    /// Runs one batch for the account: at most BatchSize outbox events, then backfill rows, cut
    /// short after MaximumBatchMilliseconds. Written documents become visible to readers when the
    /// catalog publishes the next watermark; processed outbox rows are then deleted.
    /// </summary>
    public async Task<SearchIndexBatchResult> RunBatchAsync(Guid accountId, CancellationToken cancellationToken = default)
    {
        // Without an archive there is nothing to index, and no catalog or semaphore is created.
        if (!File.Exists(paths.AccountDatabasePath(accountId))) return new SearchIndexBatchResult(0, 0, false, "ready");
        var gate = _writers.GetOrAdd(accountId, _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync(cancellationToken);
        // The filter excludes cancellation, so a cancelled batch rethrows and records no failed or
        // paused state.
        try { return await RunBatchCoreAsync(accountId, cancellationToken); }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or SqliteException or UnauthorizedAccessException or InvalidDataException
            && !cancellationToken.IsCancellationRequested)
        {
            // A capacity refusal pauses the index; anything else marks it failed. Both are retried
            // by the next batch.
            var state = ex is InvalidOperationException ? "paused_error" : "failed";
            logger?.LogWarning(ex, "账号 {AccountId} 的搜索索引批次未完成：{State}", accountId, state);
            // Only an existing catalog is updated, because opening one here would create a fresh
            // catalog for a batch that failed before its first open.
            if (File.Exists(CatalogPath(accountId)))
            {
                // Reopening runs the idempotent schema setup again; the stored state and message
                // are replaced on the next successful batch.
                await using var catalog = await OpenCatalogAsync(accountId, cancellationToken);
                await ExecuteAsync(catalog, null, "UPDATE index_state SET state=$state,error=$error,updated_at=$now", cancellationToken,
                    ("$state", state), ("$error", ex.Message), ("$now", SqliteHelpers.ToDb(DateTimeOffset.UtcNow)));
            }
            return new SearchIndexBatchResult(0, 0, false, state, ex.Message);
        }
        finally { gate.Release(); }
    }

    private async Task<SearchIndexBatchResult> RunBatchCoreAsync(Guid accountId, CancellationToken ct)
    {
        var watch = Stopwatch.StartNew();
        // The archive store is initialised before its tables are queried directly below.
        await stores.For(accountId).InitializeAsync(ct);
        // The catalog connection runs outside any transaction, so each of its updates below
        // commits on its own.
        await using var catalog = await OpenCatalogAsync(accountId, ct);
        long lastSequence, watermark, after; long? maximum;
        await using (var command = catalog.CreateCommand())
        {
            // Progress is four numbers: the last consumed outbox sequence, the last published
            // watermark, the backfill position and the backfill bound (null until fixed).
            command.CommandText = "SELECT last_sequence,published_watermark,backfill_after,backfill_maximum FROM index_state";
            await using var rows = await command.ExecuteReaderAsync(ct);
            await rows.ReadAsync(ct);
            (lastSequence, watermark, after, maximum) = (rows.GetInt64(0), rows.GetInt64(1), rows.GetInt64(2), rows.IsDBNull(3) ? null : rows.GetInt64(3));
        }
        await using var archive = new SqliteConnection(SqliteHelpers.CreateConnectionString(paths.AccountDatabasePath(accountId)));
        await archive.ConfigureAsync(ct);
        // Only the first batch for a catalog fixes the bound; later batches read it back from the
        // catalog and skip this block.
        if (maximum is null)
        {
            // The backfill bound and the outbox position are read in one snapshot: messages up to
            // the bound are backfilled, and every later change arrives through the outbox.
            await using var snapshot = archive.BeginTransaction(deferred: true);
            await using var command = archive.CreateCommand();
            command.Transaction = snapshot;
            // ifnull makes empty tables give 0: an empty archive fixes the bound at 0, so backfill
            // counts as complete straight away.
            command.CommandText = "SELECT (SELECT ifnull(max(row_id),0) FROM messages),(SELECT ifnull(max(sequence),0) FROM search_outbox)";
            await using (var rows = await command.ExecuteReaderAsync(ct))
            {
                await rows.ReadAsync(ct);
                (maximum, lastSequence) = (rows.GetInt64(0), rows.GetInt64(1));
            }
            await snapshot.CommitAsync(ct);
            // Stored before any work runs, so the outbox position read in the snapshot becomes the
            // consumption start.
            await ExecuteAsync(catalog, null, "UPDATE index_state SET backfill_maximum=$maximum,last_sequence=$sequence", ct, ("$maximum", maximum), ("$sequence", lastSequence));
        }

        // Work items in processing order: outbox events first, then backfill rows.
        var work = new List<(long Sequence, long SourceRowId, string? OldSentAt)>();
        await using (var command = archive.CreateCommand())
        {
            // Sent_at here is the send time recorded in the outbox row, kept as OldSentAt for the
            // removal step.
            command.CommandText = "SELECT sequence,source_row_id,sent_at FROM search_outbox WHERE sequence>$after ORDER BY sequence LIMIT $limit";
            command.Parameters.AddWithValue("$after", lastSequence);
            command.Parameters.AddWithValue("$limit", _options.BatchSize);
            await using var rows = await command.ExecuteReaderAsync(ct);
            while (await rows.ReadAsync(ct)) work.Add((rows.GetInt64(0), rows.GetInt64(1), rows.GetString(2)));
        }
        // A full outbox read leaves no room for backfill this batch and forces HasMore to true.
        var outboxFull = work.Count >= _options.BatchSize;
        if (!outboxFull && after < maximum)
            await using (var command = archive.CreateCommand())
            {
                // Only rows in (after, maximum] are backfilled; anything with a higher row id is
                // left to the outbox.
                command.CommandText = "SELECT row_id FROM messages WHERE row_id>$after AND row_id<=$maximum ORDER BY row_id LIMIT $limit";
                command.Parameters.AddWithValue("$after", after);
                command.Parameters.AddWithValue("$maximum", maximum);
                // Backfill gets the unused capacity: with BatchSize 100 and 30 events, up to 70
                // rows.
                command.Parameters.AddWithValue("$limit", _options.BatchSize - work.Count);
                await using var rows = await command.ExecuteReaderAsync(ct);
                while (await rows.ReadAsync(ct)) work.Add((0, rows.GetInt64(0), null));
            }
        // No work with after < maximum means no messages remain in the backfill range, so the
        // position jumps to the bound; the watermark is not advanced and no outbox rows are
        // deleted.
        if (work.Count == 0)
        {
            if (after < maximum) await ExecuteAsync(catalog, null, "UPDATE index_state SET backfill_after=$maximum", ct, ("$maximum", maximum));
            await ExecuteAsync(catalog, null, "UPDATE index_state SET state='ready',error=NULL", ct);
            return new SearchIndexBatchResult(0, 0, false, "ready");
        }

        // Current state of every message the work touches; expired messages get no document.
        var current = new Dictionary<long, (long ChatId, long MessageId, string SenderId, string Text, string FileNames, DateTimeOffset SentAt)>();
        await using (var command = archive.CreateCommand())
        {
            // Select is lazy, so each distinct id gets its $rN parameter only when string.Join
            // enumerates the names on the next line; Distinct covers a row that arrives as both an
            // event and a backfill item.
            var names = work.Select(x => x.SourceRowId).Distinct().Select((id, i) => { command.Parameters.AddWithValue("$r" + i, id); return "$r" + i; });
            // Deleted or expired messages find no row here, so their items only remove old
            // documents; file names of current non-auxiliary media with a name are joined with
            // newlines.
            command.CommandText = "SELECT m.row_id,m.chat_id,m.id,m.sender_id,ifnull(m.text,''),m.sent_at,(SELECT group_concat(x.file_name,char(10)) FROM media x WHERE x.chat_id=m.chat_id AND x.message_id=m.id AND x.is_current=1 AND x.is_auxiliary=0 AND length(x.file_name)>0) FROM messages m WHERE m.is_expired=0 AND m.row_id IN (" + string.Join(',', names) + ")";
            await using var rows = await command.ExecuteReaderAsync(ct);
            while (await rows.ReadAsync(ct))
                current[rows.GetInt64(0)] = (rows.GetInt64(1), rows.GetInt64(2), rows.GetString(3), rows.GetString(4), rows.IsDBNull(6) ? "" : rows.GetString(6),
                    DateTimeOffset.Parse(rows.GetString(5), CultureInfo.InvariantCulture));
        }

        // Roughly four bytes of index per byte of text plus row overhead.
        var estimate = current.Values.Sum(x => Encoding.UTF8.GetByteCount(x.Text + x.FileNames) * 4L + 512);
        // Example estimate: 100 bytes of text and names give 100 × 4 + 512 = 912 bytes; the
        // InvalidOperationException thrown here becomes "paused_error" in RunBatchAsync.
        if (new DriveInfo(SearchRoot(accountId)).AvailableFreeSpace < _options.MinimumFreeDiskBytes + estimate)
            throw new InvalidOperationException("磁盘剩余空间不足，搜索索引暂缓写入；已有档案仍可访问。");
        // When a storage pool is configured, the reservation is held until this method returns and
        // is released when disposed.
        using var lease = storagePool is null ? null : await storagePool.ReserveSearchIndexCapacityAsync(accountId, estimate, ct);

        // Each segment touched by this batch, keyed by segment id, with one connection and one
        // uncommitted transaction.
        var segments = new Dictionary<string, (SqliteConnection Connection, SqliteTransaction Transaction)>();
        try
        {
            int processed = 0, published = 0;
            // Positions start at the stored values and move only past items actually processed, so
            // a batch cut short resumes at the first unprocessed item.
            long processedSequence = lastSequence, processedAfter = after;
            foreach (var item in work)
            {
                // The time limit is checked only after the first item, so every batch makes
                // progress; skipped items keep HasMore true.
                if (processed > 0 && watch.ElapsedMilliseconds > _options.MaximumBatchMilliseconds) break;
                // The outbox carries the send time the message had when queued, so an edit that
                // moved the message removes the document from its old place.
                if (item.Sequence > 0)
                {
                    // Outbox items always carry a send time, read with GetString above, so the
                    // null-forgiving access holds for them.
                    var old = DateTimeOffset.Parse(item.OldSentAt!, CultureInfo.InvariantCulture);
                    // With create false a segment that was never registered yields null, since it
                    // cannot hold a document to remove.
                    var segment = await SegmentAsync(accountId, catalog, segments, SearchTextCodec.SegmentId(old, item.SourceRowId), old, create: false, ct);
                    if (segment is { } open) await RemoveDocumentAsync(open, item.SourceRowId, ct);
                }
                // Items absent from current were only removed above; backfill items skip removal
                // and go straight here.
                if (current.TryGetValue(item.SourceRowId, out var message))
                {
                    // With create true the segment is always returned, which the null-forgiving
                    // Value relies on.
                    var open = (await SegmentAsync(accountId, catalog, segments, SearchTextCodec.SegmentId(message.SentAt, item.SourceRowId), message.SentAt, create: true, ct))!.Value;
                    var rowId = SearchTextCodec.EncodeRowId(message.SentAt, item.SourceRowId);
                    // An unchanged position keeps its first publication, so open searches still
                    // see an edited message.
                    var first = await ScalarAsync(open.Connection, open.Transaction, "SELECT first_published FROM documents WHERE rowid=$rowid AND source_row_id=$source", ct, ("$rowid", rowId), ("$source", item.SourceRowId));
                    // The old document is removed only after its first_published value is read, so
                    // that value carries over to the rewrite.
                    await RemoveDocumentAsync(open, item.SourceRowId, ct);
                    // A new position gets watermark + 1, the watermark this batch will publish (7
                    // gives 8); body_hash covers the raw text while the FTS body is the normalised
                    // text plus file names.
                    await ExecuteAsync(open.Connection, open.Transaction,
                        "INSERT INTO documents(rowid,chat_id,message_id,source_row_id,first_published,body_hash,sender_id) VALUES($rowid,$chat,$message,$source,$first,$hash,$sender); INSERT INTO fts(rowid,body) VALUES($rowid,$body);", ct,
                        ("$rowid", rowId), ("$chat", message.ChatId), ("$message", message.MessageId), ("$source", item.SourceRowId), ("$first", first ?? watermark + 1),
                        ("$hash", SearchTextCodec.ComputeHash(message.Text)), ("$sender", message.SenderId),
                        ("$body", SearchTextCodec.Normalize(message.Text + "\n" + message.FileNames)));
                    published++;
                }
                processed++;
                // Each kind advances only its own position: outbox items move the sequence,
                // backfill items move the row id.
                if (item.Sequence > 0) processedSequence = item.Sequence; else processedAfter = item.SourceRowId;
            }
            // Segment statistics are read inside the still-open transaction and committed before
            // the catalog row is updated.
            foreach (var (id, open) in segments)
            {
                await using var command = open.Connection.CreateCommand();
                command.Transaction = open.Transaction;
                // Min and max are NULL for an emptied segment and are stored as NULL in the
                // catalog.
                command.CommandText = "SELECT count(*),min(rowid),max(rowid) FROM documents";
                long count; object min, max;
                await using (var rows = await command.ExecuteReaderAsync(ct))
                {
                    await rows.ReadAsync(ct);
                    (count, min, max) = (rows.GetInt64(0), rows.GetValue(1), rows.GetValue(2));
                }
                await open.Transaction.CommitAsync(ct);
                await ExecuteAsync(catalog, null, "UPDATE segments SET document_count=$count,min_rowid=$min,max_rowid=$max WHERE segment_id=$id", ct,
                    ("$count", count), ("$min", min), ("$max", max), ("$id", id));
            }
            // More work remains if the time limit cut the loop, the outbox filled the batch, or
            // backfill has not reached its bound.
            var hasMore = processed < work.Count || outboxFull || processedAfter < maximum;
            // Every batch with work advances the watermark by one, even when it published no
            // document.
            await ExecuteAsync(catalog, null, "UPDATE index_state SET published_watermark=$watermark,last_sequence=$sequence,backfill_after=$after,state=$state,error=NULL,updated_at=$now", ct,
                ("$watermark", watermark + 1), ("$sequence", processedSequence), ("$after", processedAfter), ("$state", hasMore ? "building" : "ready"), ("$now", SqliteHelpers.ToDb(DateTimeOffset.UtcNow)));
            // Outbox rows are deleted last, after the catalog records the new last_sequence, and
            // every row up to it is removed.
            await ExecuteAsync(archive, null, "DELETE FROM search_outbox WHERE sequence<=$sequence", ct, ("$sequence", processedSequence));
            return new SearchIndexBatchResult(processed, published, hasMore, hasMore ? "building" : "ready");
        }
        finally
        {
            // Transactions still uncommitted here, after an exception, roll back on dispose, so no
            // segment writes survive without a catalog update.
            foreach (var open in segments.Values) { await open.Transaction.DisposeAsync(); await open.Connection.DisposeAsync(); }
        }
    }

    private async Task<SqliteConnection> OpenCatalogAsync(Guid accountId, CancellationToken ct)
    {
        // Creates the search directory when missing; FullName gives the absolute path used to list
        // leftover files.
        var root = Directory.CreateDirectory(SearchRoot(accountId)).FullName;
        // Segment files left without a catalog cannot be trusted against a new watermark.
        if (!File.Exists(CatalogPath(accountId)))
            foreach (var stale in Directory.EnumerateFiles(root)) File.Delete(stale);
        // The caller owns the returned connection and disposes it.
        var connection = new SqliteConnection(SqliteHelpers.CreateConnectionString(CatalogPath(accountId)));
        await connection.ConfigureAsync(ct);
        // WAL lets read-only connections read the catalog while a batch writes it.
        await SqliteHelpers.EnableWalAsync(connection, ct);
        // CHECK(id=1) keeps index_state to one row, and INSERT OR IGNORE means a generation is
        // chosen only when the catalog is first created.
        await ExecuteAsync(connection, null, """
            CREATE TABLE IF NOT EXISTS index_state (
              id INTEGER PRIMARY KEY CHECK(id=1),
              generation TEXT NOT NULL,
              state TEXT NOT NULL,
              error TEXT NULL,
              last_sequence INTEGER NOT NULL DEFAULT 0,
              published_watermark INTEGER NOT NULL DEFAULT 0,
              backfill_after INTEGER NOT NULL DEFAULT 0,
              backfill_maximum INTEGER NULL,
              updated_at TEXT NOT NULL
            );
            CREATE TABLE IF NOT EXISTS segments (
              segment_id TEXT PRIMARY KEY,
              file_name TEXT NOT NULL,
              generation TEXT NOT NULL,
              month TEXT NOT NULL,
              document_count INTEGER NOT NULL DEFAULT 0,
              min_rowid INTEGER NULL,
              max_rowid INTEGER NULL
            );
            INSERT OR IGNORE INTO index_state(id,generation,state,updated_at) VALUES(1,$generation,'building',$now);
            """, ct, ("$generation", Guid.NewGuid().ToString("N")), ("$now", SqliteHelpers.ToDb(DateTimeOffset.UtcNow)));
        return connection;
    }

    /// <summary>
    /// Opens a segment for writing inside its own transaction; a new one is created and registered
    /// with a fresh generation only when <paramref name="create"/> is set.
    /// </summary>
    private async Task<(SqliteConnection Connection, SqliteTransaction Transaction)?> SegmentAsync(Guid accountId, SqliteConnection catalog,
        Dictionary<string, (SqliteConnection, SqliteTransaction)> open, string segmentId, DateTimeOffset sentAt, bool create, CancellationToken ct)
    {
        // Reuse keeps one connection and one transaction per segment within a batch.
        if (open.TryGetValue(segmentId, out var existing)) return existing;
        var known = await ScalarAsync(catalog, null, "SELECT 1 FROM segments WHERE segment_id=$id", ct, ("$id", segmentId)) is not null;
        if (!known && !create) return null;
        // The segment is registered in the catalog before its file is opened; the month comes from
        // the UTC send time.
        if (!known)
            await ExecuteAsync(catalog, null, "INSERT INTO segments(segment_id,file_name,generation,month) VALUES($id,$file,$generation,$month)", ct,
                ("$id", segmentId), ("$file", segmentId + ".sqlite"), ("$generation", Guid.NewGuid().ToString("N")), ("$month", sentAt.UtcDateTime.ToString("yyyy-MM", CultureInfo.InvariantCulture)));
        // The file name matches the file_name stored in the catalog, which GetSegmentsAsync
        // combines with the search root.
        var connection = new SqliteConnection(SqliteHelpers.CreateConnectionString(Path.Combine(SearchRoot(accountId), segmentId + ".sqlite")));
        await connection.ConfigureAsync(ct);
        await SqliteHelpers.EnableWalAsync(connection, ct);
        // Source_row_id is UNIQUE, so a segment holds at most one document per message, and FTS
        // rows share rowids with documents.
        await ExecuteAsync(connection, null, """
            CREATE TABLE IF NOT EXISTS documents (
              rowid INTEGER PRIMARY KEY,
              chat_id INTEGER NOT NULL,
              message_id INTEGER NOT NULL,
              source_row_id INTEGER NOT NULL UNIQUE,
              first_published INTEGER NOT NULL,
              body_hash INTEGER NOT NULL,
              sender_id TEXT NOT NULL
            );
            CREATE INDEX IF NOT EXISTS ix_documents_hash ON documents(body_hash);
            CREATE INDEX IF NOT EXISTS ix_documents_chat ON documents(chat_id);
            CREATE INDEX IF NOT EXISTS ix_documents_sender ON documents(sender_id);
            CREATE VIRTUAL TABLE IF NOT EXISTS fts USING fts5(body, tokenize='trigram');
            """, ct);
        // The transaction starts after the schema statements, so the schema is committed even if
        // the batch later rolls back.
        var entry = (connection, (SqliteTransaction)await connection.BeginTransactionAsync(ct));
        open[segmentId] = entry;
        return entry;
    }

    /// <summary>
    /// FTS rows are deleted first because they are found through the documents row that the second
    /// statement removes.
    /// </summary>
    private static Task RemoveDocumentAsync((SqliteConnection Connection, SqliteTransaction Transaction) segment, long sourceRowId, CancellationToken ct) =>
        ExecuteAsync(segment.Connection, segment.Transaction,
            "DELETE FROM fts WHERE rowid IN (SELECT rowid FROM documents WHERE source_row_id=$source); DELETE FROM documents WHERE source_row_id=$source;", ct, ("$source", sourceRowId));

    /// <summary>
    /// Only an integer result comes back as a value; no row, NULL or a non-integer result gives
    /// null, while "SELECT 1" gives 1.
    /// </summary>
    private static async Task<long?> ScalarAsync(SqliteConnection connection, SqliteTransaction? transaction, string sql, CancellationToken ct, params (string Name, object? Value)[] values)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = sql;
        // C# null becomes DBNull, so a nullable value is bound as SQL NULL.
        foreach (var (name, value) in values) command.Parameters.AddWithValue(name, value ?? DBNull.Value);
        return await command.ExecuteScalarAsync(ct) is long result ? result : null;
    }

    /// <summary>
    /// Command text may hold several statements; they run in order on the given transaction, or in
    /// autocommit when it is null.
    /// </summary>
    private static async Task ExecuteAsync(SqliteConnection connection, SqliteTransaction? transaction, string sql, CancellationToken ct, params (string Name, object? Value)[] values)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = sql;
        foreach (var (name, value) in values) command.Parameters.AddWithValue(name, value ?? DBNull.Value);
        await command.ExecuteNonQueryAsync(ct);
    }
}

/// <summary>
/// A read-only connection to a search segment or archive database. Cancelling the token interrupts
/// the running statement, which surfaces as SqliteException code 9.
/// </summary>
public sealed class SearchReadConnection : IDisposable
{
    private readonly CancellationTokenRegistration _registration;

    /// <summary>
    /// An already-cancelled token throws before any file is opened.
    /// </summary>
    public SearchReadConnection(string path, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Pooling is off so disposing closes the file handle; DefaultTimeout is 30 seconds.
        Connection = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = path,
            Mode = SqliteOpenMode.ReadOnly,
            Pooling = false,
            DefaultTimeout = 30
        }.ToString());
        // A failed open disposes the connection before rethrowing, so no half-open connection
        // leaks.
        try { Connection.Open(); }
        catch { Connection.Dispose(); throw; }
        // The callback is registered only after a successful open, so there is always a live
        // handle to interrupt.
        _registration = cancellationToken.Register(() => SQLitePCL.raw.sqlite3_interrupt(Connection.Handle));
    }

    public SqliteConnection Connection { get; }

    public void Dispose()
    {
        // The registration is disposed first; that waits for a running callback, so no interrupt
        // reaches a disposed handle.
        _registration.Dispose();
        Connection.Dispose();
    }
}

/// <summary>
/// The rules index and query share: rowid = Unix send second × 2^20 + the source row id's low 20
/// bits, so rowid order is send-time order; the remaining high bits of the source row id go into
/// the segment id, so two messages in one second never share a rowid within a segment.
/// </summary>
public static partial class SearchTextCodec
{
    /// <summary>
    /// Example: send second 1,700,000,000 and source row 3,000,000, whose low 20 bits are 902,848,
    /// give 1,700,000,000 × 1,048,576 + 902,848; checked throws OverflowException instead of
    /// wrapping.
    /// </summary>
    public static long EncodeRowId(DateTimeOffset sentAt, long sourceRowId) =>
        checked(sentAt.ToUnixTimeSeconds() * 1_048_576 + (sourceRowId & 0xFFFFF));

    /// <summary>
    /// Source row 3,000,000 shifted right by 20 gives 2, so its segment id is the UTC send month as
    /// yyyyMM followed by "-2".
    /// </summary>
    public static string SegmentId(DateTimeOffset sentAt, long sourceRowId) =>
        sentAt.UtcDateTime.ToString("yyyyMM", CultureInfo.InvariantCulture) + "-" + (sourceRowId >> 20).ToString(CultureInfo.InvariantCulture);

    /// <summary>Compatibility forms folded (NFKC), lower case, whitespace runs collapsed to one space.</summary>
    public static string Normalize(string text) =>
        Whitespace().Replace(text.Normalize(NormalizationForm.FormKC).ToLowerInvariant(), " ").Trim();

    /// <summary>Hash of the exact text, used for exact-mode lookups before the text itself is compared.</summary>
    public static long ComputeHash(string text) =>
        BinaryPrimitives.ReadInt64BigEndian(SHA256.HashData(Encoding.UTF8.GetBytes(text)));

    /// <summary>
    /// Each normalised term of at least three characters (the trigram minimum) becomes a quoted
    /// FTS string, so operators and syntax in user input are matched as text; terms are joined with
    /// AND. Null when no term is long enough, leaving the filtering to the caller.
    /// </summary>
    public static string? BuildMatchExpression(string query)
    {
        // Length is counted in runes, so a character outside the BMP counts once; embedded quotes
        // are doubled, e.g. hello "wo"rld ab gives "hello" AND """wo""rld" and drops ab.
        var terms = Normalize(query).Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Where(term => term.EnumerateRunes().Count() >= 3).Distinct()
            .Select(term => "\"" + term.Replace("\"", "\"\"") + "\"").ToArray();
        return terms.Length == 0 ? null : string.Join(" AND ", terms);
    }

    /// <summary>
    /// The regex is source-generated; \s matches Unicode whitespace, not just spaces and tabs.
    /// </summary>
    [GeneratedRegex(@"\s+")]
    private static partial Regex Whitespace();
}
