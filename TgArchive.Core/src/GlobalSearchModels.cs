/*
 * Init-only record types describing a global search: the request with its scope, filter, sort and
 * paging options, a pairing of account and sender, and a media item with its file details, state
 * and two URLs.
 */
namespace TgArchive.Core;

public sealed record SearchSenderScope(string AccountId, string SenderId);

/// <summary>
/// A request that sets only Query gets every scope and Kind as "all", Sort as "newest" and deleted
/// items included.
/// </summary>
public sealed record GlobalSearchRequest
{
    public string Query { get; init; } = "";
    public string Mode { get; init; } = "keywords";
    public string AccountScope { get; init; } = "all";
    /// <summary>
    /// Lists default to empty arrays rather than null.
    /// </summary>
    public IReadOnlyList<string> AccountIds { get; init; } = Array.Empty<string>();
    public string ChatScope { get; init; } = "all";
    public IReadOnlyList<SearchChatScope> Chats { get; init; } = Array.Empty<SearchChatScope>();
    public IReadOnlyList<SearchSenderScope> Senders { get; init; } = Array.Empty<SearchSenderScope>();
    public string SenderName { get; init; } = "";
    public bool FocusedOnly { get; init; }
    public DateTimeOffset? From { get; init; }
    public DateTimeOffset? To { get; init; }
    public string Kind { get; init; } = "all";
    public string Availability { get; init; } = "all";
    public bool IncludeDeleted { get; init; } = true;
    public string Sort { get; init; } = "newest";
    public string? Cursor { get; init; }
    public bool Rerank { get; init; }
}

public sealed record SearchMediaItem(
    string Id,
    string FileName,
    string MimeType,
    string RenderKind,
    string State,
    string PreviewUrl,
    string SourceUrl);
