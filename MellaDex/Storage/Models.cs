/*
 * Plain data classes for the local job store: a stored print job that keeps its message as a JSON
 * payload, which GetMessage turns back into a PrintJobMessage; a set of job counts; and a per-job
 * checkpoint holding counts of completed items and payments.
 */
using System.Text.Json;
using MellaDex.Communication;

namespace MellaDex.Storage;

// ── Stored job ──────────────────────────────────────────────

public class StoredJob
{
    public long Id { get; set; }
    public string? RemoteId { get; set; }
    /// <summary>
    /// The null! only silences the nullable warning, so a new instance holds null here until the
    /// key is assigned.
    /// </summary>
    public string IdempotencyKey { get; set; } = null!;
    public string DocumentType { get; set; } = "";
    /// <summary>
    /// GetMessage reads this JSON with JsonOpts.Default, so whatever writes it must use matching
    /// options.
    /// </summary>
    public string Payload { get; set; } = "";
    /// <summary>
    /// A new job starts as "pending" with AttemptCount 0 against a default MaxAttempts of 3.
    /// </summary>
    public string Status { get; set; } = "pending";
    public string? FiscalNumber { get; set; }
    public string? ErrorCode { get; set; }
    public string? ErrorMessage { get; set; }
    public string? RawResponse { get; set; }
    public int AttemptCount { get; set; }
    public int MaxAttempts { get; set; } = 3;
    /// <summary>
    /// Timestamps are kept as strings, so these classes do no date parsing.
    /// </summary>
    public string CreatedAt { get; set; } = "";
    public string UpdatedAt { get; set; } = "";
    public string? SyncedAt { get; set; }

    /// <summary>
    /// Deserialize the stored JSON payload into the original PrintJobMessage.
    /// </summary>
    public PrintJobMessage GetMessage() =>
        JsonSerializer.Deserialize<PrintJobMessage>(Payload, JsonOpts.Default)!;
}

// ── Job stats ───────────────────────────────────────────────

public class JobStats
{
    public int Total { get; set; }
    public int Completed { get; set; }
    public int Failed { get; set; }
    public int PendingSync { get; set; }   // completed but fiscal_number not yet synced with server
    public int Pending { get; set; }
    public int Printing { get; set; }
}

// ── Checkpoint ──────────────────────────────────────────────

public class CheckpointData
{
    public long JobId { get; set; }
    public string State { get; set; } = "";
    public int ItemsCompleted { get; set; }
    public int PaymentsCompleted { get; set; }
    public string? PrinterState { get; set; }
    public string UpdatedAt { get; set; } = "";
}
