/*
 * Lists video media across every account's SQLite archive, one page at a time, and finds a cover
 * image for a media row. Each account database is opened read-only and skipped if its file is
 * missing. Page merges per-account results into one order: sent time descending, then account id,
 * then media id. It resumes after an opaque cursor that encodes the last row shown. Cover and Page
 * reuse the same correlated subquery, so both pick the same cover.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;
using TgArchive.Core;

namespace TgArchive.Infrastructure;

public sealed record GridCatalogItem(
    Guid AccountId, string MediaId, string FileName, string ChatTitle,
    string LocalState, string Sent, string? PreviewMediaId);

public sealed record GridCatalogPage(IReadOnlyList<GridCatalogItem> Items, string? NextCursor);

public sealed class PlaybackVideoCatalog(IHostStore host, IAppPaths paths)
{
    /// <summary>
    /// Keyset position of the last item on a page. It is serialized as JSON and then Base64 to form
    /// NextCursor.
    /// </summary>
    private sealed record Cursor(string Sent, Guid Account, string Media);
    /// <summary>
    /// Correlated subquery that needs an outer alias m and a $downloaded parameter. It picks the
    /// largest downloaded image or thumbnail sibling in the same message, breaking size ties by
    /// lowest id.
    /// </summary>
    private const string CoverSql = """
        SELECT p.id FROM media p WHERE p.chat_id=m.chat_id AND p.message_id=m.message_id AND p.id<>m.id
        AND p.is_current=1 AND p.is_ephemeral=0 AND p.local_state=$downloaded
        AND (p.is_auxiliary=1 OR p.media_type LIKE '%thumbnail%')
        AND (p.mime_type LIKE 'image/%' OR p.render_kind='image' OR p.media_type LIKE '%thumbnail%')
        ORDER BY p.size_bytes DESC,p.id LIMIT 1
        """;

    public async Task<string?> Cover(Guid account, string media, CancellationToken ct)
    {
        var db = paths.AccountDatabasePath(account);
        if (!File.Exists(db)) return null;
        var builder = new SqliteConnectionStringBuilder { DataSource = db, Mode = SqliteOpenMode.ReadOnly };
        await using var c = new SqliteConnection(builder.ToString());
        await c.OpenAsync(ct);
        await using var cmd = c.CreateCommand();
        // Wrapping the subquery in SELECT (...) yields NULL when no sibling exists. ExecuteScalar
        // then gives null or DBNull, and the as-cast turns both into null.
        cmd.CommandText = $"SELECT ({CoverSql}) FROM media m WHERE m.id=$media";
        cmd.Parameters.AddWithValue("$media", media);
        cmd.Parameters.AddWithValue("$downloaded", (int)LocalMediaState.Downloaded);
        return await cmd.ExecuteScalarAsync(ct) as string;
    }

    public async Task<GridCatalogPage> Page(
        string? query, string? cursor, bool downloadedOnly, int take, CancellationToken ct)
    {
        Cursor? after = null;
        if (!string.IsNullOrEmpty(cursor))
        {
            try { after = JsonSerializer.Deserialize<Cursor>(Convert.FromBase64String(cursor)); }
            catch (Exception ex) when (ex is FormatException or JsonException)
            { throw new ArgumentException("翻页位置无效。"); }
            // The JSON "null" deserializes without error, so an empty cursor object or missing
            // fields are rejected here.
            if (after is null || string.IsNullOrEmpty(after.Sent) || string.IsNullOrEmpty(after.Media))
                throw new ArgumentException("翻页位置无效。");
        }
        var candidates = new List<GridCatalogItem>();
        foreach (var account in await host.GetAccountsAsync(ct))
        {
            var db = paths.AccountDatabasePath(account.Id);
            if (!File.Exists(db)) continue;
            var builder = new SqliteConnectionStringBuilder { DataSource = db, Mode = SqliteOpenMode.ReadOnly };
            await using var c = new SqliteConnection(builder.ToString());
            await c.OpenAsync(ct);
            await using var cmd = c.CreateCommand();
            cmd.CommandText = $"""
                SELECT m.id,m.file_name,c.title,m.local_state,msg.sent_at,({CoverSql}) FROM media m
                JOIN messages msg ON msg.id=m.message_id AND msg.chat_id=m.chat_id JOIN chats c ON c.id=m.chat_id
                WHERE m.is_current=1 AND m.is_auxiliary=0 AND m.is_ephemeral=0 AND msg.is_ephemeral=0 AND msg.is_expired=0 AND msg.expires_at IS NULL
                AND coalesce(m.sticker_format,'')='' AND m.render_kind NOT LIKE 'sticker-%'
                AND (m.render_kind='video' OR m.mime_type LIKE 'video/%' OR lower(m.media_type) LIKE '%video%')
                AND ($q='' OR instr(lower(m.file_name),lower($q))>0 OR instr(lower(c.title),lower($q))>0 OR instr(lower(msg.text),lower($q))>0)
                AND ($sent IS NULL OR msg.sent_at<$sent OR (msg.sent_at=$sent AND ($order>0 OR ($order=0 AND m.id>$media))))
                {(downloadedOnly ? "AND m.local_state=$downloaded" : "")}
                ORDER BY msg.sent_at DESC,m.id LIMIT $limit
                """;
            cmd.Parameters.AddWithValue("$downloaded", (int)LocalMediaState.Downloaded);
            // Each account returns at most take+1 rows. That is enough for the merged top take+1
            // to be exact and to show whether a further page exists.
            cmd.Parameters.AddWithValue("$limit", take + 1);
            cmd.Parameters.AddWithValue("$q", query?.Trim() ?? "");
            cmd.Parameters.AddWithValue("$sent", (object?)after?.Sent ?? DBNull.Value);
            // The account's rank against the cursor account decides ties at the cursor's sent
            // time. If the account sorts after it (>0), every row at that time is still unseen. If
            // it is the same account (0), only media ids greater than the cursor's qualify. If it
            // sorts before (<0), only strictly earlier rows qualify.
            cmd.Parameters.AddWithValue("$order", after is null ? 0 : account.Id.CompareTo(after.Account));
            cmd.Parameters.AddWithValue("$media", after?.Media ?? "");
            await using var r = await cmd.ExecuteReaderAsync(ct);
            while (await r.ReadAsync(ct))
                candidates.Add(new(account.Id, r.GetString(0), r.GetString(1), r.GetString(2),
                    ((LocalMediaState)r.GetInt32(3)).ToString(), r.GetString(4),
                    r.IsDBNull(5) ? null : r.GetString(5)));
        }
        // Re-sorts with the same keys as the cursor filter so pages neither skip nor repeat rows.
        // Sent times are compared as ordinal strings.
        var items = candidates
            .OrderByDescending(x => x.Sent, StringComparer.Ordinal)
            .ThenBy(x => x.AccountId)
            .ThenBy(x => x.MediaId, StringComparer.Ordinal)
            .Take(take + 1)
            .ToList();
        string? next = null;
        // The extra row only signals another page. It is dropped, and the cursor points at the
        // last row kept: with take=20 and 21 rows, items[19] becomes the cursor.
        if (items.Count > take)
        {
            items.RemoveAt(take);
            var last = items[^1];
            next = Convert.ToBase64String(JsonSerializer.SerializeToUtf8Bytes(new Cursor(last.Sent, last.AccountId, last.MediaId)));
        }
        return new(items, next);
    }
}
