/*
 * Abstracts sending a ChangeEvent to realtime listeners through one async call.
 */
namespace TgArchive.Core;

public interface IRealtimeSink
{
    Task BroadcastAsync(ChangeEvent change, CancellationToken cancellationToken = default);
}
