/*
 * Immutable record pairing an account's balance with a points cost, minutes and request details.
 */
namespace TgArchive.Infrastructure;

public sealed record GridPointQuote(
    int AccountId,
    int Balance,
    int PointsCost,
    int Minutes,
    string RequestId,
    string Website,
    bool Pending);
