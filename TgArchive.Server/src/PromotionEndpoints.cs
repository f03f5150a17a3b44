/*
 * Maps the `/activities` API routes for promotions, check-ins and referrals, and sends nearly all
 * of the work to `CredentialService`. A group filter sets `no-store` caching on every activity
 * response. It also turns `ArchiveActivityException` into a JSON error carrying the exception's
 * code and status. The catalog route hashes the catalog's website URL and viewer into a
 * 64-character uppercase hex scope, and uses it to load per-item impressions from `IHostStore`.
 * The settings `PUT` route saves an impression under a scope in that same format.
 */
using System.Security.Cryptography;
using System.Text;
using TgArchive.Core;
using TgArchive.Infrastructure;

internal static class PromotionEndpoints
{
    public static void MapPromotions(this RouteGroupBuilder api)
    {
        var activities = api.MapGroup("/activities");
        // The filter covers only routes in the `activities` group. The `PUT` mapped directly on
        // `api` below gets neither the `no-store` header nor this exception translation.
        activities.AddEndpointFilter(async (context, next) =>
        {
            context.HttpContext.Response.Headers.CacheControl = "no-store";
            try { return await next(context); }
            catch (ArchiveActivityException ex)
            { return Results.Json(new { error = ex.Message, code = ex.Code }, statusCode: ex.Status); }
        });
        activities.MapGet("", async (HttpContext http, CredentialService service, IHostStore host, CancellationToken ct) =>
        {
            // Takes only the first comma-separated entry of `Accept-Language`, including any `;q=`
            // suffix. A missing header yields an empty string.
            var language = http.Request.Headers.AcceptLanguage.ToString().Split(',')[0];
            var catalog = await service.GetActivitiesAsync(ct, language);
            // `Convert.ToHexString` over a SHA-256 digest always gives 64 uppercase hex
            // characters. The `\n` separator keeps URL/viewer pairs such as "ab"+"c" and "a"+"bc"
            // from hashing alike.
            var scope = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
                $"{catalog.WebsiteUrl}\n{catalog.Viewer}")));
            var items = await host.GetActivityImpressionsAsync(scope, ct);
            // The scope is returned to the client so it can address later impression updates for
            // this same catalog and viewer.
            return new { catalog.Viewer, catalog.VerifiedFree, catalog.Items, catalog.WebsiteUrl,
                scope, impressions = items };
        });
        // The `GET` form passes null input, while the `POST` form forwards the request body.
        activities.MapGet("/check-in", (CredentialService service, CancellationToken ct) =>
            service.DailyCheckInAsync(null, ct));
        activities.MapPost("/check-in", (ArchiveCheckInInput input, CredentialService service,
                CancellationToken ct) => service.DailyCheckInAsync(input, ct));
        // The referral status query reuses the generic referral call, with operation `"status"`
        // and an all-null input.
        activities.MapGet("/referral", (CredentialService service, CancellationToken ct) =>
            service.ReferralAsync("status", new ArchiveReferralInput(null, null, null, null), ct));
        activities.MapPost("/referral/draft", (ArchiveCreatorDraftInput input, CredentialService service,
                CancellationToken ct) => service.CreateCreatorDraftAsync(input, ct));
        activities.MapPost("/referral/{operation}", (string operation, ArchiveReferralInput input,
                CredentialService service, CancellationToken ct) =>
            service.ReferralAsync(operation, input, ct));
        // `draw` and `activate` differ only in the boolean passed to `UsePromotionAsync`. Both
        // take the revision from the request body.
        activities.MapPost("/{id}/draw", (string id, PromotionCommand request, CredentialService service,
                CancellationToken ct) => service.UsePromotionAsync(id, request.Revision, false, ct));
        activities.MapPost("/{id}/activate", (string id, PromotionCommand request, CredentialService service,
                CancellationToken ct) => service.UsePromotionAsync(id, request.Revision, true, ct));
        api.MapPut("/settings/ui-preferences/activities/{scope}/{id}", async (string scope, string id,
                ActivityImpression preference, IHostStore host, CancellationToken ct) =>
        {
            // Rejects a scope that is not exactly 64 hex characters and an id that is not a
            // 32-digit hyphenless GUID.
            if (scope.Length != 64 || !scope.All(char.IsAsciiHexDigit) ||
                !Guid.TryParseExact(id, "N", out var itemId))
                return Results.BadRequest();
            // Uppercasing the scope matches the form built by the catalog route. Re-formatting the
            // id with `"N"` stores it as lowercase hex, whatever case the caller used.
            await host.SaveActivityImpressionAsync(scope.ToUpperInvariant(), itemId.ToString("N"),
                preference.Later, ct);
            return Results.NoContent();
        });
    }
}

sealed record PromotionCommand(int Revision);
sealed record ActivityImpression(bool Later);
