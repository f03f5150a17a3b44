namespace TgArchive.Core;

/// <summary>One host-stored media item chosen by the user from the read-only history scanner.</summary>
public sealed record LocalFavoriteItem(
    Guid Id,
    Guid SourceAccountId,
    long SourceChatId,
    long SourceMessageId,
    string SourceMediaId,
    string ChatTitle,
    string? SenderName,
    string? Caption,
    string FileName,
    string? MimeType,
    string MediaKind,
    long SizeBytes,
    DateTimeOffset SentAt,
    DateTimeOffset AddedAt,
    DateTimeOffset UpdatedAt,
    LocalFavoriteState State,
    int ProgressPercent,
    string? BlobSha256,
    string? Error);
