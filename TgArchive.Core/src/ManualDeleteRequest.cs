namespace TgArchive.Core;

/// <summary>Explicit manual delete request. Previews and no-confirmation requests delete nothing.</summary>
public sealed record ManualDeleteRequest(Guid AccountId, long? ChatId, DateTimeOffset? From, DateTimeOffset? To, IReadOnlyList<string> MediaIds, bool DeleteMessages, string? Confirmation, bool DeleteContainer = false, string? MediaKind = null, bool DeleteSharedLocalCopies = false, string? StorageLocationId = null);

/// <summary>Explicit request to wipe ALL archived data for one account.</summary>
public sealed record AccountLocalDeleteRequest(Guid AccountId, string? Confirmation);

/// <summary>
/// Count of items that would be deleted. <c>SharedCacheFileCount</c> is cache files reachable
/// only through shared archived rows; permanent/local-only rows are counted separately because
/// they are intentionally not offered to cleanup.
/// </summary>
public sealed record ManualDeletePreview(long MessageCount, long MediaCount, long Bytes, bool IncludesExceptions, bool MayBeUnrecoverable, long SharedCacheFileCount = 0, long SharedMediaReferenceCount = 0, long SharedPermanentFileCount = 0, long SharedPermanentBytes = 0, long ReusedCacheFileIdCount = 0);
/// <summary>Exact on-disk authority for one cached file bound to a shared archived row.</summary>
public sealed record ManualDeleteCacheFileHint(string FileName, long SizeBytes);
/// <summary>Scopes search to the selected account/chat.</summary>
public sealed record SearchChatScope(string AccountId, string ChatId);
