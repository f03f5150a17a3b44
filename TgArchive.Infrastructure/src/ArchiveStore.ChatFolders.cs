/*
 * Makes the stored chat folders match a given list inside one transaction. Memberships of folders
 * missing from the list are deleted first, then those folder rows, and finally every listed folder
 * is inserted or updated. If any step throws, the transaction is disposed without a commit, so
 * none of the partial sync is kept.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Linq;
using System.Security.Cryptography;
using Microsoft.Data.Sqlite;
using TgArchive.Core;

namespace TgArchive.Infrastructure;

public sealed partial class ArchiveStore : IArchiveStore
{
    public async Task ReplaceChatFoldersAsync(IReadOnlyList<ChatFolderSummary> folders, CancellationToken cancellationToken = default)
    {
        await using var connection = CreateConnection();
        await SqliteHelpers.ConfigureAsync(connection, cancellationToken);
        await using var transaction = await connection.BeginTransactionAsync(cancellationToken);

        await using (var command = connection.CreateCommand())
        {
            // Microsoft.Data.Sqlite requires the pending transaction to be set on each command, or
            // the command fails to run.
            command.Transaction = (SqliteTransaction)transaction;
            // An empty list would produce NOT IN (), which is not valid SQL, so every membership
            // is deleted instead.
            if (folders.Count == 0)
            {
                command.CommandText = "DELETE FROM chat_folder_memberships";
            }
            else
            {
                // Each id gets its own named parameter; for ids 5 and 9 the text becomes NOT IN
                // ($folder0,$folder1), bound to 5 and 9.
                var parameters = folders.Select((folder, index) => (folder.Id, Name: $"$folder{index}")).ToArray();
                command.CommandText = $"DELETE FROM chat_folder_memberships WHERE folder_id NOT IN ({string.Join(',', parameters.Select(x => x.Name))})";
                foreach (var parameter in parameters) command.Parameters.AddWithValue(parameter.Name, parameter.Id);
            }
            await command.ExecuteNonQueryAsync(cancellationToken);
        }

        // Folder rows are pruned only after their memberships, so memberships of dropped folders
        // are already gone when the folder rows go.
        await using (var command = connection.CreateCommand())
        {
            command.Transaction = (SqliteTransaction)transaction;
            if (folders.Count == 0)
            {
                command.CommandText = "DELETE FROM chat_folders";
            }
            else
            {
                var parameters = folders.Select((folder, index) => (folder.Id, Name: $"$folder{index}")).ToArray();
                command.CommandText = $"DELETE FROM chat_folders WHERE id NOT IN ({string.Join(',', parameters.Select(x => x.Name))})";
                foreach (var parameter in parameters) command.Parameters.AddWithValue(parameter.Name, parameter.Id);
            }
            await command.ExecuteNonQueryAsync(cancellationToken);
        }

        foreach (var folder in folders)
        {
            await using var command = connection.CreateCommand();
            command.Transaction = (SqliteTransaction)transaction;
            // This is an upsert keyed on id; if the list holds the same id twice, the later
            // entry's values overwrite the earlier ones.
            command.CommandText = """
            INSERT INTO chat_folders(id,title,icon_name,color_id,position,is_shareable,updated_at)
            VALUES($id,$title,$icon,$color,$position,$shareable,$updated)
            ON CONFLICT(id) DO UPDATE SET title=excluded.title,icon_name=excluded.icon_name,color_id=excluded.color_id,
              position=excluded.position,is_shareable=excluded.is_shareable,updated_at=excluded.updated_at
            """;
            command.Parameters.AddWithValue("$id", folder.Id);
            command.Parameters.AddWithValue("$title", folder.Title);
            // A null icon name is stored as Custom, and IsShareable is stored as 1 or 0.
            command.Parameters.AddWithValue("$icon", folder.IconName ?? "Custom");
            command.Parameters.AddWithValue("$color", folder.ColorId);
            command.Parameters.AddWithValue("$position", folder.Position);
            command.Parameters.AddWithValue("$shareable", folder.IsShareable ? 1 : 0);
            command.Parameters.AddWithValue("$updated", SqliteHelpers.ToDb(folder.UpdatedAt));
            await command.ExecuteNonQueryAsync(cancellationToken);
        }
        // The deletes and upserts become visible together only at this commit.
        await transaction.CommitAsync(cancellationToken);
    }
}
