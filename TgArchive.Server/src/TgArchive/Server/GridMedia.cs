/*
 * Collects videos for a playback grid from three kinds of source: archive media, video favourites
 * and local files. It registers them with the grid store and resolves each one to a state of
 * "ready", "pending" or "missing", together with a path and a MIME type. Resolve is the common
 * step that Clips, Tiles, Prepare and Stream all build on. A pending archive source can be
 * downloaded through the Telegram coordinator, and the preparing map makes concurrent requests for
 * the same source share one task. The catalog and favourite pages keep fetching until 40 rows are
 * filled, but only when downloadedOnly is set.
 */
using System.Collections.Concurrent;
using Microsoft.AspNetCore.Http;
using Microsoft.Net.Http.Headers;
using TgArchive.Core;
using TgArchive.Infrastructure;
namespace TgArchive.Server;

internal sealed class GridMedia(
    PlaybackGridStore store, PlaybackVideoCatalog catalog, IHostStore host,
    IArchiveStoreFactory archives, IAppPaths paths, ILocalFavoriteService favorites,
    ITelegramRuntimeCoordinator telegram, IHostApplicationLifetime lifetime)
{
    /// <summary>
    /// Keyed by source id. Lazy makes the factory run once even if GetOrAdd races, so concurrent
    /// Prepare calls share a single preparation task.
    /// </summary>
    private readonly ConcurrentDictionary<string, Lazy<Task<ProgressiveMediaInfo>>> preparing = new();
    /// <summary>
    /// Returns the media only if the account exists and both the media and its message pass every
    /// filter below. Callers read null as not found or missing.
    /// </summary>
    private async Task<MediaRecord?> Archive(Guid account, string id, CancellationToken ct)
    {
        var acc = await host.GetAccountAsync(account, ct);
        if (acc is null) return null;
        var archive = archives.For(account);
        var media = await archive.GetMediaAsync(id, ct);
        // Counts as video when any of the render kind, media type or MIME type says so. Stickers
        // are excluded even when they are videos, as are auxiliary, ephemeral and policy-deferred
        // media.
        if (media is null || media.IsAuxiliary || media.IsEphemeral || media.LocalState == LocalMediaState.DeferredByPolicy ||
            !string.IsNullOrEmpty(media.StickerFormat) || media.RenderKind.StartsWith("sticker-") ||
            !(media.RenderKind == "video" || media.MediaType.Contains("video", StringComparison.OrdinalIgnoreCase) || media.MimeType.StartsWith("video/")))
            return null;
        var message = await archive.GetMessageAsync(media.ChatId, media.MessageId, ct);
        // A message with any ExpiresAt set is rejected, even if it has not expired yet.
        return message is null || message.IsExpired || message.IsEphemeral || message.ExpiresAt is not null ? null : media;
    }

    /// <summary>
    /// An archive source needs Account as a Guid and Locator as a media id. A favourite needs
    /// Locator as a Guid and content whose MediaKind is video. Any other request throws
    /// ArgumentException.
    /// </summary>
    public async Task<GridSource> Register(GridSourceRequest request, CancellationToken ct)
    {
        if (request.Kind == "archive" && Guid.TryParse(request.Account, out var account) &&
            await Archive(account, request.Locator, ct) is { } media)
            return store.Register("archive", media.Id, account.ToString("D"), media.FileName);
        if (request.Kind == "favorite" && Guid.TryParse(request.Locator, out var id) &&
            await favorites.GetContentAsync(id, ct) is { MediaKind: "video" } favorite)
            return store.Register("favorite", id.ToString("D"), null, favorite.FileName);
        throw new ArgumentException("此视频暂不可添加。请选择普通归档视频或已完成的视频收藏。");
    }

    public GridSource RegisterFile(string path, string? replace)
    {
        // Rejects blank, relative and "\\"-prefixed paths, and any colon after the first two
        // characters, so "C:\v.mp4:s" fails while "C:\v.mp4" passes.
        if (string.IsNullOrWhiteSpace(path) || !Path.IsPathFullyQualified(path) || path.StartsWith(@"\\") || path.AsSpan(2).Contains(':'))
            throw new ArgumentException("请选择本机磁盘上的视频。");
        var full = Path.GetFullPath(path);
        if (FileType(full) is null) throw new ArgumentException("所选文件不是可读取的视频。");
        return store.Register("file", full, null, Path.GetFileName(full), replace);
    }

    /// <summary>
    /// Needs both a listed extension (compared case-insensitively, so "a.MKV" passes) and a sniffed
    /// content type starting with "video/". It returns the sniffed type, not a type taken from the
    /// extension.
    /// </summary>
    private static string? FileType(string path)
    {
        if (Path.GetExtension(path).ToLowerInvariant() is not (".mp4" or ".mpg" or ".m4v" or ".mov" or ".mkv" or ".avi" or ".ogv" or ".flv" or ".webm" or ".mpeg"))
            return null;
        var type = MediaFileInspector.DetectContentType(path);
        return type?.StartsWith("video/", StringComparison.OrdinalIgnoreCase) == true ? type : null;
    }

    /// <summary>
    /// A file source is re-sniffed on every call, so a deleted or replaced file becomes "missing".
    /// An archive source re-runs every Archive filter. Guid.Parse throws on a malformed locator or
    /// account.
    /// </summary>
    public async Task<GridFile> Resolve(GridSource s, CancellationToken ct)
    {
        if (s.Kind == "file")
        {
            var type = FileType(s.Locator);
            return type is null ? new GridFile("missing", null, null) : new GridFile("ready", s.Locator, type);
        }
        if (s.Kind == "favorite")
        {
            var item = await favorites.GetContentAsync(Guid.Parse(s.Locator), ct);
            return item is null ? new GridFile("missing", null, null) : new GridFile("ready", item.Path, item.MimeType);
        }
        var account = Guid.Parse(s.Account!);
        // Media that is null, deleted by the user or unavailable resolves to "missing".
        if (await Archive(account, s.Locator, ct) is not { LocalState: not LocalMediaState.DeletedByUser and not LocalMediaState.Unavailable } media)
            return new GridFile("missing", null, null);
        return await LocalCopy(account, media, ct);
    }

    /// <summary>
    /// Not yet downloaded gives "pending". Downloaded but not valid on disk gives "missing" when
    /// offline and "pending" otherwise.
    /// </summary>
    private async Task<GridFile> LocalCopy(Guid account, MediaRecord media, CancellationToken ct)
    {
        if (media.LocalState != LocalMediaState.Downloaded) return new GridFile("pending", null, null);
        var file = await ValidatedMediaPath.ResolveAsync(paths, telegram, account, media, ct);
        return file.IsValid ? new GridFile("ready", file.Path, file.ContentType) : new GridFile(file.IsOffline ? "missing" : "pending", null, null);
    }

    /// <summary>
    /// Rows reported as Downloaded are checked against the real local copy. Any that fail are
    /// dropped under downloadedOnly, otherwise they are relabelled "Missing".
    /// </summary>
    public async Task<GridCatalogPage> Catalog(string? query, string? cursor, bool downloadedOnly, CancellationToken ct)
    {
        var rows = new List<GridCatalogItem>(40);
        do
        {
            // Asks only for the shortfall. If 5 of the first 40 rows were dropped, the next
            // request is for 5.
            var page = await catalog.Page(query, cursor, downloadedOnly, 40 - rows.Count, ct);
            foreach (var item in page.Items)
            {
                if (item.LocalState == "Downloaded")
                {
                    var media = await archives.For(item.AccountId).GetMediaAsync(item.MediaId, ct);
                    if (media is null ||
                        (await LocalCopy(item.AccountId, media, ct)).State != "ready")
                        if (downloadedOnly) continue; else { rows.Add(item with { LocalState = "Missing" }); continue; }
                }
                rows.Add(item);
            }
            cursor = page.NextCursor;
        } while (downloadedOnly && cursor is not null && rows.Count < 40);
        return new GridCatalogPage(rows, cursor);
    }

    /// <summary>
    /// With no cover this serves the video itself. With a cover it serves an image belonging to the
    /// same message. Range processing lets players seek.
    /// </summary>
    public async Task<IResult> Preview(Guid account, string id, string? cover, CancellationToken ct)
    {
        var media = await Archive(account, id, ct);
        if (media is null) return Results.NotFound();
        if (cover is not null)
        {
            var auxiliary = await archives.For(account).GetMediaAsync(cover, ct);
            // The cover must be a different, non-ephemeral media item in the same chat and
            // message, and it must be auxiliary or a thumbnail.
            if (auxiliary is null || auxiliary.Id == media.Id || auxiliary.ChatId != media.ChatId ||
                auxiliary.MessageId != media.MessageId || auxiliary.IsEphemeral ||
                (!auxiliary.IsAuxiliary && !auxiliary.MediaType.Contains("thumbnail", StringComparison.OrdinalIgnoreCase)))
                return Results.NotFound();
            media = auxiliary;
        }
        var file = await LocalCopy(account, media, ct);
        // The MIME type must match what was asked for: "video/" without a cover, "image/" with
        // one.
        return file.Path is not null && file.Mime?.StartsWith(cover is null ? "video/" : "image/", StringComparison.OrdinalIgnoreCase) == true
            ? Results.File(file.Path, file.Mime, enableRangeProcessing: true) : Results.NotFound();
    }

    /// <summary>
    /// Caches the resolved state per source id, so clips that share a source resolve only once.
    /// </summary>
    public async Task<List<GridClip>> Clips(CancellationToken ct)
    {
        var result = new List<GridClip>();
        var previews = new Dictionary<string, (string State, string? Cover)>();
        foreach (var clip in store.Clips())
        {
            if (!previews.TryGetValue(clip.SourceId, out var preview))
            {
                var state = (await Resolve(clip.Source, ct)).State;
                string? cover = null;
                // A poster is looked up only for archive sources that are not ready.
                if (state != "ready" && clip.Source.Kind == "archive" && Guid.TryParse(clip.Source.Account, out var account))
                    cover = await ArchivePoster(account, clip.Source.Locator!, ct);
                preview = previews[clip.SourceId] = (state, cover);
            }
            result.Add(clip with { State = preview.State, PosterUrl = preview.Cover });
        }
        return result;
    }

    /// <summary>
    /// Builds a URL for the preview route with both ids escaped, or returns null when the catalog
    /// has no cover.
    /// </summary>
    private async Task<string?> ArchivePoster(Guid account, string mediaId, CancellationToken ct) =>
        await catalog.Cover(account, mediaId, ct) is { } cover
            ? $"/api/grids/catalog/{account}/{Uri.EscapeDataString(mediaId)}/preview?cover={Uri.EscapeDataString(cover)}"
            : null;

    /// <summary>
    /// Uses the same fill loop as Catalog, but returns an anonymous object with items and
    /// nextCursor.
    /// </summary>
    public async Task<object> Favorites(string? query, string? cursor, bool downloadedOnly, CancellationToken ct)
    {
        var rows = new List<GridFavoriteOption>(40);
        do
        {
            var page = await favorites.GetPageAsync(new("video", query, "addedDesc", cursor, 40 - rows.Count, downloadedOnly), ct);
            foreach (var item in page.Items)
            {
                // Ready needs both the Completed state and content that can still be fetched; a Completed
                // favourite without content is shown as Missing with an archive poster.
                var ready = item.State == LocalFavoriteState.Completed && await favorites.GetContentAsync(item.Id, ct) is not null;
                if (!downloadedOnly || ready)
                    rows.Add(new(item.Id, item.FileName, item.ChatTitle,
                        ready || item.State != LocalFavoriteState.Completed ? item.State.ToString() : "Missing",
                        ready ? null : await ArchivePoster(item.SourceAccountId, item.SourceMediaId, ct)));
            }
            cursor = page.NextCursor;
        } while (downloadedOnly && cursor is not null && rows.Count < 40);
        return new { items = rows, nextCursor = cursor };
    }

    /// <summary>
    /// Resolves each distinct source once, even when several cells show it.
    /// </summary>
    public async Task<List<GridTile>> Tiles(string? board, bool shared, CancellationToken ct)
    {
        var results = new List<GridTile>();
        var states = new Dictionary<string, string>();
        foreach (var c in store.Cells(board, shared))
        {
            if (!states.TryGetValue(c.Source.Id, out var state)) states[c.Source.Id] = state = (await Resolve(c.Source, ct)).State;
            results.Add(new GridTile(c.Id, c.Source, c.ClipId, c.ClipName, c.A, c.B, c.Loop, state));
        }
        return results;
    }

    /// <summary>
    /// A ready source returns at once. Only a pending archive source can be prepared, and anything
    /// else throws.
    /// </summary>
    public async Task Prepare(GridSource source, CancellationToken ct)
    {
        var file = await Resolve(source, ct);
        if (file.State == "ready") return;
        if (file.State != "pending" || source.Kind != "archive") throw new InvalidOperationException("来源暂时不可播放。");
        // The download runs on ApplicationStopping rather than the caller's token, so it outlives
        // the request that started it.
        var pending = preparing.GetOrAdd(source.Id, _ => new(() => telegram.PrepareProgressiveMediaAsync(Guid.Parse(source.Account!), source.Locator, lifetime.ApplicationStopping, allowStart: true)));
        // Observes any exception and removes only this exact Lazy pair, so an entry created later
        // for the same id survives. Removal happens on success, failure and cancellation.
        _ = pending.Value.ContinueWith(t => { _ = t.Exception; preparing.TryRemove(KeyValuePair.Create(source.Id, pending)); }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
        // Cancelling ct stops only this wait, not the shared preparation.
        await pending.Value.WaitAsync(ct);
    }

    /// <summary>
    /// Serves a local file when one exists. Otherwise it falls back to progressive streaming for
    /// pending archive sources, and in every other case it throws KeyNotFoundException.
    /// </summary>
    public async Task Stream(HttpContext ctx, GridSource source, bool progressive, CancellationToken ct)
    {
        var file = await Resolve(source, ct);
        // ReadWrite and Delete sharing means other writers or deleters of the file are not
        // blocked. The stream is opened asynchronously with a 64 KiB buffer.
        await using var input = file.Path is null ? null : new FileStream(file.Path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 65536, true);
        long total;
        string mime;
        // The MIME type falls back to "video/mp4" when the resolver gave none.
        if (input is not null) (total, mime) = (input.Length, file.Mime ?? "video/mp4");
        else if (progressive && file.State == "pending" && source.Kind == "archive")
        {
            // Progressive streaming only applies to archive sources still pending; allowStart is
            // false here, unlike Prepare, and the call runs on the request token.
            var info = await telegram.PrepareProgressiveMediaAsync(Guid.Parse(source.Account!), source.Locator, ct, allowStart: false);
            (total, mime) = (info.TotalBytes, info.MimeType);
        }
        else throw new KeyNotFoundException("视频文件尚未就绪。");
        // Receives either the open stream or null, plus a callback that copies a byte range
        // through the coordinator.
        await ProgressiveMediaHttp.SendAsync(ctx, input, total, mime,
            (start, length, body) => telegram.CopyProgressiveMediaAsync(Guid.Parse(source.Account!), source.Locator, start, length, body, ct), ct);
    }
}
/// <summary>
/// Kind is "archive" or "favorite". Locator is a media id or a favourite Guid, and Account is used
/// only for archive.
/// </summary>
internal sealed record GridSourceRequest(string Kind, string Locator, string? Account);
internal sealed record GridPulse(Guid Window, long Sequence, int Playing, bool Presentation);
