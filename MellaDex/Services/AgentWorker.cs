using System.Text.Json;
using MellaDex.Communication;
using MellaDex.Printer;
using MellaDex.Recovery;
using MellaDex.Storage;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace MellaDex.Services;

/// <summary>
/// Agent lifecycle:
///   1. Connect printer
///   2. Recovery — resume / fail jobs that were mid-fiscalization
///   3. Wire events: WS job received → local queue → printer
///   4. Start ActionCable connection
///   5. Periodic heartbeat loop
///   6. Auto-update loop
///
/// This BackgroundService handles steps 1-2 and 4-6, then signals the app via
/// AgentReadySignal so the consumer knows it's safe to start processing.
/// </summary>
public class AgentWorker : BackgroundService
{
    private readonly ILogger<AgentWorker> _logger;
    private readonly ISynergyPrinter _printer;
    private readonly ActionCableClient _cable;
    private readonly ApiClient _api;
    private readonly LocalJobStore _jobStore;
    private readonly RecoveryService _recovery;
    private readonly AgentReadySignal _readySignal;
    private readonly FirstRunService _firstRun;
    private readonly IUpdateService _updateService;
    private readonly AgentGate _gate;

    private static readonly TimeSpan HeartbeatInterval = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan JobReconcileInterval = TimeSpan.FromSeconds(15);
    private static readonly TimeSpan BlockedRecheckInterval = TimeSpan.FromMinutes(2);
    private static readonly TimeSpan UpdateCheckInterval = TimeSpan.FromHours(6);
    /// <summary>
    /// Only tells the first connect apart from later reconnects for logging; both paths run the
    /// same reconcile.
    /// </summary>
    private bool _firstConnect = true;

    public AgentWorker(
        ILogger<AgentWorker> logger,
        ISynergyPrinter printer,
        ActionCableClient cable,
        ApiClient api,
        LocalJobStore jobStore,
        RecoveryService recovery,
        AgentReadySignal readySignal,
        FirstRunService firstRun,
        IUpdateService updateService,
        AgentGate gate)
    {
        _logger = logger;
        _printer = printer;
        _cable = cable;
        _api = api;
        _jobStore = jobStore;
        _recovery = recovery;
        _readySignal = readySignal;
        _firstRun = firstRun;
        _updateService = updateService;
        _gate = gate;
    }

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        _logger.LogInformation("AgentWorker starting");

        try
        {
            // 1. Initialize local store
            await _jobStore.InitializeAsync();

            // 1.5. First-run gate: if registration is needed, register with the
            // server and wait for approval before continuing.
            if (_firstRun.NeedsRegistration)
            {
                // Blocks all later steps, including the printer, recovery and the ready signal,
                // until approval arrives or ct is cancelled.
                await _firstRun.RegisterAndWaitForApprovalAsync(ct);
            }

            // 2. Connect to printer
            ConnectPrinter();

            // 3. Recovery — resume jobs that were mid-fiscalization
            await _recovery.RecoverAsync(ct);
            // Recovery must finish before SignalReady, so the consumer never picks up a job that
            // is still mid-fiscalization.
            _logger.LogInformation("Recovery complete");

            // 4. Signal the app immediately — consumer can process local queue now.
            _readySignal.SignalReady();

            // 5. Wire up WebSocket event handlers
            WireEvents(ct);

            // 6. Start ActionCable connection
            StartCable(ct);

            // 7. Main loop — heartbeat, reconcile and update checks.
            await RunMainLoopAsync(ct);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            _logger.LogInformation("AgentWorker shutting down");
        }
        catch (Exception ex)
        {
            // A failure before SignalReady would otherwise leave the app waiting forever in
            // AgentReadySignal.WaitAsync.
            _logger.LogError(ex, "AgentWorker fatal error");
            // Unblock the app so it doesn't hang forever waiting
            _readySignal.SignalReady();
        }
        finally
        {
            // Runs on every exit path, including cancellation and fatal errors.
            await ShutdownAsync();
        }
    }

    /// <summary>
    /// Start ActionCable as fire-and-forget. Main loop keeps going for heartbeats.
    /// </summary>
    private void StartCable(CancellationToken ct)
    {
        // The main loop keeps running without waiting for this task. Its exceptions are caught
        // inside, so none go unobserved.
        _ = Task.Run(async () =>
        {
            try
            {
                _logger.LogInformation("Starting ActionCable connection...");
                await _cable.ConnectAsync(ct);
                _logger.LogInformation("ActionCable connected, entering receive loop");
                await _cable.ReceiveLoopAsync(ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Normal shutdown
            }
            catch (InvalidOperationException ex) when (ex.Message.Contains("rejected"))
            {
                _logger.LogWarning("ActionCable subscription rejected — agent blocked");
                // The IsBlocked check keeps an existing block reason, such as one set by a
                // heartbeat, from being overwritten.
                if (!_gate.IsBlocked) _gate.Block(BlockReason.AgentDisabled);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "ActionCable failed: {Type}: {Message}", ex.GetType().Name, ex.Message);
            }
        }, ct);
    }

    private void ConnectPrinter()
    {
        try
        {
            _printer.Connect();
            var info = _printer.GetDiagnosticInfo();
            _logger.LogInformation("Printer connected: fw={FwVersion} date={FwDate} serial={Serial} country={Country}",
                info.FwVersion, info.FwDate, info.SerialNumber, info.Country);
        }
        catch (Exception ex)
        {
            // The agent keeps running without a printer so heartbeats and queueing still work.
            // Heartbeats then leave printer status null.
            _logger.LogError(ex, "Failed to connect to printer — continuing without printer");
        }
    }

    private void WireEvents(CancellationToken ct)
    {
        // Job received from server via ActionCable — enqueue locally
        _cable.OnPrintJobReceived += (msg) =>
        {
            _logger.LogInformation("WS: received job {JobId} type={Type}", msg.JobId, msg.DocumentType);
            // The insert runs off the event thread so a slow store write does not hold up the
            // receive loop.
            _ = Task.Run(async () =>
            {
                try
                {
                    var localId = await _jobStore.InsertJobAsync(msg);
                    // A non-positive id is treated as "not inserted", for example a duplicate, and
                    // is not logged.
                    if (localId > 0)
                        _logger.LogDebug("Enqueued job {JobId} as local id={Id}", msg.JobId, localId);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Failed to enqueue job {JobId}", msg.JobId);
                }
            }, ct);
        };

        // WebSocket connected — check REST API as safety net for missed jobs
        _cable.OnConnected += () =>
        {
            // Not awaited; OnCableConnectedAsync catches its own errors so a failed REST pull
            // never escapes the event.
            _ = Task.Run(async () =>
            {
                await OnCableConnectedAsync(ct);
            }, ct);
        };

        // Server config update pushed via WebSocket
        _cable.OnConfigUpdate += (config) =>
        {
            _logger.LogInformation("Config update received: version={Version}", config.ConfigVersion);
            _ = Task.Run(async () =>
            {
                try
                {
                    // The config is stored as serialized JSON under the "server_config" key.
                    await _jobStore.CacheConfigAsync("server_config", JsonSerializer.Serialize(config, JsonOpts.Default));
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Failed to cache config update");
                }
            }, ct);
        };

        // Pushed update check from server — apply immediately without waiting 6h
        _cable.OnCheckUpdate += () =>
        {
            _ = Task.Run(async () =>
            {
                try { await _updateService.CheckAndApplyAsync(ct); }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Pushed update check failed");
                }
            }, ct);
        };
    }

    /// <summary>
    /// Called on every WS connect (first and reconnect). Pulls pending jobs from
    /// REST as the canonical safety net — events may have been missed while disconnected.
    /// </summary>
    private async Task OnCableConnectedAsync(CancellationToken ct)
    {
        try
        {
            if (_firstConnect)
            {
                _firstConnect = false;
                _logger.LogInformation("First WS connect — pulling pending jobs from REST");
            }
            else
            {
                _logger.LogInformation("WS reconnected — syncing missed state");
            }
            await ReconcilePendingJobsAsync(ct);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to pull pending jobs from REST");
        }
    }

    /// <summary>
    /// Pull pending jobs from REST and enqueue any not already in the local store.
    /// Idempotent — JobExistsByRemoteIdAsync() guards against duplicates.
    /// </summary>
    private async Task ReconcilePendingJobsAsync(CancellationToken ct)
    {
        var jobs = await _api.GetPendingJobsAsync(ct);
        int added = 0;

        foreach (var job in jobs)
        {
            // The existence check and the insert are separate steps. A job inserted between them,
            // say from a WS event, is handled by InsertJobAsync's own result.
            if (!await _jobStore.JobExistsByRemoteIdAsync(job.JobId))
            {
                var localId = await _jobStore.InsertJobAsync(job);
                if (localId > 0)
                {
                    added++;
                    _logger.LogDebug("REST: enqueued job {JobId} as local id={Id}", job.JobId, localId);
                }
            }
        }

        if (added > 0)
            _logger.LogInformation("Reconciled {Count} pending job(s) from REST", added);
    }

    private async Task RunMainLoopAsync(CancellationToken ct)
    {
        // Heartbeat, job reconcile and update check each run on their own interval.
        // Job reconcile is a safety net against missed WS events.
        var lastHeartbeat = DateTime.MinValue;
        var lastUpdateCheck = DateTime.MinValue;
        var lastReconcile = DateTime.MinValue;

        while (!ct.IsCancellationRequested)
        {
            var now = DateTime.UtcNow;

            // While blocked we only poll slowly for restored access; otherwise the
            // normal heartbeat cadence applies.
            var heartbeatInterval = _gate.IsBlocked ? BlockedRecheckInterval : HeartbeatInterval;

            // Heartbeat (awaited inline).
            if (now - lastHeartbeat >= heartbeatInterval)
            {
                // The timestamp is set before the call, so a slow or failing heartbeat still waits
                // a full interval before retrying.
                lastHeartbeat = now;
                _logger.LogDebug("Sending heartbeat...");
                await SendHeartbeatAsync(ct);
            }

            // Periodic REST reconcile — only when allowed to run (gate open).
            if (!_gate.IsBlocked && now - lastReconcile >= JobReconcileInterval)
            {
                lastReconcile = now;
                try { await ReconcilePendingJobsAsync(ct); }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
                catch (Exception ex) { _logger.LogDebug(ex, "Periodic job reconcile failed"); }
            }

            // Update check — fire-and-forget so downloads/applying don't block
            // heartbeats.
            if (now - lastUpdateCheck >= UpdateCheckInterval)
            {
                lastUpdateCheck = now;
                _ = Task.Run(async () =>
                {
                    try { await CheckForUpdatesAsync(ct); }
                    catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
                    catch (Exception ex) { _logger.LogWarning(ex, "Periodic update check failed"); }
                }, ct);
            }

            // Ticks every second, so each interval is accurate only to about a second.
            await Task.Delay(TimeSpan.FromSeconds(1), ct);
        }
    }

    private async Task SendHeartbeatAsync(CancellationToken ct)
    {
        try
        {
            // Gather printer status if printer is connected
            PrinterStatus? printerStatus = null;
            if (_printer.IsConnected)
            {
                try { printerStatus = _printer.GetStatus(); }
                catch (Exception ex) { _logger.LogDebug(ex, "Failed to get printer status for heartbeat"); }
            }

            // Try WebSocket first, fall back to REST API
            if (_cable.IsConnected)
            {
                await _cable.SendHeartbeatAsync(printerStatus, ct);
            }
            else
            {
                // The REST path is used only when the cable is down, and its response can also
                // deliver queued jobs.
                var response = await _api.SendHeartbeatAsync(printerStatus, ct);

                // If heartbeat response contains queued jobs, enqueue them locally
                foreach (var job in response.QueuedJobs)
                {
                    // These inserts skip the JobExistsByRemoteIdAsync check and rely on
                    // InsertJobAsync to reject duplicates.
                    await _jobStore.InsertJobAsync(job);
                }
            }

            // Heartbeat succeeded. If we were blocked, clear the block and bring
            // the WS connection back up.
            if (_gate.Clear())
            {
                _logger.LogInformation("Access restored — resuming normal operation");
                StartCable(ct);
            }
        }
        catch (AgentBlockedException ex)
        {
            // Deactivated/disabled — pause all operations.
            var reason = AgentGate.FromCode(ex.Code);
            // Block returns true only on the transition into blocked, which keeps repeated
            // rejections from flooding the log.
            if (_gate.Block(reason))
            {
                _logger.LogWarning("Agent blocked by server: {Code} — {Message}. Pausing until access is restored.",
                    ex.Code, ex.Message);
            }
            // Subsequent heartbeats continue at the slow recheck interval until one
            // succeeds, at which point Clear() fires above.
        }
        catch (Exception ex)
        {
            // Ordinary heartbeat failures leave the gate unchanged and are retried on the next
            // interval.
            _logger.LogDebug(ex, "Heartbeat failed");
        }
    }

    private async Task CheckForUpdatesAsync(CancellationToken ct)
    {
        await _updateService.CheckAndApplyAsync(ct);
    }

    private async Task ShutdownAsync()
    {
        _logger.LogInformation("Shutting down AgentWorker");

        // The cable is disconnected first so no new jobs arrive while the printer is being
        // released.
        try { await _cable.DisconnectAsync(); }
        catch (Exception ex) { _logger.LogDebug(ex, "Error disconnecting ActionCable"); }

        try { _printer.Disconnect(); }
        catch (Exception ex) { _logger.LogDebug(ex, "Error disconnecting printer"); }
    }
}
