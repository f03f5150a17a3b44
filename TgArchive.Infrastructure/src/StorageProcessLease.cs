namespace TgArchive.Infrastructure;

/// <summary>
/// Exclusive lease on a data root, held as an open lock file. A second holder, in this process or
/// another, is refused until the first disposes it. The file itself stays, so two holders can never
/// lock different copies of it.
/// </summary>
public sealed class StorageProcessLease : IDisposable
{
    private readonly FileStream _lock;

    private StorageProcessLease(FileStream lockFile) => _lock = lockFile;

    public static StorageProcessLease Acquire(string dataRoot)
    {
        Directory.CreateDirectory(dataRoot);
        try
        {
            return new(new FileStream(Path.Combine(dataRoot, ".storage-lease"), FileMode.OpenOrCreate,
                FileAccess.ReadWrite, FileShare.None));
        }
        catch (IOException ex)
        {
            throw new IOException("数据目录正被其他存储操作占用，请稍后重试。", ex);
        }
    }

    public void Dispose() => _lock.Dispose();
}

public sealed record StorageMigrationResult(
    string Id,
    string SourcePath,
    string TargetPath,
    long TotalBytes,
    int FileCount,
    string? Warning,
    string? WarningKey,
    string? WarningDetail);

/// <summary>
/// Percent runs 0-100; CurrentFile, Done and Total are set only while files are being copied.
/// </summary>
public sealed record StorageMigrationProgress(
    string Stage,
    int Percent,
    string Title,
    string Detail,
    string? CurrentFile = null,
    int? Done = null,
    int? Total = null,
    string? SourcePath = null);
