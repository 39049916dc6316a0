internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        // Must run before any form is created.
        System.Windows.Forms.Application.EnableVisualStyles();
        System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
        // SetHighDpiMode(SystemAware) exists only on .NET Core; net48 keeps its default DPI mode.
    }
}
