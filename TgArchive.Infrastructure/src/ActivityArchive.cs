/*
 * Defines immutable records for an archived activity: its display content, targeting and end time,
 * plus an array of prizes and one voucher.
 */
namespace TgArchive.Infrastructure;

public sealed record ArchivePrize(int Days, decimal Percent);

public sealed record ArchiveVoucher(
    int Days,
    string Status,
    DateTimeOffset? ExpiresAt,
    DateTimeOffset? VipEndsAt,
    string Number);

/// <summary>
/// Generated record equality compares Prizes by array reference, not by element contents.
/// </summary>
public sealed record ArchiveActivity(
    string Id,
    int Revision,
    string Placement,
    string Template,
    string Title,
    string Body,
    string ImageUrl,
    string Button,
    string Action,
    string TargetPath,
    string Frequency,
    string Audience,
    DateTimeOffset EndsAt,
    ArchivePrize[] Prizes,
    ArchiveVoucher Voucher,
    bool Archived);
