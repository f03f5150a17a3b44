/*
 * Starts the real server process and checks that the SignalR negotiate endpoint answers with a
 * connection token and that the host database already exists at startup.
 */
using System.Text.Json;

namespace TgArchive.Tests;

public sealed class ServerStartTests
{
    [Fact]
    public async Task ServerAnswersOnLoopbackAndTheHubNegotiates()
    {
        await using var server = new ServerProcess();
        // SignalR's negotiate step is a POST with no body; version 1 responses carry a
        // connectionToken.
        using var response = await server.Client.PostAsync("hubs/archive/negotiate?negotiateVersion=1", null);
        response.EnsureSuccessStatusCode();
        using var body = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
        Assert.False(string.IsNullOrEmpty(body.RootElement.GetProperty("connectionToken").GetString()));
        // The host database is created at start, before any request.
        Assert.True(File.Exists(Path.Combine(server.DataRoot, "host.sqlite")));
    }
}
