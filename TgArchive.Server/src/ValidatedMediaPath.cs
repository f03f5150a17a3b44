using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.Extensions.Primitives;
using TgArchive.Core;
using TgArchive.Infrastructure;

/// <summary>
/// Result of checking a local media path; IsOffline defaults to false so callers only set it when
/// needed.
/// </summary>
internal sealed record ValidatedMediaPath(bool IsValid, string Path, string ContentType, string Error, bool IsOffline = false)
{
    /// <summary>
    /// The local copy of a downloaded media file: its stored path, checked against the media row by
    /// its content, or else the path the runtime still knows for it (TDLib's cache), checked again.
    /// </summary>
    internal static async Task<ValidatedMediaPath> ResolveAsync(IAppPaths paths, ITelegramRuntimeCoordinator runtime, Guid account,
        MediaRecord media, CancellationToken ct)
    {
        if (!string.IsNullOrWhiteSpace(media.LocalRelativePath) && StoragePaths.IsOffline(paths, media.LocalRelativePath))
            return new(false, "", "", "媒体所在的存储位置当前不可用。", true);
        var path = StoragePaths.ResolveMedia(paths, account, media.LocalRelativePath, media.IsEphemeral);
        var inspection = MediaFileInspector.Inspect(media, path);
        if (!inspection.IsValid)
        {
            path = await runtime.ResolveLocalMediaPathAsync(account, media.TelegramFileId, ct);
            inspection = MediaFileInspector.Inspect(media, path);
        }
        return inspection.IsValid
            ? new(true, path!, inspection.DetectedContentType ?? media.MimeType, "")
            : new(false, "", "", "本地媒体文件缺失或已损坏。");
    }
}
