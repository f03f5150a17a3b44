namespace TgArchive.Core;

/// <summary>Bounded request parameters for a durable task page.</summary>
/// <param name="Origin">Selection rules the task must currently satisfy; <c>all</c> omits the predicate.</param>
public sealed record DownloadTaskQuery(
    string Status = "attention",
    string Kind = "all",
    string? Query = null,
    bool IncludeAuxiliary = false,
    string? Cursor = null,
    int Limit = 25,
    string Origin = "all");

/// <summary>Always-unfiltered account counts for the ledger in one query.</summary>
/// <param name="Attention">Sum of all selector states exposed by the task view.</param>
/// <param name="AutomaticAttention">Attention rows that match at least one hot rule.</param>
/// <param name="ManualAttention">Attention rows that match no hot rule.</param>
/// <param name="HotRuleAttention">Rows outside attention that match at least one hot rule.</param>
public sealed record DownloadTaskCounts(
    long Attention, long Pending, long Downloading, long Paused, long Failed,
    long Downloaded, long Cleared, long Evicted, long Cancelled, long Deferred,
    long AutomaticAttention = 0, long ManualAttention = 0, long HotRuleAttention = 0);

/// <summary>One bounded task page with its unchanged account-wide summary.</summary>
public sealed record DownloadTaskPage(
    IReadOnlyList<DownloadTaskInfo> Items,
    DownloadTaskCounts Summary,
    long TotalCount,
    string? NextCursor);

/// <summary>Stable keyset position: timestamp, account, then media identity.</summary>
public readonly record struct DownloadTaskCursor(
    DateTimeOffset StateChangedAt,
    Guid AccountId,
    string MediaId,
    bool IsPriority = false);

/// <summary>Opaque URL-safe token for a <see cref="DownloadTaskCursor"/>.</summary>
public static class DownloadTaskCursorCodec
{
    public static string Encode(DownloadTaskCursor cursor)
    {
        var raw = $"{(cursor.IsPriority ? 1 : 0)}|{cursor.StateChangedAt.UtcTicks}|{cursor.AccountId:D}|{cursor.MediaId}";
        return Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(raw))
            .TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }

    public static DownloadTaskCursor? Decode(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        try
        {
            var encoded = value.Replace('-', '+').Replace('_', '/');
            encoded = encoded.PadRight(encoded.Length + (4 - encoded.Length % 4) % 4, '=');
            var parts = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(encoded)).Split('|', 4);
            var offset = parts.Length == 4 ? 1 : 0;
            if (parts.Length is not (3 or 4) || (offset == 1 && parts[0] is not ("0" or "1")) ||
                !long.TryParse(parts[offset], out var ticks) || !Guid.TryParse(parts[offset + 1], out var account)) return null;
            return new(new DateTimeOffset(ticks, TimeSpan.Zero), account, parts[offset + 2], offset == 1 && parts[0] == "1");
        }
        catch (Exception ex) when (ex is FormatException or ArgumentOutOfRangeException)
        {
            return null;
        }
    }
}
