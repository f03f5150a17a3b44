/*
 * Immutable records holding account authorization state, chat summaries and chat folder summaries;
 * as records, two snapshots with equal field values compare equal.
 */
namespace TgArchive.Core;

public sealed record AuthorizationSnapshot(
    Guid AccountId,
    AccountRuntimeState State,
    string? QrLink = null,
    int? QrExpiresInSeconds = null,
    string? Hint = null,
    string? Error = null)
{
    /// <summary>
    /// Not a constructor parameter, so it can only be set through an object initializer or a with
    /// expression; it still counts in equality.
    /// </summary>
    public string? HintKey { get; init; }
}

public sealed record ChatSummary(
    long Id,
    Guid AccountId,
    string Title,
    ChatKind Kind,
    ChatArchiveStatus Status,
    string? PhotoMediaId,
    string? Preview,
    DateTimeOffset? LastMessageAt,
    long UnreadCount,
    bool IsFollowed,
    bool IsStorageException,
    DateTimeOffset CapturedAt,
    DateTimeOffset UpdatedAt,
    bool IsDemo = false);

public sealed record ChatFolderSummary(
    int Id,
    Guid AccountId,
    string Title,
    string? IconName,
    int ColorId,
    int Position,
    bool IsShareable,
    int ChatCount,
    DateTimeOffset UpdatedAt);
