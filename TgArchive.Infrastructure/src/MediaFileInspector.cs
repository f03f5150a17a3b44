using TgArchive.Core;

namespace TgArchive.Infrastructure;

/// <summary>
/// Outcome of checking a local file against the media row it should hold. Length is 0 when the
/// file is missing.
/// </summary>
public sealed record MediaInspectionResult(bool IsValid, string? DetectedContentType, long Length);

/// <summary>
/// Checks local media files by their content signature rather than by name or extension.
/// </summary>
public static class MediaFileInspector
{
    private const int HeaderLength = 64;

    /// <summary>
    /// The content type the file's first bytes show for the image, video and audio formats the
    /// archive holds; null for a missing, unreadable or unrecognised file.
    /// </summary>
    public static string? DetectContentType(string path)
    {
        byte[] header;
        try
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            header = new byte[HeaderLength];
            header = header[..stream.ReadAtLeast(header, HeaderLength, throwOnEndOfStream: false)];
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return null;
        }
        return Detect(header);
    }

    /// <summary>
    /// Valid when the file exists, is not shorter than the expected size (an unknown size accepts
    /// any non-empty file), and, for an image, video or audio row, its content is of that family.
    /// </summary>
    public static MediaInspectionResult Inspect(MediaRecord expected, string? path)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return new(false, null, 0);
        long length;
        try
        {
            length = new FileInfo(path).Length;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return new(false, null, 0);
        }
        var detected = DetectContentType(path);
        var family = Family(expected.MimeType);
        var valid = length > 0
            && (expected.SizeBytes <= 0 || length >= expected.SizeBytes)
            && (family is not ("image" or "video" or "audio") || Family(detected) == family);
        return new(valid, detected, length);
    }

    private static bool At(ReadOnlySpan<byte> header, int offset, ReadOnlySpan<byte> signature) =>
        header.Length >= offset + signature.Length && header.Slice(offset, signature.Length).SequenceEqual(signature);

    private static string? Family(string? contentType)
    {
        var slash = contentType?.IndexOf('/') ?? -1;
        return slash > 0 ? contentType![..slash].Trim().ToLowerInvariant() : null;
    }

    private static string? Detect(ReadOnlySpan<byte> h)
    {
        if (At(h, 0, [0xFF, 0xD8, 0xFF])) return "image/jpeg";
        if (At(h, 0, [0x89, (byte)'P', (byte)'N', (byte)'G', 0x0D, 0x0A, 0x1A, 0x0A])) return "image/png";
        if (At(h, 0, "GIF87a"u8) || At(h, 0, "GIF89a"u8)) return "image/gif";
        if (At(h, 0, "RIFF"u8))
        {
            if (At(h, 8, "WEBP"u8)) return "image/webp";
            if (At(h, 8, "AVI "u8)) return "video/x-msvideo";
            if (At(h, 8, "WAVE"u8)) return "audio/wav";
            return null;
        }
        if (At(h, 0, "BM"u8) && h.Length >= 14) return "image/bmp";
        if (At(h, 0, "II*\0"u8) || At(h, 0, "MM\0*"u8)) return "image/tiff";
        if (At(h, 4, "ftyp"u8) && h.Length >= 12)
        {
            var brand = System.Text.Encoding.ASCII.GetString(h.Slice(8, 4));
            return brand switch
            {
                "heic" or "heix" or "hevc" or "heim" or "heis" or "mif1" or "msf1" => "image/heic",
                "avif" or "avis" => "image/avif",
                "M4A " or "M4B " or "M4P " => "audio/mp4",
                "qt  " => "video/quicktime",
                _ when brand.StartsWith("3g", StringComparison.Ordinal) => "video/3gpp",
                _ => "video/mp4"
            };
        }
        if (At(h, 0, [0x1A, 0x45, 0xDF, 0xA3])) return h.IndexOf("webm"u8) >= 0 ? "video/webm" : "video/x-matroska";
        if (At(h, 0, "FLV"u8)) return "video/x-flv";
        if (At(h, 0, [0x00, 0x00, 0x01, 0xBA]) || At(h, 0, [0x00, 0x00, 0x01, 0xB3])) return "video/mpeg";
        if (At(h, 0, "OggS"u8)) return h.IndexOf("theora"u8) >= 0 ? "video/ogg" : "audio/ogg";
        if (At(h, 0, "ID3"u8)) return "audio/mpeg";
        if (At(h, 0, "fLaC"u8)) return "audio/flac";
        if (At(h, 0, "#!AMR"u8)) return "audio/amr";
        if (h.Length >= 2 && h[0] == 0xFF)
        {
            // MPEG audio frames and ADTS AAC both begin with an 11- or 12-bit sync word.
            if ((h[1] & 0xF6) == 0xF0) return "audio/aac";
            if ((h[1] & 0xE0) == 0xE0) return "audio/mpeg";
        }
        return null;
    }
}
