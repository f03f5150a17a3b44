/*
 * Stores an optional second proxy route in an ISecretStore and runs a membership checkout against
 * the configured website. MediaProxySettingsStore keeps one Saved record under a fixed key.
 * Prepare trims and validates a draft and decides which password survives; SaveAsync and
 * ResolveForTestAsync both go through it. ResolveAsync turns an enabled stored record into a proxy
 * configuration at startup. MembershipCheckoutService refreshes the website session, checks the
 * account and plan, posts an order request and accepts only a URL that passes IsCheckoutUrl.
 * SaveAsync waits its turn on a semaphore, while CreateAsync rejects a concurrent call instead.
 */
using System.Buffers.Binary;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using TgArchive.Core;

namespace TgArchive.Infrastructure;

/// <summary>Durable second-route settings kept in the secret store; password bytes are never returned to UI.</summary>
public sealed class MediaProxySettingsStore(ISecretStore secrets)
{
    /// <summary>
    /// The single secret-store entry that holds both the settings and the password; every read and
    /// write in this class uses it.
    /// </summary>
    private const string Key = "telegram-experimental-media-route-v1";
    /// <summary>
    /// ReadAsync returns this when nothing is stored: a disabled SOCKS5 route with its three
    /// nullable fields unset.
    /// </summary>
    private static readonly MediaProxySettings Default = new(false, TelegramProxyType.Socks5, null, null, null, false);
    /// <summary>
    /// Only Settings is ever returned to callers; the password leaves this class only inside a
    /// TelegramProxyConfiguration.
    /// </summary>
    private sealed record Saved(MediaProxySettings Settings, string Password);
    /// <summary>
    /// Serializes SaveAsync so two saves cannot read the same old record and then overwrite each
    /// other.
    /// </summary>
    private readonly SemaphoreSlim _write = new(1, 1);

    public async Task<MediaProxySettings> ReadAsync(CancellationToken ct) =>
        (await secrets.GetAsync<Saved>(Key, ct))?.Settings ?? Default;

    /// <summary>Startup resolver: malformed, partial, or unavailable secrets intentionally fail closed to the primary proxy.</summary>
    public static async Task<TelegramProxyConfiguration?> ResolveAsync(ISecretStore store, CancellationToken ct)
    {
        var record = await store.GetAsync<Saved>(Key, ct);
        var settings = record?.Settings;
        // Yields null unless the record is enabled with a server and a port, so a partial record
        // falls back to the primary proxy. Prepare's validation is not rerun here.
        return settings is not null && settings.Enabled && settings.Server is not null && settings.Port is { } port
            ? Configuration(record!)
            : null;
    }

    /// <summary>
    /// The null-forgiving Server and Port are backed by the callers: ResolveAsync checks both, and
    /// Prepare enforces both when Enabled is true. A null username becomes an empty string.
    /// </summary>
    private static TelegramProxyConfiguration Configuration(Saved record) => new(
        record.Settings.Type, record.Settings.Server!, record.Settings.Port!.Value,
        record.Settings.Username ?? "", record.Password, "媒体线路 B");

    /// <summary>Build the exact disposable candidate for one-shot diagnostics without persisting it.</summary>
    public async Task<TelegramProxyConfiguration> ResolveForTestAsync(MediaProxySettings draft, string? password,
        bool clear, CancellationToken ct)
    {
        var saved = await secrets.GetAsync<Saved>(Key, ct);
        // Forcing Enabled to true makes Prepare validate the server and port even for a disabled
        // draft, so the candidate always has an endpoint. Nothing is written back to the store.
        return Configuration(Prepare(draft with { Enabled = true }, password, clear, saved));
    }

    public async Task<MediaProxySettings> SaveAsync(MediaProxySettings draft, string? password, bool clear,
        TelegramProxyConfiguration? primary, CancellationToken ct)
    {
        await _write.WaitAsync(ct);
        try
        {
            var old = await secrets.GetAsync<Saved>(Key, ct);
            // Prepare runs before the primary checks, so its errors come first and the endpoint
            // comparison uses the trimmed server.
            var saved = Prepare(draft, password, clear, old);
            if (draft.Enabled && primary is null) throw new ArgumentException("请先配置并启用主代理 A。");
            // For example, a primary at "Proxy.local":1080 and a draft of " proxy.local " on port
            // 1080 collide after trimming and the case-insensitive match.
            if (draft.Enabled && primary!.Port == draft.Port && string.Equals(primary.Server, saved.Settings.Server, StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("线路 B 必须使用不同于主代理 A 的端点。");
            // Disabled drafts are saved too, so the endpoint and password are kept for later.
            await secrets.SetAsync(Key, saved, ct);
            return saved.Settings;
        }
        finally { _write.Release(); }
    }

    private static Saved Prepare(MediaProxySettings draft, string? password, bool clear, Saved? old)
    {
        // A whitespace-only server trims to empty, which a disabled draft accepts.
        var server = draft.Server?.Trim();
        var username = draft.Username?.Trim();
        // Rejects numeric values that TelegramProxyType does not define.
        if (!Enum.IsDefined(draft.Type)) throw new ArgumentException("第二条线路请选择 HTTP 或 SOCKS5。");
        // The endpoint is checked only when the route is enabled or a server was entered, so a
        // disabled draft with a blank server skips the port check.
        if (draft.Enabled || !string.IsNullOrEmpty(server))
        {
            // Accepts a name that Uri.CheckHostName recognizes, or anything IPAddress can parse.
            if (string.IsNullOrEmpty(server) ||
                (Uri.CheckHostName(server) == UriHostNameType.Unknown && !System.Net.IPAddress.TryParse(server, out _)))
                throw new ArgumentException("请填写第二条代理的域名或 IP。");
            if (draft.Port is not (>= 1 and <= 65535))
                throw new ArgumentException("第二条代理的端口必须在 1–65535 之间。");
        }
        // True only when an old record exists and its type, port, server (ignoring case) and
        // username (exact match) all equal the new draft.
        var endpointOrUserChanged = old is not null && old.Settings.Type == draft.Type &&
            old.Settings.Port == draft.Port && string.Equals(old.Settings.Server, server, StringComparison.OrdinalIgnoreCase) &&
            old.Settings.Username == username;
        // With no new password and no request to clear, an existing password is carried over only
        // to the same endpoint and user; otherwise the save is refused.
        if (!clear && string.IsNullOrEmpty(password) && old?.Password.Length > 0 && !endpointOrUserChanged)
            throw new ArgumentException("第二条代理的端点或用户名已变更，请重填密码或选择清除原密码。");
        // Order of precedence: clear gives an empty password, then a new non-empty password, then
        // the old password if the endpoint matches, else empty.
        var finalPassword = clear ? "" : !string.IsNullOrEmpty(password) ? password! : endpointOrUserChanged ? old!.Password : "";
        // HasPassword is derived from the final password, so callers see a flag instead of the
        // secret.
        return new Saved(draft with { Server = server, Username = username, HasPassword = finalPassword.Length > 0 }, finalPassword);
    }
}

/// <summary>Creem checkout through signed website auth and strict payment URL validation.</summary>
public sealed class MembershipCheckoutService(ICredentialService credentials,
    MembershipPlanCatalogService catalog, IHttpClientFactory clients)
{
    public const string HttpClientName = "MembershipCheckout";
    private readonly SemaphoreSlim gate = new(1, 1);
    /// <summary>
    /// The JSON shape expected back from the website's order endpoint.
    /// </summary>
    private sealed record CheckoutResponse(bool Success, string? OrderId, string? CheckoutUrl);

    /// <summary>
    /// With redirects disabled, a 3xx reply is not a success status and CreateAsync turns it into a
    /// 502.
    /// </summary>
    public static HttpClientHandler CreateHttpHandler() => new()
    {
        AllowAutoRedirect = false, UseCookies = false, UseDefaultCredentials = false
    };

    public async Task<MembershipCheckout> CreateAsync(MembershipCheckoutRequest request, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(request.ProductCode) || string.IsNullOrWhiteSpace(request.ExpectedEmail))
            throw new MembershipCheckoutException(400, "请先登录官网并选择会员套餐。");
        // A zero timeout tries the gate without waiting, so a second click gets 409. This happens
        // before the try, so a rejected call never releases a gate it does not hold.
        if (!await gate.WaitAsync(0, cancellationToken)) throw new MembershipCheckoutException(409, "正在打开收银台，请勿重复点击。");
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // Cancellation by the caller propagates unchanged. A deadline timeout becomes 504, the
        // listed network and parse exceptions become 502, and any other exception passes through.
        // The gate is released in every case.
        try
        {
            // One 25-second budget covers the refresh, the catalog read, the ticket and the POST.
            deadline.CancelAfter(TimeSpan.FromSeconds(25));
            var status = await credentials.RefreshAsync(true, deadline.Token);
            if (status.AuthorizationSource != "website" || !status.IsSignedIn || status.SessionExpiresAt <= DateTimeOffset.UtcNow ||
                string.IsNullOrWhiteSpace(status.Account?.Email))
                throw new MembershipCheckoutException(401, "请重新登录官网账号后继续付款。");
            if (!string.IsNullOrWhiteSpace(status.LastError))
                throw new MembershipCheckoutException(503, "暂时无法验证官网账号，请检查网络后重试。");
            var email = status.Account!.Email!.Trim();
            if (!string.Equals(email, request.ExpectedEmail.Trim(), StringComparison.OrdinalIgnoreCase))
                throw new MembershipCheckoutException(409, "官网账号已变更，请刷新账号信息后重新选择套餐。");
            // Requires an absolute http or https URL with no user info; plain http is allowed only
            // for loopback.
            if (!Uri.TryCreate(status.WebsiteUrl, UriKind.Absolute, out var website) || website.Scheme is not ("http" or "https") ||
                !string.IsNullOrEmpty(website.UserInfo) || (website.Scheme == "http" && !website.IsLoopback))
                throw new MembershipCheckoutException(400, "官网地址无效，请检查软件配置。");
            var currentPlans = await catalog.GetAsync(deadline.Token);
            // ProductCode is matched ordinally and case-sensitively, and hidden plans are
            // excluded.
            var plan = currentPlans.Plans.FirstOrDefault(value => value.ProductCode == request.ProductCode && value.IsVisible);
            if (plan is null) throw new MembershipCheckoutException(400, "此套餐已不可用，请重新打开套餐列表。");
            // After trimming, the regex matches "0", "$0", "0.00" and "$0.0", but not "0.5" or
            // "00".
            if (plan.ProductCode.Equals("free", StringComparison.OrdinalIgnoreCase) ||
                System.Text.RegularExpressions.Regex.IsMatch(plan.Price.Trim(), @"^\$?0(?:\.0+)?$"))
                throw new MembershipCheckoutException(400, "免费套餐无需付款。");
            // Resolves against scheme, host and port only, so any path in the website URL is
            // dropped.
            var postUrl = new Uri(new Uri(website.GetLeftPart(UriPartial.Authority)), "/Production/PaymentTrans/OrderIdRquest");
            using var message = new HttpRequestMessage(HttpMethod.Post, postUrl)
            {
                Content = System.Net.Http.Json.JsonContent.Create(new { TgAccount = email, ProductKey = plan.ProductCode, Origin = "TgArchiveDesktop" })
            };
            // The proof ticket is tied to the website authority, product and email; the header is
            // added only when a ticket is returned.
            var ticket = await credentials.PartnerCheckoutTicketAsync(website.GetLeftPart(UriPartial.Authority),
                plan.ProductCode, email, deadline.Token);
            if (!string.IsNullOrEmpty(ticket)) message.Headers.Add("X-TG-Checkout-Proof", ticket);
            using var client = clients.CreateClient(HttpClientName);
            using var response = await client.SendAsync(message, HttpCompletionOption.ResponseHeadersRead, deadline.Token);
            if (!response.IsSuccessStatusCode) throw new MembershipCheckoutException(502, "官网收银台暂不可用，请稍后重试。");
            // A body larger than 64 KiB makes this throw an HttpRequestException, which the catch
            // maps to 502.
            await response.Content.LoadIntoBufferAsync(64 * 1024, deadline.Token);
            var payload = await response.Content.ReadFromJsonAsync<CheckoutResponse>(deadline.Token);
            if (payload?.Success != true) throw new MembershipCheckoutException(502, "未能创建付款订单，请稍后重试或联系官网客服。");
            // The order id must be non-blank and at most 256 characters.
            if (string.IsNullOrWhiteSpace(payload.OrderId) || payload.OrderId.Length > 256 || !IsCheckoutUrl(payload.CheckoutUrl))
                throw new MembershipCheckoutException(502, "官网返回的收银台地址无效，请稍后重试。");
            return new(plan.ProductCode, email, payload.OrderId, payload.CheckoutUrl!);
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        { throw new MembershipCheckoutException(504, "打开收银台超时，请稍后重试。当前未确认付款结果。"); }
        catch (Exception ex) when (ex is HttpRequestException or System.Text.Json.JsonException or IOException or
            InvalidDataException or InvalidOperationException or System.Security.Cryptography.CryptographicException)
        { throw new MembershipCheckoutException(502, "暂时无法打开官网收银台，请检查网络或重新登录后重试。"); }
        finally { gate.Release(); }
    }

    /// <summary>
    /// Needs https on the default port, no user info, at most 4096 characters, and an IdnHost equal
    /// to the fixed domain or ending in "." plus it. A host that only ends with the domain text,
    /// without the dot, fails, as does a matching host on port 8443.
    /// </summary>
    public static bool IsCheckoutUrl(string? value) => value?.Length <= 4096 &&
        Uri.TryCreate(value, UriKind.Absolute, out var url) && url.Scheme == "https" && url.IsDefaultPort &&
        string.IsNullOrEmpty(url.UserInfo) &&
        (url.IdnHost.Equals("creem.io", StringComparison.OrdinalIgnoreCase) ||
         url.IdnHost.EndsWith(".creem.io", StringComparison.OrdinalIgnoreCase));
}
