/// <summary>
/// Request bodies the server accepts, held as immutable records; the proxy record turns itself into
/// core proxy settings, and the others only carry their values.
/// </summary>
public sealed record TelegramProxySettingsRequest(
    TgArchive.Core.TelegramProxyMode Mode,
    TgArchive.Core.TelegramProxyType Type,
    string Server,
    int? Port,
    string Username,
    string Password,
    bool ClearPassword)
{
    /// <summary>
    /// Copies mode, type, server, port and username; every remaining settings argument is passed as
    /// false or null.
    /// </summary>
    public TgArchive.Core.TelegramProxySettings ToSettings() => new(Mode, Type, Server, Port, Username, false, null, null, null, null, null);
}

public sealed record RedeemPairingRequest(string Code, string DeviceName);

public sealed record StorageReserveRequest(long? MinimumFreeBytes);

/// <summary>
/// DownloadIfNeeded is false unless the caller sets it.
/// </summary>
public sealed record CreateLocalFavoriteRequest(System.Guid AccountId, string MediaId, bool DownloadIfNeeded = false);

public sealed record LocalFavoriteStatusBatchRequest(System.Collections.Generic.IReadOnlyList<TgArchive.Core.LocalFavoriteStatusRequest> Items);
