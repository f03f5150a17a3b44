/*
 * Contract for running per-account Telegram sessions: starting and stopping accounts, stepping
 * through login, following chats and setting their collection scope and media policy, running
 * manual collection jobs, and handling media downloads and local files. Most calls are keyed by an
 * account Guid, with chats given as long ids, media as string ids and local files as int Telegram
 * file ids. StartEnabledAccountsAsync, SetPausedAsync and ApplyProxySettingsAsync take no account
 * id.
 */
namespace TgArchive.Core;

public interface ITelegramRuntimeCoordinator
{
    Task StartEnabledAccountsAsync(CancellationToken cancellationToken = default);
    Task StartAccountAsync(Guid accountId, CancellationToken cancellationToken = default);
    Task StopAccountAsync(Guid accountId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Only GetAuthorizationAsync and RequestQrAsync return an AuthorizationSnapshot; the Submit
    /// calls return a bare Task, so the login state after a submission is read back with
    /// GetAuthorizationAsync.
    /// </summary>
    Task<AuthorizationSnapshot> GetAuthorizationAsync(Guid accountId, CancellationToken cancellationToken = default);
    Task<TelegramMessageLink> GetMessageLinkAsync(Guid accountId, long chatId, long messageId, CancellationToken cancellationToken = default);
    Task<AuthorizationSnapshot> RequestQrAsync(Guid accountId, CancellationToken cancellationToken = default);
    Task SubmitPhoneNumberAsync(Guid accountId, string phoneNumber, CancellationToken cancellationToken = default);
    Task SubmitCodeAsync(Guid accountId, string code, CancellationToken cancellationToken = default);
    Task SubmitEmailAddressAsync(Guid accountId, string email, CancellationToken cancellationToken = default);
    Task SubmitEmailCodeAsync(Guid accountId, string code, CancellationToken cancellationToken = default);
    Task SubmitPasswordAsync(Guid accountId, string password, CancellationToken cancellationToken = default);
    Task LogoutAsync(Guid accountId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Null historyScope or mediaPolicy leaves that setting out of the call; start defaults to
    /// true. replaceChatId, last like allowStart below, names the followed chat whose slot the
    /// chat takes.
    /// </summary>
    Task FollowChatAsync(Guid accountId, long chatId, HistoryScope? historyScope = null, MediaCollectionPolicy? mediaPolicy = null, bool start = true, CancellationToken cancellationToken = default, long? replaceChatId = null);
    Task UnfollowChatAsync(Guid accountId, long chatId, CancellationToken cancellationToken = default);
    /// <summary>
    /// SetChatHistoryScopeAsync changes the history scope alone, while SetChatCollectionPolicyAsync
    /// sets text scope and media policy together; in both, start has no default, unlike in
    /// FollowChatAsync.
    /// </summary>
    Task SetChatHistoryScopeAsync(Guid accountId, long chatId, HistoryScope historyScope, bool start, CancellationToken cancellationToken = default);
    Task SetChatCollectionPolicyAsync(Guid accountId, long chatId, HistoryScope textScope, MediaCollectionPolicy mediaPolicy, bool start, CancellationToken cancellationToken = default);

    /// <summary>
    /// Jobs are listed per account, and pause, resume and cancel take both the account and the job
    /// id and can return null when no job is found.
    /// </summary>
    Task<ManualCollectionJob> StartManualTextCollectionAsync(Guid accountId, long chatId, ManualTextCollectionRequest request, CancellationToken cancellationToken = default);
    Task<ManualCollectionJob> StartManualMediaCollectionAsync(Guid accountId, long chatId, ManualMediaCollectionRequest request, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<ManualCollectionJob>> GetManualCollectionJobsAsync(Guid accountId, CancellationToken cancellationToken = default);
    Task<ManualCollectionJob?> PauseManualCollectionAsync(Guid accountId, Guid jobId, CancellationToken cancellationToken = default);
    Task<ManualCollectionJob?> ResumeManualCollectionAsync(Guid accountId, Guid jobId, CancellationToken cancellationToken = default);
    Task<ManualCollectionJob?> CancelManualCollectionAsync(Guid accountId, Guid jobId, CancellationToken cancellationToken = default);
    Task StartChatHistoryAsync(Guid accountId, long chatId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Takes the same ChatCollectionMode type that ChatFollowSettings carries as
    /// LegacyCollectionMode, alongside the scope and policy setters above.
    /// </summary>
    Task SetChatCollectionModeAsync(Guid accountId, long chatId, ChatCollectionMode mode, CancellationToken cancellationToken = default);
    Task RestartChatHistorySyncAsync(Guid accountId, long chatId, CancellationToken cancellationToken = default);
    Task ControlDownloadAsync(Guid accountId, string mediaId, string action, CancellationToken cancellationToken = default);
    /// <summary>
    /// allowStart defaults to true and comes after the cancellation token, so a caller setting it
    /// passes it by name or also passes a token.
    /// </summary>
    Task<ProgressiveMediaInfo> PrepareProgressiveMediaAsync(Guid accountId, string mediaId, CancellationToken cancellationToken = default, bool allowStart = true);
    /// <summary>
    /// Copies length bytes starting at offset into the caller's stream; for example, offset 1000
    /// and length 500 cover bytes 1000 through 1499.
    /// </summary>
    Task CopyProgressiveMediaAsync(Guid accountId, string mediaId, long offset, long length, Stream destination, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<InteractionRefreshResult>> RefreshMessageInteractionsAsync(Guid accountId, long chatId, IReadOnlyCollection<long> messageIds, CancellationToken cancellationToken = default);
    /// <summary>
    /// The single form gives one path or null, while ResolveLocalMediaPathsAsync resolves a batch
    /// of file ids into one TdLibFilePathResolution.
    /// </summary>
    Task<string?> ResolveLocalMediaPathAsync(Guid accountId, int telegramFileId, CancellationToken cancellationToken = default);
    Task<TdLibFilePathResolution> ResolveLocalMediaPathsAsync(Guid accountId, IReadOnlyCollection<int> telegramFileIds, CancellationToken cancellationToken = default);
    /// <summary>
    /// Keyed by a MediaRecord and primaryDrive instead of an account id.
    /// </summary>
    Task<long?> OffloadMediaCacheAsync(MediaRecord media, string primaryDrive, CancellationToken cancellationToken = default);
    /// <summary>
    /// updateCacheState defaults to true, so passing false deletes the files without asking for a
    /// cache state update.
    /// </summary>
    Task<long> DeleteLocalMediaFilesAsync(Guid accountId, IReadOnlyCollection<int> telegramFileIds, bool updateCacheState = true, CancellationToken cancellationToken = default);
    Task SetPausedAsync(bool paused, CancellationToken cancellationToken = default);
    Task ApplyProxySettingsAsync(CancellationToken cancellationToken = default);
}
