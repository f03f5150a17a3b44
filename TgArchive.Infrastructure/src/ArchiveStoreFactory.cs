/*
 * Caches one ArchiveStore per account id so repeated calls share one instance, with a lock
 * guarding the dictionary against concurrent callers. Removing an entry also releases that store's
 * idle connections.
 */
using TgArchive.Core;

namespace TgArchive.Infrastructure;

public sealed class ArchiveStoreFactory(IAppPaths paths) : IArchiveStoreFactory
{
    private readonly IAppPaths _paths = paths;
    private readonly Dictionary<Guid, IArchiveStore> _stores = [];
    private readonly object _gate = new();

    public IArchiveStore For(Guid accountId)
    {
        lock (_gate)
        {
            if (!_stores.TryGetValue(accountId, out var store))
            {
                store = new ArchiveStore(accountId, _paths);
                _stores[accountId] = store;
            }
            return store;
        }
    }

    public bool Remove(Guid accountId)
    {
        lock (_gate)
        {
            if (!_stores.Remove(accountId, out var store)) return false;
            // Idle connections are only released for concrete ArchiveStore instances, and other
            // entries are just dropped.
            if (store is ArchiveStore archiveStore) archiveStore.ReleaseIdleConnections();
            return true;
        }
    }
}
