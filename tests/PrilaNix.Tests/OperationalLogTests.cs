/*
 * Checks that OperationalLog writes an INFO line and then an ERROR line with the exception text to
 * a file named after its component. The name contains a new GUID, so the file is fresh and holds
 * exactly these two lines. It is deleted before the asserts run.
 */
using PrilaNix.Core;

namespace PrilaNix.Tests;

public class OperationalLogTests
{
    [Fact]
    public void InformationAndErrorLinesLandInTheComponentFile()
    {
        var component = "Test-" + Guid.NewGuid().ToString("N");
        var log = new OperationalLog(component);

        log.Information("first entry");
        log.Error("second entry", new InvalidOperationException("boom"));

        var path = Path.Combine(log.DirectoryPath, component + ".log");
        var lines = File.ReadAllLines(path);
        File.Delete(path);
        Assert.Equal(2, lines.Length);
        Assert.Contains("[INFO] first entry", lines[0]);
        Assert.Contains("[ERROR] second entry System.InvalidOperationException: boom", lines[1]);
    }
}
