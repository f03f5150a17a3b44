using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using TgArchive.Core;

namespace TgArchive.Infrastructure;

/// <summary>
/// The website client: Telegram API credentials, the website session and its licence, activities,
/// check-in, referral, promotions, browser visits and grid points. Status and session are kept in
/// the secret store. A licence is signed by the website and this build ships no key to verify one
/// with, so collection, VIP and timed access are never granted.
/// </summary>
public sealed class CredentialService(ISecretStore secrets, IHttpClientFactory clients, IConfiguration configuration) : ICredentialService
{
    public const string HttpClientName = "CredentialService";
    private const string StatusKey = "website-credential-status-v1";
    private const string SessionKey = "website-session-v1";
    private const string ManualKey = "telegram-manual-credentials-v1";
    private static readonly TimeSpan CheckInterval = TimeSpan.FromMinutes(10);
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(15);
    private static readonly TimeSpan VisitLifetime = TimeSpan.FromMinutes(2);
    private static readonly JsonSerializerOptions Web = new(JsonSerializerDefaults.Web);
    private readonly SemaphoreSlim gate = new(1, 1);
    private readonly ConcurrentDictionary<string, (string Target, string Origin, DateTimeOffset ExpiresAt)> visits = new();

    private sealed record Session(string Origin, string Token);
    private sealed record SignIn(string? Token, string? UserName, DateTimeOffset? ExpiresAt);

    /// <summary>Redirects, cookies and default credentials are off, so the token reaches only the website.</summary>
    public static HttpClientHandler CreateHttpHandler() => new() { AllowAutoRedirect = false, UseCookies = false, UseDefaultCredentials = false };

    public async Task<CredentialStatus> GetStatusAsync(CancellationToken cancellationToken = default)
    {
        var manual = await secrets.GetAsync<TelegramCredentials>(ManualKey, cancellationToken);
        var status = await secrets.GetAsync<CredentialStatus>(StatusKey, cancellationToken)
            ?? new CredentialStatus(false, null, null, null, null, WebsiteUrl: Configured());
        // No licence was verified here, so no right read back from the store stands.
        return status with
        {
            IsConfigured = manual is not null, Version = manual?.Version, ExpiresAt = manual?.ExpiresAt, CanCollect = false, Account = null,
            LastSuccessfulValidationAt = null, OfflineGraceExpiresAt = null, AccelerationExpiresAt = null, VipProtocolChecked = false, GridPlaybackExpiresAt = null
        };
    }

    /// <summary>
    /// Checks the licence with the website unless an unforced call finds a check younger than the
    /// interval. LastCheckedAt moves only when a request went to the website.
    /// </summary>
    public async Task<CredentialStatus> RefreshAsync(bool force, CancellationToken cancellationToken = default)
    {
        await gate.WaitAsync(cancellationToken);
        try
        {
            CredentialStatus status;
            // A stored status that cannot be read is a failed check.
            try { status = await GetStatusAsync(cancellationToken); }
            catch (Exception exception) when (IsWebsiteFailure(exception, cancellationToken))
            {
                return Problem(new CredentialStatus(false, null, null, null, null, WebsiteUrl: Configured()), exception);
            }
            if (!force && status.LastCheckedAt > DateTimeOffset.UtcNow - CheckInterval) return status;
            var website = Configured();
            if (website is null) return await SaveAsync(CredentialMessages.WithProblem(status with { WebsiteUrl = null }, "website_configuration_invalid"), cancellationToken);
            status = status with { WebsiteUrl = website };
            var session = await secrets.GetAsync<Session>(SessionKey, cancellationToken);
            // A session from another website is never sent to this one.
            if (session is not null && session.Origin != website)
                return await SaveAsync(CredentialMessages.WithProblem(SignedOut(status), "origin_changed", session.Origin), cancellationToken);
            status = status with { LastCheckedAt = DateTimeOffset.UtcNow };
            try
            {
                await SendAsync(HttpMethod.Get, "/api/desktop/license", null, session, null, cancellationToken);
                throw Unverified();
            }
            catch (Exception exception) when (IsWebsiteFailure(exception, cancellationToken))
            {
                // A session the website refuses is over; after a network failure it is kept.
                if (session is not null && exception is HttpRequestException { StatusCode: HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden })
                {
                    await secrets.DeleteAsync(SessionKey, cancellationToken);
                    status = SignedOut(status);
                }
                return await SaveAsync(Problem(status, exception), cancellationToken);
            }
        }
        finally { gate.Release(); }
    }

    public async Task<TelegramCredentials> GetCredentialsAsync(CancellationToken cancellationToken = default) =>
        await secrets.GetAsync<TelegramCredentials>(ManualKey, cancellationToken)
        ?? throw CredentialMessages.Mark(new InvalidOperationException("尚未配置 Telegram API 凭据。"), "credential_validation_failed");

    /// <summary>Manual Telegram API credentials only let the client connect; they grant no licence.</summary>
    public Task SaveManualCredentialsAsync(int apiId, string apiHash, CancellationToken cancellationToken = default) =>
        apiId <= 0 || string.IsNullOrWhiteSpace(apiHash)
            ? Task.FromException(CredentialMessages.Mark(new ArgumentException("请填写有效的 API ID 和 API Hash。"), "credential_validation_failed"))
            : secrets.SetAsync(ManualKey, new TelegramCredentials(apiId, apiHash.Trim(), "manual"), cancellationToken);

    /// <summary>A local licence token must carry the website's signature, which cannot be verified here.</summary>
    public Task SaveLicenseTokenAsync(string token, CancellationToken cancellationToken = default) =>
        Task.FromException(string.IsNullOrWhiteSpace(token)
            ? CredentialMessages.Mark(new ArgumentException("授权码为空。"), "credential_validation_failed")
            : Unverified());

    public async Task<WebsiteDeviceAuthorization> StartWebsiteAuthorizationAsync(CancellationToken cancellationToken = default)
    {
        var answer = await SendAsync(HttpMethod.Post, "/api/desktop/device/start", new { client = "TgArchiveDesktop" }, null, null, cancellationToken);
        var start = answer.Deserialize<WebsiteDeviceAuthorization>(Web);
        if (string.IsNullOrEmpty(start?.DeviceCode) || string.IsNullOrEmpty(start.UserCode)) throw new InvalidDataException("设备授权响应不完整。");
        // The user is sent only to a page of the configured website.
        if (CredentialMessages.Origin(start.VerificationUri) != Website())
            throw CredentialMessages.Mark(new InvalidDataException("授权地址无效。"), "authorization_url_invalid");
        return start with { Status = "Pending", IntervalSeconds = Math.Max(start.IntervalSeconds, 1) };
    }

    /// <summary>
    /// A finished sign-in keeps the website session, but the licence it carries cannot be verified,
    /// so the status stays without collection or VIP and reports signature_invalid.
    /// </summary>
    public async Task<CredentialStatus> PollWebsiteAuthorizationAsync(string deviceCode, CancellationToken cancellationToken = default)
    {
        var status = await GetStatusAsync(cancellationToken);
        try
        {
            var answer = await SendAsync(HttpMethod.Post, "/api/desktop/device/poll", new { deviceCode }, null, null, cancellationToken);
            if (Text(answer, "status") == "pending") return status with { AuthorizationPending = true };
            var signIn = answer.Deserialize<SignIn>(Web);
            if (string.IsNullOrEmpty(signIn?.Token)) throw new InvalidDataException("设备授权响应不完整。");
            var website = Website();
            await secrets.SetAsync(SessionKey, new Session(website, signIn.Token), cancellationToken);
            status = status with { IsSignedIn = true, AuthorizationSource = "website", UserName = signIn.UserName, SessionExpiresAt = signIn.ExpiresAt, WebsiteUrl = website, AuthorizationPending = false };
            throw Unverified();
        }
        catch (Exception exception) when (IsWebsiteFailure(exception, cancellationToken))
        {
            return await SaveAsync(Problem(status, exception), cancellationToken);
        }
    }

    /// <summary>The local sign-out stands even when the website cannot be told.</summary>
    public async Task SignOutWebsiteAsync(CancellationToken cancellationToken = default)
    {
        var session = await secrets.GetAsync<Session>(SessionKey, cancellationToken);
        await secrets.DeleteAsync(SessionKey, cancellationToken);
        await SaveAsync(CredentialMessages.WithProblem(SignedOut(await GetStatusAsync(cancellationToken)), "signed_out"), cancellationToken);
        if (session is null) return;
        try { await SendAsync(HttpMethod.Post, "/api/desktop/sign-out", null, session, null, cancellationToken); }
        catch (Exception exception) when (IsWebsiteFailure(exception, cancellationToken)) { }
    }

    public async Task<string?> PartnerCheckoutTicketAsync(string origin, string product, string? email, CancellationToken ct)
    {
        var session = await secrets.GetAsync<Session>(SessionKey, ct);
        if (session is null || session.Origin != origin) return null;
        var answer = await SendAsync(HttpMethod.Post, "/api/desktop/checkout-ticket", new { product, email }, session, null, ct);
        return Text(answer, "ticket") ?? throw new InvalidDataException("付款凭证缺失。");
    }

    public async Task<ArchiveActivityList> GetActivitiesAsync(CancellationToken ct, string language) =>
        (await ActivityAsync<ArchiveActivityList>(HttpMethod.Get, "/api/desktop/activities", null, ct, language)) with { WebsiteUrl = Configured() };

    public Task<ArchiveCheckInStatus> DailyCheckInAsync(ArchiveCheckInInput? input, CancellationToken ct) =>
        ActivityAsync<ArchiveCheckInStatus>(input is null ? HttpMethod.Get : HttpMethod.Post, "/api/desktop/check-in", input, ct);

    public Task<ArchiveReferral> ReferralAsync(string operation, ArchiveReferralInput input, CancellationToken ct) =>
        operation == "status"
            ? ActivityAsync<ArchiveReferral>(HttpMethod.Get, "/api/desktop/referral", null, ct)
            : ActivityAsync<ArchiveReferral>(HttpMethod.Post, "/api/desktop/referral/" + Uri.EscapeDataString(operation), input, ct);

    public Task<ArchiveCreatorDraft> CreateCreatorDraftAsync(ArchiveCreatorDraftInput input, CancellationToken ct) =>
        ActivityAsync<ArchiveCreatorDraft>(HttpMethod.Post, "/api/desktop/referral/draft", input, ct);

    public Task<ArchiveActivity> UsePromotionAsync(string id, int revision, bool activate, CancellationToken ct) =>
        ActivityAsync<ArchiveActivity>(HttpMethod.Post, $"/api/desktop/activities/{Uri.EscapeDataString(id)}/{(activate ? "activate" : "draw")}", new { revision }, ct);

    /// <summary>
    /// Keeps a website page for the bridge page to open and returns its one-time key (64 hex
    /// characters). Only a page of the configured website can be opened.
    /// </summary>
    public Task<string> PrepareBrowserVisitAsync(string target, string origin, CancellationToken ct)
    {
        var website = Configured();
        if (website is null || CredentialMessages.Origin(target) != website)
            throw new ArchiveActivityException("authorization_url_invalid", 400, CredentialMessages.UserMessage("authorization_url_invalid"));
        foreach (var (stale, visit) in visits)
            if (visit.ExpiresAt < DateTimeOffset.UtcNow) visits.TryRemove(stale, out _);
        var key = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        visits[key] = (target, origin, DateTimeOffset.UtcNow + VisitLifetime);
        return Task.FromResult(key);
    }

    /// <summary>
    /// Redeems a key once, for the origin that prepared it. Without a session the browser simply
    /// opens the page; with one, the website gives a one-time ticket the page posts to it.
    /// </summary>
    public async Task<object> TakeBrowserVisitAsync(string key, string origin, CancellationToken ct)
    {
        if (!visits.TryRemove(key.ToUpperInvariant(), out var visit) || visit.Origin != origin || visit.ExpiresAt < DateTimeOffset.UtcNow)
            throw new ArchiveActivityException("visit_expired", 410, "打开官网的链接已失效，请回到软件重新打开。");
        var session = await secrets.GetAsync<Session>(SessionKey, ct);
        if (session is null || session.Origin != Configured()) return new { loginUrl = visit.Target };
        var answer = await ActivityAsync<JsonElement>(HttpMethod.Post, "/api/desktop/browser-ticket", new { destination = visit.Target }, ct);
        var action = Text(answer, "action");
        var ticket = Text(answer, "ticket");
        if (CredentialMessages.Origin(action) != session.Origin || string.IsNullOrEmpty(ticket))
            throw new ArchiveActivityException("invalid_response", 502, CredentialMessages.UserMessage("invalid_response"));
        return new { action, destination = visit.Target, ticket };
    }

    /// <summary>
    /// Without a request, quotes the website's points offer (or the order still pending). With one,
    /// records the order, has the website spend the points and credits the minutes of its receipt
    /// once. Orders are kept per website; one the website refuses spent nothing and is dropped, one
    /// whose answer was lost stays pending to be sent again under the same id.
    /// </summary>
    public async Task<object> GridPointsAsync(PlaybackGridStore store, GridPointRequest? request, CancellationToken ct)
    {
        var scope = Configured() ?? throw new ArchiveActivityException("website_configuration_invalid", 502, CredentialMessages.UserMessage("website_configuration_invalid"));
        var pending = store.PendingGridTime(scope);
        if (request is null)
        {
            var offer = await ActivityAsync<GridPointOffer>(HttpMethod.Get, "/api/desktop/grid-points", null, ct);
            return new GridPointQuote(offer.AccountId, offer.Balance, pending?.PointsCost ?? offer.PointsCost, pending?.Minutes ?? offer.Minutes,
                pending?.RequestId ?? Guid.NewGuid().ToString("N"), scope, pending is not null);
        }
        if (request.Website != scope || string.IsNullOrEmpty(request.RequestId))
            throw new ArchiveActivityException("origin_changed", 409, CredentialMessages.UserMessage("origin_changed"));
        GridTimeOrder order;
        try { order = store.BeginGridTime(scope, new GridTimeOrder(request.RequestId, request.PointsCost, request.Minutes, false)); }
        catch (InvalidOperationException exception) { throw new ArchiveActivityException("order_pending", 409, exception.Message); }
        try
        {
            var receipt = await ActivityAsync<GridPointOffer>(HttpMethod.Post, "/api/desktop/grid-points", request, ct);
            if (receipt.ReceiptId is null) throw new ArchiveActivityException("invalid_response", 502, CredentialMessages.UserMessage("invalid_response"));
            store.ApplyGridTime(scope, order.RequestId, receipt.GrantedMinutes);
            return receipt;
        }
        catch (ArchiveActivityException exception) when (exception.Status is >= 400 and < 500)
        {
            store.CancelGridTime(scope, order.RequestId);
            throw;
        }
    }

    /// <summary>Website errors become ArchiveActivityException with the credential code and user text.</summary>
    private async Task<T> ActivityAsync<T>(HttpMethod method, string path, object? body, CancellationToken ct, string? language = null)
    {
        try
        {
            var session = await secrets.GetAsync<Session>(SessionKey, ct);
            return (await SendAsync(method, path, body, session, language, ct)).Deserialize<T>(Web) ?? throw new InvalidDataException("官网响应为空。");
        }
        catch (Exception exception) when (IsWebsiteFailure(exception, ct))
        {
            var code = CredentialMessages.ExceptionCode(exception);
            var status = exception is HttpRequestException { StatusCode: { } refused } && (int)refused is >= 400 and < 500 ? (int)refused
                : code == "request_timeout" ? 504 : 502;
            throw new ArchiveActivityException(code, status, CredentialMessages.UserMessage(code));
        }
    }

    private async Task<JsonElement> SendAsync(HttpMethod method, string path, object? body, Session? session, string? language, CancellationToken ct)
    {
        var website = Website();
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        deadline.CancelAfter(RequestTimeout);
        using var request = new HttpRequestMessage(method, new Uri(new Uri(website), path)) { Content = body is null ? null : JsonContent.Create(body, options: Web) };
        // The session token goes only to the website that issued it.
        if (session?.Origin == website) request.Headers.Authorization = new("Bearer", session.Token);
        if (!string.IsNullOrEmpty(language)) request.Headers.TryAddWithoutValidation("Accept-Language", language);
        using var client = clients.CreateClient(HttpClientName);
        using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, deadline.Token);
        if (!response.IsSuccessStatusCode) throw new HttpRequestException($"官网返回 HTTP {(int)response.StatusCode}。", null, response.StatusCode);
        await response.Content.LoadIntoBufferAsync(64 * 1024, deadline.Token);
        return await response.Content.ReadFromJsonAsync<JsonElement>(Web, deadline.Token);
    }

    /// <summary>The configured website's origin: https, or http on loopback only; null when unset or invalid.</summary>
    private string? Configured()
    {
        var value = configuration["CredentialService:BaseUrl"] ?? Environment.GetEnvironmentVariable("TG_CREDENTIAL_SERVICE_BASE_URL");
        return Uri.TryCreate(value?.Trim(), UriKind.Absolute, out var uri) && (uri.Scheme == "https" || uri.Scheme == "http" && uri.IsLoopback)
            ? CredentialMessages.Origin(uri.ToString()) : null;
    }

    private string Website() => Configured()
        ?? throw CredentialMessages.Mark(new InvalidOperationException("官网地址配置无效。"), "website_configuration_invalid");

    /// <summary>
    /// Licences, from the website or as a local token, carry the website's signature. This build
    /// ships no key to verify one with, so every licence is refused and nothing is granted.
    /// </summary>
    private static CryptographicException Unverified() =>
        CredentialMessages.Mark(new CryptographicException("授权载荷的签名无法验证。"), "signature_invalid");

    private static bool IsWebsiteFailure(Exception exception, CancellationToken ct) =>
        exception is HttpRequestException or JsonException or InvalidDataException or InvalidOperationException or CryptographicException or IOException
        || exception is OperationCanceledException && !ct.IsCancellationRequested;

    private static CredentialStatus Problem(CredentialStatus status, Exception exception) =>
        CredentialMessages.WithProblem(status, CredentialMessages.ExceptionCode(exception), null, (int?)(exception as HttpRequestException)?.StatusCode);

    private static CredentialStatus SignedOut(CredentialStatus status) => status with
    {
        IsSignedIn = false, CanCollect = false, UserName = null, SessionExpiresAt = null, Account = null,
        AuthorizationSource = "none", AuthorizationPending = false
    };

    private static string? Text(JsonElement answer, string name) =>
        answer.ValueKind == JsonValueKind.Object && answer.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

    private async Task<CredentialStatus> SaveAsync(CredentialStatus status, CancellationToken ct)
    {
        await secrets.SetAsync(StatusKey, status, ct);
        return status;
    }
}
