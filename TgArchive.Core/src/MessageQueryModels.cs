/*
 * Declares result and paging records for message queries, plus a static helper that checks
 * sender-ID lists and reads them from a JSON string array. ParseJson deserializes the array, runs
 * Validate (which calls ValidateSenderId per entry), then drops duplicates.
 */
namespace TgArchive.Core;

public sealed record ResidualStorageCleanupResult(
    long ReclaimedBytes,
    int DeletedFiles,
    long DatabaseReclaimedBytes,
    int FailedFiles,
    string? Warning,
    bool UsedRiskOverride = false,
    long PermanentMediaReclaimedBytes = 0,
    int PermanentMediaDeletedFiles = 0,
    IReadOnlyList<StorageNotice>? Notices = null);

public sealed record MessagePage(
    IReadOnlyList<MessageRecord> Items,
    string? NextCursor,
    string? PreviousCursor);

public sealed record FocusedSenderRecord(
    string SenderId,
    string? SenderName,
    DateTimeOffset CreatedAt);

public static class MessageSenderSelection
{
    public const int MaximumCount = 200;

    public static void ValidateSenderId(string senderId)
    {
        // An ID is rejected if blank, over 256 chars, or containing any whitespace or control char
        // anywhere, so "a b" fails.
        if (string.IsNullOrWhiteSpace(senderId)
            || senderId.Length > 256
            || senderId.Any(value => char.IsWhiteSpace(value) || char.IsControl(value)))
        {
            throw new ArgumentException("请选择有效的用户编号。", nameof(senderId));
        }
    }

    public static void Validate(IReadOnlyCollection<string>? senderIds)
    {
        if (senderIds is null)
        {
            return;
        }
        // The count is checked before duplicates are removed, so 201 entries naming only five
        // distinct senders still throw.
        if (senderIds.Count > MaximumCount)
        {
            throw new ArgumentException($"一次最多选择 {MaximumCount} 位用户。", nameof(senderIds));
        }
        foreach (var senderId in senderIds)
        {
            ValidateSenderId(senderId);
        }
    }

    public static IReadOnlyList<string>? ParseJson(string? json)
    {
        if (json is null)
        {
            return null;
        }

        try
        {
            // The JSON literal null yields null and passes through as null; a null element fails
            // ValidateSenderId with an ArgumentException that the catch below does not wrap.
            var values = System.Text.Json.JsonSerializer.Deserialize<string[]>(json);
            Validate(values);
            return values?.Distinct(StringComparer.Ordinal).ToArray();
        }
        catch (System.Text.Json.JsonException exception)
        {
            throw new ArgumentException("用户范围格式无效，请重新选择用户。", nameof(json), exception);
        }
    }
}
