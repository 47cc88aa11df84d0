internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        // SetCompatibleTextRenderingDefault throws if a window already exists.
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
#if NET
        Application.SetHighDpiMode(HighDpiMode.SystemAware);
#endif
    }
}
