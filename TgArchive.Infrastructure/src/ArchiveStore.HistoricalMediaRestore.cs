/*
 * Tries to give a media row a usable local file without downloading it again. A row already marked
 * Downloaded is returned as it is if its file still passes inspection. Otherwise, a non-ephemeral
 * row that was downloaded before and stores a 64-character hash is set back to Downloaded if its
 * recorded file still passes inspection and hashes to that value. Failing that, other Downloaded
 * rows for the same chat message, with the same ephemeral and auxiliary flags, are tried in order,
 * and the first valid one has its file adopted by the target row. The method returns the reread
 * row, or null.
 */
using System.Security.Cryptography;
using Microsoft.Data.Sqlite;
using TgArchive.Core;

namespace TgArchive.Infrastructure;

public sealed partial class ArchiveStore : IArchiveStore
{
    public async Task<MediaRecord?> TryRestoreHistoricalMediaCopyAsync(
        string mediaId, CancellationToken cancellationToken = default)
    {
        var target = await GetMediaAsync(mediaId, cancellationToken);
        // Unknown ids return null at once.
        if (target is null) return null;
        if (target.LocalState == LocalMediaState.Downloaded)
        {
            // A Downloaded row whose file fails inspection skips the stored-hash check, which sits
            // in the else branch, and goes straight to the candidate search.
            var currentPath = ResolveManagedMediaPath(target.LocalRelativePath, target.IsEphemeral);
            if (MediaFileInspector.Inspect(target, currentPath).IsValid) return target;
        }
        else if (!target.IsEphemeral)
        {
            // Ephemeral media may expire after download. Only reuse full persistent
            // media; otherwise a file that disappeared later would be incorrectly
            // described as a persistent verified copy.
            if (target.DownloadedAt is not null &&
                target.Sha256?.Length == 64 &&
                target.LocalState is LocalMediaState.Pending or LocalMediaState.Downloading or LocalMediaState.Failed)
            {
                // The path is resolved as persistent (false) because this branch only runs for
                // non-ephemeral rows.
                var persistedPath = ResolveManagedMediaPath(target.LocalRelativePath, false);
                var persistedInspection = MediaFileInspector.Inspect(target, persistedPath);
                if (persistedInspection.IsValid && persistedPath is not null)
                {
                    // IO and access errors inside this block are caught and fall through to the
                    // candidate search, while other exceptions propagate.
                    try
                    {
                        await using var stream = File.OpenRead(persistedPath);
                        // The whole file is hashed and compared with the stored hex digest,
                        // ignoring case, and a mismatch falls through to the candidate search.
                        var bytes = await SHA256.HashDataAsync(stream, cancellationToken);
                        if (string.Equals(Convert.ToHexString(bytes), target.Sha256, StringComparison.OrdinalIgnoreCase))
                        {
                            await using var connection = CreateConnection();
                            await SqliteHelpers.ConfigureAsync(connection, cancellationToken);
                            await using var command = connection.CreateCommand();
                            // The WHERE clause repeats the state, path and hash just checked, so
                            // the row only changes if nothing else changed it in the meantime.
                            command.CommandText = """
UPDATE media SET local_state=$done,downloaded_bytes=$bytes,error=NULL,state_changed_at=$now
WHERE id=$id AND local_state IN ($pending,$downloading,$failed)
  AND local_relative_path=$path AND sha256=$sha
""";
                            command.Parameters.AddWithValue("$done", (int)LocalMediaState.Downloaded);
                            command.Parameters.AddWithValue("$bytes", persistedInspection.Length);
                            command.Parameters.AddWithValue("$now", SqliteHelpers.ToDb(DateTimeOffset.UtcNow));
                            command.Parameters.AddWithValue("$id", target.Id);
                            command.Parameters.AddWithValue("$pending", (int)LocalMediaState.Pending);
                            command.Parameters.AddWithValue("$downloading", (int)LocalMediaState.Downloading);
                            command.Parameters.AddWithValue("$failed", (int)LocalMediaState.Failed);
                            command.Parameters.AddWithValue("$path", target.LocalRelativePath!);
                            command.Parameters.AddWithValue("$sha", target.Sha256!);
                            // Zero affected rows returns null here and does not go on to try other
                            // candidates.
                            if (await command.ExecuteNonQueryAsync(cancellationToken) <= 0) return null;
                            return await GetMediaAsync(target.Id, cancellationToken);
                        }
                    }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
                }
            }
        }

        // Candidates are buffered into a list so the connection is disposed before the files are
        // hashed and the row is updated below.
        var candidates = new List<MediaRecord?>();
        await using (var connection = CreateConnection())
        {
            await SqliteHelpers.ConfigureAsync(connection, cancellationToken);
            await using var command = connection.CreateCommand();
            // The partition belongs to the complete context. Reusing only a
            // filename would let a same-named auxiliary artifact promote a file
            // from the primary media partition.
            command.CommandText = """
SELECT * FROM media
WHERE id<>$id AND chat_id=$chat AND message_id=$message
  AND local_state=$downloaded AND local_relative_path IS NOT NULL
  AND is_ephemeral=$ephemeral AND is_auxiliary=$auxiliary
ORDER BY CASE WHEN lower(file_name)=lower($name) THEN 0 ELSE 1 END,
  is_current DESC,downloaded_at DESC,captured_at DESC
""";
            command.Parameters.AddWithValue("$id", target.Id);
            command.Parameters.AddWithValue("$chat", target.ChatId);
            command.Parameters.AddWithValue("$message", target.MessageId);
            command.Parameters.AddWithValue("$downloaded", (int)LocalMediaState.Downloaded);
            command.Parameters.AddWithValue("$ephemeral", target.IsEphemeral ? 1 : 0);
            command.Parameters.AddWithValue("$auxiliary", target.IsAuxiliary ? 1 : 0);
            // Rows whose file_name equals the target's, ignoring case, sort first, then current
            // rows, then the most recently downloaded and captured.
            command.Parameters.AddWithValue("$name", target.FileName);
            await using var reader = await command.ExecuteReaderAsync(cancellationToken);
            while (await reader.ReadAsync(cancellationToken)) candidates.Add(ReadMedia(reader));
        }

        foreach (var candidate in candidates)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!IsCompatibleHistoricalMedia(target, candidate)) continue;
            // The candidate's ephemeral flag equals the target's because the query filters on it.
            var historicalPath = ResolveManagedMediaPath(candidate!.LocalRelativePath, candidate.IsEphemeral);
            // The candidate's file is inspected against the target's record, so the file must fit
            // the target.
            var inspection = MediaFileInspector.Inspect(target, historicalPath);
            if (!inspection.IsValid || historicalPath is null) continue;

            var hash = candidate.Sha256;
            // A file named after its own 64-character hash is trusted without being read. For
            // example, "ab…ef.jpg" with a stored hash of "AB…EF" matches. Any other file is hashed
            // and the digest is stored in lowercase.
            var filenameHashMatches =
                !string.IsNullOrWhiteSpace(hash) && hash.Length == 64 &&
                string.Equals(Path.GetFileNameWithoutExtension(historicalPath), hash, StringComparison.OrdinalIgnoreCase);
            if (!filenameHashMatches)
            {
                await using var input = File.OpenRead(historicalPath);
                var bytes = await SHA256.HashDataAsync(input, cancellationToken);
                hash = Convert.ToHexString(bytes).ToLowerInvariant();
            }
            // The target now points at the candidate's relative path, and its size becomes the
            // larger of the two values, so 0 and 5000 bytes gives 5000.
            await UpdateMediaStateAsync(target.Id, LocalMediaState.Downloaded, inspection.Length,
                Math.Max(target.SizeBytes, inspection.Length), candidate.LocalRelativePath, hash, null, cancellationToken);
            return await GetMediaAsync(target.Id, cancellationToken);
        }
        // Null means no candidate passed both the compatibility check and inspection.
        return null;
    }

}
