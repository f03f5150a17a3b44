/*
 * Immutable positional records that carry input values, some typed with TgArchive.Core enums and
 * records; nullable members default to null, so callers may omit them.
 */
using TgArchive.Core;

namespace TgArchive.Server;

/// <summary>
/// Start defaults to true here but to false in HistoryScopeRequest.
/// </summary>
public sealed record FollowChatRequest(HistoryScope? HistoryScope = null, MediaCollectionPolicy? MediaPolicy = null, bool Start = true, long? ReplaceChatId = null);
public sealed record HistoryScopeRequest(HistoryScopeMode Mode, int? Value = null, bool Start = false, MediaCollectionPolicy? MediaPolicy = null, DateTimeOffset? From = null, DateTimeOffset? To = null);
public sealed record StorageExceptionRequest(Guid AccountId, long ChatId);
public sealed record StorageMoveRequest(string ExpectedSource, string TargetPath, bool RemoveSource);
public sealed record ManualCredentialRequest(int ApiId, string ApiHash);
public sealed record CredentialDevicePollRequest(string DeviceCode);
/// <summary>
/// Every member except Enabled is nullable and has no default.
/// </summary>
public sealed record SemanticSettingsRequest(bool Enabled, string? BaseUrl, string? Model, int? Dimensions, string? ApiKey);
