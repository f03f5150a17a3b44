/*
 * Turns raw transfer data into typed values: a rate-limit exception carrying its wait in seconds,
 * a transfer sample decoded from a string option holding a JSON number array, and a record pairing
 * media with remote file identifiers.
 */
using System.Text.Json;
using TgArchive.Core;

namespace TgArchive.Infrastructure.TdLib;

internal sealed class TelegramTransferWait : InvalidOperationException
{
    public TelegramTransferWait(int seconds, string message) : base(message) => Seconds = seconds;
    public int Seconds { get; }
    /// <summary>
    /// Only code 429 with this exact prefix and a count from 1 to 1,209,600 yields a wait, so "Too
    /// Many Requests: retry after 30" gives Seconds 30 and anything else gives null.
    /// </summary>
    public static TelegramTransferWait? From(long code, string message) =>
        code == 429 && message?.StartsWith("Too Many Requests: retry after ", StringComparison.OrdinalIgnoreCase) == true &&
        int.TryParse(message.AsSpan("Too Many Requests: retry after ".Length), out var seconds) && seconds is >= 1 and <= 1_209_600
            ? new TelegramTransferWait(seconds, message) : null;
}

internal sealed record ArchiveTransferSample(long PrimaryBytes, long SecondaryBytes, int PartBytes, int Pending,
    long WaitMs, long Retries, long AcceptedParts, long Overlaps, long ActivityAgeMs, long ReclaimedParts,
    int RouteFailure)
{
    public static ArchiveTransferSample? Read(JsonElement value)
    {
        if (TelegramJsonMapper.GetType(value) != "optionValueString" || !value.TryGetProperty("value", out var element) || element.ValueKind != JsonValueKind.String)
            return null;
        try
        {
            var values = System.Text.Json.JsonSerializer.Deserialize<long[]>(element.GetString()!);
            // Accepts 9 or 11 entries: the first eight non-negative, the ninth at least -1, and
            // part size non-zero with both narrowed fields within int; 11 entries also need a
            // non-negative tenth and an eleventh from 0 to 3.
            if (values is not { Length: 9 or 11 } ||
                values.Take(8).Any(x => x < 0) || values[8] < -1 || values[2] is 0 or > int.MaxValue || values[3] > int.MaxValue ||
                (values.Length == 11 && (values[9] < 0 || values[10] is < 0 or > 3))) return null;
            // A 9-entry array leaves ReclaimedParts and RouteFailure at 0.
            return new(values[0], values[1], (int)values[2], (int)values[3], values[4], values[5], values[6], values[7], values[8],
                values.Length == 11 ? values[9] : 0, values.Length == 11 ? (int)values[10] : 0);
        }
        catch (JsonException) { return null; }
    }
}

internal sealed record TelegramMediaSource(
    MediaRecord Media,
    string RemoteFileId,
    string? RemoteUniqueId = null);
