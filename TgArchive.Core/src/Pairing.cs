/*
 * Immutable positional records hold pairing codes, paired devices, collection slots and a website
 * account summary; being records, each compares by value across its properties.
 */
using System;

namespace TgArchive.Core;

public sealed record PairingCode(string Code, DateTimeOffset ExpiresAt, string PairingUrl);

public sealed record PairedDevice(
    Guid Id,
    string Name,
    DateTimeOffset CreatedAt,
    DateTimeOffset LastSeenAt,
    bool Revoked
);

public sealed record CollectionSlot(long ChatId, string Title, bool Held);

public sealed record WebsiteAccountSummary(string Email, bool IsVip, DateTimeOffset? VipExpiresAt);
