namespace SigningAgent.Signing;

/// <summary>Health status of the signing agent.</summary>
public record AgentStatus(AgentStatusKind Kind, string Message);
