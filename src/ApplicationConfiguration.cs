namespace PalManager;

internal static class ApplicationConfiguration
{
    /// <summary>
    /// Must run before any form is created; these settings affect controls made afterwards.
    /// </summary>
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
#if NET
        Application.SetHighDpiMode(HighDpiMode.SystemAware);
#endif
    }
}
