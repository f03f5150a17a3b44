namespace TgArchive.Core;

/// <summary>One newly scanned message checkpoint used to derive a manual-run replacement watermark.</summary>
public sealed record ManualCollectionMessageCheckpoint(
    long MessageId,
    DateTimeOffset SentAt,
    bool HasMedia);

/// <summary>The media eligibility facts needed by the live history collection loop.</summary>
public sealed record ManualCollectionMediaCandidate(
    long MessageId,
    DateTimeOffset SentAt,
    MessageInteractionStats Interaction);

/// <summary>
///     Aggregate media delivery truth for one provider-history run.
/// </summary>
public sealed record HistoryRunMediaStatus(
    long Total,
    long Ready,
    long Failed,
    long Pending)
{
    /// <summary>
    /// Terminal only once nothing is pending; Ready and Failed are not compared with Total, so a
    /// run with zero Total and zero Pending counts as terminal.
    /// </summary>
    public bool IsTerminal => Pending == 0;
}
