namespace PrilaNix.Core;

/// <summary>
/// Appends timestamped lines to one log file per component in the machine's PrilaNix logs folder.
/// </summary>
public sealed class OperationalLog
{
    private readonly string _filePath;

    public OperationalLog(string component)
    {
        _filePath = Path.Combine(DirectoryPath, component + ".log");
    }

    public string DirectoryPath { get; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "PrilaNix", "Logs");

    public void Information(string message) => Write("INFO", message);

    public void Error(string message, Exception exception) => Write("ERROR", message + " " + exception);

    private void Write(string level, string message)
    {
        Directory.CreateDirectory(DirectoryPath);
        File.AppendAllText(_filePath, $"{DateTimeOffset.Now:O} [{level}] {message}{Environment.NewLine}");
    }
}
