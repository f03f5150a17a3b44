/*
 * Immutable records describe one archived media item and the slice of chat history to capture.
 * HistoryScope pairs a mode with either a numeric value or a date range; Validate normalizes it,
 * and the two predicates test a message's send time against it.
 */
using System;

namespace TgArchive.Core;

public sealed record MediaRecord(
    string Id,
    Guid AccountId,
    long ChatId,
    long MessageId,
    int TelegramFileId,
    string MediaType,
    string FileName,
    string MimeType,
    long SizeBytes,
    string? Sha256,
    string? LocalRelativePath,
    LocalMediaState LocalState,
    DateTimeOffset CapturedAt,
    DateTimeOffset? DownloadedAt,
    DateTimeOffset? EvictedAt,
    bool IsEphemeral,
    string? Error,
    long TdLibCacheBytes = 0,
    string RenderKind = "file",
    string? StickerFormat = null,
    int Width = 0,
    int Height = 0,
    bool IsAuxiliary = false,
    MediaDownloadOrigin DownloadOrigin = MediaDownloadOrigin.Normal,
    int DurationSeconds = 0,
    long DownloadedBytes = 0)
{
}

public sealed record HistoryScope(
    HistoryScopeMode Mode,
    int? Value = null,
    DateTimeOffset? From = null,
    DateTimeOffset? To = null)
{
    public static HistoryScope All { get; } = new(HistoryScopeMode.AllHistory);
    public static HistoryScope NewChatDefault { get; } = new(HistoryScopeMode.RecentDays, 30);

    /// <summary>
    /// Returns a normalized copy that clears the fields the mode does not use, so DateRange keeps
    /// only UTC dates and other modes drop dates.
    /// </summary>
    public HistoryScope Validate()
    {
        if (!Enum.IsDefined(Mode))
            throw new ArgumentOutOfRangeException(nameof(Mode), "无效的采集范围。");
        if (Mode == HistoryScopeMode.DateRange)
        {
            if (From is null || To is null || From >= To)
                throw new ArgumentException("请选择有效的开始和结束日期，结束日期不能早于开始日期。");
            return this with { Value = null, From = From.Value.ToUniversalTime(), To = To.Value.ToUniversalTime() };
        }
        if (Mode == HistoryScopeMode.AllHistory)
            return this with { Value = null, From = null, To = null };
        // Applies to every mode except DateRange and AllHistory: Value must be 1 to 10,000,000,
        // and RecentDays is further capped at 36500.
        if (Value is null or <= 0 or > 10_000_000)
            throw new ArgumentOutOfRangeException(nameof(Value), "最近消息数或最近天数必须大于 0。 ");
        if (Mode == HistoryScopeMode.RecentDays && Value > 36500)
            throw new ArgumentOutOfRangeException(nameof(Value), "最近天数不能超过 36500 天。");
        return this with { From = null, To = null };
    }

    /// <summary>
    /// DateRange relies on From being set, as Validate ensures. RecentDays compares only against a
    /// caller-supplied cutoff and returns false without one.
    /// </summary>
    public bool IsBeforeStart(DateTimeOffset sentAt, DateTimeOffset? recentDaysCutoff = null) =>
        Mode == HistoryScopeMode.DateRange ? sentAt < From!.Value :
        Mode == HistoryScopeMode.RecentDays && recentDaysCutoff is not null && sentAt < recentDaysCutoff.Value;

    /// <summary>
    /// The end is exclusive: a message sent exactly at To already counts as after the end.
    /// </summary>
    public bool IsAfterEnd(DateTimeOffset sentAt) =>
        Mode == HistoryScopeMode.DateRange && sentAt >= To!.Value;
}
