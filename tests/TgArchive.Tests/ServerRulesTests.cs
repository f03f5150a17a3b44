using TgArchive.Server;

namespace TgArchive.Tests;

public sealed class ServerRulesTests
{
    [Fact]
    public void UiProblemFilterKeysTheServersOwnErrorTexts()
    {
        var known = UiProblemFilter.Describe(new { error = "请选择视频文件。" });
        Assert.Equal("server.gridVideoRequired", (string?)known["messageKey"]);
        Assert.Null(UiProblemFilter.Describe(new { error = "something else" })["messageKey"]);
        Assert.Equal("own.key", (string?)UiProblemFilter.Describe(new { error = "请选择视频文件。", messageKey = "own.key" })["messageKey"]);
        Assert.Null(UiProblemFilter.Describe(new { error = new string('x', 4_097) })["messageKey"]);
    }

    [Fact]
    public void DownloadTrialQuotaCountsStartsPerUtcPlusEightDay()
    {
        var now = new DateTimeOffset(2024, 3, 1, 15, 50, 0, TimeSpan.Zero); // 23:50 in UTC+8
        Assert.Equal(new DownloadTrialQuota.Availability(3, null), DownloadTrialQuota.At(null, now));

        var cooling = DownloadTrialQuota.At(new(1, now.AddMinutes(-10)), now);
        Assert.Equal(2, cooling.RemainingToday);
        Assert.Equal(now.AddMinutes(20), cooling.NextAvailableAt);

        // The third start at 23:50 waits for the cooldown, which ends after UTC+8 midnight.
        Assert.Equal(new DownloadTrialQuota.Availability(0, now.AddMinutes(30)), DownloadTrialQuota.At(new(3, now), now));
        // An earlier third start waits for midnight.
        var early = now.AddHours(-5);
        Assert.Equal(new DateTimeOffset(2024, 3, 1, 16, 0, 0, TimeSpan.Zero), DownloadTrialQuota.At(new(3, early), early.AddMinutes(31)).NextAvailableAt);
        // The next UTC+8 day starts again from zero.
        Assert.Equal(new DownloadTrialQuota.Availability(3, null), DownloadTrialQuota.At(new(3, now), now.AddHours(1)));
    }
}
