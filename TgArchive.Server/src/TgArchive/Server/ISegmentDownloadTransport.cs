/*
 * Declares the per-account segmented media download operations: setting a segment count and lease
 * time, running the download, and reading a pace sample.
 */
using TgArchive.Core;
using TgArchive.Infrastructure.TdLib;

namespace TgArchive.Server;

public interface ISegmentDownloadTransport
{
    Task<MediaRecord> SetAsync(Guid account, MediaRecord media, int segments, int leaseMs,
        CancellationToken ct);
    Task DownloadAsync(Guid account, MediaRecord media, CancellationToken ct);
    DownloadPaceSample? ReadPace(Guid account, MediaRecord media);
}
