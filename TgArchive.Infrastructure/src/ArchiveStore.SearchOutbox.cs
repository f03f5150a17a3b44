/*
 * Creates, if absent, a search outbox table and SQLite triggers that queue pending search-index
 * work whenever messages or their media change. Message inserts and relevant updates queue an
 * 'upsert' and deletes queue a 'delete', each keyed by row id, chat, message id and send time.
 * Inserts and deletes of current, non-auxiliary media with a non-empty file name, and relevant
 * media updates, queue an upsert for the owning message. The setup runs in the caller's
 * transaction or in one this method opens and commits itself.
 */
namespace TgArchive.Infrastructure;

using System.Collections.Concurrent;
using System.Data.Common;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using SkiaSharp;
using TgArchive.Core;

public sealed partial class ArchiveStore : IArchiveStore
{
    /// <summary>
    /// Both CTE strings are built once per type. The primary-only variant filters to primary media
    /// with a constant 0, while the all-media variant passes an expression giving 0 for primary
    /// rows and 1 for the rest.
    /// </summary>
    private static readonly string DownloadPrimaryMediaCte = BuildDownloadMediaCte("m.is_download_primary=1", "0");
    private static readonly string DownloadAllMediaCte = BuildDownloadMediaCte("1=1", "CASE WHEN m.is_download_primary=1 THEN 0 ELSE 1 END");
    /// <summary>
    /// Comma-joins the integer values of the two terminal media states.
    /// </summary>
    private static readonly string TerminalMediaStatesSql = string.Join(',',
        (int)LocalMediaState.Unavailable, (int)LocalMediaState.Superseded);

    internal static async Task EnsureSearchOutboxAsync(
        SqliteConnection connection,
        CancellationToken cancellationToken,
        SqliteTransaction? transaction = null)
    {
        // A transaction is opened only when the caller passes none, so the table and all triggers
        // are created together. A caller's transaction is left for the caller to commit.
        var ownedTransaction = transaction is null
            ? connection.BeginTransaction() : null;
        try
        {
            await using var command = connection.CreateCommand();
            command.Transaction = transaction ?? ownedTransaction;
            // IS NOT treats NULLs as comparable values, so an update that leaves every listed
            // column unchanged, NULLs included, queues nothing. The media update trigger matches
            // both the old and the new owning message, so moving media to another message
            // refreshes both.
            command.CommandText = """
CREATE TABLE IF NOT EXISTS search_outbox (
  sequence INTEGER PRIMARY KEY AUTOINCREMENT,
  source_row_id INTEGER NOT NULL,
  chat_id INTEGER NOT NULL,
  message_id INTEGER NOT NULL,
  sent_at TEXT NOT NULL,
  operation TEXT NOT NULL
);
CREATE TRIGGER IF NOT EXISTS search_messages_ai AFTER INSERT ON messages BEGIN
  INSERT INTO search_outbox(source_row_id,chat_id,message_id,sent_at,operation)
  VALUES(new.row_id,new.chat_id,new.id,new.sent_at,'upsert');
END;
CREATE TRIGGER IF NOT EXISTS search_messages_ad AFTER DELETE ON messages BEGIN
  INSERT INTO search_outbox(source_row_id,chat_id,message_id,sent_at,operation)
  VALUES(old.row_id,old.chat_id,old.id,old.sent_at,'delete');
END;
CREATE TRIGGER IF NOT EXISTS search_messages_au
  AFTER UPDATE OF text,sender_id,content_type,sent_at,is_deleted,is_ephemeral,is_expired,expires_at ON messages
  WHEN old.text IS NOT new.text OR old.sender_id IS NOT new.sender_id
    OR old.content_type IS NOT new.content_type OR old.sent_at IS NOT new.sent_at
    OR old.is_deleted IS NOT new.is_deleted OR old.is_ephemeral IS NOT new.is_ephemeral
    OR old.is_expired IS NOT new.is_expired OR old.expires_at IS NOT new.expires_at
BEGIN
  INSERT INTO search_outbox(source_row_id,chat_id,message_id,sent_at,operation)
  VALUES(old.row_id,old.chat_id,old.id,old.sent_at,'upsert');
END;
CREATE TRIGGER IF NOT EXISTS search_media_ai AFTER INSERT ON media
  WHEN new.is_current=1 AND new.is_auxiliary=0 AND length(new.file_name)>0
BEGIN
  INSERT INTO search_outbox(source_row_id,chat_id,message_id,sent_at,operation)
  SELECT row_id,chat_id,id,sent_at,'upsert' FROM messages
  WHERE chat_id=new.chat_id AND id=new.message_id;
END;
CREATE TRIGGER IF NOT EXISTS search_media_ad AFTER DELETE ON media
  WHEN old.is_current=1 AND old.is_auxiliary=0 AND length(old.file_name)>0
BEGIN
  INSERT INTO search_outbox(source_row_id,chat_id,message_id,sent_at,operation)
  SELECT row_id,chat_id,id,sent_at,'upsert' FROM messages
  WHERE chat_id=old.chat_id AND id=old.message_id;
END;
CREATE TRIGGER IF NOT EXISTS search_media_au
  AFTER UPDATE OF file_name,is_current,is_auxiliary,chat_id,message_id ON media
  WHEN old.file_name IS NOT new.file_name OR old.is_current IS NOT new.is_current
    OR old.is_auxiliary IS NOT new.is_auxiliary OR old.chat_id IS NOT new.chat_id
    OR old.message_id IS NOT new.message_id
BEGIN
  INSERT INTO search_outbox(source_row_id,chat_id,message_id,sent_at,operation)
  SELECT row_id,chat_id,id,sent_at,'upsert' FROM messages
  WHERE (chat_id=old.chat_id AND id=old.message_id)
     OR (chat_id=new.chat_id AND id=new.message_id);
END;
""";
            // Microsoft.Data.Sqlite runs every statement in the command text, one after another.
            await command.ExecuteNonQueryAsync(cancellationToken);
            if (ownedTransaction is not null)
                await ownedTransaction.CommitAsync(cancellationToken);
        }
        finally
        {
            // If the commit was not reached, disposing the owned transaction rolls the partial
            // setup back.
            if (ownedTransaction is not null)
                await ownedTransaction.DisposeAsync();
        }
    }
}
