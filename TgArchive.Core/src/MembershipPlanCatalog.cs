/*
 * Lists the membership plans from one source, with an optional notice left out of JSON when null.
 */
using System.Text.Json.Serialization;

namespace TgArchive.Core;

public sealed record MembershipPlanCatalog(
    string Source,
    IReadOnlyList<MembershipPlan> Plans,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? Notice = null);
