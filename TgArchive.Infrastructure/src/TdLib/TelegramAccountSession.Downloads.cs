/*
 * Runs one account's media downloads through TDLib. A background loop pulls pending media from the
 * store into a small set of running transfers. Explicit requests and playback start transfers at
 * once with higher priority. Each running transfer lives in _activeDownloads under its media id,
 * and file states reaching HandleFileUpdateAsync, including the reply to downloadFile, finish,
 * fail or advance it. Finishing or failing removes the entry, drops the playback snapshot once no
 * other download uses that TDLib file, and wakes the loop to fill the slot. Playback copies byte
 * ranges straight from TDLib's file, segmented transfers poll an archive option into pace samples,
 * and offload moves a finished cache file to another drive before releasing it.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using TgArchive.Core;

namespace TgArchive.Infrastructure.TdLib;

/// <summary>Media downloads: the queue loop, TDLib file updates, progressive playback and segmented transfers.</summary>
internal sealed partial class TelegramAccountSession : IAsyncDisposable
{
    /// <summary>
    /// Only the background loop checks this cap; immediate starts call StartDownloadAsync directly,
    /// so _activeDownloads can hold more than three entries.
    /// </summary>
    private const int MaxParallelDownloads = 3;
    private const string DownloadsPausedMessage = "采集已暂停，暂时不能下载媒体。";
    /// <summary>
    /// Keyed by TDLib file id: the stopwatch started at the first sample plus the latest sample.
    /// Only EnsureSegmentDownloadAsync writes here, and it removes its entry when it ends.
    /// </summary>
    private readonly ConcurrentDictionary<int, (Stopwatch Clock, DownloadPaceSample Sample)> _paceSamples = new();

    private void WakeDownloads()
    {
        // Releasing only at zero keeps at most one wake pending. If another thread releases
        // between the check and the call, the full semaphore's exception is swallowed, because a
        // wake is already pending.
        try { if (_downloadWake.CurrentCount == 0) _downloadWake.Release(); }
        catch (SemaphoreFullException) { }
    }

    private void ReleaseProgressiveSnapshotIfIdle(int telegramFileId)
    {
        // Downloads are keyed by media id but snapshots by TDLib file id, and several media
        // records can share one file, so the snapshot stays while any of them runs. Callers remove
        // their own entry first, or it would count itself.
        if (!_activeDownloads.Values.Any(download => download.Media.TelegramFileId == telegramFileId))
            _progressiveFileSnapshots.TryRemove(telegramFileId, out _);
    }

    /// <summary>
    /// Takes queued media while the account is signed in and collection is not paused, a few files
    /// at a time; it sleeps until woken or for five seconds.
    /// </summary>
    private async Task DownloadLoopAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                // The count is read once per pass; a new batch is fetched only when a slot is
                // free.
                if (!_isPaused() && Authorization.State == AccountRuntimeState.Ready && _activeDownloads.Count < MaxParallelDownloads)
                {
                    // Fetches up to six candidates (3 × 2); the cap is re-checked before each
                    // start because every start adds an entry.
                    foreach (var media in await _store.GetPendingMediaAsync(MaxParallelDownloads * 2, cancellationToken))
                    {
                        if (_activeDownloads.Count >= MaxParallelDownloads) break;
                        await StartDownloadAsync(media, false, cancellationToken);
                    }
                }
                // Returns after five seconds or on WakeDownloads. The result is ignored because
                // both cases simply run the next pass.
                await _downloadWake.WaitAsync(TimeSpan.FromSeconds(5), cancellationToken);
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { return; }
            catch (Exception exception)
            {
                _logger.LogWarning(exception, "账号 {AccountId} 的媒体下载队列出错", _account.Id);
                // This delay sits outside the try, so cancellation during it ends the loop by
                // throwing instead of returning.
                await Task.Delay(TimeSpan.FromSeconds(5), cancellationToken);
            }
        }
    }

    /// <summary>
    /// Registers the download and asks TDLib for the file; immediate ones (playback, a user's
    /// request) go first. Returns the download already running for the same media. Nothing is
    /// downloaded while collection is paused.
    /// </summary>
    private async Task<ActiveDownload> StartDownloadAsync(MediaRecord media, bool immediate, CancellationToken cancellationToken)
    {
        // Checked before taking the gate, so a paused account registers nothing and touches no
        // store state.
        if (_isPaused()) throw new InvalidOperationException(DownloadsPausedMessage);
        ActiveDownload download;
        // The gate makes lookup and registration one step, so two callers for the same media
        // cannot both create a download.
        await _transferCommandGate.WaitAsync(cancellationToken);
        try
        {
            // An existing download is returned unchanged, even if this call asked for immediate
            // priority.
            if (_activeDownloads.TryGetValue(media.Id, out var running)) return running;
            download = new ActiveDownload(media, immediate);
            _activeDownloads[media.Id] = download;
            // The store shows Downloading with zero bytes before TDLib is asked, so the state is
            // visible even if the request then fails.
            await _store.UpdateMediaStateAsync(media.Id, LocalMediaState.Downloading, 0, media.SizeBytes, cancellationToken: cancellationToken);
        }
        finally { _transferCommandGate.Release(); }
        try
        {
            // The reply is a TDLib file object and is handled like an update. A file that is
            // already complete locally therefore finishes right here. Immediate starts get
            // priority 32, queued ones 1.
            await HandleFileUpdateAsync(await SendAsync(TdRequest.Create("downloadFile", ("file_id", media.TelegramFileId),
                ("priority", immediate ? 32 : 1), ("offset", 0), ("limit", 0), ("synchronous", false)), cancellationToken));
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // Covers failures in sending and in handling the file. The download is still returned,
            // and callers learn the outcome from its Completion.
            await FailDownloadAsync(download, exception.Message);
        }
        return download;
    }

    /// <summary>
    /// TDLib's file state: a finished file is archived, an unfinished one that stopped downloading
    /// failed, anything else is progress. Playback snapshots of the file are kept current.
    /// </summary>
    private async Task HandleFileUpdateAsync(JsonElement file)
    {
        var fileId = (int)TelegramJsonMapper.GetInt64(file, "id");
        if (!file.TryGetProperty("local", out var local)) return;
        var completed = TelegramJsonMapper.GetBoolean(local, "is_downloading_completed");
        // Takes the larger of the two sizes; e.g. size 0 while still unknown and expected_size
        // 5,000,000 gives 5,000,000.
        var total = Math.Max(TelegramJsonMapper.GetInt64(file, "size"), TelegramJsonMapper.GetInt64(file, "expected_size"));
        var path = GetSafeTdLibFilePath(file);
        // Only files that playback has already registered get a fresh snapshot; updates never
        // create one.
        if (_progressiveFileSnapshots.ContainsKey(fileId))
            _progressiveFileSnapshots[fileId] = new ProgressiveFileSnapshot(path, TelegramJsonMapper.GetInt64(local, "downloaded_prefix_size"), total, completed);
        // Copied to an array because finishing or failing removes entries from the dictionary
        // during the loop.
        foreach (var download in _activeDownloads.Values.Where(download => download.Media.TelegramFileId == fileId).ToArray())
        {
            // A completed file without a usable path falls through to the progress branch instead
            // of finishing.
            if (completed && path is not null) await FinishDownloadAsync(download, path);
            else if (!completed && !TelegramJsonMapper.GetBoolean(local, "is_downloading_active"))
                await FailDownloadAsync(download, "Telegram 中断了文件下载。");
            else
                await _store.UpdateMediaProgressAsync(download.Media.Id, TelegramJsonMapper.GetInt64(local, "downloaded_size"), total, _shutdown.Token);
        }
    }

    /// <summary>
    /// Copies the finished TDLib file into the storage pool (ephemeral media apart) and records the
    /// stored path and hash; the TDLib copy stays as cache.
    /// </summary>
    private async Task FinishDownloadAsync(ActiveDownload download, string path)
    {
        // Removing by key and value lets only this instance finish. A second completion update, a
        // concurrent failure, or a newer download registered for the same media id after a cancel
        // all stop here.
        if (!_activeDownloads.TryRemove(new KeyValuePair<string, ActiveDownload>(download.Media.Id, download))) return;
        var media = download.Media;
        try
        {
            string sha256;
            // The hash is taken from TDLib's file and passed to StoreAsync as the expected value
            // for the stored copy.
            await using (var input = File.OpenRead(path)) sha256 = Convert.ToHexString(await SHA256.HashDataAsync(input, _shutdown.Token));
            // Byte counts come from the file's real length, not from TDLib's reported size.
            var bytes = new FileInfo(path).Length;
            var stored = await _storagePool.StoreAsync(media.IsEphemeral ? StorageFileKind.Ephemeral : StorageFileKind.Media, _account.Id,
                StoredName(media), path, expectedSha256: sha256, cancellationToken: _shutdown.Token);
            await _store.UpdateMediaStateAsync(media.Id, LocalMediaState.Downloaded, bytes, bytes, stored, sha256, null, _shutdown.Token);
            await _store.UpdateTdLibCacheBytesAsync(media.TelegramFileId, bytes, _shutdown.Token);
            // Completion is set before the notification, so waiters such as
            // EnsureSegmentDownloadAsync resume without waiting on the publish.
            download.Completion.TrySetResult();
            await _notifier.PublishAsync("MediaDownloaded", _account.Id, media.ChatId, media.MessageId, media.Id, "downloaded",
                cancellationToken: _shutdown.Token);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // The entry is already removed, so this instance will not retry; the record is left
            // Failed.
            await _store.UpdateMediaStateAsync(media.Id, LocalMediaState.Failed, 0, error: exception.Message, cancellationToken: _shutdown.Token);
            download.Completion.TrySetException(exception);
        }
        // Runs after the removal so that this download no longer keeps the snapshot alive.
        ReleaseProgressiveSnapshotIfIdle(media.TelegramFileId);
        WakeDownloads();
    }

    private async Task FailDownloadAsync(ActiveDownload download, string error)
    {
        // The same key-and-value guard as FinishDownloadAsync, so a download is finished or failed
        // at most once.
        if (!_activeDownloads.TryRemove(new KeyValuePair<string, ActiveDownload>(download.Media.Id, download))) return;
        await _store.UpdateMediaStateAsync(download.Media.Id, LocalMediaState.Failed, 0, error: error, cancellationToken: _shutdown.Token);
        download.Completion.TrySetException(new InvalidOperationException(error));
        ReleaseProgressiveSnapshotIfIdle(download.Media.TelegramFileId);
        WakeDownloads();
    }

    /// <summary>Stored as chat/media id plus the file's extension when it is a plain one.</summary>
    private static string StoredName(MediaRecord media)
    {
        var extension = Path.GetExtension(media.FileName);
        // Chat 42, media id m1 and "clip.MP4" give "42/m1.MP4". An extension containing a space or
        // other non-alphanumeric character, or a bare ".", is dropped.
        return $"{media.ChatId}/{media.Id}{(extension.Length > 1 && extension[1..].All(char.IsAsciiLetterOrDigit) ? extension : "")}";
    }

    /// <summary>
    /// download or retry queues the file first in line and starts it; pause and cancel stop
    /// TDLib's transfer and leave the file in that state.
    /// </summary>
    public async Task ControlDownloadAsync(string mediaId, string action, CancellationToken cancellationToken)
    {
        var media = await _store.GetMediaAsync(mediaId, cancellationToken) ?? throw new KeyNotFoundException("媒体不存在。");
        switch (action)
        {
            case "download" or "retry" or "resume":
                // Refused before the file is queued again, so a refused request leaves nothing behind.
                if (_isPaused()) throw new InvalidOperationException(DownloadsPausedMessage);
                // The store is reset and marked Immediate first, and the record passed on carries
                // the same origin, so the in-memory copy matches the store.
                await _store.ResetDownloadAsync(mediaId, cancellationToken);
                await _store.SetMediaDownloadOriginAsync(mediaId, MediaDownloadOrigin.Immediate, cancellationToken);
                await StartDownloadAsync(media with { DownloadOrigin = MediaDownloadOrigin.Immediate }, true, cancellationToken);
                break;
            case "pause" or "cancel":
                // only_if_pending false asks TDLib to stop an active transfer as well as a queued
                // one.
                await SendAsync(TdRequest.Create("cancelDownloadFile", ("file_id", media.TelegramFileId), ("only_if_pending", false)), cancellationToken);
                // Removed by key alone, so whichever download is running for this media is
                // cancelled. Its later file updates no longer find an entry.
                if (_activeDownloads.TryRemove(mediaId, out var download)) download.Completion.TrySetCanceled(cancellationToken);
                // DownloadedBytes comes from the record read at the start of this call.
                await _store.UpdateMediaStateAsync(mediaId, action == "pause" ? LocalMediaState.Paused : LocalMediaState.Cancelled,
                    media.DownloadedBytes, cancellationToken: cancellationToken);
                ReleaseProgressiveSnapshotIfIdle(media.TelegramFileId);
                break;
            default:
                throw new ArgumentException("不支持的下载操作。");
        }
    }

    /// <summary>
    /// What playback can read now; with allowStart (and collection not paused) a file not yet
    /// local starts downloading at once, and is archived when it completes.
    /// </summary>
    public async Task<ProgressiveMediaInfo> PrepareProgressiveMediaAsync(string mediaId, bool allowStart, CancellationToken cancellationToken)
    {
        var media = await _store.GetMediaAsync(mediaId, cancellationToken) ?? throw new KeyNotFoundException("媒体不存在。");
        var file = await SendAsync(TdRequest.Create("getFile", ("file_id", media.TelegramFileId)), cancellationToken);
        var snapshot = Snapshot(file);
        // A download already running is not started again; its progress arrives through file
        // updates.
        if (!snapshot.IsComplete && allowStart && !_isPaused() && !_activeDownloads.ContainsKey(mediaId))
        {
            await StartDownloadAsync(media, true, cancellationToken);
            // Re-read after starting so the path and prefix reflect the new transfer.
            snapshot = Snapshot(await SendAsync(TdRequest.Create("getFile", ("file_id", media.TelegramFileId)), cancellationToken));
        }
        // Storing the snapshot is what makes HandleFileUpdateAsync keep it current from now on.
        _progressiveFileSnapshots[media.TelegramFileId] = snapshot;
        // Falls back to the stored size while TDLib still reports zero bytes.
        return new ProgressiveMediaInfo(media.Id, media.FileName, media.MimeType, snapshot.TotalBytes > 0 ? snapshot.TotalBytes : media.SizeBytes,
            snapshot.PrefixBytes, snapshot.IsComplete);
    }

    /// <summary>
    /// Copies [offset, offset+length) of the TDLib file once it is there. A range beyond the
    /// downloaded prefix is a seek: TDLib is asked to download from that offset (one seek at a
    /// time per account), then the range is awaited.
    /// </summary>
    public async Task CopyProgressiveMediaAsync(string mediaId, long offset, long length, Stream destination, CancellationToken cancellationToken)
    {
        var media = await _store.GetMediaAsync(mediaId, cancellationToken) ?? throw new KeyNotFoundException("媒体不存在。");
        var fileId = media.TelegramFileId;
        string? path = null;
        // Fast path with no TDLib round trip: the cached file is complete, or its downloaded
        // prefix from byte 0 covers the whole range.
        if (_progressiveFileSnapshots.TryGetValue(fileId, out var known) && known.Path is not null
            && (known.IsComplete || known.PrefixBytes >= offset + length))
            path = known.Path;
        if (path is null)
        {
            // Each seek sends its own downloadFile with a new offset, so seeks are serialized per
            // account.
            await _playbackSeekGate.WaitAsync(cancellationToken);
            try
            {
                var seekRequested = false;
                while (path is null)
                {
                    var file = await SendAsync(TdRequest.Create("getFile", ("file_id", fileId)), cancellationToken);
                    var snapshot = Snapshot(file);
                    // A complete file counts as unlimited; otherwise TDLib reports how many
                    // contiguous bytes are downloaded starting at offset.
                    var available = snapshot.IsComplete ? long.MaxValue : TelegramJsonMapper.GetInt64(await SendAsync(
                        TdRequest.Create("getFileDownloadedPrefixSize", ("file_id", fileId), ("offset", offset)), cancellationToken), "size");
                    // A range running past the end needs only the bytes up to the end; e.g. total
                    // 1000, offset 900, length 500 needs 100.
                    if (snapshot.Path is not null && available >= Math.Min(length, snapshot.TotalBytes - offset)) path = snapshot.Path;
                    else if (!seekRequested)
                    {
                        // Pause is checked only before a seek; a range that is already downloaded
                        // is still served while paused.
                        if (_isPaused()) throw new InvalidOperationException(DownloadsPausedMessage);
                        // limit 0 continues from offset to the end of the file, at immediate
                        // priority.
                        await SendAsync(TdRequest.Create("downloadFile", ("file_id", fileId), ("priority", 32), ("offset", offset),
                            ("limit", 0), ("synchronous", false)), cancellationToken);
                        seekRequested = true;
                    }
                    else await Task.Delay(200, cancellationToken);
                }
            }
            finally { _playbackSeekGate.Release(); }
        }
        // Shared for writing and deletion because TDLib may still be writing or managing the same
        // file.
        await using var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        input.Seek(offset, SeekOrigin.Begin);
        var buffer = new byte[81920];
        for (var left = length; left > 0;)
        {
            // The cast cannot overflow because the value is capped at the buffer's 81,920 bytes.
            var read = await input.ReadAsync(buffer.AsMemory(0, (int)Math.Min(buffer.Length, left)), cancellationToken);
            // Stops early at end of file, so a range past the end yields fewer bytes than
            // requested.
            if (read == 0) break;
            await destination.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
            left -= read;
        }
    }

    private ProgressiveFileSnapshot Snapshot(JsonElement file)
    {
        var local = file.TryGetProperty("local", out var value) ? value : default;
        // Uses the same path, prefix, size and completion rules as HandleFileUpdateAsync, so both
        // kinds of snapshot agree.
        return new ProgressiveFileSnapshot(GetSafeTdLibFilePath(file), TelegramJsonMapper.GetInt64(local, "downloaded_prefix_size"),
            Math.Max(TelegramJsonMapper.GetInt64(file, "size"), TelegramJsonMapper.GetInt64(file, "expected_size")),
            TelegramJsonMapper.GetBoolean(local, "is_downloading_completed"));
    }

    /// <summary>Asks the archive build of TDLib to fetch the file in that many parallel segments for leaseMs.</summary>
    public async Task<MediaRecord> SetDownloadSegmentsAsync(MediaRecord media, int segments, int leaseMs, CancellationToken cancellationToken)
    {
        await SendAsync(TdRequest.Create("setArchiveDownloadSegments", ("file_id", media.TelegramFileId), ("segments", segments),
            ("lease_ms", leaseMs)), cancellationToken);
        // TDLib's reply is ignored. The record is re-read, and the given one is returned if the
        // store no longer has it.
        return await _store.GetMediaAsync(media.Id, cancellationToken) ?? media;
    }

    /// <summary>
    /// Null whenever no segmented download is sampling that TDLib file.
    /// </summary>
    public DownloadPaceSample? ReadDownloadPace(MediaRecord media) =>
        _paceSamples.TryGetValue(media.TelegramFileId, out var pace) ? pace.Sample : null;

    /// <summary>
    /// Runs the file's download to its end, reading TDLib's transfer state once a second into the
    /// pace sample ReadDownloadPace answers with.
    /// </summary>
    public async Task EnsureSegmentDownloadAsync(MediaRecord media, CancellationToken cancellationToken)
    {
        // Reuses a download already running for the media rather than starting a second one.
        var download = await StartDownloadAsync(media, true, cancellationToken);
        var fileId = media.TelegramFileId;
        try
        {
            while (!download.Completion.Task.IsCompleted)
            {
                var state = ArchiveTransferSample.Read(await SendAsync(
                    TdRequest.Create("getOption", ("name", $"archive_download_state_{fileId}")), cancellationToken));
                if (state is not null)
                {
                    // The first sample starts the clock and has no previous sample, so its rate is
                    // 0.
                    var (clock, previous) = _paceSamples.GetValueOrDefault(fileId, (Stopwatch.StartNew(), null!));
                    var bytes = state.PrimaryBytes + state.SecondaryBytes;
                    var elapsed = clock.ElapsedMilliseconds;
                    // Bytes per second between samples: 1,000,000 bytes at 2,000 ms, then
                    // 3,000,000 at 3,000 ms, gives 2,000,000. No elapsed time gives 0.
                    var rate = previous is null || elapsed <= previous.ElapsedMs ? 0 : (bytes - previous.Bytes) * 1000.0 / (elapsed - previous.ElapsedMs);
                    _paceSamples[fileId] = (clock, new DownloadPaceSample(fileId, elapsed, bytes, state.SecondaryBytes, rate));
                }
                // Wakes on completion or after one second. WhenAny does not throw when the delay
                // is cancelled, hence the explicit check below.
                await Task.WhenAny(download.Completion.Task, Task.Delay(1000, cancellationToken));
                cancellationToken.ThrowIfCancellationRequested();
            }
            // Awaited so that a failed or cancelled download surfaces here as an exception.
            await download.Completion.Task;
        }
        finally { _paceSamples.TryRemove(fileId, out _); }
    }

    /// <summary>
    /// Moves a downloaded file's TDLib cache copy into the archive on another drive than
    /// primaryDrive, then releases the cache; returns the bytes freed, or null when the file
    /// cannot be offloaded.
    /// </summary>
    public async Task<long?> OffloadMediaCacheAsync(MediaRecord media, string primaryDrive, CancellationToken cancellationToken)
    {
        // Offloads are serialized so that only one cache release is in progress at a time.
        await _cacheReleaseGate.WaitAsync(cancellationToken);
        try
        {
            var file = await SendAsync(TdRequest.Create("getFile", ("file_id", media.TelegramFileId)), cancellationToken);
            // Returns null when TDLib's file is not completed or its path is not usable.
            if (GetSafeTdLibFilePath(file, requireCompleted: true) is not { } path) return null;
            var bytes = new FileInfo(path).Length;
            string sha256;
            await using (var input = File.OpenRead(path)) sha256 = Convert.ToHexString(await SHA256.HashDataAsync(input, cancellationToken));
            // excludedDriveName keeps the archive copy off primaryDrive.
            var stored = await _storagePool.StoreAsync(StorageFileKind.Media, _account.Id, StoredName(media), path,
                expectedSha256: sha256, cancellationToken: cancellationToken, excludedDriveName: primaryDrive);
            // Both store checks must pass before the cache is deleted. Otherwise the archive copy
            // stays and TDLib's cache is kept.
            if (!await _store.AttachVerifiedCacheArchiveAsync(media, stored, sha256, bytes, cancellationToken)
                || !await _store.CanReleaseArchivedCacheAsync(media.TelegramFileId, media.TelegramFileId, stored, sha256, bytes, cancellationToken))
                return null;
            await DeleteLocalMediaFilesAsync([media.TelegramFileId], false, cancellationToken);
            await _store.ClearArchivedCacheBytesAsync(media.TelegramFileId, media.TelegramFileId, stored, sha256, cancellationToken);
            // The length was measured before deletion, so it equals the bytes just freed.
            return bytes;
        }
        finally { _cacheReleaseGate.Release(); }
    }
}
