/*
 * Records one chosen media item: its source chat and message, display details, and local state and
 * progress, plus init-only byte counts, a saved prior priority and download state, and a relative
 * path.
 */
namespace TgArchive.Core;

/// <summary>One host-stored media item chosen by the user from the read-only history scanner.</summary>
public sealed record LocalFavoriteItem(
    Guid Id,
    Guid SourceAccountId,
    long SourceChatId,
    long SourceMessageId,
    string SourceMediaId,
    string ChatTitle,
    string? SenderName,
    string? Caption,
    string FileName,
    string? MimeType,
    string MediaKind,
    long SizeBytes,
    DateTimeOffset SentAt,
    DateTimeOffset AddedAt,
    DateTimeOffset UpdatedAt,
    LocalFavoriteState State,
    int ProgressPercent,
    string? BlobSha256,
    string? Error)
{
    /// <summary>
    /// These sit outside the positional constructor, so they stay false, 0 or null unless set in an
    /// object initializer or a with expression.
    /// </summary>
    public bool DownloadOnCompletion { get; init; }
    public long TotalBytes { get; init; }
    public long DownloadedBytes { get; init; }
    public int PreviousPriority { get; init; }
    public string? PreviousDownloadState { get; init; }
    public string? RelativePath { get; init; }
}
