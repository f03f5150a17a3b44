using System.Text.Json;

namespace TgArchive.Infrastructure.TdLib;

/// <summary>
/// Compares the complete remote Telegram object identity, not merely the per-chat TDLib file id. A stale file id can be resolved by
/// getRemoteFile at any time; only the same remote object may be reported as available for the media being verified.
/// </summary>
internal static class TelegramMediaIdentity
{
    /// <summary>
    /// The flag must be true only when the file was obtained via getRemoteFile with
    /// source.RemoteFileId; otherwise a bare remote id match is not accepted without a unique id.
    /// </summary>
    internal static bool Matches(TelegramMediaSource source, JsonElement file, bool resolvedByRemoteId = false)
    {
        if (TelegramJsonMapper.GetType(file) != "file" || !file.TryGetProperty("remote", out var remote))
        {
            return false;
        }

        var uniqueId = TelegramJsonMapper.GetString(remote, "unique_id");
        // When both sides carry a unique id it decides alone, so a differing unique id rejects the
        // file even if the remote file ids are equal.
        if (!string.IsNullOrWhiteSpace(source.RemoteUniqueId) && !string.IsNullOrWhiteSpace(uniqueId))
        {
            return string.Equals(source.RemoteUniqueId, uniqueId, StringComparison.Ordinal);
        }

        var fileId = TelegramJsonMapper.GetString(remote, "id");
        // An exact remote id match is enough when at least one side lacks a unique id; an empty
        // stored id never matches.
        if (!string.IsNullOrWhiteSpace(source.RemoteFileId) && string.Equals(source.RemoteFileId, fileId, StringComparison.Ordinal))
        {
            return true;
        }

        // Sources without a stored unique id but with a remote id match only when the file was resolved by that remote id.
        return resolvedByRemoteId &&
               string.IsNullOrWhiteSpace(source.RemoteUniqueId) &&
               !string.IsNullOrWhiteSpace(source.RemoteFileId) &&
               !string.IsNullOrWhiteSpace(fileId);
    }
}
