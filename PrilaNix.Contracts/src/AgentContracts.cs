/*
 * Records an agent exchanges with the server: heartbeat status reports, commands tied to a serial
 * number, and completion results.
 */
namespace PrilaNix.Contracts;

public sealed record AgentHeartbeatRequest(
    string MachineName,
    string AgentVersion,
    string LocalContentHash,
    string Status,
    string Message);

public sealed record AgentCommand(
    string Id,
    string SerialNumber,
    AgentCommandType Type,
    DateTimeOffset CreatedUtc,
    string Status,
    string Result);

public enum AgentCommandType
{
    /// <summary>
    /// Only command kind defined.
    /// </summary>
    DeployActiveConfiguration = 1,
}

public sealed record CompleteCommandRequest(
    bool Succeeded,
    string Result);
