/*
 * Reranks local search candidates by the cosine similarity between an embedding of the query and
 * an embedding of each candidate's snippet plus file names, fetched in batches from an external
 * embeddings endpoint. Settings and the API key live in the secret store under two separate keys.
 * A shared epoch counter ties the parts together: the invalidation methods bump it, a rerank
 * captures it before taking a single-slot gate and aborts once it changes, and vectors are cached
 * only while it is unchanged. SearchAsync pages through the assigned local search service with
 * reranking requested.
 */
using System.Net.Http.Json;
using System.Collections.Concurrent;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Http;
using TgArchive.Core;

namespace TgArchive.Infrastructure;

public sealed class SemanticSearchService : ISemanticSearchService
{
    private readonly ISecretStore _secrets;
    private readonly IHostStore _store;
    private readonly IHttpClientFactory _http;
    private const string SettingsKey = "semantic-search-settings";
    private const string ApiKeyKey = "semantic-search-api-key";
    /// <summary>
    /// 32 MiB, that is 33,554,432 bytes, is the ceiling for one embeddings response body.
    /// </summary>
    private const long MaximumResponseBytes = 32L * 1024 * 1024;
    /// <summary>
    /// Keyed by provider, identity and a SHA-256 of the text; the value keeps the identity so
    /// invalidation can match by account or message.
    /// </summary>
    private readonly ConcurrentDictionary<string, CachedVector> _cache = new();
    /// <summary>
    /// Admits one rerank at a time, so concurrent reranks never interleave their cache writes or
    /// outbound batches.
    /// </summary>
    private readonly SemaphoreSlim _embeddingGate = new(1, 1);
    /// <summary>
    /// Bumped on every invalidation; a rerank that started under an older value throws at its next
    /// EnsureEpoch.
    /// </summary>
    private long _cacheEpoch;

    public SemanticSearchService(ISecretStore secretStore, IHostStore hostStore, IHttpClientFactory httpClientFactory)
    {
        _secrets = secretStore;
        _store = hostStore;
        _http = httpClientFactory;
    }

    /// <summary>
    /// Must be assigned before SearchAsync, which throws while it is null.
    /// </summary>
    public GlobalSearchService? LocalSearch { private get; set; }

    /// <summary>
    /// The epoch is bumped before removal, so an in-flight rerank both stops and skips caching even
    /// if it wrote entries after this sweep.
    /// </summary>
    public void InvalidateAccount(Guid accountId)
    {
        Interlocked.Increment(ref _cacheEpoch);
        // Matches cache identities of the form "account:chat:message" by their account prefix.
        var prefix = accountId + ":";
        foreach (var key in _cache.Where(x => x.Value.Identity.StartsWith(prefix, StringComparison.Ordinal)).ToArray())
            _cache.TryRemove(key.Key, out _);
    }

    /// <summary>
    /// Same as account invalidation but removes only entries whose identity equals this one
    /// message.
    /// </summary>
    public void InvalidateMessage(Guid accountId, long chatId, long messageId)
    {
        Interlocked.Increment(ref _cacheEpoch);
        var identity = $"{accountId}:{chatId}:{messageId}";
        foreach (var key in _cache.Where(x => x.Value.Identity == identity).ToArray())
            _cache.TryRemove(key.Key, out _);
    }

    public async Task<IReadOnlyList<GlobalSearchItem>> RerankAsync(string query, IReadOnlyList<GlobalSearchItem> candidates, CancellationToken ct = default, Func<IReadOnlyList<GlobalSearchItem>, CancellationToken, Task<IReadOnlyList<GlobalSearchItem>>>? validateCandidates = null)
    {
        // Epoch captured before the gate cannot observe an edit's post-mutation increment;
        // every expensive/cache/external stage re-checks after acquisition.
        var epoch = Volatile.Read(ref _cacheEpoch);
        await _embeddingGate.WaitAsync(ct);
        // The epoch is re-checked here because an invalidation may land while this call waits for
        // the gate.
        try { EnsureEpoch(epoch); return await RerankCoreAsync(query, candidates, epoch, validateCandidates, ct); }
        finally { _embeddingGate.Release(); }
    }

    private async Task<IReadOnlyList<GlobalSearchItem>> RerankCoreAsync(string query, IReadOnlyList<GlobalSearchItem> candidates, long epoch, Func<IReadOnlyList<GlobalSearchItem>, CancellationToken, Task<IReadOnlyList<GlobalSearchItem>>>? validateCandidates, CancellationToken ct)
    {
        // Settings and key are read on every call, so saved changes apply to the next rerank.
        var settings = await GetSettingsAsync(ct);
        if (!settings.Enabled) throw new InvalidOperationException("语义重排未启用；未向外部服务发送内容。");
        var apiKey = await _secrets.GetAsync<string>(ApiKeyKey, ct);
        if (string.IsNullOrWhiteSpace(apiKey)) throw new InvalidOperationException("尚未配置 Embeddings API 密钥。");
        // Candidates already expired are dropped, then at most the first 200 remaining are kept in
        // input order.
        var current = candidates.Where(x => x.ExpiresAt is null || x.ExpiresAt > DateTimeOffset.UtcNow).Take(200).ToArray();
        if (current.Length == 0) return Array.Empty<GlobalSearchItem>();
        // Every kept candidate is re-verified locally before any cache lookup or outbound request.
        await ValidateCurrentCandidatesAsync(current, validateCandidates, ct);
        EnsureEpoch(epoch);
        var now = DateTimeOffset.UtcNow;
        foreach (var key in _cache.Where(x => x.Value.ExpiresAt <= now).ToArray()) _cache.TryRemove(key.Key, out _);
        var provider = $"{settings.BaseUrl.TrimEnd('/')}|{settings.Model}|{settings.Dimensions?.ToString() ?? "auto"}";
        // Hashing the bounded text means an edited snippet misses the cache even when its identity
        // is unchanged.
        string KeyOf(EmbeddingInput item)
            => $"{provider}|{item.Identity}|{Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(item.Text)))}";
        var inputs = current
            .Select(x => new EmbeddingInput($"{x.AccountId}:{x.ChatId}:{x.MessageId}", BoundText(x.TextSnippet + "\n" + string.Join('\n', x.FileNames)), x.ExpiresAt))
            .ToArray();
        // Index 0 is the query, which never expires; candidate k sits at all[k + 1] and vectors[k
        // + 1].
        var all = new[] { new EmbeddingInput("query", BoundText(query), null) }.Concat(inputs).ToArray();
        var vectors = new float[all.Length][];
        var missing = new List<int>();
        for (var i = 0; i < all.Length; i++)
            if (_cache.TryGetValue(KeyOf(all[i]), out var cached))
                vectors[i] = cached.Vector;
            else
                missing.Add(i);
        // Uncached inputs go out in batches of up to 16; 40 missing indices become batches of 16,
        // 16 and 8.
        foreach (var chunk in missing.Chunk(16))
        {
            ct.ThrowIfCancellationRequested();
            EnsureEpoch(epoch);
            // Candidate expiry can elapse while earlier chunks/revalidation run; check
            // immediately before each external POST so no outbound chunk is expired.
            if (current.All(x => x.ExpiresAt is not null && x.ExpiresAt <= DateTimeOffset.UtcNow))
                return Array.Empty<GlobalSearchItem>();
            var batch = chunk.Where(i => all[i].ExpiresAt is null || all[i].ExpiresAt > DateTimeOffset.UtcNow).ToArray();
            if (batch.Length == 0) continue;
            // Only candidate indices are revalidated; i > 0 excludes the query and i - 1 maps back
            // into current.
            await ValidateCurrentCandidatesAsync(batch.Where(i => i > 0).Select(i => current[i - 1]).ToArray(), validateCandidates, ct);
            EnsureEpoch(epoch);
            // Expiry is checked again because the validation await may have let time pass.
            batch = batch.Where(i => all[i].ExpiresAt is null || all[i].ExpiresAt > DateTimeOffset.UtcNow).ToArray();
            if (batch.Length == 0) continue;
            if (current.All(x => x.ExpiresAt is not null && x.ExpiresAt <= DateTimeOffset.UtcNow))
                return Array.Empty<GlobalSearchItem>();
            var results = await CreateEmbeddingsAsync(settings, apiKey, batch.Select(i => all[i].Text).ToArray(), ct);
            // Results are matched to inputs by position, so a count mismatch would misassign
            // vectors.
            if (results.Count != batch.Length) throw new InvalidDataException("Embeddings 返回数量不匹配。");
            for (var j = 0; j < batch.Length; j++)
            {
                var i = batch[j];
                var vector = results[j];
                // A vector must have 1 to 65,536 finite components and, when dimensions are
                // configured, exactly that length.
                if (vector.Length is < 1 or > 65536 || vector.Any(x => !float.IsFinite(x)) || (settings.Dimensions is { } configured && vector.Length != configured))
                    throw new InvalidDataException("Embeddings 返回向量无效。");
                vectors[i] = vector;
                // Skipped entries are still used for scoring in this call; they just are not
                // cached.
                if (all[i].ExpiresAt is { } expiry && expiry <= DateTimeOffset.UtcNow) continue;
                if (epoch != Volatile.Read(ref _cacheEpoch)) continue;
                // At 1,024 entries, the 128 soonest-expiring are evicted before inserting.
                if (_cache.Count >= 1024)
                    foreach (var evicted in _cache.OrderBy(x => x.Value.ExpiresAt).Take(128))
                        _cache.TryRemove(evicted.Key, out _);
                // Do not retain plaintext-derived vectors beyond the ten-minute processing window.
                var cacheUntil = all[i].ExpiresAt is { } actualExpiry && actualExpiry < now.AddMinutes(10) ? actualExpiry : now.AddMinutes(10);
                _cache[KeyOf(all[i])] = new CachedVector(all[i].Identity, vector, cacheUntil);
            }
        }
        foreach (var expired in _cache.Where(x => x.Value.ExpiresAt <= DateTimeOffset.UtcNow).ToArray()) _cache.TryRemove(expired.Key, out _);
        // The query vector must exist and every filled vector must share its length; null slots
        // from skipped expired candidates are tolerated.
        if (vectors[0] is null || vectors.Any(x => x is not null && x.Length != vectors[0]!.Length)) throw new InvalidDataException("Embeddings 返回维度不一致。");
        // Each surviving candidate is copied with its cosine score and sorted best first;
        // candidates without a vector or expired by now are dropped.
        return current
            .Select((item, i) => (item, v: vectors[i + 1]))
            .Where(x => vectors[0] is not null && x.v is not null && (x.item.ExpiresAt is null || x.item.ExpiresAt > DateTimeOffset.UtcNow))
            .Select(x => x.item with { Score = Cosine(vectors[0]!, x.v!) })
            .OrderByDescending(x => x.Score)
            .ToArray();
    }

    private void EnsureEpoch(long epoch)
    {
        // Fail the semantic stage closed instead of allowing a late, unverifiable result.
        if (epoch != Volatile.Read(ref _cacheEpoch)) throw new InvalidOperationException("候选内容已改变，停止后续外发并重新核验本地结果。");
    }

    private static async Task ValidateCurrentCandidatesAsync(IReadOnlyList<GlobalSearchItem> candidates, Func<IReadOnlyList<GlobalSearchItem>, CancellationToken, Task<IReadOnlyList<GlobalSearchItem>>>? validateCandidates, CancellationToken ct)
    {
        // With no callback, or nothing to check, candidates pass unverified.
        if (validateCandidates is null || candidates.Count == 0) return;
        var verified = await validateCandidates(candidates, ct);
        ct.ThrowIfCancellationRequested();
        // Never submit a candidate whose exact text snippet was not just refreshed locally.
        var verifiedByMessage = verified.ToLookup(x => (x.AccountId, x.ChatId, x.MessageId));
        // The callback must return exactly one item per candidate with identical snippet, file
        // names in the same order, expiry and deleted flag; anything dropped, duplicated or
        // changed throws.
        if (verified.Count != candidates.Count
            || candidates.Any(previous =>
            {
                var current = verifiedByMessage[(previous.AccountId, previous.ChatId, previous.MessageId)].ToArray();
                return current.Length != 1
                    || current[0].TextSnippet != previous.TextSnippet
                    || !current[0].FileNames.SequenceEqual(previous.FileNames, StringComparer.Ordinal)
                    || current[0].ExpiresAt != previous.ExpiresAt
                    || current[0].IsDeleted != previous.IsDeleted;
            }))
            throw new InvalidOperationException("候选内容已改变，停止后续外发并重新核验本地结果。");
    }

    /// <summary>
    /// A 1,500-unit text keeps 1,000 units, or 999 when index 999 is a high surrogate.
    /// </summary>
    private static string BoundText(string text)
        // Never split a surrogate pair across the hard 1,000-unit boundary:
        // a trailing high surrogate is omitted.
        => text.Length > 1000
            ? text[..(char.IsHighSurrogate(text[999]) ? 999 : 1000)]
            : text;

    /// <summary>
    /// The caller guarantees equal lengths; a zero-norm vector scores 0 instead of NaN. For a = [1,
    /// 0], b = [1, 1]: dot 1, na 1, nb 2, score 1/√2 ≈ 0.707.
    /// </summary>
    private static double Cosine(float[] a, float[] b)
    {
        double dot = 0, na = 0, nb = 0;
        for (var i = 0; i < a.Length; i++) { dot += (double)a[i] * b[i]; na += (double)a[i] * a[i]; nb += (double)b[i] * b[i]; }
        return na == 0 || nb == 0 ? 0 : dot / Math.Sqrt(na * nb);
    }

    public async Task<SemanticSettings> GetSettingsAsync(CancellationToken cancellationToken = default)
    {
        var saved = await _secrets.GetAsync<SemanticSettings>(SettingsKey, cancellationToken);
        var hasKey = !string.IsNullOrWhiteSpace(await _secrets.GetAsync<string>(ApiKeyKey, cancellationToken));
        // Without saved settings a disabled default is returned; HasApiKey always reflects whether
        // a non-blank key is stored, never a saved flag.
        return (saved ?? new SemanticSettings(false, "https://api.openai.com/v1", "text-embedding-3-small", false, null)) with { HasApiKey = hasKey };
    }

    public async Task SaveSettingsAsync(SemanticSettings settings, string? apiKey, CancellationToken cancellationToken = default)
    {
        // The base URL is validated only when enabling, so disabled settings may hold any text.
        if (settings.Enabled && !Uri.TryCreate(settings.BaseUrl, UriKind.Absolute, out _))
            throw new ArgumentException("Embeddings 服务地址无效。", nameof(settings));
        // HasApiKey is stored as false because it is recomputed on every read.
        await _secrets.SetAsync(SettingsKey, settings with { HasApiKey = false }, cancellationToken);
        // A null key leaves the stored key untouched; a blank one deletes it; anything else is
        // stored trimmed.
        if (apiKey is not null)
        {
            if (string.IsNullOrWhiteSpace(apiKey)) await _secrets.DeleteAsync(ApiKeyKey, cancellationToken);
            else await _secrets.SetAsync(ApiKeyKey, apiKey.Trim(), cancellationToken);
        }
    }

    public async Task<IReadOnlyList<SearchHit>> SearchAsync(SearchRequest request, CancellationToken cancellationToken = default)
    {
        if (LocalSearch is null) throw new InvalidOperationException("本地搜索服务尚未就绪。");
        // A null or empty account list means every account known to the host store.
        var selectedAccounts = request.AccountIds is { Count: > 0 }
            ? request.AccountIds
            : (await _store.GetAccountsAsync(cancellationToken)).Select(x => x.Id).ToArray();
        var accountIds = selectedAccounts;
        var query = new GlobalSearchRequest
        {
            Query = request.Query,
            AccountScope = "selected",
            AccountIds = accountIds.Select(x => x.ToString()).ToArray(),
            ChatScope = request.ChatIds is { Count: > 0 } ? "selected" : "all",
            Chats = accountIds.SelectMany(a => (request.ChatIds ?? Array.Empty<long>()).Select(c => new SearchChatScope(a.ToString(), c.ToString()))).ToArray(),
            SenderName = request.Sender,
            From = request.From,
            // SearchRange is a half-open [From, To) database-ticks predicate.
            To = request.To?.AddTicks(1),
            IncludeDeleted = request.IncludeDeleted,
            Rerank = true
        };
        var accumulated = new List<SearchHit>();
        // Paging stops on an incomplete page, on no further pages, or once the clamped limit is
        // reached; Limit 0 becomes 1 and 500 becomes 200.
        do
        {
            var response = await LocalSearch!.QueryAsync(query, cancellationToken);
            // Ids arrive as strings and are parsed here; a malformed id throws.
            accumulated.AddRange(response.Items.Select(x => new SearchHit(Guid.Parse(x.AccountId), long.Parse(x.ChatId), x.ChatTitle, long.Parse(x.MessageId), x.SenderName, x.TextSnippet, x.SentAt, x.IsDeleted, x.Score)));
            if (!response.IsComplete || !response.HasMore) break;
            query = query with { Cursor = response.NextCursor };
        } while (accumulated.Count < Math.Clamp(request.Limit, 1, 200));
        // The last page can overshoot the limit, hence the final Take.
        return accumulated.Take(Math.Clamp(request.Limit, 1, 200)).ToArray();
    }

    private async Task<IReadOnlyList<float[]>> CreateEmbeddingsAsync(SemanticSettings settings, string apiKey, IReadOnlyList<string> inputs, CancellationToken cancellationToken)
    {
        var endpoint = settings.BaseUrl.TrimEnd('/') + "/embeddings";
        using var request = new HttpRequestMessage(HttpMethod.Post, endpoint);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);
        // Null dimensions are omitted from the JSON body rather than sent as null.
        request.Content = JsonContent.Create(new { model = settings.Model, input = inputs, dimensions = settings.Dimensions },
            options: new System.Text.Json.JsonSerializerOptions { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull });
        // Reading only headers first lets the size checks run before the body is downloaded.
        using var response = await _http.CreateClient(nameof(SemanticSearchService)).SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        response.EnsureSuccessStatusCode();
        if (response.Content.Headers.ContentLength is > MaximumResponseBytes)
            throw new InvalidDataException("Embeddings 响应超过 32 MiB 大小上限。");
        try
        {
            // The declared length can be absent or wrong, so buffering is capped separately at the
            // same 32 MiB.
            await response.Content.LoadIntoBufferAsync(MaximumResponseBytes, cancellationToken);
        }
        catch (HttpRequestException ex)
        {
            throw new InvalidDataException("Embeddings 响应超过 32 MiB 大小上限或无法完整读取。", ex);
        }
        var body = await response.Content.ReadFromJsonAsync<EmbeddingResponse>(cancellationToken)
            ?? throw new InvalidDataException("Embeddings 服务返回空响应。");
        // Indices must form exactly 0 to n-1 with no gaps or duplicates, and every embedding must
        // be present.
        if (body.Data is null || body.Data.Count != inputs.Count
            || !body.Data.Select(x => x.Index).Order().SequenceEqual(Enumerable.Range(0, inputs.Count))
            || body.Data.Any(x => x.Embedding is null))
            throw new InvalidDataException("Embeddings 服务返回无效或重复的输入编号。");
        // Reordering by index aligns each vector with the input at the same position.
        return body.Data.OrderBy(x => x.Index).Select(x => x.Embedding!).ToArray();
    }

    /// <summary>
    /// Identity is kept alongside the vector so invalidation can find entries without parsing the
    /// cache key.
    /// </summary>
    private sealed record CachedVector(string Identity, float[] Vector, DateTimeOffset ExpiresAt);

    private sealed record EmbeddingInput(string Identity, string Text, DateTimeOffset? ExpiresAt);

    /// <summary>
    /// Only the data array of the JSON response is read; other fields are ignored.
    /// </summary>
    private sealed record EmbeddingResponse([property: JsonPropertyName("data")] IReadOnlyList<EmbeddingItem> Data);

    private sealed record EmbeddingItem(
        [property: JsonPropertyName("index")] int Index,
        [property: JsonPropertyName("embedding")] float[] Embedding);
}
