/*
 * Runs paged searches across accounts over each account's search index segments, and turns
 * matching index entries into display items read from that account's message database. QueryAsync
 * opens a session, which holds one stream per index segment, or resumes a session from a cursor.
 * Execute then merges the streams' ordered batches into fixed 50-key pages that the session
 * caches. Fill pulls 64-row candidate batches through ReadCandidates and keeps only the keys that
 * ReadItems can load and Matches accepts. The worker semaphore and counters are static, so they
 * cap the whole process at two running queries and ten waiting ones. Sessions and the
 * paused-account set belong to each instance.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.Sqlite;
using TgArchive.Core;

namespace TgArchive.Infrastructure;

public sealed partial class GlobalSearchService
{
    /// <summary>
    /// Number of result keys in one cached page. Execute keeps adding keys to Session.Pending until
    /// it holds this many.
    /// </summary>
    public const int PageSize = 50;
    /// <summary>
    /// Every candidate query ends with LIMIT of this value, so one Fill iteration moves a stream
    /// forward by at most 64 index rows.
    /// </summary>
    private const int BatchSize = 64;
    /// <summary>
    /// Shared by every instance, including the temporary one SearchLegacyAccountAsync builds.
    /// QueryAsync holds one slot for the whole request, and PauseAccountAsync takes both slots to
    /// wait out running queries.
    /// </summary>
    private static readonly SemaphoreSlim _workers = new(2, 2);
    /// <summary>
    /// Lets only one PauseAccountAsync drain at a time. Otherwise two pausing callers could each
    /// hold one worker slot and wait forever for the second.
    /// </summary>
    private static readonly SemaphoreSlim _drainGate = new(1, 1);
    /// <summary>
    /// Keyed by the 32-digit hex id that forms the part of a cursor before the dot.
    /// </summary>
    private readonly ConcurrentDictionary<string, Session> _sessions = new();
    /// <summary>
    /// Used as a set; the byte value is ignored. It is checked when a session is created, before
    /// each query runs, and again in ReadItems.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, byte> _paused = new();
    /// <summary>
    /// Counts only callers still waiting for a worker slot, because QueryAsync lowers it again once
    /// a slot is acquired.
    /// </summary>
    private static int _queued;
    private static int _active;
    private readonly IAppPaths _paths;
    private readonly IHostStore _host;
    private readonly SearchIndexStore _indexes;
    private readonly SemanticSearchService? _semantic;
    /// <summary>
    /// When set, this list replaces the host's account list in both GetStatusAsync and
    /// CreateSessionAsync.
    /// </summary>
    private readonly IReadOnlyList<AccountSummary>? _accountOverride;

    public GlobalSearchService(IAppPaths paths, IHostStore host, SearchIndexStore indexes,
        SemanticSearchService? semantic = null, IReadOnlyList<AccountSummary>? accountOverride = null)
    {
        _paths = paths; _host = host; _indexes = indexes; _semantic = semantic; _accountOverride = accountOverride;
    }

    /// <summary>
    /// Maps the single-account search onto QueryAsync and pages until the limit is collected. A
    /// blank query returns an empty result without touching any store.
    /// </summary>
    public static async Task<IReadOnlyList<SearchHit>> SearchLegacyAccountAsync(
        IAppPaths paths, Guid account, SearchRequest request, bool fullText, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(request.Query)) return [];
        var stores = new ArchiveStoreFactory(paths);
        // The override gives CreateSessionAsync exactly this one account, with the id string as
        // its display name.
        var service = new GlobalSearchService(paths, new HostStore(paths), new SearchIndexStore(paths, stores, null, null, null),
            accountOverride: [new AccountSummary(account, account.ToString(), null, null, default, false, DateTimeOffset.MinValue, null, null)]);
        var modern = new GlobalSearchRequest
        {
            Query = request.Query,
            Mode = fullText ? "phrase" : "exact",
            AccountScope = "selected",
            AccountIds = [account.ToString()],
            ChatScope = request.ChatIds is { Count: > 0 } ? "selected" : "all",
            Chats = (request.ChatIds ?? []).Select(x => new SearchChatScope(account.ToString(), x.ToString(CultureInfo.InvariantCulture))).ToArray(),
            SenderName = request.Sender,
            From = request.From,
            To = request.To is null ? null : request.To.Value.AddTicks(1),
            IncludeDeleted = request.IncludeDeleted
        };
        var items = new List<SearchHit>();
        // Limit is clamped to 1..500. With Limit 120 the loop gathers 50, 100 and then 150 items,
        // stops because 150 reaches the limit, and Take trims the result to 120. An incomplete
        // page carries no items and also ends the loop.
        while (true)
        {
            var page = await service.QueryAsync(modern, ct);
            items.AddRange(page.Items.Select(x => new SearchHit(account, long.Parse(x.ChatId, CultureInfo.InvariantCulture), x.ChatTitle,
                long.Parse(x.MessageId, CultureInfo.InvariantCulture), x.SenderName, x.TextSnippet, x.SentAt, x.IsDeleted, x.Score)));
            if (!page.IsComplete || !page.HasMore || items.Count >= Math.Clamp(request.Limit, 1, 500)) break;
            modern = modern with { Cursor = page.NextCursor };
        }
        return items.Take(Math.Clamp(request.Limit, 1, 500)).ToArray();
    }

    /// <summary>
    /// An account whose index status cannot be read is listed as unavailable with zero counts, so
    /// one bad index does not fail the whole status call.
    /// </summary>
    public async Task<GlobalSearchStatus> GetStatusAsync(CancellationToken ct = default)
    {
        var covers = new List<SearchCoverage>();
        foreach (var account in _accountOverride ?? await _host.GetAccountsAsync(ct))
            try
            {
                var state = await _indexes.GetAccountStatusAsync(account.Id, ct);
                covers.Add(Coverage(account, state));
            }
            catch (Exception ex) when (ex is IOException or SqliteException or UnauthorizedAccessException)
            {
                covers.Add(new SearchCoverage(account.Id.ToString(), account.DisplayName, "unavailable", 0, 0, "索引暂不可用，可继续浏览档案。"));
            }
        return new GlobalSearchStatus(covers, Volatile.Read(ref _active), Volatile.Read(ref _queued));
    }

    /// <summary>
    /// Marks the account paused, then cancels and forgets every session that includes it, then
    /// waits until every query that started earlier has released its worker slot. ResumeAccount
    /// only clears the flag, so cursors into the removed sessions later fail in ResolveCursor.
    /// </summary>
    public async Task PauseAccountAsync(Guid account, CancellationToken ct = default)
    {
        // The flag is set before the sessions are scanned. A session created at the same time is
        // either found by the loop or rejected by the paused check in QueryAsync.
        _paused[account] = 0;
        foreach (var pair in _sessions.Where(x => x.Value.Accounts.ContainsKey(account)))
        {
            // Cancelling Stop ends a running Execute through its linked budget token. Execute then
            // rethrows it as an OperationCanceledException, not as a partial page.
            pair.Value.Stop.Cancel();
            _sessions.TryRemove(pair.Key, out _);
        }
        await _drainGate.WaitAsync(ct);
        try
        {
            // A one-slot gate drains every older short query before the caller
            // disposes per-account resources. Later requests are observed via
            // the paused set above and cannot reintroduce the account.
            await _workers.WaitAsync(ct);
            // The second wait succeeds only when both slots are free, which means the queries
            // running before the pause have finished. Both slots are then released at once.
            try { await _workers.WaitAsync(ct); _workers.Release(); }
            finally { _workers.Release(); }
        }
        finally { _drainGate.Release(); }
    }

    public void ResumeAccount(Guid account) => _paused.TryRemove(account, out _);

    /// <summary>
    /// Validates the request, waits for a worker slot, opens or resumes a session, and builds the
    /// page on a pool thread under an 8-second budget. When the budget runs out, the caller gets an
    /// incomplete response with a cursor to retry the same page.
    /// </summary>
    public async Task<GlobalSearchResponse> QueryAsync(GlobalSearchRequest input, CancellationToken ct = default)
    {
        var request = Validate(input);
        // The counter is raised before the check. With ten callers already waiting, the eleventh
        // sees 11, undoes its own increment and is rejected.
        if (Interlocked.Increment(ref _queued) > 10) { Interlocked.Decrement(ref _queued); throw new InvalidOperationException("搜索队列已满，请稍后重试。"); }
        try { await _workers.WaitAsync(ct); }
        catch { Interlocked.Decrement(ref _queued); throw; }
        Interlocked.Decrement(ref _queued);
        Interlocked.Increment(ref _active);
        try
        {
            TrimSessions();
            Session session; int page;
            if (request.Cursor is null)
            {
                session = await CreateSessionAsync(request, ct);
                page = 0;
            }
            else (session, page) = ResolveCursor(request);
            // Execute changes the session's pages, pending keys and stream buffers with no other
            // lock. This gate therefore lets only one request work on a session at a time.
            await session.Gate.WaitAsync(ct);
            try
            {
                session.LastUsed = DateTimeOffset.UtcNow;
                // Checked again under the gate, because an account may have been paused after the
                // session was created or the cursor was resolved.
                if (session.Stop.IsCancellationRequested || session.Accounts.Keys.Any(_paused.ContainsKey))
                    throw new InvalidOperationException("该账号正在停止或删除，请刷新搜索。");
                // Throws if any segment was removed or replaced since the session opened, since
                // the saved stream positions and cached pages belong to the old segment.
                await CheckGenerationAsync(session, ct);
                using var budget = CancellationTokenSource.CreateLinkedTokenSource(ct, session.Stop.Token);
                // Linked so that the caller, a pause of the session's account, or eight seconds of
                // work each stop Execute. Execute tells these apart by checking which token fired.
                budget.CancelAfter(TimeSpan.FromSeconds(8));
                if (request.Rerank && !session.RerankPrepared)
                {
                    // Before the first reranked answer, up to four pages (200 keys) are built from
                    // page 0 upward. Execute can only build the page equal to NextPage, and it
                    // returns pages already cached without new work.
                    for (var candidatePage = 0; candidatePage < 4; candidatePage++)
                    {
                        // Task.Run gets no token, so Execute always starts. Cancellation is
                        // noticed inside Execute, which lets a budget timeout become a partial
                        // response instead of a cancelled task.
                        var candidatePageResult = await Task.Run(() => Execute(session, candidatePage, budget.Token, ct), CancellationToken.None);
                        if (!candidatePageResult.IsComplete)
                            return candidatePageResult with { NextCursor = Cursor(session, 0), CurrentCursor = Cursor(session, 0) };
                        if (!candidatePageResult.HasMore) break;
                    }
                    await PrepareRerankAsync(session, ct);
                    using var replayBudget = CancellationTokenSource.CreateLinkedTokenSource(ct, session.Stop.Token);
                    replayBudget.CancelAfter(TimeSpan.FromSeconds(8));
                    // Gets its own 8-second budget, because building the candidate pages may have
                    // used up the first one.
                    return await Task.Run(() => Execute(session, page, replayBudget.Token, ct), CancellationToken.None);
                }
                return await Task.Run(() => Execute(session, page, budget.Token, ct), CancellationToken.None);
            }
            finally { session.Gate.Release(); }
        }
        catch (SqliteException ex) when (ex.SqliteErrorCode == 9 && ct.IsCancellationRequested)
        {
            // An interrupted SQLite query surfaces caller cancellation as
            // SqliteException(9); report it as a normal cancellation.
            throw new OperationCanceledException("搜索请求已取消。", ex, ct);
        }
        finally
        {
            // Runs on every outcome after a slot was acquired, including expired cursors and
            // paused accounts, so the slot and the active count are always returned.
            Interlocked.Decrement(ref _active);
            _workers.Release();
        }
    }

    /// <summary>
    /// Picks the accounts in scope, records each one's coverage and opens one stream per index
    /// segment. An account whose index cannot be read stays in the session as unavailable with no
    /// streams, and the search covers the rest.
    /// </summary>
    private async Task<Session> CreateSessionAsync(GlobalSearchRequest request, CancellationToken ct)
    {
        var id = Guid.NewGuid();
        // The "N" format is 32 hex digits with no dots, so a cursor splits cleanly into id and
        // page on its single dot.
        var session = new Session(id.ToString("N"), request, Fingerprint(request));
        var accountIds = request.AccountIds.Select(Guid.Parse).ToHashSet();
        // An account is kept if account scope is "all" or lists it. Under a selected chat scope,
        // at least one selected chat must also belong to it.
        foreach (var account in _accountOverride ?? await _host.GetAccountsAsync(ct))
            if (request.AccountScope != "selected" || accountIds.Contains(account.Id))
                if (request.ChatScope != "selected" || request.Chats.Any(x => Guid.Parse(x.AccountId) == account.Id))
                {
                    // Recorded before the paused check, so ReadItems can look up the display name
                    // and the paused checks can find this session by account.
                    session.Accounts[account.Id] = account;
                    if (_paused.ContainsKey(account.Id))
                    {
                        session.Covers.Add(new SearchCoverage(account.Id.ToString(), account.DisplayName, "unavailable", 0, 0, "账号正在停止。"));
                        continue;
                    }
                    try
                    {
                        var segments = await _indexes.GetSegmentsAsync(account.Id, ct);
                        var status = await _indexes.GetAccountStatusAsync(account.Id, ct);
                        session.Covers.Add(Coverage(account, status));
                        foreach (var segment in segments)
                            session.Streams.Add(new SegmentStream(account.Id, segment));
                    }
                    catch (Exception ex) when (ex is IOException or SqliteException or UnauthorizedAccessException)
                    {
                        session.Covers.Add(new SearchCoverage(account.Id.ToString(), account.DisplayName, "unavailable", 0, 0, "索引暂不可用。"));
                    }
                }
        _sessions[session.Id] = session;
        return session;
    }

    /// <summary>
    /// Turns the states "failed" and "paused_error" into "unavailable" and passes every other state
    /// through unchanged.
    /// </summary>
    private static SearchCoverage Coverage(AccountSummary account, SearchIndexAccountStatus status) => new(
        account.Id.ToString(), account.DisplayName,
        status.State is "failed" or "paused_error" ? "unavailable" : status.State,
        status.DocumentCount, status.PublishedWatermark, status.Error);

    /// <summary>
    /// Re-reads each streamed account's segment list on every call. It fails if a stream's segment
    /// is gone or its Generation has changed. Accounts without streams are not checked.
    /// </summary>
    private async Task CheckGenerationAsync(Session session, CancellationToken ct)
    {
        foreach (var group in session.Streams.GroupBy(x => x.AccountId))
        {
            var current = (await _indexes.GetSegmentsAsync(group.Key, ct)).ToDictionary(x => x.SegmentId);
            if (group.Any(x => !current.TryGetValue(x.Segment.SegmentId, out var now) || now.Generation != x.Segment.Generation))
                throw new InvalidOperationException("搜索索引已切换，请刷新搜索；已有档案不受影响。");
        }
    }

    /// <summary>
    /// Returns the cached page, or builds the next page by merging streams. Each round refills
    /// every empty, unfinished stream, then moves the head key that sorts first under Compare into
    /// Pending. This repeats until Pending holds 50 keys or every stream is drained.
    /// </summary>
    private GlobalSearchResponse Execute(Session session, int page, CancellationToken budget, CancellationToken caller)
    {
        var sw = Stopwatch.StartNew();
        var exhausted = false;
        try
        {
            if (!session.Pages.ContainsKey(page))
            {
                // Only page NextPage can be built, because each page continues from where the
                // streams stopped. A cursor to a dropped page or a future page ends here.
                if (page != session.NextPage) throw new InvalidOperationException("搜索游标已过期，请重新搜索。");
                // Pending, stream buffers and stream positions all survive a budget timeout. A
                // retried page therefore continues the merge instead of repeating or skipping
                // keys.
                while (session.Pending.Count < PageSize)
                {
                    budget.ThrowIfCancellationRequested();
                    // Fill every incomplete stream before selecting so one
                    // temporarily ahead stream cannot hide another stream's
                    // older matching result.
                    foreach (var stream in session.Streams.Where(x => !x.Done && x.Buffer.Count == 0))
                        try { Fill(session, stream, budget); }
                        catch (Exception ex) when (!budget.IsCancellationRequested && ex is SqliteException or IOException or UnauthorizedAccessException)
                        {
                            // A failing segment is closed for this session and its account is
                            // marked unavailable, while the other streams keep feeding the page.
                            // Errors raised after the budget fired are left to the outer catch.
                            stream.Done = true;
                            var index = session.Covers.FindIndex(x => x.AccountId == stream.AccountId.ToString());
                            if (index >= 0) session.Covers[index] = session.Covers[index] with { State = "unavailable", Error = "部分分段不可用；其余结果仍可查看，不能视为完整覆盖。" };
                        }
                    var heads = session.Streams.Where(x => x.Buffer.Count > 0).ToArray();
                    // After refilling, no stream has a buffered key, so every stream is done. The
                    // page is frozen with however many keys it has, possibly none.
                    if (heads.Length == 0) { exhausted = true; break; }
                    // A tie goes to the earlier stream in the session's order. With sort "oldest",
                    // heads at seconds 100 and 105 yield the one at 100; with "newest" they yield
                    // 105.
                    var next = heads.Aggregate((a, b) => Compare(a.Buffer.Peek(), b.Buffer.Peek(), session.Request.Sort) <= 0 ? a : b);
                    var key = next.Buffer.Dequeue();
                    session.Pending.Add(key);
                }
                session.Pages[page] = [.. session.Pending];
                session.Pending.Clear();
                session.NextPage++;
                if (exhausted) session.FinalPage = page;
                // Keeps only the latest 128 pages. After page 200 is built, pages 0 to 72 are
                // removed, and a cursor to one of them fails the NextPage check.
                foreach (var obsolete in session.Pages.Keys.Where(x => x < page - 127).ToArray())
                    session.Pages.Remove(obsolete);
            }

            // Can return fewer items than keys: messages that expired, belong to a paused account
            // or have disappeared since the page was built are dropped. A key with no stored score
            // gets a null Score.
            var items = ReadItems(session, session.Pages[page], budget)
                .Select(x => x with { Score = session.Scores.GetValueOrDefault((x.AccountId, x.ChatId, x.MessageId)) }).ToArray();
            // If page 3 drained every stream, FinalPage is 3. Pages 0 to 2 then report more
            // results, and page 3 reports none with a null next cursor.
            var hasMore = session.FinalPage is null || page < session.FinalPage.Value;
            var state = State(session);
            return new GlobalSearchResponse(items, hasMore ? Cursor(session, page + 1) : null, hasMore, true, state, session.Covers,
                sw.ElapsedMilliseconds, session.RerankNotice ?? (state == "ready" ? "本次分页固定新增数据边界；刷新可纳入新消息。" : "索引仍在构建或部分账号不可用，结果仅覆盖已发布部分。"), Cursor(session, page));
        }
        catch (SqliteException ex) when (ex.SqliteErrorCode == 9 && session.Stop.IsCancellationRequested)
        { throw new OperationCanceledException("账号搜索已停止。", ex, session.Stop.Token); }
        catch (Exception ex) when (!caller.IsCancellationRequested && !session.Stop.IsCancellationRequested && budget.IsCancellationRequested && ex is OperationCanceledException or SqliteException)
        { return new GlobalSearchResponse([], Cursor(session, page), true, false, "partial", session.Covers, sw.ElapsedMilliseconds, "本轮执行预算已用完，点击继续搜索；尚不能据此判断没有匹配。", Cursor(session, page)); }
    }

    /// <summary>
    /// Repeats while a batch yields no accepted keys, so one call may scan many batches. The loop
    /// ends when the stream buffers at least one key or runs out of rows.
    /// </summary>
    private void Fill(Session session, SegmentStream stream, CancellationToken ct)
    {
        while (!stream.Done && stream.Buffer.Count == 0)
        {
            ct.ThrowIfCancellationRequested();
            var candidates = ReadCandidates(session.Request, stream, ct);
            if (candidates.Count == 0) { stream.Done = true; return; }
            // Only candidates at or below the segment's PublishedWatermark are sent to ReadItems,
            // so later documents can never enter the buffer.
            var identities = ReadItems(session, candidates.Where(x => x.FirstPublished <= stream.Segment.PublishedWatermark).ToArray(), ct)
                .Select(x => (x.AccountId, x.ChatId, x.MessageId)).ToHashSet();
            // Moves forward even when nothing in the batch matched, so the next read starts after
            // the rows that were filtered out.
            stream.AfterRowId = candidates[^1].RowId;
            // A document may be written into an already-published segment
            // after this stream was discovered. Its published body may match
            // an old query, so skip documents newer than this stream's fixed
            // watermark until a later refresh/open observes a higher one.
            // Resolve matches in original SQL order. Re-reading selected pages
            // lexicographically can expose a later match before the current
            // cursor position.
            foreach (var key in candidates)
                if (identities.Contains((key.AccountId.ToString(), key.ChatId.ToString(CultureInfo.InvariantCulture), key.MessageId.ToString(CultureInfo.InvariantCulture))))
                    stream.Buffer.Enqueue(key);
        }
    }

    /// <summary>
    /// Opens the segment file for one keyset-paged query and returns at most 64 keys after the
    /// stream's position, in sort order. Filtering beyond the FTS match, an exact hash, the date
    /// bounds and one chat or sender column is left to Matches.
    /// </summary>
    private static List<ResultKey> ReadCandidates(GlobalSearchRequest request, SegmentStream stream, CancellationToken ct)
    {
        using var reader = new SearchReadConnection(stream.Segment.Path, ct);
        using var command = reader.Connection.CreateCommand();
        var descending = request.Sort == "newest";
        var where = new List<string> { "1=1" };
        // Newest walks rowids downward and oldest walks them upward, always starting strictly
        // after the last rowid already read.
        if (stream.AfterRowId is not null) { where.Add("d.rowid " + (descending ? "<" : ">") + " $after"); command.Parameters.AddWithValue("$after", stream.AfterRowId.Value); }
        // Rowids are compared with Unix seconds multiplied by 1,048,576, so a From at second 100
        // becomes the lower bound 104,857,600. Matches applies the exact SentAt test later.
        if (request.From is not null) { where.Add("d.rowid >= $from"); command.Parameters.AddWithValue("$from", request.From.Value.ToUnixTimeSeconds() * 1_048_576); }
        if (request.To is not null)
        {
            // This exclusive date boundary rounds any positive fraction of a
            // second up to the next whole second.
            var seconds = request.To.Value.ToUnixTimeSeconds();
            // A To at 12:00:00.5 becomes the second 12:00:00 plus one, which keeps that whole
            // second in range; Matches then cuts at the exact instant. If the multiplication
            // overflows, checked makes it throw OverflowException.
            if (request.To.Value.UtcTicks % TimeSpan.TicksPerSecond != 0) seconds++;
            where.Add("d.rowid < $to"); command.Parameters.AddWithValue("$to", checked(seconds * 1_048_576));
        }
        if (request.Mode == "exact")
        {
            where.Add("d.body_hash=$hash"); command.Parameters.AddWithValue("$hash", SearchTextCodec.ComputeHash(request.Query.Trim()));
        }
        var chats = request.Chats.Where(x => Guid.Parse(x.AccountId) == stream.AccountId).ToArray();
        var senders = request.Senders.Where(x => Guid.Parse(x.AccountId) == stream.AccountId).ToArray();
        // No match expression is built for a blank query or for exact mode. If
        // BuildMatchExpression returns an empty string, the plain documents query below is used as
        // well.
        var match = string.IsNullOrWhiteSpace(request.Query) || request.Mode == "exact" ? null : SearchTextCodec.BuildMatchExpression(request.Query);
        // Without a text match, one narrowing filter is pushed into SQL: a single selected chat of
        // this account, or else a single sender of this account. Longer chat or sender lists are
        // filtered only by Matches.
        if (match is null && request.Mode != "exact")
        {
            if (request.ChatScope == "selected" && chats.Length == 1) AddValues("d.chat_id", [long.Parse(chats[0].ChatId, CultureInfo.InvariantCulture)], command, where);
            else if (request.Senders.Count > 0 && senders.Length == 1) AddValues("d.sender_id", [senders[0].SenderId], command, where);
        }
        if (!string.IsNullOrEmpty(match))
        {
            var ftsWhere = new List<string> { "fts MATCH $match" };
            command.Parameters.AddWithValue("$match", match);
            // Reuses the $after, $from and $to parameters already added for d.rowid, which the
            // join makes equal to fts.rowid.
            if (stream.AfterRowId is not null) ftsWhere.Add("fts.rowid " + (descending ? "<" : ">") + " $after");
            if (request.From is not null) ftsWhere.Add("fts.rowid >= $from");
            if (request.To is not null) ftsWhere.Add("fts.rowid < $to");
            // The CROSS JOIN form is deliberate: it lets the FTS virtual table
            // drive the join order. Preserve this exact shape.
            command.CommandText = $"SELECT d.rowid,d.chat_id,d.message_id,d.source_row_id,d.first_published FROM fts CROSS JOIN documents d ON d.rowid=fts.rowid WHERE {string.Join(" AND ", ftsWhere)} AND {string.Join(" AND ", where)} ORDER BY fts.rowid {(descending ? "DESC" : "ASC")} LIMIT {BatchSize}";
        }
        else command.CommandText = $"SELECT d.rowid,d.chat_id,d.message_id,d.source_row_id,d.first_published FROM documents d WHERE {string.Join(" AND ", where)} ORDER BY d.rowid {(descending ? "DESC" : "ASC")} LIMIT {BatchSize}";
        var result = new List<ResultKey>();
        using var rows = command.ExecuteReader();
        while (rows.Read())
        {
            ct.ThrowIfCancellationRequested();
            result.Add(new ResultKey(stream.AccountId, stream.Segment.SegmentId, rows.GetInt64(0), rows.GetInt64(1), rows.GetInt64(2), rows.GetInt64(3), rows.GetInt64(4)));
        }
        return result;
    }

    /// <summary>
    /// Parameter names come from the command's current parameter count, so they never clash with
    /// earlier ones. An empty value list adds "0=1", which matches no rows.
    /// </summary>
    private static void AddValues(string column, IEnumerable<object> values, SqliteCommand command, List<string> @where)
    {
        var names = new List<string>();
        foreach (var value in values)
        {
            var name = "$p" + command.Parameters.Count;
            command.Parameters.AddWithValue(name, value);
            names.Add(name);
        }
        where.Add(names.Count == 0 ? "0=1" : column + " IN (" + string.Join(',', names) + ")");
    }

    /// <summary>
    /// Loads display items from each account's message database, applies Matches, and checks that
    /// each key still describes its message. Items come back in key order. A key whose message is
    /// skipped for any reason yields no item, and Fill relies on that to decide which keys enter a
    /// buffer.
    /// </summary>
    private List<GlobalSearchItem> ReadItems(Session session, IReadOnlyCollection<ResultKey> keys, CancellationToken ct)
    {
        var mapped = new Dictionary<(Guid Account, long Chat, long Message), GlobalSearchItem>();
        foreach (var account in keys.GroupBy(x => x.AccountId))
        {
            ct.ThrowIfCancellationRequested();
            // Keys of a paused account, or of an account with no database file, yield no items
            // instead of failing the page.
            if (_paused.ContainsKey(account.Key)) continue;
            var database = _paths.AccountDatabasePath(account.Key);
            if (!File.Exists(database)) continue;
            using var reader = new SearchReadConnection(database, ct);
            // The message and media queries share one transaction, so both read the same database
            // state.
            using var transaction = reader.Connection.BeginTransaction(true);
            using var command = reader.Connection.CreateCommand(); command.Transaction = transaction;
            var predicates = new List<string>();
            // One $cN/$mN parameter pair per distinct message. The media query below reuses the
            // same pairs.
            foreach (var key in account.DistinctBy(x => (x.ChatId, x.MessageId)))
            {
                var chatName = "$c" + predicates.Count;
                var messageName = "$m" + predicates.Count;
                predicates.Add($"(m.chat_id={chatName} AND m.id={messageName})");
                command.Parameters.AddWithValue(chatName, key.ChatId);
                command.Parameters.AddWithValue(messageName, key.MessageId);
            }
            command.CommandText = "SELECT m.chat_id,m.id,m.sender_id,m.sender_name,m.text,m.sent_at,m.expires_at,m.is_deleted,m.content_type,c.title,EXISTS(SELECT 1 FROM focused_senders f WHERE f.sender_id=m.sender_id),m.row_id FROM messages m JOIN chats c ON c.id=m.chat_id WHERE (" + string.Join(" OR ", predicates) + ") AND m.is_expired=0 AND (m.expires_at IS NULL OR julianday(m.expires_at)>julianday('now'))";
            var messages = new List<SourceMessage>();
            using (var rows = command.ExecuteReader())
                while (rows.Read())
                {
                    ct.ThrowIfCancellationRequested();
                    messages.Add(new SourceMessage(rows.GetInt64(0), rows.GetInt64(1), rows.GetString(2), rows.GetString(3), rows.IsDBNull(4) ? "" : rows.GetString(4),
                        DateTimeOffset.Parse(rows.GetString(5), CultureInfo.InvariantCulture), rows.IsDBNull(6) ? null : DateTimeOffset.Parse(rows.GetString(6), CultureInfo.InvariantCulture), rows.GetBoolean(7), rows.GetString(8), rows.GetString(9), rows.GetBoolean(10), rows.GetInt64(11)));
                }
            // The message predicates are reused with m.id rewritten to m.message_id, because media
            // rows refer to their message through message_id.
            command.CommandText = "SELECT m.chat_id,m.message_id,m.id,m.file_name,m.mime_type,m.media_type,m.render_kind,m.local_state,m.local_relative_path,m.is_ephemeral,m.is_auxiliary FROM media m WHERE m.is_current=1 AND (" + string.Join(" OR ", predicates).Replace("m.id=", "m.message_id=", StringComparison.Ordinal) + ")";
            var media = new Dictionary<(long Chat, long Message), List<SourceMedia>>();
            using (var rows = command.ExecuteReader())
                while (rows.Read())
                {
                    ct.ThrowIfCancellationRequested();
                    var key = (rows.GetInt64(0), rows.GetInt64(1));
                    if (!media.TryGetValue(key, out var list)) media[key] = list = [];
                    // A media row counts as present only if it has a local path and the resolved
                    // file exists right now.
                    var full = rows.IsDBNull(8) ? null : StoragePaths.ResolveMedia(_paths, account.Key, rows.GetString(8), rows.GetBoolean(9));
                    var present = full is not null && File.Exists(full);
                    list.Add(new SourceMedia(rows.GetString(2), rows.GetString(3), rows.GetString(4), rows.GetString(5), rows.GetString(6), ((LocalMediaState)rows.GetInt32(7)).ToString(), present, rows.GetBoolean(10)));
                }
            transaction.Commit();
            foreach (var message in messages)
            {
                // A second expiry check, against the process clock, catches deadlines that passed
                // after the SQL query ran.
                if (message.ExpiresAt is { } cleanupDeadline && cleanupDeadline <= DateTimeOffset.UtcNow) continue;
                // The message must agree with one of its keys on chat, message and source row, and
                // on the rowid and segment recomputed from its SentAt and source row. An index
                // entry that no longer fits the stored message is dropped.
                if (!account.Any(key => key.ChatId == message.ChatId && key.MessageId == message.MessageId && key.SourceRowId == message.SourceRowId && key.RowId == SearchTextCodec.EncodeRowId(message.SentAt, message.SourceRowId) && key.SegmentId == SearchTextCodec.SegmentId(message.SentAt, message.SourceRowId))) continue;
                var items = media.GetValueOrDefault((message.ChatId, message.MessageId)) ?? [];
                if (!Matches(session.Request, account.Key, message, items)) continue;
                // The preview is the first present image that is auxiliary or a thumbnail. It
                // stands in for primary media that has not been downloaded.
                var preview = items.FirstOrDefault(x => x.Present && (x.Auxiliary || x.Type.Contains("thumbnail", StringComparison.OrdinalIgnoreCase)) && x.Mime.StartsWith("image/", StringComparison.OrdinalIgnoreCase));
                // At most 12 primary media become links. Each is marked "downloaded" if its file
                // exists, "preview" if any preview image exists, and "missing" otherwise.
                var media_links = items.Where(x => !x.Auxiliary && !x.Type.Contains("thumbnail", StringComparison.OrdinalIgnoreCase)).Take(12).Select(x => new SearchMediaItem(x.Id, x.Name, x.Mime, x.Render,
                    x.Present ? "downloaded" : preview is not null ? "preview" : "missing", preview is null ? null : $"/api/media/{Uri.EscapeDataString(preview.Id)}", x.Present ? $"/api/media/{Uri.EscapeDataString(x.Id)}" : null)).ToArray();
                mapped[(account.Key, message.ChatId, message.MessageId)] = new GlobalSearchItem(account.Key.ToString(), session.Accounts[account.Key].DisplayName,
                    message.ChatId.ToString(CultureInfo.InvariantCulture), message.ChatTitle, message.MessageId.ToString(CultureInfo.InvariantCulture),
                    message.SenderId, message.SenderName, message.SentAt, message.ExpiresAt, message.Deleted, Snippet(message.Text, session.Request.Query),
                    items.Where(x => !x.Auxiliary).Select(x => x.Name).Distinct().Take(12).ToArray(), media_links, null);
            }
        }
        // Two keys that point at the same message both map to the same item.
        return keys.Select(x => mapped.GetValueOrDefault((x.AccountId, x.ChatId, x.MessageId))).OfType<GlobalSearchItem>().ToList();
    }

    /// <summary>
    /// Applies the filters in this order: deleted and focused flags, sender-name substring, the
    /// [From, To) range, chat and sender scope, media kind, local availability, then the text test
    /// for the chosen mode.
    /// </summary>
    private static bool Matches(GlobalSearchRequest request, Guid account, SourceMessage message, List<SourceMedia> media)
    {
        if (!request.IncludeDeleted && message.Deleted || request.FocusedOnly && !message.Focused) return false;
        if (!string.IsNullOrWhiteSpace(request.SenderName) && !message.SenderName.Contains(request.SenderName, StringComparison.OrdinalIgnoreCase)) return false;
        if (request.From is not null && message.SentAt < request.From || request.To is not null && message.SentAt >= request.To) return false;
        if (request.ChatScope == "selected" && !request.Chats.Any(x => Guid.Parse(x.AccountId) == account && x.ChatId == message.ChatId.ToString(CultureInfo.InvariantCulture))) return false;
        if (request.Senders.Count > 0 && !request.Senders.Any(x => Guid.Parse(x.AccountId) == account && x.SenderId == message.SenderId)) return false;
        // "text" accepts a message only if it has no primary media, so auxiliary files alone still
        // count as text. Every other kind needs at least one primary item that Kind puts in that
        // kind.
        if (request.Kind != "all" && (request.Kind == "text"
            ? !media.All(x => x.Auxiliary)
            : !media.Any(x => !x.Auxiliary && Kind(x) == request.Kind))) return false;
        var downloaded = media.Any(x => !x.Auxiliary && x.Present);
        var preview = media.Any(x => x.Present && (x.Auxiliary || x.Type.Contains("thumbnail", StringComparison.OrdinalIgnoreCase)));
        // "downloaded" needs a present primary file. "preview" needs a present preview and no
        // downloaded file. "missing" needs media with neither.
        if (request.Availability == "downloaded" && !downloaded || request.Availability == "preview" && (downloaded || !preview) || request.Availability == "missing" && (downloaded || preview || media.Count == 0)) return false;
        // Exact mode compares the raw text ordinally, without normalization, and ignores media
        // names.
        if (request.Mode == "exact") return message.Text == request.Query.Trim();
        var fields = media.Where(x => !x.Auxiliary).Select(x => x.Name).Concat([message.Text]).Select(SearchTextCodec.Normalize).ToArray();
        var query = SearchTextCodec.Normalize(request.Query.Trim());
        // Phrase mode needs the whole normalized query inside one field, either the text or a
        // primary file name. Keywords mode needs each whitespace-separated term in some field, and
        // different terms may match different fields.
        return request.Mode == "phrase"
            ? fields.Any(x => x.Contains(query, StringComparison.Ordinal))
            : query.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).All(term => fields.Any(x => x.Contains(term, StringComparison.Ordinal)));
    }

    /// <summary>
    /// Classes come from the MIME prefix. Anything that is not video, image or audio, including an
    /// empty MIME, counts as a document.
    /// </summary>
    private static string Kind(SourceMedia media) => media.Mime.StartsWith("video/", StringComparison.OrdinalIgnoreCase) ? "video"
        : media.Mime.StartsWith("image/", StringComparison.OrdinalIgnoreCase) ? "image"
        : media.Mime.StartsWith("audio/", StringComparison.OrdinalIgnoreCase) ? "audio" : "document";

    /// <summary>
    /// Texts of up to 1000 characters come back whole and unnormalized. Longer texts are cut to a
    /// 1000-character window that starts 160 characters before the first query term, with ellipses
    /// where text was trimmed.
    /// </summary>
    public static string Snippet(string text, string query)
    {
        if (text.Length <= 1000) return text;
        text = text.Normalize(NormalizationForm.FormC);
        var term = query.Normalize(NormalizationForm.FormC).Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "";
        var index = text.IndexOf(term, StringComparison.OrdinalIgnoreCase);
        // An empty term gives index 0, and a term that is not found gives -1, so both start at 0.
        // In a 3000-character text with the term at 2000, the window runs from 1840 to 2840, with
        // ellipses on both ends.
        var start = Math.Max(0, index - 160);
        // Moving the start back by one, and shortening the length below, keeps surrogate pairs
        // whole.
        if (start > 0 && char.IsLowSurrogate(text[start])) start--;
        var length = Math.Min(1000, text.Length - start);
        if (start + length < text.Length && char.IsHighSurrogate(text[start + length - 1])) length--;
        return (start > 0 ? "…" : "") + text.Substring(start, length) + (start + length < text.Length ? "…" : "");
    }

    /// <summary>
    /// Orders keys by the second in their rowid (rowid divided by 1,048,576), then by account id,
    /// segment id and full rowid. This gives one total order across accounts; "newest" just flips
    /// the sign.
    /// </summary>
    private static int Compare(ResultKey a, ResultKey b, string sort)
    {
        var value = (a.RowId / 1_048_576).CompareTo(b.RowId / 1_048_576);
        if (value == 0) value = string.CompareOrdinal(a.AccountId.ToString("N"), b.AccountId.ToString("N"));
        if (value == 0) value = string.CompareOrdinal(a.SegmentId, b.SegmentId);
        if (value == 0) value = a.RowId.CompareTo(b.RowId);
        return sort == "newest" ? -value : value;
    }

    /// <summary>
    /// A session with no coverage entries reports "ready". Any state other than "ready" or
    /// "unavailable" counts as building.
    /// </summary>
    private static string State(Session session) => session.Covers.Any(x => x.State == "unavailable") ? "unavailable" : session.Covers.Any(x => x.State != "ready") ? "building" : "ready";

    /// <summary>
    /// Holds the state that carries over between page requests of one search. QueryAsync guards it
    /// with Gate, and later pages are built from the streams' saved positions.
    /// </summary>
    private sealed class Session(string id, GlobalSearchRequest request, string fingerprint)
    {
        public string Id { get; } = id;
        public GlobalSearchRequest Request { get; } = request;
        public string Fingerprint { get; } = fingerprint;
        public SemaphoreSlim Gate { get; } = new(1, 1);
        public CancellationTokenSource Stop { get; } = new();
        public DateTimeOffset LastUsed { get; set; } = DateTimeOffset.UtcNow;
        public Dictionary<Guid, AccountSummary> Accounts { get; } = [];
        public List<SearchCoverage> Covers { get; } = [];
        public List<SegmentStream> Streams { get; } = [];
        public Dictionary<int, ResultKey[]> Pages { get; } = [];
        /// <summary>
        /// Keys merged so far for the page being built. They are kept across budget timeouts.
        /// </summary>
        public List<ResultKey> Pending { get; } = [];
        public int NextPage { get; set; }
        /// <summary>
        /// Set to the page that drained every stream. It stays null while more pages may exist.
        /// </summary>
        public int? FinalPage { get; set; }
        public bool RerankPrepared { get; set; }
        public string? RerankNotice { get; set; }
        /// <summary>
        /// Keyed by the item's string ids. A missing entry gives a null score.
        /// </summary>
        public Dictionary<(string Account, string Chat, string Message), double?> Scores { get; } = [];
    }

    /// <summary>
    /// AfterRowId is the last rowid read and Buffer holds accepted keys in SQL order. Done is set
    /// once the segment has no more rows or has failed.
    /// </summary>
    private sealed class SegmentStream(Guid accountId, SearchIndexSegment segment)
    {
        public Guid AccountId { get; } = accountId;
        public SearchIndexSegment Segment { get; } = segment;
        public long? AfterRowId { get; set; }
        public bool Done { get; set; }
        public Queue<ResultKey> Buffer { get; } = new();
    }

    private sealed record ResultKey(Guid AccountId, string SegmentId, long RowId, long ChatId, long MessageId, long SourceRowId, long FirstPublished);
    private sealed record SourceMessage(long ChatId, long MessageId, string SenderId, string SenderName, string Text, DateTimeOffset SentAt, DateTimeOffset? ExpiresAt, bool Deleted, string ContentType, string ChatTitle, bool Focused, long SourceRowId);
    private sealed record SourceMedia(string Id, string Name, string Mime, string Type, string Render, string State, bool Present, bool Auxiliary);
    private static string Cursor(Session session, int page) => session.Id + "." + page.ToString(CultureInfo.InvariantCulture);
    /// <summary>
    /// Rejects, with one message, a cursor that is malformed or negative, names an unknown session,
    /// or arrives with different filters. Execute checks the page number later.
    /// </summary>
    private (Session Session, int Page) ResolveCursor(GlobalSearchRequest request)
    {
        var parts = request.Cursor!.Split('.');
        if (parts.Length != 2 || !int.TryParse(parts[1], out var page) || page < 0 || !_sessions.TryGetValue(parts[0], out var session) || session.Fingerprint != Fingerprint(request))
            throw new InvalidOperationException("搜索游标已过期或筛选条件已改变，请重新搜索。");
        return (session, page);
    }
    /// <summary>
    /// The request is hashed without its cursor. Any other change, such as sort or query text,
    /// stops old cursors from resolving.
    /// </summary>
    private static string Fingerprint(GlobalSearchRequest request) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(System.Text.Json.JsonSerializer.Serialize(request with { Cursor = null }))));
    /// <summary>
    /// Candidates are sessions idle for more than ten minutes plus the oldest beyond 31; with 40
    /// sessions, the 9 least recently used qualify. A session whose Gate is held is skipped, so a
    /// running request keeps its session.
    /// </summary>
    private void TrimSessions()
    {
        foreach (var expired in _sessions.Values.Where(x => x.LastUsed < DateTimeOffset.UtcNow.AddMinutes(-10)).Concat(_sessions.Values.OrderBy(x => x.LastUsed).Take(Math.Max(0, _sessions.Count - 31))).Distinct())
            if (expired.Gate.CurrentCount > 0) _sessions.TryRemove(expired.Id, out _);
    }
    /// <summary>
    /// Returns a copy with the query trimmed. The 500-character limit applies to the untrimmed
    /// text.
    /// </summary>
    private static GlobalSearchRequest Validate(GlobalSearchRequest request)
    {
        if (request.Query is null || request.Query.Length > 500) throw new ArgumentException("搜索内容最多 500 个字符。");
        if (request.Mode is not ("keywords" or "phrase" or "exact") || request.Sort is not ("newest" or "oldest") || request.AccountScope is not ("all" or "selected") || request.ChatScope is not ("all" or "selected") || request.Kind is not ("all" or "text" or "image" or "video" or "audio" or "document") || request.Availability is not ("all" or "downloaded" or "preview" or "missing")) throw new ArgumentException("搜索条件无效。");
        if (request.AccountIds is null || request.Chats is null || request.Senders is null) throw new ArgumentException("搜索范围必须是数组。");
        if (request.AccountIds.Count > 100 || request.Chats.Count > 200 || request.Senders.Count > 200) throw new ArgumentException("选择范围过多，请缩小范围。");
        // Later code calls Guid.Parse and long.Parse on these ids without checking first, so any
        // id that would fail to parse is rejected here.
        if (request.AccountIds.Any(x => !Guid.TryParse(x, out _)) || request.Chats.Any(x => x is null || !Guid.TryParse(x.AccountId, out _) || !long.TryParse(x.ChatId, out _)) || request.Senders.Any(x => x is null || !Guid.TryParse(x.AccountId, out _) || string.IsNullOrWhiteSpace(x.SenderId) || x.SenderId.Length > 200)) throw new ArgumentException("账号、会话或发送者 ID 无效。");
        if (request.From is not null && request.To is not null && request.From >= request.To) throw new ArgumentException("结束日期必须晚于开始日期。");
        // A blank query is accepted only with some narrowing filter, and excluding deleted
        // messages counts as one. So a blank query with every other filter at its widest passes
        // when IncludeDeleted is false.
        if (string.IsNullOrWhiteSpace(request.Query) && request.AccountScope == "all" && request.ChatScope == "all" && request.Senders.Count == 0 && string.IsNullOrWhiteSpace(request.SenderName) && !request.FocusedOnly && request.From is null && request.To is null && request.Kind == "all" && request.Availability == "all" && request.IncludeDeleted)
            throw new ArgumentException("请输入关键词，或先设置明确的筛选范围。");
        return request with { Query = request.Query.Trim() };
    }
}
