/*
 * Converts core archive records into anonymous objects that the server returns as JSON, so the
 * wire shape is set here and not by the core types. Each method copies chosen fields under their
 * own names. Many numeric identifiers and counts are written with `ToString()`, so they serialize
 * as JSON strings rather than numbers. Nullable ones use `?.ToString()` and stay null. Message and
 * media-gallery objects share the private `Interaction` projection for view, forward, reply and
 * reaction statistics.
 */
using TgArchive.Core;

internal static class ApiDto
{
    /// <summary>
    /// `Id` and `UnreadCount` go out as strings, while `AccountId` and `PhotoMediaId` keep their
    /// own types.
    /// </summary>
    public static object Chat(ChatSummary x) => new
    {
        Id = x.Id.ToString(), x.AccountId, x.Title, x.Kind, x.Status, x.PhotoMediaId, x.Preview,
        x.LastMessageAt, UnreadCount = x.UnreadCount.ToString(), x.IsFollowed, x.IsStorageException, x.IsDemo,
        x.CapturedAt, x.UpdatedAt
    };

    /// <summary>
    /// Every field is copied as is, with no string conversion, so identifiers and counts serialize
    /// in their native JSON types.
    /// </summary>
    public static object ChatFolder(ChatFolderSummary x) => new
    {
        x.Id, x.AccountId, x.Title, x.IconName, x.ColorId, x.Position,
        x.IsShareable, x.ChatCount, x.UpdatedAt
    };

    /// <summary>
    /// A missing `Interaction` gives null instead of an empty statistics object, and a null
    /// `CustomEmoji` list stays null. `Media` has no null guard, so every record must carry a media
    /// collection, even an empty one.
    /// </summary>
    public static object Message(MessageRecord x) => new
    {
        Id = x.Id.ToString(), ChatId = x.ChatId.ToString(), x.AccountId, x.SenderId, x.SenderName,
        x.ContentType, x.Text, x.SentAt, x.CapturedAt, x.UpdatedAt, x.IsOutgoing, x.IsDeleted, x.IsEdited,
        x.IsEphemeral, x.ExpiresAt, x.IsExpired,
        ReplyToMessageId = x.ReplyToMessageId?.ToString(), x.MediaAlbumId,
        Interaction = x.Interaction == null ? null : Interaction(x.Interaction),
        CustomEmoji = x.CustomEmoji?.Select(e => new
            { e.CustomEmojiId, e.Offset, e.Length, e.FallbackText, e.MediaId, e.RenderKind }),
        Media = x.Media.Select(m => new
        {
            m.Id, m.MediaType, m.FileName, m.MimeType, m.SizeBytes, m.DownloadedBytes, m.LocalState,
            m.IsEphemeral, m.DownloadedAt, m.EvictedAt, m.Error, m.RenderKind, m.StickerFormat,
            m.Width, m.Height, m.IsAuxiliary
        })
    };

    /// <summary>
    /// Counts that are always present are sent as strings. `ExpectedMessageCount` may be null and
    /// then stays null.
    /// </summary>
    public static object SyncTask(SyncTaskInfo x) => new
    {
        x.AccountId, ChatId = x.ChatId.ToString(), x.ChatTitle, x.IsFollowed,
        x.CollectionOrder,
        x.CollectionMode,
        x.State, x.HistoryComplete,
        CollectedMessageCount = x.CollectedMessageCount.ToString(),
        ExpectedMessageCount = x.ExpectedMessageCount?.ToString(), x.ProgressPercent,
        x.IsMessageCountEstimated, x.RunScannedThroughAt, x.EarliestMessageAt, x.LatestMessageAt,
        x.HasRealtimeCheckpoint, x.RealtimeCheckpointAt,
        MediaCount = x.MediaCount.ToString(), DownloadedMediaCount = x.DownloadedMediaCount.ToString(),
        PendingMediaCount = x.PendingMediaCount.ToString(),
        x.UpdatedAt, x.Error,
        Scope = x.Scope ?? HistoryScope.All,
        MediaPolicy = x.MediaPolicy ?? MediaCollectionPolicy.ForScope(x.Scope ?? HistoryScope.All),
        RunAnchorMessageId = x.RunAnchorMessageId?.ToString(), x.RunAnchorAt, x.RunCutoffAt, x.MediaRunCutoffAt,
        RunProcessedMessageCount = x.RunProcessedMessageCount.ToString(),
        RunMediaCount = x.RunMediaCount.ToString(),
        RunReadyMediaCount = x.RunReadyMediaCount.ToString(),
        RunFailedMediaCount = x.RunFailedMediaCount.ToString(),
        DeferredMediaCount = x.DeferredMediaCount.ToString(),
        x.ScopeComplete, x.CompletionReason
    };

    /// <summary>
    /// Unlike `Message`, `Interaction` is projected here with no null check.
    /// </summary>
    public static object MediaGallery(MediaGalleryItem x) => new
    {
        x.MediaId, x.PreviewMediaId, x.AccountId, ChatId = x.ChatId.ToString(), x.ChatTitle,
        MessageId = x.MessageId.ToString(), x.SenderName, x.ContentType, x.Caption,
        x.MediaType, x.FileName, x.MimeType, x.SizeBytes, x.DownloadedBytes,
        x.ProgressPercent, x.LocalState, x.SentAt, Interaction = Interaction(x.Interaction), x.HeatScore,
        x.RenderKind, x.StickerFormat, x.Width, x.Height, x.IsAuxiliary,
        x.InteractionRefreshState, x.InteractionRefreshError, x.DownloadOrigin, x.HotSelectedAt, x.DownloadedAt
    };

    /// <summary>
    /// `StateAtSelection` and `NewlyQueued` record the item at the moment it was picked.
    /// `CurrentState` and `DownloadedAt` show where it is now.
    /// </summary>
    public static object HotDownloadRunItem(HotDownloadRunItem x) => new
    {
        x.RunId, x.Position, x.AccountId, x.MediaId, ChatId = x.ChatId.ToString(), MessageId = x.MessageId.ToString(),
        x.ChatTitle, x.FileName, x.SizeBytes, x.StateAtSelection, x.NewlyQueued, x.SentAt,
        x.CurrentState, x.DownloadedAt
    };

    public static object DownloadTask(DownloadTaskInfo x) => new
    {
        x.MediaId, x.AccountId, ChatId = x.ChatId.ToString(), MessageId = x.MessageId.ToString(),
        x.ChatTitle, x.ContentType, x.MediaType, x.MediaKind, x.FileName, x.MimeType, x.State,
        x.DownloadedBytes, x.TotalBytes, x.ProgressPercent, x.AttemptCount, x.Error,
        x.CapturedAt, x.StateChangedAt, x.DownloadedAt, x.EvictedAt, x.IsAuxiliary, x.RelatedFileCount,
        x.DownloadOrigin, x.IsPriority, x.UpdatedAt
    };

    public static object ChatStorage(ChatStorageUsage x) => new
    {
        x.AccountId, ChatId = x.ChatId.ToString(), x.ChatTitle, x.Kind, x.IsFollowed, x.IsStorageException,
        x.MessageCount, x.MediaCount, x.ImageCount, x.VideoCount, x.OtherMediaCount,
        x.MediaBytes, x.ImageBytes, x.VideoBytes, x.OtherMediaBytes,
        x.FirstMessageAt, x.LastMessageAt
    };

    public static object LocalFavorite(LocalFavoriteItem x) => new
    {
        x.Id, x.SourceAccountId, SourceChatId = x.SourceChatId.ToString(),
        SourceMessageId = x.SourceMessageId.ToString(), x.SourceMediaId, x.ChatTitle, x.SenderName,
        x.Caption, x.FileName, x.MimeType, x.MediaKind, x.SizeBytes, x.SentAt, x.AddedAt, x.UpdatedAt,
        x.State, x.ProgressPercent, x.Error
    };

    /// <summary>
    /// Shared by `Message` and `MediaGallery`, so a change here alters both payloads. Each reaction
    /// keeps its `Key` alongside the `Display` text and custom-emoji media references.
    /// </summary>
    private static object Interaction(MessageInteractionStats x) => new
    {
        x.ViewCount, x.ForwardCount, x.ReplyCount, x.ReactionCount, x.UpdatedAt, x.IsAvailable,
        Reactions = x.Reactions.Select(r => new
            { r.Key, r.Display, r.Count, r.CustomEmojiId, r.MediaId, r.RenderKind })
    };

    /// <summary>
    /// `Score` is passed through unchanged from the search layer.
    /// </summary>
    public static object SearchHit(SearchHit x) => new
    {
        x.AccountId, ChatId = x.ChatId.ToString(), x.ChatTitle,
        MessageId = x.MessageId.ToString(), x.SenderName, x.Text,
        x.SentAt, x.IsDeleted, x.Score
    };
}
