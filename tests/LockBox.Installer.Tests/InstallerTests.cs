/*
 * Runs the real install and uninstall against per-user folders and the current user's registry,
 * then checks the installer's pure helpers: UI and shell-label localization, the registry and
 * shortcut plans, quick-create settings and the installed-state check. InstallationTests shares
 * one machine state through the "installation" collection, so its tests do not run in parallel
 * with each other. Each of them starts and ends with Uninstall, so whatever an earlier test left
 * behind does not change the next result. InstallerCoreTests builds plans and texts in memory or
 * under its own temp root.
 */
using LockBox.Installer.Core;
using Microsoft.Win32;
using Setup;
using Xunit;

namespace LockBox.Installer.Tests;

/// <summary>
/// Install and uninstall run against the per-user folders and Mono's registry under the HOME that
/// test.sh points at a temp folder.
/// </summary>
[Collection("installation")]
public sealed class InstallationTests : IDisposable
{
    /// <summary>
    /// Stands in for the folder beside the installer; a fresh GUID name keeps runs apart.
    /// </summary>
    private readonly string _source = Path.Combine(Path.GetTempPath(), "lbx-installer-" + Guid.NewGuid().ToString("N"));
    private readonly InstallerUiText _text = InstallerUiLocalization.Resolve("en");

    public InstallationTests()
    {
        Directory.CreateDirectory(_source);
        // Mono has no Programs folder, so the start-menu folder is relative to the working folder.
        Directory.SetCurrentDirectory(_source);
        // Clears anything a previous run left installed before this test starts.
        Installation.Uninstall(_text);
    }

    public void Dispose()
    {
        Installation.Uninstall(_text);
        // Leaves _source as the working folder first, so that the folder can then be deleted.
        Directory.SetCurrentDirectory(Path.GetTempPath());
        Directory.Delete(_source, true);
    }

    [Fact]
    public void Install_CopiesFilesWritesMarkerAndRegistry_AndReportsTheMissingShellHost()
    {
        // Each file gets content naming it, so a copy that swapped files would fail the content
        // checks.
        foreach (var name in new[] { "LockBox.exe", "LockBox.Cli.exe", "LockBox.Installer.exe" })
        {
            File.WriteAllText(Path.Combine(_source, name), "content of " + name);
        }

        var result = Installation.Install(_source, "de-DE", _text);

        Assert.Equal("content of LockBox.Cli.exe", File.ReadAllText(InstallPaths.InstalledCliExecutablePath()));
        Assert.Equal("content of LockBox.Installer.exe", File.ReadAllText(InstallPaths.InstalledInstallerPath()));
        Assert.Contains("executablePath", File.ReadAllText(InstallPaths.InstalledMarkerPath()));
        Assert.True(InstallerInstallState.IsInstalled());
        // Rebuilds the plan with the same culture as the install and checks that every planned
        // value is present in the registry.
        foreach (var plan in WindowsIntegrationPlan.Create(InstallPaths.InstalledExecutablePath(), "de-DE"))
        {
            using var key = Registry.CurrentUser.OpenSubKey(plan.SubKey);
            Assert.Equal(plan.Value, key?.GetValue(plan.Name));
        }

        // Steps after the copy are still logged, so Install keeps going past a failed step and
        // only Success reports the failure.
        Assert.Contains(string.Format(_text.AppFilesInstalledLog, InstallPaths.InstalledExecutablePath()), result.Messages);
        Assert.Contains(_text.IntegrationRegisteredLog, result.Messages);
        // WScript.Shell does not exist under Mono: the shortcut step fails and says so.
        Assert.False(result.Success);
        Assert.Contains(result.Messages, message => message.StartsWith("ERROR: Start Menu shortcuts failed:", StringComparison.Ordinal));
    }

    [Fact]
    public void Install_WithAFileMissingBesideTheInstaller_FailsTheCopyAndWritesNoMarker()
    {
        File.WriteAllText(Path.Combine(_source, "LockBox.exe"), "app");

        var result = Installation.Install(_source, "en", _text);

        Assert.False(result.Success);
        // The copy step fails on the first file missing beside the installer, and the elevation
        // note follows as the second message.
        Assert.StartsWith("ERROR: Application copy failed: LockBox.Cli.exe was not found", result.Messages[0]);
        Assert.Equal(_text.NoElevationLog, result.Messages[1]);
        // A failed copy leaves no marker, so the install does not count as installed.
        Assert.False(File.Exists(InstallPaths.InstalledMarkerPath()));
        Assert.False(InstallerInstallState.IsInstalled());
    }

    [Fact]
    public void Uninstall_RemovesRegistryShortcutsMarkerAndFiles_AndSucceedsTwice()
    {
        foreach (var name in new[] { "LockBox.exe", "LockBox.Cli.exe", "LockBox.Installer.exe" })
        {
            File.WriteAllText(Path.Combine(_source, name), name);
        }

        Installation.Install(_source, "en", _text);
        var first = Installation.Uninstall(_text);
        // A second Uninstall with nothing installed still succeeds, so removal can be repeated.
        var second = Installation.Uninstall(_text);

        Assert.True(first.Success);
        Assert.True(second.Success);
        Assert.Contains(_text.StartMenuShortcutsRemovedLog, first.Messages);
        // Each subtree the plan lists for removal must be gone and logged as removed.
        foreach (var subKey in WindowsIntegrationPlan.RegistrySubtreesToRemove())
        {
            Assert.Null(Registry.CurrentUser.OpenSubKey(subKey));
            Assert.Contains(string.Format(_text.RemovedLog, subKey), first.Messages);
        }

        Assert.False(File.Exists(InstallPaths.InstalledMarkerPath()));
        Assert.False(File.Exists(InstallPaths.InstalledCliExecutablePath()));
        Assert.False(InstallerInstallState.IsInstalled());
    }
}

/// <summary>
/// Checks pure installer helpers that need no installed state.
/// </summary>
public sealed class InstallerCoreTests
{
    [Fact]
    public void Resolve_ReadsRussianAndGermanForEveryText_AndEnglishForAnUnknownCulture()
    {
        // An unknown culture falls back to English, and the neutral "de" resolves just as a full
        // culture would.
        var english = InstallerUiLocalization.Resolve("xx-YY");
        var russian = InstallerUiLocalization.Resolve("ru-RU");
        var german = InstallerUiLocalization.Resolve("de");

        Assert.Equal("Install", english.InstallButton);
        Assert.Equal("Установить", russian.InstallButton);
        Assert.Equal("Installieren", german.InstallButton);
        // Every text property of the Russian and German sets must differ from English, so any
        // untranslated string fails this loop.
        foreach (var property in typeof(InstallerUiText).GetProperties())
        {
            Assert.NotEqual(property.GetValue(english), property.GetValue(russian));
            Assert.NotEqual(property.GetValue(english), property.GetValue(german));
        }
    }

    [Fact]
    public void ShellLabels_FollowTheCulture_WithChineseMappingsNeutralLanguageAndEnglishFallback()
    {
        Assert.Equal("创建加密容器", InstallerLocalization.GetShellMenuLabels("zh-CN").CreateEncryptedContainer);
        // Simplified and traditional Chinese map to different labels, while de-AT falls back to
        // the neutral German text.
        Assert.Equal("建立加密容器", InstallerLocalization.GetShellMenuLabels("zh-Hant-TW").CreateEncryptedContainer);
        Assert.Equal("LockBox-Container öffnen", InstallerLocalization.GetShellMenuLabels("de-AT").OpenContainer);
        Assert.Equal("Open LockBox container", InstallerLocalization.GetShellMenuLabels("xx").OpenContainer);
    }

    [Fact]
    public void IntegrationPlan_RegistersTheContainerTypeAndFolderVerbs_AndRemovesEverySubtreeItWrites()
    {
        var plan = WindowsIntegrationPlan.Create(@"C:\A B\LockBox.exe", "ru");

        Assert.Contains(new RegistryValuePlan(@"Software\Classes\.lbx", "", "LockBox.Container"), plan);
        // The executable path contains a space, so it is quoted in the open command, with the
        // opened file passed as "%1".
        Assert.Contains(new RegistryValuePlan(@"Software\Classes\LockBox.Container\shell\open\command", "", "\"C:\\A B\\LockBox.exe\" \"%1\""), plan);
        Assert.Contains(plan, value => value.Value == "Создать зашифрованный контейнер");
        Assert.Contains(plan, value => value.Value == "Быстрое создание контейнера");
        var subtrees = WindowsIntegrationPlan.RegistrySubtreesToRemove();
        // Every value the plan writes sits under a subtree that uninstall removes, so uninstall
        // leaves none of the written keys behind.
        Assert.All(plan, value => Assert.Contains(subtrees, subtree => value.SubKey.StartsWith(subtree, StringComparison.Ordinal)));
    }

    [Fact]
    public void ShortcutPlan_PointsAtTheInstalledFiles_AndTheUninstallShortcutPassesUninstall()
    {
        var shortcuts = StartMenuShortcutPlan.Create();

        // The shortcut order follows ShortcutPaths; index 1 targets the CLI and index 2 the
        // installer.
        Assert.Equal(StartMenuShortcutPlan.ShortcutPaths(), shortcuts.Select(shortcut => shortcut.ShortcutPath));
        Assert.Equal(InstallPaths.InstalledCliExecutablePath(), shortcuts[1].TargetPath);
        Assert.Equal(InstallPaths.InstalledInstallerPath(), shortcuts[2].TargetPath);
        Assert.Equal("--uninstall", shortcuts[2].Arguments);
    }

    [Fact]
    public void QuickCreateDefaults_NeedAMasterPasswordAndAtLeastOneCompleteLayer()
    {
        var settings = new InstalledAppSettings();
        settings.CreateDefaults.MasterPassword = "master";
        // A master password alone is not enough; at least one layer is also required.
        Assert.False(settings.HasQuickCreateDefaults());

        settings.CreateDefaults.Layers.Add(new InstalledLayerDefault());
        // A layer with no key does not count as complete.
        Assert.False(settings.HasQuickCreateDefaults());

        settings.CreateDefaults.Layers[0].Key = "key";
        Assert.True(settings.HasQuickCreateDefaults());

        // A whitespace-only master password counts as missing.
        settings.CreateDefaults.MasterPassword = " ";
        Assert.False(settings.HasQuickCreateDefaults());
    }

    [Fact]
    public void IsInstalled_NeedsBothTheExecutableAndTheMarker()
    {
        // Uses the root-taking overloads, so this check never touches the real per-user install.
        var root = Path.Combine(Path.GetTempPath(), "lbx-state-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(InstallPaths.PerUserInstallDirectory(root));
        try
        {
            File.WriteAllText(InstallPaths.InstalledExecutablePath(root), "app");
            // The executable alone, the marker alone and neither all give false; only both
            // together give true.
            Assert.False(InstallerInstallState.IsInstalled(root));
            File.WriteAllText(InstallPaths.InstalledMarkerPath(root), "{}");
            Assert.True(InstallerInstallState.IsInstalled(root));
            File.Delete(InstallPaths.InstalledExecutablePath(root));
            Assert.False(InstallerInstallState.IsInstalled(root));
        }
        finally
        {
            Directory.Delete(root, true);
        }
    }
}
