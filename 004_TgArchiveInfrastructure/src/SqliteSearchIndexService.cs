using System.Buffers;
using System.Buffers.Binary;
using System.Runtime.CompilerServices;
using Microsoft.Data.Sqlite;
using TgArchive.Core;

namespace TgArchive.Infrastructure;

public sealed record SearchIndexSegment(
    Guid AccountId,
    string SegmentId,
    string Path,
    string Generation,
    long PublishedWatermark,
    long Count,
    string State,
    string? Error,
    string Month,
    DateTimeOffset? MinSentAt,
    DateTimeOffset? MaxSentAt);

/// <summary>
/// Backfill progress runs from BackfillAfter toward BackfillMaximum.
/// </summary>
public sealed record SearchIndexAccountStatus(
    Guid AccountId,
    string Generation,
    string State,
    string? Error,
    bool Paused,
    bool BackfillComplete,
    long BackfillAfter,
    long BackfillMaximum,
    long PublishedWatermark,
    long DocumentCount,
    int SegmentCount,
    long PendingEvents);

/// <summary>
/// Published can be lower than Processed; HasMore tells the caller to run another batch.
/// </summary>
public sealed record SearchIndexBatchResult(int Processed, int Published, bool HasMore, string State, string? Error = null);

/// <summary>
/// Defaults: batches of at most 100 events, each capped at 400 ms, and 1_073_741_824 bytes (1 GiB)
/// of free disk required.
/// </summary>
public sealed record SearchIndexOptions(
    int BatchSize = 100,
    int MaximumBatchMilliseconds = 400,
    long MinimumFreeDiskBytes = 1_073_741_824);
