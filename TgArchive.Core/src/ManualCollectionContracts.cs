/*
 * Enums for manual collection kind, text or media, and job lifecycle.
 */
namespace TgArchive.Core;

public enum ManualCollectionKind
{
    Text,
    Media
}

public enum ManualCollectionJobState
{
    Queued,
    Running,
    DrainingMedia,
    Paused,
    Completed,
    Cancelled,
    Failed
}
