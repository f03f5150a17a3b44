using Microsoft.Data.Sqlite;
using TgArchive.Core;

namespace TgArchive.Infrastructure;

// Members of another class that shares the name ArchiveStore (moved here from ArchiveStore.CollectionOrder.cs and
// ArchiveStore.ManualCollectionMessages.cs). They read the local_media table and the media.upload_* columns, which the
// account archive schema does not have, and types nothing defines (GetMediaByIdsAsync,
// MediaFileIdentityService, MediaFileInspection, ParseLocalMediaState). Left out of the build.
public sealed partial class ArchiveStore
{
public async Task<IReadOnlySet<string>> RecordSelectedLocalMediaAsync(
IReadOnlyCollection<string> mediaIds,
DateTimeOffset selectedAt,
CancellationToken cancellationToken)
{
var changed = new HashSet<string>(StringComparer.Ordinal);
await using var connection = CreateConnection();
await SqliteHelpers.ConfigureAsync(connection, cancellationToken);
await using var transaction = await connection.BeginTransactionAsync(cancellationToken);
try
{
foreach (var mediaId in mediaIds)
{
LocalMediaState? current = null;
{
await using var command = connection.CreateCommand();
command.Transaction = (SqliteTransaction)transaction;
command.CommandText = "SELECT state FROM local_media WHERE media_specific_id=$id";
command.Parameters.AddWithValue("$id", mediaId);
var value = await command.ExecuteScalarAsync(cancellationToken);
if (value is not null and not DBNull) current = ParseLocalMediaState(Convert.ToString(value));
}
// Items being onboarded are neither rewritten nor reported.
if (current == LocalMediaState.Onboarding) continue;
{
await using var command = connection.CreateCommand();
command.Transaction = (SqliteTransaction)transaction;
command.CommandText = """
INSERT INTO local_media(media_specific_id,state,first_selected_at,last_updated_at)
VALUES($id,$state,$now,$now)
ON CONFLICT(media_specific_id) DO UPDATE SET state=$state,last_updated_at=$now
""";
command.Parameters.AddWithValue("$id", mediaId);
command.Parameters.AddWithValue("$state", LocalMediaState.Selected.ToString());
command.Parameters.AddWithValue("$now", selectedAt.ToString("O"));
await command.ExecuteNonQueryAsync(cancellationToken);
}
// Only items that were not already Selected are reported. A duplicate id within one call is
// reported once.
if (current != LocalMediaState.Selected) changed.Add(mediaId);
}
await transaction.CommitAsync(cancellationToken);
return changed;
}
catch { await transaction.RollbackAsync(cancellationToken); throw; }
}
    public async Task<MediaRecord> MarkMediaUploadedAsync(string mediaId, CancellationToken cancellationToken = default)
    {
        var values = new List<MediaRecord>(1);
        await foreach (var value in GetMediaByIdsAsync([mediaId], cancellationToken))
            values.Add(value);
        // Exactly one record must exist for the id.
        if (values.Count != 1)
            throw new InvalidOperationException($"项目数据库缺少媒体记录：{mediaId}。");
        var media = values[0];

        MediaFileInspection inspection;
        string? dedupKey;
        // Opening the file first means a missing file throws before the database is touched. Other
        // processes may keep writing to or deleting the file meanwhile.
        await using (var stream = new FileStream(media.LocalPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 81920, FileOptions.Asynchronous | FileOptions.SequentialScan))
        {
            inspection = await MediaFileIdentityService.InspectStreamAsync(
                media.ProjectId,
                media.Type,
                media.Name,
                media.LocalPath,
                stream,
                cancellationToken).ConfigureAwait(false);
        }
        dedupKey = string.IsNullOrWhiteSpace(media.FileUniqueId) ? null : "file_unique_id:" + media.FileUniqueId;
        await using var connection = CreateConnection();
        await SqliteHelpers.ConfigureAsync(connection, cancellationToken);
        await using (var command = connection.CreateCommand())
        {
            // Only a row not yet fully uploaded is changed; a row already marked uploaded with a
            // completion time and hash keeps its stored values. Attempts become at least 1, and an
            // empty dedup key keeps the existing one.
            command.CommandText = """
UPDATE media
SET upload_status='uploaded',
    upload_completed_at=$completed,
    upload_attempts=CASE WHEN upload_attempts>0 THEN upload_attempts ELSE 1 END,
    upload_verified_at=$verifiedAt,
    upload_size_bytes=$sizeBytes,
    upload_modified_unix_seconds=$modified,
    upload_hash_sha256=$hash,
    upload_dedup_key=COALESCE(NULLIF($dedupKey,''),upload_dedup_key),
    upload_last_error=NULL
WHERE id=$id
AND (upload_status!='uploaded' OR upload_completed_at IS NULL OR upload_hash_sha256 IS NULL)
""";
            command.Parameters.AddWithValue("$id", mediaId);
            command.Parameters.AddWithValue("$completed", SqliteHelpers.ToDb(DateTimeOffset.Now));
            command.Parameters.AddWithValue("$verifiedAt", SqliteHelpers.ToDb(DateTimeOffset.Now));
            command.Parameters.AddWithValue("$sizeBytes", inspection.SizeBytes);
            command.Parameters.AddWithValue("$modified", inspection.ModifiedUnixSeconds);
            command.Parameters.AddWithValue("$hash", inspection.Sha256);
            command.Parameters.AddWithValue("$dedupKey", dedupKey ?? "");
            await command.ExecuteNonQueryAsync(cancellationToken);
        }
        // The record is read again so the caller sees what is stored, which may be the earlier
        // upload data.
        values.Clear();
        await foreach (var value in GetMediaByIdsAsync([mediaId], cancellationToken))
            values.Add(value);
        return values[0];
    }
}
