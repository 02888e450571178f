/*
 * Once the ready signal fires, each pass reports to the server every job the store lists for
 * syncing and marks each reported one synced. At most once a day the loop also asks the store to
 * purge, passing StorageConfig.PurgeAfterDays. A job whose report fails is only logged at debug
 * level and stays unsynced, so a later pass retries it. A pass that throws is logged and waits the
 * same 30 seconds.
 */
using MellaDex.Communication;
using MellaDex.Models;
using MellaDex.Storage;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace MellaDex.Services;

/// <summary>
/// Reports the results that could not be reported when their job ran, and once a day purges old
/// synced jobs.
/// </summary>
public class SyncWorker : BackgroundService
{
    private static readonly TimeSpan SyncInterval = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan PurgeInterval = TimeSpan.FromDays(1);

    private readonly ILogger<SyncWorker> _logger;
    private readonly LocalJobStore _store;
    private readonly ApiClient _api;
    private readonly AgentReadySignal _ready;
    private readonly StorageConfig _storage;

    public SyncWorker(ILogger<SyncWorker> logger, LocalJobStore store, ApiClient api,
        AgentReadySignal ready, IOptions<StorageConfig> storage)
    {
        _logger = logger;
        _store = store;
        _api = api;
        _ready = ready;
        _storage = storage.Value;
    }

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        // The store is initialized before the ready signal.
        await _ready.WaitAsync(ct);
        // MinValue makes the first pass purge at once.
        var lastPurge = DateTime.MinValue;
        while (!ct.IsCancellationRequested)
        {
            try
            {
                await SyncOnceAsync(ct);
                if (DateTime.UtcNow - lastPurge >= PurgeInterval)
                {
                    // Stamped before the purge, so a purge that throws is not tried again until a
                    // day later.
                    lastPurge = DateTime.UtcNow;
                    await _store.PurgeOldJobsAsync(_storage.PurgeAfterDays);
                }
                await Task.Delay(SyncInterval, ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Sync pass failed");
                await Task.Delay(SyncInterval, ct);
            }
        }
    }

    /// <summary>Reports each finished, unsynced job that has a server id, and marks it synced.</summary>
    internal async Task SyncOnceAsync(CancellationToken ct)
    {
        foreach (var job in await _store.GetJobsToSyncAsync())
        {
            // A job without a server id is skipped but not marked synced, so it is read again on
            // every pass.
            if (string.IsNullOrEmpty(job.RemoteId)) continue;
            try
            {
                // Any status other than "completed" is reported as a failure.
                await _api.ReportResultAsync(new PrintJobResult
                {
                    JobId = job.RemoteId,
                    Success = job.Status == "completed",
                    FiscalNumber = job.FiscalNumber,
                    ErrorMessage = job.ErrorMessage,
                }, ct);
                // Reached only after the report succeeded.
                await _store.MarkSyncedAsync(job.Id);
                _logger.LogInformation("Synced job {Id} (remote {RemoteId}) as {Status}", job.Id, job.RemoteId, job.Status);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogDebug(ex, "Could not sync job {Id}", job.Id);
            }
        }
    }
}
