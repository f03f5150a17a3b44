/*
 * Moves one followed chat in the collection order inside one transaction: it reads all followed
 * chats in their current display order, moves the chat to the top or one step up or down, then
 * renumbers collection_order from 1 for every followed chat.
 */
using Microsoft.Data.Sqlite;
using TgArchive.Core;
namespace TgArchive.Infrastructure;
public sealed partial class ArchiveStore : IArchiveStore
{
public async Task<bool> MoveCollectionChatAsync(
long chatId,
CollectionOrderAction action,
CancellationToken cancellationToken = default)
{
await using var connection = CreateConnection();
await SqliteHelpers.ConfigureAsync(connection, cancellationToken);
await using var transaction = (SqliteTransaction)await connection.BeginTransactionAsync(cancellationToken);
var ids = new List<long>();
await using (var command = connection.CreateCommand())
{
command.Transaction = transaction;
// Unordered chats sort last, by latest activity, so the first move gives every followed chat an
// explicit position.
command.CommandText = @"SELECT id FROM chats WHERE is_followed=1
ORDER BY collection_order IS NULL,collection_order,coalesce(last_message_at,captured_at) DESC,title,id";
await using (var reader = await command.ExecuteReaderAsync(cancellationToken))
while (await reader.ReadAsync(cancellationToken))
ids.Add(reader.GetInt64(0));
}
var index = ids.IndexOf(chatId);
if (index < 0)
{
await transaction.RollbackAsync(cancellationToken);
return false;
}
// Clamped at the ends, so Up on the first chat or Down on the last leaves target equal to index.
var target = action switch
{
CollectionOrderAction.Top => 0,
CollectionOrderAction.Up => Math.Max(0, index - 1),
CollectionOrderAction.Down => Math.Min(ids.Count - 1, index + 1),
_ => index
};
if (target != index)
{
ids.RemoveAt(index);
ids.Insert(target, chatId);
}
await using (var command = connection.CreateCommand())
{
command.Transaction = transaction;
command.CommandText = "UPDATE chats SET collection_order=$position WHERE id=$id";
var position = command.Parameters.Add("$position", SqliteType.Integer);
var id = command.Parameters.Add("$id", SqliteType.Integer);
// Renumbering runs even when nothing moved; ids [7,3,9] get orders 1,2,3.
for (var item = 0; item < ids.Count; item++)
{
position.Value = item + 1;
id.Value = ids[item];
await command.ExecuteNonQueryAsync(cancellationToken);
}
}
await transaction.CommitAsync(cancellationToken);
return true;
}
}
