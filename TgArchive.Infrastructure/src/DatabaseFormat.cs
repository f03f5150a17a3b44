using System.Globalization;
using System.IO;
using Microsoft.Data.Sqlite;

namespace TgArchive.Infrastructure;

internal static class DatabaseFormat
{
    internal const int HostApplicationId = 0x54_47_48_31; // TGH1
    internal const int ArchiveApplicationId = 0x54_47_41_31; // TGA1
    internal const int Version = 1;

    internal static async Task<bool> RequiresInitializationAsync(
        SqliteConnection connection,
        int applicationId,
        string databaseName,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.CommandText = "PRAGMA application_id";
        // A newly created SQLite file reports 0 for application_id and user_version, which the
        // blank-database check relies on.
        var actualApplicationId = Convert.ToInt32(
            await command.ExecuteScalarAsync(cancellationToken),
            CultureInfo.InvariantCulture);

        command.CommandText = "PRAGMA user_version";
        var actualVersion = Convert.ToInt32(
            await command.ExecuteScalarAsync(cancellationToken),
            CultureInfo.InvariantCulture);

        // An already stamped database needs no work, so the schema query is skipped.
        if (actualApplicationId == applicationId && actualVersion == Version)
        {
            return false;
        }

        // Looks for any object besides SQLite's internal ones, so an unstamped file that already
        // holds tables is not treated as blank.
        command.CommandText = """
            SELECT EXISTS(SELECT 1 FROM sqlite_schema WHERE name NOT GLOB 'sqlite_*')
            """;
        var hasUserSchema = Convert.ToInt64(
            await command.ExecuteScalarAsync(cancellationToken),
            CultureInfo.InvariantCulture) != 0;
        if (actualApplicationId == 0 && actualVersion == 0 && !hasUserSchema)
        {
            return true;
        }

        throw new InvalidDataException(
            $"{databaseName}不支持旧数据库格式或其他版本。请使用新的空数据目录重新采集；不会自动迁移或删除原数据库。");
    }

    internal static async Task MarkCurrentAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        int applicationId,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = $"""
            PRAGMA application_id={applicationId};
            PRAGMA user_version={Version};
            """;
        await command.ExecuteNonQueryAsync(cancellationToken);
    }
}
