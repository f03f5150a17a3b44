/*
 * Keeps one account's Telegram archive in its own SQLite database. It builds the schema once per
 * store, behind a semaphore and a volatile flag. It also decides which chats are actively
 * collected ("followed") and which are parked in collection_quota_holds. Followed chats, held
 * chats and the caller's selection are reconciled in single transactions, so a failure leaves
 * follow state, holds and checkpoints unchanged together. The SQL CASE fragments refer to the
 * aliases m (media) and msg (messages), so any query that embeds them must use those aliases.
 */
using Microsoft.Data.Sqlite;
using System.Data.Common;
using System.Text.Json;
using TgArchive.Core;

namespace TgArchive.Infrastructure;

public sealed partial class ArchiveStore(Guid accountId, IAppPaths paths) : IArchiveStore
{
    /// <summary>
    /// Sorts a media row into video, image, audio, document or other, and the first matching WHEN
    /// wins. For example, mime_type 'image/jpeg' with media_type 'videoThumbnail' yields 'video',
    /// because lower('videoThumbnail') matches '%video%' before the image branch is tried. A
    /// non-matching row in a messageDocument message falls to 'document'.
    /// </summary>
    private const string DownloadMediaKindSql = """
        CASE
          WHEN lower(m.mime_type) LIKE 'video/%' OR lower(m.media_type) LIKE '%video%' OR lower(m.media_type) LIKE '%animation%' THEN 'video'
          WHEN lower(m.mime_type) LIKE 'image/%' OR lower(m.media_type) LIKE '%photo%' OR lower(m.media_type) LIKE '%thumbnail%' THEN 'image'
          WHEN lower(m.mime_type) LIKE 'audio/%' OR lower(m.media_type) LIKE '%audio%' OR lower(m.media_type) LIKE '%voice%' THEN 'audio'
          WHEN msg.content_type='messageDocument' OR lower(m.media_type) LIKE '%document%' THEN 'document'
          ELSE 'other'
        END
        """;
    /// <summary>
    /// Yields 1 when media_type contains any of these substrings and 0 otherwise. It marks the
    /// auxiliary renditions of a file, such as thumbnails, storyboards and stream segments, rather
    /// than the file itself.
    /// </summary>
    private const string DownloadTechnicalSql = """
        CASE WHEN lower(m.media_type) LIKE '%thumbnail%'
                   OR lower(m.media_type) LIKE '%minithumbnail%'
                   OR lower(m.media_type) LIKE '%storyboard%'
                   OR lower(m.media_type) LIKE '%alternative%'
                   OR lower(m.media_type) LIKE '%hls%'
                   OR lower(m.media_type) LIKE '%segment%'
             THEN 1 ELSE 0 END
        """;
    /// <summary>
    /// Ranks a media row for being the primary download of its message, where a lower value is
    /// better. Technical renditions are tested first, so they get 20 even in document or sticker
    /// messages. A file whose kind matches the message type gets 0, and everything else gets 5. For
    /// example, in a messageVideo a 'video/mp4' file gets 0, its thumbnail gets 20, and an attached
    /// image gets 5. In a messageDocument, any non-technical file gets 0.
    /// </summary>
    private const string DownloadPrimaryOrderSql = """
        CASE
          WHEN lower(m.media_type) LIKE '%thumbnail%' OR lower(m.media_type) LIKE '%minithumbnail%'
            OR lower(m.media_type) LIKE '%storyboard%' OR lower(m.media_type) LIKE '%alternative%'
            OR lower(m.media_type) LIKE '%hls%' OR lower(m.media_type) LIKE '%segment%' THEN 20
          WHEN msg.content_type IN ('messageVideo','messageAnimation','messageVideoNote')
            AND (lower(m.mime_type) LIKE 'video/%' OR lower(m.media_type) LIKE '%video%' OR lower(m.media_type) LIKE '%animation%') THEN 0
          WHEN msg.content_type='messagePhoto'
            AND (lower(m.mime_type) LIKE 'image/%' OR lower(m.media_type) LIKE '%photo%') THEN 0
          WHEN msg.content_type IN ('messageAudio','messageVoiceNote')
            AND (lower(m.mime_type) LIKE 'audio/%' OR lower(m.media_type) LIKE '%audio%' OR lower(m.media_type) LIKE '%voice%') THEN 0
          WHEN msg.content_type IN ('messageDocument','messageSticker') THEN 0
          ELSE 5
        END
        """;
    /// <summary>
    /// Built once from the account's database path, so every connection this store opens targets
    /// the same file and shares one pool.
    /// </summary>
    private readonly string _connectionString = SqliteHelpers.CreateConnectionString(paths.AccountDatabasePath(accountId));
    /// <summary>
    /// Single-permit gate that serializes schema work in InitializeAsync; read together with
    /// _initialized.
    /// </summary>
    private readonly SemaphoreSlim _initializeGate = new(1, 1);
    /// <summary>
    /// Volatile so the lock-free fast-path check in InitializeAsync sees a true written by another
    /// thread after its commit.
    /// </summary>
    private volatile bool _initialized;
    /// <summary>
    /// Second single-permit gate and flag pair, separate from the initialization pair, for the
    /// manual-delete index work.
    /// </summary>
    private readonly SemaphoreSlim _manualDeleteIndexGate = new(1, 1);
    private volatile bool _manualDeleteIndexesReady;

    /// <summary>
    /// The first half of the UNION returns followed, non-demo chats flagged false. The second
    /// returns held chats that are not followed, flagged true. ORDER BY 2,1 sorts the combined rows
    /// by title, then id. A chat that is both followed and held appears once, as followed.
    /// </summary>
    public async Task<IReadOnlyList<CollectionSlot>> GetCollectionSlotsAsync(CancellationToken ct)
    {
        await using var connection = CreateConnection();
        await SqliteHelpers.ConfigureAsync(connection, ct);
        using var command = connection.CreateCommand();
        command.CommandText = """
            SELECT id,title,0 FROM chats WHERE is_followed=1 AND is_demo=0
            UNION ALL SELECT c.id,c.title,1 FROM collection_quota_holds h JOIN chats c ON c.id=h.chat_id WHERE c.is_followed=0
            ORDER BY 2,1
            """;
        var rows = new List<CollectionSlot>();
        // The third column is the literal 0 or 1 from the query and is read back as the slot's
        // held flag.
        using var reader = await command.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct)) rows.Add(new(reader.GetInt64(0), reader.GetString(1), reader.GetBoolean(2)));
        return rows;
    }
    /// <summary>
    /// True whenever a hold row exists for the chat, whatever its follow state. ExecuteScalarAsync
    /// returns null when no row matches.
    /// </summary>
    public async Task<bool> IsCollectionHeldAsync(long chatId, CancellationToken ct)
    {
        await using var connection = CreateConnection();
        await SqliteHelpers.ConfigureAsync(connection, ct);
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT 1 FROM collection_quota_holds WHERE chat_id=$chat";
        command.Parameters.AddWithValue("$chat", chatId);
        return await command.ExecuteScalarAsync(ct) is not null;
    }

    /// <summary>
    /// Runs four statements in one transaction, in this order. Followed chats missing from the
    /// selection become holds. Held chats are unfollowed. Held chats that are in the selection are
    /// followed. Their holds are removed. Example: followed {1,2}, held {3}, selected [1,3] gives
    /// holds {2,3}, then 2 is unfollowed and 3 followed, ending with followed {1,3} and held {2}. A
    /// selected chat that was neither followed nor held stays unfollowed. An empty selection holds
    /// every followed non-demo chat.
    /// </summary>
    public async Task SetCollectionSlotsAsync(IReadOnlyCollection<long> selected, CancellationToken ct)
    {
        await using var connection = CreateConnection();
        await SqliteHelpers.ConfigureAsync(connection, ct);
        using var transaction = connection.BeginTransaction();
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            INSERT OR IGNORE INTO collection_quota_holds(chat_id)
                SELECT id FROM chats WHERE is_followed=1 AND is_demo=0 AND id NOT IN (SELECT value FROM json_each($selected));
            UPDATE chats SET is_followed=0 WHERE is_followed=1 AND id IN (SELECT chat_id FROM collection_quota_holds);
            UPDATE chats SET is_followed=1 WHERE id IN (SELECT chat_id FROM collection_quota_holds)
                AND id IN (SELECT value FROM json_each($selected));
            DELETE FROM collection_quota_holds WHERE chat_id IN (SELECT value FROM json_each($selected));
            """;
        // The id collection is serialized as a JSON array, so json_each can expand it. This one
        // parameter feeds all three statements that read $selected.
        command.Parameters.AddWithValue("$selected", JsonSerializer.Serialize(selected));
        await command.ExecuteNonQueryAsync(ct);
        // Only reached if the batch succeeded. Otherwise the transaction is disposed without a
        // commit and none of the four statements take effect.
        transaction.Commit();
    }

    /// <summary>
    /// Follows one chat, optionally in place of a followed chat, inside one transaction. It returns
    /// false without changes if the chat is already followed. It throws CollectionQuotaException if
    /// the chat is missing or is demo data, or if the chat to replace is no longer followed. Any
    /// throw rolls back the replacement as well.
    /// </summary>
    public async Task<bool> JoinCollectionAsync(
        long chatId,
        long? replaceChatId,
        HistoryScope scope,
        MediaCollectionPolicy mediaPolicy,
        bool start,
        CancellationToken ct)
    {
        // Both inputs are validated before a connection is opened, so invalid input fails without
        // touching the database.
        scope = scope.Validate();
        mediaPolicy = mediaPolicy.Validate();
        await using var connection = CreateConnection();
        await SqliteHelpers.ConfigureAsync(connection, ct);
        using var transaction = connection.BeginTransaction();
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // One command object is reused for every statement. Parameters accumulate on it, so each
        // name is added exactly once and stays bound for later statements.
        command.Parameters.AddWithValue("$chat", chatId);
        command.CommandText = "SELECT is_followed FROM chats WHERE id=$chat AND is_demo=0";
        // No row (missing chat or demo chat) makes the scalar null, which throws. An is_followed
        // of 1 returns false, and the uncommitted transaction is then disposed.
        if (Convert.ToBoolean(await command.ExecuteScalarAsync(ct) ?? throw new CollectionQuotaException("此会话不存在或是演示数据。"))) return false;
        if (replaceChatId is not null)
        {
            command.Parameters.AddWithValue("$old", replaceChatId.Value);
            command.CommandText = "UPDATE chats SET is_followed=0,collection_order=NULL WHERE id=$old AND is_followed=1 AND is_demo=0";
            // The affected-row count must be exactly 1, meaning the old chat was still followed
            // and not demo. Otherwise it throws and everything rolls back.
            if (await command.ExecuteNonQueryAsync(ct) != 1) throw new CollectionQuotaException("原会话已移出，请重新选择替换对象。");
            // Stops the replaced chat's collection. If it has no checkpoint row, the update
            // changes nothing.
            command.CommandText = "UPDATE sync_checkpoints SET sync_state=$stopped,collection_mode=$paused WHERE chat_id=$old";
            command.Parameters.AddWithValue("$stopped", (int)HistorySyncState.Stopped);
            command.Parameters.AddWithValue("$paused", (int)ChatCollectionMode.Paused);
            await command.ExecuteNonQueryAsync(ct);
        }
        // An existing collection_order is kept. Otherwise the chat gets one more than the highest
        // order among followed chats: orders 1, 2 and 5 give 6, and no followed chats give 1. A
        // replaced chat's order was set to NULL above, so it no longer counts toward the maximum.
        // Removing the hold in the same batch keeps a chat from being both followed and held.
        command.CommandText = """
            UPDATE chats SET is_followed=1,collection_order=coalesce(collection_order,
              (SELECT coalesce(max(collection_order),0)+1 FROM chats WHERE is_followed=1)),updated_at=$now WHERE id=$chat;
            DELETE FROM collection_quota_holds WHERE chat_id=$chat;
            """;
        command.Parameters.AddWithValue("$now", SqliteHelpers.ToDb(DateTimeOffset.UtcNow));
        await command.ExecuteNonQueryAsync(ct);
        // Gets the same connection and transaction, so the policy write is part of this unit of
        // work.
        await WriteCollectionPolicyAsync(
            connection,
            transaction,
            chatId,
            scope,
            mediaPolicy,
            true,
            ct);
        // start=true queues history collection (History/Waiting); otherwise the chat is followed
        // but Paused/Stopped. Only an existing checkpoint row is updated.
        command.CommandText = "UPDATE sync_checkpoints SET collection_mode=$mode,sync_state=$state WHERE chat_id=$chat";
        command.Parameters.AddWithValue("$mode", start ? (int)ChatCollectionMode.History : (int)ChatCollectionMode.Paused);
        command.Parameters.AddWithValue("$state", start ? (int)HistorySyncState.Waiting : (int)HistorySyncState.Stopped);
        await command.ExecuteNonQueryAsync(ct);
        transaction.Commit();
        return true;
    }

    /// <summary>
    /// Idempotent CREATE IF NOT EXISTS. The transaction may be null, so this can run on an
    /// already-initialized database outside any transaction, or inside the schema transaction for a
    /// new one. Each hold row is keyed by chat and declared to cascade with its chat row.
    /// </summary>
    private static async Task EnsureCollectionHoldsAsync(SqliteConnection connection, SqliteTransaction? transaction, CancellationToken ct)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            CREATE TABLE IF NOT EXISTS collection_quota_holds (
                chat_id INTEGER PRIMARY KEY REFERENCES chats(id) ON DELETE CASCADE
            )
            """;
        await command.ExecuteNonQueryAsync(ct);
    }

    public Guid AccountId => accountId;
    /// <summary>
    /// Returns a new, unopened connection on each call. Callers own it and dispose it with await
    /// using.
    /// </summary>
    private SqliteConnection CreateConnection() => new(_connectionString);

    /// <summary>
    /// The connection is never opened. It only identifies the pool for this store's connection
    /// string, and ClearPool closes that pool's idle connections.
    /// </summary>
    internal void ReleaseIdleConnections()
    {
        using var connection = CreateConnection();
        SqliteConnection.ClearPool(connection);
    }

    /// <summary>
    /// Double-checked initialization: a lock-free fast path, then a recheck under the gate. Only
    /// one caller runs schema work, and the others return once the flag is set.
    /// </summary>
    public async Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        if (_initialized) return;
        await _initializeGate.WaitAsync(cancellationToken);
        try
        {
            // Rechecked after acquiring the gate, because another caller may have finished
            // initialization while this one waited.
            if (_initialized) return;
            var builder = new SqliteConnectionStringBuilder(_connectionString)
            {
                // Startup batch repairs every account after one app launch. native
                // WAL/SHM handles can exceed Linux's file descriptor limit before
                // pooled connections are released.
                Pooling = false
            };
            // Account directories are created on both paths, so a database that needs no schema
            // work still gets its folders. They come before the connection opens, because SQLite
            // cannot create the database file in a missing folder.
            Directory.CreateDirectory(paths.AccountRoot(AccountId));
            Directory.CreateDirectory(paths.TdLibDatabasePath(AccountId));
            Directory.CreateDirectory(paths.PermanentMediaRoot(AccountId));
            Directory.CreateDirectory(paths.EphemeralMediaRoot(AccountId));
            // Uses the non-pooled connection string from the builder above, so this connection's
            // native handles close when it is disposed.
            await using var connection = new SqliteConnection(builder.ToString());
            await SqliteHelpers.ConfigureAsync(connection, cancellationToken);
            // The same numeric value is passed to MarkCurrentAsync at the end, so the two calls
            // must be changed together.
            var needsInit = await DatabaseFormat.RequiresInitializationAsync(
                connection,
                1413955889,
                "账号档案数据库",
                cancellationToken);
            // An already-initialized database gets no schema script, only the holds table, which
            // is created outside any transaction here.
            if (!needsInit)
            {
                await EnsureCollectionHoldsAsync(connection, null, cancellationToken);
                _initialized = true;
                return;
            }
            // WAL is switched on before the transaction begins, because SQLite cannot change the
            // journal mode while a transaction is active.
            await SqliteHelpers.EnableWalAsync(connection, cancellationToken);
            await using var transaction = connection.BeginTransaction();
            await using var command = connection.CreateCommand();
            command.Transaction = transaction;
            // Every statement uses IF NOT EXISTS, so rerunning the script after an earlier attempt
            // that never committed is harmless. UNIQUE(chat_id,id) on messages gives
            // message_custom_emoji_refs a unique parent key for its composite foreign key. Media
            // rows are unique per message, chat and Telegram file id. manual_collection_jobs
            // allows one job per chat per kind. Manual job messages and media cascade when their
            // job row is deleted.
            command.CommandText = $"""
                CREATE TABLE IF NOT EXISTS chats (
                    id INTEGER PRIMARY KEY,
                    title TEXT NOT NULL,
                    kind INTEGER NOT NULL,
                    status INTEGER NOT NULL,
                    photo_media_id TEXT NULL,
                    preview TEXT NOT NULL DEFAULT '',
                    last_message_at TEXT NULL,
                    unread_count INTEGER NOT NULL DEFAULT 0,
                    is_followed INTEGER NOT NULL DEFAULT 0,
                    is_demo INTEGER NOT NULL DEFAULT 0,
                    collection_order INTEGER NULL,
                    captured_at TEXT NOT NULL,
                    updated_at TEXT NOT NULL
                );
                CREATE INDEX IF NOT EXISTS ix_chats_activity ON chats(last_message_at DESC);
                CREATE INDEX IF NOT EXISTS ix_chats_followed ON chats(is_followed, last_message_at DESC);
                CREATE INDEX IF NOT EXISTS ix_chats_collection_order ON chats(is_followed,collection_order);

                CREATE TABLE IF NOT EXISTS messages (
                    row_id INTEGER PRIMARY KEY AUTOINCREMENT,
                    id INTEGER NOT NULL,
                    chat_id INTEGER NOT NULL,
                    sender_id TEXT NOT NULL,
                    sender_name TEXT NOT NULL,
                    content_type TEXT NOT NULL,
                    text TEXT NULL,
                    raw_json TEXT NULL,
                    sent_at TEXT NOT NULL,
                    captured_at TEXT NOT NULL,
                    updated_at TEXT NOT NULL,
                    is_outgoing INTEGER NOT NULL DEFAULT 0,
                    is_deleted INTEGER NOT NULL DEFAULT 0,
                    is_edited INTEGER NOT NULL DEFAULT 0,
                    is_ephemeral INTEGER NOT NULL DEFAULT 0,
                    expires_at TEXT NULL,
                    is_expired INTEGER NOT NULL DEFAULT 0,
                    reply_to_message_id INTEGER NULL,
                    media_album_id TEXT NULL,
                    view_count INTEGER NOT NULL DEFAULT 0,
                    forward_count INTEGER NOT NULL DEFAULT 0,
                    reply_count INTEGER NOT NULL DEFAULT 0,
                    reaction_count INTEGER NOT NULL DEFAULT 0,
                    reactions_json TEXT NULL,
                    interaction_updated_at TEXT NULL,
                    has_interaction_info INTEGER NOT NULL DEFAULT 0,
                    interaction_refresh_state INTEGER NOT NULL DEFAULT 0,
                    interaction_refresh_error TEXT NULL,
                    custom_emoji_json TEXT NULL,
                    deleted_at TEXT NULL,
                    UNIQUE(chat_id, id),
                    FOREIGN KEY(chat_id) REFERENCES chats(id) ON DELETE CASCADE
                );
                CREATE INDEX IF NOT EXISTS ix_messages_chat_time ON messages(chat_id, sent_at DESC, id DESC);
                CREATE INDEX IF NOT EXISTS ix_messages_sender ON messages(sender_name);
                CREATE INDEX IF NOT EXISTS ix_messages_chat_sender_time ON messages(chat_id, sender_id, sent_at DESC, id DESC);
                CREATE INDEX IF NOT EXISTS ix_messages_expiry ON messages(is_ephemeral, is_expired, expires_at);
                CREATE INDEX IF NOT EXISTS ix_messages_media_album ON messages(chat_id,media_album_id,sent_at,id);

                CREATE TABLE IF NOT EXISTS focused_senders (
                    sender_id TEXT PRIMARY KEY,
                    sender_name TEXT NOT NULL,
                    created_at TEXT NOT NULL
                );

                CREATE TABLE IF NOT EXISTS message_versions (
                    version_id INTEGER PRIMARY KEY AUTOINCREMENT,
                    message_id INTEGER NOT NULL,
                    chat_id INTEGER NOT NULL,
                    text TEXT NULL,
                    raw_json TEXT NULL,
                    captured_at TEXT NOT NULL
                );
                CREATE INDEX IF NOT EXISTS ix_versions_message ON message_versions(chat_id, message_id, version_id DESC);

                CREATE TABLE IF NOT EXISTS media (
                    id TEXT PRIMARY KEY,
                    chat_id INTEGER NOT NULL,
                    message_id INTEGER NOT NULL,
                    telegram_file_id INTEGER NOT NULL,
                    media_type TEXT NOT NULL,
                    file_name TEXT NOT NULL,
                    mime_type TEXT NOT NULL,
                    size_bytes INTEGER NOT NULL DEFAULT 0,
                    downloaded_bytes INTEGER NOT NULL DEFAULT 0,
                    sha256 TEXT NULL,
                    local_relative_path TEXT NULL,
                    local_state INTEGER NOT NULL DEFAULT 0,
                    captured_at TEXT NOT NULL,
                    state_changed_at TEXT NULL,
                    downloaded_at TEXT NULL,
                    evicted_at TEXT NULL,
                    is_ephemeral INTEGER NOT NULL DEFAULT 0,
                    attempt_count INTEGER NOT NULL DEFAULT 0,
                    tdlib_cache_bytes INTEGER NOT NULL DEFAULT 0,
                    render_kind TEXT NOT NULL DEFAULT 'file',
                    sticker_format TEXT NULL,
                    width INTEGER NOT NULL DEFAULT 0,
                    height INTEGER NOT NULL DEFAULT 0,
                    duration_seconds INTEGER NOT NULL DEFAULT 0,
                    is_auxiliary INTEGER NOT NULL DEFAULT 0,
                    is_current INTEGER NOT NULL DEFAULT 1,
                    is_download_primary INTEGER NOT NULL DEFAULT 0,
                    download_origin INTEGER NOT NULL DEFAULT 0,
                    hot_selected_at TEXT NULL,
                    error TEXT NULL,
                    UNIQUE(message_id, chat_id, telegram_file_id)
                );
                CREATE INDEX IF NOT EXISTS ix_media_download_queue ON media(local_state, captured_at);
                CREATE INDEX IF NOT EXISTS ix_media_cleanup ON media(local_state, downloaded_at);
                CREATE INDEX IF NOT EXISTS ix_media_chat ON media(chat_id, message_id);
                CREATE INDEX IF NOT EXISTS ix_media_telegram_file ON media(telegram_file_id);

                CREATE TABLE IF NOT EXISTS sync_checkpoints (
                    chat_id INTEGER PRIMARY KEY,
                    oldest_message_id INTEGER NULL,
                    newest_message_id INTEGER NULL,
                    history_complete INTEGER NOT NULL DEFAULT 0,
                    expected_message_count INTEGER NULL,
                    collection_mode INTEGER NOT NULL DEFAULT 0,
                    sync_state INTEGER NOT NULL DEFAULT 0,
                    history_scope_json TEXT NULL,
                    media_policy_json TEXT NULL,
                    run_anchor_message_id INTEGER NULL,
                    run_anchor_at TEXT NULL,
                    run_cutoff_at TEXT NULL,
                    media_run_cutoff_at TEXT NULL,
                    run_cursor_message_id INTEGER NULL,
                    run_processed_message_count INTEGER NOT NULL DEFAULT 0,
                    scope_complete INTEGER NOT NULL DEFAULT 0,
                    completion_reason INTEGER NULL,
                    last_error TEXT NULL,
                    updated_at TEXT NOT NULL
                );

                CREATE TABLE IF NOT EXISTS history_run_media (
                    chat_id INTEGER NOT NULL,
                    media_id TEXT NOT NULL,
                    PRIMARY KEY(chat_id,media_id)
                );
                CREATE INDEX IF NOT EXISTS ix_history_run_media_chat ON history_run_media(chat_id,media_id);

                CREATE TABLE IF NOT EXISTS history_run_messages (
                    chat_id INTEGER NOT NULL,
                    message_id INTEGER NOT NULL,
                    PRIMARY KEY(chat_id,message_id)
                );
                CREATE INDEX IF NOT EXISTS ix_history_run_messages_chat ON history_run_messages(chat_id,message_id);

                CREATE TABLE IF NOT EXISTS media_preview_settings (
                    media_id TEXT PRIMARY KEY REFERENCES media(id) ON DELETE CASCADE,
                    compress INTEGER NOT NULL DEFAULT 0
                );

                CREATE TABLE IF NOT EXISTS manual_collection_jobs (
                    id TEXT PRIMARY KEY,
                    chat_id INTEGER NOT NULL,
                    kind INTEGER NOT NULL,
                    state INTEGER NOT NULL,
                    resume_state INTEGER NOT NULL,
                    scope_mode INTEGER NOT NULL,
                    scope_value INTEGER NULL,
                    media_request_json TEXT NULL,
                    expected_count INTEGER NULL,
                    processed_count INTEGER NOT NULL DEFAULT 0,
                    selected_media_count INTEGER NOT NULL DEFAULT 0,
                    ready_media_count INTEGER NOT NULL DEFAULT 0,
                    failed_media_count INTEGER NOT NULL DEFAULT 0,
                    cursor_message_id INTEGER NULL,
                    cutoff_at TEXT NULL,
                    scan_complete INTEGER NOT NULL DEFAULT 0,
                    created_at TEXT NOT NULL,
                    updated_at TEXT NOT NULL,
                    completed_at TEXT NULL,
                    error TEXT NULL,
                    UNIQUE(chat_id,kind)
                );
                CREATE INDEX IF NOT EXISTS ix_manual_collection_jobs_state
                  ON manual_collection_jobs(state,updated_at DESC);

                CREATE TABLE IF NOT EXISTS manual_collection_messages (
                    job_id TEXT NOT NULL,
                    message_id INTEGER NOT NULL,
                    sent_at TEXT NOT NULL,
                    has_media INTEGER NOT NULL DEFAULT 0,
                    PRIMARY KEY(job_id,message_id),
                    FOREIGN KEY(job_id) REFERENCES manual_collection_jobs(id) ON DELETE CASCADE
                );
                CREATE INDEX IF NOT EXISTS ix_manual_collection_messages_media
                  ON manual_collection_messages(job_id,has_media,sent_at DESC,message_id DESC);

                CREATE TABLE IF NOT EXISTS manual_collection_media (
                    job_id TEXT NOT NULL,
                    media_id TEXT NOT NULL,
                    PRIMARY KEY(job_id,media_id),
                    FOREIGN KEY(job_id) REFERENCES manual_collection_jobs(id) ON DELETE CASCADE
                );
                CREATE INDEX IF NOT EXISTS ix_manual_collection_media_job
                  ON manual_collection_media(job_id,media_id);

                CREATE TABLE IF NOT EXISTS custom_emoji_resources (
                    custom_emoji_id TEXT NOT NULL,
                    media_id TEXT NOT NULL,
                    render_kind TEXT NULL,
                    updated_at TEXT NOT NULL,
                    PRIMARY KEY(custom_emoji_id,media_id)
                );
                CREATE INDEX IF NOT EXISTS ix_custom_emoji_resources_media ON custom_emoji_resources(media_id);

                CREATE TABLE IF NOT EXISTS message_custom_emoji_refs (
                    chat_id INTEGER NOT NULL,
                    message_id INTEGER NOT NULL,
                    custom_emoji_id TEXT NOT NULL,
                    entity_offset INTEGER NOT NULL,
                    entity_length INTEGER NOT NULL,
                    fallback_text TEXT NOT NULL,
                    media_id TEXT NULL,
                    render_kind TEXT NULL,
                    PRIMARY KEY(chat_id,message_id,custom_emoji_id,entity_offset,entity_length),
                    FOREIGN KEY(chat_id,message_id) REFERENCES messages(chat_id,id) ON DELETE CASCADE
                );
                CREATE INDEX IF NOT EXISTS ix_message_custom_emoji_resource ON message_custom_emoji_refs(custom_emoji_id,media_id);

                CREATE TABLE IF NOT EXISTS chat_folders (
                    id INTEGER PRIMARY KEY,
                    title TEXT NOT NULL,
                    icon_name TEXT NOT NULL DEFAULT 'Custom',
                    color_id INTEGER NOT NULL DEFAULT -1,
                    position INTEGER NOT NULL DEFAULT 0,
                    is_shareable INTEGER NOT NULL DEFAULT 0,
                    updated_at TEXT NOT NULL
                );
                CREATE INDEX IF NOT EXISTS ix_chat_folders_position ON chat_folders(position, id);

                CREATE TABLE IF NOT EXISTS chat_folder_memberships (
                    folder_id INTEGER NOT NULL,
                    chat_id INTEGER NOT NULL,
                    sort_order INTEGER NOT NULL,
                    PRIMARY KEY(folder_id, chat_id)
                );
                CREATE INDEX IF NOT EXISTS ix_chat_folder_memberships_chat ON chat_folder_memberships(chat_id, folder_id);
                """;
            await command.ExecuteNonQueryAsync(cancellationToken);
            // A second command in the same transaction adds the download-queue and
            // interaction-refresh indexes, so they commit atomically with the tables above.
            await using var mediaIndexes = connection.CreateCommand();
            mediaIndexes.Transaction = transaction;
            mediaIndexes.CommandText = """
                CREATE INDEX IF NOT EXISTS ix_media_download_state_time ON media(local_state,state_changed_at DESC,id DESC);
                CREATE INDEX IF NOT EXISTS ix_media_download_group ON media(chat_id,message_id,media_type,size_bytes DESC);
                CREATE INDEX IF NOT EXISTS ix_media_origin_state ON media(download_origin,local_state,hot_selected_at);
                CREATE INDEX IF NOT EXISTS ix_media_download_primary_state
                  ON media(is_download_primary,local_state,state_changed_at DESC,id DESC);
                CREATE INDEX IF NOT EXISTS ix_media_download_primary_origin
                  ON media(is_download_primary,download_origin,local_state,state_changed_at DESC,id DESC);
                CREATE INDEX IF NOT EXISTS ix_messages_interaction_refresh ON messages(interaction_refresh_state,interaction_updated_at);
                """;
            await mediaIndexes.ExecuteNonQueryAsync(cancellationToken);
            // Also given the schema transaction, so this setup commits or rolls back with the
            // tables.
            await EnsureSearchOutboxAsync(connection, cancellationToken, transaction);
            // Creates the holds table inside the transaction on new databases. The early-return
            // path above creates it on existing ones.
            await EnsureCollectionHoldsAsync(connection, transaction, cancellationToken);
            // The format mark is written in the same transaction as the schema. If anything fails
            // before the commit, the database stays unmarked and the next start reruns the
            // idempotent script.
            await DatabaseFormat.MarkCurrentAsync(
                connection,
                transaction,
                1413955889,
                cancellationToken);
            await transaction.CommitAsync(cancellationToken);
            // The flag is set only after the commit, so a failed or cancelled attempt leaves it
            // false and a later call retries.
            _initialized = true;
        }
        finally
        {
            // Released in finally, so an exception or cancellation never leaves the gate held and
            // blocks later callers.
            _initializeGate.Release();
        }
    }

    /// <summary>
    /// Fills in this store's account id, so callers pass only the relative path and whether the
    /// media is ephemeral.
    /// </summary>
    private string ResolveManagedMediaPath(string relativePath, bool ephemeral) =>
        StoragePaths.ResolveMedia(paths, AccountId, relativePath, ephemeral);
}
