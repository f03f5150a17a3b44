using System.Text.Json;

namespace TgArchive.Tests;

public sealed class ServerStartTests
{
    [Fact]
    public async Task ServerAnswersOnLoopbackAndTheHubNegotiates()
    {
        await using var server = new ServerProcess();
        using var response = await server.Client.PostAsync("hubs/archive/negotiate?negotiateVersion=1", null);
        response.EnsureSuccessStatusCode();
        using var body = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
        Assert.False(string.IsNullOrEmpty(body.RootElement.GetProperty("connectionToken").GetString()));
    }
}
