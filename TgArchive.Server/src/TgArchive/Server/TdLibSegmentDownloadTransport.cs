/*
 * Adapts the segmented-download transport to the runtime coordinator by casting it to the concrete
 * TelegramRuntimeCoordinator on every call. Any other implementation of the interface makes these
 * calls throw InvalidCastException.
 */
using TgArchive.Core;
using TgArchive.Infrastructure.TdLib;

namespace TgArchive.Server;

internal sealed class TdLibSegmentDownloadTransport(ITelegramRuntimeCoordinator runtime) : ISegmentDownloadTransport
{
    public Task<MediaRecord> SetAsync(Guid account, MediaRecord media, int segments, int leaseMs, CancellationToken ct)
        => ((TelegramRuntimeCoordinator)runtime).SetDownloadSegmentsAsync(account, media, segments, leaseMs, ct);

    public DownloadPaceSample? ReadPace(Guid account, MediaRecord media)
        => ((TelegramRuntimeCoordinator)runtime).ReadDownloadPace(account, media);

    public Task DownloadAsync(Guid account, MediaRecord media, CancellationToken ct)
        => ((TelegramRuntimeCoordinator)runtime).EnsureSegmentDownloadAsync(account, media, ct);
}
