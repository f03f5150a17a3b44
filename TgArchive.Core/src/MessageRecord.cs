/*
 * Immutable positional records hold an archived message, its custom emoji references and reaction
 * tallies; a message nests its media list and optional emoji references, while a reaction summary
 * stands on its own.
 */
namespace TgArchive.Core;

/// <summary>
/// The last three parameters default to null, so a caller can omit interaction stats, custom emoji
/// and the album id.
/// </summary>
public sealed record MessageRecord(
    long Id,
    long ChatId,
    Guid AccountId,
    string SenderId,
    string SenderName,
    string ContentType,
    string? Text,
    string RawJson,
    DateTimeOffset SentAt,
    DateTimeOffset CapturedAt,
    DateTimeOffset UpdatedAt,
    bool IsOutgoing,
    bool IsDeleted,
    bool IsEdited,
    bool IsEphemeral,
    DateTimeOffset? ExpiresAt,
    bool IsExpired,
    long? ReplyToMessageId,
    IReadOnlyList<MediaRecord> Media,
    MessageInteractionStats? Interaction = null,
    IReadOnlyList<CustomEmojiReference>? CustomEmoji = null,
    string? MediaAlbumId = null);

public sealed record CustomEmojiReference(
    string CustomEmojiId,
    int Offset,
    int Length,
    string FallbackText,
    string? MediaId = null,
    string? RenderKind = null);

public sealed record ReactionSummary(
    string Key,
    string Display,
    long Count,
    string? CustomEmojiId = null,
    string? MediaId = null,
    string? RenderKind = null);
