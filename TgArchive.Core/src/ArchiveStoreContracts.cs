/*
 * Declares the storage contracts for the archive, together with the enums that those contracts and
 * their callers use for ordering, scope, completion and sync status. IArchiveStore holds one
 * account's data: chats, folders, messages, media and download state, history and manual
 * collection runs, cleanup, relocation and manual deletion. IArchiveStoreFactory hands out an
 * IArchiveStore for a given account id and can drop it again. IHostStore holds state above any
 * single account: accounts, storage policy and locations, the change log, pairing codes and
 * devices, UI preferences, and interaction refresh and hot download jobs. IChangeNotifier
 * publishes a named event tagged with optional account, chat, message and task details.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace TgArchive.Core;

/// <summary>
/// Ways to reorder a chat in the collection list, passed to MoveCollectionChatAsync. Each member
/// has an explicit number, so reordering the members does not change any numeric value already
/// stored or sent.
/// </summary>
public enum CollectionOrderAction
{
    Up = 0,
    Down = 1,
    Top = 2,
}

/// <summary>
/// Why a history run finished, passed as a nullable value to UpdateHistoryRunProgressAsync next to
/// its scopeComplete flag. Its numbers line up with HistoryScopeMode: FullHistory and AllHistory
/// are 0, MessageLimit and RecentMessages are 1, DayLimit and RecentDays are 2, and both enums use
/// DateRange for 3.
/// </summary>
public enum HistoryCompletionReason
{
    FullHistory = 0,
    MessageLimit = 1,
    DayLimit = 2,
    DateRange = 3,
}

/// <summary>
/// How far back history collection reaches. Any numeric cast to or from HistoryCompletionReason
/// depends on the member-by-member line-up noted there, so renumbering one enum alone would break
/// such a cast.
/// </summary>
public enum HistoryScopeMode
{
    AllHistory = 0,
    RecentMessages = 1,
    RecentDays = 2,
    DateRange = 3,
}

/// <summary>
/// Per-chat sync status, set through UpdateSyncStateAsync, whose optional error string goes with
/// it. The explicit numbers stay fixed when members are added or reordered.
/// </summary>
public enum HistorySyncState
{
    Waiting = 0,
    Syncing = 1,
    DrainingMedia = 2,
    Completed = 3,
    Stopped = 4,
    Failed = 5,
}

/// <summary>
/// How a hot download run was started. The numbers are explicit, like the other enums here, so
/// inserting a member does not shift the existing ones.
/// </summary>
public enum HotDownloadRunMode
{
    CurrentData = 0,
    RefreshedData = 1,
    Scheduled = 2,
}

/// <summary>
/// Archive storage for a single account, identified by AccountId. Several methods declare optional
/// parameters after their CancellationToken. A caller who wants to set those parameters has to pass
/// the token by position first, or else name the parameters.
/// </summary>
public interface IArchiveStore
{
    /// <summary>
    /// Fixed for each store instance; it is the same Guid that IArchiveStoreFactory.For receives.
    /// </summary>
    System.Guid AccountId { get; }
    Task InitializeAsync(CancellationToken cancellationToken = default);
    Task UpsertChatAsync(ChatSummary chat, CancellationToken cancellationToken = default);
    /// <summary>
    /// All filters are optional, and null means no filter. Because refreshableMediaOnly comes after
    /// the token, callers usually set it by name.
    /// </summary>
    Task<IReadOnlyList<ChatSummary>> GetChatsAsync(bool? followed = null, string? query = null, int? folderId = null, CancellationToken cancellationToken = default, bool refreshableMediaOnly = false);
    /// <summary>
    /// The nullable return means a caller has to handle the case where no chat is found.
    /// </summary>
    Task<ChatSummary?> GetChatAsync(long chatId, CancellationToken cancellationToken = default);
    Task SetFollowedAsync(long chatId, bool followed, CancellationToken cancellationToken = default);
    /// <summary>
    /// This method and the three that follow take a CancellationToken with no default, so every
    /// caller must supply one.
    /// </summary>
    Task<IReadOnlyList<CollectionSlot>> GetCollectionSlotsAsync(CancellationToken ct);
    Task SetCollectionSlotsAsync(IReadOnlyCollection<long> selected, CancellationToken ct);
    Task<bool> IsCollectionHeldAsync(long chatId, CancellationToken ct);
    /// <summary>
    /// The optional replaceChatId names a chat to swap out. The bool result tells the caller
    /// whether the join was accepted, and the start flag is passed through as given.
    /// </summary>
    Task<bool> JoinCollectionAsync(long chatId, long? replaceChatId, HistoryScope scope, MediaCollectionPolicy mediaPolicy, bool start, CancellationToken ct);
    /// <summary>
    /// The bool result reports whether the move took place. It is worth checking, since a move such
    /// as Up may have nowhere to go.
    /// </summary>
    Task<bool> MoveCollectionChatAsync(long chatId, CollectionOrderAction action, CancellationToken cancellationToken = default);
    Task SetCollectionModeAsync(long chatId, ChatCollectionMode mode, CancellationToken cancellationToken = default);
    Task ReplaceChatFoldersAsync(IReadOnlyList<ChatFolderSummary> folders, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<ChatFolderSummary>> GetChatFoldersAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// Takes a map from folder id to order for one chat, and replaces the chat's whole membership
    /// set. SetChatFolderMembershipAsync below sets only a single folder and order.
    /// </summary>
    Task ReplaceChatFolderMembershipsAsync(long chatId, IReadOnlyDictionary<int, long> folderOrders, CancellationToken cancellationToken = default);
    Task SetChatFolderMembershipAsync(long chatId, int folderId, long order, CancellationToken cancellationToken = default);
    /// <summary>
    /// The preserveVersion flag has no default, so each caller must decide whether the existing
    /// version record is kept.
    /// </summary>
    Task UpsertMessageAsync(MessageRecord message, bool preserveVersion, CancellationToken cancellationToken = default);
    Task UpdateMessageInteractionAsync(long chatId, long messageId, MessageInteractionStats interaction, CancellationToken cancellationToken = default);
    Task<MessageRecord?> GetMessageAsync(long chatId, long messageId, CancellationToken cancellationToken = default);
    Task MarkMessagesDeletedAsync(long chatId, IReadOnlyCollection<long> messageIds, DateTimeOffset deletedAt, CancellationToken cancellationToken = default);
    Task ScrubExpiredMessageAsync(long chatId, long messageId, DateTimeOffset expiredAt, CancellationToken cancellationToken = default);
    /// <summary>
    /// Pages messages with an opaque string cursor, and the returned MessagePage carries the page.
    /// Both a single senderId and a senderIds collection exist, and the collection comes after the
    /// token, so it is passed by name.
    /// </summary>
    Task<MessagePage> GetMessagesAsync(long chatId, string? cursor, int limit, bool readyOnly = false, string? senderId = null, CancellationToken cancellationToken = default, IReadOnlyCollection<string>? senderIds = null);
    /// <summary>
    /// Returns a message id together with its timestamp, or null when the lookup gives nothing for
    /// that time.
    /// </summary>
    Task<(long MessageId, DateTimeOffset Timestamp)?> FindMessageAtTimeAsync(long chatId, DateTimeOffset at, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<FocusedSenderRecord>> GetFocusedSendersAsync(CancellationToken cancellationToken = default);
    Task<FocusedSenderRecord> AddFocusedSenderAsync(string senderId, CancellationToken cancellationToken = default);
    Task RemoveFocusedSenderAsync(string senderId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Returns a flat list of messages around messageId. GetMessageContextPageAsync on the next
    /// line takes the same arguments but returns a MessagePage instead.
    /// </summary>
    Task<IReadOnlyList<MessageRecord>> GetMessageContextAsync(long chatId, long messageId, int before, int after, CancellationToken cancellationToken = default);
    Task<MessagePage> GetMessageContextPageAsync(long chatId, long messageId, int before, int after, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<MessageVersionRecord>> GetMessageVersionsAsync(long chatId, long messageId, CancellationToken cancellationToken = default);
    /// <summary>
    /// The exact and full-text searches share one SearchRequest shape and one SearchHit result
    /// type, so a caller can switch between them without changing its types.
    /// </summary>
    Task<IReadOnlyList<SearchHit>> SearchExactAsync(SearchRequest request, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<SearchHit>> SearchFullTextAsync(SearchRequest request, CancellationToken cancellationToken = default);
    Task UpsertMediaAsync(MediaRecord media, CancellationToken cancellationToken = default);
    Task<MediaRecord?> GetMediaAsync(string mediaId, CancellationToken cancellationToken = default);
    /// <summary>
    /// The nullable result lets a caller tell whether a historical copy was restored.
    /// </summary>
    Task <MediaRecord?>TryRestoreHistoricalMediaCopyAsync(string mediaId, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<DownloadTaskInfo>> GetDownloadsAsync(CancellationToken cancellationToken = default);
    Task<DownloadTaskPage> GetDownloadTasksAsync(DownloadTaskQuery query, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<DownloadTaskInfo>> GetRelatedDownloadsAsync(string mediaId, CancellationToken cancellationToken = default);
    /// <summary>
    /// The parameters after the token include a chat subset, heat weights and a MediaRankingCursor.
    /// Passing the cursor's value lets the caller continue a ranked listing from where the last
    /// page ended.
    /// </summary>
    Task<IReadOnlyList<MediaGalleryItem>> GetMediaGalleryAsync(string kind, string sort, long? chatId, int limit, string availability = "all", DateTimeOffset? downloadedAfter = null, CancellationToken cancellationToken = default, IReadOnlyCollection<long>? selectedChatIds = null, MediaHeatWeights? heatWeights = null, MediaRankingCursor? after = null);
    Task<IReadOnlyList<InteractionRefreshCandidate>> GetInteractionRefreshCandidatesAsync(string kind, bool onlyMissing, DateTimeOffset? staleBefore = null, CancellationToken cancellationToken = default, IReadOnlyCollection<long>? selectedChatIds = null);
    Task<IReadOnlyList<InteractionRefreshCandidate>> GetInteractionRefreshCandidatesByMediaIdsAsync(IReadOnlyCollection<string> mediaIds, CancellationToken cancellationToken = default);
    Task UpdateInteractionRefreshStateAsync(long chatId, long messageId, InteractionRefreshState state, string? error = null, CancellationToken cancellationToken = default);
    /// <summary>
    /// Returns a read-only set of strings rather than a count, so the caller gets identities back
    /// instead of a plain number.
    /// </summary>
    Task<IReadOnlySet<string>> QueueHotMediaAsync(IReadOnlyCollection<string> mediaIds, DateTimeOffset selectedAt, CancellationToken cancellationToken = default);
    Task SetMediaDownloadOriginAsync(string mediaId, MediaDownloadOrigin origin, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<MediaRecord>> GetPendingMediaAsync(int limit, CancellationToken cancellationToken = default);
    Task<long> GetAutomaticMediaBacklogCountAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// A null chatId leaves the call unscoped, while a given chatId limits it to that chat. The
    /// returned long is a count.
    /// </summary>
    Task<long> DeferPausedAutomaticMediaAsync(long? chatId = null, CancellationToken cancellationToken = default);
    Task ResetInterruptedDownloadsAsync(bool includeFailed, CancellationToken cancellationToken = default);
    /// <summary>
    /// Records new Telegram file details for a media item and returns the resulting record. The
    /// result can be null, so callers must check it.
    /// </summary>
    Task<MediaRecord?> UpdateMediaFileReferenceAsync(string mediaId, int telegramFileId, string mediaType, string? fileName, string? mimeType, long sizeBytes, CancellationToken cancellationToken = default);
    Task<int> ReconcileMediaDownloadRecordsAsync(CancellationToken cancellationToken = default);
    Task<bool> MarkMediaUnavailableAsync(string mediaId, string reason, CancellationToken cancellationToken = default);
    Task InvalidateLocalMediaAsync(string mediaId, string error, CancellationToken cancellationToken = default);
    /// <summary>
    /// Only state and downloadedBytes are required. Every other detail, such as path, hash, error
    /// or total size, is optional and defaults to null.
    /// </summary>
    Task UpdateMediaStateAsync(string mediaId, LocalMediaState state, long downloadedBytes, long? totalBytes = null, string? localRelativePath = null, string? sha256 = null, string? error = null, CancellationToken cancellationToken = default);
    Task UpdateMediaProgressAsync(string mediaId, long downloadedBytes, long? totalBytes = null, CancellationToken cancellationToken = default);
    Task UpdateTdLibCacheBytesAsync(int telegramFileId, long cacheBytes, CancellationToken cancellationToken = default);
    Task ResetDownloadAsync(string mediaId, CancellationToken cancellationToken = default);
    /// <summary>
    /// The excepted chat set is required, and limit caps the result. locationIds comes after the
    /// token and is optional.
    /// </summary>
    Task<IReadOnlyList<CleanupCandidate>> GetCleanupCandidatesAsync(IReadOnlySet<long> exceptedChatIds, int limit, CancellationToken cancellationToken = default, IReadOnlySet<string>? locationIds = null);
    Task<IReadOnlyDictionary<long,long>> GetMediaUsageByChatAsync(CancellationToken cancellationToken = default);
    Task<IReadOnlyList<ChatStorageUsage>> GetChatStorageUsageAsync(IReadOnlySet<long> exceptedChatIds, string? query = null, string? sort = null, CancellationToken cancellationToken = default);
    /// <summary>
    /// offset and limit page the results. storageLocationId and heatWeights come after the token
    /// and are optional.
    /// </summary>
    Task<ChatStorageMediaPage> GetChatStorageMediaAsync(long chatId, string kind, string sort, DateTimeOffset? from, DateTimeOffset? to, int offset, int limit, CancellationToken cancellationToken = default, string? storageLocationId = null, MediaHeatWeights? heatWeights = null);
    Task MarkMediaEvictedAsync(string mediaId, DateTimeOffset evictedAt, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<MessageRecord>> GetExpiredMessagesAsync(DateTimeOffset now, int limit, CancellationToken cancellationToken = default);
    Task<HistorySyncCheckpoint?> GetSyncCheckpointAsync(long chatId, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<SyncTaskInfo>> GetSyncTasksAsync(CancellationToken cancellationToken = default);
    Task SetHistoryScopeAsync(long chatId, HistoryScope scope, bool resetRun = false, CancellationToken cancellationToken = default);
    Task SetCollectionPolicyAsync(long chatId, HistoryScope textScope, MediaCollectionPolicy mediaPolicy, bool resetRun = false, CancellationToken cancellationToken = default);
    /// <summary>
    /// Every progress field is required, though many of them are nullable. Callers therefore pass a
    /// full snapshot of the run on each update: anchor, cutoffs, cursor, count, completion flag and
    /// reason.
    /// </summary>
    Task UpdateHistoryRunProgressAsync(long chatId, long? anchorMessageId, DateTimeOffset? anchorAt, DateTimeOffset? cutoffAt, DateTimeOffset? mediaCutoffAt, long? cursorMessageId, long processedMessageCount, bool scopeComplete, HistoryCompletionReason? completionReason, CancellationToken cancellationToken = default);
    Task ApplyMediaCollectionPolicyAsync(IReadOnlyDictionary<string,string?> decisions, CancellationToken cancellationToken = default);
    /// <summary>
    /// automaticOnly comes after the token and defaults to false.
    /// </summary>
    Task SetPreviewCompressionAsync(IReadOnlyCollection<string> mediaIds, bool compress, CancellationToken cancellationToken = default, bool automaticOnly = false);
    Task<bool> GetPreviewCompressionAsync(string mediaId, CancellationToken cancellationToken = default);
    Task ClearHistoryRunMediaAsync(long chatId, CancellationToken cancellationToken = default);
    /// <summary>
    /// The bool result reports the outcome for that message id, so a caller can act on it, for
    /// example when counting processed messages.
    /// </summary>
    Task<bool> TrackHistoryRunMessageAsync(long chatId, long messageId, CancellationToken cancellationToken = default);
    Task<long> GetHistoryRunMessageCountAsync(long chatId, CancellationToken cancellationToken = default);
    Task TrackHistoryRunMediaAsync(long chatId, IReadOnlyCollection<string> mediaIds, CancellationToken cancellationToken = default);
    Task<HistoryRunMediaStatus> GetHistoryRunMediaStatusAsync(long chatId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Returns nothing. The archived-media variant on the next line returns a
    /// ManualCollectionRunCheckpoint, so callers of that variant use the checkpoint it returns
    /// rather than the one they passed in.
    /// </summary>
    Task SaveManualCollectionRunAsync(ManualCollectionRunCheckpoint run, CancellationToken cancellationToken = default);
    Task<ManualCollectionRunCheckpoint> SaveArchivedMediaCollectionRunAsync(ManualCollectionRunCheckpoint run, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<ManualCollectionRunCheckpoint>> GetManualCollectionRunsAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// Of the given message ids, returns the set that is tracked under the job's Guid.
    /// </summary>
    Task<IReadOnlySet<long>> GetTrackedManualCollectionMessageIdsAsync(Guid jobId, IReadOnlyCollection<long> messageIds, CancellationToken cancellationToken = default);
    /// <summary>
    /// The manual collection calls from here down are keyed by a job Guid, while the history run
    /// calls above are keyed by chat id.
    /// </summary>
    Task<long> TrackManualCollectionMessagesAsync(Guid jobId, IReadOnlyCollection<ManualCollectionMessageCheckpoint> messages, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<ManualCollectionMediaCandidate>> GetManualCollectionMediaCandidatesAsync(Guid jobId, CancellationToken cancellationToken = default);
    Task TrackManualCollectionMediaAsync(Guid jobId, IReadOnlyCollection<string> mediaIds, CancellationToken cancellationToken = default);
    Task<HistoryRunMediaStatus> GetManualCollectionMediaStatusAsync(Guid jobId, CancellationToken cancellationToken = default);
    /// <summary>
    /// expectedMessageCount is optional. The oldest and newest ids may be null.
    /// </summary>
    Task SaveSyncCheckpointAsync(long chatId, long? oldestMessageId, long? newestMessageId, bool historyComplete, long? expectedMessageCount = null, CancellationToken cancellationToken = default);
    Task ResetHistorySyncAsync(long chatId, CancellationToken cancellationToken = default);
    Task UpdateSyncStateAsync(long chatId, HistorySyncState state, string? error = null, CancellationToken cancellationToken = default);
    Task<ManualDeletePreview> PreviewManualDeleteAsync(ManualDeleteRequest request, IReadOnlySet<long> exceptedChatIds, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<int>> GetManualDeleteTelegramFileIdsAsync(ManualDeleteRequest request, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<ManualDeleteCacheFileHint>> GetManualDeleteCacheFileHintsAsync(ManualDeleteRequest request, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<string>> GetManualDeleteMediaPathsAsync(ManualDeleteRequest request, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<int>> GetRetainedTelegramFileIdsAsync(CancellationToken cancellationToken = default);
    Task<IReadOnlyList<string>> GetRetainedPermanentMediaPathsAsync(CancellationToken cancellationToken = default);
    Task<IReadOnlyList<MediaRecord>> GetMediaForRelocationAsync(string locationId, int limit, CancellationToken cancellationToken = default, MediaRecord? after = null);
    /// <summary>
    /// This method and the two that follow pair a stored and a current Telegram file id with a path
    /// and a SHA-256 hash. None of the three gives its token a default.
    /// </summary>
    Task<bool> AttachVerifiedCacheArchiveAsync(MediaRecord media, string relativePath, string sha256, long bytes, CancellationToken cancellationToken);
    Task<bool> CanReleaseArchivedCacheAsync(int storedId, int currentId, string relativePath, string sha256, long bytes, CancellationToken cancellationToken);
    Task ClearArchivedCacheBytesAsync(int storedId, int currentId, string relativePath, string sha256, CancellationToken cancellationToken);
    Task<long> RelocateMediaReferencesAsync(string previousPath, string nextPath, CancellationToken cancellationToken = default);
    Task<DatabaseCompactionPreview> GetDatabaseCompactionPreviewAsync(CancellationToken cancellationToken = default);
    Task<long> CompactDatabaseAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// Returns three separate counts, one each for messages, media and children.
    /// </summary>
    Task<(long DeletedMessages,long DeletedMedia,long DeletedChildren)> ExecuteManualDeleteAsync(ManualDeleteRequest request, CancellationToken cancellationToken = default);
    Task SeedDemoDataAsync(CancellationToken cancellationToken = default);
}

/// <summary>
/// Maps an account Guid to its IArchiveStore. Remove returns a bool that reports its outcome for
/// that id.
/// </summary>
public interface IArchiveStoreFactory
{
    IArchiveStore For(Guid accountId);
    bool Remove(Guid accountId);
}

/// <summary>
/// Host-level storage. Per-account data is keyed here by Guid, while the data inside an account is
/// reached through IArchiveStoreFactory.
/// </summary>
public interface IHostStore
{
    Task InitializeAsync(CancellationToken cancellationToken = default);
    Task<IReadOnlyList<AccountSummary>> GetAccountsAsync(CancellationToken cancellationToken = default);
    Task<AccountSummary?> GetAccountAsync(Guid accountId, CancellationToken cancellationToken = default);
    Task<AccountSummary> CreateAccountAsync(string displayName, CancellationToken cancellationToken = default);
    /// <summary>
    /// This method and SaveFreeCollectionAccountAsync require an explicit token. The getter returns
    /// null when it yields no account.
    /// </summary>
    Task<Guid?> GetFreeCollectionAccountAsync(CancellationToken ct);
    Task SaveFreeCollectionAccountAsync(Guid accountId, CancellationToken ct);
    Task<AccountSummary> RenameAccountAsync(Guid accountId, string displayName, CancellationToken cancellationToken = default);
    Task UpdateAccountRuntimeAsync(Guid accountId, AccountRuntimeState state, string? error = null, CancellationToken cancellationToken = default);
    Task UpdateAccountIdentityAsync(Guid accountId, string? phoneNumber, string? telegramUserId, CancellationToken cancellationToken = default);
    Task SetBackgroundSyncAsync(Guid accountId, bool enabled, CancellationToken cancellationToken = default);
    Task DeleteAccountAsync(Guid accountId, CancellationToken cancellationToken = default);
    Task<StoragePolicy> GetStoragePolicyAsync(CancellationToken cancellationToken = default);
    Task SaveStoragePolicyAsync(StoragePolicy policy, CancellationToken cancellationToken = default);
    Task SetDiskReserveAsync(long minimumFreeBytes, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<StorageLocation>> GetStorageLocationsAsync(CancellationToken cancellationToken = default);
    Task SaveStorageLocationsAsync(IReadOnlyList<StorageLocation> locations, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<StorageExceptionRule>> GetStorageExceptionsAsync(CancellationToken cancellationToken = default);
    Task UpsertStorageExceptionAsync(StorageExceptionRule rule, CancellationToken cancellationToken = default);
    Task DeleteStorageExceptionAsync(Guid accountId, long chatId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Returns a long, the same type that GetChangesAsync takes as its after argument together with
    /// a limit.
    /// </summary>
    Task<long> AppendChangeAsync(ChangeEvent change, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<ChangeEvent>> GetChangesAsync(long after, int limit, CancellationToken cancellationToken = default);
    Task SetCollectionPauseAsync(bool paused, string? reason, CancellationToken cancellationToken = default);
    /// <summary>
    /// Returns the pause flag and its optional reason together.
    /// </summary>
    Task<(bool Paused,string? Reason)> GetCollectionPauseAsync(CancellationToken cancellationToken = default);
    Task SaveAuditAsync(string action, Guid? accountId, long affectedItems, long affectedBytes, string details, CancellationToken cancellationToken = default);
    /// <summary>
    /// Takes only an expiry time and returns the code as a string.
    /// </summary>
    Task<string> CreatePairingCodeAsync(DateTimeOffset expiresAt, CancellationToken cancellationToken = default);
    /// <summary>
    /// Redeeming stores a token hash, not the token. The nullable Guid result lets the caller
    /// detect a code that did not redeem.
    /// </summary>
    Task<Guid?> RedeemPairingCodeAsync(string code, string deviceName, string tokenHash, CancellationToken cancellationToken = default);
    /// <summary>
    /// Takes the token hash, in the same form that RedeemPairingCodeAsync receives it.
    /// </summary>
    Task<bool> ValidateDeviceTokenAsync(string tokenHash, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<PairedDevice>> GetDevicesAsync(CancellationToken cancellationToken = default);
    Task RevokeDeviceAsync(Guid deviceId, CancellationToken cancellationToken = default);
    Task<int> GetDownloadSegmentsAsync(Guid accountId, CancellationToken cancellationToken = default);
    Task SaveDownloadSegmentsAsync(Guid accountId, int segments, CancellationToken cancellationToken = default);
    Task<UiPreferences> GetUiPreferencesAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// Returns a mutable Dictionary rather than a read-only interface, unlike most lookups here.
    /// </summary>
    Task<Dictionary<string, string>> GetActivityImpressionsAsync(string scope, CancellationToken cancellationToken = default);
    Task SaveActivityImpressionAsync(string scope, string campaign, bool later, CancellationToken cancellationToken = default);
    Task SavePrivacyPreferencesAsync(bool enabled, int revealDelayMs, CancellationToken cancellationToken = default);
    Task SaveMediaSoundPreferenceAsync(bool enabled, CancellationToken cancellationToken = default);
    Task SaveCheckInReminderAsync(bool enabled, CancellationToken cancellationToken = default);
    Task SaveInviteShareLanguageAsync(string language, CancellationToken cancellationToken = default);
    Task<MediaHeatWeights> GetMediaHeatWeightsAsync(CancellationToken cancellationToken = default);
    Task SaveMediaHeatWeightsAsync(MediaHeatWeights weights, CancellationToken cancellationToken = default);
    Task<HotDownloadPolicy> GetHotDownloadPolicyAsync(CancellationToken cancellationToken = default);
    Task SaveHotDownloadPolicyAsync(HotDownloadPolicy policy, CancellationToken cancellationToken = default);
    Task CreateInteractionRefreshJobAsync(InteractionRefreshJob job, IReadOnlyList<InteractionRefreshJobItem> items, CancellationToken cancellationToken = default);
    Task<InteractionRefreshJob?> GetInteractionRefreshJobAsync(Guid jobId, CancellationToken cancellationToken = default);
    Task<InteractionRefreshJob?> GetActiveInteractionRefreshJobAsync(CancellationToken cancellationToken = default);
    Task<IReadOnlyList<InteractionRefreshJobItem>> GetInteractionRefreshJobItemsAsync(Guid jobId, InteractionRefreshItemState state, int limit, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<InteractionRefreshJobItem>> GetAllInteractionRefreshJobItemsAsync(Guid jobId, CancellationToken cancellationToken = default);
    Task UpdateInteractionRefreshJobStateAsync(Guid jobId, InteractionRefreshJobState state, string? error = null, CancellationToken cancellationToken = default);
    Task UpdateInteractionRefreshJobQueuedDownloadsAsync(Guid jobId, long count, CancellationToken cancellationToken = default);
    Task UpdateInteractionRefreshJobItemAsync(Guid jobId, int position, InteractionRefreshItemState state, string? error = null, CancellationToken cancellationToken = default);
    Task CreateHotDownloadRunAsync(HotDownloadRun run, IReadOnlyList<HotDownloadRunItem> items, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<HotDownloadRun>> GetHotDownloadRunsAsync(int limit, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<HotDownloadRunItem>> GetHotDownloadRunItemsAsync(Guid runId, CancellationToken cancellationToken = default);
}

/// <summary>
/// Publishes a change event and returns a long.
/// </summary>
public interface IChangeNotifier
{
    /// <summary>
    /// Only the event name is required. Every tag, the progress percent and the payload object are
    /// optional and default to null.
    /// </summary>
    Task<long> PublishAsync(string eventName, Guid? accountId = null, long? chatId = null, long? messageId = null, string? taskId = null, string? status = null, double? percent = null, object? payload = null, CancellationToken cancellationToken = default);
}
