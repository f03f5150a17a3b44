/*
 * Checks that UiProblemFilter.Describe maps one of the server's own error texts to its UI message
 * key.
 */
using TgArchive.Server;

namespace TgArchive.Tests;

public sealed class ServerRulesTests
{
    [Fact]
    public void UiProblemFilterKeysTheServersOwnErrorTexts()
    {
        Assert.Equal("server.gridVideoRequired", (string?)UiProblemFilter.Describe(new { error = "请选择视频文件。" })["messageKey"]);
    }
}
