/*
 * Records for manual collection: a media request with its filters, a job snapshot that derives its
 * progress, and a checkpoint pairing a job with the data needed to resume it.
 */
using System.Buffers;
using System.Diagnostics.CodeAnalysis;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TgArchive.Core;

public sealed record ManualMediaCollectionRequest(
    HistoryScope Scope,
    long? MaxSizeBytes = null,
    long MinReactionCount = 0,
    long MinViewCount = 0,
    long MinForwardCount = 0,
    long MinReplyCount = 0,
    int TopN = 0,
    bool PreviewOnlyVideos = false)
{
    /// <summary>
    /// Throws ArgumentOutOfRangeException on the first bad field and otherwise returns a copy
    /// holding the validated scope, leaving this instance unchanged.
    /// </summary>
    public ManualMediaCollectionRequest Validate()
    {
        var scope = Scope.Validate();
        // The pattern is false for null, so a null limit passes and only zero or negative values
        // fail.
        if (MaxSizeBytes is <= 0)
            throw new ArgumentOutOfRangeException(nameof(MaxSizeBytes), "媒体大小上限必须大于 0。");
        if (MinReactionCount < 0 || MinViewCount < 0 || MinForwardCount < 0 || MinReplyCount < 0)
            throw new ArgumentOutOfRangeException(nameof(MinReactionCount), "媒体互动阈值不能小于 0。");
        // Zero is accepted, and the upper bound of 100000 is inclusive.
        if (TopN is < 0 or > 100_000)
            throw new ArgumentOutOfRangeException(nameof(TopN), "综合热度 Top N 必须在 0 到 100000 之间。");
        return this with { Scope = scope };
    }
}

public sealed record ManualCollectionJob(
    Guid Id,
    Guid AccountId,
    long ChatId,
    ManualCollectionKind Kind,
    ManualCollectionJobState State,
    HistoryScope Scope,
    long? ExpectedCount,
    long ProcessedCount,
    long SelectedMediaCount,
    long ReadyMediaCount,
    long FailedMediaCount,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt,
    DateTimeOffset? CompletedAt = null,
    string? Error = null)
{
    public ManualCollectionJobState? ResumeState { get; init; }

    /// <summary>
    /// Completed gives 100; the when guard covers both arms, so draining, or paused with
    /// ResumeState draining, gives (ready + failed) / selected, e.g. (30 + 10) / 80 = 50, or null
    /// if none are selected. Other paused jobs fall through to processed / expected for
    /// recent-message scopes. Values are clamped to 99.9, so only Completed reaches 100.
    /// </summary>
    public double? Percent => State switch
    {
        ManualCollectionJobState.Completed => 100d,
        ManualCollectionJobState.DrainingMedia or ManualCollectionJobState.Paused when
            State == ManualCollectionJobState.DrainingMedia || ResumeState == ManualCollectionJobState.DrainingMedia =>
            SelectedMediaCount <= 0
                ? null
                : Math.Clamp((ReadyMediaCount + FailedMediaCount) * 100d / SelectedMediaCount, 0d, 99.9d),
        _ when Scope.Mode == HistoryScopeMode.RecentMessages && ExpectedCount is > 0 =>
            Math.Clamp(ProcessedCount * 100d / ExpectedCount.Value, 0d, 99.9d),
        _ => null
    };
}

public sealed record ManualCollectionRunCheckpoint(
    ManualCollectionJob Job,
    ManualCollectionJobState ResumeState,
    ManualMediaCollectionRequest? MediaRequest = null,
    long? CursorMessageId = null,
    DateTimeOffset? CutoffAt = null,
    bool ScanComplete = false)
{
    public ManualTextCollectionRequest? TextRequest { get; init; }
}
