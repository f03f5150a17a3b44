/*
 * Enum naming which kind of request started a media download.
 */
namespace TgArchive.Core;

public enum MediaDownloadOrigin
{
    Normal,
    Manual,
    HotRule,
    Immediate
}
