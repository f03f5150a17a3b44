namespace TgArchive.Core;

/// <summary>
/// Snapshot of one media download task. UpdatedAt always equals StateChangedAt. IsPriority holds
/// only for Immediate origin while Pending or Downloading, or Failed with AttemptCount below 3, so
/// a third failed attempt frees the slot: AttemptCount 2 still counts, 3 does not.
/// </summary>
public sealed record DownloadTaskInfo(
    string MediaId,
    Guid AccountId,
    long ChatId,
    long MessageId,
    string ChatTitle,
    string ContentType,
    string MediaType,
    string MediaKind,
    string FileName,
    string MimeType,
    LocalMediaState State,
    long DownloadedBytes,
    long TotalBytes,
    int ProgressPercent,
    int AttemptCount,
    string Error,
    DateTimeOffset CapturedAt,
    DateTimeOffset StateChangedAt,
    DateTimeOffset? DownloadedAt,
    DateTimeOffset? EvictedAt,
    bool IsAuxiliary,
    int RelatedFileCount,
    MediaDownloadOrigin DownloadOrigin = MediaDownloadOrigin.Normal,
    bool IsEphemeral = false,
    string? StickerFormat = null,
    string? RenderKind = null)
{
    /// <summary>
    /// UpdatedAt is an alias for StateChangedAt.
    /// </summary>
    public DateTimeOffset UpdatedAt => StateChangedAt;

    /// <summary>
    /// IsPriority reflects the semantic queue slot occupancy: user-initiated
    /// (Immediate) downloads that are Pending, Downloading, or Failed with retries
    /// remaining.
    /// </summary>
    public bool IsPriority =>
        DownloadOrigin == MediaDownloadOrigin.Immediate &&
        (State is LocalMediaState.Pending or LocalMediaState.Downloading ||
         (State == LocalMediaState.Failed && AttemptCount < 3));
}
