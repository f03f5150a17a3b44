namespace TgArchive.Core;

/// <summary>只采集文本元数据的手动扫描请求；媒体决策随历史采集一次性返回。</summary>
public sealed record ManualTextCollectionRequest(
    HistoryScope Scope,
    bool DownloadImagesAndVideoPreviews = true,
    bool CompressImagesAndVideoPreviews = false)
{
    /// <summary>补齐当前选择范围并把压缩限制为图片和视频预览专用。</summary>
    public ManualTextCollectionRequest Validate() => this with
    {
        Scope = Scope.Validate(),
        CompressImagesAndVideoPreviews = DownloadImagesAndVideoPreviews && CompressImagesAndVideoPreviews
    };
}
