/*
 * Immutable records for grid data: file state with optional path and MIME type, tiles with a
 * source, optional clip and loop flag, and favorite options.
 */
using TgArchive.Core;
using TgArchive.Infrastructure;

namespace TgArchive.Server;

internal sealed record GridFile(string State, string? Path=null, string? Mime=null);
internal sealed record GridTile(string Id,GridSource Source,string? ClipId,string? ClipName,long? A,long? B,bool Loop,string State);
internal sealed record GridFavoriteOption(Guid Id,string FileName,string ChatTitle,string State,string? PosterUrl);
