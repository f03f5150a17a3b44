/*
 * Serves the manual-delete, relocation, cache-archiving and maintenance flows from the per-account
 * SQLite media table. Each of the three manual-delete queries builds a message scope and a target
 * media CTE from the request. Two of them then add NOT EXISTS guards, so that file ids or cache
 * hints still needed by media outside the selection are held back. Cache archiving runs in steps:
 * page through candidates, attach a verified archive copy with a compare-and-set UPDATE, check
 * that release is allowed, then zero the cache byte count. Compaction checkpoints the WAL,
 * vacuums, checkpoints again and reports the bytes saved. Every method opens and configures its
 * own connection.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Channels;
using Microsoft.Data.Sqlite;
using SkiaSharp;
using TgArchive.Core;

namespace TgArchive.Infrastructure;

public sealed partial class ArchiveStore : IArchiveStore
{
	/// <summary>
	/// Returns the distinct positive Telegram file ids of the targeted media that no kept row still
	/// needs. A kept row is one outside the target whose local_state is not evicted, deleted or
	/// expired. The reused clause always applies, and the preview and shared guards are added only
	/// when the request keeps messages or shared copies.
	/// </summary>
	public async Task<IReadOnlyList<int>> GetManualDeleteTelegramFileIdsAsync(ManualDeleteRequest request, CancellationToken cancellationToken = default)
	{
		// The indexes are ensured on every call, before any SQL runs, so the target CTE built
		// below can use them.
		await EnsureManualDeleteIndexesAsync(cancellationToken).ConfigureAwait(false);
		// The scope is written against alias "m", and the parameters it refers to are collected
		// into the list for binding later.
		string scope = BuildManualMessageScope(request, "m", out List<(string Name, object Value)> parameters);
		// A whole-container delete binds only $containerChat, so request.ChatId must be non-null
		// in that case; otherwise the scope parameters are bound.
		bool wholeContainer = IsWholeContainerDelete(request);
		string targetSql = BuildManualMediaTargetSql(request, scope, "m", "media");
		// The first clause keeps a file id if a kept row shares it with a compatible size, meaning
		// either size is unknown (<=0) or both are equal. The second clause matches by equal
		// positive size plus a case-insensitive file name. Example: a target 'A.MP4' of 1000 bytes
		// and a kept 'a.mp4' of 1000 bytes drop the target from the result.
		string sharedProtection = request.DeleteSharedLocalCopies ? string.Empty : """
		AND NOT EXISTS(
		  SELECT 1 FROM media retained
		  WHERE target.telegram_file_id>0 AND retained.telegram_file_id=target.telegram_file_id
		    AND (target.size_bytes<=0 OR retained.size_bytes<=0 OR retained.size_bytes=target.size_bytes)
		    AND NOT EXISTS(SELECT 1 FROM target selected WHERE selected.id=retained.id)
		    AND retained.local_state NOT IN ($evicted,$deleted,$expired))
		AND NOT EXISTS(
		  SELECT 1 FROM media retained
		  WHERE target.size_bytes>0 AND retained.size_bytes=target.size_bytes
		    AND lower(retained.file_name)=lower(target.file_name)
		    AND NOT EXISTS(SELECT 1 FROM target selected WHERE selected.id=retained.id)
		    AND retained.local_state NOT IN ($evicted,$deleted,$expired))
		""";
		// When messages survive, a file id is kept if a non-ephemeral auxiliary image whose
		// media_type mentions thumbnail or photo, outside the target and still kept, uses the same
		// id.
		string previewProtection = request.DeleteMessages ? string.Empty : """
		AND NOT EXISTS(
		  SELECT 1 FROM media protected_preview
		  WHERE protected_preview.is_ephemeral=0 AND protected_preview.is_auxiliary=1
		    AND (lower(coalesce(protected_preview.mime_type,'')) LIKE 'image/%' OR lower(coalesce(protected_preview.render_kind,''))='image')
		    AND (lower(coalesce(protected_preview.media_type,'')) LIKE '%thumbnail%' OR lower(coalesce(protected_preview.media_type,'')) LIKE '%photo%')
		    AND protected_preview.local_state NOT IN ($evicted,$deleted,$expired)
		    AND NOT EXISTS(SELECT 1 FROM target selected WHERE selected.id=protected_preview.id)
		    AND protected_preview.telegram_file_id=target.telegram_file_id)
		""";
		await using SqliteConnection connection = CreateConnection();
		await SqliteHelpers.ConfigureAsync(connection, cancellationToken).ConfigureAwait(false);
		await using SqliteCommand command = connection.CreateCommand();
		// The reused clause holds back an id that a kept row outside the target uses with a
		// different positive size. Example: target 500 bytes and another kept row 700 bytes under
		// the same id means the id is not returned. This check runs even when shared copies are
		// allowed to be deleted.
		command.CommandText = $"""
		WITH target AS ({targetSql})
		SELECT DISTINCT target.telegram_file_id FROM target
		WHERE target.telegram_file_id>0
		  AND NOT EXISTS(
		    SELECT 1 FROM media reused
		    WHERE reused.telegram_file_id=target.telegram_file_id
		      AND target.size_bytes>0 AND reused.size_bytes>0 AND reused.size_bytes<>target.size_bytes
		      AND NOT EXISTS(SELECT 1 FROM target selected WHERE selected.id=reused.id)
		      AND reused.local_state NOT IN ($evicted,$deleted,$expired))
		{previewProtection}
		{sharedProtection}
		""";
		if (wholeContainer) command.Parameters.AddWithValue("$containerChat", request.ChatId!.Value);
		else AddScopeParameters(command, parameters);
		// State values are bound as their integer enum values, so the NOT IN lists compare against
		// the stored integer column.
		command.Parameters.AddWithValue("$evicted", (int)LocalMediaState.EvictedByQuota);
		command.Parameters.AddWithValue("$deleted", (int)LocalMediaState.DeletedByUser);
		command.Parameters.AddWithValue("$expired", (int)LocalMediaState.Expired);
		command.Parameters.AddWithValue("$unavailable", (int)LocalMediaState.Unavailable);
		command.Parameters.AddWithValue("$superseded", (int)LocalMediaState.Superseded);
		var result = new List<int>();
		await using SqliteDataReader reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
		while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false)) result.Add(reader.GetInt32(0));
		return result;
	}

	/// <summary>
	/// Returns every distinct non-null local path among the targeted rows. No sharing or preview
	/// guard is applied, so a path is listed even if rows outside the selection still reference it.
	/// </summary>
	public async Task<IReadOnlyList<string>> GetManualDeleteMediaPathsAsync(ManualDeleteRequest request, CancellationToken cancellationToken = default)
	{
		await EnsureManualDeleteIndexesAsync(cancellationToken).ConfigureAwait(false);
		string scope = BuildManualMessageScope(request, "m", out List<(string Name, object Value)> parameters);
		bool wholeContainer = IsWholeContainerDelete(request);
		string targetSql = BuildManualMediaTargetSql(request, scope, "m", "media");
		await using SqliteConnection connection = CreateConnection();
		await SqliteHelpers.ConfigureAsync(connection, cancellationToken).ConfigureAwait(false);
		await using SqliteCommand command = connection.CreateCommand();
		// Rows with a null path are filtered out, so GetString(0) below never meets a null.
		command.CommandText = "WITH target AS (" + targetSql + ") SELECT DISTINCT local_relative_path FROM target WHERE local_relative_path IS NOT NULL";
		if (wholeContainer) command.Parameters.AddWithValue("$containerChat", request.ChatId!.Value);
		else AddScopeParameters(command, parameters);
		var result = new List<string>();
		await using SqliteDataReader reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
		while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false)) result.Add(reader.GetString(0));
		return result;
	}

	/// <summary>
	/// Returns distinct name and size pairs for targeted rows with a non-blank name and a positive
	/// size. Unlike the file-id query, there is no reused clause, and the preview guard matches by
	/// name and size instead of by Telegram file id.
	/// </summary>
	public async Task<IReadOnlyList<ManualDeleteCacheFileHint>> GetManualDeleteCacheFileHintsAsync(ManualDeleteRequest request, CancellationToken cancellationToken = default)
	{
		await EnsureManualDeleteIndexesAsync(cancellationToken).ConfigureAwait(false);
		string scope = BuildManualMessageScope(request, "m", out List<(string Name, object Value)> parameters);
		bool wholeContainer = IsWholeContainerDelete(request);
		string targetSql = BuildManualMediaTargetSql(request, scope, "m", "media");
		string sharedProtection = request.DeleteSharedLocalCopies ? string.Empty : """
		AND NOT EXISTS(
		  SELECT 1 FROM media retained
		  WHERE target.telegram_file_id>0 AND retained.telegram_file_id=target.telegram_file_id
		    AND (target.size_bytes<=0 OR retained.size_bytes<=0 OR retained.size_bytes=target.size_bytes)
		    AND NOT EXISTS(SELECT 1 FROM target selected WHERE selected.id=retained.id)
		    AND retained.local_state NOT IN ($evicted,$deleted,$expired))
		AND NOT EXISTS(
		  SELECT 1 FROM media retained
		  WHERE target.size_bytes>0 AND retained.size_bytes=target.size_bytes
		    AND lower(retained.file_name)=lower(target.file_name)
		    AND NOT EXISTS(SELECT 1 FROM target selected WHERE selected.id=retained.id)
		    AND retained.local_state NOT IN ($evicted,$deleted,$expired))
		""";
		// A kept auxiliary thumbnail or photo protects a target row here when it has the same
		// positive size and a case-insensitive equal file name, which makes this guard independent
		// of file ids.
		string previewProtection = request.DeleteMessages ? string.Empty : """
		AND NOT EXISTS(
		  SELECT 1 FROM media protected_preview
		  WHERE protected_preview.is_ephemeral=0 AND protected_preview.is_auxiliary=1
		    AND (lower(coalesce(protected_preview.mime_type,'')) LIKE 'image/%' OR lower(coalesce(protected_preview.render_kind,''))='image')
		    AND (lower(coalesce(protected_preview.media_type,'')) LIKE '%thumbnail%' OR lower(coalesce(protected_preview.media_type,'')) LIKE '%photo%')
		    AND protected_preview.local_state NOT IN ($evicted,$deleted,$expired)
		    AND NOT EXISTS(SELECT 1 FROM target selected WHERE selected.id=protected_preview.id)
		    AND target.size_bytes>0 AND protected_preview.size_bytes=target.size_bytes
		    AND lower(protected_preview.file_name)=lower(target.file_name))
		""";
		await using SqliteConnection connection = CreateConnection();
		await SqliteHelpers.ConfigureAsync(connection, cancellationToken).ConfigureAwait(false);
		await using SqliteCommand command = connection.CreateCommand();
		// Blank names and non-positive sizes are removed before the guards run, so every hint
		// carries a usable name and a size greater than zero.
		command.CommandText = $"""
		WITH target AS ({targetSql})
		SELECT DISTINCT target.file_name,target.size_bytes
		FROM target
		WHERE trim(target.file_name)<>'' AND target.size_bytes>0
		{previewProtection}
		{sharedProtection}
		""";
		if (wholeContainer) command.Parameters.AddWithValue("$containerChat", request.ChatId!.Value);
		else AddScopeParameters(command, parameters);
		command.Parameters.AddWithValue("$evicted", (int)LocalMediaState.EvictedByQuota);
		command.Parameters.AddWithValue("$deleted", (int)LocalMediaState.DeletedByUser);
		command.Parameters.AddWithValue("$expired", (int)LocalMediaState.Expired);
		command.Parameters.AddWithValue("$unavailable", (int)LocalMediaState.Unavailable);
		command.Parameters.AddWithValue("$superseded", (int)LocalMediaState.Superseded);
		var result = new List<ManualDeleteCacheFileHint>();
		await using SqliteDataReader reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
		while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
			result.Add(new ManualDeleteCacheFileHint(reader.GetString(0), reader.GetInt64(1)));
		return result;
	}

	/// <summary>
	/// Lists, in ascending order, each positive Telegram file id for which at least one row is not
	/// evicted, deleted or expired.
	/// </summary>
	public async Task<IReadOnlyList<int>> GetRetainedTelegramFileIdsAsync(CancellationToken cancellationToken = default)
	{
		await using SqliteConnection connection = CreateConnection();
		await SqliteHelpers.ConfigureAsync(connection, cancellationToken).ConfigureAwait(false);
		await using SqliteCommand command = connection.CreateCommand();
		command.CommandText = """
		SELECT DISTINCT telegram_file_id
		FROM media
		WHERE telegram_file_id > 0
		  AND local_state NOT IN ($evicted, $deleted, $expired)
		ORDER BY telegram_file_id
		""";
		command.Parameters.AddWithValue("$evicted", (int)LocalMediaState.EvictedByQuota);
		command.Parameters.AddWithValue("$deleted", (int)LocalMediaState.DeletedByUser);
		command.Parameters.AddWithValue("$expired", (int)LocalMediaState.Expired);
		command.Parameters.AddWithValue("$unavailable", (int)LocalMediaState.Unavailable);
		command.Parameters.AddWithValue("$superseded", (int)LocalMediaState.Superseded);
		var result = new List<int>();
		await using SqliteDataReader reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
		while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false)) result.Add(reader.GetInt32(0));
		return result;
	}

	/// <summary>
	/// Lists each distinct non-blank path of non-ephemeral rows, sorted, whatever their
	/// local_state.
	/// </summary>
	public async Task<IReadOnlyList<string>> GetRetainedPermanentMediaPathsAsync(CancellationToken cancellationToken = default)
	{
		await using SqliteConnection connection = CreateConnection();
		await SqliteHelpers.ConfigureAsync(connection, cancellationToken).ConfigureAwait(false);
		await using SqliteCommand command = connection.CreateCommand();
		command.CommandText = """
		SELECT DISTINCT local_relative_path
		FROM media
		WHERE is_ephemeral=0 AND local_relative_path IS NOT NULL AND trim(local_relative_path)<>''
		ORDER BY local_relative_path
		""";
		var result = new List<string>();
		await using SqliteDataReader reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
		while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false)) result.Add(reader.GetString(0));
		return result;
	}

	public async Task<IReadOnlyList<MediaRecord>> GetMediaForRelocationAsync(
		string? locationId,
		int limit,
		CancellationToken cancellationToken = default,
		MediaRecord? after = null)
	{
		await using SqliteConnection connection = CreateConnection();
		await SqliteHelpers.ConfigureAsync(connection, cancellationToken).ConfigureAwait(false);
		await using SqliteCommand command = connection.CreateCommand();
		// Keyset paging goes by size descending, then id ascending. Example: after a row of size
		// 2000 with id "b", the next page holds rows smaller than 2000 plus rows of size 2000
		// whose id sorts after "b".
		command.CommandText = """
		SELECT * FROM media
		WHERE is_ephemeral=0 AND local_state=$downloaded
		  AND (($cache=1 AND is_auxiliary=0 AND telegram_file_id>0 AND tdlib_cache_bytes>0)
		    OR ($cache=0 AND (($primary=1 AND local_relative_path NOT LIKE '@volume/%')
		      OR ($primary=0 AND local_relative_path LIKE $prefix))))
		  AND ($afterSize IS NULL OR size_bytes<$afterSize OR (size_bytes=$afterSize AND id>$afterId))
		ORDER BY size_bytes DESC,id LIMIT $limit
		""";
		command.Parameters.AddWithValue("$downloaded", (int)LocalMediaState.Downloaded);
		// In cache mode $cache=1 decides alone, so the value of $primary there has no effect.
		command.Parameters.AddWithValue("$primary", locationId == StoragePaths.PrimaryId ? 1 : 0);
		command.Parameters.AddWithValue("$cache", locationId is null ? 1 : 0);
		// A null after-size makes "$afterSize IS NULL" true, so the first page is unrestricted and
		// the empty $afterId is never compared.
		command.Parameters.AddWithValue("$afterSize", after?.SizeBytes ?? (object)DBNull.Value);
		command.Parameters.AddWithValue("$afterId", after?.Id ?? "");
		// The prefix is always bound but only read when both flags are 0, meaning a non-primary
		// volume id.
		command.Parameters.AddWithValue("$prefix", StoragePaths.VolumePrefix + locationId + "/%");
		// The page size is held to 1..500; for example, 0 becomes 1 and 2000 becomes 500.
		command.Parameters.AddWithValue("$limit", Math.Clamp(limit, 1, 500));
		var result = new List<MediaRecord>();
		await using SqliteDataReader reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
		while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false)) result.Add(ReadMedia(reader));
		return result;
	}

	/// <summary>
	/// Acts as a compare-and-set: the row is updated only if it still matches the caller's
	/// snapshot. The snapshot covers the same file id, the downloaded state, the same previous path
	/// and cached bytes &gt; 0, plus an empty or case-insensitively equal hash. It returns true
	/// only when exactly one row changed, and false means the row no longer matches.
	/// </summary>
	public async Task<bool> AttachVerifiedCacheArchiveAsync(
		MediaRecord media,
		string relativePath,
		string sha256,
		long bytes,
		CancellationToken cancellationToken)
	{
		await using SqliteConnection connection = CreateConnection();
		await SqliteHelpers.ConfigureAsync(connection, cancellationToken).ConfigureAwait(false);
		await using SqliteCommand command = connection.CreateCommand();
		command.CommandText = """
		UPDATE media SET local_relative_path=$path, sha256=$hash, downloaded_bytes=$bytes
		WHERE id=$id AND telegram_file_id=$file AND is_ephemeral=0 AND is_auxiliary=0
		  AND local_state=$done AND local_relative_path IS $previous AND tdlib_cache_bytes>0
		  AND (sha256 IS NULL OR sha256=$hash COLLATE NOCASE)
		""";
		command.Parameters.AddWithValue("$id", media.Id);
		command.Parameters.AddWithValue("$file", media.TelegramFileId);
		// The SQL uses "IS $previous" with DBNull, so a snapshot with no path matches a NULL
		// column, which "=" would not.
		command.Parameters.AddWithValue("$previous", media.LocalRelativePath ?? (object)DBNull.Value);
		command.Parameters.AddWithValue("$done", (int)LocalMediaState.Downloaded);
		command.Parameters.AddWithValue("$path", relativePath);
		command.Parameters.AddWithValue("$hash", sha256);
		command.Parameters.AddWithValue("$bytes", bytes);
		return await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false) == 1;
	}

	/// <summary>
	/// Returns true only if at least one row exists for either id and every such row is downloaded,
	/// non-ephemeral and non-auxiliary at the given path with the given hash. No other file id may
	/// have a row without a path that holds cached bytes or is downloaded, with a compatible size
	/// and hash.
	/// </summary>
	public async Task<bool> CanReleaseArchivedCacheAsync(
		int storedId,
		int currentId,
		string relativePath,
		string sha256,
		long bytes,
		CancellationToken cancellationToken)
	{
		await using SqliteConnection connection = CreateConnection();
		await SqliteHelpers.ConfigureAsync(connection, cancellationToken).ConfigureAwait(false);
		await using SqliteCommand command = connection.CreateCommand();
		// Example: rows for ids 5 and 9 both point at the path with the hash, yet a row for id 12
		// with no path, cache bytes equal to $bytes and a null hash makes the result false.
		command.CommandText = """
		SELECT count(*)>0 AND count(*)=count(CASE WHEN local_state=$done AND is_ephemeral=0 AND is_auxiliary=0
		    AND local_relative_path=$path AND sha256=$hash COLLATE NOCASE THEN 1 END)
		  AND NOT EXISTS (SELECT 1 FROM media alias WHERE alias.telegram_file_id NOT IN ($stored,$current)
		    AND alias.local_relative_path IS NULL AND (alias.tdlib_cache_bytes>0 OR alias.local_state=$done)
		    AND (alias.size_bytes<=0 OR alias.size_bytes=$bytes OR alias.tdlib_cache_bytes=$bytes)
		    AND (alias.sha256 IS NULL OR alias.sha256=$hash COLLATE NOCASE))
		FROM media WHERE telegram_file_id IN ($stored,$current)
		""";
		command.Parameters.AddWithValue("$done", (int)LocalMediaState.Downloaded);
		command.Parameters.AddWithValue("$bytes", bytes);
		command.Parameters.AddWithValue("$path", relativePath);
		command.Parameters.AddWithValue("$hash", sha256);
		command.Parameters.AddWithValue("$stored", storedId);
		command.Parameters.AddWithValue("$current", currentId);
		object? value = await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
		// The query evaluates to 1 or 0; anything other than 1, or no value at all, counts as not
		// releasable.
		return value is not null && Convert.ToInt64(value) == 1;
	}

	/// <summary>
	/// Zeroes the cache byte count for rows of either id that match both path and hash. It does not
	/// recheck states or aliases the way CanReleaseArchivedCacheAsync does.
	/// </summary>
	public async Task ClearArchivedCacheBytesAsync(
		int storedId,
		int currentId,
		string relativePath,
		string sha256,
		CancellationToken cancellationToken)
	{
		await using SqliteConnection connection = CreateConnection();
		await SqliteHelpers.ConfigureAsync(connection, cancellationToken).ConfigureAwait(false);
		await using SqliteCommand command = connection.CreateCommand();
		command.CommandText = """
		UPDATE media SET tdlib_cache_bytes=0 WHERE telegram_file_id IN ($stored,$current)
		  AND local_relative_path=$path AND sha256=$hash COLLATE NOCASE
		""";
		command.Parameters.AddWithValue("$path", relativePath);
		command.Parameters.AddWithValue("$hash", sha256);
		command.Parameters.AddWithValue("$stored", storedId);
		command.Parameters.AddWithValue("$current", currentId);
		await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
	}

	/// <summary>
	/// Checks that the new file exists at its resolved managed location before any database change.
	/// If it does not, an IOException is thrown and the old file and rows stay as they are.
	/// </summary>
	public async Task<long> RelocateMediaReferencesAsync(string previousPath, string nextPath, CancellationToken cancellationToken = default)
	{
		string? nextAbsolute = ResolveManagedMediaPath(nextPath, ephemeral: false);
		if (nextAbsolute is null || !File.Exists(nextAbsolute)) throw new IOException("新目录中的媒体尚未完整保存，原文件保持不变。");
		await using SqliteConnection connection = CreateConnection();
		await SqliteHelpers.ConfigureAsync(connection, cancellationToken).ConfigureAwait(false);
		await using SqliteCommand command = connection.CreateCommand();
		// Every non-ephemeral row that had the old path is switched to the new one, so rows that
		// share a file move together.
		command.CommandText = "UPDATE media SET local_relative_path=$next WHERE local_relative_path=$previous AND is_ephemeral=0";
		command.Parameters.AddWithValue("$next", nextPath);
		command.Parameters.AddWithValue("$previous", previousPath);
		int updated = await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
		// When no row pointed at the old path, nothing is deleted and 0 is returned; otherwise the
		// result is whatever DeleteManagedFileIfUnreferencedAsync reports for the old path.
		if (updated == 0) return 0;
		return await DeleteManagedFileIfUnreferencedAsync(previousPath, ephemeral: false, cancellationToken).ConfigureAwait(false);
	}

	/// <summary>
	/// Estimates the reclaimable space as free pages times page size plus the WAL size, capped at
	/// the combined file sizes. Example: 2,500 free pages of 4096 bytes and a 1,000,000-byte WAL
	/// give 11,240,000 bytes, and a free ratio of 0.25 with 10,000 pages.
	/// </summary>
	public async Task<DatabaseCompactionPreview> GetDatabaseCompactionPreviewAsync(CancellationToken cancellationToken = default)
	{
		string databasePath = paths.AccountDatabasePath(AccountId);
		await using SqliteConnection connection = CreateConnection();
		await SqliteHelpers.ConfigureAsync(connection, cancellationToken).ConfigureAwait(false);
		long pageCount = await ReadPragmaInt64Async(connection, "page_count", cancellationToken).ConfigureAwait(false);
		long freePages = await ReadPragmaInt64Async(connection, "freelist_count", cancellationToken).ConfigureAwait(false);
		long pageSize = await ReadPragmaInt64Async(connection, "page_size", cancellationToken).ConfigureAwait(false);
		// A missing database or WAL file counts as 0 bytes.
		long databaseBytes = File.Exists(databasePath) ? new FileInfo(databasePath).Length : 0;
		string walPath = databasePath + "-wal";
		long walBytes = File.Exists(walPath) ? new FileInfo(walPath).Length : 0;
		// The checked multiply throws OverflowException instead of wrapping.
		long reclaimable = Math.Min(databaseBytes + walBytes, checked(freePages * pageSize + walBytes));
		double ratio = pageCount == 0 ? 0 : freePages / (double)pageCount;
		return new DatabaseCompactionPreview(databaseBytes, walBytes, reclaimable, ratio);
	}

	/// <summary>
	/// Measures the database, -wal and -shm files before and after. The first checkpoint merges
	/// pending WAL pages before VACUUM. The second one moves VACUUM's rewrite out of the WAL and
	/// truncates it, so the after size reflects the shrunken file.
	/// </summary>
	public async Task<long> CompactDatabaseAsync(CancellationToken cancellationToken = default)
	{
		string databasePath = paths.AccountDatabasePath(AccountId);
		long before = DatabaseFilesSize(databasePath);
		await using (SqliteConnection connection = CreateConnection())
		{
			await SqliteHelpers.ConfigureAsync(connection, cancellationToken).ConfigureAwait(false);
			await CheckpointAsync(connection, cancellationToken).ConfigureAwait(false);
			await using (SqliteCommand vacuum = connection.CreateCommand())
			{
				vacuum.CommandText = "VACUUM";
				await vacuum.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
			}
			await CheckpointAsync(connection, cancellationToken).ConfigureAwait(false);
		}
		long after = DatabaseFilesSize(databasePath);
		// The result is clamped to zero, so a run that grows the files reports 0 instead of a
		// negative number.
		return Math.Max(0, before - after);
	}

	private static async Task<long> ReadPragmaInt64Async(
		SqliteConnection connection,
		string pragma,
		CancellationToken cancellationToken)
	{
		await using SqliteCommand command = connection.CreateCommand();
		command.CommandText = "PRAGMA " + pragma;
		object? value = await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
		// Converts with invariant culture; a null scalar converts to 0.
		return Convert.ToInt64(value, System.Globalization.CultureInfo.InvariantCulture);
	}

	/// <summary>
	/// The first column of the wal_checkpoint result is the busy flag. A nonzero value means other
	/// connections blocked a full checkpoint, and the exception stops compaction before or after
	/// VACUUM.
	/// </summary>
	private static async Task CheckpointAsync(SqliteConnection connection, CancellationToken cancellationToken)
	{
		await using SqliteCommand command = connection.CreateCommand();
		command.CommandText = "PRAGMA wal_checkpoint(TRUNCATE)";
		await using SqliteDataReader reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
		if (await reader.ReadAsync(cancellationToken).ConfigureAwait(false) && reader.GetInt32(0) != 0)
			throw new InvalidOperationException("数据库仍有读写任务，暂时无法安全压缩，请稍后重试。");
	}

	/// <summary>
	/// Sums the sizes of the database and its -wal and -shm companions, skipping any that do not
	/// exist.
	/// </summary>
	private static long DatabaseFilesSize(string databasePath)
	{
		long total = 0;
		foreach (string path in new[] { databasePath, databasePath + "-wal", databasePath + "-shm" })
			if (File.Exists(path)) total += new FileInfo(path).Length;
		return total;
	}
}
