using Microsoft.Extensions.Logging;
using MellaDex.Printer;
using MellaDex.Storage;

namespace MellaDex.Recovery;

/// <summary>
/// Crash recovery service. Runs at startup before the agent accepts new jobs.
/// Inspects printer status and local checkpoint state to determine whether
/// an interrupted fiscal operation needs to be voided or completed.
///
/// Recovery strategy (in priority order):
/// 1. If printer has an open receipt (IsReceiptOpen / IsStornoOpen):
///    a. Load checkpoint for the stuck job
///    b. If checkpoint shows payment was completed, close the receipt
///    c. Otherwise, tender the remaining amount and close the receipt
///    d. Mark job as failed with RECOVERED_* error code, and re-queue it only when the closed
///       receipt held no sale (otherwise that sale is already fiscalized)
/// 2. If printer is fine but a job is stuck in "printing":
///    a. Use the checkpoint, the last document number and daily sums to reconcile the job
///    b. Mark stuck job as completed (if reconciled) or failed
/// </summary>
public class RecoveryService
{
    private readonly ILogger<RecoveryService> _logger;
    private readonly CheckpointStore _checkpointStore;
    private readonly LocalJobStore _jobStore;
    private readonly ISynergyPrinter _printer;

    public RecoveryResult LastResult { get; private set; } = new();

    public RecoveryService(
        ILogger<RecoveryService> logger,
        CheckpointStore checkpointStore,
        LocalJobStore jobStore,
        ISynergyPrinter printer)
    {
        _logger = logger;
        _checkpointStore = checkpointStore;
        _jobStore = jobStore;
        _printer = printer;
    }

    /// <summary>
    /// Run recovery — call before starting the relay loop.
    /// </summary>
    public async Task RecoverAsync(CancellationToken ct)
    {
        _logger.LogInformation("Running crash recovery check");
        var result = new RecoveryResult();

        try
        {
            // A failure in Connect or in the status reads falls into the catch blocks below, so
            // recovery ends with an Error result instead of throwing.
            if (!_printer.IsConnected)
            {
                _printer.Connect();
            }

            var status = _printer.GetStatus();
            result.PrinterStatus = status;
            _logger.LogInformation("Printer status: {Status}", status);

            var txStatus = _printer.GetTransactionStatus();
            result.TransactionStatus = txStatus;
            _logger.LogDebug("Transaction: open={Open} items={Items} amount={Amount}",
                txStatus.IsOpen, txStatus.ItemCount, txStatus.Amount);

            // Only IsReceiptOpen chooses the branch. The storno flag is read later to decide which
            // close call to use.
            if (status.IsReceiptOpen)
            {
                await RecoverOpenReceiptAsync(status, txStatus, result);
            }
            else
            {
                await RecoverClosedStateAsync(result);
            }
        }
        catch (FiscalPrinterException ex)
        {
            _logger.LogError(ex, "Printer error during recovery");
            result.Action = RecoveryAction.Error;
            result.ErrorMessage = ex.Message;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Unexpected error during recovery");
            result.Action = RecoveryAction.Error;
            result.ErrorMessage = ex.Message;
        }

        // LastResult is replaced on every call, including when recovery fails, so it always
        // reflects the most recent run.
        LastResult = result;
        LogSummary(result);
    }

    /// <summary>
    /// Printer has an open receipt — determine if we should void it.
    /// </summary>
    private async Task RecoverOpenReceiptAsync(
        PrinterStatus status, TransactionInfo txStatus, RecoveryResult result)
    {
        bool isStorno = status.IsStornoOpen;
        result.IsStornoReceipt = isStorno;

        _logger.LogWarning("Open {Type} receipt found: items={Items} amount={Amount}",
            isStorno ? "storno" : "fiscal", txStatus.ItemCount, txStatus.Amount);

        // Find the job that was being printed
        var stuckJob = await _jobStore.GetJobForRecoveryAsync();

        // With no matching job, the receipt is voided but no job row is updated or requeued.
        if (stuckJob != null)
        {
            result.StuckJobId = stuckJob.Id;

            // Check if we have a checkpoint
            var checkpoint = await _checkpointStore.LoadAsync(stuckJob.Id);

            if (checkpoint != null)
            {
                result.CheckpointState = checkpoint.State;
                await RecoverWithCheckpointAsync(stuckJob, checkpoint, isStorno, result);
            }
            else
            {
                // No checkpoint — extreme edge case (crash between StartReceipt and first save).
                // Void the open receipt and fail the job (re-queued only if the receipt held no sale).
                _logger.LogWarning(
                    "Job {Id} stuck with no checkpoint — voiding receipt",
                    stuckJob.Id);

                // If the void throws here, the job stays as it was and recovery ends with Error.
                VoidOpenReceipt(isStorno);
                await FailAndRequeueAsync(stuckJob, "RECOVERED_NO_CHECKPOINT", result);
                result.Action = RecoveryAction.VoidAndRequeue;
            }
        }
        else
        {
            // Orphaned open receipt with no matching job — void it.
            _logger.LogWarning("Orphaned open receipt — voiding");
            VoidOpenReceipt(isStorno);
            result.Action = RecoveryAction.VoidOrphaned;
        }
    }

    /// <summary>
    /// Recovery based on checkpoint state.
    /// If checkpoint says payment was completed (state=paying or closing),
    /// close the receipt properly. Otherwise, void.
    /// </summary>
    private async Task RecoverWithCheckpointAsync(
        StoredJob job,
        CheckpointData checkpoint,
        bool isStorno,
        RecoveryResult result)
    {
        _logger.LogWarning(
            "Recovering job {Id}: state={State} items={Items} payments={Payments}",
            job.Id, checkpoint.State,
            checkpoint.ItemsCompleted, checkpoint.PaymentsCompleted);

        // Only "paying" and "closing" lead to a close attempt. Every other state string, including
        // an unexpected one, takes the void path.
        if (checkpoint.State is "paying" or "closing")
        {
            // Payment was completed before crash — close the receipt in printer
            _logger.LogInformation(
                "Checkpoint near completion ({State}) — closing receipt",
                checkpoint.State);

            try
            {
                if (isStorno)
                    _printer.CloseStornoReceipt();
                else
                    _printer.CloseReceipt();

                // Retrieve the fiscal number
                var fiscalNumber = _printer.GetLastDocumentNumber().ToString();

                // The job status is written before the checkpoint is cleared. A failure between
                // the two steps leaves the checkpoint in place.
                await _jobStore.UpdateJobStatusAsync(
                    job.Id, "completed",
                    fiscalNumber: fiscalNumber);
                await _checkpointStore.ClearAsync(job.Id);

                result.Action = RecoveryAction.Completed;
                result.FiscalNumber = fiscalNumber;

                _logger.LogInformation(
                    "Job {Id} recovered as completed, fiscal={Fiscal}",
                    job.Id, fiscalNumber);
            }
            catch (FiscalPrinterException ex)
            {
                // Close failed — void instead
                _logger.LogWarning(ex,
                    "Failed to close receipt for job {Id} — voiding", job.Id);

                // If the close after payment fails, voiding is the fallback. If the void's own
                // close also fails, that exception leaves this method and ends recovery with
                // Error.
                VoidOpenReceipt(isStorno);
                await FailAndRequeueAsync(job, "RECOVERED_CLOSE_FAILED", result);
                result.Action = RecoveryAction.VoidAndRequeue;
            }
        }
        else
        {
            // Payment not completed — void the receipt
            _logger.LogWarning(
                "Job {Id} partially complete (state={State}) — voiding receipt",
                job.Id, checkpoint.State);

            VoidOpenReceipt(isStorno);
            await FailAndRequeueAsync(job, "RECOVERED_VOID", result);
            result.Action = RecoveryAction.VoidAndRequeue;
        }
    }

    /// <summary>
    /// Printer has no open receipt (Closed status). Check if any jobs are stuck in "printing".
    /// This handles the race where agent crashed but printer already closed/voided.
    /// </summary>
    private async Task RecoverClosedStateAsync(RecoveryResult result)
    {
        var stuckJob = await _jobStore.GetJobForRecoveryAsync();

        if (stuckJob == null)
        {
            _logger.LogInformation("No recovery needed — printer idle, no stuck jobs");
            result.Action = RecoveryAction.NoneNeeded;
            return;
        }

        _logger.LogWarning(
            "Job {Id} stuck in 'printing' but no open receipt — attempting reconciliation",
            stuckJob.Id);

        result.StuckJobId = stuckJob.Id;
        var checkpoint = await _checkpointStore.LoadAsync(stuckJob.Id);

        // Get the last fiscal document number
        try
        {
            int lastDoc = _printer.GetLastDocumentNumber();
            var sums = _printer.GetDailySums();

            _logger.LogInformation(
                "Printer: lastDoc={Doc} dailyTotal={Total} fiscCount={Fisc} stornoCount={Storno}",
                lastDoc, sums.Total, sums.FiscalCount, sums.StornoCount);

            // A fiscal_receipt or storno_receipt is taken as completed only when its checkpoint
            // shows the close was sent; the last document is then its own.
            if (stuckJob.DocumentType is "fiscal_receipt" or "storno_receipt"
                && (sums.FiscalCount + sums.StornoCount > 0) && checkpoint?.State == "closing")
            {
                var fiscalNumber = lastDoc.ToString();
                await _jobStore.UpdateJobStatusAsync(
                    stuckJob.Id, "completed",
                    fiscalNumber: fiscalNumber);
                await _checkpointStore.ClearAsync(stuckJob.Id);
                result.Action = RecoveryAction.Reconciled;
                result.FiscalNumber = fiscalNumber;

                _logger.LogInformation(
                    "Job {Id} reconciled as completed, fiscal={Fiscal}",
                    stuckJob.Id, fiscalNumber);
            }
            else if (stuckJob.DocumentType is "z_report" or "x_report")
            {
                await _jobStore.UpdateJobStatusAsync(
                    stuckJob.Id, "completed");
                await _checkpointStore.ClearAsync(stuckJob.Id);
                result.Action = RecoveryAction.Reconciled;

                _logger.LogInformation(
                    "Job {Id} (report) reconciled as completed", stuckJob.Id);
            }
            else
            {
                // Unknown — mark as failed for manual review
                await _jobStore.UpdateJobStatusAsync(
                    stuckJob.Id, "failed",
                    errorCode: "UNKNOWN_OUTCOME",
                    errorMessage: "Requires manual review");
                await _checkpointStore.ClearAsync(stuckJob.Id);
                result.Action = RecoveryAction.ManualReview;

                _logger.LogWarning(
                    "Job {Id} requires manual review — unknown outcome", stuckJob.Id);
            }
        }
        catch (FiscalPrinterException ex)
        {
            // Reading the last document number or the daily sums failed. The job is still closed
            // out as failed so that later runs do not see it as stuck.
            _logger.LogWarning(ex,
                "Could not reconcile job {Id} — marking for review", stuckJob.Id);

            await _jobStore.UpdateJobStatusAsync(
                stuckJob.Id, "failed",
                errorCode: "RECOVERY_ERROR",
                errorMessage: ex.Message);
            await _checkpointStore.ClearAsync(stuckJob.Id);
            result.Action = RecoveryAction.ManualReview;
        }
    }

    // -- Helpers --

    private void VoidOpenReceipt(bool isStorno)
    {
        // Tender the receipt (pay the remaining balance)
        try
        {
            decimal amount;
            // A failed status read must not stop the void, so the balance falls back to zero
            // instead of aborting.
            try
            {
                var txStatus = _printer.GetTransactionStatus();
                // Amount and TenderAmount are treated as hundredths. For example, 1250 owed and
                // 1000 tendered gives (1250 - 1000) / 100 = 2.50 to pay before closing.
                amount = (txStatus.Amount - txStatus.TenderAmount) / 100m;
            }
            catch (FiscalPrinterException ex)
            {
                _logger.LogDebug(ex, "Could not read transaction status during void — tendering 0");
                amount = 0m;
            }

            // A balance of zero or less, or a failed status read, still sends a zero payment, so
            // the close below is always attempted.
            _printer.Payment(amount > 0 ? amount : 0m, 'P');
        }
        catch (FiscalPrinterException ex)
        {
            // Payment may fail if already fully tendered
            _logger.LogDebug(ex, "Payment during void failed — may already be paid");
        }

        // Close the receipt
        try
        {
            if (isStorno)
                _printer.CloseStornoReceipt();
            else
                _printer.CloseReceipt();
        }
        catch (FiscalPrinterException ex)
        {
            _logger.LogError(ex,
                "Failed to close receipt during void — printer may need manual intervention");
            // Rethrowing sends the failure up to RecoverAsync, where it is recorded as
            // RecoveryAction.Error. Callers that void first, such as FailAndRequeueAsync, then
            // never run, so the job and its checkpoint are left untouched.
            throw;
        }
    }

    private async Task FailAndRequeueAsync(StoredJob job, string errorCode, RecoveryResult result)
    {
        // The original job is marked failed before the copy is inserted, so only the new row
        // remains pending.
        await _jobStore.UpdateJobStatusAsync(
            job.Id, "failed",
            errorCode: errorCode,
            errorMessage: $"Crash recovery: {errorCode}");
        await _checkpointStore.ClearAsync(job.Id);

        // The void closes the receipt by paying it, which fiscalizes any sale on it, so only a
        // receipt that held no sale is printed again. Otherwise, or with no message, RequeuedJobId
        // keeps its default while the job stays failed.
        var msg = job.GetMessage();
        if (msg != null && result.TransactionStatus?.ItemCount == 0)
        {
            // Use empty key to bypass the stable-hash guard — we want a fresh job,
            // not a duplicate-rejection. The receipt closed above held no sale,
            // so this is a genuinely new print attempt.
            msg.IdempotencyKey = "";
            // The requeued copy gets its own row id, and the summary logs it next to the original.
            long newId = await _jobStore.InsertJobAsync(msg);
            result.RequeuedJobId = newId;
            _logger.LogInformation(
                "Re-queued job as {NewId} (original={OldId}, error={Error})",
                newId, job.Id, errorCode);
        }
    }

    private void LogSummary(RecoveryResult result)
    {
        _logger.LogInformation(
            "Recovery summary: action={Action} stuckJob={StuckJob} requeued={Requeued} fiscal={Fiscal} error={Error}",
            result.Action, result.StuckJobId, result.RequeuedJobId,
            result.FiscalNumber, result.ErrorMessage);
    }
}
