using System.Net;
using System.Text.Json;
using TgArchive.Core;
using TgArchive.Infrastructure.TdLib;
using TgArchive.Server;
using static TgArchive.Tests.ServerProcess;

namespace TgArchive.Tests;

/// <summary>
/// The Telegram runtime on the real server over the TDLib stand-in (stubs/tdjson, its build beside
/// the tests), and the progressive-media rules.
/// </summary>
public sealed class RuntimeTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("tgarchive-runtime-").FullName;

    public void Dispose()
    {
        // A delete that raises IOException is ignored, leaving the temp root behind rather than
        // failing the test.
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

    /// <summary>
    /// The account is created through the API, and the new account's id is read from the response
    /// body.
    /// </summary>
    private static async Task<Guid> AccountAsync(ServerProcess server) =>
        (await Send(server, HttpMethod.Post, "api/accounts", new { DisplayName = "主账号" })).Body.GetProperty("id").GetGuid();

    /// <summary>Polls until the condition holds (30 seconds at most).</summary>
    internal static async Task Until(Func<Task<bool>> condition)
    {
        var deadline = DateTime.UtcNow.AddSeconds(30);
        // The condition is checked before the deadline, so a condition that is already true
        // returns at once. Assert.Fail throws, which ends the loop.
        while (!await condition())
        {
            if (DateTime.UtcNow > deadline) Assert.Fail("the condition did not come true within 30 seconds");
            await Task.Delay(100);
        }
    }

    /// <summary>Polls the account's sign-in state until it is the one expected.</summary>
    private static Task WaitForAsync(ServerProcess server, Guid account, AccountRuntimeState state) =>
        Until(async () => State((await Send(server, HttpMethod.Get, $"api/accounts/{account}/authorization")).Body) == state);

    /// <summary>
    /// The state arrives as the enum's integer value.
    /// </summary>
    internal static AccountRuntimeState State(JsonElement snapshot) => (AccountRuntimeState)snapshot.GetProperty("state").GetInt32();

    [Fact]
    public async Task AccountSignsInByPhoneAndCodeStaysSignedInAfterRestartAndLogsOut()
    {
        // The account is declared outside the first server's scope so the restarted server can
        // look up the same account.
        Guid account;
        await using (var server = Server())
        {
            account = await AccountAsync(server);
            var (_, waiting) = await Send(server, HttpMethod.Get, $"api/accounts/{account}/authorization");
            // A new account with no stored API credentials reports WaitingForCredentials. Storing
            // manual credentials moves it on to WaitingForPhoneNumber.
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

        // The restarted server shares the data directory, so the account and TDLib's database
        // carry over.
        await using (var restarted = Server())
        {
            // TDLib's own database keeps the sign-in: the restarted account is Ready without a sign-in step.
            await WaitForAsync(restarted, account, AccountRuntimeState.Ready);

            // Logout answers 204 and returns the account to WaitingForPhoneNumber, not to
            // WaitingForCredentials, because the API credentials are still stored.
            Assert.Equal(HttpStatusCode.NoContent, (await Send(restarted, HttpMethod.Post, $"api/accounts/{account}/logout")).Status);
            await WaitForAsync(restarted, account, AccountRuntimeState.WaitingForPhoneNumber);
        }
    }

    [Fact]
    public async Task CollectionQuotaAnswersAndRefusesASelectionBeyondTheFreeLimit()
    {
        await using var server = Server();
        var account = await AccountAsync(server);
        var (status, quota) = await Send(server, HttpMethod.Get, "api/collection-quota");
        Assert.Equal(HttpStatusCode.OK, status);
        // With a single account, that account is the free one and is enabled.
        Assert.Equal(account, quota.GetProperty("freeAccount").GetGuid());
        Assert.True(Assert.Single(quota.GetProperty("accounts").EnumerateArray()).GetProperty("enabled").GetBoolean());

        // Seven distinct chats exceed the six the message allows, giving 409. A selection without
        // Chats is also a 409, reported here through its messageKey.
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
        // The server name is sent padded with spaces and is read back trimmed. hasPassword reports
        // that a password is stored without returning it in either body.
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
        // An empty password sent with a changed server clears the stored one.
        Assert.False(saved.GetProperty("hasPassword").GetBoolean());
        (status, var error) = await Send(server, HttpMethod.Put, "api/settings/telegram-proxy", new TelegramProxySettingsRequest(
            TelegramProxyMode.Manual, TelegramProxyType.Socks5, "", 70000, "", "", false));
        // Both the empty server and port 70000 are invalid. The message asserted is the one about
        // the server.
        Assert.Equal((HttpStatusCode.BadRequest, "请填写代理的域名或 IP。"), (status, error.GetProperty("error").GetString()));
    }

    [Fact]
    public async Task AProxyIsTriedThroughTdLibWithoutBeingSaved()
    {
        await using var server = Server();
        // A loopback listener on a port chosen by the OS stands in for a reachable proxy, so the
        // test answers 204 while it listens. Once it is stopped, the same test fails with a
        // connect error naming that port.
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
        // Direct mode has no proxy to try, so the test is refused before any connection.
        Assert.Equal((HttpStatusCode.BadRequest, "当前设置不使用代理，没有可测试的代理。"), (status, error.GetProperty("error").GetString()));
        // No test call saved anything, so the stored mode is still System.
        Assert.Equal(TelegramProxyMode.System, (TelegramProxyMode)(await Send(server, HttpMethod.Get, "api/settings/telegram-proxy")).Body.GetProperty("mode").GetInt32());
    }

    [Fact]
    public void ARangeHeaderResolvesToOneInclusiveRangeWithinTheFile()
    {
        // A range of 900-5000 on a 1000-byte file is clamped to end at the last byte, giving 900
        // to 999 inclusive with the flag true.
        Assert.True(ProgressiveMediaHttp.TryResolveRange("bytes=900-5000", 1000, out var range));
        Assert.Equal(new ProgressiveByteRange(900, 999, true), range);
    }

    [Fact]
    public void TwoSlowWindowsInARowRestoreTheOrdinaryDownload()
    {
        // Each sample adds 16000 to the second field and 8000 to the third, the 500 bytes a second
        // of the comment below. Only the third sample returns true.
        var comparison = new HotSwitchComparison(new DownloadPaceSample(7, 1_000, 50_000, 0, 1_000));
        // 500 bytes a second (below 80 % of 1000): the first slow 16-second window is not enough, the second restores.
        Assert.Equal([false, false, true], new[] { (2_000, 60_000), (18_000, 68_000), (34_000, 76_000) }
            .Select(at => comparison.ShouldRestore(new DownloadPaceSample(7, at.Item1, at.Item2, 0, 0))));
    }
}
