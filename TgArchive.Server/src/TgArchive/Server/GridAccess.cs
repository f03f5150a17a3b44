namespace TgArchive.Server;

/// <summary>某次同播计费的全部数字。</summary>
/// <param name="Vip">当前是否处于 VIP 有效期内。</param>
/// <param name="RemainingMs">剩余的计时额度（毫秒）。</param>
/// <param name="Charging">当前是否正在扣减额度。</param>
/// <param name="Restriction">显示的约束（<c>"time"</c> 或 <c>"windows"</c>）。</param>
/// <param name="NeedsVipRefresh">非 VIP，但网站账户记录的 VIP 仍在有效期内，需要刷新。</param>
internal sealed record GridAccess(
    bool Vip, long RemainingMs, bool Charging, string? Restriction = null, bool NeedsVipRefresh = false);
