/*
 * Immutable records that carry storage cleanup previews and outcomes, per-directory figures, keyed
 * notices, database compaction sizes and file path resolution counts.
 */
using System.Collections.Generic;

namespace TgArchive.Core;

/// <summary>
/// Directories defaults to null, so a preview can be built without any per-directory breakdown.
/// </summary>
public sealed record CleanupPreview(
    long CurrentBytes,
    long TargetBytes,
    long ReclaimableBytes,
    IReadOnlyList<CleanupCandidate> Candidates,
    bool WouldPause,
    IReadOnlyList<CleanupDirectoryPreview>? Directories = null);

public sealed record CleanupDirectoryPreview(
    string Id,
    string Path,
    long CurrentBytes,
    long? LimitBytes,
    long TargetBytes,
    long ReclaimableBytes,
    StorageLimitAction LimitAction);

public sealed record StorageNotice(string Key, object? Args = null);

/// <summary>
/// Warning and Notices are optional and default to null when a result has none.
/// </summary>
public sealed record CleanupResult(
    long ReclaimedBytes,
    int DeletedFiles,
    bool IsPaused,
    string? PauseReason,
    string? Warning = null,
    IReadOnlyList<StorageNotice>? Notices = null);

public sealed record DatabaseCompactionPreview(long DatabaseBytes, long WalBytes, long ReclaimableBytes, double FreePageRatio);

public sealed record TdLibFilePathResolution(IReadOnlyList<string> ExistingPaths, int RequestedFileCount, int UnresolvedFileCount);
