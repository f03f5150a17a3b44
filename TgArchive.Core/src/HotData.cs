/*
 * Immutable records describing a hot download run: HotDownloadRun holds a run's mode, counts, byte
 * totals and time window, and HotDownloadRunItem holds one selected media entry, tied to its run
 * through RunId.
 */
namespace TgArchive.Core;

public sealed record HotDownloadRun(
    Guid Id,
    HotDownloadRunMode Mode,
    Guid? RefreshJobId,
    long CandidateCount,
    long SelectedCount,
    long NewlyQueuedCount,
    long SelectedBytes,
    DateTimeOffset CreatedAt)
{
    /// <summary>
    /// Defaults to a newly constructed policy, so a run created without setting Policy gets that
    /// default rather than null.
    /// </summary>
    public HotDownloadPolicy Policy { get; init; } = new();
    public MediaDownloadOrigin Origin { get; init; }
    public int QueuedCount { get; init; }
    public int SkippedCount { get; init; }
    public long EstimatedBytes { get; init; }
    public long QueuedBytes { get; init; }
    public long SkippedBytes { get; init; }
    public DateTimeOffset WindowStartsAt { get; init; }
    public DateTimeOffset WindowEndsAt { get; init; }
}

public sealed record HotDownloadRunItem(
    Guid RunId,
    int Position,
    Guid AccountId,
    string MediaId,
    long ChatId,
    long MessageId,
    string ChatTitle,
    string FileName,
    long SizeBytes,
    LocalMediaState StateAtSelection,
    bool NewlyQueued,
    DateTimeOffset SentAt,
    LocalMediaState CurrentState,
    DateTimeOffset? DownloadedAt = null)
{
    /// <summary>
    /// Id is not in the positional constructor, so it stays Guid.Empty unless an initializer sets
    /// it.
    /// </summary>
    public Guid Id { get; init; }
    /// <summary>
    /// Decision is free text, not an enum.
    /// </summary>
    public string Decision { get; init; } = "";
    public string? Reason { get; init; }
    public int? PreviousPriority { get; init; }
    public string? FormerDecision { get; init; }
}
