/*
 * Runs one print job, records its outcome locally and then reports it to the server over REST.
 * ExecuteAsync saves a "started" checkpoint, picks the receipt, storno or report executor by job
 * type, writes "completed" or "failed" to the local job store and clears the checkpoint. Any
 * exception on that path is logged and a "failed" status is stored. The result is then sent by
 * ReportToRailsAsync, which marks the local job synced only after the API call returns. Errors in
 * reporting are logged and swallowed, so ExecuteAsync returns a result rather than throwing once
 * the job has run.
 */
using MellaDex.Communication;
using MellaDex.Models;
using MellaDex.Storage;
using Microsoft.Extensions.Logging;

namespace MellaDex.Executor;

/// <summary>
/// Runs a <see cref="PrintJob"/> against the fiscal printer and reports the
/// outcome to Rails. Errors thrown from the receipt/storno/report executors
/// flip the job to <c>failed</c> just like a printer-reported error.
/// </summary>
public class PrintJobExecutor
{
    private readonly ILogger<PrintJobExecutor> _logger;
    private readonly ReceiptExecutor _receiptExecutor;
    private readonly StornoExecutor _stornoExecutor;
    private readonly ReportExecutor _reportExecutor;
    private readonly LocalJobStore _jobStore;
    private readonly CheckpointStore _checkpointStore;
    private readonly ApiClient _api;

    public PrintJobExecutor(
        ILogger<PrintJobExecutor> logger,
        ReceiptExecutor receiptExecutor,
        StornoExecutor stornoExecutor,
        ReportExecutor reportExecutor,
        LocalJobStore jobStore,
        CheckpointStore checkpointStore,
        ApiClient api)
    {
        _logger            = logger;
        _receiptExecutor   = receiptExecutor;
        _stornoExecutor    = stornoExecutor;
        _reportExecutor    = reportExecutor;
        _jobStore          = jobStore;
        _checkpointStore   = checkpointStore;
        _api               = api;
    }

    public async Task<PrintJobResult> ExecuteAsync(PrintJob job, CancellationToken ct)
    {
        _logger.LogInformation("Executing job {Id} (remote={RemoteId}) type={Type}",
            job.Id, job.RemoteId, job.Type);

        PrintJobResult? result = null;
        try
        {
            // The local Id is parsed as a long here and in every store call, so a non-numeric Id
            // throws at this point, before anything is printed, and the job ends in the catch as a
            // failed result carrying the parse error.
            await _checkpointStore.SaveAsync(long.Parse(job.Id), "started", 0, 0, null);

            // Both spellings of the receipt and storno types go to the same executor. Report types
            // are checked through ReportExecutor.IsReportType before the fallback. An unknown type
            // prints nothing but still goes through the normal failed-status path below.
            result = job.Type switch
            {
                "receipt" or "fiscal_receipt" => await _receiptExecutor.ExecuteAsync(job, ct),
                "storno" or "storno_receipt"  => await _stornoExecutor.ExecuteAsync(job, ct),
                _ when ReportExecutor.IsReportType(job.Type) => await _reportExecutor.ExecuteAsync(job, ct),
                _ => new PrintJobResult { JobId = job.Id, Success = false, ErrorMessage = $"Unknown job type: {job.Type}" },
            };
            var status = result.Success ? "completed" : "failed";
            await _jobStore.UpdateJobStatusAsync(long.Parse(job.Id), status,
                result.FiscalNumber, null, result.ErrorMessage, null);
            // ClearAsync runs only when every earlier step in the try succeeds, so after any
            // exception the "started" checkpoint saved above remains in the store.
            await _checkpointStore.ClearAsync(long.Parse(job.Id));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to execute job {Id}", job.Id);
            // The catch also covers a failure in the status update itself, so that update is
            // attempted again with the exception text. A printed result is still the one reported.
            try { await _jobStore.UpdateJobStatusAsync(long.Parse(job.Id), "failed", null, null, ex.Message, null); }
            catch (Exception storeEx) { _logger.LogError(storeEx, "Failed to store the failure of job {Id}", job.Id); }
            // The result is still null here when the executor or the first checkpoint save threw.
            // A failed result is then built from the exception text, so the report below always
            // has a result.
            result ??= new PrintJobResult { JobId = job.Id, Success = false, ErrorMessage = ex.Message };
        }

        // Report back to Rails whenever the job has a remote id.
        if (!string.IsNullOrEmpty(job.RemoteId))
            await ReportToRailsAsync(job.RemoteId, result, ct);
        else
            _logger.LogWarning("Job {Id} has no RemoteId, skipping REST report", job.Id);

        return result;
    }

    /// <summary>
    /// Builds the update from the result. A failure is always sent with error code "PRINT_ERROR"
    /// and the error message in RawResponse, while a success sends the printer's raw response. Any
    /// exception, from the API call or from parsing the local id, is caught and logged as a
    /// warning, and the job is then not marked synced.
    /// </summary>
    private async Task ReportToRailsAsync(string remoteJobId, PrintJobResult result, CancellationToken ct)
    {
        try
        {
            var update = new JobStatusUpdate
            {
                JobId        = remoteJobId,
                Status       = result.Success ? "completed" : "failed",
                FiscalNumber = result.FiscalNumber,
                ErrorCode    = result.Success ? null : "PRINT_ERROR",
                RawResponse  = result.Success ? result.RawResponse : result.ErrorMessage,
            };

            _logger.LogInformation("Reporting job {JobId} status={Status} fiscal={Fiscal} via REST",
                remoteJobId, update.Status, update.FiscalNumber);

            await _api.UpdateJobStatusAsync(update, ct);

            // The synced flag is keyed by the local JobId from the result, not by the remote id
            // used for the API call.
            await _jobStore.MarkSyncedAsync(long.Parse(result.JobId));
            _logger.LogInformation("Job {JobId} result reported to Rails via REST", remoteJobId);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to report job {JobId} via REST, SyncWorker will retry", remoteJobId);
        }
    }
}
