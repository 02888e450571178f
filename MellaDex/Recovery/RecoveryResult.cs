using MellaDex.Printer;

namespace MellaDex.Recovery;

/// <summary>
/// Result of the post-crash reconciliation worker.
/// </summary>
public class RecoveryResult
{
    /// <summary>
    /// Defaults to the enum's zero member when the worker never assigns it.
    /// </summary>
    public RecoveryAction Action { get; set; }
    public long? StuckJobId { get; set; }
    public long? RequeuedJobId { get; set; }
    public string? FiscalNumber { get; set; }
    public string? ErrorMessage { get; set; }
    public string? CheckpointState { get; set; }

    /// <summary>
    /// True when the stuck receipt job traces back to a storno
    /// (standalone or circulation-step) and therefore needs a storno
    /// follow-up before recovery is complete.
    /// </summary>
    public bool IsStornoReceipt { get; set; }

    /// <summary>
    /// Both snapshots are optional, so consumers must handle a result that carries neither.
    /// </summary>
    public PrinterStatus? PrinterStatus { get; set; }
    public TransactionInfo? TransactionStatus { get; set; }
}
