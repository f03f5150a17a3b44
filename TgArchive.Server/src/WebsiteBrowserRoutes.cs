/*
 * Runs a loopback-only hand-off that moves a website sign-in from the local API into a browser
 * tab. A POST to the browser-visit group asks CredentialService to prepare a visit and returns a
 * /website/open URL carrying a key in its fragment. That page's script posts the key to /take,
 * then either follows a returned login URL or auto-submits a hidden form with destination and
 * ticket. All group endpoints share one filter that disables caching, demands a matching local
 * origin and maps ArchiveActivityException to JSON errors.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using TgArchive.Infrastructure;

internal static class WebsiteBrowserRoutes
{
    /// <summary>
    /// Browsers do not send the fragment with the page request, so the key reaches the server only
    /// through the /take body. replaceState then clears it from the address bar and history. Keys
    /// that are not exactly 64 hex characters fail before any request.
    /// </summary>
    const string BridgePage = """
<!doctype html><html lang="UI_CULTURE" dir="UI_DIR"><meta charset="utf-8"><meta name="viewport" content="width=device-width">
<title>UI_TITLE</title><p role="status">UI_OPENING</p>
<script nonce="SCRIPT_NONCE">
(async () => {
    const key = location.hash.slice(1);
    history.replaceState(null, '', location.pathname);
    const status = document.querySelector('[role=status]');
    try {
        if (!/^[A-Fa-f0-9]{64}$/.test(key)) throw Error(UI_RETRY);
        const response = await fetch('/api/settings/credentials/browser-visit/take', {
            method: 'POST', headers: {'Content-Type':'application/json'}, body: JSON.stringify({key}), cache: 'no-store'
        });
        const data = await response.json();
        if (!response.ok) throw Error(UI_RETRY);
        if (data.loginUrl) { location.replace(data.loginUrl); return; }
        const form = document.createElement('form');
        form.method = 'post';
        form.action = data.action;
        for (const name of ['destination','ticket']) {
            const input = document.createElement('input');
            input.type = 'hidden'; input.name = name; input.value = data[name]; form.append(input);
        }
        document.body.append(form); form.submit();
    } catch (err) { status.textContent = err.message || UI_RETRY; }
})();
</script></html>
""";

    /// <summary>
    /// Outer keys are culture codes; inner maps must hold "opening", "signingIn" and "retry", which
    /// the page lookup indexes directly.
    /// </summary>
    static Dictionary<string,Dictionary<string,string>> LoadWords()
    {
        using var stream = typeof(WebsiteBrowserRoutes).Assembly.GetManifestResourceStream("TgArchive.WebsiteBridgeMessages.json")!;
        return JsonSerializer.Deserialize<Dictionary<string,Dictionary<string,string>>>(stream)!;
    }
    static readonly Dictionary<string,Dictionary<string,string>> Words = LoadWords();
    /// <summary>
    /// Any null or unlisted code falls back to "zh-cn", so "fr" yields "zh-cn" unless the resource
    /// lists it; the key lookup is exact, case included.
    /// </summary>
    static string Culture(string? requested) => requested is not null && Words.ContainsKey(requested) ? requested : "zh-cn";

    internal static void Map(WebApplication app, RouteGroupBuilder api)
    {
        var g = api.MapGroup("/settings/credentials/browser-visit");
        g.AddEndpointFilter(async (context, next) =>
        {
            var http = context.HttpContext;
            http.Response.Headers.CacheControl = "no-store";
            // A missing Origin header becomes an empty string and is refused, as is a scheme, host
            // or port that differs from this request's own.
            if (!LocalRequest(http) || http.Request.Headers.Origin.ToString() != $"{http.Request.Scheme}://{http.Request.Host}")
                return Results.StatusCode(StatusCodes.Status403Forbidden);
            try { return await next(context); }
            catch (ArchiveActivityException ex) { return Results.Json(new { error = ex.Message, code = ex.Code }, statusCode: ex.Status); }
        });
        g.MapPost("", async (VisitInput input, HttpContext http, CredentialService credentials, CancellationToken ct) =>
        {
            if(string.IsNullOrEmpty(input.Target))return Results.BadRequest();
            var origin=$"http://127.0.0.1:{http.Connection.LocalPort}";
            var key=await credentials.PrepareBrowserVisitAsync(input.Target,origin,ct);
            var culture=Culture(new Uri(input.Target).Segments.ElementAtOrDefault(1)?.Trim('/').ToLowerInvariant());
            // zh-cn needs no query because /website/open falls back to it.
            return Results.Ok(new{loginUrl=origin+"/website/open"+(culture=="zh-cn"?"":"?culture="+culture)+"#"+key});
        });
        g.MapPost("/take", async (VisitKey input, HttpContext http, CredentialService credentials, CancellationToken ct) =>
        {
            if(string.IsNullOrEmpty(input.Key)||http.Request.Host.Host!="127.0.0.1")return Results.BadRequest();
            return Results.Ok(await credentials.TakeBrowserVisitAsync(input.Key,$"http://127.0.0.1:{http.Connection.LocalPort}",ct));
        });
        app.MapGet("/website/open", (HttpContext http) =>
        {
            // Answers 404 rather than 403, so from non-loopback callers the page looks absent.
            if (!LocalRequest(http) || http.Request.Host.Host != "127.0.0.1") return Results.NotFound();
            // A fresh nonce per response means only this page's inline script satisfies the
            // script-src policy.
            var nonce = Convert.ToBase64String(RandomNumberGenerator.GetBytes(24));
            http.Response.Headers.CacheControl = "no-store";
            http.Response.Headers["X-Frame-Options"] = "DENY";
            http.Response.Headers["X-Content-Type-Options"] = "nosniff";
            http.Response.Headers["Referrer-Policy"] = "origin";
            // form-action admits HTTPS and loopback HTTP targets for the auto-submitted form.
            http.Response.Headers["Content-Security-Policy"] = $"default-src 'none'; script-src 'nonce-{nonce}'; connect-src 'self'; form-action https: http://127.0.0.1:* http://localhost:* http://[::1]:*; frame-ancestors 'none'; base-uri 'none'";
            var culture = Culture(http.Request.Query["culture"].ToString());
            var words = Words[culture];
            // Page text is HTML-encoded for markup, while the retry message is serialized as a
            // JSON string so it drops into the script as a literal.
            var page=BridgePage.Replace("SCRIPT_NONCE",nonce).Replace("UI_CULTURE",culture).Replace("UI_DIR",culture=="ar"?"rtl":"ltr").Replace("UI_TITLE",WebUtility.HtmlEncode(words["opening"])).Replace("UI_OPENING",WebUtility.HtmlEncode(words["signingIn"])).Replace("UI_RETRY",JsonSerializer.Serialize(words["retry"]));return Results.Content(page,"text/html; charset=utf-8");
        });
    }
    /// <summary>
    /// Requires a loopback peer over plain HTTP whose Host header names a loopback alias on the
    /// same port the connection arrived on.
    /// </summary>
    static bool LocalRequest(HttpContext http) =>http.Connection.RemoteIpAddress is {} ip&&IPAddress.IsLoopback(ip)
        &&http.Request.Scheme=="http"&&http.Request.Host.Port==http.Connection.LocalPort&&http.Request.Host.Host is "127.0.0.1" or "localhost" or "[::1]";
    internal sealed record VisitInput(string Target);
    internal sealed record VisitKey(string Key);
}
