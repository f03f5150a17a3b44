/*
 * Immutable records describe local favorites: a query with kind, text, sort, cursor, limit and
 * completion filter, the page of items it returns, the favorite status of one media item, and the
 * stored file details for a favorite.
 */
using System;
using System.Collections.Generic;

namespace TgArchive.Core;

public sealed record LocalFavoriteQuery(
    string Kind = "all",
    string? Query = null,
    string Sort = "addedDesc",
    string? Cursor = null,
    int Limit = 25,
    bool CompletedOnly = false)
{
    /// <summary>
    /// These init-only properties sit outside the positional constructor, so callers set them by
    /// object initializer or with-expression; otherwise Offset is 0 and State null.
    /// </summary>
    public Guid AccountId { get; init; }
    public LocalFavoriteState? State { get; init; }
    public int Offset { get; init; }
}

public sealed record LocalFavoritePage(
    IReadOnlyList<LocalFavoriteItem> Items,
    long TotalCount,
    string? NextCursor)
{
    public int Offset { get; init; }
    public int Limit { get; init; }
}

public sealed record LocalFavoriteStatusRequest(
    Guid AccountId,
    string MediaId);

public sealed record LocalFavoriteStatus(
    Guid AccountId,
    string MediaId,
    bool IsFavorite,
    Guid? FavoriteId,
    LocalFavoriteState? State,
    int ProgressPercent,
    string? Error)
{
    /// <summary>
    /// CanAdd is not a positional parameter, so it stays false unless set explicitly.
    /// </summary>
    public bool CanAdd { get; init; }
}

public sealed record LocalFavoriteContent(
    Guid FavoriteId,
    string Path,
    string FileName,
    string MimeType,
    long SizeBytes,
    string Sha256,
    string MediaKind = "");
