/*
 * Runs a second Kestrel app for paired devices beside the loopback server and tracks the playback
 * leases it serves. The gate semaphore serializes Configure, StartAsync and StopAsync, so listener
 * and url always change together. The second app receives the main container's singletons, not
 * copies. Pairing works in two steps: CreatePairingCode needs a running listener, and the
 * listener's redeem route trades a code for a device id and a random token. Shared routes accept
 * only a bearer token known to the store, from a VIP host. Shared leases live in a set that
 * Invalidate or a listener stop cancels and that Dispose empties.
 */
using System.Net;
using System.Security.Cryptography;
using TgArchive.Core;
using TgArchive.Infrastructure;

namespace TgArchive.Server;

internal sealed record GridFilesRequest(string[] Paths, string? Replace);
internal sealed record GridListenerRequest(string? Address);
/// <summary>
/// Address and Port are the saved setting, while Running and Url describe the live app, so a saved
/// listener that failed to start reports Running false.
/// </summary>
internal sealed record GridListenerStatus(string? Address, int? Port, bool Running, string? Url);

/// <summary>
/// Board sharing with paired devices: the second listener they reach (its address kept in the
/// host database and restored at start) and the playback leases that unsharing, deleting or
/// revoking cancels.
/// </summary>
internal sealed class GridShare(
    PlaybackGridStore store, IHostStore host, GridPlaybackMeter meter, IServiceProvider services, ILogger<GridShare> logger) : IHostedService
{
    /// <summary>
    /// The key under which the shared filter stores the device id for Track to read.
    /// </summary>
    private const string DeviceItem = "grid-share-device";
    private static readonly TimeSpan CodeLifetime = TimeSpan.FromMinutes(10);
    /// <summary>
    /// Guards listener and url across start and stop.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1);
    /// <summary>
    /// Locked on itself, separately from the gate, because Track, Invalidate and Dispose run inside
    /// requests.
    /// </summary>
    private readonly HashSet<Lease> leases = [];
    private WebApplication? listener;
    private string? url;

    /// <summary>
    /// Local leases only follow the request; shared ones are also cancelled by Invalidate.
    /// </summary>
    public Lease Track(HttpContext ctx, string board, string cell, bool shared)
    {
        // Device is null for loopback requests, since only the shared filter sets the item; the
        // linked source is cancelled when the request aborts or by Cancel.
        var lease = new Lease(this, board, cell, ctx.Items[DeviceItem] as Guid?, CancellationTokenSource.CreateLinkedTokenSource(ctx.RequestAborted));
        // Local leases never enter the set, so Invalidate and StopListener cannot reach them, and
        // their Dispose removes nothing.
        if (shared) lock (leases) leases.Add(lease);
        return lease;
    }

    /// <summary>Cancels the shared playback of a board, of one of its cells, or of one device.</summary>
    public void Invalidate(string? board, string? cell, Guid? device)
    {
        // A null argument matches everything: Invalidate("b", null, null) cancels every lease on
        // board b, and all three null cancels all of them.
        lock (leases)
            foreach (var lease in leases.Where(l => (board is null || l.Board == board) && (cell is null || l.Cell == cell) && (device is null || l.Device == device)).ToArray())
                lease.Source.Cancel();
    }

    public GridListenerStatus Status() =>
        store.Listener() is { } saved ? new(saved.Address, saved.Port, url is not null, url) : new(null, null, false, null);

    /// <summary>A null or empty address stops the listener and forgets it; port 0 picks a free port, kept for later starts.</summary>
    public async Task Configure(string? address, CancellationToken ct)
    {
        IPEndPoint? endpoint = null;
        if (!string.IsNullOrWhiteSpace(address) && !IPEndPoint.TryParse(address.Trim(), out endpoint))
            throw new ArgumentException("共享监听地址无效。");
        await gate.WaitAsync(ct);
        try
        {
            // The old listener stops first; if the new start throws, SaveListener is not reached
            // and the old setting stays saved.
            await StopListener();
            if (endpoint is null) store.SaveListener(null);
            else store.SaveListener(endpoint.Address.ToString(), await StartListener(endpoint, ct));
        }
        finally { gate.Release(); }
    }

    public async Task<PairingCode> CreatePairingCode(CancellationToken ct)
    {
        // Throws unless a listener is running, because the redeem URL is built from its address.
        var baseUrl = url ?? throw new InvalidOperationException("请先开启共享监听。");
        var expires = DateTimeOffset.UtcNow.Add(CodeLifetime);
        return new(await host.CreatePairingCodeAsync(expires, ct), expires, baseUrl + "/api/grids/pairing/redeem");
    }

    async Task IHostedService.StartAsync(CancellationToken ct)
    {
        if (store.Listener() is not { } saved) return;
        await gate.WaitAsync(ct);
        // The saved port is the one actually bound earlier, so a port 0 request resolves only
        // once.
        try { await StartListener(new IPEndPoint(IPAddress.Parse(saved.Address), saved.Port), ct); }
        // A LAN address that is gone must not stop the program; the user picks another.
        catch (InvalidOperationException ex) { logger.LogWarning(ex, "未能恢复共享监听 {Address}:{Port}", saved.Address, saved.Port); }
        finally { gate.Release(); }
    }

    async Task IHostedService.StopAsync(CancellationToken ct)
    {
        await gate.WaitAsync(ct);
        try { await StopListener(); } finally { gate.Release(); }
    }

    private async Task<int> StartListener(IPEndPoint endpoint, CancellationToken ct)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.ConfigureKestrel(options => options.Listen(endpoint));
        // The routes resolve the program's own singletons, not copies.
        foreach (var type in new[] { typeof(PlaybackGridStore), typeof(GridMedia), typeof(GridShare), typeof(GridPlaybackMeter), typeof(IHostStore) })
            builder.Services.AddSingleton(type, services.GetRequiredService(type));
        var app = builder.Build();
        var api = app.MapGroup("/api/grids").AddEndpointFilter<UiProblemFilter>();
        api.AddEndpointFilter(GridRoutes.HandleErrors);
        api.MapPost("/pairing/redeem", async (RedeemPairingRequest body, CancellationToken token) =>
        {
            // The device keeps the token; the host keeps only its hash.
            var secret = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));
            // A blank code or device name gives 400 without calling the host store.
            var device = string.IsNullOrWhiteSpace(body.Code) || string.IsNullOrWhiteSpace(body.DeviceName) ? null
                : await host.RedeemPairingCodeAsync(body.Code, body.DeviceName, PlaybackGridStore.DeviceHash(secret), token);
            return device is { } id ? Results.Ok(new { deviceId = id, token = secret }) : Results.BadRequest(new { error = "配对码无效或已过期。" });
        });
        var shared = api.MapGroup("");
        shared.AddEndpointFilter(async (context, next) =>
        {
            var http = context.HttpContext;
            var header = http.Request.Headers.Authorization.ToString();
            // The scheme is matched case-insensitively, and the rest is trimmed and looked up; no
            // match gives 401.
            if (!header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) || store.Device(header[7..].Trim()) is not { } device)
                return Results.Unauthorized();
            // The VIP check runs on every shared request, after the token check.
            if (!await meter.IsVip(http.RequestAborted)) return GridRoutes.VipSharing();
            http.Items[DeviceItem] = Guid.Parse(device);
            return await next(context);
        });
        shared.MapGet("/boards", (PlaybackGridStore s) => s.Boards(true));
        shared.MapGet("/boards/{id}/cells", (string id, GridMedia media, CancellationToken token) => media.Tiles(id, true, token));
        GridRoutes.MapPlayback(shared, shared: true);
        try { await app.StartAsync(ct); }
        catch (IOException ex)
        {
            await app.DisposeAsync();
            throw new InvalidOperationException("无法在此地址开启共享监听，请换一个地址或端口。", ex);
        }
        (listener, url) = (app, app.Urls.First().TrimEnd('/'));
        return new Uri(url).Port;
    }

    private async Task StopListener()
    {
        if (listener is null) return;
        await listener.StopAsync();
        await listener.DisposeAsync();
        (listener, url) = (null, null);
        // Every shared playback went through the listener that is gone.
        lock (leases) foreach (var lease in leases.ToArray()) lease.Source.Cancel();
    }

    internal sealed class Lease(GridShare owner, string board, string cell, Guid? device, CancellationTokenSource source) : IDisposable
    {
        public string Board => board;
        public string Cell => cell;
        public Guid? Device => device;
        public CancellationTokenSource Source => source;
        public CancellationToken Token => source.Token;

        public void Dispose()
        {
            // Takes the same lock as Track and Invalidate.
            lock (owner.leases) owner.leases.Remove(this);
            source.Dispose();
        }
    }
}
