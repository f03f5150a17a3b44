/*
 * Pairs an account's total stored bytes with the share counted as protected.
 */
namespace TgArchive.Core;

public sealed record AccountStorageUsage(
    Guid AccountId,
    string AccountName,
    long Bytes,
    long ProtectedBytes);
