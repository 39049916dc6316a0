/*
 * Derives every install-time location from three roots: local app data, roaming app data and the
 * Start Menu programs folder. A caller may override each root; otherwise it comes from the
 * matching OS special folder. The executable, marker, settings and shortcut paths all build on
 * those three directory helpers, so changing one root moves every path beneath it.
 * StartMenuShortcutPlan turns the same paths into three shortcut definitions and checks that their
 * targets are present.
 */
namespace LockBox.Installer.Core;

public static class InstallPaths
{
    public const string AppName = "LockBox";
    public const string AppExecutableName = "LockBox.exe";
    public const string CliExecutableName = "LockBox.Cli.exe";
    public const string InstallerExecutableName = "LockBox.Installer.exe";
    public const string ContainerExtension = ".lbx";
    public const string ContainerProgId = "LockBox.Container";
    public const string SettingsFileName = "installed-settings.dat";
    public const string InstalledMarkerFileName = "installed.json";

    public static string PerUserInstallDirectory(string? localAppData = null)
    {
        var root = string.IsNullOrWhiteSpace(localAppData)
            ? Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)
            : localAppData;
        return Path.Combine(root, "Programs", AppName);
    }

    public static string InstalledExecutablePath(string? localAppData = null)
        => Path.Combine(PerUserInstallDirectory(localAppData), AppExecutableName);

    public static string InstalledCliExecutablePath(string? localAppData = null)
        => Path.Combine(PerUserInstallDirectory(localAppData), CliExecutableName);

    public static string InstalledInstallerPath(string? localAppData = null)
        => Path.Combine(PerUserInstallDirectory(localAppData), InstallerExecutableName);

    public static string InstalledMarkerPath(string? localAppData = null)
        => Path.Combine(PerUserInstallDirectory(localAppData), InstalledMarkerFileName);

    /// <summary>
    /// Settings live under roaming app data rather than beside the executables, so they use a
    /// different root from the install directory. A whitespace override falls back here the same
    /// way.
    /// </summary>
    public static string SettingsDirectory(string? appData = null)
    {
        var root = string.IsNullOrWhiteSpace(appData)
            ? Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData)
            : appData;
        return Path.Combine(root, AppName);
    }

    public static string SettingsFilePath(string? appData = null)
        => Path.Combine(SettingsDirectory(appData), SettingsFileName);

    /// <summary>
    /// Root for the three .lnk paths below; their file names differ only by the suffix after
    /// AppName.
    /// </summary>
    public static string StartMenuDirectory(string? programsDirectory = null)
    {
        var root = string.IsNullOrWhiteSpace(programsDirectory)
            ? Environment.GetFolderPath(Environment.SpecialFolder.Programs)
            : programsDirectory;
        return Path.Combine(root, AppName);
    }

    public static string StartMenuAppShortcutPath(string? programsDirectory = null)
        => Path.Combine(StartMenuDirectory(programsDirectory), $"{AppName}.lnk");

    public static string StartMenuCliShortcutPath(string? programsDirectory = null)
        => Path.Combine(StartMenuDirectory(programsDirectory), $"{AppName} CLI.lnk");

    public static string StartMenuUninstallerShortcutPath(string? programsDirectory = null)
        => Path.Combine(StartMenuDirectory(programsDirectory), $"{AppName} Uninstall.lnk");
}

/// <summary>
/// Arguments is an empty string rather than null when the target takes none.
/// </summary>
public sealed record ShortcutDefinition(
    string ShortcutPath,
    string TargetPath,
    string Arguments,
    string WorkingDirectory,
    string Description);

public static class StartMenuShortcutPlan
{
    /// <summary>
    /// The app, CLI and uninstall shortcuts; the uninstall one runs the installed installer with
    /// --uninstall.
    /// </summary>
    public static IReadOnlyList<ShortcutDefinition> Create()
    {
        // Create passes no overrides, so every path here comes from the real special folders. All
        // three shortcuts start in the install directory.
        var directory = InstallPaths.PerUserInstallDirectory();
        return
        [
            new(InstallPaths.StartMenuAppShortcutPath(), InstallPaths.InstalledExecutablePath(), "", directory, InstallPaths.AppName),
            new(InstallPaths.StartMenuCliShortcutPath(), InstallPaths.InstalledCliExecutablePath(), "", directory, InstallPaths.AppName + " CLI"),
            new(InstallPaths.StartMenuUninstallerShortcutPath(), InstallPaths.InstalledInstallerPath(), "--uninstall", directory, "Uninstall " + InstallPaths.AppName),
        ];
    }

    /// <summary>
    /// Keeps Create's order: app, then CLI, then uninstall.
    /// </summary>
    public static IReadOnlyList<string> ShortcutPaths() => Create().Select(shortcut => shortcut.ShortcutPath).ToList();

    /// <summary>
    /// True only when all three installed executables are present, and &amp;&amp; stops at the
    /// first missing one. With an override this checks a different directory from the one Create's
    /// shortcuts point to, since Create always uses the default root.
    /// </summary>
    public static bool AllTargetsExist(string? localAppData = null)
        => File.Exists(InstallPaths.InstalledExecutablePath(localAppData)) &&
           File.Exists(InstallPaths.InstalledCliExecutablePath(localAppData)) &&
           File.Exists(InstallPaths.InstalledInstallerPath(localAppData));
}
