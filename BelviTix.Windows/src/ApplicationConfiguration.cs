/// <summary>
/// Sets process-wide WinForms visual styles, GDI text rendering and system-aware DPI scaling; call
/// it before any window is created.
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.SetHighDpiMode(HighDpiMode.SystemAware);
    }
}
