/*
 * Keeps favourite copies of archived media that survive cleanup of the archive. An add checks the
 * account and media through that account's archive store and inserts a host-database row. It then
 * copies the local file at once through CopyAsync, or queues the media for download and leaves the
 * row waiting. Page and status reads first run CompleteWaitingAsync, so waiting rows are finished
 * lazily by whichever read comes next. Each database helper opens its own connection after host
 * initialisation; only RemoveAsync runs its two deletes in one transaction.
 */
using System.Globalization;
using System.Security.Cryptography;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using TgArchive.Core;

namespace TgArchive.Infrastructure;

/// <summary>
/// Local favourites: each one copies an archived media file into the favourites folder, stored
/// once per content hash (local_favorite_blobs) so the copy outlives any cleanup of the archive.
/// The favourites themselves are rows of local_favorites in the host database. A favourite asked
/// to wait for its download completes on the next page or status read after the file arrives.
/// </summary>
public sealed class LocalFavoriteService(
    IAppPaths paths,
    IHostStore host,
    IArchiveStoreFactory archives,
    StoragePool pool,
    IServiceProvider services) : ILocalFavoriteService
{
    /// <summary>
    /// Read takes the first seventeen columns by ordinal and the rest by name, so this order must
    /// match it. relative_path comes from the blob table.
    /// </summary>
    private const string Columns = """
        f.id,f.account_id,f.chat_id,f.message_id,f.media_id,f.chat_title,f.sender_name,f.caption,f.file_name,f.mime_type,
        f.media_kind,f.size_bytes,f.sent_at,f.added_at,f.updated_at,f.state,f.progress_percent,f.blob_sha256,f.error,b.relative_path
        """;
    /// <summary>
    /// The LEFT JOIN keeps waiting and failed favourites, which have no blob row; for them
    /// relative_path is null.
    /// </summary>
    private const string From = " FROM local_favorites f LEFT JOIN local_favorite_blobs b ON b.sha256=f.blob_sha256 ";
    /// <summary>
    /// The connection string is built once and reused by every connection this instance opens.
    /// </summary>
    private readonly string _connectionString = SqliteHelpers.CreateConnectionString(paths.HostDatabasePath);
    // Copies and removals are serialised so a blob is never deleted while another favourite takes it.
    private readonly SemaphoreSlim _blobGate = new(1, 1);

    /// <summary>
    /// This overload passes false, so media that is not yet on disk is rejected instead of queued.
    /// </summary>
    public Task<LocalFavoriteItem> AddAsync(Guid accountId, string mediaId, CancellationToken cancellationToken = default)
        => AddAsync(accountId, mediaId, false, cancellationToken);

    public async Task<LocalFavoriteItem> AddAsync(Guid accountId, string mediaId, bool downloadIfNeeded, CancellationToken cancellationToken = default)
    {
        // StoreAsync returns null for an account the host store does not know. It also initialises
        // the archive store before any media lookup.
        var store = await StoreAsync(accountId, cancellationToken) ?? throw new KeyNotFoundException("账号不存在。");
        var media = await store.GetMediaAsync(mediaId, cancellationToken) ?? throw new KeyNotFoundException("媒体不存在。");
        // Self-destructing media is rejected before the existing-favourite check, so such media
        // never returns a favourite.
        if (media.IsEphemeral) throw new ArgumentException("阅后即焚或限时媒体不能加入本地收藏。");
        // An existing favourite is returned as it stands, even when waiting or failed; no new copy
        // is attempted.
        if (await FindAsync(accountId, mediaId, cancellationToken) is { } existing) return existing;
        var source = await LocalFileAsync(media, cancellationToken);
        // Nothing is written when the add fails here.
        if (source is null && !downloadIfNeeded) throw new ArgumentException("该媒体尚未下载到本地，暂时无法加入收藏。");

        // If the message is missing, sender and caption stay null and the sent time falls back to
        // media.CapturedAt.
        var message = await store.GetMessageAsync(media.ChatId, media.MessageId, cancellationToken);
        var now = DateTimeOffset.UtcNow;
        // The row starts as WaitingForDownload at 0 percent even when a file is already present.
        // CopyAsync moves it on. An unknown chat gives an empty title.
        var item = new LocalFavoriteItem(Guid.NewGuid(), accountId, media.ChatId, media.MessageId, media.Id,
            (await store.GetChatAsync(media.ChatId, cancellationToken))?.Title ?? "", message?.SenderName, message?.Text,
            media.FileName, media.MimeType, Kind(media, message?.ContentType), media.SizeBytes, message?.SentAt ?? media.CapturedAt,
            now, now, LocalFavoriteState.WaitingForDownload, 0, null, null);
        // The conflict target needs a unique index on (account_id, media_id). Columns not listed
        // here take their table defaults.
        await ExecuteAsync("""
            INSERT INTO local_favorites(id,account_id,chat_id,message_id,media_id,chat_title,sender_name,caption,file_name,mime_type,
              media_kind,size_bytes,sent_at,added_at,updated_at,state)
            VALUES($id,$account,$chat,$message,$media,$title,$sender,$caption,$name,$mime,$kind,$size,$sent,$now,$now,$state)
            ON CONFLICT(account_id,media_id) DO NOTHING
            """, cancellationToken, ("$id", Key(item.Id)), ("$account", Key(accountId)), ("$chat", item.SourceChatId),
            ("$message", item.SourceMessageId), ("$media", mediaId), ("$title", item.ChatTitle), ("$sender", item.SenderName),
            ("$caption", item.Caption), ("$name", item.FileName), ("$mime", item.MimeType), ("$kind", item.MediaKind),
            ("$size", item.SizeBytes), ("$sent", SqliteHelpers.ToDb(item.SentAt)), ("$now", SqliteHelpers.ToDb(now)), ("$state", (int)item.State));
        // A concurrent add of the same media keeps the first row.
        var saved = (await FindAsync(accountId, mediaId, cancellationToken))!;
        // Another caller's row won the insert, so this call's Guid was never stored and that row
        // is returned unchanged.
        if (saved.Id != item.Id) return saved;
        // The copy's result is re-read from the database, so it may come back Failed rather than
        // Completed.
        if (source is not null) return await CopyAsync(saved, source, cancellationToken);
        // Waiting: the file goes to the front of the download queue, restarted unless it is
        // already queued or downloading.
        await store.SetMediaDownloadOriginAsync(mediaId, MediaDownloadOrigin.Immediate, cancellationToken);
        // A pending or running download is left alone. Any other state is reset, including
        // Downloaded when its file could not be found.
        if (media.LocalState is not (LocalMediaState.Pending or LocalMediaState.Downloading))
            await store.ResetDownloadAsync(mediaId, cancellationToken);
        // This row stays waiting until a later page or status read finds the file.
        return saved;
    }

    public async Task<LocalFavoritePage> GetPageAsync(LocalFavoriteQuery query, CancellationToken cancellationToken = default)
    {
        // Waiting rows are completed first so that state filters and the total already see files
        // that arrived since.
        await CompleteWaitingAsync(cancellationToken);
        // The constant filter keeps the joined WHERE clause valid when no other filter applies.
        var filters = new List<string> { "1=1" };
        var values = new List<(string, object?)>();
        // Guid.Empty means every account.
        if (query.AccountId != Guid.Empty) { filters.Add("f.account_id=$account"); values.Add(("$account", Key(query.AccountId))); }
        // A blank kind or "all" applies no kind filter.
        if (!string.IsNullOrWhiteSpace(query.Kind) && query.Kind != "all") { filters.Add("f.media_kind=$kind"); values.Add(("$kind", query.Kind)); }
        if (!string.IsNullOrWhiteSpace(query.Query))
        {
            // SQLite LIKE ignores case only for ASCII letters.
            filters.Add("(f.file_name LIKE $query OR f.chat_title LIKE $query OR coalesce(f.caption,'') LIKE $query OR coalesce(f.sender_name,'') LIKE $query)");
            // The trimmed text is wrapped in % on both sides. Any % or _ typed by the user still
            // acts as a wildcard.
            values.Add(("$query", "%" + query.Query.Trim() + "%"));
        }
        // CompletedOnly overrides State. With neither set, rows of every state are returned.
        if ((query.CompletedOnly ? LocalFavoriteState.Completed : query.State) is { } state) { filters.Add("f.state=$state"); values.Add(("$state", (int)state)); }
        var where = " WHERE " + string.Join(" AND ", filters);
        // The cursor is the offset of the next page.
        var offset = query.Cursor is null ? Math.Max(0, query.Offset)
            : int.TryParse(query.Cursor, NumberStyles.None, CultureInfo.InvariantCulture, out var next) ? next
            : throw new ArgumentException("收藏分页位置无效，请刷新后重试。");
        // A cursor takes precedence over Offset. NumberStyles.None rejects signs and spaces, so
        // "-5" throws, while a negative Offset is clamped to 0. Limit is clamped to 1..200: 0
        // becomes 1 and 500 becomes 200.
        var limit = Math.Clamp(query.Limit, 1, 200);
        // Every order ends with rowid in the same direction, so rows with equal keys keep one
        // order across pages. An unknown sort gives newest added first.
        var order = query.Sort switch
        {
            "addedAsc" => "f.added_at,f.rowid",
            "sentDesc" => "f.sent_at DESC,f.rowid DESC",
            "sizeDesc" => "f.size_bytes DESC,f.rowid DESC",
            _ => "f.added_at DESC,f.rowid DESC"
        };
        // The count uses the same filters and values but runs on its own connection, separate from
        // the page query.
        var total = (await QueryAsync("SELECT count(*)" + From + where, r => r.GetInt64(0), cancellationToken, [.. values])).Single();
        var items = await QueryAsync($"SELECT {Columns}{From}{where} ORDER BY {order} LIMIT $limit OFFSET $offset", Read, cancellationToken,
            [.. values, ("$limit", limit), ("$offset", offset)]);
        // Example: offset 40 returning 20 of 75 gives cursor "60". At offset 60, 15 items make 75,
        // which is not below 75, so the cursor is null.
        return new LocalFavoritePage(items, total, offset + items.Count < total ? (offset + items.Count).ToString(CultureInfo.InvariantCulture) : null)
        {
            Offset = offset,
            Limit = limit
        };
    }

    public async Task<IReadOnlyList<LocalFavoriteStatus>> GetStatusesAsync(IReadOnlyCollection<LocalFavoriteStatusRequest> media, CancellationToken cancellationToken = default)
    {
        // As in GetPageAsync, waiting rows are finished before states are reported.
        await CompleteWaitingAsync(cancellationToken);
        var result = new List<LocalFavoriteStatus>();
        foreach (var request in media)
        {
            // Each request is looked up separately, so duplicate requests give duplicate results
            // in request order.
            if (await FindAsync(request.AccountId, request.MediaId, cancellationToken) is { } favorite)
            {
                result.Add(new LocalFavoriteStatus(request.AccountId, request.MediaId, true, favorite.Id, favorite.State, favorite.ProgressPercent, favorite.Error));
                continue;
            }
            // Any archived media of a known account may be added, except self-destructing media.
            var record = await StoreAsync(request.AccountId, cancellationToken) is { } store
                ? await store.GetMediaAsync(request.MediaId, cancellationToken) : null;
            // CanAdd requires a known account and a non-ephemeral media record. It does not check
            // for a local file, so an add without downloadIfNeeded can still fail.
            result.Add(new LocalFavoriteStatus(request.AccountId, request.MediaId, false, null, null, 0, null) { CanAdd = record is { IsEphemeral: false } });
        }
        return result;
    }

    public async Task<LocalFavoriteContent?> GetContentAsync(Guid favoriteId, CancellationToken cancellationToken = default)
    {
        // At most one row can match, because the query filters on the favourite's id.
        var item = (await QueryAsync($"SELECT {Columns}{From} WHERE f.id=$id", Read, cancellationToken, ("$id", Key(favoriteId)))).SingleOrDefault();
        // Null covers an unknown id, an unfinished favourite, a path that does not resolve and a
        // missing file alike. The length is read from disk, not from size_bytes.
        return item is { State: LocalFavoriteState.Completed, BlobSha256: { } sha256, RelativePath: { } relative } &&
            Resolve(relative) is { } path && File.Exists(path)
            ? new LocalFavoriteContent(item.Id, path, item.FileName, item.MimeType ?? "application/octet-stream", new FileInfo(path).Length, sha256, item.MediaKind)
            : null;
    }

    /// <summary>The copy goes with the favourite unless another favourite shares it.</summary>
    public async Task RemoveAsync(Guid favoriteId, CancellationToken cancellationToken = default)
    {
        // The gate is held across both deletes and the file removal, so CopyAsync cannot reuse
        // this blob in between.
        await _blobGate.WaitAsync(cancellationToken);
        try
        {
            await using var connection = await OpenAsync(cancellationToken);
            await using var transaction = connection.BeginTransaction();
            // coalesce makes a favourite without a blob return a non-null value, so only a missing
            // row gives null and throws.
            var sha256 = await ScalarAsync(connection, transaction, "DELETE FROM local_favorites WHERE id=$id RETURNING coalesce(blob_sha256,'')",
                cancellationToken, ("$id", Key(favoriteId))) ?? throw new KeyNotFoundException("收藏不存在。");
            // The NOT EXISTS check runs inside the same transaction, so the favourite just deleted
            // no longer counts as a user of the blob.
            var relative = await ScalarAsync(connection, transaction, """
                DELETE FROM local_favorite_blobs WHERE sha256=$sha AND NOT EXISTS(SELECT 1 FROM local_favorites WHERE blob_sha256=$sha)
                RETURNING relative_path
                """, cancellationToken, ("$sha", sha256));
            // The file is deleted only after the commit, so a transaction that fails leaves the
            // file in place.
            await transaction.CommitAsync(cancellationToken);
            // If the path does not resolve, the blob row is gone but no file is deleted.
            if (relative is not null && Resolve(relative) is { } path) File.Delete(path);
        }
        finally
        {
            // Releasing in finally keeps the gate usable after a KeyNotFoundException or a
            // cancelled wait inside the try.
            _blobGate.Release();
        }
    }

    /// <summary>Waiting favourites whose media has been downloaded since are copied now.</summary>
    private async Task CompleteWaitingAsync(CancellationToken cancellationToken)
    {
        // Every call reads every waiting row across all accounts.
        var waiting = await QueryAsync($"SELECT {Columns}{From} WHERE f.state=$state", Read, cancellationToken,
            ("$state", (int)LocalFavoriteState.WaitingForDownload));
        foreach (var item in waiting)
        {
            // Accounts without a database file are skipped without going through StoreAsync's
            // account check and initialisation.
            if (!File.Exists(paths.AccountDatabasePath(item.SourceAccountId))) continue;
            // The result is ignored. A failed copy leaves the row Failed, so later reads no longer
            // retry it.
            if (await archives.For(item.SourceAccountId).GetMediaAsync(item.SourceMediaId, cancellationToken) is { } media &&
                await LocalFileAsync(media, cancellationToken) is { } source)
                await CopyAsync(item, source, cancellationToken);
        }
    }

    /// <summary>
    /// Stores the file once per SHA-256 (reusing a blob whose file is still there) and completes the
    /// favourite; a failed write leaves it Failed with the reason.
    /// </summary>
    private async Task<LocalFavoriteItem> CopyAsync(LocalFavoriteItem item, string source, CancellationToken cancellationToken)
    {
        // Hashing happens inside the gate, so two favourites of identical content cannot both
        // store a new blob.
        await _blobGate.WaitAsync(cancellationToken);
        try
        {
            string sha256;
            await using (var input = File.OpenRead(source))
                sha256 = Convert.ToHexString(await SHA256.HashDataAsync(input, cancellationToken)).ToLowerInvariant();
            var size = new FileInfo(source).Length;
            var blob = (await QueryAsync("SELECT relative_path FROM local_favorite_blobs WHERE sha256=$sha", r => r.GetString(0),
                cancellationToken, ("$sha", sha256))).SingleOrDefault();
            // A new copy is stored when there is no row, the path does not resolve, or the file is
            // gone. The upsert then replaces the old path and size.
            if (blob is null || Resolve(blob) is not { } existing || !File.Exists(existing))
            {
                var extension = Path.GetExtension(item.FileName);
                // An extension is kept only if it has at most 12 characters including the dot and
                // only ASCII letters or digits after it. ".mp4" survives, ".my file" is dropped,
                // and an empty extension stays empty.
                if (extension.Length > 12 || !extension.Skip(1).All(char.IsAsciiLetterOrDigit)) extension = "";
                // Files are sharded by the first two hex characters, for example "3f/3f…" plus the
                // extension, under the favourites kind with an empty owner id.
                var relative = await pool.StoreAsync(StorageFileKind.Favorite, Guid.Empty, $"{sha256[..2]}/{sha256}{extension}", source,
                    expectedSha256: sha256, cancellationToken: cancellationToken);
                await ExecuteAsync("""
                    INSERT INTO local_favorite_blobs(sha256,relative_path,size_bytes,created_at) VALUES($sha,$path,$size,$now)
                    ON CONFLICT(sha256) DO UPDATE SET relative_path=excluded.relative_path,size_bytes=excluded.size_bytes
                    """, cancellationToken, ("$sha", sha256), ("$path", relative), ("$size", size), ("$now", SqliteHelpers.ToDb(DateTimeOffset.UtcNow)));
            }
            // size_bytes is overwritten with the real file size, replacing the media record's size
            // copied in at add time.
            await ExecuteAsync("""
                UPDATE local_favorites SET state=$state,progress_percent=100,blob_sha256=$sha,size_bytes=$size,error=NULL,updated_at=$now WHERE id=$id
                """, cancellationToken, ("$state", (int)LocalFavoriteState.Completed), ("$sha", sha256), ("$size", size),
                ("$now", SqliteHelpers.ToDb(DateTimeOffset.UtcNow)), ("$id", Key(item.Id)));
        }
        catch (IOException exception)
        {
            // Only IOException is caught. Cancellation and database errors propagate after the
            // gate is released.
            await ExecuteAsync("UPDATE local_favorites SET state=$state,error=$error,updated_at=$now WHERE id=$id", cancellationToken,
                ("$state", (int)LocalFavoriteState.Failed), ("$error", exception.Message), ("$now", SqliteHelpers.ToDb(DateTimeOffset.UtcNow)),
                ("$id", Key(item.Id)));
        }
        finally
        {
            _blobGate.Release();
        }
        // The row is re-read outside the gate, so the caller sees whichever of Completed or Failed
        // was written.
        return (await QueryAsync($"SELECT {Columns}{From} WHERE f.id=$id", Read, cancellationToken, ("$id", Key(item.Id)))).Single();
    }

    /// <summary>
    /// The downloaded file of a media record: its managed copy, else TDLib's cached copy while the
    /// account's session runs.
    /// </summary>
    private async Task<string?> LocalFileAsync(MediaRecord media, CancellationToken cancellationToken)
    {
        // Only Downloaded counts. When a managed relative path exists, only that path is tried,
        // with no fallback to the TDLib cache even if the file is missing.
        if (media.LocalState != LocalMediaState.Downloaded) return null;
        if (media.LocalRelativePath is { } relative)
            return StoragePaths.ResolveMedia(paths, media.AccountId, relative, media.IsEphemeral) is { } file && File.Exists(file) ? file : null;
        // A non-positive file id, or no registered coordinator (GetService returns null), means
        // there is no cached copy to ask for.
        if (media.TelegramFileId <= 0 || services.GetService<ITelegramRuntimeCoordinator>() is not { } runtime) return null;
        // An InvalidOperationException from the runtime is treated as no file.
        try { return await runtime.ResolveLocalMediaPathAsync(media.AccountId, media.TelegramFileId, cancellationToken) is { } cached && File.Exists(cached) ? cached : null; }
        catch (InvalidOperationException) { return null; }
    }

    /// <summary>The same kinds as the download list: video, image, audio, document, other.</summary>
    private static string Kind(MediaRecord media, string? contentType)
    {
        // The checks run in order and the first match wins. Video comes first, so type "animation"
        // with mime "image/gif" gives "video". Mime "application/pdf" with type "document" gives
        // "document".
        var mime = media.MimeType.ToLowerInvariant();
        var type = media.MediaType.ToLowerInvariant();
        return mime.StartsWith("video/") || type.Contains("video") || type.Contains("animation") ? "video"
            : mime.StartsWith("image/") || type.Contains("photo") || type.Contains("thumbnail") ? "image"
            : mime.StartsWith("audio/") || type.Contains("audio") || type.Contains("voice") ? "audio"
            : contentType == "messageDocument" || type.Contains("document") ? "document"
            : "other";
    }

    private async Task<IArchiveStore?> StoreAsync(Guid accountId, CancellationToken cancellationToken)
    {
        // An unknown account returns null before archives.For is called for it.
        if (await host.GetAccountAsync(accountId, cancellationToken) is null) return null;
        var store = archives.For(accountId);
        await store.InitializeAsync(cancellationToken);
        return store;
    }

    /// <summary>
    /// Resolution uses the same kind and empty owner id as the pool store in CopyAsync.
    /// </summary>
    private string? Resolve(string relative) => StoragePaths.Resolve(paths, StorageFileKind.Favorite, Guid.Empty, relative);

    /// <summary>
    /// The unique (account_id, media_id) index allows at most one match, which SingleOrDefault
    /// relies on.
    /// </summary>
    private async Task<LocalFavoriteItem?> FindAsync(Guid accountId, string mediaId, CancellationToken cancellationToken)
        => (await QueryAsync($"SELECT {Columns}{From} WHERE f.account_id=$account AND f.media_id=$media", Read, cancellationToken,
            ("$account", Key(accountId)), ("$media", mediaId))).SingleOrDefault();

    /// <summary>
    /// Non-null columns are read by ordinal and nullable ones by name through SqliteHelpers.
    /// </summary>
    private static LocalFavoriteItem Read(SqliteDataReader r) => new(Guid.Parse(r.GetString(0)), Guid.Parse(r.GetString(1)), r.GetInt64(2),
        r.GetInt64(3), r.GetString(4), r.GetString(5), SqliteHelpers.NullableString(r, "sender_name"), SqliteHelpers.NullableString(r, "caption"),
        r.GetString(8), SqliteHelpers.NullableString(r, "mime_type"), r.GetString(10), r.GetInt64(11), SqliteHelpers.FromDbDate(r, "sent_at"),
        SqliteHelpers.FromDbDate(r, "added_at"), SqliteHelpers.FromDbDate(r, "updated_at"), (LocalFavoriteState)r.GetInt32(15), r.GetInt32(16),
        SqliteHelpers.NullableString(r, "blob_sha256"), SqliteHelpers.NullableString(r, "error"))
    {
        RelativePath = SqliteHelpers.NullableString(r, "relative_path")
    };

    /// <summary>
    /// The "D" format gives the hyphenated lower-case text that id columns are compared against.
    /// </summary>
    private static string Key(Guid id) => id.ToString("D");

    private async Task<SqliteConnection> OpenAsync(CancellationToken cancellationToken)
    {
        // HostStore creates and stamps the tables before the first use.
        await host.InitializeAsync(cancellationToken);
        // Each call creates a new connection, and host initialisation runs before every open.
        var connection = new SqliteConnection(_connectionString);
        await SqliteHelpers.ConfigureAsync(connection, cancellationToken);
        return connection;
    }

    private async Task ExecuteAsync(string sql, CancellationToken cancellationToken, params (string Name, object? Value)[] values)
    {
        await using var connection = await OpenAsync(cancellationToken);
        await using var command = SqliteHelpers.Command(connection, null, sql, values);
        await command.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// Any scalar that is not a string, including DBNull for no row, comes back as null.
    /// </summary>
    private static async Task<string?> ScalarAsync(SqliteConnection connection, SqliteTransaction transaction, string sql,
        CancellationToken cancellationToken, params (string Name, object? Value)[] values)
    {
        await using var command = SqliteHelpers.Command(connection, transaction, sql, values);
        return await command.ExecuteScalarAsync(cancellationToken) as string;
    }

    private async Task<List<T>> QueryAsync<T>(string sql, Func<SqliteDataReader, T> map, CancellationToken cancellationToken,
        params (string Name, object? Value)[] values)
    {
        await using var connection = await OpenAsync(cancellationToken);
        // The whole result list is built before the connection is disposed.
        return await SqliteHelpers.QueryAsync(connection, sql, map, cancellationToken, values);
    }
}
