/*
 * Exercises the host store on a temporary data root. It creates an account, checks that the SQLite
 * host database carries the expected application_id stamp, and reopens the database through a
 * fresh store to see the account persist. It then replaces the file with an unstamped database and
 * expects initialization to refuse it. Each test instance gets its own paths, and Dispose clears
 * SQLite connection pools before removing that directory.
 */
using Microsoft.Data.Sqlite;
using TgArchive.Infrastructure;

namespace TgArchive.Tests;

/// <summary>The host data layer through the real classes, on its own data root.</summary>
[Collection("ArchiveStore")]
public sealed class HostDataTests : IDisposable
{
    /// <summary>
    /// The AppPaths is built through ServerProcess.WithDataRoot with a newly created temp
    /// directory, and Dispose later deletes paths.DataRoot recursively.
    /// </summary>
    private readonly AppPaths paths = ServerProcess.WithDataRoot(Directory.CreateTempSubdirectory("tgarchive-host-").FullName, () => new AppPaths());

    public void Dispose()
    {
        // Pooled connections can keep the database file open, so the pools are cleared before the
        // delete. An IOException from the delete is swallowed so cleanup does not fail the test.
        SqliteConnection.ClearAllPools();
        try { Directory.Delete(paths.DataRoot, true); } catch (IOException) { }
    }

    /// <summary>
    /// Each call gives a new, initialized HostStore over the same paths, so a second call reads
    /// what an earlier one wrote.
    /// </summary>
    private async Task<HostStore> HostAsync()
    {
        var host = new HostStore(paths);
        await host.InitializeAsync();
        return host;
    }

    [Fact]
    public async Task HostDatabaseIsStampedReopensAndRefusesForeignFiles()
    {
        var account = await (await HostAsync()).CreateAccountAsync("主账号");
        await using (var connection = new SqliteConnection($"Data Source={paths.HostDatabasePath}"))
        {
            await connection.OpenAsync();
            await using var command = connection.CreateCommand();
            command.CommandText = "PRAGMA application_id";
            Assert.Equal(0x54474831L, (long)(await command.ExecuteScalarAsync())!);
        }
        // A second store over the same file must list exactly the account created above.
        Assert.Equal(account.Id, Assert.Single(await (await HostAsync()).GetAccountsAsync()).Id);

        // Clearing pools first releases the file so it can be deleted and recreated as a plain
        // SQLite database holding only a notes table.
        SqliteConnection.ClearAllPools();
        File.Delete(paths.HostDatabasePath);
        await using (var foreign = new SqliteConnection($"Data Source={paths.HostDatabasePath}"))
        {
            await foreign.OpenAsync();
            await using var command = foreign.CreateCommand();
            command.CommandText = "CREATE TABLE notes(body TEXT)";
            await command.ExecuteNonQueryAsync();
        }
        await Assert.ThrowsAsync<InvalidDataException>(() => new HostStore(paths).InitializeAsync());
    }
}
