using MellaDex.Executor;
using MellaDex.Models;
using MellaDex.Storage;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace MellaDex.Services;

/// <summary>
/// Prints the local queue once AgentWorker signals readiness: takes the next pending job while the
/// agent is not blocked, runs it, and puts a failed job with attempts left back for a later retry.
/// </summary>
public class JobConsumer : BackgroundService
{
    private readonly ILogger<JobConsumer> _logger;
    private readonly LocalJobStore _store;
    private readonly PrintJobExecutor _executor;
    private readonly AgentReadySignal _ready;
    private readonly AgentGate _gate;
    private readonly RetryConfig _retry;

    /// <summary>Wait before looking again when the queue is empty or the agent is blocked.</summary>
    internal TimeSpan IdleDelay { get; set; } = TimeSpan.FromSeconds(1);

    public JobConsumer(ILogger<JobConsumer> logger, LocalJobStore store, PrintJobExecutor executor,
        AgentReadySignal ready, AgentGate gate, IOptions<RetryConfig> retry)
    {
        _logger = logger;
        _store = store;
        _executor = executor;
        _ready = ready;
        _gate = gate;
        _retry = retry.Value;
    }

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        await _ready.WaitAsync(ct);
        _logger.LogInformation("Job consumer started");
        while (!ct.IsCancellationRequested)
        {
            try
            {
                var next = _gate.IsBlocked ? null : await _store.GetNextPendingJobAsync();
                if (next == null)
                    await Task.Delay(IdleDelay, ct);
                else
                    await ProcessAsync(next, ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Job consumer error");
                await Task.Delay(IdleDelay, ct);
            }
        }
    }

    internal async Task ProcessAsync(StoredJob stored, CancellationToken ct)
    {
        var job = new PrintJob
        {
            Id = stored.Id.ToString(),
            RemoteId = stored.RemoteId ?? "",
            Type = stored.DocumentType,
            RawPayload = stored.Payload,
            Attempts = stored.AttemptCount,
        };
        var result = await _executor.ExecuteAsync(job, ct);
        if (result.Success || stored.AttemptCount >= _retry.MaxAttempts) return;

        var delay = RetryDelay(_retry, stored.AttemptCount);
        _logger.LogWarning("Job {Id} failed (attempt {Attempt}/{Max}); retrying in {Delay}",
            stored.Id, stored.AttemptCount, _retry.MaxAttempts, delay);
        await _store.ResetToPendingAsync(stored.Id, DateTime.UtcNow.Add(delay));
    }

    /// <summary>BaseDelayMs doubled for each attempt after the first, at most MaxDelayMs.</summary>
    internal static TimeSpan RetryDelay(RetryConfig retry, int attempt) =>
        TimeSpan.FromMilliseconds(Math.Min(retry.BaseDelayMs * Math.Pow(2, attempt - 1), retry.MaxDelayMs));
}
