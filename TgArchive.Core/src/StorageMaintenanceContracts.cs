/*
 * Immutable records pairing a cleanup request for one account with its preview of scanned,
 * protected and reclaimable cache, database and permanent-media sizes.
 */
namespace TgArchive.Core;

public sealed record ResidualStorageCleanupRequest(
    Guid AccountId,
    string Confirmation = "",
    bool AllowUnverifiedReferences = false,
    string RiskConfirmation = "");

public sealed record ResidualStorageCleanupPreview(
    Guid AccountId,
    long ScannedCacheBytes,
    int ScannedCacheFiles,
    long ProtectedCacheBytes,
    int ProtectedCacheFiles,
    long ReclaimableCacheBytes,
    int ReclaimableCacheFiles,
    long DatabaseBytes,
    long ReclaimableDatabaseBytes,
    bool CanRun,
    string BlockReason,
    int UnverifiedReferenceCount = 0,
    long UnverifiedCandidateCacheBytes = 0,
    int UnverifiedCandidateCacheFiles = 0,
    bool CanRunWithRiskConfirmation = false,
    long ScannedPermanentMediaBytes = 0,
    int ScannedPermanentMediaFiles = 0,
    long ProtectedPermanentMediaBytes = 0,
    int ProtectedPermanentMediaFiles = 0,
    long ReclaimablePermanentMediaBytes = 0,
    int ReclaimablePermanentMediaFiles = 0,
    StorageNotice BlockNotice = null)
{
    /// <summary>
    /// Replaces the compiler-generated property for this positional parameter; the initializer is
    /// what copies the constructor argument, so dropping it would leave BlockNotice null whatever
    /// was passed.
    /// </summary>
    public StorageNotice BlockNotice { get; init; } = BlockNotice;
}
