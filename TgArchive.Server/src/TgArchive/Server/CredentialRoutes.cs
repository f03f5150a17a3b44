using TgArchive.Core;
using TgArchive.Infrastructure;

namespace TgArchive.Server;

internal static class CredentialRoutes
{
    /// <summary>
    /// Website sign-in, licence and Telegram API credentials. CredentialWebsiteErrorFilter presents
    /// every returned status and turns website failures into an error with its code. Then the
    /// website's membership plans and checkout.
    /// </summary>
    public static void Map(RouteGroupBuilder api)
    {
        var group = api.MapGroup("/settings/credentials").AddEndpointFilter<CredentialWebsiteErrorFilter>();
        group.MapGet("", (ICredentialService service, CancellationToken ct) => service.GetStatusAsync(ct));
        group.MapPost("/refresh", (ICredentialService service, CancellationToken ct) => service.RefreshAsync(true, ct));
        group.MapPost("/website/start", (ICredentialService service, CancellationToken ct) => service.StartWebsiteAuthorizationAsync(ct));
        group.MapPost("/website/poll", (CredentialDevicePollRequest request, ICredentialService service, CancellationToken ct) =>
            service.PollWebsiteAuthorizationAsync(request.DeviceCode, ct));
        group.MapPost("/website/sign-out", async (ICredentialService service, CancellationToken ct) =>
        {
            await service.SignOutWebsiteAsync(ct);
            return await service.GetStatusAsync(ct);
        });
        group.MapPut("/manual", async (ManualCredentialRequest request, ICredentialService service, CancellationToken ct) =>
        {
            await service.SaveManualCredentialsAsync(request.ApiId, request.ApiHash, ct);
            return await service.GetStatusAsync(ct);
        });
        group.MapPut("/license", async (ValueRequest request, ICredentialService service, CancellationToken ct) =>
        {
            await service.SaveLicenseTokenAsync(request.Value, ct);
            return await service.GetStatusAsync(ct);
        });

        // Membership plans, and a checkout on the website; a refused checkout answers with its own status and sentence.
        api.MapGet("/membership/plans", (MembershipPlanCatalogService catalog, CancellationToken ct) => catalog.GetAsync(ct));
        api.MapPost("/membership/checkout", async (MembershipCheckoutRequest request, MembershipCheckoutService checkout, CancellationToken ct) =>
        {
            try { return Results.Ok(await checkout.CreateAsync(request, ct)); }
            catch (MembershipCheckoutException exception) { return Results.Json(new { error = exception.Message }, statusCode: exception.StatusCode); }
        });
    }
}
