/*
 * Describes a storage folder; IsPrimary holds only when Id exactly equals "primary".
 */
namespace TgArchive.Core;

public sealed record StorageLocation(
    string Id,
    string Path,
    long? LimitBytes,
    bool Enabled = true,
    StorageLimitAction? LimitAction = null)
{
    public bool IsPrimary => Id == "primary";
}
