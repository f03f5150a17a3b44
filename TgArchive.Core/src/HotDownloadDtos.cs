/*
 * Records that carry a request to refresh media interaction counts, a policy for choosing "hot"
 * media to download, and a preview of what a policy would select. HotDownloadPolicy checks its own
 * fields in Validate and throws on the first broken rule. HotDownloadPreview reports counts and
 * bytes for a time window, together with the policy that produced them.
 */
using System.Text.Json.Serialization;

namespace TgArchive.Core;

public sealed record InteractionRefreshRequest(
    Guid? AccountId = null,
    bool AllAccounts = false,
    string MediaKind = "video",
    bool OnlyMissing = true,
    bool StaleOnly = false,
    bool ApplyHotRule = false,
    long? ChatId = null,
    DateTimeOffset? SentFrom = null,
    DateTimeOffset? SentTo = null,
    IReadOnlyList<MediaChatSelection>? SelectedChats = null)
{
    /// <summary>
    /// These two properties sit outside the positional list and get snake_case JSON names. MediaIds
    /// defaults to an empty list, not null.
    /// </summary>
    [JsonPropertyName("media_ids")] public IReadOnlyList<string> MediaIds { get; init; } = [];
    [JsonPropertyName("force_refresh")] public bool ForceRefresh { get; init; }
}

public sealed record HotDownloadPolicy(
    bool Enabled = false,
    Guid? AccountId = null,
    bool AllAccounts = false,
    bool IncludeVideos = true,
    bool IncludeImages = false,
    bool OnlyMissing = true,
    long MinReactionCount = 0,
    long MinViewCount = 0,
    long MinForwardCount = 0,
    long MinReplyCount = 0,
    int TopN = 100,
    bool ScheduledRefreshEnabled = false,
    string ScheduledLocalTime = "03:00",
    int StaleAfterHours = 24,
    DateTimeOffset? LastScheduledRunAt = null,
    IReadOnlyList<MediaChatSelection>? SelectedChats = null)
{
    public bool IncludePollMedia { get; init; }
    public int WindowHours { get; init; } = 24;

    public HotDownloadPolicy Validate()
    {
        // Chat selection is checked first, so an invalid selection throws before any threshold
        // rule is looked at.
        MediaChatSelection.Validate(SelectedChats);
        if (IncludeVideos == false && IncludeImages == false)
        {
            throw new ArgumentException("精选下载至少要选择视频或图片中的一种。", nameof(IncludeVideos));
        }

        if (MinReactionCount < 0 || MinViewCount < 0 || MinForwardCount < 0 || MinReplyCount < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(MinReactionCount), "互动阈值不能小于 0。");
        }

        // Both bounds are inclusive, so a TopN of 0 passes.
        if (TopN is < 0 or > 100_000)
        {
            throw new ArgumentOutOfRangeException(nameof(TopN), "Top N 必须在 0 到 100000 之间。");
        }

        // 8760 is 365 × 24, so the staleness limit is capped at one year.
        if (StaleAfterHours is < 1 or > 8760)
        {
            throw new ArgumentOutOfRangeException(nameof(StaleAfterHours), "数据新鲜度必须在 1 到 8760 小时之间。");
        }

        // Parsing follows TimeOnly.TryParse with the current culture: "03:00" passes and "25:00"
        // fails.
        if (TimeOnly.TryParse(ScheduledLocalTime, out _) == false)
        {
            throw new ArgumentException("定时刷新时间必须使用 HH:mm 格式。", nameof(ScheduledLocalTime));
        }

        // An account is only required when the rule is not for all accounts.
        if (AllAccounts == false && AccountId is null)
        {
            throw new ArgumentException("当前账号规则必须指定账号。", nameof(AccountId));
        }

        // Returns the same instance unchanged, so callers can chain it as policy =
        // policy.Validate().
        return this;
    }
}

public sealed record HotDownloadPreview(
    long CandidateCount,
    long SelectedCount,
    long SelectedBytes,
    IReadOnlyList<InteractionRefreshCandidate> Items)
{
    /// <summary>
    /// Defaults to a policy built from every constructor default: disabled, videos only, TopN 100.
    /// </summary>
    public HotDownloadPolicy Policy { get; init; } = new();
    public long EstimatedBytes { get; init; }
    public DateTimeOffset WindowStartsAt { get; init; }
    public DateTimeOffset WindowEndsAt { get; init; }
}
