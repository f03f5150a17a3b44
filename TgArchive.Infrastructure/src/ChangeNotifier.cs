/*
 * Publishes a change in two steps: the event is appended through the host store with sequence 0,
 * then the returned sequence is stamped onto a copy that is broadcast to realtime listeners and
 * returned. Chat and message ids travel as strings, and any payload as JSON.
 */
using System.Text.Json;
using TgArchive.Core;

namespace TgArchive.Infrastructure;

public sealed class ChangeNotifier(IHostStore hostStore, IRealtimeSink realtimeSink) : IChangeNotifier
{
    private readonly IHostStore _hostStore = hostStore;
    private readonly IRealtimeSink _realtimeSink = realtimeSink;

    public async Task<long> PublishAsync(string eventName, Guid? accountId = null, long? chatId = null, long? messageId = null,
        string? taskId = null, string? status = null, double? percent = null, object? payload = null, CancellationToken cancellationToken = default)
    {
        var createdAt = DateTimeOffset.UtcNow;
        var provisional = new ChangeEvent(0, eventName, accountId, chatId?.ToString(), messageId?.ToString(), taskId, status, percent,
            createdAt, payload is null ? null : JsonSerializer.Serialize(payload));
        // The broadcast only follows a successful append, so listeners receive the stored sequence
        // number.
        var sequence = await _hostStore.AppendChangeAsync(provisional, cancellationToken);
        var changeEvent = provisional with { Sequence = sequence };
        await _realtimeSink.BroadcastAsync(changeEvent, cancellationToken);
        return sequence;
    }
}
