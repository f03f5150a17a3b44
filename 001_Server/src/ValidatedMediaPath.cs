using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.Extensions.Primitives;

/// <summary>
/// Result of checking a local media path; IsOffline defaults to false so callers only set it when
/// needed.
/// </summary>
internal sealed record ValidatedMediaPath(bool IsValid, string Path, string ContentType, string Error, bool IsOffline = false);
