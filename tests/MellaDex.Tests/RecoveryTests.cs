/*
 * Tests how RecoveryService handles a job left claimed mid-print, choosing its action from the
 * saved checkpoint stage and whether the printer reports an open receipt. StuckAsync builds a Rig
 * whose scripted printer answers the transaction, close and related commands, then queues and
 * claims one job, optionally saves a checkpoint and connects the printer. Each test runs
 * RecoverAsync once and checks LastResult, the stored jobs and the frames written.
 */
using MellaDex.Communication;
using MellaDex.Recovery;
using Microsoft.Extensions.Logging.Abstractions;

namespace MellaDex.Tests;

public class RecoveryTests
{
    private static async Task<(Rig, RecoveryService, long)> StuckAsync(string? checkpoint, bool receiptOpen, string type = "fiscal_receipt")
    {
        var rig = new Rig();
        // Bit 3 of status byte 2 marks the receipt as open.
        rig.Port.Status[2] = (byte)(receiptOpen ? 0x08 : 0);
        rig.Port.Handlers[0x4C] = _ => receiptOpen ? "1,1,1000,400" : "0,0,0,0";
        // The handler clears that bit before ScriptedPort builds the reply, so the answer to 0x38
        // itself already reports the receipt closed.
        rig.Port.Handlers[0x38] = _ => { rig.Port.Status[2] = 0; return "9,9"; };
        rig.Port.Handlers[0x71] = _ => "9";
        rig.Port.Handlers[0x43] = _ => "100.00,0,1,0";
        var id = await rig.Store.InsertJobAsync(new PrintJobMessage { JobId = "s", DocumentType = type });
        // Claiming the job takes it off the pending queue, so recovery finds it mid-print rather
        // than waiting.
        await rig.Store.GetNextPendingJobAsync();
        if (checkpoint != null) await rig.Checkpoints.SaveAsync(id, checkpoint, 1, 1);
        rig.Printer.Connect();
        return (rig, new RecoveryService(NullLogger<RecoveryService>.Instance, rig.Checkpoints, rig.Store, rig.Printer), id);
    }

    [Fact]
    public async Task OpenReceiptPastPayment_IsClosed_AndTheJobCompleted()
    {
        var (rig, recovery, id) = await StuckAsync("paying", receiptOpen: true);
        using var _ = rig;
        await recovery.RecoverAsync(default);

        Assert.Equal(RecoveryAction.Completed, recovery.LastResult.Action);
        var job = (await rig.Store.GetAllJobsAsync()).Single();
        // The fiscal number "9" is read from the scripted printer, and the checkpoint is removed
        // once the job is completed.
        Assert.Equal(("completed", "9"), (job.Status, job.FiscalNumber));
        Assert.Null(await rig.Checkpoints.LoadAsync(id));
    }

    [Theory]
    [InlineData("1,1,1000,400", "P6.00", false)] // the void fiscalizes the sale, so it is not printed again
    [InlineData("1,0,0,0", "P0.00", true)]
    public async Task OpenReceiptBeforePayment_IsVoidedWithTheBalance_AndRequeuedOnlyWhenItHeldNoSale(
        string transaction, string payment, bool requeued)
    {
        var (rig, recovery, id) = await StuckAsync("items", receiptOpen: true);
        using var _ = rig;
        // With the sale answer, the void pays "P6.00" and nothing is requeued; with "1,0,0,0" it
        // pays "P0.00" and a new pending job is added.
        rig.Port.Handlers[0x4C] = _ => transaction;
        await recovery.RecoverAsync(default);

        Assert.Equal(RecoveryAction.VoidAndRequeue, recovery.LastResult.Action);
        // Byte 3 of a written frame is its command, and Data strips the framing to leave the
        // payment text.
        Assert.Contains(rig.Port.Written, f => f[3] == 0x35 && System.Text.Encoding.ASCII.GetString(ScriptedPort.Data(f)) == payment);
        var jobs = await rig.Store.GetAllJobsAsync();
        Assert.Equal("RECOVERED_VOID", jobs.Single(j => j.Id == id).ErrorCode);
        Assert.Equal(requeued, recovery.LastResult.RequeuedJobId != null);
        Assert.Equal(requeued ? 2 : 1, jobs.Count);
        if (requeued) Assert.Equal("pending", jobs.Single(j => j.Id == recovery.LastResult.RequeuedJobId).Status);
    }

    [Theory]
    [InlineData("fiscal_receipt", "closing", RecoveryAction.Reconciled, "completed")]
    [InlineData("fiscal_receipt", "items", RecoveryAction.ManualReview, "failed")]
    [InlineData("cash_in", null, RecoveryAction.ManualReview, "failed")]
    public async Task JobStuckInPrinting_WithTheReceiptClosed_IsReconciledOrLeftForReview(string type, string? checkpoint, RecoveryAction action, string status)
    {
        // With no receipt open, a "closing" checkpoint gets the job reconciled as completed, while
        // an "items" checkpoint or a cash_in job without one is failed for manual review.
        var (rig, recovery, _) = await StuckAsync(checkpoint, receiptOpen: false, type);
        using var __ = rig;
        await recovery.RecoverAsync(default);

        Assert.Equal(action, recovery.LastResult.Action);
        Assert.Equal(status, (await rig.Store.GetAllJobsAsync()).Single().Status);
    }

    [Fact]
    public async Task OrphanedOpenReceipt_IsVoided()
    {
        var (rig, recovery, id) = await StuckAsync(null, receiptOpen: true);
        using var _ = rig;
        // Marking the job completed leaves the open receipt with no job behind it.
        await rig.Store.UpdateJobStatusAsync(id, "completed");
        await recovery.RecoverAsync(default);

        Assert.Equal(RecoveryAction.VoidOrphaned, recovery.LastResult.Action);
        // The orphaned receipt is handled by sending 0x38.
        Assert.Contains(rig.Port.Written, f => f[3] == 0x38);
    }
}
