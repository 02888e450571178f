/*
 * Keeps a local SQLite queue of print jobs, with per-job progress checkpoints and a small
 * key/value config cache. Every public method runs its SQL through ExecuteInLockAsync, which holds
 * one semaphore around one shared, lazily opened connection, so calls never overlap. A job enters
 * as 'pending' through InsertJobAsync and is claimed and set to 'printing' by
 * GetNextPendingJobAsync. It ends as 'completed' or 'failed' through UpdateJobStatusAsync, is
 * reported through GetJobsToSyncAsync and MarkSyncedAsync, and is later deleted by
 * PurgeOldJobsAsync. InitializeAsync creates the tables, so it must run before any other call. All
 * timestamps are stored as round-trip UTC text and compared as strings.
 */
using System.Data;
using System.Text.Json;
using MellaDex.Communication;
using MellaDex.Models;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace MellaDex.Storage;

/// SQLite-backed local job store. Thread-safe via SemaphoreSlim lock.
public class LocalJobStore : IDisposable
{
    private readonly ILogger<LocalJobStore> _logger;
    private readonly StorageConfig _config;
    private readonly string _connectionString;
    /// <summary>
    /// Admits one caller at a time and guards _conn. A SemaphoreSlim is used because the guarded
    /// work awaits, which a plain lock statement cannot span.
    /// </summary>
    private readonly SemaphoreSlim _lock = new(1, 1);
    /// <summary>
    /// Created on first use by GetConnectionAsync and replaced when found closed or broken. It is
    /// only touched while _lock is held.
    /// </summary>
    private SqliteConnection? _conn;
    /// <summary>
    /// Makes Dispose idempotent, so a second call returns at once instead of disposing the
    /// semaphore again.
    /// </summary>
    private bool _disposed;

    public LocalJobStore(ILogger<LocalJobStore> logger, IOptions<StorageConfig> config)
    {
        _logger = logger;
        _config = config.Value;
        // Only the file path is set in the connection string, so the provider's default options
        // apply to everything else.
        _connectionString = $"Data Source={_config.DatabasePath}";
    }

    internal LocalJobStore(ILogger<LocalJobStore> logger, string connectionString)
    {
        _logger = logger;
        // An empty DatabasePath makes InitializeAsync skip directory creation, because the given
        // connection string need not name a file.
        _config = new StorageConfig { DatabasePath = "" };
        _connectionString = connectionString;
    }

    public async Task InitializeAsync()
    {
        _logger.LogInformation("Initializing job store at {ConnStr}", _connectionString);

        // The directory is created before the first open, so a path into a missing folder still
        // works. A bare file name has an empty directory part and is skipped.
        if (!string.IsNullOrEmpty(_config.DatabasePath))
        {
            var dir = Path.GetDirectoryName(_config.DatabasePath);
            if (!string.IsNullOrEmpty(dir))
                Directory.CreateDirectory(dir);
        }

        await ExecuteInLockAsync(async (conn) =>
        {
            // All three CREATE TABLE IF NOT EXISTS statements are idempotent and share one
            // transaction, so repeated start-ups leave existing data alone.
            await using var tx = conn.BeginTransaction();

            await ExecuteNonQueryAsync(conn, @"CREATE TABLE IF NOT EXISTS print_jobs (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    remote_id TEXT,
    idempotency_key TEXT UNIQUE,
    document_type TEXT NOT NULL,
    payload TEXT NOT NULL,
    status TEXT NOT NULL DEFAULT 'pending',
    fiscal_number TEXT,
    error_code TEXT,
    error_message TEXT,
    raw_response TEXT,
    attempt_count INTEGER DEFAULT 0,
    max_attempts INTEGER DEFAULT 3,
    created_at TEXT NOT NULL,
    updated_at TEXT NOT NULL,
    synced_at TEXT,
    next_retry_at TEXT
)");

            // One row per job, keyed by job_id, holds how far printing got. No foreign key ties it
            // to print_jobs, so DeleteJobsByStatusAsync and ClearCheckpointAsync remove these rows
            // explicitly.
            await ExecuteNonQueryAsync(conn, @"CREATE TABLE IF NOT EXISTS checkpoints (
    job_id INTEGER PRIMARY KEY,
    state TEXT NOT NULL,
    items_completed INTEGER DEFAULT 0,
    payments_completed INTEGER DEFAULT 0,
    printer_state TEXT,
    updated_at TEXT NOT NULL
)");

            await ExecuteNonQueryAsync(conn, @"CREATE TABLE IF NOT EXISTS config_cache (
    key TEXT PRIMARY KEY,
    value TEXT NOT NULL,
    updated_at TEXT NOT NULL
)");

            await tx.CommitAsync();
        });
    }

    public async Task<long> InsertJobAsync(PrintJobMessage message)
    {
        // The message is serialized before taking the lock, which keeps the time the lock is held
        // short. The payload column then holds the whole message as JSON.
        var payload = JsonSerializer.Serialize(message, JsonOpts.Default);
        var now = UtcNow();

        return await ExecuteInLockAsync(async (conn) =>
        {
            await using var tx = conn.BeginTransaction();

            // Layer 1: Duplicate guard by idempotency key
            if (!string.IsNullOrEmpty(message.IdempotencyKey))
            {
                await using var dupCmd = conn.CreateCommand();
                dupCmd.CommandText = "SELECT id FROM print_jobs WHERE idempotency_key = @key";
                dupCmd.Parameters.AddWithValue("@key", message.IdempotencyKey);
                var dup = await dupCmd.ExecuteScalarAsync();
                if (dup != null)
                {
                    _logger.LogDebug("Duplicate idempotency key {Key}, skipping", message.IdempotencyKey);
                    return -1L;
                }
            }

            await using var cmd = conn.CreateCommand();
            cmd.CommandText = @"INSERT INTO print_jobs (remote_id, idempotency_key, document_type, payload, status, created_at, updated_at)
VALUES (@remoteId, @idemKey, @docType, @payload, 'pending', @now, @now)";
            cmd.Parameters.AddWithValue("@remoteId", message.JobId);
            cmd.Parameters.AddWithValue("@idemKey", string.IsNullOrEmpty(message.IdempotencyKey) ? DBNull.Value : message.IdempotencyKey);
            cmd.Parameters.AddWithValue("@docType", message.DocumentType);
            cmd.Parameters.AddWithValue("@payload", payload);
            cmd.Parameters.AddWithValue("@now", now);

            await cmd.ExecuteNonQueryAsync();

            await using var idCmd = conn.CreateCommand();
            idCmd.CommandText = "SELECT last_insert_rowid()";
            // last_insert_rowid() is per connection, and the lock keeps any other insert off this
            // connection. The value is therefore the id of the row just written; for example,
            // after rows 1–7 it returns 8 as a long.
            var newId = (long)(await idCmd.ExecuteScalarAsync())!;

            await tx.CommitAsync();

            _logger.LogDebug("Inserted job {Id} remote={RemoteId} type={Type}", newId, message.JobId, message.DocumentType);
            return newId;
        });
    }

    public async Task<StoredJob?> GetNextPendingJobAsync()
    {
        // Selects and claims a job in one transaction under the lock, so two callers can never
        // both receive the same pending row.
        return await ExecuteInLockAsync(async (conn) =>
        {
            await using var tx = conn.BeginTransaction();

            await using var select = conn.CreateCommand();
            select.CommandText = @"SELECT id, remote_id, idempotency_key, document_type, payload, status,
       fiscal_number, error_code, error_message, raw_response,
       attempt_count, max_attempts, created_at, updated_at, synced_at
FROM print_jobs
WHERE status = 'pending'
  AND (next_retry_at IS NULL OR next_retry_at <= @now)
ORDER BY created_at ASC
LIMIT 1";
            select.Parameters.AddWithValue("@now", UtcNow());

            await using var reader = await select.ExecuteReaderAsync();
            if (!await reader.ReadAsync())
            {
                await tx.CommitAsync();
                return null;
            }

            var job = ReadJob(reader);

            await using var update = conn.CreateCommand();
            // The attempt is counted when the job is claimed, not when it finishes. A job that
            // crashes mid-print has therefore already used its attempt.
            update.CommandText = @"UPDATE print_jobs SET status = 'printing', attempt_count = attempt_count + 1, updated_at = @now
WHERE id = @id";
            update.Parameters.AddWithValue("@id", job.Id);
            update.Parameters.AddWithValue("@now", UtcNow());
            await update.ExecuteNonQueryAsync();

            await tx.CommitAsync();

            // The row was read before the update, so the returned object is adjusted by hand to
            // match what was just written.
            job.Status = "printing";
            job.AttemptCount++;
            return job;
        });
    }

    public async Task UpdateJobStatusAsync(long id, string status,
        string? fiscalNumber = null, string? errorCode = null,
        string? errorMessage = null, string? rawResponse = null)
    {
        await ExecuteInLockAsync(async (conn) =>
        {
            await using var tx = conn.BeginTransaction();

            await using var cmd = conn.CreateCommand();
            // COALESCE keeps the stored value wherever null is passed, so a null argument never
            // clears a column. For example, a call with only errorCode "E1" keeps any earlier
            // fiscal_number. Only ResetForRetryAsync resets the error columns to NULL.
            cmd.CommandText = @"UPDATE print_jobs
SET status = @status,
    fiscal_number = COALESCE(@fiscal, fiscal_number),
    error_code = COALESCE(@errCode, error_code),
    error_message = COALESCE(@errMsg, error_message),
    raw_response = COALESCE(@rawResp, raw_response),
    updated_at = @now
WHERE id = @id";
            cmd.Parameters.AddWithValue("@id", id);
            cmd.Parameters.AddWithValue("@status", status);
            cmd.Parameters.AddWithValue("@fiscal", fiscalNumber ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("@errCode", errorCode ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("@errMsg", errorMessage ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("@rawResp", rawResponse ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("@now", UtcNow());

            await cmd.ExecuteNonQueryAsync();
            await tx.CommitAsync();
        });

        _logger.LogDebug("Job {Id} → {Status}", id, status);
    }

    public async Task ResetToPendingAsync(long id, DateTime nextRetryAt)
    {
        await ExecuteInLockAsync(async (conn) =>
        {
            await using var tx = conn.BeginTransaction();

            await using var cmd = conn.CreateCommand();
            // Clearing synced_at puts the job back in the unsynced set once it reaches a final
            // status again. attempt_count is left as it is, so retries keep adding to it.
            cmd.CommandText = @"UPDATE print_jobs
SET status = 'pending', next_retry_at = @retry, synced_at = NULL, updated_at = @now
WHERE id = @id";
            cmd.Parameters.AddWithValue("@id", id);
            // This text is compared with UtcNow() strings in GetNextPendingJobAsync. It sorts in
            // time order when nextRetryAt has DateTimeKind.Utc, because its 'O' form then ends in
            // Z like theirs.
            cmd.Parameters.AddWithValue("@retry", nextRetryAt.ToString("O"));
            cmd.Parameters.AddWithValue("@now", UtcNow());

            await cmd.ExecuteNonQueryAsync();
            await tx.CommitAsync();
        });

        _logger.LogDebug("Job {Id} reset to pending, retry at {RetryAt}", id, nextRetryAt);
    }

    public async Task<List<StoredJob>> GetJobsToSyncAsync()
    {
        return await ExecuteInLockAsync(async (conn) =>
        {
            await using var cmd = conn.CreateCommand();
            // Returns every finished but unreported job, oldest change first, with no limit. It
            // runs without a transaction because it only reads.
            cmd.CommandText = @"SELECT id, remote_id, idempotency_key, document_type, payload, status,
       fiscal_number, error_code, error_message, raw_response,
       attempt_count, max_attempts, created_at, updated_at, synced_at
FROM print_jobs
WHERE status IN ('completed', 'failed') AND synced_at IS NULL
ORDER BY updated_at ASC";

            var jobs = new List<StoredJob>();
            await using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
                jobs.Add(ReadJob(reader));
            return jobs;
        });
    }

    public async Task MarkSyncedAsync(long id)
    {
        await ExecuteInLockAsync(async (conn) =>
        {
            await using var cmd = conn.CreateCommand();
            // Setting synced_at drops the job from GetJobsToSyncAsync and from the pending_sync
            // filters. It also starts the age that PurgeOldJobsAsync measures.
            cmd.CommandText = "UPDATE print_jobs SET synced_at = @now, updated_at = @now WHERE id = @id";
            cmd.Parameters.AddWithValue("@id", id);
            cmd.Parameters.AddWithValue("@now", UtcNow());
            await cmd.ExecuteNonQueryAsync();
        });
    }

    /// Crash recovery: find a job stuck in 'printing' state.
    public async Task<StoredJob?> GetJobForRecoveryAsync()
    {
        return await ExecuteInLockAsync(async (conn) =>
        {
            await using var cmd = conn.CreateCommand();
            // GetNextPendingJobAsync only takes 'pending' rows, so a job left in 'printing' by a
            // crash is found only here. The row is returned unchanged, and if several are stuck
            // the least recently updated comes first.
            cmd.CommandText = @"SELECT id, remote_id, idempotency_key, document_type, payload, status,
       fiscal_number, error_code, error_message, raw_response,
       attempt_count, max_attempts, created_at, updated_at, synced_at
FROM print_jobs
WHERE status = 'printing'
ORDER BY updated_at ASC
LIMIT 1";

            await using var reader = await cmd.ExecuteReaderAsync();
            if (!await reader.ReadAsync()) return null;
            return ReadJob(reader);
        });
    }

    internal async Task SaveCheckpointAsync(long jobId, string state,
        int itemsCompleted, int paymentsCompleted, string? printerState = null)
    {
        await ExecuteInLockAsync(async (conn) =>
        {
            await using var tx = conn.BeginTransaction();

            await using var cmd = conn.CreateCommand();
            // This is an upsert on the job_id primary key, so each save replaces the job's single
            // checkpoint instead of adding a row.
            cmd.CommandText = @"INSERT INTO checkpoints (job_id, state, items_completed, payments_completed, printer_state, updated_at)
VALUES (@jobId, @state, @items, @payments, @pState, @now)
ON CONFLICT(job_id) DO UPDATE SET
    state = @state,
    items_completed = @items,
    payments_completed = @payments,
    printer_state = @pState,
    updated_at = @now";
            cmd.Parameters.AddWithValue("@jobId", jobId);
            cmd.Parameters.AddWithValue("@state", state);
            cmd.Parameters.AddWithValue("@items", itemsCompleted);
            cmd.Parameters.AddWithValue("@payments", paymentsCompleted);
            cmd.Parameters.AddWithValue("@pState", printerState ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("@now", UtcNow());

            await cmd.ExecuteNonQueryAsync();
            await tx.CommitAsync();
        });
    }

    internal async Task<CheckpointData?> GetCheckpointAsync(long jobId)
    {
        return await ExecuteInLockAsync(async (conn) =>
        {
            await using var cmd = conn.CreateCommand();
            cmd.CommandText = @"SELECT job_id, state, items_completed, payments_completed, printer_state, updated_at
FROM checkpoints WHERE job_id = @jobId";
            cmd.Parameters.AddWithValue("@jobId", jobId);

            await using var reader = await cmd.ExecuteReaderAsync();
            if (!await reader.ReadAsync()) return null;

            // Returns null when the job has no checkpoint. UpdatedAt stays as the stored 'O' text.
            return new CheckpointData
            {
                JobId = reader.GetInt64(0),
                State = reader.GetString(1),
                ItemsCompleted = reader.GetInt32(2),
                PaymentsCompleted = reader.GetInt32(3),
                PrinterState = reader.IsDBNull(4) ? null : reader.GetString(4),
                UpdatedAt = reader.GetString(5)
            };
        });
    }

    internal async Task ClearCheckpointAsync(long jobId)
    {
        await ExecuteInLockAsync(async (conn) =>
        {
            await using var cmd = conn.CreateCommand();
            cmd.CommandText = "DELETE FROM checkpoints WHERE job_id = @jobId";
            cmd.Parameters.AddWithValue("@jobId", jobId);
            await cmd.ExecuteNonQueryAsync();
        });
    }

    public async Task CacheConfigAsync(string key, string value)
    {
        await ExecuteInLockAsync(async (conn) =>
        {
            await using var cmd = conn.CreateCommand();
            // This is an upsert on key, so the last value written for a key wins.
            cmd.CommandText = @"INSERT INTO config_cache (key, value, updated_at)
VALUES (@key, @value, @now)
ON CONFLICT(key) DO UPDATE SET value = @value, updated_at = @now";
            cmd.Parameters.AddWithValue("@key", key);
            cmd.Parameters.AddWithValue("@value", value);
            cmd.Parameters.AddWithValue("@now", UtcNow());
            await cmd.ExecuteNonQueryAsync();
        });
    }

    public async Task<string?> GetCachedConfigAsync(string key)
    {
        return await ExecuteInLockAsync(async (conn) =>
        {
            await using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT value FROM config_cache WHERE key = @key";
            cmd.Parameters.AddWithValue("@key", key);
            var result = await cmd.ExecuteScalarAsync();
            // A missing key gives null from ExecuteScalarAsync and so returns null.
            return result as string;
        });
    }

    // === Jobs Queue / History UI methods ===

    /// <summary>Get all jobs from local history, optionally filtered by status.</summary>
    public async Task<List<StoredJob>> GetAllJobsAsync(string? statusFilter = null,
        string? search = null, int limit = 200)
    {
        return await ExecuteInLockAsync(async (conn) =>
        {
            await using var cmd = conn.CreateCommand();
            var conditions = new List<string>();

            // Both null and "all" mean no status condition. "pending_sync" is a derived state
            // rather than a stored status, so it becomes its own condition; any other text must
            // match the status column exactly.
            if (!string.IsNullOrEmpty(statusFilter) && statusFilter != "all")
            {
                if (statusFilter == "pending_sync")
                    conditions.Add("status IN ('completed','failed') AND synced_at IS NULL");
                else
                    conditions.Add("status = @status");
                cmd.Parameters.AddWithValue("@status", statusFilter);
            }

            if (!string.IsNullOrEmpty(search))
            {
                // The term is wrapped in % for a substring match, so any % or _ it contains also
                // act as wildcards. SQLite's LIKE ignores case for ASCII letters. A NULL
                // fiscal_number simply fails that branch of the OR.
                conditions.Add("(remote_id LIKE @search OR document_type LIKE @search OR fiscal_number LIKE @search)");
                cmd.Parameters.AddWithValue("@search", $"%{search}%");
            }

            // Conditions are joined with AND. For example, "failed" with search "INV" gives WHERE
            // status = @status AND (remote_id LIKE @search OR …).
            var where = conditions.Count > 0 ? $"WHERE {string.Join(" AND ", conditions)}" : "";

            cmd.CommandText = $@"SELECT id, remote_id, idempotency_key, document_type, payload, status,
       fiscal_number, error_code, error_message, raw_response,
       attempt_count, max_attempts, created_at, updated_at, synced_at
FROM print_jobs
{where}
ORDER BY created_at DESC
LIMIT @limit";
            cmd.Parameters.AddWithValue("@limit", limit);

            var jobs = new List<StoredJob>();
            await using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
                jobs.Add(ReadJob(reader));
            return jobs;
        });
    }

    /// <summary>Get job counts by status.</summary>
    public async Task<JobStats> GetJobStatsAsync()
    {
        return await ExecuteInLockAsync(async (conn) =>
        {
            await using var cmd = conn.CreateCommand();
            // SUM over zero rows is NULL, so COALESCE turns each count to 0 on an empty table.
            // pending_sync overlaps completed and failed, so the counts need not add up to total.
            // For example, 3 completed with 1 unsynced plus 1 failed gives total 4 and
            // pending_sync 1.
            cmd.CommandText = @"SELECT
    COUNT(*) AS total,
    COALESCE(SUM(CASE WHEN status = 'completed' THEN 1 ELSE 0 END), 0) AS completed,
    COALESCE(SUM(CASE WHEN status = 'failed' THEN 1 ELSE 0 END), 0) AS failed,
    COALESCE(SUM(CASE WHEN status IN ('completed','failed') AND synced_at IS NULL THEN 1 ELSE 0 END), 0) AS pending_sync,
    COALESCE(SUM(CASE WHEN status = 'pending' THEN 1 ELSE 0 END), 0) AS pending,
    COALESCE(SUM(CASE WHEN status = 'printing' THEN 1 ELSE 0 END), 0) AS printing
FROM print_jobs";

            await using var reader = await cmd.ExecuteReaderAsync();
            // An aggregate with no GROUP BY always returns one row, so this fallback only guards
            // the read.
            if (!await reader.ReadAsync()) return new JobStats();

            return new JobStats
            {
                Total = reader.GetInt32(0),
                Completed = reader.GetInt32(1),
                Failed = reader.GetInt32(2),
                PendingSync = reader.GetInt32(3),
                Pending = reader.GetInt32(4),
                Printing = reader.GetInt32(5)
            };
        });
    }

    /// <summary>Retry a failed job by resetting it to pending.</summary>
    public async Task ResetForRetryAsync(long id)
    {
        await ExecuteInLockAsync(async (conn) =>
        {
            await using var cmd = conn.CreateCommand();
            // Only rows in 'failed' are changed, so calling this for any other status does
            // nothing. The attempt count restarts at 0 and the retry delay is cleared, which makes
            // the job due at once; the sync mark is cleared so its new result is reported.
            cmd.CommandText = @"UPDATE print_jobs
SET status = 'pending', attempt_count = 0,
    error_code = NULL, error_message = NULL, raw_response = NULL,
    next_retry_at = NULL, synced_at = NULL, updated_at = @now
WHERE id = @id AND status = 'failed'";
            cmd.Parameters.AddWithValue("@id", id);
            cmd.Parameters.AddWithValue("@now", UtcNow());
            await cmd.ExecuteNonQueryAsync();
        });
        // The message is logged whether or not the update matched a 'failed' row.
        _logger.LogInformation("Job {Id} reset for retry", id);
    }

    /// Purge old completed/synced jobs older than N days.
    public async Task<int> PurgeOldJobsAsync(int days)
    {
        return await ExecuteInLockAsync(async (conn) =>
        {
            await using var tx = conn.BeginTransaction();
            await using var cmd = conn.CreateCommand();

            // Only rows already reported are removed, so unsynced or still pending work survives
            // any purge.
            cmd.CommandText = @"DELETE FROM print_jobs
WHERE synced_at IS NOT NULL
  AND synced_at < @cutoff";
            // The cutoff is the current UTC time minus days. With days 30, anything synced more
            // than 30 days ago is deleted; with 0, every synced row stamped before now is deleted.
            // The string comparison is valid because both values use the same UTC 'O' format.
            cmd.Parameters.AddWithValue("@cutoff", DateTime.UtcNow.AddDays(-days).ToString("O"));
            var deleted = await cmd.ExecuteNonQueryAsync();

            await tx.CommitAsync();
            if (deleted > 0)
                _logger.LogInformation("Purged {Count} old jobs", deleted);
            return deleted;
        });
    }

    // === Bulk operations for cleanup ===

    /// <summary>Check if a job with the given remote_id already exists in local store.</summary>
    public async Task<bool> JobExistsByRemoteIdAsync(string remoteId)
    {
        // A null or empty id returns false without taking the lock or touching the database.
        if (string.IsNullOrEmpty(remoteId)) return false;
        return await ExecuteInLockAsync(async (conn) =>
        {
            await using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT 1 FROM print_jobs WHERE remote_id = @rid LIMIT 1";
            cmd.Parameters.AddWithValue("@rid", remoteId);
            var result = await cmd.ExecuteScalarAsync();
            return result != null;
        });
    }

    /// <summary>Delete jobs by status filter. Pass null/empty to delete ALL jobs.</summary>
    public async Task<int> DeleteJobsByStatusAsync(string? statusFilter)
    {
        return await ExecuteInLockAsync(async (conn) =>
        {
            await using var tx = conn.BeginTransaction();

            // First delete associated checkpoints
            await using var cmdCheckpoints = conn.CreateCommand();
            // This uses the same filter mapping as GetAllJobsAsync, where null, empty or "all"
            // means no condition and so every job is deleted.
            var where = string.IsNullOrEmpty(statusFilter) || statusFilter == "all"
                ? "" : statusFilter == "pending_sync"
                    ? "WHERE status IN ('completed','failed') AND synced_at IS NULL"
                    : "WHERE status = @status";
            // Checkpoints are deleted first because their subquery needs the job rows that the
            // next statement removes. Both statements share one transaction, so either both take
            // effect or neither does.
            cmdCheckpoints.CommandText = $"DELETE FROM checkpoints WHERE job_id IN (SELECT id FROM print_jobs {where})";
            if (where.Contains("@status"))
                cmdCheckpoints.Parameters.AddWithValue("@status", statusFilter);
            await cmdCheckpoints.ExecuteNonQueryAsync();

            // Then delete jobs
            await using var cmdJobs = conn.CreateCommand();
            cmdJobs.CommandText = $"DELETE FROM print_jobs {where}";
            if (where.Contains("@status"))
                cmdJobs.Parameters.AddWithValue("@status", statusFilter);

            // Only job rows are counted in the returned number; deleted checkpoints are not.
            var deleted = await cmdJobs.ExecuteNonQueryAsync();
            await tx.CommitAsync();

            _logger.LogInformation("Cleared {Count} jobs from local history (filter={Filter})",
                deleted, statusFilter ?? "all");
            return deleted;
        });
    }

    private async Task<SqliteConnection> GetConnectionAsync()
    {
        // A connection found closed or broken is disposed and replaced. Callers hold _lock here,
        // so two replacements cannot run at once.
        if (_conn is null or { State: ConnectionState.Broken or ConnectionState.Closed })
        {
            // Reopen if stale/broken/closed
            _conn?.Dispose();
            _conn = new SqliteConnection(_connectionString);
            await _conn.OpenAsync();
            await using var pragma = _conn.CreateCommand();
            // WAL mode is set on every new connection. SQLite keeps this mode in the database
            // file, so repeating it is harmless.
            pragma.CommandText = "PRAGMA journal_mode=WAL";
            await pragma.ExecuteNonQueryAsync();
        }
        return _conn;
    }

    /// <summary>
    /// Every database call goes through this method or its generic twin. It is not reentrant: an
    /// action that called another store method would wait forever on _lock. The finally block
    /// releases the lock even when the action throws.
    /// </summary>
    private async Task ExecuteInLockAsync(Func<SqliteConnection, Task> action)
    {
        await _lock.WaitAsync();
        try
        {
            var conn = await GetConnectionAsync();
            await action(conn);
        }
        finally
        {
            _lock.Release();
        }
    }

    private async Task<T> ExecuteInLockAsync<T>(Func<SqliteConnection, Task<T>> action)
    {
        await _lock.WaitAsync();
        try
        {
            var conn = await GetConnectionAsync();
            return await action(conn);
        }
        finally
        {
            _lock.Release();
        }
    }

    private static async Task ExecuteNonQueryAsync(SqliteConnection conn, string sql)
    {
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Reads by position, so it relies on every SELECT listing these 15 columns in exactly this
    /// order. next_retry_at is not read into the job.
    /// </summary>
    private static StoredJob ReadJob(SqliteDataReader reader) => new()
    {
        Id = reader.GetInt64(0),
        RemoteId = reader.IsDBNull(1) ? null : reader.GetString(1),
        IdempotencyKey = reader.IsDBNull(2) ? null : reader.GetString(2),
        DocumentType = reader.GetString(3),
        Payload = reader.GetString(4),
        Status = reader.GetString(5),
        FiscalNumber = reader.IsDBNull(6) ? null : reader.GetString(6),
        ErrorCode = reader.IsDBNull(7) ? null : reader.GetString(7),
        ErrorMessage = reader.IsDBNull(8) ? null : reader.GetString(8),
        RawResponse = reader.IsDBNull(9) ? null : reader.GetString(9),
        AttemptCount = reader.GetInt32(10),
        MaxAttempts = reader.GetInt32(11),
        CreatedAt = reader.GetString(12),
        UpdatedAt = reader.GetString(13),
        SyncedAt = reader.IsDBNull(14) ? null : reader.GetString(14)
    };

    /// <summary>
    /// Produces fixed-width UTC text of the form yyyy-MM-ddTHH:mm:ss.fffffffZ, whose string order
    /// matches time order.
    /// </summary>
    private static string UtcNow() => DateTime.UtcNow.ToString("O");

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // After disposal, any further call fails when ExecuteInLockAsync waits on the disposed
        // semaphore, which throws ObjectDisposedException.
        _conn?.Dispose();
        _lock.Dispose();
    }
}
