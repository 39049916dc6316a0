namespace LockBox.Installer.Core;

/// <summary>
/// Both files are checked because either one alone can remain after a partial install or removal.
/// </summary>
public static class InstallerInstallState
{
    /// <summary>True when both the copied executable and installer marker exist for the current user.</summary>
    public static bool IsInstalled(string? localAppData = null) =>
        File.Exists(InstallPaths.InstalledExecutablePath(localAppData)) &&
        File.Exists(InstallPaths.InstalledMarkerPath(localAppData));
}
