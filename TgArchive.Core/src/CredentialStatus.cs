/*
 * Immutable records carrying credential and sign-in state, a device authorization, and semantic
 * settings, each set through its positional constructor.
 */
namespace TgArchive.Core;

/// <summary>
/// Only the first five values are required; the rest default to false, null or "none", and
/// System.Text.Json leaves Diagnostic out of the output when it is null.
/// </summary>
public sealed record CredentialStatus(
    bool IsConfigured,
    string? Version,
    DateTimeOffset? ExpiresAt,
    DateTimeOffset? LastCheckedAt,
    string? LastError,
    bool IsSignedIn = false,
    bool CanCollect = false,
    string? WebsiteUrl = null,
    string? UserName = null,
    DateTimeOffset? SessionExpiresAt = null,
    DateTimeOffset? LastSuccessfulValidationAt = null,
    DateTimeOffset? OfflineGraceExpiresAt = null,
    WebsiteAccountSummary? Account = null,
    string AuthorizationSource = "none",
    string? ErrorCode = null,
    bool DiagnosticsEnabled = false,
    [property: System.Text.Json.Serialization.JsonIgnore(
        Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    CredentialDiagnostic? Diagnostic = null,
    bool AuthorizationPending = false,
    DateTimeOffset? AccelerationExpiresAt = null,
    bool VipProtocolChecked = false,
    DateTimeOffset? GridPlaybackExpiresAt = null);

/// <summary>
/// Status starts as "Pending" and Error as null unless given.
/// </summary>
public sealed record WebsiteDeviceAuthorization(
    string DeviceCode,
    string UserCode,
    string VerificationUri,
    DateTimeOffset ExpiresAt,
    int IntervalSeconds,
    string Status = "Pending",
    string? Error = null);

/// <summary>
/// HasApiKey only records whether a key exists, not the key itself.
/// </summary>
public sealed record SemanticSettings(
    bool Enabled,
    string? BaseUrl,
    string? Model,
    bool HasApiKey,
    int? Dimensions);
