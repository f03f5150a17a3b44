using System.Net;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using TgArchive.Core;
using TgArchive.Infrastructure;
using TgArchive.Infrastructure.TdLib;
using TgArchive.Server;
using static TgArchive.Tests.CredentialTests;

namespace TgArchive.Tests;

/// <summary>
/// The Telegram runtime on the real server over the TDLib stand-in (stubs/tdjson, its build beside
/// the tests), and the progressive-media rules. One at a time with the website tests: two website
/// stand-ins started at once can be handed the same free port.
/// </summary>
[Collection("Website")]
public sealed class RuntimeTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("tgarchive-runtime-").FullName;

    public void Dispose()
    {
        try { Directory.Delete(_root, true); } catch (IOException) { }
    }

    /// <summary>The server on this test's data root, its TDLib the stand-in with a one-chat account.</summary>
    private ServerProcess Server()
    {
        var account = Path.Combine(_root, "telegram-account.json");
        File.WriteAllText(account, """
            {"user":{"id":5000001,"first_name":"Alice","phone_number":"+1 555 010 0001"},"code":"12345",
             "chats":[{"id":5000002,"type":"private","user_id":5000002,"title":"Bob","order":10,
               "messages":[{"id":1048576,"date":1735689600,"text":"hello"}]}]}
            """);
        return new ServerProcess(new Dictionary<string, string>
        {
            ["TG_STUB_ACCOUNT_FILE"] = account,
            ["TG_ARCHIVE_DATA_DIR"] = Path.Combine(_root, "data")
        });
    }

    private static async Task<Guid> AccountAsync(ServerProcess server) =>
        (await Send(server, HttpMethod.Post, "api/accounts", new { DisplayName = "主账号" })).Body.GetProperty("id").GetGuid();

    /// <summary>Polls until the condition holds (30 seconds at most).</summary>
    internal static async Task Until(Func<Task<bool>> condition)
    {
        var deadline = DateTime.UtcNow.AddSeconds(30);
        while (!await condition())
        {
            if (DateTime.UtcNow > deadline) Assert.Fail("the condition did not come true within 30 seconds");
            await Task.Delay(100);
        }
    }

    /// <summary>Polls the account's sign-in state until it is the one expected.</summary>
    private static Task WaitForAsync(ServerProcess server, Guid account, AccountRuntimeState state) =>
        Until(async () => State((await Send(server, HttpMethod.Get, $"api/accounts/{account}/authorization")).Body) == state);

    internal static AccountRuntimeState State(JsonElement snapshot) => (AccountRuntimeState)snapshot.GetProperty("state").GetInt32();

    [Fact]
    public async Task AccountSignsInByPhoneAndCodeStaysSignedInAfterRestartAndLogsOut()
    {
        Guid account;
        await using (var server = Server())
        {
            account = await AccountAsync(server);
            var (_, waiting) = await Send(server, HttpMethod.Get, $"api/accounts/{account}/authorization");
            Assert.Equal(AccountRuntimeState.WaitingForCredentials, State(waiting));
            await Send(server, HttpMethod.Put, "api/settings/credentials/manual", new { ApiId = 1, ApiHash = "stand-in" });
            await WaitForAsync(server, account, AccountRuntimeState.WaitingForPhoneNumber);

            Assert.Equal(HttpStatusCode.NoContent, (await Send(server, HttpMethod.Post, $"api/accounts/{account}/authorization/phone", new ValueRequest("+1 555 010 0001"))).Status);
            await WaitForAsync(server, account, AccountRuntimeState.WaitingForCode);
            var (refused, error) = await Send(server, HttpMethod.Post, $"api/accounts/{account}/authorization/code", new ValueRequest("99999"));
            Assert.Equal((HttpStatusCode.BadRequest, "PHONE_CODE_INVALID"), (refused, error.GetProperty("error").GetString()));
            await Send(server, HttpMethod.Post, $"api/accounts/{account}/authorization/code", new ValueRequest("12345"));
            await WaitForAsync(server, account, AccountRuntimeState.Ready);

            // getMe's identity is stored on the account once Ready.
            await Until(async () => (await Send(server, HttpMethod.Get, "api/accounts")).Body[0].GetProperty("telegramUserId").GetString() == "5000001");
        }

        await using (var restarted = Server())
        {
            // TDLib's own database keeps the sign-in: the restarted account is Ready without a sign-in step.
            await WaitForAsync(restarted, account, AccountRuntimeState.Ready);

            Assert.Equal(HttpStatusCode.NoContent, (await Send(restarted, HttpMethod.Post, $"api/accounts/{account}/logout")).Status);
            await WaitForAsync(restarted, account, AccountRuntimeState.WaitingForPhoneNumber);
        }
    }

    private sealed class NoListeners : IRealtimeSink
    {
        public Task BroadcastAsync(ChangeEvent change, CancellationToken cancellationToken = default) => Task.CompletedTask;
    }

    [Fact]
    public async Task StartupPausesCollectionForTheRefusedLicenceUntilTheTestUnpauses()
    {
        await using var runtime = await InProcessRuntime.SignInAsync(_root, "+1 555 0100", "24680");
        Assert.StartsWith("license:", (await runtime.Host.GetCollectionPauseAsync()).Reason);
        await Until(async () => await runtime.Store.GetChatAsync(StandInTdLib.ChatId) is not null);

        await runtime.Runtime.FollowChatAsync(runtime.Account, StandInTdLib.ChatId, HistoryScope.All);
        await Task.Delay(1500);
        Assert.Null(await runtime.Store.GetMessageAsync(StandInTdLib.ChatId, StandInTdLib.MessageId));
        await runtime.Runtime.SetPausedAsync(false);
        await Until(async () => await runtime.Store.GetMessageAsync(StandInTdLib.ChatId, StandInTdLib.MessageId) is not null);
    }

    /// <summary>
    /// The runtime as the server joins it, in this process over the TDLib stand-in: the website
    /// refuses, so startup pauses collection for the licence; then the account signs in.
    /// </summary>
    internal sealed class InProcessRuntime(Website website, IAppPaths paths, Guid account, HostStore host, IArchiveStore store,
        TelegramRuntimeCoordinator runtime) : IAsyncDisposable
    {
        public IAppPaths Paths => paths;
        public Guid Account => account;
        public HostStore Host => host;
        public IArchiveStore Store => store;
        public TelegramRuntimeCoordinator Runtime => runtime;

        public static async Task<InProcessRuntime> SignInAsync(string root, string phone, string code)
        {
            var paths = new Paths(Directory.CreateDirectory(root).FullName);
            var host = new HostStore(paths);
            await host.InitializeAsync();
            var account = (await host.CreateAccountAsync("主账号")).Id;
            var secrets = new SecretStore(paths);
            var website = new Website();
            var credentials = new CredentialService(secrets, Clients, Configuration(website));
            await credentials.SaveManualCredentialsAsync(1, "stand-in");
            var archives = new ArchiveStoreFactory(paths);
            var notifier = new ChangeNotifier(host, new NoListeners());
            var pool = new StoragePool(paths, host);
            var coordinator = new TelegramRuntimeCoordinator(StandInTdLib.Gateway, host, archives, credentials, secrets,
                new TelegramProxySettingsService(secrets), paths, notifier, pool, new CollectionQuota(host, archives, credentials), NullLoggerFactory.Instance);
            var runtime = new InProcessRuntime(website, paths, account, host, archives.For(account), coordinator);
            try
            {
                var startup = new ArchiveRuntimeStartupService(host, coordinator,
                    new StorageService(paths, host, archives, pool, notifier, new ServiceCollection().BuildServiceProvider()),
                    credentials, notifier, NullLogger<ArchiveRuntimeStartupService>.Instance);
                await startup.StartAsync(CancellationToken.None);
                await startup.ExecuteTask!;
                await Until(async () => (await coordinator.GetAuthorizationAsync(account)).State == AccountRuntimeState.WaitingForPhoneNumber);
                await coordinator.SubmitPhoneNumberAsync(account, phone);
                await Until(async () => (await coordinator.GetAuthorizationAsync(account)).State == AccountRuntimeState.WaitingForCode);
                await coordinator.SubmitCodeAsync(account, code);
                await Until(async () => (await coordinator.GetAuthorizationAsync(account)).State == AccountRuntimeState.Ready);
                return runtime;
            }
            catch
            {
                await runtime.DisposeAsync();
                throw;
            }
        }

        public async ValueTask DisposeAsync()
        {
            await runtime.StopAccountAsync(account);
            website.Dispose();
        }
    }

    [Fact]
    public async Task CollectionQuotaAnswersAndRefusesASelectionBeyondTheFreeLimit()
    {
        await using var server = Server();
        var account = await AccountAsync(server);
        var (status, quota) = await Send(server, HttpMethod.Get, "api/collection-quota");
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.Equal(account, quota.GetProperty("freeAccount").GetGuid());
        Assert.True(Assert.Single(quota.GetProperty("accounts").EnumerateArray()).GetProperty("enabled").GetBoolean());

        var (refused, error) = await Send(server, HttpMethod.Put, "api/collection-quota/selection",
            new { AccountId = account, Chats = new long[] { 1, 2, 3, 4, 5, 6, 7 } });
        Assert.Equal((HttpStatusCode.Conflict, "请选择此账号名单中最多 6 个不同的会话。"), (refused, error.GetProperty("error").GetString()));
        (refused, error) = await Send(server, HttpMethod.Put, "api/collection-quota/selection", new { AccountId = account });
        Assert.Equal((HttpStatusCode.Conflict, "server.quotaSelectionRequired"), (refused, error.GetProperty("messageKey").GetString()));
    }

    [Fact]
    public async Task ProxySettingsAreSavedWithoutEchoingThePassword()
    {
        await using var server = Server();
        var (status, saved) = await Send(server, HttpMethod.Put, "api/settings/telegram-proxy", new TelegramProxySettingsRequest(
            TelegramProxyMode.Manual, TelegramProxyType.Socks5, " proxy.example ", 1080, "user", "s3cret-pass", false));
        Assert.Equal(HttpStatusCode.OK, status);
        var (_, read) = await Send(server, HttpMethod.Get, "api/settings/telegram-proxy");
        Assert.Equal(("proxy.example", 1080, true, "手动代理"), (read.GetProperty("server").GetString(), read.GetProperty("effectivePort").GetInt32(),
            read.GetProperty("hasPassword").GetBoolean(), read.GetProperty("effectiveSource").GetString()));
        Assert.DoesNotContain("s3cret-pass", saved.GetRawText() + read.GetRawText());

        // A changed endpoint does not take the stored password with it.
        (_, saved) = await Send(server, HttpMethod.Put, "api/settings/telegram-proxy", new TelegramProxySettingsRequest(
            TelegramProxyMode.Manual, TelegramProxyType.Socks5, "other.example", 1080, "user", "", false));
        Assert.False(saved.GetProperty("hasPassword").GetBoolean());
        (status, var error) = await Send(server, HttpMethod.Put, "api/settings/telegram-proxy", new TelegramProxySettingsRequest(
            TelegramProxyMode.Manual, TelegramProxyType.Socks5, "", 70000, "", "", false));
        Assert.Equal((HttpStatusCode.BadRequest, "请填写代理的域名或 IP。"), (status, error.GetProperty("error").GetString()));
    }

    [Fact]
    public async Task AProxyIsTriedThroughTdLibWithoutBeingSaved()
    {
        await using var server = Server();
        var proxy = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        proxy.Start();
        var port = ((IPEndPoint)proxy.LocalEndpoint).Port;
        var request = new TelegramProxySettingsRequest(TelegramProxyMode.Manual, TelegramProxyType.Socks5, "127.0.0.1", port, "", "", false);
        Assert.Equal(HttpStatusCode.NoContent, (await Send(server, HttpMethod.Post, "api/settings/telegram-proxy/test", request)).Status);
        proxy.Stop();
        var (status, error) = await Send(server, HttpMethod.Post, "api/settings/telegram-proxy/test", request);
        Assert.Equal(HttpStatusCode.BadRequest, status);
        Assert.StartsWith($"Failed to connect to 127.0.0.1:{port}", error.GetProperty("error").GetString());
        (status, error) = await Send(server, HttpMethod.Post, "api/settings/telegram-proxy/test", request with { Mode = TelegramProxyMode.Direct });
        Assert.Equal((HttpStatusCode.BadRequest, "当前设置不使用代理，没有可测试的代理。"), (status, error.GetProperty("error").GetString()));
        Assert.Equal(TelegramProxyMode.System, (TelegramProxyMode)(await Send(server, HttpMethod.Get, "api/settings/telegram-proxy")).Body.GetProperty("mode").GetInt32());
    }

    [Theory]
    [InlineData(null, 1000, true, 0, 999, false)]
    [InlineData("bytes=0-499", 1000, true, 0, 499, true)]
    [InlineData("bytes=500-", 1000, true, 500, 999, true)]
    [InlineData("bytes=900-5000", 1000, true, 900, 999, true)]
    [InlineData("bytes=-100", 1000, true, 900, 999, true)]
    [InlineData("bytes=-5000", 1000, true, 0, 999, true)]
    [InlineData("bytes=1000-", 1000, false, 0, 0, false)]
    [InlineData("bytes=-0", 1000, false, 0, 0, false)]
    [InlineData("bytes=0-1,5-6", 1000, false, 0, 0, false)]
    [InlineData("items=0-1", 1000, false, 0, 0, false)]
    [InlineData("bytes=0-", 0, false, 0, 0, false)]
    public void RangeHeadersResolveToOneInclusiveRangeWithinTheFile(string? header, long total, bool ok, long start, long end, bool partial)
    {
        Assert.Equal(ok, ProgressiveMediaHttp.TryResolveRange(header, total, out var range));
        if (ok) Assert.Equal(new ProgressiveByteRange(start, end, partial), range);
    }

    [Fact]
    public void OnlyTwoSlowWindowsInARowOfTheSameTransferRestoreTheOrdinaryDownload()
    {
        var ordinary = new DownloadPaceSample(7, 1_000, 50_000, 0, 1_000);
        static DownloadPaceSample At(long ms, long bytes, long secondary = 0, int transfer = 7) => new(transfer, ms, bytes, secondary, 0);
        bool Run(params DownloadPaceSample?[] samples)
        {
            var comparison = new HotSwitchComparison(ordinary);
            return samples.Select(comparison.ShouldRestore).ToArray() is var results && results[..^1].All(x => !x) && results[^1];
        }

        // 500 bytes a second (below 80 % of 1000) over two 16-second windows.
        Assert.True(Run(At(2_000, 60_000), At(18_000, 68_000), At(34_000, 76_000)));
        // One slow window is not enough; a stall (no bytes) or secondary traffic is not slow.
        Assert.False(Run(At(2_000, 60_000), At(18_000, 68_000)));
        Assert.False(Run(At(2_000, 60_000), At(18_000, 60_000), At(34_000, 60_000)));
        Assert.False(Run(At(2_000, 60_000), At(18_000, 68_000, 10), At(34_000, 76_000, 20)));
        // Windows under 15 seconds are not judged; longer than 25 seconds counts as not slow.
        Assert.False(Run(At(2_000, 60_000), At(10_000, 64_000), At(14_000, 66_000)));
        Assert.False(Run(At(2_000, 60_000), At(30_000, 70_000), At(46_000, 78_000)));
        // A missing sample or another transfer ends the comparison for good.
        Assert.False(Run(At(2_000, 60_000), null, At(18_000, 68_000), At(34_000, 76_000)));
        Assert.False(Run(At(2_000, 60_000), At(18_000, 68_000, transfer: 8), At(34_000, 76_000), At(50_000, 84_000)));
    }
}
