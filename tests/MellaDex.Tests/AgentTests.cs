/*
 * Exercises the agent's job path end to end and in parts. An engine pulls a job from a loopback
 * HTTP server and prints it on a pseudo-terminal printer, the job consumer retries with its delay
 * against the store, and the sync worker reports stored results. These tests write the shared
 * settings file, so the "settings" collection keeps them from running in parallel with the
 * communication tests that write it too.
 */
using System.Collections.Concurrent;
using MellaDex.Communication;
using MellaDex.Hosting;
using MellaDex.Models;
using MellaDex.Services;
using MellaDex.Storage;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;

namespace MellaDex.Tests;

[Collection("settings")]
public class AgentTests
{
    [Fact]
    public async Task Engine_PullsAJobOnStart_PrintsIt_AndReportsTheResult()
    {
        using var printer = new PtyPrinter();
        // Command 0x45 answers only data "0"; the first field of its reply, 8, is the fiscal
        // number the status report must carry at the end.
        printer.Script.Handlers[0x45] = d => d == "0" ? "8,10.00,0,0,0" : "";
        var reports = new ConcurrentQueue<string>();
        using var server = new LoopbackServer("api/v1");
        // Every request is answered: pending_jobs gets the one z_report job, all others get an
        // empty object, and bodies sent to a path ending in /status are kept as reports.
        server.Handle = async ctx =>
        {
            var body = await new StreamReader(ctx.Request.InputStream).ReadToEndAsync();
            if (ctx.Request.Url!.AbsolutePath.EndsWith("/status")) reports.Enqueue(body);
            await LoopbackServer.Reply(ctx, ctx.Request.Url.AbsolutePath.EndsWith("pending_jobs")
                ? """[{"action":"print_job","job_id":"77","payload":{"job_id":"77","idempotency_key":"z-77","document_type":"z_report"}}]"""
                : "{}");
        };
        // The cable URL points at a port this test serves nothing on, so the job can reach the
        // engine only through the pending_jobs pull.
        File.WriteAllText(AppPaths.SettingsPath, $$$"""
            {"Agent":{"Token":"t","MachineId":"m","ApiUrl":"{{{server.Url}}}","SaasUrl":"ws://127.0.0.1:9/cable",
                      "ComPort":"{{{printer.Path}}}","PrinterModel":"PF550"},
             "Storage":{"DatabasePath":"{{{TestEnv.TempDb()}}}"}}
            """);
        var engine = new AgentEngine();
        var started = 0;
        engine.StateChanged += () => started++;

        await engine.StartAsync();
        try
        {
            // Waits up to 200 × 100 ms, about 20 s, for the first status report; the asserts below
            // fail if none came.
            for (int i = 0; i < 200 && reports.IsEmpty; i++) await Task.Delay(100);
            Assert.Equal(1, started);
            Assert.True(engine.Printer!.IsConnected);
        }
        finally { await engine.StopAsync(); }

        // Single also proves the job was reported once.
        Assert.Contains("\"status\":\"completed\",\"fiscal_number\":\"8\"", Assert.Single(reports));
        // Stopping the engine releases its job store.
        Assert.Null(engine.JobStore);
    }

    [Fact]
    public async Task Consumer_RetriesAFailedJobAfterItsDelay_UntilTheAttemptsRunOut()
    {
        using var rig = new Rig();
        // MaxAttempts 2 leaves room for one retry, and the 60 s base delay keeps the retried job
        // out of reach until the test moves its time back.
        var retry = new RetryConfig { MaxAttempts = 2, BaseDelayMs = 60_000, MaxDelayMs = 90_000 };
        var consumer = new JobConsumer(NullLogger<JobConsumer>.Instance, rig.Store, rig.Executor,
            new AgentReadySignal(), new AgentGate(), Options.Create(retry));
        await rig.Store.InsertJobAsync(new PrintJobMessage { JobId = "f", DocumentType = "fm_short_by_number" });

        await consumer.ProcessAsync((await rig.Store.GetNextPendingJobAsync())!, default);
        var retried = (await rig.Store.GetAllJobsAsync()).Single();
        // The failure was reported; the retry's own result is left for sync again.
        Assert.Equal(("pending", null), (retried.Status, retried.SyncedAt));
        // The retry is due in 60 s, so nothing is claimable yet.
        Assert.Null(await rig.Store.GetNextPendingJobAsync());

        // Setting the retry time one second in the past makes the job claimable at once.
        await rig.Store.ResetToPendingAsync((await rig.Store.GetAllJobsAsync()).Single().Id, DateTime.UtcNow.AddSeconds(-1));
        var second = (await rig.Store.GetNextPendingJobAsync())!;
        await consumer.ProcessAsync(second, default);
        // The second claim raised AttemptCount to 2, which equals MaxAttempts, so this failure is
        // final.
        Assert.Equal(("failed", 2), ((await rig.Store.GetAllJobsAsync()).Single().Status, second.AttemptCount));

        // Attempt 1 gets the 60 s base, attempt 2 is held at the 90 s maximum, and the default
        // config gives 4 s for attempt 3.
        Assert.Equal(TimeSpan.FromSeconds(60), JobConsumer.RetryDelay(retry, 1));
        Assert.Equal(TimeSpan.FromSeconds(90), JobConsumer.RetryDelay(retry, 2));
        Assert.Equal(TimeSpan.FromSeconds(4), JobConsumer.RetryDelay(new RetryConfig(), 3));
    }

    [Fact]
    public async Task Sync_ReportsUnsyncedResultsThatHaveAServerId()
    {
        using var rig = new Rig();
        // Only the second job has a server id, r-5; the first is local.
        var local = await rig.Store.InsertJobAsync(new PrintJobMessage { DocumentType = "x_report" });
        var remote = await rig.Store.InsertJobAsync(new PrintJobMessage { JobId = "r-5", DocumentType = "x_report" });
        await rig.Store.UpdateJobStatusAsync(local, "completed");
        await rig.Store.UpdateJobStatusAsync(remote, "failed", errorMessage: "paper out");
        var sync = new SyncWorker(NullLogger<SyncWorker>.Instance, rig.Store, rig.Api, new AgentReadySignal(),
            Options.Create(new StorageConfig()));

        await sync.SyncOnceAsync(default);

        // Exactly one request: the local result is not sent, as it has no server id to report
        // under.
        var (request, body) = rig.Http.Requests.Single();
        Assert.EndsWith("print_jobs/r-5/status", request.RequestUri!.AbsolutePath);
        Assert.Contains("\"status\":\"failed\"", body);
        Assert.Contains("paper out", body);
        // The local job stays in the sync list, while the reported one leaves it.
        Assert.Equal([local], (await rig.Store.GetJobsToSyncAsync()).Select(j => j.Id));
    }
}
