using System.Globalization;
using TgArchive.Core;

namespace TgArchive.Infrastructure;

public sealed partial class GlobalSearchService
{
    /// <summary>
    /// Reorders the candidate pages already built (at most four, so 200 keys) by semantic score and
    /// records each score. Pages keep their sizes; candidates the reranker drops follow in their
    /// original order. When reranking is off or fails, the pages stay in time order and the notice
    /// says why.
    /// </summary>
    private async Task PrepareRerankAsync(Session session, CancellationToken ct)
    {
        session.RerankPrepared = true;
        if (_semantic is null) { session.RerankNotice = "语义重排未启用，结果按时间排序。"; return; }
        var numbers = session.Pages.Keys.Order().ToArray();
        var keys = numbers.SelectMany(x => session.Pages[x]).ToList();
        var byItem = keys.DistinctBy(x => (x.AccountId, x.ChatId, x.MessageId)).ToDictionary(x =>
            (x.AccountId.ToString(), x.ChatId.ToString(CultureInfo.InvariantCulture), x.MessageId.ToString(CultureInfo.InvariantCulture)));
        IReadOnlyList<GlobalSearchItem> ranked;
        try
        {
            // The reranker re-reads every batch from the archive right before sending it, so text
            // changed or deleted meanwhile is never posted.
            ranked = await _semantic.RerankAsync(session.Request.Query, ReadItems(session, keys, ct), ct, (candidates, token) =>
                Task.FromResult<IReadOnlyList<GlobalSearchItem>>(ReadItems(session, candidates.Select(x => byItem[(x.AccountId, x.ChatId, x.MessageId)]).ToArray(), token)));
        }
        catch (Exception ex) when (ex is InvalidOperationException or InvalidDataException or HttpRequestException or System.Text.Json.JsonException
            || ex is OperationCanceledException && !ct.IsCancellationRequested)
        {
            session.RerankNotice = "语义重排不可用，结果按时间排序：" + ex.Message;
            return;
        }
        foreach (var item in ranked) session.Scores[(item.AccountId, item.ChatId, item.MessageId)] = item.Score;
        var order = ranked.Select(x => byItem[(x.AccountId, x.ChatId, x.MessageId)]).ToList();
        order.AddRange(keys.Except(order));
        var offset = 0;
        foreach (var number in numbers)
        {
            var size = session.Pages[number].Length;
            session.Pages[number] = order.Skip(offset).Take(size).ToArray();
            offset += size;
        }
        session.RerankNotice = $"已按语义相关度重排前 {ranked.Count} 条结果。";
    }
}
