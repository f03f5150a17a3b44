/*
 * Moves one non-primary storage directory to a new empty folder and switches the saved
 * configuration to it, with an option to then delete the source. MigrateAsync first checks the
 * request against the stored locations. It then takes an inventory of the source, copies each file
 * while hashing it, and re-checks both the target and the source. Only then does it save the new
 * path. Inventory, EnsureUnchanged and HashAsync supply the comparisons between steps. The whole
 * run happens inside a lease on the data root.
 */
using System.Security.Cryptography;
using TgArchive.Core;

namespace TgArchive.Infrastructure;

public sealed class StorageDirectoryMigration(IAppPaths paths, IHostStore host)
{
    public async Task<StorageMigrationResult> MigrateAsync(
        string id,
        string expectedSource,
        string targetPath,
        bool removeSource,
        Action<StorageMigrationProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // The lease stays held until the result is returned, so the source cleanup also runs under
        // it.
        using (StorageProcessLease.Acquire(paths.DataRoot))
        {
        if (!File.Exists(paths.HostDatabasePath)) throw new InvalidOperationException("找不到现有目录配置，不能执行迁移。");
        if (id == StoragePaths.PrimaryId) throw new ArgumentException("包含数据库的目录请使用主数据目录迁移。");
        if (!Guid.TryParseExact(id, "N", out _)) throw new ArgumentException("存储目录标识无效。");
        await host.InitializeAsync(cancellationToken);
        IReadOnlyList<StorageLocation> locations = await host.GetStorageLocationsAsync(cancellationToken);
        StorageLocation location = locations.SingleOrDefault(x => x.Id == id) ?? throw new ArgumentException("存储目录尚未保存或已被移除。");
        string source = Normalize(location.Path), target = Normalize(targetPath);
        // The caller's expected source must still match the stored path. This stops the move from
        // acting on a configuration that changed after the user chose a target.
        if (!string.Equals(source, Normalize(expectedSource), StoragePaths.Comparison)) throw new InvalidOperationException("目录配置已改变，请刷新后重新选择迁移目标。");
        if (!StoragePaths.IsAvailable(location)) throw new IOException("原目录离线或归属标记不匹配，不能迁移。");
        foreach (StorageLocation other in locations)
        {
            string existing = Normalize(other.Path);
            // Overlap is tested in both directions. The target may not sit inside any location,
            // including the one being moved, and may not contain one.
            if (IsSameOrInside(target, existing) || IsSameOrInside(existing, target)) throw new ArgumentException("目标目录不能与任何现有存储目录相同或互相包含。");
        }
        // A target folder that already exists is accepted only when it is empty. This lets
        // CreateNew in the copy loop avoid ever hitting an existing name.
        if (File.Exists(target) || Directory.Exists(target) && Directory.EnumerateFileSystemEntries(target).Any()) throw new IOException("目标必须是空的专用文件夹，不会覆盖已有文件。");
        progress?.Invoke(new("preparing", 10, "正在清点目录", "后台已停止，正在核对本目录的全部文件。", SourcePath: source));
        List<Entry> entries = Inventory(source);
        long totalBytes = entries.Sum(x => x.Length);
        DriveInfo drive = new(Path.GetPathRoot(target)!);
        StoragePolicy policy = await host.GetStoragePolicyAsync(cancellationToken);
        // The reserve is the largest of 1 GiB, the policy's byte floor and a share of the drive
        // size. For example, a 500 GB drive with ratio 0.05 needs 25 GB free on top of the files
        // being copied.
        long required = Math.Max(1073741824L, Math.Max(policy.MinimumFreeBytes, (long)(drive.TotalSize * policy.MinimumFreeRatio)));
        if (drive.AvailableFreeSpace < totalBytes + required) throw new IOException("目标磁盘可用空间不足，无法保留迁移所需的安全余量。");
        Directory.CreateDirectory(target);
        // Each value is the source file's SHA-256 as read during its copy. Every later check
        // compares against it.
        Dictionary<string, byte[]> copiedHashes = new(StringComparer.Ordinal);
        long copiedBytes = 0;
        try
        {
            foreach (Entry entry in entries)
            {
                cancellationToken.ThrowIfCancellationRequested();
                string sourceFile = SafeFile(source, entry.Relative), targetFile = SafeFile(target, entry.Relative);
                Directory.CreateDirectory(Path.GetDirectoryName(targetFile)!);
                await using FileStream input = new(sourceFile, FileMode.Open, FileAccess.Read, FileShare.Read, 262144, true);
                await using (FileStream output = new(targetFile, FileMode.CreateNew, FileAccess.Write, FileShare.None, 262144, true))
                {
                    await input.CopyToAsync(output, cancellationToken);
                    await output.FlushAsync(cancellationToken);
                    // The source stream is rewound and hashed while the output is still held
                    // exclusively. The stored hash therefore describes the bytes that were just
                    // read.
                    input.Position = 0;
                    copiedHashes[entry.Relative] = await SHA256.HashDataAsync(input, cancellationToken);
                }
                File.SetLastWriteTimeUtc(targetFile, entry.LastWriteUtc);
                copiedBytes += entry.Length;
                // Copying fills 12 to 75 percent, scaled by bytes. For example, 100 of 200 bytes
                // gives 12 + (int)31.5 = 43. An empty source reports 75.
                progress?.Invoke(new("copying", 12 + (int)(totalBytes > 0 ? copiedBytes * 63.0 / totalBytes : 63), "正在复制目录", $"已复制 {copiedHashes.Count:N0} / {entries.Count:N0} 个文件", entry.Relative, copiedHashes.Count, entries.Count));
            }
            progress?.Invoke(new("verifying", 80, "正在校验迁移结果", "逐文件检查 SHA-256；校验通过后才切换目录。"));
            EnsureUnchanged(source, entries);
            // This compares the target's paths and sizes only. Timestamps were set from the
            // source, and content is checked by hash below.
            if (!Inventory(target).Select(x => (x.Relative, x.Length)).SequenceEqual(entries.Select(x => (x.Relative, x.Length)))) throw new IOException("目标目录文件列表或大小不一致，已停止迁移。");
            foreach (Entry entry in entries)
            {
                byte[] hash = await HashAsync(SafeFile(target, entry.Relative), cancellationToken);
                // Each file is hashed twice here. The target copy must match the stored hash, and
                // the source is hashed again to show it did not change after the copy.
                if (!CryptographicOperations.FixedTimeEquals(copiedHashes[entry.Relative], hash)) throw new IOException("文件内容校验失败：" + entry.Relative);
                byte[] sourceHash = await HashAsync(SafeFile(source, entry.Relative), cancellationToken);
                if (!CryptographicOperations.FixedTimeEquals(copiedHashes[entry.Relative], sourceHash)) throw new IOException("原文件内容发生变化，已停止迁移：" + entry.Relative);
            }
            // The marker and inventory are checked again right before saving. A change found
            // during verification therefore aborts the move instead of switching to a stale copy.
            if (!StoragePaths.IsAvailable(location)) throw new IOException("原目录归属标记已改变，已取消迁移。");
            EnsureUnchanged(source, entries);
            cancellationToken.ThrowIfCancellationRequested();
            // The saved list changes only the migrated entry's Path. Up to this point, every
            // failure, cancellation included, is rewrapped as an IOException that leaves both the
            // source and the target copy in place.
            await host.SaveStorageLocationsAsync(locations.Select(x => x.Id == id ? x with { Path = target } : x).ToArray(), cancellationToken);
        }
        catch (Exception ex) { throw new IOException("迁移未完成，原目录继续保留。目标中的未启用副本也已保留：" + target + "。原因：" + ex.Message, ex); }
        string? warning = null;
        string? warningKey = null;
        string? warningDetail = null;
        if (removeSource)
        {
            // Cleanup runs after the switch is saved. Its failures turn into warnings instead of
            // errors.
            progress?.Invoke(new("cleanup", 92, "正在清理原目录", "新目录已校验并启用，只清理已核对的原文件。"));
            try
            {
                EnsureUnchanged(source, entries);
                // Ordering by a bool puts false first, so the marker file is deleted last. A
                // partial cleanup therefore leaves the source still marked with its id.
                foreach (Entry entry in entries.OrderBy(x => x.Relative == StoragePaths.MarkerFileName))
                {
                    string file = SafeFile(source, entry.Relative);
                    // Cancellation is not observed during cleanup. Each source file is hashed
                    // again before deletion so that only content matching the copy is removed.
                    byte[] hash = await HashAsync(file, CancellationToken.None);
                    if (!CryptographicOperations.FixedTimeEquals(copiedHashes[entry.Relative], hash)) throw new IOException("原文件在迁移后发生变化，保留剩余原文件供检查。");
                    File.Delete(file);
                }
                // Longer paths come first, so subdirectories are tried before their parents. Only
                // directories found empty are removed.
                foreach (string directory in Directory.EnumerateDirectories(source, "*", new EnumerationOptions { RecurseSubdirectories = true, AttributesToSkip = FileAttributes.ReparsePoint }).OrderByDescending(x => x.Length))
                    if (!Directory.EnumerateFileSystemEntries(directory).Any()) Directory.Delete(directory);
                if (!Directory.EnumerateFileSystemEntries(source).Any()) Directory.Delete(source);
                else { warning = "新目录已启用；原目录有新增内容，已保留，请自行核对。"; warningKey = "desktop.migrationSourceAdditions"; }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                warning = "新目录已启用；部分原文件未清理，已有副本不会丢失。" + ex.Message;
                warningKey = "desktop.migrationSourceRemaining";
                warningDetail = ex.Message;
            }
        }
        return new(id, source, target, totalBytes, entries.Count, warning, warningKey, warningDetail);
        }
    }
    /// <summary>
    /// Returns a full path with trailing separators trimmed. It rejects relative paths, network
    /// shares on Windows, and drive roots. For example, "D:\" trims to "D:", which equals its
    /// trimmed root. Any existing ancestor that is a link or junction is also rejected.
    /// </summary>
    static string Normalize(string value) { if (string.IsNullOrWhiteSpace(value) || !Path.IsPathFullyQualified(value)) throw new ArgumentException("请选择完整的本地目录路径。"); string full = Path.GetFullPath(value).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar); if (OperatingSystem.IsWindows() && full.StartsWith(@"\\", StringComparison.Ordinal)) throw new ArgumentException("不支持网络共享目录迁移。"); if (string.Equals(full, Path.GetPathRoot(full)?.TrimEnd(Path.DirectorySeparatorChar), StoragePaths.Comparison)) throw new ArgumentException("不能使用磁盘根目录。"); for (string? cur = full; !string.IsNullOrEmpty(cur); cur = Path.GetDirectoryName(cur)) if (Path.Exists(cur) && File.GetAttributes(cur).HasFlag(FileAttributes.ReparsePoint)) throw new IOException("迁移路径不能包含符号链接或目录联接。"); return full; }
    /// <summary>
    /// The appended separator keeps "D:\Arc" from counting as inside "D:\Archive".
    /// </summary>
    static bool IsSameOrInside(string path, string parent) => string.Equals(path, parent, StoragePaths.Comparison) || path.StartsWith(parent + Path.DirectorySeparatorChar, StoragePaths.Comparison);
    static string SafeFile(string root, string relative) => StoragePaths.SafeCombine(root, relative) ?? throw new IOException("迁移路径越界或包含符号链接。");
    /// <summary>
    /// Returns every file below the root, sorted ordinally by relative path. This fixed order lets
    /// two inventories be compared element by element. It throws on any link encountered.
    /// </summary>
    static List<Entry> Inventory(string root)
    {
        // Normalize is called only for its checks. Its result is discarded.
        Normalize(root); List<Entry> result = [];
        void Walk(string directory)
        {
            foreach (string item in Directory.EnumerateFileSystemEntries(directory))
            {
                FileAttributes attributes = File.GetAttributes(item);
                if (attributes.HasFlag(FileAttributes.ReparsePoint)) throw new IOException("目录包含链接，不能安全迁移：" + item);
                if (attributes.HasFlag(FileAttributes.Directory)) Walk(item);
                else { FileInfo info = new(item); result.Add(new(Path.GetRelativePath(root, item), info.Length, info.LastWriteTimeUtc)); }
            }
        }
        Walk(root); return [.. result.OrderBy(x => x.Relative, StringComparer.Ordinal)];
    }
    /// <summary>
    /// Uses record value equality, so a difference in path, length or last-write time in any entry,
    /// or an added or missing file, fails the check.
    /// </summary>
    static void EnsureUnchanged(string root, List<Entry> expected) { if (!Inventory(root).SequenceEqual(expected)) throw new IOException("目录中的文件数量、大小或修改时间发生变化，已停止迁移。"); }
    private static async Task<byte[]> HashAsync(string file, CancellationToken cancellationToken) { await using FileStream stream = new(file, FileMode.Open, FileAccess.Read, FileShare.Read, 262144, true); return await SHA256.HashDataAsync(stream, cancellationToken); }
    private sealed record Entry(string Relative, long Length, DateTime LastWriteUtc);
}
