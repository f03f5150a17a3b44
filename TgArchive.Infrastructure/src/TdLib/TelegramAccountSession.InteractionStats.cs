/*
 * Replaces an archived message's interaction statistics with ones mapped from a JSON element and
 * returns them, or returns null when the message isn't stored.
 */
using System.Text.Json;
using TgArchive.Core;

namespace TgArchive.Infrastructure.TdLib;

internal sealed partial class TelegramAccountSession : IAsyncDisposable
{
    public static async Task<MessageInteractionStats?> RefreshInteractionStatsAsync(
        IArchiveStore store,
        long chatId,
        long messageId,
        CancellationToken cancellationToken,
        JsonElement info)
    {
        var record = await store.GetMessageAsync(chatId, messageId, cancellationToken);
        if (record is null) return null;
        // Any non-object element stores zeroed counts and an empty reaction list stamped with the
        // current UTC time.
        var stats = info.ValueKind == JsonValueKind.Object
            ? TelegramJsonMapper.MapInteraction(info, null, default, 0, 0)
            : new MessageInteractionStats(0, 0, 0, 0, [], DateTimeOffset.UtcNow, false);
        var previous = record.Interaction?.Reactions.ToDictionary(x => x.Key);
        await store.UpdateMessageInteractionAsync(chatId, messageId, stats, cancellationToken);
        return stats;
    }
}
