/*
 * Estimates how far a history scan has progressed toward an expected message count, based on the
 * scope mode and the timestamps covered so far. A finished run reports exactly 100 percent, and a
 * message-count scope divides by its fixed target. A day or date-range scope extrapolates from the
 * time span already scanned. If no estimate can be made, the count and percent stay null.
 */
namespace TgArchive.Core;

public sealed record HistoryMessageProgress(
    long? ExpectedMessageCount,
    double? ProgressPercent,
    bool IsMessageCountEstimated,
    DateTimeOffset? RunScannedThroughAt)
{
    public static HistoryMessageProgress Calculate(
        HistoryScope scope,
        long processedMessageCount,
        DateTimeOffset? anchorAt,
        DateTimeOffset? cutoffAt,
        DateTimeOffset? scannedThroughAt,
        bool complete)
    {
        // Negative counts are clamped to zero, so a stray negative input can never produce a
        // negative percent.
        var processed = Math.Max(0L, processedMessageCount);
        if (complete)
        {
            return new(processed, 100d, false, scannedThroughAt);
        }

        if (scope.Mode == HistoryScopeMode.RecentMessages
            && scope.Value is > 0)
        {
            // The fixed target is the expected count, and the percent is capped below 100 until
            // the run completes, e.g. 250 of 500 gives 50 percent.
            return new(scope.Value.Value, Math.Min(99.9d, (processed * 100d) / scope.Value.Value), false, scannedThroughAt);
        }

        var pending = new HistoryMessageProgress(null, null, false, scannedThroughAt);
        // Fewer than 20 messages, or a missing newest or oldest timestamp, gives too little data
        // to extrapolate.
        if (scope.Mode is not (HistoryScopeMode.RecentDays or HistoryScopeMode.DateRange)
            || processed < 20
            || processed == long.MaxValue
            || anchorAt is not { } newest
            || scannedThroughAt is not { } oldest)
        {
            return pending;
        }

        var cutoff = scope.Mode == HistoryScopeMode.DateRange ? scope.From : cutoffAt;
        // A date range ending before the newest message measures only from that end, not from the
        // true newest message.
        if (scope.Mode == HistoryScopeMode.DateRange && scope.To is { } intentionalEnd && intentionalEnd < newest)
        {
            newest = intentionalEnd;
        }

        // The scanned range must lie inside the window between the boundary and the newest
        // message.
        if (cutoff is not { } boundary || newest <= boundary || oldest < boundary || oldest > newest)
        {
            return pending;
        }

        var observedSpan = (newest - oldest).Ticks;
        if (observedSpan < TimeSpan.FromMinutes(1).Ticks)
        {
            return pending;
        }

        var remainingSpan = newest - boundary;
        // A 10-day window with 2 days scanned and 40 messages gives ceil(10/2*40)=200 expected,
        // which is 20 percent.
        var estimatedTotal = Math.Ceiling((decimal)remainingSpan.Ticks / observedSpan * processed);
        var expected = Math.Max(
            processed + 1,
            (long)Math.Min(estimatedTotal, long.MaxValue));
        return new(expected, Math.Min(99.9d, (processed * 100d) / expected), true, scannedThroughAt);
    }
}
