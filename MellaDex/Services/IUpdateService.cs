namespace MellaDex.Services;

/// <summary>
/// Contract for checking and applying updates.
/// </summary>
public interface IUpdateService
{
    /// <summary>
    /// Implementations should honour cancellation, since this runs inside the hosted agent.
    /// </summary>
    Task CheckAndApplyAsync(CancellationToken ct);
}
