namespace PrilaNix.Server.Service;

/// <summary>
/// The PrilaNix section of the settings; the defaults are those of the shipped appsettings.json.
/// </summary>
public sealed class ServerOptions
{
    public string DataDirectory { get; set; } = @"%ProgramData%\PrilaNix\BackupServer";
    public string AdminKey { get; set; } = "CHANGE-THIS-ADMIN-KEY";
    public string AgentKey { get; set; } = "CHANGE-THIS-AGENT-KEY";
}
