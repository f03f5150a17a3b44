/*
 * Immutable records with value equality that describe grid cells, selections within a source, and
 * saved clips by id and name.
 */
using TgArchive.Core;

namespace TgArchive.Infrastructure;

public sealed record GridCell(
    string Id,
    GridSource Source,
    string? ClipId,
    string? ClipName,
    long? A,
    long? B,
    bool Loop);

/// <summary>
/// Only SourceId is required; the other fields default to null.
/// </summary>
public sealed record GridSelection(string SourceId, string? ClipId = null, long? A = null, long? B = null, long? Duration = null);
public sealed record SavedGridClip(string Id, string Name);
