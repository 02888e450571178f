namespace MellaDex.Services;

/// <summary>
/// Reason the agent is currently prevented from doing fiscal work.
/// </summary>
public enum BlockReason
{
    /// <summary>
    /// Default meaning work is allowed; any other value stops fiscal work.
    /// </summary>
    None,
    /// <summary>The account is suspended.</summary>
    AccountSuspended,
    /// <summary>The agent is disabled — <c>agent_disabled</c>.</summary>
    AgentDisabled,
}
