using Microsoft.Data.Sqlite;

namespace TgArchive.Infrastructure;

/// <summary>
/// SQL fragments and parameter helpers shared by the storage queries of the account archive.
/// Only fixed text is spliced into SQL; every value is bound as a parameter.
/// </summary>
internal static class ArchiveSchema
{
    /// <summary>
    /// Null means every location. An id is spliced nowhere, but one that is blank or holds a path
    /// separator can never name a location, so it is refused.
    /// </summary>
    internal static void ValidateStorageLocationFilter(string? storageLocationId)
    {
        if (storageLocationId is not null && (string.IsNullOrWhiteSpace(storageLocationId) || storageLocationId.IndexOfAny(['/', '\\']) >= 0))
            throw new ArgumentException("存储位置无效。", nameof(storageLocationId));
    }

    /// <summary>
    /// image, video, visual (image or video) or other (neither), by the same rules as the chat
    /// storage counts. Any other kind is refused.
    /// </summary>
    internal static string StorageMediaKindPredicate(string kind, string message, string media) => kind switch
    {
        "image" => ArchiveStore.StorageImagePredicate(message, media),
        "video" => ArchiveStore.StorageVideoPredicate(message, media),
        "visual" => $"({ArchiveStore.StorageImagePredicate(message, media)} OR {ArchiveStore.StorageVideoPredicate(message, media)})",
        "other" => $"(NOT {ArchiveStore.StorageImagePredicate(message, media)} AND NOT {ArchiveStore.StorageVideoPredicate(message, media)})",
        _ => throw new ArgumentException("媒体类型无效。", nameof(kind))
    };

    /// <summary>
    /// True for every row when the parameter is NULL. The primary location holds paths without the
    /// volume prefix and, as in cleanup, every row with TDLib cache bytes; another location holds
    /// the paths under "@volume/{id}/".
    /// </summary>
    internal static string StorageLocationPredicate(string media, string parameter) =>
        $"({parameter} IS NULL"
        + $" OR ({parameter}='{StoragePaths.PrimaryId}' AND ({media}.tdlib_cache_bytes>0 OR coalesce({media}.local_relative_path,'') NOT LIKE '{StoragePaths.VolumePrefix}%'))"
        + $" OR ({parameter}<>'{StoragePaths.PrimaryId}' AND substr({media}.local_relative_path,1,length('{StoragePaths.VolumePrefix}'||{parameter}||'/'))='{StoragePaths.VolumePrefix}'||{parameter}||'/'))";

    internal static void AddChatStorageMediaParameters(SqliteCommand command, long chatId, DateTimeOffset? from, DateTimeOffset? to, string? storageLocationId)
    {
        command.Parameters.AddWithValue("$chat", chatId);
        command.Parameters.AddWithValue("$from", SqliteHelpers.ToDb(from) ?? DBNull.Value);
        command.Parameters.AddWithValue("$to", SqliteHelpers.ToDb(to) ?? DBNull.Value);
        command.Parameters.AddWithValue("$storageLocation", storageLocationId ?? (object)DBNull.Value);
    }

    /// <summary>
    /// Binds each id as its own parameter and returns the placeholder list, e.g. "$in0,$in1".
    /// </summary>
    internal static string BuildInList(IReadOnlySet<long> ids, SqliteCommand command)
    {
        var names = new List<string>(ids.Count);
        foreach (var id in ids)
        {
            var name = "$in" + names.Count;
            command.Parameters.AddWithValue(name, id);
            names.Add(name);
        }
        return string.Join(',', names);
    }
}
