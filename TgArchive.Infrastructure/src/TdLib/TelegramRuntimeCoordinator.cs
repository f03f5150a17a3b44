/*
 * Keeps one TDLib session per account in a concurrent map and sends every account-level operation
 * to it. Creation and removal run under a single-slot semaphore, so the check-then-create in
 * StartSessionAsync and the removal in StopAccountAsync cannot interleave, while plain lookups
 * read the map without the lock. Operations that need a live client go through RunningSession and
 * throw when none exists. Chat settings are written to the archive store first and reach a session
 * only if one is running. A shared paused flag, read by each session through a delegate, gates
 * downloads, and ApplyQuotaAsync reconciles running sessions with the quota's revisions.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using TgArchive.Core;

namespace TgArchive.Infrastructure.TdLib;

/// <summary>
/// Owns one TDLib session per running account. Sessions are started on demand (sign-in, start,
/// quota) and recreated after logOut, since a closed TDLib client cannot be reused.
/// </summary>
public sealed class TelegramRuntimeCoordinator(
    ITdJsonGateway gateway, IHostStore hostStore, IArchiveStoreFactory archives, ICredentialService credentials,
    ISecretStore secrets, ITelegramProxySettingsService proxySettings, IAppPaths paths, IChangeNotifier notifier,
    StoragePool storagePool, CollectionQuota quota, ILoggerFactory loggers) : ITelegramRuntimeCoordinator
{
    /// <summary>
    /// Running sessions by account id. An entry is added only after the session's StartAsync
    /// succeeds, so a lookup never returns a client that failed to start.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, TelegramAccountSession> _sessions = new();
    /// <summary>
    /// Serialises session creation and removal. With a count of one, two concurrent sign-ins for
    /// the same account end up sharing one session rather than each building a client.
    /// </summary>
    private readonly SemaphoreSlim _lifecycle = new(1, 1);
    private readonly ILogger _logger = loggers.CreateLogger<TelegramRuntimeCoordinator>();
    // Collection starts paused: only the licence check (ArchiveRuntimeStartupService, then every
    // maintenance tick) lifts it, so an account added before that check runs collects nothing.
    private volatile bool _paused = true;

    public bool IsPaused => _paused;

    /// <summary>
    /// Starts each account that has background sync enabled and that the quota still allows.
    /// Accounts that fail either check are skipped and never reach the session map.
    /// </summary>
    public async Task StartEnabledAccountsAsync(CancellationToken cancellationToken = default)
    {
        foreach (var account in await hostStore.GetAccountsAsync(cancellationToken))
        {
            if (!account.BackgroundSyncEnabled || !await quota.AllowsAccountAsync(account.Id, cancellationToken)) continue;
            // One account that cannot start (no credentials, no TDLib) does not keep the others down.
            try { await StartAccountAsync(account.Id, cancellationToken); }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                // Cancellation is excluded by the filter above, so it ends the whole loop instead
                // of being logged once per account.
                _logger.LogWarning(exception, "账号 {AccountId} 的 TDLib 会话启动失败", account.Id);
            }
        }
    }

    public async Task StartAccountAsync(Guid accountId, CancellationToken cancellationToken = default) =>
        await StartSessionAsync(accountId, cancellationToken);

    /// <summary>
    /// Removal and disposal happen under the lifecycle lock, so they cannot interleave with a
    /// locked creation. An account with no session is a no-op.
    /// </summary>
    public async Task StopAccountAsync(Guid accountId, CancellationToken cancellationToken = default)
    {
        await _lifecycle.WaitAsync(cancellationToken);
        try
        {
            if (_sessions.TryRemove(accountId, out var session)) await session.DisposeAsync();
        }
        finally { _lifecycle.Release(); }
    }

    /// <summary>
    /// Reading the status can create a client, because it goes through StartSessionAsync. Missing
    /// credentials become a WaitingForCredentials snapshot instead of an exception, while a quota
    /// refusal or any other start failure still throws.
    /// </summary>
    public async Task<AuthorizationSnapshot> GetAuthorizationAsync(Guid accountId, CancellationToken cancellationToken = default)
    {
        try { return (await StartSessionAsync(accountId, cancellationToken)).Authorization; }
        catch (CredentialsUnavailableException exception)
        {
            return new AuthorizationSnapshot(accountId, AccountRuntimeState.WaitingForCredentials, Error: exception.Message);
        }
    }

    /// <summary>
    /// Needs a session that is already running. Unlike GetAuthorizationAsync, it never starts one.
    /// </summary>
    public async Task<TelegramMessageLink> GetMessageLinkAsync(Guid accountId, long chatId, long messageId, CancellationToken cancellationToken = default)
    {
        var session = RunningSession(accountId);
        // A null link from TelegramMessageLinks is turned into an exception rather than returned
        // to the caller.
        return await TelegramMessageLinks.ReadAsync(session.SendAsync, chatId, messageId, cancellationToken)
            ?? throw new InvalidOperationException("Telegram 没有返回可用的消息链接。");
    }

    /// <summary>
    /// Each sign-in step is a single TDLib request sent through SignInAsync, which starts the
    /// session if needed. Only this method hands back the resulting snapshot; the Submit methods
    /// below discard it.
    /// </summary>
    public async Task<AuthorizationSnapshot> RequestQrAsync(Guid accountId, CancellationToken cancellationToken = default) =>
        await SignInAsync(accountId, TdRequest.Create("requestQrCodeAuthentication", ("other_user_ids", Array.Empty<long>())), cancellationToken);

    public Task SubmitPhoneNumberAsync(Guid accountId, string phoneNumber, CancellationToken cancellationToken = default) =>
        SignInAsync(accountId, TdRequest.Create("setAuthenticationPhoneNumber", ("phone_number", phoneNumber)), cancellationToken);

    public Task SubmitCodeAsync(Guid accountId, string code, CancellationToken cancellationToken = default) =>
        SignInAsync(accountId, TdRequest.Create("checkAuthenticationCode", ("code", code)), cancellationToken);

    public Task SubmitEmailAddressAsync(Guid accountId, string email, CancellationToken cancellationToken = default) =>
        SignInAsync(accountId, TdRequest.Create("setAuthenticationEmailAddress", ("email_address", email)), cancellationToken);

    /// <summary>
    /// The email code must be wrapped in an emailAddressAuthenticationCode object, so this request
    /// nests one TdRequest.Create inside another.
    /// </summary>
    public Task SubmitEmailCodeAsync(Guid accountId, string code, CancellationToken cancellationToken = default) =>
        SignInAsync(accountId, TdRequest.Create("checkAuthenticationEmailCode",
            ("code", TdRequest.Create("emailAddressAuthenticationCode", ("code", code)))), cancellationToken);

    public Task SubmitPasswordAsync(Guid accountId, string password, CancellationToken cancellationToken = default) =>
        SignInAsync(accountId, TdRequest.Create("checkAuthenticationPassword", ("password", password)), cancellationToken);

    /// <summary>
    /// The order matters. logOut is sent on the live client, then the closed session is disposed
    /// and removed, and only then can StartSessionAsync build a fresh one, because it returns any
    /// session still in the map.
    /// </summary>
    public async Task LogoutAsync(Guid accountId, CancellationToken cancellationToken = default)
    {
        await SignInAsync(accountId, TdRequest.Create("logOut"), cancellationToken);
        // logOut ends in authorizationStateClosed; a new client then starts again at the phone step.
        await StopAccountAsync(accountId, cancellationToken);
        await StartSessionAsync(accountId, cancellationToken);
    }

    /// <summary>
    /// Registers the chat with the quota, then adjusts the running session. With no session
    /// running, only the quota and the stored state change.
    /// </summary>
    public async Task FollowChatAsync(Guid accountId, long chatId, HistoryScope? historyScope = null, MediaCollectionPolicy? mediaPolicy = null,
        bool start = true, CancellationToken cancellationToken = default, long? replaceChatId = null)
    {
        // A setting left null keeps the chat's saved one, or the new-chat default.
        var checkpoint = await archives.For(accountId).GetSyncCheckpointAsync(chatId, cancellationToken);
        // Example: with historyScope null and no checkpoint saved for the chat, the scope comes
        // out as HistoryScope.NewChatDefault.
        var scope = historyScope ?? checkpoint?.Scope ?? HistoryScope.NewChatDefault;
        // The media policy falls back the same way, ending at ForScope of the scope resolved
        // above. The quota join comes before any session change, so a refused join throws while
        // running syncs are left untouched.
        await quota.JoinAsync(accountId, chatId, replaceChatId, scope, mediaPolicy ?? checkpoint?.MediaPolicy ?? MediaCollectionPolicy.ForScope(scope),
            start, cancellationToken);
        if (!_sessions.TryGetValue(accountId, out var session)) return;
        // The replaced chat has left collection, as if unfollowed.
        if (replaceChatId is { } replaced)
        {
            session.CancelHistorySync(replaced);
            await session.PauseAutomaticDownloadsForChatAsync(replaced, cancellationToken);
        }
        // With start false the chat is joined, but no history sync begins.
        if (start) session.StartHistorySync(chatId);
    }

    public async Task UnfollowChatAsync(Guid accountId, long chatId, CancellationToken cancellationToken = default)
    {
        // The quota change and the stored Paused mode come first and are made whether or not a
        // session runs.
        await quota.LeaveAsync(accountId, chatId, cancellationToken);
        // Paused, as a chat that joins without starting is: only then does the session (now, or at
        // its next start) take the chat's automatic media out of the download queue.
        await archives.For(accountId).SetCollectionModeAsync(chatId, ChatCollectionMode.Paused, cancellationToken);
        // Without a session, the stored Paused mode is the only effect on the runtime side.
        if (!_sessions.TryGetValue(accountId, out var session)) return;
        session.CancelHistorySync(chatId);
        await session.PauseAutomaticDownloadsForChatAsync(chatId, cancellationToken);
    }

    /// <summary>
    /// Writes the scope, and restarts sync only when start is true. RestartSync cancels the chat's
    /// current sync before starting it again, so the old run does not keep going beside the new
    /// one.
    /// </summary>
    public async Task SetChatHistoryScopeAsync(Guid accountId, long chatId, HistoryScope historyScope, bool start, CancellationToken cancellationToken = default)
    {
        await archives.For(accountId).SetHistoryScopeAsync(chatId, historyScope, start, cancellationToken);
        if (start) RestartSync(accountId, chatId);
    }

    public async Task SetChatCollectionPolicyAsync(Guid accountId, long chatId, HistoryScope textScope, MediaCollectionPolicy mediaPolicy, bool start,
        CancellationToken cancellationToken = default)
    {
        await archives.For(accountId).SetCollectionPolicyAsync(chatId, textScope, mediaPolicy, start, cancellationToken);
        if (start) RestartSync(accountId, chatId);
    }

    public Task<ManualCollectionJob> StartManualTextCollectionAsync(Guid accountId, long chatId, ManualTextCollectionRequest request,
        CancellationToken cancellationToken = default) =>
        RunningSession(accountId).StartManualTextCollectionAsync(chatId, request, cancellationToken);

    public Task<ManualCollectionJob> StartManualMediaCollectionAsync(Guid accountId, long chatId, ManualMediaCollectionRequest request,
        CancellationToken cancellationToken = default) =>
        RunningSession(accountId).StartManualMediaCollectionAsync(chatId, request, cancellationToken);

    /// <summary>
    /// With a session running, the jobs come from that session. Otherwise the persisted runs are
    /// read, so the list is still available while the account is stopped.
    /// </summary>
    public async Task<IReadOnlyList<ManualCollectionJob>> GetManualCollectionJobsAsync(Guid accountId, CancellationToken cancellationToken = default) =>
        _sessions.TryGetValue(accountId, out var session)
            ? session.GetManualCollectionJobs()
            : (await archives.For(accountId).GetManualCollectionRunsAsync(cancellationToken)).Select(run => run.Job).ToArray();

    public async Task<ManualCollectionJob?> PauseManualCollectionAsync(Guid accountId, Guid jobId, CancellationToken cancellationToken = default) =>
        await RunningSession(accountId).PauseManualCollectionAsync(jobId, cancellationToken);

    public async Task<ManualCollectionJob?> ResumeManualCollectionAsync(Guid accountId, Guid jobId, CancellationToken cancellationToken = default) =>
        await RunningSession(accountId).ResumeManualCollectionJobAsync(jobId, cancellationToken);

    public async Task<ManualCollectionJob?> CancelManualCollectionAsync(Guid accountId, Guid jobId, CancellationToken cancellationToken = default) =>
        await RunningSession(accountId).CancelManualCollectionAsync(jobId, cancellationToken);

    /// <summary>
    /// A synchronous session call wrapped in a completed task. It throws at once if no session
    /// runs.
    /// </summary>
    public Task StartChatHistoryAsync(Guid accountId, long chatId, CancellationToken cancellationToken = default)
    {
        RunningSession(accountId).StartHistorySync(chatId);
        return Task.CompletedTask;
    }

    /// <summary>
    /// The mode is stored first. A running session then drops any current sync for the chat and
    /// starts whatever StartSyncForMode chooses for the new mode.
    /// </summary>
    public async Task SetChatCollectionModeAsync(Guid accountId, long chatId, ChatCollectionMode mode, CancellationToken cancellationToken = default)
    {
        await archives.For(accountId).SetCollectionModeAsync(chatId, mode, cancellationToken);
        if (!_sessions.TryGetValue(accountId, out var session)) return;
        session.CancelHistorySync(chatId);
        session.StartSyncForMode(chatId, mode);
    }

    /// <summary>
    /// The steps run in order: cancel, reset, start. The reset of the stored sync state happens
    /// while no sync is running for the chat, and the new sync starts from the reset state.
    /// </summary>
    public async Task RestartChatHistorySyncAsync(Guid accountId, long chatId, CancellationToken cancellationToken = default)
    {
        var session = RunningSession(accountId);
        session.CancelHistorySync(chatId);
        await archives.For(accountId).ResetHistorySyncAsync(chatId, cancellationToken);
        session.StartHistorySync(chatId);
    }

    public Task ControlDownloadAsync(Guid accountId, string mediaId, string action, CancellationToken cancellationToken = default) =>
        RunningSession(accountId).ControlDownloadAsync(mediaId, action, cancellationToken);

    public Task<ProgressiveMediaInfo> PrepareProgressiveMediaAsync(Guid accountId, string mediaId, CancellationToken cancellationToken = default,
        bool allowStart = true) =>
        RunningSession(accountId).PrepareProgressiveMediaAsync(mediaId, allowStart, cancellationToken);

    public Task CopyProgressiveMediaAsync(Guid accountId, string mediaId, long offset, long length, Stream destination,
        CancellationToken cancellationToken = default) =>
        RunningSession(accountId).CopyProgressiveMediaAsync(mediaId, offset, length, destination, cancellationToken);

    public async Task<IReadOnlyList<InteractionRefreshResult>> RefreshMessageInteractionsAsync(Guid accountId, long chatId,
        IReadOnlyCollection<long> messageIds, CancellationToken cancellationToken = default)
    {
        // Duplicate ids are sent to TDLib once. The loop below walks the original collection, so a
        // repeated id still gets one result per occurrence.
        var response = await RunningSession(accountId).SendAsync(
            TdRequest.Create("getMessages", ("chat_id", chatId), ("message_ids", messageIds.Distinct().ToArray())), cancellationToken);
        // getMessages answers in request order, with null for a message Telegram no longer has.
        var found = response.TryGetProperty("messages", out var list) && list.ValueKind == JsonValueKind.Array
            ? list.EnumerateArray().Where(item => item.ValueKind == JsonValueKind.Object)
                .ToDictionary(item => TelegramJsonMapper.GetInt64(item, "id"))
            : [];
        var results = new List<InteractionRefreshResult>(messageIds.Count);
        foreach (var messageId in messageIds)
        {
            if (!found.TryGetValue(messageId, out var message))
            {
                results.Add(new(messageId, InteractionRefreshItemState.NotFound, Error: "Telegram 上已找不到这条消息。"));
                continue;
            }
            // A message without interaction_info passes a default JsonElement to the refresh.
            var stats = await TelegramAccountSession.RefreshInteractionStatsAsync(archives.For(accountId), chatId, messageId, cancellationToken,
                message.TryGetProperty("interaction_info", out var info) ? info : default);
            // A null result means the message is not in the archive. The item is marked
            // Unavailable, and the rest of the batch still runs.
            results.Add(stats is null
                ? new(messageId, InteractionRefreshItemState.Unavailable, Error: "这条消息尚未归档。")
                : new(messageId, InteractionRefreshItemState.Succeeded, stats) { ObservedAt = DateTimeOffset.UtcNow });
        }
        return results;
    }

    /// <summary>
    /// Tolerant variant: without a session it yields null instead of throwing, unlike
    /// ResolveLocalMediaPathsAsync below.
    /// </summary>
    public Task<string?> ResolveLocalMediaPathAsync(Guid accountId, int telegramFileId, CancellationToken cancellationToken = default) =>
        _sessions.TryGetValue(accountId, out var session)
            ? session.ResolveLocalMediaPathAsync(telegramFileId, cancellationToken)
            : Task.FromResult<string?>(null);

    public Task<TdLibFilePathResolution> ResolveLocalMediaPathsAsync(Guid accountId, IReadOnlyCollection<int> telegramFileIds,
        CancellationToken cancellationToken = default) =>
        RunningSession(accountId).ResolveLocalMediaPathsAsync(telegramFileIds, cancellationToken);

    /// <summary>
    /// Also yields null when no session runs. The session is found by the media record's own
    /// AccountId.
    /// </summary>
    public Task<long?> OffloadMediaCacheAsync(MediaRecord media, string primaryDrive, CancellationToken cancellationToken = default) =>
        _sessions.TryGetValue(media.AccountId, out var session)
            ? session.OffloadMediaCacheAsync(media, primaryDrive, cancellationToken)
            : Task.FromResult<long?>(null);

    public Task<long> DeleteLocalMediaFilesAsync(Guid accountId, IReadOnlyCollection<int> telegramFileIds, bool updateCacheState = true,
        CancellationToken cancellationToken = default) =>
        RunningSession(accountId).DeleteLocalMediaFilesAsync(telegramFileIds, updateCacheState, cancellationToken);

    public async Task SetPausedAsync(bool paused, CancellationToken cancellationToken = default)
    {
        // Only a change reaches the sessions, so the maintenance tick repeating the stored state
        // does not re-queue failed downloads every minute.
        if (_paused == paused) return;
        // The flag is set before the loop, so any session created meanwhile reads the new value
        // through its () => _paused delegate.
        _paused = paused;
        // Enumerating ConcurrentDictionary values does not throw if sessions start or stop during
        // the loop.
        foreach (var session in _sessions.Values)
        {
            if (paused) await session.PauseDownloadsAsync(cancellationToken);
            else await session.ResumeDownloadsAsync(cancellationToken);
        }
    }

    public async Task ApplyProxySettingsAsync(CancellationToken cancellationToken = default)
    {
        // force: true is passed so each running session applies the current settings.
        foreach (var session in _sessions.Values) await session.ApplyProxySettingsAsync(force: true, cancellationToken);
    }

    /// <summary>
    /// Tries a proxy with TDLib's testProxy on a client of its own (TDLib answers it before any
    /// parameters), so nothing is saved and no account session is touched; TDLib's error throws.
    /// </summary>
    public async Task TestProxyAsync(TelegramProxyConfiguration proxy, CancellationToken cancellationToken = default)
    {
        // The update handler discards everything, because only the reply to testProxy is needed.
        var client = gateway.CreateClient(_ => Task.CompletedTask);
        try
        {
            TelegramAccountSession.ThrowIfError(await gateway.SendAsync(client, TdRequest.Create("testProxy",
                ("proxy", TdRequest.Proxy(proxy)), ("dc_id", 2), ("timeout", 10.0)), cancellationToken));
        }
        finally
        {
            // The finally closes and removes the throwaway client whether the test passes, fails
            // or is cancelled.
            gateway.Send(client, TdRequest.Create("close"));
            gateway.RemoveClient(client);
        }
    }

    /// <summary>
    /// Stops sessions of accounts the quota no longer enables and recreates those whose slot
    /// binding moved (a stale CollectionRevision). publish announces the result itself.
    /// </summary>
    public async Task<CollectionQuotaStatus> ApplyQuotaAsync(CancellationToken cancellationToken, bool publish = default)
    {
        var status = await quota.StatusAsync(cancellationToken);
        // ToArray takes a fixed copy of the map, because the loop itself removes entries and adds
        // new ones.
        foreach (var (accountId, session) in _sessions.ToArray())
        {
            var account = status.Accounts.FirstOrDefault(item => item.Id == accountId);
            // Example: an account that is still enabled but whose revision rose from 3 to 4 fails
            // this check. Its session is stopped, then started again, and StartSessionAsync reads
            // revision 4 from a fresh status. An account that is disabled or missing from the
            // status is only stopped.
            if (account is not null && account.Enabled && account.Revision == session.CollectionRevision) continue;
            await StopAccountAsync(accountId, cancellationToken);
            if (account is { Enabled: true }) await StartAccountAsync(accountId, cancellationToken);
        }
        // publish defaults to false, so the ChatFollowChanged notice goes out only when a caller
        // asks for it.
        if (publish) await notifier.PublishAsync("ChatFollowChanged", status: "quota", cancellationToken: cancellationToken);
        return status;
    }

    public Task<MediaRecord> SetDownloadSegmentsAsync(Guid accountId, MediaRecord media, int segments, int leaseMs, CancellationToken cancellationToken) =>
        RunningSession(accountId).SetDownloadSegmentsAsync(media, segments, leaseMs, cancellationToken);

    public DownloadPaceSample? ReadDownloadPace(Guid accountId, MediaRecord media) =>
        _sessions.TryGetValue(accountId, out var session) ? session.ReadDownloadPace(media) : null;

    public Task EnsureSegmentDownloadAsync(Guid accountId, MediaRecord media, CancellationToken cancellationToken) =>
        RunningSession(accountId).EnsureSegmentDownloadAsync(media, cancellationToken);

    /// <summary>
    /// Starts the session if needed. TDLib's refusal arrives as an InvalidOperationException, which
    /// is recorded on the session and then rethrown unchanged.
    /// </summary>
    private async Task<AuthorizationSnapshot> SignInAsync(Guid accountId, object request, CancellationToken cancellationToken)
    {
        var session = await StartSessionAsync(accountId, cancellationToken);
        try { await session.SendAsync(request, cancellationToken); }
        catch (InvalidOperationException exception)
        {
            // TDLib's refusal (a wrong code, an invalid number) stays on the snapshot as well.
            session.SetAuthorizationError(exception.Message);
            throw;
        }
        return session.Authorization;
    }

    /// <summary>
    /// No-op when no session runs. Otherwise the chat's current sync is cancelled before a new one
    /// starts.
    /// </summary>
    private void RestartSync(Guid accountId, long chatId)
    {
        if (!_sessions.TryGetValue(accountId, out var session)) return;
        session.CancelHistorySync(chatId);
        session.StartHistorySync(chatId);
    }

    /// <summary>
    /// Used by operations that need a live client. It never starts a session, and it throws when
    /// none is running.
    /// </summary>
    private TelegramAccountSession RunningSession(Guid accountId) =>
        _sessions.TryGetValue(accountId, out var session)
            ? session
            : throw new InvalidOperationException("账号的 Telegram 会话尚未启动，请先登录该账号。");

    /// <summary>
    /// Returns the running session or starts one: the quota must enable the account, and the
    /// session gets the account's credentials, its database key and the shared storage pool.
    /// </summary>
    private async Task<TelegramAccountSession> StartSessionAsync(Guid accountId, CancellationToken cancellationToken)
    {
        // Lock-free fast path first, then a second lookup under the lock, so two concurrent
        // callers create one session, not two.
        if (_sessions.TryGetValue(accountId, out var running)) return running;
        await _lifecycle.WaitAsync(cancellationToken);
        try
        {
            if (_sessions.TryGetValue(accountId, out running)) return running;
            var account = await hostStore.GetAccountAsync(accountId, cancellationToken)
                ?? throw new KeyNotFoundException("账号不存在。");
            var status = await quota.StatusAsync(cancellationToken);
            // The quota is checked before credentials are read, so an account outside the quota
            // throws without its runtime state being touched.
            if (!status.Allows(accountId)) throw CollectionQuota.AccountRequired();
            TelegramCredentials telegramCredentials;
            try { telegramCredentials = await credentials.GetCredentialsAsync(cancellationToken); }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                // A credential failure marks the account as WaitingForCredentials in the host
                // store. It is then rethrown as CredentialsUnavailableException, which
                // GetAuthorizationAsync turns into a snapshot.
                await hostStore.UpdateAccountRuntimeAsync(accountId, AccountRuntimeState.WaitingForCredentials, exception.Message, cancellationToken);
                throw new CredentialsUnavailableException(exception.Message, exception);
            }
            // The paused flag is passed as a delegate, so the session sees later SetPausedAsync
            // changes. CollectionRevision records the quota revision at creation, and
            // ApplyQuotaAsync compares against it.
            var session = new TelegramAccountSession(account, telegramCredentials, await DatabaseKeyAsync(accountId, cancellationToken),
                gateway, hostStore, archives.For(accountId), proxySettings, paths, notifier,
                loggers.CreateLogger<TelegramAccountSession>(), () => _paused, storagePool)
            {
                CollectionRevision = status.Accounts.First(item => item.Id == accountId).Revision
            };
            // A session whose start fails is disposed and never added to the map, so the next call
            // tries again from scratch.
            try { await session.StartAsync(cancellationToken); }
            catch
            {
                await session.DisposeAsync();
                throw;
            }
            _sessions[accountId] = session;
            return session;
        }
        finally { _lifecycle.Release(); }
    }

    /// <summary>TDLib's database key: 32 random bytes per account, kept in the secret store as base64.</summary>
    private async Task<string> DatabaseKeyAsync(Guid accountId, CancellationToken cancellationToken)
    {
        // The name includes the account id in N format (32 hex digits, no hyphens), so each
        // account gets its own key.
        var name = $"tdlib-database-key-{accountId:N}";
        // Only a non-empty stored key is reused; anything else leads to a new random key.
        if (await secrets.GetAsync<string>(name, cancellationToken) is { Length: > 0 } key) return key;
        key = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
        // The key is stored before it is returned, so a later session for the same account opens
        // the TDLib database with the same key.
        await secrets.SetAsync(name, key, cancellationToken);
        return key;
    }

    /// <summary>
    /// A private subtype of InvalidOperationException, so GetAuthorizationAsync can single out
    /// credential failures while other callers still see an InvalidOperationException.
    /// </summary>
    private sealed class CredentialsUnavailableException(string message, Exception inner) : InvalidOperationException(message, inner);
}
