/*
 * Names of the headers that carry the agent and admin keys.
 */
namespace PrilaNix.Contracts;

public static class ApiHeaders
{
    public const string AgentKey = "X-FENRATRA-Agent-Key";
    public const string AdminKey = "X-FENRATRA-Admin-Key";
}
