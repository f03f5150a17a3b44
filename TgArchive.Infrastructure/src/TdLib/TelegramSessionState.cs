using TgArchive.Core;

namespace TgArchive.Infrastructure.TdLib;

/// <summary>
/// One TDLib download the session is driving, keyed by media id; Completion ends when the file is
/// stored, fails or is cancelled.
/// </summary>
internal sealed record ActiveDownload(MediaRecord Media, bool IsImmediate)
{
    public TaskCompletionSource Completion { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
}

/// <summary>
/// Last known state of a TDLib file that progressive playback reads while it downloads, keyed by
/// TDLib file id.
/// </summary>
internal sealed record ProgressiveFileSnapshot(string? Path, long PrefixBytes, long TotalBytes, bool IsComplete);

/// <summary>
/// A manual run's pause switch: WaitAsync blocks while paused, ResumeState remembers the phase
/// (scanning or downloading) to return to.
/// </summary>
internal sealed class ManualCollectionPauseControl
{
    private readonly object _sync = new();
    private TaskCompletionSource _resumed = CompletedSource();

    public bool IsPaused { get; private set; }
    public ManualCollectionJobState ResumeState { get; private set; } = ManualCollectionJobState.Running;

    public void SetPhase(ManualCollectionJobState state)
    {
        lock (_sync) ResumeState = state;
    }

    public void Pause(ManualCollectionJobState resumeState)
    {
        lock (_sync)
        {
            // A paused job keeps the phase it had; Paused itself is never a phase to return to.
            if (resumeState != ManualCollectionJobState.Paused) ResumeState = resumeState;
            if (IsPaused) return;
            IsPaused = true;
            _resumed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        }
    }

    public void Resume()
    {
        lock (_sync)
        {
            IsPaused = false;
            _resumed.TrySetResult();
        }
    }

    public Task WaitAsync(CancellationToken cancellationToken)
    {
        lock (_sync) return _resumed.Task.WaitAsync(cancellationToken);
    }

    private static TaskCompletionSource CompletedSource()
    {
        var source = new TaskCompletionSource();
        source.SetResult();
        return source;
    }
}

/// <summary>
/// One reading of a segmented transfer: Transfer names the download, ElapsedMs counts from the
/// first reading, Bytes is everything received and RecentBytesPerSecond the rate since the
/// previous reading.
/// </summary>
public sealed record DownloadPaceSample(int Transfer, long ElapsedMs, long Bytes, long SecondaryBytes, double RecentBytesPerSecond);
