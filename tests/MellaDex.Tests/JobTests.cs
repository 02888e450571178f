/*
 * Drives the job executor against a scripted serial port. It covers fiscal and storno receipts, a
 * failed payment, the SY-250 command set, reports, an unreachable server, and the job store's
 * duplicate and retry rules. Each test builds a Rig, scripts replies per command byte, queues a
 * JSON job, then checks the frames written, the result, the stored row and the HTTP status report.
 * Written frames are picked by byte 3, the command byte these tests compare.
 */
using System.Globalization;
using System.Net;
using MellaDex.Communication;

namespace MellaDex.Tests;

public class JobTests
{
    /// <summary>A printer that keeps the receipt's balance and answers payments from it.</summary>
    private static void SellingPrinter(Rig rig, decimal total)
    {
        // due starts at the receipt total and drops with each payment.
        var due = total;
        rig.Port.Handlers[0x30] = _ => "5,2";
        rig.Port.Handlers[0x55] = _ => "5,3";
        // For a total of 30 the reply is "3000,0,3000,0,0", with amounts in hundredths.
        rig.Port.Handlers[0x33] = _ => $"{total * 100:0},0,{total * 100:0},0,0";
        rig.Port.Handlers[0x35] = data =>
        {
            // With a total of 30, C15.00 leaves 15 and replies D1500, then P20.00 leaves -5 and
            // replies R500.
            due -= decimal.Parse(data[1..], CultureInfo.InvariantCulture);
            return due > 0 ? $"D{due * 100:0}" : $"R{-due * 100:0}";
        };
        // The first field, 42, comes back as fiscal number 000042.
        rig.Port.Handlers[0x38] = _ => "42,100";
        // 107 is the number the storno test expects, as 000107.
        rig.Port.Handlers[0x71] = _ => "107";
    }

    /// <summary>
    /// The items add up to 12.50 × 2 + 5 = 30, the total SellingPrinter is given; the payments add
    /// to 35, so the second one leaves 5 of change. The Cyrillic descriptions exercise the CP1251
    /// encoding.
    /// </summary>
    private const string Receipt = """
        {"job_id":"r-1","idempotency_key":"k-1","document_type":"fiscal_receipt",
         "operator":{"code":1,"password":"1","till_number":1},
         "items":[{"description":"Кафе","tax_group":"A","price":"12.50","quantity":2},
                  {"description":"Вода","tax_group":"B","price":5}],
         "payments":[{"mode":"C","amount":15},{"mode":"P","amount":20}]}
        """;

    [Fact]
    public async Task FiscalReceipt_IsPrinted_StoredAndReportedWithThePrinterNumber()
    {
        using var rig = new Rig();
        SellingPrinter(rig, 30m);
        var job = await rig.QueueAsync(Receipt);

        var result = await rig.Executor.ExecuteAsync(job, CancellationToken.None);

        Assert.True(result.Success, result.ErrorMessage);
        Assert.Equal("000042", result.FiscalNumber);
        // The sale frame holds the description in CP1251 and a tab, then the byte 0xC0, then
        // price*quantity as text.
        var sale = ScriptedPort.Data(rig.Port.Written.First(f => f[3] == 0x31));
        Assert.Equal([.. MellaDex.Printer.SynergyProtocol.Cp1251.GetBytes("Кафе\t"), 0xC0, .. "12.50*2"u8.ToArray()], sale);
        var payments = rig.Port.Written.Where(f => f[3] == 0x35).Select(f => System.Text.Encoding.ASCII.GetString(ScriptedPort.Data(f)));
        // Each payment is sent as its mode letter and the amount with two decimals, in the order
        // given.
        Assert.Equal(["C15.00", "P20.00"], payments);

        var stored = (await rig.Store.GetAllJobsAsync()).Single();
        Assert.Equal(("completed", "000042"), (stored.Status, stored.FiscalNumber));
        // The report reached the server, so the stored job is marked synced, and its checkpoint is
        // gone.
        Assert.NotNull(stored.SyncedAt);
        Assert.Null(await rig.Checkpoints.LoadAsync(stored.Id));
        var report = rig.Http.Requests.Single();
        // The status goes to the job's server id, r-1, under the Rig's base URL.
        Assert.Equal("http://127.0.0.1:9/api/v1/agent/print_jobs/r-1/status", report.Request.RequestUri!.ToString());
        Assert.Contains("\"fiscal_number\":\"000042\"", report.Body);
    }

    [Fact]
    public async Task StornoReceipt_UsesTheStornoCommands_AndReportsTheLastDocumentNumber()
    {
        using var rig = new Rig();
        SellingPrinter(rig, 30m);
        var job = await rig.QueueAsync(Receipt.Replace("fiscal_receipt", "storno_receipt"));

        var result = await rig.Executor.ExecuteAsync(job, CancellationToken.None);

        Assert.Equal("000107", result.FiscalNumber);
        // 0x55 and 0x56 are used and neither 0x30 nor 0x38, so the number 107 can only have come
        // from the 0x71 reply.
        Assert.Contains(rig.Port.Written, f => f[3] == 0x55);
        Assert.Contains(rig.Port.Written, f => f[3] == 0x56);
        Assert.DoesNotContain(rig.Port.Written, f => f[3] == 0x30 || f[3] == 0x38);
    }

    [Fact]
    public async Task FailedPayment_ClosesTheOpenReceiptWithCash_AndFailsTheJob()
    {
        using var rig = new Rig();
        SellingPrinter(rig, 30m);
        // Paying the C part sets bit 0x01 in the first status byte; the executor must report the
        // error and settle the receipt.
        rig.Port.Handlers[0x35] = d => { if (d.StartsWith('C')) rig.Port.Status[0] = 0x01; return ""; };
        // The 0x4C reply clears the bit again; its third field, 3000 hundredths, is the 30.00 the
        // closing payment must carry.
        rig.Port.Handlers[0x4C] = _ => { rig.Port.Status[0] = 0; return "1,2,3000,0"; };
        var job = await rig.QueueAsync(Receipt);

        var result = await rig.Executor.ExecuteAsync(job, CancellationToken.None);

        Assert.False(result.Success);
        Assert.Contains("syntax error", result.ErrorMessage);
        var last = rig.Port.Written.TakeLast(2).Select(f => (f[3], System.Text.Encoding.ASCII.GetString(ScriptedPort.Data(f))));
        // The last two frames are a payment of the full 30.00, then 0x38 with no data.
        Assert.Equal([((byte)0x35, "P30.00"), ((byte)0x38, "")], last);
        Assert.Equal("failed", (await rig.Store.GetAllJobsAsync()).Single().Status);
        // The failure is still reported to the server.
        Assert.Contains("\"status\":\"failed\"", rig.Http.Requests.Single().Body);
    }

    [Fact]
    public async Task Sy250_PrintsAFiscalReceipt_WithThePfReceiptCommands()
    {
        using var rig = new Rig(sy250: true);
        SellingPrinter(rig, 30m);
        var result = await rig.Executor.ExecuteAsync(await rig.QueueAsync(Receipt), default);

        Assert.Equal("000042", result.FiscalNumber);
        // One frame per step: 0x30 once, 0x31 for each of the two items, 0x33, 0x35 for each of
        // the two payments, then 0x38.
        Assert.Equal([0x30, 0x31, 0x31, 0x33, 0x35, 0x35, 0x38], rig.Port.Written.Select(f => f[3]));
    }

    [Fact]
    public async Task Sy250_RefusesWhatItHasNoCommandFor_AndRoutesFmReportsToItsOwn()
    {
        using var rig = new Rig(sy250: true);
        Assert.False(rig.Printer.Supports(MellaDex.Printer.PrinterOperation.DiagnosticReport));
        // The refusal comes before any frame is written.
        var diagnostic = await rig.Executor.ExecuteAsync(await rig.QueueAsync("""{"job_id":"d","document_type":"diagnostic"}"""), default);
        Assert.Equal("DiagnosticReport is not available on the SY-250", diagnostic.ErrorMessage);
        Assert.Empty(rig.Port.Written);

        // On the SY-250 this report goes out as 0x5F.
        rig.Printer.FmDetailedByNumberReport(1, 2);
        rig.Port.Handlers[0x40] = _ => "77,141226";
        // 77, the first field of the 0x40 reply, is the last document number.
        Assert.Equal(77, rig.Printer.GetLastDocumentNumber());
        Assert.Equal([0x5F, 0x40], rig.Port.Written.Select(f => f[3]));
    }

    [Fact]
    public async Task Reports_ReturnWhatThePrinterCounted_AndAReportWithoutDatesFails()
    {
        using var rig = new Rig();
        rig.Port.Handlers[0x45] = d => d == "0" ? "17,100.00,200.00,0,0" : "";
        // Echoes the command data d as CashSum 400 + d and ServOut -d. The cash_out of 150 shows
        // CashSum 250.00 and ServOut 150.00, so it is sent as -150.
        rig.Port.Handlers[0x46] = d => $"0,{400m + decimal.Parse(d, CultureInfo.InvariantCulture)},500.00,{-decimal.Parse(d, CultureInfo.InvariantCulture)}";

        var z = await rig.Executor.ExecuteAsync(await rig.QueueAsync("""{"job_id":"z","document_type":"z_report"}"""), default);
        // The first field, 17, is the fiscal number, and RawResponse labels all five reply fields.
        Assert.Equal(("17", "Closure=17,TotalA=100.00,TotalB=200.00,TotalC=0,TotalD=0"), (z.FiscalNumber, z.RawResponse));

        var cashOut = await rig.Executor.ExecuteAsync(await rig.QueueAsync(
            """{"job_id":"c","document_type":"cash_out","report_params":{"amount":"150"}}"""), default);
        // The first reply field, 0, appears as ExitCode=P.
        Assert.Equal("ExitCode=P,CashSum=250.00,ServIn=500.00,ServOut=150.00", cashOut.RawResponse);

        var fm = await rig.Executor.ExecuteAsync(await rig.QueueAsync("""{"job_id":"f","document_type":"fm_short_by_date"}"""), default);
        Assert.False(fm.Success);
        Assert.Contains("requires start_date and end_date", fm.ErrorMessage);
        // The missing dates are caught before 0x4F is written.
        Assert.DoesNotContain(rig.Port.Written, f => f[3] == 0x4F);
    }

    [Fact]
    public async Task UnreachableServer_LeavesTheResultForSync()
    {
        using var rig = new Rig();
        rig.Port.Handlers[0x45] = _ => "";
        // Every status report gets 502.
        rig.Http.Respond = (_, _) => new HttpResponseMessage(HttpStatusCode.BadGateway);

        var x = await rig.Executor.ExecuteAsync(await rig.QueueAsync("""{"job_id":"x","document_type":"x_report"}"""), default);

        Assert.True(x.Success);
        // Printing still succeeds, and the result waits in the sync list under server id x.
        Assert.Equal("x", (await rig.Store.GetJobsToSyncAsync()).Single().RemoteId);
    }

    [Fact]
    public async Task Store_SkipsADuplicateKey_ClaimsOnce_AndHoldsARetryUntilItsTime()
    {
        using var rig = new Rig();
        var msg = new PrintJobMessage { JobId = "a", IdempotencyKey = "same", DocumentType = "x_report" };
        var id = await rig.Store.InsertJobAsync(msg);
        // A second insert with the same idempotency key is skipped and returns -1.
        Assert.Equal(-1, await rig.Store.InsertJobAsync(msg));

        var claimed = await rig.Store.GetNextPendingJobAsync();
        // Claiming moves the job to printing and counts the attempt.
        Assert.Equal((id, "printing", 1), (claimed!.Id, claimed.Status, claimed.AttemptCount));
        // A claimed job cannot be claimed again.
        Assert.Null(await rig.Store.GetNextPendingJobAsync());

        // A retry time one minute ahead holds the job; one second in the past releases it, and the
        // new claim counts attempt 2.
        await rig.Store.ResetToPendingAsync(id, DateTime.UtcNow.AddMinutes(1));
        Assert.Null(await rig.Store.GetNextPendingJobAsync());
        await rig.Store.ResetToPendingAsync(id, DateTime.UtcNow.AddSeconds(-1));
        Assert.Equal(2, (await rig.Store.GetNextPendingJobAsync())!.AttemptCount);
    }
}
