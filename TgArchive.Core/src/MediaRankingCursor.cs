/*
 * Builds opaque paging cursors for a ranked media gallery. A cursor stores the sort key's value
 * and tie-break fields taken from the last item, encoded as Base64 JSON.
 */
using System.Text.Json;

namespace TgArchive.Core;

public sealed record MediaRankingCursor(
    string Sort,
    long Count,
    double HeatScore,
    DateTimeOffset? DownloadedAt,
    DateTimeOffset SentAt,
    Guid AccountId,
    string MediaId)
{
    /// <summary>
    /// Null or unrecognised sort names fall back to reactions.
    /// </summary>
    public static string NormalizeSort(string? sort) => sort?.Trim().ToLowerInvariant() switch
    {
        "views" => "views",
        "forwards" => "forwards",
        "replies" => "replies",
        "heat" => "heat",
        "recent" => "recent",
        "downloaded" => "downloaded",
        _ => "reactions"
    };

    public static MediaRankingCursor From(MediaGalleryItem item, string sort)
    {
        // The heat, recent and downloaded sorts also store the reaction count, and they rely on
        // the other fields for ordering.
        var count = sort switch
        {
            "views" => item.Interaction.ViewCount,
            "forwards" => item.Interaction.ForwardCount,
            "replies" => item.Interaction.ReplyCount,
            _ => item.Interaction.ReactionCount
        };
        return new(sort, count, item.HeatScore, item.DownloadedAt, item.SentAt, item.AccountId, item.MediaId);
    }

    public string Encode() => Convert.ToBase64String(JsonSerializer.SerializeToUtf8Bytes(this));

    public static MediaRankingCursor? Decode(string value, string sort)
    {
        try
        {
            MediaRankingCursor? cursor = JsonSerializer.Deserialize<MediaRankingCursor>(
                Convert.FromBase64String(value));
            // A cursor made for a different sort, or one without a media id, is rejected, and so
            // is malformed Base64 or JSON.
            return cursor?.Sort == sort && !string.IsNullOrEmpty(cursor.MediaId) ? cursor : null;
        }
        catch (FormatException)
        {
            return null;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
