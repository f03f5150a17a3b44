using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging.Abstractions;
using TgArchive.Core;
using TgArchive.Infrastructure;

namespace TgArchive.Tests;

/// <summary>Hot downloads and interaction refresh through the real classes on a demo account.</summary>
public sealed class InteractionRefreshTests : IDisposable
{
    private static readonly Lock EnvironmentGate = new();
    private readonly AppPaths paths;

    public InteractionRefreshTests()
    {
        lock (EnvironmentGate)
        {
            var previous = Environment.GetEnvironmentVariable("TG_ARCHIVE_DATA_DIR");
            Environment.SetEnvironmentVariable("TG_ARCHIVE_DATA_DIR", Directory.CreateTempSubdirectory("tgarchive-hot-").FullName);
            try { paths = new AppPaths(); }
            finally { Environment.SetEnvironmentVariable("TG_ARCHIVE_DATA_DIR", previous); }
        }
    }

    public void Dispose()
    {
        SqliteConnection.ClearAllPools();
        try { Directory.Delete(paths.DataRoot, true); } catch (IOException) { }
    }

    [Fact]
    public async Task PolicyPreviewsRanksQueuesAndRecordsARun()
    {
        var host = new HostStore(paths);
        await host.InitializeAsync();
        var account = await host.CreateAccountAsync("演示");
        var archives = new ArchiveStoreFactory(paths);
        var store = archives.For(account.Id);
        await store.InitializeAsync();
        await store.SeedDemoDataAsync();
        var now = DateTimeOffset.UtcNow;
        // Four videos in the demo film chat: views 500/50/900 and one without figures.
        foreach (var (id, views, replies) in new[] { (5001L, 500L, 0L), (5002L, 50L, 0L), (5003L, 900L, 1L), (5004L, -1L, 0L) })
        {
            await store.UpsertMessageAsync(new MessageRecord(id, -10010002, account.Id, "88", "影迷助手", "messageVideo", null, "{}", now.AddMinutes(-id),
                now, now, false, false, false, false, null, false, null,
                [new MediaRecord($"v{id}", account.Id, -10010002, id, (int)id, "video", $"{id}.mp4", "video/mp4", id, null, null, LocalMediaState.Failed, now, null, null, false, null)]), false);
            if (views >= 0) await store.UpdateMessageInteractionAsync(-10010002, id, new MessageInteractionStats(views, 0, replies, 0, [], now));
        }
        var service = new InteractionRefreshService(host, archives, null!, TimeProvider.System, NullLogger<InteractionRefreshService>.Instance);

        var policy = await service.SavePolicyAsync(new HotDownloadPolicy(Enabled: true, AccountId: account.Id, MinViewCount: 100, TopN: 1));
        Assert.Equal(policy, await service.GetPolicyAsync());
        var preview = await service.PreviewAsync(policy);
        Assert.Equal((2L, 1L, 5003L), (preview.CandidateCount, preview.SelectedCount, preview.SelectedBytes));
        Assert.Equal(["v5003"], preview.Items.Select(c => c.MediaId));

        var run = await service.QueueCurrentAsync(policy with { TopN = 5 });
        Assert.Equal((HotDownloadRunMode.CurrentData, 2L, 2L, MediaDownloadOrigin.HotRule), (run.Mode, run.SelectedCount, run.NewlyQueuedCount, run.Origin));
        Assert.Equal([run.Id], (await service.GetHotDownloadRunsAsync(10)).Select(r => r.Id));
        var items = await service.GetHotDownloadRunItemsAsync(run.Id);
        Assert.Equal(["v5003", "v5001"], items.Select(i => i.MediaId));
        Assert.All(items, i => Assert.Equal((LocalMediaState.Failed, LocalMediaState.Pending, true), (i.StateAtSelection, i.CurrentState, i.NewlyQueued)));
        Assert.Equal(MediaDownloadOrigin.HotRule, (await store.GetMediaAsync("v5001"))!.DownloadOrigin);

        var invalid = await Assert.ThrowsAnyAsync<ArgumentException>(() => service.SavePolicyAsync(policy with { IncludeVideos = false }));
        Assert.Equal("精选下载至少要选择视频或图片中的一种。", invalid.Message.Split(" (")[0]);
    }
}
