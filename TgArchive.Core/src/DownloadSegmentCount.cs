/*
 * Holds the allowed range for download segment counts, and IsValid accepts only values from 2 to
 * 20 inclusive.
 */
namespace TgArchive.Core;

public static class DownloadSegmentCount
{
    public const int Minimum = 2;
    public const int Maximum = 20;
    public const int Default = 10;

    public static bool IsValid(int count) => count is >= Minimum and <= Maximum;
}
