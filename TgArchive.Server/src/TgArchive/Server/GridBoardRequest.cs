namespace TgArchive.Server;

/// <summary>看板请求载荷。</summary>
/// <param name="Name">显示名。</param>
/// <param name="Shared">是否共享；<c>null</c> 表示未指定。</param>
internal sealed record GridBoardRequest(string Name, bool? Shared);
