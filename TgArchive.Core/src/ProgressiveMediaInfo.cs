/*
 * Immutable description of a media item, its size and available leading bytes.
 */
namespace TgArchive.Core;

public sealed record ProgressiveMediaInfo(
    string MediaId,
    string FileName,
    string MimeType,
    long TotalBytes,
    long AvailablePrefixBytes,
    bool IsComplete);
