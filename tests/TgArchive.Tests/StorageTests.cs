/*
 * Exercises storage management and local favourites through the real classes, and the same
 * features through a real server's HTTP routes. Harness opens the host store, archive store,
 * storage pool, StorageService and LocalFavoriteService on one data root. It seeds a demo account
 * and saves a policy with no free-space reserve. AddMediaAsync attaches 1 MiB media rows, with
 * files when downloaded, to demo messages. A Sink captures every broadcast change event. The route
 * tests start a ServerProcess first and open a Harness on its data root; the server owns that root
 * and deletes it. The collection runs without parallelism because AppPaths reads the data root
 * from the environment.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using TgArchive.Core;
using TgArchive.Infrastructure;
using static TgArchive.Tests.ServerProcess;

namespace TgArchive.Tests;

/// <summary>AppPaths reads the data root from the environment, so these tests run alone.</summary>
[CollectionDefinition("Storage", DisableParallelization = true)]
public sealed class StorageCollection;

/// <summary>
/// Storage management and local favourites through the real classes on a demo account, and the
/// routes on the real server. Media files are 1 MiB, so database growth never decides a limit.
/// </summary>
[Collection("Storage")]
public sealed class StorageTests
{
    /// <summary>
    /// 1 &lt;&lt; 20 = 1,048,576 bytes per media file.
    /// </summary>
    private const int FileBytes = 1 << 20;
    /// <summary>
    /// Chat ids from the demo data; media is attached to demo messages in these chats.
    /// </summary>
    private const long Archive = -10010001, Movies = -10010002, Left = -10010003;

    [Fact]
    public async Task UsageCountsTheDemoMediaAndCleanupTakesTheOldestOutsideExceptedChats()
    {
        await using var h = await Harness.StartAsync();
        // Added first, so this file is older than the movie.
        var kept = await h.AddMediaAsync(Left, 3001, "left");
        var movie = await h.AddMediaAsync(Movies, 2001, "movie");
        // Makes the Left chat a storage exception.
        await h.Host.UpsertStorageExceptionAsync(new StorageExceptionRule(h.Account.Id, Left, "产品讨论组", DateTimeOffset.UtcNow));

        var usage = await h.Storage.GetFreshUsageAsync();
        var archived = usage.Categories.Single(x => x.LabelKey == "server.archivedChatMedia");
        // Both files count as archived chat media: 2 × 1,048,576 = 2,097,152 bytes in 2 items.
        Assert.Equal((2L * FileBytes, 2L), (archived.Bytes, archived.ItemCount));
        var account = Assert.Single(usage.Accounts);
        // The account's total is more than its media because its databases count too.
        Assert.True(account.Bytes > 2L * FileBytes);
        // One excepted chat, whose 1 MiB file is protected.
        Assert.Equal((1L, (long)FileBytes), (usage.ExceptionChatCount, account.ProtectedBytes));
        Assert.NotNull(usage.MeasuredAt);

        // 100 KB over the limit: the excepted chat's older file stays, the movie goes.
        await h.Host.SaveStoragePolicyAsync(h.Policy with { LimitBytes = usage.TotalBytes - 100_000, CleanupTargetRatio = 1 });
        var preview = await h.Storage.PreviewCleanupAsync();
        // The older file is skipped because its chat is excepted, so the movie is the only
        // candidate; removing 1 MiB clears the 100,000-byte excess.
        Assert.Equal(["movie"], preview.Candidates.Select(x => x.MediaId));
        Assert.False(preview.WouldPause);
        var result = await h.Storage.RunCleanupAsync();
        Assert.Equal((FileBytes, 1, false), (result.ReclaimedBytes, result.DeletedFiles, result.IsPaused));
        Assert.False(File.Exists(movie));
        Assert.True(File.Exists(kept));
        // The media row stays and records why its file is gone.
        Assert.Equal(LocalMediaState.EvictedByQuota, (await h.Store.GetMediaAsync("movie"))!.LocalState);
    }

    [Fact]
    public async Task ManualDeleteIsPreviewedAndRunsOnlyOnceConfirmed()
    {
        await using var h = await Harness.StartAsync();
        var file = await h.AddMediaAsync(Movies, 2001, "movie");
        // The request targets the whole Movies chat, with no confirmation and with messages kept.
        var request = new ManualDeleteRequest(h.Account.Id, Movies, null, null, [], false, null);

        var preview = await h.Storage.PreviewManualDeleteAsync(request);
        Assert.Equal((1L, (long)FileBytes), (preview.MediaCount, preview.Bytes));
        // Without the confirmation text, execution throws and the file is untouched.
        await Assert.ThrowsAsync<ArgumentException>(() => h.Storage.ExecuteManualDeleteAsync(request));
        Assert.True(File.Exists(file));

        var result = await h.Storage.ExecuteManualDeleteAsync(request with { Confirmation = "删除" });
        Assert.Equal((FileBytes, 1), (result.ReclaimedBytes, result.DeletedFiles));
        Assert.False(File.Exists(file));
        Assert.Equal(LocalMediaState.DeletedByUser, (await h.Store.GetMediaAsync("movie"))!.LocalState);
        // Only the media is removed; the message row survives because DeleteMessages is false.
        Assert.NotNull(await h.Store.GetMessageAsync(Movies, 2001));
    }

    [Fact]
    public async Task EvaluationPausesPastTheLimitLiftsOnceUnderAndLeavesLicencePauses()
    {
        await using var h = await Harness.StartAsync();
        var file = await h.AddMediaAsync(Movies, 2001, "movie");

        // A 1 MiB limit is below the account's usage (file plus databases), so evaluation pauses
        // collection. PauseOnly leaves the file in place.
        await h.Host.SaveStoragePolicyAsync(h.Policy with { LimitBytes = FileBytes, LimitAction = StorageLimitAction.PauseOnly });
        await h.Storage.EvaluateAsync();
        var (paused, reason) = await h.Host.GetCollectionPauseAsync();
        Assert.True(paused);
        Assert.StartsWith("storage:", reason);
        Assert.True(File.Exists(file));
        Assert.Contains(h.Broadcasts, x => x is { Event: "CollectionPauseChanged", Status: "paused" });

        // Back to the harness policy: evaluation lifts the storage pause and broadcasts "resumed".
        await h.Host.SaveStoragePolicyAsync(h.Policy);
        await h.Storage.EvaluateAsync();
        Assert.False((await h.Host.GetCollectionPauseAsync()).Paused);
        Assert.Contains(h.Broadcasts, x => x is { Event: "CollectionPauseChanged", Status: "resumed" });

        // A pause whose reason starts with "license:" is left untouched by evaluation.
        await h.Host.SetCollectionPauseAsync(true, "license:请登录");
        await h.Storage.EvaluateAsync();
        Assert.Equal((true, "license:请登录"), await h.Host.GetCollectionPauseAsync());
    }

    [Fact]
    public async Task FavouriteOfMissingMediaIsRefusedOrWaitsForItsDownload()
    {
        await using var h = await Harness.StartAsync();
        // A pending row with no file on disk.
        await h.AddMediaAsync(Archive, 1002, "doc", downloaded: false);

        var refused = await Assert.ThrowsAsync<ArgumentException>(() => h.Favorites.AddAsync(h.Account.Id, "doc"));
        Assert.Equal("该媒体尚未下载到本地，暂时无法加入收藏。", refused.Message);
        // With downloadIfNeeded, the favourite is created in a waiting state and the media is
        // queued with Immediate origin; it has no content yet.
        var waiting = await h.Favorites.AddAsync(h.Account.Id, "doc", downloadIfNeeded: true);
        Assert.Equal(LocalFavoriteState.WaitingForDownload, waiting.State);
        Assert.Equal(MediaDownloadOrigin.Immediate, (await h.Store.GetMediaAsync("doc"))!.DownloadOrigin);
        Assert.Null(await h.Favorites.GetContentAsync(waiting.Id));

        var file = await h.AddMediaAsync(Archive, 1002, "doc");
        // Simulates the download finishing: the file is written and the row is marked Downloaded
        // with its path relative to the permanent media root.
        await h.Store.UpdateMediaStateAsync("doc", LocalMediaState.Downloaded, FileBytes, FileBytes, Path.GetRelativePath(h.Paths.PermanentMediaRoot(h.Account.Id), file));
        // The favourite now appears among completed ones, so it advanced once its media arrived.
        var page = await h.Favorites.GetPageAsync(new LocalFavoriteQuery(CompletedOnly: true));
        Assert.Equal(waiting.Id, Assert.Single(page.Items).Id);
        var content = await h.Favorites.GetContentAsync(waiting.Id);
        Assert.Equal(await File.ReadAllBytesAsync(file), await File.ReadAllBytesAsync(content!.Path));
        // The content is a byte-identical copy under the local favourites root, not the original
        // file.
        Assert.StartsWith(h.Paths.LocalFavoritesRoot, content.Path);
    }

    [Fact]
    public async Task FavouriteRoutesServeTheCopyAfterTheMediaIsDeletedAndRefuseMissingMedia()
    {
        await using var server = new ServerProcess();
        // The harness opens the server's own data root and does not delete it.
        await using var h = await Harness.StartAsync(server.DataRoot);
        var file = await h.AddMediaAsync(Movies, 2001, "movie");
        await h.AddMediaAsync(Archive, 1002, "doc", downloaded: false);
        var bytes = await File.ReadAllBytesAsync(file);
        var http = server.Client;

        var added = await http.PostAsJsonAsync("api/favorites", new { AccountId = h.Account.Id, MediaId = "movie" });
        Assert.Equal(HttpStatusCode.OK, added.StatusCode);
        var id = (await added.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("id").GetGuid();
        // Deletes the movie's chat media and messages, with the confirmation text.
        var deleted = await http.PostAsJsonAsync("api/storage/manual-delete",
            new { AccountId = h.Account.Id, ChatId = Movies, MediaIds = Array.Empty<string>(), DeleteMessages = true, Confirmation = "删除" });
        Assert.Equal(HttpStatusCode.OK, deleted.StatusCode);
        Assert.False(File.Exists(file));
        // The favourite's copy is still served after the original file is gone.
        Assert.Equal(bytes, await http.GetByteArrayAsync($"api/favorites/{id}/content"));
        var usage = await http.GetFromJsonAsync<JsonElement>("api/storage");
        Assert.Equal(h.Account.Id, Assert.Single(usage.GetProperty("accounts").EnumerateArray()).GetProperty("accountId").GetGuid());

        var refused = await http.PostAsJsonAsync("api/favorites", new { AccountId = h.Account.Id, MediaId = "doc" });
        Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
        Assert.Equal("该媒体尚未下载到本地，暂时无法加入收藏。", (await refused.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("error").GetString());

        // Once the favourite is removed, its content answers 404.
        Assert.Equal(HttpStatusCode.NoContent, (await http.DeleteAsync($"api/favorites/{id}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync($"api/favorites/{id}/content")).StatusCode);
    }

    [Fact]
    public async Task APolicyLimitPausesOrEvictsAtOnceSparingTheExceptedChatTheChatListMarks()
    {
        await using var server = new ServerProcess();
        await using var h = await Harness.StartAsync(server.DataRoot);
        var kept = await h.AddMediaAsync(Left, 3001, "left");
        var movie = await h.AddMediaAsync(Movies, 2001, "movie");
        // An exception added through the route; the chat list must mark only Left.
        await Send(server, HttpMethod.Put, "api/storage/exceptions", new { AccountId = h.Account.Id, ChatId = Left });
        var (_, chats) = await Send(server, HttpMethod.Get, $"api/accounts/{h.Account.Id}/chats");
        Assert.Equal([Left.ToString()], chats.EnumerateArray().Where(x => x.GetProperty("isStorageException").GetBoolean()).Select(x => x.GetProperty("id").GetString()));

        // Current usage, read from the cleanup preview route.
        var used = (await Send(server, HttpMethod.Get, "api/storage/cleanup")).Body.GetProperty("currentBytes").GetInt64();
        var policy = h.Policy with { LimitBytes = used - 100_000, LimitAction = StorageLimitAction.PauseOnly, CleanupTargetRatio = 1 };
        // The policy is saved and reads back equal under web JSON naming.
        Assert.Equal(HttpStatusCode.NoContent, (await Send(server, HttpMethod.Put, "api/storage/policy", policy)).Status);
        Assert.Equal(policy, (await Send(server, HttpMethod.Get, "api/storage/policy")).Body.Deserialize<StoragePolicy>(JsonSerializerOptions.Web));
        // Saving the policy evaluates it at once, so collection is already paused with a
        // "storage:" reason.
        Assert.StartsWith("storage:", (await Send(server, HttpMethod.Get, "api/storage")).Body.GetProperty("pauseReason").GetString());
        Assert.True(File.Exists(movie));

        // Switching the action to eviction deletes the movie straight away and spares the excepted
        // chat's file.
        await Send(server, HttpMethod.Put, "api/storage/policy", policy with { LimitAction = StorageLimitAction.EvictOldestMedia });
        Assert.False(File.Exists(movie));
        Assert.True(File.Exists(kept));
    }

    [Fact]
    public async Task ASecondFolderIsAddedAndMovedWithItsFileButNotRemovedWhileItHoldsOne()
    {
        await using var server = new ServerProcess();
        await using var h = await Harness.StartAsync(server.DataRoot);
        // A parent folder for the extra locations, deleted in the finally block.
        var folders = Directory.CreateTempSubdirectory("tgarchive-folders-").FullName;
        try
        {
            var (second, moved, full) = (Path.Combine(folders, "second"), Path.Combine(folders, "moved"), Path.Combine(folders, "full"));
            var (_, primary) = await Send(server, HttpMethod.Get, "api/storage/locations");
            // Keeps the primary location and adds one with an empty Id; the server assigns the id
            // returned in the second entry.
            var (status, locations) = await Send(server, HttpMethod.Put, "api/storage/locations", new object[] { primary[0], new { Id = "", Path = second } });
            Assert.Equal(HttpStatusCode.OK, status);
            var id = locations[1].GetProperty("id").GetString();
            // The second location mirrors the accounts/<id>/media layout.
            var file = Path.Combine(second, "accounts", h.Account.Id.ToString("N"), "media", "movie.bin");
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            File.Move(await h.AddMediaAsync(Movies, 2001, "movie"), file);
            // The stored path points into the second location through its volume id.
            await h.Store.UpdateMediaStateAsync("movie", LocalMediaState.Downloaded, FileBytes, FileBytes, $"@volume/{id}/movie.bin");
            var bytes = await File.ReadAllBytesAsync(file);

            // A location that still holds a file cannot be removed.
            var (refused, error) = await Send(server, HttpMethod.Put, "api/storage/locations", new[] { primary[0] });
            Assert.Equal((HttpStatusCode.Conflict, "该目录仍有本地数据、正在写入或暂时离线。请先停止写入并保留目录配置；不会自动删除其中的文件。"), (refused, error.GetProperty("error").GetString()));
            Directory.CreateDirectory(full);
            await File.WriteAllTextAsync(Path.Combine(full, "kept.txt"), "kept");
            (refused, error) = await Send(server, HttpMethod.Post, $"api/storage/locations/{id}/move", new { ExpectedSource = second, TargetPath = full, RemoveSource = true });
            Assert.Equal((HttpStatusCode.Conflict, "目标必须是空的专用文件夹，不会覆盖已有文件。"), (refused, error.GetProperty("error").GetString()));

            // A licence pause held before the move is there after it.
            await h.Host.SetCollectionPauseAsync(true, "license:请登录");
            // The move copies the location, removes the source and reports the new path and file
            // count. The media is still served afterwards.
            var (_, result) = await Send(server, HttpMethod.Post, $"api/storage/locations/{id}/move", new { ExpectedSource = second, TargetPath = moved, RemoveSource = true });
            Assert.Equal((moved, 2), (result.GetProperty("targetPath").GetString(), result.GetProperty("fileCount").GetInt32()));
            Assert.False(Directory.Exists(second));
            Assert.Equal(bytes, await server.Client.GetByteArrayAsync($"api/accounts/{h.Account.Id}/media/movie/content"));
            // Verifying progress is recorded among the host's change events.
            Assert.Contains(await h.Host.GetChangesAsync(0, 100), x => x is { Event: "StorageMigrationProgress", Status: "verifying" });
            Assert.StartsWith("license:", (await h.Host.GetCollectionPauseAsync()).Reason);
        }
        finally { Directory.Delete(folders, true); }
    }

    /// <summary>The host and archive stores, pool and both services on one data root with a demo account.</summary>
    private sealed class Harness : IAsyncDisposable
    {
        /// <summary>
        /// True only when the harness created the root itself.
        /// </summary>
        private readonly bool ownsRoot;
        public required AppPaths Paths { get; init; }
        public required HostStore Host { get; init; }
        public required AccountSummary Account { get; init; }
        public required IArchiveStore Store { get; init; }
        public required StorageService Storage { get; init; }
        public required LocalFavoriteService Favorites { get; init; }
        public required List<ChangeEvent> Broadcasts { get; init; }
        /// <summary>No disk reserve, so the free space of the test machine never pauses collection.</summary>
        public StoragePolicy Policy { get; } = StoragePolicy.Default with { MinimumFreeBytes = 0 };

        private Harness(bool ownsRoot) => this.ownsRoot = ownsRoot;

        public static async Task<Harness> StartAsync(string? root = null)
        {
            // Creates a fresh temporary root when none is given.
            var paths = WithDataRoot(root ?? Directory.CreateTempSubdirectory("tgarchive-storage-").FullName, () => new AppPaths());
            var host = new HostStore(paths);
            await host.InitializeAsync();
            var archives = new ArchiveStoreFactory(paths);
            var pool = new StoragePool(paths, host);
            var account = await host.CreateAccountAsync("演示账号");
            var store = archives.For(account.Id);
            await store.InitializeAsync();
            // Seeds the chats and messages that AddMediaAsync attaches media to.
            await store.SeedDemoDataAsync();
            var broadcasts = new List<ChangeEvent>();
            var services = new ServiceCollection().BuildServiceProvider();
            var harness = new Harness(root is null)
            {
                Paths = paths, Host = host, Account = account, Store = store, Broadcasts = broadcasts,
                Storage = new StorageService(paths, host, archives, pool, new ChangeNotifier(host, new Sink(broadcasts)), services),
                Favorites = new LocalFavoriteService(paths, host, archives, pool, services),
            };
            // Saved so that the zero free-space reserve applies from the start.
            await host.SaveStoragePolicyAsync(harness.Policy);
            return harness;
        }

        /// <summary>A media row on a demo message, with a 1 MiB file of its own content when downloaded.</summary>
        public async Task<string> AddMediaAsync(long chatId, long messageId, string id, bool downloaded = true)
        {
            // For example, Movies and "movie" give "-10010002/movie.bin" under the account's
            // permanent media root.
            var relative = $"{chatId}/{id}.bin";
            var file = Path.Combine(Paths.PermanentMediaRoot(Account.Id), relative);
            if (downloaded)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(file)!);
                // Random content makes each file distinct, so byte comparisons prove which file
                // was served.
                await File.WriteAllBytesAsync(file, System.Security.Cryptography.RandomNumberGenerator.GetBytes(FileBytes));
            }
            var now = DateTimeOffset.UtcNow;
            // A downloaded row gets the relative path, the Downloaded state and a full byte count.
            // Otherwise it is Pending, with no path and zero bytes.
            await Store.UpsertMediaAsync(new MediaRecord(id, Account.Id, chatId, messageId, 0, "document", id + ".bin", "application/octet-stream",
                FileBytes, null, downloaded ? relative : null, downloaded ? LocalMediaState.Downloaded : LocalMediaState.Pending, now,
                downloaded ? now : null, null, false, null, DownloadedBytes: downloaded ? FileBytes : 0));
            return file;
        }

        public ValueTask DisposeAsync()
        {
            // Releases pooled SQLite connections before the root is deleted.
            SqliteConnection.ClearAllPools();
            // Deletes only a root the harness created; a server's root is deleted by
            // ServerProcess.
            if (ownsRoot) try { Directory.Delete(Paths.DataRoot, true); } catch (IOException) { }
            return ValueTask.CompletedTask;
        }
    }

    /// <summary>
    /// Records each broadcast in the list instead of sending it.
    /// </summary>
    private sealed class Sink(List<ChangeEvent> events) : IRealtimeSink
    {
        public Task BroadcastAsync(ChangeEvent change, CancellationToken cancellationToken = default)
        {
            events.Add(change);
            return Task.CompletedTask;
        }
    }
}
