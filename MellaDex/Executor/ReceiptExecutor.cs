using System.Text.Json;
using MellaDex.Communication;
using MellaDex.Models;
using MellaDex.Printer;
using MellaDex.Storage;
using Microsoft.Extensions.Logging;

namespace MellaDex.Executor;

/// <summary>
/// Prints one sale receipt per job against the fiscal printer, recording a checkpoint phase before
/// each printer step so progress can be traced after a failure.
/// </summary>
public class ReceiptExecutor
{
    private readonly ILogger<ReceiptExecutor> _logger;
    private readonly ISynergyPrinter _printer;
    private readonly CheckpointStore _checkpointStore;

    public ReceiptExecutor(
        ILogger<ReceiptExecutor> logger,
        ISynergyPrinter printer,
        CheckpointStore checkpointStore)
    {
        _logger = logger;
        _printer = printer;
        _checkpointStore = checkpointStore;
    }

    /// <summary>
    /// Executes a fiscal sale receipt: opens, registers items, pays, closes.
    /// Saves a checkpoint before each step. If an error occurs after the receipt
    /// is opened, the open receipt is paid in cash and closed so the printer
    /// doesn't get stuck.
    /// </summary>
    public async Task<PrintJobResult> ExecuteAsync(PrintJob job, CancellationToken ct)
    {
        // Throws if the job id is not a whole number, before any checkpoint is written or the
        // printer is touched.
        var jobId = long.Parse(job.Id);
        // A null payload means an empty or unparseable body; it is reported as a failed result
        // rather than thrown, so nothing was printed.
        var payload = DeserializePayload(job);
        if (payload == null)
        {
            return new PrintJobResult
            {
                JobId = job.Id,
                Success = false,
                ErrorMessage = "Failed to parse job payload"
            };
        }

        var op = payload.Operator;

        // These flags choose the recovery path in the catch block: nothing to close, close with
        // the full subtotal, or close with whatever remains untendered.
        bool receiptOpened = false;
        bool paymentStarted = false;

        try
        {
            // Step 0: Save checkpoint — about to open receipt
            await _checkpointStore.SaveAsync(jobId, "opening", 0, 0);

            // Step 1: Open receipt
            _logger.LogInformation("Job {Id}: opening receipt op={Op} till={Till}",
                job.Id, op.Code, op.TillNumber);
            _printer.OpenReceipt(op.Code, op.Password, op.TillNumber);
            // Set only after OpenReceipt returns, so a failure inside the open call itself never
            // triggers the close-out.
            receiptOpened = true;

            // Step 2: Register each sale item
            for (int i = 0; i < payload.Items.Count; i++)
            {
                var item = payload.Items[i];
                // The checkpoint records the index of the item about to be registered, so an index
                // of N means items 0 to N-1 went through.
                await _checkpointStore.SaveAsync(jobId, "items", i, 0);

                _logger.LogInformation("Job {Id}: sale \"{Desc}\" {Tax} {Price}*{Qty}",
                    job.Id, item.Description, item.TaxGroup, item.Price, item.Quantity);
                _printer.RegisterSale(item.Description, item.TaxGroup, item.Price,
                    item.Quantity, item.DiscountPercent, item.MkProduct);
            }
            // Saving the item count marks every item as registered, even when the list is empty.
            await _checkpointStore.SaveAsync(jobId, "items", payload.Items.Count, 0);

            // Step 3: Subtotal
            var sub = _printer.Subtotal(false, false);
            // The printer reports the subtotal in hundredths; for example 123450 becomes 1234.50
            // MKD.
            decimal remainingMkd = sub.SubTotal / 100m;
            _logger.LogInformation("Job {Id}: subtotal={Total} MKD", job.Id, remainingMkd);

            // Step 4: Payments
            for (int i = 0; i < payload.Payments.Count; i++)
            {
                // Determine how much to pay (capped to remaining for non-cash modes)
                var pay = payload.Payments[i];

                // Stops sending further tenders once the total is covered, so extra payment
                // entries in the payload are ignored.
                if (remainingMkd <= 0) break;

                await _checkpointStore.SaveAsync(jobId, "paying",
                    payload.Items.Count, i);

                // An empty mode string falls back to cash ('P').
                var mode = pay.Mode.Length > 0 ? pay.Mode[0] : 'P';
                var paymentAmount = pay.Amount;

                // Cap non-cash payments to what's left — card/voucher etc.
                // must not exceed the receipt total or the printer will
                // internally add a Cash eRecord for the overpayment.
                if (mode != 'P' && paymentAmount > remainingMkd)
                {
                    _logger.LogInformation("Job {Id}: capping {Mode} payment {Requested} to remaining {Remaining}",
                        job.Id, mode, paymentAmount, remainingMkd);
                    paymentAmount = remainingMkd;
                }

                _logger.LogInformation("Job {Id}: payment {Mode} {Amount}", job.Id, mode, paymentAmount);
                // Set before the call, so a payment that throws part-way still takes the close-out
                // path that asks the printer how much was tendered.
                paymentStarted = true;
                var result = _printer.Payment(paymentAmount, mode);

                // 'R' means the total is covered and any change was given; 'D' means there is
                // still a balance to pay.
                if (result.PaidCode == 'R')
                {
                    remainingMkd = 0;
                    _logger.LogInformation("Job {Id}: fully paid, change={Change}", job.Id, result.Amount);
                    break;
                }
                else if (result.PaidCode == 'D')
                {
                    // After a 'D' the printer's figure replaces the local count. It is used
                    // directly in MKD, unlike the subtotal, which is divided by 100.
                    remainingMkd = result.Amount;
                    _logger.LogInformation("Job {Id}: underpaid, remaining={Remaining}", job.Id, remainingMkd);
                }
            }

            // Cover any shortfall with cash payment.
            if (remainingMkd > 0)
            {
                _logger.LogWarning("Job {Id}: payments didn't cover total, paying remaining {Remaining} as cash",
                    job.Id, remainingMkd);
                paymentStarted = true;
                _printer.Payment(remainingMkd, 'P');
            }

            // Step 5: Close receipt
            await _checkpointStore.SaveAsync(jobId, "closing",
                payload.Items.Count, payload.Payments.Count);
            var closeResult = _printer.CloseReceipt();
            // Zero-padded to six digits, so fiscal receipt 42 is reported as "000042".
            var fiscalStr = closeResult.FiscalReceiptCount.ToString("D6");
            _logger.LogInformation("Job {Id}: receipt closed, fiscal #{Fiscal}", job.Id, fiscalStr);

            return new PrintJobResult
            {
                JobId = job.Id,
                Success = true,
                FiscalNumber = fiscalStr
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Job {Id}: receipt printing failed", job.Id);

            // Close the open receipt so the printer doesn't get stuck.
            // The job is still marked failed.
            if (receiptOpened)
            {
                try
                {
                    _logger.LogWarning("Job {Id}: voiding open receipt after error", job.Id);
                    // If payments were already started, the receipt is past the
                    // registering phase — paying remaining as cash is the only valid way to close it.
                    // If payments haven't started, pay full amount as cash to close.
                    if (paymentStarted)
                    {
                        // Check transaction status to see how much was already tendered
                        var trxInfo = _printer.GetTransactionStatus();
                        // Amount and tendered amount come back in hundredths; for example (50000 -
                        // 30000) / 100 leaves 200.00 to pay in cash.
                        var remainingToTender = (trxInfo.Amount - trxInfo.TenderAmount) / 100m;
                        if (remainingToTender > 0)
                        {
                            _logger.LogWarning("Job {Id}: paying remaining {Amount} as cash to close stuck receipt",
                                job.Id, remainingToTender);
                            _printer.Payment(remainingToTender, 'P');
                        }
                        else
                        {
                            // Already paid everything — send a 0 payment to trigger closure
                            try { _printer.Payment(0m, 'P'); } catch { /* ignore */ }
                        }
                    }
                    else
                    {
                        // No payments were attempted — pay subtotal as cash to close
                        var sub = _printer.Subtotal(false, false);
                        var subtotalMkd = sub.SubTotal / 100m;
                        if (subtotalMkd > 0)
                        {
                            _logger.LogWarning("Job {Id}: paying full {Amount} as cash to close stuck receipt",
                                job.Id, subtotalMkd);
                            _printer.Payment(subtotalMkd, 'P');
                        }
                        else
                        {
                            _printer.Payment(0m, 'P');
                        }
                    }
                    // Any failure in the close-out is logged and swallowed, so the original
                    // exception is the one rethrown.
                    _printer.CloseReceipt();
                    _logger.LogInformation("Job {Id}: open receipt voided", job.Id);
                }
                catch (Exception closeEx)
                {
                    _logger.LogError(closeEx, "Job {Id}: failed to void open receipt — printer may need manual intervention", job.Id);
                }
            }

            // Rethrows the original error, so the job fails even when the receipt was closed
            // successfully.
            throw;
        }
    }

    private PrintJobMessage? DeserializePayload(PrintJob job)
    {
        if (string.IsNullOrEmpty(job.RawPayload)) return null;
        try
        {
            return JsonSerializer.Deserialize<PrintJobMessage>(job.RawPayload, JsonOpts.Default);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to deserialize payload for job {Id}", job.Id);
            return null;
        }
    }
}
