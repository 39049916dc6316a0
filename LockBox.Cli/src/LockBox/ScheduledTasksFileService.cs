using System.Text.Json;
using LockBox.Licensing;

namespace LockBox;

/// <summary>
/// A .lbxjobs file is the JSON task list encrypted with the file's password.
/// </summary>
public static class ScheduledTasksFileService
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Every loaded task is stamped with the given edition, so it runs under the current licence.
    /// </summary>
    public static IReadOnlyList<ScheduledContainerTaskDefinition> Load(string path, string password, LicenseEdition licenseEdition)
    {
        if (!LockBoxCrypto.TryDecryptWithPassword(File.ReadAllBytes(path), password, out var json))
        {
            throw new InvalidDataException(Localization.Translate("ErrorScheduledTasksFilePassword", path));
        }

        var tasks = JsonSerializer.Deserialize<List<ScheduledContainerTaskDefinition>>(json, JsonOptions) ?? [];
        return tasks.Select(task => ContainerSchedulerService.NormalizeImportedTaskForEdition(task, licenseEdition)).ToList();
    }

    public static void Save(string path, IReadOnlyList<ScheduledContainerTaskDefinition> tasks, string password)
    {
        File.WriteAllBytes(path, LockBoxCrypto.EncryptWithPassword(JsonSerializer.SerializeToUtf8Bytes(tasks, JsonOptions), password));
    }
}
