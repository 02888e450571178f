namespace MellaDex.Services;

/// <summary>
/// Shared signal between AgentWorker (background service) and the app.
/// AgentWorker signals readiness after recovery; the app waits before starting
/// its local job processing.
/// </summary>
public class AgentReadySignal
{
    /// <summary>
    /// Starts unset. Once set, it is never reset, so readiness is one-way for the process lifetime.
    /// </summary>
    private readonly ManualResetEventSlim _event = new(false);

    public bool IsReady => _event.IsSet;

    public void SignalReady() => _event.Set();

    /// <summary>
    /// Non-blocking wait — returns true once ready; throws if cancelled.
    /// Checks every 50ms.
    /// </summary>
    public async Task<bool> WaitAsync(CancellationToken ct)
    {
        // Polls every 50 ms instead of using a blocking wait, so no thread-pool thread is held. It
        // returns only true; cancellation throws instead.
        while (!_event.IsSet)
        {
            ct.ThrowIfCancellationRequested();
            await Task.Delay(50, ct);
        }
        return true;
    }
}
