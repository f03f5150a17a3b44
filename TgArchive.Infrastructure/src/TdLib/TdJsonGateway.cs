using System.Collections.Concurrent;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Channels;
using Microsoft.Extensions.Logging;

namespace TgArchive.Infrastructure.TdLib;

/// <summary>
/// The process-wide bridge to TDLib's JSON interface. One receive thread reads the output of every
/// client: replies go back to their request by @extra, updates to their client's handler by
/// @client_id. Handlers run off the receive thread, one at a time per client, because they send
/// requests and await the replies themselves.
/// </summary>
public sealed class TdJsonGateway(ILogger<TdJsonGateway> logger) : ITdJsonGateway
{
    private readonly ConcurrentDictionary<int, Channel<JsonElement>> _clients = new();
    private readonly ConcurrentDictionary<string, TaskCompletionSource<JsonElement>> _pending = new(StringComparer.Ordinal);
    private readonly Lock _receiverLock = new();
    private Thread? _receiver;
    private long _nextExtra;

    public int CreateClient(Func<JsonElement, Task> updateHandler)
    {
        var clientId = TdJsonNative.CreateClientId();
        var updates = Channel.CreateUnbounded<JsonElement>(new UnboundedChannelOptions { SingleReader = true, SingleWriter = true });
        // Registered before the id is returned; TDLib sends nothing for a client before its first request.
        _clients[clientId] = updates;
        _ = Task.Run(async () =>
        {
            await foreach (var update in updates.Reader.ReadAllAsync())
            {
                try { await updateHandler(update); }
                catch (Exception exception) { logger.LogError(exception, "TDLib 客户端 {ClientId} 处理更新失败", clientId); }
            }
        });
        lock (_receiverLock)
        {
            if (_receiver is null)
            {
                _receiver = new Thread(ReceiveLoop) { IsBackground = true, Name = "TDLib receive" };
                _receiver.Start();
            }
        }
        return clientId;
    }

    public void RemoveClient(int clientId)
    {
        // Updates already queued are still handled; later ones for this id are dropped.
        if (_clients.TryRemove(clientId, out var updates)) updates.Writer.TryComplete();
    }

    /// <summary>
    /// Refuses a request the read-only policy does not admit before it reaches TDLib. A TDLib error
    /// comes back as the reply, not as an exception.
    /// </summary>
    public Task<JsonElement> SendAsync(int clientId, object request, CancellationToken cancellationToken = default)
    {
        var payload = JsonSerializer.SerializeToNode(request) as JsonObject
            ?? throw new ArgumentException("TDLib 请求必须是 JSON 对象。", nameof(request));
        TelegramRemoteReadOnlyPolicy.EnsurePayloadAllowed(payload);
        if (cancellationToken.IsCancellationRequested) return Task.FromCanceled<JsonElement>(cancellationToken);
        var extra = Interlocked.Increment(ref _nextExtra).ToString(CultureInfo.InvariantCulture);
        payload["@extra"] = extra;
        var reply = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
        _pending[extra] = reply;
        if (cancellationToken.CanBeCanceled)
        {
            var registration = cancellationToken.Register(() =>
            {
                if (_pending.TryRemove(extra, out var waiting)) waiting.TrySetCanceled(cancellationToken);
            });
            reply.Task.ContinueWith(_ => registration.Dispose(), TaskScheduler.Default);
        }
        TdJsonNative.Send(clientId, payload.ToJsonString());
        return reply.Task;
    }

    /// <summary>Sends without waiting; the reply is discarded when it arrives.</summary>
    public void Send(int clientId, object request) => _ = SendAsync(clientId, request);

    private void ReceiveLoop()
    {
        while (true)
        {
            var result = TdJsonNative.Receive(1.0);
            if (result == nint.Zero) continue;
            // TDLib reuses the buffer on the next call, so the text is copied at once.
            var json = Marshal.PtrToStringUTF8(result);
            try
            {
                using var document = JsonDocument.Parse(json ?? "null");
                var message = document.RootElement.Clone();
                if (message.ValueKind != JsonValueKind.Object) continue;
                if (message.TryGetProperty("@extra", out var extra))
                {
                    // A reply nobody waits for any more (cancelled) is dropped.
                    if (_pending.TryRemove(extra.ToString(), out var reply)) reply.TrySetResult(message);
                }
                else if (message.TryGetProperty("@client_id", out var client) && client.TryGetInt32(out var clientId)
                    && _clients.TryGetValue(clientId, out var updates))
                {
                    updates.Writer.TryWrite(message);
                }
            }
            catch (JsonException exception)
            {
                logger.LogWarning(exception, "无法解析 TDLib 输出");
            }
        }
    }
}
