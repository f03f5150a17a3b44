/*
 * Exception type that carries only a message string.
 */
namespace TgArchive.Infrastructure;

public sealed class CollectionQuotaException(string message) : Exception(message);
