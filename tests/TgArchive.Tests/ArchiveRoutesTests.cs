/*
 * Runs a real server process per test and drives it over HTTP, checking accounts, browsing,
 * local-data wipes, versions, gallery order, search, heat weights, settings and the change log.
 * Each test builds its data one of two ways: through the API with demo seeding, or by writing to
 * the archive store under the server's data root. Reads that depend on background indexing or
 * storage scans are polled until they hold. Json reads bodies that must succeed; Problem reads
 * refusals without asserting success. The last test subscribes a SignalR client to an account and
 * waits for a change pushed by the server.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.SignalR.Client;
using TgArchive.Core;
using TgArchive.Infrastructure;

namespace TgArchive.Tests;

/// <summary>Accounts, browsing and search through HTTP on the real server.</summary>
[Collection("ArchiveStore")]
public sealed class ArchiveRoutesTests
{
    /// <summary>
    /// Asserts a success status, with the raw body as the failure message so a refusal shows its
    /// reason, then parses the JSON root.
    /// </summary>
    private static async Task<JsonElement> Json(HttpResponseMessage response)
    {
        var body = await response.Content.ReadAsStringAsync();
        Assert.True(response.IsSuccessStatusCode, body);
        return JsonDocument.Parse(body).RootElement;
    }

    /// <summary>
    /// Makes no status assertion, so refusals can be checked; the body must still be JSON or
    /// parsing throws.
    /// </summary>
    private static async Task<(HttpStatusCode, JsonElement)> Problem(Task<HttpResponseMessage> call)
    {
        using var response = await call;
        return (response.StatusCode, JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement);
    }

    [Fact]
    public async Task ADemoAccountIsCreatedBrowsedRenamedAndRefusedWhereTheCodeRefuses()
    {
        // Each test gets its own server process; disposing it at the end of the test stops it.
        await using var server = new ServerProcess();
        var http = server.Client;
        // A display name of only whitespace counts as missing and is refused with a message key
        // rather than text.
        var (status, error) = await Problem(http.PostAsJsonAsync("api/accounts", new { displayName = " " }));
        Assert.Equal(HttpStatusCode.BadRequest, status);
        Assert.Equal("server.accountNameRequired", error.GetProperty("messageKey").GetString());

        // seedDemoData fills the new account with demo chats and messages that the checks below
        // rely on.
        var account = (await Json(await http.PostAsJsonAsync("api/accounts", new { displayName = "Demo", seedDemoData = true }))).GetProperty("id").GetGuid();
        var chats = await Json(await http.GetAsync($"api/accounts/{account}/chats"));
        Assert.Contains(chats.EnumerateArray(), c => c.GetProperty("title").GetString() == "我的电影");
        // A two-item page must come back with a cursor for the next page.
        var page = await Json(await http.GetAsync($"api/accounts/{account}/chats/-10010001/messages?limit=2"));
        Assert.Equal(2, page.GetProperty("items").GetArrayLength());
        var next = page.GetProperty("nextCursor").GetString();
        var rest = await Json(await http.GetAsync($"api/accounts/{account}/chats/-10010001/messages?limit=2&cursor={Uri.EscapeDataString(next!)}"));
        // The second page starts at 1001, so pages run newest first and the first page held the
        // two newer messages.
        Assert.Equal("1001", rest.GetProperty("items")[0].GetProperty("id").GetString());
        // A message in its context, and the first message at or after a time.
        var context = await Json(await http.GetAsync($"api/accounts/{account}/chats/-10010001/messages/1002/context?before=1&after=1"));
        // One message on each side of 1002, listed newest first.
        Assert.Equal(["1003", "1002", "1001"], context.GetProperty("items").EnumerateArray().Select(m => m.GetProperty("id").GetString()));
        // A time 25 minutes ago falls at or before demo message 1002, which is the first message
        // at or after it.
        var at = await Json(await http.GetAsync($"api/accounts/{account}/chats/-10010001/messages/at?time={Uri.EscapeDataString(DateTimeOffset.UtcNow.AddMinutes(-25).ToString("O"))}"));
        Assert.Equal("1002", at.GetProperty("messageId").GetString());

        // The new name is stored trimmed of surrounding spaces.
        var renamed = await Json(await http.PutAsJsonAsync($"api/accounts/{account}/display-name", new { displayName = "  Renamed  " }));
        Assert.Equal("Renamed", renamed.GetProperty("displayName").GetString());
        (status, error) = await Problem(http.GetAsync($"api/accounts/{Guid.NewGuid()}/chats"));
        Assert.Equal(HttpStatusCode.NotFound, status);
        Assert.Equal("server.accountMissing", error.GetProperty("messageKey").GetString());
        (status, _) = await Problem(http.PostAsJsonAsync("api/accounts", new { displayName = "Second" }));
        Assert.Equal(HttpStatusCode.Conflict, status);

        Assert.Equal(HttpStatusCode.NoContent, (await http.DeleteAsync($"api/accounts/{account}")).StatusCode);
        // After the delete returns 204, the account list is empty.
        Assert.Equal(0, (await Json(await http.GetAsync("api/accounts"))).GetArrayLength());
    }

    [Fact]
    public async Task WipingAnAccountsLocalDataTakesItsFilesOnlyOnceConfirmedAndLeavesAnEmptyArchive()
    {
        await using var server = new ServerProcess();
        var http = server.Client;
        var account = (await Json(await http.PostAsJsonAsync("api/accounts", new { displayName = "Demo", seedDemoData = true }))).GetProperty("id").GetGuid();
        // Places a file where the account's media lives: the account id in N format, then the chat
        // id.
        var media = Path.Combine(server.DataRoot, "accounts", account.ToString("N"), "media", "-10010002", "movie.bin");
        Directory.CreateDirectory(Path.GetDirectoryName(media)!);
        // One MiB of zeros (1 << 20 = 1,048,576 bytes), so the checks below can tell whether it
        // was counted and removed.
        await File.WriteAllBytesAsync(media, new byte[1 << 20]);
        async Task<int> Found(string query) => (await Json(await http.PostAsJsonAsync("api/search", new { query }))).GetProperty("items").GetArrayLength();
        async Task<long> Bytes() => (await Json(await http.GetAsync("api/storage"))).GetProperty("accounts")[0].GetProperty("bytes").GetInt64();
        // Storage usage is a scan at most ten seconds old.
        await RuntimeTests.Until(async () => await Found("海边的一天") == 1 && await Bytes() > 1 << 20);
        // A request without the confirmation word is refused and must leave the file in place.
        var (status, error) = await Problem(http.PostAsJsonAsync($"api/accounts/{account}/local-data/delete", new { }));
        Assert.Equal((HttpStatusCode.BadRequest, "请先确认删除；未确认的请求不会删除任何内容。"), (status, error.GetProperty("error").GetString()));
        Assert.True(File.Exists(media));

        var wiped = await Json(await http.PostAsJsonAsync($"api/accounts/{account}/local-data/delete", new { confirmation = "删除" }));
        // The reclaimed bytes include at least the whole 1 MiB file.
        Assert.True(wiped.GetProperty("reclaimedBytes").GetInt64() > 1 << 20);
        Assert.False(File.Exists(media));
        Assert.True(await Bytes() < 1 << 20);
        Assert.Equal(0, await Found("海边的一天"));
        Assert.Equal(0, (await Json(await http.GetAsync($"api/accounts/{account}/chats"))).GetArrayLength());
        // The wipe empties the archive but keeps the account itself.
        Assert.Single((await Json(await http.GetAsync("api/accounts"))).EnumerateArray());

        // What is archived after the wipe is indexed again.
        var store = new ArchiveStoreFactory(ServerProcess.WithDataRoot(server.DataRoot, () => new AppPaths())).For(account);
        var now = DateTimeOffset.UtcNow;
        await store.UpsertChatAsync(new ChatSummary(1, account, "Chat", ChatKind.Private, ChatArchiveStatus.Available, null, null, now, 0, false, false, now, now));
        await store.UpsertMessageAsync(new MessageRecord(1, 1, account, "88", "影迷助手", "messageText", "after the wipe", "{}", now, now, now,
            false, false, false, false, null, false, null, []), false);
        // Polled because indexing runs in the background after the write.
        await RuntimeTests.Until(async () => await Found("after the wipe") == 1);
    }

    [Fact]
    public async Task VersionsGalleryAndSearchServeWhatTheArchiveHolds()
    {
        await using var server = new ServerProcess();
        var http = server.Client;
        var account = (await Json(await http.PostAsJsonAsync("api/accounts", new { displayName = "Demo", seedDemoData = true }))).GetProperty("id").GetGuid();

        // Opens the same account's store through ServerProcess.Paths on the server's data root.
        var store = new ArchiveStoreFactory(new ServerProcess.Paths(server.DataRoot)).For(account);
        var now = DateTimeOffset.UtcNow;
        // Builds a message with id N in the demo movie chat, dated N minutes ago. It carries one
        // pending video v{N} and the given view count.
        MessageRecord Video(long id, string text, long views) => new(id, -10010002, account, "88", "影迷助手", "messageVideo", text, "{}",
            now.AddMinutes(-id), now, now, false, false, false, false, null, false, null,
            [new MediaRecord($"v{id}", account, -10010002, id, (int)id, "video", $"v{id}.mp4", "video/mp4", 1000, "", "", LocalMediaState.Pending, now, null, null, false, "")],
            new MessageInteractionStats(views, 0, 0, 0, [], now));
        // The text holds FTS operators, quotes and parentheses, which the full-text check below
        // searches for as plain text.
        await store.UpsertMessageAsync(Video(5, "cold clip, price (a+b)*2 AND NOT \"quoted\"", 1), false);
        await store.UpsertMessageAsync(Video(6, "hot clip", 100_000), false);
        // The second upsert of message 6 is an edit, so the first text should be kept as an
        // earlier version.
        await store.UpsertMessageAsync(Video(6, "hot clip, edited", 100_000) with { IsEdited = true }, false);

        var versions = await Json(await http.GetAsync($"api/accounts/{account}/chats/-10010002/messages/6/versions"));
        // The first version listed is the text before the edit.
        Assert.Equal("hot clip", versions[0].GetProperty("text").GetString());
        var gallery = await Json(await http.GetAsync($"api/accounts/{account}/media?kind=video&sort=heat"));
        // Sorted by heat, 100,000 views put v6 ahead of v5, which has one view.
        Assert.Equal(["v6", "v5"], gallery.GetProperty("items").EnumerateArray().Select(i => i.GetProperty("mediaId").GetString()));

        // The global index catches up in the background; this polls every 300 ms for up to 20
        // seconds and fails with the last response.
        var deadline = DateTime.UtcNow.AddSeconds(20);
        while (true)
        {
            var global = await Json(await http.PostAsJsonAsync("api/search", new { query = "edited" }));
            if (global.GetProperty("items").GetArrayLength() == 1) break;
            Assert.True(DateTime.UtcNow < deadline, global.ToString());
            await Task.Delay(300);
        }
        // Exact search matches a whole message text.
        var exact = await Json(await http.PostAsJsonAsync($"api/accounts/{account}/search", new { query = "《海边的一天》 · 1080P" }));
        // The whole text of demo message 2001 matches exactly.
        Assert.Equal("2001", exact[0].GetProperty("messageId").GetString());
        // Only part of that text finds nothing in exact mode.
        Assert.Equal(0, (await Json(await http.PostAsJsonAsync($"api/accounts/{account}/search", new { query = "海边的一天" }))).GetArrayLength());
        // Full-text search takes FTS syntax in the query as plain text.
        var fullText = await Json(await http.PostAsJsonAsync($"api/accounts/{account}/search?fullText=true", new { query = "(a+b)*2 AND NOT \"quoted\"" }));
        // Only message 5 contains that text, so the operators must have been matched literally.
        Assert.Equal("5", Assert.Single(fullText.EnumerateArray()).GetProperty("messageId").GetString());
    }

    [Fact]
    public async Task SavedHeatWeightsReorderTheGalleryAndAWeightOutOfRangeIsRefused()
    {
        await using var server = new ServerProcess();
        var http = server.Client;
        var account = (await Json(await http.PostAsJsonAsync("api/accounts", new { displayName = "Heat", seedDemoData = true }))).GetProperty("id").GetGuid();
        var store = new ArchiveStoreFactory(ServerProcess.WithDataRoot(server.DataRoot, () => new AppPaths())).For(account);
        var now = DateTimeOffset.UtcNow;
        // Under the default weights 1000 views and a reply (16) outweigh two replies (12).
        foreach (var (id, views, replies) in new[] { (5L, 1000L, 1L), (6L, 0L, 2L) })
            await store.UpsertMessageAsync(new(id, -10010002, account, "88", "影迷助手", "messageVideo", "clip", "{}", now, now, now, false, false, false, false, null, false, null,
                [new MediaRecord($"v{id}", account, -10010002, id, (int)id, "video", $"v{id}.mp4", "video/mp4", 1000, "", "", LocalMediaState.Pending, now, null, null, false, "")],
                new MessageInteractionStats(views, 0, replies, 0, [], now)), false);
        // Reads the video gallery by heat and returns the media ids in order.
        async Task<string?[]> Order() => (await Json(await http.GetAsync($"api/accounts/{account}/media?kind=video&sort=heat")))
            .GetProperty("items").EnumerateArray().Select(i => i.GetProperty("mediaId").GetString()).ToArray();
        // Under the default weights, v5 (16) ranks above v6 (12).
        Assert.Equal(["v5", "v6"], await Order());

        // With the view weight at 0, v5 scores 6 from its reply and v6 scores 12, so v6 moves
        // first.
        Assert.Equal(HttpStatusCode.OK, (await http.PutAsJsonAsync("api/settings/heat-weights", new { view = 0 })).StatusCode);
        Assert.Equal(["v6", "v5"], await Order());
        // The saved view weight reads back as 0.
        Assert.Equal(0, (await Json(await http.GetAsync("api/settings/heat-weights"))).GetProperty("view").GetDecimal());
        // A weight above 1,000,000 is refused with a range message.
        var (status, error) = await Problem(http.PutAsJsonAsync("api/settings/heat-weights", new { reply = 2_000_000 }));
        Assert.Equal((HttpStatusCode.BadRequest, "热度权重必须在 0 到 1000000 分之间。"), (status, error.GetProperty("error").GetString()));
        // The refused update changed nothing: the reply weight is still the default 6, left alone
        // by the earlier update that named only views.
        Assert.Equal(6, (await Json(await http.GetAsync("api/settings/heat-weights"))).GetProperty("reply").GetDecimal());
    }

    [Fact]
    public async Task AnInviteShareLanguageSavedAsNullReadsBackAsTheDefault()
    {
        await using var server = new ServerProcess();
        // An empty body saves the language as null.
        Assert.Equal(HttpStatusCode.OK, (await server.Client.PutAsJsonAsync("api/settings/invite-share-language", new { })).StatusCode);
        var preferences = await Json(await server.Client.GetAsync("api/settings/ui-preferences"));
        // A null setting reads back as the default in UiPreferences.
        Assert.Equal(new UiPreferences().InviteShareLanguage, preferences.GetProperty("inviteShareLanguage").GetString());
    }

    [Fact]
    public async Task TheChangeLogPagesTheChangesAfterTheLastOneSeen()
    {
        await using var server = new ServerProcess();
        var http = server.Client;
        // A plain account, without demo data, so its log holds only the changes made here.
        var account = (await Json(await http.PostAsJsonAsync("api/accounts", new { displayName = "Log" }))).GetProperty("id").GetGuid();
        // Each selection update is expected to log one ChatFollowChanged change.
        for (var i = 0; i < 2; i++)
            await Json(await http.PutAsJsonAsync("api/collection-quota/selection", new { accountId = account, chats = Array.Empty<long>() }));
        async Task<JsonElement[]> Changes(string query) => (await Json(await http.GetAsync("api/changes" + query))).EnumerateArray().ToArray();
        // Keeps the sequence numbers of the two follow changes, in the order the log lists them.
        var follows = (await Changes("")).Where(c => c.GetProperty("event").GetString() == "ChatFollowChanged")
            .Select(c => c.GetProperty("sequence").GetInt64()).ToArray();
        Assert.Equal(2, follows.Length);

        // after is exclusive: every change returned comes after the first follow.
        var after = await Changes($"?after={follows[0]}");
        Assert.All(after, c => Assert.True(c.GetProperty("sequence").GetInt64() > follows[0]));
        // The second follow is among them and carries the account id.
        Assert.Contains(after, c => c.GetProperty("sequence").GetInt64() == follows[1] && c.GetProperty("accountId").GetGuid() == account);
        // limit caps the page at one change.
        Assert.Single(await Changes($"?after={follows[0]}&limit=1"));
    }

    [Fact]
    public async Task AChangeReachesAHubClientSubscribedToTheAccount()
    {
        await using var server = new ServerProcess();
        var account = (await Json(await server.Client.PostAsJsonAsync("api/accounts", new { displayName = "Live" }))).GetProperty("id").GetGuid();
        // Connects a SignalR client to the server's archive hub.
        await using var hub = new HubConnectionBuilder().WithUrl(new Uri(server.BaseAddress, "hubs/archive")).Build();
        // Continuations run asynchronously, so the test's await does not resume inside the hub's
        // message handler.
        var received = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
        // TrySetResult keeps the first change that arrives and ignores any later ones.
        hub.On<JsonElement>("AccountChanged", change => received.TrySetResult(change));
        await hub.StartAsync();
        // The subscription is in place before the change is made, so the change is pushed to this
        // client.
        await hub.InvokeAsync("SubscribeAccount", account.ToString());

        await Json(await server.Client.PutAsJsonAsync("api/collection-quota/selection", new { accountId = account, chats = Array.Empty<long>() }));
        // Fails if no change reaches the client within ten seconds.
        var change = await received.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal("ChatFollowChanged", change.GetProperty("event").GetString());
        // The status names the change's source, the quota selection.
        Assert.Equal("quota-selection", change.GetProperty("status").GetString());
    }
}
