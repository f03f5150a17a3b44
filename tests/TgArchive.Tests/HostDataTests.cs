using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using TgArchive.Core;
using TgArchive.Infrastructure;

namespace TgArchive.Tests;

/// <summary>
/// The host data layer through the real classes, each test on its own data root. AppPaths reads
/// TG_ARCHIVE_DATA_DIR only in its constructor, so the variable is set just around that call.
/// </summary>
public sealed class HostDataTests : IDisposable
{
    private static readonly Lock EnvironmentGate = new();
    private readonly AppPaths paths;

    public HostDataTests()
    {
        lock (EnvironmentGate)
        {
            var previous = Environment.GetEnvironmentVariable("TG_ARCHIVE_DATA_DIR");
            Environment.SetEnvironmentVariable("TG_ARCHIVE_DATA_DIR", Directory.CreateTempSubdirectory("tgarchive-host-").FullName);
            try { paths = new AppPaths(); }
            finally { Environment.SetEnvironmentVariable("TG_ARCHIVE_DATA_DIR", previous); }
        }
    }

    public void Dispose()
    {
        SqliteConnection.ClearAllPools();
        try { Directory.Delete(paths.DataRoot, true); } catch (IOException) { }
    }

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
        Assert.Equal(account.Id, Assert.Single(await (await HostAsync()).GetAccountsAsync()).Id);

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

    [Fact]
    public async Task AccountsAreCreatedRenamedDeletedAndTheFreeChoiceFollows()
    {
        var host = await HostAsync();
        var first = await host.CreateAccountAsync("  甲  ");
        var second = await host.CreateAccountAsync("乙");
        Assert.Equal("甲", first.DisplayName);
        Assert.Equal("丙", (await host.RenameAccountAsync(second.Id, "丙")).DisplayName);
        await Assert.ThrowsAsync<ArgumentException>(() => host.CreateAccountAsync(" "));
        await Assert.ThrowsAsync<KeyNotFoundException>(() => host.RenameAccountAsync(Guid.NewGuid(), "丁"));

        Assert.Null(await host.GetFreeCollectionAccountAsync(default));
        await host.SaveFreeCollectionAccountAsync(second.Id, default);
        Assert.Equal(second.Id, await host.GetFreeCollectionAccountAsync(default));

        await host.UpdateAccountRuntimeAsync(second.Id, AccountRuntimeState.Ready);
        Assert.NotNull((await host.GetAccountAsync(second.Id))!.LastConnectedAt);

        await host.DeleteAccountAsync(second.Id);
        Assert.Equal([first.Id], (await host.GetAccountsAsync()).Select(a => a.Id));
        Assert.Null(await host.GetFreeCollectionAccountAsync(default));
    }

    [Fact]
    public async Task ChangeLogSequencesIncreaseAndPage()
    {
        var host = await HostAsync();
        var sequences = new List<long>();
        for (var i = 0; i < 5; i++)
            sequences.Add(await host.AppendChangeAsync(new ChangeEvent(0, "Event" + i, null, "7", null, null, null, i * 10, DateTimeOffset.UtcNow, null)));
        Assert.Equal(sequences.Order(), sequences);
        Assert.Equal(5, sequences.Distinct().Count());

        var page = await host.GetChangesAsync(sequences[1], 2);
        Assert.Equal(["Event2", "Event3"], page.Select(c => c.Event));
        Assert.Equal(sequences[2], page[0].Sequence);
        Assert.Equal("7", page[0].ChatId);
        Assert.Empty(await host.GetChangesAsync(sequences[^1], 10));
    }

    [Fact]
    public async Task CollectionPauseIsSetWithOrWithoutReasonAndLifted()
    {
        var host = await HostAsync();
        Assert.Equal((false, null), await host.GetCollectionPauseAsync());
        await host.SetCollectionPauseAsync(true, null);
        Assert.Equal((true, null), await host.GetCollectionPauseAsync());
        await host.SetCollectionPauseAsync(true, "storage:full");
        Assert.Equal((true, "storage:full"), await host.GetCollectionPauseAsync());
        await host.SetCollectionPauseAsync(false, null);
        Assert.Equal((false, null), await host.GetCollectionPauseAsync());
    }

    [Fact]
    public async Task PairingCodesRedeemOnceBeforeExpiryAndDeviceTokensValidate()
    {
        var host = await HostAsync();
        var hash = PlaybackGridStore.DeviceHash("token-1");
        var code = await host.CreatePairingCodeAsync(DateTimeOffset.UtcNow.AddMinutes(5));
        var device = await host.RedeemPairingCodeAsync(code.ToLowerInvariant(), "手机", hash);
        Assert.NotNull(device);
        Assert.Null(await host.RedeemPairingCodeAsync(code, "另一台", PlaybackGridStore.DeviceHash("token-2")));
        var expired = await host.CreatePairingCodeAsync(DateTimeOffset.UtcNow.AddSeconds(-1));
        Assert.Null(await host.RedeemPairingCodeAsync(expired, "过期", PlaybackGridStore.DeviceHash("token-3")));

        Assert.True(await host.ValidateDeviceTokenAsync(hash));
        Assert.False(await host.ValidateDeviceTokenAsync(PlaybackGridStore.DeviceHash("token-2")));
        // The grid store reads the same paired_devices table.
        Assert.Equal(device.ToString(), new PlaybackGridStore(paths).Device("token-1"));

        await host.RevokeDeviceAsync(device!.Value);
        Assert.False(await host.ValidateDeviceTokenAsync(hash));
        Assert.Null(new PlaybackGridStore(paths).Device("token-1"));
        Assert.True(Assert.Single(await host.GetDevicesAsync()).Revoked);
    }

    [Fact]
    public async Task DownloadSegmentsDefaultAndStayWithinBounds()
    {
        var host = await HostAsync();
        var account = await host.CreateAccountAsync("账号");
        Assert.Equal(DownloadSegmentCount.Default, await host.GetDownloadSegmentsAsync(account.Id));
        await host.SaveDownloadSegmentsAsync(account.Id, DownloadSegmentCount.Minimum);
        Assert.Equal(DownloadSegmentCount.Minimum, await host.GetDownloadSegmentsAsync(account.Id));
        await host.SaveDownloadSegmentsAsync(account.Id, DownloadSegmentCount.Maximum);
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => host.SaveDownloadSegmentsAsync(account.Id, DownloadSegmentCount.Minimum - 1));
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => host.SaveDownloadSegmentsAsync(account.Id, DownloadSegmentCount.Maximum + 1));
        Assert.Equal(DownloadSegmentCount.Maximum, await host.GetDownloadSegmentsAsync(account.Id));
    }

    [Fact]
    public async Task SecretsRoundTripPrivateRecordsAndMissingKeysReadNull()
    {
        var secrets = new SecretStore(paths);
        Assert.Null(await secrets.GetAsync<string>("semantic-search-api-key"));
        var proxies = new MediaProxySettingsStore(secrets);
        Assert.False((await proxies.ReadAsync(default)).Enabled);

        var primary = new TelegramProxyConfiguration(TelegramProxyType.Socks5, "127.0.0.1", 1080, null, null, "A");
        await proxies.SaveAsync(new MediaProxySettings(true, TelegramProxyType.Http, " 127.0.0.1 ", 8080, "user", false), "pw", false, primary, default);

        // A fresh store reads the file written by the first one.
        var resolved = await MediaProxySettingsStore.ResolveAsync(new SecretStore(paths), default);
        Assert.Equal(("127.0.0.1", 8080, "pw"), (resolved!.Server, resolved.Port, resolved.Password));
        Assert.True((await new MediaProxySettingsStore(new SecretStore(paths)).ReadAsync(default)).HasPassword);

        await secrets.SetAsync("semantic-search-api-key", "key");
        await secrets.DeleteAsync("semantic-search-api-key");
        Assert.Null(await secrets.GetAsync<string>("semantic-search-api-key"));
    }

    [Fact]
    public async Task GridBoardsCellsClipsAndWalletWorkOnAFreshHost()
    {
        await HostAsync();
        var grid = new PlaybackGridStore(paths);
        var board = grid.CreateBoard("收藏");
        var source = grid.Register("file", "/videos/trip.mp4", null, "trip.mp4");
        var clip = grid.SaveClip(null, source.Id, "", 1000, 4000, 9000);
        Assert.Equal("trip 01", clip.Name);
        Assert.Equal("trip 02", grid.SuggestClipName(source.Id));

        grid.Add(board, [new GridSelection(source.Id), new GridSelection(source.Id, clip.Id)]);
        var cells = grid.Cells(board, false);
        Assert.Equal([null, clip.Id], cells.Select(c => c.ClipId));
        Assert.Equal(2, Assert.Single(grid.Boards()).Count);
        Assert.Equal(1, Assert.Single(grid.Clips()).Uses);

        Assert.Equal(600_000, grid.GridTimeBalance());
        Assert.Equal(599_000, grid.GridTimeBalance(1_000));
    }

    [Fact]
    public async Task StoragePoolStoresOnThePrimaryAndHonoursReserveAndLimit()
    {
        var host = await HostAsync();
        await host.SetDiskReserveAsync(0);
        var pool = new StoragePool(paths, host);
        var account = Guid.NewGuid();

        Assert.Equal("a/b.bin", await pool.StoreAsync(StorageFileKind.Media, account, "a/b.bin", null, [1, 2, 3]));
        Assert.Equal(new byte[] { 1, 2, 3 }, await File.ReadAllBytesAsync(Path.Combine(paths.PermanentMediaRoot(account), "a", "b.bin")));
        // The snapshot from the first write serves the next check without a new scan.
        var measured = pool.MeasuredAt;
        Assert.True(await pool.CanAcceptAsync(10));
        Assert.Equal(measured, pool.MeasuredAt);

        using (var reservation = await pool.ReserveAsync(StorageFileKind.Media, account, "c.bin", 10))
            Assert.True(reservation.Location.IsPrimary);

        await host.SetDiskReserveAsync(long.MaxValue / 4);
        await Assert.ThrowsAsync<StoragePoolFullException>(() => pool.ReserveAsync(StorageFileKind.Media, account, "d.bin", 10));

        await host.SetDiskReserveAsync(0);
        await pool.ConfigureAsync([new StorageLocation("primary", paths.DataRoot, 1000)]);
        Assert.Equal(1000, Assert.Single(paths.StorageLocations).LimitBytes);
        Assert.Equal(1000, Assert.Single(await new HostStore(paths).GetStorageLocationsAsync()).LimitBytes);
        await Assert.ThrowsAsync<StorageFileTooLargeException>(() => pool.ReserveAsync(StorageFileKind.Media, account, "e.bin", 2000));
    }

    [Fact]
    public async Task MembershipCatalogFallsBackToTheBundledPlansWhenTheSiteRefuses()
    {
        using var services = new ServiceCollection().AddHttpClient().BuildServiceProvider();
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["CredentialService:BaseUrl"] = $"http://127.0.0.1:{ServerProcess.FreePort()}",
        }).Build();
        var catalog = await new MembershipPlanCatalogService(services.GetRequiredService<IHttpClientFactory>(), configuration).GetAsync();
        Assert.Equal("bundled", catalog.Source);
        Assert.NotNull(catalog.Notice);
        Assert.NotEmpty(catalog.Plans);
        Assert.All(catalog.Plans, plan => Assert.NotEmpty(plan.Features));
    }
}
