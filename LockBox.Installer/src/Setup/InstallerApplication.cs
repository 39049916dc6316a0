/*
 * Installs and removes the program for the current user. Install copies the executables from the
 * installer's folder, writes an install marker, stores shell integration values under
 * HKEY_CURRENT_USER and creates Start menu shortcuts. Uninstall removes the registry subtrees,
 * shortcuts and files. Each step adds localized lines to one shared list, and the list is returned
 * with an overall flag. A failed copy ends Install at once, but a failure in a later step only
 * clears the flag and the remaining steps still run.
 */
namespace Setup;
using LockBox.Installer.Core;

/// <summary>
/// Success is false when any step threw; Messages keeps the log lines in the order the steps ran.
/// </summary>
internal sealed record InstallerResult(bool Success, System.Collections.Generic.IReadOnlyList<string> Messages);

internal static partial class Installation
{
    /// <summary>
    /// sourceDirectory must hold the three executables that InstallPaths names, and cultureName is
    /// passed on to WindowsIntegrationPlan.
    /// </summary>
    public static InstallerResult Install(string sourceDirectory, string cultureName, InstallerUiText text)
    {
        var messages = new System.Collections.Generic.List<string>();
        var success = true;
        var executablePath = LockBox.Installer.Core.InstallPaths.InstalledExecutablePath();

        try
        {
            System.IO.Directory.CreateDirectory(
                System.IO.Path.GetDirectoryName(executablePath)
                    ?? throw new System.InvalidOperationException("Cannot determine the install directory."));
            // No log line is added until all three copies finish. If one copy fails, the files
            // copied before it stay in place and the log shows only the failure.
            CopyFile(sourceDirectory, LockBox.Installer.Core.InstallPaths.AppExecutableName, executablePath);
            CopyFile(sourceDirectory, LockBox.Installer.Core.InstallPaths.CliExecutableName, LockBox.Installer.Core.InstallPaths.InstalledCliExecutablePath());
            CopyFile(sourceDirectory, LockBox.Installer.Core.InstallPaths.InstallerExecutableName, LockBox.Installer.Core.InstallPaths.InstalledInstallerPath());
            WriteInstallMarker(LockBox.Installer.Core.InstallPaths.InstalledMarkerPath(), executablePath);
            messages.Add(System.String.Format(
                System.Globalization.CultureInfo.CurrentCulture,
                text.AppFilesInstalledLog,
                executablePath));
            messages.Add(System.String.Format(
                System.Globalization.CultureInfo.CurrentCulture,
                text.AppFilesInstalledLog,
                LockBox.Installer.Core.InstallPaths.InstalledCliExecutablePath()));
            messages.Add(System.String.Format(
                System.Globalization.CultureInfo.CurrentCulture,
                text.AppFilesInstalledLog,
                LockBox.Installer.Core.InstallPaths.InstalledInstallerPath()));
        }
        catch (System.Exception e)
        {
            // Without the files there is nothing to register, so the method returns here with the
            // failure and the NoElevationLog hint, and the registry and shortcut steps never run.
            messages.Add(System.String.Format(
                System.Globalization.CultureInfo.CurrentCulture,
                text.CopyFailedLog,
                e.Message));
            messages.Add(text.NoElevationLog);
            return new InstallerResult(
                false,
                messages);
        }

        try
        {
            // Each plan entry names a subkey and one string value. CreateSubKey opens the key
            // writable and creates it if it is missing, so running Install again overwrites the
            // same values.
            foreach (var plan in LockBox.Installer.Core.WindowsIntegrationPlan.Create(executablePath, cultureName))
            {
                using (var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(plan.SubKey, true)
                    ?? throw new System.InvalidOperationException("Cannot create HKCU\\" + plan.SubKey))
                {
                    key.SetValue(plan.Name, plan.Value, Microsoft.Win32.RegistryValueKind.String);
                }
            }

            // This runs only when every entry was written, because an exception skips it and the
            // success line.
            RefreshShellIcons();
            messages.Add(text.IntegrationRegisteredLog);
        }
        catch (System.Exception e)
        {
            // A registry failure clears the flag but does not return, so the shortcuts are still
            // attempted.
            success = false;
            messages.Add(System.String.Format(
                System.Globalization.CultureInfo.CurrentCulture,
                text.IntegrationFailedLog,
                e.Message));
            messages.Add(text.IntegrationUnavailableLog);
            messages.Add(text.IntegrationBlockedLog);
        }

        try
        {
            CreateStartMenuShortcuts();
            messages.Add(text.StartMenuShortcutsCreatedLog);
        }
        catch (System.Exception e)
        {
            success = false;
            messages.Add(System.String.Format(
                System.Globalization.CultureInfo.CurrentCulture,
                text.StartMenuShortcutsFailedLog,
                e.Message));
        }

        return new InstallerResult(
            success,
            messages);
    }

    /// <summary>
    /// Every removal step is attempted whatever happened in the steps before it.
    /// </summary>
    public static InstallerResult Uninstall(InstallerUiText text)
    {
        var messages = new System.Collections.Generic.List<string>();
        var success = true;

        foreach (var subKey in LockBox.Installer.Core.WindowsIntegrationPlan.RegistrySubtreesToRemove())
        {
            try
            {
                // Passing false means a subtree that is already gone raises no error and is still
                // logged as removed, so uninstalling twice or after a partial install succeeds.
                Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(subKey, false);
                messages.Add(System.String.Format(
                    System.Globalization.CultureInfo.CurrentCulture,
                    text.RemovedLog,
                    subKey));
            }
            catch (System.Exception e)
            {
                success = false;
                messages.Add(System.String.Format(
                    System.Globalization.CultureInfo.CurrentCulture,
                    text.RemoveFailedLog,
                    subKey,
                    e.Message));
            }
        }

        try
        {
            RemoveStartMenuShortcuts();
            messages.Add(text.StartMenuShortcutsRemovedLog);
        }
        catch (System.Exception e)
        {
            success = false;
            messages.Add(System.String.Format(
                System.Globalization.CultureInfo.CurrentCulture,
                text.StartMenuShortcutsRemoveFailedLog,
                e.Message));
        }

        // The files are deleted in this order: the marker first and the running installer's own
        // file last.
        var installedPaths = new[]
        {
            LockBox.Installer.Core.InstallPaths.InstalledMarkerPath(),
            LockBox.Installer.Core.InstallPaths.InstalledExecutablePath(),
            LockBox.Installer.Core.InstallPaths.InstalledCliExecutablePath(),
            LockBox.Installer.Core.InstallPaths.InstalledInstallerPath(),
        };
        foreach (var path in installedPaths)
        {
            // &= does not short-circuit, so every path is still tried after a failure, and one
            // false keeps the result false.
            success &= DeleteFile(path, messages, text);
        }

        RefreshShellIcons();
        return new InstallerResult(
            success,
            messages);
    }

    /// <summary>
    /// An existing destination is overwritten. A missing source throws FileNotFoundException, which
    /// Install reports through CopyFailedLog.
    /// </summary>
    private static void CopyFile(string sourceDirectory, string name, string destination)
    {
        var source = System.IO.Path.Combine(sourceDirectory, name);
        if (!System.IO.File.Exists(source))
        {
            throw new System.IO.FileNotFoundException(
                name + " was not found beside the installer.",
                source);
        }

        // When the installer runs from the install directory, source and destination are the same
        // file, so the copy is skipped instead of overwriting a file with itself. The comparison
        // ignores letter case, as Windows paths do.
        if (System.String.Equals(
            System.IO.Path.GetFullPath(source),
            System.IO.Path.GetFullPath(destination),
            System.StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        System.IO.File.Copy(source, destination, true);
    }

    private static void CreateStartMenuShortcuts()
    {
        // The folder is created first so that saving each shortcut file into it cannot fail on a
        // missing directory.
        System.IO.Directory.CreateDirectory(LockBox.Installer.Core.InstallPaths.StartMenuDirectory());
        foreach (var shortcut in LockBox.Installer.Core.StartMenuShortcutPlan.Create())
        {
            CreateShortcut(shortcut);
        }
    }

    private static void RemoveStartMenuShortcuts()
    {
        // Shortcuts that are already gone are skipped. A delete that throws ends the loop and
        // leaves the later shortcuts in place.
        foreach (var shortcutPath in LockBox.Installer.Core.StartMenuShortcutPlan.ShortcutPaths())
        {
            if (System.IO.File.Exists(shortcutPath))
            {
                System.IO.File.Delete(shortcutPath);
            }
        }
    }

    private static void CreateShortcut(LockBox.Installer.Core.ShortcutDefinition definition)
    {
        // Binds late to the Windows Script Host shell through COM. Because throwOnError is true,
        // an unknown ProgID throws here.
        var shellType = System.Type.GetTypeFromProgID("WScript.Shell", true)
            ?? throw new System.InvalidOperationException("WScript.Shell is unavailable.");
        var shell = System.Activator.CreateInstance(shellType)
            ?? throw new System.InvalidOperationException("Cannot create WScript.Shell.");
        object? shortcut = null;

        try
        {
            // CreateShortcut returns an object for the .lnk path without writing anything; the
            // file reaches disk only at Save.
            shortcut = shellType.InvokeMember(
                "CreateShortcut",
                System.Reflection.BindingFlags.InvokeMethod,
                null,
                shell,
                [definition.ShortcutPath])
                ?? throw new System.InvalidOperationException("Cannot create shortcut: " + definition.ShortcutPath);

            var shortcutType = shortcut.GetType();
            shortcutType.InvokeMember(
                "TargetPath",
                System.Reflection.BindingFlags.SetProperty,
                null,
                shortcut,
                [definition.TargetPath]);
            shortcutType.InvokeMember(
                "Arguments",
                System.Reflection.BindingFlags.SetProperty,
                null,
                shortcut,
                [definition.Arguments]);
            shortcutType.InvokeMember(
                "WorkingDirectory",
                System.Reflection.BindingFlags.SetProperty,
                null,
                shortcut,
                [definition.WorkingDirectory]);
            shortcutType.InvokeMember(
                "Description",
                System.Reflection.BindingFlags.SetProperty,
                null,
                shortcut,
                [definition.Description]);
            // The suffix ",0" selects the first icon resource inside the target executable.
            shortcutType.InvokeMember(
                "IconLocation",
                System.Reflection.BindingFlags.SetProperty,
                null,
                shortcut,
                [definition.TargetPath + ",0"]);
            shortcutType.InvokeMember(
                "Save",
                System.Reflection.BindingFlags.InvokeMethod,
                null,
                shortcut,
                null);
        }
        finally
        {
            // Runs even when a property set or Save throws, and releases the shortcut before the
            // shell that created it.
            if (shortcut is not null && System.Runtime.InteropServices.Marshal.IsComObject(shortcut))
            {
                System.Runtime.InteropServices.Marshal.FinalReleaseComObject(shortcut);
            }

            if (System.Runtime.InteropServices.Marshal.IsComObject(shell))
            {
                System.Runtime.InteropServices.Marshal.FinalReleaseComObject(shell);
            }
        }
    }

    /// <summary>
    /// Returns false only when a delete throws; a file that is already gone counts as removed, and
    /// the running installer's own file counts as removed once its delete is handed on.
    /// </summary>
    private static bool DeleteFile(string path, System.Collections.Generic.List<string> messages, LockBox.Installer.Core.InstallerUiText text)
    {
        try
        {
            // A missing path adds no log line.
            if (System.IO.File.Exists(path))
            {
                try
                {
                    // Only an UnauthorizedAccessException on the running installer's own path is
                    // handled here. Any other error, including one on a different file, reaches
                    // the outer catch and returns false. Inside the PowerShell single-quoted
                    // literal each ' is doubled, so C:\a'b becomes 'C:\a''b'.
                    System.IO.File.Delete(path);
                }
                catch (System.UnauthorizedAccessException) when (System.String.Equals(
                    System.IO.Path.GetFullPath(path),
                    System.IO.Path.GetFullPath(System.Windows.Forms.Application.ExecutablePath),
                    System.StringComparison.OrdinalIgnoreCase))
                {
                    // Windows locks the running installer's own file, so PowerShell deletes it
                    // once this process has exited.
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
                        "powershell.exe",
                        "-NoProfile -NonInteractive -Command \"Wait-Process -Id "
                            + System.Diagnostics.Process.GetCurrentProcess().Id
                            + " -ErrorAction SilentlyContinue; Remove-Item -LiteralPath '"
                            + path.Replace("'", "''")
                            + "' -Force\"")
                    {
                        UseShellExecute = false,
                        CreateNoWindow = true,
                    })?.Dispose();
                }

                // The path is logged as removed even when its delete was handed to PowerShell and
                // has not happened yet.
                messages.Add(System.String.Format(
                    System.Globalization.CultureInfo.CurrentCulture,
                    text.RemovedLog,
                    path));
            }
            return true;
        }
        catch (System.Exception e)
        {
            messages.Add(System.String.Format(
                System.Globalization.CultureInfo.CurrentCulture,
                text.RemoveFailedLog,
                path,
                e.Message));
            return false;
        }
    }

    /// <summary>
    /// Runs ie4uinit.exe -show and waits at most 3000 ms. Any failure or timeout is swallowed, so
    /// this call never changes the success flag.
    /// </summary>
    private static void RefreshShellIcons()
    {
        try
        {
            var startInfo = new System.Diagnostics.ProcessStartInfo("ie4uinit.exe", "-show")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            using var process = System.Diagnostics.Process.Start(startInfo);
            process?.WaitForExit(3000);
        }
        catch
        {
        }
    }
}
