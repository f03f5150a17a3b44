/*
 * Tracks a download-acceleration trial allowance stored as one record in the secret store: a start
 * count and the time of the last start. At works out the starts left today and when the next start
 * is allowed, resetting the count at midnight UTC+8 and requiring a 30-minute gap between starts.
 * SaveAsync with null deletes the record.
 */
using TgArchive.Core;

namespace TgArchive.Server;

internal sealed class DownloadTrialQuota(ISecretStore secrets)
{
    internal const int DailyLimit=3;
    internal static readonly TimeSpan Duration=TimeSpan.FromMinutes(1);
    private static readonly TimeSpan Cooldown=TimeSpan.FromMinutes(30);
    internal static readonly TimeSpan Beijing=TimeSpan.FromHours(8);
    private const string Key="download-acceleration-trial-v1";

    internal sealed record Usage(int Starts,DateTimeOffset LastStartedAt);
    internal sealed record Availability(int RemainingToday,DateTimeOffset? NextAvailableAt);
    internal Task<Usage?> ReadAsync(CancellationToken ct) => secrets.GetAsync<Usage>(Key,ct);
    internal Task SaveAsync(Usage? usage,CancellationToken ct) => usage is null ? secrets.DeleteAsync(Key,ct) : secrets.SetAsync(Key,usage,ct);

    internal static Availability At(Usage? usage,DateTimeOffset now)
    {
        if(usage is null)return new(DailyLimit,null);
        var day=now.ToOffset(Beijing).Date;
        var lastDay=usage.LastStartedAt.ToOffset(Beijing).Date;
        // Starts from an earlier UTC+8 day count as zero, so 3 starts yesterday leave 3 remaining
        // today.
        var starts=lastDay>=day ? usage.Starts : 0;
        var next=usage.LastStartedAt+Cooldown;
        if(starts>=DailyLimit)
        {
            // At the limit, the next start waits for the later of the cooldown end and the UTC+8
            // midnight after the last start.
            var tomorrow=new DateTimeOffset(lastDay.AddDays(1),Beijing);
            if(tomorrow>next)next=tomorrow;
        }
        // Clamp keeps the result within 0..3 even for out-of-range stored counts; a null
        // NextAvailableAt means a start is allowed now.
        return new(Math.Clamp(DailyLimit-starts,0,DailyLimit),next>now ? next : null);
    }
}
