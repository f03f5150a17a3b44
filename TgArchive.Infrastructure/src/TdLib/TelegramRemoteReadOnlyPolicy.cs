using System.Text.Json.Nodes;

namespace TgArchive.Infrastructure.TdLib;

/// <summary>
/// Central write guard for TDLib calls that target Telegram remote chat state. Outbound TDLib traffic
/// must first be admitted from a static allow-list; any request type not listed is rejected before it is sent.
/// </summary>
internal static class TelegramRemoteReadOnlyPolicy
{
    // This is the canonical policy boundary. No TDLib request is sent unless its top-level @type
    // appears here.
    private static readonly HashSet<string> AllowedTopLevelRequests = new(StringComparer.Ordinal)
    {
        "getAuthorizationState", "requestQrCodeAuthentication", "setAuthenticationPhoneNumber", "checkAuthenticationCode",
        "setAuthenticationEmailAddress", "checkAuthenticationEmailCode", "checkAuthenticationPassword", "setTdlibParameters",
        "logOut", "close", "getMe", "getChat", "getChatHistory", "getMessage", "getMessageLink", "getMessages", "getCustomEmojiStickers",
        "getFile", "getFileDownloadedPrefixSize", "getRemoteFile",
        "loadChats", "getProxies", "testProxy", "addProxy", "editProxy", "disableProxy", "downloadFile",
        "setArchiveDownloadSegments", "cancelDownloadFile", "deleteFile"
    };

    public static void EnsurePayloadAllowed(JsonObject payload)
    {
        var requestType = payload["@type"]?.GetValue<string>();
        // A missing or non-string name yields null, which sends the request to the ordinary
        // allow-list check.
        var name = payload["name"] as JsonValue is { } nameValue && nameValue.TryGetValue<string>(out var value) ? value : null;
        // Reading a positively numbered archive download state option is admitted; every other getOption
        // request goes through the allow-list and is rejected.
        if (requestType == "getOption" &&
            name?.StartsWith("archive_download_state_", StringComparison.Ordinal) == true &&
            int.TryParse(name.AsSpan("archive_download_state_".Length), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var downloadId) &&
            downloadId > 0)
        {
            return;
        }

        // getOption itself is not listed, so every other option read throws here.
        EnsureAllowed(requestType);
    }

    public static void EnsureAllowed(string? requestType)
    {
        // A null, empty or whitespace type is refused before lookup, so a payload without @type
        // can never be sent.
        if (string.IsNullOrWhiteSpace(requestType))
        {
            throw new InvalidOperationException("TDLib 请求缺少 @type，已按 Telegram 远端只读规则阻止发送。");
        }

        // The lookup is ordinal and case-sensitive, so "GetChat" is denied even though "getChat"
        // is allowed.
        if (!AllowedTopLevelRequests.Contains(requestType))
        {
            // Requests not on the allow-list, including future mutating ones, are denied until they are
            // deliberately admitted.
            throw new InvalidOperationException($"TDLib 请求 {requestType} 未通过 Telegram 远端只读白名单审计，已在发送前阻止。应用不得删除、编辑或以其他方式修改 Telegram 远端聊天信息。");
        }
    }
}
