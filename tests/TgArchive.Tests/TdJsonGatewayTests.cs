using System.Text.Json;
using System.Threading.Channels;
using TgArchive.Infrastructure.TdLib;

namespace TgArchive.Tests;

/// <summary>The TDLib gateway over the TDLib stand-in (stubs/tdjson; its build is copied beside the tests).</summary>
[Collection("Website")]
public sealed class TdJsonGatewayTests
{
    private static readonly TdJsonGateway Gateway = StandInTdLib.Gateway;
    private readonly string _root = Directory.CreateTempSubdirectory("tdjson-").FullName;

    [Fact]
    public async Task SignsInByPhoneAndCodeStaysSignedInAfterRestartAndLogsOut()
    {
        var database = Path.Combine(_root, "tdlib");
        var first = new Client(database);
        var state = await Gateway.SendAsync(first.Id, Request("getAuthorizationState"));
        Assert.Equal("authorizationStateWaitTdlibParameters", Type(state));
        Assert.Equal(["authorizationStateWaitTdlibParameters", "authorizationStateWaitPhoneNumber"], await first.StatesAsync(2));
        Assert.Equal("ok", first.ParametersReply);

        Assert.Equal("ok", Type(await Gateway.SendAsync(first.Id, Request("setAuthenticationPhoneNumber", ("phone_number", "+15550100")))));
        Assert.Equal(["authorizationStateWaitCode"], await first.StatesAsync(1));
        var refused = await Gateway.SendAsync(first.Id, Request("checkAuthenticationCode", ("code", "11111")));
        Assert.Equal(("error", 400, "PHONE_CODE_INVALID"),
            (Type(refused), refused.GetProperty("code").GetInt32(), refused.GetProperty("message").GetString()));
        Assert.Equal("ok", Type(await Gateway.SendAsync(first.Id, Request("checkAuthenticationCode", ("code", "24680")))));
        Assert.Equal(["authorizationStateReady"], await first.StatesAsync(1));
        await Gateway.SendAsync(first.Id, Request("close"));
        Assert.Equal(["authorizationStateClosing", "authorizationStateClosed"], await first.StatesAsync(2));
        Gateway.RemoveClient(first.Id);

        var restarted = new Client(database);
        Gateway.Send(restarted.Id, Request("getAuthorizationState"));
        Assert.Equal(["authorizationStateWaitTdlibParameters", "authorizationStateReady"], await restarted.StatesAsync(2));
        Assert.Equal(7, (await Gateway.SendAsync(restarted.Id, Request("getMe"))).GetProperty("id").GetInt64());
        Assert.Equal("ok", Type(await Gateway.SendAsync(restarted.Id, Request("logOut"))));
        Assert.Equal(["authorizationStateLoggingOut", "authorizationStateClosing", "authorizationStateClosed"], await restarted.StatesAsync(3));
        Gateway.RemoveClient(restarted.Id);

        var afterLogOut = new Client(database);
        Gateway.Send(afterLogOut.Id, Request("getAuthorizationState"));
        Assert.Equal(["authorizationStateWaitTdlibParameters", "authorizationStateWaitPhoneNumber"], await afterLogOut.StatesAsync(2));
    }

    [Fact]
    public async Task RequestsTheReadOnlyPolicyForbidsAreRefusedBeforeTdlib()
    {
        var client = new Client(Path.Combine(_root, "tdlib"));
        // The stand-in answers requests it does not know with an error reply; only the gateway throws.
        Assert.Throws<InvalidOperationException>(() => Gateway.Send(client.Id,
            Request("deleteMessages", ("chat_id", 1L), ("message_ids", new[] { 1L }), ("revoke", true))));
        Assert.Throws<InvalidOperationException>(() => Gateway.Send(client.Id, Request("getOption", ("name", "version"))));
        var sample = await Gateway.SendAsync(client.Id, Request("getOption", ("name", "archive_download_state_1")));
        Assert.StartsWith("optionValue", Type(sample));
        Gateway.RemoveClient(client.Id);
    }

    private static Dictionary<string, object?> Request(string type, params (string Name, object? Value)[] values)
    {
        var request = new Dictionary<string, object?> { ["@type"] = type };
        foreach (var (name, value) in values) request[name] = value;
        return request;
    }

    private static string? Type(JsonElement element) => element.GetProperty("@type").GetString();

    /// <summary>A client whose update handler, like the session's, answers WaitTdlibParameters by awaiting a reply.</summary>
    private sealed class Client
    {
        private readonly Channel<string> _states = Channel.CreateUnbounded<string>();
        public int Id { get; }
        public string? ParametersReply { get; private set; }

        public Client(string database) => Id = Gateway.CreateClient(async update =>
        {
            if (Type(update) != "updateAuthorizationState") return;
            var state = Type(update.GetProperty("authorization_state"))!;
            if (state == "authorizationStateWaitTdlibParameters")
                ParametersReply = Type(await Gateway.SendAsync(Id, Request("setTdlibParameters",
                    ("database_directory", database), ("files_directory", Path.Combine(database, "files")),
                    ("api_id", 1), ("api_hash", "stand-in"), ("use_message_database", true))));
            _states.Writer.TryWrite(state);
        });

        public async Task<string[]> StatesAsync(int count)
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            var states = new string[count];
            for (var i = 0; i < count; i++) states[i] = await _states.Reader.ReadAsync(timeout.Token);
            return states;
        }
    }
}
