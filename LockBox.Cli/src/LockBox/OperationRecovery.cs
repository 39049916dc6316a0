namespace LockBox;

public enum RecoverableOperationKind
{
    CreateContainer,
    OpenContainer,
}

/// <summary>
/// A file that an operation moved aside before writing its own in its place.
/// </summary>
internal sealed class RecoveryReplacement
{
    public string OriginalPath { get; set; } = "";

    public string BackupPath { get; set; } = "";
}

/// <summary>
/// The journal of one operation: what it created and replaced, so that an interrupted run can be
/// rolled back by the next start.
/// </summary>
internal sealed class RecoveryRecord
{
    public int Version { get; set; }
    public Guid Id { get; set; }
    public RecoverableOperationKind Kind { get; set; }
    public int ProcessId { get; set; }
    public string ProcessInstanceId { get; set; } = "";
    public DateTimeOffset StartedUtc { get; set; }
    public bool Completed { get; set; }
    public List<string> CreatedFiles { get; set; } = [];
    public List<RecoveryReplacement> Replacements { get; set; } = [];
    public List<string> CreatedDirectories { get; set; } = [];
}

internal sealed record OperationRecoveryStart(int InterruptedOperationCount, Task CleanupTask);

internal static class OperationRecoveryService
{
    /// <summary>
    /// Journals live under the user's local application data.
    /// </summary>
    public static string JournalDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify), "LockBox", "Recovery");

    /// <summary>
    /// Finds the journals of operations whose process no longer runs and rolls them back on a
    /// background task; with none, the cleanup task is already complete.
    /// </summary>
    public static OperationRecoveryStart StartBackgroundRecovery()
    {
        var store = new OperationRecoveryStore(JournalDirectory);
        var records = store.FindInterruptedOperations();
        return new OperationRecoveryStart(
            records.Count,
            records.Count == 0 ? Task.CompletedTask : Task.Run(() => store.Recover(records)));
    }
}

/// <summary>
/// The CLI's texts are English; only the recovery notice, which prints before any command runs,
/// is translated.
/// </summary>
internal static class OperationRecoveryTranslations
{
    private static readonly Dictionary<string, Dictionary<string, string>> Texts = new(StringComparer.OrdinalIgnoreCase)
    {
        ["ru"] = new()
        {
            ["InterruptedOperationTitle"] = "Обнаружена прерванная операция LockBox.",
            ["InterruptedOperationMessage"] = "Незавершённые файлы прерванной операции удаляются, а заменённые файлы восстанавливаются.",
        },
        ["de"] = new()
        {
            ["InterruptedOperationTitle"] = "Ein unterbrochener LockBox-Vorgang wurde gefunden.",
            ["InterruptedOperationMessage"] = "Unvollständige Dateien des unterbrochenen Vorgangs werden entfernt und ersetzte Dateien wiederhergestellt.",
        },
    };

    /// <summary>
    /// The text for the language, or its neutral language ("de-AT" -> "de"); null when there is none.
    /// </summary>
    public static string? Find(string languageCode, string key)
    {
        var language = languageCode.Split('-', '_')[0];
        return Texts.TryGetValue(language, out var texts) && texts.TryGetValue(key, out var text) ? text : null;
    }
}
