using Microsoft.AspNetCore.Routing;
using TgArchive.Core;
using TgArchive.Infrastructure;

namespace TgArchive.Server;

/// <summary>An account's Telegram sign-in and the Telegram proxy.</summary>
internal static class TelegramRuntimeRoutes
{
    public static void Map(RouteGroupBuilder api)
    {
        api.MapGet("/accounts/{a:guid}/authorization", (Guid a, ITelegramRuntimeCoordinator runtime, CancellationToken ct) =>
            runtime.GetAuthorizationAsync(a, ct));
        api.MapPost("/accounts/{a:guid}/authorization/qr", (Guid a, ITelegramRuntimeCoordinator runtime, CancellationToken ct) =>
            runtime.RequestQrAsync(a, ct));
        // Each step only hands TDLib the value; the state it leads to arrives with GET …/authorization.
        api.MapPost("/accounts/{a:guid}/authorization/{step}", async (Guid a, string step, ValueRequest request,
            ITelegramRuntimeCoordinator runtime, CancellationToken ct) =>
        {
            await (step switch
            {
                "phone" => runtime.SubmitPhoneNumberAsync(a, request.Value, ct),
                "code" => runtime.SubmitCodeAsync(a, request.Value, ct),
                "email" => runtime.SubmitEmailAddressAsync(a, request.Value, ct),
                "email-code" => runtime.SubmitEmailCodeAsync(a, request.Value, ct),
                "password" => runtime.SubmitPasswordAsync(a, request.Value, ct),
                _ => throw new KeyNotFoundException("不支持的登录步骤。")
            });
            return Results.NoContent();
        });
        api.MapPost("/accounts/{a:guid}/logout", async (Guid a, ITelegramRuntimeCoordinator runtime, CancellationToken ct) =>
        {
            await runtime.LogoutAsync(a, ct);
            return Results.NoContent();
        });

        api.MapGet("/settings/telegram-proxy", (ITelegramProxySettingsService proxy, CancellationToken ct) => proxy.GetSettingsAsync(ct));
        api.MapPut("/settings/telegram-proxy", async (TelegramProxySettingsRequest request, ITelegramProxySettingsService proxy,
            ITelegramRuntimeCoordinator runtime, CancellationToken ct) =>
        {
            var saved = await proxy.SaveSettingsAsync(request.ToSettings(), request.Password, request.ClearPassword, ct);
            await runtime.ApplyProxySettingsAsync(ct);
            return saved;
        });
    }

    /// <summary>
    /// The runtime's refusals (an unknown account, a bad value, TDLib's own error, the collection
    /// quota) become a JSON error the UiProblemFilter can key.
    /// </summary>
    internal static async ValueTask<object?> HandleErrors(EndpointFilterInvocationContext invocation, EndpointFilterDelegate next)
    {
        try { return await next(invocation); }
        catch (KeyNotFoundException ex) { return Results.NotFound(new { error = ex.Message }); }
        catch (ArgumentException ex) { return Results.BadRequest(new { error = ex.Message }); }
        catch (CollectionQuotaException ex) { return Results.Conflict(new { error = ex.Message }); }
        catch (InvalidOperationException ex) { return Results.BadRequest(new { error = ex.Message }); }
    }
}
