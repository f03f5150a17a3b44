namespace TgArchive.Core;

/// <summary>
/// Immutable records for a followed chat's collection setup, a timestamped before-and-after change
/// of text scope and media policy, and counters from a manual collection run.
/// ManualCollectionProgress has only init-only properties, so an updated count means building a new
/// instance, for example with a `with` expression.
/// </summary>
public sealed record ChatFollowSettings(
    HistoryScope HistoryScope,
    MediaCollectionPolicy MediaPolicy,
    ChatCollectionMode LegacyCollectionMode,
    HistorySyncState HistoryState,
    bool AutoDownloadMedia);

public sealed record ChatCollectionChange(
    DateTimeOffset Timestamp,
    HistoryScope OldTextScope,
    HistoryScope NewTextScope,
    MediaCollectionPolicy OldMediaPolicy,
    MediaCollectionPolicy NewMediaPolicy);

public sealed record ManualCollectionProgress
{
    public int TextMessagesScanned { get; init; }
    public int TextMessagesInserted { get; init; }
    public int TextMessagesUpdated { get; init; }
    public int TextGaps { get; init; }
    public int MediaMessagesScanned { get; init; }
    public int MediaInserted { get; init; }
    public int MediaUpdated { get; init; }
    public int MediaSkippedByAutomaticPolicy { get; init; }
    public int MediaQueued { get; init; }
}
