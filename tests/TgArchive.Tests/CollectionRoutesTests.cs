/*
 * Drives the collection, media content and download-setting routes over HTTP. Most tests first
 * create an account in HostStore and then start an InProcessServer on a per-test temporary root,
 * where collection starts paused for the licence. The test signs in, waits until StandInTdLib's
 * video chat is stored and follows it through the route. CollectVideoAsync then lifts the pause
 * and polls until the video message is archived. Range sends raw Range headers so partial, suffix
 * and unsatisfiable requests can be checked, while the segment-count test runs a ServerProcess
 * instead.
 */
using System.Net;
using Microsoft.Extensions.DependencyInjection;
using TgArchive.Core;
using TgArchive.Infrastructure;
using TgArchive.Server;
using static TgArchive.Tests.ServerProcess;
using static TgArchive.Tests.RuntimeTests;

namespace TgArchive.Tests;

/// <summary>
/// The collection and media download routes. Where collection must run, the server runs in this
/// process over the TDLib stand-in (StandInTdLib), so the test lifts the licence pause itself.
/// </summary>
[Collection("Website")]
public sealed class CollectionRoutesTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance per test, so each test gets its own root, which Dispose removes.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("tgarchive-collection-").FullName;

    public void Dispose()
    {
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        // Connections are cleared first so the database files can go. An IOException from files
        // still held open is ignored, which leaves the directory behind rather than failing the
        // test.
        try { Directory.Delete(_root, true); } catch (IOException) { }
    }

    /// <summary>
    /// The in-process server with its account (created before the start) signed in and the video
    /// channel known, collection paused for the licence and the channel followed through the route.
    /// </summary>
    private async Task<InProcessServer> StartFollowingAsync()
    {
        var host = new HostStore(new Paths(_root));
        await host.InitializeAsync();
        // The account exists before the server starts, so it is already present at startup.
        await host.CreateAccountAsync("主账号");
        var server = await InProcessServer.StartAsync(_root);
        // Collection must start paused with a licence reason before sign-in, so nothing is
        // collected until CollectVideoAsync lifts the pause.
        Assert.StartsWith("license:", (await host.GetCollectionPauseAsync()).Reason);
        await SignInAndFollowAsync(server);
        return server;
    }

    private static async Task SignInAndFollowAsync(InProcessServer server)
    {
        await server.SignInAsync("+1 555 0100", "24680");
        // Until polls until the video chat is stored before the follow route is called.
        await Until(async () => await server.Store.GetChatAsync(StandInTdLib.VideoChatId) is not null);
        // Following with HistoryScope.All must answer 204 No Content.
        Assert.Equal(HttpStatusCode.NoContent, (await Send(server.Client, HttpMethod.Post,
            $"api/accounts/{server.Account}/chats/{StandInTdLib.VideoChatId}/follow", new FollowChatRequest(HistoryScope.All))).Status);
    }

    [Fact]
    public async Task AnAccountAddedAfterAStartWithoutAccountsCollectsNothingBeforeTheLicenceCheck()
    {
        await using var server = await InProcessServer.StartAsync(_root);
        // Here the account is created through the route while the server is already running.
        server.Account = (await Send(server.Client, HttpMethod.Post, "api/accounts", new { DisplayName = "主账号" })).Body.GetProperty("id").GetGuid();
        await SignInAndFollowAsync(server);
        // The pause is never lifted, so two seconds of waiting must leave the video message
        // uncollected: the later account is held by the same licence pause.
        await Task.Delay(2000);
        Assert.Null(await server.Store.GetMessageAsync(StandInTdLib.VideoChatId, StandInTdLib.MessageId));
    }

    /// <summary>Unpauses (the test's own call) until the channel's video is archived as a message.</summary>
    private static async Task<MediaRecord> CollectVideoAsync(InProcessServer server)
    {
        await server.Runtime.SetPausedAsync(false);
        MediaRecord? video = null;
        // The assignment inside the condition keeps the message's first media record; polling
        // stops once the message exists and has one.
        await Until(async () => (video = (await server.Store.GetMessageAsync(StandInTdLib.VideoChatId, StandInTdLib.MessageId))?.Media.FirstOrDefault()) is not null);
        return video!;
    }

    private static async Task<(HttpStatusCode Status, string? ContentRange, long? Length, byte[] Body)> Range(HttpClient client, HttpMethod method, string path, string range)
    {
        using var request = new HttpRequestMessage(method, path);
        // TryAddWithoutValidation sends the range text exactly as given, including suffix forms
        // like bytes=-1000 and open ends like bytes=N-.
        request.Headers.TryAddWithoutValidation("Range", range);
        using var response = await client.SendAsync(request);
        // Returns the status, the Content-Range and Content-Length headers, and the body, which is
        // empty for HEAD.
        return (response.StatusCode, response.Content.Headers.ContentRange?.ToString(), response.Content.Headers.ContentLength,
            await response.Content.ReadAsByteArrayAsync());
    }

    private static async Task<string[]> FollowedAsync(HttpClient client, Guid account) =>
        (await Send(client, HttpMethod.Get, $"api/accounts/{account}/chats?followed=true")).Body.EnumerateArray().Select(chat => chat.GetProperty("id").GetString()!).ToArray();

    [Fact]
    public async Task AFollowedVideoPlaysByRangesWhileItDownloadsThenFromTheArchiveAndTheChatIsUnfollowed()
    {
        await using var server = await StartFollowingAsync();
        var client = server.Client;
        var video = await CollectVideoAsync(server);
        var length = StandInTdLib.Video.Length;
        var content = $"api/accounts/{server.Account}/media/{video.Id}/content";

        // Playing starts the download; the first kilobyte comes while the rest is still on its way.
        var first = await Range(client, HttpMethod.Get, content, "bytes=0-1023");
        // Range ends are inclusive: 0-1023 is 1024 bytes, matched against Video[..1024].
        Assert.Equal((HttpStatusCode.PartialContent, $"bytes 0-1023/{length}"), (first.Status, first.ContentRange));
        Assert.Equal(StandInTdLib.Video[..1024], first.Body);
        // The file is not yet Downloaded, so these bytes were served while the download was still
        // running.
        Assert.NotEqual(LocalMediaState.Downloaded, (await server.Store.GetMediaAsync(video.Id))!.LocalState);
        // A range past what has arrived waits for it.
        var middle = await Range(client, HttpMethod.Get, content, "bytes=1572864-1573887");
        Assert.Equal((HttpStatusCode.PartialContent, $"bytes 1572864-1573887/{length}"), (middle.Status, middle.ContentRange));
        // 1572864 is 1.5 MiB. The inclusive end 1573887 matches the exclusive slice end 1573888,
        // giving 1024 bytes.
        Assert.Equal(StandInTdLib.Video[1572864..1573888], middle.Body);
        var head = await Range(client, HttpMethod.Head, content, "bytes=100-199");
        // HEAD reports Content-Length 100 for bytes 100-199 and sends no body.
        Assert.Equal((HttpStatusCode.PartialContent, $"bytes 100-199/{length}", 100L, 0), (head.Status, head.ContentRange, head.Length, head.Body.Length));
        var beyond = await Range(client, HttpMethod.Get, content, $"bytes={length}-");
        Assert.Equal((HttpStatusCode.RequestedRangeNotSatisfiable, $"bytes */{length}"), (beyond.Status, beyond.ContentRange));

        // Once archived, the ranges come from the stored file.
        await Until(async () => (await server.Store.GetMediaAsync(video.Id))!.LocalState == LocalMediaState.Downloaded);
        // A suffix range asks for the last 1000 bytes, now served from the stored file.
        var tail = await Range(client, HttpMethod.Get, content, "bytes=-1000");
        Assert.Equal(HttpStatusCode.PartialContent, tail.Status);
        Assert.Equal(StandInTdLib.Video[^1000..], tail.Body);

        var chat = $"api/accounts/{server.Account}/chats/{StandInTdLib.VideoChatId}";
        var (_, link) = await Send(client, HttpMethod.Get, $"{chat}/messages/{StandInTdLib.MessageId}/link");
        // The message link for this chat is reported as public.
        Assert.Equal(("https://t.me/archive_clips/1", true), (link.GetProperty("link").GetString(), link.GetProperty("isPublic").GetBoolean()));
        Assert.Contains(StandInTdLib.VideoChatId.ToString(), await FollowedAsync(client, server.Account));
        Assert.Equal(HttpStatusCode.NoContent, (await Send(client, HttpMethod.Delete, $"{chat}/follow")).Status);
        // Deleting the follow removes the chat from the followed list.
        Assert.Empty(await FollowedAsync(client, server.Account));
    }

    [Fact]
    public async Task PausedCollectionDownloadsNothingAndTheAccelerationTrialRefusesAFourthStart()
    {
        await using var server = await StartFollowingAsync();
        var client = server.Client;
        var video = await CollectVideoAsync(server);
        // The video message is archived but not downloaded. Pausing again must block both the
        // download and the acceleration.
        await server.Runtime.SetPausedAsync(true);
        var media = $"api/accounts/{server.Account}/media/{video.Id}";

        var (status, error) = await Send(client, HttpMethod.Post, $"{media}/download", new ActionRequest("download"));
        Assert.Equal((HttpStatusCode.BadRequest, "server.downloadsPaused"), (status, error.GetProperty("messageKey").GetString()));
        // A download that cannot start costs no trial.
        (status, error) = await Send(client, HttpMethod.Post, $"{media}/accelerate", new SegmentDownloadStartRequest(null));
        Assert.Equal((HttpStatusCode.BadRequest, "server.downloadsPaused"), (status, error.GetProperty("messageKey").GetString()));
        var trial = server.Services.GetRequiredService<DownloadTrialQuota>();
        // ReadAsync returns null, so the refused acceleration recorded no trial use.
        Assert.Null(await trial.ReadAsync(CancellationToken.None));

        // Records DailyLimit uses at the current time, so today's trial is spent.
        await trial.SaveAsync(new(DownloadTrialQuota.DailyLimit, DateTimeOffset.UtcNow), CancellationToken.None);
        (status, error) = await Send(client, HttpMethod.Post, $"{media}/accelerate", new SegmentDownloadStartRequest(4));
        // With the trial spent, the trial error comes back instead of the pause error. The
        // reported limit is 3, so this start would be the fourth.
        Assert.Equal((HttpStatusCode.BadRequest, "server.accelerationTrialUsedUp", "3"),
            (status, error.GetProperty("messageKey").GetString(), error.GetProperty("messageArgs").GetProperty("limit").GetString()));

        await Task.Delay(1000);
        // After a second of waiting, no bytes were fetched and no clip file exists anywhere under
        // the root.
        Assert.Equal(0, (await server.Store.GetMediaAsync(video.Id))!.DownloadedBytes);
        Assert.Empty(Directory.GetFiles(_root, "*clip.mp4", SearchOption.AllDirectories));
    }

    [Fact]
    public async Task DownloadSegmentsStayBetweenTwoAndTwenty()
    {
        // This test needs no collection, so it runs a ServerProcess instead of the in-process
        // server.
        await using var server = new ServerProcess();
        var (_, created) = await Send(server, HttpMethod.Post, "api/accounts", new { DisplayName = "主账号" });
        var segments = $"api/accounts/{created.GetProperty("id").GetGuid()}/download-segments";
        // A new account reports DownloadSegmentCount.Default before any PUT.
        Assert.Equal(DownloadSegmentCount.Default, (await Send(server, HttpMethod.Get, segments)).Body.GetProperty("segments").GetInt32());

        foreach (var refused in new[] { 1, 21 })
        {
            var (status, error) = await Send(server, HttpMethod.Put, segments, new SegmentDownloadRequest(refused));
            // Both 1 and 21 are refused, with the bounds 2 and 20 returned as string arguments.
            Assert.Equal((HttpStatusCode.BadRequest, "server.downloadSegmentsOutOfRange", "2", "20"), (status, error.GetProperty("messageKey").GetString(),
                error.GetProperty("messageArgs").GetProperty("minimum").GetString(), error.GetProperty("messageArgs").GetProperty("maximum").GetString()));
        }
        // 20 is accepted, so the upper bound is inclusive.
        Assert.Equal(HttpStatusCode.OK, (await Send(server, HttpMethod.Put, segments, new SegmentDownloadRequest(20))).Status);
        Assert.Equal(20, (await Send(server, HttpMethod.Get, segments)).Body.GetProperty("segments").GetInt32());
        var (missing, unknown) = await Send(server, HttpMethod.Get, $"api/accounts/{Guid.NewGuid()}/download-segments");
        // An unknown account id gives 404 with server.accountMissing.
        Assert.Equal((HttpStatusCode.NotFound, "server.accountMissing"), (missing, unknown.GetProperty("messageKey").GetString()));
    }
}
