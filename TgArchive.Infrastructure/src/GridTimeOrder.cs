/*
 * Immutable value record holding a request id, points cost, minutes and applied flag.
 */
namespace TgArchive.Infrastructure;

public sealed record GridTimeOrder(string RequestId, int PointsCost, int Minutes, bool Applied);
