/*
 * Deletes a user-selected set of archived messages or their media in the SQLite archive, and can
 * also clear other rows that share the same local copy. It first reads the target media rows, then
 * makes all row changes in one transaction, and removes files on disk only after the commit
 * succeeds. The target list must be read before any row is changed, because the target query
 * depends on rows that the transaction deletes or updates. With DeleteMessages set, messages,
 * their versions and media are removed, and a whole-container delete also removes the chat's own
 * rows; otherwise media rows are kept and marked DeletedByUser.
 */
using System.Data.Common;
using Microsoft.Data.Sqlite;
using TgArchive.Core;

namespace TgArchive.Infrastructure;

public sealed partial class ArchiveStore : IArchiveStore
{
    public async Task<(long DeletedMessages, long DeletedMedia, long DeletedChildren)> ExecuteManualDeleteAsync(
        ManualDeleteRequest request, CancellationToken cancellationToken = default)
    {
        await EnsureManualDeleteIndexesAsync(cancellationToken);
        // values receives the parameter values that AddScopeParameters later binds to every
        // command that uses scope.
        var scope = BuildManualMessageScope(request, "m", out var values);
        var containerDelete = IsWholeContainerDelete(request);
        // The target query is built from the message scope under alias "m", so it is run here and
        // again inside the transaction, each time before the scoped messages are deleted.
        var targetSql = BuildManualMediaTargetSql(request, scope, "m", "media");
        var paths = new List<MediaRecord>();
        await using var conn = CreateConnection();
        await conn.ConfigureAsync(cancellationToken);
        await using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = targetSql;
            // A whole-container delete binds only the chat id; the scope values are not bound to
            // this command.
            if (containerDelete) cmd.Parameters.AddWithValue("$containerChat", request.ChatId!.Value);
            else AddScopeParameters(cmd, values);
            await using var r = await cmd.ExecuteReaderAsync(cancellationToken);
            while (await r.ReadAsync(cancellationToken)) paths.Add(ReadMedia(r));
        }
        // Every row change from here to the commit is atomic, so a failure or cancellation leaves
        // the database as it was.
        await using var tx = (SqliteTransaction)await conn.BeginTransactionAsync(cancellationToken);
        long deletedMessages = 0;

        if (request.DeleteSharedLocalCopies)
        {
            // One timestamp is taken for all shared-copy updates, so every row cleared in this
            // pass gets the same state_changed_at.
            var now = SqliteHelpers.ToDb(DateTimeOffset.UtcNow);
            // Each distinct (file id, name, size) triple with a known size and a non-blank name
            // clears tdlib_cache_bytes on every matching row, targets included. For example, file
            // id 42 with size 1000 matches rows with id 42 whose size is 1000 or not above 0, and
            // also any row of size 1000 with the same name, ignoring case.
            foreach (var target in paths.Where(x => x.SizeBytes > 0 && !string.IsNullOrWhiteSpace(x.FileName))
                .Select(x => (File: x.TelegramFileId, Name: x.FileName, Size: x.SizeBytes)).Distinct())
            {
                await using var evict = conn.CreateCommand();
                // Unless whole messages are deleted, auxiliary image previews
                // (thumbnails and photos) keep their cache marker.
                evict.CommandText = request.DeleteMessages
                    ? """
                        UPDATE media SET tdlib_cache_bytes=0
                        WHERE ($file>0 AND telegram_file_id=$file
                               AND (size_bytes<=0 OR size_bytes=$size))
                           OR (size_bytes=$size AND lower(file_name)=lower($name))
                        """
                    : """
                        UPDATE media SET tdlib_cache_bytes=0
                        WHERE ((($file>0 AND telegram_file_id=$file
                               AND (size_bytes<=0 OR size_bytes=$size))
                           OR (size_bytes=$size AND lower(file_name)=lower($name))))
                          AND NOT (is_ephemeral=0 AND is_auxiliary=1
                            AND (lower(coalesce(mime_type,'')) LIKE 'image/%' OR lower(coalesce(render_kind,''))='image')
                            AND (lower(coalesce(media_type,'')) LIKE '%thumbnail%' OR lower(coalesce(media_type,'')) LIKE '%photo%'))
                        """;
                evict.Transaction = tx;
                evict.Parameters.AddWithValue("$file", target.File);
                evict.Parameters.AddWithValue("$name", target.Name);
                evict.Parameters.AddWithValue("$size", target.Size);
                await evict.ExecuteNonQueryAsync(cancellationToken);
            }
            // Rows are matched by exact path and by the ephemeral flag. Distinct compares paths
            // case-sensitively here, so two target rows with the same path and flag cause one
            // update.
            foreach (var target in paths.Where(x => !string.IsNullOrWhiteSpace(x.LocalRelativePath))
                .Select(x => (Path: x.LocalRelativePath!, x.IsEphemeral)).Distinct())
            {
                await using var evict = conn.CreateCommand();
                // Clear the managed copy slot. Referenced auxiliary image previews
                // are kept unless whole messages are deleted.
                evict.CommandText = request.DeleteMessages
                    ? """
                        UPDATE media
                        SET local_state=$state,state_changed_at=$now,downloaded_bytes=0,tdlib_cache_bytes=0,
                            local_relative_path=NULL,sha256=NULL,error='客户确认删除共享本地副本'
                        WHERE local_relative_path=$path AND is_ephemeral=$ephemeral
                        """
                    : """
                        UPDATE media
                        SET local_state=$state,state_changed_at=$now,downloaded_bytes=0,tdlib_cache_bytes=0,
                            local_relative_path=NULL,sha256=NULL,error='客户确认删除共享本地副本'
                        WHERE local_relative_path=$path AND is_ephemeral=$ephemeral
                          AND NOT (is_ephemeral=0 AND is_auxiliary=1
                            AND (lower(coalesce(mime_type,'')) LIKE 'image/%' OR lower(coalesce(render_kind,''))='image')
                            AND (lower(coalesce(media_type,'')) LIKE '%thumbnail%' OR lower(coalesce(media_type,'')) LIKE '%photo%'))
                        """;
                evict.Transaction = tx;
                evict.Parameters.AddWithValue("$state", (int)LocalMediaState.DeletedByUser);
                evict.Parameters.AddWithValue("$now", now);
                evict.Parameters.AddWithValue("$path", target.Path);
                evict.Parameters.AddWithValue("$ephemeral", target.IsEphemeral ? 1 : 0);
                await evict.ExecuteNonQueryAsync(cancellationToken);
            }
        }

        if (request.DeleteMessages)
        {
            await using (var cmd = conn.CreateCommand())
            {
                cmd.Transaction = tx;
                // Versions are removed first because the EXISTS test needs the scoped messages
                // rows to still be present.
                cmd.CommandText = $"DELETE FROM message_versions WHERE EXISTS(SELECT 1 FROM messages m WHERE m.chat_id=message_versions.chat_id AND m.id=message_versions.message_id AND {scope})";
                AddScopeParameters(cmd, values);
                await cmd.ExecuteNonQueryAsync(cancellationToken);
            }
            await using (var cmd = conn.CreateCommand())
            {
                cmd.Transaction = tx;
                // Media goes before messages for the same reason: the target query is evaluated
                // against the scoped messages.
                cmd.CommandText = $"WITH target AS ({targetSql}) DELETE FROM media WHERE id IN (SELECT id FROM target)";
                if (containerDelete) cmd.Parameters.AddWithValue("$containerChat", request.ChatId!.Value);
                else AddScopeParameters(cmd, values);
                await cmd.ExecuteNonQueryAsync(cancellationToken);
            }
            await using (var cmd = conn.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = $"DELETE FROM messages WHERE row_id IN (SELECT m.row_id FROM messages m WHERE {scope})";
                AddScopeParameters(cmd, values);
                // Only this statement's affected-row count is reported as the number of deleted
                // messages.
                deletedMessages = await cmd.ExecuteNonQueryAsync(cancellationToken);
            }
            if (containerDelete)
            {
                // For a whole-container delete, the chat's remaining versions, folder memberships,
                // sync checkpoints and the chat row itself are removed by chat id.
                foreach (var sql in new[]
                {
                    "DELETE FROM message_versions WHERE chat_id=$containerChat",
                    "DELETE FROM chat_folder_memberships WHERE chat_id=$containerChat",
                    "DELETE FROM sync_checkpoints WHERE chat_id=$containerChat",
                    "DELETE FROM chats WHERE id=$containerChat"
                })
                {
                    await using var cmd = conn.CreateCommand();
                    cmd.Transaction = tx;
                    cmd.CommandText = sql;
                    cmd.Parameters.AddWithValue("$containerChat", request.ChatId!.Value);
                    await cmd.ExecuteNonQueryAsync(cancellationToken);
                }
            }
        }
        else
        {
            // Media rows are kept and marked DeletedByUser. Only their local copy fields are cleared.
            await using var cmd = conn.CreateCommand();
            cmd.Transaction = tx;
            // Here the chosen media rows keep their identity and lose only their local-copy
            // fields, with a fixed error text and a fresh timestamp.
            cmd.CommandText = $"WITH target AS ({targetSql}) UPDATE media SET local_state=$state,state_changed_at=$now,downloaded_bytes=0,tdlib_cache_bytes=0,local_relative_path=NULL,sha256=NULL,error='客户手动删除' WHERE id IN (SELECT id FROM target)";
            if (containerDelete) cmd.Parameters.AddWithValue("$containerChat", request.ChatId!.Value);
            else AddScopeParameters(cmd, values);
            cmd.Parameters.AddWithValue("$state", (int)LocalMediaState.DeletedByUser);
            cmd.Parameters.AddWithValue("$now", SqliteHelpers.ToDb(DateTimeOffset.UtcNow));
            await cmd.ExecuteNonQueryAsync(cancellationToken);
        }
        // Files are touched only after the commit, so a failed transaction never leaves rows
        // pointing to files that are already gone.
        await tx.CommitAsync(cancellationToken);
        long files = 0L;
        // The comparer ignores case, so "A/b.jpg" and "a/B.jpg" count as one file. The "e:" or
        // "p:" prefix keeps the same path in the ephemeral and persistent stores apart.
        HashSet<string> seenPaths = new(StringComparer.OrdinalIgnoreCase);
        foreach (var path in paths)
        {
            if (string.IsNullOrWhiteSpace(path.LocalRelativePath)) continue;
            var pathIdentity = (path.IsEphemeral ? "e:" : "p:") + path.LocalRelativePath;
            if (!seenPaths.Add(pathIdentity)) continue;
            // The helper's return value is summed into files, and the helper receives the
            // ephemeral flag to pick the store.
            files += await DeleteManagedFileIfUnreferencedAsync(path.LocalRelativePath, path.IsEphemeral, cancellationToken);
        }
        // The second value is the number of target media rows read before any change, duplicates
        // included. The third is the total returned by the file deletions.
        return (deletedMessages, paths.Count, files);
    }
}
