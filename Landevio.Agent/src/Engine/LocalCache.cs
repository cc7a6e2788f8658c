/*
 * Persists sync state and an outbox of serialized payloads in the SQLite file agent_cache.db
 * inside the given data folder. It uses one connection, which is opened in the constructor and
 * held until Dispose. The sync_state table holds the delta cursor under key last_sync. The
 * sync_queue table holds payloads that SyncEngine enqueues, reads back oldest-first while unsent,
 * and marks as sent or failed. Sent rows are removed only by CleanupSentAsync.
 */
using System.Text.Json;
using Landevio.Shared.Models;
using Microsoft.Data.Sqlite;

namespace Landevio.Agent.Engine;

public class LocalCache : IDisposable
{
    private readonly string _dbPath;
    private readonly SqliteConnection _conn;

    public LocalCache(string dataFolder)
    {
        // CreateDirectory does nothing if the folder already exists, and it creates any missing
        // parent folders.
        Directory.CreateDirectory(dataFolder);
        _dbPath = Path.Combine(dataFolder, "agent_cache.db");
        _conn = new SqliteConnection($"Data Source={_dbPath}");
        _conn.Open();
        // The schema is created before any other method can run, because every query below assumes
        // both tables exist.
        InitSchema();
    }

    private void InitSchema()
    {
        using var cmd = _conn.CreateCommand();
        // IF NOT EXISTS lets this run on every start against an existing file without error.
        // Tables that already exist are left unaltered.
        cmd.CommandText = """
            CREATE TABLE IF NOT EXISTS sync_queue (
                id INTEGER PRIMARY KEY AUTOINCREMENT,
                payload_json TEXT NOT NULL,
                created_at TEXT NOT NULL DEFAULT (datetime('now')),
                sent INTEGER NOT NULL DEFAULT 0,
                sent_at TEXT,
                retry_count INTEGER NOT NULL DEFAULT 0,
                last_error TEXT
            );
            CREATE TABLE IF NOT EXISTS sync_state (
                key TEXT PRIMARY KEY,
                value TEXT NOT NULL
            );
            """;
        cmd.ExecuteNonQuery();
    }

    /// <summary>Last successful delta sync timestamp (stored in sync_state).</summary>
    public async Task<DateTime?> GetLastSyncTimeAsync()
    {
        using var cmd = _conn.CreateCommand();
        cmd.CommandText = "SELECT value FROM sync_state WHERE key = 'last_sync'";
        var result = await cmd.ExecuteScalarAsync();
        // A missing row gives null from ExecuteScalarAsync, and so does an unparsable value; both
        // count as no previous sync. A stored UTC value ends in Z, and TryParse returns it
        // converted to local time.
        if (result is string text && DateTime.TryParse(text, out var dt))
            return dt;
        return null;
    }

    public async Task SetLastSyncTimeAsync(DateTime time)
    {
        using var cmd = _conn.CreateCommand();
        // The upsert keeps exactly one last_sync row, whether or not one existed.
        cmd.CommandText = """
            INSERT INTO sync_state (key, value) VALUES ('last_sync', @val)
            ON CONFLICT(key) DO UPDATE SET value = @val
            """;
        // The round-trip format O keeps full precision and the Kind marker, Z for UTC.
        cmd.Parameters.AddWithValue("@val", time.ToString("O"));
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>Deletes the delta cursor, so the next sync is a full one.</summary>
    public async Task ClearLastSyncTimeAsync()
    {
        using var cmd = _conn.CreateCommand();
        cmd.CommandText = "DELETE FROM sync_state WHERE key = 'last_sync'";
        await cmd.ExecuteNonQueryAsync();
    }

    public async Task EnqueuePayloadAsync(SyncPayload payload)
    {
        var json = JsonSerializer.Serialize(payload);
        using var cmd = _conn.CreateCommand();
        cmd.CommandText = "INSERT INTO sync_queue (payload_json) VALUES (@json)";
        cmd.Parameters.AddWithValue("@json", json);
        await cmd.ExecuteNonQueryAsync();
    }

    public async Task<List<(long Id, SyncPayload Payload)>> GetUnsentPayloadsAsync(int limit = 10)
    {
        var results = new List<(long, SyncPayload)>();
        using var cmd = _conn.CreateCommand();
        // AUTOINCREMENT ids only grow, so ORDER BY id yields oldest first. Rows are not filtered
        // by retry_count, so a failing row returns on every read until it is marked sent.
        cmd.CommandText = "SELECT id, payload_json FROM sync_queue WHERE sent = 0 ORDER BY id LIMIT @limit";
        cmd.Parameters.AddWithValue("@limit", limit);
        using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            var id = reader.GetInt64(0);
            var json = reader.GetString(1);
            var payload = JsonSerializer.Deserialize<SyncPayload>(json);
            // A row whose JSON deserializes to null is skipped without being marked, so it stays
            // unsent.
            if (payload != null)
                results.Add((id, payload));
        }
        return results;
    }

    public async Task MarkAsSentAsync(long id)
    {
        using var cmd = _conn.CreateCommand();
        cmd.CommandText = "UPDATE sync_queue SET sent = 1, sent_at = datetime('now') WHERE id = @id";
        cmd.Parameters.AddWithValue("@id", id);
        await cmd.ExecuteNonQueryAsync();
    }

    public async Task MarkAsFailedAsync(long id, string error)
    {
        using var cmd = _conn.CreateCommand();
        // This only counts the attempt and stores the message. Because sent stays 0, the next
        // GetUnsentPayloadsAsync returns the row again.
        cmd.CommandText = "UPDATE sync_queue SET retry_count = retry_count + 1, last_error = @err WHERE id = @id";
        cmd.Parameters.AddWithValue("@id", id);
        cmd.Parameters.AddWithValue("@err", error);
        await cmd.ExecuteNonQueryAsync();
    }

    public async Task CleanupSentAsync(int keepDays = 7)
    {
        using var cmd = _conn.CreateCommand();
        cmd.CommandText = "DELETE FROM sync_queue WHERE sent = 1 AND sent_at < datetime('now', @days)";
        // With the default of 7 this binds the SQLite modifier '-7 days', deleting sent rows whose
        // sent_at is over a week old. Both sides use SQLite's datetime text format, so text order
        // matches time order.
        cmd.Parameters.AddWithValue("@days", $"-{keepDays} days");
        await cmd.ExecuteNonQueryAsync();
    }

    public void Dispose() => _conn?.Dispose();
}
