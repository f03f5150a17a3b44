/*
 * Immutable records carry activity lists, referral state, creator works and request inputs, and an
 * exception reports failures with a string code and an integer status. The records hold no logic
 * beyond their optional defaults.
 */
using System.Text.Json;

namespace TgArchive.Infrastructure;

public sealed record ArchiveActivityList(string Viewer, bool VerifiedFree, ArchiveActivity[] Items, string? WebsiteUrl = null);

public sealed class ArchiveActivityException : Exception
{
    /// <summary>
    /// The message goes to the base Exception, so callers read Code and Status from here and the
    /// text from Message.
    /// </summary>
    public ArchiveActivityException(string code, int status, string message) : base(message)
    {
        Status = status;
        Code = code;
    }

    public int Status { get; }

    public string Code { get; }
}

/// <summary>
/// When omitted, NewcomerVipDays is 15 and both trailing flags are false.
/// </summary>
public sealed record ArchiveReferral(string Code, bool Open, bool Bound, DateTimeOffset Deadline, bool CanBind, int PointsPerInvite, int InviteCount, long EarnedPoints, string[] Topics, ArchiveCreatorWork[] Works, int NewcomerVipDays = 15, bool AiDraftAvailable = false, bool PartnerProgram = false);

public sealed record ArchiveCreatorWork(string Platform, string Topic, string Status, string? Url, string? Reason, DateTimeOffset? ReviewDue, int VoucherId);

/// <summary>
/// Every field defaults to null, so one type can carry a code-only input or a platform, topic and
/// URL.
/// </summary>
public sealed record ArchiveReferralInput(string? Code = null, string? Platform = null, string? Topic = null, string? Url = null);

public sealed record ArchiveCreatorDraftInput(string Platform, string Language, string Notes);
