/*
 * Lists archived media that cleanup could free, oldest message first, limited to the requested
 * storage locations. It first collects the local paths and remote file ids used by media in
 * excepted chats. It then runs one query that over-fetches candidates and filters the rows in
 * memory, so each local path and each remote file id adds its bytes only once. Each result splits
 * its total into local bytes and cache bytes.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using TgArchive.Core;

namespace TgArchive.Infrastructure;

public sealed partial class ArchiveStore : IArchiveStore
{
    public async Task<IReadOnlyList<CleanupCandidate>> GetCleanupCandidatesAsync(
        IReadOnlySet<long> exceptedChatIds,
        int limit,
        CancellationToken cancellationToken = default,
        IReadOnlySet<string>? locationIds = null)
    {
        var entries = new List<CleanupCandidate>();
        await using var connection = CreateConnection();
        await SqliteHelpers.ConfigureAsync(connection, cancellationToken);
        // Paths are compared ordinally, ignoring case, here and in the retained set, so paths that
        // differ only by letter case count as one file.
        var exceptedFileKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var exceptedRemoteFileIds = new HashSet<int>();
        if (exceptedChatIds.Count > 0)
        {
            await using var exceptionCommand = connection.CreateCommand();
            // Each excepted chat id gets its own named parameter, so three ids produce
            // "$protected0,$protected1,$protected2" in the IN list.
            var exceptionParameters = exceptedChatIds.Select((_, index) => $"$protected{index}").ToArray();
            exceptionCommand.CommandText = "SELECT DISTINCT local_relative_path,telegram_file_id FROM media WHERE chat_id IN (" + string.Join(',', exceptionParameters) + ")";
            var exceptionIndex = 0;
            foreach (var chatId in exceptedChatIds) exceptionCommand.Parameters.AddWithValue(exceptionParameters[exceptionIndex++], chatId);
            await using var exceptionReader = await exceptionCommand.ExecuteReaderAsync(cancellationToken);
            while (await exceptionReader.ReadAsync(cancellationToken))
            {
                if (!exceptionReader.IsDBNull(0)) exceptedFileKeys.Add(exceptionReader.GetString(0));
                // Only positive file ids are recorded, so rows with a zero or negative id are
                // never excluded by id.
                if (exceptionReader.GetInt32(1) > 0) exceptedRemoteFileIds.Add(exceptionReader.GetInt32(1));
            }
        }

        await using var command = connection.CreateCommand();
        var predicates = new List<string>();
        // A null set adds no predicates and means no location filter. An empty set also adds none
        // but becomes "1=0" below, so nothing matches.
        foreach (var locationId in locationIds ?? new HashSet<string>())
        {
            // The primary location matches any path outside the volume prefix, and also any row
            // that holds cache bytes.
            if (locationId == StoragePaths.PrimaryId)
                predicates.Add("(m.local_relative_path NOT LIKE '@volume/%' OR m.tdlib_cache_bytes>0)");
            else
            {
                const string suffix = "/%";
                // Each iteration adds exactly one predicate, so using the predicate count as a
                // suffix keeps every parameter name unique.
                var parameter = "$volume" + predicates.Count;
                predicates.Add($"m.local_relative_path LIKE {parameter}");
                command.Parameters.AddWithValue(parameter, StoragePaths.VolumePrefix + locationId + suffix);
            }
        }
        // For example, two volume ids produce "(m.local_relative_path LIKE $volume0 OR
        // m.local_relative_path LIKE $volume1)".
        var locationPredicate = locationIds == null ? "1=1" : predicates.Count == 0 ? "1=0" : "(" + string.Join(" OR ", predicates) + ")";
        // Local size is downloaded_bytes when positive, otherwise size_bytes, and 0 without a
        // local path. Auxiliary image thumbnails or photos are never candidates, and neither is
        // any media that shares a path or file id with one of them.
        command.CommandText = "SELECT m.id,m.chat_id,c.title,m.file_name,\r\n" +
                              "  CASE WHEN m.local_relative_path IS NOT NULL THEN CASE WHEN m.downloaded_bytes>0 THEN m.downloaded_bytes ELSE m.size_bytes END ELSE 0 END,\r\n" +
                              "  max(0,m.tdlib_cache_bytes),\r\n" +
                              "  msg.sent_at,m.local_relative_path,m.telegram_file_id\r\n" +
                              "FROM media m\r\nJOIN chats c ON c.id=m.chat_id\r\nJOIN messages msg ON msg.chat_id=m.chat_id AND msg.id=m.message_id\r\n" +
                              $"WHERE m.is_ephemeral=0 AND (m.local_relative_path IS NOT NULL OR m.tdlib_cache_bytes>0) AND {locationPredicate}\r\n" +
                              "  AND NOT (m.is_auxiliary=1\r\n" +
                              "    AND (lower(coalesce(m.mime_type,'')) LIKE 'image/%' OR lower(coalesce(m.render_kind,''))='image')\r\n" +
                              "    AND (lower(coalesce(m.media_type,'')) LIKE '%thumbnail%' OR lower(coalesce(m.media_type,'')) LIKE '%photo%'))\r\n" +
                              "  AND NOT EXISTS(\r\n    SELECT 1 FROM media protected_preview\r\n" +
                              "    WHERE protected_preview.is_ephemeral=0 AND protected_preview.is_auxiliary=1\r\n" +
                              "      AND (lower(coalesce(protected_preview.mime_type,'')) LIKE 'image/%' OR lower(coalesce(protected_preview.render_kind,''))='image')\r\n" +
                              "      AND (lower(coalesce(protected_preview.media_type,'')) LIKE '%thumbnail%' OR lower(coalesce(protected_preview.media_type,'')) LIKE '%photo%')\r\n" +
                              "      AND (protected_preview.local_relative_path IS NOT NULL OR protected_preview.tdlib_cache_bytes>0)\r\n" +
                              "      AND ((m.local_relative_path IS NOT NULL AND protected_preview.local_relative_path=m.local_relative_path)\r\n" +
                              "        OR (m.telegram_file_id>0 AND protected_preview.telegram_file_id=m.telegram_file_id)))\r\n" +
                              "ORDER BY msg.sent_at,msg.id,m.captured_at,m.id LIMIT $limit";
        // Rows are over-fetched because the loop below drops some of them. A limit of 50 reads up
        // to 200 rows, and a limit of 3000 is capped at 10000.
        command.Parameters.AddWithValue("$limit", Math.Clamp(limit * 4, 1, 10000));
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        var retainedFileKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var retainedRemoteFileIds = new HashSet<int>();
        while (await reader.ReadAsync(cancellationToken))
        {
            var chatId = reader.GetInt64(1);
            var file = reader.IsDBNull(7) ? null : reader.GetString(7);
            var remoteFile = reader.GetInt32(8);
            if (exceptedChatIds.Contains(chatId) || exceptedRemoteFileIds.Contains(remoteFile)) continue;
            // Rows arrive in sent order, so a path shared by several rows is kept only for the
            // oldest one, and later rows with that path are skipped entirely.
            if (file != null && (exceptedFileKeys.Contains(file) || !retainedFileKeys.Add(file))) continue;
            // A repeated remote file id does not drop the row. It only zeroes the row's cache
            // bytes, and the row survives if it still has a local file of its own.
            var remoteRetained = remoteFile <= 0 || retainedRemoteFileIds.Add(remoteFile);
            if (!remoteRetained && file == null) continue;
            var localBytes = file == null ? 0 : reader.GetInt64(4);
            var cacheBytes = remoteRetained ? reader.GetInt64(5) : 0;
            // Rows that would free nothing are skipped.
            if (localBytes + cacheBytes <= 0) continue;
            entries.Add(new CleanupCandidate(reader.GetString(0), AccountId, chatId, reader.GetString(2), reader.GetString(3), localBytes + cacheBytes, DateTimeOffset.Parse(reader.GetString(6), CultureInfo.InvariantCulture), StoragePaths.LocationId(file), localBytes, cacheBytes, false));
            // The loop stops once the limit is reached, even if more fetched rows remain.
            if (entries.Count >= limit) break;
        }
        return entries;
    }
}
