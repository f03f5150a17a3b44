/*
 * Data shapes for searching archived Telegram messages across accounts: hit items flatten message,
 * chat and account fields, and a response carries a cursor-paged list of hits with completeness
 * flags and per-account coverage. Enums describe account login state and chat kind, availability
 * and collection mode.
 */
using System.Text.Json.Serialization;

namespace TgArchive.Core;

/// <summary>全局聚合搜索的命中项（normalized message + chat + account 展平）。</summary>
/// <param name="SentAt">消息原始发送时间（Telegram 时间）。</param>
/// <param name="ExpiresAt">消息自毁截止时间；null 表示永久消息。</param>
/// <param name="Media">
/// 本条消息携带的媒体列表（photo / video / animation / audio / voice / video_note /
/// document / sticker 等）。
/// </param>
public sealed record GlobalSearchItem(
    string AccountId, string AccountName, string ChatId, string ChatTitle,
    string MessageId, string? SenderId, string? SenderName,
    DateTimeOffset SentAt, DateTimeOffset? ExpiresAt, bool IsDeleted,
    string? TextSnippet, IReadOnlyList<string> FileNames,
    IReadOnlyList<SearchMediaItem> Media,
    double? Score = null);
/// <summary>
/// Coverage for one account, shared by GlobalSearchResponse and GlobalSearchStatus; Error is
/// optional and defaults to null.
/// </summary>
public sealed record SearchCoverage(
    string AccountId, string AccountName, string State, long IndexedCount,
    long PublishedWatermark, string? Error = null);
/// <param name="CurrentCursor">当前页请求时传入的 cursor。</param>
public sealed record GlobalSearchResponse(
    IReadOnlyList<GlobalSearchItem> Items,
    string? NextCursor,
    bool HasMore,
    bool IsComplete,
    string State,
    IReadOnlyList<SearchCoverage> Covers,
    long ElapsedMs,
    string? Notice = null,
    string? CurrentCursor = null);

/// <summary>
/// Members take implicit values from declaration order, starting at Stopped = 0, so inserting or
/// reordering members changes any numeric values already stored.
/// </summary>
public enum AccountRuntimeState
{
    Stopped, Starting, WaitingForCredentials, WaitingForPhoneNumber, WaitingForCode, WaitingForEmailAddress,
    WaitingForEmailCode, WaitingForPassword, WaitingForQrScan, Ready, LoggingOut, Error,
}

public enum ChatKind { Private, BasicGroup, Supergroup, Channel, Secret, Unknown }
public enum ChatArchiveStatus { Available, Left, Deleted, Banned, Unavailable }
public enum ChatCollectionMode { History, Paused, Realtime }

/// <summary>
/// Search load snapshot: coverage entries plus counts of running and waiting queries.
/// </summary>
public sealed record GlobalSearchStatus(IReadOnlyList<SearchCoverage> Covers, int ActiveQueries,
    int QueuedQueries);
