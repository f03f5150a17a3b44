/*
 * Meters simultaneous playback across windows and limits it for non-VIP users. Each Update call
 * runs under one lock and does several steps in order. It settles the billable time since the
 * previous call, drops windows whose lease has lapsed and applies the pulse if it is new. It then
 * recomputes how far charging may run. The fields last, chargeUntil and windows carry this state
 * from one call to the next.
 */
using TgArchive.Core;
using TgArchive.Infrastructure;

namespace TgArchive.Server;

/// <summary>
/// 统计同播窗口中正在播放的视频并按额度计时。VIP 不受限制；非 VIP 在另一窗口正在展示播放时
/// 受窗口约束，额度耗尽后只允许单一视频播放。
/// </summary>
internal sealed class GridPlaybackMeter(
    PlaybackGridStore store, ICredentialService credentials, TimeProvider clock)
{
    /// <summary>
    /// Each accepted pulse keeps its window counted for 6 s; a window that stops pulsing drops out
    /// after that.
    /// </summary>
    private const long LeaseMs = 6_000;
    private readonly SemaphoreSlim gate = new(1);
    /// <summary>
    /// Times are monotonic milliseconds since construction, unaffected by wall-clock changes.
    /// </summary>
    private readonly long epoch = clock.GetTimestamp();
    private readonly Dictionary<Guid, WindowState> windows = [];
    private long last;
    private long chargeUntil;

    public async Task<bool> IsVip(CancellationToken ct) =>
        await VipEnd(ct) is { } v && v > clock.GetUtcNow();

    public async Task<DateTimeOffset?> VipEnd(CancellationToken ct) =>
        (await credentials.GetStatusAsync(ct)).GridPlaybackExpiresAt;

    /// <summary>
    /// 在锁内登记一次窗口脉搏（可为空，仅查询），扣减自上次调用以来的计费时间，并返回当前的访问状态。
    /// </summary>
    public async Task<GridAccess> Update(GridPulse? pulse, CancellationToken ct)
    {
        if (pulse is not null && (pulse.Window == Guid.Empty || pulse.Sequence <= 0 || pulse.Playing < 0))
        {
            throw new ArgumentException("同播窗口状态无效。");
        }
        // The lock is needed because every call reads and rewrites last, chargeUntil and windows.
        await gate.WaitAsync(ct);
        try
        {
            var status = await credentials.GetStatusAsync(ct);
            var vip = status.GridPlaybackExpiresAt is { } end && end > clock.GetUtcNow();
            var now = (long)clock.GetElapsedTime(epoch).TotalMilliseconds;
            // Billable span runs from last to the earlier of now and chargeUntil; e.g. last 1000,
            // chargeUntil 4000, now 9000 passes 3000 ms, and chargeUntil below last passes 0.
            var allowance = store.GridTimeBalance(Math.Max(0, Math.Min(now, chargeUntil) - last));
            last = now;
            foreach (var (window, state) in windows.ToArray())
            {
                if (state.AliveUntil <= now)
                {
                    windows.Remove(window);
                }
            }
            string? restriction = null;
            // A pulse whose sequence is not above the recorded one is ignored, so repeated or
            // reordered pulses change nothing.
            if (pulse is not null && (!windows.TryGetValue(pulse.Window, out var recorded) || pulse.Sequence > recorded.Sequence))
            {
                var playing = Math.Min(pulse.Playing, 2);
                if (!vip && playing > 0)
                {
                    if (pulse.Presentation && windows.Any(w => w.Key != pulse.Window && w.Value is { Presentation: true, Playing: > 0 }))
                    {
                        restriction = "windows";
                    }
                    else if (allowance == 0)
                    {
                        if (playing > 1 || windows.Any(w => w.Key != pulse.Window && w.Value.Playing > 0))
                        {
                            restriction = "time";
                        }
                    }
                }
                // A restricted window is stored as playing nothing, so it neither drives charging
                // nor restricts other windows.
                windows[pulse.Window] = new WindowState(pulse.Sequence, restriction is null ? playing : 0,
                    pulse.Presentation, now + LeaseMs);
            }
            // Second-latest lease among all playing videos, so charging runs only while two play;
            // e.g. one window playing 2 until 8000 gives 8000, a lone video gives 0.
            var paid = windows.Values.SelectMany(w => Enumerable.Repeat(w.AliveUntil, w.Playing)).OrderDescending().Skip(1).FirstOrDefault();
            // VIP pins chargeUntil to now so the next call bills nothing; otherwise charging stops
            // once the allowance would be used up.
            chargeUntil = vip ? now : Math.Min(paid, now + allowance);
            return new GridAccess(vip, allowance, chargeUntil > now, restriction,
                !vip && status.AuthorizationSource == "website" && status.Account is { IsVip: true, VipExpiresAt: { } expiry } && expiry > clock.GetUtcNow());
        }
        finally
        {
            gate.Release();
        }
    }

    private sealed record WindowState(long Sequence, int Playing, bool Presentation, long AliveUntil);
}
