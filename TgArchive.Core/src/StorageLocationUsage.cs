/*
 * Snapshots a storage folder's settings together with measured drive space, availability,
 * writability and a status message; unlike StorageLocation, LimitAction here is never null and
 * defaults to evicting the oldest media.
 */
namespace TgArchive.Core;

public sealed record StorageLocationUsage(
    string Id,
    string Path,
    long? LimitBytes,
    bool Enabled,
    bool IsPrimary,
    long UsedBytes,
    long FreeBytes,
    long DriveSizeBytes,
    string DriveName,
    bool IsAvailable,
    bool CanWrite,
    string Status,
    StorageLimitAction LimitAction = StorageLimitAction.EvictOldestMedia,
    bool IsConservative = false)
{
    /// <summary>
    /// Compares Status by exact string match against fixed messages and returns a localization key;
    /// any other text, even a slightly reworded message, yields null.
    /// </summary>
    public string? StatusKey => Status switch
    {
        "目录可用" => "server.folderReady",
        "目录暂时不可用，将自动使用其他目录" => "server.folderUnavailable",
        "目录无读写权限，将自动使用其他目录" => "server.folderPermissions",
        "磁盘离线或目录归属校验失败；已有媒体记录保留" => "server.folderOffline",
        "已停止写入，已有媒体仍可查看" => "server.folderWriteStopped",
        "磁盘可用空间不足，已跳过此目录" => "server.folderLowSpace",
        "已达到目录上限，自动切换其他目录" => "server.folderFull",
        _ => null,
    };
}
