/*
 * Decides, for each media item, whether an archive run may fetch it automatically: a null result
 * means allowed, and a string is the skip reason. Validate returns a copy with a normalized scope
 * and checked ranges, and it drops compression when preview download is off.
 * GetIneligibilityReason does not call Validate itself. UsesDownloadConditions picks the mode:
 * checklist mode accepts any one of three conditions (small size, interaction thresholds,
 * composite heat), while legacy mode runs GetSizeIneligibilityReason and then
 * GetInteractionIneligibilityReason. Both public helpers also check the mode and switches, so
 * calling them directly gives answers that match the full evaluation.
 */
namespace TgArchive.Core;

/// <summary>媒体下载条件与媒体互动阈值合并后形成的逐消息采集策略。</summary>
/// <remarks>
/// 两个条件分别保存启用状态。未显式提供启用状态时，沿用旧条件（大小值大于 0、互动阈值
/// 大于 0）以保持历史配置和内部调用的行为兼容；显式 false 可保留数值但暂不参与自动判定。
/// </remarks>
public sealed record MediaCollectionPolicy
{
    /// <summary>创建媒体采集策略。</summary>
    /// <param name="Scope">应用范围。</param>
    /// <param name="MaxSizeBytes">完整媒体大小上限；为空表示无限制。</param>
    /// <param name="MinReactionCount">“大于”该值才采集的点赞、表情反应总数阈值。</param>
    /// <param name="MinViewCount">“大于”该值才采集的查看数阈值。</param>
    /// <param name="MinForwardCount">“大于”该值才采集的转发数阈值。</param>
    /// <param name="MinReplyCount">“大于”该值才采集的引用/回复数阈值。</param>
    /// <param name="SmallAutoDownloadBytes">小媒体自动下载大小上限；为空表示沿用 <paramref name="MaxSizeBytes"/>。</param>
    /// <param name="DownloadImagesAndVideoPreviews">自动处理期间是否同步继续下载图片和视频封面、缩略图。</param>
    /// <param name="CompressImagesAndVideoPreviews">是否为图片和视频封面、缩略图生成 WebP 兼容图。</param>
    /// <param name="SmallAutoDownloadEnabled">小媒体自动下载条件的启用状态；<see langword="null"/> 时按数值兼容推断。</param>
    /// <param name="InteractionThresholdEnabled">媒体互动阈值的启用状态；<see langword="null"/> 时按阈值兼容推断。</param>
    /// <param name="CompositeHeatEnabled">是否启用适用于视频媒体的综合热度判定。</param>
    /// <param name="MinHeatScore">综合热度必须大于此值才可自动处理。</param>
    /// <param name="HeatWeights">综合热度判定使用的六类互动权重。</param>
    public MediaCollectionPolicy(
        HistoryScope Scope,
        long? MaxSizeBytes = null,
        long MinReactionCount = 0,
        long MinViewCount = 0,
        long MinForwardCount = 0,
        long MinReplyCount = 0,
        long? SmallAutoDownloadBytes = null,
        bool DownloadImagesAndVideoPreviews = true,
        bool CompressImagesAndVideoPreviews = false,
        bool? SmallAutoDownloadEnabled = null,
        bool? InteractionThresholdEnabled = null,
        bool CompositeHeatEnabled = false,
        decimal MinHeatScore = 100M,
        MediaHeatWeights? HeatWeights = null)
    {
        // The constructor only stores values and checks nothing, so negative or zero limits are
        // accepted until Validate runs.
        this.Scope = Scope;
        this.MaxSizeBytes = MaxSizeBytes;
        this.MinReactionCount = MinReactionCount;
        this.MinViewCount = MinViewCount;
        this.MinForwardCount = MinForwardCount;
        this.MinReplyCount = MinReplyCount;
        this.SmallAutoDownloadBytes = SmallAutoDownloadBytes;
        this.DownloadImagesAndVideoPreviews = DownloadImagesAndVideoPreviews;
        this.CompressImagesAndVideoPreviews = CompressImagesAndVideoPreviews;
        this.SmallAutoDownloadEnabled = SmallAutoDownloadEnabled;
        this.InteractionThresholdEnabled = InteractionThresholdEnabled;
        this.CompositeHeatEnabled = CompositeHeatEnabled;
        this.MinHeatScore = MinHeatScore;
        this.HeatWeights = HeatWeights;
    }

    /// <summary>应用范围。</summary>
    public HistoryScope Scope { get; init; }

    /// <summary>完整媒体大小上限；为空时不按大小限制。</summary>
    public long? MaxSizeBytes { get; init; }

    /// <summary>“大于”该值才采集的点赞、表情反应总数阈值。</summary>
    public long MinReactionCount { get; init; }

    /// <summary>“大于”该值才采集的查看数阈值。</summary>
    public long MinViewCount { get; init; }

    /// <summary>“大于”该值才采集的转发数阈值。</summary>
    public long MinForwardCount { get; init; }

    /// <summary>“大于”该值才采集的引用/回复数阈值。</summary>
    public long MinReplyCount { get; init; }

    /// <summary>小媒体自动下载大小上限；为空时沿用 <see cref="MaxSizeBytes"/>。</summary>
    public long? SmallAutoDownloadBytes { get; init; }

    /// <summary>为媒体积压队列中的高优先级批次补充下载图片和视频封面、缩略图。</summary>
    public bool DownloadImagesAndVideoPreviews { get; init; }

    /// <summary>为图片和视频封面、缩略图额外生成 WebP 兼容图。</summary>
    public bool CompressImagesAndVideoPreviews { get; init; }

    /// <summary>小媒体自动下载条件是否启用；<see langword="null"/> 表示沿用数值兼容语义。</summary>
    public bool? SmallAutoDownloadEnabled { get; init; }
    /// <summary>媒体互动阈值是否启用；<see langword="null"/> 表示沿用数值兼容语义。</summary>
    public bool? InteractionThresholdEnabled { get; init; }
    /// <summary>是否启用适用于视频媒体的综合热度判定；关闭时不计算热度。</summary>
    public bool CompositeHeatEnabled { get; init; }
    /// <summary>媒体必须高于此分值才满足综合热度条件；启用时门槛须大于 0 且不超过 1000000000000000。</summary>
    public decimal MinHeatScore { get; init; }
    /// <summary>综合热度权重；为空时使用六类等权重。</summary>
    public MediaHeatWeights? HeatWeights { get; init; }

    /// <summary>
    /// Any one of these switches the policy into checklist mode, where the small-file, interaction
    /// and heat conditions are alternatives and MaxSizeBytes serves only as the small-file limit
    /// of a switched-on small-file condition that has none. A policy built with only
    /// MaxSizeBytes and thresholds stays in legacy mode, where size and every threshold must all
    /// pass.
    /// </summary>
    private bool UsesDownloadConditions =>
        SmallAutoDownloadBytes is not null
        || SmallAutoDownloadEnabled is not null
        || InteractionThresholdEnabled is not null
        || CompositeHeatEnabled;


    /// <summary>使用媒体下载条件与媒体互动阈值计算非媒体扫描除外场景的自动采集策略。</summary>
    public static MediaCollectionPolicy ForScope(HistoryScope scope) =>
        new(scope.Validate(), SmallAutoDownloadBytes: 2L * 1024 * 1024, DownloadImagesAndVideoPreviews: true, CompressImagesAndVideoPreviews: false);

    /// <summary>返回一份补齐范围并校验上限的新策略。</summary>
    public MediaCollectionPolicy Validate()
    {
        // The normalized scope goes only into the returned copy; the current instance keeps its
        // original Scope.
        HistoryScope scope = Scope.Validate();
        // The pattern `is <= 0` on a nullable value lets null through as "no limit", so only an
        // explicitly set value of 0 or less throws.
        if (MaxSizeBytes is <= 0)
            throw new ArgumentOutOfRangeException(nameof(MaxSizeBytes), "媒体大小上限必须大于 0。");
        if (SmallAutoDownloadBytes is <= 0)
            throw new ArgumentOutOfRangeException(nameof(SmallAutoDownloadBytes), "自动下载大小必须大于 0。");
        // A threshold of 0 means that count is not checked, so 0 is allowed and only negative
        // values throw.
        if (MinReactionCount < 0 || MinViewCount < 0 || MinForwardCount < 0 || MinReplyCount < 0)
            throw new ArgumentOutOfRangeException(nameof(MinReactionCount), "媒体互动阈值不能小于 0。");
        // The range check runs even when heat is switched off, but 0 is rejected only when heat is
        // on. MinHeatScore 0 with CompositeHeatEnabled false passes, and the same value with it
        // true throws.
        if (MinHeatScore is < 0 or > 1_000_000_000_000_000 || (CompositeHeatEnabled && MinHeatScore == 0))
            throw new ArgumentOutOfRangeException(nameof(MinHeatScore), "启用综合热度时，门槛必须大于 0 且不超过 1000000000000000 分。");
        // Weights that were supplied are validated even when composite heat is off, so bad weights
        // fail early.
        HeatWeights?.Validate();
        if (CompositeHeatEnabled)
        {
            // When no weights are supplied, the same Default that GetIneligibilityReason falls
            // back to is the one checked here.
            MediaHeatWeights weights = HeatWeights ?? MediaHeatWeights.Default;
            // Every weight, Reply included, counts toward "at least one weight > 0".
            if (weights is { Like: 0, OtherReaction: 0, View: 0, Forward: 0, Reply: 0 })
                throw new ArgumentException("启用综合热度时，至少一项权重必须大于 0。");
        }
        // Compression survives only alongside preview download. For example, Download false with
        // Compress true yields Compress false.
        return this with
        {
            Scope = scope,
            CompressImagesAndVideoPreviews = DownloadImagesAndVideoPreviews && CompressImagesAndVideoPreviews
        };
    }


    /// <summary>小媒体自动下载、互动阈值或综合热度任一条件命中时可自动采集；均未设置时仍由大小条件和互动阈值控制。</summary>
    public string? GetIneligibilityReason(MediaRecord media, MessageInteractionStats? interaction)
    {
        // In checklist mode, each condition that passes returns null at once, so the order of the
        // three checks does not change the outcome. Only the final combined reason reaches the
        // caller.
        if (UsesDownloadConditions)
        {
            // A size of 0 or below counts as unknown and never qualifies as small. The comparison
            // is strict, so with the ForScope cutoff of 2097152 bytes, a file of exactly 2 MiB
            // does not match. Switched on without a small-file limit, it uses the maximum size.
            if (SmallAutoDownloadEnabled is not false
                && (SmallAutoDownloadBytes ?? (SmallAutoDownloadEnabled == true ? MaxSizeBytes : null)) is { } small
                && media.SizeBytes > 0
                && media.SizeBytes < small)
                return null;
            // A positive threshold is required here, so switching interaction on with every
            // threshold at 0 never qualifies, even though GetInteractionIneligibilityReason would
            // return null. Null stats count as zeros and fail any positive threshold.
            if (InteractionThresholdEnabled is not false
                && (MinReactionCount > 0 || MinViewCount > 0 || MinForwardCount > 0 || MinReplyCount > 0)
                && GetInteractionIneligibilityReason(interaction) is null)
                return null;
            // Heat is computed only for media that counts as video and only when the stats report
            // IsAvailable. The comparison is strict, so with MinHeatScore 100, a score of exactly
            // 100 does not qualify.
            if (CompositeHeatEnabled && IsVideoForHeat(media) && interaction is { IsAvailable: true }
                && (HeatWeights ?? MediaHeatWeights.Default).Calculate(interaction) > MinHeatScore)
                return null;
            // This point is reached when no enabled condition matched, including the case where
            // every condition is switched off.
            return "媒体未满足任何已勾选的自动下载条件；可手动下载";
        }
        // In legacy mode the size check comes first, so an oversize or unknown-size item reports
        // its size reason even if its interactions also fall short.
        string? sizeReason = GetSizeIneligibilityReason(media);
        if (sizeReason is not null)
            return sizeReason;
        return GetInteractionIneligibilityReason(interaction);
    }

    /// <summary>
    /// Anything auxiliary or sticker-like, by StickerFormat, RenderKind or MediaType, is excluded
    /// before any video test. For example, a record with a non-empty StickerFormat and MimeType
    /// video/webm does not count as video.
    /// </summary>
    private static bool IsVideoForHeat(MediaRecord media) => !media.IsAuxiliary
        && string.IsNullOrEmpty(media.StickerFormat)
        && !media.RenderKind.StartsWith("sticker-", StringComparison.OrdinalIgnoreCase)
        && !media.MediaType.Contains("sticker", StringComparison.OrdinalIgnoreCase)
        && (media.MimeType.StartsWith("video/", StringComparison.OrdinalIgnoreCase)
            || media.RenderKind.Contains("video", StringComparison.OrdinalIgnoreCase)
            || media.MediaType.Contains("video", StringComparison.OrdinalIgnoreCase));

    /// <summary>返回完整媒体超出上限的稳定跳过原因。</summary>
    public string? GetSizeIneligibilityReason(MediaRecord media)
    {
        // In checklist mode MaxSizeBytes is not a gate on its own, so this helper never blocks
        // there.
        if (UsesDownloadConditions)
            return null;
        // A null maximum means no size limit applies.
        if (MaxSizeBytes is not { } max)
            return null;
        // In legacy mode an unknown size of 0 or below blocks download. In checklist mode the same
        // item simply fails the small-file match.
        if (media.SizeBytes <= 0)
            return "媒体大小未知，暂不自动下载";
        // This limit is inclusive: with max 1048576, a file of exactly 1048576 bytes passes. The
        // small-file check, by contrast, uses a strict less-than.
        return media.SizeBytes <= max ? null : $"媒体大于自动下载上限（{max} 字节）";
    }

    /// <summary>返回消息互动未达到有效阈值的稳定跳过原因。</summary>
    public string? GetInteractionIneligibilityReason(MessageInteractionStats? interaction)
    {
        // Only an explicit false skips the check. Null still evaluates every positive threshold,
        // and in legacy mode this value is always null.
        if (InteractionThresholdEnabled is false)
            return null;
        // A missing stats object is replaced by zero counts, so any positive threshold then
        // produces a reason.
        MessageInteractionStats value = interaction ?? new MessageInteractionStats(0, 0, 0, 0, Array.Empty<ReactionSummary>(), DateTimeOffset.MinValue, false);
        // Every positive threshold must be strictly exceeded, and the first one that fails is
        // reported. With MinReactionCount 10, a count of 10 gives a reason and a count of 11
        // passes.
        if (MinReactionCount > 0 && value.ReactionCount <= MinReactionCount)
            return $"点赞/表情数未大于 {MinReactionCount}";
        if (MinViewCount > 0 && value.ViewCount <= MinViewCount)
            return $"查看数未大于 {MinViewCount}";
        if (MinForwardCount > 0 && value.ForwardCount <= MinForwardCount)
            return $"转发数未大于 {MinForwardCount}";
        if (MinReplyCount > 0 && value.ReplyCount <= MinReplyCount)
            return $"引用/回复数未大于 {MinReplyCount}";
        return null;
    }

    /// <summary>按构造参数顺序解构策略。</summary>
    public void Deconstruct(
        out HistoryScope Scope,
        out long? MaxSizeBytes,
        out long MinReactionCount,
        out long MinViewCount,
        out long MinForwardCount,
        out long MinReplyCount,
        out long? SmallAutoDownloadBytes,
        out bool DownloadImagesAndVideoPreviews,
        out bool CompressImagesAndVideoPreviews,
        out bool? SmallAutoDownloadEnabled,
        out bool? InteractionThresholdEnabled,
        out bool CompositeHeatEnabled,
        out decimal MinHeatScore,
        out MediaHeatWeights? HeatWeights)
    {
        // The record declares no primary constructor, so the compiler generates no Deconstruct.
        // This method supplies positional deconstruction in constructor parameter order, so a new
        // property must be added here as well as to the constructor.
        Scope = this.Scope;
        MaxSizeBytes = this.MaxSizeBytes;
        MinReactionCount = this.MinReactionCount;
        MinViewCount = this.MinViewCount;
        MinForwardCount = this.MinForwardCount;
        MinReplyCount = this.MinReplyCount;
        SmallAutoDownloadBytes = this.SmallAutoDownloadBytes;
        DownloadImagesAndVideoPreviews = this.DownloadImagesAndVideoPreviews;
        CompressImagesAndVideoPreviews = this.CompressImagesAndVideoPreviews;
        SmallAutoDownloadEnabled = this.SmallAutoDownloadEnabled;
        InteractionThresholdEnabled = this.InteractionThresholdEnabled;
        CompositeHeatEnabled = this.CompositeHeatEnabled;
        MinHeatScore = this.MinHeatScore;
        HeatWeights = this.HeatWeights;
    }
}
