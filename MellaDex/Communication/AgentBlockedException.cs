namespace MellaDex.Communication;

/// <summary>
/// The server refused the agent (HTTP 403); <see cref="Code"/> is its reason, such as
/// "agent_disabled" or "account_suspended".
/// </summary>
public class AgentBlockedException : Exception
{
    public string Code { get; }

    public AgentBlockedException(string code, string message) : base(message)
    {
        Code = code;
    }
}
