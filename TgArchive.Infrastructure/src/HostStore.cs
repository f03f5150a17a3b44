/*
 * Keeps the host's accounts, storage locations and exceptions, change and audit logs, device
 * pairing, UI preferences, interaction refresh jobs and hot download runs in one SQLite file.
 * Every public call opens its own connection through OpenAsync, which first runs the one-time
 * InitializeAsync, so callers never have to initialize the store themselves. Single values and
 * preferences are key/value rows in host_state, written by one upsert and read back by key. Writes
 * that touch several rows, such as saving the location list, redeeming a code or creating a job
 * with its items, run in one transaction so a failure leaves none of them behind.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using TgArchive.Core;

namespace TgArchive.Infrastructure;

/// <summary>
/// The host database (host.sqlite): accounts, storage configuration, the change log, pairing and
/// the host-wide settings. Singletons live as rows of host_state; PlaybackGridStore adds its grid
/// tables to the same file once this store has created and stamped it.
/// </summary>
public sealed class HostStore(IAppPaths paths) : IHostStore
{
    /// <summary>
    /// host_state key whose value is the chosen account id in "D" form; deleting that account also
    /// removes this row.
    /// </summary>
    private const string FreeAccountKey = "free_collection_account";
    /// <summary>
    /// host_state key for the collection pause; whether the row exists is what matters, not its
    /// value.
    /// </summary>
    private const string PauseKey = "collection_pause";
    /// <summary>
    /// host_state key holding StoragePolicy as JSON, which SetDiskReserveAsync also edits in place
    /// through json_set.
    /// </summary>
    private const string StoragePolicyKey = "storage_policy";
    /// <summary>
    /// host_state key holding MediaHeatWeights as JSON, stored only after Validate.
    /// </summary>
    private const string HeatWeightsKey = "media_heat_weights";
    /// <summary>
    /// host_state key holding HotDownloadPolicy as JSON, stored only after Validate.
    /// </summary>
    private const string HotPolicyKey = "hot_download_policy";
    /// <summary>
    /// ReadAccount reads by position, so this column order must match its ordinals. For example,
    /// runtime_state is ordinal 4 and background_sync is ordinal 5. download_segments is left out
    /// on purpose and is read only by GetDownloadSegmentsAsync.
    /// </summary>
    private const string AccountColumns = "id,display_name,phone_number,telegram_user_id,runtime_state,background_sync,created_at,last_connected_at,last_error";
    /// <summary>
    /// Job counts are derived from the items: everything not Pending is processed, and each
    /// outcome is counted by its state.
    /// </summary>
    private const string JobSql = """
        SELECT j.id,j.account_id,j.all_accounts,j.media_kind,j.only_missing,j.stale_only,j.apply_hot_rule,j.state,
          count(i.position) AS total,
          count(i.position) FILTER (WHERE i.state<>$pending) AS processed,
          count(i.position) FILTER (WHERE i.state=$succeeded) AS succeeded,
          count(i.position) FILTER (WHERE i.state=$unavailable) AS unavailable,
          count(i.position) FILTER (WHERE i.state=$notFound) AS not_found,
          count(i.position) FILTER (WHERE i.state=$failed) AS failed,
          j.queued_download_count,j.created_at,j.updated_at,j.started_at,j.completed_at,j.last_error
        FROM interaction_refresh_jobs j LEFT JOIN interaction_refresh_items i ON i.job_id=j.id
        """;
    /// <summary>
    /// Built once from the host database path; each operation opens a fresh connection with it.
    /// </summary>
    private readonly string _connectionString = SqliteHelpers.CreateConnectionString(paths.HostDatabasePath);
    /// <summary>
    /// Lets only one caller build the schema at a time. SemaphoreSlim is not reentrant, so nothing
    /// under this gate may call OpenAsync.
    /// </summary>
    private readonly SemaphoreSlim _initializeGate = new(1, 1);
    /// <summary>
    /// Volatile so the unlocked fast-path check sees the true value written by whichever thread
    /// finished initialization.
    /// </summary>
    private volatile bool _initialized;

    public async Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        // Fast path: after the first success, every OpenAsync returns here without waiting on the
        // gate.
        if (_initialized) return;
        // Cancellation while waiting throws before the gate is taken, so the finally below never
        // releases a gate this call does not hold.
        await _initializeGate.WaitAsync(cancellationToken);
        try
        {
            // A second check under the gate, because another caller may have finished
            // initialization while this one waited.
            if (_initialized) return;
            // A short-lived connection used only for the schema; ordinary operations open their
            // own.
            await using var connection = new SqliteConnection(_connectionString);
            await SqliteHelpers.ConfigureAsync(connection, cancellationToken);
            // Only when the format check reports the file as not yet set up is the schema built.
            // Otherwise the file is accepted as is and nothing is created.
            if (await DatabaseFormat.RequiresInitializationAsync(connection, DatabaseFormat.HostApplicationId, "主数据库", cancellationToken))
            {
                // WAL is switched on before the transaction starts, because SQLite cannot change
                // the journal mode inside an open transaction.
                await SqliteHelpers.EnableWalAsync(connection, cancellationToken);
                // The whole schema and its stamp go into one transaction, so a crash leaves either
                // nothing or a complete, stamped schema.
                await using var transaction = connection.BeginTransaction();
                // The command must be bound to the transaction explicitly; Microsoft.Data.Sqlite
                // refuses a command on a connection with a pending transaction unless it is.
                await using var command = connection.CreateCommand();
                command.Transaction = transaction;
                // Every statement uses IF NOT EXISTS, so running it again over existing tables
                // changes nothing. Account ids and other Guids are stored as TEXT in "D" form, and
                // all times are stored as TEXT.
                command.CommandText = """
                    CREATE TABLE IF NOT EXISTS host_state(key TEXT PRIMARY KEY, value TEXT, updated_at TEXT NOT NULL);
                    CREATE TABLE IF NOT EXISTS accounts(
                        id TEXT PRIMARY KEY, display_name TEXT NOT NULL, phone_number TEXT, telegram_user_id TEXT,
                        runtime_state INTEGER NOT NULL DEFAULT 0, background_sync INTEGER NOT NULL DEFAULT 1,
                        download_segments INTEGER NOT NULL DEFAULT 10, created_at TEXT NOT NULL,
                        last_connected_at TEXT, last_error TEXT);
                    CREATE TABLE IF NOT EXISTS storage_locations(
                        position INTEGER PRIMARY KEY, id TEXT NOT NULL UNIQUE, path TEXT NOT NULL,
                        limit_bytes INTEGER, enabled INTEGER NOT NULL, limit_action INTEGER);
                    CREATE TABLE IF NOT EXISTS storage_exceptions(
                        account_id TEXT NOT NULL REFERENCES accounts(id) ON DELETE CASCADE, chat_id INTEGER NOT NULL,
                        chat_title TEXT, created_at TEXT NOT NULL, PRIMARY KEY(account_id, chat_id));
                    CREATE TABLE IF NOT EXISTS change_log(
                        sequence INTEGER PRIMARY KEY AUTOINCREMENT, event TEXT NOT NULL, account_id TEXT, chat_id TEXT,
                        message_id TEXT, task_id TEXT, status TEXT, percent REAL, created_at TEXT NOT NULL, payload_json TEXT);
                    CREATE TABLE IF NOT EXISTS audit_log(
                        id INTEGER PRIMARY KEY AUTOINCREMENT, action TEXT NOT NULL, account_id TEXT,
                        affected_items INTEGER NOT NULL, affected_bytes INTEGER NOT NULL, details TEXT NOT NULL, created_at TEXT NOT NULL);
                    CREATE TABLE IF NOT EXISTS pairing_codes(
                        code TEXT PRIMARY KEY, expires_at TEXT NOT NULL, created_at TEXT NOT NULL, redeemed_at TEXT, device_id TEXT);
                    CREATE TABLE IF NOT EXISTS paired_devices(
                        id TEXT PRIMARY KEY, name TEXT NOT NULL, token_hash TEXT NOT NULL UNIQUE, created_at TEXT NOT NULL,
                        last_seen_at TEXT NOT NULL, revoked INTEGER NOT NULL DEFAULT 0);
                    CREATE TABLE IF NOT EXISTS activity_impressions(
                        scope TEXT NOT NULL, campaign TEXT NOT NULL, later INTEGER NOT NULL, updated_at TEXT NOT NULL,
                        PRIMARY KEY(scope, campaign));
                    CREATE TABLE IF NOT EXISTS local_favorite_blobs(
                        sha256 TEXT PRIMARY KEY, relative_path TEXT NOT NULL, size_bytes INTEGER NOT NULL, created_at TEXT NOT NULL);
                    CREATE TABLE IF NOT EXISTS local_favorites(
                        id TEXT PRIMARY KEY, account_id TEXT NOT NULL, chat_id INTEGER NOT NULL, message_id INTEGER NOT NULL,
                        media_id TEXT NOT NULL, chat_title TEXT NOT NULL, sender_name TEXT, caption TEXT, file_name TEXT NOT NULL,
                        mime_type TEXT, media_kind TEXT NOT NULL, size_bytes INTEGER NOT NULL, sent_at TEXT NOT NULL, added_at TEXT NOT NULL,
                        updated_at TEXT NOT NULL, state INTEGER NOT NULL, progress_percent INTEGER NOT NULL DEFAULT 0,
                        blob_sha256 TEXT REFERENCES local_favorite_blobs(sha256), error TEXT, UNIQUE(account_id, media_id));
                    CREATE TABLE IF NOT EXISTS interaction_refresh_jobs(
                        id TEXT PRIMARY KEY, account_id TEXT, all_accounts INTEGER NOT NULL, media_kind TEXT NOT NULL,
                        only_missing INTEGER NOT NULL, stale_only INTEGER NOT NULL, apply_hot_rule INTEGER NOT NULL,
                        state INTEGER NOT NULL, queued_download_count INTEGER NOT NULL DEFAULT 0, created_at TEXT NOT NULL,
                        updated_at TEXT NOT NULL, started_at TEXT, completed_at TEXT, last_error TEXT);
                    CREATE TABLE IF NOT EXISTS interaction_refresh_items(
                        job_id TEXT NOT NULL REFERENCES interaction_refresh_jobs(id) ON DELETE CASCADE, position INTEGER NOT NULL,
                        account_id TEXT NOT NULL, media_id TEXT NOT NULL, chat_id INTEGER NOT NULL, message_id INTEGER NOT NULL,
                        state INTEGER NOT NULL, error TEXT, processed_at TEXT, PRIMARY KEY(job_id, position));
                    CREATE INDEX IF NOT EXISTS ix_interaction_refresh_items_state ON interaction_refresh_items(job_id, state, position);
                    CREATE TABLE IF NOT EXISTS hot_download_runs(id TEXT PRIMARY KEY, created_at TEXT NOT NULL, run_json TEXT NOT NULL);
                    CREATE TABLE IF NOT EXISTS hot_download_run_items(
                        run_id TEXT NOT NULL REFERENCES hot_download_runs(id) ON DELETE CASCADE, position INTEGER NOT NULL,
                        item_json TEXT NOT NULL, PRIMARY KEY(run_id, position));
                    """;
                // One ExecuteNonQueryAsync runs the whole multi-statement script.
                await command.ExecuteNonQueryAsync(cancellationToken);
                // Stamped in the same transaction, so a half-built schema is never marked current.
                await DatabaseFormat.MarkCurrentAsync(connection, transaction, DatabaseFormat.HostApplicationId, cancellationToken);
                // If the commit throws, the flag below is never set and the next call tries again
                // from the start.
                await transaction.CommitAsync(cancellationToken);
            }
            // Set only after the schema is committed or found present, so a failed attempt does
            // not hide itself from later calls.
            _initialized = true;
        }
        finally
        {
            // Released in finally so a failed or cancelled attempt does not block every later
            // caller.
            _initializeGate.Release();
        }
        // StoragePool requires AppPaths to agree with the saved list, so it is loaded and pushed
        // there before anything else asks.
        await GetStorageLocationsAsync(cancellationToken);
    }

    /// <summary>
    /// rowid breaks ties between accounts created at the same stored time, so the order stays
    /// stable from call to call.
    /// </summary>
    public async Task<IReadOnlyList<AccountSummary>> GetAccountsAsync(CancellationToken cancellationToken = default)
        => await QueryAsync($"SELECT {AccountColumns} FROM accounts ORDER BY created_at,rowid", ReadAccount, cancellationToken);

    /// <summary>
    /// id is the primary key, so at most one row comes back and SingleOrDefault cannot throw.
    /// </summary>
    public async Task<AccountSummary?> GetAccountAsync(Guid accountId, CancellationToken cancellationToken = default)
        => (await QueryAsync($"SELECT {AccountColumns} FROM accounts WHERE id=$id", ReadAccount, cancellationToken, ("$id", Key(accountId)))).SingleOrDefault();

    /// <summary>
    /// The name is checked and trimmed first. The summary is built in memory, and only id, name and
    /// created time are inserted, so the other columns take their table defaults; for example,
    /// background_sync gets DEFAULT 1, which matches the true passed here.
    /// </summary>
    public async Task<AccountSummary> CreateAccountAsync(string displayName, CancellationToken cancellationToken = default)
    {
        // A fresh Guid is generated here, so two accounts with the same name are still separate
        // rows.
        var account = new AccountSummary(Guid.NewGuid(), AccountName(displayName), null, null, AccountRuntimeState.Stopped, true,
            DateTimeOffset.UtcNow, null, null);
        // The insert uses the same timestamp that the returned summary carries.
        await ExecuteAsync("INSERT INTO accounts(id,display_name,created_at) VALUES($id,$name,$now)", cancellationToken,
            ("$id", Key(account.Id)), ("$name", account.DisplayName), ("$now", SqliteHelpers.ToDb(account.CreatedAt)));
        // What is returned is the in-memory summary, not a row read back from the table.
        return account;
    }

    /// <summary>
    /// Both a missing row and a row with a NULL value give null. Any other value must parse as a
    /// Guid, and SaveFreeCollectionAccountAsync writes it in that form.
    /// </summary>
    public async Task<Guid?> GetFreeCollectionAccountAsync(CancellationToken ct)
        => await GetStateAsync(FreeAccountKey, ct) is { } value ? Guid.Parse(value) : null;

    /// <summary>
    /// The id is written in "D" form so that DeleteAccountAsync's value=$id match finds it.
    /// </summary>
    public Task SaveFreeCollectionAccountAsync(Guid accountId, CancellationToken ct) => SetStateAsync(FreeAccountKey, Key(accountId), ct);

    /// <summary>
    /// UpdateAccountAsync throws KeyNotFoundException for an unknown id, so the read-back runs only
    /// after an update that touched a row.
    /// </summary>
    public async Task<AccountSummary> RenameAccountAsync(Guid accountId, string displayName, CancellationToken cancellationToken = default)
    {
        await UpdateAccountAsync("display_name=$name", accountId, cancellationToken, ("$name", AccountName(displayName)));
        // The fresh row is read back so the caller sees the stored, trimmed name.
        return (await GetAccountAsync(accountId, cancellationToken))!;
    }

    /// <summary>Reaching Ready records the connection time; the error is replaced on every call.</summary>
    public Task UpdateAccountRuntimeAsync(Guid accountId, AccountRuntimeState state, string? error = null, CancellationToken cancellationToken = default)
        => UpdateAccountAsync("runtime_state=$state,last_error=$error,last_connected_at=CASE WHEN $state=$ready THEN $now ELSE last_connected_at END",
            accountId, cancellationToken, ("$state", (int)state), ("$error", error), ("$ready", (int)AccountRuntimeState.Ready),
            ("$now", SqliteHelpers.ToDb(DateTimeOffset.UtcNow)));

    /// <summary>
    /// Both values are overwritten on every call; passing null clears a stored value.
    /// </summary>
    public Task UpdateAccountIdentityAsync(Guid accountId, string? phoneNumber, string? telegramUserId, CancellationToken cancellationToken = default)
        => UpdateAccountAsync("phone_number=$phone,telegram_user_id=$user", accountId, cancellationToken, ("$phone", phoneNumber), ("$user", telegramUserId));

    /// <summary>
    /// The bool is bound as a parameter and stored in the INTEGER column that ReadAccount reads
    /// with GetBoolean.
    /// </summary>
    public Task SetBackgroundSyncAsync(Guid accountId, bool enabled, CancellationToken cancellationToken = default)
        => UpdateAccountAsync("background_sync=$enabled", accountId, cancellationToken, ("$enabled", enabled));

    /// <summary>Removes the row with its storage exceptions, and the free-collection choice if it named this account.</summary>
    public Task DeleteAccountAsync(Guid accountId, CancellationToken cancellationToken = default)
        => ExecuteAsync("""
            DELETE FROM accounts WHERE id=$id;
            DELETE FROM host_state WHERE key=$free AND value=$id;
            """, cancellationToken, ("$id", Key(accountId)), ("$free", FreeAccountKey));

    /// <summary>
    /// A missing row or a NULL value gives StoragePolicy.Default instead of null.
    /// </summary>
    public async Task<StoragePolicy> GetStoragePolicyAsync(CancellationToken cancellationToken = default)
        => await GetJsonAsync<StoragePolicy>(StoragePolicyKey, cancellationToken) ?? StoragePolicy.Default;

    /// <summary>
    /// The whole policy replaces the stored JSON, including MinimumFreeBytes as last set by
    /// SetDiskReserveAsync.
    /// </summary>
    public Task SaveStoragePolicyAsync(StoragePolicy policy, CancellationToken cancellationToken = default)
        => SetStateAsync(StoragePolicyKey, JsonSerializer.Serialize(policy), cancellationToken);

    /// <summary>
    /// Zero is allowed and means no reserve; only negative values are rejected.
    /// </summary>
    public Task SetDiskReserveAsync(long minimumFreeBytes, CancellationToken cancellationToken = default)
    {
        // Checked before any SQL runs, so a bad value never touches the row.
        if (minimumFreeBytes < 0) throw new ArgumentOutOfRangeException(nameof(minimumFreeBytes), "磁盘保留空间不能小于 0。");
        // Only the reserve changes; an unsaved policy starts from the defaults.
        return ExecuteAsync("""
            INSERT INTO host_state(key,value,updated_at) VALUES($key,json_set($default,'$.MinimumFreeBytes',$bytes),$now)
            ON CONFLICT(key) DO UPDATE SET value=json_set(value,'$.MinimumFreeBytes',$bytes),updated_at=excluded.updated_at
            """, cancellationToken, ("$key", StoragePolicyKey), ("$default", JsonSerializer.Serialize(StoragePolicy.Default)),
            ("$bytes", minimumFreeBytes), ("$now", SqliteHelpers.ToDb(DateTimeOffset.UtcNow)));
    }

    /// <summary>
    /// With nothing saved, the list is AppPaths' default single primary location. The primary
    /// always reports the current data root.
    /// </summary>
    public async Task<IReadOnlyList<StorageLocation>> GetStorageLocationsAsync(CancellationToken cancellationToken = default)
    {
        // For the primary entry, the stored path is replaced by the current data root, whatever
        // was saved. The limit and action columns may be NULL, which reads as null.
        var saved = await QueryAsync("SELECT id,path,limit_bytes,enabled,limit_action FROM storage_locations ORDER BY position",
            r => new StorageLocation(r.GetString(0), r.GetString(0) == StoragePaths.PrimaryId ? paths.DataRoot : r.GetString(1),
                r.IsDBNull(2) ? null : r.GetInt64(2), r.GetBoolean(3), r.IsDBNull(4) ? null : (StorageLimitAction)r.GetInt32(4)),
            cancellationToken);
        // An empty table falls back to one enabled primary location at the data root, with no
        // limit and no action.
        IReadOnlyList<StorageLocation> locations = saved.Count > 0 ? saved : [new StorageLocation(StoragePaths.PrimaryId, paths.DataRoot, null, true, null)];
        // The list is pushed into paths on every read, not just the first, so the two always agree
        // after this call.
        paths.ConfigureStorageLocations(locations);
        return locations;
    }

    /// <summary>
    /// Replaces the whole list. The list index becomes the position, so the next read returns the
    /// caller's order. An empty list clears the table, and the next read falls back to the default
    /// primary.
    /// </summary>
    public async Task SaveStorageLocationsAsync(IReadOnlyList<StorageLocation> locations, CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken);
        await using var transaction = connection.BeginTransaction();
        // Clearing first inside the same transaction is what makes this a replace. Without it, ids
        // already stored would break the UNIQUE constraint.
        await ExecuteAsync(connection, transaction, "DELETE FROM storage_locations", cancellationToken);
        // Position i starts at 0, so for a two-entry list the first is stored at 0 and the second
        // at 1.
        for (var i = 0; i < locations.Count; i++)
        {
            var location = locations[i];
            await ExecuteAsync(connection, transaction, """
                INSERT INTO storage_locations(position,id,path,limit_bytes,enabled,limit_action) VALUES($position,$id,$path,$limit,$enabled,$action)
                """, cancellationToken, ("$position", i), ("$id", location.Id), ("$path", location.Path), ("$limit", location.LimitBytes),
                ("$enabled", location.Enabled), ("$action", (int?)location.LimitAction));
        }
        // If any insert throws, the transaction is disposed without commit and the old list stays.
        await transaction.CommitAsync(cancellationToken);
        // paths is updated only after the commit, so its list changes only when the stored list
        // did.
        paths.ConfigureStorageLocations(locations);
    }

    /// <summary>
    /// Rules come back in creation order; account ids are parsed back from their stored text.
    /// </summary>
    public async Task<IReadOnlyList<StorageExceptionRule>> GetStorageExceptionsAsync(CancellationToken cancellationToken = default)
        => await QueryAsync("SELECT account_id,chat_id,chat_title,created_at FROM storage_exceptions ORDER BY created_at",
            r => new StorageExceptionRule(Guid.Parse(r.GetString(0)), r.GetInt64(1), SqliteHelpers.NullableString(r, "chat_title"),
                SqliteHelpers.FromDbDate(r, "created_at")), cancellationToken);

    /// <summary>Re-adding a rule updates its title and keeps the original creation time.</summary>
    public Task UpsertStorageExceptionAsync(StorageExceptionRule rule, CancellationToken cancellationToken = default)
        => ExecuteAsync("""
            INSERT INTO storage_exceptions(account_id,chat_id,chat_title,created_at) VALUES($account,$chat,$title,$created)
            ON CONFLICT(account_id,chat_id) DO UPDATE SET chat_title=excluded.chat_title
            """, cancellationToken, ("$account", Key(rule.AccountId)), ("$chat", rule.ChatId), ("$title", rule.ChatTitle),
            ("$created", SqliteHelpers.ToDb(rule.CreatedAt)));

    /// <summary>
    /// Deleting a rule that does not exist is not an error; the row count is ignored.
    /// </summary>
    public Task DeleteStorageExceptionAsync(Guid accountId, long chatId, CancellationToken cancellationToken = default)
        => ExecuteAsync("DELETE FROM storage_exceptions WHERE account_id=$account AND chat_id=$chat", cancellationToken,
            ("$account", Key(accountId)), ("$chat", chatId));

    /// <summary>
    /// RETURNING gives back the new AUTOINCREMENT sequence, and Single holds because exactly one
    /// row is inserted. The returned value is the cursor a reader passes to GetChangesAsync to see
    /// events after this one.
    /// </summary>
    public async Task<long> AppendChangeAsync(ChangeEvent change, CancellationToken cancellationToken = default)
        => (await QueryAsync("""
            INSERT INTO change_log(event,account_id,chat_id,message_id,task_id,status,percent,created_at,payload_json)
            VALUES($event,$account,$chat,$message,$task,$status,$percent,$created,$payload) RETURNING sequence
            """, r => r.GetInt64(0), cancellationToken, ("$event", change.Event), ("$account", Key(change.AccountId)),
            ("$chat", change.ChatId), ("$message", change.MessageId), ("$task", change.TaskId), ("$status", change.Status),
            ("$percent", change.Percent), ("$created", SqliteHelpers.ToDb(change.CreatedAt)), ("$payload", change.PayloadJson))).Single();

    /// <summary>
    /// Cursor paging: pass 0 for the start, then the last sequence seen. For example, with after 10
    /// and limit 3 this returns the next three sequences above 10. AUTOINCREMENT never reuses a
    /// sequence, so a cursor never sees an old number again.
    /// </summary>
    public async Task<IReadOnlyList<ChangeEvent>> GetChangesAsync(long after, int limit, CancellationToken cancellationToken = default)
        => await QueryAsync("""
            SELECT sequence,event,account_id,chat_id,message_id,task_id,status,percent,created_at,payload_json
            FROM change_log WHERE sequence>$after ORDER BY sequence LIMIT $limit
            """, r => new ChangeEvent(r.GetInt64(0), r.GetString(1), r.IsDBNull(2) ? null : Guid.Parse(r.GetString(2)),
                SqliteHelpers.NullableString(r, "chat_id"), SqliteHelpers.NullableString(r, "message_id"), SqliteHelpers.NullableString(r, "task_id"),
                SqliteHelpers.NullableString(r, "status"), r.IsDBNull(7) ? null : r.GetDouble(7), SqliteHelpers.FromDbDate(r, "created_at"),
                SqliteHelpers.NullableString(r, "payload_json")), cancellationToken, ("$after", after), ("$limit", limit));

    /// <summary>A pause is a host_state row holding the reason (possibly null); lifting it removes the row.</summary>
    public Task SetCollectionPauseAsync(bool paused, string? reason, CancellationToken cancellationToken = default)
        => paused ? SetStateAsync(PauseKey, reason, cancellationToken)
            : ExecuteAsync("DELETE FROM host_state WHERE key=$key", cancellationToken, ("$key", PauseKey));

    /// <summary>
    /// Paused is true whenever the row exists, even when the stored reason is NULL. The key is the
    /// primary key, so SingleOrDefault sees at most one value.
    /// </summary>
    public async Task<(bool Paused, string? Reason)> GetCollectionPauseAsync(CancellationToken cancellationToken = default)
    {
        // The value is read as nullable, so a pause saved without a reason comes back as (true,
        // null).
        var rows = await QueryAsync("SELECT value FROM host_state WHERE key=$key", r => SqliteHelpers.NullableString(r, "value"),
            cancellationToken, ("$key", PauseKey));
        return (rows.Count > 0, rows.SingleOrDefault());
    }

    /// <summary>
    /// Each call appends a new row stamped with the current UTC time; nothing is updated or
    /// removed.
    /// </summary>
    public Task SaveAuditAsync(string action, Guid? accountId, long affectedItems, long affectedBytes, string details, CancellationToken cancellationToken = default)
        => ExecuteAsync("""
            INSERT INTO audit_log(action,account_id,affected_items,affected_bytes,details,created_at) VALUES($action,$account,$items,$bytes,$details,$now)
            """, cancellationToken, ("$action", action), ("$account", Key(accountId)), ("$items", affectedItems), ("$bytes", affectedBytes),
            ("$details", details), ("$now", SqliteHelpers.ToDb(DateTimeOffset.UtcNow)));

    /// <summary>Eight characters without look-alikes (no 0/O, 1/I); expired codes are dropped on the way.</summary>
    public async Task<string> CreatePairingCodeAsync(DateTimeOffset expiresAt, CancellationToken cancellationToken = default)
    {
        // RandomNumberGenerator picks each of the 8 characters from a 32-symbol set, giving 32^8,
        // about 1.1 trillion, possible codes. If the code matches a stored, unexpired one, the
        // primary key rejects the insert.
        var code = RandomNumberGenerator.GetString("ABCDEFGHJKLMNPQRSTUVWXYZ23456789", 8);
        // Expired codes are removed before the new one is added, so the table keeps only codes
        // whose expiry is still ahead, plus redeemed ones that have not expired yet.
        await ExecuteAsync("""
            DELETE FROM pairing_codes WHERE expires_at<=$now;
            INSERT INTO pairing_codes(code,expires_at,created_at) VALUES($code,$expires,$now);
            """, cancellationToken, ("$code", code), ("$expires", SqliteHelpers.ToDb(expiresAt)), ("$now", SqliteHelpers.ToDb(DateTimeOffset.UtcNow)));
        // The caller gets the code in the same upper-case form that redemption compares against.
        return code;
    }

    /// <summary>A code pairs one device, once, before it expires; the device is stored in the same transaction.</summary>
    public async Task<Guid?> RedeemPairingCodeAsync(string code, string deviceName, string tokenHash, CancellationToken cancellationToken = default)
    {
        // The device id is made up front so the code row and the device row carry the same id.
        var deviceId = Guid.NewGuid();
        // One timestamp serves as the redemption time, the device's created and last-seen times,
        // and the expiry comparison.
        var now = SqliteHelpers.ToDb(DateTimeOffset.UtcNow);
        // Both statements share one connection and one transaction, so a code is never marked
        // redeemed without its device row.
        await using var connection = await OpenAsync(cancellationToken);
        await using var transaction = connection.BeginTransaction();
        // Exactly one row must change: an unknown code, a used code or an expired code changes
        // none. Input is trimmed and upper-cased, so " abcd2345 " matches "ABCD2345".
        if (await ExecuteAsync(connection, transaction, """
                UPDATE pairing_codes SET redeemed_at=$now,device_id=$device WHERE code=$code AND redeemed_at IS NULL AND expires_at>$now
                """, cancellationToken, ("$now", now), ("$device", Key(deviceId)), ("$code", code.Trim().ToUpperInvariant())) != 1)
            return null;
        // token_hash is UNIQUE, so reusing a hash throws here, and the uncommitted code update is
        // rolled back with it.
        await ExecuteAsync(connection, transaction, """
            INSERT INTO paired_devices(id,name,token_hash,created_at,last_seen_at) VALUES($device,$name,$hash,$now,$now)
            """, cancellationToken, ("$device", Key(deviceId)), ("$name", deviceName.Trim()), ("$hash", tokenHash), ("$now", now));
        // Only after the commit is the code spent and the device stored.
        await transaction.CommitAsync(cancellationToken);
        // The caller gets back the same id that was stored on both the code and the device.
        return deviceId;
    }

    /// <summary>A valid token also stamps the device's last-seen time, as PlaybackGridStore.Device does.</summary>
    public async Task<bool> ValidateDeviceTokenAsync(string tokenHash, CancellationToken cancellationToken = default)
        => (await QueryAsync("UPDATE paired_devices SET last_seen_at=$now WHERE token_hash=$hash AND revoked=0 RETURNING id",
            r => r.GetString(0), cancellationToken, ("$hash", tokenHash), ("$now", SqliteHelpers.ToDb(DateTimeOffset.UtcNow)))).Count > 0;

    /// <summary>
    /// Revoked devices are listed too; rowid keeps the order stable for devices paired at the same
    /// stored time.
    /// </summary>
    public async Task<IReadOnlyList<PairedDevice>> GetDevicesAsync(CancellationToken cancellationToken = default)
        => await QueryAsync("SELECT id,name,created_at,last_seen_at,revoked FROM paired_devices ORDER BY created_at,rowid",
            r => new PairedDevice(Guid.Parse(r.GetString(0)), r.GetString(1), SqliteHelpers.FromDbDate(r, "created_at"),
                SqliteHelpers.FromDbDate(r, "last_seen_at"), r.GetBoolean(4)), cancellationToken);

    /// <summary>
    /// Revoking is a flag, not a delete: the device stays listed, and ValidateDeviceTokenAsync
    /// stops matching it because of revoked=0. An unknown id is not an error.
    /// </summary>
    public Task RevokeDeviceAsync(Guid deviceId, CancellationToken cancellationToken = default)
        => ExecuteAsync("UPDATE paired_devices SET revoked=1 WHERE id=$id", cancellationToken, ("$id", Key(deviceId)));

    /// <summary>An unknown account reads the default count.</summary>
    public async Task<int> GetDownloadSegmentsAsync(Guid accountId, CancellationToken cancellationToken = default)
        => (await QueryAsync("SELECT download_segments FROM accounts WHERE id=$id", r => r.GetInt32(0), cancellationToken,
            ("$id", Key(accountId)))).SingleOrDefault(DownloadSegmentCount.Default);

    /// <summary>
    /// The range is checked here, before UpdateAccountAsync; an unknown account still throws
    /// KeyNotFoundException afterwards.
    /// </summary>
    public Task SaveDownloadSegmentsAsync(Guid accountId, int segments, CancellationToken cancellationToken = default)
    {
        // The bounds come from DownloadSegmentCount, so this check and the message always quote
        // the same range.
        if (!DownloadSegmentCount.IsValid(segments))
            throw new ArgumentOutOfRangeException(nameof(segments), $"下载分段数必须在 {DownloadSegmentCount.Minimum} 到 {DownloadSegmentCount.Maximum} 之间。");
        return UpdateAccountAsync("download_segments=$segments", accountId, cancellationToken, ("$segments", segments));
    }

    /// <summary>
    /// Every ui.* row is loaded in one query, and each setting is parsed from its own key.
    /// </summary>
    public async Task<UiPreferences> GetUiPreferencesAsync(CancellationToken cancellationToken = default)
    {
        // A NULL value (a share language saved as null) reads as the default.
        var values = (await QueryAsync("SELECT key,value FROM host_state WHERE key LIKE 'ui.%'",
            r => (Key: r.GetString(0), Value: SqliteHelpers.NullableString(r, "value")), cancellationToken))
            .Where(x => x.Value is not null).ToDictionary(x => x.Key, x => x.Value!);
        // A freshly constructed UiPreferences supplies the value for every key that is missing or
        // NULL.
        var defaults = new UiPreferences();
        // Booleans were written with bool.ToString as "True" or "False", which bool.Parse reads
        // back. The delay was written with the invariant culture and is parsed the same way.
        return new UiPreferences(
            values.TryGetValue("ui.privacy_mode", out var privacy) ? bool.Parse(privacy) : defaults.PrivacyModeEnabled,
            values.TryGetValue("ui.privacy_reveal_delay_ms", out var delay) ? int.Parse(delay, System.Globalization.CultureInfo.InvariantCulture) : defaults.PrivacyRevealDelayMs,
            values.TryGetValue("ui.media_sound", out var sound) ? bool.Parse(sound) : defaults.MediaSoundEnabled,
            values.GetValueOrDefault("ui.invite_share_language", defaults.InviteShareLanguage),
            values.TryGetValue("ui.check_in_reminder", out var reminder) ? bool.Parse(reminder) : defaults.CheckInReminder);
    }

    /// <summary>Campaign id to "later" (put off) or "seen" (dismissed) for one scope.</summary>
    public async Task<Dictionary<string, string>> GetActivityImpressionsAsync(string scope, CancellationToken cancellationToken = default)
        => (await QueryAsync("SELECT campaign,later FROM activity_impressions WHERE scope=$scope",
            r => (Campaign: r.GetString(0), Later: r.GetBoolean(1)), cancellationToken, ("$scope", scope)))
            .ToDictionary(x => x.Campaign, x => x.Later ? "later" : "seen");

    /// <summary>
    /// The later flag and its time are overwritten; a first save creates the row.
    /// </summary>
    public Task SaveActivityImpressionAsync(string scope, string campaign, bool later, CancellationToken cancellationToken = default)
        => ExecuteAsync("""
            INSERT INTO activity_impressions(scope,campaign,later,updated_at) VALUES($scope,$campaign,$later,$now)
            ON CONFLICT(scope,campaign) DO UPDATE SET later=excluded.later,updated_at=excluded.updated_at
            """, cancellationToken, ("$scope", scope), ("$campaign", campaign), ("$later", later), ("$now", SqliteHelpers.ToDb(DateTimeOffset.UtcNow)));

    /// <summary>
    /// The delay is checked before either write, so a negative value leaves both settings
    /// unchanged.
    /// </summary>
    public async Task SavePrivacyPreferencesAsync(bool enabled, int revealDelayMs, CancellationToken cancellationToken = default)
    {
        if (revealDelayMs < 0) throw new ArgumentOutOfRangeException(nameof(revealDelayMs), "显示延迟不能小于 0。");
        // Saved as "True" or "False", the form GetUiPreferencesAsync parses.
        await SetStateAsync("ui.privacy_mode", enabled.ToString(), cancellationToken);
        // The invariant culture keeps the digits free of culture-specific formatting, matching the
        // parse on read.
        await SetStateAsync("ui.privacy_reveal_delay_ms", revealDelayMs.ToString(System.Globalization.CultureInfo.InvariantCulture), cancellationToken);
    }

    /// <summary>
    /// Stored as "True" or "False" under ui.media_sound.
    /// </summary>
    public Task SaveMediaSoundPreferenceAsync(bool enabled, CancellationToken cancellationToken = default)
        => SetStateAsync("ui.media_sound", enabled.ToString(), cancellationToken);

    /// <summary>
    /// Stored as "True" or "False" under ui.check_in_reminder.
    /// </summary>
    public Task SaveCheckInReminderAsync(bool enabled, CancellationToken cancellationToken = default)
        => SetStateAsync("ui.check_in_reminder", enabled.ToString(), cancellationToken);

    /// <summary>
    /// Stored as given, without trimming or checking.
    /// </summary>
    public Task SaveInviteShareLanguageAsync(string language, CancellationToken cancellationToken = default)
        => SetStateAsync("ui.invite_share_language", language, cancellationToken);

    /// <summary>
    /// Without a saved row, MediaHeatWeights.Default is returned.
    /// </summary>
    public async Task<MediaHeatWeights> GetMediaHeatWeightsAsync(CancellationToken cancellationToken = default)
        => await GetJsonAsync<MediaHeatWeights>(HeatWeightsKey, cancellationToken) ?? MediaHeatWeights.Default;

    /// <summary>
    /// What is stored is the value Validate returns, not the argument itself.
    /// </summary>
    public Task SaveMediaHeatWeightsAsync(MediaHeatWeights weights, CancellationToken cancellationToken = default)
        => SetStateAsync(HeatWeightsKey, JsonSerializer.Serialize(weights.Validate()), cancellationToken);

    /// <summary>
    /// Without a saved row, a newly constructed policy is returned.
    /// </summary>
    public async Task<HotDownloadPolicy> GetHotDownloadPolicyAsync(CancellationToken cancellationToken = default)
        => await GetJsonAsync<HotDownloadPolicy>(HotPolicyKey, cancellationToken) ?? new HotDownloadPolicy();

    /// <summary>
    /// As with the heat weights, the value Validate returns is what gets serialized.
    /// </summary>
    public Task SaveHotDownloadPolicyAsync(HotDownloadPolicy policy, CancellationToken cancellationToken = default)
        => SetStateAsync(HotPolicyKey, JsonSerializer.Serialize(policy.Validate()), cancellationToken);

    /// <summary>
    /// The job row and all its items are inserted in one transaction, so a job never appears with
    /// only some of its items. Progress counts are not stored: JobSql derives them from the item
    /// states.
    /// </summary>
    public async Task CreateInteractionRefreshJobAsync(InteractionRefreshJob job, IReadOnlyList<InteractionRefreshJobItem> items, CancellationToken cancellationToken = default)
    {
        // The connection opened here stays open for the whole transaction and is disposed at the
        // end of the method.
        await using var connection = await OpenAsync(cancellationToken);
        await using var transaction = connection.BeginTransaction();
        await ExecuteAsync(connection, transaction, """
            INSERT INTO interaction_refresh_jobs(id,account_id,all_accounts,media_kind,only_missing,stale_only,apply_hot_rule,state,
              queued_download_count,created_at,updated_at,started_at,completed_at,last_error)
            VALUES($id,$account,$all,$kind,$missing,$stale,$hot,$state,$queued,$created,$updated,$started,$completed,$error)
            """, cancellationToken, ("$id", Key(job.Id)), ("$account", Key(job.AccountId)), ("$all", job.AllAccounts), ("$kind", job.MediaKind),
            ("$missing", job.OnlyMissing), ("$stale", job.StaleOnly), ("$hot", job.ApplyHotRule), ("$state", (int)job.State),
            ("$queued", job.QueuedDownloadCount), ("$created", SqliteHelpers.ToDb(job.CreatedAt)), ("$updated", SqliteHelpers.ToDb(job.UpdatedAt)),
            ("$started", SqliteHelpers.ToDb(job.StartedAt)), ("$completed", SqliteHelpers.ToDb(job.CompletedAt)), ("$error", job.LastError));
        // Each item is its own INSERT. A repeated position in one job breaks the (job_id,
        // position) key and rolls back the whole job.
        foreach (var item in items)
            await ExecuteAsync(connection, transaction, """
                INSERT INTO interaction_refresh_items(job_id,position,account_id,media_id,chat_id,message_id,state,error,processed_at)
                VALUES($job,$position,$account,$media,$chat,$message,$state,$error,$processed)
                """, cancellationToken, ("$job", Key(job.Id)), ("$position", item.Position), ("$account", Key(item.AccountId)),
                ("$media", item.MediaId), ("$chat", item.ChatId), ("$message", item.MessageId), ("$state", (int)item.State),
                ("$error", item.Error), ("$processed", SqliteHelpers.ToDb(item.ProcessedAt)));
        // Only after this commit can the job and its items be read.
        await transaction.CommitAsync(cancellationToken);
    }

    /// <summary>
    /// LEFT JOIN with count(i.position) gives a job with no items a total of 0. GROUP BY j.id is
    /// what turns the aggregates into per-job counts. Example: items in states Pending, Succeeded
    /// and Failed give total 3, processed 2, succeeded 1 and failed 1.
    /// </summary>
    public async Task<InteractionRefreshJob?> GetInteractionRefreshJobAsync(Guid jobId, CancellationToken cancellationToken = default)
        => (await QueryJobsAsync("WHERE j.id=$id GROUP BY j.id", cancellationToken, ("$id", Key(jobId)))).SingleOrDefault();

    /// <summary>The newest job still queued, running or paused.</summary>
    public async Task<InteractionRefreshJob?> GetActiveInteractionRefreshJobAsync(CancellationToken cancellationToken = default)
        => (await QueryJobsAsync("WHERE j.state IN ($queued,$running,$paused) GROUP BY j.id ORDER BY j.created_at DESC LIMIT 1", cancellationToken,
            ("$queued", (int)InteractionRefreshJobState.Queued), ("$running", (int)InteractionRefreshJobState.Running),
            ("$paused", (int)InteractionRefreshJobState.Paused))).SingleOrDefault();

    /// <summary>
    /// Reads one page of a job's items in one state, in position order, such as the next Pending
    /// ones to process.
    /// </summary>
    public async Task<IReadOnlyList<InteractionRefreshJobItem>> GetInteractionRefreshJobItemsAsync(Guid jobId, InteractionRefreshItemState state, int limit, CancellationToken cancellationToken = default)
        => await QueryItemsAsync("WHERE job_id=$job AND state=$state ORDER BY position LIMIT $limit", cancellationToken,
            ("$job", Key(jobId)), ("$state", (int)state), ("$limit", limit));

    /// <summary>
    /// Every item of the job in position order, whatever its state.
    /// </summary>
    public async Task<IReadOnlyList<InteractionRefreshJobItem>> GetAllInteractionRefreshJobItemsAsync(Guid jobId, CancellationToken cancellationToken = default)
        => await QueryItemsAsync("WHERE job_id=$job ORDER BY position", cancellationToken, ("$job", Key(jobId)));

    /// <summary>Running stamps the first start; Completed, Failed and Cancelled stamp the end.</summary>
    public Task UpdateInteractionRefreshJobStateAsync(Guid jobId, InteractionRefreshJobState state, string? error = null, CancellationToken cancellationToken = default)
        => ExecuteAsync("""
            UPDATE interaction_refresh_jobs SET state=$state,last_error=$error,updated_at=$now,
              started_at=CASE WHEN $state=$running THEN coalesce(started_at,$now) ELSE started_at END,
              completed_at=CASE WHEN $state IN ($completed,$failed,$cancelled) THEN $now ELSE completed_at END
            WHERE id=$id
            """, cancellationToken, ("$id", Key(jobId)), ("$state", (int)state), ("$error", error), ("$now", SqliteHelpers.ToDb(DateTimeOffset.UtcNow)),
            ("$running", (int)InteractionRefreshJobState.Running), ("$completed", (int)InteractionRefreshJobState.Completed),
            ("$failed", (int)InteractionRefreshJobState.Failed), ("$cancelled", (int)InteractionRefreshJobState.Cancelled));

    /// <summary>
    /// Overwrites the count rather than adding to it, and refreshes updated_at.
    /// </summary>
    public Task UpdateInteractionRefreshJobQueuedDownloadsAsync(Guid jobId, long count, CancellationToken cancellationToken = default)
        => ExecuteAsync("UPDATE interaction_refresh_jobs SET queued_download_count=$count,updated_at=$now WHERE id=$id", cancellationToken,
            ("$id", Key(jobId)), ("$count", count), ("$now", SqliteHelpers.ToDb(DateTimeOffset.UtcNow)));

    /// <summary>
    /// The item's state, error and processed time are set together with the job's updated_at.
    /// processed_at is stamped on every call, even when the state set is Pending.
    /// </summary>
    public Task UpdateInteractionRefreshJobItemAsync(Guid jobId, int position, InteractionRefreshItemState state, string? error = null, CancellationToken cancellationToken = default)
        => ExecuteAsync("""
            UPDATE interaction_refresh_items SET state=$state,error=$error,processed_at=$now WHERE job_id=$job AND position=$position;
            UPDATE interaction_refresh_jobs SET updated_at=$now WHERE id=$job;
            """, cancellationToken, ("$job", Key(jobId)), ("$position", position), ("$state", (int)state), ("$error", error),
            ("$now", SqliteHelpers.ToDb(DateTimeOffset.UtcNow)));

    /// <summary>
    /// A run and its items are stored as JSON in one transaction. created_at and position are
    /// copied into columns so the rows can be ordered without parsing JSON.
    /// </summary>
    public async Task CreateHotDownloadRunAsync(HotDownloadRun run, IReadOnlyList<HotDownloadRunItem> items, CancellationToken cancellationToken = default)
    {
        // One connection and one transaction cover the run row and all its item rows.
        await using var connection = await OpenAsync(cancellationToken);
        await using var transaction = connection.BeginTransaction();
        // The run is serialized whole; GetHotDownloadRunsAsync rebuilds it from this JSON alone.
        await ExecuteAsync(connection, transaction, "INSERT INTO hot_download_runs(id,created_at,run_json) VALUES($id,$created,$run)", cancellationToken,
            ("$id", Key(run.Id)), ("$created", SqliteHelpers.ToDb(run.CreatedAt)), ("$run", JsonSerializer.Serialize(run)));
        // A repeated item position in one run breaks the (run_id, position) key and rolls back the
        // whole run.
        foreach (var item in items)
            await ExecuteAsync(connection, transaction, "INSERT INTO hot_download_run_items(run_id,position,item_json) VALUES($run,$position,$item)",
                cancellationToken, ("$run", Key(run.Id)), ("$position", item.Position), ("$item", JsonSerializer.Serialize(item)));
        // Until this commit, neither the run nor its items can be read.
        await transaction.CommitAsync(cancellationToken);
    }

    /// <summary>
    /// Newest runs first, with rowid DESC breaking ties so that runs saved at the same stored time
    /// come back latest first.
    /// </summary>
    public async Task<IReadOnlyList<HotDownloadRun>> GetHotDownloadRunsAsync(int limit, CancellationToken cancellationToken = default)
        => await QueryAsync("SELECT run_json FROM hot_download_runs ORDER BY created_at DESC,rowid DESC LIMIT $limit",
            r => JsonSerializer.Deserialize<HotDownloadRun>(r.GetString(0))!, cancellationToken, ("$limit", limit));

    /// <summary>
    /// Items come back in their stored position order, each rebuilt from its JSON.
    /// </summary>
    public async Task<IReadOnlyList<HotDownloadRunItem>> GetHotDownloadRunItemsAsync(Guid runId, CancellationToken cancellationToken = default)
        => await QueryAsync("SELECT item_json FROM hot_download_run_items WHERE run_id=$run ORDER BY position",
            r => JsonSerializer.Deserialize<HotDownloadRunItem>(r.GetString(0))!, cancellationToken, ("$run", Key(runId)));

    /// <summary>
    /// The caller's filter and ordering are appended after JobSql, and the five item-state
    /// parameters are added to the caller's. Ordinals 8 through 14 are the derived counts followed
    /// by queued_download_count.
    /// </summary>
    private Task<List<InteractionRefreshJob>> QueryJobsAsync(string tail, CancellationToken cancellationToken, params (string Name, object? Value)[] values)
        => QueryAsync(JobSql + " " + tail, r => new InteractionRefreshJob(Guid.Parse(r.GetString(0)), r.IsDBNull(1) ? null : Guid.Parse(r.GetString(1)),
                r.GetBoolean(2), r.GetString(3), r.GetBoolean(4), r.GetBoolean(5), r.GetBoolean(6), (InteractionRefreshJobState)r.GetInt32(7),
                r.GetInt64(8), r.GetInt64(9), r.GetInt64(10), r.GetInt64(11), r.GetInt64(12), r.GetInt64(13), r.GetInt64(14),
                SqliteHelpers.FromDbDate(r, "created_at"), SqliteHelpers.FromDbDate(r, "updated_at"), SqliteHelpers.FromNullableDbDate(r, "started_at"),
                SqliteHelpers.FromNullableDbDate(r, "completed_at"), SqliteHelpers.NullableString(r, "last_error")), cancellationToken,
            [.. values, ("$pending", (int)InteractionRefreshItemState.Pending), ("$succeeded", (int)InteractionRefreshItemState.Succeeded),
                ("$unavailable", (int)InteractionRefreshItemState.Unavailable), ("$notFound", (int)InteractionRefreshItemState.NotFound),
                ("$failed", (int)InteractionRefreshItemState.Failed)]);

    /// <summary>
    /// The caller's tail supplies the WHERE, ORDER BY and LIMIT; the columns are read by ordinal in
    /// the order of this SELECT.
    /// </summary>
    private Task<List<InteractionRefreshJobItem>> QueryItemsAsync(string tail, CancellationToken cancellationToken, params (string Name, object? Value)[] values)
        => QueryAsync("SELECT job_id,position,account_id,media_id,chat_id,message_id,state,error,processed_at FROM interaction_refresh_items " + tail,
            r => new InteractionRefreshJobItem(Guid.Parse(r.GetString(0)), r.GetInt32(1), Guid.Parse(r.GetString(2)), r.GetString(3), r.GetInt64(4),
                r.GetInt64(5), (InteractionRefreshItemState)r.GetInt32(6), SqliteHelpers.NullableString(r, "error"),
                SqliteHelpers.FromNullableDbDate(r, "processed_at")), cancellationToken, values);

    /// <summary>
    /// Ordinals follow AccountColumns; nullable text and date columns are read by name so a NULL
    /// becomes null.
    /// </summary>
    private static AccountSummary ReadAccount(SqliteDataReader r) => new(Guid.Parse(r.GetString(0)), r.GetString(1),
        SqliteHelpers.NullableString(r, "phone_number"), SqliteHelpers.NullableString(r, "telegram_user_id"), (AccountRuntimeState)r.GetInt32(4),
        r.GetBoolean(5), SqliteHelpers.FromDbDate(r, "created_at"), SqliteHelpers.FromNullableDbDate(r, "last_connected_at"),
        SqliteHelpers.NullableString(r, "last_error"));

    /// <summary>
    /// Null, empty and whitespace-only names are rejected; anything else is stored without
    /// surrounding spaces.
    /// </summary>
    private static string AccountName(string displayName)
        => string.IsNullOrWhiteSpace(displayName) ? throw new ArgumentException("账号名称不能为空。") : displayName.Trim();

    /// <summary>
    /// The assignment text is put into the SQL as is, while every value goes in as a parameter; $id
    /// is added last. If no row matches, for example after the account was deleted, the method
    /// throws KeyNotFoundException instead of doing nothing.
    /// </summary>
    private async Task UpdateAccountAsync(string assignments, Guid accountId, CancellationToken cancellationToken, params (string Name, object? Value)[] values)
    {
        if (await ExecuteAsync($"UPDATE accounts SET {assignments} WHERE id=$id", cancellationToken, [.. values, ("$id", Key(accountId))]) == 0)
            throw new KeyNotFoundException("账号不存在。");
    }

    /// <summary>
    /// Every Guid column is written and matched in this hyphenated "D" form, so SQL text equality
    /// finds the row.
    /// </summary>
    private static string Key(Guid id) => id.ToString("D");
    /// <summary>
    /// A null id stays null, so optional account columns can be left empty.
    /// </summary>
    private static string? Key(Guid? id) => id?.ToString("D");

    /// <summary>
    /// Both a missing key and a stored NULL give null; the key is the primary key, so at most one
    /// row matches.
    /// </summary>
    private async Task<string?> GetStateAsync(string key, CancellationToken cancellationToken)
        => (await QueryAsync("SELECT value FROM host_state WHERE key=$key", r => SqliteHelpers.NullableString(r, "value"), cancellationToken,
            ("$key", key))).SingleOrDefault();

    /// <summary>
    /// One statement both creates a row and replaces one; each write also refreshes updated_at.
    /// </summary>
    private Task SetStateAsync(string key, string? value, CancellationToken cancellationToken)
        => ExecuteAsync("""
            INSERT INTO host_state(key,value,updated_at) VALUES($key,$value,$now)
            ON CONFLICT(key) DO UPDATE SET value=excluded.value,updated_at=excluded.updated_at
            """, cancellationToken, ("$key", key), ("$value", value), ("$now", SqliteHelpers.ToDb(DateTimeOffset.UtcNow)));

    /// <summary>
    /// Without a row, this returns null, and each caller substitutes its own default.
    /// </summary>
    private async Task<T?> GetJsonAsync<T>(string key, CancellationToken cancellationToken) where T : class
        => await GetStateAsync(key, cancellationToken) is { } json ? JsonSerializer.Deserialize<T>(json) : null;

    /// <summary>
    /// Runs InitializeAsync first so that any public call works against a built schema; the caller
    /// owns and disposes the connection it gets back.
    /// </summary>
    private async Task<SqliteConnection> OpenAsync(CancellationToken cancellationToken)
    {
        await InitializeAsync(cancellationToken);
        var connection = new SqliteConnection(_connectionString);
        await SqliteHelpers.ConfigureAsync(connection, cancellationToken);
        return connection;
    }

    /// <summary>
    /// One connection for one statement; the returned count is the number of rows changed, which
    /// UpdateAccountAsync checks.
    /// </summary>
    private async Task<int> ExecuteAsync(string sql, CancellationToken cancellationToken, params (string Name, object? Value)[] values)
    {
        await using var connection = await OpenAsync(cancellationToken);
        return await ExecuteAsync(connection, null, sql, cancellationToken, values);
    }

    /// <summary>
    /// With a transaction, the command joins it; with null, the statement commits on its own.
    /// </summary>
    private static async Task<int> ExecuteAsync(SqliteConnection connection, SqliteTransaction? transaction, string sql,
        CancellationToken cancellationToken, params (string Name, object? Value)[] values)
    {
        await using var command = SqliteHelpers.Command(connection, transaction, sql, values);
        return await command.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// Opens a connection, runs the query, maps every row with map, and returns the full list
    /// before the connection is disposed.
    /// </summary>
    private async Task<List<T>> QueryAsync<T>(string sql, Func<SqliteDataReader, T> map, CancellationToken cancellationToken,
        params (string Name, object? Value)[] values)
    {
        await using var connection = await OpenAsync(cancellationToken);
        return await SqliteHelpers.QueryAsync(connection, sql, map, cancellationToken, values);
    }
}
