/*
 * Checks semantic search on a temporary data root. The constructor opens the host store, archive
 * stores and search index store there, and Dispose releases the SQLite pools before it deletes the
 * root. The test seeds one chat with two messages and indexes them. It starts a local embeddings
 * server and saves semantic settings that point at it. It then compares the plain query order with
 * the reranked order and with semantic search alone.
 */
using System.Diagnostics;
using System.Net.Sockets;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using TgArchive.Core;
using TgArchive.Infrastructure;

namespace TgArchive.Tests;

/// <summary>Semantic search over the search index on a temporary data root.</summary>
[Collection("ArchiveStore")]
public sealed class SearchIndexTests : IDisposable
{
    /// <summary>
    /// Base time for seeded messages: message i is sent i hours later, so message 1 is at T0+1h and
    /// message 2 at T0+2h.
    /// </summary>
    private static readonly DateTimeOffset T0 = new(2024, 5, 1, 0, 0, 0, TimeSpan.Zero);
    private readonly AppPaths paths;
    private readonly HostStore host;
    private readonly ArchiveStoreFactory stores;
    private readonly SearchIndexStore indexes;

    public SearchIndexTests()
    {
        // WithDataRoot sets TG_ARCHIVE_DATA_DIR only around the AppPaths constructor, under a
        // lock, and then restores the previous value.
        paths = ServerProcess.WithDataRoot(Directory.CreateTempSubdirectory("tgarchive-search-").FullName, () => new AppPaths());
        host = new HostStore(paths);
        stores = new ArchiveStoreFactory(paths);
        // The small batch size means indexing can take several RunBatchAsync rounds. A zero
        // free-disk minimum keeps the test machine's free space from blocking indexing.
        indexes = new SearchIndexStore(paths, stores, null, new SearchIndexOptions(BatchSize: 2, MinimumFreeDiskBytes: 0), null);
    }

    public void Dispose()
    {
        // Pooled SQLite connections can keep the database files open, so they are cleared before
        // the delete. An IOException is swallowed so that a failed cleanup does not fail the test.
        SqliteConnection.ClearAllPools();
        try { Directory.Delete(paths.DataRoot, true); } catch (IOException) { }
    }

    [Fact]
    public async Task SemanticRerankPutsTheRelatedTextFirst()
    {
        using var embeddings = StartEmbeddings(out var port);
        // Declared after the process, so it is disposed first: the embeddings server is killed
        // before its Process object is disposed.
        using var stop = new Disposer(embeddings.Kill);
        // Both texts start with the query words, but only the first one is about a cat in a
        // garden.
        var store = await SeedAsync("garden cat, the cat sleeps in the garden", "garden cat: invoices, taxes, budget, meeting agenda for monday");
        // Runs indexing batches until one reports nothing more to index.
        while ((await indexes.RunBatchAsync(store.AccountId)).HasMore) { }

        using var services = new ServiceCollection().AddHttpClient().BuildServiceProvider();
        var semantic = new SemanticSearchService(new SecretStore(paths), host, services.GetRequiredService<IHttpClientFactory>());
        var search = new GlobalSearchService(paths, host, indexes, semantic);
        // The two services refer to each other, so the link is set after both are built.
        semantic.LocalSearch = search;
        await semantic.SaveSettingsAsync(new SemanticSettings(true, $"http://127.0.0.1:{port}", "test-embedding", false, null), "sk-search-test-key");
        var settings = await semantic.GetSettingsAsync();
        Assert.True(settings.Enabled && settings.HasApiKey);
        // The settings report only HasApiKey; the key itself must never appear in their serialized
        // form.
        Assert.DoesNotContain("sk-search-test-key", JsonSerializer.Serialize(settings));

        var request = new GlobalSearchRequest { Query = "garden cat" };
        // Without rerank, message 2 ranks ahead of message 1; reranking must reverse this and give
        // the first item a strictly higher score.
        Assert.Equal(["2", "1"], (await search.QueryAsync(request)).Items.Select(x => x.MessageId));
        var reranked = await search.QueryAsync(request with { Rerank = true });
        Assert.Equal(["1", "2"], reranked.Items.Select(x => x.MessageId));
        Assert.True(reranked.Items[0].Score > reranked.Items[1].Score);
        // Semantic search alone returns the ids as longs, with the related message first.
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

    private static Process StartEmbeddings(out int port)
    {
        port = ServerProcess.FreePort();
        var script = Path.Combine(ServerProcess.RepositoryRoot(), "stubs", "embeddings", "server.py");
        // The embeddings script takes the port as its only argument.
        var process = Process.Start(new ProcessStartInfo("python3", [script, port.ToString()]) { UseShellExecute = false })!;
        // Polls every 100 ms. A refused connection is swallowed only while the 10-second deadline
        // has not passed and the process is still running; otherwise the exception propagates.
        for (var deadline = DateTime.UtcNow.AddSeconds(10); ; Thread.Sleep(100))
            try { using var probe = new TcpClient("127.0.0.1", port); return process; }
            catch (SocketException) when (DateTime.UtcNow < deadline && !process.HasExited) { }
    }

    /// <summary>
    /// Wraps an action as an IDisposable, so a using statement can run it.
    /// </summary>
    private sealed class Disposer(Action action) : IDisposable
    {
        public void Dispose() => action();
    }
}
