using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace MellaDex.Storage;

/// <summary>
/// Crash-recovery checkpoints for in-flight print jobs.
///
/// Saves, loads and clears the recorded progress of a job (state,
/// completed items and payments, printer state) through the local job
/// store so a restart can resume instead of blindly reprinting.
/// </summary>
public class CheckpointStore
{
    private readonly ILogger<CheckpointStore> _logger;
    private readonly LocalJobStore            _store;

    public CheckpointStore(ILogger<CheckpointStore> logger, LocalJobStore store)
    {
        _logger = logger;
        _store  = store;
    }

    /// <summary>
    /// Counts default to zero and printer state to null, so a bare state change records no
    /// progress.
    /// </summary>
    public async Task SaveAsync(long jobId, string state,
                                int itemsCompleted    = 0,
                                int paymentsCompleted = 0,
                                string? printerState  = null)
    {
        _logger.LogDebug("Checkpoint save: job={JobId} state={State} items={Items} payments={Payments}",
            jobId, state, itemsCompleted, paymentsCompleted);
        // Each save passes the full progress tuple, so callers must send cumulative counts, not
        // deltas.
        await _store.SaveCheckpointAsync(jobId, state, itemsCompleted, paymentsCompleted, printerState);
    }

    public async Task<CheckpointData?> LoadAsync(long jobId)
    {
        var cp = await _store.GetCheckpointAsync(jobId);
        // A null result means no checkpoint was found for the job and is passed through without
        // logging.
        if (cp is not null)
            _logger.LogDebug("Checkpoint loaded: job={JobId} state={State}", jobId, cp.State);
        return cp;
    }

    public async Task ClearAsync(long jobId)
    {
        _logger.LogDebug("Checkpoint cleared: job={JobId}", jobId);
        // Logged before clearing, so the entry appears even if the clear fails.
        await _store.ClearCheckpointAsync(jobId);
    }
}
