using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using TgArchive.Core;
using TgArchive.Infrastructure;

namespace TgArchive.Tests;

/// <summary>
/// The search index on a temporary data root: the builder drains the archive's outbox, then exact,
/// full-text, global and semantic searches read it. Shares the archive tests' collection, since
/// AppPaths reads TG_ARCHIVE_DATA_DIR in its constructor.
/// </summary>
[Collection("ArchiveStore")]
public sealed class SearchIndexTests : IDisposable
{
    private static readonly DateTimeOffset T0 = new(2024, 5, 1, 0, 0, 0, TimeSpan.Zero);
    private readonly AppPaths paths;
    private readonly HostStore host;
    private readonly ArchiveStoreFactory stores;
    private readonly SearchIndexStore indexes;

    public SearchIndexTests()
    {
        var previous = Environment.GetEnvironmentVariable("TG_ARCHIVE_DATA_DIR");
        Environment.SetEnvironmentVariable("TG_ARCHIVE_DATA_DIR", Directory.CreateTempSubdirectory("tgarchive-search-").FullName);
        try { paths = new AppPaths(); }
        finally { Environment.SetEnvironmentVariable("TG_ARCHIVE_DATA_DIR", previous); }
        host = new HostStore(paths);
        stores = new ArchiveStoreFactory(paths);
        indexes = new SearchIndexStore(paths, stores, null, new SearchIndexOptions(BatchSize: 2, MinimumFreeDiskBytes: 0), null);
    }

    public void Dispose()
    {
        SqliteConnection.ClearAllPools();
        try { Directory.Delete(paths.DataRoot, true); } catch (IOException) { }
    }

    [Fact]
    public async Task HostedBuilderMakesSeededAndLaterMessagesSearchable()
    {
        var store = await SeedAsync("Hello brave new world", "price is (a+b)*2 AND NOT \"quoted\"", "平平无奇的一天");
        using var builder = new SearchIndexBuilder(host, indexes, NullLogger<SearchIndexBuilder>.Instance);
        await builder.StartAsync(default);
        try
        {
            // Batches of two: five events need several rounds before the account reports ready.
            await WaitIndexedAsync(store.AccountId, 3);
            Assert.Equal([1L], (await store.SearchExactAsync(new SearchRequest("Hello brave new world"))).Select(x => x.MessageId));
            Assert.Empty(await store.SearchExactAsync(new SearchRequest("hello brave")));
            Assert.Equal([1L], (await store.SearchFullTextAsync(new SearchRequest("BRAVE new"))).Select(x => x.MessageId));
            Assert.Empty(await store.SearchFullTextAsync(new SearchRequest("new brave")));
            // FTS syntax in user input is matched as plain text instead of failing the query.
            Assert.Equal([2L], (await store.SearchFullTextAsync(new SearchRequest("(a+b)*2 AND NOT \"quoted\""))).Select(x => x.MessageId));
            var search = new GlobalSearchService(paths, host, indexes);
            Assert.Equal(["3"], (await search.QueryAsync(new GlobalSearchRequest { Query = "无奇" })).Items.Select(x => x.MessageId));

            // A message added later, and an edit, reach the index through the outbox.
            await store.UpsertMessageAsync(Message(store, 4, T0.AddDays(40), "a later brave message"), false);
            await store.UpsertMessageAsync(Message(store, 1, T0, "Goodbye cruel world"), false);
            await WaitIndexedAsync(store.AccountId, 4);
            var page = await search.QueryAsync(new GlobalSearchRequest { Query = "brave" });
            Assert.Equal("ready", page.State);
            Assert.Equal(["4"], page.Items.Select(x => x.MessageId));
            Assert.Equal([1L], (await store.SearchExactAsync(new SearchRequest("Goodbye cruel world"))).Select(x => x.MessageId));
        }
        finally { await builder.StopAsync(default); }
    }

    [Fact]
    public void CodecRules()
    {
        // Rowids sort by send second first, whatever the source row; the row's low 20 bits break
        // ties and its high bits choose the segment.
        Assert.True(SearchTextCodec.EncodeRowId(T0, 5) < SearchTextCodec.EncodeRowId(T0.AddSeconds(1), 1));
        Assert.True(SearchTextCodec.EncodeRowId(T0, 1) < SearchTextCodec.EncodeRowId(T0, 2));
        Assert.Equal(SearchTextCodec.EncodeRowId(T0, 7), SearchTextCodec.EncodeRowId(T0, 7 + (1L << 20)));
        Assert.NotEqual(SearchTextCodec.SegmentId(T0, 7), SearchTextCodec.SegmentId(T0, 7 + (1L << 20)));
        Assert.NotEqual(SearchTextCodec.SegmentId(T0, 7), SearchTextCodec.SegmentId(T0.AddMonths(1), 7));

        Assert.Equal("abc 12 x", SearchTextCodec.Normalize(" ＡＢＣ \t１２\n\nX "));
        Assert.Equal(SearchTextCodec.ComputeHash("Same"), SearchTextCodec.ComputeHash("Same"));
        Assert.NotEqual(SearchTextCodec.ComputeHash("Same"), SearchTextCodec.ComputeHash("same"));

        // Terms are quoted (inner quotes doubled) and joined with AND; terms shorter than a trigram
        // are left to the caller's own check, and a query of only such terms has no expression.
        Assert.Equal("\"foo\"\"bar\" AND \"near(x*\"", SearchTextCodec.BuildMatchExpression("FOO\"bar NEAR(x* OR a"));
        Assert.Null(SearchTextCodec.BuildMatchExpression("ab 猫 -"));
    }

    [Fact]
    public async Task SemanticRerankPutsTheRelatedTextFirst()
    {
        using var embeddings = StartEmbeddings(out var port);
        using var stop = new Disposer(embeddings.Kill);
        var store = await SeedAsync("garden cat, the cat sleeps in the garden", "garden cat: invoices, taxes, budget, meeting agenda for monday");
        while ((await indexes.RunBatchAsync(store.AccountId)).HasMore) { }

        using var services = new ServiceCollection().AddHttpClient().BuildServiceProvider();
        var semantic = new SemanticSearchService(new SecretStore(paths), host, services.GetRequiredService<IHttpClientFactory>());
        var search = new GlobalSearchService(paths, host, indexes, semantic);
        semantic.LocalSearch = search;
        await semantic.SaveSettingsAsync(new SemanticSettings(true, $"http://127.0.0.1:{port}", "test-embedding", false, null), "sk-search-test-key");
        var settings = await semantic.GetSettingsAsync();
        Assert.True(settings.Enabled && settings.HasApiKey);
        Assert.DoesNotContain("sk-search-test-key", JsonSerializer.Serialize(settings));

        var request = new GlobalSearchRequest { Query = "garden cat" };
        Assert.Equal(["2", "1"], (await search.QueryAsync(request)).Items.Select(x => x.MessageId));
        var reranked = await search.QueryAsync(request with { Rerank = true });
        Assert.Equal(["1", "2"], reranked.Items.Select(x => x.MessageId));
        Assert.True(reranked.Items[0].Score > reranked.Items[1].Score);
        Assert.Equal([1L, 2L], (await semantic.SearchAsync(new SearchRequest("garden cat"))).Select(x => x.MessageId));
    }

    /// <summary>One account in the host store with one chat; message i is sent i hours after T0.</summary>
    private async Task<IArchiveStore> SeedAsync(params string[] texts)
    {
        await host.InitializeAsync();
        var store = stores.For((await host.CreateAccountAsync("Search")).Id);
        await store.InitializeAsync();
        await store.UpsertChatAsync(new ChatSummary(1, store.AccountId, "Chat", ChatKind.Private, ChatArchiveStatus.Available, null, null, T0, 0, false, false, T0, T0));
        for (var i = 0; i < texts.Length; i++) await store.UpsertMessageAsync(Message(store, i + 1, T0.AddHours(i + 1), texts[i]), false);
        return store;
    }

    private static MessageRecord Message(IArchiveStore s, long id, DateTimeOffset sentAt, string text) =>
        new(id, 1, s.AccountId, "u1", "Alice", "messageText", text, "{}", sentAt, sentAt, sentAt, false, false, false, false, null, false, null, []);

    private async Task WaitIndexedAsync(Guid account, long documents)
    {
        var deadline = DateTime.UtcNow.AddSeconds(20);
        SearchIndexAccountStatus status;
        while ((status = await indexes.GetAccountStatusAsync(account)) is not { State: "ready", PendingEvents: 0 } || status.DocumentCount != documents)
        {
            Assert.True(DateTime.UtcNow < deadline, $"index not ready: {status}");
            await Task.Delay(100);
        }
    }

    private static Process StartEmbeddings(out int port)
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var root = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(root.FullName, "TgArchive.sln"))) root = root.Parent!;
        var script = Path.Combine(root.FullName, "stubs", "embeddings", "server.py");
        var process = Process.Start(new ProcessStartInfo("python3", [script, port.ToString()]) { UseShellExecute = false })!;
        for (var deadline = DateTime.UtcNow.AddSeconds(10); ; Thread.Sleep(100))
            try { using var probe = new TcpClient("127.0.0.1", port); return process; }
            catch (SocketException) when (DateTime.UtcNow < deadline && !process.HasExited) { }
    }

    private sealed class Disposer(Action action) : IDisposable
    {
        public void Dispose() => action();
    }
}
