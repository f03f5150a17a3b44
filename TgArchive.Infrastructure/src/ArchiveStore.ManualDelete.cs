using System.Text.Json;
using Microsoft.Data.Sqlite;
using TgArchive.Core;
using static TgArchive.Infrastructure.ArchiveSchema;

namespace TgArchive.Infrastructure;

public sealed partial class ArchiveStore : IArchiveStore
{
    /// <summary>
    /// Indexes for the shared-copy lookups of manual deletes (by path, and by size before the name
    /// is compared). Built once per store, on first use.
    /// </summary>
    private async Task EnsureManualDeleteIndexesAsync(CancellationToken cancellationToken)
    {
        if (_manualDeleteIndexesReady) return;
        await _manualDeleteIndexGate.WaitAsync(cancellationToken);
        try
        {
            if (_manualDeleteIndexesReady) return;
            await using var connection = CreateConnection();
            await SqliteHelpers.ConfigureAsync(connection, cancellationToken);
            await using var command = connection.CreateCommand();
            command.CommandText = """
                CREATE INDEX IF NOT EXISTS ix_media_local_path ON media(local_relative_path,is_ephemeral);
                CREATE INDEX IF NOT EXISTS ix_media_size ON media(size_bytes);
                """;
            await command.ExecuteNonQueryAsync(cancellationToken);
            _manualDeleteIndexesReady = true;
        }
        finally
        {
            _manualDeleteIndexGate.Release();
        }
    }

    /// <summary>
    /// A whole-container delete takes a chat entirely, with its media rows that have no message.
    /// </summary>
    private static bool IsWholeContainerDelete(ManualDeleteRequest request) => request.DeleteContainer && request.ChatId is not null;

    /// <summary>
    /// The messages a delete covers, as a predicate over the messages alias: the chat, the sent
    /// time range (both ends inclusive), and, when media ids, a media kind or a storage location
    /// are given, only messages holding such media. A whole container ignores everything but the
    /// chat. The values come back as parameters, all named $scope….
    /// </summary>
    private static string BuildManualMessageScope(ManualDeleteRequest request, string alias, out List<(string Name, object Value)> parameters)
    {
        parameters = [];
        var predicates = new List<string>();
        if (request.ChatId is { } chatId)
        {
            predicates.Add($"{alias}.chat_id=$scopeChat");
            parameters.Add(("$scopeChat", chatId));
        }
        if (!IsWholeContainerDelete(request))
        {
            if (request.From is { } from)
            {
                predicates.Add($"{alias}.sent_at>=$scopeFrom");
                parameters.Add(("$scopeFrom", SqliteHelpers.ToDb(from)));
            }
            if (request.To is { } to)
            {
                predicates.Add($"{alias}.sent_at<=$scopeTo");
                parameters.Add(("$scopeTo", SqliteHelpers.ToDb(to)));
            }
            var mediaFilters = ManualMediaFilters(request, alias, "scoped", parameters);
            if (mediaFilters.Count > 0)
                predicates.Add($"EXISTS(SELECT 1 FROM media scoped WHERE scoped.chat_id={alias}.chat_id AND scoped.message_id={alias}.id AND {string.Join(" AND ", mediaFilters)})");
        }
        return predicates.Count == 0 ? "1=1" : string.Join(" AND ", predicates);
    }

    /// <summary>
    /// The media rows a delete touches, as a SELECT of whole media rows. Deleting messages takes
    /// every file of the scoped messages; clearing only local copies takes the files matching the
    /// media filters and spares protected previews, as the other cleanup paths do. A whole
    /// container binds $containerChat alone; any other target binds the scope parameters.
    /// </summary>
    private static string BuildManualMediaTargetSql(ManualDeleteRequest request, string scope, string messageAlias, string mediaAlias)
    {
        var keepPreviews = request.DeleteMessages ? "" : $" AND NOT {ProtectedPreviewSql(mediaAlias)}";
        if (IsWholeContainerDelete(request))
            return $"SELECT {mediaAlias}.* FROM media AS {mediaAlias} WHERE {mediaAlias}.chat_id=$containerChat{keepPreviews}";
        var filters = request.DeleteMessages ? [] : ManualMediaFilters(request, messageAlias, mediaAlias, []);
        return $"SELECT {mediaAlias}.* FROM media AS {mediaAlias} JOIN messages AS {messageAlias} "
            + $"ON {messageAlias}.chat_id={mediaAlias}.chat_id AND {messageAlias}.id={mediaAlias}.message_id "
            + $"WHERE {scope}{string.Concat(filters.Select(x => " AND " + x))}{keepPreviews}";
    }

    /// <summary>
    /// Media id, kind and storage location filters over one media alias, adding their parameters to
    /// the list. The target passes a list it throws away, since the scope already added the same
    /// parameters.
    /// </summary>
    private static List<string> ManualMediaFilters(ManualDeleteRequest request, string messageAlias, string mediaAlias, List<(string Name, object Value)> parameters)
    {
        var filters = new List<string>();
        if (request.MediaIds.Count > 0)
        {
            filters.Add($"{mediaAlias}.id IN (SELECT value FROM json_each($scopeMediaIds))");
            parameters.Add(("$scopeMediaIds", JsonSerializer.Serialize(request.MediaIds)));
        }
        if (!string.IsNullOrWhiteSpace(request.MediaKind) && !request.MediaKind.Trim().Equals("all", StringComparison.OrdinalIgnoreCase))
            filters.Add(StorageMediaKindPredicate(request.MediaKind.Trim().ToLowerInvariant(), messageAlias, mediaAlias));
        if (request.StorageLocationId is not null)
        {
            ValidateStorageLocationFilter(request.StorageLocationId);
            filters.Add(StorageLocationPredicate(mediaAlias, "$scopeLocation"));
            parameters.Add(("$scopeLocation", request.StorageLocationId));
        }
        return filters;
    }

    /// <summary>
    /// A permanent auxiliary image thumbnail or photo: the same rule as
    /// MediaPreviewPolicy.IsProtectedPreview.
    /// </summary>
    private static string ProtectedPreviewSql(string media) =>
        $"({media}.is_ephemeral=0 AND {media}.is_auxiliary=1"
        + $" AND (lower(coalesce({media}.mime_type,'')) LIKE 'image/%' OR lower(coalesce({media}.render_kind,''))='image')"
        + $" AND (lower(coalesce({media}.media_type,'')) LIKE '%thumbnail%' OR lower(coalesce({media}.media_type,'')) LIKE '%photo%'))";

    private static void AddScopeParameters(SqliteCommand command, List<(string Name, object Value)> parameters)
    {
        foreach (var (name, value) in parameters) command.Parameters.AddWithValue(name, value);
    }
}
