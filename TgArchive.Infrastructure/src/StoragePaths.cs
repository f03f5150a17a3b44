/*
 * Maps stored file references to paths under configured storage locations. A reference to the
 * primary location is kept as a plain relative path. A reference to any other location is written
 * as "@volume/<id>/<relative>". Decode splits a reference back into location id and path. Resolve
 * then finds that location, requires it to be available, builds the per-kind root and joins the
 * path through SafeCombine. SafeCombine refuses escapes and link components. A non-primary
 * location counts as available only while its marker file holds its id.
 */
using TgArchive.Core;

namespace TgArchive.Infrastructure;

public static class StoragePaths
{
    public const string PrimaryId = "primary";
    public const string VolumePrefix = "@volume/";
    public const string MarkerFileName = ".tg-archive-storage";
    public static StringComparison Comparison => OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

    public static string Root(IAppPaths paths, StorageLocation location, StorageFileKind kind, Guid accountId = default)
        => kind == StorageFileKind.Favorite ? Path.Combine(location.Path, "local-favorites") : Path.Combine(location.Path, "accounts", accountId.ToString("N"), kind == StorageFileKind.Ephemeral ? "ephemeral" : "media");
    public static string Encode(string locationId, string relative) => locationId == PrimaryId ? relative : VolumePrefix + locationId + "/" + relative.Replace('\\', '/');
    public static string LocationId(string relative) => Decode(relative)?.LocationId ?? PrimaryId;
    public static string? Unwrap(string relative) => Decode(relative)?.Relative;
    private static (string LocationId, string Relative)? Decode(string relative)
    {
        if (string.IsNullOrWhiteSpace(relative) || Path.IsPathRooted(relative)) return null;
        string value = relative.Replace('\\', '/');
        // An unprefixed reference belongs to the primary location and keeps its original
        // separators.
        if (!value.StartsWith(VolumePrefix, StringComparison.Ordinal)) return (PrimaryId, relative);
        string rest = value[VolumePrefix.Length..];
        int slash = rest.IndexOf('/');
        // For example, "@volume/abc/x.jpg" gives ("abc", "x.jpg"). Both "@volume/abc/" and
        // "@volume//x.jpg" give null.
        return slash > 0 && slash < rest.Length - 1 ? (rest[..slash], rest[(slash + 1)..]) : null;
    }
    public static string? Resolve(IAppPaths paths, StorageFileKind kind, Guid accountId, string relative)
    {
        (string locationId, string itemRelative)? decoded = Decode(relative); if (decoded is null) return null;
        StorageLocation? location = paths.StorageLocations.FirstOrDefault(x => x.Id == decoded.Value.locationId);
        if (location is null || !IsAvailable(location)) return null;
        string root = Root(paths, location, kind, accountId);
        // Checks that the per-kind root itself stays inside the location without passing through a
        // link, before the item path is joined to it.
        if (SafeCombine(location.Path, Path.GetRelativePath(location.Path, root)) is null) return null;
        return SafeCombine(root, decoded.Value.itemRelative);
    }
    public static string? ResolveMedia(IAppPaths paths, Guid accountId, string relative, bool ephemeral = false) => Resolve(paths, ephemeral ? StorageFileKind.Ephemeral : StorageFileKind.Media, accountId, relative);
    public static string? SafeCombine(string root, string relative)
    {
        if (string.IsNullOrWhiteSpace(relative) || Path.IsPathRooted(relative)) return null;
        string[] parts = relative.Replace('\\', '/').Split('/');
        // Empty segments reject doubled or trailing slashes. Dot segments and colons are rejected
        // as well, so no part can climb out or name a drive or stream.
        if (parts.Any(x => x is "" or "." or ".." || x.Contains(':'))) return null;
        string baseRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        string full = Path.GetFullPath(Path.Combine([baseRoot, .. parts]));
        // The result must lie strictly inside the root. The root itself does not qualify.
        if (!full.StartsWith(baseRoot + Path.DirectorySeparatorChar, Comparison)) return null;
        // Every existing directory between the file and the root is tested for a link.
        for (string? cur = Path.GetDirectoryName(full); cur != null && cur.StartsWith(baseRoot, Comparison); cur = Path.GetDirectoryName(cur))
            if (Directory.Exists(cur) && File.GetAttributes(cur).HasFlag(FileAttributes.ReparsePoint)) return null;
        return Path.Exists(full) && File.GetAttributes(full).HasFlag(FileAttributes.ReparsePoint) ? null : full;
    }
    public static bool IsAvailable(StorageLocation location)
    {
        // The primary location needs only to exist. Any other location also needs a marker whose
        // trimmed text equals its id. Read errors count as unavailable.
        try { return Directory.Exists(location.Path) && (location.IsPrimary || File.ReadAllText(Path.Combine(location.Path, MarkerFileName)).Trim() == location.Id); }
        catch (IOException) { return false; } catch (UnauthorizedAccessException) { return false; }
    }
    /// <summary>
    /// True only for a decodable reference whose location is configured but unavailable. Unknown
    /// locations report false.
    /// </summary>
    public static bool IsOffline(IAppPaths paths, string relative) { (string locationId, string _)? decoded = Decode(relative); StorageLocation? location = decoded is null ? null : paths.StorageLocations.FirstOrDefault(x => x.Id == decoded.Value.locationId); return location is not null && !IsAvailable(location); }
    /// <summary>
    /// Locations that are unavailable, or whose media path cannot be combined, are skipped.
    /// </summary>
    public static IEnumerable<string> MediaRoots(IAppPaths paths, Guid accountId) => paths.StorageLocations.Where(IsAvailable).Select(x => SafeCombine(x.Path, Path.Combine("accounts", accountId.ToString("N"), "media"))).OfType<string>();
}

public sealed class StoragePoolFullException(string message) : IOException(message);
public sealed class StorageFileTooLargeException(string message) : IOException(message);
/// <summary>
/// Keeps the inner exception's message and adds the id of the location whose write failed.
/// </summary>
internal sealed class StorageDirectoryWriteException(string locationId, Exception inner) : IOException(inner.Message, inner) { public string LocationId { get; } = locationId; }
