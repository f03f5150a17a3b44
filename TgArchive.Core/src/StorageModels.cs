/*
 * Plain records carry storage figures per chat, paged media listings, a storage policy with its
 * defaults, and per-category usage. Only two members compute anything: the Default policy and
 * LabelKey.
 */
namespace TgArchive.Core;

public sealed record ChatStorageUsage(
    Guid AccountId,
    long ChatId,
    string ChatTitle,
    ChatKind Kind,
    bool IsFollowed,
    bool IsStorageException,
    long MessageCount,
    long MediaCount,
    long ImageCount,
    long VideoCount,
    long OtherMediaCount,
    long MediaBytes,
    long ImageBytes,
    long VideoBytes,
    long OtherMediaBytes,
    DateTimeOffset? FirstMessageAt,
    DateTimeOffset? LastMessageAt);

public sealed record ChatStorageMediaPage(
    IReadOnlyList<MediaGalleryItem> Items,
    long TotalCount,
    long TotalBytes,
    int? NextOffset);

public sealed record StoragePolicy(
    long? LimitBytes,
    StorageLimitAction LimitAction,
    double CleanupTargetRatio,
    long MinimumFreeBytes,
    double MinimumFreeRatio,
    int DownloadConcurrency)
{
    /// <summary>
    /// The default sets no byte limit, evicts the oldest media at the limit, and keeps at least 5L
    /// * 1024 * 1024 * 1024 = 5,368,709,120 bytes free with a free ratio of 0. It runs three
    /// concurrent downloads.
    /// </summary>
    public static StoragePolicy Default { get; } = new(
        null,
        StorageLimitAction.EvictOldestMedia,
        0.9,
        5L * 1024 * 1024 * 1024,
        0,
        3);
}

public sealed record StorageCategoryUsage(
    string Category,
    long Bytes,
    long ItemCount)
{
    /// <summary>
    /// Only these exact Category strings map to a label key; any other category, including one that
    /// differs by a single character, gives null.
    /// </summary>
    public string? LabelKey => Category switch
    {
        "聊天归档媒体（非收藏）" => "server.archivedChatMedia",
        "本地收藏库" => "server.localFavorites",
        "临时与自毁媒体" => "server.temporaryMedia",
        "TDLib 下载缓存" => "server.tdlibCache",
        "TDLib 账号数据" => "server.tdlibAccounts",
        "数据库与索引" => "server.databasesAndIndexes",
        _ => null
    };
}
