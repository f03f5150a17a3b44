/*
 * Registers the local grid API under "/grids", covering boards, cells, clips, media sources,
 * catalog browsing, the sharing listener and device pairing. Every request in the group first
 * passes a filter that returns 404 unless the caller and the requested host are loopback, and
 * returns 403 for a non-loopback Origin. HandleErrors then turns the listed exception types into
 * JSON error bodies. Handlers do little beyond binding parameters and calling injected services
 * such as PlaybackGridStore, GridMedia, GridShare and GridPlaybackMeter. MapPlayback adds the cell
 * prepare and content routes and takes a shared flag, so it can be mapped onto other groups as
 * well.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Data.Sqlite;
using TgArchive.Core;
using TgArchive.Infrastructure;

namespace TgArchive.Server;

static class GridRoutes
{
    /// <summary>
    /// Catches only the listed exception types; any other exception propagates. If the response has
    /// already started, as during a stream, or the request was canceled, the connection is aborted
    /// because headers can no longer change. Otherwise any buffered output is cleared and the error
    /// is mapped to a status. For example, a SqliteException becomes 409 with a fixed message,
    /// while InvalidOperationException and TimeoutException fall to the last arm and keep their own
    /// message.
    /// </summary>
    public static async ValueTask<object?> HandleErrors(EndpointFilterInvocationContext invocation, EndpointFilterDelegate next)
    {
        try { return await next(invocation); }
        catch (Exception ex) when (ex is ArgumentException or KeyNotFoundException or InvalidOperationException or IOException or SqliteException or TimeoutException or OperationCanceledException or UnauthorizedAccessException)
        {
            var http = invocation.HttpContext;
            if (http.Response.HasStarted || ex is OperationCanceledException) { http.Abort(); return Results.Empty; }
            http.Response.Clear();
            var problem = ex switch
            {
                KeyNotFoundException => (404, ex.Message),
                ArgumentException => (400, ex.Message),
                UnauthorizedAccessException => (403, "没有读取视频的权限。"),
                IOException => (409, "视频读取中断，请检查来源后重试。"),
                SqliteException => (409, "数据已变动或文件已被引用，请刷新后重试。"),
                _ => (409, ex.Message)
            };
            return Results.Json(new { error = problem.Item2 }, statusCode: problem.Item1);
        }
    }

    public static void Map(RouteGroupBuilder api)
    {
        var group = api.MapGroup("/grids");
        group.AddEndpointFilter(async (context, next) =>
        {
            var http = context.HttpContext;
            var remote = http.Connection.RemoteIpAddress;
            var host = http.Request.Host.Host;
            // && binds tighter than ||, so this reads as (remote is known and not loopback) or
            // (host is neither "localhost" nor a loopback IP literal). A null remote address
            // passes the first half. A host of "[::1]" is stripped of its brackets and parses as
            // loopback, while a host such as "example.lan" yields 404.
            if (remote is not null && !IPAddress.IsLoopback(remote) ||
                host != "localhost" && !(IPAddress.TryParse(host.Trim('[', ']'), out var local) && IPAddress.IsLoopback(local)))
                return Results.NotFound();
            if (http.Request.Headers.TryGetValue("Origin", out var origin) &&
                (!Uri.TryCreate(origin.ToString(), UriKind.Absolute, out var source) || !source.IsLoopback))
                return Results.StatusCode(StatusCodes.Status403Forbidden);
            return await next(context);
        });
        // This filter is added second, so it runs inside the loopback check and only wraps
        // requests that passed it.
        group.AddEndpointFilter(HandleErrors);
        // The GET and the pulse POST share meter.Update; the GET passes a null pulse.
        group.MapGet("/access", (GridPlaybackMeter meter, CancellationToken ct) => meter.Update(null, ct));
        group.MapPost("/access/pulse", (GridPulse pulse, GridPlaybackMeter meter, CancellationToken ct) => meter.Update(pulse, ct));
        var credentials = group.MapGroup("/access/points");
        // This filter belongs to the nested group and so runs inside both outer filters. It
        // converts ArchiveActivityException to JSON with that exception's own code and status.
        credentials.AddEndpointFilter(async (context, next) =>
        {
            try { return await next(context); }
            catch (ArchiveActivityException ex) { return Results.Json(new { error = ex.Message, code = ex.Code }, statusCode: ex.Status); }
        });
        credentials.MapGet("", (CredentialService service, PlaybackGridStore s, CancellationToken ct) => service.GridPointsAsync(s, null, ct));
        credentials.MapPost("", (GridPointRequest request, CredentialService service, PlaybackGridStore s, CancellationToken ct) => service.GridPointsAsync(s, request, ct));
        group.MapGet("/boards", (PlaybackGridStore s) => s.Boards(false));
        group.MapGet("/sound/{board}", (string board, PlaybackGridStore s) => s.SoundCells(board));
        // The body is a bare JSON boolean such as true.
        group.MapPut("/sound/{board}/{cell}", (string board, string cell, [FromBody] bool enabled, PlaybackGridStore s) => { s.SetCellSound(board, cell, enabled); return Results.NoContent(); });
        // A missing name is passed on as an empty string.
        group.MapPost("/boards", (GridBoardRequest body, PlaybackGridStore s) => new { id = s.CreateBoard(body.Name ?? "") });
        group.MapPut("/boards/{id}", async (string id, GridBoardRequest body, PlaybackGridStore s, GridShare share, GridPlaybackMeter meter, CancellationToken ct) =>
        {
            // Only a request that turns sharing on checks VIP status. A null Shared leaves sharing
            // as it is, and false invalidates the board's share state after the store has changed.
            if (body.Shared == true && !await meter.IsVip(ct)) return VipSharing();
            s.ChangeBoard(id, body.Name, body.Shared);
            if (body.Shared == false) share.Invalidate(id, null, null);
            return Results.NoContent();
        });
        // Share state is invalidated only after DeleteBoard returns; if the delete throws,
        // Invalidate is not reached.
        group.MapDelete("/boards/{id}", (string id, PlaybackGridStore s, GridShare share) => { s.DeleteBoard(id); share.Invalidate(id, null, null); return Results.NoContent(); });
        group.MapGet("/boards/{id}/cells", (string id, GridMedia media, CancellationToken ct) => media.Tiles(id, false, ct));
        // rememberDestination is read from the query and defaults to false.
        group.MapPost("/boards/{id}/cells", (string id, GridSelection[] items, bool? rememberDestination, PlaybackGridStore s) => { s.Add(id, items, rememberDestination ?? false); return Results.NoContent(); });
        group.MapPut("/boards/{id}/order", (string id, string[] ids, PlaybackGridStore s) => { s.Order(id, ids); return Results.NoContent(); });
        group.MapPut("/boards/{id}/cells/{cell}", (string id, string cell, GridCellEdit edit, PlaybackGridStore s) => { s.EditCell(id, cell, edit.Loop, edit.SetRange, edit.A, edit.B, edit.Duration); return Results.NoContent(); });
        group.MapDelete("/boards/{id}/cells/{cell}", (string id, string cell, PlaybackGridStore s, GridShare share) => { s.RemoveCell(id, cell); share.Invalidate(id, cell, null); return Results.NoContent(); });
        group.MapGet("/catalog", (string? query, string? cursor, bool? downloadedOnly, GridMedia media, CancellationToken ct) => media.Catalog(query, cursor, downloadedOnly ?? false, ct));
        group.MapMethods("/catalog/{account:guid}/{id}/preview", new[] { "GET", "HEAD" }, (Guid account, string id, string? cover, GridMedia media, CancellationToken ct) => media.Preview(account, id, cover, ct));
        group.MapGet("/favorites", (string? query, string? cursor, bool? downloadedOnly, GridMedia media, CancellationToken ct) => media.Favorites(query, cursor, downloadedOnly ?? false, ct));
        group.MapGet("/clips", (GridMedia media, CancellationToken ct) => media.Clips(ct));
        group.MapGet("/sources/{id}/clip-name", (string id, PlaybackGridStore s) => new { name = s.SuggestClipName(id) });
        group.MapPost("/clips", (GridClipRequest body, PlaybackGridStore s) => s.SaveClip(null, body.SourceId, body.Name, body.A, body.B, body.Duration));
        group.MapPut("/clips/{id}", (string id, GridClipRequest body, PlaybackGridStore s) => s.SaveClip(id, body.SourceId, body.Name, body.A, body.B, body.Duration));
        group.MapDelete("/clips/{id}", (string id, PlaybackGridStore s) => { s.DeleteClip(id); return Results.NoContent(); });
        // completedOnly is inverted into the progressive argument, so by default the content
        // streams progressively and completedOnly=true passes false. Stream writes the response
        // itself, so the handler returns Results.Empty.
        group.MapMethods("/sources/{id}/content", new[] { "GET", "HEAD" }, async (string id, bool? completedOnly, HttpContext ctx, PlaybackGridStore s, GridMedia media) =>
        {
            await media.Stream(ctx, s.Source(id), !(completedOnly ?? false), ctx.RequestAborted);
            return Results.Empty;
        });
        group.MapPost("/sources", (GridSourceRequest body, GridMedia media, CancellationToken ct) => media.Register(body, ct));
        group.MapPost("/files", (HttpContext ctx, GridFilesRequest body, GridMedia media) =>
        {
            // The X-Grid-Desktop header must equal this environment variable, compared in constant
            // time. An unset or empty key rejects every request, and FixedTimeEquals also returns
            // false when the lengths differ.
            var key = Environment.GetEnvironmentVariable("TG_GRID_DESKTOP_KEY");
            if (string.IsNullOrEmpty(key) || !CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(key), Encoding.UTF8.GetBytes(ctx.Request.Headers["X-Grid-Desktop"].ToString())))
                return Results.StatusCode(StatusCodes.Status403Forbidden);
            // At least one path is required, and Replace is allowed only with exactly one path:
            // two paths plus Replace yields 400.
            if (body.Paths is not { Length: > 0 } || (body.Replace is not null && body.Paths.Length != 1))
                return Results.BadRequest(new { error = "请选择视频文件。" });
            // Paths are registered one by one. An exception on one path stops the rest and is
            // handled by HandleErrors.
            return Results.Ok(body.Paths.Select(p => media.RegisterFile(p, body.Replace)).ToArray());
        });
        group.MapGet("/listener", (GridShare share) => share.Status());
        group.MapPut("/listener", async (GridListenerRequest body, GridShare share, CancellationToken ct) => { await share.Configure(body.Address, ct); return share.Status(); });
        group.MapPost("/pairing/codes", (GridShare share, CancellationToken ct) => share.CreatePairingCode(ct));
        group.MapGet("/pairing/devices", (IHostStore host, CancellationToken ct) => host.GetDevicesAsync(ct));
        // The device is revoked in the host store first, and then share state is invalidated by
        // device id alone.
        group.MapDelete("/pairing/devices/{id:guid}", async (Guid id, IHostStore host, GridShare share, CancellationToken ct) => { await host.RevokeDeviceAsync(id, ct); share.Invalidate(null, null, id); return Results.NoContent(); });
        MapPlayback(group, false);
    }

    /// <summary>
    /// The shared flag is forwarded to both Track and Cell. Work runs on the lease's token rather
    /// than the request token, and 'using' disposes the lease when the handler exits, including on
    /// exceptions.
    /// </summary>
    public static void MapPlayback(RouteGroupBuilder group, bool shared)
    {
        group.MapPost("/boards/{id}/cells/{cell}/prepare", async (string id, string cell, HttpContext ctx, GridShare share, GridMedia media, PlaybackGridStore s) =>
        {
            using var lease = share.Track(ctx, id, cell, shared);
            await media.Prepare(s.Cell(id, cell, shared).Source, lease.Token);
            return Results.NoContent();
        });
        // progressive defaults to false here, unlike the source content route, which streams
        // progressively by default.
        group.MapMethods("/boards/{id}/cells/{cell}/content", new[] { "GET", "HEAD" }, async (string id, string cell, bool? progressive, HttpContext ctx, GridShare share, GridMedia media, PlaybackGridStore s) =>
        {
            using var lease = share.Track(ctx, id, cell, shared);
            await media.Stream(ctx, s.Cell(id, cell, shared).Source, progressive ?? false, lease.Token);
            return Results.Empty;
        });
    }

    /// <summary>
    /// The code field lets clients tell this VIP refusal apart from the loopback and desktop-key
    /// 403 responses.
    /// </summary>
    internal static IResult VipSharing() => Results.Json(new { error = "配对设备播放需要主机开通九宫格 VIP。", code = "grid_vip_required" }, statusCode: StatusCodes.Status403Forbidden);
}
