/*
 * Tests the per-account archive through IArchiveStore against real SQLite files. The constructor
 * makes a temporary data root and one ArchiveStoreFactory. Each test asks the factory for a store
 * under a new account id and initializes it. It then writes chats, messages and media and checks
 * listing, filtering, ordering, state changes and maintenance through the same interface. The
 * Chat, Message and Media builders fill the long record constructors with fixed values, so a test
 * varies only ids, titles, times and media fields.
 */
using Microsoft.Data.Sqlite;
using TgArchive.Core;
using TgArchive.Infrastructure;

namespace TgArchive.Tests;

/// <summary>The account archive through IArchiveStore on a temporary data root.</summary>
[Collection("ArchiveStore")]
public sealed class ArchiveStoreTests : IDisposable
{
    /// <summary>
    /// Base instant for every timestamp in these tests. Times are offsets from it, so ordering and
    /// expiry checks do not depend on the clock.
    /// </summary>
    private static readonly DateTimeOffset T0 = new(2024, 5, 1, 0, 0, 0, TimeSpan.Zero);
    private readonly AppPaths paths;
    private readonly ArchiveStoreFactory factory;

    public ArchiveStoreTests()
    {
        // AppPaths is built inside ServerProcess.WithDataRoot with a fresh temporary directory,
        // and Dispose deletes paths.DataRoot recursively.
        paths = ServerProcess.WithDataRoot(Directory.CreateTempSubdirectory("tgarchive-store-").FullName, () => new AppPaths());
        // One factory per test instance. NewStoreAsync asks it for a store under a new account id,
        // so tests never share archive rows.
        factory = new ArchiveStoreFactory(paths);
    }

    public void Dispose()
    {
        // Microsoft.Data.Sqlite pools connections and keeps their files open after use. Clearing
        // the pools first lets the recursive delete remove the database files.
        SqliteConnection.ClearAllPools();
        Directory.Delete(paths.DataRoot, true);
    }

    [Fact]
    public async Task ChatsListFilterFollowOrderModeAndFolders()
    {
        var s = await NewStoreAsync();
        await s.UpsertChatAsync(Chat(s, 1, "Alpha", T0.AddHours(-1)));
        await s.UpsertChatAsync(Chat(s, 2, "Beta", T0.AddHours(-2)));
        await s.UpsertChatAsync(Chat(s, 3, "Gamma", T0.AddHours(-3)));
        // Default listing is newest last message first: chat 1 at minus one hour, 2 at minus two
        // and 3 at minus three gives 1, 2, 3. The query "bet" finds the title Beta, so the match
        // ignores case.
        Assert.Equal([1L, 2, 3], await ChatIds(s.GetChatsAsync()));
        Assert.Equal([2L], await ChatIds(s.GetChatsAsync(query: "bet")));
        // An id that was never upserted gives null.
        Assert.Null(await s.GetChatAsync(99));

        await s.SetFollowedAsync(3, true);
        await s.SetFollowedAsync(1, true);
        // Followed chats list in the order they were followed, 3 then 1, not by last message time,
        // which would put 1 first.
        Assert.Equal([3L, 1], await ChatIds(s.GetChatsAsync(followed: true)));
        // Top moves chat 1 ahead of 3 and reports true. Chat 2 is not followed, so Up returns
        // false and the order becomes 1, 3.
        Assert.True(await s.MoveCollectionChatAsync(1, CollectionOrderAction.Top));
        Assert.False(await s.MoveCollectionChatAsync(2, CollectionOrderAction.Up));
        Assert.Equal([1L, 3], await ChatIds(s.GetChatsAsync(followed: true)));
        // A later chat update neither unfollows the chat nor resets its first capture.
        await s.UpsertChatAsync(Chat(s, 1, "Alpha 2", T0) with { CapturedAt = T0.AddDays(5) });
        // The upsert changed the title, yet IsFollowed stays true and CapturedAt stays T0,
        // although the new record carried T0 plus five days.
        var alpha = await s.GetChatAsync(1);
        Assert.Equal(("Alpha 2", true, T0), (alpha!.Title, alpha.IsFollowed, alpha.CapturedAt));
        await s.SetFollowedAsync(3, false);
        Assert.Equal([1L], await ChatIds(s.GetChatsAsync(followed: true)));

        await s.SetCollectionModeAsync(1, ChatCollectionMode.Paused);
        // The mode is read back through GetSyncCheckpointAsync, so it is kept with the chat's sync
        // checkpoint.
        Assert.Equal(ChatCollectionMode.Paused, (await s.GetSyncCheckpointAsync(1))!.CollectionMode);

        await s.ReplaceChatFoldersAsync([new ChatFolderSummary(7, s.AccountId, "Work", null, 1, 0, false, 0, T0)]);
        // Membership values are per-folder positions: chat 2 sits at 10 in folder 7, and chat 3
        // sits at 20 in folder 7 and at 0 in folder 8, which is not among the saved folders.
        await s.ReplaceChatFolderMembershipsAsync(2, new Dictionary<int, long> { [7] = 10 });
        await s.ReplaceChatFolderMembershipsAsync(3, new Dictionary<int, long> { [7] = 20, [8] = 0 });
        // Folder 7 lists chat 3 (position 20) before chat 2 (position 10), so the higher value
        // comes first.
        Assert.Equal([3L, 2], await ChatIds(s.GetChatsAsync(folderId: 7)));
        var folder = Assert.Single(await s.GetChatFoldersAsync());
        // A folder saved without an icon reports the icon name Custom. ChatCount is 2 for chats 2
        // and 3, and only folder 7 is returned even though chat 3 named folder 8.
        Assert.Equal(("Work", "Custom", 2), (folder.Title, folder.IconName, folder.ChatCount));
        // Setting position 0 takes chat 3 out of folder 7, leaving only chat 2.
        await s.SetChatFolderMembershipAsync(3, 7, 0);
        Assert.Equal([2L], await ChatIds(s.GetChatsAsync(folderId: 7)));
    }

    [Fact]
    public async Task DeletedMessagesStayMarkedAndExpiredOnesAreScrubbed()
    {
        var s = await NewStoreAsync();
        await s.UpsertChatAsync(Chat(s, 1, "Alpha", T0));
        await s.UpsertMessageAsync(Message(s, 1, 1, T0, "keep"), false);
        await s.MarkMessagesDeletedAsync(1, [1], T0.AddHours(1));
        // Upserting the same message again after it was marked deleted must not clear the flag,
        // and the text stays.
        await s.UpsertMessageAsync(Message(s, 1, 1, T0, "keep"), false);
        var deleted = await s.GetMessageAsync(1, 1);
        Assert.Equal((true, "keep"), (deleted!.IsDeleted, deleted.Text));

        var file = Path.Combine(paths.EphemeralMediaRoot(s.AccountId), "e1.jpg");
        await File.WriteAllBytesAsync(file, [1, 2, 3, 4]);
        // The media points at the file written just above in the account's ephemeral media root,
        // so its removal by the scrub can be checked.
        var photo = Media(s, 1, 2, "e1", 11, "photo", "image/jpeg", 4) with { IsEphemeral = true, LocalRelativePath = "e1.jpg", LocalState = LocalMediaState.Downloaded };
        var secret = Message(s, 1, 2, T0, "secret", "messagePhoto", [photo]) with { IsEphemeral = true, ExpiresAt = T0.AddMinutes(1) };
        await s.UpsertMessageAsync(secret, false);
        // The message expires at T0 plus one minute. At T0 nothing is due; at T0 plus two minutes
        // it is returned together with its media.
        Assert.Empty(await s.GetExpiredMessagesAsync(T0, 10));
        var expired = Assert.Single(await s.GetExpiredMessagesAsync(T0.AddMinutes(2), 10));
        Assert.Equal("e1", Assert.Single(expired.Media).Id);

        await s.ScrubExpiredMessageAsync(1, 2, T0.AddMinutes(2));
        // Upserting the original message again after the scrub must not bring back its text, raw
        // JSON or media path.
        await s.UpsertMessageAsync(secret, false);
        var scrubbed = await s.GetMessageAsync(1, 2);
        Assert.Equal((true, (string?)null, ""), (scrubbed!.IsExpired, scrubbed.Text, scrubbed.RawJson));
        var media = Assert.Single(scrubbed.Media);
        Assert.Equal((LocalMediaState.Expired, (string?)null), (media.LocalState, media.LocalRelativePath));
        Assert.False(File.Exists(file));
        // A scrubbed message is no longer reported as expired, even a day later.
        Assert.Empty(await s.GetExpiredMessagesAsync(T0.AddDays(1), 10));
    }

    [Fact]
    public async Task MediaStateProgressAndDownloadTaskPages()
    {
        var s = await NewStoreAsync();
        await s.UpsertChatAsync(Chat(s, 1, "Alpha", T0));
        // Message 10 carries a 1000-byte video and a 50-byte auxiliary thumbnail. Messages 11 and
        // 12 each carry a 200-byte photo, and every file starts Pending.
        await s.UpsertMessageAsync(Message(s, 1, 10, T0, "clip", "messageVideo",
            [Media(s, 1, 10, "v10", 100, "video", "video/mp4", 1000), Media(s, 1, 10, "t10", 101, "thumbnail", "image/jpeg", 50, auxiliary: true)]), false);
        foreach (var id in new[] { 11, 12 })
            await s.UpsertMessageAsync(Message(s, 1, id, T0, "photo", "messagePhoto", [Media(s, 1, id, $"p{id}", id, "photo", "image/jpeg", 200)]), false);

        // Recording 400 of 1000 bytes moves v10 from Pending to Downloading, as checked below.
        await s.UpdateMediaProgressAsync("v10", 400, 1000);
        await s.UpdateMediaStateAsync("p11", LocalMediaState.Downloaded, 200, localRelativePath: "p11.jpg", sha256: "ab");
        // A later description of the same file keeps its download state.
        await s.UpsertMediaAsync(Media(s, 1, 11, "p11", 11, "photo", "image/jpeg", 0));
        var p11 = await s.GetMediaAsync("p11");
        // The later upsert gave size 0, yet the stored size stays 200, along with the Downloaded
        // state and the path.
        Assert.Equal((LocalMediaState.Downloaded, "p11.jpg", 200L), (p11!.LocalState, p11.LocalRelativePath, p11.SizeBytes));
        var v10 = await s.GetMediaAsync("v10");
        Assert.Equal((LocalMediaState.Downloading, 400L), (v10!.LocalState, v10.DownloadedBytes));

        var page = await s.GetDownloadTasksAsync(new DownloadTaskQuery(Limit: 1));
        Assert.Equal(["v10"], page.Items.Select(x => x.MediaId));
        // The default query lists only non-auxiliary files not yet downloaded, v10 and p12, so
        // TotalCount and Attention are 2. The summary still counts p11 as Downloaded, v10 as
        // Downloading and p12 as Pending.
        Assert.Equal((2L, 2L, 1L, 1L, 1L), (page.TotalCount, page.Summary.Attention, page.Summary.Pending, page.Summary.Downloading, page.Summary.Downloaded));
        // The NextCursor from the one-item page resumes after v10. p12 is the last match, so its
        // page has no cursor.
        var next = await s.GetDownloadTasksAsync(new DownloadTaskQuery(Limit: 1, Cursor: page.NextCursor));
        Assert.Equal(["p12"], next.Items.Select(x => x.MediaId));
        Assert.Null(next.NextCursor);
        Assert.Equal(["p11"], (await s.GetDownloadTasksAsync(new DownloadTaskQuery(Status: "downloaded"))).Items.Select(x => x.MediaId));
        Assert.Equal(["v10"], (await s.GetDownloadTasksAsync(new DownloadTaskQuery(Kind: "video"))).Items.Select(x => x.MediaId));
        // Including auxiliary files appends the thumbnail t10 after the two main files.
        Assert.Equal(["v10", "p12", "t10"], (await s.GetDownloadTasksAsync(new DownloadTaskQuery(IncludeAuxiliary: true))).Items.Select(x => x.MediaId));

        var related = await s.GetRelatedDownloadsAsync("t10");
        // Related downloads are the files of the same message, with the video first. Its percent
        // is 400 / 1000 = 40, and it has one related file, the thumbnail.
        Assert.Equal(["v10", "t10"], related.Select(x => x.MediaId));
        Assert.Equal((40, 1, "video"), (related[0].ProgressPercent, related[0].RelatedFileCount, related[0].MediaKind));
        // Pending media are p12 and t10: v10 is Downloading, p11 is Downloaded, and auxiliary
        // files are included here.
        Assert.Equal(["p12", "t10"], (await s.GetPendingMediaAsync(10)).Select(x => x.Id));
        // A backlog of 3 counts v10, p12 and t10, every file not yet downloaded, including the
        // downloading video and the thumbnail.
        Assert.Equal(3, await s.GetAutomaticMediaBacklogCountAsync());
    }

    [Fact]
    public async Task SyncCheckpointWidensAndSyncTasksCount()
    {
        var s = await NewStoreAsync();
        await s.UpsertChatAsync(Chat(s, 1, "Alpha", T0));
        await s.UpsertMessageAsync(Message(s, 1, 1, T0, "a", "messagePhoto", [Media(s, 1, 1, "a", 1, "photo", "image/jpeg", 10) with { LocalState = LocalMediaState.Downloaded }]), false);
        await s.UpsertMessageAsync(Message(s, 1, 2, T0.AddMinutes(1), "b", "messagePhoto", [Media(s, 1, 2, "b", 2, "photo", "image/jpeg", 10)]), false);
        // The arguments map to chat, oldest id, newest id and history complete. An expected
        // message count of 10 is given only in this first call.
        await s.SaveSyncCheckpointAsync(1, 500, 900, false, 10);
        await s.SaveSyncCheckpointAsync(1, 700, 1200, false);
        var checkpoint = await s.GetSyncCheckpointAsync(1);
        // The second save widened the range rather than replacing it: oldest is min(500, 700) =
        // 500, newest is max(900, 1200) = 1200, and the omitted expected count keeps 10.
        Assert.Equal(((long?)500, (long?)1200, (long?)10, HistorySyncState.Syncing), (checkpoint!.OldestMessageId, checkpoint.NewestMessageId, checkpoint.ExpectedMessageCount, checkpoint.State));
        // There is no checkpoint for a chat that was never stored.
        Assert.Null(await s.GetSyncCheckpointAsync(2));

        await s.UpdateSyncStateAsync(1, HistorySyncState.Failed, "boom");
        var task = Assert.Single(await s.GetSyncTasksAsync());
        // Two stored messages against an expected count of 10 give 2 / 10 = 20 percent. The Failed
        // state and its error come from UpdateSyncStateAsync.
        Assert.Equal((HistorySyncState.Failed, "boom", 2L, (double?)20), (task.State, task.Error, task.CollectedMessageCount, task.ProgressPercent));
        // Media counts and date bounds come from the stored messages: photo a is Downloaded and b
        // is Pending, sent at T0 and T0 plus one minute.
        Assert.Equal((2L, 1L, 1L, (DateTimeOffset?)T0, (DateTimeOffset?)T0.AddMinutes(1)), (task.MediaCount, task.DownloadedMediaCount, task.PendingMediaCount, task.EarliestMessageAt, task.LatestMessageAt));

        // Null ids leave the range as it was. Marking history complete turns the state to
        // Completed and clears the earlier error.
        await s.SaveSyncCheckpointAsync(1, null, null, true);
        checkpoint = await s.GetSyncCheckpointAsync(1);
        Assert.Equal((HistorySyncState.Completed, (string?)null, true), (checkpoint!.State, checkpoint.Error, checkpoint.HistoryComplete));
        await s.ResetHistorySyncAsync(1);
        checkpoint = await s.GetSyncCheckpointAsync(1);
        // Reset returns the chat to Waiting and forgets both the range and the completion flag.
        Assert.Equal((HistorySyncState.Waiting, (long?)null, false), (checkpoint!.State, checkpoint.OldestMessageId, checkpoint.HistoryComplete));
    }

    [Fact]
    public async Task CompactionPreviewShowsFreePagesThatCompactionReclaims()
    {
        var s = await NewStoreAsync();
        await s.UpsertChatAsync(Chat(s, 1, "Alpha", T0));
        // 200 messages of 4000 characters each put roughly 800 KB of text into the file, so
        // deleting them frees many pages.
        for (var i = 1; i <= 200; i++) await s.UpsertMessageAsync(Message(s, 1, i, T0.AddMinutes(i), new string('x', 4000)), false);
        await s.ExecuteManualDeleteAsync(new ManualDeleteRequest(s.AccountId, 1, null, null, [], true, "delete"));
        var preview = await s.GetDatabaseCompactionPreviewAsync();
        // SQLite keeps pages freed by deleted rows inside the file, so after the delete more than
        // half of it is free and the preview reports bytes to reclaim.
        Assert.True(preview.FreePageRatio > 0.5 && preview.ReclaimableBytes > 0);
        // Compaction returns a positive amount, and afterwards the preview finds no free pages.
        Assert.True(await s.CompactDatabaseAsync() > 0);
        Assert.Equal(0, (await s.GetDatabaseCompactionPreviewAsync()).FreePageRatio);
    }

    private async Task<IArchiveStore> NewStoreAsync()
    {
        // A new account id per call gives each test its own archive, and InitializeAsync runs
        // before the store is handed out.
        var store = factory.For(Guid.NewGuid());
        await store.InitializeAsync();
        return store;
    }

    /// <summary>
    /// Takes the list task itself, so call sites can pass a store call straight in and compare only
    /// ids.
    /// </summary>
    private static async Task<IEnumerable<long>> ChatIds(Task<IReadOnlyList<ChatSummary>> chats) => (await chats).Select(c => c.Id);

    private static ChatSummary Chat(IArchiveStore s, long id, string title, DateTimeOffset lastMessageAt) =>
        new(id, s.AccountId, title, ChatKind.Private, ChatArchiveStatus.Available, null, null, lastMessageAt, 0, false, false, T0, T0);

    private static MessageRecord Message(IArchiveStore s, long chat, long id, DateTimeOffset sentAt, string? text, string contentType = "messageText", IReadOnlyList<MediaRecord>? media = null) =>
        new(id, chat, s.AccountId, $"u{id}", $"User {id}", contentType, text, "{}", sentAt, sentAt, sentAt,
            false, false, false, false, null, false, null, media ?? []);

    private static MediaRecord Media(IArchiveStore s, long chat, long message, string id, int file, string type, string mime, long size, bool auxiliary = false) =>
        new(id, s.AccountId, chat, message, file, type, id + ".bin", mime, size, null, null, LocalMediaState.Pending, T0, null, null, false, null, IsAuxiliary: auxiliary);
}
