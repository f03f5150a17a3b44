/*
 * Declares immutable records for daily check-in input and status, and for grid point requests and
 * offers; they only carry data and hold no logic or shared state.
 */
using System.Data.Common;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace TgArchive.Infrastructure;

public sealed record ArchiveCheckInInput(int AccountId, string Day);

public sealed record ArchiveCheckInDay(string Date, int? Points);

public sealed record ArchiveCheckInStatus(
    int AccountId,
    string Today,
    bool CheckedIn,
    int Streak,
    int Balance,
    int WeekPoints,
    int DailyPoints,
    int WeekBonus,
    int TodayPoints,
    int SecondsToReset,
    ArchiveCheckInDay[] Week);

/// <summary>
/// Every parameter has a default, so a request can be built with none of them set.
/// </summary>
public sealed record GridPointRequest(
    string? RequestId = null,
    int AccountId = 0,
    int PointsCost = 0,
    int Minutes = 0,
    string? Website = null);

public sealed record GridPointOffer(
    int AccountId,
    int Balance,
    int PointsCost,
    int Minutes,
    Guid? ReceiptId,
    int GrantedMinutes);
