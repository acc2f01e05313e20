namespace Lanrelin.RemoteAgent.Core;

/// <summary>
/// AgentSecret is sent as the bearer token, and AgentId goes in the X-Agent-Id header.
/// </summary>
public sealed record AgentCredentials(string AgentId, string AgentSecret);

public sealed class BackendEndedEventArgs(string reason, bool failed) : EventArgs
{
    public string Reason { get; } = reason;
    public bool Failed { get; } = failed;
}
