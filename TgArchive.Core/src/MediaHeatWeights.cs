/*
 * Turns a message's interaction statistics into a weighted heat score, with separate weights for
 * likes, other reactions, views, forwards and replies.
 */
namespace TgArchive.Core;

public sealed record MediaHeatWeights(
    decimal Like = 1m,
    decimal OtherReaction = 1m,
    decimal View = 0.01m,
    decimal Forward = 0.5m,
    decimal Reply = 6m)
{
    public static MediaHeatWeights Default { get; } = new();

    public MediaHeatWeights Validate()
    {
        if (new[] { Like, OtherReaction, View, Forward, Reply }
            .Any(value => value is < 0 or > 1_000_000m))
        {
            throw new ArgumentOutOfRangeException(nameof(Like), "热度权重必须在 0 到 1000000 分之间。");
        }

        return this;
    }

    public decimal Calculate(MessageInteractionStats? stats)
    {
        // Null or unavailable stats score zero rather than failing.
        if (stats is not { IsAvailable: true })
        {
            return 0m;
        }

        decimal known = 0, other = 0;
        foreach (var reaction in stats.Reactions)
        {
            // Only emoji thumbs-up keys, with or without the U+FE0F variation selector or a skin
            // tone, count as likes.
            var exactLike = reaction.Key.StartsWith("emoji:", StringComparison.Ordinal)
                && reaction.Key[6..].Replace("\uFE0F", "", StringComparison.Ordinal)
                    is "👍" or "👍🏻" or "👍🏼" or "👍🏽" or "👍🏾" or "👍🏿";
            if (exactLike)
            {
                known += Math.Max(0L, reaction.Count);
            }
            else
            {
                other += Math.Max(0L, reaction.Count);
            }
        }

        // Reactions in the total but not in the per-key breakdown count as other, e.g. total 10
        // with 4 likes and 3 others adds 3 more.
        other += Math.Max(0m, stats.ReactionCount - known - other);
        return known * Like
            + other * OtherReaction
            + Math.Max(0L, stats.ViewCount) * View
            + Math.Max(0L, stats.ForwardCount) * Forward
            + Math.Max(0L, stats.ReplyCount) * Reply;
    }
}
