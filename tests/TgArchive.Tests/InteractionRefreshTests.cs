using System.Net;
using System.Text.Json;
using TgArchive.Core;
using TgArchive.Infrastructure;
using TgArchive.Server;
using static TgArchive.Tests.ServerProcess;

namespace TgArchive.Tests;

/// <summary>
/// Hot downloads and interaction refresh on the real server: the policy, preview and runs on a demo
/// account, the refreshes over the TDLib stand-in (stubs/tdjson, its build beside the tests).
/// </summary>
public sealed class InteractionRefreshTests : IDisposable
{
    private const long Channel = -1001000000001;
    private readonly string _root = Directory.CreateTempSubdirectory("tgarchive-interaction-").FullName;

    public void Dispose()
    {
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        try { Directory.Delete(_root, true); } catch (IOException) { }
    }

    private ServerProcess Server()
    {
        // Two videos Telegram (the stand-in) knows, with their view counts.
        var account = Path.Combine(_root, "telegram-account.json");
        File.WriteAllText(account, $$"""
            {"user":{"id":5000001,"first_name":"Alice","phone_number":"+1 555 010 0001"},"code":"12345",
             "chats":[{"id":{{Channel}},"type":"channel","title":"News","order":10,"messages":[
               {"id":1048576,"date":1735689600,"video":{"size":100,"file_name":"a.mp4"},"views":100},
               {"id":2097152,"date":1735689660,"video":{"size":100,"file_name":"b.mp4"},"views":2500}]}]}
            """);
        return new ServerProcess(new Dictionary<string, string> { ["TG_STUB_ACCOUNT_FILE"] = account, ["TG_ARCHIVE_DATA_DIR"] = Path.Combine(_root, "data") });
    }

    private Paths Data => new(Path.Combine(_root, "data"));

    /// <summary>A video message in the archive, its file not downloaded (failed, so no download picks it up).</summary>
    private static Task VideoAsync(IArchiveStore store, long chat, long id, DateTimeOffset sentAt) =>
        store.UpsertMessageAsync(new MessageRecord(id, chat, store.AccountId, "1", "频道", "messageVideo", null, "{}", sentAt, sentAt, sentAt,
            false, false, false, false, null, false, null,
            [new MediaRecord($"v{id}", store.AccountId, chat, id, (int)(id % 100_000), "video", $"{id}.mp4", "video/mp4", id % 100_000, null, null,
                LocalMediaState.Failed, sentAt, null, null, false, null)]), false);

    [Fact]
    public async Task PolicyPreviewsByThresholdsQueuesARunListsItsItemsAndRefusesAnInvalidRule()
    {
        await using var server = Server();
        var account = await new HostStore(Data).CreateAccountAsync("演示");
        var store = new ArchiveStoreFactory(Data).For(account.Id);
        await store.InitializeAsync();
        // The demo seed supplies chat -10010002, whose title the run items are later expected to
        // carry.
        await store.SeedDemoDataAsync();
        var now = DateTimeOffset.UtcNow;
        // Views 500, 50, 900 (and one reply) in the demo film chat, and one video without figures.
        foreach (var (id, views, replies) in new[] { (5001L, 500L, 0L), (5002L, 50L, 0L), (5003L, 900L, 1L), (5004L, -1L, 0L) })
        {
            // VideoAsync sizes each media at id % 100000 bytes, so video 5003 weighs 5003 bytes;
            // sent times fall further back as the id grows.
            await VideoAsync(store, -10010002, id, now.AddMinutes(-id));
            // A views value of -1 marks the video left without interaction figures, so 5004 never
            // gets stats.
            if (views >= 0) await store.UpdateMessageInteractionAsync(-10010002, id, new MessageInteractionStats(views, 0, replies, 0, [], now));
        }

        // MinViewCount 100 admits 5001 (500 views) and 5003 (900) but not 5002 (50) or 5004 (no
        // figures), giving candidateCount 2. TopN 1 then keeps only 5003, so selectedBytes is its
        // 5003.
        var policy = new HotDownloadPolicy(Enabled: true, AccountId: account.Id, MinViewCount: 100, TopN: 1);
        var (status, saved) = await Send(server, HttpMethod.Put, "api/hot-downloads/policy", policy);
        Assert.Equal((HttpStatusCode.OK, 100), (status, saved.GetProperty("minViewCount").GetInt32()));
        var (_, preview) = await Send(server, HttpMethod.Post, "api/hot-downloads/preview", policy);
        Assert.Equal((2, 1, 5003), (preview.GetProperty("candidateCount").GetInt32(), preview.GetProperty("selectedCount").GetInt32(),
            preview.GetProperty("selectedBytes").GetInt32()));
        Assert.Equal(["v5003"], preview.GetProperty("items").EnumerateArray().Select(i => i.GetProperty("mediaId").GetString()));

        // With TopN 5 both candidates are selected, and both count as newly queued because their
        // media were in the Failed state.
        var (_, run) = await Send(server, HttpMethod.Post, "api/hot-downloads/runs", policy with { TopN = 5 });
        Assert.Equal((2, 2, (int)MediaDownloadOrigin.HotRule), (run.GetProperty("selectedCount").GetInt32(), run.GetProperty("newlyQueuedCount").GetInt32(),
            run.GetProperty("origin").GetInt32()));
        var (_, runs) = await Send(server, HttpMethod.Get, "api/hot-downloads/runs");
        Assert.Equal(run.GetProperty("id").GetGuid(), Assert.Single(runs.EnumerateArray()).GetProperty("id").GetGuid());
        var (_, items) = await Send(server, HttpMethod.Get, $"api/hot-downloads/runs/{run.GetProperty("id").GetGuid()}/items");
        // The items come 5003 before 5001, the higher view count first.
        Assert.Equal([("v5003", "5003", "我的电影", true), ("v5001", "5001", "我的电影", true)], items.EnumerateArray().Select(i => (i.GetProperty("mediaId").GetString(),
            i.GetProperty("messageId").GetString(), i.GetProperty("chatTitle").GetString(), i.GetProperty("newlyQueued").GetBoolean())));
        // Queuing by the run is recorded on the media row itself as the HotRule download origin.
        Assert.Equal(MediaDownloadOrigin.HotRule, (await store.GetMediaAsync("v5001"))!.DownloadOrigin);

        // With videos switched off, the policy includes no media kind, so the server answers 400.
        // The stored policy stays unchanged, as the read of minViewCount 100 below confirms.
        var (refused, error) = await Send(server, HttpMethod.Put, "api/hot-downloads/policy", policy with { IncludeVideos = false });
        Assert.Equal(HttpStatusCode.BadRequest, refused);
        Assert.StartsWith("精选下载至少要选择视频或图片中的一种。", error.GetProperty("error").GetString());
        Assert.Equal(100, (await Send(server, HttpMethod.Get, "api/hot-downloads/policy")).Body.GetProperty("minViewCount").GetInt32());
    }

    [Fact]
    public async Task SingleRefreshUpdatesCountsAndABulkJobPausesResumesAndCompletes()
    {
        await using var server = Server();
        var account = await new HostStore(Data).CreateAccountAsync("主账号");
        // Refreshes go through the signed-in Telegram runtime, so the account must reach Ready
        // first.
        await SignInAsync(server, account.Id);
        var store = new ArchiveStoreFactory(Data).For(account.Id);
        var sentAt = DateTimeOffset.FromUnixTimeSeconds(1735689600);
        await store.InitializeAsync();
        await store.UpsertChatAsync(new ChatSummary(Channel, account.Id, "News", ChatKind.Channel, ChatArchiveStatus.Available, null, null, sentAt, 0, false, false, sentAt, sentAt));
        // The two videos Telegram knows and 200 it no longer has.
        foreach (var message in new[] { 1048576L, 2097152 }.Concat(Enumerable.Range(10, 200).Select(k => k * 1048576L)))
            await VideoAsync(store, Channel, message, sentAt);

        var (status, single) = await Send(server, HttpMethod.Post, $"api/accounts/{account.Id}/media/v1048576/interactions/refresh");
        Assert.Equal((HttpStatusCode.OK, (int)InteractionRefreshItemState.Succeeded), (status, single.GetProperty("state").GetInt32()));
        Assert.Equal(100, (await store.GetMessageAsync(Channel, 1048576))!.Interaction!.ViewCount);

        // Only messages still without figures: the second video and the 200 missing ones.
        var (_, job) = await Send(server, HttpMethod.Post, "api/interaction-refresh", new InteractionRefreshRequest(account.Id));
        var id = job.GetProperty("id").GetGuid();
        // Of the 202 archived videos, 1048576 already has figures, leaving 201 for the job.
        Assert.Equal(202 - 1, job.GetProperty("totalCount").GetInt32());
        // The job is paused right after it starts. The same processedCount half a second later,
        // still below 201, shows no work went on while paused.
        var (_, paused) = await Send(server, HttpMethod.Post, $"api/interaction-refresh/{id}/pause");
        Assert.Equal((int)InteractionRefreshJobState.Paused, paused.GetProperty("state").GetInt32());
        await Task.Delay(500);
        var (_, still) = await Send(server, HttpMethod.Get, $"api/interaction-refresh/{id}");
        Assert.Equal(paused.GetProperty("processedCount").GetInt32(), still.GetProperty("processedCount").GetInt32());
        Assert.True(still.GetProperty("processedCount").GetInt32() < 201);

        await Send(server, HttpMethod.Post, $"api/interaction-refresh/{id}/resume");
        var deadline = DateTime.UtcNow.AddSeconds(30);
        // The loop polls every 100 ms for up to 30 seconds. If the job has not completed by then,
        // the assertion below sees the last polled state.
        while ((job = (await Send(server, HttpMethod.Get, $"api/interaction-refresh/{id}")).Body).GetProperty("state").GetInt32() != (int)InteractionRefreshJobState.Completed
               && DateTime.UtcNow < deadline)
            await Task.Delay(100);
        Assert.Equal(((int)InteractionRefreshJobState.Completed, 1, 200, 100.0), (job.GetProperty("state").GetInt32(), job.GetProperty("successCount").GetInt32(),
            job.GetProperty("notFoundCount").GetInt32(), job.GetProperty("percent").GetDouble()));
        Assert.Equal(2500, (await store.GetMessageAsync(Channel, 2097152))!.Interaction!.ViewCount);
    }

    /// <summary>Manual API credentials, then the stand-in's phone number and code, until the account is Ready.</summary>
    private static async Task SignInAsync(ServerProcess server, Guid account)
    {
        // This authorization read comes before credentials exist. In RuntimeTests the same read
        // reports WaitingForCredentials.
        await Send(server, HttpMethod.Get, $"api/accounts/{account}/authorization");
        await Send(server, HttpMethod.Put, "api/settings/credentials/manual", new { ApiId = 1, ApiHash = "stand-in" });
        // For each expected state, the loop polls for up to 10 seconds and then posts that step's
        // value. The Ready entry has an empty step, so it only waits. Nothing here asserts, so a
        // state that never arrives shows up in later calls.
        foreach (var (state, step, value) in new[] { (AccountRuntimeState.WaitingForPhoneNumber, "phone", "+1 555 010 0001"), (AccountRuntimeState.WaitingForCode, "code", "12345"), (AccountRuntimeState.Ready, "", "") })
        {
            var deadline = DateTime.UtcNow.AddSeconds(10);
            while ((await Send(server, HttpMethod.Get, $"api/accounts/{account}/authorization")).Body.GetProperty("state").GetInt32() != (int)state && DateTime.UtcNow < deadline)
                await Task.Delay(100);
            if (step.Length > 0) await Send(server, HttpMethod.Post, $"api/accounts/{account}/authorization/{step}", new ValueRequest(value));
        }
    }
}
