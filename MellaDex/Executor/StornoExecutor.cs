/*
 * Prints a refund (storno) receipt from a job's JSON payload, following the same flow as a sale:
 * open the storno receipt, register each item, subtotal, apply the listed payments, cover any
 * shortfall in cash, then close. Before each stage a checkpoint records the phase and the current
 * item and payment indexes. If anything throws after the receipt is opened, the catch block
 * tenders the remaining balance in cash, closes the receipt and rethrows the original exception.
 * The returned fiscal number is the printer's last document number, read after the close.
 */
using System.Text.Json;
using MellaDex.Communication;
using MellaDex.Models;
using MellaDex.Printer;
using MellaDex.Storage;
using Microsoft.Extensions.Logging;

namespace MellaDex.Executor;

public class StornoExecutor
{
    private readonly ILogger<StornoExecutor> _logger;
    private readonly ISynergyPrinter _printer;
    private readonly CheckpointStore _checkpointStore;

    public StornoExecutor(
        ILogger<StornoExecutor> logger,
        ISynergyPrinter printer,
        CheckpointStore checkpointStore)
    {
        _logger = logger;
        _printer = printer;
        _checkpointStore = checkpointStore;
    }

    /// <summary>
    /// Executes a fiscal refund (storno) receipt: opens storno, registers items,
    /// pays, closes. Saves a checkpoint before each step. If an error occurs after
    /// the receipt is opened, the open receipt is paid in cash and closed so the
    /// printer doesn't get stuck.
    /// </summary>
    public async Task<PrintJobResult> ExecuteAsync(PrintJob job, CancellationToken ct)
    {
        // A non-numeric id throws FormatException before any checkpoint or printer call, whereas
        // an unparsable payload returns a failed result instead.
        var jobId = long.Parse(job.Id);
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

        // These flags choose the cleanup path. receiptOpened is set only after OpenStornoReceipt
        // returns. paymentStarted is set just before each Payment call, so a Payment that throws
        // still counts as started.
        bool receiptOpened = false;
        bool paymentStarted = false;

        try
        {
            // Step 0: Save checkpoint — about to open receipt
            await _checkpointStore.SaveAsync(jobId, "opening", 0, 0);

            // Step 1: Open storno receipt
            _logger.LogInformation("Job {Id}: opening storno receipt", job.Id);
            _printer.OpenStornoReceipt(op.Code, op.Password, op.TillNumber);
            receiptOpened = true;

            // Step 2: Register each sale item (same flow as regular sale)
            for (int i = 0; i < payload.Items.Count; i++)
            {
                var item = payload.Items[i];
                // The checkpoint for item i is saved before that item is registered, so "items"
                // with index i means the items before i were sent. The save after the loop uses
                // the item count to mark every item done.
                await _checkpointStore.SaveAsync(jobId, "items", i, 0);
                _printer.RegisterSale(item.Description, item.TaxGroup, item.Price,
                    item.Quantity, item.DiscountPercent, item.MkProduct);
            }
            await _checkpointStore.SaveAsync(jobId, "items", payload.Items.Count, 0);

            // Step 3: Subtotal
            var sub = _printer.Subtotal(false, false);
            // The subtotal is divided by 100 before use, e.g. 12345 becomes 123.45; remainingMkd
            // then tracks what is still owed.
            decimal remainingMkd = sub.SubTotal / 100m;

            // Step 4: Payments
            for (int i = 0; i < payload.Payments.Count; i++)
            {
                // This is checked before the checkpoint, so once nothing remains no further
                // "paying" checkpoint is written and the later payments are skipped.
                if (remainingMkd <= 0) break;

                var pay = payload.Payments[i];
                await _checkpointStore.SaveAsync(jobId, "paying",
                    payload.Items.Count, i);

                // An empty mode string falls back to 'P', the mode the code treats as cash; only
                // the first character of the mode is sent.
                var mode = pay.Mode.Length > 0 ? pay.Mode[0] : 'P';
                var paymentAmount = pay.Amount;
                // Only modes other than 'P' are capped. With 80.00 remaining, a card payment of
                // 100.00 is sent as 80.00, while a 'P' payment of 100.00 is sent in full.
                if (mode != 'P' && paymentAmount > remainingMkd)
                {
                    paymentAmount = remainingMkd;
                }

                paymentStarted = true;
                var result = _printer.Payment(paymentAmount, mode);
                // 'R' marks the receipt as fully paid and stops the loop. 'D' replaces the
                // remainder with the printer's reported amount. Any other code leaves remainingMkd
                // unchanged for the next payment.
                if (result.PaidCode == 'R')
                {
                    remainingMkd = 0;
                    break;
                }
                else if (result.PaidCode == 'D')
                {
                    remainingMkd = result.Amount;
                }
            }

            if (remainingMkd > 0)
            {
                paymentStarted = true;
                _printer.Payment(remainingMkd, 'P');
            }

            // Step 5: Close storno receipt
            await _checkpointStore.SaveAsync(jobId, "closing",
                payload.Items.Count, payload.Payments.Count);
            _printer.CloseStornoReceipt();
            var stornoDocNum = _printer.GetLastDocumentNumber();
            var stornoStr = stornoDocNum.ToString("D6");
            _logger.LogInformation("Job {Id}: storno closed, doc #{Doc}", job.Id, stornoStr);

            return new PrintJobResult
            {
                JobId = job.Id,
                Success = true,
                FiscalNumber = stornoStr
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Job {Id}: storno printing failed", job.Id);

            // Close the open storno receipt so the printer doesn't get stuck.
            if (receiptOpened)
            {
                try
                {
                    _logger.LogWarning("Job {Id}: voiding open storno receipt after error", job.Id);
                    if (paymentStarted)
                    {
                        // Payments were started — receipt is past registering phase
                        var trxInfo = _printer.GetTransactionStatus();
                        // After payments have begun, the remainder comes from the printer's
                        // transaction status. For example, Amount 5000 and TenderAmount 2000 leave
                        // 30.00 to pay in cash.
                        var remainingToTender = (trxInfo.Amount - trxInfo.TenderAmount) / 100m;
                        if (remainingToTender > 0)
                        {
                            _printer.Payment(remainingToTender, 'P');
                        }
                        else
                        {
                            // When nothing is left to pay, a failing zero payment is swallowed so
                            // the close below is still attempted.
                            try { _printer.Payment(0m, 'P'); } catch { /* ignore */ }
                        }
                    }
                    else
                    {
                        // With no payment sent yet, the full subtotal is paid in cash, or a zero
                        // payment is sent when the subtotal is zero.
                        var sub = _printer.Subtotal(false, false);
                        var subtotalMkd = sub.SubTotal / 100m;
                        if (subtotalMkd > 0)
                        {
                            _printer.Payment(subtotalMkd, 'P');
                        }
                        else
                        {
                            _printer.Payment(0m, 'P');
                        }
                    }
                    _printer.CloseStornoReceipt();
                    _logger.LogInformation("Job {Id}: open storno receipt voided", job.Id);
                }
                catch (Exception closeEx)
                {
                    // Cleanup failures are logged and swallowed so the rethrow below reports the
                    // original error.
                    _logger.LogError(closeEx, "Job {Id}: failed to void open storno receipt", job.Id);
                }
            }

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
