namespace TgArchive.Server;

/// <summary>登记一段片段的请求载荷。</summary>
internal sealed record GridClipRequest(string SourceId, string Name, long A, long B, long Duration);
