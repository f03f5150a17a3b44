/*
 * Immutable records describe membership plans, a checkout request pairing a product code with an
 * expected email, and the resulting order and checkout URL; checkout failures carry a numeric
 * status code inside an exception.
 */
using System.Text.Json.Serialization;

namespace TgArchive.Core;

public sealed record MembershipPlan(
    string Title,
    string Price,
    string Description,
    [property: JsonPropertyName("prod_code")] string ProductCode,
    bool Active,
    [property: JsonPropertyName("is_show")] bool IsVisible,
    IReadOnlyList<MembershipPlanFeature> Features
);

public sealed record MembershipPlanFeature(string Title);

public sealed record MembershipCheckoutRequest(string ProductCode, string ExpectedEmail);

public sealed record MembershipCheckout(
    string ProductCode,
    string Email,
    string OrderId,
    string CheckoutUrl);

public sealed class MembershipCheckoutException(int statusCode, string message) : Exception(message)
{
    public int StatusCode { get; } = statusCode;
}
