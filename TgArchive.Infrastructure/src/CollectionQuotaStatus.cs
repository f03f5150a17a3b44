using System;
using System.Collections.Generic;
using System.Linq;
using TgArchive.Core;

namespace TgArchive.Infrastructure;

/// <summary>One account with its tracked chat slots.</summary>
public sealed record CollectionQuotaAccount(Guid Id, string Name, bool Enabled, long Revision, IReadOnlyList<CollectionSlot> Chats);

/// <summary>
/// The collection quota: whether it is VIP, the free account's id when there is one (null otherwise),
/// and the accounts with their tracked chats.
/// </summary>
public sealed record CollectionQuotaStatus(bool Vip, Guid? FreeAccount, IReadOnlyList<CollectionQuotaAccount> Accounts)
{
	/// <summary>
	/// True only when an account with this id exists and is enabled; unknown ids return false, and
	/// neither Vip nor FreeAccount is consulted.
	/// </summary>
	public bool Allows(Guid account) => Accounts.Any(a => a.Id == account && a.Enabled);
}
