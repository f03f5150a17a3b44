/*
 * Wraps endpoint execution so a CredentialStatus returned by a handler goes through
 * CredentialPresentation, and listed failures become JSON error bodies built by the same
 * presentation. HTTP, parsing and data failures map to 502, and a cancellation not caused by the
 * client map to 504; other exceptions propagate unchanged.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using TgArchive.Core;

namespace TgArchive.Server;

public sealed class CredentialWebsiteErrorFilter(CredentialPresentation presentation) : IEndpointFilter
{
    public async ValueTask<object?> InvokeAsync(EndpointFilterInvocationContext context,EndpointFilterDelegate next)
    {
        try
        {
            var value=await next(context);
            // Results other than a CredentialStatus pass through untouched.
            return value is CredentialStatus status ? presentation.Status(status) : value;
        }
        catch(HttpRequestException exception)
        {
            return Results.Json(presentation.Error(exception),statusCode:502);
        }
        catch(Exception exception) when(exception is JsonException or IOException or InvalidDataException or CryptographicException or InvalidOperationException or FormatException or ArgumentException)
        {
            return Results.Json(presentation.Error(exception),statusCode:502);
        }
        catch(OperationCanceledException exception) when(!context.HttpContext.RequestAborted.IsCancellationRequested)
        {
            return Results.Json(presentation.Error(exception),statusCode:504);
        }
    }
}
