using TgArchive.Core;

namespace TgArchive.Infrastructure;

/// <summary>
/// Which media serve as previews or presentation assets. The same rules appear as SQL in the
/// archive store's cleanup and deferral queries; change them together.
/// </summary>
public static class MediaPreviewPolicy
{
    /// <summary>
    /// A permanent auxiliary image thumbnail or photo. It stays when its main file is cleaned up,
    /// so the message keeps a preview.
    /// </summary>
    public static bool IsProtectedPreview(MediaRecord media) =>
        !media.IsEphemeral && media.IsAuxiliary && IsImage(media) && IsThumbnailOrPhoto(media);

    /// <summary>
    /// What draws a sticker or animated emoji message: the sticker file itself, or its auxiliary
    /// image thumbnail or photo.
    /// </summary>
    public static bool IsStickerPresentationAsset(MediaRecord media, string contentType) =>
        contentType is "messageSticker" or "messageAnimatedEmoji"
        && (media.IsAuxiliary
            ? IsThumbnailOrPhoto(media) && IsImage(media)
            : media.RenderKind.StartsWith("sticker-", StringComparison.OrdinalIgnoreCase)
              || media.StickerFormat is not null
              || media.MediaType.Contains("sticker", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The still image standing for a video, animation or video note: an image that is auxiliary
    /// or typed as a thumbnail.
    /// </summary>
    public static bool IsVideoPreview(MediaRecord media, string contentType) =>
        contentType is "messageVideo" or "messageAnimation" or "messageVideoNote"
        && IsImage(media)
        && (media.IsAuxiliary || media.MediaType.Contains("thumbnail", StringComparison.OrdinalIgnoreCase));

    private static bool IsImage(MediaRecord media) =>
        media.MimeType.StartsWith("image/", StringComparison.OrdinalIgnoreCase)
        || media.RenderKind.Equals("image", StringComparison.OrdinalIgnoreCase);

    private static bool IsThumbnailOrPhoto(MediaRecord media) =>
        media.MediaType.Contains("thumbnail", StringComparison.OrdinalIgnoreCase)
        || media.MediaType.Contains("photo", StringComparison.OrdinalIgnoreCase);
}
