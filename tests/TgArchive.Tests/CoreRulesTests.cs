using System.Net;
using TgArchive.Core;

namespace TgArchive.Tests;

public sealed class CoreRulesTests
{
    [Fact]
    public void CredentialMessagesMapCodesStatusesAndPauseReasons()
    {
        var expired = new CredentialStatus(false, null, null, null, null, WebsiteUrl: "https://site.test/path",
            SessionExpiresAt: DateTimeOffset.UtcNow.AddMinutes(-1), AuthorizationSource: "website");
        var normalized = CredentialMessages.Normalize(expired);
        Assert.Equal("session_expired", normalized.ErrorCode);
        Assert.Equal(CredentialMessages.LoginExpired, normalized.LastError);
        Assert.Equal("https://site.test", normalized.Diagnostic!.CurrentOrigin);
        Assert.Null(CredentialMessages.Normalize(expired with { AuthorizationSource = "local" }).ErrorCode);
        Assert.Equal("request_timeout", CredentialMessages.Normalize(expired with { LastError = "登录超时，已失效" }).ErrorCode);

        Assert.Null(CredentialMessages.PauseReason(null));
        Assert.Equal("storage:full", CredentialMessages.PauseReason("storage:full"));
        Assert.Equal(CredentialMessages.UserMessage("request_timeout"), CredentialMessages.PauseReason("license:连接超时"));
        Assert.Equal(CredentialMessages.LoginExpired, CredentialMessages.PauseReason("license:anything else"));

        Assert.Equal("marked", CredentialMessages.ExceptionCode(CredentialMessages.Mark(new TaskCanceledException(), "marked")));
        Assert.Equal("request_timeout", CredentialMessages.ExceptionCode(new TaskCanceledException()));
        Assert.Equal("authorization_denied", CredentialMessages.ExceptionCode(new HttpRequestException("x", null, HttpStatusCode.Forbidden)));
        Assert.Equal("service_unavailable", CredentialMessages.ExceptionCode(new HttpRequestException("x", null, HttpStatusCode.BadGateway)));
        Assert.Equal("network_unavailable", CredentialMessages.ExceptionCode(new HttpRequestException("x")));
        Assert.Equal("invalid_response", CredentialMessages.ExceptionCode(new System.Text.Json.JsonException()));
    }

    [Fact]
    public void HistoryScopeAndMediaPolicyValidation()
    {
        var from = new DateTimeOffset(2024, 1, 1, 8, 0, 0, TimeSpan.FromHours(8));
        var range = new HistoryScope(HistoryScopeMode.DateRange, 5, from, from.AddDays(1)).Validate();
        Assert.Null(range.Value);
        Assert.Equal(TimeSpan.Zero, range.From!.Value.Offset);
        Assert.True(range.IsAfterEnd(range.To!.Value));
        Assert.False(range.IsBeforeStart(range.From.Value));
        Assert.Throws<ArgumentException>(() => new HistoryScope(HistoryScopeMode.DateRange, null, from, from).Validate());
        Assert.Throws<ArgumentOutOfRangeException>(() => new HistoryScope(HistoryScopeMode.RecentMessages, 0).Validate());
        Assert.Throws<ArgumentOutOfRangeException>(() => new HistoryScope(HistoryScopeMode.RecentDays, 36501).Validate());
        Assert.Throws<ArgumentOutOfRangeException>(() => new HistoryScope((HistoryScopeMode)99).Validate());
        Assert.Equal(new HistoryScope(HistoryScopeMode.AllHistory), new HistoryScope(HistoryScopeMode.AllHistory, 3, from, from).Validate());

        var policy = new MediaCollectionPolicy(HistoryScope.All, DownloadImagesAndVideoPreviews: false, CompressImagesAndVideoPreviews: true).Validate();
        Assert.False(policy.CompressImagesAndVideoPreviews);
        Assert.Throws<ArgumentOutOfRangeException>(() => new MediaCollectionPolicy(HistoryScope.All, MaxSizeBytes: 0).Validate());
        Assert.Throws<ArgumentOutOfRangeException>(() => new MediaCollectionPolicy(HistoryScope.All, MinViewCount: -1).Validate());
        Assert.Throws<ArgumentOutOfRangeException>(() => new MediaCollectionPolicy(HistoryScope.All, CompositeHeatEnabled: true, MinHeatScore: 0).Validate());
        Assert.Throws<ArgumentException>(() => new MediaCollectionPolicy(HistoryScope.All, CompositeHeatEnabled: true,
            HeatWeights: new MediaHeatWeights(0, 0, 0, 0, 0)).Validate());
        new MediaCollectionPolicy(HistoryScope.All, CompositeHeatEnabled: true, HeatWeights: new MediaHeatWeights(0, 0, 0, 0, 1)).Validate();

        // A switched-on small-file condition without its own limit takes the maximum size.
        var file = new MediaRecord("m", Guid.Empty, 1, 1, 1, "document", "a.bin", "application/octet-stream", 1000, null, null, LocalMediaState.Pending, DateTimeOffset.UnixEpoch, null, null, false, null);
        var smallFiles = new MediaCollectionPolicy(HistoryScope.All, MaxSizeBytes: 4096, SmallAutoDownloadEnabled: true).Validate();
        Assert.Null(smallFiles.GetIneligibilityReason(file, null));
        Assert.NotNull(smallFiles.GetIneligibilityReason(file with { SizeBytes = 8192 }, null));
    }
}
