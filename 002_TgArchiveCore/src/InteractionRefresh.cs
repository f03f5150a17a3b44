namespace TgArchive.Core;

/// <summary>
/// One favourite entry for a single media item of an account; State defaults to Queued so a new
/// entry starts waiting for its copy.
/// </summary>
public sealed record LocalFavoriteItem
{
    public Guid Id { get; init; }
    public Guid AccountId { get; init; }
    public string MediaId { get; init; } = "";
    public long ChatId { get; init; }
    public string? ChatTitle { get; init; }
    public long MessageId { get; init; }
    public LocalFavoriteState State { get; init; } = LocalFavoriteState.Queued;
    public bool DownloadOnCompletion { get; init; }
    public long TotalBytes { get; init; }
    public long DownloadedBytes { get; init; }
    /// <summary>
    /// PreviousPriority and PreviousDownloadState hold values kept from before the favourite was
    /// added.
    /// </summary>
    public int PreviousPriority { get; init; }
    public string? PreviousDownloadState { get; init; }
    public string? RelativePath { get; init; }
    public string? Error { get; init; }
    public DateTimeOffset CreatedAt { get; init; }
    public DateTimeOffset UpdatedAt { get; init; }
}

/// <summary>
/// One page of favourites; TotalCount counts every match, not just the Items returned at this
/// Offset and Limit.
/// </summary>
public sealed record LocalFavoritePage
{
    public IReadOnlyList<LocalFavoriteItem> Items { get; init; } = [];
    public long TotalCount { get; init; }
    public int Offset { get; init; }
    public int Limit { get; init; }
}

/// <summary>
/// Null Search, State or Kind adds no filter on that field; Limit defaults to 200 when not set.
/// </summary>
public sealed record LocalFavoriteQuery
{
    public Guid AccountId { get; init; }
    public string? Search { get; init; }
    public LocalFavoriteState? State { get; init; }
    public LocalMediaKind? Kind { get; init; }
    public int Offset { get; init; }
    public int Limit { get; init; } = 200;
}

/// <summary>
/// Pairs a favourite with a stream of its content; the caller receives the stream.
/// </summary>
public sealed record LocalFavoriteContent(LocalFavoriteItem Favorite, Stream Stream);

public sealed record LocalFavoriteStatusRequest(Guid AccountId, string MediaId);

/// <summary>
/// Favourite lookup result for one media item; FavoriteId and State are null-capable for media with
/// no favourite.
/// </summary>
public sealed record LocalFavoriteStatus
{
    public Guid AccountId { get; init; }
    public string MediaId { get; init; } = "";
    public Guid? FavoriteId { get; init; }
    public LocalFavoriteState? State { get; init; }
    public bool CanAdd { get; init; }
}
