/*
 * Builds the installer's window and log texts for a culture. Resolve fetches one translation for
 * the culture name, then fills every field of InstallerUiText by reading it from that translation
 * by key, each read paired with an English text. A JsonDocument is kept in a lazily created static
 * field, so LoadDocument runs on first access and later callers share the result.
 */
using System.Text.Json;

namespace LockBox.Installer.Core;

/// <summary>
/// A positional record, so its properties are init-only and two instances are equal when all 22
/// strings match. The log texts hold composite-format placeholders ({0}, and {1} in
/// RemoveFailedLog), so any translation of them has to keep the same placeholders.
/// </summary>
public sealed record InstallerUiText(
    string WindowTitle,
    string Heading,
    string Description,
    string InstallButton,
    string UninstallButton,
    string CloseButton,
    string InstallSuccess,
    string InstallFailure,
    string UninstallSuccess,
    string AppFilesInstalledLog,
    string CopyFailedLog,
    string NoElevationLog,
    string IntegrationRegisteredLog,
    string IntegrationFailedLog,
    string IntegrationUnavailableLog,
    string IntegrationBlockedLog,
    string StartMenuShortcutsCreatedLog,
    string StartMenuShortcutsFailedLog,
    string StartMenuShortcutsRemovedLog,
    string StartMenuShortcutsRemoveFailedLog,
    string RemovedLog,
    string RemoveFailedLog);

public static partial class InstallerUiLocalization
{
    private const string ResourceName = "LockBox.Installer.Core.Localization.json";

    /// <summary>
    /// Lazy&lt;T&gt; built from a delegate defaults to thread-safe, run-once creation; if
    /// LoadDocument throws, that exception is cached and rethrown on every later access rather than
    /// retried.
    /// </summary>
    private static readonly Lazy<JsonDocument> Document = new(LoadDocument);

    public static InstallerUiText Resolve(string? cultureName)
    {
        // Looked up once and reused for all 22 reads below, so a culture resolves to a single
        // translation per call.
        var translation = GetTranslation(cultureName);

        // Each key is "Installer" followed by the property name, e.g. WindowTitle reads
        // "InstallerWindowTitle". Since the record has no optional parameters, adding a field to
        // InstallerUiText without a matching ReadText argument here fails to compile.
        return new InstallerUiText(
            WindowTitle: ReadText(translation, "InstallerWindowTitle", "LockBox Installer"),
            Heading: ReadText(translation, "InstallerHeading", "LockBox per-user installer"),
            Description: ReadText(
                translation,
                "InstallerDescription",
                "This installer copies LockBox to your Windows profile and registers .lbx files and folder context-menu actions. Administrator rights are not required."),
            InstallButton: ReadText(translation, "InstallerInstallButton", "Install"),
            UninstallButton: ReadText(translation, "InstallerUninstallButton", "Uninstall integration"),
            CloseButton: ReadText(translation, "InstallerCloseButton", "Close"),
            InstallSuccess: ReadText(translation, "InstallerInstallSuccess", "LockBox has been installed for the current user."),
            InstallFailure: ReadText(
                translation,
                "InstallerInstallFailure",
                "LockBox installation finished with errors. Copy the log if you need help."),
            UninstallSuccess: ReadText(translation, "InstallerUninstallSuccess", "LockBox integration has been removed for the current user."),
            AppFilesInstalledLog: ReadText(translation, "InstallerAppFilesInstalledLog", "Application files installed: {0}"),
            CopyFailedLog: ReadText(translation, "InstallerCopyFailedLog", "ERROR: Application copy failed: {0}"),
            NoElevationLog: ReadText(
                translation,
                "InstallerNoElevationLog",
                "No administrator elevation was requested because LockBox is designed for per-user installation."),
            IntegrationRegisteredLog: ReadText(translation, "InstallerIntegrationRegisteredLog", "File association and context-menu actions registered in HKCU."),
            IntegrationFailedLog: ReadText(translation, "InstallerIntegrationFailedLog", "ERROR: Windows integration failed: {0}"),
            IntegrationUnavailableLog: ReadText(
                translation,
                "InstallerIntegrationUnavailableLog",
                "The application was installed, but .lbx double-click and Explorer menu actions may be unavailable."),
            IntegrationBlockedLog: ReadText(
                translation,
                "InstallerIntegrationBlockedLog",
                "If Windows blocks per-user registry writes, run the installer again from an unrestricted user session. Administrator rights are not normally required."),
            StartMenuShortcutsCreatedLog: ReadText(translation, "InstallerStartMenuShortcutsCreatedLog", "Start Menu shortcuts created."),
            StartMenuShortcutsFailedLog: ReadText(translation, "InstallerStartMenuShortcutsFailedLog", "ERROR: Start Menu shortcuts failed: {0}"),
            StartMenuShortcutsRemovedLog: ReadText(translation, "InstallerStartMenuShortcutsRemovedLog", "Start Menu shortcuts removed."),
            StartMenuShortcutsRemoveFailedLog: ReadText(
                translation,
                "InstallerStartMenuShortcutsRemoveFailedLog",
                "ERROR: Cannot remove Start Menu shortcuts: {0}"),
            RemovedLog: ReadText(translation, "InstallerRemovedLog", "Removed HKCU\\{0}"),
            RemoveFailedLog: ReadText(translation, "InstallerRemoveFailedLog", "ERROR: Cannot remove HKCU\\{0}: {1}"));
    }
}
