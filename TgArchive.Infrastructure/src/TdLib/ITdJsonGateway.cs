/*
 * Declares a JSON client gateway: create a client with an update handler, send requests using its
 * returned id, then remove it.
 */
using System.Text.Json;

namespace TgArchive.Infrastructure.TdLib;

public interface ITdJsonGateway
{
    int CreateClient(Func<JsonElement, Task> updateHandler);
    void RemoveClient(int clientId);
    Task<JsonElement> SendAsync(int clientId, object request, CancellationToken cancellationToken = default);
    void Send(int clientId, object request);
}
