namespace MellaDex.Services;

/// <summary>
/// Whether the server currently allows fiscal work. Set by a 403 or a rejected cable subscription,
/// cleared by the next heartbeat the server accepts. Thread-safe.
/// </summary>
public class AgentGate
{
    private readonly object _lock = new();
    private BlockReason _reason = BlockReason.None;

    public bool IsBlocked { get { lock (_lock) return _reason != BlockReason.None; } }

    public BlockReason Reason { get { lock (_lock) return _reason; } }

    /// <summary>Blocks with the reason; true only when the agent was not blocked before.</summary>
    public bool Block(BlockReason reason)
    {
        lock (_lock)
        {
            var wasBlocked = _reason != BlockReason.None;
            _reason = reason;
            return !wasBlocked;
        }
    }

    /// <summary>Lifts the block; true only when the agent was blocked.</summary>
    public bool Clear()
    {
        lock (_lock)
        {
            var wasBlocked = _reason != BlockReason.None;
            _reason = BlockReason.None;
            return wasBlocked;
        }
    }

    /// <summary>Maps the server's 403 code: "account_suspended", else the agent is disabled.</summary>
    public static BlockReason FromCode(string? code) =>
        code == "account_suspended" ? BlockReason.AccountSuspended : BlockReason.AgentDisabled;
}
