/*
 * Enums for a media item's local state and for the action taken at a storage limit.
 */
namespace TgArchive.Core;

public enum LocalMediaState
{
    Pending,
    Downloading,
    Downloaded,
    Paused,
    Failed,
    Cancelled,
    EvictedByQuota,
    DeletedByUser,
    Expired,
    DeferredByPolicy,
    Unavailable,
    Superseded
}

public enum StorageLimitAction
{
    EvictOldestMedia,
    PauseOnly
}
