/*
 * Starts the installer window; any --uninstall argument, in any letter case, makes it uninstall
 * once it appears.
 */
namespace Setup;

internal static class Program
{
    [System.STAThread]
    private static void Main(string[] args)
    {
        ApplicationConfiguration.Initialize();
        using var form = new MainForm(System.Linq.Enumerable.Any(args, arg => string.Equals(arg, "--uninstall", System.StringComparison.OrdinalIgnoreCase)));
        System.Windows.Forms.Application.Run(form);
    }
}
