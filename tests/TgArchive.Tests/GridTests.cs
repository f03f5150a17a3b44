/*
 * Checks the video grid API over HTTP on a ServerProcess started with a desktop key in its
 * environment. The meter test also passes a credential service address taken from a Website
 * instance. Video makes repeatable bytes with an MP4 header that passes content sniffing, and
 * RegisterFile writes one into the server's data root and registers it through api/grids/files
 * with the desktop header. BoardWith creates a board, posts the given cell items and returns the
 * board and its first cell id. Each test then follows one area end to end: streaming and loopback
 * checks, edits, archive catalog and sources, the meter, and pairing.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;
using TgArchive.Core;
using TgArchive.Infrastructure;
using static TgArchive.Tests.ServerProcess;

namespace TgArchive.Tests;

/// <summary>
/// The video grid through HTTP on the real server: boards, cells, clips, playback, the meter and
/// sharing. One at a time with the other tests that start the website stand-in.
/// </summary>
[Collection("Website")]
public sealed class GridTests
{
    /// <summary>
    /// The same value is given to the server as TG_GRID_DESKTOP_KEY and sent as X-Grid-Desktop, so
    /// registrations pass only while the two match.
    /// </summary>
    private const string DesktopKey = "grid-desktop-test-key";

    private static ServerProcess Start(string? website = null)
    {
        var environment = new Dictionary<string, string> { ["TG_GRID_DESKTOP_KEY"] = DesktopKey };
        // Only the meter test passes a website URL; otherwise the credential service variable is
        // left unset.
        if (website is not null) environment["TG_CREDENTIAL_SERVICE_BASE_URL"] = website;
        return new(environment);
    }

    /// <summary>A few KB with an MP4 <c>ftyp</c> box, enough for the content sniffing.</summary>
    private static byte[] Video(int length = 4096)
    {
        var bytes = new byte[length];
        // Seeding Random with the length makes equal lengths produce equal bytes, so runs repeat.
        // The header then overwrites the first twelve bytes.
        new Random(length).NextBytes(bytes);
        "\0\0\0\u0018ftypisom"u8.CopyTo(bytes);
        return bytes;
    }

    /// <summary>
    /// Defaults to the matching key; passing another value tests the refusal.
    /// </summary>
    private static Action<HttpRequestMessage> Desktop(string key = DesktopKey) => r => r.Headers.Add("X-Grid-Desktop", key);

    private static async Task<string> RegisterFile(ServerProcess server, string name, byte[] content)
    {
        // The file goes into the server's data root, the same place the test checks.
        var path = Path.Combine(server.DataRoot, name);
        await File.WriteAllBytesAsync(path, content);
        var (status, sources) = await Send(server.Client, HttpMethod.Post, "api/grids/files", new { paths = new[] { path } }, setup: Desktop());
        Assert.Equal(HttpStatusCode.OK, status);
        // Only one path is sent, so the first returned source is the file just registered.
        return sources[0].GetProperty("id").GetString()!;
    }

    private static async Task<(string Board, string Cell)> BoardWith(ServerProcess server, params object[] items)
    {
        // params lets callers pass any number of anonymous cell items, all posted in one request.
        var (_, created) = await Send(server.Client, HttpMethod.Post, "api/grids/boards", new { name = "九宫格" });
        var board = created.GetProperty("id").GetString()!;
        // The post must answer 204. The cells are then read back and the first one's id is
        // returned, so later steps edit the first item given.
        Assert.Equal(HttpStatusCode.NoContent, (await Send(server.Client, HttpMethod.Post, $"api/grids/boards/{board}/cells", items)).Status);
        var (_, cells) = await Send(server.Client, HttpMethod.Get, $"api/grids/boards/{board}/cells");
        return (board, cells[0].GetProperty("id").GetString()!);
    }

    [Fact]
    public async Task FileCellStreamsByRangesBehindTheDesktopKeyAndLoopback()
    {
        await using var server = Start();
        var video = Video();
        var path = Path.Combine(server.DataRoot, "clip.mp4");
        await File.WriteAllBytesAsync(path, video);

        // The desktop key: missing or wrong is refused; an empty list or a non-video is a bad request.
        Assert.Equal(HttpStatusCode.Forbidden, (await Send(server.Client, HttpMethod.Post, "api/grids/files", new { paths = new[] { path } })).Status);
        Assert.Equal(HttpStatusCode.Forbidden, (await Send(server.Client, HttpMethod.Post, "api/grids/files", new { paths = new[] { path } }, setup: Desktop("other"))).Status);
        // An empty object carries no paths list, which is a bad request even with the right key.
        Assert.Equal(HttpStatusCode.BadRequest, (await Send(server.Client, HttpMethod.Post, "api/grids/files", new { }, setup: Desktop())).Status);
        var text = Path.Combine(server.DataRoot, "notes.mp4");
        await File.WriteAllTextAsync(text, "not a video");
        // An .mp4 name is not enough: text content is refused, so files are judged by their bytes.
        Assert.Equal(HttpStatusCode.BadRequest, (await Send(server.Client, HttpMethod.Post, "api/grids/files", new { paths = new[] { text } }, setup: Desktop())).Status);

        var source = await RegisterFile(server, "clip.mp4", video);
        var (board, cell) = await BoardWith(server, new { sourceId = source });
        var (_, tiles) = await Send(server.Client, HttpMethod.Get, $"api/grids/boards/{board}/cells");
        // A registered local file is ready at once.
        Assert.Equal("ready", tiles[0].GetProperty("state").GetString());

        var content = $"api/grids/boards/{board}/cells/{cell}/content";
        using (var request = new HttpRequestMessage(HttpMethod.Get, content) { Headers = { Range = new RangeHeaderValue(100, 199) } })
        using (var partial = await server.Client.SendAsync(request))
        {
            Assert.Equal(HttpStatusCode.PartialContent, partial.StatusCode);
            // Content-Range reports the inclusive range and the full length, 4096 for the default
            // video. video[100..200] is the same 100 bytes with an exclusive end.
            Assert.Equal($"bytes 100-199/{video.Length}", partial.Content.Headers.ContentRange!.ToString());
            Assert.Equal(video[100..200], await partial.Content.ReadAsByteArrayAsync());
        }
        // RangeHeaderValue(length, null) sends bytes=4096-, which starts one past the last byte.
        using (var request = new HttpRequestMessage(HttpMethod.Get, content) { Headers = { Range = new RangeHeaderValue(video.Length, null) } })
        using (var past = await server.Client.SendAsync(request))
        {
            Assert.Equal(HttpStatusCode.RequestedRangeNotSatisfiable, past.StatusCode);
            Assert.Equal($"bytes */{video.Length}", past.Content.Headers.ContentRange!.ToString());
        }
        // The source's own content route answers a HEAD without Range with 200, the full length
        // and no body.
        using (var head = await server.Client.SendAsync(new HttpRequestMessage(HttpMethod.Head, $"api/grids/sources/{source}/content")))
        {
            Assert.Equal(HttpStatusCode.OK, head.StatusCode);
            Assert.Equal(video.Length, head.Content.Headers.ContentLength);
            Assert.Empty(await head.Content.ReadAsByteArrayAsync());
        }

        // Only loopback may use the grid API: another Host is not found, a foreign Origin forbidden.
        Assert.Equal(HttpStatusCode.NotFound, (await Send(server.Client, HttpMethod.Get, "api/grids/boards", setup: r => r.Headers.Host = "grid.example.test")).Status);
        Assert.Equal(HttpStatusCode.Forbidden, (await Send(server.Client, HttpMethod.Get, "api/grids/boards", setup: r => r.Headers.Add("Origin", "http://192.0.2.1"))).Status);
        // An Origin equal to the server's own scheme, host and port is accepted.
        Assert.Equal(HttpStatusCode.OK, (await Send(server.Client, HttpMethod.Get, "api/grids/boards", setup: r => r.Headers.Add("Origin", server.BaseAddress.GetLeftPart(UriPartial.Authority)))).Status);
    }

    [Fact]
    public async Task BoardsCellsClipsAndSoundAreEdited()
    {
        await using var server = Start();
        var client = server.Client;
        var source = await RegisterFile(server, "海边.mp4", Video());
        // Two cells come from one source, the second with the range 0 to 1000 of 5000. The
        // returned cell is the first, which has no range yet.
        var (board, cell) = await BoardWith(server, new { sourceId = source }, new { sourceId = source, a = 0, b = 1000, duration = 5000 });
        Assert.Equal(HttpStatusCode.NoContent, (await Send(client, HttpMethod.Put, $"api/grids/boards/{board}", new { name = "改名" })).Status);
        var (_, boards) = await Send(client, HttpMethod.Get, "api/grids/boards");
        // The board list shows the new name and the two cells.
        Assert.Equal(("改名", 2), (boards[0].GetProperty("name").GetString(), boards[0].GetProperty("count").GetInt32()));
        // Sharing needs VIP, which this host has not.
        var (refused, vip) = await Send(client, HttpMethod.Put, $"api/grids/boards/{board}", new { name = "改名", shared = true });
        Assert.Equal((HttpStatusCode.Forbidden, "grid_vip_required"), (refused, vip.GetProperty("code").GetString()));

        // Range: kept only when 0 <= A < B <= duration; loop and order edited; sound per cell.
        Assert.Equal(HttpStatusCode.BadRequest, (await Send(client, HttpMethod.Put, $"api/grids/boards/{board}/cells/{cell}", new { setRange = true, a = 3000, b = 2000, duration = 5000 })).Status);
        Assert.Equal(HttpStatusCode.NoContent, (await Send(client, HttpMethod.Put, $"api/grids/boards/{board}/cells/{cell}", new { setRange = true, a = 2000, b = 3000, duration = 5000 })).Status);
        Assert.Equal(HttpStatusCode.NoContent, (await Send(client, HttpMethod.Put, $"api/grids/boards/{board}/cells/{cell}", new { loop = false })).Status);
        var (_, cells) = await Send(client, HttpMethod.Get, $"api/grids/boards/{board}/cells");
        var ids = cells.EnumerateArray().Select(c => c.GetProperty("id").GetString()!).ToArray();
        // The first cell now carries the range 2000 to 3000 with loop off, so each PUT changed
        // only the fields it sent.
        Assert.Equal((2000, 3000, false), (cells[0].GetProperty("a").GetInt64(), cells[0].GetProperty("b").GetInt64(), cells[0].GetProperty("loop").GetBoolean()));
        // An order naming only one of the two cells is a conflict, so the order must list every
        // cell. The full reversed list is accepted and read back reversed.
        Assert.Equal(HttpStatusCode.Conflict, (await Send(client, HttpMethod.Put, $"api/grids/boards/{board}/order", ids[..1])).Status);
        Assert.Equal(HttpStatusCode.NoContent, (await Send(client, HttpMethod.Put, $"api/grids/boards/{board}/order", ids.Reverse().ToArray())).Status);
        (_, cells) = await Send(client, HttpMethod.Get, $"api/grids/boards/{board}/cells");
        Assert.Equal(ids.Reverse(), cells.EnumerateArray().Select(c => c.GetProperty("id").GetString()!));
        // Turning sound on for one cell makes the board's sound list hold just that cell.
        Assert.Equal(HttpStatusCode.NoContent, (await Send(client, HttpMethod.Put, $"api/grids/sound/{board}/{cell}", true)).Status);
        Assert.Equal([cell], (await Send(client, HttpMethod.Get, $"api/grids/sound/{board}")).Body.EnumerateArray().Select(c => c.GetString()));

        // Clips: a blank name takes the numbered suggestion; saved, listed, renamed, used by a cell, deleted.
        Assert.Equal("海边 01", (await Send(client, HttpMethod.Get, $"api/grids/sources/{source}/clip-name")).Body.GetProperty("name").GetString());
        var (_, saved) = await Send(client, HttpMethod.Post, "api/grids/clips", new { sourceId = source, name = "", a = 500, b = 1500, duration = 5000 });
        var clip = saved.GetProperty("id").GetString()!;
        Assert.Equal("海边 01", saved.GetProperty("name").GetString());
        // Saving a clip under the suggestion moves the next suggestion on to 02.
        Assert.Equal("海边 02", (await Send(client, HttpMethod.Get, $"api/grids/sources/{source}/clip-name")).Body.GetProperty("name").GetString());
        // The clip's rename and new range answer 200 OK, unlike the 204 from cell edits.
        Assert.Equal(HttpStatusCode.OK, (await Send(client, HttpMethod.Put, $"api/grids/clips/{clip}", new { sourceId = source, name = "日落", a = 600, b = 1600, duration = 5000 })).Status);
        Assert.Equal(HttpStatusCode.NoContent, (await Send(client, HttpMethod.Post, $"api/grids/boards/{board}/cells", new[] { new { sourceId = source, clipId = clip } })).Status);
        var (_, clips) = await Send(client, HttpMethod.Get, "api/grids/clips");
        // The clip shows its new name and A = 600, is ready, and has one use: the cell added just
        // above.
        Assert.Equal(("日落", 600, "ready", 1), (clips[0].GetProperty("name").GetString(), clips[0].GetProperty("a").GetInt64(),
            clips[0].GetProperty("state").GetString(), clips[0].GetProperty("uses").GetInt32()));
        // A clip still used by a cell can be deleted, and deleting it a second time gives 404.
        Assert.Equal(HttpStatusCode.NoContent, (await Send(client, HttpMethod.Delete, $"api/grids/clips/{clip}")).Status);
        Assert.Equal(0, (await Send(client, HttpMethod.Get, "api/grids/clips")).Body.GetArrayLength());
        Assert.Equal(HttpStatusCode.NotFound, (await Send(client, HttpMethod.Delete, $"api/grids/clips/{clip}")).Status);

        Assert.Equal(HttpStatusCode.NoContent, (await Send(client, HttpMethod.Delete, $"api/grids/boards/{board}/cells/{cell}")).Status);
        Assert.Equal(HttpStatusCode.NoContent, (await Send(client, HttpMethod.Delete, $"api/grids/boards/{board}")).Status);
        // Once the board is deleted, its cells route gives 404.
        Assert.Equal(HttpStatusCode.NotFound, (await Send(client, HttpMethod.Get, $"api/grids/boards/{board}/cells")).Status);
    }

    [Fact]
    public async Task ArchivedVideoIsCataloguedPreviewedAndAdded()
    {
        await using var server = Start();
        var paths = new Paths(server.DataRoot);
        // The account and its archive are created directly through HostStore and
        // ArchiveStoreFactory on the server's data root. The running server reads them without any
        // API call, as the catalog below shows.
        var account = (await new HostStore(paths).CreateAccountAsync("演示")).Id;
        var archive = new ArchiveStoreFactory(paths).For(account);
        await archive.InitializeAsync();
        var now = DateTimeOffset.UtcNow;
        // Chat -100 is the only chat, and every message and media record below belongs to it.
        await archive.UpsertChatAsync(new ChatSummary(-100, account, "我的电影", ChatKind.Supergroup, ChatArchiveStatus.Available, null, null, now, 0, false, false, now, now));
        var video = Video();
        var cover = new byte[600];
        // The cover is 600 bytes: a four-byte header followed by zeros.
        new byte[] { 0xFF, 0xD8, 0xFF, 0xE0 }.CopyTo(cover, 0);
        Directory.CreateDirectory(paths.PermanentMediaRoot(account));
        await File.WriteAllBytesAsync(Path.Combine(paths.PermanentMediaRoot(account), "v1.mp4"), video);
        await File.WriteAllBytesAsync(Path.Combine(paths.PermanentMediaRoot(account), "t1.jpg"), cover);
        // The file id is message times 10, plus 1 for an auxiliary file, so v1 is 10 and t1 is 11.
        // Auxiliary files render as images, the others as video.
        MediaRecord Media(string id, long message, string type, string mime, long size, LocalMediaState state, string? file, bool auxiliary = false) =>
            new(id, account, -100, message, (int)message * 10 + (auxiliary ? 1 : 0), type, id + ".mp4", mime, size, null, file, state, now, null, null, false, null,
                RenderKind: auxiliary ? "image" : "video", IsAuxiliary: auxiliary);
        // Every message is a video message with the same sender and text; only the id, time and
        // media vary.
        MessageRecord Message(long id, DateTimeOffset sent, params MediaRecord[] media) =>
            new(id, -100, account, "88", "影迷助手", "messageVideo", "海边的一天", "{}", sent, sent, sent, false, false, false, false, null, false, null, media);
        await archive.UpsertMessageAsync(Message(1, now.AddMinutes(-2),
            Media("v1", 1, "video", "video/mp4", video.Length, LocalMediaState.Downloaded, "v1.mp4"),
            Media("t1", 1, "thumbnail", "image/jpeg", cover.Length, LocalMediaState.Downloaded, "t1.jpg", auxiliary: true)), false);
        // v2 is newer, Pending, sized 1 MiB, and has no local file.
        await archive.UpsertMessageAsync(Message(2, now.AddMinutes(-1), Media("v2", 2, "video", "video/mp4", 1 << 20, LocalMediaState.Pending, null)), false);

        // The catalog lists both videos, newest first, the downloaded one with its cover.
        var (_, page) = await Send(server.Client, HttpMethod.Get, "api/grids/catalog");
        var items = page.GetProperty("items");
        // Newest first: v2, sent one minute ago, comes before v1, sent two minutes ago. States are
        // reported as enum names.
        Assert.Equal([("v2", "Pending"), ("v1", "Downloaded")], items.EnumerateArray().Select(i => (i.GetProperty("mediaId").GetString(), i.GetProperty("localState").GetString())));
        // Only the downloaded v1 gets the thumbnail t1 of its own message as preview.
        Assert.Equal("t1", items[1].GetProperty("previewMediaId").GetString());
        // Filtering to downloaded items leaves only v1.
        Assert.Single((await Send(server.Client, HttpMethod.Get, "api/grids/catalog?downloadedOnly=true")).Body.GetProperty("items").EnumerateArray());

        // Preview: the video itself without a cover, the picture with one, nothing for a cover that is not the message's.
        using (var preview = await server.Client.GetAsync($"api/grids/catalog/{account}/v1/preview"))
        {
            Assert.Equal((HttpStatusCode.OK, "video/mp4"), (preview.StatusCode, preview.Content.Headers.ContentType!.MediaType));
            // Without a cover, the preview is the whole video file with its MP4 content type.
            Assert.Equal(video, await preview.Content.ReadAsByteArrayAsync());
        }
        using (var picture = await server.Client.GetAsync($"api/grids/catalog/{account}/v1/preview?cover=t1"))
            Assert.Equal((HttpStatusCode.OK, "image/jpeg", cover.Length), (picture.StatusCode, picture.Content.Headers.ContentType!.MediaType, (await picture.Content.ReadAsByteArrayAsync()).Length));
        // v2 is not in v1's message, so naming it as cover gives 404. The thumbnail t1 is not a
        // catalog video, so previewing it also gives 404.
        Assert.Equal(HttpStatusCode.NotFound, (await server.Client.GetAsync($"api/grids/catalog/{account}/v1/preview?cover=v2")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await server.Client.GetAsync($"api/grids/catalog/{account}/t1/preview")).StatusCode);

        // Registered as sources: the downloaded video is ready and streams, the other is still pending;
        // a cover is no video source.
        var (_, ready) = await Send(server.Client, HttpMethod.Post, "api/grids/sources", new { kind = "archive", locator = "v1", account });
        var (_, pending) = await Send(server.Client, HttpMethod.Post, "api/grids/sources", new { kind = "archive", locator = "v2", account });
        // A thumbnail cannot become a video source and is refused with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await Send(server.Client, HttpMethod.Post, "api/grids/sources", new { kind = "archive", locator = "t1", account })).Status);
        var (board, cell) = await BoardWith(server, new { sourceId = ready.GetProperty("id").GetString() }, new { sourceId = pending.GetProperty("id").GetString() });
        var (_, tiles) = await Send(server.Client, HttpMethod.Get, $"api/grids/boards/{board}/cells");
        // Cell states follow the archive: v1 has its local file, while v2 is still Pending.
        Assert.Equal(["ready", "pending"], tiles.EnumerateArray().Select(t => t.GetProperty("state").GetString()));
        // Without a Range header, the ready cell returns the whole file.
        Assert.Equal(video, await server.Client.GetByteArrayAsync($"api/grids/boards/{board}/cells/{cell}/content"));
        var waiting = tiles[1].GetProperty("id").GetString();
        // The pending cell has no file yet, so its content gives 404.
        Assert.Equal(HttpStatusCode.NotFound, (await server.Client.GetAsync($"api/grids/boards/{board}/cells/{waiting}/content")).StatusCode);
        // Prepare: nothing to do for the local copy; the still-downloading video needs the account's
        // Telegram session, which is not running here.
        Assert.Equal(HttpStatusCode.NoContent, (await Send(server.Client, HttpMethod.Post, $"api/grids/boards/{board}/cells/{cell}/prepare")).Status);
        var (notRunning, why) = await Send(server.Client, HttpMethod.Post, $"api/grids/boards/{board}/cells/{waiting}/prepare");
        // The conflict carries a readable error text about the account's session not running.
        Assert.Equal((HttpStatusCode.Conflict, "账号的 Telegram 会话尚未启动，请先登录该账号。"), (notRunning, why.GetProperty("error").GetString()));

        // A video favourite (a local copy of v1) is offered and added as a source of its own.
        var (_, favorite) = await Send(server.Client, HttpMethod.Post, "api/favorites", new { accountId = account, mediaId = "v1" });
        var (_, favorites) = await Send(server.Client, HttpMethod.Get, "api/grids/favorites");
        // The favourite made from v1 is listed first among the grid favourites, already in the
        // state Completed.
        Assert.Equal((favorite.GetProperty("id").GetString(), "Completed"), (favorites.GetProperty("items")[0].GetProperty("id").GetString(), favorites.GetProperty("items")[0].GetProperty("state").GetString()));
        var (_, copy) = await Send(server.Client, HttpMethod.Post, "api/grids/sources", new { kind = "favorite", locator = favorite.GetProperty("id").GetString() });
        Assert.Equal("favorite", copy.GetProperty("kind").GetString());
        // A board holding only this favourite source shows its cell ready.
        var (_, favoriteTiles) = await Send(server.Client, HttpMethod.Get, $"api/grids/boards/{(await BoardWith(server, new { sourceId = copy.GetProperty("id").GetString() })).Board}/cells");
        Assert.Equal("ready", favoriteTiles[0].GetProperty("state").GetString());
    }

    [Fact]
    public async Task MeterChargesOnlyWhileTwoVideosPlayAndPointsAreRefused()
    {
        // The Website instance runs for the whole test, and its URL becomes the server's
        // credential service base.
        using var website = new Website();
        await using var server = Start(website.Url);
        var client = server.Client;
        var (one, two) = (Guid.NewGuid(), Guid.NewGuid());
        // Each pulse sends a window id, a per-window sequence number, how many videos play, and
        // whether the window presents.
        async Task<JsonElement> Pulse(Guid window, long sequence, int playing, bool presentation) =>
            (await Send(client, HttpMethod.Post, "api/grids/access/pulse", new { window, sequence, playing, presentation })).Body;
        long Remaining(JsonElement access) => access.GetProperty("remainingMs").GetInt64();

        var (_, access) = await Send(client, HttpMethod.Get, "api/grids/access");
        // A fresh host is not VIP, has 600000 ms of allowance, and is not being charged.
        Assert.Equal((false, 600_000L, false), (access.GetProperty("vip").GetBoolean(), Remaining(access), access.GetProperty("charging").GetBoolean()));
        // Sequence 0 is refused, so pulses number from 1.
        Assert.Equal(HttpStatusCode.BadRequest, (await Send(client, HttpMethod.Post, "api/grids/access/pulse", new { window = one, sequence = 0, playing = 1, presentation = false })).Status);

        // One video playing costs nothing.
        Assert.False((await Pulse(one, 1, 1, true)).GetProperty("charging").GetBoolean());
        await Task.Delay(300);
        // 300 ms with a single video left the allowance untouched.
        Assert.Equal(600_000L, Remaining((await Send(client, HttpMethod.Get, "api/grids/access")).Body));
        // A second presenting window is held back ("windows"); a plain second window plays and is charged.
        Assert.Equal("windows", (await Pulse(two, 1, 1, true)).GetProperty("restriction").GetString());
        // Window two pulses again with sequence 2 and without presenting; this time it plays and
        // the charge starts.
        var charged = await Pulse(two, 2, 1, false);
        Assert.True(charged.GetProperty("charging").GetBoolean());
        await Task.Delay(300);
        var spent = 600_000L - Remaining((await Send(client, HttpMethod.Get, "api/grids/access")).Body);
        // About 300 ms passed, so the allowance drops by roughly that much. The range 250 to 6000
        // allows for slow runs.
        Assert.InRange(spent, 250, 6_000);

        // With the allowance gone, two videos are restricted ("time") and nothing is charged.
        new PlaybackGridStore(new Paths(server.DataRoot)).GridTimeBalance(600_000);
        var exhausted = await Pulse(one, 2, 2, false);
        // Window one, now at sequence 2, reports two videos playing. With 0 ms left it is
        // restricted for time and not charged.
        Assert.Equal(("time", 0L, false), (exhausted.GetProperty("restriction").GetString(), Remaining(exhausted), exhausted.GetProperty("charging").GetBoolean()));

        // Grid points go through the credential service; the website stand-in refuses.
        var (status, points) = await Send(client, HttpMethod.Get, "api/grids/access/points");
        // The Website instance refuses the points request, and the server answers 401 with
        // authorization_denied.
        Assert.Equal((HttpStatusCode.Unauthorized, "authorization_denied"), (status, points.GetProperty("code").GetString()));
    }

    [Fact]
    public async Task DevicePairsOnTheListenerAndIsRefusedWithoutVip()
    {
        await using var server = Start();
        var client = server.Client;
        // Codes cannot be made while no listener runs, hence 409.
        Assert.Equal(HttpStatusCode.Conflict, (await Send(client, HttpMethod.Post, "api/grids/pairing/codes")).Status);
        // An address that does not parse is refused with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await Send(client, HttpMethod.Put, "api/grids/listener", new { address = "not an address" })).Status);
        // A free loopback port for the device listener, separate from the server's own address.
        var address = $"127.0.0.1:{ServerProcess.FreePort()}";
        var (_, listener) = await Send(client, HttpMethod.Put, "api/grids/listener", new { address });
        // Setting the address starts the listener at once and returns its http URL.
        Assert.Equal(("http://" + address, true), (listener.GetProperty("url").GetString(), listener.GetProperty("running").GetBoolean()));
        Assert.Equal("http://" + address, (await Send(client, HttpMethod.Get, "api/grids/listener")).Body.GetProperty("url").GetString());

        var (_, code) = await Send(client, HttpMethod.Post, "api/grids/pairing/codes");
        // The device client talks only to the listener address, never through the main server
        // client.
        using var device = new HttpClient { BaseAddress = new Uri($"http://{address}/") };
        // The pairing URL points at the redeem route on the listener.
        Assert.Equal($"http://{address}/api/grids/pairing/redeem", code.GetProperty("pairingUrl").GetString());
        // An unknown code is a bad request.
        Assert.Equal(HttpStatusCode.BadRequest, (await Send(device, HttpMethod.Post, "api/grids/pairing/redeem", new { code = "WRONGCODE", deviceName = "平板" })).Status);
        // Codes are taken in any case.
        var (redeemed, pairing) = await Send(device, HttpMethod.Post, "api/grids/pairing/redeem", new { code = code.GetProperty("code").GetString()!.ToLowerInvariant(), deviceName = "平板" });
        Assert.Equal(HttpStatusCode.OK, redeemed);
        // A code pairs once.
        Assert.Equal(HttpStatusCode.BadRequest, (await Send(device, HttpMethod.Post, "api/grids/pairing/redeem", new { code = code.GetProperty("code").GetString(), deviceName = "手机" })).Status);
        // Redeeming returns a bearer token and the new device id.
        var token = pairing.GetProperty("token").GetString()!;
        var (_, devices) = await Send(client, HttpMethod.Get, "api/grids/pairing/devices");
        // The device is listed under the name it gave and is not revoked.
        Assert.Equal(("平板", false), (devices[0].GetProperty("name").GetString(), devices[0].GetProperty("revoked").GetBoolean()));

        // The paired device reaches the shared boards only while the host is VIP.
        Action<HttpRequestMessage> bearer = r => r.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        // No token gives 401, while a valid token without host VIP gives 403 with
        // grid_vip_required.
        Assert.Equal(HttpStatusCode.Unauthorized, (await Send(device, HttpMethod.Get, "api/grids/boards")).Status);
        var (refused, body) = await Send(device, HttpMethod.Get, "api/grids/boards", setup: bearer);
        Assert.Equal((HttpStatusCode.Forbidden, "grid_vip_required"), (refused, body.GetProperty("code").GetString()));
        // The listener serves the device routes only, not the local API.
        Assert.Equal(HttpStatusCode.NotFound, (await Send(device, HttpMethod.Get, "api/grids/clips", setup: bearer)).Status);

        // Revoking the device by its id answers 204, and the same token then gets 401.
        Assert.Equal(HttpStatusCode.NoContent, (await Send(client, HttpMethod.Delete, $"api/grids/pairing/devices/{pairing.GetProperty("deviceId").GetString()}")).Status);
        Assert.Equal(HttpStatusCode.Unauthorized, (await Send(device, HttpMethod.Get, "api/grids/boards", setup: bearer)).Status);
        // A null address stops the listener.
        var (_, stopped) = await Send(client, HttpMethod.Put, "api/grids/listener", new { address = (string?)null });
        Assert.False(stopped.GetProperty("running").GetBoolean());
        // With nothing listening on that port the connection fails, so HttpClient throws
        // HttpRequestException.
        await Assert.ThrowsAsync<HttpRequestException>(() => device.GetAsync("api/grids/boards"));
    }
}
