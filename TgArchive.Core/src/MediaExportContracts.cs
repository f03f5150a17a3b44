/*
 * Ticket-based export: CreateMediaTicketAsync or CreateFavoriteTicketAsync issues a
 * MediaExportTicket with file details, a download URL and an expiry, and ResolveAsync later turns
 * the ticket string into a ResolvedMediaExport holding that metadata and a stream.
 */
namespace TgArchive.Core;

public sealed record MediaExportTicket
{
    /// <summary>
    /// Strings here default to empty instead of null, and FileName and ContentType default to
    /// "file" and the generic binary MIME type.
    /// </summary>
    public string Ticket { get; init; } = "";
    public string Kind { get; init; } = "";
    public Guid AccountId { get; init; }
    /// <summary>
    /// MediaId and FavoriteId are both nullable, so a ticket carries whichever id fits the call
    /// that created it.
    /// </summary>
    public string? MediaId { get; init; }
    public Guid? FavoriteId { get; init; }
    public string FileName { get; init; } = "file";
    public string ContentType { get; init; } = "application/octet-stream";
    public long SizeBytes { get; init; }
    public string? Caption { get; init; }
    public string DownloadUrl { get; init; } = "";
    public DateTimeOffset ExpiresAt { get; init; }
}

/// <summary>
/// ResolvedMediaExport does not implement IDisposable, so disposing Stream falls to the holder; its
/// FileName and ExpiresAt are set apart from those in Metadata.
/// </summary>
public sealed record ResolvedMediaExport(MediaExportTicket Metadata, Stream Stream)
{
    /// <summary>
    /// ExpiresAt bounds how long Path stays usable, and Sha256 carries its checksum.
    /// </summary>
    public string Path { get; init; } = "";
    public string FileName { get; init; } = "";
    public string MimeType { get; init; } = "";
    public DateTimeOffset ExpiresAt { get; init; }
    public string Sha256 { get; init; } = "";
}

public interface IMediaExportService
{
    Task<MediaExportTicket> CreateMediaTicketAsync(Guid accountId, string mediaId, CancellationToken cancellationToken = default);
    Task<MediaExportTicket> CreateFavoriteTicketAsync(Guid favoriteId, CancellationToken cancellationToken = default);
    Task<ResolvedMediaExport> ResolveAsync(string ticket, CancellationToken cancellationToken = default);
}
