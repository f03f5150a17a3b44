/*
 * Lists the kinds of stored file: media, ephemeral and favorite.
 */
namespace TgArchive.Infrastructure
{
    public enum StorageFileKind
    {
        Media,
        Ephemeral,
        Favorite
    }
}
