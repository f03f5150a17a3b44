/*
 * Holds storage usage snapshots, per-chat exception rules and cleanup candidates as immutable
 * records, and turns prefixed pause-reason strings into an action tag and a display text.
 */
namespace TgArchive.Core;
public sealed record StorageUsage(
    long TotalBytes,
    long FreeBytes,
    long DriveSizeBytes,
    long? LimitBytes,
    bool IsPaused,
    string? PauseReason,
    IReadOnlyList<StorageCategoryUsage> Categories,
    IReadOnlyList<AccountStorageUsage> Accounts,
    long ExceptionChatCount,
    long ExceptionBytes,
    IReadOnlyList<StorageLocationUsage>? Locations = null,
    bool IsMeasured = true,
    DateTimeOffset? MeasuredAt = null,
    bool IsRefreshing = false,
    string? RefreshError = null,
    bool IsConservative = false,
    string? PrimarySpaceAction = null);

public static class StoragePauseReasons
{
    public const string Checking = "storage:checking-primary:";
    public const string Migration = "storage:migrate-primary:";

    /// <summary>
    /// Matches prefixes ordinally, so casing must match exactly; a null reason or any other prefix
    /// yields null.
    /// </summary>
    public static string? Action(string? reason) => reason?.StartsWith(Checking, StringComparison.Ordinal) == true
        ? "checking"
        : reason?.StartsWith(Migration, StringComparison.Ordinal) == true ? "migrate" : null;

    /// <summary>
    /// The two specific prefixes are tried before the generic "storage:" one, e.g.
    /// "storage:migrate-primary:disk full" gives "disk full"; other "storage:" reasons lose only
    /// that prefix, and everything else goes to CredentialMessages.PauseReason.
    /// </summary>
    public static string? Display(string? reason)
        => Action(reason) is "checking" ? reason![Checking.Length..]
        : Action(reason) is "migrate" ? reason![Migration.Length..]
        : reason?.StartsWith("storage:", StringComparison.Ordinal) == true ? reason["storage:".Length..]
        : CredentialMessages.PauseReason(reason);
}

public sealed record StorageExceptionRule(
    Guid AccountId,
    long ChatId,
    string? ChatTitle,
    DateTimeOffset CreatedAt);

/// <summary>
/// When not supplied, LocationId defaults to "primary", both extra byte counts to zero and
/// CacheOnly to false.
/// </summary>
public sealed record CleanupCandidate(
    string MediaId,
    Guid AccountId,
    long ChatId,
    string? ChatTitle,
    string? FileName,
    long SizeBytes,
    DateTimeOffset PublishedAt,
    string LocationId = "primary",
    long ArchivedBytes = 0,
    long PrimaryCacheBytes = 0,
    bool CacheOnly = false);
