internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        // SetCompatibleTextRenderingDefault throws if a window already exists.
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.SetHighDpiMode(HighDpiMode.SystemAware);
    }
}
