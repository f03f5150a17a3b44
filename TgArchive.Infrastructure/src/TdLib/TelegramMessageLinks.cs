using TgArchive.Core;

namespace TgArchive.Infrastructure.TdLib;

/// <summary>
/// Converts TDLib's messageLink response into Core-owned link data. Only absolute HTTPS links on a known Telegram link host are
/// returned, together with the is_public flag reported by TDLib.
/// </summary>
internal static class TelegramMessageLinks
{
    public static async Task<TelegramMessageLink?> ReadAsync(Func<object, CancellationToken, Task<System.Text.Json.JsonElement>> send, long chatId, long messageId, CancellationToken ct)
    {
        var response = await send(TdRequest.Create("getMessageLink",
        ("chat_id", chatId),
        ("message_id", messageId),
        ("media_timestamp", 0),
        ("checklist_task_id", 0),
        ("poll_option_id", ""),
        ("for_album", false),
        ("in_message_thread", false)), ct);

        var link = TelegramJsonMapper.GetString(response, "link");
        // Any failed check yields null rather than an exception, so callers treat a wrong response
        // type, missing link or foreign host as "no link".
        if (TelegramJsonMapper.GetType(response) != "messageLink" ||
            !Uri.TryCreate(link, UriKind.Absolute, out var uri) ||
            uri.Scheme != Uri.UriSchemeHttps ||
            uri.UserInfo.Length != 0 ||
            !uri.IsDefaultPort ||
            uri.Host is not ("t.me" or "telegram.me" or "telegram.dog") ||
            uri.AbsolutePath == "/")
        {
            return null;
        }

        return new TelegramMessageLink(uri.AbsoluteUri, TelegramJsonMapper.GetBoolean(response, "is_public"));
    }
}
