using Microsoft.AspNetCore.Routing;
using TgArchive.Core;
using TgArchive.Infrastructure.TdLib;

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
        // Tries the proxy as given, password included, without saving it.
        api.MapPost("/settings/telegram-proxy/test", async (TelegramProxySettingsRequest request, ITelegramProxySettingsService proxy,
            TelegramRuntimeCoordinator runtime, CancellationToken ct) =>
        {
            await runtime.TestProxyAsync(await proxy.ResolveForTestAsync(request.ToSettings(), request.Password, request.ClearPassword, ct), ct);
            return Results.NoContent();
        });
    }

    /// <summary>
    /// TDLib's own refusals (a wrong code, an unexpected step) and the runtime's (no API
    /// credentials, no session) become a JSON error; ArchiveRoutes' filter takes the others.
    /// </summary>
    internal static async ValueTask<object?> HandleRefusals(EndpointFilterInvocationContext invocation, EndpointFilterDelegate next)
    {
        try { return await next(invocation); }
        catch (InvalidOperationException ex) { return Results.BadRequest(new { error = ex.Message }); }
    }
}
