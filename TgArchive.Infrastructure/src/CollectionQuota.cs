/*
 * Decides which Telegram accounts and chats may be collected, depending on whether the signed-in
 * user is VIP. Every public operation runs under one semaphore. Each one first calls ReadAsync,
 * which fixes any stored chat slots that do not fit the current VIP state before returning a
 * status. In free mode only one account is enabled and it holds at most six active (non-held)
 * chats. VIP enables every account with no chat limit. Each slot rewrite increments an in-memory
 * per-account revision that is reported in the status.
 */
using TgArchive.Core;
using System.Text.Json;

namespace TgArchive.Infrastructure;

/// Shared account + concurrent-collection quota for normal and sponsor versions.
public sealed class CollectionQuota(IHostStore host,IArchiveStoreFactory archives,ICredentialService credentials)
{
    public const int ChatLimit=6;
    /// <summary>
    /// SemaphoreSlim is not reentrant, so code inside Locked must call ReadAsync directly; calling
    /// StatusAsync there would wait forever.
    /// </summary>
    readonly SemaphoreSlim gate=new(1,1);
    /// <summary>
    /// Starts at 0 for each account and lives only as long as this instance.
    /// </summary>
    readonly Dictionary<Guid,long> revisions=[];
    async Task<T> Locked<T>(Func<Task<T>> action,CancellationToken ct)
    { await gate.WaitAsync(ct);try{return await action();}finally{gate.Release();}}
    public Task<CollectionQuotaStatus> StatusAsync(CancellationToken ct)=>Locked(()=>ReadAsync(ct),ct);
    async Task<bool> IsVipAsync(CancellationToken ct)
    {
        var status=await credentials.GetStatusAsync(ct);var now=DateTimeOffset.UtcNow;
        // A null status makes the first comparison false. A null VipExpiresAt means no expiry, but
        // the offline grace time must always still be in the future.
        return status?.AuthorizationSource=="website"&&status.IsSignedIn&&status.Account?.IsVip==true&&(status.Account.VipExpiresAt is null||status.Account.VipExpiresAt>now)&&status.OfflineGraceExpiresAt>now;
    }
    public async Task<bool> AllowsAccountAsync(Guid id,CancellationToken ct)
    {if(await IsVipAsync(ct))return true;var accounts=await host.GetAccountsAsync(ct);return accounts.Count==1?accounts[0].Id==id:((await host.GetFreeCollectionAccountAsync(ct))==id);}
    async Task<CollectionQuotaStatus> ReadAsync(CancellationToken ct)
    {
        bool vip=await IsVipAsync(ct);var accounts=await host.GetAccountsAsync(ct);
        Guid?selected=accounts.Count==1?accounts[0].Id:await host.GetFreeCollectionAccountAsync(ct);
        // A stored free account that no longer exists is dropped, so in free mode no account is
        // enabled.
        if(selected is null||!accounts.Any(a=>a.Id==selected))selected=null;
        var status=new List<CollectionQuotaAccount>(accounts.Count);
        foreach(var account in accounts)
        {
            var archive=archives.For(account.Id);await archive.InitializeAsync(ct);IReadOnlyList<CollectionSlot> chats=await archive.GetCollectionSlotsAsync(ct);
            // For example, in free mode the selected account with 7 active chats is over its limit
            // of 6, and any other account with 1 active chat is over its limit of 0; both get
            // evicted.
            bool enabled=vip||(selected==account.Id),restore=vip&&chats.Any(c=>c.Held),evict=!vip&&chats.Count(c=>!c.Held)>(enabled?ChatLimit:0);
            if(restore||evict)
            {
                // Eviction clears every slot rather than trimming to six, so all chats become held
                // until SelectAsync picks them again.
                await archive.SetCollectionSlotsAsync(restore?chats.Select(c=>c.ChatId).ToArray():[],ct);
                Bump(account.Id);
                chats=chats.Select(c=>c with{Held=!restore}).ToArray();
            }
            status.Add(new(account.Id,account.DisplayName,enabled,revisions.GetValueOrDefault(account.Id),chats));
        }
        return new(vip,selected,status);
    }
    void Bump(Guid id)=>revisions[id]=revisions.GetValueOrDefault(id)+1;
    public Task<AccountSummary> CreateAsync(string name,bool demo,CancellationToken ct)
    {
        return Locked(async()=>
        {
            var status=await ReadAsync(ct);
            // Counts existing accounts, so a free user can only create the first one.
            if(!status.Vip&&status.Accounts.Count>=1)throw new CollectionQuotaException("免费版可添加 1 个 Telegram 账号，多账号同时采集需要 VIP。");
            var account=await host.CreateAccountAsync(name,ct);
            // Once the account exists, initialization and demo seeding ignore the caller's
            // cancellation.
            var archive=archives.For(account.Id);await archive.InitializeAsync(CancellationToken.None);
            if(demo)await archive.SeedDemoDataAsync(CancellationToken.None);
            return account;
        },ct);
    }
    public Task<bool> JoinAsync(Guid id,long chat,long?replace,HistoryScope scope,MediaCollectionPolicy policy,bool start,CancellationToken ct)
    {
        return Locked(async()=>
        {var status=await ReadAsync(ct);var account=status.Accounts.FirstOrDefault(a=>a.Id==id&&a.Enabled)??throw AccountRequired();
         // Joining a chat that is already active changes nothing and returns false.
         if(account.Chats.Any(c=>c.ChatId==chat&&!c.Held))return false;
         if(account.Chats.Any(c=>c.ChatId==chat&&c.Held))throw new CollectionQuotaException("请在「选择采集名单」中恢复此会话，原采集进度会保留。");
         // The chat being replaced must be a different, currently active chat.
         if(replace is not null&&(replace==chat||!account.Chats.Any(c=>c.ChatId==replace&&!c.Held)))throw new CollectionQuotaException("原会话的名额已变动，请重新选择。");
         // The limit applies only when adding; a replacement keeps the active count unchanged.
         if(!status.Vip&&replace is null&&account.Chats.Count(c=>!c.Held)>=ChatLimit)throw new CollectionQuotaException("6 个采集名额已用满。可以替换一个会话，或开通 VIP。");
         return await archives.For(id).JoinCollectionAsync(chat,replace,scope,policy,start,ct);
        },ct);
    }
    public Task LeaveAsync(Guid id,long chat,CancellationToken ct)=>Locked<bool>(async()=>
    {
        var store=archives.For(id);
        await store.SetFollowedAsync(chat,false,ct);
        await store.UpdateSyncStateAsync(chat,HistorySyncState.Stopped,null,ct);return true;
    },ct);
    public Task<CollectionQuotaStatus> SelectAsync(Guid id,IReadOnlyList<long> chosen,CancellationToken ct)
    {
        return Locked(async()=>
        {var st=await ReadAsync(ct);
         if(st.Vip)return st;
         var account=st.Accounts.FirstOrDefault(a=>a.Id==id)??throw AccountRequired();
         // The chosen chats must be at most six, all different, and all already tracked by this
         // account.
         if(chosen.Count > ChatLimit||chosen.Distinct().Count()!=chosen.Count||chosen.Except(account.Chats.Select(c=>c.ChatId)).Any())throw new CollectionQuotaException("请选择此账号名单中最多 6 个不同的会话。");
         // Slots are rewritten and the revision bumped only when the active set actually changes.
         if(!chosen.ToHashSet().SetEquals(account.Chats.Where(c=>!c.Held).Select(c=>c.ChatId))){await archives.For(id).SetCollectionSlotsAsync(chosen,ct);Bump(id);}
         // Also makes this account the free one, so the second read evicts the active chats of
         // every other account.
         await host.SaveFreeCollectionAccountAsync(id,ct);
         return await ReadAsync(ct);  // re-read so the collector sees the real final slot binding
        },ct);
    }
    public static CollectionQuotaException AccountRequired()=>new("此账号仅供查看本地档案。请选择继续采集的免费账号，或开通 VIP。");
}
