namespace TgArchive.Server;

/// <summary>格子编辑请求。</summary>
/// <param name="Loop">是否循环；<c>null</c> 表示不改。</param>
/// <param name="SetRange"><c>true</c> 时按 <paramref name="A"/> 与 <paramref name="B"/> 设区段。</param>
/// <param name="A">区段起点毫秒。</param>
/// <param name="B">区段终点毫秒。</param>
/// <param name="Duration">已知视频长度。</param>
internal sealed record GridCellEdit(bool? Loop, bool SetRange, long? A, long? B, long? Duration);
