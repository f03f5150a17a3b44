using System.Collections.Concurrent;
using System.Data.Common;
using System.Globalization;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using TgArchive.Core;

namespace TgArchive.Infrastructure;

public sealed partial class ArchiveStore : IArchiveStore
{
    public async Task<long> RecordManualCollectionMessagesAsync(Guid jobId, IReadOnlyCollection<ManualCollectionMessageCheckpoint> messages, CancellationToken cancellationToken = default)
    {
        await using var connection = CreateConnection();
        await SqliteHelpers.ConfigureAsync(connection, cancellationToken);
        await using var tx = await connection.BeginTransactionAsync(cancellationToken);

        // Duplicate message ids in one batch keep their first item. With OR IGNORE, a conflicting
        // row keeps its earlier sent_at and has_media.
        foreach (var item in messages.GroupBy(item => item.MessageId).Select(group => group.First()))
        {
            await using var command = connection.CreateCommand();
            command.Transaction = (SqliteTransaction)tx;
            command.CommandText = """
INSERT OR IGNORE INTO manual_collection_messages(job_id,message_id,sent_at,has_media)
VALUES($job,$message,$sentAt,$hasMedia)
""";
            command.Parameters.AddWithValue("$job", jobId.ToString("D"));
            command.Parameters.AddWithValue("$message", item.MessageId);
            command.Parameters.AddWithValue("$sentAt", SqliteHelpers.ToDb(item.SentAt));
            command.Parameters.AddWithValue("$hasMedia", item.HasMedia ? 1 : 0);
            await command.ExecuteNonQueryAsync(cancellationToken);
        }

        // The count runs in the same transaction, so it includes this batch and returns the job's
        // running total, not the number inserted. An empty batch still returns the current total.
        await using var count = connection.CreateCommand();
        count.Transaction = (SqliteTransaction)tx;
        count.CommandText = "SELECT count(*) FROM manual_collection_messages WHERE job_id=$job";
        count.Parameters.AddWithValue("$job", jobId.ToString("D"));
        var value = Convert.ToInt64(await count.ExecuteScalarAsync(cancellationToken), CultureInfo.InvariantCulture);
        await tx.CommitAsync(cancellationToken);
        return value;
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
