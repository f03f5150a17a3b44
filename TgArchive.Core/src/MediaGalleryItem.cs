/*
 * Declares an immutable positional record that carries one media item's identifiers, chat and
 * message context, file metadata, local download state, interaction statistics and heat score.
 */
namespace TgArchive.Core;

/// <summary>
/// Trailing parameters are optional, so callers may omit them and get zero sizes, "file" rendering,
/// null format and times, Unknown refresh state and Normal origin.
/// </summary>
public sealed record MediaGalleryItem(
    string MediaId,
    string PreviewMediaId,
    Guid AccountId,
    long ChatId,
    string ChatTitle,
    long MessageId,
    string SenderName,
    string ContentType,
    string Caption,
    string MediaType,
    string FileName,
    string MimeType,
    long SizeBytes,
    LocalMediaState LocalState,
    DateTimeOffset SentAt,
    MessageInteractionStats Interaction,
    double HeatScore,
    long DownloadedBytes = 0,
    int ProgressPercent = 0,
    string RenderKind = "file",
    string? StickerFormat = null,
    int Width = 0,
    int Height = 0,
    bool IsAuxiliary = false,
    InteractionRefreshState InteractionRefreshState = InteractionRefreshState.Unknown,
    string? InteractionRefreshError = null,
    MediaDownloadOrigin DownloadOrigin = MediaDownloadOrigin.Normal,
    DateTimeOffset? HotSelectedAt = null,
    DateTimeOffset? DownloadedAt = null);
