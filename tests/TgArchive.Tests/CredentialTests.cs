using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.RegularExpressions;
using TgArchive.Core;

namespace TgArchive.Tests;

/// <summary>The website jobs on the real server, its website the refusing stand-in (stubs/website).</summary>
public sealed class CredentialTests
{
    /// <summary>The stand-in, started as the README starts it, on a free loopback port.</summary>
    private sealed class Website : IDisposable
    {
        private readonly Process process;
        public string Url { get; }

        public Website()
        {
            var root = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(root.FullName, "TgArchive.sln"))) root = root.Parent!;
            var port = ServerProcess.FreePort();
            Url = $"http://127.0.0.1:{port}";
            process = Process.Start(new ProcessStartInfo("python3") { ArgumentList = { Path.Combine(root.FullName, "stubs", "website", "refusing_website.py"), port.ToString() } })!;
            var deadline = DateTime.UtcNow.AddSeconds(10);
            while (true)
            {
                try { using var socket = new TcpClient(); socket.Connect(IPAddress.Loopback, port); break; }
                catch (SocketException) when (DateTime.UtcNow < deadline) { Thread.Sleep(100); }
            }
        }

        public void Dispose() { process.Kill(); process.WaitForExit(); process.Dispose(); }
    }

    private static async Task<(HttpStatusCode Status, JsonElement Body)> Send(ServerProcess server, HttpMethod method, string path, object? body = null, string? origin = null)
    {
        using var request = new HttpRequestMessage(method, path) { Content = body is null ? null : JsonContent.Create(body) };
        if (origin is not null) request.Headers.Add("Origin", origin);
        using var response = await server.Client.SendAsync(request);
        var text = await response.Content.ReadAsStringAsync();
        return (response.StatusCode, text.Length == 0 ? default : JsonDocument.Parse(text).RootElement.Clone());
    }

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
        var (invalidCode, invalid) = await Send(server, HttpMethod.Put, "api/settings/credentials/manual", new { apiId = 0, apiHash = "" });
        Assert.Equal(HttpStatusCode.BadGateway, invalidCode);
        Assert.Equal("credential_validation_failed", invalid.GetProperty("errorCode").GetString());

        var (_, signedOut) = await Send(server, HttpMethod.Post, "api/settings/credentials/website/sign-out");
        Assert.Equal("signed_out", signedOut.GetProperty("errorCode").GetString());
        Assert.Equal(checkedAt, signedOut.GetProperty("lastCheckedAt").GetDateTimeOffset());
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
