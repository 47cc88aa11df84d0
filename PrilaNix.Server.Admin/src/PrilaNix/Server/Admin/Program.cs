/*
 * Starts the admin app: applies Windows Forms defaults, then runs MainForm.
 */
namespace PrilaNix.Server.Admin;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        ApplicationConfiguration.Initialize();
        Application.Run(new MainForm());
    }
}
