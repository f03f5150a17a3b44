namespace TgArchive.Core;

/// <summary>
/// WindowHours defaults to 24 and sets the span between window start and end.
/// </summary>
public sealed record HotDownloadPolicy
{
    public bool Enabled { get; init; }
    public bool IncludePollMedia { get; init; }
    public int WindowHours { get; init; } = 24;
}

/// <summary>
/// Record of one hot download run; the counts and byte totals sum up its items, split into queued
/// and skipped.
/// </summary>
public sealed record HotDownloadRun
{
    public Guid Id { get; init; }
    public HotDownloadPolicy Policy { get; init; } = new();
    public MediaDownloadOrigin Origin { get; init; }
    public int CandidateCount { get; init; }
    public int QueuedCount { get; init; }
    public int SkippedCount { get; init; }
    public long EstimatedBytes { get; init; }
    public long QueuedBytes { get; init; }
    public long SkippedBytes { get; init; }
    public DateTimeOffset WindowStartsAt { get; init; }
    public DateTimeOffset WindowEndsAt { get; init; }
    public DateTimeOffset CreatedAt { get; init; }
}

/// <summary>
/// Media is initialised with null! so it must be assigned when the record is built; Decision is
/// free text, not an enum.
/// </summary>
public sealed record HotDownloadRunItem
{
    public Guid Id { get; init; }
    public Guid RunId { get; init; }
    public MediaRecord Media { get; init; } = null!;
    public string Decision { get; init; } = "";
    public string? Reason { get; init; }
    public int? PreviousPriority { get; init; }
    public string? FormerDecision { get; init; }
}

/// <summary>
/// Candidates the policy would pick, together with their count and estimated size.
/// </summary>
public sealed record HotDownloadPreview
{
    public HotDownloadPolicy Policy { get; init; } = new();
    public IReadOnlyList<MediaRecord> Candidates { get; init; } = [];
    public int CandidateCount { get; init; }
    public long EstimatedBytes { get; init; }
    public DateTimeOffset WindowStartsAt { get; init; }
    public DateTimeOffset WindowEndsAt { get; init; }
}
