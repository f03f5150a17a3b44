namespace TgArchive.Core;

/// <summary>
/// One row per hot-download run; counts narrow from CandidateCount to SelectedCount to
/// NewlyQueuedCount, and SelectedBytes sums the selected items' sizes.
/// </summary>
public sealed record HotDownloadRun(
    Guid Id,
    HotDownloadRunMode Mode,
    Guid? RefreshJobId,
    long CandidateCount,
    long SelectedCount,
    long NewlyQueuedCount,
    long SelectedBytes,
    DateTimeOffset CreatedAt);

/// <summary>
/// One picked media file in a run; StateAtSelection keeps the state when picked, while CurrentState
/// and DownloadedAt track later progress.
/// </summary>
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
    DateTimeOffset? DownloadedAt = null);
