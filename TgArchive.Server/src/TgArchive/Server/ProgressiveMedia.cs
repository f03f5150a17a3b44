/*
 * Serves archived media over HTTP with byte ranges and tracks whether a download stays slow
 * against a baseline. TryResolveRange turns a Range header into an inclusive start and end inside
 * the file. SendAsync uses that range to set status, length and Content-Range. It then streams the
 * bytes from an open stream or through a copy callback. HotSwitchComparison compares pace samples
 * of one transfer with a baseline sample.
 */
using System.Net.Http.Headers;
using TgArchive.Infrastructure.TdLib;

namespace TgArchive.Server;

// Only sustained moderate slowdown switches; stalled transfers do not.
internal sealed class HotSwitchComparison(DownloadPaceSample ordinary)
{
    /// <summary>
    /// Beginning of the current measuring window; null until the first sample newer than the
    /// baseline arrives.
    /// </summary>
    private DownloadPaceSample? start;
    /// <summary>
    /// Latched once a sample is missing or belongs to another transfer; from then on ShouldRestore
    /// returns false.
    /// </summary>
    private bool interrupted;
    private int slowWindows;

    /// <summary>
    /// With a baseline of 1,000,000 B/s, windows under 15 s are extended. A 20 s window moving
    /// 10,000,000 bytes gives 500,000 B/s, below the 800,000 threshold, so it counts as slow. A
    /// second slow window in a row returns true. A window over 25 s, with no bytes, or with changed
    /// SecondaryBytes resets the count.
    /// </summary>
    public bool ShouldRestore(DownloadPaceSample? sample)
    {
        if (sample is null || sample.Transfer != ordinary.Transfer) interrupted = true;
        if (interrupted || sample is null || sample.ElapsedMs <= ordinary.ElapsedMs) return false;
        if (start is null) { start = sample; return false; }
        var elapsed = sample.ElapsedMs - start.ElapsedMs;
        if (elapsed < 15_000) return false;
        var bytes = sample.Bytes - start.Bytes;
        var slow = elapsed <= 25_000 && bytes > 0
            && sample.SecondaryBytes == start.SecondaryBytes
            && bytes * 1000.0 / elapsed < ordinary.RecentBytesPerSecond * 0.8;
        slowWindows = slow ? slowWindows + 1 : 0;
        start = sample;
        return slowWindows >= 2;
    }
}

/// <summary>
/// Positions are inclusive, so Length adds one: 0-99 is 100 bytes. IsPartial false means the whole
/// file with no Range header.
/// </summary>
internal readonly record struct ProgressiveByteRange(long Start, long End, bool IsPartial)
{
    public long Length => End - Start + 1;
}

internal static class ProgressiveMediaHttp
{
    public static bool TryResolveRange(string? value, long totalBytes, out ProgressiveByteRange result)
    {
        result = default;
        if (totalBytes <= 0) return false;
        // No header selects the whole file as a non-partial range, which SendAsync answers with
        // 200.
        if (string.IsNullOrWhiteSpace(value)) { result = new ProgressiveByteRange(0, totalBytes - 1, false); return true; }
        // Only one range in bytes units is accepted; a multi-range request is refused, not served
        // as multipart.
        if (!RangeHeaderValue.TryParse(value, out var header)
            || !header.Unit.Equals("bytes", StringComparison.OrdinalIgnoreCase) || header.Ranges.Count != 1)
            return false;
        var item = header.Ranges.Single();
        long start, end;
        if (item.From is not null)
        {
            if (item.From < 0 || item.From >= totalBytes) return false;
            start = item.From.Value;
            // An end past the file is clipped: bytes=900-2000 on 1000 bytes gives 900-999.
            end = item.To is null ? totalBytes - 1 : Math.Min(item.To.Value, totalBytes - 1);
            if (end < start) return false;
        }
        else if (item.To is > 0)
        {
            // A suffix range asks for the last N bytes: bytes=-300 on 1000 bytes gives 700-999. A
            // suffix longer than the file covers all of it, and bytes=-0 is refused.
            var suffix = Math.Min(item.To.Value, totalBytes);
            start = totalBytes - suffix;
            end = totalBytes - 1;
        }
        else return false;
        result = new ProgressiveByteRange(start, end, true);
        return true;
    }

    /// <summary>
    /// Answers GET or HEAD with the requested byte range of a source of total bytes: read from the
    /// open file, or through copy (offset, length, destination) for one still downloading.
    /// </summary>
    public static async Task SendAsync(HttpContext ctx, Stream? input, long total, string mime, Func<long, long, Stream, Task> copy,
        CancellationToken ct)
    {
        ctx.Response.Headers.CacheControl = "private, no-store";
        ctx.Response.Headers.AcceptRanges = "bytes";
        // An unparsable or unsatisfiable range gets 416 with the total size in Content-Range and
        // no body.
        if (!ProgressiveMediaHttp.TryResolveRange(ctx.Request.Headers.Range, total, out var range))
        { ctx.Response.StatusCode = StatusCodes.Status416RangeNotSatisfiable; ctx.Response.Headers.ContentRange = $"bytes */{total}"; return; }
        ctx.Response.ContentType = mime; ctx.Response.ContentLength = range.Length;
        if (range.IsPartial) { ctx.Response.StatusCode = StatusCodes.Status206PartialContent; ctx.Response.Headers.ContentRange = $"bytes {range.Start}-{range.End}/{total}"; }
        // HEAD gets the same headers with no body.
        if (HttpMethods.IsHead(ctx.Request.Method)) return;
        // Without an open stream, the callback gets the offset, the length and the response body.
        if (input is null)
        { await copy(range.Start, range.Length, ctx.Response.Body); return; }
        input.Position = range.Start;
        // A pooled 64 KiB buffer carries the copy and is returned in finally; each read is capped
        // at the bytes left.
        var buffer = System.Buffers.ArrayPool<byte>.Shared.Rent(65536);
        try
        {
            for (var left = range.Length; left > 0;)
            {
                var count = await input.ReadAsync(buffer.AsMemory(0, (int)Math.Min(left, buffer.Length)), ct);
                // A stream shorter than the declared total throws rather than send fewer bytes
                // than Content-Length promised.
                if (count == 0) throw new EndOfStreamException();
                await ctx.Response.Body.WriteAsync(buffer.AsMemory(0, count), ct); left -= count;
            }
        }
        finally { System.Buffers.ArrayPool<byte>.Shared.Return(buffer); }
    }
}
