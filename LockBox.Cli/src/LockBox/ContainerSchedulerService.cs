/*
 * Keeps an in-memory list of scheduled container-creation jobs and starts the due ones from a
 * periodic timer. Callers add tasks from definitions, with imported ones first normalized for a
 * license edition. They can also read snapshot copies, export definitions or remove idle tasks,
 * and removals and finished runs are reported through TaskChanged. The task list and per-task
 * state are guarded by _sync, while the timer uses a separate interlocked flag so only one
 * processing pass runs at a time.
 */
using AppLicensing;

namespace LockBox;

public sealed partial class ContainerSchedulerService : IDisposable
{
    /// <summary>
    /// 128 MiB (134,217,728 bytes), added on top of the estimated source size in both free-space
    /// checks of EnsureTargetHasFreeSpace.
    /// </summary>
    private const long SafetyMarginBytes = 128L * 1024L * 1024L;
    private readonly object _sync = new();
    private readonly Func<DateTimeOffset> _now;
    private readonly string _tempRootPath;
    private readonly Func<CreateContainerRequest, IProgress<ContainerProgress>?, CancellationToken, Task<TimeSpan>> _createContainerAsync;
    private readonly List<ScheduledTask> _tasks = [];
    /// <summary>
    /// Null when autoStart is false; then this class starts no periodic processing itself.
    /// </summary>
    private readonly System.Threading.Timer? _timer;
    private bool _disposed;
    /// <summary>
    /// Holds 0 or 1 and is set and cleared only with Interlocked.Exchange; 1 means a timer-driven
    /// pass is in flight.
    /// </summary>
    private int _timerTickRunning;

    /// <summary>
    /// Every dependency is optional. With autoStart the timer first fires after one interval (30
    /// seconds by default), not immediately, and then repeats at that interval.
    /// </summary>
    public ContainerSchedulerService(
        Func<CreateContainerRequest, IProgress<ContainerProgress>?, CancellationToken, Task<TimeSpan>>? createContainerAsync = null,
        Func<DateTimeOffset>? now = null,
        string? tempRootPath = null,
        bool autoStart = true,
        TimeSpan? pollInterval = null)
    {
        _createContainerAsync = createContainerAsync ?? LockBoxContainerService.CreateContainerAsync;
        _now = now ?? (() => DateTimeOffset.Now);
        _tempRootPath = string.IsNullOrWhiteSpace(tempRootPath)
            ? Path.Combine(Path.GetTempPath(), "LockBox", "Scheduler")
            : tempRootPath;

        if (autoStart)
        {
            var interval = pollInterval ?? TimeSpan.FromSeconds(30);
            _timer = new System.Threading.Timer(ProcessDueTasksOnTimer, null, interval, interval);
        }
    }

    /// <summary>
    /// Builds fresh snapshots under the lock, so callers never hold live ScheduledTask objects and
    /// later changes don't alter a list already returned.
    /// </summary>
    public IReadOnlyList<ScheduledContainerTaskSnapshot> Tasks
    {
        get
        {
            lock (_sync)
            {
                return _tasks.Select(TaskSnapshot).ToList();
            }
        }
    }

    public bool HasTasks
    {
        get
        {
            lock (_sync)
            {
                return _tasks.Count > 0;
            }
        }
    }

    /// <summary>
    /// Raised after RemoveTask or FinishRun with a snapshot of the task; handlers run on the
    /// calling thread after the lock is released.
    /// </summary>
    public event EventHandler<SchedulerTaskChangedEventArgs>? TaskChanged;

    public Guid AddTask(ScheduledContainerTaskDefinition definition)
    {
        return AddTaskInternal(definition, allowMissingSource: false);
    }

    /// <summary>
    /// Each definition is normalized for the edition and added with allowMissingSource true, unlike
    /// AddTask. The count covers definitions processed; if one throws, the loop stops and tasks
    /// added before it are not rolled back.
    /// </summary>
    public int AddImportedTasks(IEnumerable<ScheduledContainerTaskDefinition> definitions, LockBox.Licensing.LicenseEdition licenseEdition)
    {
        EnsureNotDisposed();

        var importedCount = 0;
        foreach (var definition in definitions)
        {
            AddTaskInternal(NormalizeImportedTaskForEdition(definition, licenseEdition), allowMissingSource: true);
            importedCount++;
        }

        return importedCount;
    }

    /// <summary>
    /// Carries only the configured fields; run history such as NextRunAt, LastRunAt and State is
    /// not exported.
    /// </summary>
    public IReadOnlyList<ScheduledContainerTaskDefinition> ExportTaskDefinitions()
    {
        EnsureNotDisposed();

        lock (_sync)
        {
            return _tasks.Select(task => new ScheduledContainerTaskDefinition
            {
                Name = task.Name,
                Frequency = task.Frequency,
                StartAt = task.StartAt,
                Request = task.Request,
                DeleteSourceContentsAfterSuccess = task.DeleteSourceContentsAfterSuccess,
            }).ToList();
        }
    }

    /// <summary>
    /// Returns false for an unknown id or a task whose IsRunning is true, so a run in progress
    /// can't be removed.
    /// </summary>
    public bool RemoveTask(Guid id)
    {
        ScheduledTask? removed = null;
        lock (_sync)
        {
            var index = _tasks.FindIndex(task => task.Id == id);
            if (index < 0 || _tasks[index].IsRunning)
            {
                return false;
            }

            removed = _tasks[index];
            _tasks.RemoveAt(index);
        }

        OnTaskChanged(removed);
        return true;
    }

    /// <summary>
    /// Any value outside the listed cases falls back to the Once key rather than throwing.
    /// </summary>
    public static string FrequencyLocalizationKey(ContainerScheduleFrequency frequency)
    {
        return frequency switch
        {
            ContainerScheduleFrequency.Once => "ScheduleFrequencyOnce",
            ContainerScheduleFrequency.Every30Minutes => "ScheduleFrequencyEvery30Minutes",
            ContainerScheduleFrequency.Hourly => "ScheduleFrequencyHourly",
            ContainerScheduleFrequency.Every2Hours => "ScheduleFrequencyEvery2Hours",
            ContainerScheduleFrequency.Every3Hours => "ScheduleFrequencyEvery3Hours",
            ContainerScheduleFrequency.Every6Hours => "ScheduleFrequencyEvery6Hours",
            ContainerScheduleFrequency.Every9Hours => "ScheduleFrequencyEvery9Hours",
            ContainerScheduleFrequency.Every12Hours => "ScheduleFrequencyEvery12Hours",
            ContainerScheduleFrequency.Every18Hours => "ScheduleFrequencyEvery18Hours",
            ContainerScheduleFrequency.Daily => "ScheduleFrequencyDaily",
            ContainerScheduleFrequency.Every2Days => "ScheduleFrequencyEvery2Days",
            ContainerScheduleFrequency.Every3Days => "ScheduleFrequencyEvery3Days",
            ContainerScheduleFrequency.Every5Days => "ScheduleFrequencyEvery5Days",
            ContainerScheduleFrequency.Weekly => "ScheduleFrequencyWeekly",
            ContainerScheduleFrequency.Every2Weeks => "ScheduleFrequencyEvery2Weeks",
            ContainerScheduleFrequency.Monthly => "ScheduleFrequencyMonthly",
            ContainerScheduleFrequency.Every2Months => "ScheduleFrequencyEvery2Months",
            ContainerScheduleFrequency.Every3Months => "ScheduleFrequencyEvery3Months",
            ContainerScheduleFrequency.Every6Months => "ScheduleFrequencyEvery6Months",
            ContainerScheduleFrequency.Every9Months => "ScheduleFrequencyEvery9Months",
            ContainerScheduleFrequency.Yearly => "ScheduleFrequencyYearly",
            _ => "ScheduleFrequencyOnce",
        };
    }

    /// <summary>
    /// Sums file lengths recursively and returns 0 for a blank or missing path. A file whose length
    /// can't be read, for example one deleted mid-scan, is skipped by the empty catch, and the
    /// total stops at long.MaxValue instead of overflowing.
    /// </summary>
    public static long EstimateFolderSize(string folderPath)
    {
        if (string.IsNullOrWhiteSpace(folderPath) || !Directory.Exists(folderPath))
        {
            return 0L;
        }

        var totalBytes = 0L;
        foreach (var filePath in Directory.EnumerateFiles(folderPath, "*", SearchOption.AllDirectories))
        {
            try
            {
                totalBytes = SaturatingAdd(totalBytes, new FileInfo(filePath).Length);
            }
            catch
            {
            }
        }

        return totalBytes;
    }

    /// <summary>
    /// Calling it twice does nothing more. Disposing the timer does not wait for a pass already
    /// started; later ticks return early on the _disposed check.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _timer?.Dispose();
    }

    /// <summary>
    /// Copies the definition field by field and passes only the request through
    /// NormalizeRequestForEdition, with null as its second argument.
    /// </summary>
    internal static ScheduledContainerTaskDefinition NormalizeImportedTaskForEdition(ScheduledContainerTaskDefinition definition, LockBox.Licensing.LicenseEdition licenseEdition)
    {
        return new ScheduledContainerTaskDefinition
        {
            Name = definition.Name,
            Frequency = definition.Frequency,
            StartAt = definition.StartAt,
            Request = NormalizeRequestForEdition(definition.Request, null, licenseEdition),
            DeleteSourceContentsAfterSuccess = definition.DeleteSourceContentsAfterSuccess,
        };
    }

    /// <summary>
    /// Throws InvalidOperationException with a localized message at the first rule broken.
    /// Structural checks come first, then the fixed 1–20 layer range, then the edition's policy,
    /// then the value checks. For example, 25 layers reports the generic range error even when the
    /// edition allows fewer layers.
    /// </summary>
    internal static void ValidateCreateRequest(CreateContainerRequest request)
    {
        LockBoxContainerService.ValidateFolderForCreate(request.SourceFolderPath);

        if (string.IsNullOrWhiteSpace(request.OutputContainerPath))
        {
            throw new InvalidOperationException(Localization.Translate("ServiceChooseContainerPath"));
        }

        if (string.IsNullOrWhiteSpace(request.MasterPassword))
        {
            throw new InvalidOperationException(Localization.Translate("ServiceEnterMasterPassword"));
        }

        if (LockBoxContainerService.IsPathInsideFolder(request.OutputContainerPath, request.SourceFolderPath))
        {
            throw new InvalidOperationException(Localization.Translate("ServiceContainerInsideSource"));
        }

        var policy = LockBox.Licensing.LicensePolicies.Get(request.LicenseEdition);
        if (request.Layers.Count is < 1 or > 20)
        {
            throw new InvalidOperationException(Localization.Translate("ServiceLayerCountInvalid", 20));
        }

        if (request.Layers.Count > policy.MaxEncryptionLayers)
        {
            throw new InvalidOperationException(Localization.Translate("LicenseRestrictionLayerCount", policy.MaxEncryptionLayers, EditionNames.EditionName(request.LicenseEdition)));
        }

        if (request.CompressionEnabled && !policy.AllowsCompression)
        {
            throw new InvalidOperationException(Localization.Translate("LicenseRestrictionCompression", EditionNames.EditionName(request.LicenseEdition)));
        }

        // Only positive padding needs the feature; a negative value passes here and is rejected
        // further down by the ServicePaddingNegative check.
        if (request.PaddingBytes > 0L && !policy.AllowsCryptoPadding)
        {
            throw new InvalidOperationException(Localization.Translate("LicenseRestrictionPadding", EditionNames.EditionName(request.LicenseEdition)));
        }

        if (request.SplitPartSizeBytes > 0L && !policy.AllowsContainerSplitting)
        {
            throw new InvalidOperationException(Localization.Translate("LicenseRestrictionContainerSplit", EditionNames.EditionName(request.LicenseEdition)));
        }

        if (!string.IsNullOrWhiteSpace(request.DestructionPassword) && !policy.AllowsContainerDestruction)
        {
            throw new InvalidOperationException(Localization.Translate("LicenseRestrictionContainerDestruction", EditionNames.EditionName(request.LicenseEdition)));
        }

        // The comparison is ordinal, so passwords that differ only in letter case count as
        // different.
        if (!string.IsNullOrWhiteSpace(request.DestructionPassword) && string.Equals(request.MasterPassword, request.DestructionPassword, StringComparison.Ordinal))
        {
            throw new InvalidOperationException(Localization.Translate("ErrorDestructionPasswordMatchesMaster"));
        }

        if (request.PaddingBytes < 0L)
        {
            throw new InvalidOperationException(Localization.Translate("ServicePaddingNegative"));
        }

        if (request.SplitPartSizeBytes < 0L)
        {
            throw new InvalidOperationException(Localization.Translate("ServiceSplitSizeNegative"));
        }

        // Each layer needs a non-blank key and an algorithm the edition may use, and messages
        // number layers from 1. GetById throws NotSupportedException for an unknown id.
        for (var layerIndex = 0; layerIndex < request.Layers.Count; layerIndex++)
        {
            if (string.IsNullOrWhiteSpace(request.Layers[layerIndex].Key))
            {
                throw new InvalidOperationException(Localization.Translate("ServiceEnterKeyIteration", layerIndex + 1));
            }

            var profile = CryptoProfiles.GetById(request.Layers[layerIndex].AlgorithmId);
            if (request.LicenseEdition < profile.MinimumEdition)
            {
                throw new InvalidOperationException(Localization.Translate("LicenseRestrictionAlgorithm", profile.DisplayName, EditionNames.EditionName(request.LicenseEdition)));
            }
        }
    }

    /// <summary>
    /// The temp drive must hold the source plus the margin. The output drive must hold the source
    /// plus padding plus the margin, plus one more source size when splitting is on. Example: a 1
    /// GiB source with no padding or split needs 1 GiB + 128 MiB on each drive; with split parts
    /// the output side needs 2 GiB + 128 MiB.
    /// </summary>
    private static void EnsureTargetHasFreeSpace(CreateContainerRequest request, string tempRunPath)
    {
        var sourceBytes = EstimateFolderSize(request.SourceFolderPath);
        var tempBytes = SaturatingAdd(sourceBytes, SafetyMarginBytes);
        var targetBytes = SaturatingAdd(SaturatingAdd(sourceBytes, request.PaddingBytes), SafetyMarginBytes);
        if (request.SplitPartSizeBytes > 0L)
        {
            targetBytes = SaturatingAdd(targetBytes, sourceBytes);
        }

        EnsureHasFreeSpace(tempRunPath, tempBytes, Localization.Translate("SchedulerDiskSpaceSourceCopy"));
        EnsureHasFreeSpace(request.OutputContainerPath, targetBytes, Localization.Translate("SchedulerDiskSpaceContainerOutput"));
    }

    /// <summary>
    /// Exchange returns the old value, so a tick arriving while a pass is still running sees 1 and
    /// returns; ticks are dropped, not queued. The finally clears the flag even when
    /// ProcessDueTasksAsync throws, so later ticks are not blocked.
    /// </summary>
    private void ProcessDueTasksOnTimer(object? state)
    {
        if (_disposed || Interlocked.Exchange(ref _timerTickRunning, 1) == 1)
        {
            return;
        }

        _ = Task.Run(async () =>
        {
            try
            {
                await ProcessDueTasksAsync(CancellationToken.None).ConfigureAwait(false);
            }
            finally
            {
                Interlocked.Exchange(ref _timerTickRunning, 0);
            }
        });
    }

    /// <summary>
    /// Resolves the path to its drive root, with relative paths taken against the current directory
    /// (e.g. D:\out\box.lbx gives D:\). Throws IOException naming the purpose, the drive and both
    /// byte counts when free space is below requiredBytes.
    /// </summary>
    private static void EnsureHasFreeSpace(string path, long requiredBytes, string purpose)
    {
        var rootPath = Path.GetPathRoot(Path.GetFullPath(path));
        if (string.IsNullOrWhiteSpace(rootPath))
        {
            throw new InvalidOperationException(Localization.Translate("ServiceCannotDetermineContainerFolder"));
        }

        var drive = new DriveInfo(rootPath);
        if (drive.AvailableFreeSpace < requiredBytes)
        {
            throw new IOException(Localization.Translate("ErrorNotEnoughSchedulerSpace", purpose, drive.Name, LockBoxContainerService.FormatBytes(requiredBytes), LockBoxContainerService.FormatBytes(drive.AvailableFreeSpace)));
        }
    }

    /// <summary>
    /// Empties the folder but keeps the folder itself, deleting top-level files first and then each
    /// subdirectory recursively. Nothing is caught, so a failed delete stops partway and reaches
    /// the caller.
    /// </summary>
    private static void DeleteSourceFolderContents(string folderPath)
    {
        foreach (var filePath in Directory.EnumerateFiles(folderPath))
        {
            File.Delete(filePath);
        }

        foreach (var directoryPath in Directory.EnumerateDirectories(folderPath))
        {
            Directory.Delete(directoryPath, true);
        }
    }

    /// <summary>
    /// Removes the whole tree where possible; any error is swallowed, so a cleanup failure never
    /// throws to the caller.
    /// </summary>
    private static void CleanupDirectory(string directoryPath)
    {
        try
        {
            if (Directory.Exists(directoryPath))
            {
                Directory.Delete(directoryPath, true);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Replaces each character invalid in file names with '_'. If only whitespace remains, as for
    /// an empty name, it returns "source".
    /// </summary>
    private static string SanitizeTaskName(string name)
    {
        var invalidChars = Path.GetInvalidFileNameChars();
        var sanitized = new string(name.Select(ch => invalidChars.Contains(ch) ? '_' : ch).ToArray());
        return string.IsNullOrWhiteSpace(sanitized) ? "source" : sanitized;
    }

    private void FinishRun(ScheduledTask task, ScheduledContainerTaskState state, string message, string error)
    {
        lock (_sync)
        {
            task.State = state;
            task.LastMessage = message;
            task.LastError = error;
        }

        OnTaskChanged(task);
    }

    private void OnTaskChanged(ScheduledTask task)
    {
        TaskChanged?.Invoke(this, new SchedulerTaskChangedEventArgs(TaskSnapshot(task)));
    }

    /// <summary>
    /// Of the request, only the source and output paths go into the snapshot; passwords, keys and
    /// layer settings are not copied.
    /// </summary>
    private static ScheduledContainerTaskSnapshot TaskSnapshot(ScheduledTask task)
    {
        return new ScheduledContainerTaskSnapshot
        {
            Id = task.Id,
            Name = task.Name,
            Frequency = task.Frequency,
            StartAt = task.StartAt,
            NextRunAt = task.NextRunAt,
            LastRunAt = task.LastRunAt,
            LastSuccessAt = task.LastSuccessAt,
            LastFailureAt = task.LastFailureAt,
            State = task.State,
            IsRunning = task.IsRunning,
            SkippedRuns = task.SkippedRuns,
            LastMessage = task.LastMessage,
            LastError = task.LastError,
            SourceFolderPath = task.Request.SourceFolderPath,
            OutputContainerPath = task.Request.OutputContainerPath,
            DeleteSourceContentsAfterSuccess = task.DeleteSourceContentsAfterSuccess,
        };
    }

    /// <summary>
    /// Adds without wrapping past long.MaxValue. With left = long.MaxValue - 10 and right = 20 the
    /// test is true, so the result is long.MaxValue rather than a negative number.
    /// </summary>
    private static long SaturatingAdd(long left, long right)
    {
        return left > long.MaxValue - right
            ? long.MaxValue
            : left + right;
    }

    private void EnsureNotDisposed()
    {
        if (_disposed)
        {
            throw new ObjectDisposedException(nameof(ContainerSchedulerService));
        }
    }

    /// <summary>
    /// Mutable per-task record; FinishRun and RemoveTask read or change it under _sync, and
    /// IsRunning true makes RemoveTask refuse the task.
    /// </summary>
    private sealed class ScheduledTask
    {
        public string Name { get; init; } = string.Empty;
        public Guid Id { get; init; }
        public ContainerScheduleFrequency Frequency { get; set; }
        public DateTimeOffset StartAt { get; init; }
        public DateTimeOffset? NextRunAt { get; set; }
        public DateTimeOffset? LastRunAt { get; set; }
        public DateTimeOffset? LastSuccessAt { get; set; }
        public DateTimeOffset? LastFailureAt { get; set; }
        public ScheduledContainerTaskState State { get; set; }
        public bool IsRunning { get; set; }
        public int SkippedRuns { get; set; }
        public string LastMessage { get; set; } = string.Empty;
        public string LastError { get; set; }
        public CreateContainerRequest Request { get; init; }
        public bool DeleteSourceContentsAfterSuccess { get; init; }
    }
}
