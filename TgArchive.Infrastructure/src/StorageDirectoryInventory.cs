using System;
using System.Collections.Generic;
using TgArchive.Core;

namespace TgArchive.Infrastructure;

/// <summary>
/// Point-in-time on-disk inventory for one configured storage target.
/// </summary>
public sealed record StorageDirectoryInventory(
    StorageLocationUsage Usage,
    IReadOnlyDictionary<string, StorageCategoryUsage> Categories,
    IReadOnlyDictionary<Guid, long> AccountBytes,
    bool IsConservative = false,
    IReadOnlyDictionary<string, long>? CapacityMetadataFiles = null);
