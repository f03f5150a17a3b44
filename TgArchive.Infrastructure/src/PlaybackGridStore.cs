/*
 * Persists the playback grid in SQLite: video sources, boards of ordered cells, saved clips,
 * per-cell audio flags, the remembered picker board, a listener address, paired-device lookups and
 * a time wallet fed by grant requests. Every public method opens its own connection through Open,
 * which enables foreign keys and, on the first call in the process, creates the schema in one
 * transaction. The only state shared between calls is the database and the initialized flag. Clip
 * names can be auto-numbered through a per-title counter, and time purchases go BeginGridTime,
 * then ApplyGridTime or CancelGridTime, with at most one pending grant per scope.
 */
using TgArchive.Core;

namespace TgArchive.Infrastructure;

public sealed class PlaybackGridStore
{
    /// <summary>
    /// Upper bound on trimmed names, enforced by Title and kept by the truncation in
    /// NumberedClipName.
    /// </summary>
    private const int MaxNameLength = 180;
    private readonly string connectionString;
    private readonly object schemaLock = new();
    /// <summary>
    /// Volatile so the unlocked check in Open sees a true written by another thread after its
    /// commit.
    /// </summary>
    private volatile bool initialized;
    /// <summary>
    /// Column order must match the indexes 0 to 4 read by ReadSource.
    /// </summary>
    private const string SourceColumns = "s.id,s.kind,s.name,s.locator,s.account";

    public PlaybackGridStore(IAppPaths paths) =>
        connectionString = SqliteHelpers.CreateConnectionString(paths.HostDatabasePath);

    /// <summary>
    /// Returns an open connection that the caller must dispose; if setup fails, the connection is
    /// disposed here and the exception rethrown.
    /// </summary>
    private Microsoft.Data.Sqlite.SqliteConnection Open()
    {
        var db = new Microsoft.Data.Sqlite.SqliteConnection(connectionString);
        db.Open();
        try
        {
            // SQLite keeps this setting per connection, so it runs on every open; without it the
            // ON DELETE CASCADE and SET NULL rules in the schema would not fire.
            Execute(db, null, "PRAGMA foreign_keys=ON;");
            if (!initialized)
            {
                lock (schemaLock)
                {
                    // Checked again under the lock so only one thread runs the schema script.
                    if (!initialized)
                    {
                        // All schema statements share one transaction, so a failure leaves nothing
                        // half-created and the next Open retries.
                        using var tx = db.BeginTransaction();
                        Execute(db, tx, """
                        CREATE TABLE IF NOT EXISTS grid_sources(id TEXT PRIMARY KEY, kind TEXT NOT NULL, identity TEXT NOT NULL, locator TEXT NOT NULL, account TEXT, name TEXT NOT NULL, UNIQUE(kind,identity));
                        CREATE TABLE IF NOT EXISTS grid_boards(id TEXT PRIMARY KEY, name TEXT NOT NULL, shared INTEGER NOT NULL DEFAULT 0);
                        CREATE TABLE IF NOT EXISTS grid_picker_destination(singleton INTEGER PRIMARY KEY CHECK(singleton=1), board TEXT NOT NULL REFERENCES grid_boards(id) ON DELETE CASCADE);
                        CREATE TABLE IF NOT EXISTS grid_clips(id TEXT PRIMARY KEY, name TEXT NOT NULL, source TEXT NOT NULL REFERENCES grid_sources(id), a INTEGER NOT NULL, b INTEGER NOT NULL, duration INTEGER NOT NULL);
                        CREATE TABLE IF NOT EXISTS grid_cells(id TEXT PRIMARY KEY, board TEXT NOT NULL REFERENCES grid_boards(id) ON DELETE CASCADE, source TEXT NOT NULL REFERENCES grid_sources(id), clip TEXT REFERENCES grid_clips(id) ON DELETE SET NULL, a INTEGER, b INTEGER, loop INTEGER NOT NULL DEFAULT 1, position INTEGER NOT NULL);
                        CREATE INDEX IF NOT EXISTS ix_grid_cells_board ON grid_cells(board,position);
                        CREATE INDEX IF NOT EXISTS ix_grid_cells_clip ON grid_cells(clip);
                        CREATE TABLE IF NOT EXISTS grid_cell_audio(cell TEXT PRIMARY KEY REFERENCES grid_cells(id) ON DELETE CASCADE);
                        CREATE TABLE IF NOT EXISTS grid_clip_numbers(title TEXT PRIMARY KEY COLLATE NOCASE, last_number INTEGER NOT NULL);
                        CREATE INDEX IF NOT EXISTS ix_grid_clips_name ON grid_clips(name COLLATE NOCASE);
                        CREATE TABLE IF NOT EXISTS grid_listener(singleton INTEGER PRIMARY KEY CHECK(singleton=1), address TEXT NOT NULL, port INTEGER NOT NULL);
                        CREATE TABLE IF NOT EXISTS grid_time_wallet(id INTEGER PRIMARY KEY CHECK(id=1), remaining_ms INTEGER NOT NULL CHECK(remaining_ms>=0));
                        INSERT OR IGNORE INTO grid_time_wallet VALUES(1,600000);
                        CREATE TABLE IF NOT EXISTS grid_time_grants(scope TEXT NOT NULL, request TEXT NOT NULL, points INTEGER NOT NULL, minutes INTEGER NOT NULL, applied INTEGER NOT NULL DEFAULT 0, PRIMARY KEY(scope,request));
                        CREATE UNIQUE INDEX IF NOT EXISTS ix_grid_time_pending ON grid_time_grants(scope) WHERE applied=0;
                        """);
                        // INSERT OR IGNORE reports 1 only when the marker key is first written, so
                        // the reset of loop=0 cells to 1 runs once per database and is skipped on
                        // later starts.
                        if (Execute(db, tx, "INSERT OR IGNORE INTO host_state(key,value,updated_at) VALUES('grid_full_loop_default_v1','1',CURRENT_TIMESTAMP)") != 0)
                            Execute(db, tx, "UPDATE grid_cells SET loop=1 WHERE loop=0");
                        tx.Commit();
                        // Set only after the commit, so a failed commit leaves the flag false.
                        initialized = true;
                    }
                }
            }
            return db;
        }
        catch { db.Dispose(); throw; }
    }

    /// <summary>
    /// Binds values by position as $p0, $p1 and so on, turning C# null into DBNull so SQL sees
    /// NULL; the caller disposes the command.
    /// </summary>
    private static Microsoft.Data.Sqlite.SqliteCommand Command(Microsoft.Data.Sqlite.SqliteConnection db,
        Microsoft.Data.Sqlite.SqliteTransaction? tx, string sql, params object?[] values)
    {
        var cmd = db.CreateCommand(); cmd.Transaction = tx; cmd.CommandText = sql;
        for (int i = 0; i < values.Length; i++) cmd.Parameters.AddWithValue("$p" + i, values[i] ?? DBNull.Value);
        return cmd;
    }
    /// <summary>
    /// Returns the affected row count, which callers pass to Found.
    /// </summary>
    private static int Execute(Microsoft.Data.Sqlite.SqliteConnection db,
        Microsoft.Data.Sqlite.SqliteTransaction? tx, string sql, params object?[] values)
    { using var cmd = Command(db, tx, sql, values); return cmd.ExecuteNonQuery(); }
    /// <summary>
    /// Reads every row into the list before the reader and command are disposed.
    /// </summary>
    private static List<T> Rows<T>(Microsoft.Data.Sqlite.SqliteConnection db,
        Microsoft.Data.Sqlite.SqliteTransaction? tx, string sql,
        Func<Microsoft.Data.Sqlite.SqliteDataReader, T> map, params object?[] values)
    { using var cmd = Command(db, tx, sql, values); using var r = cmd.ExecuteReader(); var list = new List<T>();
        while (r.Read()) list.Add(map(r)); return list; }
    /// <summary>
    /// New row id: a GUID as 32 hex digits with no hyphens.
    /// </summary>
    private static string Key() => Guid.NewGuid().ToString("N");
    /// <summary>
    /// Treats null as empty and validates after trimming, so "  ab " is stored as "ab" while "   "
    /// throws.
    /// </summary>
    private static string Title(string? name)
    {
        var s = name?.Trim() ?? "";
        if (s.Length is 0 or > MaxNameLength) throw new ArgumentException("名称需要 1 至 180 个字符。");
        return s;
    }
    /// <summary>
    /// All three values are required; a=0, b=5000, duration=5000 passes, while a=b or b greater
    /// than duration throws.
    /// </summary>
    public static void CheckRange(long? a, long? b, long? duration)
    {
        if (a is null || b is null || duration is null ||
            a < 0 || a >= b || b > duration) throw new ArgumentException("区段须满足 0 ≤ A < B ≤ 视频时长。");
    }
    /// <summary>
    /// A zero row count from an update, delete or existence query becomes KeyNotFoundException.
    /// </summary>
    private static void Found(int count)
    { if (count == 0) throw new KeyNotFoundException("列表、视频或区段已不存在。"); }
    /// <summary>
    /// Reads columns 0 to 4, so every query using it must begin with the SourceColumns order.
    /// </summary>
    private static GridSource ReadSource(Microsoft.Data.Sqlite.SqliteDataReader r) => new(r.GetString(0), r.GetString(1),
        r.GetString(2), r.GetString(3), r.IsDBNull(4) ? null : r.GetString(4));

    public GridSource Source(string id)
    {
        using var db = Open();
        return Rows(db, null, $"SELECT {SourceColumns} FROM grid_sources s WHERE s.id=$p0", ReadSource, id).SingleOrDefault()
            ?? throw new KeyNotFoundException("找不到视频来源。");
    }

    /// <summary>
    /// The identity is the de-duplication key: files use the upper-cased locator, so paths
    /// differing only in case match, and other kinds use account + "/" + locator, where a null
    /// account gives "/" + locator. Without replace, a new row is inserted, or on an identity clash
    /// only the existing row's name changes, keeping its id and locator.
    /// </summary>
    public GridSource Register(string kind, string locator, string? account, string name, string? replace = null)
    {
        var identity = kind == "file" ? locator.ToUpperInvariant() : account + "/" + locator;
        using var db = Open(); using var tx = db.BeginTransaction();
        if (replace is not null)
        {
            // Relocation applies only to file sources, and the source being replaced must exist as
            // a file.
            if (kind != "file") throw new ArgumentException("仅电脑视频支持重新定位。");
            Found(Rows(db, tx, "SELECT 1 FROM grid_sources WHERE id=$p0 AND kind='file'", _ => 1, replace).Count);
            // If another file source already has the new identity, its cells and clips are moved
            // onto replace before it is deleted; these references have no cascade, so deleting
            // first would fail with foreign keys on.
            if (Rows(db, tx, "SELECT id FROM grid_sources WHERE kind='file' AND identity=$p0 AND id<>$p1",
                    r => r.GetString(0), identity, replace).SingleOrDefault() is { } other)
            {
                Execute(db, tx, "UPDATE grid_cells SET source=$p1 WHERE source=$p0", other, replace);
                Execute(db, tx, "UPDATE grid_clips SET source=$p1 WHERE source=$p0", other, replace);
                Execute(db, tx, "DELETE FROM grid_sources WHERE id=$p0", other);
            }
            Execute(db, tx, "UPDATE grid_sources SET locator=$p1,identity=$p2,name=$p3 WHERE id=$p0",
                replace, locator, identity, name);
        }
        else Execute(db, tx, """
            INSERT INTO grid_sources VALUES($p0,$p1,$p2,$p3,$p4,$p5)
            ON CONFLICT(kind,identity) DO UPDATE SET name=excluded.name
            """, Key(), kind, identity, locator, account, name);
        // Rereading by kind and identity returns the resulting row on every path; Single throws
        // unless exactly one matches.
        var source = Rows(db, tx, $"SELECT {SourceColumns} FROM grid_sources s WHERE kind=$p0 AND identity=$p1", ReadSource, kind, identity).Single();
        tx.Commit();
        return source;
    }

    /// <summary>
    /// With sharedOnly, $p0=1 makes the join condition false, so the picker flag is always false
    /// and only shared boards are listed; otherwise all boards appear, each with its cell count, in
    /// rowid order.
    /// </summary>
    public List<GridBoard> Boards(bool sharedOnly = false)
    {
        using var db = Open();
        return Rows(db, null, """
            SELECT b.id,b.name,b.shared,(SELECT count(*) FROM grid_cells WHERE board=b.id),p.board IS NOT NULL
            FROM grid_boards b LEFT JOIN grid_picker_destination p ON $p0=0 AND p.singleton=1 AND p.board=b.id
            WHERE $p0=0 OR b.shared=1 ORDER BY b.rowid
            """, r => new GridBoard(r.GetString(0), r.GetString(1), r.GetBoolean(2), r.GetInt32(3), r.GetBoolean(4)), sharedOnly);
    }

    public string CreateBoard(string name)
    {
        using var db = Open(); var id = Key();
        Execute(db, null, "INSERT INTO grid_boards(id,name) VALUES($p0,$p1)", id, Title(name));
        return id;
    }
    /// <summary>
    /// coalesce keeps the old column when a parameter is null, so name is validated only when given
    /// and shared changes only when not null.
    /// </summary>
    public void ChangeBoard(string id, string? name, bool? shared)
    {
        using var db = Open();
        Found(Execute(db, null, "UPDATE grid_boards SET name=coalesce($p1,name),shared=coalesce($p2,shared) WHERE id=$p0",
            id, name is null ? null : Title(name), shared));
    }
    /// <summary>
    /// The cascades remove the board's cells, their audio rows and the picker destination if it
    /// pointed here.
    /// </summary>
    public void DeleteBoard(string id) { using var db = Open(); Found(Execute(db, null, "DELETE FROM grid_boards WHERE id=$p0", id)); }

    /// <summary>
    /// Ids of the board's cells that have a row in grid_cell_audio.
    /// </summary>
    public List<string> SoundCells(string board)
    { using var db = Open(); return Rows(db, null, "SELECT c.id FROM grid_cells c JOIN grid_cell_audio a ON a.cell=c.id WHERE c.board=$p0", r => r.GetString(0), board); }
    public void SetCellSound(string board, string cell, bool enabled)
    {
        using var db = Open(); using var tx = db.BeginTransaction();
        // The audio table is keyed by cell id alone, so membership in the board is checked first.
        Found(Rows(db, tx, "SELECT 1 FROM grid_cells WHERE board=$p0 AND id=$p1", _ => 1, board, cell).Count);
        // Enabling twice is a no-op through OR IGNORE, and disabling an absent row deletes
        // nothing.
        Execute(db, tx, enabled ? "INSERT OR IGNORE INTO grid_cell_audio(cell) VALUES($p0)" : "DELETE FROM grid_cell_audio WHERE cell=$p0", cell);
        tx.Commit();
    }

    /// <summary>
    /// A null cell returns all cells of the board; shared=true yields no rows unless the board is
    /// shared. Ties in position fall back to rowid, so insertion order decides.
    /// </summary>
    private static List<GridCell> ReadCells(Microsoft.Data.Sqlite.SqliteConnection db,
        Microsoft.Data.Sqlite.SqliteTransaction? tx, string board, string? cell, bool shared) => Rows(db, tx, """
        SELECT s.id,s.kind,s.name,s.locator,s.account,c.id,c.clip,k.name,c.a,c.b,c.loop FROM grid_cells c
        JOIN grid_sources s ON s.id=c.source JOIN grid_boards b ON b.id=c.board LEFT JOIN grid_clips k ON k.id=c.clip
        WHERE c.board=$p0 AND ($p1 IS NULL OR c.id=$p1) AND ($p2=0 OR b.shared=1) ORDER BY c.position,c.rowid
        """, r => new GridCell(r.GetString(5), ReadSource(r), r.IsDBNull(6) ? null : r.GetString(6),
            r.IsDBNull(7) ? null : r.GetString(7), r.IsDBNull(8) ? null : r.GetInt64(8),
            r.IsDBNull(9) ? null : r.GetInt64(9), r.GetBoolean(10)), board, cell, shared);

    /// <summary>
    /// Both queries run in one transaction, so a missing or unshared board throws while an existing
    /// empty board returns an empty list.
    /// </summary>
    public List<GridCell> Cells(string board, bool shared)
    { using var db = Open(); using var tx = db.BeginTransaction(true); Found(Rows(db, tx, "SELECT 1 FROM grid_boards WHERE id=$p0 AND ($p1=0 OR shared=1)", _ => 1, board, shared).Count); return ReadCells(db, tx, board, null, shared); }
    /// <summary>
    /// A missing cell, a cell on another board, or an unshared board all give the same exception.
    /// </summary>
    public GridCell Cell(string board, string id, bool shared)
    { using var db = Open(); return ReadCells(db, null, board, id, shared).SingleOrDefault()
        ?? throw new KeyNotFoundException("格子不存在或未共享。"); }

    /// <summary>
    /// All items go in one transaction; any failure disposes it uncommitted, so no item is added.
    /// </summary>
    public void Add(string board, GridSelection[] items, bool rememberDestination = false)
    {
        if (items.Length == 0) throw new ArgumentException("请选择视频或区段。");
        using var db = Open(); using var tx = db.BeginTransaction();
        foreach (var item in items)
        {
            // Copies the clip's range into the new cell; if the clip id does not belong to the
            // given source, the insert-select adds no row and Found throws.
            if (item.ClipId is not null)
                Found(Execute(db, tx, """
                    INSERT INTO grid_cells(id,board,position,source,clip,a,b,loop)
                    SELECT $p0,$p1,(SELECT coalesce(max(position),0)+1 FROM grid_cells WHERE board=$p1),source,id,a,b,1
                    FROM grid_clips WHERE id=$p2 AND source=$p3
                    """, Key(), board, item.ClipId, item.SourceId));
            else
            {
                // Both bounds null means the whole video; if either is given, CheckRange requires
                // both plus the duration.
                if (item.A is not null || item.B is not null) CheckRange(item.A, item.B, item.Duration);
                // The aggregate SELECT yields one row even on an empty board, so the first cell
                // gets position 1 and a board at positions 1 and 2 gets 3 next.
                Execute(db, tx, """
                    INSERT INTO grid_cells(id,board,position,source,a,b,loop)
                    SELECT $p0,$p1,coalesce(max(position),0)+1,$p2,$p3,$p4,1 FROM grid_cells WHERE board=$p1
                    """, Key(), board, item.SourceId, item.A, item.B);
            }
        }
        // Upsert on the single allowed row stores this board as the picker's remembered
        // destination.
        if (rememberDestination) Execute(db, tx, """
            INSERT INTO grid_picker_destination(singleton,board) VALUES(1,$p0)
            ON CONFLICT(singleton) DO UPDATE SET board=excluded.board
            """, board);
        tx.Commit();
    }

    /// <summary>
    /// A range edit takes precedence over loop; with setRange false and loop null nothing runs and
    /// no existence check is made.
    /// </summary>
    public void EditCell(string board, string id, bool? loop, bool setRange, long? a, long? b, long? duration)
    {
        if (setRange && (a is not null || b is not null)) CheckRange(a, b, duration);
        using var db = Open();
        // Setting clip to NULL detaches the cell, so a later SaveClip on that clip no longer
        // rewrites its range; null a and b reset it to the whole video.
        if (setRange) Found(Execute(db, null, "UPDATE grid_cells SET clip=NULL,a=$p2,b=$p3 WHERE board=$p0 AND id=$p1", board, id, a, b));
        else if (loop is not null) Found(Execute(db, null, "UPDATE grid_cells SET loop=$p2 WHERE board=$p0 AND id=$p1", board, id, loop));
    }
    /// <summary>
    /// Cascade also deletes the cell's audio row.
    /// </summary>
    public void RemoveCell(string board, string cell) { using var db = Open(); Found(Execute(db, null, "DELETE FROM grid_cells WHERE board=$p0 AND id=$p1", board, cell)); }
    /// <summary>
    /// Cell ids are primary keys, so equal counts plus SetEquals rule out duplicates or missing ids
    /// in ids; positions are rewritten as 0 to n-1, so [c,a,b] gives c=0, a=1, b=2.
    /// </summary>
    public void Order(string board, string[] ids)
    {
        using var db = Open(); using var tx = db.BeginTransaction();
        var current = Rows(db, tx, "SELECT id FROM grid_cells WHERE board=$p0", r => r.GetString(0), board);
        if (ids.Length != current.Count || !current.ToHashSet().SetEquals(ids)) throw new InvalidOperationException("列表已变动，请刷新后重新排序。");
        for (int i = 0; i < ids.Length; i++) Execute(db, tx, "UPDATE grid_cells SET position=$p2 WHERE id=$p0 AND board=$p1", ids[i], board, i);
        tx.Commit();
    }

    /// <summary>
    /// Newest clips first, each with the number of cells still linked to it.
    /// </summary>
    public List<GridClip> Clips() { using var db = Open(); return Rows(db, null, $"""
        SELECT s.id,s.kind,s.name,s.locator,s.account,k.id,k.name,k.a,k.b,k.duration,
        (SELECT count(*) FROM grid_cells c WHERE c.clip=k.id) FROM grid_clips k JOIN grid_sources s ON s.id=k.source
        ORDER BY k.rowid DESC
        """, r => new GridClip(r.GetString(5), r.GetString(6), r.GetString(0), r.GetInt64(7), r.GetInt64(8),
            r.GetInt64(9), r.GetInt32(10), ReadSource(r))); }

    /// <summary>
    /// Runs without a transaction, so the counter is not advanced and repeated calls can suggest
    /// the same name.
    /// </summary>
    public string SuggestClipName(string sourceId)
    { using var db = Open(); return NumberedClipName(db, null, sourceId); }

    /// <summary>
    /// Base title is the source name without extension, trimmed, with a fallback when empty; the
    /// counter is per title, case-insensitive. Example: source "Match.mp4", stored counter 2, clip
    /// "Match 03" already present: tries 03, finds it, returns "Match 04" and stores 4.
    /// </summary>
    private static string NumberedClipName(Microsoft.Data.Sqlite.SqliteConnection db,
        Microsoft.Data.Sqlite.SqliteTransaction? reservation, string sourceId)
    {
        using var nameQuery = Command(db, reservation,
            "SELECT name FROM grid_sources WHERE id=$p0", sourceId);
        var title = System.IO.Path.GetFileNameWithoutExtension(nameQuery.ExecuteScalar() as string
            ?? throw new KeyNotFoundException("找不到视频来源。")).Trim();
        if (title.Length == 0) title = "视频";
        using var read = Command(db, reservation,
            "SELECT last_number FROM grid_clip_numbers WHERE title=$p0", title);
        // No counter row makes ExecuteScalar return null, which Convert.ToInt64 turns into 0, so
        // the first name ends in 01.
        var last = Convert.ToInt64(read.ExecuteScalar(), System.Globalization.CultureInfo.InvariantCulture);
        // Built once and rebound with each candidate inside the loop; its initial value is
        // replaced before every execution.
        using var exists = Command(db, reservation,
            "SELECT 1 FROM grid_clips WHERE name=$p0 COLLATE NOCASE LIMIT 1", "");
        string candidate;
        do
        {
            // checked throws OverflowException instead of wrapping to a negative number.
            last = checked(last + 1);
            // D2 pads to at least two digits: 3 becomes " 03" and 123 becomes " 123".
            var suffix = " " + last.ToString("D2", System.Globalization.CultureInfo.InvariantCulture);
            // Shortens the title so title plus suffix stays within MaxNameLength.
            var length = Math.Min(title.Length, MaxNameLength - suffix.Length);
            // Avoids cutting between the halves of a surrogate pair.
            if (char.IsHighSurrogate(title[length - 1])) length--;
            // TrimEnd stops truncation from leaving a space before the suffix's own space.
            candidate = title[..length].TrimEnd() + suffix;
            exists.Parameters["$p0"].Value = candidate;
        }
        while (exists.ExecuteScalar() is not null);
        // 仅在预约事务内落计数；没有 reservation 时这是无副作用的建议值，不烧号。
        if (reservation is not null) Execute(db, reservation, """
            INSERT INTO grid_clip_numbers(title,last_number) VALUES($p0,$p1)
            ON CONFLICT(title) DO UPDATE SET last_number=excluded.last_number
            """, title, last);
        return candidate;
    }
    /// <summary>
    /// A new clip with a blank name gets a numbered name reserved in the same transaction; an edit
    /// always needs a valid name, because Title throws on blank.
    /// </summary>
    public SavedGridClip SaveClip(string? id, string sourceId, string name, long a, long b, long duration)
    {
        CheckRange(a, b, duration);
        using var db = Open(); using var tx = db.BeginTransaction();
        var stored = id is null && string.IsNullOrWhiteSpace(name)
            ? NumberedClipName(db, tx, sourceId) : Title(name);
        // The new key is assigned to id inside the argument list, so the return value carries it.
        if (id is null) Execute(db, tx, "INSERT INTO grid_clips VALUES($p0,$p1,$p2,$p3,$p4,$p5)", id = Key(), stored, sourceId, a, b, duration);
        else { Found(Execute(db, tx, "UPDATE grid_clips SET name=$p2,a=$p3,b=$p4,duration=$p5 WHERE id=$p0 AND source=$p1", id, sourceId, stored, a, b, duration)); Execute(db, tx, "UPDATE grid_cells SET a=$p1,b=$p2 WHERE clip=$p0", id, a, b); }
        tx.Commit();
        return new(id, stored);
    }
    /// <summary>
    /// Through ON DELETE SET NULL, linked cells lose the clip reference but keep their own a and b.
    /// </summary>
    public void DeleteClip(string id) { using var db = Open(); Found(Execute(db, null, "DELETE FROM grid_clips WHERE id=$p0", id)); }

    /// <summary>
    /// Null address clears the stored listener; otherwise the single row is replaced.
    /// </summary>
    public void SaveListener(string? address, int port = 0)
    {
        using var db = Open();
        if (address is null) Execute(db, null, "DELETE FROM grid_listener");
        else Execute(db, null, "INSERT OR REPLACE INTO grid_listener VALUES(1,$p0,$p1)", address, port);
    }
    /// <summary>
    /// Returns null when no listener row exists.
    /// </summary>
    public (string Address, int Port)? Listener()
    { using var db = Open(); return Rows(db, null, "SELECT address,port FROM grid_listener", r => ((string Address, int Port)?)(r.GetString(0), r.GetInt32(1))).SingleOrDefault(); }

    /// <summary>
    /// Lowercase hex SHA-256, 64 characters, over the UTF-8 bytes of a fixed prefix plus the token;
    /// lookups compare this hash, not the token.
    /// </summary>
    public static string DeviceHash(string token) => Convert.ToHexString(
        System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes("grid-share:" + token))).ToLowerInvariant();
    /// <summary>
    /// One statement both refreshes last_seen_at and returns the device id; unknown or revoked
    /// tokens give null.
    /// </summary>
    public string? Device(string token)
    {
        using var db = Open();
        return Rows(db, null, "UPDATE paired_devices SET last_seen_at=$p1 WHERE token_hash=$p0 AND revoked=0 RETURNING id",
            r => r.GetString(0), DeviceHash(token), SqliteHelpers.ToDb(DateTimeOffset.UtcNow)).SingleOrDefault();
    }

    /// <summary>
    /// A positive elapsedMs deducts and clamps at zero, so 5000 remaining with 8000 elapsed leaves
    /// 0; zero or negative values only read. The schema seeds the wallet with 600000 ms.
    /// </summary>
    public long GridTimeBalance(long elapsedMs = 0)
    {
        using var db = Open();
        if (elapsedMs > 0)
            using (var dec = Command(db, null,
                "UPDATE grid_time_wallet SET remaining_ms=max(0,remaining_ms-$p0) WHERE id=1 RETURNING remaining_ms",
                elapsedMs)) return (long)dec.ExecuteScalar()!;
        using var cmd = Command(db, null, "SELECT remaining_ms FROM grid_time_wallet WHERE id=1");
        return (long)cmd.ExecuteScalar()!;
    }

    /// <summary>
    /// The partial unique index allows at most one unapplied grant per scope, so SingleOrDefault
    /// cannot see two.
    /// </summary>
    public GridTimeOrder? PendingGridTime(string scope)
    { using var db = Open(); return Rows(db, null,
        "SELECT request,points,minutes FROM grid_time_grants WHERE scope=$p0 AND applied=0",
        r => new GridTimeOrder(r.GetString(0), r.GetInt32(1), r.GetInt32(2), false), scope).SingleOrDefault(); }
    /// <summary>
    /// Retrying with the same scope and request returns the stored row, which may already be
    /// applied. The insert is ignored when that request exists or when another grant is pending in
    /// the scope; in the second case the lookup finds nothing and the method throws, as it does
    /// when the stored points or minutes differ.
    /// </summary>
    public GridTimeOrder BeginGridTime(string scope, GridTimeOrder order)
    {
        using var db = Open(); using var tx = db.BeginTransaction();
        Execute(db, tx, "INSERT OR IGNORE INTO grid_time_grants(scope,request,points,minutes) VALUES($p0,$p1,$p2,$p3)",
            scope, order.RequestId, order.PointsCost, order.Minutes);
        var row = Rows(db, tx, "SELECT points,minutes,applied FROM grid_time_grants WHERE scope=$p0 AND request=$p1",
            r => new GridTimeOrder(order.RequestId, r.GetInt32(0), r.GetInt32(1), r.GetBoolean(2)),
            scope, order.RequestId).SingleOrDefault();
        if (row is null || row.PointsCost != order.PointsCost || row.Minutes != order.Minutes)
            throw new InvalidOperationException("请刷新积分报价，先处理上一次兑换。");
        tx.Commit(); return row;
    }
    /// <summary>
    /// Only unapplied grants are removed; applied ones stay as records.
    /// </summary>
    public void CancelGridTime(string scope, string request)
    { using var db = Open(); Execute(db, null,
        "DELETE FROM grid_time_grants WHERE scope=$p0 AND request=$p1 AND applied=0", scope, request); }
    /// <summary>
    /// The wallet is credited only when exactly one pending grant with the same minutes is marked
    /// applied, so repeated calls credit once; 30 minutes adds 1,800,000 ms.
    /// </summary>
    public void ApplyGridTime(string scope, string request, int minutes)
    {
        using var db = Open(); using var tx = db.BeginTransaction();
        if (minutes is < 1 or > 1440) throw new InvalidOperationException("同播时间回执无效。");
        if (Execute(db, tx, "UPDATE grid_time_grants SET applied=1 WHERE scope=$p0 AND request=$p1 AND minutes=$p2 AND applied=0",
                scope, request, minutes) == 1)
            Execute(db, tx, "UPDATE grid_time_wallet SET remaining_ms=remaining_ms+$p0 WHERE id=1", minutes * 60000L);
        tx.Commit();
    }
}
