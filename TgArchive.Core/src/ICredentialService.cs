/*
 * Declares the credential service contract and the shared error-code vocabulary used to report
 * credential failures. Failures become string codes in one of two ways: Mark tags an exception
 * with a code, and ExceptionCode reads that code back or derives one from the exception type.
 * WithProblem then writes a code's user message, the code itself and a diagnostic onto a
 * CredentialStatus. Normalize rebuilds those fields for statuses that were saved with only
 * free-text wording. PauseReason does the same for pause reasons that carry a "license:" prefix.
 * Origin reduces URLs to scheme, host and port so diagnostics compare sites consistently.
 */
using System.Text.Json;

namespace TgArchive.Core;

public interface ICredentialService
{
    Task<CredentialStatus> GetStatusAsync(CancellationToken cancellationToken = default);
    Task<TelegramCredentials> GetCredentialsAsync(CancellationToken cancellationToken = default);
    Task SaveManualCredentialsAsync(int apiId, string apiHash, CancellationToken cancellationToken = default);
    Task SaveLicenseTokenAsync(string token, CancellationToken cancellationToken = default);
    Task<WebsiteDeviceAuthorization> StartWebsiteAuthorizationAsync(CancellationToken cancellationToken = default);
    Task<CredentialStatus> PollWebsiteAuthorizationAsync(string deviceCode, CancellationToken cancellationToken = default);
    /// <summary>
    /// The default returns null, so an implementation only needs to override this if it supports
    /// checkout tickets.
    /// </summary>
    Task<string?> PartnerCheckoutTicketAsync(string origin, string product, string? email, CancellationToken ct) => Task.FromResult<string?>(null);
    Task SignOutWebsiteAsync(CancellationToken cancellationToken = default);
    Task<CredentialStatus> RefreshAsync(bool force, CancellationToken cancellationToken = default);
}

/// <summary>Failure contract shared by persistence, transport, and user-interface layers.</summary>
public sealed record CredentialDiagnostic(
    string Code,
    string Message,
    string? CurrentOrigin = null,
    string? PreviousOrigin = null,
    int? HttpStatus = null);

public static class CredentialMessages
{
    /// <summary>
    /// Several distinct codes share this text through UserMessage, and PauseReason uses it as its
    /// fallback.
    /// </summary>
    public const string LoginExpired = "登录已失效，请重新登录。";
    /// <summary>
    /// Key under which Mark stores the code in Exception.Data, where ExceptionCode reads it back.
    /// </summary>
    private const string ExceptionCodeKey = "TgArchive.CredentialErrorCode";

    /// <summary>
    /// Maps a code to the text shown to users. Several codes collapse into LoginExpired, and any
    /// code not listed, including "authorization_failed" and "signature_invalid", gets the generic
    /// fallback text.
    /// </summary>
    public static string UserMessage(string code) => code switch
    {
        "origin_changed" => "当前官网与上次登录的站点不同。可切回原站点，或在当前官网重新登录。",
        "origin_unknown" or "session_expired" or "token_missing" or "authorization_denied" => LoginExpired,
        "signed_out" => "已退出官网账号，请重新登录。",
        "network_unavailable" => "网站暂时不可访问，无法连接登录服务，请检查网络后重试。",
        "service_unavailable" => "官网授权服务暂时不可用，请稍后重试或联系网站管理员。",
        "request_timeout" => "连接登录服务超时，请稍后重试。",
        "authorization_url_invalid" => "暂时无法打开登录页面，请重新尝试登录。",
        "device_code_expired" => "登录等待已超时，请重新登录。",
        _ => "暂时无法完成登录，请稍后重试或联系支持。"
    };

    /// <summary>
    /// Builds the detailed diagnostic for a code. Both origins pass through Origin, so a malformed
    /// or credential-bearing URL is stored as null rather than as raw text.
    /// </summary>
    public static CredentialDiagnostic Describe(string code, string? current = null, string? previous = null, int? httpStatus = null) => new(
        code,
        code switch
        {
            "origin_changed" => "保存的官网会话来源与当前官网不一致，已拒绝跨来源复用。",
            "origin_unknown" => "旧会话没有有效的官网来源记录，无法确认它属于当前官网。",
            "session_expired" => "官网会话已到期或服务器返回未授权。",
            "token_missing" => "本地没有可用于当前官网的设备令牌。",
            "authorization_denied" => "官网拒绝了此次设备授权。",
            "signed_out" => "用户已退出官网账号。",
            "network_unavailable" => "官网连接失败，保留原有离线宽限策略。",
            "request_timeout" => "官网请求未在超时时间内完成。",
            "authorization_url_invalid" => "授权地址格式无效，或其来源与当前官网不一致。",
            "website_response_origin_invalid" => "实际授权响应来源与配置的官网不一致，已拒绝跨来源或降级响应。",
            "device_code_expired" => "设备授权等待时间已结束。",
            "signature_invalid" => "授权载荷的签名或解密验证失败。",
            "device_key_missing" => "本地设备解密私钥不存在。",
            "installation_mismatch" => "授权载荷的安装实例与本机不一致。",
            "credential_expired" => "授权凭据尚未生效或已到期。",
            "invalid_response" => "官网响应缺少必要字段或格式不符合授权协议。",
            "service_unavailable" => "官网授权接口返回非成功 HTTP 状态。",
            "website_configuration_invalid" => "客户端官网地址配置无效。",
            "credential_validation_failed" => "本地凭据校验未通过。",
            _ => "官网授权处理失败，未改变原有校验要求。"
        },
        Origin(current),
        Origin(previous),
        httpStatus);

    public static string? Origin(string? value)
    {
        // Rejects anything that is not an absolute http or https URL, or that contains user info.
        // For an accepted URL, GetLeftPart keeps the scheme, host and any non-default port and
        // drops the path and query, so two pages on one site yield the same origin.
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri) || uri.Scheme is not ("https" or "http") || !string.IsNullOrEmpty(uri.UserInfo)) return null;
        // Public origin comparison is deliberately path-insensitive and scheme-sensitive.
        return uri.GetLeftPart(UriPartial.Authority);
    }

    /// <summary>Preserves a structured code across service boundaries that only expose exception text.</summary>
    public static T Mark<T>(T exception, string code) where T : Exception
    {
        // Returns the same instance so a caller can mark and throw in one expression; a later Mark
        // overwrites the earlier code.
        exception.Data[ExceptionCodeKey] = code;
        return exception;
    }

    public static string ExceptionCode(Exception exception)
    {
        // A code set by Mark always wins. Otherwise the switch runs in order, so 401 or 403
        // responses are matched before any other status. An HttpRequestException with no status
        // code counts as a network failure, and an unrecognized type becomes
        // "authorization_failed".
        if (exception.Data[ExceptionCodeKey] is string marked) return marked;
        return exception switch
        {
            OperationCanceledException => "request_timeout",
            HttpRequestException { StatusCode: System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden } => "authorization_denied",
            HttpRequestException { StatusCode: { } } => "service_unavailable",
            HttpRequestException => "network_unavailable",
            System.Security.Cryptography.CryptographicException => "signature_invalid",
            InvalidDataException or System.Text.Json.JsonException => "invalid_response",
            IOException => "network_unavailable",
            _ => "authorization_failed"
        };
    }

    /// <summary>
    /// This is a with-expression, so it returns a changed copy. The current origin is taken from
    /// status.WebsiteUrl, while the previous origin and the HTTP status come only from the caller.
    /// </summary>
    public static CredentialStatus WithProblem(CredentialStatus status, string code, string? previous = null, int? httpStatus = null) => status with
    {
        LastError = UserMessage(code),
        ErrorCode = code,
        // Diagnostic always carries the origin that is current for this state.
        Diagnostic = Describe(code, status.WebsiteUrl, previous, httpStatus)
    };

    /// <summary>Converts persisted legacy wording into an actionable diagnostic for the UI.</summary>
    public static CredentialStatus Normalize(CredentialStatus status)
    {
        // An existing code is authoritative: the message and diagnostic are regenerated from it,
        // keeping the previous origin and HTTP status from the old diagnostic.
        if (!string.IsNullOrWhiteSpace(status.ErrorCode)) return WithProblem(status, status.ErrorCode, status.Diagnostic?.PreviousOrigin, status.Diagnostic?.HttpStatus);
        // With no code and no error text, an expired session becomes "session_expired" unless its
        // source is "local"; in every other case only the stale diagnostic is cleared.
        if (string.IsNullOrWhiteSpace(status.LastError))
            return status.SessionExpiresAt <= DateTimeOffset.UtcNow && status.AuthorizationSource != "local"
                ? WithProblem(status, "session_expired")
                : status with { Diagnostic = null };
        var value = status.LastError;
        // Infers a code from legacy text using ordinal prefix and substring checks. The first
        // match wins, so order matters: text matching both the timeout check and a later check
        // becomes "request_timeout". Text that matches nothing becomes "authorization_failed".
        var code = value.StartsWith("官网地址已变更或旧会话来源不明", StringComparison.Ordinal) ? "origin_unknown"
            : value.StartsWith("网站暂时不可访问", StringComparison.Ordinal) ? "network_unavailable"
            : value.Contains("超时", StringComparison.Ordinal) ? "request_timeout"
            : value.StartsWith("已退出", StringComparison.Ordinal) ? "signed_out"
            : value.Contains("失效", StringComparison.Ordinal) || value.Contains("请登录", StringComparison.Ordinal) ? "session_expired"
            : "authorization_failed";
        return WithProblem(status, code);
    }

    /// <summary>
    /// Reasons without the "license:" prefix, including null, are returned unchanged. With the
    /// prefix, the remainder is kept when it already equals the current origin_changed or
    /// service_unavailable message; otherwise legacy wording is mapped to the current message for
    /// that code, and anything unrecognized falls back to LoginExpired.
    /// </summary>
    public static string? PauseReason(string? reason) => reason?.StartsWith("license:", StringComparison.Ordinal) != true ? reason
        : reason["license:".Length..] is var message && (message == UserMessage("origin_changed") || message == UserMessage("service_unavailable")) ? message
        : message.StartsWith("网站暂时不可访问", StringComparison.Ordinal) ? UserMessage("network_unavailable")
        : message.Contains("超时", StringComparison.Ordinal) ? UserMessage("request_timeout")
        : message.StartsWith("暂时无法完成登录", StringComparison.Ordinal) ? UserMessage("authorization_failed")
        : LoginExpired;
}
