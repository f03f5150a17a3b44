using System.Net;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using TgArchive.Core;
using TgArchive.Infrastructure;
using static TgArchive.Tests.ServerProcess;

namespace TgArchive.Tests;

/// <summary>The website jobs on the real server, its website the refusing stand-in (stubs/website).</summary>
[Collection("Website")]
public sealed class CredentialTests
{
    internal static readonly IHttpClientFactory Clients = new ServiceCollection().AddHttpClient().BuildServiceProvider().GetRequiredService<IHttpClientFactory>();

    internal static IConfiguration Configuration(Website website) =>
        new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?> { ["CredentialService:BaseUrl"] = website.Url }).Build();

    [Fact]
    public async Task StatusSignInAndLicenceEndInTheCodesOwnRefusal()
    {
        using var website = new Website();
        await using var server = new ServerProcess(new Dictionary<string, string> { ["TG_CREDENTIAL_SERVICE_BASE_URL"] = website.Url });

        var (_, status) = await Send(server, HttpMethod.Get, "api/settings/credentials");
        Assert.False(status.GetProperty("isSignedIn").GetBoolean());
        Assert.False(status.GetProperty("canCollect").GetBoolean());
        Assert.Equal(JsonValueKind.Null, status.GetProperty("lastCheckedAt").ValueKind);

        // A forced refresh asks the website, which refuses: signed out, no collection, the check recorded.
        var (_, refreshed) = await Send(server, HttpMethod.Post, "api/settings/credentials/refresh");
        Assert.Equal("authorization_denied", refreshed.GetProperty("errorCode").GetString());
        Assert.Equal(CredentialMessages.LoginExpired, refreshed.GetProperty("lastError").GetString());
        Assert.False(refreshed.GetProperty("canCollect").GetBoolean());
        var checkedAt = refreshed.GetProperty("lastCheckedAt").GetDateTimeOffset();
        (_, status) = await Send(server, HttpMethod.Get, "api/settings/credentials");
        Assert.Equal(checkedAt, status.GetProperty("lastCheckedAt").GetDateTimeOffset());
        Assert.Equal("authorization_denied", status.GetProperty("errorCode").GetString());

        var (code, start) = await Send(server, HttpMethod.Post, "api/settings/credentials/website/start");
        Assert.Equal(HttpStatusCode.BadGateway, code);
        Assert.Equal("authorization_denied", start.GetProperty("errorCode").GetString());
        Assert.Equal("server.credentialLoginExpired", start.GetProperty("messageKey").GetString());

        // No key ships to verify a licence, so a local token is refused as unverifiable.
        var (licenceCode, licence) = await Send(server, HttpMethod.Put, "api/settings/credentials/license", new { value = "any-token" });
        Assert.Equal(HttpStatusCode.BadGateway, licenceCode);
        Assert.Equal("signature_invalid", licence.GetProperty("errorCode").GetString());

        var (_, manual) = await Send(server, HttpMethod.Put, "api/settings/credentials/manual", new { apiId = 12345, apiHash = "0123456789abcdef0123456789abcdef" });
        Assert.True(manual.GetProperty("isConfigured").GetBoolean());
        Assert.False(manual.GetProperty("canCollect").GetBoolean());
        // The same secrets, read beside the server: the manual credentials come back, and an unforced
        // refresh inside the interval runs no check, so LastCheckedAt stays.
        var credentials = new CredentialService(new SecretStore(new Paths(server.DataRoot)), Clients, Configuration(website));
        Assert.Equal(new TelegramCredentials(12345, "0123456789abcdef0123456789abcdef", "manual"), await credentials.GetCredentialsAsync());
        Assert.Equal(checkedAt, (await credentials.RefreshAsync(false)).LastCheckedAt);
        Assert.True((await credentials.RefreshAsync(true)).LastCheckedAt > checkedAt);
        var (invalidCode, invalid) = await Send(server, HttpMethod.Put, "api/settings/credentials/manual", new { apiId = 0, apiHash = "" });
        Assert.Equal(HttpStatusCode.BadGateway, invalidCode);
        Assert.Equal("credential_validation_failed", invalid.GetProperty("errorCode").GetString());

        var (_, signedOut) = await Send(server, HttpMethod.Post, "api/settings/credentials/website/sign-out");
        Assert.Equal("signed_out", signedOut.GetProperty("errorCode").GetString());
        Assert.False(signedOut.GetProperty("canCollect").GetBoolean());

        // Membership: the plans fall back to the embedded catalog, and a checkout is refused because nobody is signed in.
        var (_, plans) = await Send(server, HttpMethod.Get, "api/membership/plans");
        Assert.Equal("bundled", plans.GetProperty("source").GetString());
        var product = plans.GetProperty("plans")[0].GetProperty("prod_code").GetString();
        var (checkoutCode, checkout) = await Send(server, HttpMethod.Post, "api/membership/checkout", new MembershipCheckoutRequest(product!, "someone@example.test"));
        Assert.Equal((HttpStatusCode.Unauthorized, "请重新登录官网账号后继续付款。"), (checkoutCode, checkout.GetProperty("error").GetString()));
        (checkoutCode, checkout) = await Send(server, HttpMethod.Post, "api/membership/checkout", new MembershipCheckoutRequest("", "someone@example.test"));
        Assert.Equal((HttpStatusCode.BadRequest, "请先登录官网并选择会员套餐。"), (checkoutCode, checkout.GetProperty("error").GetString()));
    }

    [Fact]
    public async Task AStoredStatusWithRightsGrantsNoneOfThem()
    {
        using var website = new Website();
        var root = Directory.CreateTempSubdirectory("tgarchive-rights-").FullName;
        var paths = new Paths(root);
        var host = new HostStore(paths);
        await host.InitializeAsync();
        await host.CreateAccountAsync("主账号");
        await host.SetCollectionPauseAsync(false, null);
        var later = DateTimeOffset.UtcNow.AddYears(4);
        await new SecretStore(paths).SetAsync("website-credential-status-v1", new CredentialStatus(false, null, null, null, null, IsSignedIn: true, CanCollect: true,
            LastSuccessfulValidationAt: DateTimeOffset.UtcNow, OfflineGraceExpiresAt: later, AccelerationExpiresAt: later, VipProtocolChecked: true, GridPlaybackExpiresAt: later));
        var environment = new Dictionary<string, string> { ["TG_CREDENTIAL_SERVICE_BASE_URL"] = website.Url, ["TG_ARCHIVE_DATA_DIR"] = root };
        await using (var server = new ServerProcess(environment))
        {
            Assert.False((await Send(server, HttpMethod.Get, "api/settings/credentials")).Body.GetProperty("canCollect").GetBoolean());
            Assert.False((await Send(server, HttpMethod.Get, "api/grids/access")).Body.GetProperty("vip").GetBoolean());
            await RuntimeTests.Until(async () => (await host.GetCollectionPauseAsync()).Reason?.StartsWith("license:") == true);
            Assert.False((await Send(server, HttpMethod.Post, "api/settings/credentials/refresh")).Body.GetProperty("canCollect").GetBoolean());
            Assert.False((await Send(server, HttpMethod.Get, "api/grids/access")).Body.GetProperty("vip").GetBoolean());
        }

        // A secrets file that cannot be read is a failed check: startup pauses collection for the licence.
        await File.WriteAllTextAsync(paths.SecretsPath, "{broken");
        await host.SetCollectionPauseAsync(false, null);
        await using (var server = new ServerProcess(environment))
            await RuntimeTests.Until(async () => (await host.GetCollectionPauseAsync()).Reason?.StartsWith("license:") == true);
    }

    [Fact]
    public async Task ActivitiesAreRefusedWhileImpressionsAndBrowserVisitsWorkLocally()
    {
        using var website = new Website();
        await using var server = new ServerProcess(new Dictionary<string, string> { ["TG_CREDENTIAL_SERVICE_BASE_URL"] = website.Url });

        var (code, activities) = await Send(server, HttpMethod.Get, "api/activities");
        Assert.Equal(HttpStatusCode.Unauthorized, code);
        Assert.Equal("authorization_denied", activities.GetProperty("code").GetString());
        Assert.Equal(CredentialMessages.LoginExpired, activities.GetProperty("error").GetString());
        (code, _) = await Send(server, HttpMethod.Post, "api/activities/check-in", new { accountId = 1, day = "2024-01-01" });
        Assert.Equal(HttpStatusCode.Unauthorized, code);

        var scope = new string('a', 64);
        var id = Guid.NewGuid();
        (code, _) = await Send(server, HttpMethod.Put, $"api/settings/ui-preferences/activities/{scope}/{id:N}", new { later = true });
        Assert.Equal(HttpStatusCode.NoContent, code);
        (code, _) = await Send(server, HttpMethod.Put, $"api/settings/ui-preferences/activities/short/{id:N}", new { later = true });
        Assert.Equal(HttpStatusCode.BadRequest, code);
        var paths = new Paths(server.DataRoot);
        Assert.Equal("later", (await new HostStore(paths).GetActivityImpressionsAsync(scope.ToUpperInvariant()))[id.ToString("N")]);

        // Grid points: quote and order are refused; the refused order spent nothing and is dropped,
        // and an order for another website is refused before it is recorded.
        var credentials = new CredentialService(new SecretStore(paths), Clients, Configuration(website));
        var grid = new PlaybackGridStore(paths);
        Assert.Equal(401, (await Assert.ThrowsAsync<ArchiveActivityException>(() => credentials.GridPointsAsync(grid, null, default))).Status);
        var order = await Assert.ThrowsAsync<ArchiveActivityException>(() => credentials.GridPointsAsync(grid, new GridPointRequest("order-1", 7, 100, 30, website.Url), default));
        Assert.Equal(("authorization_denied", 401), (order.Code, order.Status));
        Assert.Null(grid.PendingGridTime(website.Url));
        Assert.Equal("origin_changed", (await Assert.ThrowsAsync<ArchiveActivityException>(() =>
            credentials.GridPointsAsync(grid, new GridPointRequest("order-2", 7, 100, 30, "https://elsewhere.test"), default))).Code);

        // Browser visit: a one-time 64-hex key for a page of the configured website, the bridge page
        // with its nonce, and a refusal for a foreign Origin or target.
        var origin = server.BaseAddress.GetLeftPart(UriPartial.Authority);
        var (_, visit) = await Send(server, HttpMethod.Post, "api/settings/credentials/browser-visit", new { target = website.Url + "/en/vip" }, origin);
        var loginUrl = new Uri(visit.GetProperty("loginUrl").GetString()!);
        Assert.Equal("/website/open", loginUrl.AbsolutePath);
        Assert.Equal("?culture=en", loginUrl.Query);
        var key = loginUrl.Fragment.TrimStart('#');
        Assert.Matches("^[0-9A-Fa-f]{64}$", key);
        using (var page = await server.Client.GetAsync(loginUrl.PathAndQuery))
        {
            var nonce = Regex.Match(await page.Content.ReadAsStringAsync(), "nonce=\"([^\"]+)\"").Groups[1].Value;
            Assert.Contains($"'nonce-{nonce}'", page.Headers.GetValues("Content-Security-Policy").Single());
            Assert.NotEmpty(nonce);
        }
        (code, _) = await Send(server, HttpMethod.Post, "api/settings/credentials/browser-visit", new { target = website.Url + "/vip" }, "http://192.0.2.1");
        Assert.Equal(HttpStatusCode.Forbidden, code);
        (code, var foreign) = await Send(server, HttpMethod.Post, "api/settings/credentials/browser-visit", new { target = "https://elsewhere.test/vip" }, origin);
        Assert.Equal(HttpStatusCode.BadRequest, code);
        Assert.Equal("authorization_url_invalid", foreign.GetProperty("code").GetString());
        // Signed out, the page simply opens the target; the key works once.
        var (_, taken) = await Send(server, HttpMethod.Post, "api/settings/credentials/browser-visit/take", new { key }, origin);
        Assert.Equal(website.Url + "/en/vip", taken.GetProperty("loginUrl").GetString());
        (code, _) = await Send(server, HttpMethod.Post, "api/settings/credentials/browser-visit/take", new { key }, origin);
        Assert.Equal(HttpStatusCode.Gone, code);
    }
}
