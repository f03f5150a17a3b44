using System.Text.Json.Nodes;
using Microsoft.Extensions.DependencyInjection;
using TgArchive.Core;
using TgArchive.Infrastructure;
using TgArchive.Infrastructure.TdLib;
using static TgArchive.Tests.RuntimeTests;
using static TgArchive.Tests.ServerProcess;

namespace TgArchive.Tests;

/// <summary>
/// Collection, the program's main job, in this process over the TDLib stand-in serving a copy of
/// stubs/tdjson/sample-account.json that the tests change as Telegram would. Collection starts
/// paused behind the refused licence; only the test unpauses it.
/// </summary>
[Collection("Website")]
public sealed class CollectionTests : IDisposable
{
    private const long Channel = -1001000000001, Bob = 5000002;
    private readonly string _root = Directory.CreateTempSubdirectory("tgarchive-collection-").FullName;
    private readonly string _account;

    public CollectionTests()
    {
        var stubs = Path.Combine(RepositoryRoot(), "stubs", "tdjson");
        _account = Path.Combine(_root, "account.json");
        File.Copy(Path.Combine(stubs, "sample-account.json"), _account);
        Directory.CreateDirectory(Path.Combine(_root, "sample-files"));
        foreach (var file in Directory.GetFiles(Path.Combine(stubs, "sample-files")))
            File.Copy(file, Path.Combine(_root, "sample-files", Path.GetFileName(file)));
        StandInTdLib.UseAccount(_account);
    }

    public void Dispose()
    {
        StandInTdLib.UseAccount(null);
        try { Directory.Delete(_root, true); } catch (IOException) { }
    }

    /// <summary>The program in this process, its account created through the route and signed in to the sample account.</summary>
    private async Task<InProcessServer> SignInAsync()
    {
        var server = await InProcessServer.StartAsync(Path.Combine(_root, "data"));
        server.Account = (await Send(server.Client, HttpMethod.Post, "api/accounts", new { DisplayName = "主账号" })).Body.GetProperty("id").GetGuid();
        await server.SignInAsync("+1 555 010 0001", "12345");
        return server;
    }

    /// <summary>Changes the account file; written whole and moved in, so the stand-in never reads half a file.</summary>
    private void EditAccount(Action<JsonNode> edit)
    {
        var account = JsonNode.Parse(File.ReadAllText(_account))!;
        edit(account);
        File.WriteAllText(_account + ".new", account.ToJsonString());
        File.Move(_account + ".new", _account, true);
    }

    private static JsonArray Messages(JsonNode account, long chatId) =>
        account["chats"]!.AsArray().Single(chat => (long)chat!["id"]! == chatId)!["messages"]!.AsArray();

    [Fact]
    public async Task AFollowedChatIsArchivedWithItsMediaAndKeptCurrentUntilUnfollowed()
    {
        await using var runtime = await SignInAsync();
        var (store, coordinator) = (runtime.Store, runtime.Runtime);
        await Until(async () => await store.GetChatAsync(Channel) is not null);
        await coordinator.FollowChatAsync(runtime.Account, Channel, HistoryScope.All);
        await coordinator.SetPausedAsync(false);

        // The whole history, its document and video downloaded into the account's media folder;
        // the finished run leaves the chat collecting in real time.
        await Until(async () => (await store.GetSyncTasksAsync()).Single(task => task.ChatId == Channel) is
            { State: HistorySyncState.Completed, CollectionMode: ChatCollectionMode.Realtime, ScopeComplete: true });
        Assert.Equal([3145728L, 2097152, 1048576], (await store.GetMessagesAsync(Channel, null, 10)).Items.Select(message => message.Id));
        var downloads = (await store.GetDownloadTasksAsync(new DownloadTaskQuery("all"))).Items;
        Assert.Equal(["clip.mp4", "notes.txt"], downloads.Select(task => task.FileName).Order());
        Assert.All(downloads, task => Assert.Equal(LocalMediaState.Downloaded, task.State));
        var notes = (await store.GetMessageAsync(Channel, 2097152))!.Media.Single();
        Assert.Equal(File.ReadAllBytes(Path.Combine(_root, "sample-files", "notes.txt")),
            File.ReadAllBytes(StoragePaths.ResolveMedia(runtime.Services.GetRequiredService<IAppPaths>(), runtime.Account, notes.LocalRelativePath!)!));
        // The archive only reads Telegram: a deleting request is refused before it reaches TDLib.
        Assert.Throws<InvalidOperationException>(() => runtime.Services.GetRequiredService<ITdJsonGateway>().Send(0,
            new Dictionary<string, object?> { ["@type"] = "deleteMessages", ["chat_id"] = Channel, ["message_ids"] = new[] { 1048576L }, ["revoke"] = true }));

        // While collection is paused, a new photo, a message with a custom emoji, a self-destructing
        // message, an edit and a deletion arrive: all archived, the edit with its earlier version,
        // the emoji with its sticker, but nothing is downloaded, not even on request.
        await coordinator.SetPausedAsync(true);
        EditAccount(account =>
        {
            account["custom_emoji"] = JsonNode.Parse("""[{"custom_emoji_id":"5368324170671202286","emoji":"🎉","size":512}]""");
            var messages = Messages(account, Channel);
            messages.Add(JsonNode.Parse("""{"id":4194304,"date":1735693380,"photo":{"path":"sample-files/photo.jpg"},"caption":"Sunset"}"""));
            messages.Add(JsonNode.Parse("""
                {"id":5242880,"date":1735693400,"text":"Party 🎉","entities":[{"@type":"textEntity","offset":6,"length":2,
                  "type":{"@type":"textEntityTypeCustomEmoji","custom_emoji_id":"5368324170671202286"}}]}
                """));
            messages.Add(JsonNode.Parse("""{"id":7340032,"date":1735693420,"text":"Gone soon","self_destruct_time":30}"""));
            messages[0]!["text"] = "Welcome to the channel, edited.";
            messages.RemoveAt(2);
        });
        await Until(async () => await store.GetMessageAsync(Channel, 5242880) is not null
            && (await store.GetMessageAsync(Channel, 1048576))!.Text == "Welcome to the channel, edited."
            && (await store.GetMessageAsync(Channel, 3145728))!.IsDeleted);
        Assert.Equal("Welcome to the channel.", Assert.Single(await store.GetMessageVersionsAsync(Channel, 1048576)).Text);
        // A self-destruct timer is a length of time: the message lasts 30 s from its date.
        await Until(async () => await store.GetMessageAsync(Channel, 7340032) is not null);
        Assert.Equal(DateTimeOffset.FromUnixTimeSeconds(1735693450), (await store.GetMessageAsync(Channel, 7340032))!.ExpiresAt);
        var party = (await store.GetMessageAsync(Channel, 5242880))!;
        var (sticker, emoji) = (party.Media.Single(), party.CustomEmoji!.Single());
        Assert.Equal((sticker.Id, "🎉"), (emoji.MediaId, emoji.FallbackText));
        var photo = (await store.GetMessageAsync(Channel, 4194304))!.Media.Single();
        await Assert.ThrowsAsync<InvalidOperationException>(() => coordinator.ControlDownloadAsync(runtime.Account, photo.Id, "download"));
        await Task.Delay(1500);
        Assert.Equal([LocalMediaState.Pending, LocalMediaState.Pending], [(await store.GetMediaAsync(photo.Id))!.LocalState, (await store.GetMediaAsync(sticker.Id))!.LocalState]);

        // Unfollowed, the chat's queued media stay undownloaded and its later messages out of the
        // archive once collection goes on.
        await coordinator.UnfollowChatAsync(runtime.Account, Channel);
        EditAccount(account => Messages(account, Channel).Add(JsonNode.Parse("""{"id":6291456,"date":1735693440,"text":"After unfollowing"}""")));
        await coordinator.SetPausedAsync(false);
        await Task.Delay(1500);
        Assert.Null(await store.GetMessageAsync(Channel, 6291456));
        Assert.Equal(LocalMediaState.DeferredByPolicy, (await store.GetMediaAsync(photo.Id))!.LocalState);
    }

    [Fact]
    public async Task AManualTextCollectionRunsPausesAndResumes()
    {
        await using var runtime = await SignInAsync();
        var (store, coordinator) = (runtime.Store, runtime.Runtime);
        await Until(async () => await store.GetChatAsync(Bob) is not null);
        await coordinator.FollowChatAsync(runtime.Account, Bob, HistoryScope.All, start: false);
        var job = await coordinator.StartManualTextCollectionAsync(runtime.Account, Bob, new ManualTextCollectionRequest(HistoryScope.All));

        // Running but waiting while collection itself is paused; paused by the user meanwhile, it
        // stays put when the collection pause lifts.
        await Until(async () => (await coordinator.GetManualCollectionJobsAsync(runtime.Account)).Single().State == ManualCollectionJobState.Running);
        await Task.Delay(300);
        Assert.Equal(ManualCollectionJobState.Paused, (await coordinator.PauseManualCollectionAsync(runtime.Account, job.Id))!.State);
        await coordinator.SetPausedAsync(false);
        await Task.Delay(1500);
        Assert.Empty((await store.GetMessagesAsync(Bob, null, 10)).Items);

        // Resumed, it archives the chat's text and the photo's picture, then completes.
        await coordinator.ResumeManualCollectionAsync(runtime.Account, job.Id);
        await Until(async () => (await coordinator.GetManualCollectionJobsAsync(runtime.Account)).Single().State == ManualCollectionJobState.Completed);
        var done = (await coordinator.GetManualCollectionJobsAsync(runtime.Account)).Single();
        Assert.Equal((3L, 1L, 1L), (done.ProcessedCount, done.SelectedMediaCount, done.ReadyMediaCount));
        Assert.Equal(3, (await store.GetMessagesAsync(Bob, null, 10)).Items.Count);
    }
}
